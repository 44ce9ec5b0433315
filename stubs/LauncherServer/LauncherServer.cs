// Stand-in for the game's launcher API and download server, on 127.0.0.1, serving a folder:
//   app/Win64/VERSION/...   the app's files of each version (the newest is AppVersion)
//   launcher/VERSION/...    the launcher's installer of each version (the newest is LauncherVersion)
//   maintenance             while this file exists, the API answers 503 "maintenance-mode"
// It answers with the launcher's own types and MessagePack; AppCatalog.bin is made from the app files unless one is there.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Bellaro.Launcher;
using Bellaro.Share.Data.ApiInterface;
using Bellaro.Share.Data.ApiInterface.Auth;
using MessagePack;

namespace Bellaro.Stubs
{
    public class LauncherServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _folder;
        private readonly BellaroAuthAttribute _auth = typeof(GetLauncherDataRequest).GetCustomAttribute<BellaroAuthAttribute>();

        public LauncherServer(int port, string folder)
        {
            _folder = Path.GetFullPath(folder);
            BaseUrl = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public string BaseUrl { get; }

        /// What LAUNCHER_API_URL is set to for this server.
        public string ApiUrl => BaseUrl + "api/" + _auth.Path;

        public static void Main(string[] args)
        {
            var server = new LauncherServer(int.Parse(args[0]), args[1]);
            Console.WriteLine($"Serving {server._folder}; LAUNCHER_API_URL={server.ApiUrl}");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                try
                {
                    var context = _listener.GetContext();
                    ThreadPool.QueueUserWorkItem(_ => Answer(context));
                }
                catch (Exception)
                {
                    // closed
                }
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            var path = Uri.UnescapeDataString(request.Url.AbsolutePath);
            try
            {
                if (path == "/api/" + _auth.Path)
                {
                    if (_auth.RequirePostMethod && request.HttpMethod != "POST")
                    {
                        Send(response, 405, Encoding.UTF8.GetBytes("POST only"));
                    }
                    else if (File.Exists(Path.Combine(_folder, "maintenance")))
                    {
                        Send(response, 503, Encoding.UTF8.GetBytes("{\"status\":\"maintenance-mode\"}"));
                    }
                    else
                    {
                        var launcherVersion = Newest("launcher");
                        Send(response, 200, MessagePackSerializer.Serialize(new GetLauncherDataResponse
                        {
                            AppVersion = Newest(Path.Combine("app", "Win64")),
                            AppDownloadUri = BaseUrl + "app",
                            LauncherVersion = launcherVersion,
                            LauncherDownloadUri = BaseUrl + "launcher/" + launcherVersion,
                        }));
                    }
                }
                else
                {
                    var file = Path.Combine(_folder, path.TrimStart('/'));
                    var directory = Path.GetDirectoryName(file);
                    if (request.HttpMethod == "GET" && File.Exists(file))
                    {
                        Send(response, 200, File.ReadAllBytes(file));
                    }
                    else if (request.HttpMethod == "GET" && Path.GetFileName(file) == "AppCatalog.bin" && Directory.Exists(directory))
                    {
                        Send(response, 200, MessagePackSerializer.Serialize(Catalog(directory)));
                    }
                    else
                    {
                        Send(response, 404, Encoding.UTF8.GetBytes("not found"));
                    }
                }
                Console.WriteLine($"{request.HttpMethod} {path} {response.StatusCode}");
            }
            catch (Exception e)
            {
                Console.WriteLine($"{request.HttpMethod} {path} failed: {e.Message}");
                response.Abort();
            }
        }

        private static void Send(HttpListenerResponse response, int statusCode, byte[] body)
        {
            response.StatusCode = statusCode;
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
            response.Close();
        }

        /// The name of the highest version among the folder's subfolders, or null.
        private string Newest(string folder)
        {
            var directory = Path.Combine(_folder, folder);
            if (!Directory.Exists(directory))
            {
                return null;
            }

            return Directory.GetDirectories(directory)
                .Select(Path.GetFileName)
                .Where(name => Version.TryParse(name, out _))
                .OrderByDescending(Version.Parse)
                .FirstOrDefault();
        }

        private static AppCatalog Catalog(string directory)
        {
            using (var sha256 = SHA256.Create())
            {
                return new AppCatalog
                {
                    FileDataList = Directory.GetFiles(directory, "*", SearchOption.AllDirectories)
                        .Where(file => Path.GetFileName(file) != "AppCatalog.bin")
                        .Select(file => new FileData
                        {
                            Path = file.Substring(directory.Length + 1).Replace('\\', '/'),
                            Hash = AppCatalog.CalcHash(file, sha256),
                            Size = new FileInfo(file).Length,
                        })
                        .ToList(),
                };
            }
        }
    }
}
