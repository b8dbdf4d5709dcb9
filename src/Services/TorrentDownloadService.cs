using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.OS;
using Babel.Android.Services.Binding;
using Babel.Android.Utils;
using NLog;

namespace Babel.Android.Services
{
    /// <summary>
    /// Downloads books from torrents. Start extras: "torrent_file" (path of a .torrent) with
    /// "torrent_files_array" (the book's file paths), or "magnet_uri". TorrentLiveData carries the
    /// list of downloads. This build has no torrent session yet, so the list stays empty and a
    /// start request ends the service.
    /// </summary>
    [Service]
    public class TorrentDownloadService : Service
    {
        public const string TORRENT_FILE = "torrent_file";
        public const string TORRENT_FILES_ARRAY = "torrent_files_array";
        public const string MAGNET_URI = "magnet_uri";

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public static readonly LiveDataWrapper<List<TorrentModel>> TorrentLiveData = new LiveDataWrapper<List<TorrentModel>>();

        private readonly List<TorrentModel> torrents = new List<TorrentModel>();

        public IReadOnlyList<TorrentModel> Torrents => torrents;

        public bool IsActive => torrents.Count > 0;

        public override IBinder OnBind(Intent intent)
        {
            return new TorrentDownloadServiceBinder(this);
        }

        public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            var source = intent?.GetStringExtra(TORRENT_FILE) ?? intent?.GetStringExtra(MAGNET_URI);
            Logger.Warn($"[OnStartCommand] Torrent downloads are not available in this build: {source}");

            TorrentLiveData.Post(new List<TorrentModel>(torrents));
            StopSelf(startId);
            return StartCommandResult.NotSticky;
        }
    }
}
