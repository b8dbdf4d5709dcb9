/*
 * One shared instance, created lazily under a lock, owns the SQLiteAsyncConnection, and its
 * constructor creates the folder and the tables. Reads go through Read, which runs a query on the
 * thread pool while holding the connection's lock. Writes go through Write, which runs as one
 * transaction. A few methods call the async connection directly. LoadViews builds the book lists:
 * it adds summed file sizes and durations and the book's playback state, then attaches its file
 * paths in order. Torrent books, those with a non-empty InfoHash, keep file paths containing
 * "/<infohash>/", and the storage methods use that segment to find and rewrite the storage root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Babel.Android.Models;
using Babel.Android.Utils.Storage;
using Babel.Android.Views.Adapters;
using NLog;
using SQLite;
using SQLiteNetExtensions.Extensions;

namespace Babel.Android.Utils
{
    /// <summary>
    /// The library database (sqlite-net). Tables are created on first open; every call runs off
    /// the calling thread.
    /// </summary>
    public class AudiobooksDatabase
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The name is resolved under the app's database folder through GetDatabasePath.
        /// </summary>
        public const string DATABASE_NAME = "audiobooks.db3";

        /// <summary>
        /// Guards the lazy creation, so concurrent first callers still share one instance and one
        /// connection.
        /// </summary>
        private static readonly object InstanceLock = new object();
        private static AudiobooksDatabase instance;

        private readonly SQLiteAsyncConnection connection;

        public static AudiobooksDatabase GetInstance()
        {
            lock (InstanceLock)
            {
                return instance ??= new AudiobooksDatabase(global::Android.App.Application.Context.GetDatabasePath(DATABASE_NAME).AbsolutePath);
            }
        }

        private AudiobooksDatabase(string path)
        {
            // Creates the parent folder first so opening the file can succeed. The ! marks the
            // folder name as non-null.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            connection = new SQLiteAsyncConnection(path);

            // Table creation runs on the underlying connection under its lock, so it cannot
            // interleave with other use of the connection. CreateFlags.None leaves keys and
            // indexes to the models' attributes.
            var conn = connection.GetConnection();
            using (conn.Lock())
            {
                conn.CreateTables(CreateFlags.None, typeof(Audiobook), typeof(AudiobookFile), typeof(AudiobookChapter), typeof(PlaybackState), typeof(Bookmark));
                conn.CreateTables(CreateFlags.None, typeof(AudiobookSeries), typeof(AudiobookSeriesIntermediate));
            }
        }

        #region Audiobooks

        /// <summary>
        /// An empty where clause returns every book.
        /// </summary>
        public Task<List<AudiobookView>> GetAudiobookViews() => Read(conn => LoadViews(conn, "", new object[0]));

        /// <summary>
        /// FirstOrDefault gives null when no book has this id.
        /// </summary>
        public Task<AudiobookView> GetAudiobookDetails(Guid audiobookId) =>
            Read(conn => LoadViews(conn, "WHERE a.ID = ?", new object[] { audiobookId }).FirstOrDefault());

        /// <summary>
        /// Books with at least one file inside the folder.
        /// </summary>
        public Task<List<AudiobookView>> SelectAudiobooksByFolder(string folder)
        {
            // A single trailing slash is forced, so "/books/a" does not match "/books/ab/x.mp3".
            // The substr comparison is an exact, case-sensitive prefix test, where LIKE would
            // treat % and _ as wildcards.
            var prefix = folder.TrimEnd('/') + "/";
            return Read(conn => LoadViews(conn,
                "WHERE a.ID IN (SELECT AudiobookID FROM AudiobookFile WHERE substr(Uri, 1, length(?)) = ?)",
                new object[] { prefix, prefix }));
        }

        /// <summary>
        /// The book with its files, their chapters and its playback state, or null.
        /// </summary>
        public Task<Audiobook> GetAudiobook(Guid id) => Read(conn =>
        {
            // The recursive GetChildren also loads the children's children, such as each file's
            // chapters.
            var audiobook = conn.Find<Audiobook>(id);
            if (audiobook != null) conn.GetChildren(audiobook, true);
            return audiobook;
        });

        /// <summary>
        /// Saves the books with their files and chapters. A file already stored under another
        /// book is taken from it; books left without files are removed.
        /// </summary>
        public Task InsertOrReplace(IEnumerable<Audiobook> audiobooks) => Write(conn =>
        {
            // The list is built once because it is enumerated twice.
            var list = audiobooks.ToList();
            // Any other row with the same Uri is deleted, so a path stays with one file row: the
            // incoming one. A book whose Files is null contributes nothing here.
            foreach (var file in list.SelectMany(a => a.Files ?? new List<AudiobookFile>()))
                conn.Execute("DELETE FROM AudiobookFile WHERE Uri = ? AND ID <> ?", file.Uri, file.ID);

            conn.InsertOrReplaceAllWithChildren(list, true);
            // Removes books that now have no file rows. The IS NOT NULL filter matters: a NULL
            // inside a NOT IN list makes the test unknown for every row, and then nothing would be
            // deleted.
            conn.Execute("DELETE FROM Audiobook WHERE ID NOT IN (SELECT AudiobookID FROM AudiobookFile WHERE AudiobookID IS NOT NULL)");
        });

        public Task DeleteAsync(IEnumerable<Guid> audiobookIds) => Write(conn =>
        {
            // For each id, chapters and bookmarks are deleted first because they are found through
            // the book's file rows, which are deleted next. The whole loop is one transaction.
            foreach (var id in audiobookIds)
            {
                conn.Execute("DELETE FROM AudiobookChapter WHERE AudiobookFileID IN (SELECT ID FROM AudiobookFile WHERE AudiobookID = ?)", id);
                conn.Execute("DELETE FROM Bookmark WHERE AudiobookFileID IN (SELECT ID FROM AudiobookFile WHERE AudiobookID = ?)", id);
                conn.Execute("DELETE FROM AudiobookFile WHERE AudiobookID = ?", id);
                conn.Execute("DELETE FROM PlaybackState WHERE AudiobookID = ?", id);
                conn.Execute("DELETE FROM AudiobookSeriesIntermediate WHERE AudiobookID = ?", id);
                conn.Execute("DELETE FROM Audiobook WHERE ID = ?", id);
            }
        });

        /// <summary>
        /// A file counts as present only when both its path and its size match and its book row
        /// still exists.
        /// </summary>
        public Task<bool> AudiobookFileExist(MediaWrapper wrapper) => Read(conn =>
            conn.ExecuteScalar<int>("SELECT COUNT(*) FROM AudiobookFile WHERE Uri = ? AND Filesize = ? AND AudiobookID IN (SELECT ID FROM Audiobook)",
                wrapper.Path, wrapper.Size) > 0);

        public Task<List<AudiobookFile>> GetAudiobookFiles(Guid audiobookId) =>
            Read(conn => conn.Query<AudiobookFile>("SELECT * FROM AudiobookFile WHERE AudiobookID = ?", audiobookId));

        /// <summary>
        /// Goes straight to the async connection, not through Read or Write.
        /// </summary>
        public Task UpdateAllAsync(IEnumerable<AudiobookFile> files) => connection.UpdateAllAsync(files.ToList());

        public Task UpdateLastPlayedTime(Guid audiobookId, DateTime lastModified) =>
            Write(conn => conn.Execute("UPDATE Audiobook SET LastModified = ? WHERE ID = ?", lastModified, audiobookId));

        public Task MarkAsFinished(Guid audiobookId, DateTime dateRead) =>
            Write(conn => conn.Execute("UPDATE Audiobook SET DateRead = ? WHERE ID = ?", dateRead, audiobookId));

        public Task MarkAsFinished(List<AudiobookView> audiobooks, bool finished)
        {
            // Unmarking stores DateTime.MinValue, not null, as the "not read" value.
            var dateRead = finished ? DateTime.UtcNow : DateTime.MinValue;
            return Write(conn =>
            {
                foreach (var audiobook in audiobooks)
                {
                    conn.Execute("UPDATE Audiobook SET DateRead = ? WHERE ID = ?", dateRead, audiobook.ID);
                    // The passed views are updated in memory as well, so callers see the new date
                    // without reloading.
                    audiobook.DateRead = dateRead;
                }
            });
        }

        /// <summary>
        /// Looks up by primary key. T must be a mapped table type.
        /// </summary>
        public Task<bool> Exists<T>(Guid id) where T : new() => Read(conn => conn.Find<T>(id) != null);

        /// <summary>
        /// Removes rows left without their owner, and books left without files.
        /// </summary>
        public Task Cleanup() => Write(conn =>
        {
            // The order matters, and each statement sees the earlier deletions within the
            // transaction. First go files without a book, then books without files, then chapters
            // and bookmarks of the removed files, then playback states and series links of the
            // removed books.
            conn.Execute("DELETE FROM AudiobookFile WHERE AudiobookID IS NULL OR AudiobookID NOT IN (SELECT ID FROM Audiobook)");
            conn.Execute("DELETE FROM Audiobook WHERE ID NOT IN (SELECT AudiobookID FROM AudiobookFile WHERE AudiobookID IS NOT NULL)");
            conn.Execute("DELETE FROM AudiobookChapter WHERE AudiobookFileID IS NULL OR AudiobookFileID NOT IN (SELECT ID FROM AudiobookFile)");
            conn.Execute("DELETE FROM Bookmark WHERE AudiobookFileID IS NULL OR AudiobookFileID NOT IN (SELECT ID FROM AudiobookFile)");
            conn.Execute("DELETE FROM PlaybackState WHERE AudiobookID IS NULL OR AudiobookID NOT IN (SELECT ID FROM Audiobook)");
            conn.Execute("DELETE FROM AudiobookSeriesIntermediate WHERE AudiobookID NOT IN (SELECT ID FROM Audiobook) OR AudiobookSeriesID NOT IN (SELECT ID FROM AudiobookSeries)");
        });

        /// <summary>
        /// The where text is appended after the FROM clause and may refer to the alias a. Its ?
        /// placeholders are bound from args.
        /// </summary>
        private static List<AudiobookView> LoadViews(SQLiteConnection conn, string where, object[] args)
        {
            // Size and Duration are sums over the book's files, and are NULL for a book without
            // files. The playback state is joined through a LIMIT 1 subquery, so a book with
            // several states still gives one row.
            var views = conn.Query<AudiobookView>(
                "SELECT a.ID, a.InfoHash, a.Title, a.Author, a.Reader, a.Genre, a.Date, a.Lyrics, a.DateCreated, a.DateUpdated, a.LastModified, a.DateRead, " +
                "(SELECT SUM(f.Filesize) FROM AudiobookFile f WHERE f.AudiobookID = a.ID) AS Size, " +
                "(SELECT SUM(f.Duration) FROM AudiobookFile f WHERE f.AudiobookID = a.ID) AS Duration, " +
                "p.TotalProgress, p.TotalDuration " +
                "FROM Audiobook a LEFT JOIN PlaybackState p ON p.ID = (SELECT s.ID FROM PlaybackState s WHERE s.AudiobookID = a.ID LIMIT 1) " + where,
                args);
            // No books means no file query.
            if (views.Count == 0) return views;

            // For one book only its files are read. For more, every file is read once and grouped
            // by book, instead of one query per book.
            var files = (views.Count == 1
                    ? conn.Query<AudiobookFile>("SELECT ID, AudiobookID, Uri, Disc, Track FROM AudiobookFile WHERE AudiobookID = ?", views[0].ID)
                    : conn.Query<AudiobookFile>("SELECT ID, AudiobookID, Uri, Disc, Track FROM AudiobookFile"))
                .ToLookup(f => f.AudiobookID);

            foreach (var view in views)
            {
                // Sorted by AudiobookFile's own ordering, using only the columns loaded above. A
                // book with no files gets an empty array from the lookup.
                view.Files = files[view.ID].Order().Select(f => f.Uri).ToArray();
                // An integer percentage of ticks. Example: 30 minutes into 10 hours gives 30 * 100
                // / 600 = 5. A zero or missing duration leaves Progress unset.
                if (view.TotalProgress.HasValue && view.TotalDuration > TimeSpan.Zero)
                    view.Progress = (int)(view.TotalProgress.Value.Ticks * 100 / view.TotalDuration.Value.Ticks);
            }

            return views;
        }

        #endregion

        #region Playback state

        public Task SavePlaybackState(PlaybackState state) => Write(conn =>
        {
            // Other states of the same book are deleted first, so each book keeps at most one: the
            // one being saved.
            conn.Execute("DELETE FROM PlaybackState WHERE AudiobookID = ? AND ID <> ?", state.AudiobookID, state.ID);
            conn.InsertOrReplace(state);
        });

        public Task DropPlaybackState(Guid audiobookId) =>
            Write(conn => conn.Execute("DELETE FROM PlaybackState WHERE AudiobookID = ?", audiobookId));

        public Task DeletePlaybackState(List<AudiobookView> audiobooks) => Write(conn =>
        {
            foreach (var audiobook in audiobooks)
                conn.Execute("DELETE FROM PlaybackState WHERE AudiobookID = ?", audiobook.ID);
        });

        /// <summary>
        /// Gives each book without a playback state one at its start.
        /// </summary>
        public Task CreatePlaybackStateIfNotExists(List<AudiobookView> audiobooks) => Write(conn =>
        {
            foreach (var audiobook in audiobooks)
            {
                // Books that already have a state are left untouched.
                if (conn.ExecuteScalar<int>("SELECT COUNT(*) FROM PlaybackState WHERE AudiobookID = ?", audiobook.ID) > 0) continue;

                var files = conn.Query<AudiobookFile>("SELECT * FROM AudiobookFile WHERE AudiobookID = ?", audiobook.ID);
                // The new state points at the first file in AudiobookFile's order, or Guid.Empty
                // when the book has no files. Its total duration is the sum of the file durations,
                // and Speed is 1.
                conn.Insert(new PlaybackState
                {
                    AudiobookID = audiobook.ID,
                    AudiobookFileID = files.Order().Select(f => f.ID).FirstOrDefault(),
                    TotalDuration = TimeSpan.FromTicks(files.Sum(f => f.Duration.Ticks)),
                    Speed = 1f
                });
            }
        });

        #endregion

        #region Series

        /// <summary>
        /// Only ID, Title and Author are read. Audiobooks and Date are left unset.
        /// </summary>
        public Task<List<AudiobookSeriesView>> GetAudiobookSeriesViewsNoRelations() =>
            Read(conn => conn.Query<AudiobookSeriesView>("SELECT ID, Title, Author FROM AudiobookSeries"));

        /// <summary>
        /// Series with their books' views.
        /// </summary>
        public Task<List<AudiobookSeriesView>> GetAudiobookSeriesViews() => Read(conn =>
        {
            // The series, all the book views and all the links are loaded once and joined in
            // memory, not queried per series.
            var series = conn.Query<AudiobookSeriesView>("SELECT ID, Title, Author FROM AudiobookSeries");
            var views = LoadViews(conn, "", new object[0]).ToDictionary(v => v.ID);
            var links = conn.Table<AudiobookSeriesIntermediate>().ToList().ToLookup(i => i.AudiobookSeriesID);

            foreach (var s in series)
            {
                // Links to books without a view are dropped. Distinct removes repeats when a book
                // is linked twice, since the same view object comes back from the dictionary each
                // time.
                s.Audiobooks = links[s.ID]
                    .Select(i => views.TryGetValue(i.AudiobookID, out var view) ? view : null)
                    .Where(v => v != null)
                    .Distinct()
                    .ToList();
                // The series date is its earliest book date, or DateTime.MinValue when it has no
                // books.
                s.Date = s.Audiobooks.Select(a => a.Date).DefaultIfEmpty(DateTime.MinValue).Min();
            }

            return series;
        });

        /// <summary>
        /// Writes only the series row, through the async connection. No relations are written.
        /// </summary>
        public Task InsertOrReplace(AudiobookSeries series) => connection.InsertOrReplaceAsync(series);

        public Task UpdateAsync(AudiobookSeriesView series) =>
            Write(conn => conn.Execute("UPDATE AudiobookSeries SET Title = ?, Author = ?, Modified = ? WHERE ID = ?",
                series.Title, series.Author, DateTime.UtcNow, series.ID));

        /// <summary>
        /// Links are removed before the series row, so no link is left pointing at a deleted
        /// series.
        /// </summary>
        public Task DeleteAsync(AudiobookSeriesView series) => Write(conn =>
        {
            conn.Execute("DELETE FROM AudiobookSeriesIntermediate WHERE AudiobookSeriesID = ?", series.ID);
            conn.Execute("DELETE FROM AudiobookSeries WHERE ID = ?", series.ID);
        });

        public Task AddToSeriesAsync(Guid seriesId, List<Guid> audiobookIds) => Write(conn =>
        {
            var series = conn.GetWithChildren<AudiobookSeries>(seriesId);
            // Skips ids already in the series and ids with no book row. UpdateWithChildren then
            // rewrites the series' links to match the list.
            foreach (var id in audiobookIds.Where(id => series.Audiobooks.All(a => a.ID != id)))
            {
                var audiobook = conn.Find<Audiobook>(id);
                if (audiobook != null) series.Audiobooks.Add(audiobook);
            }

            series.Modified = DateTime.UtcNow;
            conn.UpdateWithChildren(series);
        });

        public Task RemoveFromSeriesAsync(Guid seriesId, IEnumerable<Guid> audiobookIds) => Write(conn =>
        {
            // A set gives fast lookups. Ids that are not in the series have no effect.
            var ids = audiobookIds.ToHashSet();
            var series = conn.GetWithChildren<AudiobookSeries>(seriesId);
            series.Audiobooks.RemoveAll(a => ids.Contains(a.ID));
            series.Modified = DateTime.UtcNow;
            conn.UpdateWithChildren(series);
        });

        #endregion

        #region Chapters and bookmarks

        public Task<List<MediaItemView>> GetMediaItemViews(Guid audiobookId) => Read(conn =>
        {
            // Duration is computed in SQL as EndTime minus StartTime. Chapters are joined to their
            // files and filtered by the book.
            var items = conn.Query<MediaItemView>(
                "SELECT c.ID AS MediaId, c.Title, f.Title AS Subtitle, c.EndTime - c.StartTime AS Duration, f.Disc, f.Track, f.Uri, c.StartTime " +
                "FROM AudiobookChapter c JOIN AudiobookFile f ON f.ID = c.AudiobookFileID WHERE f.AudiobookID = ?",
                audiobookId);
            // An empty file title falls back to the file name without its extension:
            // "/x/Book/03.mp3" gives "03".
            foreach (var item in items.Where(i => string.IsNullOrEmpty(i.Subtitle)))
                item.Subtitle = Path.GetFileNameWithoutExtension(item.Uri);
            return items;
        });

        /// <summary>
        /// Bookmarks of the book, each with the chapter it falls in.
        /// </summary>
        public Task<List<BookmarkView>> GetBookmarkViews(Guid audiobookId) => Read(conn =>
            conn.Query<BookmarkView>(
                "SELECT b.ID, b.Title, b.Note, b.StartTime, b.Tags, b.AudiobookFileID, f.Disc, f.Track, f.Uri, " +
                "(SELECT c.Title FROM AudiobookChapter c WHERE c.AudiobookFileID = b.AudiobookFileID AND c.StartTime <= b.StartTime ORDER BY c.StartTime DESC LIMIT 1) AS ChapterTitle, " +
                "(SELECT c.StartTime FROM AudiobookChapter c WHERE c.AudiobookFileID = b.AudiobookFileID AND c.StartTime <= b.StartTime ORDER BY c.StartTime DESC LIMIT 1) AS ChapterStartTime " +
                "FROM Bookmark b JOIN AudiobookFile f ON f.ID = b.AudiobookFileID WHERE f.AudiobookID = ?",
                audiobookId));

        /// <summary>
        /// Goes straight to the async connection, not through Write.
        /// </summary>
        public Task InsertOrReplaceAsync(Bookmark bookmark) => connection.InsertOrReplaceAsync(bookmark);

        public Task DeleteBookmarkAsync(Guid id) => Write(conn => conn.Execute("DELETE FROM Bookmark WHERE ID = ?", id));

        #endregion

        #region Torrents and storage

        /// <summary>
        /// Only distinct, non-empty info hashes are returned.
        /// </summary>
        public Task<IEnumerable<string>> SelectInfoHashes() => Read<IEnumerable<string>>(conn =>
            conn.QueryScalars<string>("SELECT DISTINCT InfoHash FROM Audiobook WHERE InfoHash IS NOT NULL AND InfoHash <> ''"));

        /// <summary>
        /// A set, so repeated paths appear once.
        /// </summary>
        public Task<ICollection<string>> SelectFilePaths(string infoHash) => Read<ICollection<string>>(conn =>
            conn.QueryScalars<string>("SELECT f.Uri FROM AudiobookFile f JOIN Audiobook a ON a.ID = f.AudiobookID WHERE a.InfoHash = ?", infoHash)
                .ToHashSet());

        /// <summary>
        /// True when every file of a torrent book lies in the storage.
        /// </summary>
        public Task<bool> ValidateStorage(Java.IO.File storage)
        {
            // Counts torrent-book files whose path does not start with the storage folder. Zero
            // means valid, so with no torrent books at all the result is true.
            var prefix = storage.AbsolutePath.TrimEnd('/') + "/";
            return Read(conn => conn.ExecuteScalar<int>(
                "SELECT COUNT(*) FROM AudiobookFile f JOIN Audiobook a ON a.ID = f.AudiobookID " +
                "WHERE a.InfoHash IS NOT NULL AND a.InfoHash <> '' AND substr(f.Uri, 1, length(?)) <> ?", prefix, prefix) == 0);
        }

        /// <summary>
        /// The storages (the folders holding the info-hash folders) torrent books lie in.
        /// </summary>
        public Task<IEnumerable<string>> GetStoragePaths() => Read<IEnumerable<string>>(conn =>
            TorrentFiles(conn)
                .Select(t => StorageIndex(t) is var i && i > 0 ? t.Uri.Substring(0, i) : null)
                .Where(p => p != null)
                .Distinct()
                .ToList());

        /// <summary>
        /// Points the paths of torrent books' files into the storage.
        /// </summary>
        public Task MoveStorage(Java.IO.File storage) => Write(conn =>
        {
            // Keeps everything from "/<infohash>/" onward and puts the storage path before it.
            // Example: "/old/ABC/Book/01.mp3" with storage "/new/" becomes "/new/ABC/Book/01.mp3".
            // Paths without the segment are left as they are.
            foreach (var file in TorrentFiles(conn))
            {
                var index = StorageIndex(file);
                if (index < 0) continue;
                conn.Execute("UPDATE AudiobookFile SET Uri = ? WHERE ID = ?", storage.AbsolutePath.TrimEnd('/') + file.Uri.Substring(index), file.ID);
            }
        });

        /// <summary>
        /// Row shape for the TorrentFiles query: a file's id and path joined with its book's info
        /// hash.
        /// </summary>
        private class TorrentFile
        {
            public Guid ID { get; set; }
            public string Uri { get; set; }
            public string InfoHash { get; set; }
        }

        private static List<TorrentFile> TorrentFiles(SQLiteConnection conn) =>
            conn.Query<TorrentFile>("SELECT f.ID, f.Uri, a.InfoHash FROM AudiobookFile f JOIN Audiobook a ON a.ID = f.AudiobookID WHERE a.InfoHash IS NOT NULL AND a.InfoHash <> ''");

        /// <summary>
        /// Case-insensitive position of "/&lt;infohash&gt;/" in the path, or -1 when it is absent
        /// or Uri is null. GetStoragePaths requires a position above 0, so a path starting with the
        /// segment gives no storage.
        /// </summary>
        private static int StorageIndex(TorrentFile file) => file.Uri?.IndexOf("/" + file.InfoHash + "/", StringComparison.OrdinalIgnoreCase) ?? -1;

        #endregion

        /// <summary>
        /// The query runs on the thread pool while holding the connection's lock. No other use of
        /// this connection can interleave with it, even when it runs several statements.
        /// </summary>
        private Task<T> Read<T>(Func<SQLiteConnection, T> query) => Task.Run(() =>
        {
            var conn = connection.GetConnection();
            using (conn.Lock())
            {
                return query(conn);
            }
        });

        /// <summary>
        /// The whole action runs as one transaction through RunInTransactionAsync. If the action
        /// throws, its statements are rolled back and the returned task faults.
        /// </summary>
        private Task Write(Action<SQLiteConnection> action) => connection.RunInTransactionAsync(action);
    }
}
