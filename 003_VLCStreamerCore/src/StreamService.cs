using System.IO;

namespace VLC_Streamer_Core
{
    public static class StreamService
    {
        /// <summary>
        /// A playlist is complete once VLC has written its end tag. Read shared, since VLC may
        /// still hold it open.
        /// </summary>
        public static bool IsCompleted(string playlist)
        {
            try
            {
                using (var fs = new FileStream(playlist, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var reader = new StreamReader(fs))
                {
                    return reader.ReadToEnd().Contains("#EXT-X-ENDLIST");
                }
            }
            catch
            {
                return false;
            }
        }
    }
}
