/*
 * Keeps cached movie info per file name, and tests whether a file is missing from a movie result
 * list so stale cache entries can be pruned.
 */
using System.Collections.Generic;
using System.Linq;

namespace VLC_Streamer_Configuration
{
    public static class MovieInfoCache
    {
      public static readonly Dictionary<string, Dictionary<string, object>> infoResultDictionary = new Dictionary<string, Dictionary<string, object>>();

      public static bool EntryNotInRes(string file, List<MovieTypes.GetMoviesResult> res)
      {
        return res.All(movie => MovieUtils.GetFile(movie.createParams) != file);
      }
    }
}
