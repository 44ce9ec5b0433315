/*
 * Request and response shapes for fetching launcher data; the request has no fields and is tagged
 * with its path and a POST requirement, and the response is MessagePack-keyed by property name.
 */
using MessagePack;
using Bellaro.Launcher;
using Bellaro.Share.Data.ApiInterface;
using Bellaro.Share.Utils;

namespace Bellaro.Share.Data.ApiInterface.Auth
{
    /// <summary>
    /// Launcher情報取得
    /// </summary>
    [BellaroAuth("launcher/getLauncherData", requirePostMethod: true, requireLauncherHeader: false)]
    [MessagePackObject(keyAsPropertyName: true)]
    public class GetLauncherDataRequest : ApiRequestBase
    {
    }

    [MessagePackObject(keyAsPropertyName: true)]
    public class GetLauncherDataResponse : ApiResponseBase
    {
        public string AppDownloadUri { get; set; }

        public string AppVersion { get; set; }

        public string LauncherDownloadUri { get; set; }

        public string LauncherVersion { get; set; }

        /// <summary>
        /// Builds the app download folder URL, e.g. base "U" and version "V" give "U/Win64/V/"; the
        /// trailing slash lets file paths be appended.
        /// </summary>
        public string GetAppRootUrl()
        {
            return $"{AppDownloadUri}/Win64/{AppVersion}/";
        }
    }
}
