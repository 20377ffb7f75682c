/*
 * Splits a query string on '?' and '&' into a dictionary of names to unescaped values.
 */
using System;
using System.Collections.Generic;

namespace VLC_Streamer_Core
{
    public static class ParamsHelper
    {
        /// <summary>
        /// Every name=value of a query such as "?command=create&amp;file=C%3A%2Fa.avi", values unescaped.
        /// </summary>
        public static Dictionary<string, string> ParseParams(string cmd)
        {
            var result = new Dictionary<string, string>();
            foreach (var pair in cmd.Split(new[] { '?', '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var equals = pair.IndexOf('=');
                // A pair without '=', or with an empty name, is skipped; "a=b=c" gives name a and
                // value "b=c".
                if (equals > 0)
                {
                    // A repeated name keeps its last value.
                    result[pair.Substring(0, equals)] = Uri.UnescapeDataString(pair.Substring(equals + 1));
                }
            }
            return result;
        }
    }
}
