/*
 * Writes a fixed version label into the background text on Init.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Bellaro.Launcher
{
public class BackgroundViewController : MonoBehaviour
{
	[SerializeField]
	private Text _textVersion;

	public void Init()
    {
		_textVersion.text = "Ver.1.0.2";
	}
}
}
