// Stand-in for Ookii.Dialogs.Wpf, which NuGet does not serve here: only the members the program
// calls, on Windows Forms' FolderBrowserDialog.
using System;
using System.Windows;
using System.Windows.Interop;

namespace Ookii.Dialogs.Wpf
{
    /// <summary>
    /// Asks the user for a folder.
    /// </summary>
    public class VistaFolderBrowserDialog
    {
        public string Description { get; set; }

        /// <summary>
        /// Windows Forms' dialog has no title to set on .NET Framework, so the description shows
        /// in its body either way.
        /// </summary>
        public bool UseDescriptionForTitle { get; set; }

        /// <summary>
        /// The chosen folder; only set when the user confirms.
        /// </summary>
        public string SelectedPath { get; set; }

        public bool? ShowDialog(Window owner)
        {
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog { Description = Description })
            {
                if (dialog.ShowDialog(new OwnerWindow(new WindowInteropHelper(owner).Handle)) != System.Windows.Forms.DialogResult.OK)
                    return false;
                SelectedPath = dialog.SelectedPath;
                return true;
            }
        }

        private class OwnerWindow : System.Windows.Forms.IWin32Window
        {
            public OwnerWindow(IntPtr handle)
            {
                Handle = handle;
            }

            public IntPtr Handle { get; }
        }
    }
}
