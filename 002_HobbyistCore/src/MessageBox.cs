using System.Windows;
using System.Windows.Controls;
using static Hobbyist_Core.MessageBoxMetro;

namespace Hobbyist_Core {
    public partial class MessageBox {
        public MessageBox(string message, string title, MessageBoxType type) {
            InitializeComponent();
            textMessage.Text = message;
            Title = title;

            // The markup shows OK, Yes and No; each type collapses the unused ones, and only
            // YesNoCancel shows the Cancel button that the markup collapses.
            switch (type) {
                case MessageBoxType.OK:
                    btnYes.Visibility = btnNo.Visibility = Visibility.Collapsed;
                    btnOK.Visibility = Visibility.Visible;
                    break;

                case MessageBoxType.YesNo:
                    btnYes.Visibility = btnNo.Visibility = Visibility.Visible;
                    btnOK.Visibility = Visibility.Collapsed;
                    break;

                case MessageBoxType.YesNoCancel:
                    btnYes.Visibility = btnNo.Visibility = btnCancel.Visibility = Visibility.Visible;
                    btnOK.Visibility = Visibility.Collapsed;
                    break;
            }
        }

        /// <summary>
        /// Set before Close, since closing ends ShowDialog and the caller then reads it.
        /// </summary>
        private void BtnYesClick(object sender, RoutedEventArgs e) {
            MetroMessageBoxDispatcher.Instance.Answer = MessageBoxAnswer.Yes;
            Close();
        }

        private void BtnNoClick(object sender, RoutedEventArgs e) {
            MetroMessageBoxDispatcher.Instance.Answer = MessageBoxAnswer.No;
            Close();
        }

        /// <summary>
        /// OK and Cancel set no answer, so Show returns Other, as when the window is closed.
        /// </summary>
        private void BtnOKClick(object sender, RoutedEventArgs e) {
            Close();
        }
    }
}
