/*
 * Shows the details screen for one audiobook, whose ID comes from the fragment arguments under
 * AUDIOBOOK_ID_KEY. OnViewCreated binds the views and subscribes the fragment to four live data
 * sources: the library, the set of on-device IDs, the torrent list and the playback state.
 * OnChanged receives every update and routes it by the type of the wrapped payload. A library
 * update reloads the book from the database in HandleData, which stores it in the shared audiobook
 * field and then refreshes the text, the indicators and the series shelf. The toolbar, the
 * floating buttons and the bottom sheet menu then act on that stored book, and OnDestroyView
 * unhooks the handlers and clears the cached state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.CardView.Widget;
using AndroidX.ConstraintLayout.Widget;
using AndroidX.Core.Content;
using AndroidX.Fragment.App;
using AndroidX.Lifecycle;
using AndroidX.RecyclerView.Widget;
using Bumptech.Glide;
using Bumptech.Glide.Load;
using Bumptech.Glide.Load.Engine;
using Bumptech.Glide.Request;
using Bumptech.Glide.Request.Target;
using Google.Android.Material.FloatingActionButton;
using Java.Lang;
using Microsoft.AppCenter.Analytics;
using NLog;
using Babel.Android.Models;
using Babel.Android.Services;
using Babel.Android.Services.Receivers;
using Babel.Android.Utils;
using Babel.Android.Utils.Permissions;
using Babel.Android.Utils.Playback;
using Babel.Android.Utils.Storage;
using Babel.Android.Utils.Torrents;
using Babel.Android.ViewModels;
using Babel.Android.Views;
using Babel.Android.Views.Adapters;
using Babel.Android.Views.Dialogs;
using AlertDialog = AndroidX.AppCompat.App.AlertDialog;
using Exception = System.Exception;
using Fragment = AndroidX.Fragment.App.Fragment;
using Math = System.Math;
using Object = Java.Lang.Object;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;

namespace Babel.Android.Activities.Fragments
{
    /// <summary>
    /// Fragment that also serves as the Glide request listener for the cover, as the observer for
    /// every live data source, and as a named back stack entry.
    /// </summary>
    public class DetailsFragment : Fragment, IRequestListener, IObserver, IBackStackFragment
    {
        #region Properties
        // IBackStackFragment
        public string BackStackName => Arguments.GetString(AUDIOBOOK_ID_KEY);

        #endregion

        #region Fragment

        /// <summary>
        /// The layout is inflated with attachToRoot set to false, because the fragment manager adds
        /// the returned view to the container itself.
        /// </summary>
        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            Logger.Debug("OnCreateView");

            // Inflate the layout for this fragment
            return inflater.Inflate(Resource.Layout.item_details_layout, container, false);
        }

        /// <summary>
        /// Binds every view and handler first and observes live data last, so OnChanged never runs
        /// against unbound fields.
        /// </summary>
        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);

            toolbar = View.FindViewById<Toolbar>(Resource.Id.toolbar);
            // The title is cleared so the toolbar shows only the navigation icon and the menu.
            toolbar.Title = "";
            toolbar.InflateMenu(Resource.Menu.item_details);
            toolbar.SetNavigationIcon(Resource.Drawable.ic_arrow_back_black_24dp);
            toolbar.MenuItemClick += ToolbarOnMenuItemClick;
            toolbar.NavigationClick += ToolbarOnNavigationClick;

            magnet = View.FindViewById<ImageView>(Resource.Id.magnet);
            finished = View.FindViewById<ImageView>(Resource.Id.finished);
            art = View.FindViewById<ImageView>(Resource.Id.art);
            artEmpty = View.FindViewById(Resource.Id.art_empty);
            title = View.FindViewById<TextView>(Resource.Id.title);
            author = View.FindViewById<TextView>(Resource.Id.author);
            narratedBy = View.FindViewById<TextView>(Resource.Id.narratedBy);
            dateAndDuration = View.FindViewById<TextView>(Resource.Id.dateAndDuration);
            lyrics = View.FindViewById<TextView>(Resource.Id.lyrics);
            seriesList = View.FindViewById<View>(Resource.Id.seriesList);
            progressValue = View.FindViewById<TextView>(Resource.Id.progressValue);
            progressBar = View.FindViewById<ProgressBar>(Resource.Id.progressBar);
            progressBarContainer = View.FindViewById<CardView>(Resource.Id.progressBarContainer);
            progressBarContainer.Click += ProgressBarContainerOnClick;
            playActionButton = View.FindViewById<FloatingActionButton>(Resource.Id.action_play);
            downloadActionButton = View.FindViewById<FloatingActionButton>(Resource.Id.action_download);
            playActionButton.Click += PlayActionButtonOnClick;
            downloadActionButton.Click += DownloadActionButtonOnClick;

            // Caps the cover height at the smaller of the screen width and half the screen height.
            // On a 1080x2340 screen this is min(1080, 1170) = 1080. The art and its empty
            // placeholder get the same cap.
            var maxDimen = Math.Min(Resources.DisplayMetrics.WidthPixels, Resources.DisplayMetrics.HeightPixels / 2);
            ((ConstraintLayout.LayoutParams)art.LayoutParameters).MatchConstraintMaxHeight = maxDimen;
            ((ConstraintLayout.LayoutParams)artEmpty.LayoutParameters).MatchConstraintMaxHeight = maxDimen;

            recyclerView = View.FindViewById<RecyclerView>(Resource.Id.recyclerView);
            // Horizontal shelf that lists the series containing this book. Its items are filled
            // later by HandleData.
            var layoutManager = new CustomLinearLayoutManager(Activity, LinearLayoutManager.Horizontal, false)
            {
                IsHorizontalScrollEnabled = true,
                InitialPrefetchItemCount = 4
            };
            adapter = new LibraryShelfAdapter();
            adapter.SeriesClick += AdapterOnSeriesClick;

            recyclerView.NestedScrollingEnabled = false;
            recyclerView.SetLayoutManager(layoutManager);
            recyclerView.SetAdapter(adapter);

            // The dialogs and the sheet are created once per view and reused, which is why each
            // Show call is guarded by an IsAdded check.
            markAsDialog = new MarkAsDialog();
            menuBottomSheet = new MenuBottomSheet(
                Resource.Layout.dialog_menu_audiobook_children,
                new[]
                {
                    Resource.Id.transcription,
                    Resource.Id.split,
                    Resource.Id.merge,
                    Resource.Id.share,
                    Resource.Id.delete,
                    Resource.Id.delete_files,
                    Resource.Id.series_select,
                    Resource.Id.download_info,
                    Resource.Id.mark_as
                });
            menuBottomSheet.Click += MenuBottomSheetOnClick;
            // The download info entry is hidden for good here. The share and delete_files entries
            // are toggled each time the sheet opens, in ToolbarOnMenuItemClick.
            menuBottomSheet.SetVisible(Resource.Id.download_info, false);
            
            // The share dialog gets its own Bundle that carries only the audiobook ID.
            var bundle = new Bundle();
            bundle.PutString(AUDIOBOOK_ID_KEY, Arguments.GetString(AUDIOBOOK_ID_KEY));
            audiobookShareDialog = new AudiobookShareDialog { Arguments = bundle };

            // The ViewModel is scoped to the activity, so this screen sees the same library data
            // as the other fragments of that activity.
            libraryViewModel = new ViewModelProvider(Activity).Get(Class.FromType(typeof(LibraryViewModel))) as LibraryViewModel;
            libraryViewModel?.Library.Observe(ViewLifecycleOwner, this);
            libraryViewModel?.OnDevice.Observe(ViewLifecycleOwner, this);
            // The service live data are static. Because they are observed with ViewLifecycleOwner,
            // the subscriptions end when this view is destroyed.
            TorrentDownloadService.TorrentLiveData.Observe(ViewLifecycleOwner, this);
            BackgroundAudioService.PlaybackState.Observe(ViewLifecycleOwner, this);
        }

        public override void OnResume()
        {
            base.OnResume();

            // Records one analytics event per resume, tagged with the concrete fragment class
            // name.
            Analytics.TrackEvent("Fragment", new Dictionary<string, string>
            {
                { "OnResume", GetType().Name }
            });
        }

        public override void OnDestroyView()
        {
            Logger.Debug("OnDestroyView");

            // Removes every handler added in OnViewCreated, so a recreated view does not stack a
            // second set of subscriptions onto objects that are still alive.
            toolbar.MenuItemClick -= ToolbarOnMenuItemClick;
            toolbar.NavigationClick -= ToolbarOnNavigationClick;
            progressBarContainer.Click -= ProgressBarContainerOnClick;
            playActionButton.Click -= PlayActionButtonOnClick;
            downloadActionButton.Click -= DownloadActionButtonOnClick;
            menuBottomSheet.Click -= MenuBottomSheetOnClick;
            adapter.SeriesClick -= AdapterOnSeriesClick;
            
            // Clearing these makes UpdateIndicators and the menu handler do nothing until fresh
            // data arrives for a recreated view.
            isOnDevice = null;
            audiobook = null;
            (Activity as IHolderActivity)?.HideProgress();

            base.OnDestroyView();
        }

        public override void OnActivityResult(int requestCode, int resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);

            // Only the directory picker result is handled here. Cancelled results and other
            // request codes are ignored.
            if (resultCode == (int)Result.Ok)
            {
                switch (requestCode)
                {
                    case REQUEST_CODE_DIRECTORY_PICKER:

                        // IsAdded is checked because the result can arrive after the fragment has
                        // been detached, and ParentFragmentManager would then be unusable.
                        if (data?.Data != null && IsAdded)
                        {
                            // Passes the path component of the picked URI, not the URI itself,
                            // together with the current book.
                            var dialog = FindFilesDialogFragment.Create(audiobook, data.Data.Path);
                            dialog?.Show(ParentFragmentManager, "FindFilesDialogFragment");
                        }

                        break;
                }
            }
        }

        #endregion

        #region Events

        private void ToolbarOnMenuItemClick(object sender, Toolbar.MenuItemClickEventArgs args)
        {
            try
            {
                if (args.Item.ItemId == Resource.Id.menu_more)
                {
                    // Opens the sheet only when the book is loaded, the on-device state is known
                    // and the sheet is not already showing.
                    if (!menuBottomSheet.IsAdded && audiobook != null && isOnDevice != null && IsAdded)
                    {
                        var onDevice = isOnDevice.Value;
                        var canDelete = AudiobookStorageManager.Instance.CanDelete(audiobook);
                        var isFromTorrent = audiobook.IsFromTorrent();

                        // Share is offered only for books that are on the device and came from a
                        // torrent. Deleting files needs the book to be on the device and the
                        // storage manager to allow it.
                        menuBottomSheet.SetVisible(Resource.Id.share, onDevice && isFromTorrent);
                        menuBottomSheet.SetVisible(Resource.Id.delete_files, onDevice && canDelete);
                        menuBottomSheet.Show(ParentFragmentManager, menuBottomSheet.Tag);
                    }
                }
                else if (args.Item.ItemId == Resource.Id.menu_share)
                {
                    // The share dialog needs a loaded book and must not already be showing.
                    if (!audiobookShareDialog.IsAdded && audiobook != null && IsAdded)
                    {
                        audiobookShareDialog.Show(ParentFragmentManager, audiobookShareDialog.Tag);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }

        private void ToolbarOnNavigationClick(object sender, Toolbar.NavigationClickEventArgs e)
        {
            // The back arrow behaves like the system back button.
            Activity?.OnBackPressed();
        }

        private async void MenuBottomSheetOnClick(object sender, EventArgs args)
        {
            // The sheet reports the clicked entry as a View, and its Id selects the action, so any
            // other sender is ignored.
            if (!(sender is View view))
                return;

            try
            {
                if (view.Id == Resource.Id.transcription)
                {
                    var intent = new Intent(Application.Context, typeof(MetadataToolActivity));
                    intent.PutExtra("AUDIOBOOK_ID", $"{audiobook.ID}");
                    StartActivity(intent);
                }
                else if (view.Id == Resource.Id.mark_as)
                {
                    markAsDialog.Audiobooks = new List<AudiobookView> { audiobook };
                    markAsDialog.Show(ParentFragmentManager, "MarkAsDialog");
                }
                else if (view.Id == Resource.Id.series_select)
                {
                    var dialog = await SeriesSelectDialogFragment.Create(new List<AudiobookView> { audiobook });
                    dialog?.Show(ParentFragmentManager, "SeriesSelectDialogFragment");
                }
                else if (view.Id == Resource.Id.delete)
                {
                    // An unknown on-device state is treated as not on the device.
                    var isOnDevice = this.isOnDevice ?? false;
                    var dialog = DeleteAudiobookDialogFragment.Create(audiobook, isOnDevice);
                    dialog?.Show(ParentFragmentManager, "DeleteAudiobookDialogFragment");
                }
                else if (view.Id == Resource.Id.delete_files)
                {
                    // DeleteAudiobookFiles runs only as the confirm callback of the dialog.
                    ConfirmationDialogs.Show(Activity, Resource.String.delete_audiobook, Resource.String.delete_audiobook_message, null, DeleteAudiobookFiles);
                }
                else if (view.Id == Resource.Id.share)
                {
                    // Builds the file list on the thread pool and converts each file to an Android
                    // content URI for the share intent.
                    var files = await Task.Run(() =>
                        AudiobookStorageManager.Instance.GetAudiobookFiles(audiobook).Select(f => f.ToAndroidUri(Application.Context)).ToList());

                    var sendIntent = new Intent(Intent.ActionSendMultiple);
                    sendIntent.PutParcelableArrayListExtra(Intent.ExtraStream, files.OfType<IParcelable>().ToList());
                    sendIntent.SetType("audio/*");
                    // Lets the chosen receiving app read the shared URIs.
                    sendIntent.AddFlags(ActivityFlags.GrantReadUriPermission);
                    StartActivity(Intent.CreateChooser(sendIntent, GetString(Resource.String.share_files)));
                }
                else if (view.Id == Resource.Id.merge)
                {
                    var intent = new Intent(Application.Context, typeof(MergeBooksActivity));
                    intent.PutExtra("AUDIOBOOK_ID", $"{audiobook.ID}");
                    StartActivity(intent);
                }
                else if (view.Id == Resource.Id.split)
                {
                    var intent = new Intent(Application.Context, typeof(SplitBookActivity));
                    intent.PutExtra("AUDIOBOOK_ID", $"{audiobook.ID}");
                    StartActivity(intent);
                }
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }

        /// <summary>
        /// This is an async void callback, so every failure is caught here. Nothing above it can
        /// observe an exception.
        /// </summary>
        private async void DeleteAudiobookFiles()
        {
            try
            {
                // Kept, as the field is cleared when the view is destroyed meanwhile.
                var deleted = audiobook;
                await Task.Run(() =>
                {
                    AudiobookStorageManager.Instance.Delete(deleted);
                });

                // Activity is checked again after the await, because the fragment may have been
                // detached during the deletion.
                if (Activity == null)
                    return;

                Toast.MakeText(Activity, Resource.String.delete_saved_files_completed, ToastLength.Short).Show();
                // Tells the activity which book ID lost its files.
                Activity.NotifyFilesDeleted(new[] { deleted.ID.ToString() });
            }
            catch (Exception e)
            {
                Logger.Error(e);

                var context = Context;
                if (context == null)
                    return;

                context.ShowDefaultErrorToast();
            }
        }

        private void PlayActionButtonOnClick(object sender, EventArgs eventArgs)
        {
            // Nothing plays unless storage permission is granted. The true argument is passed
            // through to the permission helper.
            if (this.CheckStoragePermissions(true))
            {
                try
                {
                    var activity = Activity;
                    if (activity == null)
                    {
                        return;
                    }

                    // The media ID is the book GUID as a string. A failure here shows a toast that
                    // suggests checking the file integrity.
                    activity.PlayFromMediaId($"{audiobook.ID}", null);
                }
                catch (Exception e)
                {
                    Logger.Error(e);

                    var context = Context;
                    if (context == null)
                        return;

                    Babel.Android.Utils.DataUtils.ShowToast(context, GetString(Resource.String.media_player_error) + " " + GetString(Resource.String.check_files_integrity), ToastLength.Short);
                }
            }
        }

        /// <summary>
        /// Has three outcomes. A book without an info hash gets an offer to pick its folder, a held
        /// move lock shows an info dialog, and otherwise the torrent download starts on the thread
        /// pool.
        /// </summary>
        private async void DownloadActionButtonOnClick(object sender, EventArgs eventArgs)
        {
            if (Activity == null)
                return;

            if (string.IsNullOrEmpty(audiobook.InfoHash))
            {
                new AlertDialog.Builder(Activity)
                    .SetTitle(Resource.String.import_info_title)
                    .SetMessage(Resource.String.import_info_message)
                    .SetPositiveButton(Resource.String.import_info_select_path, (s, o) =>
                    {
                        // The picker result comes back through OnActivityResult under
                        // REQUEST_CODE_DIRECTORY_PICKER.
                        if (!this.CheckStoragePermissions(true))
                        {
                            return;
                        }

                        var intent = new Intent(Application.Context, typeof(DirectoryPickerActivity));
                        // ClearTop with SingleTop reuses a picker instance that is already on top
                        // instead of stacking a new one.
                        intent.SetFlags(ActivityFlags.ClearTop | ActivityFlags.SingleTop);
                        intent.PutExtra(DirectoryPickerActivity.TOOLBAR_SUBTITLE, GetString(Resource.String.import_info_select_path));
                        StartActivityForResult(intent, REQUEST_CODE_DIRECTORY_PICKER);
                    }).Create().Show();

                return;
            }

            // While storage is being moved, downloads are refused and only an info dialog is
            // shown.
            if (SyncStorageContext.Instance.IsMoveLockHeld)
            {
                new AlertDialog.Builder(Activity)
                    .SetMessage(Resource.String.action_move_info)
                    .SetPositiveButton(Resource.String.ok, (s, o) => { })
                    .Create().Show();

                return;
            }

            await Task.Run(DownloadTorrent);
        }

        /// <summary>
        /// Tapping the download progress card opens the torrent manager.
        /// </summary>
        private void ProgressBarContainerOnClick(object o, EventArgs eventArgs)
        {
            Activity?.StartActivity(new Intent(Application.Context, typeof(TorrentManagerActivity)));
        }

        /// <summary>
        /// Runs on the thread pool. It prefers a stored .torrent file together with the book's file
        /// list, and falls back to a magnet URI built from the info hash, which it logs and tracks.
        /// </summary>
        private void DownloadTorrent()
        {
            var torrentFilePath = TorrentStorageManager.Instance.GetTorrentFilePathIfExists(audiobook.InfoHash);

            var intent = new Intent(Application.Context, typeof(TorrentDownloadService));
            if (!string.IsNullOrEmpty(torrentFilePath))
            {
                intent.PutExtra("torrent_file", torrentFilePath);
                intent.PutExtra("torrent_files_array", audiobook.Files);
            }
            else
            {
                intent.PutExtra("magnet_uri", "magnet:?xt=urn:btih:" + audiobook.InfoHash);

                Logger.Info("Torrent file not found - used magnet");
                Analytics.TrackEvent("Torrent file not found - used magnet");
            }

            // The foreground service is started only while the fragment is still attached. The
            // application context is used because this code runs off the UI thread.
            if (Activity != null)
                ContextCompat.StartForegroundService(Application.Context, intent);
        }

        /// <summary>
        /// Opens the tapped series in a new SeriesFragment with its filter disabled.
        /// </summary>
        private void AdapterOnSeriesClick(object sender, Guid id)
        {
            var arguments = new Bundle();
            arguments.PutBoolean(SeriesFragment.APPLY_FILTER, false);
            arguments.PutString(SeriesFragment.SERIES_ID_KEY, $"{id}");

            (Activity as IHolderActivity)?.ShowFragment(new SeriesFragment
            {
                Arguments = arguments
            });
        }

        /// <summary>
        /// Single observer for all four live data sources, which it tells apart by the type of the
        /// wrapped payload. Null payloads are ignored.
        /// </summary>
        public async void OnChanged(Object data)
        {
            if (data == null)
                return;

            if (data is JavaObjectWrapper<LibraryResult> result)
            {
                // Each new library result cancels the previous load, so only the newest HandleData
                // call applies its results.
                handleDataTokenSource?.Cancel();
                handleDataTokenSource = new CancellationTokenSource();
                await HandleData(result.Obj, handleDataTokenSource.Token);
                return;
            }

            if (data is JavaObjectWrapper<HashSet<Guid>> ids)
            {
                var id = Guid.Parse(Arguments.GetString(AUDIOBOOK_ID_KEY));
                // isOnDevice becomes null when the set itself is null, which keeps
                // UpdateIndicators idle until a real set arrives.
                isOnDevice = ids.Obj?.Contains(id);

                UpdateIndicators(audiobook);
                
                return;
            }

            if (data is JavaObjectWrapper<List<TorrentModel>>)
            {
                // Torrent progress changes only the indicators. UpdateIndicators does nothing
                // until both the book and the device state are known.
                UpdateIndicators(audiobook);

                return;
            }

            if (data is JavaObjectWrapper<PlaybackState> wrapper)
            {
                var state = wrapper.Obj;
                // Ignores playback states for other books, and states that arrive before the book
                // has loaded.
                if (state == null || audiobook == null || state.AudiobookID != audiobook.ID)
                    return;

                // Copies the live progress into the cached book so the percentage in UpdateInfo
                // stays current.
                audiobook.TotalProgress = state.TotalProgress;
                audiobook.TotalDuration = state.TotalDuration;

                UpdateInfo(audiobook);
                
                return;
            }
        }

        /// <summary>
        /// Loads this screen's book for a library update and then fills the views. The cancellation
        /// token is checked after each await.
        /// </summary>
        private async Task HandleData(LibraryResult result, CancellationToken cancellationToken)
        {
            try
            {
                var audiobookId = Guid.Parse(Arguments.GetString(AUDIOBOOK_ID_KEY));
                // The cover is refreshed before the database query, so the art can appear before
                // the text.
                UpdateCover(audiobookId);

                var details = await AudiobooksDatabase.GetInstance().GetAudiobookDetails(audiobookId);
                if (details == null)
                {
                    // If the book no longer exists, the screen pops itself and every entry above
                    // it from the back stack.
                    ParentFragmentManager.PopAllInclusive(BackStackName);
                    return;
                }

                // A newer library result may have started another load while the database query
                // ran. In that case this one stops here, before it replaces the newer book.
                if (details == null || cancellationToken.IsCancellationRequested)
                    return;

                audiobook = details;

                UpdateInfo(audiobook);
                UpdateIndicators(audiobook);

                // Off the UI thread, keeps only the series that contain this book and sorts them
                // by title in natural order.
                var data = await Task.Run(() =>
                {
                    return result.AllSeries
                        .Where(s => s.Audiobooks.Any(a => a.ID == audiobookId))
                        .NaturalOrderBy(s => s.Title)
                        .Cast<object>()
                        .ToList();
                });

                if (cancellationToken.IsCancellationRequested)
                    return;

                // The series section is hidden when the book belongs to no series.
                seriesList.Visibility = data.Any() ? ViewStates.Visible : ViewStates.Gone;
                adapter.Items = data;
                adapter.NotifyDataSetChanged();
            }
            catch(Exception e)
            {
                Logger.Error(e);
            }
        }

        /// <summary>
        /// Loads the cover from local storage if one exists, and ties the visibility of the share
        /// menu item to it.
        /// </summary>
        private void UpdateCover(Guid audiobookId)
        {
            var path = CoverStorageManager.Instance.GetPathIfExists(audiobookId);
            var isCoverAvailable = !string.IsNullOrEmpty(path);

            toolbar.Menu.FindItem(Resource.Id.menu_share).SetVisible(isCoverAvailable);
            if (isCoverAvailable)
            {
                // Caches the decoded resource on disk, with a signature derived from the file
                // path.
                var options = new RequestOptions()
                    .LastModifiedSignature(path)
                    .SetDiskCacheStrategy(DiskCacheStrategy.Resource);

                Glide.With(Application.Context)
                    .Load(path)
                    .Listener(this)
                    .Apply(options)
                    .Into(art);
            }
            else
            {
                // Without a cover the image and its background are cleared and the art is hidden.
                // The empty placeholder is left untouched.
                art.SetImageBitmap(null);
                art.SetBackgroundColor(Color.Transparent);
            }

            art.Visibility = isCoverAvailable ? ViewStates.Visible : ViewStates.Gone;
        }
        
        /// <summary>
        /// Fills the text fields and the status icons from the book.
        /// </summary>
        private void UpdateInfo(AudiobookView book)
        {
            var (size, sizeType) = DataUtils.FormatBytes(Context, book.Size);
            // Sizes above 100 drop their fraction. 123.45 MB shows as "123 MB", while 12.34 MB
            // shows as "12.3 MB" through the 0.# format.
            if (size > 100)
                size = (int)size;

            var sizeSummary = $"{size:0.#} {sizeType}";

            var isFinished = book.IsFinished();
            var dateAndDurationSummary = "";

            var progress = book.GetTotalProgress();
            if (progress.HasValue)
            {
                // The percentage is shown unless the book is finished with progress at or below
                // 0.001. A progress of 0.456 gives "45% • ".
                if (progress > 0.001 || !isFinished)
                {
                    dateAndDurationSummary += $"{(int)(progress.Value * 100)}% • ";
                }
            }
            // DateTime.MinValue means the date is unknown, so the year is left out.
            if (book.Date != DateTime.MinValue)
            {
                dateAndDurationSummary += $"{book.Date.Year} • ";
            }

            // Produces for example "45% • 2019 • <duration> • 350 MB".
            dateAndDurationSummary = dateAndDurationSummary + book.Duration.ToDurationString(Context) + " • " + sizeSummary;

            // Falls back to the directory name when the book has no title.
            title.Text = string.IsNullOrEmpty(book.Title)
                ? book.GetDirectoryName()
                : book.Title;
            author.Text = book.Author;
            narratedBy.Text = book.Reader;
            dateAndDuration.Text = dateAndDurationSummary;
            lyrics.Text = book.Lyrics;

            magnet.Visibility = string.IsNullOrEmpty(book.InfoHash) ? ViewStates.Gone : ViewStates.Visible;
            finished.Visibility = book.IsFinished() ? ViewStates.Visible : ViewStates.Gone;

            author.Visibility = string.IsNullOrEmpty(book.Author) ? ViewStates.Gone : ViewStates.Visible;
            narratedBy.Visibility = string.IsNullOrEmpty(book.Reader) ? ViewStates.Gone : ViewStates.Visible;
            lyrics.Visibility = string.IsNullOrEmpty(book.Lyrics) ? ViewStates.Gone : ViewStates.Visible;

            // Torrent-sourced books get a refresh icon, and all others get a cloud download icon.
            downloadActionButton.SetImageResource(book.IsFromTorrent() ? Resource.Drawable.ic_refresh_white_24dp : Resource.Drawable.ic_cloud_download_white_24dp);
        }
        
        /// <summary>
        /// Shows exactly one of three controls: play when the book is on the device, the progress
        /// card while it is downloading, and the download button otherwise.
        /// </summary>
        private void UpdateIndicators(AudiobookView book)
        {
            if (book == null || isOnDevice == null)
                return;

            var onDevice = isOnDevice.Value;
            if (onDevice)
            {
                playActionButton.Visibility = ViewStates.Visible;
                downloadActionButton.Visibility = ViewStates.Gone;
                progressBarContainer.Visibility = ViewStates.Gone;
            }
            else
            {
                var isDownloading = UpdateDownloadIndicator(book);
                if (isDownloading)
                {
                    playActionButton.Visibility = ViewStates.Gone;
                    downloadActionButton.Visibility = ViewStates.Gone;
                    progressBarContainer.Visibility = ViewStates.Visible;
                }
                else
                {
                    playActionButton.Visibility = ViewStates.Gone;
                    downloadActionButton.Visibility = ViewStates.Visible;
                    progressBarContainer.Visibility = ViewStates.Gone;
                }
            }
        }

        /// <summary>
        /// Returns true only for a torrent book whose torrent appears in the service live data and
        /// whose matched files all have a priority above zero. Along the way it updates the
        /// progress views.
        /// </summary>
        private bool UpdateDownloadIndicator(AudiobookView book)
        {
            try
            {
                if (!book.IsFromTorrent())
                    return false;

                var dataWrapper = TorrentDownloadService.TorrentLiveData.Value as JavaObjectWrapper<List<TorrentModel>>;
                var model = dataWrapper?.Obj?.FirstOrDefault(m => m.InfoHash == book.InfoHash);
                // A torrent file matches when any of the book's paths ends with its original path.
                // An empty match list still passes the All check below.
                var files = model?.FileStates?.Where(s => book.Files.Any(p => p.EndsWith(s.OrigPath)))?.ToList();
                if (files == null || !files.All(s => s.Priority > 0))
                    return false;

                progressBar.Progress = (int)model.TotalProgressPercent;
                // The bar spins unless the torrent is actively downloading. For example, 42.7
                // percent shows as 42 and "42%".
                progressBar.Indeterminate = model.Status?.State != TorrentStateModel.Downloading;
                progressValue.Text = $"{(int)model.TotalProgressPercent}%";

                return true;
            }
            catch (Exception e)
            {
                Logger.Error(e);

                return false;
            }
        }

        #endregion

        #region IRequestListener

        /// <summary>
        /// Returning false lets Glide go on with its default failure handling.
        /// </summary>
        public bool OnLoadFailed(GlideException p0, Object p1, ITarget p2, bool p3) => false;

        /// <summary>
        /// Hides the placeholder and sets the art's aspect ratio from the bitmap, so a 600x900
        /// cover gives "600:900". Returning false lets Glide set the image into the target.
        /// </summary>
        public bool OnResourceReady(Object resource, Object model, ITarget target, DataSource dataSource, bool isFirstResource)
        {
            artEmpty.Visibility = ViewStates.Gone;
            if (resource is global::Android.Graphics.Drawables.BitmapDrawable drawable)
            {
                ((ConstraintLayout.LayoutParams)art.LayoutParameters).DimensionRatio = $"{drawable.Bitmap.Width}:{drawable.Bitmap.Height}";
                art.RequestLayout();
            }

            return false;
        }

        #endregion

        #region Private
        private static readonly NLog.Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Argument key for the audiobook GUID string, which is read with Guid.Parse.
        /// </summary>
        public const string AUDIOBOOK_ID_KEY = "AUDIOBOOK_ID_KEY";

        /// <summary>
        /// Request code matched in OnActivityResult for the directory picker.
        /// </summary>
        public const int REQUEST_CODE_DIRECTORY_PICKER = 3;

        private Toolbar toolbar;

        private ImageView magnet;
        private ImageView finished;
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
        private FloatingActionButton playActionButton;
        private FloatingActionButton downloadActionButton;

        private MenuBottomSheet menuBottomSheet;
        private MarkAsDialog markAsDialog;
        private AudiobookShareDialog audiobookShareDialog;

        private LibraryShelfAdapter adapter;

        /// <summary>
        /// Null means the on-device state is not yet known, and it blocks the indicators and the
        /// menu.
        /// </summary>
        private bool? isOnDevice;
        /// <summary>
        /// The book last loaded by HandleData. It is null before the first load and after the view
        /// is destroyed.
        /// </summary>
        private AudiobookView audiobook;

        private LibraryViewModel libraryViewModel;

        /// <summary>
        /// Cancelled and replaced on every library update.
        /// </summary>
        private CancellationTokenSource handleDataTokenSource;

        #endregion
    }
}
