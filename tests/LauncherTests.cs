using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Bellaro.Example;
using Bellaro.Launcher;
using Xunit;

namespace Bellaro.Tests
{
    public class LauncherTests
    {
        /// <summary>
        /// Loaded once and shared by all tests, so the expected titles and messages come from the
        /// same asset the launcher shows.
        /// </summary>
        private static readonly ErrorTextDataHolder Texts = LauncherExample.LoadErrorTextDataHolder();

        /// <summary>
        /// Counts literal occurrences in everything printed so far; escaping keeps the dots and
        /// slashes of paths literal. A text without a status, such as "GET
        /// /app/Win64/1.1.0/same.bin", counts requests with any answer.
        /// </summary>
        private static int Count(LauncherRun run, string text) => Regex.Matches(run.Output, Regex.Escape(text)).Count;

        [Fact]
        public void StartShowsTheVersionCheckThenTheAssetsErrorWhoseButtonRetries()
        {
            using (var run = new LauncherRun())
            {
                // Replaces the URL that LauncherRun set with a free port on which nothing listens,
                // so the version check cannot reach the server.
                Environment.SetEnvironmentVariable("LAUNCHER_API_URL", $"http://127.0.0.1:{LauncherRun.FreePort()}/api/");
                var player = run.Start();
                // One frame shows the version text and the version check view before any answer
                // arrives, and the temp directory already exists by then.
                player.Frame();
                Assert.Contains("_textVersion: Ver.1.0.2", player.Screen());
                Assert.Contains("[MainScene/_versionCheckViewController/_versionCheckView]", player.Screen());
                Assert.True(Directory.Exists(GameManager.Instance.TempDirectoryPath));

                run.WaitFor("_textErrorCode: Error:3");
                var text = Texts.Get(ErrorCode.NetworkDataError);
                Assert.Contains("_textTitle: " + text.Title, player.Screen());
                Assert.Contains("_textMessage: " + text.Message, player.Screen());
                Assert.Contains("_button/_text: " + text.Button, player.Screen());

                // Clicking the error view retries: the check view comes back without the error,
                // then the error returns because the port is still unanswered.
                Assert.True(player.Click("_versionCheckViewController/_errorView"));
                Assert.Contains("_versionCheckView]", player.Screen());
                Assert.DoesNotContain("Error:3", player.Screen());
                run.WaitFor("Error:3");
            }
        }

        [Fact]
        public void TheAssetHasTextsForEveryErrorCode()
        {
            // Every value of the enum must have texts in the asset, not only the codes used in the
            // other tests.
            foreach (ErrorCode errorCode in Enum.GetValues(typeof(ErrorCode)))
            {
                Assert.NotNull(Texts.Get(errorCode));
            }
            // This message is a format with a {1} slot, which the launcher fills when it shows it.
            Assert.Contains("{1}", Texts.Get(ErrorCode.DiveAvailableFreeSpace).Message);
            Assert.NotNull(Texts.LauncherDownloadErrorData.Title);
            Assert.NotNull(Texts.AppDownloadErrorData.Title);
        }

        [Theory]
        [InlineData("no launcher version", ErrorCode.VersionCheckException)]
        [InlineData("wrong address", ErrorCode.NetworkError)]
        [InlineData("no answer", ErrorCode.NetworkTimeout)]
        [InlineData("unreadable catalog", ErrorCode.NetworkDataError)]
        public void VersionCheckErrorsShowTheirCode(string fault, ErrorCode errorCode)
        {
            // Started before the run and never accepted from, so connections to its port succeed
            // but no answer comes, which gives the timeout case.
            var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            using (var run = new LauncherRun())
            {
                // Without the launcher folder on the server, no launcher version is found.
                if (fault == "no launcher version") Directory.Delete(run.ServerPath("launcher"), true);
                if (fault == "wrong address") Environment.SetEnvironmentVariable("LAUNCHER_API_URL", run.Server.BaseUrl + "api/none");
                if (fault == "unreadable catalog") run.AppFile("1.0.0", "AppCatalog.bin", "broken");
                if (fault == "no answer") Environment.SetEnvironmentVariable("LAUNCHER_API_URL", $"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}/");
                run.Start();
                // The code is shown as a number, as Error:5 for HardMaintenance in the maintenance
                // test.
                run.WaitFor($"_textErrorCode: Error:{(int)errorCode}");
                Assert.Contains("_textTitle: " + Texts.Get(errorCode).Title, run.Player.Screen());
            }
            // Stopped only after the run is disposed, so the port stays taken and silent for the
            // whole wait.
            silent.Stop();
        }

