/*
 * Stores per-torrent file priority arrays in a private Android shared-preferences file, with one
 * entry per info hash under a fixed key prefix. Each array is saved as a comma-joined string of
 * its SWIG integer values and parsed back on read. A single lazily created instance serves all
 * callers. Every method except the clearing one catches and logs exceptions, so reads return null
 * or an empty list instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using FrostWire.Libtorrent;
using Java.Util.Concurrent.Atomic;
using NLog;

namespace Babel.Android.Utils.Torrents
{
    public class TorrentCache
    {
        private const string SHARED_PREFERENCES_CACHE_FILE_KEY = "com.babel.android.TorrentCache.SHARED_PREFERENCES_CACHE_FILE_KEY";
        private const string PRIORITIES_CACHE_PREFIX = "priorities_cache.";

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        
        /// <summary>
        /// Created on the first access to Instance.
        /// </summary>
        private static TorrentCache instance;

        // Private cache of the preferences.
        private ISharedPreferences Cache { get; }

        /// <summary>
        /// Public instance (singleton) of this object.
        /// </summary>
        public static TorrentCache Instance => instance ?? (instance = new TorrentCache());

        private TorrentCache()
        {
            // Application.Context must already be set when Instance is first read.
            Cache = Application.Context.GetSharedPreferences(SHARED_PREFERENCES_CACHE_FILE_KEY, FileCreationMode.Private);
        }

        public void PutPrioritiesCache(string infoHash, Priority[] priorities)
        {
            try
            {
                var key = GetPrioritiesKey(infoHash);

                // Passing null deletes the stored entry rather than writing anything.
                if (priorities == null)
                {
                    Cache.Edit().Remove(key).Commit();
                    return;
                }

                // For example, priorities whose SWIG values are 4, 0 and 7 are stored as "4,0,7".
                var data = string.Join(",", priorities.Select(p => $"{p.Swig()}"));

                Cache.Edit().PutString(key, data).Commit();
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        public Priority[] GetPrioritiesCache(string infoHash)
        {
            try
            {
                var cache = Cache.GetString(GetPrioritiesKey(infoHash), null);

                // A missing key gives null. An empty array was stored as an empty string, which
                // int.Parse rejects, so it is logged and read back as null.
                return cache?.Split(",", StringSplitOptions.None)?.Select(p => Priority.FromSwig(int.Parse(p)))?.ToArray();
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                return null;
            }
        }

        public void RemovePrioritiesCache(string infoHash)
        {
            try
            {
                var key = GetPrioritiesKey(infoHash);

                // Returning early skips opening and committing an editor when nothing is stored.
                if (!Cache.Contains(key))
                    return;

                Cache.Edit().Remove(key).Commit();
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        public List<string> GetPrioritiesCache()
        {
            try
            {
                var all = Cache.All;

                var filtered = all.Keys.Where(k => k.StartsWith(PRIORITIES_CACHE_PREFIX));

                // Removing the prefix leaves the info hash, so "priorities_cache.abc" yields
                // "abc".
                return filtered.Select(k => k.Replace(PRIORITIES_CACHE_PREFIX, "")).ToList();
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                return new List<string>();
            }
        }
        
        private string GetPrioritiesKey(string infoHash)
        {
            return $"{PRIORITIES_CACHE_PREFIX}{infoHash}";
        }

        public void ClearPrioritiesCache()
        {
            // Exceptions are not caught here. All removals go into one editor and are committed
            // together.
            var all = Cache.All.Keys.Where(k => k.StartsWith(PRIORITIES_CACHE_PREFIX));

            var editor = Cache.Edit();

            foreach (var toRemove in all)
                editor.Remove(toRemove);

            editor.Commit();
        }
    }
}
