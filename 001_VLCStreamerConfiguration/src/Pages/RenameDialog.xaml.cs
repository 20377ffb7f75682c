using System.Windows;
using MahApps.Metro.Controls;

namespace VLC_Streamer_Configuration.Pages
{
    public partial class RenameDialog : MetroWindow
    {
        public RenameDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The movie's current name, shown in the text box. It hides Window.Name, which only takes
        /// identifiers.
        /// </summary>
        public new string Name
        {
            get { return nameEdit.Text; }
            set { nameEdit.Text = value; }
        }

        /// <summary>
        /// Set by OK only; closing any other way leaves it empty.
        /// </summary>
        public string NewName { get; private set; } = "";

        private void WindowLoaded(object sender, RoutedEventArgs e)
        {
            nameEdit.Focus();
            nameEdit.SelectAll();
        }

        private void OkButtonClick(object sender, RoutedEventArgs e)
        {
            NewName = nameEdit.Text;
            Close();
        }
    }
}
