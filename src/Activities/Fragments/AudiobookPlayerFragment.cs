/*
 * Runs the audiobook player screen. It binds to the background audio service through a media
 * browser, copies the session's metadata and playback state into the views, and turns taps,
 * seek-bar drags and art gestures into transport controls or custom session actions. OnStart
 * connects, and on connection a controller is registered with the activity so that its callback
 * drives OnMetadataChanged and OnPlaybackStateChanged. The latest playback state is kept in one
 * field. While playing, a main-thread ticker repaints progress from it, adding the time elapsed
 * since the session's last report. Event handlers are attached in OnCreateView and detached in
 * OnDestroyView, and the controller callback and browser are released in OnDestroy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Media.Session;
using Android.OS;
using Android.Support.V4.Media;
using Android.Support.V4.Media.Session;
using Android.Views;
using Android.Views.Animations;
using Android.Widget;
using AndroidX.AppCompat.Widget;
using AndroidX.ConstraintLayout.Widget;
using AndroidX.Core.Content;
using AndroidX.Fragment.App;
using AndroidX.Lifecycle;
using AndroidX.ViewPager.Widget;
using AndroidX.ViewPager2.Widget;
using Babel.Android.Models;
using Babel.Android.Services;
using Babel.Android.Utils;
using Babel.Android.Utils.Permissions;
using Babel.Android.Utils.Playback;
using Babel.Android.Utils.Player;
using Babel.Android.Views.Adapters;
using Babel.Android.Views.Dialogs;
using Babel.Android.Views.Equalizer;
using Bumptech.Glide;
using Bumptech.Glide.Load;
using Bumptech.Glide.Load.Engine;
using Bumptech.Glide.Request;
using Bumptech.Glide.Request.Target;
using Google.Android.Material.Tabs;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Object = Java.Lang.Object;

namespace Babel.Android.Activities.Fragments
{
    /// <summary>
    /// Besides being a fragment, it is a Glide request listener, used to resize the large art once
    /// its bitmap is known, and an observer that receives the service's chapter list.
    /// </summary>
    public class AudiobookPlayerFragment : AndroidX.Fragment.App.Fragment, IRequestListener, IObserver
	{
		/// <summary>
		/// Every analytics event raised by this screen uses TAG as its name and ACTION as the
		/// property key for the user action.
		/// </summary>
		public const string TAG = nameof(AudiobookPlayerFragment);
        public const string ACTION = "Action";

        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Source of the skip amounts shown on the replay and forward buttons and of the last
        /// played book id used by LoadLastPlayed.
        /// </summary>
        private readonly PreferencesManager preferencesManager = new PreferencesManager();
		/// <summary>
		/// mainHandler carries the ticker and one-off repaints. Double-tap overlay hides use their
		/// own handler, so clearing those hides with RemoveCallbacksAndMessages(null) cannot cancel
		/// the ticker.
		/// </summary>
		private readonly Handler mainHandler = new Handler(Looper.MainLooper!);
		private readonly Handler doubleTapHandler = new Handler(Looper.MainLooper!);
		/// <summary>
		/// Created once per view in OnViewCreated. RemoveCallbacks only matches this same instance,
		/// so the ticker must always be posted through this field.
		/// </summary>
		private Java.Lang.IRunnable playerUpdater;

		private ImageView? art;
		private ImageView? artThumbnail;
		private View? artContainer;
		private View? doubleTapLeft;
		private View? doubleTapRight;
		private View? artEmpty;
        private View? dragViewPlaceholder;
        private TextView? title;
		private TextView? author;
		private ViewPager2 chapterPager;
        private ChapterPagerAdapter chapterPagerAdapter;
		private ChapterOnPageChangeCallback chapterOnPageChangeCallback;
        private TextView progressStart;
		private TextView progressEnd;
		private TextView? skipBackwardAmount;
		private TextView? skipForwardAmount;
		private TextView? chapterNumber;
		private TextView progressTotalStart;
		private TextView progressTotalEnd;
		private TextView seekIndicator;
		private TextView speedButton;
		private TextView snoozeIndicator;
		private View? snoozeIndicatorContainer;
		private ImageButton? snoozeButton;
        private ImageButton? endOfChapterButton;
		private ImageButton? playerMenu;
		private ImageButton? chaptersButton;
		private ImageButton? mediaButton;
		private ImageButton? mediaButtonPrime;
		private ImageButton? mediaButtonForward;
		private ImageButton? mediaButtonReplay;
		private AppCompatSeekBar? seekBar;
        private ProgressBar totalProgress;
        private Animation? chapterShowAnimation;
        private Animation? chapterHideAnimation;
        private ViewGroup chaptersContainer;
        private TabLayout chaptersTabLayout;
        private ViewPager chaptersViewPager;
        private ChaptersFragmentPagerAdapter chaptersPagerAdapter;
		/// <summary>
		/// These dialogs are created once per view and reused. Each Show call is guarded by
		/// IsAdded, so a dialog already showing is not added a second time.
		/// </summary>
		private SnoozeTimerDialog? sleepTimerDialog;
		private ReadingSpeedDialog? readingSpeedDialog;
		private PlayerTipsDialog? playerTipsDialog;
		private PlayerMenuDialog? playerMenuDialog;
		private MediaBrowserCompat mediaBrowserCompat;
		private MediaControllerCallback mediaControllerCompatCallback;
		private MediaBrowserConnectionCallback mediaBrowserConnectionCallback;
		/// <summary>
		/// The most recent non-null state pushed by the session, and null until the first one
		/// arrives. The ticker, the speed dialog and AddBookmark all read their position and speed
		/// from it.
		/// </summary>
		private PlaybackStateCompat? lastPlaybackState;
		private GestureControlManager? gestureControlManager;
        private Vibrator vibrator;
		/// <summary>
		/// Seek-bar progress, in seconds, captured when a horizontal scroll starts. Every scroll
		/// delta is applied to this value, not to the bar's current value, so deltas do not pile
		/// up.
		/// </summary>
		private int gestureSeekStartTimeSeconds;
		/// <summary>
		/// Seconds past the last whole minute at scroll start. For example, 125 gives 125 - 2*60 =
		/// 5. Two-finger scrolling uses it to snap to minute boundaries.
		/// </summary>
		private int gestureSeekStartTimeSecondsFloorDiff;
		/// <summary>
		/// The shorter side of the screen, so it stays the same after rotation. It caps the art
		/// height and sets the decode size of the large art.
		/// </summary>
		private int displayWidthPixels;
        private int playerThumbnailSize;
        /// <summary>
        /// True only between OnStart and OnStop. It decides whether a connection loads the last
        /// played book and whether a suspended connection is torn down.
        /// </summary>
        private bool isForeground;
        /// <summary>
        /// Null when the hosting context does not implement the interface. Every call through it
        /// uses ?. for that reason.
        /// </summary>
        private IPlayerContextHolder ContextHolder { get; set; }
        public Guid? AudiobookId { get; private set; }
        public string SelectedMediaItemId { get; private set; }
        /// <summary>
        /// Zero-based index derived from the one-based track number in the metadata. A page
        /// selection that matches it does not trigger a skip.
        /// </summary>
        public int CurrentChapterIndex { get; private set; }

        public override void OnAttach(Context context)
        {
            Logger.Debug("[OnAttach]");
            base.OnAttach(context);
            // The as cast yields null instead of throwing when the host is not a player context
            // holder.
            ContextHolder = context as IPlayerContextHolder;
        }

        public override void OnDetach()
        {
            Logger.Debug("[OnDetach]");
            base.OnDetach();
            ContextHolder = null;
        }

        /// <summary>
        /// Raised on every metadata update, including a null one, before any field of the metadata
        /// is read.
        /// </summary>
        public event EventHandler<MediaMetadataCompat> MetadataChanged;

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			View view = inflater.Inflate(Resource.Layout.fragment_audiobookplayer, container, false);
			dragViewPlaceholder = view.FindViewById(Resource.Id.dragViewPlaceholder);
            title = view.FindViewById<TextView>(Resource.Id.title);
			author = view.FindViewById<TextView>(Resource.Id.author);
			chapterPager = view.FindViewById<ViewPager2>(Resource.Id.chapterPager);
			art = view.FindViewById<ImageView>(Resource.Id.art);
            artEmpty = view.FindViewById<View>(Resource.Id.artEmpty);
            artThumbnail = view.FindViewById<ImageView>(Resource.Id.artThumbnail);
			// Lets the thumbnail's outline shape its clipping, so the image follows the view's
			// background shape.
			artThumbnail.ClipToOutline = true;
			playerMenu = view.FindViewById<ImageButton>(Resource.Id.playerMenu);
            chaptersButton = view.FindViewById<ImageButton>(Resource.Id.chaptersButton);
			mediaButton = view.FindViewById<ImageButton>(Resource.Id.mediaButton);
            mediaButtonPrime = view.FindViewById<ImageButton>(Resource.Id.mediaButtonPrime);
            mediaButtonReplay = view.FindViewById<ImageButton>(Resource.Id.mediaButtonReplay);
            mediaButtonForward = view.FindViewById<ImageButton>(Resource.Id.mediaButtonForward);
            snoozeButton = view.FindViewById<ImageButton>(Resource.Id.snoozeButton);
			snoozeIndicator = view.FindViewById<TextView>(Resource.Id.sleepTimerIndicator);
            snoozeIndicatorContainer = view.FindViewById(Resource.Id.sleepTimerIndicatorContainer);
            endOfChapterButton = view.FindViewById<ImageButton>(Resource.Id.endOfChapterButton);
            speedButton = view.FindViewById<TextView>(Resource.Id.speedButton);
			// Placeholder label until the first playback state reports the real speed.
			speedButton.Text = "1×";
            playerMenu.Click += PlayerMenuOnClick;
            // The chapters button is absent in some layouts. Every use of it therefore checks for
            // null, and ToggleChapters does nothing without it.
            if (chaptersButton != null)
                chaptersButton.Click += ChaptersButtonOnClick;
            mediaButton.Click += OnMediaButtonOnClick;
			mediaButtonPrime.Click += OnMediaButtonOnClick;
			mediaButtonReplay.Click += MediaButtonReplayOnClick;
			mediaButtonForward.Click += MediaButtonForwardOnClick;
            speedButton.Click += SpeedButtonOnClick;
			snoozeButton.Click += SnoozeButtonOnClick;
			snoozeIndicatorContainer.Click += SnoozeButtonOnClick;
            // The snooze button, the running timer indicator and the end-of-chapter button all
            // open the same sleep timer dialog.
            endOfChapterButton.Click += SnoozeButtonOnClick;

			chapterOnPageChangeCallback = new ChapterOnPageChangeCallback();
			chapterOnPageChangeCallback.PageSelected += ChapterOnPageChangeCallbackOnPageSelected;
            chapterOnPageChangeCallback.SamePageSelected += ChapterOnPageChangeCallbackOnSamePageSelected;

            chapterPagerAdapter = new ChapterPagerAdapter();
			chapterPagerAdapter.ItemClick += ChapterPagerAdapterOnItemClick;

            // The callback is registered before the adapter is set, so the pager's first selection
            // also reaches the handlers. Those handlers filter out selections the user did not
            // make.
            chapterPager.RegisterOnPageChangeCallback(chapterOnPageChangeCallback);
			chapterPager.Adapter = chapterPagerAdapter;

			totalProgress = view.FindViewById<ProgressBar>(Resource.Id.totalProgress);
			progressStart = view.FindViewById<TextView>(Resource.Id.progressStart);
			progressEnd = view.FindViewById<TextView>(Resource.Id.progressEnd);
			progressTotalStart = view.FindViewById<TextView>(Resource.Id.progressTotalStart);
			progressTotalEnd = view.FindViewById<TextView>(Resource.Id.progressTotalEnd);
			chapterNumber = view.FindViewById<TextView>(Resource.Id.chapterNumber);
			skipBackwardAmount = view.FindViewById<TextView>(Resource.Id.skipBackwardAmount);
			skipForwardAmount = view.FindViewById<TextView>(Resource.Id.skipForwardAmount);
			seekIndicator = view.FindViewById<TextView>(Resource.Id.seekIndicator);

			seekBar = view.FindViewById<AppCompatSeekBar>(Resource.Id.appCompatSeekBar);
			seekBar.StartTrackingTouch += SeekBarOnStartTrackingTouch;
			seekBar.StopTrackingTouch += SeekBarOnStopTrackingTouch;
			seekBar.ProgressChanged += SeekBarOnProgressChanged;

            chaptersContainer = view.FindViewById<ViewGroup>(Resource.Id.chaptersContainer);
            chaptersTabLayout = view.FindViewById<TabLayout>(Resource.Id.chaptersTabLayout);
            chaptersViewPager = view.FindViewById<ViewPager>(Resource.Id.chaptersViewPager);
            // The chapters tab panel builds its pages through the parent fragment manager and is
            // linked to the tab strip right after.
            chaptersPagerAdapter = new ChaptersFragmentPagerAdapter(ParentFragmentManager, Context);
            chaptersViewPager.Adapter = chaptersPagerAdapter;
            chaptersTabLayout.SetupWithViewPager(chaptersViewPager);

			doubleTapLeft = view.FindViewById<View>(Resource.Id.view_doubletap_left);
			doubleTapRight = view.FindViewById<View>(Resource.Id.view_doubletap_right);
			artContainer = view.FindViewById<View>(Resource.Id.artContainer);
			// Gestures are recognised on the art container only. Each recognised gesture arrives
			// through the events subscribed below.
			gestureControlManager = new GestureControlManager(artContainer);
			gestureControlManager.Canceled += GestureControlManagerOnCancel;
			gestureControlManager.DoubleTap += GestureControlManagerOnDoubleTap;
			gestureControlManager.LongPress += GestureControlManagerOnLongPress;
			gestureControlManager.ScrollHorizontal += GestureControlManagerOnScrollHorizontal;
			gestureControlManager.ScrollHorizontalStart += GestureControlManagerOnScrollHorizontalStart;
			gestureControlManager.ScrollHorizontalFinished += GestureControlManagerOnScrollHorizontalFinished;

            chapterShowAnimation = AnimationUtils.LoadAnimation(Activity, Resource.Animation.player_chapters_show);
            chapterHideAnimation = AnimationUtils.LoadAnimation(Activity, Resource.Animation.player_chapters_hide);

            sleepTimerDialog = new SnoozeTimerDialog();
			sleepTimerDialog.Changed += SleepTimerOnChanged;

            readingSpeedDialog = new ReadingSpeedDialog();
            readingSpeedDialog.Changed += ReadingSpeedDialogOnChanged;

            playerTipsDialog = new PlayerTipsDialog();

			playerMenuDialog = new PlayerMenuDialog();
            playerMenuDialog.ItemSelected += PlayerMenuDialogOnItemSelected;

			// The shorter screen side becomes the art's maximum height. On a landscape screen this
			// stops tall cover art from pushing the controls off screen.
			displayWidthPixels = Math.Min(Context.Resources.DisplayMetrics.WidthPixels, Context.Resources.DisplayMetrics.HeightPixels);
            playerThumbnailSize = (int)Resources.GetDimension(Resource.Dimension.player_art_thumbnail_size);
            ((ConstraintLayout.LayoutParams)art.LayoutParameters).MatchConstraintMaxHeight = displayWidthPixels;

            // Kept for the short pulse Vibrate gives when a bookmark is added with a long press.
            vibrator = (Vibrator)Context.GetSystemService(Context.VibratorService);

			return view;
		}

		public override void OnViewCreated(View view, Bundle? savedInstanceState)
		{
			base.OnViewCreated(view, savedInstanceState);

			// The runnable wraps UpdatePlayerUIAction, which posts this same runnable again after
			// each repaint, and so forms the ticker.
			playerUpdater = new Java.Lang.Runnable(UpdatePlayerUIAction);

			mediaControllerCompatCallback = new MediaControllerCallback();
			mediaControllerCompatCallback.PlaybackStateChanged += OnPlaybackStateChanged;
			mediaControllerCompatCallback.MetadataChanged += OnMetadataChanged;

			mediaBrowserConnectionCallback = new MediaBrowserConnectionCallback();
			mediaBrowserConnectionCallback.Connected += OnMediaBrowserConnected;
			mediaBrowserConnectionCallback.ConnectionSuspended += OnMediaBrowserConnectionSuspended;

			var serviceComponent = new ComponentName(Activity!, Java.Lang.Class.FromType(typeof(BackgroundAudioService)));
			// The browser is only created here. Connecting waits for OnStart so that it follows
			// the visible lifecycle.
			mediaBrowserCompat = new MediaBrowserCompat(Activity, serviceComponent, mediaBrowserConnectionCallback, null);

			// Observing with the view's lifecycle owner ties the chapter-list observation to this
			// view, so a recreated view observes again.
			BackgroundAudioService.Chapters.Observe(ViewLifecycleOwner, this);
		}

		public override void OnStart()
		{
			base.OnStart();
			isForeground = true;

            try
            {
                // The first start connects, and the total progress bar spins until the first
                // repaint clears it. Later starts with a live connection but no state yet only try
                // to load the last played book.
                if (!mediaBrowserCompat.IsConnected)
                {
                    Logger.Debug($"[OnStart] MediaBrowserCompat.Connect()");
                    totalProgress.Indeterminate = true;
                    mediaBrowserCompat.Connect();
                }
                else if (lastPlaybackState == null)
                {
                    LoadLastPlayed();
                }
            }
            catch (Java.Lang.IllegalStateException e)
            {
                // An IllegalStateException from the browser is logged only as a warning. Any other
                // failure is logged as an error.
                Logger.Warn($"{e}");
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
		}

        public override void OnStop()
        {
            base.OnStop();
            isForeground = false;
        }

        public override void OnResume()
		{
			base.OnResume();
			try
			{
				// The amounts are re-read on every resume, so changes made in settings show up
				// when the user returns to the player.
				skipBackwardAmount.Text = $"{preferencesManager.SkipBackwardAmount}";
				skipForwardAmount.Text = $"{preferencesManager.SkipForwardAmount}";
			}
			catch (Exception e)
			{
                Logger.Error(e);
            }
		}

		public override void OnDestroyView()
		{
            base.OnDestroyView();
            // The ticker updates this view; the next view restarts it on its first Playing state.
            StopSeekbarUpdate();
            // Each removal here mirrors a subscription made in OnCreateView. Because dialogs and
            // callbacks are recreated with the view, leaving them subscribed would keep references
            // to old views.
            playerMenuDialog.ItemSelected -= PlayerMenuDialogOnItemSelected;
            playerMenu.Click -= PlayerMenuOnClick;
            if (chaptersButton != null)
			    chaptersButton.Click -= ChaptersButtonOnClick;
			mediaButton.Click -= OnMediaButtonOnClick;
			mediaButtonPrime.Click -= OnMediaButtonOnClick;
			mediaButtonReplay.Click -= MediaButtonReplayOnClick;
			mediaButtonForward.Click -= MediaButtonForwardOnClick;
			speedButton.Click -= SpeedButtonOnClick;
            snoozeButton.Click -= SnoozeButtonOnClick;
            snoozeIndicatorContainer.Click -= SnoozeButtonOnClick;
			endOfChapterButton.Click -= SnoozeButtonOnClick;

			chapterPagerAdapter.ItemClick -= ChapterPagerAdapterOnItemClick;

			chapterOnPageChangeCallback.PageSelected -= ChapterOnPageChangeCallbackOnPageSelected;
            chapterOnPageChangeCallback.SamePageSelected -= ChapterOnPageChangeCallbackOnSamePageSelected;
			chapterPager.UnregisterOnPageChangeCallback(chapterOnPageChangeCallback);

			seekBar.StartTrackingTouch -= SeekBarOnStartTrackingTouch;
			seekBar.StopTrackingTouch -= SeekBarOnStopTrackingTouch;
			seekBar.ProgressChanged -= SeekBarOnProgressChanged;

            gestureControlManager.Canceled -= GestureControlManagerOnCancel;
			gestureControlManager.DoubleTap -= GestureControlManagerOnDoubleTap;
			gestureControlManager.LongPress -= GestureControlManagerOnLongPress;
			gestureControlManager.ScrollHorizontal -= GestureControlManagerOnScrollHorizontal;
			gestureControlManager.ScrollHorizontalStart -= GestureControlManagerOnScrollHorizontalStart;
			gestureControlManager.ScrollHorizontalFinished -= GestureControlManagerOnScrollHorizontalFinished;

			sleepTimerDialog.Changed -= SleepTimerOnChanged;

			readingSpeedDialog.Changed -= ReadingSpeedDialogOnChanged;

			// Only the handlers are detached here. The controller keeps the callback object
			// registered until OnDestroy, and any events it gets in between reach no handler.
			mediaControllerCompatCallback.PlaybackStateChanged -= OnPlaybackStateChanged;
			mediaControllerCompatCallback.MetadataChanged -= OnMetadataChanged;

			mediaBrowserConnectionCallback.Connected -= OnMediaBrowserConnected;
			mediaBrowserConnectionCallback.ConnectionSuspended -= OnMediaBrowserConnectionSuspended;
		}

		public override void OnDestroy()
		{
			base.OnDestroy();
			try
			{
				// Undoes OnMediaBrowserConnected: it unregisters the callback from the activity's
				// controller, then drops the service connection.
				MediaControllerCompat controller = MediaControllerCompat.GetMediaController(Activity);
				controller?.UnregisterCallback(mediaControllerCompatCallback);
				mediaBrowserCompat?.Disconnect();
			}
			catch (Exception e)
			{
                Logger.Error(e);
			}
		}

		/// <summary>
		/// Sends play when the session is paused and pause when it is playing. Buffering, stopped
		/// or any other state is ignored, so a tap then does nothing.
		/// </summary>
		private void OnMediaButtonOnClick(object sender, EventArgs args)
		{
			try
			{
				MediaControllerCompat controller = MediaControllerCompat.GetMediaController(Activity);
				// Before the browser connects there is no controller, and before the first report
				// there is no state, so the tap is dropped.
				if (controller?.PlaybackState == null)
					return;
				switch (controller.PlaybackState.State)
				{
					case (int)PlaybackStateCode.Paused:
						controller.GetTransportControls().Play();
						break;
					case (int)PlaybackStateCode.Playing:
						controller.GetTransportControls().Pause();
						break;
				}
			}
			catch (Exception e)
			{
				Logger.Error(e);
			}
		}

		private void MediaButtonForwardOnClick(object sender, EventArgs eventArgs)
		{
			try
			{
				MediaControllerCompat.GetMediaController(Activity)?.GetTransportControls().SkipToNext();
			}
			catch (Exception e)
			{
                Logger.Error(e);
			}
		}

		private void MediaButtonReplayOnClick(object sender, EventArgs eventArgs)
		{
			try
			{
				MediaControllerCompat.GetMediaController(Activity)?.GetTransportControls().SkipToPrevious();
			}
			catch (Exception e)
			{
			    Logger.Error(e);
			}
		}

		private void SnoozeButtonOnClick(object sender, EventArgs eventArgs)
		{
            Analytics.TrackEvent(TAG, new Dictionary<string, string>(){{ ACTION, "Snooze" }});
            if (!sleepTimerDialog.IsAdded && IsAdded) // avoid crash with transactions at the same time (caused by double-click)
                sleepTimerDialog.Show(ParentFragmentManager, sleepTimerDialog.Tag);
		}

		/// <summary>
		/// Passes the dialog's timer value to the service under the snooze state key, together with
		/// the ActionSnooze custom action.
		/// </summary>
		private void SleepTimerOnChanged(object sender, int timer)
		{
			try
			{
				Analytics.TrackEvent(TAG, new Dictionary<string, string>(){ { $"{nameof(SleepTimerOnChanged)}", $"{timer}" } });

                var extras = new Bundle();
                extras.PutInt(BackgroundAudioService.SNOOZE_STATE, timer);
                MediaControllerCompat.GetMediaController(Activity)?
                    .GetTransportControls()
                    .SendCustomAction("ActionSnooze", extras);
			}
			catch (Exception e)
			{
                Logger.Error(e);
			}
		}

		private void SpeedButtonOnClick(object s, EventArgs eventArgs)
		{
            Analytics.TrackEvent(TAG, new Dictionary<string, string>() { { ACTION, "Speed" } });
            if (!readingSpeedDialog.IsAdded && IsAdded) // avoid crash with transactions at the same time (caused by double-click)
            {
                // The dialog opens at the speed last reported by the service, 1× before the first
                // report.
                readingSpeedDialog.PlaybackSpeed = lastPlaybackState?.PlaybackSpeed ?? 1f;
                readingSpeedDialog.Show(ParentFragmentManager, readingSpeedDialog.Tag);
            }
		}

		/// <summary>
		/// Sends the chosen speed as a float extra. The label and the ticker rate only change once
		/// the service reports the new speed in a playback state.
		/// </summary>
		private void ReadingSpeedDialogOnChanged(object sender, float value)
		{
			try
			{
                var extras = new Bundle();
                extras.PutFloat("PlaybackSpeedValue", value);
                MediaControllerCompat.GetMediaController(Activity)?
                    .GetTransportControls()
                    .SendCustomAction("ActionPlaybackSpeed", extras);
			}
			catch (Exception e)
			{
                Logger.Error(e);
			}
		}

		/// <summary>
		/// Seek-bar progress is kept in seconds, and SeekTo takes milliseconds, so 90 becomes
		/// 90000. The ticker stopped at touch start only restarts when OnPlaybackStateChanged sees
		/// a Playing state.
		/// </summary>
		private void SeekBarOnStopTrackingTouch(object sender, SeekBar.StopTrackingTouchEventArgs args)
		{
			try
			{
                Analytics.TrackEvent(TAG, new Dictionary<string, string>(){{ ACTION, "SeekBar-SeekTo" }});
				MediaControllerCompat.GetMediaController(Activity)?
					.GetTransportControls()
					.SeekTo(args.SeekBar.Progress * 1000);
			}
			catch (Exception e)
			{
                Logger.Error(e);
			}
		}

		/// <summary>
		/// Stops the ticker so that it cannot move the thumb back to the playing position while the
		/// user drags.
		/// </summary>
		private void SeekBarOnStartTrackingTouch(object sender, SeekBar.StartTrackingTouchEventArgs startTrackingTouchEventArgs)
		{
			StopSeekbarUpdate();
		}

		private void SeekBarOnProgressChanged(object sender, SeekBar.ProgressChangedEventArgs progressChangedEventArgs)
		{
            try
            {
                // Only drags by the user reach this block. Programmatic changes from the ticker
                // and from gesture seeking write these labels themselves.
                if (progressChangedEventArgs.FromUser)
                {
                    progressStart.Text = DateUtils.ToStringCustom(TimeSpan.FromSeconds(seekBar.Progress));
                    // The remaining time is shown as a negative span. For example, progress 30
                    // with max 300 gives -270 seconds.
                    progressEnd.Text = DateUtils.ToStringCustom(TimeSpan.FromSeconds(seekBar.Progress - seekBar.Max));
                    // The total labels come from the whole-book bar, which a chapter drag does not
                    // move, so they show the last ticker values.
                    progressTotalStart.Text = DateUtils.ToDurationString(TimeSpan.FromSeconds(totalProgress.Progress), Context);
                    progressTotalEnd.Text = DateUtils.ToDurationString(TimeSpan.FromSeconds(totalProgress.Progress - totalProgress.Max), Context);
                }
            }
            catch (Exception e)
            {
                Crashes.TrackError(e);
            }
		}

		private void ChapterOnPageChangeCallbackOnSamePageSelected(object sender, EventArgs args)
		{
			// When the current page is selected again and differs from the playing chapter, the
			// session skips to that queue position.
			int position = chapterPager.CurrentItem;
			Logger.Debug($"ChapterPager.OnSamePageSelected: {CurrentChapterIndex} position={position}/{chapterPager.Adapter!.ItemCount} state={chapterPager.ScrollState}");
            if (Activity is null || position == CurrentChapterIndex)
                return;
			MediaControllerCompat.GetMediaController(Activity)?.GetTransportControls()?.SkipToQueueItem(position);
            Analytics.TrackEvent(TAG, new Dictionary<string, string>(){{ ACTION, "ChapterPager" }});
		}

        private void ChapterOnPageChangeCallbackOnPageSelected(object sender, int position)
        {
            Logger.Debug($"ChapterPager.OnPageSelected: {CurrentChapterIndex} position={position}/{chapterPager.Adapter!.ItemCount} state={chapterPager.ScrollState}");
            // A selection reported while the pager is idle is treated as not made by the user, as
            // with the immediate jump OnMetadataChanged makes. Only swipes therefore send
            // SkipToQueueItem, and this avoids a second skip to the chapter the service already
            // switched to.
            if (Activity is null || chapterPager.ScrollState == ViewPager2.ScrollStateIdle)
                return;
			MediaControllerCompat.GetMediaController(Activity)?.GetTransportControls()?.SkipToQueueItem(position);
            Analytics.TrackEvent(TAG, new Dictionary<string, string>(){{ ACTION, "ChapterPager" }});
        }

		/// <summary>
		/// Tapping a chapter card opens or closes the chapters panel, just as the chapters button
		/// does.
		/// </summary>
		private void ChapterPagerAdapterOnItemClick(object sender, int e)
		{
			ChaptersButtonOnClick(sender, EventArgs.Empty);
		}

		private void ChaptersButtonOnClick(object sender, EventArgs eventArgs)
		{
		    // The event records the sender's type and whether the panel was open before this
		    // toggle.
		    Analytics.TrackEvent(TAG, new Dictionary<string, string>(){{ACTION, $"Chapter{sender?.GetType().Name}-{chaptersButton?.Selected}"}});
            ToggleChapters();
		}

		private void PlayerMenuOnClick(object sender, EventArgs e)
		{
			if (!playerMenuDialog.IsAdded && IsAdded) // avoid crash with transactions at the same time (caused by double-click)
                playerMenuDialog.Show(ParentFragmentManager, playerMenuDialog.Tag);
		}

        /// <summary>
        /// This handler is async void, so the bookmark exception is caught here, because nothing
        /// can observe it afterwards.
        /// </summary>
        private async void PlayerMenuDialogOnItemSelected(object sender, int id)
		{
            if (id == Resource.Id.menu_equalizer)
            {
                // Looking up the equalizer by tag stops a repeated menu selection from stacking a
                // second equalizer dialog.
                if (IsAdded && ParentFragmentManager.FindFragmentByTag("EqualizerFragment") == null)
                {
                    new EqualizerFragment().Show(ParentFragmentManager, "EqualizerFragment");
                }
            }
            else if (id == Resource.Id.menu_tips)
            {
                if (!playerTipsDialog.IsAdded && IsAdded) // avoid crash with transactions at the same time (caused by double-click)
                {
                    Analytics.TrackEvent(TAG, new Dictionary<string, string>(){{ ACTION, "PlayerTips" }});
                    playerTipsDialog.Show(ParentFragmentManager, playerTipsDialog.Tag);
                    // Opening the tips pauses playback and closes an open chapters panel, so the
                    // tips are seen over an idle player.
                    MediaControllerCompat.GetMediaController(Activity)?
                        .GetTransportControls()
                        .Pause();
                    if (CanHideChaptersList)
                        ToggleChapters();
                }
            }
            else if (id == Resource.Id.menu_add_bookmark)
            {
                try
                {
                    await AddBookmark();
                }
                catch (Exception e)
                {
                    Logger.Error(e);
                }
            }
		}

		private void GestureControlManagerOnCancel(object sender, EventArgs args)
		{
			// The activity is read once into a local, so the null check and the use see the same
			// value.
			var activity = Activity;
			if (activity == null)
				return;
			// Clears the seek delta label left over from a cancelled scroll.
			DataUtils.RunOnUiThreadSafe(activity, () => seekIndicator.Text = "");
		}

		private void GestureControlManagerOnDoubleTap(object sender, (float x, float y) point)
		{
			try
			{
				Logger.Debug($"[{nameof(GestureControlManagerOnDoubleTap)}]");
                // Drops the pending hide from an earlier double tap. Otherwise the earlier timer
                // would hide the overlay this tap is about to show.
                doubleTapHandler.RemoveCallbacksAndMessages(null);

                (var x, _) = point;
				string action;
				// The x coordinate is split into three bands: below 0.26 rewinds, above 0.74
				// fast-forwards, and anything between toggles play or pause. The analytics labels
				// are recorded as they stand.
				if (x < 0.26)
				{
					doubleTapRight.Visibility = ViewStates.Gone;
					doubleTapLeft.Visibility = ViewStates.Visible;
					// Switching Pressed on and then off replays the overlay's pressed-state
					// drawable as a brief tap flash.
					doubleTapLeft.Pressed = true;
					doubleTapLeft.Pressed = false;
					// The overlay hides itself 300 ms after the tap, unless a newer double tap
					// clears this callback first.
					doubleTapHandler.PostDelayed(() => doubleTapLeft.Visibility = ViewStates.Gone, 300);
					MediaControllerCompat.GetMediaController(Activity)?.GetTransportControls().Rewind();
					action = "PrevChapter";
				}
				else if (x > 0.74)
				{
					doubleTapLeft.Visibility = ViewStates.Gone;
					doubleTapRight.Visibility = ViewStates.Visible;
					doubleTapRight.Pressed = true;
					doubleTapRight.Pressed = false;
					doubleTapHandler.PostDelayed(() => doubleTapRight.Visibility = ViewStates.Gone, 300);
					MediaControllerCompat.GetMediaController(Activity)?.GetTransportControls().FastForward();
					action = "NextChapter";
				}
				else
				{
					// The middle band reuses the play/pause button logic, so states other than
					// playing and paused are ignored here too.
					OnMediaButtonOnClick(sender, EventArgs.Empty);
					action = "PlayPause";
				}

				Analytics.TrackEvent(TAG, new Dictionary<string, string>(){{ ACTION, $"DoubleTap-{action}"}});
			}
			catch (Exception e)
			{
                Logger.Error(e);
			}
		}

        private async void GestureControlManagerOnLongPress(object sender, EventArgs e)
		{
			try
			{
				Logger.Debug($"[{nameof(GestureControlManagerOnLongPress)}]");
                Vibrate();

                // The same pressed on and off switch flashes the art, to confirm the long press
                // before the bookmark is saved.
                art.Pressed = true;
				art.Pressed = false;
				Analytics.TrackEvent(TAG, new Dictionary<string, string>(){{ ACTION, "Gesture-AddBookmark" }});
				await AddBookmark();
			}
			catch (Exception exception)
			{
                Logger.Error(exception);
			}
		}

		private void GestureControlManagerOnScrollHorizontalStart(object sender, EventArgs args)
		{
			try
			{
				// The ticker is stopped so it cannot overwrite the bar while the scroll sets it.
				// It resumes only through StartSeekbarUpdate on a Playing state.
				StopSeekbarUpdate();
				gestureSeekStartTimeSeconds = seekBar.Progress;
				gestureSeekStartTimeSecondsFloorDiff = seekBar.Progress - seekBar.Progress / 60 * 60;
			}
			catch (Exception exception)
			{
                Logger.Error(exception);
			}
		}

		private void GestureControlManagerOnScrollHorizontalFinished(object sender, EventArgs eventArgs)
		{
			try
			{
				seekIndicator.Text = "";
				// The previewed bar position, in seconds, becomes the real seek target in
				// milliseconds. The analytics label records how many fingers were used.
				MediaControllerCompat.GetMediaController(Activity).GetTransportControls().SeekTo(seekBar.Progress * 1000);
				Analytics.TrackEvent(TAG, new Dictionary<string, string>(){{ ACTION, $"Gesture-Seek-{gestureControlManager.PointerCount}" }});
			}
			catch (Exception e)
			{
                Logger.Error(e);
			}
		}

		private void GestureControlManagerOnScrollHorizontal(object sender, float change)
		{
			try
			{
				// With one finger, the change maps to 60*change seconds. With several fingers it
				// maps to whole minutes. For example, change 0.5 gives 30 s with one finger, while
				// two fingers give (int)22.5 = 22 minutes, that is 1320 s.
				var changeSeconds = gestureControlManager.PointerCount > 1 ? (int)(45 * change) * 60 : (int)(60 * change);
				var delta = 0;
				// The target is clamped to the chapter. Starting at 100 with max 300, a change of
				// 250 becomes 200, so the bar lands on 300.
				if (gestureSeekStartTimeSeconds + changeSeconds > seekBar.Max)
				{
					changeSeconds = seekBar.Max - gestureSeekStartTimeSeconds;
				}
				else if (gestureSeekStartTimeSeconds + changeSeconds < 0)
				{
					changeSeconds = -gestureSeekStartTimeSeconds;
				}
                else if (gestureControlManager.PointerCount > 1 && gestureSeekStartTimeSecondsFloorDiff > 0)
                {
                    // Only a multi-finger scroll that starts off a minute boundary and stays
                    // within range snaps. Starting at 125 (diff 5), a change of -60 adds 55 and
                    // lands on 120, while +60 subtracts 5 and lands on 180.
                    if (changeSeconds < 0)
                        delta = 60 - gestureSeekStartTimeSecondsFloorDiff;
                    else if (changeSeconds > 0)
                        delta = -gestureSeekStartTimeSecondsFloorDiff;
                }
				// The label is built from changeSeconds alone, so it shows the whole-minute step
				// without the snapping delta.
				var timeSpan = TimeSpan.FromSeconds(changeSeconds);
				var newValue = gestureSeekStartTimeSeconds + changeSeconds + delta;
				// Custom TimeSpan formats omit the sign, so the sign is prepended by hand. For
				// example, -90 s shows as -01:30.
				seekIndicator.Text = $"{(timeSpan < TimeSpan.Zero ? "-" : "+")}{timeSpan:mm\\:ss}";
				// A programmatic change reports FromUser as false, so SeekBarOnProgressChanged
				// ignores it and the labels are set here instead.
				seekBar.Progress = newValue;
				progressStart.Text = DateUtils.ToStringCustom(TimeSpan.FromSeconds(newValue));
				progressEnd.Text = DateUtils.ToStringCustom(TimeSpan.FromSeconds(newValue - seekBar.Max));
			}
			catch (Exception exception)
			{
                Logger.Error(exception);
			}
		}

		private void StartSeekbarUpdate()
		{
			// Any gesture in progress is cancelled and any pending tick removed, so only one
			// ticker loop exists. The immediate call then paints and reposts itself.
			gestureControlManager.Cancel();
			StopSeekbarUpdate();
			UpdatePlayerUIAction();
		}

		private void StopSeekbarUpdate()
		{
			mainHandler.RemoveCallbacks(playerUpdater);
		}

		private void UpdatePlayerUIAction()
		{
			try
			{
				UpdatePlayerUI();
			}
			finally
			{
				// The delay is divided by speed so that each tick covers one second of audio. At
				// 1.5× it is 1000/1.5, about 666 ms. The finally block keeps the loop alive even
				// if a repaint fails.
				var delay = 1000d / (lastPlaybackState?.PlaybackSpeed ?? 1f);
				mainHandler.PostDelayed(playerUpdater, (long)delay);
			}
		}

        private void UpdatePlayerUI()
        {
            try
            {
                // Nothing is painted before the first state arrives. The ticker still reposts and
                // keeps polling.
                if (lastPlaybackState == null)
                    return;

                // Position within the current chapter
                var currentPosition = lastPlaybackState.Position;
                
                // Duration of the current chapter
                var duration = (int)(lastPlaybackState.Extras.GetLong(MediaMetadataCompat.MetadataKeyDuration) / 1000);

                // Duration of the whole audiobook
                var audiobookDuration = (int)(lastPlaybackState.Extras.GetLong("TotalDuration") / 1000);
                
                // Snooze/sleep time accounting
                var snoozeTime = lastPlaybackState.Extras.GetLong("SnoozeTime");
                // The service reports all durations and the sleep time in milliseconds in the
                // state extras. They are converted to seconds below.
                var playerSnoozeState = lastPlaybackState.Extras.GetInt(BackgroundAudioService.SNOOZE_STATE);
                var sleepTimerActive = lastPlaybackState.Extras.GetBoolean("SleepTimerActive");
                // Both flags come from the service's snooze state as named: the first is true for
                // STATE_NONE and the second for STATE_CHAPTER_END.
                var inSnoozeMode = (playerSnoozeState == SnoozeManager.STATE_NONE);
                var inEoCMode = (playerSnoozeState == SnoozeManager.STATE_CHAPTER_END);

                // While playing, interpolate the position (and the running sleep timer) from the time
                // elapsed since the last playback state update, for a smoother tracking experience
                if (lastPlaybackState.State == (int)PlaybackStateCode.Playing)
                {
                    // time since last update in milliseconds
                    var timeSinceLastUpdate = SystemClock.ElapsedRealtime() - lastPlaybackState.LastPositionUpdateTime;
                    // The position advances by elapsed real time scaled by speed. For example,
                    // 60000 ms plus 2000 ms elapsed at 1.5× gives 63000 ms.
                    currentPosition += (long)(timeSinceLastUpdate * lastPlaybackState.PlaybackSpeed);
                    // The sleep timer counts down in real time without speed scaling, and only
                    // while it is active.
                    if (sleepTimerActive)
                        snoozeTime -= timeSinceLastUpdate;
                }

                // Conversion of times from milliseconds to seconds
                var snoozeTimeS = (int)(snoozeTime / 1000);
                // Integer division truncates toward zero, so 63999 ms shows as 63 s.
                var currentPositionS = (int)(currentPosition / 1000);

                // Position within the whole audiobook
                var prevTracksDuration = (int)(lastPlaybackState.Extras.GetLong("PrevTracksDuration") / 1000);
                var prevChaptersDuration = (int)(lastPlaybackState.Extras.GetLong("PrevChaptersDuration") / 1000);
                // The whole-book position is the earlier tracks plus the earlier chapters plus the
                // seconds into the current chapter. For example, 3600 + 1200 + 63 gives 4863.
                var durationSum = prevTracksDuration + prevChaptersDuration + currentPositionS;
                
                // Changing progress bars
                if (totalProgress.Indeterminate)
                    totalProgress.Indeterminate = false;
                // Each maximum is set before its progress, because a ProgressBar clamps progress
                // to the current maximum and a shorter old maximum would cut the value.
                totalProgress.Max = audiobookDuration;
                seekBar.Max = duration;
                totalProgress.Progress = durationSum;
                seekBar.Progress = currentPositionS;

                // Chapter and total progress texts
                progressStart.Text = DateUtils.ToStringCustom(TimeSpan.FromSeconds(currentPositionS));
                progressEnd.Text = DateUtils.ToStringCustom(TimeSpan.FromSeconds(seekBar.Progress - seekBar.Max));
                progressTotalStart.Text = DateUtils.ToDurationString(TimeSpan.FromSeconds(totalProgress.Progress), Context);
                progressTotalEnd.Text = DateUtils.ToDurationString(TimeSpan.FromSeconds(totalProgress.Progress - totalProgress.Max), Context);

                // Playback Speed Indicator
                var playbackSpeed = $"{lastPlaybackState.PlaybackSpeed}{"×"}";
                // The float prints as 1 for 1f, so the label matches the initial 1× text.
                // Comparing first skips a text reset on every tick.
                if (playbackSpeed != speedButton.Text)
                    speedButton.Text = playbackSpeed;  // set new speed

                // Snooze Time Indicator
                DataUtils.SetTextIfNotEqual(snoozeIndicator, $"{(int)Math.Ceiling( ((snoozeTimeS < 0) ? 0 : snoozeTimeS )/ 60.0)}");  // set new time (rounded up if remaining minutes exist)
                // The timer indicator is hidden in the two states tested here and shown for every
                // other snooze state.
                snoozeIndicatorContainer.Visibility = (inEoCMode || inSnoozeMode) ? ViewStates.Gone : ViewStates.Visible;
                // Selected marks the indicator as running only when the timer is active and
                // playback is running.
                snoozeIndicatorContainer.Selected = (sleepTimerActive && lastPlaybackState.State == (int)PlaybackStateCode.Playing);  // set running or paused

                // Snooze Buttons
                snoozeButton.Visibility = inSnoozeMode ? ViewStates.Visible : ViewStates.Gone;
                // At most one of the two buttons shows, and neither shows in any other snooze
                // state, where the indicator replaces them.
                endOfChapterButton.Visibility = inEoCMode ? ViewStates.Visible : ViewStates.Gone;
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }

		private void OnMediaBrowserConnected(object sender, EventArgs eventArgs)
		{
            try
			{
				// The controller is built from the session token and set on the activity, which is
				// why every other handler can reach it through GetMediaController(Activity).
				var controller = new MediaControllerCompat(Context, mediaBrowserCompat.SessionToken);
				controller.RegisterCallback(mediaControllerCompatCallback);
				MediaControllerCompat.SetMediaController(Activity, controller);
				// The callback only fires on later changes, so the current metadata and state are
				// pushed through the same handlers right away.
				OnMetadataChanged(this, controller.Metadata);
				OnPlaybackStateChanged(this, controller.PlaybackState);
				// The last played book is only prepared while the screen is visible. A connection
				// that completes in the background leaves playback untouched.
				if (isForeground)
					LoadLastPlayed();
			}
			catch (RemoteException e)
			{
                // Only RemoteException is caught here, unlike the broad catches in the other
                // handlers.
                Logger.Error(e);
			}
		}

		private void OnMediaBrowserConnectionSuspended(object sender, EventArgs args)
		{
			try
			{
                // While the screen is visible, a suspension is only logged and counted, and the
                // connection objects are left as they are.
                if (isForeground)
                {
                    Logger.Debug($"[{nameof(OnMediaBrowserConnectionSuspended)}] {nameof(isForeground)}");
                    Analytics.TrackEvent(nameof(MediaBrowserConnectionCallback), new Dictionary<string, string>() { { "OnConnectionSuspended", $"{nameof(isForeground)}" } });
                    return;
                }

                Logger.Debug($"[{nameof(OnMediaBrowserConnectionSuspended)}] MediaBrowserCompat.Disconnect()");
                // In the background, the controller is released and the browser disconnected, so
                // the next OnStart sees it disconnected and connects again.
                var controller = MediaControllerCompat.GetMediaController(Activity);
				controller?.UnregisterCallback(mediaControllerCompatCallback);
				MediaControllerCompat.SetMediaController(Activity, null);
				mediaBrowserCompat?.Disconnect();
			}
			catch (Exception e)
			{
                Logger.Error(e);
			}
		}

		private void OnPlaybackStateChanged(object sender, PlaybackStateCompat state)
		{
			// A null state is ignored, so lastPlaybackState keeps the last real report.
			if (state == null)
				return;

			lastPlaybackState = state;

			// Playing and paused set the button icons and start or stop the ticker. Other states
			// only replace lastPlaybackState and leave the buttons and ticker as they were.
			if (state.State == (int)PlaybackStateCode.Playing)
			{
				mediaButton.Selected = true;
                mediaButtonPrime.Selected = true;
				StartSeekbarUpdate(); // Start updating the progress anytime we're playing
			}
			else if (state.State == (int)PlaybackStateCode.Paused)
			{
				mediaButton.Selected = false;
                mediaButtonPrime.Selected = false;
				StopSeekbarUpdate(); // Stop updating when we aren't playing
				// One final repaint without interpolation shows the exact position where playback
				// paused.
				UpdatePlayerUI(); // Force final state update to current position
			}
		}

        private void OnMetadataChanged(object sender, MediaMetadataCompat metadata)
        {
            try
            {
                // Listeners are told first, even of null metadata. The parsing below can throw and
                // skip the rest of the update.
                MetadataChanged?.Invoke(this, metadata);
                if (metadata == null)
                    return;

                // A missing or malformed parent id throws here, and the catch below then skips the
                // rest of this update.
                AudiobookId = Guid.Parse(metadata.GetString("ParentMediaId"));
                SelectedMediaItemId = metadata.GetString(MediaMetadataCompat.MetadataKeyMediaId);

                var trackNumber = metadata.GetLong(MediaMetadataCompat.MetadataKeyTrackNumber);
                var tracksCount = metadata.GetLong(MediaMetadataCompat.MetadataKeyNumTracks);
                // Track numbers are one-based, so track 3 becomes index 2.
                CurrentChapterIndex = (int)trackNumber - 1;
                Logger.Debug($"ChapterPager: {CurrentChapterIndex} position={chapterPager.CurrentItem}/{chapterPager.Adapter!.ItemCount} state={chapterPager.ScrollState};");
                // The pager follows the playing chapter only while idle, so a swipe in progress is
                // never overridden. The jump is made without animation.
                if (chapterPager.CurrentItem != CurrentChapterIndex && chapterPager.ScrollState == ViewPager2.ScrollStateIdle)
                    chapterPager.SetCurrentItem(CurrentChapterIndex, false);

                title.Text = metadata.Description.Title;
                author.Text = metadata.GetString(MediaMetadataCompat.MetadataKeyAlbumArtist);
                // Shows the chapter position as, for example, 3∕12, using a division slash. The
                // text is only reset when it changes.
                DataUtils.SetTextIfNotEqual(chapterNumber, $"{trackNumber}∕{tracksCount}");

                ContextHolder?.NotifyPlayerDataChanged();

                // An empty art URI shows the empty-art placeholder and resets both images. A
                // non-empty one loads the art through Glide.
                var artUriString = metadata.GetString("MetadataAlbumArtUriInternal");
                var isArtUriEmpty = string.IsNullOrEmpty(artUriString);

                artEmpty.Visibility = isArtUriEmpty ? ViewStates.Visible : ViewStates.Gone;
                if (isArtUriEmpty)
                {
                    ((ConstraintLayout.LayoutParams)art.LayoutParameters).DimensionRatio = "1:1";
                    // Without art, the large image is a cleared square, and the thumbnail fills
                    // its slot with the grey book icon.
                    art.SetImageBitmap(null);
                    artThumbnail.LayoutParameters.Width = ViewGroup.LayoutParams.MatchParent;
                    artThumbnail.LayoutParameters.Height = ViewGroup.LayoutParams.MatchParent;
                    artThumbnail.SetImageResource(Resource.Drawable.ic_book_grey_38dp);
                }
                else
                {
                    // The large art is decoded at the shorter screen side and the thumbnail at its
                    // dimension size. Both requests cache the decoded resource on disk and use the
                    // same signature helper.
                    var artRequestOptions = DataUtils.LastModifiedSignature(new RequestOptions().Override(displayWidthPixels), artUriString)
                        .SetDiskCacheStrategy(DiskCacheStrategy.Resource);
                    var artThumbnailRequestOptions = DataUtils.LastModifiedSignature(new RequestOptions().Override(playerThumbnailSize), artUriString)
                        .SetDiskCacheStrategy(DiskCacheStrategy.Resource);
                    // Loading with the application context keeps the requests independent of this
                    // fragment's lifecycle. Only the large art gets this listener, so only it
                    // triggers the layout changes in OnResourceReady.
                    Glide.With(Context.ApplicationContext)
                        .Load(artUriString)
                        .Listener(this)
                        .Apply(artRequestOptions)
                        .Into(art);
                    Glide.With(Context.ApplicationContext)
                        .Load(artUriString)
                        .Apply(artThumbnailRequestOptions)
                        .Into(artThumbnail);
                }

                // A posted repaint shows the new chapter's durations right away, even when paused
                // and without waiting for the next tick.
                mainHandler.Post(UpdatePlayerUI);
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }

        /// <summary>
        /// Asks the service to prepare the last played book only when the session has neither a
        /// state nor metadata, a last book id is saved, and storage access is granted.
        /// </summary>
        private void LoadLastPlayed()
        {
            try
            {
                var controller = MediaControllerCompat.GetMediaController(Activity);
                if (controller == null)
                    return;

                if (controller.PlaybackState != null || controller.Metadata != null)
                    return;

                if (!String.IsNullOrEmpty(preferencesManager.LastPlayedBookID) &&
                    Context.HasStoragePermissions())
                {
                    var intent = new Intent(Context, typeof(BackgroundAudioService))
                        .SetAction("Babel.Android.Services.Receivers.PlayerReceiver.PREPARE_LAST_PLAYED");
                    // The service is started as a foreground service. Android can refuse this from
                    // the background by throwing the exception caught below, which is logged and
                    // counted instead of failing.
                    ContextCompat.StartForegroundService(Context, intent);
                }
            }
            catch (global::Android.App.ForegroundServiceStartNotAllowedException e)
            {
                Logger.Warn($"{e}");

                var extras = new Dictionary<string, string>() { { ACTION, $"{nameof(AudiobookPlayerFragment)}.{nameof(LoadLastPlayed)}" } };
                Analytics.TrackEvent("ForegroundServiceStartNotAllowedException", extras);
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }

		/// <summary>
		/// Chapter-list observer callback. Only a wrapped chapter list replaces the pager's
		/// chapters, and any other value is ignored.
		/// </summary>
		public void OnChanged(Object data)
		{
			if (data is JavaObjectWrapper<List<AudiobookChapter>> chaptersWrapper)
			{
				chapterPagerAdapter.Chapters = chaptersWrapper.Obj;
				chapterPagerAdapter.NotifyDataSetChanged();
			}
		}

		/// <summary>
		/// Returning false lets Glide carry on with its normal failure handling for the target.
		/// </summary>
		public bool OnLoadFailed(GlideException? p0, Object? p1, ITarget? p2, bool p3)
		{
			return false;
		}

		/// <summary>
		/// Returning false lets Glide still set the drawable on the target after the layout has
		/// been adjusted here.
		/// </summary>
		public bool OnResourceReady(Object? p0, Object? p1, ITarget? p2, DataSource? p3, bool p4)
		{
			if (p0 is BitmapDrawable bitmapDrawable)
			{
				// For example, a 1200×800 bitmap gives an aspect of 1.5, so it counts as
				// landscape. The art's ratio becomes 1200:800.
				var aspect = (double)bitmapDrawable.Bitmap.Width / bitmapDrawable.Bitmap.Height;
				((ConstraintLayout.LayoutParams)art.LayoutParameters).DimensionRatio =
					$"{bitmapDrawable.Bitmap.Width}:{bitmapDrawable.Bitmap.Height}";
				// A layout pass is requested so the new dimension ratio takes effect.
				art.RequestLayout();
				// A landscape image fills the thumbnail width and wraps its height, and a portrait or
				// square image does the opposite.
				artThumbnail.LayoutParameters.Width = aspect > 1 ? ViewGroup.LayoutParams.MatchParent : ViewGroup.LayoutParams.WrapContent;
				artThumbnail.LayoutParameters.Height = aspect > 1 ? ViewGroup.LayoutParams.WrapContent : ViewGroup.LayoutParams.MatchParent;
				artThumbnail.RequestLayout();
			}
			return false;
		}

		public bool IsExpanded { get; protected set; }

        /// <summary>
        /// True only when the chapters button exists and is selected, that is, when the chapters
        /// panel is open.
        /// </summary>
        public bool CanHideChaptersList => chaptersButton != null && chaptersButton.Selected;

		/// <summary>
		/// Expanded shows the menu, the chapters button and the drag placeholder, and hides the
		/// mini play button. Collapsed does the reverse.
		/// </summary>
		public void SetExpanded(bool expanded)
		{
			IsExpanded = expanded;
			playerMenu.Visibility = expanded ? ViewStates.Visible : ViewStates.Gone;
            if (chaptersButton != null)
                chaptersButton.Visibility = expanded ? ViewStates.Visible : ViewStates.Gone;
            if (dragViewPlaceholder != null)
                dragViewPlaceholder.Visibility = expanded ? ViewStates.Visible : ViewStates.Gone;
			mediaButton.Visibility = expanded ? ViewStates.Gone : ViewStates.Visible;
		}

        /// <summary>
        /// The button's selected state is the only record of whether the panel is open. The holder
        /// is told the new state before the animation starts.
        /// </summary>
        public void ToggleChapters()
		{
			if (chaptersButton == null)
				return;
			chaptersButton.Selected = !chaptersButton.Selected;
			ContextHolder?.NotifyChaptersVisibilityChanged(chaptersButton.Selected);
			if (chaptersButton.Selected)
			{
                chaptersContainer.StartAnimation(chapterShowAnimation);
                chaptersContainer.Visibility = ViewStates.Visible;
			}
			else
			{
				chaptersContainer.StartAnimation(chapterHideAnimation);
				// Invisible rather than Gone keeps the panel's space in the layout while it is
				// hidden.
				chaptersContainer.Visibility = ViewStates.Invisible;
			}
		}

		/// <summary>
		/// Closes an open chapters panel, then asks the session to skip to the queue item at this
		/// position.
		/// </summary>
		public void PlayChapter(long position)
		{
			try
			{
                if (CanHideChaptersList)
                    ToggleChapters();
				MediaControllerCompat.GetMediaController(Activity)
					.GetTransportControls()
					.SkipToQueueItem(position);
			}
			catch (Exception e)
			{
                Logger.Error(e);
			}
		}

        /// <summary>
        /// Closes an open panel, then sends the bookmark's file id and its start in milliseconds
        /// with the ActionPlayTrack custom action.
        /// </summary>
        public void PlayBookmark(BookmarkView bookmark)
        {
            try
            {
                if (CanHideChaptersList)
                    ToggleChapters();
                var extras = new Bundle();
                extras.PutString(BackgroundAudioService.AUDIOBOOK_FILE_ID, $"{bookmark.AudiobookFileID}");
                extras.PutLong(BackgroundAudioService.AUDIOBOOK_FILE_POSITION, (long)bookmark.StartTime.TotalMilliseconds);
                MediaControllerCompat.GetMediaController(Activity)
                    .GetTransportControls()
                    .SendCustomAction("ActionPlayTrack", extras);
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }

		/// <summary>
		/// Without a controller or metadata, nothing is saved. Otherwise the position is estimated
		/// the same way the ticker does it.
		/// </summary>
		private async Task AddBookmark()
		{
            MediaControllerCompat controller = MediaControllerCompat.GetMediaController(Activity);
            if (controller?.Metadata is null)
                return;

            var fileId = controller.Metadata.GetString(BackgroundAudioService.AUDIOBOOK_FILE_ID);
			// The saved start is the previous chapters' milliseconds plus the position in the
			// chapter. For example, 600000 + 30000 gives 630000 ms, that is 10:30.
			var position = lastPlaybackState.Position;
            var prevChaptersDuration = lastPlaybackState.Extras.GetLong("PrevChaptersDuration");
            if (lastPlaybackState.State == (int)PlaybackStateCode.Playing)
            {
                var timeSinceLastUpdate = SystemClock.ElapsedRealtime() - lastPlaybackState.LastPositionUpdateTime;
                position += (long)(timeSinceLastUpdate * lastPlaybackState.PlaybackSpeed);
            }

            // The bookmark is keyed by the playing file's id, which is read from the metadata as a
            // Guid.
            var bookmark = new Bookmark
            {
                AudiobookFileID = Guid.Parse(fileId),
                StartTime = TimeSpan.FromMilliseconds(prevChaptersDuration + position)
            };

            // After the write, the holder is notified of the new bookmark and a short toast
            // confirms it.
            await AudiobooksDatabase.GetInstance().InsertOrReplaceAsync(bookmark);
            ContextHolder?.NotifyBookmarkAdded(bookmark);
            DataUtils.ShowToast(Context, GetString(Resource.String.player_add_bookmark_tip), ToastLength.Short);
		}

        private void Vibrate()
        {
            try
            {
                // A device without a vibrator skips the pulse.
                if (!vibrator.HasVibrator)
                    return;

                // Android 8.0 and later take a VibrationEffect, while older releases take the
                // duration in milliseconds directly.
                if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
                {
                    // A 100 ms pulse at the default amplitude.
                    VibrationEffect vibe = VibrationEffect.CreateOneShot(100, VibrationEffect.DefaultAmplitude);
                    
                    vibrator.Vibrate(vibe);
                }
                else
                {
                    vibrator.Vibrate(100);
                }
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }
	}
}
