/*
 * Measures real seconds since Start using Time.realtimeSinceStartup, which ignores Time.timeScale;
 * before Start it returns time since startup.
 */
using UnityEngine;

namespace Bellaro.Launcher
{
    public class Timer
    {
        private float _lastTimeSinceStartup;

        public void Start()
        {
            _lastTimeSinceStartup = Time.realtimeSinceStartup;
        }

        public float GetElapsedTime()
        {
            return Time.realtimeSinceStartup - _lastTimeSinceStartup;
        }
    }
}
