/*
 * Stores and reads one string value, the application root path, under a fixed subkey of
 * HKEY_CURRENT_USER. The public pair delegates to a private writer and a private reader. The
 * writer creates the subkey when it is absent; the reader only opens it. Both catch every
 * exception, so writes fail silently and a failed read gives an empty string.
 */
using Microsoft.Win32;
using System;

namespace Bellaro.Common
{
    public static class RegistryUtil
    {
        /// <summary>
        /// Relative to HKEY_CURRENT_USER, so each Windows user has a separate value.
        /// </summary>
        private const string RegistryPath = @"Software\RalvoVex\MementoMoriLauncher";

        private const string AppRootPathKey = "AppRootPath";

        /// <summary>
        /// AppRootPathを書き込む
        /// </summary>
        public static void WriteAppRootPath(string path)
        {
            WriteRegistry(AppRootPathKey, path);
        }

        /// <summary>
        /// AppRootPathを読み込む
        /// </summary>
        public static string ReadAppRootPath()
        {
            return ReadRegistry(AppRootPathKey);
        }

        private static void WriteRegistry(string key, string value)
        {
            try
            {
                // CreateSubKey opens the key if it exists and creates the whole path otherwise, so
                // the first write needs no setup.
                RegistryKey regkey = Registry.CurrentUser.CreateSubKey(RegistryPath);

                if (regkey != null)
                {
                    regkey.SetValue(key, value);
                    regkey.Close();
                }
            }
            catch (Exception)
            {
            }
            
        }

        private static string ReadRegistry(string key)
        {
            try
            {
                var regkey = Registry.CurrentUser.OpenSubKey(RegistryPath);
                if (regkey != null)
                {
                    // A missing value falls back to the empty default, so an absent value and an
                    // absent subkey both give an empty string.
                    var appRootDir = regkey.GetValue(key, "").ToString();
                    regkey.Close();

                    return appRootDir;
                }
            }
            catch (Exception)
            {
            }

            return string.Empty;
        }
    }

}
