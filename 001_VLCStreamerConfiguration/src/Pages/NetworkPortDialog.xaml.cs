/*
 * Dialog that edits the HTTP server's port. Keystrokes are filtered to a number of one to five
 * digits with no leading zero. On save the value is range-checked, written to ApplicationSettings,
 * and the web server is restarted through SaveNetworkPort. SaveNetworkPort is static and leaves
 * SetPort and UsedPort as shared state holding the requested port and the last port tried.
 */
#region

using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using Griffin.WebServer;
using Hobbyist_Core;
using MahApps.Metro.Controls;
using VLC_Streamer_Configuration.SettingsService;
using TextBox = System.Windows.Controls.TextBox;

#endregion

namespace VLC_Streamer_Configuration.Pages
{
    public partial class NetworkPortDialog : MetroWindow
    {
        /// <summary>
        /// Holds the port taken from settings when the last restart began; UsedPort differs from it
        /// when startup had to move to a later port.
        /// </summary>
        public static int SetPort = 0;
        public static int UsedPort = 0;

        public NetworkPortDialog()
        {
            InitializeComponent();

            networkPortEdit.Focus();
            networkPortEdit.Text = ApplicationSettings.Instance.NetworkPort.ToString();
            networkPortEdit.SelectAll();
        }

        private void WindowLoaded(object sender, RoutedEventArgs e)
        {
        }

        public static void SaveNetworkPort(Window window)
        {
            WebServer.Instance.StopServer();
            var tries = 0;
            var success = false;

            SetPort = UsedPort = ApplicationSettings.Instance.NetworkPort;
            // Makes up to five start attempts, and each failure raises the saved port by one. With
            // 8080 and 8081 busy, the server ends on 8082 and settings keep 8082. If all five
            // attempts fail, the setting ends five above where it began.
            while (tries < 5)
            {
                if (!WebServer.Instance.StartServer())
                {
                    UsedPort = ++ApplicationSettings.Instance.NetworkPort;
                    tries++;
                    continue;
                }

                success = true;
                break;
            }

            if (!success)
            {
                MetroMessageBoxDispatcher.Instance.Show(VersionHelper.AppName + " was unable to start its Http server.\nThe most likely problem is that you have chosen a port which is already in use.\nYou can change the port in the settings.", VersionHelper.AppName, MessageBoxMetro.MessageBoxType.YesNo , window);
            }
        }


        private void SaveAndClose()
        {
            try
            {
                var port = Convert.ToInt32(networkPortEdit.Text);
                // Out-of-range values are thrown as OverflowException so they reach the same catch
                // as unparsable text; in either case nothing is saved and the dialog stays open.
                if (port < 1 || port > 65535)
                {
                    throw new OverflowException();
                }
                ApplicationSettings.Instance.NetworkPort = port;
            }
            catch
            {
                MetroMessageBoxDispatcher.Instance.Show("Please enter a valid port number, from 1 to 65535.", VersionHelper.AppName, MessageBoxMetro.MessageBoxType.YesNo, this);
                return;
            }

            SaveNetworkPort(this);

            Close();
        }

        private void setNetworkPortButton_Click(object sender, RoutedEventArgs e)
        {
            // Empty text is ignored without showing the error box.
            if (networkPortEdit.Text.Length > 0)
            {
                SaveAndClose();
            }
        }

        private void NetworkPortEditPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            
            TextBox currentTextBox = sender as TextBox;
            // Allows values up to 99999, so the 65535 limit is enforced in SaveAndClose.
            Regex regex = new Regex(@"^[1-9][0-9]{0,4}$");

            // Use SelectionStart property to find the caret position.
            // Insert the previewed text into the existing text in the textbox.

            string fullText = currentTextBox.Text;

            // Selected text would be replaced by the input, so it is removed before the result is
            // tested; with "8080" fully selected, typing "9" tests "9".
            if (currentTextBox.SelectionLength != 0)
            {
                fullText = fullText.Remove(currentTextBox.SelectionStart, currentTextBox.SelectionLength);
            }

            // Setting Handled drops the keystroke; typing "0" into an empty box fails the
            // leading-digit rule.
            e.Handled = !regex.IsMatch(fullText.Insert(currentTextBox.SelectionStart, e.Text));
        }

        private void setDefaultPortButton_Click(object sender, RoutedEventArgs e)
        {
            networkPortEdit.Text = ApplicationSettings.DefaultNetworkPort.ToString();
            SaveAndClose();
        
        }
    }
}
