/*
 * Holds video width and bitrate pairs. One comes from the current application settings and one is
 * a fixed default of bitrate 150 and width 0. Keyframe always reads 5, whatever is assigned.
 */
namespace VLC_Streamer_Configuration
{

    public struct VideoQualityValue
    {
        public int Width;
        public int Bitrate;

        // No actual keyframe setting - the value is fixed
        // and assigned values are ignored
        public int Keyframe { get { return 5; } set { } }
    }

    public static class VideoQualityService
    {
        public static VideoQualityValue Value
        {
          get
            {
                // The 45 assigned here is dropped by the empty setter, so Keyframe still reads 5.
                return new VideoQualityValue
                {
                    Bitrate = SettingsService.ApplicationSettings.Instance.VideoBitrate,
                    Width = SettingsService.ApplicationSettings.Instance.VideoWidth,
                    Keyframe = 45
                };
            }
        }

        public static VideoQualityValue GetDefaultValue()
        {
            // These defaults do not depend on the settings.
            return  new VideoQualityValue
                {
                    Bitrate = 150,
                    Width = 0,
                    Keyframe = 45
                };

        }
    }
}
