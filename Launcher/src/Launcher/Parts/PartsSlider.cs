/*
 * Wraps a serialized UI Slider so callers can set its value directly.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Bellaro.Launcher.Parts
{
public class PartsSlider : MonoBehaviour
{
    [SerializeField]
    private Slider _slider;

    public void SetValue(float value)
    {
        _slider.value = value;
    }
}
}