        [Fact]
        public void MaintenanceShowsItsTextAndTheButtonOpensTheNewsAccount()
        {
            using (var run = new LauncherRun())
            {
                // An empty file named maintenance at the server root is what makes this run a
                // maintenance case.
                File.WriteAllText(run.ServerPath("maintenance"), "");
                run.Start();
                run.WaitFor("_textTitle: " + Texts.Get(ErrorCode.HardMaintenance).Title);
                Assert.Contains("Error:5", run.Player.Screen());
                run.Player.Click("_errorView");
                // The console is captured, so the OpenURL line for the news account can be found
                // in the output.
                Assert.Contains("OpenURL: " + LauncherConst.UrlX, run.Output);
            }
        }

        [Fact]
        public void FirstInstallDownloadsEveryFileIntoTheChosenFolderAndOpensTheGame()
        {
            using (var run = new LauncherRun())
            {
                run.AppFile("1.0.0", "Game.exe", "game");
                // 3 MiB here and 4 bytes in Game.exe make 3145732 bytes. That is 3.0000038 MB,
                // which the info text shows as "3.0".
                run.AppFile("1.0.0", "data/a.bin", new string('a', 3 * 1024 * 1024));
                var player = run.Start();
                run.WaitFor("_buttonDownload");
                var screen = player.Screen();
                Assert.Contains("Text MainScene/_appDownloadViewController/_topView/_textNewDownload", screen);
                Assert.Contains("_textInfo: " + string.Format(PartsAppDownloadTopView.AppDownloadInfoFormat, "1.0.0", "3.0"), screen);
                // A first install lets the user edit the folder field. An update shows it
                // read-only.
                Assert.DoesNotContain("(read-only)", screen);

                Assert.True(player.Set("_inputField", run.InstallPath));
                player.Click("_buttonDownload");
                // The download size text appears while files come in, before the menu's start
                // button.
                run.WaitFor("_textDownloadSize:");
                run.WaitFor("_buttonStart");

                var appPath = GameManager.Instance.AppDirectoryPath;
                Assert.Equal(run.InstallPath, RegistryUtil.ReadAppRootPath());
                Assert.StartsWith(run.InstallPath, appPath);
                Assert.Equal("game", File.ReadAllText(Path.Combine(appPath, "Game.exe")));
                Assert.Equal(3 * 1024 * 1024, new FileInfo(Path.Combine(appPath, "data", "a.bin")).Length);
                Assert.True(File.Exists(GameManager.Instance.LocalCatalogPath));
                // After a finished install the local catalog remains and the downloaded catalog is
                // gone.
                Assert.False(File.Exists(GameManager.Instance.DownloadCatalogPath));
                // The game is opened by passing an .exe path inside the app folder to OpenURL.
                Assert.Matches("OpenURL: " + Regex.Escape(appPath + Path.DirectorySeparatorChar) + @"\w+\.exe", run.Output);
            }
        }

