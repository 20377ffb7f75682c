using System.Collections.Generic;

namespace VLC_Streamer_Configuration
{
    /// <summary>
    /// Which VLC process works for which movie, so a movie's conversion can be stopped.
    /// </summary>
    public class MovieVLCProcessDictionary
    {
        private static MovieVLCProcessDictionary _instance;

        public List<MovieVLCProcessEntry> ProcessList = new List<MovieVLCProcessEntry>();

        public static MovieVLCProcessDictionary Instance
        {
            get { return _instance ?? (_instance = new MovieVLCProcessDictionary()); }
        }
    }

    public class MovieVLCProcessEntry
    {
        public string MovieID;
        public int VLCProcessID;
    }
}
