/*
 * Shows one audiobook's detail screen and keeps its floating play or download button, or a
 * download-progress card, in step with the torrent download service. OnCreate finds the views and
 * wires the handlers. OnStart binds the service and registers the download-started receiver, and
 * OnStop undoes both. OnResume reloads the book through StartupSafeAsync, which reads the Guid
 * from the intent and fills every view. While the service is connected, or after a download
 * starts, a TimeframeJob calls UpdateActionButtons over and over, and that method stops the job
 * once the binder reports no activity. Menu actions work on the shared audiobook field; edit,
 * merge, split and directory picking return through OnActivityResult and trigger a reload.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Android;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Gms.Ads.Formats;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Runtime;
using Android.Support.Design.Widget;
using Android.Support.V4.App;
using Android.Support.V7.App;
using Android.Support.V7.Graphics;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Views.Animations;
using Android.Widget;
using Babel.Android.Models;
using Babel.Android.Services;
using Babel.Android.Services.Binding;
using Babel.Android.Services.Receivers;
using Babel.Android.Utils;
using Babel.Android.Utils.Billing;
using Babel.Android.Utils.Permissions;
using Babel.Android.Utils.Torrents;
using Babel.Android.Views;
using Babel.Android.Views.Adapters;
using Babel.Android.Views.Dialogs;
using Com.Bumptech.Glide;
using Com.Bumptech.Glide.Load.Engine;
using Com.Bumptech.Glide.Request;
using Com.Bumptech.Glide.Request.Target;
using Microsoft.AppCenter.Analytics;
using Polly;
using AlertDialog = Android.Support.V7.App.AlertDialog;

namespace Babel.Android.Activities
{
    /// <summary>
    /// SingleTop sends a relaunch that targets an instance already on top of the stack to that
    /// instance instead of creating a new one. The class also acts as the Glide request listener
    /// for the cover image.
    /// </summary>
    [Activity(Theme = "@style/BabelAppTheme", ScreenOrientation = ScreenOrientation.Portrait, LaunchMode = LaunchMode.SingleTop)]
    public class LibraryDetailsActivity : BasePlayerActivity, IRequestListener
    {
        /// <summary>
        /// Request codes for StartActivityForResult. OnActivityResult dispatches on their values,
        /// so each must stay distinct from the others.
        /// </summary>
        public const int AUDIOBOOK_EDIT_REQUEST_CODE = 1000;
        public const int AUDIOBOOK_MERGE_REQUEST_CODE = 1002;
        public const int AUDIOBOOK_SPLIT_REQUEST_CODE = 1003;
        public const int REQUEST_CODE_DIRECTORY_PICKER = 1001;
        /// <summary>
        /// Permission request codes come back through OnRequestPermissionsResult. Each one resumes
        /// a different action: play, open the directory picker, or delete.
        /// </summary>
        public const int REQUEST_CODE_PERMISSIONS = 4;
        public const int REQUEST_CODE_PERMISSIONS_MATCH_FILES = 5;
        public const int REQUEST_CODE_PERMISSIONS_DELETE = 6;
        /// <summary>
        /// Intent extra key that holds the book's Guid as a string. Startup parses it, and the same
        /// key passes the ID to the metadata, merge and split activities.
        /// </summary>
        public const string AUDIOBOOK_ID = "AUDIOBOOK_ID";

        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        private readonly AudiobooksDatabase database = AudiobooksDatabase.GetInstance();
        /// <summary>
        /// Repeating job that drives UpdateActionButtons. It is started by a service connection or
        /// a download-started broadcast, and stopped in OnStop, on disconnect, or when the binder
        /// is inactive.
        /// </summary>
        private readonly TimeframeJob timeframeJob = new TimeframeJob();
        /// <summary>
        /// Null until the first Startup finishes loading. UpdateActionButtons and CancelDownload
        /// return early while it is null.
        /// </summary>
        private Audiobook audiobook;
        /// <summary>
        /// Holds the last torrent state fetched from the binder in UpdateActionButtons.
        /// CancelDownload and the progress display reuse it, so it can lag behind the service or
        /// stay null.
        /// </summary>
        private TorrentModel torrentModel;
        /// <summary>
        /// Set in OnCreateOptionsMenu. DeleteAudiobookFiles disables a group of it.
        /// </summary>
        private IMenu toolbarMenu;
        private global::Android.Support.V7.Widget.Toolbar toolbar;
        private ImageView magnet;
        private ImageView art;
        private View artEmpty;
        private TextView title;
        private TextView author;
        private TextView narratedBy;
        private TextView dateAndDuration;
        private TextView lyrics;
        private TextView progressValue;
        private View seriesList;
        private RecyclerView recyclerView;
        private ProgressBar progressBar;
        private CardView progressBarContainer;
        private LibraryShelfAdapter adapter;
        private Animation growAnimation;
        private Animation shrinkAnimation;
        private UnifiedNativeAdView adView;
        private FloatingActionButton playActionButton;
        private FloatingActionButton downloadActionButton;
        /// <summary>
        /// The delete dialog's view and checkbox are created once in OnCreate. Each Startup resets
        /// the checkbox, and DeleteAudiobook reads it.
        /// </summary>
        private View deleteDialogView;
        private AlertDialog deleteDialog;
        private AppCompatCheckBox removeFilesCheckBox;

        private TorrentDownloadServiceConnection serviceConnection;
        private DownloadServiceReceiver downloadServiceReceiver;
        private MenuBottomSheet menuBottomSheet;
        /// <summary>
        /// False while the player bottom sheet has slid far enough to cover the floating buttons.
        /// UpdateActionButtons then keeps every button hidden.
        /// </summary>
        private bool showActionButtons = true;
        /// <summary>
        /// Cached screen height in pixels, used to turn the button position into a slide-offset
        /// threshold.
        /// </summary>
        private float displayHeightPixels;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.library_detail_activity);
            displayHeightPixels = Resources.DisplayMetrics.HeightPixels;

            InitializePlayer();

            toolbar = FindViewById<global::Android.Support.V7.Widget.Toolbar>(Resource.Id.toolbar);
            SetSupportActionBar(toolbar);
            SupportActionBar.SetHomeAsUpIndicator(Resource.Drawable.up);
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);
            SupportActionBar.SetHomeButtonEnabled(true);
            SupportActionBar.Title = "";

            magnet = FindViewById<ImageView>(Resource.Id.magnet);
            art = FindViewById<ImageView>(Resource.Id.libraryItemImage);
            artEmpty = FindViewById(Resource.Id.libraryItemImageEmpty);
            title = FindViewById<TextView>(Resource.Id.title);
            author = FindViewById<TextView>(Resource.Id.author);
            narratedBy = FindViewById<TextView>(Resource.Id.narratedBy);
            dateAndDuration = FindViewById<TextView>(Resource.Id.dateAndDuration);
            lyrics = FindViewById<TextView>(Resource.Id.lyrics);
            seriesList = FindViewById(Resource.Id.seriesList);
            // Caps the cover at the smaller of the screen width and half the screen height, using
            // integer division. On a 1080x1920 screen that is min(1080, 960) = 960 px, and the
            // empty placeholder gets the same height.
            var coverSizeFactor = 2;
            var coverHeight = Math.Min(Resources.DisplayMetrics.WidthPixels, Resources.DisplayMetrics.HeightPixels / coverSizeFactor);
            art.SetMaxHeight(coverHeight);
            artEmpty.LayoutParameters.Height = coverHeight;

            recyclerView = FindViewById<RecyclerView>(Resource.Id.recyclerView);
            // Horizontal list that shows the series containing this book. Four items are
            // prefetched as it starts scrolling.
            var manager = new CustomLinearLayoutManager(this, LinearLayoutManager.Horizontal, false)
            {
                IsHorizontalScrollEnabled = true,
                InitialPrefetchItemCount = 4
            };
            adapter = new LibraryShelfAdapter();
            adapter.SeriesClick += AdapterOnSeriesClick;
            // Nested scrolling is off so this horizontal list does not take part in the parent's
            // vertical nested scroll.
            recyclerView.NestedScrollingEnabled = false;
            recyclerView.SetLayoutManager(manager);
            recyclerView.SetAdapter(adapter);

            // The listed IDs are the items the sheet manages. OnOptionsItemSelected toggles send
            // and delete-files for the current book before it shows the sheet, and clicks arrive
            // in MenuBottomSheetOnClick.
            menuBottomSheet = new MenuBottomSheet(Resource.Xml.bottom_sheet_detail_menu,
                                                  new[]
                                                  {
                                                      Resource.Id.action_edit_metadata,
                                                      Resource.Id.action_merge,
                                                      Resource.Id.action_split,
                                                      Resource.Id.action_send,
                                                      Resource.Id.action_delete,
                                                      Resource.Id.action_delete_files,
                                                      Resource.Id.action_add_to_series,
                                                  });
            menuBottomSheet.Click += MenuBottomSheetOnClick;

            progressValue = FindViewById<TextView>(Resource.Id.progressValue);
            progressBar = FindViewById<ProgressBar>(Resource.Id.progress_download);
            progressBarContainer = FindViewById<CardView>(Resource.Id.progress_download_container);
            // Tapping the progress card offers to cancel the running download.
            progressBarContainer.Click += ProgressBarContainerOnClick;

            playActionButton = FindViewById<FloatingActionButton>(Resource.Id.action_play);
            downloadActionButton = FindViewById<FloatingActionButton>(Resource.Id.action_download);
            playActionButton.Click += PlayActionButtonOnClick;
            downloadActionButton.Click += DownloadActionButtonOnClick;

            // Inflated with no parent so it can later become the content of the delete dialog that
            // Startup builds.
            deleteDialogView = LayoutInflater.Inflate(Resource.Layout.dialog_edit, null);
            removeFilesCheckBox = deleteDialogView.FindViewById<AppCompatCheckBox>(Resource.Id.editDialogCheckBox);
            // Shared by Show and Hide. The same two Animation objects are restarted on whichever
            // view changes.
            growAnimation = AnimationUtils.LoadAnimation(this, Resource.Animation.overshoot_grow);
            shrinkAnimation = AnimationUtils.LoadAnimation(this, Resource.Animation.overshoot_shrink);

            // Binds the native ad view's child views so PopulateNativeAdView can fill the
            // headline, body, icon, rating, store and advertiser.
            adView = FindViewById<UnifiedNativeAdView>(Resource.Id.ad);
            adView.HeadlineView = adView.FindViewById(Resource.Id.ad_headline);
            adView.BodyView = adView.FindViewById(Resource.Id.ad_body);
            adView.CallToActionView = adView.FindViewById(Resource.Id.ad_call_to_action);
            adView.IconView = adView.FindViewById(Resource.Id.ad_app_icon);
            // Clips the icon to its background's outline, so a rounded background also rounds the
            // icon.
            adView.IconView.ClipToOutline = true;
            adView.StarRatingView = adView.FindViewById(Resource.Id.ad_stars);
            adView.StoreView = adView.FindViewById(Resource.Id.ad_store);
            adView.AdvertiserView = adView.FindViewById(Resource.Id.ad_advertiser);

            // The app-wide ad manager's event holds a delegate to this activity. OnDestroy removes
            // it so a destroyed activity is not called back.
            if (App.DetailsAdManager != null)
            {
                App.DetailsAdManager.NativeAdLoaded += AdmobManagerOnNativeAdLoaded;
            }
        }

        /// <summary>
        /// Runs on every resume, so changes made elsewhere show up on return. Ads are requested
        /// only when the ad-free product is not purchased, and ad errors are logged without
        /// affecting the screen.
        /// </summary>
        protected override async void OnResume()
        {
            base.OnResume();

            await StartupSafeAsync();

            if (!BillingManager.IsPurchased("ad_free_version"))
            {
                try
                {
                    App.DetailsAdManager?.LoadAds(App.PreferencesManager.PersonalizedAds);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }
            }
        }

        protected override void OnStart()
        {
            base.OnStart();

            // The connection object is created once and reused across start/stop cycles. Binding
            // happens on every start, and AutoCreate starts the service if it is not running.
            if (serviceConnection == null)
            {
                serviceConnection = new TorrentDownloadServiceConnection();
                serviceConnection.ConnectionChanged += ServiceConnectionOnConnectionChanged;
            }
            BindService(new Intent(this, typeof(TorrentDownloadService)),
                        serviceConnection,
                        Bind.AutoCreate);

            // The receiver object is reused, but its handler is attached here and detached in
            // OnStop, so it never fires twice for one broadcast.
            if (downloadServiceReceiver == null)
            {
                downloadServiceReceiver = new DownloadServiceReceiver();
            }
            downloadServiceReceiver.Started += DownloadServiceReceiverOnStarted;
            // Listens for the download service's started broadcast so polling begins as soon as a
            // download is launched.
            RegisterReceiver(downloadServiceReceiver, new IntentFilter("com.android.babel.DownloadServiceReceiver.Started"));
        }

        protected override void OnStop()
        {
            // Polling stops first, so UpdateActionButtons does not run against a connection that
            // is about to be unbound.
            timeframeJob.Stop();

            downloadServiceReceiver.Started -= DownloadServiceReceiverOnStarted;
            UnregisterReceiver(downloadServiceReceiver);
            UnbindService(serviceConnection);

            base.OnStop();
        }

        protected override void OnDestroy()
        {
            if (App.DetailsAdManager != null)
            {
                App.DetailsAdManager.NativeAdLoaded -= AdmobManagerOnNativeAdLoaded;
            }

            base.OnDestroy();
        }

        /// <summary>
        /// Any result other than OK, including a cancelled activity, is ignored. The handler is
        /// async void, so exceptions are logged here rather than thrown back into the platform.
        /// </summary>
        protected override async void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);

            if (resultCode != Result.Ok)
            {
                return;
            }

            try
            {
                if (requestCode == AUDIOBOOK_EDIT_REQUEST_CODE)
                {
                    // The metadata tool changed the book, so it is re-read from the database and
                    // the screen is redrawn.
                    this.NotifyBookChanged(audiobook.ID);
                    await StartupSafeAsync();
                }
                else if (requestCode == REQUEST_CODE_DIRECTORY_PICKER)
                {
                    // The picker returns the chosen folder, which is scanned so the book's file
                    // paths can be moved there.
                    var directory = data.GetStringExtra("directory");
                    await MatchFilesNewLocation(directory);
                }
                else if (requestCode == AUDIOBOOK_MERGE_REQUEST_CODE)
                {
                    // The target is removed from the merged IDs so only the books folded into it
                    // are broadcast as deleted. For example, merged [A, B, C] with target B
                    // broadcasts [A, C].
                    var targetId = data.GetStringExtra("AUDIOBOOK_MERGED_RESULT_ID");
                    var deletedIds = data.GetStringArrayExtra("AUDIOBOOK_MERGED_IDS").Where(id => id != targetId).ToArray();
                    this.NotifyBookMerged(Guid.Parse(targetId));

                    // The same library broadcast action is used for deletes and file deletes. Only
                    // the extra key tells them apart.
                    var intent = new Intent("com.android.babel.01D78C3F015742BFA40CEC608EF15454");
                    intent.PutExtra(LibraryReceiver.DeletedAction, deletedIds);
                    SendBroadcast(intent);

                    await StartupSafeAsync();
                }
                else if (requestCode == AUDIOBOOK_SPLIT_REQUEST_CODE)
                {
                    // After a split, the book is announced as split and the screen reloads from
                    // the database.
                    this.NotifyBookSplit(audiobook.ID);
                    await StartupSafeAsync();
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// Compares the sheet's slide offset with the share of the screen below the play button's
        /// top. With a 1920 px screen, Bottom 1700 and Height 150, the threshold is
        /// (1920-1700-150)/1920, about 0.036. Beyond that offset the buttons and the progress card
        /// shrink away; below it UpdateActionButtons picks which one to show, with animation.
        /// </summary>
        protected override void BottomSheetCallbackOnSlide(object sender, float f)
        {
            base.BottomSheetCallbackOnSlide(sender, f);

            showActionButtons = f < (displayHeightPixels - playActionButton.Bottom - playActionButton.Height) / displayHeightPixels;
            if (showActionButtons)
            {
                UpdateActionButtons(true);
            }
            else
            {
                Hide(playActionButton, true);
                Hide(downloadActionButton, true);
                Hide(progressBarContainer, true);
            }
        }

        /// <summary>
        /// Wraps Startup so any exception, such as Guid.Parse rejecting a missing or malformed ID,
        /// is logged instead of escaping into async void callers.
        /// </summary>
        private async Task StartupSafeAsync()
        {
            try
            {
                await Startup();
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// Loads the book and does the file checks, size formatting, cover lookup and series query
        /// on the calling context. Every view change is then made in one UI-thread block.
        /// </summary>
        private async Task Startup()
        {
            var audiobookID = Intent.GetStringExtra(AUDIOBOOK_ID);
            audiobook = await database.GetAudiobook(Guid.Parse(audiobookID));
            var isFromTorrent = audiobook.IsFromTorrent();
            // True when at least one of the book's files exists, even if others are missing.
            var areFilesExist = audiobook.Files.Any(f => System.IO.File.Exists(f.Uri));
            var isOnSdCard = audiobook.IsOnSdCard();
            var (formattedSize, formattedUnit) = this.FormatBytes(audiobook.Size);
            // Sizes above 100 lose their fraction, and the "0.#" format keeps at most one decimal.
            // 45.67 prints as "45.7", while 123.7 becomes 123 and prints as "123".
            if (formattedSize > 100)
            {
                formattedSize = (int)formattedSize;
            }
            var audiobookSize = $"{formattedSize:0.#} {formattedUnit}";

            var coverPath = CoverStorageManager.Instance.GetPath(audiobook.ID);
            var coverExists = System.IO.File.Exists(coverPath);

            // Called once the audiobook field is set. Until then UpdateActionButtons returns
            // without doing anything.
            UpdateActionButtons();

            // Keeps only the series whose member IDs include this book. An empty result hides the
            // series section below.
            List<ILibraryItem> libraryItems = (await database.GetAudiobookSeriesViews())
                .Where(s => s.Audiobooks.Any(id => id == audiobook.ID))
                .Cast<ILibraryItem>()
                .ToList();

            var bookInfo = "";
            // DateTime.MinValue means no date, so the year is dropped. Otherwise the line reads
            // "2015 • <duration> • 45.7 MB".
            if (audiobook.Date != DateTime.MinValue)
            {
                bookInfo += $"{audiobook.Date.Year} • ";
            }
            bookInfo += $"{audiobook.Duration.ToDurationString(this)} • " +
                        $"{audiobookSize}";

            RunOnUiThread(() =>
            {
                title.Text = audiobook.Title;
                author.Text = audiobook.Author;
                narratedBy.Text = $"{GetString(Resource.String.audiobook_narrated_by)} {audiobook.Reader}";
                dateAndDuration.Text = bookInfo;
                lyrics.Text = audiobook.Lyrics;

                magnet.Visibility = string.IsNullOrEmpty(audiobook.InfoHash) ? ViewStates.Gone : ViewStates.Visible;
                author.Visibility = string.IsNullOrEmpty(audiobook.Author) ? ViewStates.Gone : ViewStates.Visible;
                narratedBy.Visibility = string.IsNullOrEmpty(audiobook.Reader) ? ViewStates.Gone : ViewStates.Visible;
                lyrics.Visibility = string.IsNullOrEmpty(audiobook.Lyrics) ? ViewStates.Gone : ViewStates.Visible;

                seriesList.Visibility = libraryItems.Any() ? ViewStates.Visible : ViewStates.Gone;
                adapter.Items = libraryItems;
                adapter.NotifyDataSetChanged();

                // The branch order matters. With no files present the box is unchecked and
                // disabled, even for a torrent book. Torrent books are forced checked, because
                // DeleteAudiobook deletes their files anyway. SD-card books cannot remove files.
                // Only local, existing files leave the choice to the user.
                if (!areFilesExist)
                {
                    removeFilesCheckBox.Checked = false;
                    removeFilesCheckBox.Enabled = false;
                }
                else if (isFromTorrent)
                {
                    removeFilesCheckBox.Checked = true;
                    removeFilesCheckBox.Enabled = false;
                }
                else if (isOnSdCard)
                {
                    removeFilesCheckBox.Checked = false;
                    removeFilesCheckBox.Enabled = false;
                }
                else
                {
                    removeFilesCheckBox.Checked = false;
                    removeFilesCheckBox.Enabled = true;
                }

                // Built once and reused, because deleteDialogView can have only one parent.
                // Confirming runs DeleteAudiobook.
                if (deleteDialog == null)
                {
                    deleteDialog = (new AlertDialog.Builder(this))
                        .SetTitle(Resource.String.dialog_audiobook_delete_title)
                        .SetMessage(Resource.String.dialog_audiobook_delete)
                        .SetView(deleteDialogView)
                        .SetPositiveButton(Resource.String.yes, async (sender, args) => { await DeleteAudiobook(); })
                        .SetNegativeButton(Resource.String.no, (sender, args) => { })
                        .Create();
                }

                if (coverExists)
                {
                    // Caches the decoded resource on disk. The listener set here calls
                    // OnResourceReady, which hides the empty placeholder and tints the background.
                    var glideOptions = new RequestOptions()
                        .LastModifiedSignature(coverPath)
                        .InvokeDiskCacheStrategy(DiskCacheStrategy.Resource);
                    Glide.With(ApplicationContext)
                         .Load(coverPath)
                         .Listener(this)
                         .Apply(glideOptions)
                         .Into(art);
                }
                else
                {
                    // With no cover file, the image and background are cleared and the view is
                    // hidden below.
                    art.SetImageBitmap(null);
                    art.SetBackgroundColor(Color.Transparent);
                }

                art.Visibility = coverExists ? ViewStates.Visible : ViewStates.Gone;

                ShowAds();
                // Runs after the views are filled, so it also ends the progress shown during a
                // file relocation.
                HideProgress();
            });
        }

        /// <summary>
        /// Shows the native ad only when one is loaded and the ad-free product is not purchased;
        /// otherwise the ad view is removed from the layout. It is called after each load and
        /// whenever a new ad arrives.
        /// </summary>
        private void ShowAds()
        {
            try
            {
                var isAdFree = BillingManager.IsPurchased("ad_free_version");
                var admobAd = App.DetailsAdManager?.NativeAd;
                if (admobAd != null && !isAdFree)
                {
                    adView.Visibility = ViewStates.Visible;
                    LibraryAdapter.PopulateNativeAdView(admobAd, adView);
                }
                else
                {
                    adView.Visibility = ViewStates.Gone;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        private void ServiceConnectionOnConnectionChanged(object sender, EventArgs eventArgs)
        {
            // Polling runs only while the service is bound. A disconnect stops it so the binder is
            // not queried.
            if (serviceConnection.IsConnected)
            {
                timeframeJob.Start(UpdateActionButtons);
            }
            else
            {
                timeframeJob.Stop();
            }
        }

        private void DownloadServiceReceiverOnStarted(object o, EventArgs eventArgs)
        {
            Logger.Debug($"[DownloadServiceReceiverOnStarted]");
            // A download start restarts polling even if an earlier run stopped it because the
            // service was idle.
            timeframeJob.Start(UpdateActionButtons);
        }

        /// <summary>
        /// Parameterless overload, so the method can be passed as the job's callback. Polled
        /// updates do not animate.
        /// </summary>
        private void UpdateActionButtons()
        {
            UpdateActionButtons(false);
        }

        /// <summary>
        /// Asks the bound service for this book's torrent by info hash. It keeps the file states
        /// with priority above zero whose original path ends one of the book's file paths;
        /// "Book/01.mp3" matches "/sdcard/Books/Book/01.mp3". Books without an info hash, or a
        /// disconnected service, leave the list null.
        /// </summary>
        private void UpdateActionButtons(bool animate)
        {
            Logger.Debug($"[UpdateActionButtons] start");

            if (audiobook == null)
            {
                return;
            }

            List<TorrentFileModel> downloadingFiles = null;

            var isServiceConnected = serviceConnection != null && serviceConnection.IsConnected;
            if (isServiceConnected && !string.IsNullOrEmpty(audiobook.InfoHash))
            {
                torrentModel = serviceConnection.Binder.GetTorrent(audiobook.InfoHash);
                if (torrentModel != null)
                {
                    var filePaths = audiobook.Files.Select(f => f.Uri).ToArray();

                    downloadingFiles = torrentModel.FileStates?
                                                   .Where(s => s.Priority > 0 && filePaths.Any(p => p.EndsWith(s.OrigPath)))
                                                   .ToList();
                }
            }

            UpdateActionButtons(downloadingFiles, animate);

            // Once the service reports no activity, polling stops; a later download-started
            // broadcast restarts it.
            if (isServiceConnected && !serviceConnection.Binder.IsActive)
            {
                Logger.Debug($"[UpdateActionButtons] Stop");
                timeframeJob.Stop();
            }
        }

        /// <summary>
        /// Picks one of three displays. A download under 100 percent shows the progress card. A
        /// finished download or none at all shows play if the files are on disk and download
        /// otherwise. Any view made visible is hidden again while showActionButtons is false.
        /// </summary>
        private void UpdateActionButtons(List<TorrentFileModel> downloadingFiles, bool animate)
        {
            if (downloadingFiles != null && downloadingFiles.Any())
            {
                var isNotDownloaded = downloadingFiles.Any(s => s.ProgressPercent < 100);
                if (isNotDownloaded)
                {
                    // Progress is weighted by size across the selected files. Sizes 100 and 300
                    // with progress 100 and 150 give 250/400 = 62.5, shown as 62 and "62%".
                    var totalSize = downloadingFiles.Sum(s => s.Size);
                    var totalProgress = downloadingFiles.Sum(s => s.Progress);

                    var totalProgressPercent = totalProgress / (double) totalSize * 100;

                    Logger.Debug($"[UpdateActionButtons] Downloading {torrentModel.Status?.State} {(int) totalProgressPercent}");

                    RunOnUiThread(() =>
                    {
                        Hide(playActionButton);
                        Hide(downloadActionButton);
                        if (showActionButtons)
                        {
                            Show(progressBarContainer, animate);
                        }
                        else
                        {
                            Hide(progressBarContainer);
                        }
                        progressBar.Progress = (int)totalProgressPercent;
                        // Any torrent state other than Downloading, including a missing status,
                        // turns the bar indeterminate.
                        progressBar.Indeterminate = torrentModel.Status?.State != TorrentStateModel.Downloading;
                        progressValue.Text = $"{(int) totalProgressPercent}%";
                    });
                }
                else
                {
                    var areFilesOnDisk = audiobook.AreFilesOnDisk();
                    RunOnUiThread(() =>
                    {
                        Hide(progressBarContainer);
                        // The button that does not apply is always hidden first, so play and
                        // download are never visible together.
                        Hide(areFilesOnDisk ? downloadActionButton : playActionButton);
                        if (showActionButtons)
                        {
                            Show(areFilesOnDisk ? playActionButton : downloadActionButton, animate);
                        }
                        else
                        {
                            Hide(areFilesOnDisk ? playActionButton : downloadActionButton);
                        }
                    });
                }
            }
            else
            {
                var areFilesOnDisk = audiobook.AreFilesOnDisk();
                RunOnUiThread(() =>
                {
                    Hide(progressBarContainer);
                    Hide(areFilesOnDisk ? downloadActionButton : playActionButton);
                    if (showActionButtons)
                    {
                        Show(areFilesOnDisk ? playActionButton : downloadActionButton, animate);
                    }
                    else
                    {
                        Hide(areFilesOnDisk ? playActionButton : downloadActionButton);
                    }
                });
            }
        }

        /// <summary>
        /// Uses Invisible rather than Gone, so the layout keeps its place. The early return stops
        /// the shrink animation from replaying on every polling tick for a view that is already
        /// hidden.
        /// </summary>
        private void Hide(View view, bool animate = false)
        {
            if (view.Visibility == ViewStates.Invisible)
            {
                return;
            }

            if (animate)
            {
                view.StartAnimation(shrinkAnimation);
            }

            view.Visibility = ViewStates.Invisible;
        }

        /// <summary>
        /// The counterpart of Hide. The grow animation plays only when the view actually changes to
        /// visible.
        /// </summary>
        private void Show(View view, bool animate = false)
        {
            if (view.Visibility == ViewStates.Visible)
            {
                return;
            }

            if (animate)
            {
                view.StartAnimation(growAnimation);
            }

            view.Visibility = ViewStates.Visible;
        }

        /// <summary>
        /// Returning false lets Glide carry on with its normal failure handling. The empty
        /// placeholder stays visible.
        /// </summary>
        public bool OnLoadFailed(GlideException p0, Java.Lang.Object p1, ITarget p2, bool p3)
        {
            return false;
        }

        /// <summary>
        /// Hides the empty placeholder. For bitmaps, it computes the palette off the UI thread and
        /// paints the dominant color behind the cover, or transparent if there is none. Returning
        /// false lets Glide still put the image into the view.
        /// </summary>
        public bool OnResourceReady(Java.Lang.Object result, Java.Lang.Object p1, ITarget p2, Com.Bumptech.Glide.Load.DataSource p3, bool p4)
        {
            artEmpty.Visibility = ViewStates.Gone;

            if (result is BitmapDrawable bitmap)
            {
                Task.Run(() =>
                {
                    try
                    {
                        var palette = Palette.From(bitmap.Bitmap).ClearFilters().Generate();
                        var artBackgroundColor = palette.DominantSwatch == null ? Color.Transparent : new Color(palette.DominantSwatch.Rgb);
                        RunOnUiThread(() =>
                        {
                            art.SetBackgroundColor(artBackgroundColor);
                        });
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex);
                    }
                }).ConfigureAwait(false);
            }
            return false;
        }

        /// <summary>
        /// Plays only when storage permission is already held. Otherwise the permission result with
        /// REQUEST_CODE_PERMISSIONS starts playback. Play runs on a pool thread.
        /// </summary>
        private async void PlayActionButtonOnClick(object sender, EventArgs eventArgs)
        {
            if (this.CheckStoragePermissions(REQUEST_CODE_PERMISSIONS))
            {
                await System.Threading.Tasks.Task.Run(() => AudiobookPlayerFragment.Play(audiobook.ID));
            }
        }

        /// <summary>
        /// A book with no info hash cannot be re-downloaded, so the user is offered to locate its
        /// files instead. While the move lock is held, downloading is refused with a message.
        /// Otherwise the download starts off the UI thread.
        /// </summary>
        private async void DownloadActionButtonOnClick(object sender, EventArgs eventArgs)
        {
            if (string.IsNullOrEmpty(audiobook.InfoHash))
            {
                ShowMatchFilesDialog();
            }
            else if (SyncStorageContext.Instance.IsMoveLockHeld)
            {
                new AlertDialog.Builder(this)
                    .SetMessage(Resource.String.downloading_locked)
                    .SetPositiveButton(Resource.String.action_ok, (s, o) => { })
                    .Create()
                    .Show();
                return;
            }
            else
            {
                await System.Threading.Tasks.Task.Run(() => DownloadTorrent());
            }
        }

        private void ProgressBarContainerOnClick(object o, EventArgs eventArgs)
        {
            ConfirmationDialogs.Show(this, Resource.String.dialog_cancel_download_title, Resource.String.dialog_cancel_download, null, CancelDownload);
        }

        /// <summary>
        /// Needs the torrent's metadata to know its files. It sets priority 0 on every torrent file
        /// that matches one of the book's paths, and UpdateActionButtons then no longer counts
        /// them, since it keeps only priorities above zero.
        /// </summary>
        private void CancelDownload()
        {
            if (audiobook == null)
            {
                return;
            }

            if (torrentModel == null || !torrentModel.HasMetadata)
            {
                return;
            }

            var priorities = new Dictionary<int, int>();

            var filePaths = audiobook.Files.Select(f => f.Uri);

            var downloadingFiles = torrentModel.FileStates?
                                               .Where(s => filePaths.Any(p => p.EndsWith(s.OrigPath)))
                                               .ToList();

            foreach (var file in downloadingFiles)
            {
                priorities.Add(file.Index, 0);
            }

            serviceConnection.Binder.SetPriorities(torrentModel.InfoHash, priorities);
        }

        /// <summary>
        /// Prefers the stored .torrent file and passes the book's paths so only those files are
        /// fetched. Without that file, it falls back to a magnet URI built from the info hash,
        /// which carries no file selection, and records the fallback.
        /// </summary>
        private void DownloadTorrent()
        {
            var torrentFilePath = TorrentStorageManager.Instance.GetTorrentFilePath(audiobook.InfoHash);
            var filePaths = audiobook.Files.Select(f => f.Uri).ToArray();
            RunOnUiThread(() =>
            {
                var intent = new Intent(this, typeof(TorrentDownloadService));
                if (File.Exists(torrentFilePath))
                {
                    intent.PutExtra("torrent_file", torrentFilePath);
                    intent.PutExtra("torrent_files_array", filePaths);
                }
                else
                {
                    intent.PutExtra("magnet_uri", $"magnet:?xt=urn:btih:{audiobook.InfoHash}");
                    Logger.Info("Torrent file not found - used magnet");
                    Analytics.TrackEvent("Torrent file not found - used magnet");
                }
                StartService(intent);
                Toast.MakeText(ApplicationContext, Resource.String.start_download, ToastLength.Short).Show();
            });
        }

        private void AdapterOnSeriesClick(object sender, Guid id)
        {
            if (sender is View view)
            {
                // The next activity scales up from the tapped series tile's bounds.
                var activityOptionsCompat = ActivityOptionsCompat.MakeScaleUpAnimation(view, 0, 0, view.Width, view.Height);
                Bundle bundle = activityOptionsCompat.ToBundle();

                var intent = new Intent(this, typeof(AudiobookSeriesActivity));
                intent.PutExtra("AUDIOBOOK_SERIES_KEY", $"{id}");
                StartActivity(intent, bundle);
            }
        }

        private void AdmobManagerOnNativeAdLoaded(object sender, UnifiedNativeAd ad)
        {
            ShowAds();
        }

        /// <summary>
        /// The dialog cannot be dismissed without an answer. "Yes" opens the directory picker, or
        /// asks for storage permission first under the match-files code.
        /// </summary>
        private void ShowMatchFilesDialog()
        {
            new AlertDialog.Builder(this)
                .SetMessage(Resource.String.msg_audiobook_files)
                .SetCancelable(false)
                .SetPositiveButton(Resource.String.yes, (s, args) =>
                {
                    if (this.CheckStoragePermissions(REQUEST_CODE_PERMISSIONS_MATCH_FILES))
                    {
                        OpenDirectoryPicker();
                    }
                })
                .SetNegativeButton(Resource.String.no, (s, args) => { })
                .Create()
                .Show();
        }

        private void OpenDirectoryPicker()
        {
            var intent = new Intent(this, typeof(DirectoryPickerActivity));
            intent.PutExtra("TOOLBAR_SUBTITLE", GetString(Resource.String.directory_picker_audiobook_tooltip));
            StartActivityForResult(intent, REQUEST_CODE_DIRECTORY_PICKER);
        }

        /// <summary>
        /// Shows progress, then scans the chosen folder and rewrites the book's file paths on a
        /// pool thread. Afterwards it saves the book, notifies, and reloads; the reload hides the
        /// progress. On failure the progress is hidden and the exception message, which the matcher
        /// sets to a localized text, is shown as a toast.
        /// </summary>
        private async Task MatchFilesNewLocation(string path)
        {
            try
            {
                RunOnUiThread(ShowProgress);
                await Task.Run(() =>
                {
                    var files = LocalMetadataService.ScanAudiobookFiles(path);
                    MatchFilesNewLocation(files);
                });
                await database.InsertOrReplace(new List<Audiobook> {audiobook});
                this.NotifyBookChanged(audiobook.ID);
                await StartupSafeAsync();
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                RunOnUiThread(() =>
                {
                    HideProgress();
                    Toast.MakeText(this, ex.Message, ToastLength.Short).Show();
                });
            }
        }

        /// <summary>
        /// Tries matching by file name first and by relative path second. The first success stops
        /// the search. No files, or no strategy that fits, throws a user-facing message.
        /// </summary>
        private void MatchFilesNewLocation(List<string> files)
        {
            if (files == null || files.Count == 0)
            {
                throw new Exception(GetString(Resource.String.txt_files_not_found));
            }

            if (MatchFilesNewLocationByName(files))
            {
                Logger.Info("[MatchFilesNewLocationByName]");
                Analytics.TrackEvent("MatchFilesNewLocation", new Dictionary<string, string>() {{"Method", "Name"}});
                return;
            }
            if (MatchFilesNewLocationByRelativePath(files))
            {
                Logger.Info("[MatchFilesNewLocationByRelativePath]");
                Analytics.TrackEvent("MatchFilesNewLocation", new Dictionary<string, string>() { { "Method", "RelativePath" } });
                return;
            }

            throw new Exception(GetString(Resource.String.txt_error_occurred));
        }

        /// <summary>
        /// Every book file name must appear exactly once among the scanned paths before any path
        /// changes. Book files 01.mp3 and 02.mp3 match /new/01.mp3 and /new/02.mp3. If both
        /// /new/a/01.mp3 and /new/b/01.mp3 exist, the count is 2, nothing changes, and the
        /// relative-path match gets a turn.
        /// </summary>
        private bool MatchFilesNewLocationByName(IReadOnlyCollection<string> files)
        {
            var audiobookFiles = audiobook.Files.Select(f => System.IO.Path.GetFileName(f.Uri)).ToList();
            var equals = audiobookFiles.All(afn => files.Count(f => System.IO.Path.GetFileName(f) == afn) == 1);
            if (!equals)
            {
                return false;
            }

            foreach (var audiobookFile in audiobook.Files)
            {
                audiobookFile.Uri = files.First(f => System.IO.Path.GetFileName(f) == System.IO.Path.GetFileName(audiobookFile.Uri));
            }
            return true;
        }
        
        /// <summary>
        /// Removes the book's common directory from each path and requires each remainder to end
        /// exactly one scanned path. With common directory /old/Book, the remainders /CD1/01.mp3
        /// and /CD2/01.mp3 separate two files that share a name, as long as the new tree keeps CD1
        /// and CD2.
        /// </summary>
        private bool MatchFilesNewLocationByRelativePath(IReadOnlyCollection<string> files)
        {
            var paths = audiobook.Files.Select(f => f.Uri);
            var directory = DataUtils.GetCommonDirectory(paths.ToArray());
            Logger.Debug(directory);

            var newRelativePaths = audiobook.Files.Select(f => f.Uri.Replace(directory, ""));
            var equals = newRelativePaths.All(afn => files.Count(f => f.EndsWith(afn)) == 1);

            if (!equals)
            {
                return false;
            }

            foreach (var audiobookFile in audiobook.Files)
            {
                var relativePath = audiobookFile.Uri.Replace(directory, "");
                audiobookFile.Uri = files.First(f => f.EndsWith(relativePath));
            }
            return true;
        }

        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            toolbarMenu = menu;
            MenuInflater.Inflate(Resource.Menu.detail_menu, menu);
            return base.OnCreateOptionsMenu(menu);
        }

        /// <summary>
        /// Home closes the screen. The more button opens the sheet only once the book is loaded and
        /// the sheet is not already added. Send requires files on disk. Delete-files requires files
        /// on disk and either a torrent book or one that is not on the SD card. Every item still
        /// reaches the base handler.
        /// </summary>
        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            try
            {
                if (item.ItemId == global::Android.Resource.Id.Home)
                {
                    Finish();
                }
                else if (item.ItemId == Resource.Id.action_more
                    && !menuBottomSheet.IsAdded
                    && audiobook != null)
                {
                    var isFromTorrent = audiobook.IsFromTorrent();
                    var areFilesOnDisk = audiobook.AreFilesOnDisk();
                    var isOnSdCard = audiobook.IsOnSdCard();

                    menuBottomSheet.SetVisible(Resource.Id.action_send, areFilesOnDisk);
                    menuBottomSheet.SetVisible(Resource.Id.action_delete_files, areFilesOnDisk && (isFromTorrent || !isOnSdCard));

                    menuBottomSheet.Show(SupportFragmentManager, menuBottomSheet.Tag);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            return base.OnOptionsItemSelected(item);
        }

        /// <summary>
        /// Dispatches on the clicked item's view ID. Edit, merge and split open activities whose OK
        /// results reload this screen. Delete opens the dialog built in Startup. Delete-files asks
        /// for confirmation and then deletes on a pool thread.
        /// </summary>
        private async void MenuBottomSheetOnClick(object sender, EventArgs e)
        {
            if (!(sender is View menuItem))
            {
                return;
            }

            if (menuItem.Id == Resource.Id.action_edit_metadata)
            {
                var intent = new Intent(ApplicationContext, typeof(MetadataToolActivity));
                intent.PutExtra(AUDIOBOOK_ID, audiobook.ID.ToString() ?? "");
                StartActivityForResult(intent, AUDIOBOOK_EDIT_REQUEST_CODE);
            }
            else if (menuItem.Id == Resource.Id.action_add_to_series)
            {
                await AddToSeries();
            }
            else if (menuItem.Id == Resource.Id.action_delete)
            {
                deleteDialog.Show();
            }
            else if (menuItem.Id == Resource.Id.action_delete_files)
            {
                ConfirmationDialogs.Show(this, Resource.String.action_delete_files, Resource.String.dialog_audiobook_delete_only_files, null, () =>
                {
                    Task.Run(() => DeleteAudiobookFiles());
                });
            }
            else if (menuItem.Id == Resource.Id.action_send)
            {
                await SendFiles();
            }
            else if (menuItem.Id == Resource.Id.action_merge)
            {
                var intent = new Intent(ApplicationContext, typeof(MergeBooksActivity));
                intent.PutExtra(AUDIOBOOK_ID, audiobook.ID.ToString() ?? "");
                StartActivityForResult(intent, AUDIOBOOK_MERGE_REQUEST_CODE);
            }
            else if (menuItem.Id == Resource.Id.action_split)
            {
                var intent = new Intent(ApplicationContext, typeof(SplitBookActivity));
                intent.PutExtra(AUDIOBOOK_ID, audiobook.ID.ToString() ?? "");
                StartActivityForResult(intent, AUDIOBOOK_SPLIT_REQUEST_CODE);
            }
        }

        /// <summary>
        /// Storage permission is asked for only when the user chose to remove non-torrent files. If
        /// the request shows a prompt, this returns and the permission result calls it again.
        /// Torrent books always lose their files. The database delete and cover removal are retried
        /// up to seven more times, so at most eight attempts, with each failure logged; file
        /// deletion sits outside the retry.
        /// </summary>
        private async Task DeleteAudiobook()
        {
            var retryPolicy = Policy.Handle<Exception>().RetryAsync(7,
                                                                    (exception, retryCount) =>
                                                                    {
                                                                        Logger.Error(exception, $"ERROR retryCount={retryCount}");
                                                                    });

            try
            {
                var isFromTorrent = audiobook.IsFromTorrent();
                if (removeFilesCheckBox.Checked && !isFromTorrent &&
                    !this.CheckStoragePermissions(LibraryDetailsActivity.REQUEST_CODE_PERMISSIONS_DELETE))
                {
                    return;
                }

                if (removeFilesCheckBox.Checked || isFromTorrent)
                {
                    DeleteFiles();
                }
                await retryPolicy.ExecuteAsync(async () =>
                {
                    await database.DeleteAsync(audiobook, true);
                    CoverStorageManager.Instance.Remove(audiobook.ID);
                });

                Analytics.TrackEvent("Audiobook deleted", new Dictionary<string, string>()
                {
                    {"RemoveFiles", $"{removeFilesCheckBox.Checked}"},
                    {"IsFromTorrent", $"{isFromTorrent}"},
                });

                // Closes the screen and broadcasts the deleted ID so library lists can drop the
                // book.
                RunOnUiThread(() =>
                {
                    Toast.MakeText(this, Resource.String.audiobook_deleted, ToastLength.Short).Show();
                    Finish();

                    var intent = new Intent("com.android.babel.01D78C3F015742BFA40CEC608EF15454");
                    intent.PutExtra(LibraryReceiver.DeletedAction, new string[] {$"{audiobook.ID}"});
                    SendBroadcast(intent);
                });
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                RunOnUiThread(() =>
                {
                    HideProgress();
                    // The error popup's retry runs the whole delete again, including the
                    // permission check and the file deletion.
                    ErrorPopupFactory.ShowGeneralAppError(this, ex, null, async () => await DeleteAudiobook());
                });
            }
        }

        /// <summary>
        /// Runs on a pool thread. Once the files are gone, it swaps play for download, disables the
        /// optional submenu group and broadcasts the file-deleted ID. A failure offers a retry of
        /// the same method.
        /// </summary>
        private void DeleteAudiobookFiles()
        {
            try
            {
                DeleteFiles();
                
                RunOnUiThread(() =>
                {
                    playActionButton.Visibility = ViewStates.Invisible;
                    downloadActionButton.Visibility = ViewStates.Visible;
                    toolbarMenu.SetGroupEnabled(Resource.Id.optionalSubMenu, false);

                    Toast.MakeText(this, Resource.String.msg_audiobook_deleted_files, ToastLength.Short).Show();

                    var intent = new Intent("com.android.babel.01D78C3F015742BFA40CEC608EF15454");
                    intent.PutExtra(LibraryReceiver.FileDeletedAction, new[] {$"{audiobook.ID}"});
                    SendBroadcast(intent);
                });
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                RunOnUiThread(() =>
                {
                    ErrorPopupFactory.ShowGeneralAppError(this, ex, null, () => DeleteAudiobookFiles());
                });
            }
        }

        /// <summary>
        /// Skips paths that no longer exist, so a rerun after a partial failure deletes only what
        /// is left.
        /// </summary>
        private void DeleteFiles()
        {
            foreach (var file in audiobook.Files)
            {
                if (System.IO.File.Exists(file.Uri))
                {
                    System.IO.File.Delete(file.Uri);
                }
            }
        }

        /// <summary>
        /// Builds a content URI for each file off the UI thread, then opens a chooser with one
        /// multi-file audio share. The read grant lets the receiving app open those URIs. Any
        /// failure shows an error combined with the permissions message.
        /// </summary>
        private async Task SendFiles()
        {
            try
            {
                var uris = await Task.Run(() =>
                {
                    var result = new List<IParcelable>();
                    foreach (var audiobookFile in audiobook.Files)
                    {
                        result.Add(DataUtils.GetUriForFile(this, audiobookFile.Uri));
                    }
                    return result;
                });
                var sendIntent = new Intent(Intent.ActionSendMultiple);
                sendIntent.PutParcelableArrayListExtra(Intent.ExtraStream, uris);
                sendIntent.SetType("audio/*");
                sendIntent.AddFlags(ActivityFlags.GrantReadUriPermission);

                StartActivity(Intent.CreateChooser(sendIntent, GetString(Resource.String.txt_share_files)));

                Analytics.TrackEvent("[Audiobook] Send files");
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                DataUtils.ShowToast(this, GetString(Resource.String.txt_error_occurred) + " " + GetString(Resource.String.txt_permissions_error), ToastLength.Short);
            }
        }

        /// <summary>
        /// With existing series, it opens a picker that can also branch to creating a new one. With
        /// none, it goes straight to the new-series editor.
        /// </summary>
        private async Task AddToSeries()
        {
            var audiobookSeriesViews = await database.GetAudiobookSeriesViewsNoRelations();
            if (audiobookSeriesViews.Any())
            {
                new SeriesSelectDialogFragment.Builder
                {
                    Series = audiobookSeriesViews,
                    SelectHandler = OnSelectHandler,
                    NewHandler = OnNewHandler,
                }.Create().Show(FragmentManager, typeof(SeriesEditDialogFragment).Name);
            }
            else
            {
                OnNewHandler(this, EventArgs.Empty);
            }
        }

        private void OnNewHandler(object o, EventArgs eventArgs)
        {
            new SeriesEditDialogFragment.Builder
            {
                CreateHandler = OnCreateHandler,
            }.Create().Show(FragmentManager, typeof(SeriesEditDialogFragment).Name);
        }

        /// <summary>
        /// Adds this book to the chosen series, reloads so the series shelf shows it, then notifies
        /// and confirms.
        /// </summary>
        private async void OnSelectHandler(object sender, AudiobookSeriesView seriesView)
        {
            await RunSafeAsync(async () =>
            {
                await database.AddToSeriesAsync(seriesView.ID, new List<Guid>() { audiobook.ID });
                await StartupSafeAsync();
                this.NotifyBookChanged(audiobook.ID);
                DataUtils.ShowToast(this, GetString(Resource.String.msg_audiobook_added_to_series), ToastLength.Short);
            });
        }
        
        /// <summary>
        /// The new series starts with this book as its only member. It is saved, then the screen
        /// reloads, notifies and confirms.
        /// </summary>
        private async void OnCreateHandler(object sender, AudiobookSeries result)
        {
            await RunSafeAsync(async () =>
            {
                result.Audiobooks = new List<Audiobook>() { audiobook };
                await database.InsertOrReplace(result, false);
                await StartupSafeAsync();
                this.NotifyBookChanged(audiobook.ID);
                DataUtils.ShowToast(this, GetString(Resource.String.msg_audiobook_added_to_series), ToastLength.Short);
            });
        }

        /// <summary>
        /// A grant needs a non-empty result in which every permission is granted. An empty array,
        /// which comes back when the request is interrupted, counts as a denial and nothing runs.
        /// </summary>
        public override async void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            // Each action asks under its own code, so a grant goes on with the action that asked.
            var granted = grantResults.Length > 0 && grantResults.All(p => p == Permission.Granted);
            if (requestCode == REQUEST_CODE_PERMISSIONS)
            {
                if (granted)
                {
                    await Task.Run(() => AudiobookPlayerFragment.Play(audiobook.ID));
                }
            }
            else if (requestCode == REQUEST_CODE_PERMISSIONS_MATCH_FILES && granted)
            {
                OpenDirectoryPicker();
            }
            else if (requestCode == REQUEST_CODE_PERMISSIONS_DELETE && granted)
            {
                await DeleteAudiobook();
            }
        }
    }
}
