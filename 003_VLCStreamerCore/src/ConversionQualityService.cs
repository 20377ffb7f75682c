/*
 * Maps a conversion quality preset to concrete audio and video encoding numbers and to text shown
 * to the user. GetSettings holds the preset table, and Value applies it to the preset currently
 * selected in the settings. The name and description helpers describe a preset, and the
 * description repeats the numbers from GetSettings.
 */
using VLC_Streamer_Configuration;
using VLC_Streamer_Configuration.SettingsService;

namespace VLC_Streamer_Core
{
    /// <summary>
    /// Pairs the audio and video parameters of one conversion. Both start as new objects, so a
    /// selection not covered by the table still yields non-null parts.
    /// </summary>
    public class ConversionQualityValue
    {
        public AudioQualityValue AudioQuality;
        public VideoQualityValue VideoQuality;

        public ConversionQualityValue()
        {
            AudioQuality = new AudioQualityValue();
            VideoQuality = new VideoQualityValue();
        }
    }
    
    public static class ConversionQualityService
    {
        /// <summary>
        /// Re-reads the selected preset on every access, so a changed setting takes effect on the
        /// next read.
        /// </summary>
        public static ConversionQualityValue Value
        {
            get
            {
                return GetSettings(ApplicationSettings.Instance.ConversionSetting);
            }
        }

        public static ConversionQualityValue GetDefaultValue()
        {
            return GetSettings(ConversionQualitySelection.Normal);
        }

        /// <summary>
        /// Fills in audio bitrate, video bitrate, video width and keyframe for a preset. The
        /// presets rise from Low, with 200 video and 40 audio, to VeryHigh, with 2500 and 100.
        /// Custom instead takes both parts from the separately configured custom quality values. A
        /// selection outside these cases keeps the default-constructed values.
        /// </summary>
        public static ConversionQualityValue GetSettings(ConversionQualitySelection selection)
        {
            var settings = new ConversionQualityValue();
            switch (selection)
            {
                case ConversionQualitySelection.Low:
                        settings.AudioQuality.Bitrate = 40;

                        settings.VideoQuality.Bitrate = 200;
                        settings.VideoQuality.Width = 480;
                        settings.VideoQuality.Keyframe = 45;
                        break;
                case ConversionQualitySelection.Normal:
                        settings.AudioQuality.Bitrate = 60;

                        settings.VideoQuality.Bitrate = 600;
                        settings.VideoQuality.Width = 640;
                        settings.VideoQuality.Keyframe = 90;
                        break;
                case ConversionQualitySelection.High:
                        settings.AudioQuality.Bitrate = 100;

                        settings.VideoQuality.Bitrate = 1800;
                        settings.VideoQuality.Width = 960;
                        settings.VideoQuality.Keyframe = 90;
                        break;
                case ConversionQualitySelection.VeryHigh:
                        settings.AudioQuality.Bitrate = 100;

                        settings.VideoQuality.Bitrate = 2500;
                        settings.VideoQuality.Width = 1280;
                        settings.VideoQuality.Keyframe = 90;
                        break;
                case ConversionQualitySelection.Custom:
                        // Both parts are replaced by the custom-quality services' values rather
                        // than filled in field by field.
                        settings.AudioQuality=AudioQualityService.Value;
                        settings.VideoQuality = VideoQualityService.Value;
                        break;
            }
            return settings;
        }

        /// <summary>
        /// Pokaže ime izbranega preset-a kakovosti.
        /// </summary>
        /// <param name="conversionQualitySelection">Izbrani preset</param>
        /// <returns>Ime preset-a</returns>
        public static string GetQualityName(ConversionQualitySelection conversionQualitySelection )
        {
            switch (conversionQualitySelection)
            {
                case ConversionQualitySelection.Low:
                    return "Low bandwidth";
                case ConversionQualitySelection.Normal:
                    return "Normal resolution";
                case ConversionQualitySelection.High:
                    return "High resolution";
                case ConversionQualitySelection.VeryHigh:
                    return "Very high resolution";
                case ConversionQualitySelection.Custom:
                    return "Custom";
            }
            return "Custom";
        }

        /// <summary>
        /// Builds a short sentence, a blank line, and then width, video bitrate and audio bitrate,
        /// one per line. For Normal this gives Good for normal use., a blank line, Width: 640 px.,
        /// Video bitrate: 600 Kbps. and Audio bitrate: 60 Kbps. Custom returns an empty string
        /// early because its numbers are set by the user.
        /// </summary>
        public static string GetQualityDescription(ConversionQualitySelection conversionQualitySelection)
        {
            string answer = "";
            switch (conversionQualitySelection)
            {
                case ConversionQualitySelection.Low:
                    answer = "Good for slower networks.";
                    break;

                case ConversionQualitySelection.Normal:
                    answer = "Good for normal use.";
                    break;

                case ConversionQualitySelection.High:
                    answer = "Good for iPad - requires fast network.";
                    break;

                case ConversionQualitySelection.VeryHigh:
                    answer = "HD for AppleTV - requires super fast network!";
                    break;

                case ConversionQualitySelection.Custom:
                    return "";
            }
            answer += "\r\n\r\n";
            // The figures come from GetSettings, so the text stays in step with the preset table.
            var settings = GetSettings(conversionQualitySelection);
            answer += string.Format("Width: {0} px.\r\n",settings.VideoQuality.Width);
            answer += string.Format("Video bitrate: {0} Kbps.\r\n", settings.VideoQuality.Bitrate);
            answer += string.Format("Audio bitrate: {0} Kbps.", settings.AudioQuality.Bitrate);
            return answer;
        }

    }
}
