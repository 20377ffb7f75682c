using System.Windows;
using System.Windows.Controls;

namespace Hobbyist_Core {
    public partial class MessageBox {
        public MessageBox(string message, string title, MessageBoxType type) {
            InitializeComponent();
            textMessage.Text = message;
            Title = title;

            // The markup shows all three buttons; each type collapses the unused ones.
            switch (type) {
                case MessageBoxType.OK:
                    btnYes.Visibility = btnNo.Visibility = Visibility.Collapsed;
                    btnOK.Visibility = Visibility.Visible;
                    break;

                case MessageBoxType.YesNo:
                    btnYes.Visibility = btnNo.Visibility = Visibility.Visible;
                    btnOK.Visibility = Visibility.Collapsed;
                    break;
            }
        }

        /// <summary>
        /// Set before Close, since closing ends ShowDialog and the caller then reads it.
        /// </summary>
        private void BtnYesClick(object sender, RoutedEventArgs e) {
            MessageBoxDispatcher.Instance.Answer = MessageBoxAnswer.Yes;
            Close();
        }

        private void BtnNoClick(object sender, RoutedEventArgs e) {
            MessageBoxDispatcher.Instance.Answer = MessageBoxAnswer.No;
            Close();
        }

        /// <summary>
        /// Sets no answer, so Show returns Other, as when the window is closed.
        /// </summary>
        private void BtnOKClick(object sender, RoutedEventArgs e) {
            Close();
        }
    }
}
