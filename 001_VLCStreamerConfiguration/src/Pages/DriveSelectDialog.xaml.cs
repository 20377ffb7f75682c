using System.IO;
using System.Linq;
using System.Windows;
using MahApps.Metro.Controls;

namespace VLC_Streamer_Configuration.Pages
{
    public partial class DriveSelectDialog : MetroWindow
    {
        /// <summary>
        /// Root of the drive chosen with OK, like "E:\". Cleared each time the dialog opens, so
        /// it stays empty when the dialog is cancelled.
        /// </summary>
        public static string SelectedDrive = "";

        public DriveSelectDialog()
        {
            InitializeComponent();
            SelectedDrive = "";
            drivesListBox.ItemsSource = DriveInfo.GetDrives().Where(drive => drive.IsReady).Select(drive => drive.RootDirectory.FullName).ToList();
        }

        private void OkButtonClick(object sender, RoutedEventArgs e)
        {
            if (drivesListBox.SelectedItem == null)
            {
                return;
            }
            SelectedDrive = (string) drivesListBox.SelectedItem;
            Close();
        }
    }
}
