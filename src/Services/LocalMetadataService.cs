/*
 * Scans audio files into the audiobook database, for one torrent's downloaded files, one folder,
 * or every configured scan folder. Each start command adds its intent to a queue and hands the
 * work to a background task queue. That work takes the storage lock for torrent requests, parses
 * files, groups them into audiobooks, saves them in batches with covers, and broadcasts how many
 * were added. Progress goes to the static LiveData and to the foreground notification. One shared
 * cancellation source is cancelled by the notification's cancel action, by task removal and by
 * restart, and the service stops itself once no queued intent remains.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Net;
using Android.OS;
using Android.Widget;
using AndroidX.Core.App;
using AndroidX.Core.Content;
using AndroidX.Lifecycle;
using Babel.Android.Models;
using Babel.Android.Services.Receivers;
using Babel.Android.Utils;
using Babel.Android.Utils.Notifications;
using Babel.Android.Utils.Storage;
using Babel.Android.Utils.Torrents;
using Microsoft.AppCenter.Analytics;
using NLog;
using Polly;
using CleanupManager = Babel.Android.Utils.CleanupManager;
using Exception = System.Exception;
using Handler = Android.OS.Handler;
using Object = Java.Lang.Object;

namespace Babel.Android.Services;

[Service]
public class LocalMetadataService : Service
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    public const string TAG = "[LocalMetadataService]";
    public const int NOTIFICATION_ID = 10000;
    public const string NOTIFICATION_CHANNEL_ID = "Babel.Android.Services.LocalMetadataService";
    /// <summary>
    /// Intent extra key; when present the request is a torrent scan, which also needs the storage
    /// lock and ends with unprocessed-file removal.
    /// </summary>
    public const string INFO_HASH = "INFO_HASH";
    /// <summary>
    /// Intent extra key for a single-folder scan; only read when INFO_HASH is absent.
    /// </summary>
    public const string RESOURCE_PATH = "RESOURCE_PATH";

    public const string NEW_AUDIOBOOKS = "New Audiobooks";

    /// <summary>
    /// Holds progressWrapper; its Obj is a fresh ScanningProgress from OnCreate and null after
    /// OnDestroy.
    /// </summary>
    public static readonly MutableLiveData Progress = new MutableLiveData();

    private readonly AudiobooksDatabase database = AudiobooksDatabase.GetInstance();
    /// <summary>
    /// Intents started but not yet finished; only touched from main-thread callbacks, which is why
    /// OnFinished is posted through mainHandler.
    /// </summary>
    private readonly List<Intent> queue = new List<Intent>();
    private readonly JavaObjectWrapper<ScanningProgress> progressWrapper = new JavaObjectWrapper<ScanningProgress>();

    private global::Android.App.NotificationManager notificationManager;
    private NotificationCompat.Builder builder;

    private readonly Handler mainHandler = new Handler(Looper.MainLooper);

    private MetadataServiceReceiver metadataServiceReceiver;

    /// <summary>
    /// Shared by every intent started since the last cancel; cancelling also nulls it, so the next
    /// start creates a fresh source while already queued work keeps its cancelled token.
    /// </summary>
    private CancellationTokenSource cancellationTokenSource;

    private BackgroundTaskQueue worker;

    /// <summary>
    /// Dedicated looper thread whose handler is given to silencePlayer; it is quit from OnDestroy.
    /// </summary>
    private HandlerThread backgroundHandlerThread;
    private Handler backgroundHandler;

    private WakeLockManager wakeLockManager;
    private SilencePlayer silencePlayer;

    public override IBinder OnBind(Intent intent)
    {
        return null;
    }

    public override void OnCreate()
    {
        base.OnCreate();

        Logger.Debug("OnCreate");

        worker = new BackgroundTaskQueue();

        backgroundHandlerThread = new HandlerThread(nameof(LocalMetadataService));
        backgroundHandlerThread.Start();
        backgroundHandler = new Handler(backgroundHandlerThread.Looper);

        var powerManager = GetSystemService(PowerService) as PowerManager;
        wakeLockManager = new WakeLockManager(powerManager);
        silencePlayer = new SilencePlayer(backgroundHandler);

        progressWrapper.Obj = new();
        Progress.PostValue(progressWrapper);

        notificationManager = GetSystemService(NotificationService) as global::Android.App.NotificationManager;

        NotificationUtils.CreateNotificationChannel(notificationManager, NOTIFICATION_CHANNEL_ID, GetString(Resource.String.notificationChannel));

        // The same builder is reused by UpdateNotification, so these settings persist; it starts
        // with an indeterminate progress bar.
        builder = new NotificationCompat.Builder(this, NOTIFICATION_CHANNEL_ID)
            .SetContentTitle(GetString(Resource.String.notificationLibraryScanStarted))
            .SetContentText(GetString(Resource.String.notificationLibraryScanStarted_description))
            .SetSmallIcon(Resource.Drawable.ic_notification_scan)
            .SetOnlyAlertOnce(true)
            .SetProgress(1, 0, true)
            .SetOngoing(true);

        // The notification's cancel button broadcasts this action, which the receiver registered
        // below turns into MetadataServiceReceiverOnCancel.
        Intent cancelIntent = new Intent(MetadataServiceReceiver.CANCEL_ACTION);
        var cancelPendingIntent = PendingIntent.GetBroadcast(this,
            0,
            cancelIntent,
            PendingIntentFlags.Immutable | PendingIntentFlags.UpdateCurrent);
        builder.AddAction(new NotificationCompat.Action(Resource.Drawable.ic_cancel, GetString(Resource.String.cancel), cancelPendingIntent));

        metadataServiceReceiver = new MetadataServiceReceiver();
        metadataServiceReceiver.Cancel += MetadataServiceReceiverOnCancel;
        metadataServiceReceiver.Restart += MetadataServiceReceiverOnRestart;

        var filter = new IntentFilter();
        filter.AddAction(MetadataServiceReceiver.CANCEL_ACTION);
        filter.AddAction(MetadataServiceReceiver.RESTART_ACTION);
        RegisterReceiver(metadataServiceReceiver, filter);
    }

    public override void OnDestroy()
    {
        base.OnDestroy();

        Logger.Debug("OnDestroy");

        worker.Dispose();

        wakeLockManager.StayAwake(false);
        silencePlayer.Stop();

        progressWrapper.Obj = null;
        Progress.PostValue(progressWrapper);

        metadataServiceReceiver.Cancel -= MetadataServiceReceiverOnCancel;
        metadataServiceReceiver.Restart -= MetadataServiceReceiverOnRestart;
        UnregisterReceiver(metadataServiceReceiver);

        // Releases the storage lock that OnHandleIntent may have taken for a torrent request.
        SyncStorageContext.Instance.ReleaseLock(this);

        // Quitting through a post lets messages already queued on the background thread run first.
        backgroundHandler.Post(() =>
        {
            backgroundHandlerThread.QuitSafely();
        });
    }

    public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
    {
        // Called on every start because the service is launched as a foreground service and must
        // promote itself each time.
        StartForeground(NOTIFICATION_ID, builder.Build());

        wakeLockManager.StayAwake(true);
        silencePlayer.Start();

        queue.Add(intent);

        cancellationTokenSource ??= new();

        var cancellationToken = cancellationTokenSource.Token;

        // The token is read now, so this work sees a cancel of the current source even after the
        // field is replaced. OnFinished is posted even after a failure, since OnHandleIntent
        // catches every exception.
        worker.Enqueue(async () =>
        {
            await OnHandleIntent(intent, cancellationToken);
            mainHandler.Post(() => OnFinished(intent, startId));
        });

        return StartCommandResult.NotSticky;
    }

    private void OnFinished(Intent intent, int startId)
    {
        queue.Remove(intent);

        // Stops only when nothing is queued and startId is the latest. Example: starts 1 and 2 are
        // queued; when 1 finishes, 2 is still queued, so it returns; when 2 finishes, the queue is
        // empty and StopSelfResult(2) succeeds.
        if (queue.Any() || !StopSelfResult(startId)) return;

        StopForeground(true);

        NotificationManagerCompat.From(this).Cancel(NOTIFICATION_ID);

        wakeLockManager.StayAwake(false);
        silencePlayer.Stop();
    }

    /// <summary>
    /// Torrent requests run only if the storage lock is granted; a refused lock skips the work
    /// silently. Cancellation is swallowed and other errors are only logged.
    /// </summary>
    private async Task OnHandleIntent(Intent intent, CancellationToken cancellationToken)
    {
        try
        {
            var requestLockResult = true;

            if (intent.HasExtra(INFO_HASH))
            {
                requestLockResult = await SyncStorageContext.Instance.RequestLock(this);

                Logger.Debug($"requestLockResult={requestLockResult}");
            }

            if (requestLockResult)
            {
                await OnHandleIntentAsync(intent, cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception e)
        {
            Logger.Error(e);
        }
    }

    public override void OnTaskRemoved(Intent rootIntent)
    {
        base.OnTaskRemoved(rootIntent);

        Logger.Debug("OnTaskRemoved");

        // Removing the app's task cancels all pending work; the next start gets a new source.
        cancellationTokenSource?.Cancel();
        cancellationTokenSource = null;
    }

    private async Task OnHandleIntentAsync(Intent intent, CancellationToken cancellationToken)
    {
        // ExecuteAndCaptureAsync keeps a cleanup that still fails after seven retries from
        // aborting the scan.
        var retryPolicy = Policy.Handle<Exception>().RetryAsync(7, (exception, retryCount) =>
        {
            Logger.Error(exception, $"ERROR ({retryCount})");
        });
        await retryPolicy.ExecuteAndCaptureAsync(() => database.Cleanup());

        string source;

        List<Audiobook> audiobooks;

        if (intent.HasExtra(INFO_HASH))
        {
            source = "Torrent";

            var infoHash = intent.GetStringExtra(INFO_HASH);

            var audiobookPath = TorrentStorageManager.Instance.GetSavePath(infoHash);
            var files = TorrentStorageManager.Instance.GetDownloadedFiles(infoHash).Select(MediaWrapper.From).ToList();

            // A null result (every file already in the database) becomes an empty list, so the
            // torrent path saves nothing and returns before broadcasting.
            audiobooks = await HandleDirectoryPath(files, audiobookPath, cancellationToken) ?? new List<Audiobook>();

            foreach (var audiobook in audiobooks)
            {
                // Tags each book with its torrent so later lookups can link it back.
                audiobook.InfoHash = infoHash;
            }
        }
        else if (intent.HasExtra(RESOURCE_PATH))
        {
            source = "ScanFolder";

            var resourcePath = intent.GetStringExtra(RESOURCE_PATH);
            var files = AudiobookStorageManager.Instance.FindAudioFiles(MediaWrapper.From(resourcePath));

            // Unlike the torrent branch, null is kept here, so nothing is saved and the broadcast
            // carries -1.
            audiobooks = await HandleDirectoryPath(files, resourcePath, cancellationToken);
        }
        else
        {
            source = "FoldersToScan";

            audiobooks = await LoadFromResourcePath(cancellationToken);
        }

        // Stays -1 when no list was produced (already indexed, cancelled or access denied);
        // otherwise it is the saved count.
        var count = -1;

        if (audiobooks != null)
        {
            count = await Save(audiobooks, cancellationToken);

            if (count > 0)
            {
                Logger.Info($"Audiobooks added to library ({source})");

                Analytics.TrackEvent(NEW_AUDIOBOOKS, new Dictionary<string, string> { {"Source", source } });

                await new CleanupManager().CleanupCoverStorage();
            }
        }

        // Runs whether or not anything was saved; it does nothing for non-torrent requests.
        await RemoveUnprocessedFiles(intent, cancellationToken);

        MemoryUtils.GarbageCollection(nameof(LocalMetadataService));

        // Only torrent requests with no books skip the broadcast; folder scans always broadcast,
        // even with -1 or 0.
        if (intent.HasExtra(INFO_HASH))
        {
            if (audiobooks == null || !audiobooks.Any())
            {
                Logger.Debug("No unprocessed files");
                return;
            }
        }

        var localBroadcastIntent = new Intent(LibraryReceiver.Action);
        localBroadcastIntent.PutExtra(LibraryReceiver.NewAction, count);
        SendBroadcast(localBroadcastIntent);
    }

    /// <summary>
    /// Returns null on cancellation or an access error, which OnHandleIntentAsync reports as -1,
    /// and shows a toast for the access error.
    /// </summary>
    private async Task<List<Audiobook>> LoadFromResourcePath(CancellationToken cancellationToken)
    {
        List<Audiobook> result = new();
        try
        {

            var folders = AudiobookStorageManager.Instance.GetFoldersToScan();

            foreach (var folder in folders)
            {
                if (cancellationToken.IsCancellationRequested) return null;

                var files = AudiobookStorageManager.Instance.FindAudioFiles(folder);
                var audiobooks = await HandleDirectoryPath(files, folder.Path, cancellationToken);
                if (audiobooks != null) result.AddRange(audiobooks);
            }

            return cancellationToken.IsCancellationRequested ? null : result;
        }
        catch (UnauthorizedAccessException e)
        {
            Logger.Error(e);
            this.ShowToast(GetString(Resource.String.accessExceptionDescription));
            return null;
        }
        catch (Exception e)
        {
            Logger.Error(e);
            // The books of the folders read before the failure are still saved.
            return result;
        }
    }

    /// <summary>
    /// Inserts batches from Split(10), checking cancellation between batches, and returns the
    /// summed size of the batches inserted. Insert failures after seven retries propagate to
    /// OnHandleIntent; cover failures are captured and never stop the save.
    /// </summary>
    private async Task<int> Save(List<Audiobook> audiobooks, CancellationToken cancellationToken)
    {
        var retryPolicy = Policy.Handle<Exception>().RetryAsync(7, (exception, retryCount) =>
        {
            Logger.Error(exception, $"ERROR ({retryCount})");
        });
        var retryCover = Policy.Handle<Exception>().Retry(7, (exception, retryCount) =>
        {
            Logger.Error(exception, $"ERROR ({retryCount})");
        });

        var count = 0;
        foreach (var batch in audiobooks.Split(10))
        {
            if (cancellationToken.IsCancellationRequested) break;

            await retryPolicy.ExecuteAsync(() => database.InsertOrReplace(batch));

            foreach (var audiobook in batch)
            {
                retryCover.ExecuteAndCapture(() =>
                {
                    // Prefers an already cached cover of the first file in sort order that has
                    // one; otherwise it looks for a cover beside the book, and a book with neither
                    // is left without a cover.
                    var audiobookFile = audiobook
                        .Files
                        .Order()
                        .FirstOrDefault(f => CoverStorageManager.Instance.CacheExists(f.ID));
                    if (audiobookFile == null)
                    {
                        var coverUri = AudiobookStorageManager.Instance.FindCover(audiobook);
                        if (coverUri == null) return;

                        using var stream = ContentResolver.OpenInputStream(coverUri);
                        CoverStorageManager.Instance.Save(audiobook.ID, stream);
                    }
                    else
                    {
                        CoverStorageManager.Instance.Save(audiobook.ID, CoverStorageManager.Instance.GetCachePath(audiobookFile.ID));
                    }
                });
            }

            count += batch.Count;
        }

        return count;
    }

    private async Task RemoveUnprocessedFiles(Intent intent, CancellationToken cancellationToken)
    {
        try
        {
            // Only torrent requests have leftover files to remove; errors are logged so the
            // broadcast still follows.
            if (!intent.HasExtra(INFO_HASH)) return;
            var infoHash = intent.GetStringExtra(INFO_HASH);
            await new CleanupManager().RemoveUnprocessedFiles(infoHash, cancellationToken);
        }
        catch (Exception e)
        {
            Logger.Error(e);
        }
    }

    /// <summary>
    /// Returns null when every file is already recorded, which also holds for an empty file list;
    /// otherwise it drops files that make up complete stored audiobooks before parsing the rest.
    /// </summary>
    private async Task<List<Audiobook>> HandleDirectoryPath(IReadOnlyList<MediaWrapper> files, string folder, CancellationToken cancellationToken)
    {
        if (await CheckAllExistInDatabase(files)) return null;

        files = await FilterExisting(files, folder);

        return await HandleDirectoryPath(files, cancellationToken);
    }

    /// <summary>
    /// Parses each audio file with up to seven retries and groups the results into audiobooks.
    /// Cancellation returns an empty list rather than null, so the caller saves nothing but still
    /// counts 0. Files without an audio extension are skipped yet still advance the progress.
    /// </summary>
    private async Task<List<Audiobook>> HandleDirectoryPath(IReadOnlyList<MediaWrapper> files, CancellationToken cancellationToken)
    {
        var metadataManager = new MetadataManager();

        List<AudiobookFile> audiobookFiles = new();

        var retryPolicy = Policy.Handle<Exception>().RetryAsync(7, (exception, retryCount) =>
        {
            Logger.Error(exception, $"ERROR retryCount={retryCount}");
        });

        for (var i = 0; i < files.Count; i++)
        {
            if (cancellationToken.IsCancellationRequested) return new ();

            await retryPolicy.ExecuteAsync(async () =>
            {
                var wrapper = files[i];
                Logger.Debug("[HandleDirectoryPath] path={0}", wrapper.Path);
                AudiobookFile audiobookFile = null;
                if (wrapper.Path.HasExtension(MetadataManager.AudioExtensions))
                {
                    audiobookFile = await metadataManager.ParseFile(wrapper);
                    Logger.Debug("[HandleDirectoryPath] processed path={0}", wrapper.Path);
                }
                if (audiobookFile != null) audiobookFiles.Add(audiobookFile);
            });
            // Reports files handled so far, e.g. after the third of twelve files it sends 3 of 12.
            UpdateNotification(i + 1, files.Count);
        }

        return metadataManager.Group(audiobookFiles);
    }

    #region Receiver

    private void MetadataServiceReceiverOnCancel(object sender, EventArgs eventArgs)
    {
        Analytics.TrackEvent(TAG, new Dictionary<string, string> { { "Action", "Cancel" } });

        Logger.Debug("MetadataServiceReceiverOnCancel");

        cancellationTokenSource?.Cancel();
        cancellationTokenSource = null;
    }

    /// <summary>
    /// Cancels current work and restarts each queued intent as a new foreground start carrying the
    /// same extras, then empties the queue.
    /// </summary>
    private void MetadataServiceReceiverOnRestart(object sender, EventArgs args)
    {
        try
        {
            Analytics.TrackEvent(TAG, new Dictionary<string, string> { { "Action", "Restart" } });

            Logger.Debug("MetadataServiceReceiverOnRestart");

            cancellationTokenSource?.Cancel();
            cancellationTokenSource = null;

            foreach (var it in queue)
            {
                var extras = it.Extras;
                Intent intent = new Intent(Application.Context, typeof(LocalMetadataService));
                if (extras != null) intent.PutExtras(extras);
                ContextCompat.StartForegroundService(this, intent);
            }

            queue.Clear();
        }
        catch (ForegroundServiceStartNotAllowedException)
        {
            // The platform can refuse a foreground start from the background; that case is only
            // reported to analytics.
            Analytics.TrackEvent("ForegroundServiceStartNotAllowedException", new Dictionary<string, string> { {"Action", $"{nameof(LocalMetadataService)}.{nameof(MetadataServiceReceiverOnRestart)}"} });
        }
        catch (Exception e)
        {
            Logger.Error(e);
        }
    }

    #endregion

    /// <summary>
    /// Stops at the first file not in the database; an empty sequence yields true.
    /// </summary>
    private async Task<bool> CheckAllExistInDatabase(IEnumerable<MediaWrapper> wrappers)
    {
        foreach (var wrapper in wrappers)
        {
            bool result = await database.AudiobookFileExist(wrapper);

            if (!result) return false;
        }

        return true;
    }

    /// <summary>
    /// Removes files that exactly cover a stored audiobook of this folder. Example: a stored book
    /// lists three files but only two are found, so the counts differ and both files are kept for
    /// re-parsing.
    /// </summary>
    private async Task<List<MediaWrapper>> FilterExisting(IEnumerable<MediaWrapper> wrappers, string folder)
    {
        var result = wrappers.ToList();

        var audiobooks = await database.SelectAudiobooksByFolder(folder);
        foreach (var audiobook in audiobooks)
        {
            var matchedWrappers = result.Where(w => audiobook.Files.Contains(w.Path)).ToList();
            var filesSizeEquals = matchedWrappers.Count == audiobook.Files.Length;

            if (filesSizeEquals)
            {
                filesSizeEquals = await CheckAllExistInDatabase(matchedWrappers);
            }

            if (filesSizeEquals)
            {
                result = result.Except(matchedWrappers).ToList();
            }
        }

        return result;
    }

    /// <summary>
    /// Starts at DateTime.MinValue, so the first update always passes the throttle.
    /// </summary>
    private DateTime lastNotified;
    private void UpdateNotification(int progressValue, int progressMax)
    {
        // Calls within one second of the last accepted update are dropped, including those for the
        // progress LiveData.
        if ((DateTime.UtcNow - lastNotified).TotalSeconds < 1) return;
        lastNotified = DateTime.UtcNow;

        progressWrapper.Obj.Set(progressValue, progressMax);
        Progress.PostValue(progressWrapper);

        string description;
        if (progressMax == 0) description = "";
        else if (progressValue == progressMax) description = GetString(Resource.String.notificationLibraryScanned);
        else description = string.Format(GetString(Resource.String.notificationLibraryScanStarted_progress), progressValue, progressMax);

        // The bar switches to indeterminate once the value reaches the maximum.
        builder
            .SetProgress(progressMax, progressValue, progressValue == progressMax)
            .SetContentText(description);

        notificationManager.Notify(NOTIFICATION_ID, builder.Build());
    }
}

/// <summary>
/// Scan progress shared through the LiveData wrapper; Value counts handled files out of Max.
/// </summary>
public class ScanningProgress
{
    public int Value { get; set; }
    public int Max { get; set; }
    /// <summary>
    /// Treated as unknown while nothing is handled yet or the total is zero.
    /// </summary>
    public bool Indeterminate => Value == 0 || Max == 0;
    /// <summary>
    /// Fraction from 0 to 1, e.g. 3 of 12 gives 0.25; returns 0 when indeterminate, which also
    /// avoids dividing by zero.
    /// </summary>
    public double Percent
    {
        get
        {
            if (!Indeterminate)
            {
                return (double) Value / Max;
            }

            return 0;
        }
    }

    public void Set(int value, int max)
    {
        Value = value;
        Max = max;
    }
}
