/*
 * Acts as an installer custom action, marked with RunInstaller(true) so installer tooling picks it
 * up. On commit it can place a desktop shortcut to the launcher. On uninstall it offers to delete
 * a data folder under the root path stored in the registry, then removes the shortcut. Both phases
 * find the desktop through the same helper and use the same shortcut name, so uninstall removes
 * the file that commit created. Setup values arrive through Context.Parameters.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Windows.Forms;
using Bellaro.Common;

namespace CustomInstaller
{
    [RunInstaller(true)]
    public class CustomInstaller : Installer
    {
        private const string LauncherName = @"MementoMoriLauncher.exe";
        /// <summary>
        /// Shared by Commit and Uninstall, so changing it leaves shortcuts made under the old name
        /// behind.
        /// </summary>
        private const string ShortCutName = @"MementoMoriLauncher.lnk";

        private const string DirectoryDeleteTitle = @"確認";
        /// <summary>
        /// {0} receives the full path of the folder about to be removed.
        /// </summary>
        private const string DirectoryDeleteMessageFormat =
            @"{0}フォルダを削除しますか？" + "\r\n" +
            @"「はい」を選択した場合、このフォルダの中にあるデータはその内容に関係なく全て削除されます。";
               
        // インストール
        public override void Install(IDictionary stateSaver)
        {
            base.Install(stateSaver);
        }

        // コミット
        public override void Commit(IDictionary savedState)
        {
            base.Commit(savedState);

            string targetDir = Context.Parameters["targetdir"];

            // Only the exact string "1" creates the shortcut; any other value or a missing
            // parameter skips it.
            if (Context.Parameters["CHECKBOXA1"] == "1")
            {
                // ショートカット作成
                string targetPath = targetDir + CustomInstaller.LauncherName;

                // WScript.Shell is bound late through reflection. CreateShortcut returns an object
                // for the .lnk path and TargetPath is set on it, but nothing reaches disk until
                // Save runs. targetPath is built by plain concatenation, so targetdir must already
                // end in a separator.
                object shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
                string fileName = Path.Combine(GetDesktopPath(), ShortCutName);
                object shortcut = shell.GetType().InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { fileName });
                shortcut.GetType().InvokeMember("TargetPath",      System.Reflection.BindingFlags.SetProperty,   null, shortcut, new object[] { targetPath });
                shortcut.GetType().InvokeMember("Save",            System.Reflection.BindingFlags.InvokeMethod,  null, shortcut, null);
            }
        }

        // アンインストール
        public override void Uninstall(IDictionary savedState)
        {
            base.Uninstall(savedState);

            // レジストリからインストールパス取得
            string appRootDir = Bellaro.Common.RegistryUtil.ReadAppRootPath();
            // Empty means no value, no key or a read error; folder cleanup is then skipped, but
            // the shortcut is still removed.
            if (!string.IsNullOrEmpty(appRootDir))
            {
                // 作成したすべてのフォルダを削除する
                var createdDir = Path.Combine(appRootDir, "MementoMori");

                DirectoryInfo removeDir = new DirectoryInfo(createdDir);
                if (removeDir.Exists)
                {
                    // Button2 makes No the default, so pressing Enter keeps the data;
                    // ServiceNotification lets the box show on the active desktop from the
                    // installer's process.
                    var result = MessageBox.Show(
                            string.Format(DirectoryDeleteMessageFormat, createdDir),
                            DirectoryDeleteTitle,
                            MessageBoxButtons.YesNo,
                            MessageBoxIcon.Warning,
                            MessageBoxDefaultButton.Button2,
                            MessageBoxOptions.ServiceNotification);

                        if (result == DialogResult.Yes)
                        {
                            try
                            {
                                // true deletes recursively, including every file and subfolder.
                                removeDir.Delete(true);
                            }
                            catch (Exception e)
                            {
                                MessageBox.Show(e.ToString());
                            }
                        }
                }
            }

            // ショートカット削除
            string file = Path.Combine(GetDesktopPath(), ShortCutName);
            // When GetDesktopPath returns empty, Path.Combine yields just the shortcut name, so
            // the check looks in the current directory.
            if (File.Exists(file))
            {
                File.Delete(file);
            }
        }
        
        /// <summary>
        /// Returns the first existing folder among these: the system Desktop, then under %OneDrive%
        /// the folder デスクトップ and then Desktop, then the same two under %OneDriveCommercial%. For
        /// example, if the system Desktop is missing and only %OneDrive%\Desktop exists, the third
        /// candidate is returned.
        /// </summary>
        private string GetDesktopPath()
        {
            // NOTE: GetFolderPathでデスクトップパスを取得すると、OneDriveとの連動オン時にユーザーディレクトリのパスを返すくさい
            //      それを回避するためにOneDriveの環境変数からデスクトップパスを作って返す

            var desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            if (Directory.Exists(desktop))
            {
                return desktop;
            }

            var oneDrive = Environment.GetEnvironmentVariable("OneDrive");
            if (!string.IsNullOrEmpty(oneDrive))
            {
                var   oneDriveDesktop  = Path.Combine(oneDrive, "デスクトップ");
                if (Directory.Exists(oneDriveDesktop))
                {
                    return oneDriveDesktop;
                }
                else
                {
                    oneDriveDesktop = Path.Combine(oneDrive, "Desktop");
                    if (Directory.Exists(oneDriveDesktop))
                    {
                        return oneDriveDesktop;
                    }
                }
            }
            var oneDriveCommercial = Environment.GetEnvironmentVariable("OneDriveCommercial");
            if (!string.IsNullOrEmpty(oneDriveCommercial))
            {
                var   oneDriveDesktop  = Path.Combine(oneDriveCommercial, "デスクトップ");
                if (Directory.Exists(oneDriveDesktop))
                {
                    return oneDriveDesktop;
                }
                else
                {
                    oneDriveDesktop = Path.Combine(oneDriveCommercial, "Desktop");
                    if (Directory.Exists(oneDriveDesktop))
                    {
                        return oneDriveDesktop;
                    }
                }
            }
            // Reached only when none of the six candidates exists or both variables are unset.
            return string.Empty;
        }
    }
}
