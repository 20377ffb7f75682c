using VLC_Streamer_Core.SettingsService;

namespace VLC_Streamer_Core
{
    public static class AudioQualityService
    {
        public static AudioQualityValue Value
        {
            get
            {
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
