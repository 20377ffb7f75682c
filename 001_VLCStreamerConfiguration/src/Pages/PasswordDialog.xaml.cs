/*
 * Prompts for a new access password and stores only its MD5 hash in ApplicationSettings, clearing
 * the PasswordEmpty flag. The box opens prefilled with a fixed mask, so the current password is
 * never shown.
 */
#region

using System;
using System.Windows;
using Griffin.WebServer;
using Hobbyist_Core;
using MahApps.Metro.Controls;
using VLC_Streamer_Configuration.SettingsService;

#endregion

namespace VLC_Streamer_Configuration.Pages
{
    public partial class PasswordDialog : MetroWindow
    {
        private const string PasswordMask = "************";

        public PasswordDialog()
        {
            InitializeComponent();

            passwordEdit.Focus();
            passwordEdit.Password = PasswordMask;
            passwordEdit.SelectAll();
        }

        private void WindowLoaded(object sender, RoutedEventArgs e)
        {
        }

        private void SetPasswordButtonClick(object sender, RoutedEventArgs e)
        {
            // An untouched mask means nothing new was typed, so the stored hash is kept and the
            // dialog stays open.
            if (passwordEdit.Password.Equals(PasswordMask))
            {
                return;
            }
            if (passwordEdit.Password.Length > 0)
            {
                ApplicationSettings.Instance.PasswordHash = CryptHelper.MD5(passwordEdit.Password);
                ApplicationSettings.Instance.PasswordEmpty = false;
            }
            else
            {
                return;
            }

            Close();
        }
    }
}
