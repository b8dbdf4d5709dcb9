/*
 * Lists the media items of the host's current audiobook, marks the one the host reports as
 * selected and keeps it scrolled into view. The host is cast to IPlayerContextHolder on attach. It
 * supplies the book id and the selected item id. PlayerDataChanged reloads items from
 * AudiobooksDatabase, while ChaptersVisibilityChanged only scrolls. Loaded items are sorted,
 * numbered when they all share one title, diffed against the adapter on a worker thread and
 * applied unless a newer refresh cancelled them. Tapping a row sends its position to the host.
 */
using Android.Content;
using Android.OS;
using Android.Views;
using AndroidX.Fragment.App;
using AndroidX.RecyclerView.Widget;
using Babel.Android.Models;
using Babel.Android.Utils;
using Babel.Android.Views.Adapters;
using Babel.Android.Views.Adapters.Utils;
using NLog;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Babel.Android.Activities.Fragments
{
    public class ChaptersFragment : AndroidX.Fragment.App.Fragment
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private IPlayerContextHolder PlayerContextHolder { get; set; }

        private LinearLayoutManager chaptersLayoutManager;
        private RecyclerView recyclerView;
        private ChapterAdapter chapterAdapter;

        /// <summary>
        /// Belongs to the latest refresh; a new refresh cancels it so stale results are never
        /// applied.
        /// </summary>
        private CancellationTokenSource refreshTokenSource;

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container,
            Bundle savedInstanceState)
        {
            var view = inflater.Inflate(Resource.Layout.chapters_list, container, false);

            chapterAdapter = new ChapterAdapter();
            chapterAdapter.ItemClick += ChapterAdapterOnItemClick;

            chaptersLayoutManager = new LinearLayoutManager(Activity);
            recyclerView = view.FindViewById<RecyclerView>(Resource.Id.chrecyclerView);
            recyclerView.SetLayoutManager(chaptersLayoutManager);
            recyclerView.SetAdapter(chapterAdapter);
            recyclerView.AddItemDecoration(new SectionHeaderItemDecoration(Resource.Layout.chapter_list_header_item));

            return view;
        }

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
            // The host activity must implement IPlayerContextHolder or this cast throws; OnDetach
            // removes these handlers.
            PlayerContextHolder = (IPlayerContextHolder)context;
            PlayerContextHolder.PlayerDataChanged += OnPlayerDataChanged;
            PlayerContextHolder.ChaptersVisibilityChanged += OnChildVisibilityChanged;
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
            PlayerContextHolder.ChaptersVisibilityChanged -= OnChildVisibilityChanged;
            PlayerContextHolder = null;
        }

        public override void OnDestroyView()
        {
            base.OnDestroyView();

            chapterAdapter.ItemClick -= ChapterAdapterOnItemClick;
        }

        private async void OnPlayerDataChanged(object sender, EventArgs e)
        {
            Logger.Debug("[OnPlayerDataChanged]");
            await Refresh();
        }

        /// <summary>
        /// Only becoming visible scrolls the list; a hidden notice does nothing.
        /// </summary>
        private void OnChildVisibilityChanged(object sender, bool visible)
        {
            Logger.Debug("[OnChildVisibilityChanged]");
            if (visible)
            {
                ScrollToCurrentChapter();
            }
        }

        /// <summary>
        /// No book id is remembered here, so every call reloads and selection changes also reach
        /// the adapter.
        /// </summary>
        private async Task Refresh()
        {
            try
            {
                if (!(PlayerContextHolder?.AudiobookId.HasValue == true) ||
                    View == null)
                {
                    return;
                }

                refreshTokenSource?.Cancel();
                refreshTokenSource = new CancellationTokenSource();
                var id = PlayerContextHolder.AudiobookId.Value;
                // The selected id is read now and handed to the load, so the adapter gets the
                // value current when this refresh began.
                await Refresh(id, PlayerContextHolder.SelectedMediaItemId, refreshTokenSource.Token);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }

        private async Task Refresh(Guid audiobookId, string selectedMediaItemId, CancellationToken cancellationToken)
        {
            var mediaItems = await AudiobooksDatabase.GetInstance().GetMediaItemViews(audiobookId);
            mediaItems = mediaItems
                .OrderBy(m => m.Disc)
                .ThenBy(m => m.Track)
                .NaturalThenBy(m => m.Uri)
                .ThenBy(m => m.StartTime)
                .ToList();

            // With more than one item all sharing a title, each gets its position appended: three
            // items titled "Part" become "Part 1", "Part 2", "Part 3". An empty list has zero
            // distinct titles, so it is left alone.
            if (mediaItems.Count != 1)
            {
                if (mediaItems.Select(m => m.Title).Distinct().Count() == 1)
                {
                    for (var i = 0; i < mediaItems.Count; i++)
                    {
                        mediaItems[i].Title += $" {i + 1}";
                    }
                }
            }

            // Headers appear when distinct subtitles are fewer than half the count, using integer
            // division: 10 items with 3 subtitles gives 3 < 5, so headers show; a single item
            // gives 1 < 0, so they never do.
            var showHeaders = mediaItems.Select(m => m.Subtitle).Distinct().Count() < (mediaItems.Count / 2);
            // Both the old and the new selected ids go to the diff callback together with the
            // lists.
            using (var diffCallback = new ChapterDiffCallback(chapterAdapter.MediaItems, mediaItems, chapterAdapter.SelectedItemId, selectedMediaItemId))
            using (var diffResult = await Task.Run(() => DiffUtil.CalculateDiff(diffCallback), cancellationToken))
            {
                if (!cancellationToken.IsCancellationRequested)
                {
                    // Set before DispatchUpdatesTo so that rows rebound by the dispatch read the
                    // new data and selection.
                    chapterAdapter.ShowHeaders = showHeaders;
                    chapterAdapter.SelectedItemId = selectedMediaItemId;
                    chapterAdapter.MediaItems = mediaItems;

                    diffResult.DispatchUpdatesTo(chapterAdapter);
                    ScrollToCurrentChapter();
                }
            }
        }

        private void ScrollToCurrentChapter()
        {
            try
            {
                int index = chapterAdapter.FindSelectedIndex();
                // Math.Max turns a negative index into the first row; the offset puts the selected
                // row a third of the list's height from the top, e.g. 300 px for a 900 px list.
                chaptersLayoutManager.ScrollToPositionWithOffset(Math.Max(index, 0), recyclerView.Height / 3);
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }

        private void ChapterAdapterOnItemClick(object sender, long position)
        {
            try
            {
                // The adapter's position is forwarded unchanged; any exception from the host is
                // logged rather than thrown.
                PlayerContextHolder
                    .NotifyChapterSelected(position);
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }
    }
}
