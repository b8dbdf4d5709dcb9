/*
 * Downloads torrents for books. OnStartCommand counts a pending request, goes foreground,
 * broadcasts that it started and runs Download on a worker thread. Download takes the storage
 * lock, gets the metadata from a .torrent file or a magnet link, keeps a copy of the .torrent,
 * merges file priorities and hands the torrent to the libtorrent session. It then posts to the
 * main looper to decrement pending, record the handle and call Update. Session alerts are posted
 * to the same looper, and a finished torrent starts LocalMetadataService. Update rebuilds the
 * models from the handles, publishes them, refreshes the notification and stops the service once
 * nothing is pending or unfinished.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using AndroidX.Core.App;
using AndroidX.Core.Content;
using Babel.Android.Activities;
using Babel.Android.Services.Binding;
using Babel.Android.Services.Receivers;
using Babel.Android.Utils;
using Babel.Android.Utils.Notifications;
using Babel.Android.Utils.Torrents;
using FrostWire.Libtorrent;
using FrostWire.Libtorrent.Alerts;
using NLog;

namespace Babel.Android.Services
{
    /// <summary>
    /// Downloads books from torrents into TorrentStorageManager's storage. Start extras:
    /// "torrent_file" (path of a .torrent) with "torrent_files_array" (the book's file paths, whose
    /// files are wanted), or "magnet_uri". TorrentLiveData carries the list of downloads; a
    /// finished download is handed to LocalMetadataService (INFO_HASH).
    /// </summary>
    [Service]
    public class TorrentDownloadService : Service, IAlertListener
    {
        /// <summary>
        /// Intent extra keys. TORRENT_FILE takes precedence: MAGNET_URI is read only when
        /// TORRENT_FILE is absent.
        /// </summary>
        public const string TORRENT_FILE = "torrent_file";
        public const string TORRENT_FILES_ARRAY = "torrent_files_array";
        public const string MAGNET_URI = "magnet_uri";

        /// <summary>
        /// StartForeground and the Notify call in Update use the same id, so progress updates
        /// replace the foreground notification instead of adding a new one.
        /// </summary>
        private const int NOTIFICATION_ID = 1000002;
        private const string NOTIFICATION_CHANNEL_ID = "Babel.Android.Services.TorrentDownloadService";

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Static, so observers do not depend on any one service instance. OnDestroy publishes an
        /// empty list so observers do not keep stale downloads.
        /// </summary>
        public static readonly LiveDataWrapper<List<TorrentModel>> TorrentLiveData = new LiveDataWrapper<List<TorrentModel>>();

        private readonly Handler mainHandler = new Handler(Looper.MainLooper);
        /// <summary>
        /// Handles of the torrents this instance has added. Update removes the invalid ones before
        /// reading status from the rest.
        /// </summary>
        private readonly List<TorrentHandle> handles = new List<TorrentHandle>();
        private List<TorrentModel> torrents = new List<TorrentModel>();
        private SessionManager session;
        private NotificationCompat.Builder builder;
        /// <summary>
        /// Passed to StopSelf(int). Android stops the service only if no start request newer than
        /// this id has arrived, so a late request is not cut off.
        /// </summary>
        private int lastStartId;
        /// <summary>
        /// Download runs that have not yet reached their finally block. It keeps Update from
        /// stopping the service while a download is still being set up and its handle is not yet in
        /// handles.
        /// </summary>
        private int pending;

        public IReadOnlyList<TorrentModel> Torrents => torrents;

        /// <summary>
        /// True while a download has not finished.
        /// </summary>
        public bool IsActive => torrents.Any(t => t.Status?.State != TorrentStateModel.Finished);

        /// <summary>
        /// Clients bind through TorrentDownloadServiceBinder, which is built around this instance,
        /// for example to reach SetPriorities and Torrents.
        /// </summary>
        public override IBinder OnBind(Intent intent)
        {
            return new TorrentDownloadServiceBinder(this);
        }

        public override void OnCreate()
        {
            base.OnCreate();

            // The listener is added before Start, so Types and Alert are in place from the
            // session's first alerts.
            session = new SessionManager();
            session.AddListener(this);
            session.Start();

            var notificationManager = (NotificationManager)GetSystemService(NotificationService);
            notificationManager.CreateNotificationChannel(NOTIFICATION_CHANNEL_ID, GetString(Resource.String.torrents_notification_channel));

            var contentIntent = PendingIntent.GetActivity(this, 0, new Intent(this, typeof(TorrentManagerActivity)), PendingIntentFlags.UpdateCurrent | PendingIntentFlags.Immutable);
            // The same builder is reused by every StartForeground and by Update. Its progress
            // stays indeterminate until the first Update sets real values.
            builder = new NotificationCompat.Builder(this, NOTIFICATION_CHANNEL_ID)
                .SetSmallIcon(Resource.Drawable.ic_cloud_download_white_24dp)
                .SetContentTitle(GetString(Resource.String.state_downloading))
                .SetContentIntent(contentIntent)
                .SetOnlyAlertOnce(true)
                .SetProgress(100, 0, true)
                .SetOngoing(true);
        }

        public override void OnDestroy()
        {
            base.OnDestroy();

            // Stops the session, drops the handles and publishes the empty list, so observers see
            // no downloads once the service is gone.
            session.Stop();
            handles.Clear();
            torrents = new List<TorrentModel>();
            TorrentLiveData.Set(torrents);

            SyncStorageContext.Instance.ReleaseLock(this);
        }

        public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            // Each start request increments pending here, on the main thread. Download's finally
            // decrements it through a post to the main looper.
            lastStartId = startId;
            pending++;

            StartForeground(NOTIFICATION_ID, builder.Build());
            SendBroadcast(new Intent(DownloadServiceReceiver.StartedAction));

            // The download runs off the main thread. NotSticky means the system does not recreate
            // the service with a null intent after killing it.
            Task.Run(() => Download(intent));

            return StartCommandResult.NotSticky;
        }

        private async Task Download(Intent intent)
        {
            TorrentHandle handle = null;
            // Every exit reaches the finally block and the posted decrement: a refused lock, a
            // null fetch or an exception. A request that fails therefore still lets Update stop
            // the service.
            try
            {
                // Writing into the storage is refused while it is being moved.
                if (!await SyncStorageContext.Instance.RequestLock(this))
                    return;

                // A .torrent path is read whole. Otherwise the magnet is fetched through the
                // session with CacheDir as its folder, and that fetch can give null when no
                // metadata arrives.
                var data = intent.HasExtra(TORRENT_FILE)
                    ? File.ReadAllBytes(intent.GetStringExtra(TORRENT_FILE))
                    : session.FetchMagnet(intent.GetStringExtra(MAGNET_URI), 30, CacheDir);
                if (data == null)
                {
                    Logger.Warn($"[Download] No metadata for {intent.GetStringExtra(MAGNET_URI)}");
                    return;
                }

                var info = TorrentInfo.Bdecode(data);
                // The hex info hash is the key for the save path, the stored .torrent, the
                // priority cache and session lookups.
                var infoHash = info.InfoHash().ToHexString();

                // The .torrent is kept beside the save folder, so the book can be downloaded again.
                var torrentFilePath = TorrentStorageManager.Instance.GetTorrentFilePath(infoHash);
                // The write is skipped when the intent already points at the stored copy, so a
                // file is never rewritten onto itself.
                if (intent.GetStringExtra(TORRENT_FILE) != torrentFilePath)
                    File.WriteAllBytes(torrentFilePath, data);

                // A book's files are added to what is already wanted; otherwise every file is.
                var files = intent.GetStringArrayExtra(TORRENT_FILES_ARRAY);
                // Priorities come from the live handle first, then the cache, then a new array.
                // The new array is all Normal with no file list and all Ignore with one. Example:
                // three files and nothing cached, with the wanted path matching only file 1, gives
                // [Ignore, Normal, Ignore].
                var priorities = session.Find(infoHash)?.FilePriorities()
                    ?? TorrentCache.Instance.GetPrioritiesCache(infoHash)
                    ?? Priority.Array(files == null ? Priority.Normal : Priority.Ignore, info.NumFiles());
                // Runs only when a file list was given, and only raises priorities to Normal,
                // never lowering any. A match is a suffix match: "/storage/Book/01.mp3" ends with
                // the torrent path "Book/01.mp3".
                for (var i = 0; files != null && i < info.NumFiles(); i++)
                {
                    var path = info.Files().FilePath(i);
                    if (files.Any(f => f.EndsWith(path)))
                        priorities[i] = Priority.Normal;
                }
                // The merged priorities are cached before the download starts, so a later request
                // for the same torrent adds to this selection.
                TorrentCache.Instance.PutPrioritiesCache(infoHash, priorities);

                session.Download(info, new Java.IO.File(TorrentStorageManager.Instance.GetSavePath(infoHash)), null, priorities, null);
                // Stays null if the session has no torrent under this hash. The finally block then
                // adds nothing.
                handle = session.Find(infoHash);
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
            finally
            {
                // Posting keeps every change that Download makes to pending and handles on the
                // main thread, the same thread OnAlert runs on.
                mainHandler.Post(() =>
                {
                    pending--;
                    // The Contains check stops a second request for the same torrent from listing
                    // it twice.
                    if (handle != null && !handles.Contains(handle))
                        handles.Add(handle);
                    Update();
                });
            }
        }

        /// <summary>
        /// The keys of changes are file indices and the values are raw priority numbers. An unknown
        /// info hash is ignored.
        /// </summary>
        public void SetPriorities(string infoHash, Dictionary<int, int> changes)
        {
            var handle = session.Find(infoHash);
            if (handle == null)
                return;

            var priorities = handle.FilePriorities();
            foreach (var change in changes)
                priorities[change.Key] = Priority.FromSwig(change.Value);

            handle.PrioritizeFiles(priorities);
            // The cache is kept in step, so the next Download for this torrent merges from these
            // choices.
            TorrentCache.Instance.PutPrioritiesCache(infoHash, priorities);

            Update();
        }

        #region IAlertListener

        /// <summary>
        /// Only state-change and torrent-finished alerts reach Alert.
        /// </summary>
        public int[] Types() => new[] { AlertType.StateChanged.Swig(), AlertType.TorrentFinished.Swig() };

        public void Alert(IAlert alert)
        {
            // Alert is called by the session, which need not be the main thread. Posting moves the
            // handling there.
            mainHandler.Post(() => OnAlert(alert));
        }

        #endregion

        private void OnAlert(IAlert alert)
        {
            // A finished torrent is handed to LocalMetadataService as a foreground service, keyed
            // by its info hash. Update then refreshes the list.
            if (alert is TorrentFinishedAlert finished)
            {
                var infoHash = finished.Handle().InfoHash().ToHexString();
                Logger.Info($"[OnAlert] Finished {infoHash}");

                var intent = new Intent(this, typeof(LocalMetadataService));
                intent.PutExtra(LocalMetadataService.INFO_HASH, infoHash);
                ContextCompat.StartForegroundService(this, intent);
            }

            Update();
        }

        /// <summary>
        /// Publishes the downloads and ends the service once none is left to finish.
        /// </summary>
        private void Update()
        {
            // Invalid handles, such as torrents no longer in the session, are dropped before
            // ToModel reads from them.
            handles.RemoveAll(h => !h.IsValid);
            torrents = handles.Select(ToModel).ToList();
            TorrentLiveData.Set(torrents);

            // Stops only when no torrent is unfinished and no Download is pending. Example: one
            // finished torrent with pending 1 keeps running, and the same torrent with pending 0
            // stops.
            if (!IsActive && pending == 0)
            {
                StopForeground(true);
                StopSelf(lastStartId);
                return;
            }

            var active = torrents.Where(t => t.Status?.State != TorrentStateModel.Finished).ToList();
            // Progress counts only the unfinished torrents. Example: 50 of 200 MB plus 0 of 100 MB
            // gives 50 * 100 / 300 = 16 after integer division. Math.Max avoids dividing by zero
            // when nothing is wanted.
            builder.SetContentText(string.Join(", ", active.Select(t => t.Name)))
                .SetProgress(100, (int)(active.Sum(t => t.TotalProgress) * 100 / Math.Max(1, active.Sum(t => t.TotalSize))), false);
            NotificationManagerCompat.From(this).Notify(NOTIFICATION_ID, builder.Build());
        }

        /// <summary>
        /// TotalSize and TotalProgress count wanted bytes only. TotalProgressPercent scales the
        /// status fraction to 0–100. A file's percent uses Math.Max(1, size), so a zero-byte file
        /// gives 0 instead of dividing by zero, and 512 of 2048 bytes gives 25.
        /// </summary>
        private static TorrentModel ToModel(TorrentHandle handle)
        {
            var status = handle.Status();
            var files = handle.TorrentFile().Files();
            var progress = handle.FileProgress();
            var priorities = handle.FilePriorities();

            return new TorrentModel
            {
                InfoHash = handle.InfoHash().ToHexString(),
                Name = handle.Name(),
                HasMetadata = status.HasMetadata,
                TotalSize = status.TotalWanted(),
                TotalProgress = status.TotalWantedDone(),
                TotalProgressPercent = status.Progress() * 100,
                Status = new TorrentStatusModel { State = status.GetTorrentState(), DownloadRate = status.DownloadRate() },
                FileStates = Enumerable.Range(0, files.NumFiles()).Select(i => new TorrentFileModel
                {
                    Index = i,
                    OrigPath = files.FilePath(i),
                    Priority = priorities[i].Swig(),
                    Size = files.FileSize(i),
                    Progress = progress[i],
                    ProgressPercent = (int)(progress[i] * 100 / Math.Max(1, files.FileSize(i)))
                }).ToList()
            };
        }
    }
}
