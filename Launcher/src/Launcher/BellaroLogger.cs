/*
 * Static logging front that forwards messages to Unity's console at info, warning or error level,
 * with a switch for Unity's global logger. Because LogForClient is marked Conditional, calls to it
 * are compiled in only when UNITY_EDITOR or DEVELOPMENT_BUILD is defined, so in other builds Log,
 * LogWarning and LogError do nothing.
 */
using System.Diagnostics;
using System.ComponentModel;
using UnityEngine;

namespace Bellaro.Launcher
{
    public static class BellaroLogger
    {
        [Description("エラーレベル")]
        enum ErrorLevel
        {
            [Description("デバッグ")]
            Debug,
            [Description("情報")]
            Info,
            [Description("警告")]
            Warning,
            [Description("エラー")]
            Error,
        }

        /// ログを出力するかどうか
        public static void SetEnable(bool logEnabled)
        {
            // Toggles Unity's shared default logger, so it also silences or restores Debug calls
            // made outside this class.
            UnityEngine.Debug.unityLogger.logEnabled = logEnabled;
        }

        /// ログを出力
        public static void Log(object message)
        {
            LogForClient(message, ErrorLevel.Info);
        }

        /// エラーレベルをErrorに設定してログを出力
        public static void LogError(object message)
        {
            LogForClient(message, ErrorLevel.Error);
        }

        /// エラーレベルをWarningに設定してログを出力
        public static void LogWarning(object message)
        {
            LogForClient(message, ErrorLevel.Warning);
        }

        [Conditional("UNITY_EDITOR")]
        [Conditional("DEVELOPMENT_BUILD")]
        private static void LogForClient(object message, ErrorLevel errorLevel)
        {
            // Debug and Info both fall to the default branch and print as plain logs.
            switch (errorLevel)
            {
                case ErrorLevel.Error:
                    UnityEngine.Debug.LogError(message);
                    break;
                case ErrorLevel.Warning:
                    UnityEngine.Debug.LogWarning(message);
                    break;
                default:
                    UnityEngine.Debug.Log(message);
                    break;
            }
        }
    }
}
