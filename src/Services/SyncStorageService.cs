/*
 * Moves downloaded storage between the phone and the SD card, as a foreground service. Each start
 * cancels the previous run's token, shows a progress notification, and queues a job that first
 * takes the move lock from SyncStorageContext. The async MoveStorage then tells the library
 * receivers, takes a wake lock and switches the storage manager. If the database's paths don't
 * validate, it moves the database with retries, then moves each invalid storage directory file by
 * file. Progress goes both to the notification and to the static SyncStorageState live data. A
 * failure swaps in an error notification whose retry action starts the service again. The lock and
 * the wake lock are released in OnDestroy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Widget;
using AndroidX.Core.App;
using AndroidX.Core.Content;
using Babel.Android.Activities;
using Babel.Android.Services.Receivers;
using Babel.Android.Utils;
using Babel.Android.Utils.Notifications;
using Babel.Android.Utils.Torrents;
using Babel.Android.Views.Widgets;
using Microsoft.AppCenter.Analytics;
using NLog;
using Polly;
using Application = Android.App.Application;
using File = Java.IO.File;
using PendingIntentCompat = Babel.Android.Views.Widgets.PendingIntentCompat;

namespace Babel.Android.Services
{
    [Service]
    public class SyncStorageService : Service
    {
        public static readonly string LogTag = "[SyncStorageService]";
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private const int NOTIFICATION_ID = 1000001;
        private const string NOTIFICATION_CHANNEL_ID = "Babel.Android.Services.MoveStorageService";
        /// <summary>
        /// A file with this suffix is a partial copy. Finding one under a source directory means it
        /// gets deleted instead of moved.
        /// </summary>
        private const string TEMP_FILE_EXTENSION = ".srtemp";

        /// <summary>
        /// Static, so observers can read state without binding. A successful move posts null to
        /// clear it.
        /// </summary>
        public static readonly LiveDataWrapper<SyncStorageState> SyncStorageState = new LiveDataWrapper<SyncStorageState>();

        private readonly BackgroundTaskQueue taskQueue = new BackgroundTaskQueue();

        /// <summary>
        /// Replaced on every start, so only the newest run's token stays reachable here.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;
        private NotificationCompat.Builder builder;
        private NotificationCompat.Builder builderError;
        private NotificationManager notificationManager;
        private WakeLockManager wakeLockManager;

        public override IBinder OnBind(Intent intent)
        {
            // The service is only started, never bound.
            return null;
        }

        public override void OnCreate()
        {
            base.OnCreate();

            Logger.Debug("[OnCreate]");

            notificationManager = (NotificationManager)GetSystemService(NotificationService);

            var powerManager = (PowerManager)GetSystemService(PowerService);

            wakeLockManager = new WakeLockManager(powerManager);

            // The channel must exist before either builder's notification is posted on it.
            NotificationUtils.CreateNotificationChannel(notificationManager, NOTIFICATION_CHANNEL_ID, GetString(Resource.String.tools_sync));

            builder = new NotificationCompat.Builder(this, NOTIFICATION_CHANNEL_ID)
                .SetSmallIcon(Resource.Drawable.ic_sd_storage_16dp)
                .SetStyle(new NotificationCompat.BigTextStyle())
                .SetOnlyAlertOnce(true)
                .SetProgress(1, 0, true)
                .SetOngoing(true);

            builderError = new NotificationCompat.Builder(this, NOTIFICATION_CHANNEL_ID)
                .SetSmallIcon(Resource.Drawable.ic_error_outline_white_24dp)
                .SetStyle(new NotificationCompat.BigTextStyle())
                .SetColor(ContextCompat.GetColor(this, Resource.Color.color_secondary))
                .SetOnlyAlertOnce(true)
                .SetOngoing(true);

            // The retry intent carries no extras. OnStartCommand reads the target storage from
            // preferences again each time it runs.
            var retryIntent = new Intent(Application.Context, typeof(SyncStorageService));
            var retryPendingIntent = PendingIntentCompat.GetForegroundService(Application.Context, 0, retryIntent, PendingIntentFlags.UpdateCurrent | PendingIntentFlags.Immutable);
            builderError.AddAction(new NotificationCompat.Action(Resource.Drawable.ic_sync_white_24dp, GetString(Resource.String.general_retry), retryPendingIntent));

            // Tapping either the progress notification or the error notification opens the
            // settings screen.
            var pendingIntent = PendingIntent.GetActivity(this, 0, new Intent(this, typeof(SettingsActivity)), PendingIntentFlags.UpdateCurrent | PendingIntentFlags.Immutable);
            builder.SetContentIntent(pendingIntent);
            builderError.SetContentIntent(pendingIntent);
        }

        public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            // Cancels any earlier run. That job notices at its next token check.
            cancellationTokenSource?.Cancel();
            cancellationTokenSource = new CancellationTokenSource();
            // The token is captured in a local variable, so the queued job keeps its own token
            // even after a later start replaces the field.
            var cancellationToken = cancellationTokenSource.Token;

            // Read once per start, so the job moves toward the value chosen at that moment.
            var downloadToSdCard = App.PreferencesManager.DownloadToSdCard;

            // Foreground status is entered right away, before the queued work begins, because the
            // retry action starts the service through GetForegroundService.
            StartForeground(NOTIFICATION_ID, builder.Build());
            UpdateNotification();
            DataUtils.ShowToast(this, GetNotificationTitle(), ToastLength.Short);

            taskQueue.Enqueue(async () =>
            {
                // For this service the lock is refused while the read or write lock is held,
                // unless this service already holds the move lock.
                var lockRequested = await SyncStorageContext.Instance.RequestLock(this);
                if (lockRequested)
                {
                    await MoveStorage(downloadToSdCard, cancellationToken);
                }
                else
                {
                    // Only the notification is removed here. The service itself is not stopped.
                    StopForeground(true);
                }
            });

            // NotSticky: the system does not restart the service after killing it, so an
            // interrupted move resumes only on an explicit start.
            return StartCommandResult.NotSticky;
        }

        public override void OnDestroy()
        {
            base.OnDestroy();

            Logger.Debug("[OnDestroy]");

            // The wake lock is released even after an error. ReleaseLock clears the move flag so
            // readers and the downloader can proceed.
            wakeLockManager.StayAwake(false);

            taskQueue?.Dispose();

            SyncStorageContext.Instance.ReleaseLock(this);
        }

        private async Task MoveStorage(bool downloadToSdCard, CancellationToken cancellationToken)
        {
            Logger.Debug("[MoveStorage] Start");

            try
            {
                var moveStorageIntent = new Intent(LibraryReceiver.Action);
                moveStorageIntent.PutExtra(LibraryReceiver.MoveStorageAction, true);
                // Tells library receivers that a move is starting, before any files change.
                SendBroadcast(moveStorageIntent);

                wakeLockManager.StayAwake(true);

                // Set before any Storage read below, so the database move and the file moves
                // target the newly chosen location.
                TorrentStorageManager.Instance.DownloadToSdCard = downloadToSdCard;
                var database = AudiobooksDatabase.GetInstance();

                var validateStorage = await database.ValidateStorage(TorrentStorageManager.Instance.Storage);
                if (!validateStorage)
                {
                    var storagePaths = await database.GetStoragePaths();
                    Logger.Debug($"\nstoragePaths:\n{string.Join("\n", storagePaths)}");

                    // RetryAsync(3) allows up to four attempts in total. After the last failure
                    // the exception reaches the catch below and the error notification is shown.
                    var asyncRetryPolicy = Policy.Handle<Exception>().RetryAsync(3, (ex, count) => { Logger.Error(ex, $"Retry ({count})\n{ex}"); });
                    await asyncRetryPolicy.ExecuteAsync(() => database.MoveStorage(TorrentStorageManager.Instance.Storage));
                }

                var invalidStorages = TorrentStorageManager.Instance.GetInvalidStorages();
                foreach (var invalidStorage in invalidStorages)
                {
                    // The synchronous overload blocks this job until the directory is done. It
                    // checks cancellation between files.
                    MoveStorage(invalidStorage, TorrentStorageManager.Instance.Storage, cancellationToken);
                }

                // A cancelled run does not stop the service or clear the state, because the newer
                // run that cancelled it keeps them.
                if (!cancellationToken.IsCancellationRequested)
                {
                    Logger.Debug($"[MoveStorage] StopSelf");

                    StopForeground(true);
                    StopSelf();

                    var refreshIntent = new Intent(LibraryReceiver.Action);
                    refreshIntent.PutExtra(LibraryReceiver.RefreshAction, true);
                    SendBroadcast(refreshIntent);

                    // Null tells SyncStorageState observers that no move is in progress.
                    SyncStorageState.Post(null);

                    Analytics.TrackEvent(LogTag, new Dictionary<string, string> { { "MoveStorage", $"Done (downloadToSdCard={downloadToSdCard})" } });
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception e)
            {
                Logger.Error(e, $"{LogTag}\n{e}");
                UpdateNotification(e);
                // The error stays shown with its retry, which takes the wake lock again.
                wakeLockManager.StayAwake(false);

                Analytics.TrackEvent(LogTag, new Dictionary<string, string> { { "MoveStorage", $"Error (downloadToSdCard={downloadToSdCard})" } });
            }

            Logger.Debug(
                $"[MoveStorage] End Validate(TSM)={TorrentStorageManager.Instance.ValidateStorage()} IsCancellationRequested={cancellationToken.IsCancellationRequested}");
        }

        /// <summary>
        /// Moves every file under one directory. It returns early when the source and destination
        /// are the same path or the source is gone. Each file gets up to four attempts. A file that
        /// still fails throws out of this method, skips the remaining files, and ends at the error
        /// handler of the async MoveStorage.
        /// </summary>
        private void MoveStorage(File sourceDir, File destDir, CancellationToken cancellationToken)
        {
            if (sourceDir.AbsolutePath == destDir.AbsolutePath
                || !sourceDir.Exists())
            {
                Logger.Debug($"[MoveStorage] Abort {sourceDir.AbsolutePath} ({sourceDir.Exists()}) -> {destDir.AbsolutePath}");
                return;
            }

            var retryPolicy = Policy.Handle<Exception>().Retry(3, (ex, count) => { Logger.Error(ex, $"Retry ({count})\n{ex}"); });

            // The file list is collected once, so files added to the source during the loop are
            // not moved.
            var allFiles = DirectoryUtils.GetAllFiles(sourceDir);
            Logger.Debug($"[MoveStorage] {sourceDir.AbsolutePath} -> {destDir.AbsolutePath} ({allFiles.Count})");

            for (int i = 0; i < allFiles.Count; i++)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                // Shows progress before each file. For example, with 10 files it shows 0 of 10 up
                // to 9 of 10, so the bar stays determinate throughout the loop.
                UpdateNotification(i, allFiles.Count);

                var sourceFile = allFiles[i];
                retryPolicy.Execute(() =>
                {
                    MoveStorage(sourceFile, sourceDir, destDir, cancellationToken);
                });
            }
        }

        /// <summary>
        /// Moves one file by copying it to a temp name beside the target, renaming it, and then
        /// deleting the source. An interrupted copy therefore never carries the final name. A rerun
        /// is idempotent, because an existing target only causes the source to be deleted.
        /// </summary>
        public static void MoveStorage(File sourceFile, File sourceDir, File destDir, CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            Logger.Debug("[MoveStorage] Copy " + sourceFile.AbsolutePath);

            if (sourceFile.AbsolutePath.EndsWith(TEMP_FILE_EXTENSION))
            {
                Logger.Debug("[MoveStorage] Delete temp file " + sourceFile.AbsolutePath);
                sourceFile.Delete();
                return;
            }

            // Example: source /a/books/x.mp3 with sourceDir /a and destDir /b gives
            // /b/books/x.mp3.
            var newFilePath = sourceFile.AbsolutePath.Replace(sourceDir.AbsolutePath, destDir.AbsolutePath);
            // Path.GetDirectoryName returns null for a root path. That case throws here, and the
            // retry policy sees the exception.
            DirectoryUtils.CreateDirectory(Path.GetDirectoryName(newFilePath) ?? throw new InvalidOperationException());

            // An existing target counts as already moved, so the source copy is simply deleted.
            if (FileUtils.Exists(newFilePath))
            {
                Logger.Debug("[MoveStorage] Already copied " + sourceFile.AbsolutePath);
                sourceFile.Delete();
                return;
            }

            var tempFile = FileUtils.CopyTo(sourceFile, newFilePath + TEMP_FILE_EXTENSION);
            // A cancellation arriving after the copy discards the temp file and keeps the source,
            // leaving nothing half-moved.
            if (cancellationToken.IsCancellationRequested)
            {
                Logger.Debug("[MoveStorage] Canceled " + sourceFile.AbsolutePath);
                tempFile.Delete();
                return;
            }

            FileUtils.Rename(tempFile.AbsolutePath, newFilePath);
            sourceFile.Delete();

            Logger.Debug("[MoveStorage] Done " + sourceFile.AbsolutePath);
        }

        private void UpdateNotification()
        {
            try
            {
                var title = GetNotificationTitle();
                var text = string.Empty;
                builder.SetContentTitle(title)
                    .SetContentText(text)
                    .SetProgress(1, 0, true);
                notificationManager.Notify(NOTIFICATION_ID, builder.Build());

                SyncStorageState.Post(new SyncStorageState.Builder
                {
                    Title = title,
                    Text = text,
                    Max = 1,
                    Progress = 0,
                    Indeterminate = true
                }.Build());
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }

        private void UpdateNotification(int progress, int progressMax)
        {
            try
            {
                var title = GetNotificationTitle();
                var text = string.Format(GetString(Resource.String.move_storage_notification_subtitle_format), progress, progressMax);
                // The bar turns indeterminate only when progress equals the maximum, for example 0
                // of 0.
                var indeterminate = progress == progressMax;
                builder.SetContentTitle(title)
                    .SetContentText(text)
                    .SetProgress(progressMax, progress, indeterminate);
                notificationManager.Notify(NOTIFICATION_ID, builder.Build());

                SyncStorageState.Post(new SyncStorageState.Builder
                {
                    Title = title,
                    Text = text,
                    Max = progressMax,
                    Progress = progress,
                    Indeterminate = indeterminate
                }.Build());
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }

        private void UpdateNotification(Exception e)
        {
            try
            {
                var title = GetNotificationTitle();
                // The text is always the folder-access message. The exception's own message is not
                // shown to the user.
                var text = GetString(Resource.String.general_error) + " " + GetString(Resource.String.error_folder_access);
                builderError.SetContentTitle(title)
                    .SetContentText(text);
                notificationManager.Notify(NOTIFICATION_ID, builderError.Build());

                // Max and Progress keep their default of 0 in the error state.
                SyncStorageState.Post(new SyncStorageState.Builder
                {
                    Title = title,
                    Text = text,
                    IsError = true
                }.Build());
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        private string GetNotificationTitle()
        {
            // Reads the current preference on every call, not the value captured when the run
            // started.
            return GetString(App.PreferencesManager.DownloadToSdCard ? Resource.String.move_storage_notification_sd_title : Resource.String.move_storage_notification_phone_title);
        }
    }
}
