/*
 * Checks that ApplicationSettings keeps its values through a save and a load, falls back to
 * defaults when the settings file is missing or not JSON, and that its two reset methods restore
 * defaults. The file lives under the application data folder that TestEnvironment redirects into
 * its temporary root, so the tests can delete and overwrite it. The constructor builds the working
 * folder and model state that the settings tests share with the other test classes.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using VLC_Streamer_Configuration.SettingsService;
using Xunit;

namespace VLCStreamer.Tests
{
    public class SettingsTests
    {
        private static string SettingsFile =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Sample Vendor", "VLC Streamer", "settings.json");

        public SettingsTests()
        {
            // The returned folder is not kept; the call is here for the settings and log path it
            // sets.
            TestEnvironment.NewWorkingFolder();
        }

        [Fact]
        public void SavedValuesComeBackAfterLoading()
        {
            // A folder that exists, since the working folder is read back after the load.
            var folder = TestEnvironment.NewFolder("custom");
            var settings = ApplicationSettings.Instance;
            settings.WorkingFolder = folder;
            settings.NetworkPort = 50123;
            settings.PasswordHash = "5eb65d433a752f20d1da4eb86c784c8a";
            settings.PasswordEmpty = false;
            settings.LimitDirectoriesList = new StringCollection { "C:\\Movies", "D:\\Films" };
            settings.ConversionSetting = ConversionQualitySelection.Custom;
            settings.Framerate = 29.97;
            settings.SpeedAdjustment = 1.25f;
            // Writes every value set above to the settings file; LoadSettings then reads them back
            // from it.
            ApplicationSettings.SaveSettings();

            ApplicationSettings.LoadSettings();

            // Instance is read again after LoadSettings rather than trusting the earlier
            // reference.
            settings = ApplicationSettings.Instance;
            Assert.False(settings.FirstStart);
            Assert.False(settings.SettingsCorrupted);
            Assert.Equal(folder, settings.WorkingFolder);
            Assert.Equal(50123, settings.NetworkPort);
            // A port other than the default must not be flagged as the default.
            Assert.False(settings.NetworkPortIsDefault);
            Assert.Equal("5eb65d433a752f20d1da4eb86c784c8a", settings.PasswordHash);
            Assert.False(settings.PasswordEmpty);
            // Both list entries must come back in their order.
            Assert.Equal(new[] { "C:\\Movies", "D:\\Films" }, settings.LimitDirectoriesList.Cast<string>());
            Assert.Equal(ConversionQualitySelection.Custom, settings.ConversionSetting);
            Assert.Equal(29.97, settings.Framerate);
            Assert.Equal(1.25f, settings.SpeedAdjustment);
        }

        [Fact]
        public void MissingOrUnreadableFileGivesTheDefaults()
        {
            // With no file, loading counts as a first start, and a missing file is not reported as
            // corrupted.
            File.Delete(SettingsFile);
            ApplicationSettings.LoadSettings();
            Assert.True(ApplicationSettings.Instance.FirstStart);
            Assert.False(ApplicationSettings.Instance.SettingsCorrupted);

            // Set just before the corrupted load, so reading 54340 afterwards shows that the load
            // replaced this value with the default.
            ApplicationSettings.Instance.NetworkPort = 50124;
            File.WriteAllText(SettingsFile, "{ this is not a settings file");
            ApplicationSettings.LoadSettings();

            var settings = ApplicationSettings.Instance;
            Assert.True(settings.SettingsCorrupted);
            Assert.Equal(54340, settings.NetworkPort);
            Assert.True(settings.NetworkPortIsDefault);
            Assert.True(settings.PasswordEmpty);
            Assert.Equal(ConversionQualitySelection.Normal, settings.ConversionSetting);
            Assert.Equal(150, settings.VideoBitrate);
            Assert.Equal(60, settings.AudioBitrate);
            Assert.True(settings.ShowSubtitles);
            Assert.Equal("MP3", settings.AudioEncoding);
            Assert.Equal(25, settings.Framerate);
            Assert.Equal("system", settings.SubtitleEncoding);
            Assert.Equal(3, settings.MaxConversions);
            Assert.True(settings.DefaultWorkingFolder);
            // The working folder falls back to the default site root, with DefaultWorkingFolder
            // set.
            Assert.Equal(VLC_Streamer_Configuration.FileService.GetDefaultSiteRootPath(), settings.WorkingFolder);
        }

        [Fact]
        public void ResetConversionSettingsKeepsTheOtherValues()
        {
            var settings = ApplicationSettings.Instance;
            settings.NetworkPort = 50125;
            // A framerate of 0 must come back as the default 25.
            settings.Framerate = 0;
            settings.MaxConversions = 1;
            settings.AudioEncoding = "AAC";

            settings.ResetConversionSettings();

            Assert.Equal(25, settings.Framerate);
            Assert.Equal(3, settings.MaxConversions);
            Assert.Equal("MP3", settings.AudioEncoding);
            // ResetConversionSettings leaves the port alone, while ResetSettings resets it.
            Assert.Equal(50125, settings.NetworkPort);

            settings.ResetSettings();
            Assert.Equal(54340, settings.NetworkPort);
        }
    }
}
