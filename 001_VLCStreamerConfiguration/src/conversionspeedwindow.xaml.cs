/*
 * Dialog for entering a conversion speed multiplier. It filters keystrokes so the box only holds
 * text that parses as a number. On confirmation it checks that the value is between 0.5 and 4,
 * stores it in application settings, copies it to the owner window's slider, and closes. The
 * window's Owner must be an AdvancedSettings, or the cast in SaveAndClose throws.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Hobbyist_Core;
using VLC_Streamer_Configuration.SettingsService;
using System.Globalization;

namespace VLC_Streamer_Configuration
{
    /// <summary>
    /// Interaction logic for conversionspeedwindow.xaml
    /// </summary>
    public partial class ConversionSpeedWindow
    {
        public ConversionSpeedWindow()
        {
            InitializeComponent();
        }

        private void SaveAndClose()
        {
            // A failed parse leaves speed at 0, which is outside the range below, so bad input
            // shows the message instead of saving.
            double speed = 0;
            try
            {
                speed = double.Parse(conversionSpeedEdit.Text);
            }
            catch
            {
            }
            if (speed < 0.5 || speed > 4)
            {
                MetroMessageBoxDispatcher.Instance.Show("Please enter conversion speed between 0.5 and 4.", "VLC Streamer", MessageBoxMetro.MessageBoxType.OK, this);
                return;
            }
            // The owner's slider works in percent, so 1.5 becomes 150.
            ApplicationSettings.Instance.SpeedAdjustment = (float)speed;
            ((AdvancedSettings)Owner).speedSlider.Value = speed * 100;
            Close();
        }

        private void setConversionSpeedButton_Click(object sender, RoutedEventArgs e)
        {
            // Empty text is ignored, with no message shown.
            if (conversionSpeedEdit.Text.Length > 0)
            {
                SaveAndClose();
            }
        }

        private void ConversionSpeedEditPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            TextBox fieldValue = sender as TextBox;
            // The typed text replaces the selection.
            string keptText = fieldValue.Text.Remove(fieldValue.SelectionStart, fieldValue.SelectionLength);
            string text = keptText.Insert(fieldValue.SelectionStart, e.Text);
            // Spaces are rejected even though double.Parse would accept surrounding whitespace.
            if (e.Text == " ")
            {
                e.Handled = true;
                return;
            }
            // A decimal separator is let through even when the result would not parse on its own
            // (such as a leading "."), but only if the kept text has no separator yet.
            if (e.Text == NumberFormatInfo.CurrentInfo.NumberDecimalSeparator && !keptText.Contains(NumberFormatInfo.CurrentInfo.NumberDecimalSeparator))
            {
                e.Handled = false;
                return;
            }
            try
            {
                // The whole candidate text is tested, so typing "5" into "1.2" gives "1.25" and is
                // allowed, while "a" gives "1.2a" and is blocked.
                double.Parse(text);
            }
            catch
            {
                e.Handled = true;
                return;
            }
            e.Handled = false;
        }

        private void ConversionSpeedWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            // Selecting all lets the first keystroke replace the current value.
            conversionSpeedEdit.Focus();
            conversionSpeedEdit.SelectAll();
        }
    }
}
