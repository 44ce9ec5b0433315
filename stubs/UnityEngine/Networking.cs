// Stand-in for UnityEngine.Networking: UnityWebRequest does real HTTP (HttpWebRequest) on a thread of its own
// and hands the body to its download handler between frames, as Unity does on its main thread, and not after
// Dispose; only the members that the launcher's scripts call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public const string kHttpVerbGET = "GET";

        private readonly string _method;
        private readonly Dictionary<string, string> _headers = new Dictionary<string, string>();
        private HttpWebRequest _request;
        private long _received;
        private long _length;
        private volatile bool _isDone;
        private volatile bool _disposed;

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            _method = method;
        }

        public string url { get; set; }

        public DownloadHandler downloadHandler { get; set; }

        public bool isDone => _isDone;

        public long responseCode { get; private set; }

        /// null on success; set when done for a failed connection or an HTTP status of 400 or more.
        public string error { get; private set; }

        public float downloadProgress => _length > 0 ? Interlocked.Read(ref _received) / (float)_length : 0;

        public void SetRequestHeader(string name, string value)
        {
            _headers[name] = value;
        }

        /// <summary>
        /// Returns nothing, unlike Unity's, which returns an async operation to yield on.
        /// </summary>
        public void SendWebRequest()
        {
            _request = (HttpWebRequest)WebRequest.Create(url);
            _request.Method = _method;
            foreach (var header in _headers)
            {
                if (string.Equals(header.Key, "content-type", StringComparison.OrdinalIgnoreCase))
                {
                    _request.ContentType = header.Value;
                }
                else
                {
                    _request.Headers[header.Key] = header.Value;
                }
            }

            // Sends an empty body for any method but GET, since this stub has no upload handler as
            // Unity does.
            if (_method != kHttpVerbGET)
            {
                _request.ContentLength = 0;
            }

            new Thread(Receive) { IsBackground = true }.Start();
        }

        private void Receive()
        {
            string failure = null;
            try
            {
                HttpWebResponse response;
                try
                {
                    response = (HttpWebResponse)_request.GetResponse();
                }
                catch (WebException e) when (e.Response != null)
                {
                    response = (HttpWebResponse)e.Response;
                }

                using (response)
                using (var stream = response.GetResponseStream())
                {
                    responseCode = (long)response.StatusCode;
                    _length = response.ContentLength;
                    MainThread(handler => { handler.OnContentLength((ulong)Math.Max(0, _length)); return true; });
                    var buffer = downloadHandler?.ReceiveBuffer ?? new byte[16384];
                    int count;
                    while ((count = stream.Read(buffer, 0, buffer.Length)) > 0 && !_disposed)
                    {
                        if (!MainThread(handler => handler.OnData(buffer, count)))
                        {
                            throw new IOException("The download handler refused the data");
                        }
                        Interlocked.Add(ref _received, count);
                    }

                    if (responseCode >= 400)
                    {
                        failure = $"HTTP/1.1 {responseCode} {response.StatusDescription}";
                    }
                }
                MainThread(handler => { handler.OnComplete(); return true; });
            }
            catch (Exception e)
            {
                failure = failure ?? e.Message;
            }

            error = _disposed ? null : failure;
            _isDone = true;
        }

        /// Calls the download handler between frames, unless there is none or the request was disposed.
        private bool MainThread(Func<DownloadHandler, bool> call)
        {
            lock (Player.MainThread)
            {
                return downloadHandler == null || _disposed || call(downloadHandler);
            }
        }

        /// Drops a request still running.
        public void Dispose()
        {
            _disposed = true;
            _request?.Abort();
        }
    }

    public class DownloadHandler : IDisposable
    {
        public byte[] data => GetData();

        internal virtual byte[] ReceiveBuffer => null;

        protected virtual byte[] GetData() => null;

        protected virtual bool ReceiveData(byte[] data, int dataLength) => true;

        protected virtual void ReceiveContentLengthHeader(ulong contentLength)
        {
        }

        protected virtual void CompleteContent()
        {
        }

        /// <summary>
        /// Never called here, since downloadProgress counts the bytes received; Unity calls it when
        /// downloadProgress is read.
        /// </summary>
        protected virtual float GetProgress() => 0;

        internal void OnContentLength(ulong contentLength) => ReceiveContentLengthHeader(contentLength);

        internal bool OnData(byte[] bytes, int dataLength) => ReceiveData(bytes, dataLength);

        internal void OnComplete() => CompleteContent();

        /// <summary>
        /// Empty here; Unity's Dispose frees the handler's native memory.
        /// </summary>
        public void Dispose()
        {
        }
    }

    /// Keeps the body; data is null where nothing arrived.
    public class DownloadHandlerBuffer : DownloadHandler
    {
        private MemoryStream _body;

        protected override byte[] GetData() => _body?.ToArray();

        protected override bool ReceiveData(byte[] data, int dataLength)
        {
            (_body ?? (_body = new MemoryStream())).Write(data, 0, dataLength);
            return true;
        }
    }

    /// Receives the body chunk by chunk through the buffer given to it.
    public class DownloadHandlerScript : DownloadHandler
    {
        private readonly byte[] _buffer;

        public DownloadHandlerScript(byte[] preallocatedBuffer)
        {
            _buffer = preallocatedBuffer;
        }

        internal override byte[] ReceiveBuffer => _buffer;
    }

    public class CertificateHandler
    {
        /// <summary>
        /// Nothing in this stub calls it, unlike Unity, which calls it for an HTTPS request whose
        /// certificateHandler is set.
        /// </summary>
        protected virtual bool ValidateCertificate(byte[] certificateData) => false;
    }
}
