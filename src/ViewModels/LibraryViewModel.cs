/*
 * Load runs LoadLibrary with the status filter, posts the result, then checks book files on a pool
 * thread and posts the set of IDs on the device. Each Load takes a new version number and drops
 * its outputs once a newer load has started. Broadcasts reaching the receiver trigger reloads,
 * except that Played for a known book only updates that book in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using AndroidX.Core.Content;
using AndroidX.Lifecycle;
using Babel.Android.Services.Receivers;
using Babel.Android.Utils;
using Babel.Android.Utils.Storage;
using Babel.Android.Views.Adapters;
using NLog;
using IOPath = System.IO.Path;

namespace Babel.Android.ViewModels
{
    /// <summary>
    /// Activity-scoped library state: the loaded library, filtered by the status filter, and the
    /// ids of books whose files are all on the device. Reloads on library broadcasts.
    /// </summary>
    public class LibraryViewModel : ViewModel
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public MutableLiveData Library { get; } = new MutableLiveData();
        public MutableLiveData OnDevice { get; } = new MutableLiveData();
        /// <summary>
        /// The set last posted to OnDevice, readable without observing; null until a load has
        /// finished its file check.
        /// </summary>
        public HashSet<Guid> OnDeviceValue { get; private set; }

        private readonly LibraryReceiver libraryReceiver = new LibraryReceiver();
        /// <summary>
        /// Last loaded snapshot, null before the first load; Played and UpdateSorting change it in
        /// place before reposting.
        /// </summary>
        private LibraryResult result;
        /// <summary>
        /// Bumped by each Load; e.g. load A takes 1 and load B takes 2, so A, finishing later, sees
        /// 1 != 2 and posts nothing.
        /// </summary>
        private int loadVersion;

        public LibraryViewModel()
        {
            libraryReceiver.Played += LibraryReceiverOnPlayed;
            libraryReceiver.New += (s, e) => Reload();
            libraryReceiver.Changed += (s, e) => Reload();
            libraryReceiver.Deleted += (s, e) => Reload();
            libraryReceiver.FileDeleted += (s, e) => Reload();
            libraryReceiver.Merged += (s, e) => Reload();
            libraryReceiver.Split += (s, e) => Reload();
            libraryReceiver.Refresh += (s, e) => Reload();
            libraryReceiver.MovedToNotStarted += (s, e) => Reload();
            libraryReceiver.MovedToInProgress += (s, e) => Reload();
            libraryReceiver.MovedToFinished += (s, e) => Reload();
            ContextCompat.RegisterReceiver(Application.Context, libraryReceiver, new IntentFilter(LibraryReceiver.Action), ContextCompat.ReceiverNotExported);

            Reload();
        }

        protected override void OnCleared()
        {
            Application.Context.UnregisterReceiver(libraryReceiver);
            base.OnCleared();
        }

        /// <summary>
        /// Sends the current result to the observers again, e.g. after a display setting changed.
        /// </summary>
        public void Post()
        {
            // Wraps the same LibraryResult in a new Java object for LiveData; PostValue delivers
            // on the main thread.
            if (result != null) Library.PostValue(new JavaObjectWrapper<LibraryResult> { Obj = result });
        }

        public async Task Load()
        {
            var version = Interlocked.Increment(ref loadVersion);
            try
            {
                var filter = App.PreferencesManager.AudiobookStatusFilter;
                var library = await LoadLibrary(view => filter == AudiobookStatusFilter.None || view.GetStatus() == filter);
                // Checked after each await, since a newer load may have started meanwhile.
                if (version != loadVersion) return;

                result = library;
                Post();

                // Checks every book in the library, not just the filtered ones, so the set covers
                // the whole library regardless of the filter.
                var onDevice = await Task.Run(() => library.AllAudiobooks.Where(AudiobookStorageManager.Instance.Exists).Select(a => a.ID).ToHashSet());
                if (version != loadVersion) return;

                OnDeviceValue = onDevice;
                OnDevice.PostValue(new JavaObjectWrapper<HashSet<Guid>> { Obj = onDevice });
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }

        /// <summary>
        /// Re-sorts the author groups by the author sorting preference and posts the result.
        /// </summary>
        public void UpdateSorting()
        {
            var current = result;
            if (current?.ByAuthor == null) return;

            var sorting = App.PreferencesManager.AuthorBooksSorting;
            // Only ByAuthor is re-sorted; it is replaced by a new dictionary built from the same
            // items.
            current.ByAuthor = current.ByAuthor.ToDictionary(p => p.Key, p => Sort(p.Value.Cast<ILibraryItem>(), sorting).Cast<object>().ToList());
            Post();
        }

        /// <summary>
        /// Reads all book and series views from the database, then does the grouping on a pool
        /// thread; filter decides which books reach Audiobooks, Series, NoSeries, ByAuthor and
        /// ByDirectory.
        /// </summary>
        public static async Task<LibraryResult> LoadLibrary(Func<AudiobookView, bool> filter)
        {
            var database = AudiobooksDatabase.GetInstance();
            var audiobooks = await database.GetAudiobookViews();
            var allSeries = await database.GetAudiobookSeriesViews();

            return await Task.Run(() =>
            {
                // Untitled books take the last segment of their Path, e.g. "/m/Books/Dune" gives
                // "Dune".
                foreach (var view in audiobooks.Where(a => string.IsNullOrEmpty(a.Title)))
                    view.Title = IOPath.GetFileName(view.Path);

                // Series share the book views of the library list.
                var byId = audiobooks.ToDictionary(a => a.ID);
                // Series entries are swapped for the library's instances, so a filled-in title or
                // a LastModified set by Played shows in both; books missing from the library keep
                // their own instance.
                foreach (var s in allSeries)
                    s.Audiobooks = s.Audiobooks.Select(a => byId.TryGetValue(a.ID, out var view) ? view : a).ToList();

                var filtered = audiobooks.Where(filter).ToList();
                var filteredIds = filtered.Select(a => a.ID).ToHashSet();

                // Filtered series are copies holding only books that passed the filter; a series
                // left empty is dropped, while AllSeries keeps full lists.
                var series = allSeries
                    .Select(s => new AudiobookSeriesView
                    {
                        ID = s.ID,
                        Title = s.Title,
                        Author = s.Author,
                        Date = s.Date,
                        Audiobooks = s.Audiobooks.Where(a => filteredIds.Contains(a.ID)).ToList()
                    })
                    .Where(s => s.Audiobooks.Count > 0)
                    .ToList();

                // Membership comes from all series, so a book in any series is never listed in
                // NoSeries.
                var inSeries = allSeries.SelectMany(s => s.Audiobooks).Select(a => a.ID).ToHashSet();
                var noSeries = filtered.Where(a => !inSeries.Contains(a.ID)).ToList();

                var sorting = App.PreferencesManager.AuthorBooksSorting;
                // Groups series and loose books together by trimmed author, null becoming "", so "
                // Ann " and "Ann" share a group.
                var byAuthor = series.Cast<ILibraryItem>()
                    .Concat(noSeries)
                    .GroupBy(i => i.Author?.Trim() ?? "")
                    .ToDictionary(g => g.Key, g => Sort(g, sorting).Cast<object>().ToList());

                var byDirectory = new Dictionary<string, List<AudiobookView>>();
                foreach (var view in filtered)
                {
                    var directory = view.Path;
                    if (string.IsNullOrEmpty(directory)) continue;

                    if (!byDirectory.TryGetValue(directory, out var books))
                        byDirectory[directory] = books = new List<AudiobookView>();
                    books.Add(view);

                    // Every ancestor gets a key, e.g. "/s/A/B" adds "/s/A", "/s" and "/", stopping
                    // when GetDirectoryName returns null for the root; existing lists are kept, so
                    // a parent that holds books keeps them.
                    for (var parent = IOPath.GetDirectoryName(directory); !string.IsNullOrEmpty(parent); parent = IOPath.GetDirectoryName(parent))
                    {
                        if (!byDirectory.ContainsKey(parent)) byDirectory[parent] = new List<AudiobookView>();
                    }
                }

                return new LibraryResult
                {
                    AllAudiobooks = audiobooks,
                    Audiobooks = filtered,
                    AllSeries = allSeries,
                    Series = series,
                    NoSeries = noSeries,
                    ByAuthor = byAuthor,
                    ByDirectory = byDirectory
                };
            });
        }

        /// <summary>
        /// Year orders by Date then title, Path by first file path then title; Recent, Author and
        /// Title all fall back to title.
        /// </summary>
        private static IEnumerable<ILibraryItem> Sort(IEnumerable<ILibraryItem> items, LibrarySorting sorting)
        {
            switch (sorting)
            {
                case LibrarySorting.Year:
                    return items.OrderBy(i => i.Date).NaturalThenBy(i => i.Title);
                case LibrarySorting.Path:
                    return items.NaturalOrderBy(FirstPath).NaturalThenBy(i => i.Title);
                default:
                    return items.NaturalOrderBy(i => i.Title);
            }
        }

        /// <summary>
        /// A book gives its first file; a series gives the smallest file path among its books, or
        /// null when it has none.
        /// </summary>
        private static string FirstPath(ILibraryItem item) => item switch
        {
            AudiobookView view => view.Files?.FirstOrDefault(),
            AudiobookSeriesView series => series.Audiobooks?.SelectMany(a => a.Files ?? Array.Empty<string>()).Min(),
            _ => null
        };

        private void Reload()
        {
            Task.Run(Load);
        }

        private void LibraryReceiverOnPlayed(object sender, Guid id)
        {
            var view = result?.AllAudiobooks.FirstOrDefault(a => a.ID == id);
            // An unknown book, or nothing loaded yet, falls back to a full reload.
            if (view == null)
            {
                Reload();
                return;
            }

            // Set in place without a database read; the series lists share this instance, so they
            // see the change too.
            view.LastModified = DateTime.UtcNow;
            Post();
        }
    }
}
