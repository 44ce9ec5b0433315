/*
 * Wraps a Unity UI button and its label so callers can swap the click handler and change the shown
 * text.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Bellaro.Launcher
{
    public class PartsButton : MonoBehaviour
    {
        [SerializeField]
        private Button _button;
        [SerializeField]
        private Text _text;

        public void SetCallback(Action callback)
        {
            // Clearing first keeps only the latest callback, so repeated calls don't stack
            // handlers; a null callback leaves clicks doing nothing.
            _button.onClick.RemoveAllListeners();
            _button.onClick.AddListener(() =>
            {
                callback?.Invoke();
            });
        }

        public void SetText(string text)
        {
            _text.text = text;
        }
    }
}
