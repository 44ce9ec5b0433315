/*
 * Holds the launcher's error codes and two fixed values: the version string the launcher compares
 * with the server's version, and the link opened from the maintenance error.
 */
namespace Bellaro.Launcher
{
public enum ErrorCode
{
    None,

    // ネットワーク関連
    NetworkError,
    NetworkTimeout,
    NetworkDataError,
    NetworkStatusCode,
    HardMaintenance,

    // ファイルダウンロード関連
    FileDownloadStatus = 101,
    FileDownloadException,
    FileDownloadUnauthorizedAccessException,

    // 空き容量関連
    DiveAvailableFreeSpace = 201,

    //バージョンチェック関連
    VersionCheckException = 301,
}

public static class LauncherConst
{
    public const string Version = "1.0.2";
    public const string UrlX = "https://social.example/game_news_account";
}
}
