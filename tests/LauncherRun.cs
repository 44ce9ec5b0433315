using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Bellaro.Example;
using Bellaro.Stubs;
using Microsoft.Win32;
using UnityEngine;
using Xunit;

// The launcher keeps one GameManager, and the runs share the registry and the console: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Bellaro.Tests
{
    /// The registry value that the launcher and the installer share, kept aside for a test and put back after it.
    public class RegistryValue : IDisposable
    {
        public static readonly string KeyPath = (string)typeof(Launcher.RegistryUtil)
            .GetField("RegistryPath", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        private readonly object _saved = Registry.CurrentUser.OpenSubKey(KeyPath)?.GetValue("AppRootPath");

        public RegistryValue()
        {
            Registry.CurrentUser.OpenSubKey(KeyPath, true)?.DeleteValue("AppRootPath", false);
        }

        public void Dispose()
        {
            using (var key = Registry.CurrentUser.CreateSubKey(KeyPath))
            {
                if (_saved == null) key.DeleteValue("AppRootPath", false);
                else key.SetValue("AppRootPath", _saved);
            }
        }
    }

    /// A folder of the test's own, the stand-in server on a free port serving a part of it, the launcher's
    /// data folder and registry value pointed at it, and the console's output kept for reading.
    public class LauncherRun : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "bellaro-test-" + Guid.NewGuid().ToString("N"));
        private readonly StringWriter _output = new StringWriter();
        private readonly TextWriter _synchronizedOutput;
        public readonly LauncherServer Server;
        public Player Player;
        private readonly RegistryValue _registry = new RegistryValue();
        private readonly TextWriter _console = Console.Out;

        public LauncherRun()
        {
            Directory.CreateDirectory(ServerPath("launcher", Launcher.LauncherConst.Version));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
            _synchronizedOutput = TextWriter.Synchronized(_output);
            Console.SetOut(_synchronizedOutput);
            Debug.unityLogger.logEnabled = false;
            Server = new LauncherServer(FreePort(), ServerPath());
            Environment.SetEnvironmentVariable("LAUNCHER_API_URL", Server.ApiUrl);
        }

        /// What the launcher and the server printed so far.
        public string Output
        {
            get { lock (_synchronizedOutput) return _output.ToString(); }
        }

        public string InstallPath => Path.Combine(Root, "install");

        public string ServerPath(params string[] names) => Path.Combine(Root, "server", Path.Combine(names));

        public string AppFile(string version, string path, string content)
        {
            var file = ServerPath("app", "Win64", version, path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, content);
            return file;
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// Starts the launcher as its example does.
        public Player Start()
        {
            return Player = LauncherExample.BuildScene();
        }

        public void WaitFor(string screenText, double seconds = 30)
        {
            Assert.True(Player.RunUntil(() => Player.Screen().Contains(screenText), seconds),
                $"waited for {screenText}\n{Player.Screen()}");
        }

        /// A first install into InstallPath, up to the menu.
        public void Install()
        {
            Start();
            WaitFor("_buttonDownload");
            Assert.True(Player.Set("_topView/_inputField", InstallPath));
            Assert.True(Player.Click("_buttonDownload"));
            WaitFor("_buttonStart");
        }

        public void Dispose()
        {
            Console.SetOut(_console);
            Debug.unityLogger.logEnabled = true;
            Environment.SetEnvironmentVariable("LAUNCHER_API_URL", null);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
            Server.Dispose();
            _registry.Dispose();
            Directory.Delete(Root, true);
        }
    }
}
