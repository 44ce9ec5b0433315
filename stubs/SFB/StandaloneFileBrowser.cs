// Stands in for the missing part of the Standalone File Browser plug-in: only what the launcher calls.
// OpenFolderPanel shows a Windows Forms folder dialog.
using System;
using System.Windows.Forms;

namespace SFB
{
    public class ExtensionFilter
    {
    }

    public static class StandaloneFileBrowser
    {
        /// The chosen folder, or an empty array when cancelled.
        public static string[] OpenFolderPanel(string title, string directory, bool multiselect)
        {
            using (var dialog = new FolderBrowserDialog { Description = title, SelectedPath = directory })
            {
                return dialog.ShowDialog(new WindowWrapper(IntPtr.Zero)) == DialogResult.OK
                    ? new[] { dialog.SelectedPath }
                    : new string[0];
            }
        }
    }
}
