/*
 * Runs a per-frame state machine that fetches launcher data, downloads the app catalog, compares
 * catalog hashes with installed files and decides whether the launcher or the app needs updating.
 * Init is called once and Setup starts each run; the owner then calls OnUpdate every frame until
 * it returns false. After that, IsLauncherUpdate, IsAppUpdate, GetDownloadInfoList and
 * GetDownloadSize tell the owner what to do next. Hashing runs on thread-pool tasks that OnUpdate
 * polls. On any failure an error view is shown, and its button either restarts from the request
 * or, for hard maintenance, opens a link.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MessagePack;
using Bellaro.Share.Data.ApiInterface.Auth;
using Bellaro.Share.Utils;
using UnityEngine;
using UnityEngine.Networking;

namespace Bellaro.Launcher
{
public class VersionCheckViewController : MonoBehaviour
{
    // LAUNCHER_API_URLが設定されていればそちらに接続する
    private static string URL => Environment.GetEnvironmentVariable("LAUNCHER_API_URL") ?? "https://prd1-auth.game.example/api/launcher/getLauncherData";
    /// <summary>
    /// Limit compared with _timer.GetElapsedTime() while the launcher-data request is pending; once
    /// it is exceeded the state moves to Error.
    /// </summary>
    private const float TimeOut = 10;

    [SerializeField]
    private GameObject _versionCheckView;
    [SerializeField]
    private PartsErrorView _errorView;

    /// <summary>
    /// Each work state runs once and moves to its Wait state, which is polled every frame; Finish,
    /// LauncherUpdate and AppUpdate end the run, and Error waits for the error button.
    /// </summary>
    private enum State
    {
        None,
        GetLauncherDataRequest,
        GetLauncherDataRequestWait,

        DownloadCatalog,
        DownloadCatalogWait,

        HashCheck,
        HashCheckWait,

        Finish,
        LauncherUpdate,
        AppUpdate,
        Error,
    }

    private State _state;
    private FileDownloader _fileDownloader;
    private UnityWebRequest _unityWebRequest;
    private Timer _timer;
    private GetLauncherDataResponse _getLauncherDataResponse;
    /// <summary>
    /// Reused across steps: first it holds the single catalog download, then the files to fetch; a
    /// background task fills it during HashCheckWait.
    /// </summary>
    private List<DownloadInfo> _downloadInfoList;
    private Task _task;
    /// <summary>
    /// Sum of Size for the files that will be downloaded; zero means everything already matches.
    /// </summary>
    private long _downloadSize;

    /// <summary>
    /// Must run before Setup, which clears the list created here.
    /// </summary>
    public void Init(FileDownloader fileDownloader)
    {
        _fileDownloader = fileDownloader;
        _timer = new Timer();
        _downloadInfoList = new List<DownloadInfo>();
        _errorView.SetCallbackButton(OnErrorButton);
    }

    public void Setup()
    {
        // Set to None first so that the state log reads None > GetLauncherDataRequest.
        _state = State.None;
        _downloadSize = 0;
        _downloadInfoList.Clear();
        _versionCheckView.SetActive(true);
        _errorView.gameObject.SetActive(false);
        ChangeState(State.GetLauncherDataRequest);
    }

    /// <summary>
    /// Returns false only in the three terminal states; Error and None still return true, so the
    /// caller keeps polling while the error view is up.
    /// </summary>
    public bool OnUpdate()
    {
        switch (_state)
        {
            case State.GetLauncherDataRequest:
                ProcessGetLauncherDataRequest();
                break;
            case State.GetLauncherDataRequestWait:
                ProcessGetLauncherDataRequestWait();
                break;
            case State.DownloadCatalog:
                ProcessDownloadCatalog();
                break;
            case State.DownloadCatalogWait:
                ProcessDownloadCatalogWait();
                break;
            case State.HashCheck:
                ProcessHashCheck();
                break;
            case State.HashCheckWait:
                ProcessHashCheckWait();
                break;
            case State.Finish:
            case State.LauncherUpdate:
            case State.AppUpdate:
                return false;
        }

        return true;
    }

    private void ChangeState(State state)
    {
        BellaroLogger.Log($"{_state} > {state}");
        _state = state;
    }

    /// <summary>
    /// Restarts the timer and releases any earlier request before sending a POST with no upload
    /// body; the response is read in the Wait state.
    /// </summary>
    private void ProcessGetLauncherDataRequest()
    {
        _timer.Start();
        Dispose();

        BellaroLogger.Log("url:" + URL);
        _unityWebRequest = new UnityWebRequest(URL, "POST");
        _unityWebRequest.downloadHandler = new DownloadHandlerBuffer();
        _unityWebRequest.SendWebRequest();

        ChangeState(State.GetLauncherDataRequestWait);
    }

    private void ProcessGetLauncherDataRequestWait()
    {
        if (!_unityWebRequest.isDone)
        {
            // タイムアウト
            if (_timer.GetElapsedTime() > TimeOut)
            {
                SetError(ErrorCode.NetworkTimeout);
            }

            return;
        }

        var data = _unityWebRequest.downloadHandler.data;
        // Checked before the status code, so a response without a body is reported as
        // NetworkDataError whatever the code.
        if (data == null)
        {
            BellaroLogger.LogError("responseCode:" + _unityWebRequest.responseCode);
            SetError(ErrorCode.NetworkDataError);
            return;
        }

        // ハードメンテ
        var responseCode = _unityWebRequest.responseCode;
        // Tested before the error check below so that a maintenance 503 that also carries an error
        // is reported as HardMaintenance rather than NetworkError.
        if (responseCode == 503 && IsHardMaintenanceData(data))
        {
            SetError(ErrorCode.HardMaintenance);
            return;
        }

        if (_unityWebRequest.error != null)
        {
            SetError(ErrorCode.NetworkError);
            BellaroLogger.LogError(_unityWebRequest.error);
            return;
        }

        // Catches non-200 replies that did not set an error.
        if (responseCode != 200)
        {
            SetError(ErrorCode.NetworkStatusCode);
            return;
        }

        try
        {
            _getLauncherDataResponse = MessagePackSerializer.Deserialize<GetLauncherDataResponse>(data);
        }
        catch (Exception e)
        {
            BellaroLogger.LogError(e.ToString());
            SetError(ErrorCode.NetworkDataError);
            return;
        }
        BellaroLogger.LogWarning("LauncherVersion:" + _getLauncherDataResponse.LauncherVersion);
        BellaroLogger.LogWarning("AppVersion:" + _getLauncherDataResponse.AppVersion);
        BellaroLogger.LogWarning("LauncherDownloadUri:" + _getLauncherDataResponse.LauncherDownloadUri);
        BellaroLogger.LogWarning("AppDownloadUri:" + _getLauncherDataResponse.AppDownloadUri);

        // The response bytes are not needed once deserialized, so the request is released before
        // the version comparison.
        Dispose();

        Version checkVersion;
        if (!Version.TryParse(LauncherConst.Version, out checkVersion))
        {
            SetError(ErrorCode.VersionCheckException);
            return;
        }

        Version serverVersion;
        if (!Version.TryParse(_getLauncherDataResponse.LauncherVersion, out serverVersion))
        {
            SetError(ErrorCode.VersionCheckException);
            return;
        }

        // Comparison is per component, not by string: local 1.0.2 against server 1.0.10 gives a
        // negative result, so the launcher must update; an equal or older server version continues
        // to the catalog.
        if (checkVersion.CompareTo(serverVersion) < 0)
        {
            ChangeState(State.LauncherUpdate);
            return;
        }

        ChangeState(State.DownloadCatalog);
    }

    /// <summary>
    /// Downloads the catalog from the app root URL plus the catalog file name into
    /// DownloadCatalogPath; it is moved into place only when no files need downloading.
    /// </summary>
    private void ProcessDownloadCatalog()
    {
        _downloadInfoList.Clear();

        var url = _getLauncherDataResponse.GetAppRootUrl();
        _downloadInfoList.Add(new DownloadInfo
        {
            Url = url + GameManager.Instance.FileNameAppCatalog,
            LocalPath = GameManager.Instance.DownloadCatalogPath,
        });

        BellaroLogger.LogWarning("AppCatalogDownload" + Environment.NewLine +
                               "url:" + url + Environment.NewLine + 
                               "localPath:" + GameManager.Instance.DownloadCatalogPath);

        _fileDownloader.Run(_downloadInfoList);
        ChangeState(State.DownloadCatalogWait);
    }

    private void ProcessDownloadCatalogWait()
    {
        // Errors are checked before completion, so a failed download never reaches HashCheck.
        if (_fileDownloader.IsError())
        {
            SetError(_fileDownloader.GetErrorCode());
            return;
        }

        if (!_fileDownloader.IsFinished())
        {
            // 待つよ
            return;
        }

        ChangeState(State.HashCheck);
    }

    /// <summary>
    /// Builds the list of files to fetch from the newly downloaded catalog, either by comparing it
    /// with the local catalog or, when none can be read, by hashing every file on disk.
    /// </summary>
    private void ProcessHashCheck()
    {
        _downloadInfoList.Clear();
        _downloadSize = 0;

        var appCatalog = ReadAppCatalog(GameManager.Instance.DownloadCatalogPath);
        if (appCatalog == null)
        {
            SetError(ErrorCode.NetworkDataError);
            return;
        }

        var rootUrl = _getLauncherDataResponse.GetAppRootUrl();
        var rootPath = GameManager.Instance.AppDirectoryPath;
        // Entries whose path would resolve outside the app directory are logged and dropped before
        // any URL or local path is built from them.
        var fileDataList = appCatalog.FileDataList
            .Where(fileData =>
            {
                if (IsInsideDirectory(rootPath, fileData.Path)) return true;
                BellaroLogger.LogWarning("Invalid catalog path:" + fileData.Path);
                return false;
            })
            .ToList();

        var localAppCatalog = ReadAppCatalog(GameManager.Instance.LocalCatalogPath);
        if (localAppCatalog != null)
        {
            // With a local catalog no files are hashed: a file is queued when its recorded hash
            // differs, including when the local catalog has no entry for it, or when it is missing
            // on disk.
            _task = Task.Factory.StartNew(() =>
            {
                foreach (var fileData in fileDataList)
                {
                    var localHash = localAppCatalog.GetHash(fileData.Path);
                    var exist = File.Exists(Path.Combine(rootPath, fileData.Path));
                    if (!fileData.Hash.Equals(localHash) || !exist)
                    {
                        var downloadInfo = new DownloadInfo
                        {
                            Url = rootUrl + fileData.Path,
                            LocalPath = fileData.Path,
                        };

                        // Runs on a worker thread; the main thread reads the list only after the
                        // task completes.
                        _downloadInfoList.Add(downloadInfo);
                        _downloadSize += fileData.Size;
                    }
                }
            });

            ChangeState(State.HashCheckWait);
        }
        else
        {
            // Without a local catalog, every file is queued first, then any file whose on-disk
            // hash matches is removed.
            _task = Task.Factory.StartNew(() =>
            {
                foreach (var fileData in fileDataList)
                {
                    var downloadInfo = new DownloadInfo
                    {
                        Url = rootUrl + fileData.Path,
                        LocalPath = fileData.Path,
                    };

                    _downloadInfoList.Add(downloadInfo);
                }

                // ダウンロード予定のハッシュを計算する
                var hashList = new string[fileDataList.Count];
                // Each worker creates its own SHA256 instance, since instances are not
                // thread-safe, and writes only its own slots of hashList.
                Action<int, int> action = (min, max) =>
                {
                    using (var sha256Managed = System.Security.Cryptography.SHA256.Create())
                    {
                        for (var i = min; i < max; i++)
                        {
                            var path = Path.Combine(rootPath, _downloadInfoList[i].LocalPath);
                            hashList[i] = AppCatalog.CalcHash(path, sha256Managed);
                        }
                    }
                };

                // With 10 files, splitCount is 2, giving ranges [0,2), [2,4), [4,6) and [6,10);
                // the last task takes the remainder, and with fewer than 4 files it does all the
                // work.
                var splitCount = _downloadInfoList.Count / 4;
                Task.WaitAll(
                                Task.Run(() => { action(0, splitCount); }),
                                Task.Run(() => { action(splitCount, splitCount * 2); }),
                                Task.Run(() => { action(splitCount * 2, splitCount * 3); }),
                                Task.Run(() => { action(splitCount * 3, _downloadInfoList.Count); })
                )
                ;

                // ハッシュが一致していたらリストから削除する
                for (var i = _downloadInfoList.Count - 1; i >= 0; --i)
                {
                    // Index i matches because _downloadInfoList was filled in fileDataList order.
                    var fileData = fileDataList[i];
                    var hash = hashList[i];
                    if (fileData.Hash.Equals(hash))
                    {
                        _downloadInfoList.RemoveAt(i);
                    }
                    else
                    {
                        // ダウンロード予定のサイズを足し込む
                        _downloadSize += fileData.Size;
                    }
                }
            });

            ChangeState(State.HashCheckWait);
        }
    }

    private void ProcessHashCheckWait()
    {
        if (!_task.IsCompleted)
        {
            return;
        }

        // Any exception from either comparison task is reported as FileDownloadException.
        if (_task.IsFaulted)
        {
            BellaroLogger.LogError(_task.Exception.ToString());
            SetError(ErrorCode.FileDownloadException);
            return;
        }

        BellaroLogger.LogWarning($"Download Count:{_downloadInfoList.Count}");
        BellaroLogger.LogWarning($"Download Size:{_downloadSize}");

        // Free space is checked only when something will be downloaded; both sizes go to the error
        // view converted by ToMb.
        if (_downloadSize > 0)
        {
            var freeSpace = GameManager.Instance.GetTargetDriveAvailableFreeSpace();
            if (_downloadSize > freeSpace)
            {
                SetError(ErrorCode.DiveAvailableFreeSpace,
                         _downloadSize.ToMb(),
                         freeSpace.ToMb());
                return;
            }
                
            ChangeState(State.AppUpdate);
            return;
        }

        // MoveDownloadCatalogFile is called only when every file already matches, just before
        // Finish.
        GameManager.Instance.MoveDownloadCatalogFile();
        ChangeState(State.Finish);
    }

    /// <summary>
    /// Keeps the handler so it can still be disposed after the request is disposed and set to null;
    /// a second call does nothing because of the null check.
    /// </summary>
    private void Dispose()
    {
        if (_unityWebRequest == null)
        {
            return;
        }

        var downloadHandler = _unityWebRequest.downloadHandler;

        _unityWebRequest.Dispose();
        _unityWebRequest = null;
        downloadHandler.Dispose();
    }

    public GetLauncherDataResponse GetResponse()
    {
        return _getLauncherDataResponse;
    }

    public bool IsLauncherUpdate()
    {
        return _state == State.LauncherUpdate;
    }

    public bool IsAppUpdate()
    {
        return _state == State.AppUpdate;
    }

    /// <summary>
    /// Returns the live list, so later runs that clear it also change what the caller holds.
    /// </summary>
    public List<DownloadInfo> GetDownloadInfoList()
    {
        return _downloadInfoList;
    }

    public long GetDownloadSize()
    {
        return _downloadSize;
    }
    
    /// <summary>
    /// Decodes the whole body as UTF-8 and looks for the marker substring; a 503 without it falls
    /// through to the generic error path.
    /// </summary>
    private bool IsHardMaintenanceData(byte[] data)
    {
        var dataStr = System.Text.Encoding.UTF8.GetString(data, 0, data.Length);
        return dataStr.Contains("maintenance-mode");
    }
    
    /// <summary>
    /// Hides the progress view, passes args to the error view and parks the machine in Error until
    /// the button is pressed.
    /// </summary>
    private void SetError(ErrorCode errorCode, params string[] args)
    {
        _versionCheckView.SetActive(false);
        _errorView.Setup(errorCode, args);
        _errorView.gameObject.SetActive(true);
        ChangeState(State.Error);
    }

    /// <summary>
    /// For HardMaintenance the button only opens the link and the error view stays visible; any
    /// other error restarts the whole flow from the request step.
    /// </summary>
    private void OnErrorButton()
    {
        if (_errorView.GetErrorCode() == ErrorCode.HardMaintenance)
        {
            Application.OpenURL(LauncherConst.UrlX);
            return;
        }

        _errorView.gameObject.SetActive(false);
        _versionCheckView.SetActive(true);
        ChangeState(State.GetLauncherDataRequest);
    }

    /// <summary>
    /// Root "/game" becomes "/game/"; "../x" resolves to "/x", which does not start with it, so the
    /// result is false. The trailing separator stops "/gamefoo" from matching, the comparison
    /// ignores case, and an empty root means the current directory.
    /// </summary>
    private static bool IsInsideDirectory(string rootPath, string relativePath)
    {
        if (string.IsNullOrEmpty(relativePath)) return false;
        try
        {
            var root = Path.GetFullPath(string.IsNullOrEmpty(rootPath) ? "." : rootPath);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()) &&
                !root.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
            {
                root += Path.DirectorySeparatorChar;
            }

            var full = Path.GetFullPath(Path.Combine(root, relativePath));
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            // Paths that cannot be resolved, for example because they contain invalid characters,
            // count as outside.
            return false;
        }
    }

    /// <summary>
    /// Any read or deserialize failure is logged and returns null: for the downloaded catalog that
    /// leads to NetworkDataError, and for the local catalog it leads to full hashing.
    /// </summary>
    private AppCatalog ReadAppCatalog(string path)
    {
        try
        {
            return MessagePackSerializer.Deserialize<AppCatalog>(File.ReadAllBytes(path));
        }
        catch (Exception e)
        {
            BellaroLogger.LogWarning(e.ToString());
            return null;
        }
    }
}
}
