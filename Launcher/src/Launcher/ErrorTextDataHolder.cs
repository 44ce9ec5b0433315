/*
 * Inspector-edited asset that maps error codes to dialog texts (title, message, button label). Get
 * searches the general entries, while launcher and app download failures have their own fixed
 * entries read directly through properties.
 */
using System;
using UnityEngine;

namespace Bellaro.Launcher
{
    [Serializable]
    public class ErrorTextData
    {
        [SerializeField] private ErrorCode[] _errorCodes;

        [SerializeField] private string _title;

        [SerializeField] [Multiline] private string _message;

        [SerializeField] private string _button;

        public string Title => _title;

        public string Message => _message;

        public string Button => _button;

        /// <summary>
        /// Linear scan of this entry's codes; an empty list matches nothing.
        /// </summary>
        public bool IsTarget(ErrorCode targetErrorCode)
        {
            foreach (var errorCode in _errorCodes)
            {
                if (targetErrorCode == errorCode)
                {
                    return true;
                }
            }

            return false;
        }
    }

    [CreateAssetMenu(menuName = "ErrorTextDataHolder", fileName = "ErrorTextDataHolder")]
    public class ErrorTextDataHolder : ScriptableObject
    {
        [SerializeField] private ErrorTextData[] _datas;

        [SerializeField] private ErrorTextData _launcherDownloadErrorData;

        [SerializeField] private ErrorTextData _appDownloadErrorData;

        public ErrorTextData LauncherDownloadErrorData => _launcherDownloadErrorData;

        public ErrorTextData AppDownloadErrorData => _appDownloadErrorData;


        /// <summary>
        /// Returns the first entry listing the code, so if two entries share a code the earlier one
        /// in the array wins; null when none lists it.
        /// </summary>
        public ErrorTextData Get(ErrorCode errorCode)
        {
            foreach (var data in _datas)
            {
                if (data.IsTarget(errorCode))
                {
                    return data;
                }
            }

            return null;
        }
    }
}
