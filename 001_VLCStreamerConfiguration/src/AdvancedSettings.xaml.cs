/*
 * A WPF window that copies the shared application settings into its controls and writes them back
 * whenever a control changes. Loading fills every control while a guard flag is set, so the change
 * events raised by that filling do not save half-loaded values. Each change handler calls the save
 * routine. Saving reads all controls into the settings object, persists it, and then reloads,
 * which refreshes the visibility rules that depend on the checkboxes. Reset and the font dialog
 * also finish by reloading from the settings.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using MahApps.Metro.Controls;

namespace VLC_Streamer_Configuration
{
    /// <summary>
    /// Interaction logic for AdvancedSettings.xaml
    /// </summary>
    public partial class AdvancedSettings : MetroWindow
    {
        /// <summary>
        /// Stays false until the first load finishes, so saving ignores events raised while the
        /// window is being built and the combo boxes receive their item sources.
        /// </summary>
        bool _loaded;
        /// <summary>
        /// True while a load is running. Control events caused by assigning values then do not
        /// write partial state back. It also keeps the reload at the end of a save from triggering
        /// another save.
        /// </summary>
        bool _blockSave;

        public AdvancedSettings()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Nothing is saved here, because settings are written as each control changes.
        /// </summary>
        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Item sources are set before loading because the selected indexes chosen there are
        /// positions in these lists. The subtitle and audio language boxes share the same Languages
        /// list.
        /// </summary>
        private void AdvancedSettings_Loaded_1(object sender, RoutedEventArgs e)
        {
            comboLang.ItemsSource = SettingsService.ApplicationSettings.Instance.Languages;
            comboEncoding.ItemsSource = SettingsService.ApplicationSettings.Instance.EncodingDescriptions;
            comboAudioLang.ItemsSource = SettingsService.ApplicationSettings.Instance.Languages;
            LoadAdvancedSettings();
        }

        private void LoadAdvancedSettings()
        {
            _blockSave = true;
            checkboxDeinterlace.IsChecked = SettingsService.ApplicationSettings.Instance.Deinterlace;
            checkboxAdjust.IsChecked = SettingsService.ApplicationSettings.Instance.SpeedAdjustmentOn;
            checkboxSubtitles.IsChecked = SettingsService.ApplicationSettings.Instance.ShowSubtitles;
            checkboxFont.IsChecked = SettingsService.ApplicationSettings.Instance.CustomFont;

            // When subtitles are off, the subtitle font, language and encoding controls are
            // collapsed and take no layout space.
            var subTitleVisibility = checkboxSubtitles.IsChecked == true? Visibility.Visible : Visibility.Collapsed;

            checkboxFont.Visibility = comboLang.Visibility = labelLang.Visibility = labelEncoding.Visibility = comboEncoding.Visibility = subTitleVisibility;

            // The font sample and button are hidden but keep their space. They appear only when
            // subtitles and custom font are both checked.
            var fontVisibility = Visibility.Hidden;

            if (subTitleVisibility == Visibility.Visible && checkboxFont.IsChecked == true)
            {
                fontVisibility = Visibility.Visible;
            }

            fontSample.Visibility = fontButton.Visibility = fontVisibility;

            // MaxConversions counts from 1 and the index counts from 0, so a value of 3 selects
            // the third item.
            comboMaxConv.SelectedIndex = SettingsService.ApplicationSettings.Instance.MaxConversions - 1;

            var speedVisibility = checkboxAdjust.IsChecked == true? Visibility.Visible : Visibility.Hidden;

            labelSpeed.Visibility = speedSlider.Visibility = speedVisibility;
            // The slider works in hundredths, so a SpeedAdjustment of 1.25 puts the slider at 125.
            speedSlider.Value = SettingsService.ApplicationSettings.Instance.SpeedAdjustment * 100;

            // Encodings and the encoding descriptions share positions. A value not in the list
            // gives -1, which leaves the combo with no selection.
            var encodingIndex = SettingsService.ApplicationSettings.Instance.Encodings.IndexOf(SettingsService.ApplicationSettings.Instance.SubtitleEncoding);
            comboEncoding.SelectedIndex = encodingIndex;

            // Linear search by Value. If no language matches, the combo keeps its previous
            // selection.
            var languages = SettingsService.ApplicationSettings.Instance.Languages.ToList();
            for (int i = 0; i < languages.Count; i++)
            {
                if (languages[i].Value == SettingsService.ApplicationSettings.Instance.SubtitleLanguage)
                {
                    comboLang.SelectedIndex = i;
                    break;
                }
            }
            for (int i = 0; i < languages.Count; i++)
            {
                if (languages[i].Value == SettingsService.ApplicationSettings.Instance.AudioLanguage)
                {
                    comboAudioLang.SelectedIndex = i;
                    break;
                }
            }

            // Framerates are matched within EPSILON because some saved values come from float
            // literals. For example, 29.97f widened to double is about 29.9699993, which is within
            // 0.0001 of 29.97. If nothing matches, the selection is left unchanged.
            if (Math.Abs(SettingsService.ApplicationSettings.Instance.Framerate - 25d) < EPSILON)
            {
                comboFramerate.SelectedIndex = 0;
            }

            if (Math.Abs(SettingsService.ApplicationSettings.Instance.Framerate - 29.97) < EPSILON)
            {
                comboFramerate.SelectedIndex = 1;
            }

            if (Math.Abs(SettingsService.ApplicationSettings.Instance.Framerate - 23.976) < EPSILON)
            {
                comboFramerate.SelectedIndex = 2;
            }

            if (Math.Abs(SettingsService.ApplicationSettings.Instance.Framerate - 15d) < EPSILON)
            {
                comboFramerate.SelectedIndex = 3;
            }

            if (Math.Abs(SettingsService.ApplicationSettings.Instance.Framerate - 0d) < EPSILON)
            {
                comboFramerate.SelectedIndex = 4;
            }

            // Any value other than "MP3" selects the second item.
            if (SettingsService.ApplicationSettings.Instance.AudioEncoding == "MP3")
            {
                comboAudioEncoding.SelectedIndex = 0;
            }
            else
            {
                comboAudioEncoding.SelectedIndex = 1;
            }

            // Shows the slider value divided by 100 to two decimals, so 125 becomes "1.25".
            labelSpeed.Text = string.Format("{0:0.00}", (float) speedSlider.Value / 100f);

            // The guard is released before the font sample is built. The sample only touches
            // display properties and raises no save.
            _loaded = true;
            _blockSave = false;

            // Family plus readable modifier plus the rounded size. For example, family "Arial",
            // modifier " Bold" and size 11.6 give "Arial Bold 12pts".
            fontSample.Content = SettingsService.ApplicationSettings.Instance.FontFamily + SettingsService.ApplicationSettings.Instance.FontModifierReadable+ " " + ((int) Math.Round((double) SettingsService.ApplicationSettings.Instance.FontSize)).ToString() + "pts";

            System.Windows.Media.FontFamily font = new System.Windows.Media.FontFamily(SettingsService.ApplicationSettings.Instance.FontFamily);
            fontSample.FontFamily = font;

            // Any non-empty modifier text draws the sample in bold.
            if (!string.IsNullOrEmpty(SettingsService.ApplicationSettings.Instance.FontModifierReadable))
            {
                fontSample.FontWeight = System.Windows.FontWeights.Bold;
            }
            else
            {
                fontSample.FontWeight = System.Windows.FontWeights.Regular;
            }
        }

        /// <summary>
        /// Resets the conversion settings and then reloads, so the controls show the reset values.
        /// </summary>
        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
            SettingsService.ApplicationSettings.Instance.ResetConversionSettings();
            LoadAdvancedSettings();
        }

        private void SaveAdvancedSettings()
        {
            // Returns during construction, before the first load, and while a load is assigning
            // values.
            if (!_loaded || _blockSave)
                return;

            SettingsService.ApplicationSettings.Instance.Deinterlace = checkboxDeinterlace.IsChecked ?? false;
            SettingsService.ApplicationSettings.Instance.SpeedAdjustment = (float) speedSlider.Value / 100f;
            SettingsService.ApplicationSettings.Instance.SpeedAdjustmentOn = checkboxAdjust.IsChecked ?? false;
            SettingsService.ApplicationSettings.Instance.ShowSubtitles = checkboxSubtitles.IsChecked ?? false;
            // Reverses the load mapping: index 2 stores 3.
            SettingsService.ApplicationSettings.Instance.MaxConversions = comboMaxConv.SelectedIndex + 1;
            SettingsService.ApplicationSettings.Instance.CustomFont = checkboxFont.IsChecked ?? false;
            // Index 0 stores "MP3". Any other index stores "AAC".
            if (comboAudioEncoding.SelectedIndex == 0)
            {
                SettingsService.ApplicationSettings.Instance.AudioEncoding = "MP3";
            }
            else
            {
                SettingsService.ApplicationSettings.Instance.AudioEncoding = "AAC";
            }

            // Relies on the encoding combo's items being in the same order as Encodings.
            SettingsService.ApplicationSettings.Instance.SubtitleEncoding = SettingsService.ApplicationSettings.Instance.Encodings[comboEncoding.SelectedIndex];

            var languages = SettingsService.ApplicationSettings.Instance.Languages.ToList();

            // Both language combos use Languages as their item source, so their indexes map
            // straight into this list.
            SettingsService.ApplicationSettings.Instance.SubtitleLanguage = languages[comboLang.SelectedIndex].Value;
            SettingsService.ApplicationSettings.Instance.AudioLanguage = languages[comboAudioLang.SelectedIndex].Value;

            // Indexes outside 0 to 4 leave Framerate unchanged.
            switch (comboFramerate.SelectedIndex)
            {
                case 0:
                    SettingsService.ApplicationSettings.Instance.Framerate = 25.0;
                    break;
                case 1:
                    // These float literals are widened to double, which is why loading compares
                    // with a tolerance rather than equality.
                    SettingsService.ApplicationSettings.Instance.Framerate = 29.97f;
                    break;
                case 2:
                    SettingsService.ApplicationSettings.Instance.Framerate = 23.976f;
                    break;
                case 3:
                    SettingsService.ApplicationSettings.Instance.Framerate = 15.0;
                    break;
                case 4:
                    SettingsService.ApplicationSettings.Instance.Framerate = 0.0;
                    break;
            }

            // Persists first, then reloads under the guard, so visibility follows the new checkbox
            // states without starting another save.
            SettingsService.ApplicationSettings.SaveSettings();

            LoadAdvancedSettings();
        }

        /// <summary>
        /// Each control's change event saves the whole settings set, not just the value that
        /// changed.
        /// </summary>
        private void ComboMaxConv_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SaveAdvancedSettings();
        }

        private void comboFramerate_SelectionChanged_1(object sender, SelectionChangedEventArgs e)
        {
            SaveAdvancedSettings();
        }

        /// <summary>
        /// The speed is saved only when a drag ends. ValueChanged only updates the label, so values
        /// passed during a drag are not persisted one by one.
        /// </summary>
        private void SpeedSlider_OnDragCompleted(object sender, DragCompletedEventArgs dragCompletedEventArgs)
        {
            SaveAdvancedSettings();
        }

        private void CheckboxDeinterlace_OnClick(object sender, RoutedEventArgs e)
        {
            SaveAdvancedSettings();
        }

        private void CheckboxAdjust_OnClick(object sender, RoutedEventArgs e)
        {
            SaveAdvancedSettings();
        }

        private void CheckboxSubtitles_OnClick(object sender, RoutedEventArgs e)
        {
            SaveAdvancedSettings();
        }

        private void comboLang_SelectionChanged_1(object sender, SelectionChangedEventArgs e)
        {
            SaveAdvancedSettings();
        }

        private void comboEncoding_SelectionChanged_1(object sender, SelectionChangedEventArgs e)
        {
            SaveAdvancedSettings();
        }

        /// <summary>
        /// Tolerance for matching stored framerates to combo entries during loading.
        /// </summary>
        public double EPSILON = 0.0001;

        private void SpeedSlider_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The null check covers ValueChanged firing while InitializeComponent is still
            // building the window, before labelSpeed is assigned.
            if (labelSpeed != null)
                labelSpeed.Text = string.Format("{0:0.00}", (float) speedSlider.Value / 100f);
        }

        private void LabelSpeed_OnMouseLeftButtonUp(object sender, RoutedEventArgs routedEventArgs)
        {
            // Opens the speed editor as a modal child, pre-filled with the speed shown in the
            // label.
            var editSpeed = new ConversionSpeedWindow();
            editSpeed.Owner = this;
            editSpeed.conversionSpeedEdit.Text = labelSpeed.Text;
            editSpeed.ShowDialog();
        }

        private void FontButton_OnClick(object sender, RoutedEventArgs e)
        {
            // FontChooser is seeded through static fields before the dialog is created. Bold is
            // set only when FontStyle is exactly Bold. After the dialog closes, the controls are
            // reloaded to show any font change.
            FontChooser.fontName = SettingsService.ApplicationSettings.Instance.FontFamily;
            FontChooser.fontSize = (int) SettingsService.ApplicationSettings.Instance.FontSize;
            FontChooser.bold = SettingsService.ApplicationSettings.Instance.FontStyle == System.Drawing.FontStyle.Bold;
            var dlg = new FontChooser {Owner = this};
            dlg.ShowDialog();
            LoadAdvancedSettings();
        }

        private void CheckboxFont_OnClick(object sender, RoutedEventArgs e)
        {
            SaveAdvancedSettings();
        }

        private void comboAudioLang_SelectionChanged_1(object sender, SelectionChangedEventArgs e)
        {
            SaveAdvancedSettings();
        }

        /// <summary>
        /// Selecting the audio encoding saves index 0 as "MP3" and any other index as "AAC".
        /// </summary>
        private void comboAudioEncoding_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SaveAdvancedSettings();
        }
    }
}
