/*
 * Provides the shared behaviour of library screens that list audiobooks and series in a
 * RecyclerView. OnViewCreated builds the toolbar, status filter, adapter, dialogs and option
 * sheets, wires their events, and subscribes to the Activity-scoped LibraryViewModel.
 * OnDestroyView unhooks the same handlers and saves the scroll position. Each new LibraryResult
 * ends any multi-select mode, cancels the previous data pass and hands the result to the
 * subclass's HandleData with a fresh token. The "more" taps store the chosen book or series in
 * fields that the bottom-sheet click handlers then act on, and long presses start an ActionMode
 * whose callbacks own the adapter's selection tracker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Provider;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using NLog;
// ReSharper disable UseObjectOrCollectionInitializer

using AndroidX.AppCompat.App;
using AndroidX.AppCompat.View.Menu;
using AndroidX.AppCompat.Widget;
using AndroidX.Core.Content;
using AndroidX.Fragment.App;
using AndroidX.Lifecycle;
using AndroidX.RecyclerView.Widget;
using Babel.Android.Events;
using Babel.Android.Services;
using Babel.Android.Services.Receivers;
using Babel.Android.Utils;
using Babel.Android.Utils.Permissions;
using Babel.Android.Utils.Playback;
using Babel.Android.Utils.Storage;
using Babel.Android.ViewModels;
using Babel.Android.Views.Adapters;
using Babel.Android.Views.Adapters.Selection;
using Babel.Android.Views.Dialogs;
using Google.Android.Material.AppBar;
using Exception = System.Exception;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;

namespace Babel.Android.Activities.Fragments
{
    /// <summary>
    /// The fragment is its own app-bar offset listener, back-press callback, LiveData observer and
    /// ActionMode callback, which is why `this` is passed to each of those registrations.
    /// </summary>
    public abstract class BaseAudiobooksFragment : Fragment, IObserver, AppBarLayout.IOnOffsetChangedListener, IOnBackPressedCallback, ActionMode.ICallback
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        protected Toolbar Toolbar;
        protected RecyclerView RecyclerView;

        /// <summary>
        /// Rebuilt in every OnViewCreated. Its SelectionTracker is non-null only between
        /// StartActionMode and OnDestroyActionMode.
        /// </summary>
        protected LibraryShelfAdapter Adapter;
        /// <summary>
        /// One pool per view, capped at 32 holders for each of the two item layouts.
        /// </summary>
        protected RecyclerView.RecycledViewPool ViewPool;

        protected LibraryViewModel LibraryViewModel;

        protected MenuBottomSheet AudiobookOptionsMenu;
        protected MarkAsDialog MarkAsDialog;
        protected AudiobookOptionsDialog MultiSelectOptionsDialog;
        protected LibrarySortingOptionsDialogFragment SortingOptionsDialog; 

        /// <summary>
        /// Non-null only while the multi-select bar is shown. Tap handlers check it to choose
        /// between navigating and toggling the selection.
        /// </summary>
        protected ActionMode ActionMode;
        protected StatusFilterAdapter StatusFilterAdapter;

        private AppBarLayout appBarLayout;
        /// <summary>
        /// Scroll state saved in OnDestroyView and consumed once by OnRestoreAdapterState.
        /// SwitchViewMode clears it so the new layout starts without the old layout's position.
        /// </summary>
        private IParcelable layoutManagerState;

        private MenuBottomSheet seriesOptionsMenu;
        
        /// <summary>
        /// Replaced on every data change. Cancelling the old source signals the token that was
        /// handed to the previous HandleData call.
        /// </summary>
        private CancellationTokenSource handleDataTokenSource;
        
        /// <summary>
        /// Starts true and is kept current by OnOffsetChanged. It lives on the fragment rather than
        /// the view, so OnViewCreated can reapply it after the view is recreated.
        /// </summary>
        private bool isToolbarExpanded = true;

        /// <summary>
        /// Set by ShelfAdapterOnMore and read later by the options-menu click and
        /// DeleteAudiobookFiles, so the sheet acts on the book whose "more" button was tapped last.
        /// </summary>
        private AudiobookView    selectedAudiobook;
        /// <summary>
        /// Set by ShelfAdapterOnSeriesMore and read by the series menu click and OnDeleteSeries.
        /// </summary>
        private AudiobookSeriesView    selectedSeries;

        /// <summary>
        /// Each subclass turns the LibraryResult into adapter items here. It is called on every
        /// LiveData change, with a token that is cancelled as soon as the next change arrives.
        /// </summary>
        protected abstract void HandleData(LibraryResult result, CancellationToken cancellationToken);

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            // attachToRoot is false because the fragment manager attaches the returned view
            // itself.
            return inflater.Inflate(Resource.Layout.fragment_audiobooks, container, false);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);

            Toolbar = View.FindViewById<Toolbar>(Resource.Id.toolbar);
            Toolbar.SetNavigationIcon(Resource.Drawable.ic_arrow);
            Toolbar.NavigationClick += ToolbarOnNavigationClick;
            Toolbar.MenuItemClick += ToolbarOnMenuItemClick;
            
            // Must run before SetViewMode below, so that the view-mode menu item already exists
            // when its icon is set.
            InflateMenu();
            
            StatusFilterAdapter = new StatusFilterAdapter();
            StatusFilterAdapter.Bind(View);
            // Each filter change reloads the library through StatusFilterAdapterOnChanged.
            StatusFilterAdapter.Changed += StatusFilterAdapterOnChanged;
            
            ViewPool = new RecyclerView.RecycledViewPool();
            ViewPool.SetMaxRecycledViews(Resource.Layout.item_audiobook_list, 32);
            ViewPool.SetMaxRecycledViews(Resource.Layout.item_series_card, 32);

            // Scoped to the Activity, so sibling fragments share one LibraryViewModel. The `as`
            // cast yields null on a type mismatch, which the later `?.` uses tolerate.
            LibraryViewModel = ViewModelProviders.Of(Activity).Get(Java.Lang.Class.FromType(typeof(LibraryViewModel))) as LibraryViewModel;

            // The List mode set here is a default only. SetViewMode below replaces it with the
            // saved preference.
            Adapter = new LibraryShelfAdapter(ViewLifecycleOwner, LibraryViewModel?.OnDevice)
            {
                ViewMode = LibraryViewMode.List,
                ShowActions = true,
                PlaybackState = BackgroundAudioService.PlaybackState
            };
            Adapter.Click += ShelfAdapterOnClick;
            Adapter.Play += ShelfAdapterOnPlay;
            Adapter.More += ShelfAdapterOnMore;
            Adapter.SeriesClick += ShelfAdapterOnSeriesClick;
            Adapter.SeriesMore += ShelfAdapterOnSeriesMore;
            Adapter.LongClick += ShelfAdapterOnLongClick;
            Adapter.SeriesLongClick += ShelfAdapterOnSeriesLongClick;

            RecyclerView = View.FindViewById<RecyclerView>(Resource.Id.library_RecyclerView);
            // This needs both Adapter and RecyclerView to exist, so it cannot move above the
            // FindViewById call.
            SetViewMode(App.PreferencesManager.SecondaryViewMode);
            RecyclerView.SetRecycledViewPool(ViewPool);
            RecyclerView.SetAdapter(Adapter);
            
            appBarLayout = View.FindViewById<AppBarLayout>(Resource.Id.appBarLayout);
            // Restores the expanded or collapsed state recorded before the view was last
            // destroyed.
            appBarLayout.SetExpanded(isToolbarExpanded);
            appBarLayout.AddOnOffsetChangedListener(this);

            SortingOptionsDialog = new LibrarySortingOptionsDialogFragment();
            SortingOptionsDialog.SortingSelected += OnSortingChanged;
            
            MultiSelectOptionsDialog = new AudiobookOptionsDialog();

            MarkAsDialog = new MarkAsDialog();

            AudiobookOptionsMenu = new MenuBottomSheet(
                Resource.Layout.menu_library_item_options,
                Resource.Id.metadata,
                Resource.Id.split,
                Resource.Id.merge,
                Resource.Id.share,
                Resource.Id.delete,
                Resource.Id.delete_files,
                Resource.Id.series,
                Resource.Id.verify_files,
                Resource.Id.mark_as,
                Resource.Id.remove_from_series);

            // Nothing in this class turns verify_files back on.
            AudiobookOptionsMenu.SetVisible(Resource.Id.verify_files, false);
            // Remove from series is turned on by SeriesFragment only.
            AudiobookOptionsMenu.SetVisible(Resource.Id.remove_from_series, false);
            AudiobookOptionsMenu.Click += AudiobookOptionsMenuOnClick;
            
            seriesOptionsMenu = new MenuBottomSheet(
                Resource.Layout.menu_library_shelf_series_item,
                Resource.Id.metadata,
                Resource.Id.delete,
                Resource.Id.play,
                Resource.Id.queue,
                Resource.Id.download);
            // Of the series sheet, only metadata and delete remain visible here, and
            // SeriesOptionsMenuOnClick handles just those two ids.
            seriesOptionsMenu.SetVisible(Resource.Id.play, false);
            seriesOptionsMenu.SetVisible(Resource.Id.queue, false);
            seriesOptionsMenu.SetVisible(Resource.Id.download, false);
            seriesOptionsMenu.Click += SeriesOptionsMenuOnClick;
            
            // Observing with ViewLifecycleOwner ties the subscription to the view's lifecycle, so
            // it ends with the view. LiveData also delivers its latest value once that lifecycle
            // is active, which triggers OnChanged.
            LibraryViewModel?.Library.Observe(ViewLifecycleOwner, this);
        }

        public override void OnDestroyView()
        {
            // Finishing first runs OnDestroyActionMode while the adapter and its selection tracker
            // are still wired up.
            ActionMode?.Finish();

            Toolbar.NavigationClick -= ToolbarOnNavigationClick;
            Toolbar.MenuItemClick -= ToolbarOnMenuItemClick;

            SortingOptionsDialog.SortingSelected -= OnSortingChanged;
            
            AudiobookOptionsMenu.Click -= AudiobookOptionsMenuOnClick;
            seriesOptionsMenu.Click -= SeriesOptionsMenuOnClick;

            Adapter.Click -= ShelfAdapterOnClick;
            Adapter.Play -= ShelfAdapterOnPlay;
            Adapter.More -= ShelfAdapterOnMore;
            Adapter.SeriesClick -= ShelfAdapterOnSeriesClick;
            Adapter.SeriesMore -= ShelfAdapterOnSeriesMore;
            Adapter.LongClick -= ShelfAdapterOnLongClick;
            Adapter.SeriesLongClick -= ShelfAdapterOnSeriesLongClick;

            appBarLayout.RemoveOnOffsetChangedListener(this);

            StatusFilterAdapter.Unbind();
            StatusFilterAdapter.Changed -= StatusFilterAdapterOnChanged;

            // The layout manager's position is captured before the view goes away, so the next
            // OnViewCreated pass can restore it.
            layoutManagerState = RecyclerView.GetLayoutManager().OnSaveInstanceState();
            
            base.OnDestroyView();
        }
        
        public override void OnResume()
        {
            base.OnResume();
            // The event carries the concrete subclass name, so each screen that inherits this base
            // is reported separately.
            Microsoft.AppCenter.Analytics.Analytics.TrackEvent(nameof(Fragment), new Dictionary<string, string> { { nameof(OnResume), GetType().Name } });
        }

        #region IOnBackPressedCallback

        /// <summary>
        /// When the app bar is collapsed, the first back press is consumed (true): it expands the
        /// bar and scrolls to the top. Only when the bar is already expanded does the press fall
        /// through (false).
        /// </summary>
        public bool OnBackPressed()
        {
            if (isToolbarExpanded) return false;
            appBarLayout?.SetExpanded(true);
            RecyclerView?.ScrollToPosition(0);
            return true;
        }

        #endregion

        #region Menu

        /// <summary>
        /// Hook for subclasses to fill the toolbar menu. It is called before SetViewMode so the
        /// view-mode item can get its icon.
        /// </summary>
        protected virtual void InflateMenu()
        {
        }

        #endregion
        
        #region Actions

        protected void SwitchViewMode()
        {
            // The saved position belongs to the old layout manager, so it is dropped rather than
            // restored into the new one.
            layoutManagerState = null;
                
            // Toggles between List and GridX3 only. Any stored mode other than List becomes List;
            // List becomes GridX3.
            App.PreferencesManager.SecondaryViewMode = App.PreferencesManager.SecondaryViewMode == LibraryViewMode.List ? LibraryViewMode.GridX3 : LibraryViewMode.List;
            SetViewMode(App.PreferencesManager.SecondaryViewMode);
            
            // Every item must be rebound, because the item layout depends on the view mode.
            Adapter.NotifyDataSetChanged();
        }

        private void SetViewMode(LibraryViewMode mode)
        {
            Adapter.ViewMode = mode;

            // Both the menu and the item may be missing if a subclass did not inflate them, so the
            // icon update is null-safe.
            var menuItem = Toolbar.Menu?.FindItem(Resource.Id.library_view_mode);
            menuItem?.SetIcon(mode == LibraryViewMode.List ? Resource.Drawable.ic_view_grid : Resource.Drawable.ic_view_list);
            
            // All decorations are removed first. Otherwise switching modes repeatedly would stack
            // grid spacing decorations on top of each other.
            while (RecyclerView.ItemDecorationCount > 0)
            {
                RecyclerView.RemoveItemDecorationAt(0);
            }

            RecyclerView.LayoutManager layoutManager;
            if (mode == LibraryViewMode.GridX3)
            {
                var spanCount = DeviceMetricsManager.GetGridSpanCount(Resources);
                var managerGrid = new GridLayoutManager(Activity, spanCount);
                // The lookup receives the adapter and the same span count, so it can decide how
                // many columns each position takes.
                managerGrid.SetSpanSizeLookup(new LibrarySpanSizeLookup(Adapter, spanCount));
                layoutManager = managerGrid;
            
                var spacing = (int) Context.Resources.GetDimension(Resource.Dimension.grid_margin);
                RecyclerView.AddItemDecoration(new SpaceDividerItemDecoration(spacing, spanCount));

                // The thumbnail size is derived from the same span count and spacing as the
                // decoration, so covers fill the columns that are actually laid out.
                Adapter.GridThumbSize = DeviceMetricsManager.GetGridThumbSize(Resources, spanCount, spacing);
            }
            else
            {
                layoutManager = new LinearLayoutManager(Activity);
            }
            
            RecyclerView.SetLayoutManager(layoutManager);
        }

        protected virtual void ToolbarOnNavigationClick(object sender, Toolbar.NavigationClickEventArgs e)
        {
            Activity?.OnBackPressed();
        }

        protected virtual void ToolbarOnMenuItemClick(object sender, Toolbar.MenuItemClickEventArgs args)
        {
            try
            {
                if (args.Item.ItemId == Resource.Id.library_sorting)
                {
                    // The IsAdded checks stop a quick double tap from showing the dialog twice,
                    // and avoid using ParentFragmentManager once this fragment is detached.
                    if (!SortingOptionsDialog.IsAdded && IsAdded)
                    {
                        SortingOptionsDialog.Show(ParentFragmentManager, null);
                    }
                }
                else if (args.Item.ItemId == Resource.Id.library_view_mode)
                {
                    SwitchViewMode();
                }
            }
            catch (System.Exception e)
            {
                // Errors are logged rather than rethrown, since this runs inside a UI event
                // handler.
                Logger.Error(e);
            }
        }

        /// <summary>
        /// async void adapter from the sheet's event to the Task-based overload. The sender is the
        /// tapped menu row, whose Id selects the action.
        /// </summary>
        private async void AudiobookOptionsMenuOnClick(object sender, System.EventArgs e)
        {
            if (sender is View view)
            {
                await AudiobookOptionsMenuOnClick(view, selectedAudiobook);
            }
        }

        /// <summary>
        /// Dispatches on the tapped row's Id. It is virtual, so a subclass can handle extra ids
        /// before or after deferring to this method.
        /// </summary>
        protected virtual async Task AudiobookOptionsMenuOnClick(View view, AudiobookView audiobook)
        {
            if (view.Id == Resource.Id.metadata)
            {
                var intent = new Intent(global::Android.App.Application.Context, typeof(MetadataToolActivity));
                // The book ID is passed as its string form under the same extra key used for merge
                // and split.
                intent.PutExtra("AUDIOBOOK_ID", $"{audiobook.ID}");
                StartActivity(intent);
            }
            else if (view.Id == Resource.Id.mark_as)
            {
                MarkAsDialog.Audiobooks = new List<AudiobookView> {audiobook};
                // IsAdded is checked so the dialog is not shown through a detached fragment's
                // manager.
                if (IsAdded) MarkAsDialog.Show(ParentFragmentManager, nameof(MarkAsDialog));
            }
            else if (view.Id == Resource.Id.series)
            {
                var fragment = await SeriesSelectDialogFragment.Create(new List<AudiobookView> {selectedAudiobook});
                // The dialog is created asynchronously, so IsAdded is checked again after the
                // await, and a null result shows nothing.
                if (IsAdded && fragment != null)
                {
                    fragment.Show(ParentFragmentManager, nameof(SeriesSelectDialogFragment));
                }
            }
            else if (view.Id == Resource.Id.delete)
            {
                // A book counts as on device only if OnDeviceValue is loaded and contains its ID.
                // A null set gives false.
                var onDevice = LibraryViewModel.OnDeviceValue?.Contains(audiobook.ID) ?? false;
                if (IsAdded) DeleteAudiobookDialogFragment.Create(audiobook, onDevice)?.Show(ParentFragmentManager, nameof(DeleteAudiobookDialogFragment));
            }
            else if (view.Id == Resource.Id.delete_files)
            {
                // DeleteAudiobookFiles runs only if the user confirms. It reads selectedAudiobook
                // at that moment.
                ConfirmationDialogs.Show(
                    Activity!,
                    Resource.String.dialog_delete_files_title,
                    Resource.String.prompt_delete_book,
                    null,
                    DeleteAudiobookFiles);
            }
            else if (view.Id == Resource.Id.share)
            {
                // The media-store queries run off the UI thread, and the share intent is built
                // once they finish.
                var uris = await Task.Run(() =>
                {
                    // The book's Path is treated as a directory, and every file directly inside it
                    // is looked up.
                    var files = new Java.IO.File(audiobook.Path).ListFiles();
                    var contentUris = files.Select(file =>
                    {
                        // There is no way to share the book externally without ContentProvider.
                        var contentUri = MediaStore.Audio.Media.ExternalContentUri;
                        // Matches on display name, ignoring case, with the file name bound to the
                        // `?` placeholder below.
                        var selection = $"{MediaStore.IMediaColumns.DisplayName}=? COLLATE NOCASE";

                        var contentResolver = global::Android.App.Application.Context.ContentResolver;

                        var cursor = contentResolver.Query(contentUri, null, selection, new[] { file.Name }, null);
                        try
                        {
                            // A file the media store has not indexed (a cover image) is left out.
                            if (!cursor.MoveToFirst())
                                return null;

                            var contentUriString = cursor.GetString(cursor.GetColumnIndex(MediaStore.MediaColumns.DocumentId));
                            return global::Android.Net.Uri.Parse($"content://{contentUriString}");
                        }
                        finally
                        {
                            cursor.Close();
                        }
                    });
                    // Unindexed files yield null and are filtered out here. The cast matches what
                    // PutParcelableArrayListExtra expects.
                    return contentUris.Where(uri => uri != null).Cast<IParcelable>().ToList();
                });
                
                var shareIntent = new Intent(Intent.ActionSendMultiple);
                shareIntent.PutParcelableArrayListExtra(Intent.ExtraStream, uris);
                shareIntent.SetType("audio/*");
                // Grants the chosen app read access to the content URIs it receives.
                shareIntent.AddFlags(ActivityFlags.GrantReadUriPermission);
                StartActivity(Intent.CreateChooser(shareIntent, GetString(Resource.String.share)));
            }
            else if (view.Id == Resource.Id.merge)
            {
                var intent = new Intent(global::Android.App.Application.Context, typeof(MergeBooksActivity));
                intent.PutExtra("AUDIOBOOK_ID", $"{audiobook.ID}");
                StartActivity(intent);
            }
            else if (view.Id == Resource.Id.split)
            {
                var intent = new Intent(global::Android.App.Application.Context, typeof(SplitBookActivity));
                intent.PutExtra("AUDIOBOOK_ID", $"{audiobook.ID}");
                StartActivity(intent);
            }
        }

        /// <summary>
        /// Hook that does nothing here; subclasses override it to apply the chosen sorting.
        /// </summary>
        protected virtual void OnSortingChanged(object sender, LibrarySorting sorting)
        {
        }

        private async void StatusFilterAdapterOnChanged(object sender, AudiobookStatusFilter e)
        {
            // Without a view model there is nothing to reload, so the filter change is ignored.
            if (LibraryViewModel == null) return;
            // The filter value itself is not passed along; the shared library is simply reloaded.
            await LibraryViewModel.Load();
        }

        private async void DeleteAudiobookFiles()
        {
            try
            {
                // Deletion runs in the background. The Activity is checked again after the await
                // because the fragment may have been detached meanwhile, and the book is kept
                // because another one may have been selected meanwhile.
                var audiobook = selectedAudiobook;
                // Deletion runs on a worker thread so the UI is not blocked by file I/O.
                await Task.Run(() => AudiobookStorageManager.Instance.Delete(audiobook));
                if (Activity == null) return;
                Toast.MakeText(Activity, Resource.String.file_delete_done_prompt, ToastLength.Short)?.Show();
                // Broadcasts the deleted ID as a string so other screens can react to the removal.
                Activity.NotifyFilesDeleted(new[] { audiobook.ID.ToString() });
            }
            catch (System.Exception e)
            {
                Logger.Error(e);
                // Context is checked because the fragment may be detached by the time an error
                // occurs.
                if (Context != null) Context.ShowDefaultErrorToast();
            }
        }

        #endregion

        #region Adapter

        private void ShelfAdapterOnPlay(object sender, Guid audiobookID)
        {
            // Playback is started only when the storage permission check passes.
            if (this.CheckStoragePermissions(true))
            {
                try
                {
                    // Activity is read once into a local, so the null check and the call see the
                    // same instance.
                    var activity = Activity;
                    if (activity is null) return;
                    activity.PlayFromMediaId($"{audiobookID}");
                }
                catch (System.Exception e)
                {
                    Logger.Error(e);
                    if (Context == null) return;
                    Context.ShowToast($"{GetString(Resource.String.error_playing_file)} {GetString(Resource.String.please_try_later)}");
                }
            }
        }

        private void ShelfAdapterOnClick(object sender, Guid audiobookID)
        {
            // Outside selection mode a tap opens the book's details. Inside it, the tap toggles
            // the book like a long press.
            if (ActionMode == null)
            {
                var bundle = new Bundle();
                bundle.PutString("AUDIOBOOK_ID_KEY", $"{audiobookID}");
            
                (Activity as IHolderActivity)?.ShowFragment(new DetailsFragment { Arguments = bundle });   
            }
            else
            {
                ShelfAdapterOnLongClick(sender, audiobookID);
            }
        }

        private void ShelfAdapterOnMore(object sender, Guid id)
        {
            try
            {
                // Items mix books, series and other views, so the match is restricted to
                // AudiobookView entries with this ID.
                selectedAudiobook = Adapter.Items.FirstOrDefault(i => i is AudiobookView a && a.ID == id) as AudiobookView;
                // The sheet is shown only if it is not already showing, the book was found,
                // on-device data is loaded and the fragment is attached. If any of these fails,
                // nothing happens.
                if (!AudiobookOptionsMenu.IsAdded && selectedAudiobook != null && LibraryViewModel.OnDeviceValue != null && IsAdded)
                {
                    var isFromTorrent = selectedAudiobook.IsFromTorrent();
                    var isOnDevice = LibraryViewModel.OnDeviceValue.Contains(selectedAudiobook.ID);
                    var isDeletable = AudiobookStorageManager.Instance.CanDelete(selectedAudiobook);
                    
                    // Share appears only for torrent books that are on device. Delete files needs
                    // on device plus CanDelete; for example, an on-device book that cannot be
                    // deleted shows share but not delete files.
                    AudiobookOptionsMenu.SetVisible(Resource.Id.share, isOnDevice && isFromTorrent);
                    AudiobookOptionsMenu.SetVisible(Resource.Id.delete_files, isOnDevice && isDeletable);

                    // The sheet's own Tag is reused as the fragment tag.
                    AudiobookOptionsMenu.Show(ParentFragmentManager, AudiobookOptionsMenu.Tag);
                }
            }
            catch (System.Exception e)
            {
                Logger.Error(e);
            }
        }

        private void ShelfAdapterOnSeriesClick(object sender, Guid id)
        {
            if (ActionMode == null)
            {
                var bundle = new Bundle();
                // Opens the series screen with its filter flag on and the series ID as a string.
                bundle.PutBoolean(SeriesFragment.APPLY_FILTER, true);
                bundle.PutString(SeriesFragment.SERIES_ID_KEY, $"{id}");
            
                (Activity as IHolderActivity)?.ShowFragment(new SeriesFragment { Arguments = bundle });   
            }
            else
            {
                ShelfAdapterOnSeriesLongClick(sender, id);
            }
        }

        private void ShelfAdapterOnSeriesMore(object sender, Guid id)
        {
            try
            {
                // Same lookup as for books, but matching AudiobookSeriesView entries only.
                selectedSeries = Adapter.Items.FirstOrDefault(i => i is AudiobookSeriesView a && a.ID == id) as AudiobookSeriesView;
                if (!seriesOptionsMenu.IsAdded && selectedSeries != null && IsAdded)
                {
                    seriesOptionsMenu.Show(ParentFragmentManager, seriesOptionsMenu.Tag);
                }
            }
            catch (System.Exception e)
            {
                Logger.Error(e);
            }
        }

        private void ShelfAdapterOnLongClick(object sender, Guid id)
        {
            try
            {
                // StartActionMode returns early if selection mode is already running, so repeated
                // long presses only toggle the selection.
                StartActionMode();
                Adapter.SelectionTracker.Toggle($"{id}");
                // Only the affected row is rebound, so its selected state redraws without
                // refreshing the whole list.
                Adapter.NotifyItemChanged(Adapter.Items.FindIndex(i => i is AudiobookView a && a.ID == id));
            }
            catch (System.Exception e)
            {
                Logger.Error(e);
            }
        }

        private void ShelfAdapterOnSeriesLongClick(object sender, Guid id)
        {
            try
            {
                StartActionMode();
                Adapter.SelectionTracker.Toggle($"{id}");
                // Same as the book version, but the row index is looked up among series entries.
                Adapter.NotifyItemChanged(Adapter.Items.FindIndex(i => i is AudiobookSeriesView s && s.ID == id));
            }
            catch (System.Exception e)
            {
                Logger.Error(e);
            }
        }

        private void SeriesOptionsMenuOnClick(object o, System.EventArgs eventArgs)
        {
            // Ignores clicks that do not come from a view, and clicks made after the fragment has
            // left its Activity.
            if (!(o is View view) || Activity == null) return;

            try
            {
                if (view.Id == Resource.Id.metadata)
                {
                    if (IsAdded) SeriesEditDialogFragment.Create(selectedSeries)?.Show(ParentFragmentManager, nameof(SeriesEditDialogFragment));
                }
                else if (view.Id == Resource.Id.delete)
                {
                    // Deleting a series asks for confirmation first. The negative button uses an
                    // empty delegate, so it only dismisses the dialog.
                    var dialog = new AndroidX.AppCompat.App.AlertDialog.Builder(Activity)
                        .SetTitle(Resource.String.dialog_delete_series_title)
                        .SetPositiveButton(Resource.String.delete, OnDeleteSeries)
                        .SetNegativeButton(Resource.String.cancel, delegate { })
                        .Create();
                    dialog.Show();
                }
            }
            catch (System.Exception e)
            {
                Logger.Error(e);
            }
        }

        private async void OnDeleteSeries(object o, DialogClickEventArgs args)
        {
            try
            {
                // selectedSeries is checked because the dialog may confirm after the selection
                // changed or was never made.
                if (selectedSeries == null) return;
                await AudiobooksDatabase.GetInstance().DeleteAsync(selectedSeries);
                // Broadcasts the change so other screens can refresh the series.
                Context?.NotifySeriesChanged(selectedSeries.ID);
                Microsoft.AppCenter.Analytics.Analytics.TrackEvent("Series", new Dictionary<string, string> { { "Action", "Delete" } });
            }
            catch (Exception e)
            {
                Logger.Error(e);
                if (Context == null) return;
                Context.ShowDefaultErrorToast();
            }
        }

        #endregion

        #region LiveData

        public virtual void OnChanged(Java.Lang.Object data)
        {
            // Null values and values of any other type are ignored.
            if (data == null) return;
            if (data is JavaObjectWrapper<LibraryResult> result)
            {
                // Selection mode is ended because the item list is about to change under it.
                ActionMode?.Finish();
                
                // Cancels the previous HandleData pass before starting the next one, so two passes
                // never share a live token.
                handleDataTokenSource?.Cancel();
                handleDataTokenSource = new CancellationTokenSource();

                HandleData(result.Obj, handleDataTokenSource.Token);   
            }
        }

        /// <summary>
        /// Restores managed list position, according to the RecyclerView State restoration mechanism
        /// </summary>
        protected void OnRestoreAdapterState()
        {
            // Applies the saved state once and then clears it, so later calls do not jump the list
            // back.
            if (layoutManagerState != null)
            {
                RecyclerView.GetLayoutManager().OnRestoreInstanceState(layoutManagerState);
                layoutManagerState = null;
            }
        }

        #endregion

        #region Toolbar

        public void OnOffsetChanged(AppBarLayout appBar, int verticalOffset)
        {
            // Offset 0 means fully expanded. Any negative offset, such as -40 while partly
            // scrolled, counts as collapsed for OnBackPressed.
            isToolbarExpanded = verticalOffset == 0;
        }

        #endregion

        #region ActionMode

        #region SelectionTracker

        protected void StartActionMode()
        {
            // Does nothing if a mode is already running or the fragment has no Activity.
            if (ActionMode != null || Activity == null) return;

            // Each selection session gets a fresh tracker, so an earlier session's selection never
            // carries over.
            Adapter.SelectionTracker = new SelectionTracker<string>();
            Adapter.SelectionTracker.SelectionChanged += SelectionTrackerOnSelectionChanged;
            
            // The Activity calls back into OnCreateActionMode to inflate the multi-select menu.
            ActionMode = Activity.StartActionMode(this);
        }
        
        /// <summary>
        /// Selected series are expanded into their books. Distinct then drops repeats by
        /// AudiobookView equality; for example, a series holding A and B plus A selected directly
        /// gives A, B, A, which becomes A, B.
        /// </summary>
        protected virtual Task<List<AudiobookView>> GetSelectedAudiobooks()
        {
            var selectedItems = new List<AudiobookView>();

            foreach (var item in Adapter.Items)
            {
                // Selection keys are ID strings, in the same format Toggle used in the long-press
                // handlers.
                if (item is AudiobookView audiobook && Adapter.SelectionTracker.IsSelected($"{audiobook.ID}"))
                {
                    selectedItems.Add(audiobook);
                }
                else if (item is AudiobookSeriesView series && Adapter.SelectionTracker.IsSelected($"{series.ID}"))
                {
                    selectedItems.AddRange(series.Audiobooks);
                }
            }

            return Task.FromResult(selectedItems.Distinct().ToList());
        }

        #endregion
        
        #region ActionMode.ICallback

        public bool OnActionItemClicked(ActionMode mode, IMenuItem item)
        {
            // The click is acknowledged right away (true), while the async work is posted to the
            // UI thread.
            Activity?.RunOnUiThread(async () => await OnActionItemClickedAsync(mode, item));
            return true;
        }

        public bool OnCreateActionMode(ActionMode mode, IMenu menu)
        {
            mode.MenuInflater.Inflate(Resource.Menu.menu_cab_library_multiselect, menu);
            return true;
        }

        public void OnDestroyActionMode(ActionMode mode)
        {
            try
            {
                // Cleared first, so later checks see no active mode even if the unhooking below
                // throws.
                ActionMode = null;

                Adapter.SelectionTracker.SelectionChanged -= SelectionTrackerOnSelectionChanged;
                Adapter.SelectionTracker = null;

                // A full rebind clears the selection highlight from every row.
                Adapter.NotifyDataSetChanged();
            }
            catch (System.Exception e)
            {
                Logger.Error(e);
            }
        }

        public bool OnPrepareActionMode(ActionMode mode, IMenu menu)
        {
            // Returning false tells the framework the menu was not changed.
            return false;
        }

        private async Task OnActionItemClickedAsync(ActionMode mode, IMenuItem item)
        {
            try
            {
                // Select all adds keys for books, series and directories. Directories are keyed by
                // path, not ID.
                if (item.ItemId == Resource.Id.library_select_all)
                {
                    var selection = new List<string>();
                    foreach (var viewModel in Adapter.Items)
                    {
                        if (viewModel is AudiobookView audiobook)
                        {
                            selection.Add($"{audiobook.ID}");
                        }
                        else if (viewModel is AudiobookSeriesView series)
                        {
                            selection.Add($"{series.ID}");
                        }
                        else if (viewModel is DirectoryView directory)
                        {
                            selection.Add(directory.Path);
                        }
                    }
                    
                    // The whole list is selected in one call and then redrawn at once.
                    Adapter.SelectionTracker.Select(selection);
                    Adapter.NotifyDataSetChanged();
                    return;
                }

                (Activity as IHolderActivity)?.ShowProgress();
                // Progress is shown while the selected books are gathered. The finally block hides
                // it on every path, including the early returns.
                var audiobooks = await GetSelectedAudiobooks();

                // With nothing selected, the user is prompted to pick at least one item, and no
                // dialog opens.
                if (!audiobooks.Any())
                {
                    if (Context == null) return;
                    Context.ShowToast(GetString(Resource.String.prompt_class_select_at_least_one));
                    return;
                }

                // The dialog is shown only if it is not already showing and the fragment is
                // attached.
                if (!MultiSelectOptionsDialog.IsAdded && IsAdded)
                {
                    MultiSelectOptionsDialog.Audiobooks = audiobooks;
                    MultiSelectOptionsDialog.Show(ParentFragmentManager, MultiSelectOptionsDialog.Tag);
                }
            }
            catch (System.Exception e)
            {
                Logger.Error(e);
            }
            finally
            {
                (Activity as IHolderActivity)?.HideProgress();
            }
        }

        private void SelectionTrackerOnSelectionChanged(object sender, System.EventArgs args)
        {
            try
            {
                // Guards against events that arrive after the mode has ended.
                if (ActionMode == null) return;

                var count = Adapter.SelectionTracker?.Size ?? 0;
                // Clearing the last selected item closes selection mode. Otherwise the title shows
                // the count, for example 3 items selected.
                if (count == 0)
                {
                    ActionMode.Finish();
                }
                else
                {
                    ActionMode.Title = string.Format(GetString(Resource.String.item_selected_count), count);
                }
            }
            catch (System.Exception e)
            {
                Logger.Error(e);
            }
        }

        #endregion

        #endregion
    }
}