        [Fact]
        public void AnUpdateWithTheLocalCatalogDownloadsChangedAndMissingFilesOnly()
        {
            using (var run = new LauncherRun())
            {
                run.AppFile("1.0.0", "same.bin", "same");
                run.AppFile("1.0.0", "changed.bin", "old");
                run.AppFile("1.0.0", "missing.bin", "missing");
                run.Install();
                // The local catalog still lists this file, but it is no longer on disk.
                File.Delete(Path.Combine(GameManager.Instance.AppDirectoryPath, "missing.bin"));
                run.AppFile("1.1.0", "same.bin", "same");
                run.AppFile("1.1.0", "changed.bin", "new");
                run.AppFile("1.1.0", "missing.bin", "missing");

                run.Start();
                run.WaitFor("_buttonDownload");
                Assert.Contains("_textUpdateDownload", run.Player.Screen());
                Assert.Contains("(read-only)", run.Player.Screen());
                run.Player.Click("_buttonDownload");
                run.WaitFor("_buttonStart");

                Assert.Equal("new", File.ReadAllText(Path.Combine(GameManager.Instance.AppDirectoryPath, "changed.bin")));
                // One 200 each for the changed and the missing file, and no request at all for the
                // file whose entry did not change.
                Assert.Equal(1, Count(run, "GET /app/Win64/1.1.0/changed.bin 200"));
                Assert.Equal(1, Count(run, "GET /app/Win64/1.1.0/missing.bin 200"));
                Assert.Equal(0, Count(run, "GET /app/Win64/1.1.0/same.bin"));
            }
        }

