/*
 * Tests the installer example on its uninstall and commit paths. Each test gets a fresh temporary
 * folder as the desktop, through XDG_DESKTOP_DIR, and has the shared registry value set aside.
 * Dispose undoes both.
 */
using System;
using System.IO;
using System.Reflection;
using Bellaro.Example;
using Xunit;

namespace Bellaro.Tests
{
    public class InstallerTests : IDisposable
    {
        /// <summary>
        /// Reads the private static ShortCutName field of the installer by reflection, so the test
        /// creates the same file name the installer looks for.
        /// </summary>
        private static readonly string ShortcutName = (string)typeof(CustomInstaller.CustomInstaller)
            .GetField("ShortCutName", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        private readonly string _desktop = Path.Combine(Path.GetTempPath(), "bellaro-desktop-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Creating this removes the shared AppRootPath value for the test's length, so uninstall
        /// finds no recorded install folder, and Dispose puts back what was there before.
        /// </summary>
        private readonly RegistryValue _registry = new RegistryValue();

        public InstallerTests()
        {
            Directory.CreateDirectory(_desktop);
            Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", _desktop);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", null);
            _registry.Dispose();
            // Recursive, so a shortcut left behind by a failing test does not make cleanup throw.
            Directory.Delete(_desktop, true);
        }

        [Fact]
        public void UninstallWithoutAnInstallFolderDeletesTheDesktopShortcutAndAsksNothing()
        {
            // An empty file with the shortcut's name is enough for the uninstall path to find and
            // delete.
            File.WriteAllText(Path.Combine(_desktop, ShortcutName), "");
            InstallerExample.Run("/uninstall");
            Assert.Empty(Directory.GetFileSystemEntries(_desktop));
        }

        [Fact]
        public void CommitWithoutTheCheckboxCreatesNoShortcut()
        {
            // The target folder is the desktop itself, so the empty check also shows that a commit
            // with the checkbox at 0 leaves nothing else there.
            InstallerExample.Run("/targetdir=" + _desktop + "/", "/CHECKBOXA1=0");
            Assert.Empty(Directory.GetFileSystemEntries(_desktop));
        }
    }
}
