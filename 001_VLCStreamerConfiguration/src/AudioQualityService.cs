/*
 * Supplies audio quality values. Value builds a new AudioQualityValue on every read from the
 * stored AudioBitrate setting, and GetDefaultValue returns one with a bitrate of 60.
 */
namespace VLC_Streamer_Configuration
{
    using VLC_Streamer_Configuration.SettingsService;
    public static class AudioQualityService
    {
        public static AudioQualityValue Value
        {
            get
            {
                // return the value of the audio quality
                return new AudioQualityValue { Bitrate = ApplicationSettings.Instance.AudioBitrate };
            }
        }


        public static AudioQualityValue GetDefaultValue()
        {
            return new AudioQualityValue
                       {
                           Bitrate = 60
                       };
        }
    }
}
