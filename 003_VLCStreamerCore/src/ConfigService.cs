/*
 * Copies the persisted application settings into static fields that the rest of the code reads as
 * the current configuration. The copy happens when ConfigService is first used and again each time
 * ReadCurrentConfig is called.
 */
using VLC_Streamer_Configuration.SettingsService;

namespace VLC_Streamer_Core
{
    /// <summary>
    /// Represents the current application configuration
    /// </summary>
    public static class AppConfig
    {
        /// <summary>
        /// These initial values hold only until ConfigService is first used and its static
        /// constructor copies the settings over.
        /// </summary>
        public static bool DisableSubtitles = false;
        public static bool AacAudio = false;
        public static double Framerate = 25;
        public static string SubEncoding="system";
        public static int MaxVlcProcesses=3;
    }

    /// <summary>
    /// Static class responsible for loading the application configuration.
    /// </summary>
    public static class ConfigService
    {
        static ConfigService()
        {
            ReadCurrentConfig();
        }

        /// <summary>
        /// Reads current application settings
        /// </summary>
        public static void ReadCurrentConfig()
        {
            AppConfig.DisableSubtitles = !ApplicationSettings.Instance.ShowSubtitles;
            // Only the exact, case-sensitive value AAC turns on AAC audio.
            AppConfig.AacAudio= ApplicationSettings.Instance.AudioEncoding == "AAC";
            AppConfig.Framerate = ApplicationSettings.Instance.Framerate;
            AppConfig.SubEncoding = ApplicationSettings.Instance.SubtitleEncoding;
            AppConfig.MaxVlcProcesses = ApplicationSettings.Instance.MaxConversions;
        }

    }

}
