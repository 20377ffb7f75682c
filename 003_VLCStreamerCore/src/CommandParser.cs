using System;

namespace VLC_Streamer_Core
{
    public static class CommandParser
    {
        /// <summary>
        /// The text after token up to the next '&amp;' or the end, still escaped; empty when token is missing.
        /// </summary>
        public static string GetParam(string cmd, string token)
        {
            var start = cmd.IndexOf(token, StringComparison.Ordinal);
            if (start < 0)
            {
                return "";
            }
            start += token.Length;
            var end = cmd.IndexOf('&', start);
            return end < 0 ? cmd.Substring(start) : cmd.Substring(start, end - start);
        }
    }
}
