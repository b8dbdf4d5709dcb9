/*
 * Shows the bookmarks of the audiobook that the host activity reports as current, and lets the
 * user play, edit or delete them. The host is cast to IPlayerContextHolder on attach. It supplies
 * the book id and raises events that trigger Refresh. Refresh loads bookmark views from
 * AudiobooksDatabase, sorts them, diffs them against the adapter's list on a worker thread and
 * applies the changes. Tapping a row forwards it to the host to play, while the more button opens
 * a bottom sheet whose edit and delete actions act on the stored selectedIds. Edits run in
 * BookmarkEditActivity, and a successful result forces a reload.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using AndroidX.Fragment.App;
using AndroidX.RecyclerView.Widget;
using Babel.Android.Models;
using Babel.Android.Utils;
using Babel.Android.Views.Adapters;
using Babel.Android.Views.Adapters.Utils;
using Babel.Android.Views.Dialogs;
using Microsoft.AppCenter.Analytics;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Babel.Android.Activities.Fragments
{
    public class BookmarksFragment : AndroidX.Fragment.App.Fragment
    {
        /// <summary>
        /// Passed to StartActivityForResult for the edit screen and matched in OnActivityResult to
        /// recognise that screen's result.
        /// </summary>
        public const int BOOKMARK_EDIT_REQUEST_CODE = 1000;

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private IPlayerContextHolder PlayerContextHolder { get; set; }

        private LinearLayoutManager layoutManager;
        private RecyclerView recyclerView;
        private View emptyScreenView;
        private BookmarkAdapter adapter;
        /// <summary>
        /// Book whose bookmarks are on screen; an unforced Refresh compares against it to skip
        /// reloading the same book, and Guid.Empty means nothing is loaded, so the next refresh
        /// always reloads.
        /// </summary>
        private Guid audiobookId;

        /// <summary>
        /// Filled by the more button with a single id; edit and delete read only the first entry.
        /// </summary>
        private List<Guid> selectedIds;
        private MenuBottomSheet menuListBottomSheet;

        /// <summary>
        /// Belongs to the latest refresh; starting a new one cancels it so an older, slower load
        /// cannot overwrite newer results.
        /// </summary>
        private CancellationTokenSource refreshTokenSource;

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            var view = inflater.Inflate(Resource.Layout.bookmarks_list, container, false);

            menuListBottomSheet = new MenuBottomSheet(Resource.Layout.book_selected_menu, Resource.Id.action_selected_book_edit, Resource.Id.action_selected_book_delete);
            menuListBottomSheet.Click += MenuListBottomSheetOnClick;

            adapter = new BookmarkAdapter();
            adapter.ItemClick += AdapterOnItemClick;
            adapter.MoreClick += AdapterOnMoreClick;

            emptyScreenView = view.FindViewById<View>(Resource.Id.tv_empty);

            layoutManager = new LinearLayoutManager(Activity);
            recyclerView = view.FindViewById<RecyclerView>(Resource.Id.chrecyclerView);
            recyclerView.SetLayoutManager(layoutManager);
            recyclerView.SetAdapter(adapter);
            recyclerView.AddItemDecoration(new SectionHeaderItemDecoration(Resource.Layout.chapter_list_header_item));

            return view;
        }

        /// <summary>
        /// Refresh returns early while View is null, so the first load waits until the view exists.
        /// </summary>
        public async override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            Logger.Debug("[OnViewCreated]");

            base.OnViewCreated(view, savedInstanceState);
            await Refresh();
        }

        public override void OnAttach(Context context)
        {
            Logger.Debug("[OnAttach]");

            base.OnAttach(context);
            // The host activity must implement IPlayerContextHolder or this cast throws; the
            // handlers added here are removed again in OnDetach.
            PlayerContextHolder = (IPlayerContextHolder)context;
            PlayerContextHolder.PlayerDataChanged += OnPlayerDataChanged;
            PlayerContextHolder.BookmarkAdded += OnPlayerBookmarkAdded;
        }

        public override void OnDetach()
        {
            Logger.Debug("[OnDetach]");

            base.OnDetach();

            if (PlayerContextHolder == null)
            {
                return;
            }
            PlayerContextHolder.PlayerDataChanged -= OnPlayerDataChanged;
            PlayerContextHolder.BookmarkAdded -= OnPlayerBookmarkAdded;
            // With the holder cleared, any later Refresh returns at once.
            PlayerContextHolder = null;
        }

        public override void OnDestroyView()
        {
            base.OnDestroyView();

            menuListBottomSheet.Click -= MenuListBottomSheetOnClick;

            adapter.ItemClick -= AdapterOnItemClick;
            adapter.MoreClick -= AdapterOnMoreClick;

            // The next view's adapter starts empty, so its first refresh must load the book again.
            audiobookId = Guid.Empty;
        }

        public async override void OnActivityResult(int requestCode, int resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);

            if (resultCode != (int)Result.Ok)
            {
                return;
            }
            if (requestCode == BOOKMARK_EDIT_REQUEST_CODE)
            {
                // Forced because the book id has not changed, so an unforced refresh would skip
                // the reload and the edit would not show.
                await Refresh(true);
            }
        }

        private async void OnPlayerDataChanged(object sender, EventArgs e)
        {
            Logger.Debug("[OnPlayerDataChanged]");
            // Unforced, so the list reloads only when the host now reports a different book.
            await Refresh();
        }

        private async void OnPlayerBookmarkAdded(object sender, Bookmark e)
        {
            // Forced, since the new bookmark belongs to the book already loaded.
            await Refresh(true);
        }

        private void AdapterOnItemClick(object sender, BookmarkView bookmarkView)
        {
            try
            {
                PlayerContextHolder?.NotifyBookmarkSelected(bookmarkView);
                Analytics.TrackEvent(nameof(Bookmark), new Dictionary<string, string> { { "Action", "Play" } });
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }

        private void AdapterOnMoreClick(object sender, BookmarkView bookmarkView)
        {
            // Ignores taps while the sheet is already showing or while this fragment is not added.
            if (menuListBottomSheet.IsAdded || !IsAdded)
            {
                return;
            }

            selectedIds = new List<Guid> { bookmarkView.ID };
            menuListBottomSheet.Show(ParentFragmentManager, menuListBottomSheet.Tag);
        }

        private async void MenuListBottomSheetOnClick(object sender, EventArgs e)
        {
            // The sender is the tapped menu view, and its id picks the action.
            if (!(sender is View view))
            {
                return;
            }

            if (view.Id == Resource.Id.action_selected_book_edit)
            {
                OnSelectedBookmarkEdit(sender, e);
            }
            else if (view.Id == Resource.Id.action_selected_book_delete)
            {
                await OnSelectedBookmarkDelete();
            }
        }

        private async Task OnSelectedBookmarkDelete()
        {
            if (selectedIds == null || !selectedIds.Any())
            {
                return;
            }

            // Only the first selected id is deleted; the reload must be forced because the book id
            // is unchanged.
            await AudiobooksDatabase.GetInstance().DeleteBookmarkAsync(selectedIds[0]);
            await Refresh(true);

            Analytics.TrackEvent(nameof(Bookmark), new Dictionary<string, string> { { "Action", "Delete" } });
        }

        private void OnSelectedBookmarkEdit(object sender, EventArgs args)
        {
            try
            {
                Logger.Debug("OnSelectedBookmarkEdit");

                if (selectedIds == null || !selectedIds.Any())
                {
                    return;
                }

                // Looks the bookmark up in the adapter's current items; if a refresh removed it
                // meanwhile, nothing opens.
                var bookmarkView = adapter.Items?.FirstOrDefault(b => b.ID == selectedIds[0]);
                if (bookmarkView == null)
                {
                    return;
                }

                if (!(sender is View view))
                {
                    return;
                }

                var intent = new Intent(global::Android.App.Application.Context, typeof(BookmarkEditActivity));
                // The whole bookmark view is sent as JSON under the key "BOOKMARK_JSON".
                intent.PutExtra("BOOKMARK_JSON", JsonConvert.SerializeObject(bookmarkView));

                StartActivityForResult(intent, BOOKMARK_EDIT_REQUEST_CODE);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        private async Task Refresh(bool force = false)
        {
            try
            {
                // Leaves all state untouched when there is no host, no current book or no view,
                // for example before OnViewCreated or after detach.
                if (!(PlayerContextHolder?.AudiobookId.HasValue == true) ||
                    View == null)
                {
                    return;
                }

                if (!force && audiobookId == PlayerContextHolder.AudiobookId.Value)
                {
                    return;
                }

                refreshTokenSource?.Cancel();
                refreshTokenSource = new CancellationTokenSource();

                // Recorded before loading, so an unforced refresh for the same book that arrives
                // while this one runs is skipped.
                audiobookId = PlayerContextHolder.AudiobookId.Value;
                await Refresh(audiobookId, refreshTokenSource.Token);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception e)
            {
                Logger.Error(e);

                // Reset so the next refresh of this book retries instead of being skipped as
                // already loaded.
                audiobookId = Guid.Empty;
            }
        }

        private async Task Refresh(Guid id, CancellationToken cancellationToken)
        {
            var bookmarks = await AudiobooksDatabase.GetInstance().GetBookmarkViews(id);
            // Sort order: disc, then track, then a natural ordering on Uri, then start time.
            bookmarks = bookmarks
                .OrderBy(m => m.Disc)
                .ThenBy(m => m.Track)
                .NaturalThenBy(m => m.Uri)
                .ThenBy(m => m.StartTime)
                .ToList();

            // The diff between the adapter's current items and the new list runs on a background
            // thread; if the token is already cancelled, Task.Run throws
            // OperationCanceledException, which the calling Refresh swallows.
            using (var diffCallback = new BookmarkDiffCallback(adapter.Items, bookmarks))
            using (var diffResult = await Task.Run(() => DiffUtil.CalculateDiff(diffCallback), cancellationToken))
            {
                var hasItems = bookmarks.Count > 0;
                // A newer refresh may have started while the diff ran; its result wins, so this
                // one applies nothing.
                if (!cancellationToken.IsCancellationRequested)
                {
                    adapter.Items = bookmarks;
                    diffResult.DispatchUpdatesTo(adapter);

                    // An empty list hides the recycler and shows the empty-screen view instead.
                    recyclerView.Visibility = hasItems ? ViewStates.Visible : ViewStates.Gone;
                    emptyScreenView.Visibility = hasItems ? ViewStates.Gone : ViewStates.Visible;
                }
            }
        }
    }
}
