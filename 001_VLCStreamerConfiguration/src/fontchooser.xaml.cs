/*
 * Font picker dialog that exchanges values through static fields. Callers set fontSize, bold and
 * fontName before showing it, and on load these seed the bold checkbox, sample text weight, size
 * slider and list selection. On close, the selected family (if any), the bold state and the slider
 * size are written to application settings. The static fields themselves are never updated here.
 */
using System;
using System.Windows;
using System.Windows.Media;
using VLC_Streamer_Configuration.SettingsService;

namespace VLC_Streamer_Configuration
{
    /// <summary>
    /// Interaction logic for fontchooser.xaml
    /// </summary>
    public partial class FontChooser
    {
        public FontChooser()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Read only in FontChooser_OnLoaded, so they must be set before the window loads.
        /// </summary>
        public static int fontSize;
        public static bool bold;
        public static string fontName;

        private void Bold_OnClick(object sender, RoutedEventArgs e)
        {
            // An indeterminate (null) checkbox state counts as not bold.
            bool state = Bold.IsChecked.GetValueOrDefault();
            if (state == true)
            {
                SampleBox.FontWeight = System.Windows.FontWeights.Bold;
            }
            else
            {
                SampleBox.FontWeight = System.Windows.FontWeights.Regular;

            }
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            // No save happens here; settings are written only in FontChooser_OnClosed.
            Close();
        }

        private void FontChooser_OnLoaded(object sender, RoutedEventArgs e)
        {
            var fonts = FontList.Items;
            Bold.IsChecked = bold;
            if (bold)
            {
                SampleBox.FontWeight = System.Windows.FontWeights.Bold;

            }
            else
            {
                SampleBox.FontWeight = System.Windows.FontWeights.Regular;
            }
            // Any exception from assigning the slider is swallowed, leaving the slider at its
            // prior value.
            try
            {
                fontSizeSlider.Value = fontSize;
            }
            catch
            {
            }
            // The match compares FontFamily.Source exactly, and only the first match is used. With
            // no match nothing is selected, and closing keeps the stored family.
            foreach (FontFamily font in fonts)
            {
                if (font.Source == fontName)
                {
                    FontList.SelectedItem = font;
                    FontList.ScrollIntoView(font);
                    break;
                }
            }
        }

        private void FontChooser_OnClosed(object sender, EventArgs e)
        {
            FontFamily selectedFont = FontList.SelectedItem as FontFamily;
            if (selectedFont != null)
            {
                ApplicationSettings.Instance.FontFamily = selectedFont.Source;
            }
            // Checked gives 1 (FontStyle.Bold); unchecked or null gives 0 (FontStyle.Regular).
            ApplicationSettings.Instance.FontStyle = (System.Drawing.FontStyle)Convert.ToInt32(Bold.IsChecked);
            ApplicationSettings.Instance.FontSize = (float)fontSizeSlider.Value;
        }
    }
}
