using System.Collections.Generic;
using System.Linq;
using Hobbyist_Core;
using VLC_Streamer_Core;
using VLC_Streamer_Configuration;

namespace VLC_Streamer_Configuration
{
    /// <summary>
    /// Builds browse entries for network servers and their shares.
    /// </summary>
    public class NetworkService
    {
        public struct NetworkStatus
        {
            public const string waiting = "waiting";
            public const string complete = "complete";

        }
        public static List<BrowseEntry> NetworkEntries;

        public static void FillServers()
        {
            ServerList.ServerType = ServerTypeEnum.Unknown;

            // ServerType is reset to Unknown before listing, so the list is not limited to an
            // earlier server type.
            var servers = ServerList.GetList("");

            //Sparkle call can be null
            if (servers == null)
                return;
            //sort list case sensitive, to ensure same sequence as in windows explorer network entry  
            var sortedServers = servers.OrderBy(sorted => sorted);
            try
            {
                // Each server becomes a network entry with a "//" prefixed path; if building
                // fails, the list is set to empty rather than left as before.
                NetworkEntries = sortedServers
                .Select(s => new BrowseEntry(s, "//" + s , FileType.network, 0))
                .ToList();
            }
            catch 
            {
                    NetworkEntries = new List<BrowseEntry>();  
            }

            

        }


        /// <summary>
        /// The list is passed by ref because sorting replaces it with a new list instance.
        /// </summary>
        public static void FillShares(ref List<BrowseEntry> list, string server)
        {
            var shares = ShareCollection.GetShares(server);

            //Sparkle call can be null
            if (shares == null)
                return;
            //add only file system shares, filter out hidden shares (and remove duplicates)
            list.AddRange( shares.Cast<Share>()
                .Where(share => share.ShareType == ShareType.FileSystem &
                                share.ToString().IndexOf("$") == -1)
                .Select(share =>
                new BrowseEntry(share.NetName, share.ToString(), FileType.network, 0)));

            // Sort/concat all network list together: servers first, then shares..
            list = list.OrderBy(p => p.type)
                    .ThenBy(p => p.name).ToList();
        }
    }
}
