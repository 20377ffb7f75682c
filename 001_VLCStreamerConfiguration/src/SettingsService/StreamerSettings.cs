/*
 * Plain holder for a password and version string, both empty by default.
 */
namespace VLC_Streamer_Configuration.SettingsService
{
    public class StreamerSettings
    {
        public string Password = "";
        public string Version = "";
    }
}
