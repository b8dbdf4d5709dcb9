/*
 * Runs audiobook playback as an Android media browser service. It owns a media session, a player
 * controller and a queue manager that holds the current book, track and chapter. Their state is
 * mirrored into the session, a media notification, an app widget and two static observable values.
 * Commands arrive from session callbacks, in-app broadcasts, start intents, audio-focus changes,
 * sleep and shake detectors, and player callbacks, and nearly all of them pass their work to
 * worker with Enqueue, so shared fields such as queueManager, IsForeground and the focus flags
 * change inside queued items. A play request usually runs from a media id through
 * audiobookRepo.LoadAudiobook, PrepareFrom and PreparePlayer to UpdateMediaSessionMetadata and
 * MediaSessionCallbackOnPlay, which needs audio focus before it starts the player. Browse requests
 * and library refreshes run on asyncWorker instead.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Android;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Gestures;
using Android.Graphics;
using Android.Media;
using Android.OS;
using Android.Runtime;
using Android.Support.V4.Media;
using Android.Support.V4.Media.Session;
using Android.Text;
using Android.Widget;
using AndroidX.Core.App;
using AndroidX.Core.Content;
using AndroidX.Core.Graphics;
using AndroidX.Media;
using Babel.Android.Models;
using Babel.Android.Services.Receivers;
using Babel.Android.Utils;
using Babel.Android.Utils.Playback;
using Babel.Android.Utils.Playback.Controller;
using Babel.Android.Utils.Review;
using Babel.Android.Utils.Storage;
using Babel.Android.Utils.Tracking;
using Babel.Android.Views.Widgets;
using Bumptech.Glide;
using Bumptech.Glide.Request;
using Bumptech.Glide.Request.Target;
using Java.Lang;
using AudioManager = Android.Media.AudioManager;
using Debug = System.Diagnostics.Debug;
using Exception = System.Exception;
using Math = System.Math;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Object = Java.Lang.Object;
using Process = Android.OS.Process;
using Activity = Android.App.Activity;
using Context = Android.Content.Context;
using Intent = Android.Content.Intent;
using IntentFilter = Android.Content.IntentFilter;
using Uri = Android.Net.Uri;
using MediaItem = Android.Support.V4.Media.MediaBrowserCompat.MediaItem;
using MediaMetadata = Android.Media.MediaMetadata;
using Bitmap = Android.Graphics.Bitmap;
using Environment = Android.OS.Environment;

namespace Babel.Android.Services
{
    /// <summary>
    /// Exported with an intent filter for media buttons, noisy-audio and the media browser
    /// interface, so outside browser clients can bind to it; OnGetRoot then decides which of them
    /// actually get a browse root.
    /// </summary>
    [Service(Exported = true, ForegroundServiceType = ForegroundService.TypeMediaPlayback)]
    [IntentFilter(new[] {Intent.ActionMediaButton, AudioManager.ActionAudioBecomingNoisy, MediaBrowserServiceCompat.ServiceInterface})]
    public class BackgroundAudioService : MediaBrowserServiceCompat, AudioManager.IOnAudioFocusChangeListener, IPlayerControllerListener
    {
        // The one id used for StartForeground, Notify and Cancel, so the foreground notification,
        // its later updates and its removal all act on the same notification.
        public const int NOTIFICATION_ID = 1;

        // Keys shared with clients through metadata and bundles; AUDIOBOOK_FILE_POSITION is read
        // as a millisecond offset inside a track by PrepareFromTrackId and is written by the skip
        // handlers when a skip crosses into another file.
        public const string AUDIOBOOK_ID = "ParentMediaId";
        public const string AUDIOBOOK_FILE_ID = "AufiobookFileId";
        public const string AUDIOBOOK_FILE_POSITION = "AufiobookFilePosition";

        // Keys for values this service adds to session metadata, playback-state extras and widget
        // intents beyond the standard MediaMetadata keys; the durations are in milliseconds.
        public const string METADATA_ALBUM_ART_URI_INTERNAL = "MetadataAlbumArtUriInternal";
        public const string METADATA_PLAYBACK_STATE_INTERNAL = "MetadataPlaybackStateInternal";
        public const string METADATA_TOTAL_DURATION = "TotalDuration";
        public const string METADATA_PREV_TRACKS_DURATION = "PrevTracksDuration";
        public const string METADATA_PREV_CHAPTERS_DURATION = "PrevChaptersDuration";

        // Custom action names and their bundle keys, handled in
        // MediaSessionCallbackOnCustomAction; the three SNOOZE and SLEEP keys are also written
        // into every playback-state extras bundle.
        public const string ACTION_PLAY_TRACK = "ActionPlayTrack";
        public const string ACTION_PLAYBACK_SPEED = "ActionPlaybackSpeed";
        public const string ACTION_SNOOZE = "ActionSnooze";
        public const string ACTION_STOP = "ActionStop";
        // SetServiceForeground starts the service with this action, and OnStartCommand
        // deliberately does nothing for it, because SetServiceForeground makes its own
        // StartForeground call right after.
        public const string ACTION_NONE = "ActionNone";
        public const string PLAYBACK_SPEED_VALUE = "PlaybackSpeedValue";
        public const string SNOOZE_STATE = "SnoozeState";
        public const string SNOOZE_TIME = "SnoozeTime";
        public const string SLEEP_TIMER_ACTIVE = "SleepTimerActive";

        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        // Static, so it outlives any one service instance; it receives the book's state after each
        // save in SavePlaybackState, and Cleanup and OnDestroy post null so observers stop showing
        // a book that is no longer loaded.
        public static readonly LiveDataWrapper<PlaybackState> 
            PlaybackState = new LiveDataWrapper<PlaybackState>();

        // Receives the chapter list whenever PrepareFromAudiobook loads a different book, and null
        // on Cleanup and OnDestroy.
        public static readonly LiveDataWrapper<List<AudiobookChapter>>
            Chapters = new LiveDataWrapper<List<AudiobookChapter>>();

        // Created once in OnCreate with the service itself, whose MediaPlayerOn methods implement
        // IPlayerControllerListener; most handlers check HasPlayer or IsReady before using it.
        private IPlayerController playerController;
        private readonly PreferencesManager preferencesManager = new PreferencesManager();
        private NativeHandlerQueue worker;
        private BackgroundTaskQueue asyncWorker;

        private MediaSessionCompat mediaSessionCompat;
        private MediaSessionCallback mediaSessionCallback;
        private NoisyReceiver noisyReceiver;
        // Kept so that AbandonAudioFocus on Android O and later can pass back the same request
        // object that IsSuccessfullyRetrievedAudioFocus built last.
        private AudioFocusRequestClass mFocusRequest;
        private PlaybackStateCompat.Builder playbackstateBuilder;
        private AudiobookRepo audiobookRepo;
        // Null whenever no book is loaded; PrepareFrom paths create it on demand, and Cleanup sets
        // it back to null, so many handlers return early when it is null.
        private QueueManager queueManager;
        private AudiobookProvider audiobookProvider;
        private SnoozeManager snoozeManager;
        private SleepTracker sleepTracker;
        private ShakeDetectorManager shakeDetectorManager;

        private LibraryReceiver libraryReceiver;
        private PlayerReceiver playerReceiver;

        // Seconds to step back when focus returns, set on a transient loss or a ducking pause and
        // consumed by RewindAndPlay, which multiplies it by 1000.
        private int rewindOnFocusGain;
        // True only when a transient focus loss paused audio that was playing; besides resuming on
        // Gain, it keeps SetNotificationForeground from leaving the foreground while the service
        // waits for focus.
        private bool resumeOnFocusGain;
        // Read in OnCreate and refreshed on UPDATE_WIDGET broadcasts; when false, the three widget
        // methods send nothing.
        private bool isWidgetEnabled;

        // Tracks whether StartForeground was last called without a matching StopForeground, so
        // SetServiceForeground can skip repeated requests for the same state.
        private bool IsForeground { get; set; }
        private WakeLockManager wakeLockManager;
        // Cleared by HandleOnStop before it pauses, so the paused callback that follows does not
        // post the notification again after RemoveNotification; MediaPlayerOnPlaying sets it back
        // to true.
        private bool showPausedNotification = true;

        // Builds all collaborators, subscribes every event handler and registers three receivers;
        // OnDestroy undoes the subscriptions and registrations in the same groups.
        public override void OnCreate()
        {
            base.OnCreate();

            Logger.Debug("OnCreate");

            // worker carries the playback and session work, asyncWorker the repository and browse
            // work; the repo is given asyncWorker, and its callbacks re-enter worker through the
            // Handle methods.
            worker = new NativeHandlerQueue();
            asyncWorker = new BackgroundTaskQueue();
            audiobookRepo = new AudiobookRepo(asyncWorker);
            
            // Passing this makes the service the player's listener, so player events arrive at
            // MediaPlayerOnPaused, MediaPlayerOnPlaying and the other MediaPlayerOn methods below.
            playerController = new PlayerController(this);
            MediaStyleHelper.CreateNotificationChannel(this);

            var powerManager = (PowerManager)GetSystemService(Context.PowerService);
            wakeLockManager = new WakeLockManager(powerManager);
            audiobookProvider = new AudiobookProvider(this);
            
            shakeDetectorManager = new ShakeDetectorManager();
            shakeDetectorManager.Result += ShakeDetectorManagerOnResult;
            
            // Seeded from the saved snooze state, so the chosen sleep-timer setting carries over
            // when the service is created again; MediaSessionCallbackOnCustomAction writes this
            // preference back.
            snoozeManager = new SnoozeManager(preferencesManager.LastSnoozeState);
            snoozeManager.Snooze += SnoozeManagerOnSnooze;

            // The sleep tracker is started and stopped by the playing and paused callbacks, and
            // its three events drive snoozeManager depending on the SleepTimerMode preference.
            sleepTracker = new SleepTracker();
            sleepTracker.Prepare();
            sleepTracker.StartedChanged += SleepTrackerOnStartedChanged;
            sleepTracker.MotionChanged += SleepTrackerOnMotionChanged;
            sleepTracker.AwakeChanged += SleepTrackerOnAwakeChanged;
            
            libraryReceiver = new LibraryReceiver();
            libraryReceiver.Played += LibraryReceiverOnPlayed;
            libraryReceiver.New += LibraryReceiverOnNew;
            libraryReceiver.Changed += LibraryReceiverOnChanged;
            libraryReceiver.Deleted += LibraryReceiverOnDeleted;
            // A deleted file is handled the same way as a deleted book: the browse tree is
            // refreshed and, when the current book's id is among the ids, playback is torn down.
            libraryReceiver.FileDeleted += LibraryReceiverOnDeleted;
            libraryReceiver.MoveStorage += LibraryReceiverOnMoveStorage;
            libraryReceiver.Merged += LibraryReceiverOnMerged;
            libraryReceiver.Split += LibraryReceiverOnSplit;
            libraryReceiver.MovedToNotStarted += LibraryReceiverOnMovedToNotStarted;

            // Registered as not exported, so only broadcasts from this app reach the library
            // receiver.
            ContextCompat.RegisterReceiver(this, libraryReceiver, new IntentFilter(LibraryReceiver.Action), ContextCompat.ReceiverNotExported);

            // The value read here gates every widget broadcast until a later UPDATE_WIDGET
            // broadcast refreshes it.
            isWidgetEnabled = IxrozaAppWidgetProvider.IsWidgetEnabled(this);

            playbackstateBuilder = new PlaybackStateCompat.Builder();
            // The builder is kept in a field and reused by every UpdateMediaPlaybackState call, so
            // this Stop action is added once and is carried on each published state.
            playbackstateBuilder.AddCustomAction(ACTION_STOP, "Stop", Resource.Drawable.ic_stop);
            
            mediaSessionCallback = new MediaSessionCallback();
            mediaSessionCallback.Play += MediaSessionCallbackOnPlay;
            mediaSessionCallback.Pause += MediaSessionCallbackOnPause;
            mediaSessionCallback.SeekTo += MediaSessionCallbackOnSeekTo;
            mediaSessionCallback.SkipToNext += MediaSessionCallbackOnSkipToNext;
            mediaSessionCallback.SkipToPrevious += MediaSessionCallbackOnSkipToPrevious;
            mediaSessionCallback.FastForward += MediaSessionCallbackOnFastForward;
            mediaSessionCallback.Rewind += MediaSessionCallbackOnRewind;
            mediaSessionCallback.PrepareFromMediaId += MediaSessionCallbackOnPrepareFromMediaId;
            mediaSessionCallback.PlayFromMediaId += MediaSessionCallbackOnPlayFromMediaId;
            mediaSessionCallback.SkipToQueueItem += MediaSessionCallbackOnSkipToQueueItem;
            mediaSessionCallback.CustomAction += MediaSessionCallbackOnCustomAction;
            mediaSessionCallback.PlayFromSearch += MediaSessionCallbackOnPlayFromSearch;

            // The flags let the session receive media buttons and transport controls, and these
            // reach the MediaSessionCallback events subscribed above.
            mediaSessionCompat = new MediaSessionCompat(Application.Context, "Tag");
            mediaSessionCompat.SetCallback(mediaSessionCallback);
            mediaSessionCompat.SetFlags(MediaSessionCompat.FlagHandlesMediaButtons |
                                        MediaSessionCompat.FlagHandlesTransportControls);
            // Tapping the session, for example in the notification, opens the app's launch
            // activity; the PendingIntent is immutable.
            var launchIntent = PackageManager?.GetLaunchIntentForPackage(PackageName);
            var pi = PendingIntent.GetActivity(this, 0, launchIntent,
                PendingIntentFlags.Immutable);
            mediaSessionCompat.SetSessionActivity(pi);

            mediaSessionCompat.SetMediaButtonReceiver(null);
            
            // Publishing the token lets bound browser clients attach to this session.
            SessionToken = mediaSessionCompat.SessionToken;

            // AudioBecomingNoisy, such as headphones being unplugged, pauses playback through
            // HandleOnPause.
            noisyReceiver = new NoisyReceiver();
            noisyReceiver.AudioBecomingNoisy += OnAudioBecomingNoisy;
            RegisterReceiver(noisyReceiver, new IntentFilter(AudioManager.ActionAudioBecomingNoisy));

            // In-app player broadcasts reuse the session handlers: Replay seeks back by
            // SkipBackwardAmount and Forward seeks ahead by SkipForwardAmount, both possibly
            // crossing into another file, rather than jumping whole chapters.
            playerReceiver = new PlayerReceiver();
            playerReceiver.Play += MediaSessionCallbackOnPlay;
            playerReceiver.Pause += MediaSessionCallbackOnPause;
            playerReceiver.Replay += MediaSessionCallbackOnSkipToPrevious;
            playerReceiver.Forward += MediaSessionCallbackOnSkipToNext;
            playerReceiver.Stop += MediaSessionCallbackOnStop;
            playerReceiver.Restart += PlayerReceiverOnRestart;
            // The widget state is re-read on worker before pushing both the play state and the
            // metadata, so a widget added after OnCreate starts receiving updates.
            playerReceiver.UpdateWidget += (sender, args) => worker.Enqueue(() =>
            {
                isWidgetEnabled = IxrozaAppWidgetProvider.IsWidgetEnabled(this);
                UpdateWidgetState();
                UpdateWidgetMetadata();
            }, nameof(OnCreate));
            
            var filter = new IntentFilter();
            filter.AddAction(PlayerReceiver.PAUSE);
            filter.AddAction(PlayerReceiver.PLAY);
            filter.AddAction(PlayerReceiver.REPLAY);
            filter.AddAction(PlayerReceiver.FORWARD);
            filter.AddAction(PlayerReceiver.STOP);
            filter.AddAction(PlayerReceiver.RESTART);
            filter.AddAction(PlayerReceiver.UPDATE_WIDGET);
            ContextCompat.RegisterReceiver(this, playerReceiver, filter, ContextCompat.ReceiverNotExported);

            // Logs the sleep-timer mode and the last snooze state once for each created service.
            Analytics.TrackEvent(nameof(BackgroundAudioService), new Dictionary<string, string>
            {
                {"SleepTimerMode", $"{App.PreferencesManager.SleepTimerMode}"},
                {"LastSnoozeState", $"{App.PreferencesManager.LastSnoozeState}"},
            });
        }

        // Every branch runs later on worker; the method itself only builds a log label and returns
        // NotSticky, so the system does not recreate the service on its own after killing it.
        public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            // Null intents and null actions get fixed labels, so logs and analytics can tell the
            // two apart from real actions.
            var intentAction = intent != null ? intent.Action ?? "NullAction" : "NullIntent";
            
            Logger.Debug("OnStartCommand " + intentAction);
            
            worker.Enqueue(() =>
            {
                try
                {
                    // A null intent still gets a foreground notification, since a service started
                    // with StartForegroundService must call StartForeground, and every
                    // non-ACTION_NONE branch below does the same.
                    if (intent == null)
                    {
                        Logger.Debug("ForceForeground");
                        SetNotificationForeground(false, true);
                        
                        Analytics.TrackEvent($"[{nameof(BackgroundAudioService)}] ForceForeground", new Dictionary<string, string>
                        {
                            {"IntentAction", intentAction},
                        });
                    }
                    else if (intent.Action == PlayerReceiver.PLAY)
                    {
                        // With no book loaded, the service first goes foreground with a paused
                        // notification and then loads and plays the last played book, if one is
                        // recorded; otherwise nothing is queued to play.
                        if (queueManager?.Audiobook == null)
                        {
                            SetNotificationForeground(false, true);
                            if (preferencesManager.LastPlayedBookID != null)
                                HandleOnPlayFromMediaId(this, preferencesManager.LastPlayedBookID, false, null);
                        }
                        else
                        {
                            // A loaded book resumes through HandleOnPlay with this as sender, so a
                            // refused foreground start is also reported with Crashes.TrackError.
                            HandleOnPlay(this);
                        }
                    }
                    else if (intent.Action == "Babel.Android.Services.Receivers.PlayerReceiver.PREPARE_LAST_PLAYED")
                    {
                        SetNotificationForeground(false, true);
                        if (preferencesManager.LastPlayedBookID != null)
                            HandleOnPrepareFromMediaId(preferencesManager.LastPlayedBookID, false, null);
                    }
                    else if (intent.Action != ACTION_NONE)
                    {
                        // Any other action except ACTION_NONE still goes foreground to meet the
                        // start-foreground requirement and is reported to analytics with its
                        // action label.
                        Logger.Debug("ForceForeground (Unknown)");
                        SetNotificationForeground(false, true);
                        
                        Analytics.TrackEvent($"[{nameof(BackgroundAudioService)}] ForceForeground", new Dictionary<string, string>
                        {
                            {"IntentAction", intentAction},
                        });
                    }
                }
                catch (ForegroundServiceStartNotAllowedException ex)
                {
                    // The platform can refuse StartForeground from the background; the refusal is
                    // logged and counted instead of being allowed to end the queued item with an
                    // exception.
                    Logger.Warn($"{ex}");
                    
                    var props = new Dictionary<string, string>
                    {
                        {nameof(BackgroundAudioService) + ".OnStartCommand", "Action: " + intentAction},
                    };
                    Analytics.TrackEvent($"{nameof(ForegroundServiceStartNotAllowedException)}", props);
                }
            }, nameof(OnStartCommand));
            
            // NotSticky: after the system kills the service it is not restarted with a null intent
            // unless a start request is pending.
            return StartCommandResult.NotSticky;
        }

        // Releases in roughly the reverse order of OnCreate; the static observables are set to
        // null last, so observers outside the service see that no book is loaded.
        public override void OnDestroy()
        {
            base.OnDestroy();
            
            Logger.Debug("OnDestroy");
            
            // The player disposal is queued on worker just before worker.Dispose is called.
            worker.Enqueue(() =>
            {
                playerController.DisposeMediaPlayer();
            }, nameof(OnDestroy));

            worker.Dispose();
            audiobookRepo.Dispose();
            
            // Gives up audio focus and the wake lock so neither stays held after the service ends.
            AbandonAudioFocus();
            wakeLockManager.StayAwake(false);
            
            shakeDetectorManager.Result -= ShakeDetectorManagerOnResult;
            shakeDetectorManager.Destroy();
            
            snoozeManager.Snooze -= SnoozeManagerOnSnooze;
            
            sleepTracker.StartedChanged -= SleepTrackerOnStartedChanged;
            sleepTracker.MotionChanged -= SleepTrackerOnMotionChanged;
            sleepTracker.AwakeChanged -= SleepTrackerOnAwakeChanged;
            sleepTracker.Destroy();
            
            // Unregisters the three receivers registered in OnCreate: player, library and noisy.
            UnregisterReceiver(playerReceiver);
            UnregisterReceiver(libraryReceiver);
            UnregisterReceiver(noisyReceiver);
            
            // The session is deactivated before it is released, and the notification is cancelled
            // even if the service was not in the foreground.
            mediaSessionCompat.Active = false;
            mediaSessionCompat.Release();
            
            NotificationManagerCompat.From(this).Cancel(NOTIFICATION_ID);

            // Clears the book reference and posts null to both static values, as Cleanup does,
            // without touching the already disposed player.
            queueManager = null;
            PlaybackState.Post(null);
            Chapters.Post(null);
        }

        // Called when the app's task is removed, for example swiped away; playback stops and the
        // service ends only when the StopPlaybackOnClose preference is set.
        public override void OnTaskRemoved(Intent rootIntent)
        {
            base.OnTaskRemoved(rootIntent);
            
            Logger.Debug("[OnTaskRemoved]");
            if (preferencesManager.StopPlaybackOnClose)
                HandleOnStop();
        }

        // Returning null denies browsing; a root is returned only to this app's own uid, the
        // system uid or a package listed in AudiobookProvider.PackageWhitelist, and each calling
        // package name is sent to analytics.
        public override BrowserRoot OnGetRoot(string clientPackageName, int clientUid, Bundle rootHints)
        {
            Analytics.TrackEvent(nameof(BackgroundAudioService), new Dictionary<string, string>
            {
                {"OnGetRootPackage", clientPackageName}
            });
            
            if (clientUid == Process.MyUid() || clientUid == Process.SystemUid ||
                AudiobookProvider.PackageWhitelist.Any(p => p == clientPackageName))
            {
                // Content-style hints ask clients to show browsable nodes as a grid and playable
                // items as a list.
                var extras = new Bundle();
                extras.PutBoolean(AudiobookProvider.CONTENT_STYLE_SUPPORTED, true);
                extras.PutInt(AudiobookProvider.CONTENT_STYLE_BROWSABLE_HINT, AudiobookProvider.CONTENT_STYLE_GRID_ITEM_HINT_VALUE);
                extras.PutInt(AudiobookProvider.CONTENT_STYLE_PLAYABLE_HINT, AudiobookProvider.CONTENT_STYLE_LIST_ITEM_HINT_VALUE);
                return new BrowserRoot(AudiobookProvider.MEDIA_ID_ROOT, extras);
            }

            return null;
        }

        // Loads one node of the browse tree for clients given a root by OnGetRoot, without
        // blocking the calling thread.
        public override void OnLoadChildren(string parentId, Result result)
        {
            // Detach must happen before the method returns, so the result can be sent later from
            // asyncWorker.
            result.Detach();
            asyncWorker.Enqueue(async () =>
            {
                try
                {
                    JavaList<MediaItem> children = await audiobookProvider.LoadChildren(parentId);
                    result.SendResult(children);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                    // Null tells the client that loading failed, so it does not wait on.
                    result.SendResult(null);
                }
            });
        }

        // The position is in milliseconds inside the current file, not the whole book; it does
        // nothing when playerController is null.
        private void SetMediaPlayerPosition(long position)
        {
            playerController?.SetPosition(position);
        }

        private void MediaSessionCallbackOnPlay(object sender, EventArgs eventArgs)
        {
            HandleOnPlay(sender);
        }

        // Shared entry point for resuming playback; memberName is filled in by the compiler with
        // the calling member, and it appears in the analytics message when going foreground is
        // refused.
        private void HandleOnPlay(object sender, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
        {
            worker.Enqueue(() =>
            {
                try
                {
                    // The service goes foreground before playback starts; if that throws, the play
                    // call below is skipped and the refusal is only reported.
                    SetServiceForeground(true);

                    MediaSessionCallbackOnPlay(true);
                }
                catch (ForegroundServiceStartNotAllowedException ex)
                {
                    Logger.Warn($"{ex}");
                    
                    var message = $"HandleOnPlay: {memberName} [{sender?.GetType().Name}]";
                    var props = new Dictionary<string, string>
                    {
                        {nameof(BackgroundAudioService) + ".SetServiceForeground", message},
                    };
                    // A crash report is sent only when the service itself started the play;
                    // requests from other senders are only counted in analytics.
                    if(sender is BackgroundAudioService)
                        Crashes.TrackError(ex, props);
                            
                    Analytics.TrackEvent($"{nameof(ForegroundServiceStartNotAllowedException)}", props);
                }
            }, nameof(HandleOnPlay));
        }

        // Starts the player only when a player exists and audio focus is granted; either failure
        // returns silently with a debug log, leaving the service foreground with the paused
        // notification.
        private void MediaSessionCallbackOnPlay(bool rewind)
        {
            try
            {
                // Guards the resume path: with no loaded file, nothing is played and focus is not
                // requested.
                if (!playerController.HasPlayer)
                {
                    Logger.Debug("[MediaSessionCallbackOnPlay] Player is null");
                    return;
                }

                // Each play requests focus anew; a delayed grant is not Granted, so playback does
                // not start from this call.
                if (!IsSuccessfullyRetrievedAudioFocus())
                {
                    Logger.Debug("[MediaSessionCallbackOnPlay] !IsSuccessfullyRetrievedAudioFocus()");
                    return;
                }

                // Resuming by hand ends any shake-to-continue wait, so a later shake cannot start
                // playback a second time.
                if (shakeDetectorManager.IsRunning)
                    shakeDetectorManager.Stop();

                // The session becomes active only once playback is about to start.
                mediaSessionCompat.Active = true;

                // Resumes from the session and the PLAY start command step back
                // SkipAfterPauseAmount seconds but never behind the start of the current chapter;
                // freshly prepared items from HandleOnPlayFrom pass false and play from their
                // prepared position.
                if (rewind)
                    RewindAndPlay(preferencesManager.SkipAfterPauseAmount);
                else
                    playerController.Play();
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        private void MediaSessionCallbackOnPause(object sender, EventArgs eventArgs)
        {
            HandleOnPause();
        }

        // Pauses and saves the position only when something is actually playing; in every case the
        // finally block asks to leave the foreground.
        private void HandleOnPause()
        {
            worker.Enqueue(() =>
            {
                try
                {
                    // The position is saved right after pausing, so the repository and the
                    // PlaybackState observers hold the point where the audio stopped.
                    if (playerController.HasPlayer && playerController.IsPlaying)
                    {
                        playerController.Pause();
                        SavePlaybackState(playerController.Time);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }
                finally
                {
                    // Runs even if pausing throws; SetNotificationForeground may still keep the
                    // foreground for the reasons it checks, and when it does leave, the
                    // notification stays visible.
                    SetServiceForeground(false);
                }
            }, nameof(HandleOnPause));
        }

        // Seeks back SkipBackwardAmount seconds, crossing into the previous chapter's file when
        // the jump would land before zero in the current file.
        private void MediaSessionCallbackOnSkipToPrevious(object sender, EventArgs eventArgs)
        {
            worker.Enqueue(() =>
            {
                try
                {
                    // Needs a loaded player and queue; otherwise the request is dropped.
                    if (!playerController.IsReady || queueManager == null)
                        return;

                    // Works in milliseconds: at Time 5000 with a 15 second skip, position becomes
                    // -10000 and the previous-chapter branch is taken.
                    var position = playerController.Time - (preferencesManager.SkipBackwardAmount * 1000);
                    if (position < 0)
                    {
                        // Only a chapter with index one lower is used; if none exists, the code
                        // falls through and seeks with the computed value.
                        var index = queueManager.GetCurrentChapterNumber();
                        var chapter = queueManager.GetChapter(index - 1);
                        if (chapter != null)
                        {
                            Logger.Debug("[SkipToPrevious] " + queueManager.CurrentChapter.Title);
                           
                            var file = chapter.AudiobookFile;
                            var extras = new Bundle();
                            // The leftover is taken from the end of the previous chapter's file:
                            // with a 600000 ms file and position -10000, the new start is 590000,
                            // clamped at 0 for files shorter than the overshoot.
                            extras.PutLong(AUDIOBOOK_FILE_POSITION, Math.Max(0, (long)chapter.AudiobookFile.Duration.TotalMilliseconds + position));
                            // Keeps the current play state: a playing book continues in the other
                            // file, a paused one is only prepared there.
                            if (playerController.IsPlaying)
                                HandleOnPlayFrom(this, file, extras);
                            else
                                HandleOnPrepareFrom(file, extras);

                            return;
                        }
                    }

                    // Within the same file this is a plain seek, followed by republishing the
                    // playback state so clients see the new position.
                    SetMediaPlayerPosition(position);
                    UpdateMediaPlaybackState(playerController.IsPlaying ? PlaybackStateCompat.StatePlaying : PlaybackStateCompat.StatePaused);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }
            }, nameof(MediaSessionCallbackOnSkipToPrevious));
        }

        // Seeks ahead SkipForwardAmount seconds, carrying any overshoot past the end of the file
        // into the next chapter's file.
        private void MediaSessionCallbackOnSkipToNext(object sender, EventArgs eventArgs)
        {
            worker.Enqueue(() =>
            {
                try
                {
                    if (!playerController.IsReady || queueManager == null)
                        return;

                    // Example: Time 590000, Length 600000 and a 30 second skip give 620000, which
                    // is past the end, so the next chapter is used.
                    var position = playerController.Time + (preferencesManager.SkipForwardAmount * 1000);
                    if (position > playerController.Length)
                    {
                        // When there is no next chapter, the code falls through and seeks with the
                        // computed value.
                        var chapter = queueManager.GetNextChapter();
                        if (chapter != null)
                        {
                            Logger.Debug("[SkipToNext] " + queueManager.CurrentChapter.Title);
                            
                            var file = chapter.AudiobookFile;
                            var extras = new Bundle();
                            // The overshoot becomes the start offset in the next file: 620000 -
                            // 600000 = 20000 ms.
                            extras.PutLong(AUDIOBOOK_FILE_POSITION, position - playerController.Length);
                            if (playerController.IsPlaying)
                                HandleOnPlayFrom(this, file, extras);
                            else
                                HandleOnPrepareFrom(file, extras);

                            return;
                        }
                    }

                    SetMediaPlayerPosition(position);
                    UpdateMediaPlaybackState(playerController.IsPlaying ? PlaybackStateCompat.StatePlaying : PlaybackStateCompat.StatePaused);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }
            }, nameof(MediaSessionCallbackOnSkipToNext));
        }

        // Jumps to the start of the next chapter; at the last chapter nothing happens. PlayChapter
        // decides between a seek, a play and a prepare.
        private void MediaSessionCallbackOnFastForward(object sender, EventArgs eventArgs)
        {
            worker.Enqueue(() =>
            {
                try
                {
                    if (!playerController.IsReady || queueManager == null)
                        return;
                    
                    // Chapter numbers are indexes across the whole book, so index + 1 can lie in
                    // the next file.
                    var index = queueManager.GetCurrentChapterNumber();
                    var chapter = queueManager.GetChapter(index + 1);
                    if (chapter == null)
                        return;
                    
                    PlayChapter(chapter);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }
            }, nameof(MediaSessionCallbackOnFastForward));
        }

        // Jumps to the start of the previous chapter by index; at the first chapter nothing
        // happens.
        private void MediaSessionCallbackOnRewind(object sender, EventArgs eventArgs)
        {
            worker.Enqueue(() =>
            {
                try
                {
                    if (!playerController.IsReady || queueManager == null)
                        return;
                    
                    var index = queueManager.GetCurrentChapterNumber();
                    var chapter = queueManager.GetChapter(index - 1);
                    if (chapter == null)
                        return;
                    
                    PlayChapter(chapter);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }
            }, nameof(MediaSessionCallbackOnRewind));
        }

        private void MediaSessionCallbackOnStop(object sender, EventArgs eventArgs)
        {
            HandleOnStop();
        }

        // Full stop: pauses and saves if playing, ends any shake wait, removes the notification
        // and stops the service, which leads to OnDestroy.
        private void HandleOnStop()
        {
            worker.Enqueue(() =>
            {
                try
                {
                    // Cleared first so the paused callback caused by the pause below does not
                    // repost a notification that is about to be removed.
                    showPausedNotification = false;

                    if (playerController.HasPlayer && playerController.IsPlaying)
                    {
                        playerController.Pause();
                        SavePlaybackState(playerController.Time);
                    }

                    // A running shake detector would keep SetNotificationForeground in the
                    // foreground and could later resume playback, so it is stopped before the
                    // service ends.
                    if (shakeDetectorManager.IsRunning)
                        shakeDetectorManager.Stop();

                    // RemoveNotification leaves the foreground before StopSelf is called, so the
                    // service is no longer foreground when it stops.
                    RemoveNotification();
                    StopSelf();
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }
            }, nameof(HandleOnStop));
        }

        // chapterPosition is relative to the current chapter; it is turned into a file position by
        // adding the duration of the earlier chapters in the same file.
        private void MediaSessionCallbackOnSeekTo(object sender, long chapterPosition)
        {
            worker.Enqueue(() =>
            {
                try
                {
                    if (!playerController.IsReady || queueManager == null)
                        return;
                    
                    // Example: chapters before the current one in this file total 120000 ms, and a
                    // seek to 30000 lands at 150000 in the file; UpdateMediaPlaybackState does the
                    // reverse subtraction.
                    var position = queueManager.GetPrevChaptersDuration() + chapterPosition;
                    SetMediaPlayerPosition(position);
                    UpdateMediaPlaybackState(playerController.IsPlaying ? PlaybackStateCompat.StatePlaying : PlaybackStateCompat.StatePaused);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                } 
            }, nameof(MediaSessionCallbackOnSeekTo));
        }

        private void MediaSessionCallbackOnPrepareFromMediaId(object sender, string mediaId, Bundle bundle)
        {
            HandleOnPrepareFromMediaId(mediaId, false, bundle);
        }

        // Loads a book by id and prepares it without playing; forceLoad is passed through to the
        // repository.
        private void HandleOnPrepareFromMediaId(string mediaId, bool forceLoad, Bundle bundle)
        {
            worker.Enqueue(() =>
            {
                // The media id must be a Guid string; Guid.Parse throws on anything else.
                var audiobookId = Guid.Parse(mediaId);
                audiobookRepo.LoadAudiobook(audiobookId, forceLoad, audiobook =>
                {
                    HandleOnPrepareFrom(audiobook, bundle);
                });
            }, nameof(HandleOnPrepareFromMediaId));
        }

        // Prepares a book, file or chapter for the player without starting audio, then publishes
        // metadata, and always ends by asking to leave the foreground.
        private void HandleOnPrepareFrom(object obj, Bundle bundle)
        {
            worker.Enqueue(() =>
            {
                try
                {
                    Logger.Debug($"[OnPrepareFromMediaId] {obj}");
                    
                    // On success the session metadata is set before the player is prepared; on
                    // failure the last played id is forgotten, so later PLAY or
                    // PREPARE_LAST_PLAYED start commands do not retry the same book.
                    var prepared = PrepareFrom(obj, bundle);
                    if (prepared)
                    {
                        UpdateMediaSessionMetadata();
                        playerController.Prepare();
                    }
                    else
                    {
                        preferencesManager.LastPlayedBookID = null;
                        RemoveNotification();
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                    Cleanup();
                }
                finally
                {
                    // Runs on success, on failure and after an exception, so a prepare started in
                    // the foreground does not leave the service stuck there.
                    SetServiceForeground(false);
                }
            }, nameof(HandleOnPrepareFrom));
        }

        private void MediaSessionCallbackOnPlayFromMediaId(object sender, string mediaId, Bundle extras)
        {
            HandleOnPlayFromMediaId(sender, mediaId, false, extras);
        }

        private void HandleOnPlayFromMediaId(object sender, string mediaId, bool forceLoad, Bundle extras)
        {
            worker.Enqueue(() =>
            {
                var audiobookId = Guid.Parse(mediaId);
                audiobookRepo.LoadAudiobook(audiobookId, forceLoad, audiobook =>
                {
                    HandleOnPlayFrom(sender, audiobook, extras);
                });
            }, nameof(HandleOnPlayFromMediaId));
        }

        // Prepares an item and plays it; going foreground comes first, so a refused foreground
        // start means nothing is prepared.
        private void HandleOnPlayFrom(object sender, object obj, Bundle extras, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
        {
            worker.Enqueue(() =>
            {
                try
                {
                    Logger.Debug($"[OnPlayFromMediaId] {obj}");
                    
                    // Any exception other than a refused foreground start runs Cleanup, dropping
                    // the book state and the player.
                    SetServiceForeground(true);

                    var prepared = PrepareFrom(obj, extras);
                    if (prepared)
                    {
                        UpdateMediaSessionMetadata();
                        MediaSessionCallbackOnPlay(false);
                    }
                    else if (queueManager == null)
                    {
                        // Nothing is left to play, so the notification and the foreground go.
                        RemoveNotification();
                    }
                }
                catch (ForegroundServiceStartNotAllowedException ex)
                {
                    Logger.Warn($"{ex}");
                    
                    var message = $"HandleOnPlayFrom: {memberName} [{sender?.GetType().Name}]";
                    var props = new Dictionary<string, string>
                    {
                        {nameof(BackgroundAudioService) + ".SetServiceForeground", message},
                    };
                    if(sender is BackgroundAudioService)
                        Crashes.TrackError(ex, props);
                            
                    Analytics.TrackEvent($"{nameof(ForegroundServiceStartNotAllowedException)}", props);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                    Cleanup();
                }
            }, nameof(HandleOnPlayFrom));
        }

        // i is a zero-based chapter index from the session queue; an unknown index or a missing
        // queue does nothing.
        private void MediaSessionCallbackOnSkipToQueueItem(object sender, long i)
        {
            worker.Enqueue(() =>
            {
                try
                {
                    Logger.Debug($"[MediaSessionCallbackOnSkipToQueueItem] {i}");

                    // The long from the session is cast to int before the lookup.
                    var chapter = queueManager?.GetChapter((int) i);
                    if (chapter == null)
                        return;
                    
                    HandleOnPlayFrom(this, chapter, null);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }
            }, nameof(MediaSessionCallbackOnSkipToQueueItem));
        }

        // Dispatches the custom actions by name on worker; an unknown action is ignored, and parse
        // errors are caught and logged.
        private void MediaSessionCallbackOnCustomAction(string action, Bundle bundle)
        {
            worker.Enqueue(() =>
            {
                try
                {
                    if (action == ACTION_PLAYBACK_SPEED)
                    {
                        if (playerController.HasPlayer && queueManager != null)
                        {
                            // The speed is stored on the queue as well as the player, so
                            // PreparePlayer applies it again when a later file creates a new
                            // player.
                            var speed = bundle.GetFloat(PLAYBACK_SPEED_VALUE);
                            queueManager.Speed = speed;
                            playerController.Rate = speed;
                            UpdateMediaPlaybackState(playerController.IsPlaying ? PlaybackStateCompat.StatePlaying : PlaybackStateCompat.StatePaused);
                        }
                    }
                    else if (action == ACTION_SNOOZE)
                    {
                        // The snooze state is set up, saved as LastSnoozeState for the next
                        // service start and started when active, then republished through the
                        // playback-state extras.
                        var state = bundle.GetInt(SNOOZE_STATE);
                        
                        snoozeManager.Setup(state);
                        preferencesManager.LastSnoozeState = state;

                        if (snoozeManager.Active)
                            snoozeManager.Start();

                        UpdateMediaPlaybackState(playerController.HasPlayer && playerController.IsPlaying ? PlaybackStateCompat.StatePlaying : PlaybackStateCompat.StatePaused);
                    }
                    else if (action == ACTION_PLAY_TRACK)
                    {
                        // Plays another file of the current book by id; the same bundle is passed
                        // on, so an AUDIOBOOK_FILE_POSITION inside it can set the start offset.
                        var trackId = Guid.Parse(bundle.GetString(AUDIOBOOK_FILE_ID));
                        var file = queueManager?.Audiobook?.Files?.FirstOrDefault(af => af.ID == trackId);
                        if(file != null)
                            HandleOnPlayFrom(this, file, bundle, $"{nameof(MediaSessionCallbackOnCustomAction)}");
                    }
                    else if (action == ACTION_STOP)
                    {
                        HandleOnStop();
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }
            }, nameof(MediaSessionCallbackOnCustomAction));
        }

        // Runs directly on the caller's thread, not on worker; only the final play request is
        // queued.
        private async void MediaSessionCallbackOnPlayFromSearch(string query, Bundle extras)
        {
            var source = "";
            var mediaId = "";
            
            try
            {
                // An empty query resumes the last audiobook.
                if (string.IsNullOrEmpty(query))
                {
                    mediaId = await audiobookProvider.GetLastAudiobook();
                    if (!string.IsNullOrEmpty(mediaId))
                        source = nameof(AudiobookProvider.GetLastAudiobook);
                }
                
                // Each later search runs only if the earlier step found nothing: first a chapter
                // in the loaded book, then an audiobook in the library.
                if (string.IsNullOrEmpty(mediaId))
                {
                    if (queueManager?.Audiobook != null)
                    {
                        mediaId = audiobookProvider.SearchChapter(query, extras, queueManager?.Audiobook);
                        if (!string.IsNullOrEmpty(mediaId))
                            source = nameof(AudiobookProvider.SearchChapter);
                    }
                }

                if (string.IsNullOrEmpty(mediaId))
                {
                    mediaId = await audiobookProvider.SearchAudiobook(query, extras);
                    if (!string.IsNullOrEmpty(mediaId))
                        source = nameof(AudiobookProvider.SearchAudiobook);
                }
                
                // A match is played through the same media-id path as a normal PlayFromMediaId
                // request.
                if (!string.IsNullOrEmpty(mediaId))
                    HandleOnPlayFromMediaId(this, mediaId, false, null);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }

            try
            {
                // Logs the query, the extras as key and value pairs and which step produced the
                // media id; this runs even if the search above failed.
                var extrasStr = "";
                if (extras?.KeySet() != null && extras.KeySet().Any())
                {
                    var pairsAsStrings = extras.KeySet()
                        .Select(k => $"[{k} : {extras.Get(k)}]")
                        .ToArray();
                    extrasStr = string.Join(" ", pairsAsStrings);
                }
                
                Logger.Info("[PlayFromSearch] query={0} extras={1} mediaId={2}", query, extrasStr, $"{mediaId} ({source})");
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        // Chooses the prepare path by the runtime type of obj; true means the player is ready to
        // play the item, which can mean nothing had to change.
        private bool PrepareFrom(object obj, Bundle extras)
        {
            switch (obj)
            {
                case Audiobook audiobook:
                    return PrepareFromAudiobook(audiobook, extras);
                case AudiobookFile file:
                    return PrepareFromTrackId(file.ID, extras);
                case AudiobookChapter chapter:
                    return PrepareFromChapterId(chapter.ID, extras);
                default:
                    return false;
            }
        }

        // Loads a whole book into the queue and creates its player, or returns true at once when
        // the same book is already loaded, leaving the player untouched.
        private bool PrepareFromAudiobook(Audiobook audiobook, Bundle extras)
        {
            // Book hasn't changed
            if (Equals(queueManager?.Audiobook?.ID, audiobook.ID))
                return true;
            
            // Save previous book position
            if (playerController.IsReady)
                SavePlaybackState(playerController.Time);

            // The old player is unbound before the queue is switched to the new book.
            playerController.UnbindMediaPlayer();
            
            // An existing queue is reused; SetAudiobook failing runs Cleanup, which leaves no
            // queue.
            queueManager ??= new QueueManager();

            var configured = queueManager.SetAudiobook(audiobook);
            if (!configured)
            {
                Cleanup();
                return false;
            }

            Analytics.TrackEvent(nameof(BackgroundAudioService), new Dictionary<string, string>
            {
                {"Speed", queueManager.Speed.ToString("#.##", CultureInfo.InvariantCulture)},
            });

            // The last played preference is rewritten and the Played broadcast is sent only when
            // the book differs, so the recent list is refreshed once for each switch.
            var bookID = $"{audiobook.ID}";
            var bookChanged = bookID != preferencesManager.LastPlayedBookID;

            if (bookChanged)
                preferencesManager.LastPlayedBookID = bookID;
            
            // The broadcast is sent from the repository's completion callback, after the last
            // played time has been stored.
            audiobookRepo.UpdateLastPlayedTime(audiobook.ID, audiobook.LastModified, () =>
            {
                if (bookChanged)
                    SendBroadcast(new Intent(LibraryReceiver.Action)
                        .PutExtra(LibraryReceiver.PlayedAction, bookID));
            });
            
            // A book with no stored state gets one saved at its start position.
            if (queueManager.Audiobook.PlaybackState == null)
                SavePlaybackState((long) queueManager.StartPosition.TotalMilliseconds);
            
            // Chapters are posted only on this full book switch; track and chapter switches within
            // the same book do not repost them.
            Chapters.Post(queueManager.GetChapters());
            // The extension lookup is wrapped separately so a failure there cannot stop the
            // preparation.
            try
            {
                Analytics.TrackEvent(nameof(BackgroundAudioService), new Dictionary<string, string>
                {
                    {"Extension", DataUtils.GetExtension(queueManager.CurrentTrack.Uri)},
                });
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }

            // The result of creating the player decides the method's result.
            return PreparePlayer();
        }

        // Switches to a file of the current book, or of another book via the queue, and creates a
        // player for it.
        private bool PrepareFromTrackId(Guid trackId, Bundle extras)
        {
            // Shortcut for the same file: only a seek to AUDIOBOOK_FILE_POSITION, defaulting to 0,
            // when extras are present; without extras the same file is loaded again from scratch.
            if (extras != null && queueManager?.CurrentTrack?.ID == trackId)
            {
                SetMediaPlayerPosition(extras.GetLong(AUDIOBOOK_FILE_POSITION, 0));
                UpdateMediaPlaybackState(playerController.IsPlaying ? PlaybackStateCompat.StatePlaying : PlaybackStateCompat.StatePaused);
                return true;
            }

            // Otherwise the old player is unbound and the queue picks the file by id, with the
            // extras passed to SetTrack.
            playerController.UnbindMediaPlayer();
            
            queueManager ??= new QueueManager();

            var prepared = queueManager.SetTrack(trackId, extras);
            if (!prepared)
            {
                Cleanup();
                return false;
            }
            
            // The starting point chosen by the queue is saved before the player is created, so a
            // failure in PreparePlayer still leaves that point stored.
            SavePlaybackState((long)queueManager.StartPosition.TotalMilliseconds);
            return PreparePlayer();
        }
        
        // Moves to a chapter: a chapter inside the current file is only a seek, while a chapter
        // elsewhere makes the queue load its file.
        private bool PrepareFromChapterId(Guid chapterId, Bundle extras)
        {
            // Searches only the chapters of the current file, not the whole book.
            var chapter = queueManager?.CurrentTrack?.Chapters.FirstOrDefault(c => c.ID == chapterId);
            if (chapter != null)
            {
                // Selecting the chapter that is already current does not seek, so playback keeps
                // its place inside it.
                if (chapter.ID != queueManager.CurrentChapter?.ID)
                    SetMediaPlayerPosition((long)chapter.StartTime.TotalMilliseconds);

                return true;
            }
            
            playerController.UnbindMediaPlayer();
            
            queueManager ??= new QueueManager();

            // SetTrack is called here with a chapter id, not a file id.
            var prepared = queueManager.SetTrack(chapterId, extras);
            if (!prepared)
            {
                Cleanup();
                return false;
            }
            
            SavePlaybackState((long)queueManager.StartPosition.TotalMilliseconds);
            return PreparePlayer();
        }

        // Creates and binds the player for queueManager.CurrentTrack at
        // queueManager.StartPosition; every failure runs Cleanup and returns false.
        private bool PreparePlayer()
        {
            // A file missing from storage ends the preparation.
            var audiobookFile = AudiobookStorageManager.Instance.GetUriIfExists(queueManager.CurrentTrack);
            if (audiobookFile == null)
            {
                Cleanup();
                return false;
            }
            
            // A torrent book cannot be played while the sync move lock is held; a long toast tells
            // the user why.
            if (DataUtils.IsFromTorrent(queueManager.Audiobook) && SyncStorageContext.Instance.IsMoveLockHeld)
            {
                DataUtils.ShowToast(this, GetString(Resource.String.cannot_play_because_syncronizing), ToastLength.Long);
                Cleanup();
                return false;
            }
            
            try
            {
                // Breakpoints are chapter starts plus 1 ms: chapters at 0 and 300000 ms give 1 and
                // 300001.
                var chapterBreakpoints = queueManager.CurrentTrack.Chapters.Select(c => (long)c.StartTime.TotalMilliseconds + 1).ToArray();
                // The saved queue speed is applied right after creation, before binding.
                playerController.CreateMediaPlayer(audiobookFile, (long)queueManager.StartPosition.TotalMilliseconds, chapterBreakpoints);
                playerController.Rate = queueManager.Speed;
                playerController.BindMediaPlayer();
            }
            catch (IllegalStateException ex)
            {
                Logger.Error(ex);
                Cleanup();
                return false;
            }
            
            // We're creating a lot of Uri instances in QueueManager, Chapters etc.
            System.GC.Collect(0);
            return true;
        }

        // Steps back rewindAmount seconds and plays, but only when the new position stays after
        // the current chapter's start; otherwise it plays from where it is.
        private void RewindAndPlay(int rewindAmount)
        {
            // Example: Time 200000 and a 10 second rewind give 190000; with the chapter starting
            // at 195000 no seek happens, and playback resumes at 200000.
            var position = playerController.Time - (rewindAmount * 1000);
            if(position > queueManager.CurrentChapter.StartTime.TotalMilliseconds)
                playerController.SetPosition(position);
            
            playerController.Play();
        }

        // Drops the loaded book, the player, the session metadata and the wake lock, and clears
        // the widget, but keeps the service, the session and the notification; callers that want
        // the notification gone also call RemoveNotification.
        private void Cleanup()
        {
            queueManager = null;
            PlaybackState.Post(null);
            Chapters.Post(null);
            
            playerController.DisposeMediaPlayer();
            mediaSessionCompat.SetMetadata(null);
            wakeLockManager.StayAwake(false);
            
            // false sends the widget's clear action instead of a paused-state update.
            ResetWidgetState(false);
        }

        // Called when the sleep timer fires or arms shake-to-continue; the work is queued so it
        // runs with the other state changes.
        private void SnoozeManagerOnSnooze(object sender, bool fire)
        {
            try
            {
                Logger.Debug($"[SnoozeManagerOnSnooze] {fire}");
                worker.Enqueue(() =>
                {
                    // With ShakeToContinue enabled, the detector starts here whether or not fire
                    // is set; while it runs, SetNotificationForeground keeps the service
                    // foreground.
                    if (App.PreferencesManager.ShakeToContinue)
                        shakeDetectorManager.Start();

                    if (fire)
                        HandleOnPause();
                }, nameof(SnoozeManagerOnSnooze));
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }
        
        // Same file: only a seek to the chapter start and a state republish. Another file: played
        // or only prepared, matching whether audio is playing now.
        private void PlayChapter(AudiobookChapter chapter)
        {
            Logger.Debug("[PlayChapter] " + chapter.Title);
            
            if (chapter.AudiobookFileID == queueManager.CurrentTrack.ID)
            {
                SetMediaPlayerPosition((long)chapter.StartTime.TotalMilliseconds);
                UpdateMediaPlaybackState(playerController.IsPlaying ? PlaybackStateCompat.StatePlaying : PlaybackStateCompat.StatePaused);
            }
            else if (playerController.IsPlaying)
            {
                HandleOnPlayFrom(this, chapter, null);
            }
            else
            {
                HandleOnPrepareFrom(chapter, null);
            }
        }

        // Builds the session metadata for the current chapter, sets the chapter queue, and updates
        // the widget even when building the metadata failed.
        private void UpdateMediaSessionMetadata()
        {
            try
            {
                var audiobook = queueManager.Audiobook;
                // The duration published is that of the chapter, not the file or the book.
                var chapterDuration = queueManager.CurrentChapter.EndTime - queueManager.CurrentChapter.StartTime;
                var totalNumberOfChapters = audiobook.Files.SelectMany(f => f.Chapters).Count();
                var currentChapterNumber = queueManager.GetCurrentChapterNumber();
                var currentChapterTitle = queueManager.CurrentChapter.Title;
                
                // When a book has several chapters that all share one title, the one-based number
                // is appended: with every chapter titled Track, index 2 shows as Track 3.
                if (totalNumberOfChapters != 1)
                {
                    var uniqueCountOfChaptersInFiles = audiobook.Files
                        .SelectMany(f => f.Chapters.Select(c => c.Title))
                        .Distinct()
                        .Count();
                    
                    if (uniqueCountOfChaptersInFiles == 1)
                        currentChapterTitle += $" {currentChapterNumber + 1}";
                }

                // The cover path may be null; LoadArtBitmap returns null for an empty path, and
                // the bitmap keys are then left out.
                var artPath = CoverStorageManager.Instance.GetPathIfExists(audiobook.ID);
                using var artBitmap = LoadArtBitmap(artPath);

                var builder = new MediaMetadataCompat.Builder();

                if (artBitmap != null)
                {
                    builder.PutBitmap(MediaMetadata.MetadataKeyDisplayIcon, artBitmap);

                    // The display icon is always set when a cover exists, but the album-art keys
                    // shown on the lock screen follow the ShowCoverOnLockScreen preference.
                    if (preferencesManager.ShowCoverOnLockScreen)
                    {
                        builder.PutBitmap(MediaMetadata.MetadataKeyAlbumArt, artBitmap);
                        builder.PutBitmap(MediaMetadata.MetadataKeyArt, artBitmap);
                    }
                    
                    // The internal key holds the cover's file path, while the standard album-art
                    // URI key below gets the provider's cover URI.
                    builder.PutString(METADATA_ALBUM_ART_URI_INTERNAL, artPath);
                }
                
                var coverUri = audiobookProvider.GetCoverUri(audiobook.ID);
                if (coverUri != null)
                    builder.PutString(MediaMetadata.MetadataKeyAlbumArtUri, $"{coverUri}");

                var albumTitle = string.IsNullOrEmpty(audiobook.Title) ? DataUtils.GetDirectoryName(audiobook) : audiobook.Title;
                builder.PutString(MediaMetadata.MetadataKeyDisplayTitle, albumTitle);
                builder.PutString(MediaMetadata.MetadataKeyDisplaySubtitle, currentChapterTitle);
                builder.PutString(MediaMetadata.MetadataKeyDisplayDescription, audiobook.Author);
                builder.PutString(MediaMetadata.MetadataKeyMediaId, $"{queueManager.CurrentChapter.ID}");
                builder.PutString(AUDIOBOOK_ID, $"{audiobook.ID}");
                builder.PutString(AUDIOBOOK_FILE_ID, $"{queueManager.CurrentChapter.AudiobookFileID}");
                builder.PutString(MediaMetadata.MetadataKeyTitle, currentChapterTitle);
                builder.PutString(MediaMetadata.MetadataKeyArtist, audiobook.Author);
                builder.PutString(MediaMetadata.MetadataKeyAuthor, audiobook.Author);
                builder.PutString(MediaMetadata.MetadataKeyAlbum, albumTitle);
                builder.PutString(MediaMetadata.MetadataKeyAlbumArtist, audiobook.Author);
                // Track number is one-based for clients, and the number of tracks counts chapters
                // across all files.
                builder.PutLong(MediaMetadata.MetadataKeyTrackNumber, currentChapterNumber + 1);
                builder.PutLong(MediaMetadata.MetadataKeyNumTracks, totalNumberOfChapters);
                builder.PutLong(MediaMetadata.MetadataKeyDuration, (long)chapterDuration.TotalMilliseconds);

                mediaSessionCompat.SetMetadata(builder.Build());
                mediaSessionCompat.SetQueueTitle(GetString(Resource.String.label_audiobook_chapters));
                // The queue title and items are refreshed on every metadata update, using the
                // current chapter.
                mediaSessionCompat.SetQueue(AudiobookProvider.LoadQueue(audiobook, queueManager.CurrentChapter));
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }

            UpdateWidgetMetadata();
        }

        // Loads a cover at the library cover size and waits for it on the calling thread, so
        // callers must not be on the main thread; it returns null for an empty path or on any
        // error.
        public static Bitmap LoadArtBitmap(string artUrl)
        {
            if (string.IsNullOrEmpty(artUrl))
                return null;
            
            try
            {
                var width = Application.Context.Resources.GetDimensionPixelSize(Resource.Dimension.library_cover_width);
                var height = Application.Context.Resources.GetDimensionPixelSize(Resource.Dimension.library_cover_height);
                
                // Request options fix the size, add a signature built from the path and cache the
                // decoded resource on disk.
                var options = DataUtils.LastModifiedSignature(new RequestOptions()
                    .Override(width, height), artUrl)
                    .SetDiskCacheStrategy(Bumptech.Glide.Load.Engine.DiskCacheStrategy.Resource);
                
                var target = Glide.With(Application.Context)
                    .AsBitmap()
                    .Load(artUrl)
                    .Apply(options)
                    .Submit();
                // Get waits until Glide finishes the load.
                var bitmap = target.Get() as Bitmap;
                // Clears the request right after taking the bitmap, releasing Glide's hold on the
                // target.
                Glide.With(Application.Context).Clear(target);

                return bitmap;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"[{artUrl}]\n{ex}");
            }

            return null;
        }

        // Republishes the current play or pause state; it does nothing when no player exists.
        private void UpdateMediaPlaybackState()
        {
            if (!playerController.HasPlayer)
                return;

            UpdateMediaPlaybackState(playerController.IsPlaying ? PlaybackStateCompat.StatePlaying : PlaybackStateCompat.StatePaused);
        }

        // Publishes the playback state with allowed actions, chapter-relative position, speed and
        // custom extras, then updates the widget even if publishing failed.
        private void UpdateMediaPlaybackState(int state)
        {
            try
            {
                // The two action sets differ only in offering Pause while playing and Play while
                // paused.
                if (state == PlaybackStateCompat.StatePlaying)
                    playbackstateBuilder.SetActions(
                        PlaybackStateCompat.ActionSkipToQueueItem
                        | PlaybackStateCompat.ActionPlayPause
                        | PlaybackStateCompat.ActionSkipToNext
                        | PlaybackStateCompat.ActionSkipToPrevious
                        | PlaybackStateCompat.ActionPause);
                else
                    playbackstateBuilder.SetActions(
                        PlaybackStateCompat.ActionSkipToQueueItem
                        | PlaybackStateCompat.ActionPlayPause
                        | PlaybackStateCompat.ActionSkipToNext
                        | PlaybackStateCompat.ActionSkipToPrevious
                        | PlaybackStateCompat.ActionPlay);
                
                // -1 is published when there is no player or the position cannot be computed.
                long position = -1;
                try
                {
                    // Chapter-relative: a file Time of 150000 with 120000 ms of earlier chapters
                    // gives 30000, the inverse of the seek handler.
                    if (playerController.HasPlayer)
                        position = playerController.Time - queueManager.GetPrevChaptersDuration();
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }
                
                var extras = new Bundle();
                // A null queue throws here; the outer catch logs it and no state is published.
                extras.PutLong(MediaMetadata.MetadataKeyDuration, (long)(queueManager.CurrentChapter.EndTime - queueManager.CurrentChapter.StartTime).TotalMilliseconds);
                extras.PutLong(METADATA_TOTAL_DURATION, queueManager.TotalDuration);
                extras.PutLong(METADATA_PREV_TRACKS_DURATION, queueManager.GetPrevTracksDuration());
                extras.PutLong(METADATA_PREV_CHAPTERS_DURATION, queueManager.GetPrevChaptersDuration());
                extras.PutInt(SNOOZE_STATE, snoozeManager.State);
                extras.PutLong(SNOOZE_TIME, (long)snoozeManager.GetTimeLeft().TotalMilliseconds);
                extras.PutBoolean(SLEEP_TIMER_ACTIVE, snoozeManager.Active);

                var speed = playerController.Rate;
                
                playbackstateBuilder.SetExtras(extras);
                // Stamping the state with the elapsed realtime lets clients extrapolate the
                // position from the speed without new updates.
                playbackstateBuilder.SetState(state, position, speed, SystemClock.ElapsedRealtime());
                mediaSessionCompat.SetPlaybackState(playbackstateBuilder.Build());
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }

            // Outside the try, so the widget's play state follows even when the session update
            // failed.
            UpdateWidgetState();
        }

        // Stores the position in the queue's book state and saves it through the repository; it
        // does nothing when no book is loaded.
        private void SavePlaybackState(long position)
        {
            try
            {
                if (queueManager != null)
                {
                    // hasChanged from the queue is passed to the repository with the state object.
                    var hasChanged = queueManager.UpdatePlaybackState(position);
                    var playbackState = queueManager.Audiobook.PlaybackState;
                    
                    // Observers get the state only after the repository reports the save as done.
                    audiobookRepo.SavePlaybackState(playbackState, hasChanged, () =>
                    {
                        PlaybackState.Post(playbackState);
                    });
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        // Makes the intent explicit to the IxrozaAppWidgetProvider component, so only that
        // receiver gets the widget updates.
        private void SendWidgetBroadcast(Intent intent)
        {
            intent.SetComponent(new ComponentName(this, Class.FromType(typeof(IxrozaAppWidgetProvider)).Name));
            SendBroadcast(intent);
        }
        
        // true keeps the widget's book info and only shows the paused state; false sends the clear
        // action, which Cleanup uses.
        private void ResetWidgetState(bool keepBookInfo = true)
        {
            try
            {
                if (!isWidgetEnabled)
                    return;
                
                Intent intent;
                if (keepBookInfo)
                {
                    intent = new Intent(IxrozaAppWidgetProvider.ACTION_WIDGET_UPDATE_STATE);
                    intent.PutExtra(METADATA_PLAYBACK_STATE_INTERNAL, false);
                }
                else
                {
                    intent = new Intent(IxrozaAppWidgetProvider.ACTION_WIDGET_CLEAR);
                }
                
                SendWidgetBroadcast(intent);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        // Sends the current playing flag to the widget when it is enabled.
        private void UpdateWidgetState()
        {
            try
            {
                if (!isWidgetEnabled)
                    return;
                
                var intent = new Intent(IxrozaAppWidgetProvider.ACTION_WIDGET_UPDATE_STATE);
                intent.PutExtra(METADATA_PLAYBACK_STATE_INTERNAL, playerController.IsPlaying);
                SendWidgetBroadcast(intent);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        // Sends title, chapter and numbering to the widget; it does nothing without an enabled
        // widget or a loaded book.
        private void UpdateWidgetMetadata()
        {
            try
            {
                if (!isWidgetEnabled)
                    return;
                
                if (queueManager?.Audiobook == null)
                    return;
                
                var audiobook = queueManager.Audiobook;
                
                var albumTitle = string.IsNullOrEmpty(audiobook.Title) ? DataUtils.GetDirectoryName(audiobook) : audiobook.Title;
                long totalNumberOfChapters = audiobook.Files.SelectMany(f => f.Chapters).Count();
                long currentChapterNumber = queueManager.GetCurrentChapterNumber();

                var intent = new Intent(IxrozaAppWidgetProvider.ACTION_WIDGET_UPDATE_METADATA);
                intent.PutExtra(METADATA_ALBUM_ART_URI_INTERNAL, CoverStorageManager.Instance.GetPathIfExists(audiobook.ID));
                intent.PutExtra(MediaMetadata.MetadataKeyDisplayTitle, albumTitle);
                // The raw chapter title is sent, without the number the session metadata may
                // append to shared titles.
                intent.PutExtra(MediaMetadata.MetadataKeyDisplaySubtitle, queueManager.CurrentChapter.Title);
                intent.PutExtra(MediaMetadata.MetadataKeyTrackNumber, currentChapterNumber + 1);
                intent.PutExtra(MediaMetadata.MetadataKeyNumTracks, totalNumberOfChapters);
                SendWidgetBroadcast(intent);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        // Handles the result of a shake-to-continue wait; results arriving after the detector
        // stopped are ignored.
        private void ShakeDetectorManagerOnResult(object sender, bool shake)
        {
            worker.Enqueue(() =>
            {
                Logger.Debug($"[ShakeDetectorManagerOnResult] Shake={shake} IsRunning={shakeDetectorManager.IsRunning}");

                // The detector is stopped before acting, so one wait can resume playback only
                // once.
                if (!shakeDetectorManager.IsRunning)
                    return;
                
                shakeDetectorManager.Stop();

                // A shake resumes through HandleOnPlay, with the usual rewind after a pause.
                if (shake)
                {
                    HandleOnPlay(this);
                    
                    Analytics.TrackEvent("AudiobookPlayerFragment", new Dictionary<string, string>
                    {
                        { "Action", "ShakeToContinue" }
                    });
                    
                    return;
                }

                // With no shake, the foreground state is worked out again now that the detector no
                // longer holds it: a paused book can leave the foreground, and a playing one stays
                // there.
                if (!playerController.HasPlayer)
                    return;

                var playing = playerController.IsPlaying;
                SetNotificationForeground(playing, playing);
            }, nameof(ShakeDetectorManagerOnResult));
        }

        // started false stops the snooze timer; started true starts it only in OnPlay mode, and
        // other modes return without republishing.
        private void SleepTrackerOnStartedChanged(object sender, bool started)
        {
            worker.Enqueue(() =>
            {
                Logger.Debug($"[SleepTracker] OnStartedChanged: IsStarted={sleepTracker.IsStarted} IsMoving={sleepTracker.IsMoving} IsAwake={sleepTracker.IsAwake}");
                
                // The playback state is republished only when the snooze timer changed, so clients
                // see the new sleep-timer extras.
                if (!started)
                    snoozeManager.Stop();
                else if(App.PreferencesManager.SleepTimerMode == SleepTimerMode.OnPlay)
                    snoozeManager.Start();
                else
                    return;

                UpdateMediaPlaybackState();
            }, nameof(SleepTrackerOnStartedChanged));
        }

        // In MotionTracking mode with the tracker started, motion stops and resets the timer and
        // stillness starts it; otherwise the event is ignored.
        private void SleepTrackerOnMotionChanged(object sender, bool moving)
        {
            worker.Enqueue(() =>
            {
                Logger.Debug($"[SleepTracker] OnMotionChanged: IsStarted={sleepTracker.IsStarted} IsMoving={sleepTracker.IsMoving} IsAwake={sleepTracker.IsAwake}");
                
                if (App.PreferencesManager.SleepTimerMode != SleepTimerMode.MotionTracking ||
                    !sleepTracker.IsStarted)
                    return;
                
                // Stop followed by Reset means the next start counts from the beginning again, not
                // from the time left.
                if (moving)
                {
                    snoozeManager.Stop();
                    snoozeManager.Reset();
                }
                else
                {
                    snoozeManager.Start();
                }

                UpdateMediaPlaybackState();
            }, nameof(SleepTrackerOnMotionChanged));
        }

        // Same pattern as motion, but driven by the awake signal and only in SleepTracking mode.
        private void SleepTrackerOnAwakeChanged(object sender, bool awake)
        {
            worker.Enqueue(() =>
            {
                Logger.Debug($"[SleepTracker] OnAwakeChanged: IsStarted={sleepTracker.IsStarted} IsMoving={sleepTracker.IsMoving} IsAwake={sleepTracker.IsAwake}");
                
                if (App.PreferencesManager.SleepTimerMode != SleepTimerMode.SleepTracking ||
                    !sleepTracker.IsStarted)
                    return;
                
                // Being awake stops and resets the timer; falling asleep starts it.
                if (awake)
                {
                    snoozeManager.Stop();
                    snoozeManager.Reset();
                }
                else
                {
                    snoozeManager.Start();
                }

                UpdateMediaPlaybackState();
            }, nameof(SleepTrackerOnAwakeChanged));
        }

        // Player callback: publishes paused, updates the notification unless a stop is in
        // progress, lets the device sleep and stops the sleep tracker.
        public void MediaPlayerOnPaused(object sender, EventArgs eventArgs)
        {
            worker.Enqueue(() =>
            {
                Logger.Debug($"[MediaPlayerOnPaused]");
                
                UpdateMediaPlaybackState(PlaybackStateCompat.StatePaused);
                // Skipped during HandleOnStop, so the notification it removes is not posted again.
                if (showPausedNotification)
                    UpdateNotification(false);
                
                // Releasing the wake lock and stopping the tracker on every pause keeps both tied
                // to audible playback.
                wakeLockManager.StayAwake(false);
                sleepTracker.Stop();
            }, nameof(MediaPlayerOnPaused));
        }

        // Player callback: publishes playing, posts the playing notification, holds the wake lock
        // and starts the sleep tracker, which may raise StartedChanged.
        public void MediaPlayerOnPlaying(object sender, EventArgs eventArgs)
        {
            worker.Enqueue(() =>
            {
                Logger.Debug($"[MediaPlayerOnPlaying]");
                
                // Re-enables the paused notification that HandleOnStop turned off.
                showPausedNotification = true;
                UpdateMediaPlaybackState(PlaybackStateCompat.StatePlaying);
                UpdateNotification(true);
                
                wakeLockManager.StayAwake(true);
                
                sleepTracker.Start();
            }, nameof(MediaPlayerOnPlaying));
        }

        // Player callback at the end of a file: it moves to the next chapter, or finishes the book
        // when there is none.
        public void MediaPlayerOnEndReached(object sender, EventArgs eventArgs)
        {
            worker.Enqueue(() =>
            {
                Logger.Debug($"[MediaPlayerOnEndReached]");
                
                if (queueManager == null)
                    return;

                // No next chapter means the whole book has ended.
                var nextChapter = queueManager.GetNextChapter();
                if (nextChapter == null)
                {
                    Logger.Debug("[MediaPlayerOnEventNative] File is NULL");
                    
                    var audiobook = queueManager.Audiobook;
                    var id = $"{audiobook.ID}";
                    // The book is marked finished only if it is not finished already; listeners
                    // are told after the repository has stored it.
                    if (!DataUtils.IsFinished(audiobook))
                    {
                        audiobookRepo.MarkAsFinished(audiobook.ID, audiobook.LastModified, () =>
                        {
                            Application.Context.NotifyMovedToFinished(new[] { audiobook.ID });
                        });
                    }
                    // The saved position is dropped and the book state cleared, then the same book
                    // is prepared again with forceLoad, so it comes back loaded and paused.
                    audiobookRepo.DropPlaybackState(audiobook.ID, null);
                    RateAppManager.Instance.OnFinishedBook();
                    Cleanup();
                    
                    HandleOnPrepareFromMediaId(id, true, null);
                    return;
                }
                
                // When the snooze manager reports true for the chapter end, the next chapter is
                // only prepared, so audio stays stopped; otherwise playback continues into it.
                if (snoozeManager.OnChapterEnd(false))
                    HandleOnPrepareFrom(nextChapter, null);
                else
                    HandleOnPlayFrom(this, nextChapter, null);
            }, nameof(MediaPlayerOnEndReached));
        }

        // Player callback for position changes; it does work only when the queue reports that the
        // current chapter changed at the player's Time.
        public void MediaPlayerOnPositionChanged(object sender, EventArgs eventArgs)
        {
            worker.Enqueue(() =>
            {
                if (!playerController.IsReady || queueManager == null)
                    return;
                
                var result = queueManager.UpdateCurrentChapter(playerController.Time);
                if (result && queueManager.CurrentChapter != null)
                {
                    // When OnChapterEnd(true) returns true, the playback-state refresh is skipped
                    // here, while metadata and notification are still updated for the new chapter.
                    if (!snoozeManager.OnChapterEnd(true))
                        UpdateMediaPlaybackState(
                            playerController.IsPlaying ? PlaybackStateCompat.StatePlaying : PlaybackStateCompat.StatePaused);
                    
                    UpdateMediaSessionMetadata();
                    UpdateNotification(playerController.IsPlaying);
                }
            }, nameof(MediaPlayerOnPositionChanged));
        }

        public void MediaPlayerOnEncounteredError(object sender, EventArgs args)
        {
        }

        // Player callback with the real file length in milliseconds, used to correct the stored
        // track duration.
        public void MediaPlayerOnLengthChanged(object sender, long argsLength)
        {
            worker.Enqueue(() =>
            {
                try
                {
                    if (queueManager?.CurrentTrack == null)
                        return;
                    
                    // Discard minor changes within 3 seconds
                    if (Math.Abs(queueManager.CurrentTrack.Duration.TotalMilliseconds - argsLength) < 3000)
                        return;

                    // Example: stored 600000 and reported 601500 are ignored; a reported 610000
                    // passes the check and is applied.
                    var length = TimeSpan.FromMilliseconds(argsLength);
                    
                    Logger.Debug($"[MediaPlayerOnLengthChanged] Length={length} CurrentTrack.Duration={queueManager.CurrentTrack.Duration}");

                    // Playback state is republished only when the queue actually accepted the new
                    // duration.
                    var updatedDuration = queueManager.UpdateCurrentTrackDuration(length);
                    if (!updatedDuration) 
                        return;
                    
                    Logger.Debug($"[MediaPlayerOnLengthChanged] Duration updated");

                    UpdateMediaPlaybackState();
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }
            }, nameof(MediaPlayerOnLengthChanged));
        }

        // Audio-focus callback from the platform; the change is queued on worker and errors are
        // logged.
        public void OnAudioFocusChange(AudioFocus focusChange)
        {
            worker.Enqueue(() =>
            {
                try
                {
                    Logger.Debug($"[OnAudioFocusChange] {focusChange}");
                    HandleAudioFocusChange(focusChange);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }
            }, nameof(OnAudioFocusChange));
        }

        // Turns a focus change into pause, duck or resume actions, based on the
        // ActionOnNotificationSound preference and the resumeOnFocusGain flag.
        public void HandleAudioFocusChange(AudioFocus focusChange)
        {
            switch (focusChange)
            {
                // Ducking, such as a notification sound, follows the preference: ignore it, pause
                // with a duck-specific rewind, or lower the volume.
                case AudioFocus.LossTransientCanDuck:
                    if(preferencesManager.ActionOnNotificationSound == ActionOnNotificationSound.Nothing)
                    {
                        resumeOnFocusGain = false;
                    }
                    else if(preferencesManager.ActionOnNotificationSound == ActionOnNotificationSound.Pause)
                    {
                        // resumeOnFocusGain is read before HandleOnPause is queued, so it records
                        // whether audio was playing at the moment of the loss.
                        rewindOnFocusGain = preferencesManager.SkipAfterDuckAmount;
                        resumeOnFocusGain = playerController.HasPlayer && playerController.IsPlaying;
                        HandleOnPause();
                    }
                    else if (preferencesManager.ActionOnNotificationSound == ActionOnNotificationSound.VolumeDown)
                    {
                        // Volume 70 stays until a later Gain sets it back to 100.
                        resumeOnFocusGain = false;
                        if (playerController.HasPlayer)
                            playerController.Volume = 70;
                    }
                    break;
                // A transient loss pauses and remembers to resume with the pause rewind amount.
                case AudioFocus.LossTransient:
                    rewindOnFocusGain = preferencesManager.SkipAfterPauseAmount;
                    resumeOnFocusGain = playerController.HasPlayer && playerController.IsPlaying;
                    HandleOnPause();
                    break;
                // A permanent loss pauses without resuming later.
                case AudioFocus.Loss:
                    resumeOnFocusGain = false;
                    HandleOnPause();
                    break;
                case AudioFocus.None:
                    break;
                // Gain restores full volume after ducking, then resumes only if a transient loss
                // paused playing audio.
                case AudioFocus.Gain:
                    if(playerController.HasPlayer)
                        playerController.Volume = 100;
            
                    // The flag is cleared before resuming, so a repeated Gain does not resume
                    // twice.
                    if (resumeOnFocusGain)
                    {
                        resumeOnFocusGain = false;
                        RewindAndPlay(rewindOnFocusGain);
                    }

                    break;
            }
        }

        // Releases focus: before Android O through the listener, from O on through the stored
        // request, which is skipped when none was ever made.
        public void AbandonAudioFocus()
        {
            try
            {
                var am = (AudioManager) GetSystemService(AudioService);
                if (Build.VERSION.SdkInt < BuildVersionCodes.O)
                {
                    am.AbandonAudioFocus(this);
                }
                else
                {
                    if (mFocusRequest != null)
                        am.AbandonAudioFocusRequest(mFocusRequest);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        // Requests permanent media focus and returns true only for an immediate Granted result;
        // from Android O on it also stores the new request object for AbandonAudioFocus.
        public bool IsSuccessfullyRetrievedAudioFocus()
        {
            var am = (AudioManager) GetSystemService(AudioService);

            AudioFocusRequest result;
            if (Build.VERSION.SdkInt < BuildVersionCodes.O)
            {
                result = am.RequestAudioFocus(
                    this,
                    Stream.Music,
                    // Request permanent focus
                    AudioFocus.Gain
                );
            }
            else
            {
                var audioAttributes = new AudioAttributes.Builder()
                    .SetUsage(AudioUsageKind.Media)
                    .SetContentType(AudioContentType.Music)
                    .Build();

                // Delayed gain is accepted and pausing on duck is set; a delayed grant returns a
                // non-Granted result here, so the caller does not start playback.
                mFocusRequest =
                    new AudioFocusRequestClass.Builder(
                        // Request permanent focus
                        AudioFocus.Gain)
                        .SetAudioAttributes(audioAttributes)
                        .SetAcceptsDelayedFocusGain(true)
                        .SetWillPauseWhenDucked(true)
                        .SetOnAudioFocusChangeListener(this)
                        .Build();

                result = am.RequestAudioFocus(mFocusRequest);
            }

            // Failed and delayed results both return false.
            return result == AudioFocusRequest.Granted;
        }

        // Noisy-audio broadcasts pause without any resume flag.
        private void OnAudioBecomingNoisy(object sender, EventArgs args)
        {
            HandleOnPause();
        }

        // Posts or replaces the notification under NOTIFICATION_ID; if the helper returns no
        // builder, nothing is posted.
        private void UpdateNotification(bool isPlaying)
        {
            var builder = MediaStyleHelper.CreateNotificationBuilder(this, mediaSessionCompat, isPlaying);
            if (builder != null)
            {
                var notification = builder.Build();
                NotificationManagerCompat.From(this).Notify(NOTIFICATION_ID, notification);
            }
        }

        // Leaves the foreground with removal when in it, then cancels the notification in any
        // case, so it is gone either way.
        private void RemoveNotification()
        {
            if (IsForeground)
                StopForeground(true);

            IsForeground = false;
            NotificationManagerCompat.From(this).Cancel(NOTIFICATION_ID);
        }

        // isForeground true always starts the foreground with a fresh notification; false leaves
        // it only when none of the keep-alive reasons hold.
        private void SetNotificationForeground(bool isPlaying, bool isForeground)
        {
            // With no notification builder, the foreground is not started and IsForeground keeps
            // its old value.
            if (isForeground)
            {
                var builder = MediaStyleHelper.CreateNotificationBuilder(this, mediaSessionCompat, isPlaying);
                if (builder == null)
                    return;
                
                StartForeground(NOTIFICATION_ID, builder.Build());
                IsForeground = true;
            }
            else if (
                !preferencesManager.KeepPlaybackServiceActiveOnPause &&
                !resumeOnFocusGain && 
                !shakeDetectorManager.IsRunning
            )
            {
                // Keeping the foreground is required by the KeepPlaybackServiceActiveOnPause
                // preference, a pending focus resume or a running shake detector; otherwise it is
                // left with the notification still visible.
                StopForeground(false);
                IsForeground = false;
            }
        }

        // Changes the foreground state only when it differs from IsForeground; going foreground
        // first starts the service itself with ACTION_NONE, then calls StartForeground.
        private void SetServiceForeground(bool isForeground)
        {
            // Because IsForeground can stay true when SetNotificationForeground keeps the
            // foreground, repeated false requests check the keep-alive reasons again.
            if (isForeground == IsForeground)
                return;
            
            // Starting with StartForegroundService keeps the service started on its own, not only
            // bound; OnStartCommand ignores ACTION_NONE.
            if (isForeground)
                ContextCompat.StartForegroundService(this, new Intent(Application.Context, typeof(BackgroundAudioService))
                    .SetAction(ACTION_NONE));
            
            SetNotificationForeground(playerController?.IsPlaying ?? false, isForeground);
        }

        #region LibraryEvents

        // A book played elsewhere updates the provider and refreshes the recent node for browser
        // clients, on asyncWorker.
        private void LibraryReceiverOnPlayed(object sender, Guid id)
        {
            asyncWorker.Enqueue(() =>
            {
                audiobookProvider.OnPlayed(id);
                NotifyChildrenChanged(AudiobookProvider.RECENT_ID);
            });
        }

        // New books only refresh the browse tree.
        private void LibraryReceiverOnNew(object sender, int count)
        {
            NotifyAndroidAuto();
        }

        // A change to the loaded book reloads it through the restart path, keeping the play or
        // pause state.
        private void LibraryReceiverOnChanged(object sender, Guid id)
        {
            worker.Enqueue(() =>
            {
                if (queueManager?.Audiobook?.ID == id)
                    PlayerReceiverOnRestart(sender, EventArgs.Empty);
            }, nameof(LibraryReceiverOnChanged));
        }

        // The browse tree is refreshed for every deletion; playback is torn down only if the
        // loaded book's id is in the list.
        private void LibraryReceiverOnDeleted(object sender, Guid[] ids)
        {
            NotifyAndroidAuto();

            worker.Enqueue(() =>
            {
                if (ids.Any(id => id == queueManager?.Audiobook?.ID))
                {
                    preferencesManager.LastPlayedBookID = null;
                    Cleanup();
                    RemoveNotification();
                }
            }, nameof(LibraryReceiverOnDeleted));
        }

        // A storage move tears down playback only for a torrent book, matching the sync lock check
        // in PreparePlayer.
        private void LibraryReceiverOnMoveStorage(object sender, EventArgs e)
        {
            worker.Enqueue(() =>
            {
                try
                {
                    // Books from other sources keep playing during the move.
                    if (queueManager?.Audiobook != null && DataUtils.IsFromTorrent(queueManager.Audiobook))
                    {
                        Logger.Debug($"{nameof(LibraryReceiverOnMoveStorage)}");
                        Cleanup();
                        RemoveNotification();
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }
            }, nameof(LibraryReceiverOnMoveStorage));
        }

        // A split or merge of the loaded book ends its playback and removes the notification;
        // LastPlayedBookID is kept.
        private void LibraryReceiverOnSplit(object sender, Guid id)
        {
            worker.Enqueue(() =>
            {
                if (queueManager?.Audiobook?.ID == id)
                {
                    Logger.Debug($"{nameof(LibraryReceiverOnSplit)}");
                    Cleanup();
                    RemoveNotification();
                }
            }, nameof(LibraryReceiverOnSplit));
        }
        
        // Same handling as a split.
        private void LibraryReceiverOnMerged(object sender, Guid id)
        {
            worker.Enqueue(() =>
            {
                if (queueManager?.Audiobook?.ID == id)
                {
                    Logger.Debug($"{nameof(LibraryReceiverOnMerged)}");
                    Cleanup();
                    RemoveNotification();
                }
            }, nameof(LibraryReceiverOnMerged));
        }

        // Moving the loaded book back to not started also forgets it as the last played book, as
        // deletion does.
        private void LibraryReceiverOnMovedToNotStarted(object sender, Guid[] ids)
        {
            worker.Enqueue(() =>
            {
                if (ids.Any(id => id == queueManager?.Audiobook?.ID))
                {
                    preferencesManager.LastPlayedBookID = null;
                    Cleanup();
                    RemoveNotification();
                }
            }, nameof(LibraryReceiverOnMovedToNotStarted));
        }

        // Refreshes provider data on asyncWorker and tells clients that the recent, authors and
        // storage nodes changed.
        private void NotifyAndroidAuto()
        {
            asyncWorker.Enqueue(() =>
            {
                audiobookProvider.OnChanged();
                NotifyChildrenChanged(AudiobookProvider.RECENT_ID);
                NotifyChildrenChanged(AudiobookProvider.AUTHORS_ID);
                NotifyChildrenChanged(AudiobookProvider.STORAGE_ID);
            });
        }

        #endregion
        
        #region PlayerReceivedEvents
        
        // Reloads the current book from the repository, playing or paused as it was, after a reset
        // of the sleep tracker.
        private void PlayerReceiverOnRestart(object sender, EventArgs args)
        {
            worker.Enqueue(() =>
            {
                try
                {
                    // The sleep tracker is reset even when no book is loaded.
                    sleepTracker?.Reset();
                    
                    if (queueManager == null || !playerController.HasPlayer)
                        return;
                    
                    // Only a playing book's position is saved here, before Cleanup disposes the
                    // player.
                    var playing = playerController.IsPlaying;
                    if (playing)
                        SavePlaybackState(playerController.Time);

                    // Cleanup runs before the reload, so the reload sees no queue and builds
                    // everything again.
                    Cleanup();

                    // The reload uses forceLoad and the last played id.
                    if (preferencesManager.LastPlayedBookID != null)
                    {
                        if(playing)
                            HandleOnPlayFromMediaId(this, preferencesManager.LastPlayedBookID, true, null);
                        else
                            HandleOnPrepareFromMediaId(preferencesManager.LastPlayedBookID, true, null);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }
            }, nameof(PlayerReceiverOnRestart));
        }
        
        #endregion
    }
}