        [Fact]
        public void WithoutALocalCatalogFilesWithTheRightHashAreKeptAndNothingToDownloadGoesToTheMenu()
        {
            using (var run = new LauncherRun())
            {
                run.AppFile("1.0.0", "kept.bin", "kept");
                run.Install();
                // With no local catalog, the launcher has only the files on disk to compare with
                // the new catalog.
                File.Delete(GameManager.Instance.LocalCatalogPath);
                run.AppFile("1.1.0", "kept.bin", "kept");
                run.AppFile("1.1.0", "added.bin", "added");

                run.Start();
                run.WaitFor("_buttonDownload");
                run.Player.Click("_buttonDownload");
                run.WaitFor("_buttonStart");
                // kept.bin on disk matches, so it is not fetched again.
                Assert.Equal(0, Count(run, "GET /app/Win64/1.1.0/kept.bin"));
                Assert.Equal(1, Count(run, "GET /app/Win64/1.1.0/added.bin 200"));

                File.Delete(GameManager.Instance.LocalCatalogPath);
                // With every file already matching, this start goes straight to the menu without a
                // download button and writes the local catalog again. The count of added.bin
                // requests stays at 1.
                run.Start();
                run.WaitFor("_buttonStart");
                Assert.True(File.Exists(GameManager.Instance.LocalCatalogPath));
                Assert.Equal(1, Count(run, "GET /app/Win64/1.1.0/added.bin"));

                File.Delete(GameManager.Instance.LocalCatalogPath);
                // FileShare.None keeps the launcher from opening kept.bin. The wait stays inside
                // the using so the file is still locked when the error shows.
                using (File.Open(Path.Combine(GameManager.Instance.AppDirectoryPath, "kept.bin"), FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    run.Start();
                    run.WaitFor($"_textErrorCode: Error:{(int)ErrorCode.FileDownloadException}");
                }
            }
        }

        [Fact]
        public void ALauncherUpdateDownloadsTheInstallerOpensItAndQuitsAfterARetry()
        {
            using (var run = new LauncherRun())
            {
                // A server folder for 1.0.3, above the shown 1.0.2, makes a launcher update
                // available.
                Directory.CreateDirectory(run.ServerPath("launcher", "1.0.3"));
                var player = run.Start();
                run.WaitFor("_buttonUpdate");
                player.Click("_buttonUpdate");
                // The installer file is not on the server yet, so the first download fails.
                run.WaitFor("_textTitle: " + Texts.LauncherDownloadErrorData.Title);

                // The installer's file name is taken from the server's 404 line, then that file is
                // created so the retry finds it.
                var installer = Regex.Match(run.Output, @"GET /(launcher/1\.0\.3/[^ ]+) 404").Groups[1].Value;
                File.WriteAllText(run.ServerPath(installer), "installer");
                player.Click("_launcherUpdateViewController/_errorView");
                // The retry downloads the installer, opens it and quits the player.
                Assert.True(player.RunUntil(() => player.HasQuit));

                // The installer is saved in the temp directory under the same file name it has on
                // the server.
                var local = Path.Combine(GameManager.Instance.TempDirectoryPath, Path.GetFileName(installer));
                Assert.Equal("installer", File.ReadAllText(local));
                Assert.Contains("OpenURL: " + local, run.Output);
            }
        }

        [Fact]
        public void AFileTheServerLacksEndsInTheDownloadErrorAfterOneRetryWithRetryAndRepair()
        {
            using (var run = new LauncherRun())
            {
                run.AppFile("1.0.0", "Game.exe", "game");
                var lost = run.AppFile("1.0.0", "lost.bin", "lost");
                var player = run.Start();
                run.WaitFor("_buttonDownload");
                // Deleted after the launcher read the catalog, so the download of this file gets
                // 404.
                File.Delete(lost);
                player.Set("_inputField", run.InstallPath);
                player.Click("_buttonDownload");
                run.WaitFor("_textTitle: " + Texts.AppDownloadErrorData.Title);
                Assert.Contains("Error:101", player.Screen());
                // Two 404s: the first attempt and one automatic retry before the error view.
                Assert.Equal(2, Count(run, "GET /app/Win64/1.0.0/lost.bin 404"));

                // Repair from the error view shows the app folder read-only, and cancel returns to
                // the same error.
                player.Click("_buttonRepair");
                Assert.Contains("_repairConfirmView/_inputField: " + GameManager.Instance.AppDirectoryPath + " (read-only)", player.Screen());
                player.Click("_buttonCancel");
                Assert.Contains("Error:101", player.Screen());

                player.Click("_errorView/_button");
                run.WaitFor("_buttonStart");
                // The error button's retry runs the version check again, seen as a second POST,
                // and this time reaches the menu.
                Assert.Equal(2, Count(run, "POST /api/"));
            }
        }

        [Fact]
        public void TheMenuStartsTheGameAndRepairDeletesTheAppFolderAndStartsOver()
        {
            using (var run = new LauncherRun())
            {
                run.AppFile("1.0.0", "Game.exe", "game");
                run.Install();
                var player = run.Player;
                var appPath = GameManager.Instance.AppDirectoryPath;
                // The install already opened the game once, so Start makes the second OpenURL.
                Assert.Equal(1, Count(run, "OpenURL: " + appPath));
                player.Click("_buttonStart");
                Assert.Equal(2, Count(run, "OpenURL: " + appPath));

                player.Click("_topView/_buttonRepair");
                Assert.Contains("_repairConfirmView/_inputField: " + appPath + " (read-only)", player.Screen());
                player.Click("_buttonCancel");
                Assert.Contains("_buttonStart", player.Screen());

                player.Click("_topView/_buttonRepair");
                // Confirming repair deletes the app folder and returns to the new-download screen.
                player.Click("_repairConfirmView/_buttonRepair");
                Assert.False(Directory.Exists(appPath));
                run.WaitFor("_textNewDownload");
            }
        }

        [Fact]
        public void TheLoggerWritesEachLevelThroughTheEngineAndSetEnableMutesIt()
        {
            var console = Console.Error;
            var output = new StringWriter();
            // The logger writes through the engine to the standard error stream, which is swapped
            // for a writer just for this test.
            Console.SetError(output);
            try
            {
                BellaroLogger.Log("info");
                BellaroLogger.LogWarning("warning");
                BellaroLogger.LogError("error");
                BellaroLogger.SetEnable(false);
                BellaroLogger.LogError("muted");
            }
            finally
            {
                // Put back in finally, because the logger's enabled state is static and would mute
                // later tests.
                BellaroLogger.SetEnable(true);
                Console.SetError(console);
            }
            // Each level carries its own prefix, and the line logged after SetEnable(false) does
            // not appear.
            Assert.Equal(new[] { "[Log] info", "[Warning] warning", "[Error] error" },
                output.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries));
        }
    }
}
