/*
 * Downloads a list of files in parallel, driven by Unity's per-frame Update. Run stores the list
 * and moves to Init; the next frame creates one worker per processor core (once, then reused) and
 * resets them, then each DownLoad frame polls every worker, counts finished ones, hands idle
 * workers the next entry, and ends in Finish or Error. Entries with a local path are streamed to
 * disk through FileDownloadHandler, others kept in memory. Callers poll IsFinished, IsError,
 * GetErrorCode and GetProgress.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace Bellaro.Launcher
{
    public class DownloadInfo
    {
        public string LocalPath { get; set; }
        public string Url { get; set; }
    }

    public class FileDownloader : MonoBehaviour
    {
        public enum ContentType
        {
            None,
            Json,
            OctetStream
        }

        enum State
        {
            None,
            Init,
            DownLoad,
            Finish,
            Error,
        }

        /// <summary>
        /// Value sent as the content-type header per content type; Run always selects OctetStream.
        /// </summary>
        private static readonly Dictionary<ContentType, string> ContentHeader = new Dictionary<ContentType, string>
        {
            { ContentType.None, "" },
            { ContentType.Json, "application/json" },
            { ContentType.OctetStream, "application/octet-stream" }
        };

        /// <summary>
        /// Holds one UnityWebRequest at a time and moves through Ready, Running, then Done or
        /// Failed, retrying a failed request by itself.
        /// </summary>
        private class WebRequestWorker : IDisposable
        {
            private const byte MaxRetryCount = 2; // リトライ回数(応急処置)

            private DownloadInfo _downloadInfo;
            private byte _retryCount;

            public WorkerStatus Status { get; private set; }

            private UnityWebRequest _unityWebRequest;
            private string _contentType;

            /// <summary>
            /// Disposes the file handler first so its stream is flushed and closed, then the
            /// request; a repeated call does nothing more because both are null-checked and the
            /// field is cleared.
            /// </summary>
            public void Dispose()
            {
                (_unityWebRequest?.downloadHandler as FileDownloadHandler)?.Dispose();
                _unityWebRequest?.Dispose();
                _unityWebRequest = null;
            }

            /// <summary>
            /// A null downloadInfo keeps the previous entry, which is how a retry rebuilds the same
            /// request. FileDownloadHandler opens the target with FileMode.Create, so a partly
            /// written file is truncated and a retry starts from zero.
            /// </summary>
            public void InitWebRequest(string contentType, DownloadInfo downloadInfo = null)
            {
                _contentType = contentType;

                if (downloadInfo != null)
                {
                    _downloadInfo = downloadInfo;
                }

                _unityWebRequest = new UnityWebRequest(url: _downloadInfo.Url, method: UnityWebRequest.kHttpVerbGET);
                _unityWebRequest.SetRequestHeader("content-type", contentType);

                if (string.IsNullOrEmpty(_downloadInfo.LocalPath))
                {
                    _unityWebRequest.downloadHandler = new DownloadHandlerBuffer();
                }
                else
                {
                    _unityWebRequest.downloadHandler = new FileDownloadHandler(path: _downloadInfo.LocalPath,
                        buffer: new byte[262144]);
                }

                Status = WorkerStatus.Ready;
            }

            public void SendWebRequest()
            {
                if (_unityWebRequest == null)
                {
                    return;
                }

                Status = WorkerStatus.Running;
                _unityWebRequest.SendWebRequest();
            }

            public void Update()
            {
                if (Status != WorkerStatus.Running)
                {
                    return;
                }

                // The error check comes before isDone, so a finished request that carries an error
                // goes to retry rather than being counted as done.
                if (_unityWebRequest.error != null)
                {
                    Error();
                    return;
                }

                if (_unityWebRequest.isDone)
                {
                    Done();
                }
            }

            /// <summary>
            /// Makes the worker available for the next entry and restores its retry allowance; it
            /// does not dispose any request.
            /// </summary>
            public void Reset()
            {
                Status = WorkerStatus.Ready;
                _retryCount = 0;
            }

            /// <summary>
            /// Reports 0 unless a request is running, so a finished file adds nothing here and is
            /// counted through the downloader's finished count instead.
            /// </summary>
            public float GetProgress()
            {
                if (_unityWebRequest == null)
                {
                    return 0;
                }

                if (Status != WorkerStatus.Running)
                {
                    return 0;
                }

                return _unityWebRequest.downloadProgress;
            }

            private void Done()
            {
                Dispose();
                Status = WorkerStatus.Done;
            }

            private void Error()
            {
                BellaroLogger.LogError($"Error: {_unityWebRequest.url} {_unityWebRequest.error}");
                Dispose();
                _retryCount++;
                // With MaxRetryCount 2: the first error makes _retryCount 1 and resends; the
                // second makes it 2 and the worker ends Failed, so each entry is attempted at most
                // twice.
                if (_retryCount < MaxRetryCount)
                {
                    InitWebRequest(_contentType);
                    SendWebRequest();
                    return;
                }

                Status = WorkerStatus.Failed;
            }
        }

        private State _state;

        enum WorkerStatus
        {
            Ready,
            Running,
            Done,
            Failed
        }

        private WebRequestWorker[] _workers;

        private ContentType _contentType;

        private ErrorCode _errorCode = ErrorCode.None;

        List<DownloadInfo> _downloadInfoList;

        int _currentDownLoadInfoIndex = 0;

        int _finishedCount = 0;

        /// <summary>
        /// Resets the counters and error code; work begins on the next Update, not inside this
        /// call.
        /// </summary>
        public void Run(List<DownloadInfo> downloadInfoList)
        {
            _finishedCount = 0;
            _downloadInfoList = downloadInfoList;
            _contentType = ContentType.OctetStream;
            _errorCode = ErrorCode.None;
            ChangeState(State.Init);
        }

        /// <summary>
        /// Sums running workers' fractions with the finished count over the list length; e.g. 4
        /// files, 1 done, two running at 0.5 and 0.25 give (1 + 0.75) / 4 = 0.4375. An empty list
        /// reports 1.
        /// </summary>
        public float GetProgress()
        {
            if (_downloadInfoList.Count == 0)
            {
                return 1.0f;
            }

            float totalProgress = 0;
            int totalCount = _downloadInfoList.Count;

            if (_workers != null)
            {
                for (var i = 0; i < _workers.Length; i++)
                {
                    totalProgress += _workers[i].GetProgress();
                }
            }

            totalProgress += _finishedCount;
            return totalProgress / totalCount;
        }

        public bool IsError() => _state == State.Error;

        public ErrorCode GetErrorCode() => _errorCode;

        public bool IsFinished() => _state == State.Finish;

        /// <summary>
        /// Only Init and DownLoad do work; None, Finish and Error leave the component idle until
        /// Run is called again.
        /// </summary>
        void Update()
        {
            switch (_state)
            {
                case State.Init:
                    ProcessInit();
                    break;
                case State.DownLoad:
                    ProcessDownLoad();
                    break;
            }
        }

        /// <summary>
        /// Worker count equals SystemInfo.processorCount, e.g. 8 cores give 8 parallel downloads;
        /// workers survive between Run calls, so they are reset here.
        /// </summary>
        private void ProcessInit()
        {
            _currentDownLoadInfoIndex = 0;
            if (_downloadInfoList.Count == 0)
            {
                ChangeState(State.Finish);
                return;
            }

            if (_workers == null)
            {
                _workers = new WebRequestWorker[SystemInfo.processorCount];
                for (var i = 0; i < _workers.Length; i++)
                {
                    _workers[i] = new WebRequestWorker();
                }
            }

            for (var i = 0; i < _workers.Length; i++)
            {
                _workers[i].Reset();
            }

            ChangeState(State.DownLoad);
        }

        private void ProcessDownLoad()
        {
            try
            {
                for (var i = 0; i < _workers.Length; i++)
                {
                    _workers[i].Update();

                    // A Done worker is counted and reset to Ready in the same pass, so the check
                    // below can give it another file in this frame.
                    if (_workers[i].Status == WorkerStatus.Done)
                    {
                        _finishedCount++;
                        _workers[i].Reset();
                    }

                    if (_workers[i].Status != WorkerStatus.Running)
                    {
                        // One failed file stops the whole batch: every worker's request is
                        // disposed and the state becomes Error.
                        if (_workers[i].Status == WorkerStatus.Failed)
                        {
                            SetError(ErrorCode.FileDownloadStatus);
                            return;
                        }

                        if (_workers[i].Status == WorkerStatus.Ready && _currentDownLoadInfoIndex < _downloadInfoList.Count)
                        {
                            _workers[i].InitWebRequest(ContentHeader[_contentType], _downloadInfoList[_currentDownLoadInfoIndex++]);
                            _workers[i].SendWebRequest();
                        }
                    }
                }

                if (_finishedCount >= _downloadInfoList.Count)
                {
                    ChangeState(State.Finish);
                }
            }
            catch (UnauthorizedAccessException e)
            {
                // An access error, such as an output file that cannot be opened, is recorded
                // without rethrowing; any other exception is recorded and then rethrown.
                BellaroLogger.LogError(e.ToString());
                SetError(ErrorCode.FileDownloadUnauthorizedAccessException);
            }
            catch (Exception e)
            {
                BellaroLogger.LogError(e.ToString());
                SetError(ErrorCode.FileDownloadException);
                throw;
            }
        }

        /// <summary>
        /// Disposing each worker also closes any open output file; the workers' Status values are
        /// left as they are.
        /// </summary>
        private void SetError(ErrorCode errorCode)
        {
            foreach (var worker in _workers)
            {
                worker.Dispose();
            }

            _errorCode = errorCode;
            ChangeState(State.Error);
        }

        private void ChangeState(State state)
        {
            _state = state;
        }
    }

    /// <summary>
    /// Download handler that streams the response body straight into a file and tracks bytes
    /// written against the Content-Length header.
    /// </summary>
    public class FileDownloadHandler : DownloadHandlerScript
    {
        private string _path;
        private System.IO.FileStream _fileStream;
        private UInt64 _length;
        private int _offset;

        public FileDownloadHandler(string path, byte[] buffer) : base(buffer)
        {
            _path = path;
            _fileStream = new System.IO.FileStream(path, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.ReadWrite | System.IO.FileShare.Delete);
        }

        public void Dispose()
        {
            CompleteContent();
            base.Dispose();
        }

        /// <summary>
        /// Called by Unity when the download completes and by Dispose; the null-conditional calls
        /// and the cleared field make a second call do nothing.
        /// </summary>
        protected override void CompleteContent()
        {
            _fileStream?.Flush();
            _fileStream?.Dispose();
            _fileStream?.Close();
            _fileStream = null;
        }

        /// <summary>
        /// Bytes written over Content-Length, e.g. 524288 of 2097152 gives 0.25; without that
        /// header _length stays 0 and progress stays 0.
        /// </summary>
        protected override float GetProgress()
        {
            if (_length == 0)
            {
                return 0;
            }

            return _offset / (float)_length;
        }

        protected override void ReceiveContentLengthHeader(ulong contentLength)
        {
            _length = contentLength;
        }

        /// <summary>
        /// Returning false for a null or empty chunk tells Unity to stop the download; only
        /// dataLength bytes are written, since the buffer may be larger than the chunk.
        /// </summary>
        protected override bool ReceiveData(byte[] bytes, int dataLength)
        {
            if (bytes == null || bytes.Length < 1)
            {
                return false;
            }

            _fileStream.Write(bytes, 0, dataLength);
            _offset += dataLength;
            return true;
        }
    }
}
