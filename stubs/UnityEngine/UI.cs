// Stand-in for Unity's UI components and events: only the members that the launcher's scripts call.
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> _listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => _listeners.Add(call);

        public void RemoveAllListeners() => _listeners.Clear();

        public void Invoke()
        {
            foreach (var listener in _listeners.ToArray())
            {
                listener();
            }
        }
    }
}

namespace UnityEngine.UI
{
    public class Text : Component
    {
        public string text { get; set; }
    }

    public class Button : Component
    {
        public UnityEvent onClick { get; } = new UnityEvent();
    }

    public class InputField : Component
    {
        public string text { get; set; }

        public bool readOnly { get; set; }
    }

    public class Slider : Component
    {
        /// <summary>
        /// Stores any float unclamped, unlike Unity's Slider, which clamps value to its
        /// minValue–maxValue range.
        /// </summary>
        public float value { get; set; }
    }
}
