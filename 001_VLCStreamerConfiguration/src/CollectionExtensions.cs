using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace VLC_Streamer_Configuration
{
    public static class CollectionExtensions
    {
        /// <summary>
        /// Removes one by one, so bound views see each removal.
        /// </summary>
        public static int RemoveAll<T>(this ObservableCollection<T> collection, Func<T, bool> match)
        {
            var toRemove = collection.Where(match).ToList();
            foreach (var item in toRemove)
            {
                collection.Remove(item);
            }
            return toRemove.Count;
        }
    }
}
