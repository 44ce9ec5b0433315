/*
 * Stores and reads the install root path as one string value under a fixed key in the current
 * user's registry hive. Each operation opens the key, touches one value, closes it and logs the
 * result; every exception is caught and logged, so neither operation throws.
 */
using Microsoft.Win32;

namespace Bellaro.Launcher
{
    /// <summary>
    /// レジストリ操作に関するユーティリティクラス
    /// </summary>
    public static class RegistryUtil
    {
        private const string RegistryPath = @"Software\RalvoVex\MementoMoriLauncher";

        private const string AppRootPathKey = "AppRootPath";

        public static void  WriteAppRootPath(string path)
        {
            WriteRegistry(AppRootPathKey, path);
        }

        public static string ReadAppRootPath()
        {
            return ReadRegistry(AppRootPathKey);
        }

        /// <summary>
        /// レジストリに値を書き込む
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        private static void WriteRegistry(string key, string value)
        {
            try
            {
                // CreateSubKey opens the key or creates it when missing, so the first write
                // succeeds even before any read has found it.
                RegistryKey registryKey = Registry.CurrentUser.CreateSubKey(RegistryPath);
                if (registryKey != null)
                {
                    registryKey.SetValue(key, value);
                    registryKey.Close();
                    BellaroLogger.Log($"レジストリに書き込みました: {key} = {value}");
                }
            }
            catch (System.Exception e)
            {
                BellaroLogger.LogError($"レジストリの書き込みに失敗しました: {e.Message}");
            }
        }

        /// <summary>
        /// レジストリから値を読み込む
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        private static string ReadRegistry(string key)
        {
            try
            {
                // OpenSubKey returns null when the key does not exist, which falls through to an
                // empty string; a missing value also gives an empty string through GetValue's
                // default, so callers see the same result for absent, empty and failed reads.
                RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(RegistryPath);
                if (registryKey != null)
                {
                    string value = registryKey.GetValue(key, "").ToString();
                    registryKey.Close();
                    BellaroLogger.Log($"レジストリから読み込みました: {key} = {value}");
                    return value;
                }
            }
            catch (System.Exception ex)
            {
                BellaroLogger.LogError($"レジストリの読み込みに失敗しました: {ex.Message}");
            }
            return string.Empty;
        }
    }
}
