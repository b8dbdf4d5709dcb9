/*
 * An in-process binder handed to bound clients; each member forwards to the TorrentDownloadService
 * it wraps.
 */
using System.Collections.Generic;
using System.Linq;
using Android.OS;

namespace Babel.Android.Services.Binding
{
    public class TorrentDownloadServiceBinder : Binder
    {
        public TorrentDownloadService Service { get; }

        public TorrentDownloadServiceBinder(TorrentDownloadService service)
        {
            Service = service;
        }

        public bool IsActive => Service.IsActive;

        /// <summary>
        /// Returns a new list, so callers can enumerate it while the service's own collection
        /// changes.
        /// </summary>
        public List<TorrentModel> GetTorrents() => Service.Torrents.ToList();

        /// <summary>
        /// Null when no torrent has that info hash.
        /// </summary>
        public TorrentModel GetTorrent(string infoHash) => Service.Torrents.FirstOrDefault(t => t.InfoHash == infoHash);

        public void SetPriorities(string infoHash, Dictionary<int, int> priorities) => Service.SetPriorities(infoHash, priorities);
    }
}
