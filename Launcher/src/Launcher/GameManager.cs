/*
 * Singleton MonoBehaviour that resolves where the app is installed and where downloads are staged.
 * Init reads the install root from the registry, falling back to a fixed folder, and creates a
 * Temp folder under Unity's persistent data path; the catalog paths derive from these two roots,
 * and MoveDownloadCatalogFile promotes a downloaded catalog from Temp into the app folder.
 */
using System.IO;
using UnityEngine;

namespace Bellaro.Launcher
{
    public class GameManager : MonoBehaviour
    {
        public static GameManager Instance { get; private set; }

        public string FileNameAppCatalog => "AppCatalog.bin";

        public string AppRootPath { get; private set; }

        public string AppDirectoryPath => Path.Combine(AppRootPath, "MementoMori");

        public string TempDirectoryPath { get; private set; }

        public string LocalCatalogPath => Path.Combine(AppDirectoryPath, FileNameAppCatalog);

        public string DownloadCatalogPath => Path.Combine(TempDirectoryPath, FileNameAppCatalog);

        /// <summary>
        /// A second instance logs an error and leaves the existing Instance in place.
        /// </summary>
        void Awake()
        {
            if (Instance != null)
            {
                BellaroLogger.LogError("Error Exist Instance");
                return;
            }

            Instance = this;
        }

        public void Init()
        {
            AppRootPath = RegistryUtil.ReadAppRootPath();
            if (string.IsNullOrEmpty(AppRootPath))
            {
                AppRootPath = "C:\\RalvoVex\\";
            }

            TempDirectoryPath = Path.Combine(Application.persistentDataPath, "Temp");
            Directory.CreateDirectory(TempDirectoryPath);
            BellaroLogger.LogWarning("AppDirectoryPath:" + AppDirectoryPath);
            BellaroLogger.LogWarning("TempDirectoryPath:" + TempDirectoryPath);
        }

        /// <summary>
        /// Also persists the path to the registry, so the next Init reads it back.
        /// </summary>
        public void SetAppRootPath(string path)
        {
            AppRootPath = path;
            RegistryUtil.WriteAppRootPath(path);
        }

        /// <summary>
        /// Uses the first two characters as the drive name, e.g. "C:" from a root of "C:\Games\";
        /// an empty root or any failure returns long.MaxValue, which no long size can exceed.
        /// </summary>
        public long GetTargetDriveAvailableFreeSpace()
        {
            if (string.IsNullOrEmpty(AppRootPath))
            {
                return long.MaxValue;
            }

            try
            {
                var driveInfo = new DriveInfo(AppRootPath.Substring(0, 2));
                return driveInfo.AvailableFreeSpace;
            }
            catch (System.Exception e)
            {
                BellaroLogger.LogError(e.ToString());
                return long.MaxValue;
            }
        }

        /// 一時保存先のファイルをローカルに移動
        public void MoveDownloadCatalogFile()
        {
            try
            {
                // The existing catalog is deleted first because File.Move does not overwrite; any
                // failure is only logged, so callers cannot tell whether the move happened.
                if (File.Exists(LocalCatalogPath))
                {
                    File.Delete(LocalCatalogPath);
                }

                File.Move(DownloadCatalogPath, LocalCatalogPath);
            }
            catch (System.Exception e)
            {
                BellaroLogger.LogError(e.ToString());
            }
        }
    }
}
