/*
 * Builds the media-browser tree an Android media client walks (recent books, authors, series and
 * storage folders), along with search and the chapter playback queue. LoadChildren turns a parent
 * id into a URI. It loads the library into a cached LibraryResult if that is missing or flagged
 * stale, then sends the id, minus its query, to one loader per branch. Loaders read parameters
 * such as author, series id or folder path back from the query and build items through the
 * CreateMediaItem overloads. OnChanged marks the cache stale for the next request. OnPlayed edits
 * the cached views in place, so the recent list reorders without a reload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Android.Content;
using Android.Net;
using Android.OS;
using Android.Runtime;
using Android.Support.V4.Media;
using Android.Support.V4.Media.Session;
using Babel.Android.Models;
using Babel.Android.Utils.Storage;
using Babel.Android.Utils.Torrents;
using Babel.Android.ViewModels;
using NLog;
using JavaList = Android.Runtime.JavaList<Android.Support.V4.Media.MediaBrowserCompat.MediaItem>;
using QueueItem = Android.Support.V4.Media.Session.MediaSessionCompat.QueueItem;
using Uri = Android.Net.Uri;
using static System.IO.Path;

using AndroidOS = Android.OS;
using AndroidX.Core.Net;

namespace Babel.Android.Utils.Playback
{
	public class AudiobookProvider
	{
		/// <summary>
		/// Each package here gets read permission on every cover URI built by GetCoverUri, so those
		/// processes can open covers served from this app.
		/// </summary>
		public static readonly List<string> PackageWhitelist = new List<string> {
			"com.android.systemui",
			"com.google.android.projection.gearhead",
			"com.google.android.wearable.app",
			"com.google.android.autosimulator",
			"com.google.android.googlequicksearchbox"
		};
		private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Prefix of every browse id; child ids add a path segment and, where needed, a query
		/// ("?author=", "?id=", "?path=") that LoadChildren strips before matching.
		/// </summary>
		public const string MEDIA_ID_ROOT = "//__ROOT__";
		public const string RECENT_ID = MEDIA_ID_ROOT + "/recent";
		public const string AUTHORS_ID = MEDIA_ID_ROOT + "/authors";
		public const string AUTHOR_ID = MEDIA_ID_ROOT + "/author";
		public const string SERIES_ID = MEDIA_ID_ROOT + "/series";
		public const string STORAGE_ID = MEDIA_ID_ROOT + "/storage";

		public const string CONTENT_STYLE_SUPPORTED = "android.media.browse.CONTENT_STYLE_SUPPORTED";
		/// <summary>
		/// Extras keys telling a browsing client how to lay out children; GetContentStyle fills
		/// both into each generic item's extras.
		/// </summary>
		public const string CONTENT_STYLE_PLAYABLE_HINT = "android.media.browse.CONTENT_STYLE_PLAYABLE_HINT";
		public const string CONTENT_STYLE_BROWSABLE_HINT = "android.media.browse.CONTENT_STYLE_BROWSABLE_HINT";

		public const int CONTENT_STYLE_LIST_ITEM_HINT_VALUE = 1;
		public const int CONTENT_STYLE_GRID_ITEM_HINT_VALUE = 2;


		#region Fields

		private Context Context { get; }
		private Uri DefaultCoverArt { get; }
		private readonly AudiobooksDatabase database = AudiobooksDatabase.GetInstance();

		/// <summary>
		/// Library snapshot shared by all loaders and by OnPlayed; null until the first
		/// LoadChildren call.
		/// </summary>
		private LibraryResult LibraryResult { get; set; }
		/// <summary>
		/// Set by OnChanged; makes the next LoadChildren reload LibraryResult before answering.
		/// </summary>
		private bool reloadLibrary = false;
		#endregion

		public AudiobookProvider(Context context)
		{
			Context = context;
			DefaultCoverArt = DataUtils.GetResourceUri(context.Resources, Resource.Drawable.default_cover);
		}

		/// <summary>
		/// Example: "//__ROOT__/author?author=Le%20Guin" matches AUTHOR_ID after the query is
		/// removed, and LoadAuthor reads "Le Guin" from the full uri. An unknown id returns null;
		/// any failure is logged and rethrown to the caller.
		/// </summary>
		public async Task<JavaList> LoadChildren(string parentId)
		{
			Uri uri = UriKt.ToUri(parentId);
			string id = DataUtils.RemoveQuery(uri).ToString();

			try
			{
				if (LibraryResult == null || reloadLibrary)
				{
					// Cleared before the load, so a change during it is kept for the next request.
					reloadLibrary = false;
					// The predicate hands LoadLibrary a per-view check against
					// AudiobookStorageManager.Exists.
					LibraryResult = await LibraryViewModel.LoadLibrary(view => AudiobookStorageManager.Instance.Exists(view));
				}

				switch (id)
				{
					case MEDIA_ID_ROOT:
						return LoadRoots();
					case RECENT_ID:
						return LoadAudiobooks(LibraryResult);
					case AUTHORS_ID:
						return LoadAuthors(LibraryResult);
					case AUTHOR_ID:
						return LoadAuthor(uri, LibraryResult);
					case SERIES_ID:
						return LoadSeries(uri, LibraryResult);
					case STORAGE_ID:
						return LoadStorage(uri, LibraryResult);
					default:
						return null;
				}
			}
			catch (Exception e)
			{
				Logger.Error(e);
				throw;
			}
		}

		/// <summary>
		/// Reads the database, not the cache; returns the id of the view with the newest
		/// LastModified, or null when there are none.
		/// </summary>
		public async Task<string> GetLastAudiobook()
		{
			List<AudiobookView> audiobooks = await database.GetAudiobookViews();
			AudiobookView audiobook = audiobooks.OrderByDescending(a => a.LastModified).FirstOrDefault();
			return audiobook == null ? null : $"{audiobook.ID}";
		}

		/// <summary>
		/// The query becomes lowercase word tokens, and a book matches when every token appears in
		/// its author or its title. For example, "tolkien hobbit" matches author "J.R.R. Tolkien"
		/// with title "The Hobbit". A query with no word characters has no tokens, so All is true
		/// and the first book in database order is returned. With no match the result is null.
		/// </summary>
		public async Task<string> SearchAudiobook(string query, Bundle extras)
		{
			List<AudiobookView> audiobooks = await database.GetAudiobookViews();
			string[] q = Regex.Matches(query, @"\w+").OfType<Match>().Select(m => m.Value.ToLower()).ToArray();
			List<AudiobookView> filtered = audiobooks
				.Where(a => q.All(w => (a.Author?.ToLower().Contains(w) ?? false) || (a.Title?.ToLower().Contains(w) ?? false)))
				.ToList();
			AudiobookView audiobook = filtered.FirstOrDefault();
			return audiobook == null ? null : $"{audiobook.ID}";
		}

		/// <summary>
		/// Uses the same tokenizing, against chapter titles in all files. On a hit it returns the
		/// audiobook's id, not the chapter's, so the caller still chooses the position.
		/// </summary>
		public string SearchChapter(string query, Bundle extras, Audiobook audiobook)
		{
			string[] q = Regex.Matches(query, @"\w+").OfType<Match>().Select(m => m.Value.ToLower()).ToArray();
			List<AudiobookChapter> chapters = audiobook.Files
				.SelectMany(f => f.Chapters)
				.Where(a => q.All(w => a.Title?.ToLower().Contains(w) ?? false))
				.ToList();
			AudiobookChapter chapter = chapters.FirstOrDefault();

			if (chapter != null)
			{
				return $"{audiobook.ID}";
			}

			return null;
		}

		#region Roots

		/// <summary>
		/// Only three fixed browsable nodes, in this order; series nodes are reached through an
		/// author, not from the root.
		/// </summary>
		private JavaList LoadRoots()
		{
			JavaList roots = new JavaList();
			using (MediaBrowserCompat.MediaItem recent = CreateMediaItem(RECENT_ID, Context.GetString(Resource.String.library_recent)))
			{
				roots.Add(recent);
				using (MediaBrowserCompat.MediaItem authors = CreateMediaItem(AUTHORS_ID, Context.GetString(Resource.String.library_authors)))
				{
					roots.Add(authors);
					using (MediaBrowserCompat.MediaItem storage = CreateMediaItem(STORAGE_ID, Context.GetString(Resource.String.library_storage)))
					{
						roots.Add(storage);
						return roots;
					}
				}
			}
		}

		#endregion

		#region Audiobooks

		/// <summary>
		/// Sorted newest LastModified first, so books bumped by OnPlayed rise to the top of the
		/// next listing.
		/// </summary>
		private JavaList LoadAudiobooks(LibraryResult result)
		{
			JavaList audiobooks = new JavaList();
			List<AudiobookView> list = result.Audiobooks.OrderByDescending(a => a.LastModified).ToList();
			foreach (var view in list)
			{
				using (MediaBrowserCompat.MediaItem item = CreateMediaItem(view))
				{
					audiobooks.Add(item);
				}
			}

			return audiobooks;
		}

		#endregion

		#region Authors

		/// <summary>
		/// Author keys are sorted with the default string comparer and put into the id URI-encoded.
		/// An empty author is shown with the localized "no author" label but keeps its empty value
		/// in the id.
		/// </summary>
		private JavaList LoadAuthors(LibraryResult result)
		{
			JavaList authors = new JavaList();
			if (result.ByAuthor == null)
			{
				return authors;
			}

			foreach (var author in result.ByAuthor.Keys.OrderBy(k => k))
			{
				using (MediaBrowserCompat.MediaItem item = CreateMediaItem(
						AUTHOR_ID + "?author=" + Uri.Encode(author),
						string.IsNullOrEmpty(author) ? Context.GetString(Resource.String.library_no_author) : author)
					)
				{
					authors.Add(item);
				}
			}

			return authors;
		}

		/// <summary>
		/// ByAuthor values are mixed: audiobook views become playable items and series views become
		/// browsable SERIES_ID nodes carrying the series Guid. Values of any other type are
		/// skipped.
		/// </summary>
		private JavaList LoadAuthor(Uri uri, LibraryResult result)
		{
			JavaList authorBooks = new JavaList();
			string author = uri.GetQueryParameter("author");
			if (result.ByAuthor == null || !result.ByAuthor.ContainsKey(author))
			{
				return authorBooks;
			}

			foreach (var view in result.ByAuthor[author])
			{
				if (view is AudiobookView audiobookView)
				{
					using (MediaBrowserCompat.MediaItem item = CreateMediaItem(audiobookView))
					{
						authorBooks.Add(item);
					}
				}
				else if (view is AudiobookSeriesView seriesView)
				{
					using (MediaBrowserCompat.MediaItem item = CreateMediaItem(
							$"{SERIES_ID}?id={seriesView.ID}",
							seriesView.Title)
						)
					{
						authorBooks.Add(item);
					}
				}
			}

			return authorBooks;
		}

		#endregion

		#region Series

		private JavaList LoadSeries(Uri uri, LibraryResult result)
		{
			JavaList books = new JavaList();
			string idParam = uri.GetQueryParameter("id");
			// Guid.Parse throws on a missing or malformed id; LoadChildren then logs and rethrows.
			Guid seriesId = Guid.Parse(idParam);
			AudiobookSeriesView series = result.Series.FirstOrDefault(s => s.ID == seriesId);
			if (series == null)
			{
				return books;
			}

			// Book order within a series follows the user's series sorting preference.
			foreach (var view in series.Audiobooks.Order(App.PreferencesManager.SeriesBooksSorting))
			{
				using (MediaBrowserCompat.MediaItem item = CreateMediaItem(view))
				{
					books.Add(item);
				}
			}

			return books;
		}

		#endregion

		#region Storage

		/// <summary>
		/// Four cases by "path". Without one, it lists top-level storages and the favorites node.
		/// "favorites" lists favorite folders. The app's own storage lists its grandchild folders,
		/// then books in its direct children. Any other path lists that folder's direct subfolders,
		/// then its own books.
		/// </summary>
		private JavaList LoadStorage(Uri uri, LibraryResult result)
		{
			JavaList audiobooks = new JavaList();

			string param = uri.GetQueryParameter("path");
			if (result.ByDirectory == null)
			{
				return audiobooks;
			}

			if (string.IsNullOrEmpty(param))
			{
				// A storage is listed only if its root path is itself a ByDirectory key; it is
				// named "SD card" or the device manufacturer and model.
				IEnumerable<StorageInfo> storages = StorageUtils.GetExternalStorageInfos().Where(info => result.ByDirectory.ContainsKey(info.RootPath));
				foreach (StorageInfo info in storages)
				{
					string name = info.IsSdCard ? Context.GetString(Resource.String.library_storage_sd_card) : Build.Manufacturer + " " + Build.Model;
					using (MediaBrowserCompat.MediaItem item = CreateMediaItem(StoragePathId(info.RootPath), name))
					{
						audiobooks.Add(item);
					}
				}

				string internalStoragePath = TorrentStorageManager.Instance.Storage.AbsolutePath;
				if (result.ByDirectory.ContainsKey(internalStoragePath))
				{
					using (MediaBrowserCompat.MediaItem item = CreateMediaItem(StoragePathId(internalStoragePath), Context.GetString(Resource.String.library_application)))
					{
						audiobooks.Add(item);
					}
				}

				// FavoriteFolders may be null; the favorites node appears only when at least one
				// favorite is a library directory.
				List<string> favorites = App.PreferencesManager.FavoriteFolders?.Where(f => result.ByDirectory.ContainsKey(f)).ToList();
				if (favorites?.Any() == true)
				{
					using (MediaBrowserCompat.MediaItem item = CreateMediaItem(STORAGE_ID + "?path=favorites", Context.GetString(Resource.String.library_favorites)))
					{
						audiobooks.Add(item);
					}
				}

				return audiobooks;
			}

			if (param == "favorites")
			{
				List<string> favorites = App.PreferencesManager.FavoriteFolders ?? new List<string>();
				favorites = favorites.Where(f => result.ByDirectory.ContainsKey(f)).NaturalOrderBy(f => f).ToList();
				foreach (string favorite in favorites)
				{
					using (MediaBrowserCompat.MediaItem item = CreateMediaItem(StoragePathId(favorite), GetFileName(favorite)))
					{
						audiobooks.Add(item);
					}
				}
			}
			else if (param == TorrentStorageManager.Instance.Storage.AbsolutePath)
			{
				// The level of direct children is skipped. Each child's subfolders are gathered,
				// then sorted together by folder name rather than full path. Books directly in the
				// storage root are not listed.
				List<string> paths = new List<string>();
				List<string> childDirectories = GetAudiobookDirectories(param, result);
				foreach (string directory in childDirectories)
				{
					paths.AddRange(GetAudiobookDirectories(directory, result));
				}
				paths = paths.NaturalOrderBy(GetFileName).ToList();
				foreach (string path in paths)
				{
					using (MediaBrowserCompat.MediaItem item = CreateMediaItem(StoragePathId(path), GetFileName(path)))
					{
						audiobooks.Add(item);
					}
				}

				IEnumerable<AudiobookView> bookViews = childDirectories
					.Select(directory => GetAudiobooks(directory, result))
					.SelectMany(audiobooks => audiobooks);

				foreach (AudiobookView view in bookViews)
				{
					// Views are checked against storage again here, at browse time.
					if (AudiobookStorageManager.Instance.Exists(view))
					{
						using (MediaBrowserCompat.MediaItem item = CreateMediaItem(view))
						{
							audiobooks.Add(item);
						}
					}
				}
			}
			else
			{
				// Subfolders come before books; both come from ByDirectory keys only.
				List<string> childDirectories = GetAudiobookDirectories(param, result);
				foreach (string directory in childDirectories)
				{
					using (MediaBrowserCompat.MediaItem item = CreateMediaItem(StoragePathId(directory), GetFileName(directory)))
					{
						audiobooks.Add(item);
					}
				}

				IEnumerable<AudiobookView> bookViews = GetAudiobooks(param, result);
				foreach (AudiobookView view in bookViews)
				{
					if (AudiobookStorageManager.Instance.Exists(view))
					{
						using (MediaBrowserCompat.MediaItem item = CreateMediaItem(view))
						{
							audiobooks.Add(item);
						}
					}
				}
			}

			return audiobooks;
		}

		/// <summary>
		/// The id of a storage node: the path is URI-encoded, so a name holding "&amp;" or "#"
		/// reads back whole from the query.
		/// </summary>
		private static string StoragePathId(string path) => STORAGE_ID + "?path=" + Uri.Encode(path);

		/// <summary>
		/// Keeps keys exactly one level below path: same prefix plus separator, same separator
		/// count. Example: "/a/b" becomes prefix "/a/b/" with 3 separators; "/a/b/c" (3) is kept,
		/// "/a/b/c/d" (4) is dropped. A folder holding only deeper books is not a key, so it never
		/// appears.
		/// </summary>
		private static List<string> GetAudiobookDirectories(string path, LibraryResult result)
		{
			string pathWithEnding = path + DirectorySeparatorChar;
			var level = pathWithEnding.Count(c => c == DirectorySeparatorChar);
			return result.ByDirectory.Keys
				.Where(k => k.StartsWith(pathWithEnding) && k.Count(c => c == DirectorySeparatorChar) == level)
				.NaturalOrderBy(s => s)
				.ToList();
		}

		/// <summary>
		/// Books stored directly in path, in natural order of each book's first file; empty when
		/// the key is missing or its value is null.
		/// </summary>
		private static IEnumerable<AudiobookView> GetAudiobooks(string path, LibraryResult result)
		{
			var audiobooks = new List<AudiobookView>();
			if (result.ByDirectory.ContainsKey(path) && result.ByDirectory[path] != null)
			{
				audiobooks.AddRange(result.ByDirectory[path]
					.NaturalOrderBy(a => a.Files.First())
				);
			}

			return audiobooks;
		}

		#endregion

		#region Event Handling

		/// <summary>
		/// Changes only the in-memory snapshot; nothing happens if the library isn't loaded yet or
		/// the id is absent.
		/// </summary>
		public void OnPlayed(Guid id)
		{
			AudiobookView view = LibraryResult?.Audiobooks?.FirstOrDefault(a => a.ID == id);
			if (view == null)
			{
				return;
			}

			view.LastModified = DateTime.UtcNow;
		}

		public void OnChanged()
		{
			reloadLibrary = true;
		}


		#endregion

		#region Creators

		/// <summary>
		/// Flattens every chapter: files in Order() sequence, chapters by StartTime, with track
		/// numbers counted from 0 across files. Two files of 3 and 2 chapters give tracks 0 to 4.
		/// The chapter matching current gets a "* " title prefix; current is dereferenced for every
		/// chapter.
		/// </summary>
		public static global::Android.Runtime.JavaList<QueueItem> LoadQueue(Audiobook audiobook, AudiobookChapter current)
		{
			global::Android.Runtime.JavaList<QueueItem> queue = new global::Android.Runtime.JavaList<QueueItem>();
			if (audiobook == null)
			{
				return queue;
			}
			var files = audiobook.Files.Order().ToList();
			int trackNumber = 0;
			foreach (AudiobookFile file in files)
			{
				var chapters = file.Chapters.OrderBy(c => c.StartTime).ToList();
				foreach (var chapter in chapters)
				{
					using (QueueItem item = CreateQueueItem(chapter, trackNumber++, chapter.ID == current.ID))
					{
						queue.Add(item);
					}
				}
			}
			return queue;
		}

		#region Creators

		/// <summary>
		/// Browsable by default; when no extras are given, the list-style hints from
		/// GetContentStyle are attached.
		/// </summary>
		private static MediaBrowserCompat.MediaItem CreateMediaItem(string id, string title, string subtitle = null, Uri iconUri = null, Bundle extras = null, int flags = MediaBrowserCompat.MediaItem.FlagBrowsable)
		{
			using (MediaDescriptionCompat.Builder builder = new MediaDescriptionCompat.Builder())
			using (MediaDescriptionCompat mediaDescription = builder.SetMediaId(id)
				.SetTitle(title)
				.SetSubtitle(subtitle)
				.SetIconUri(iconUri)
				.SetExtras(extras ?? GetContentStyle())
				.Build())
			{
				return new MediaBrowserCompat.MediaItem(mediaDescription, flags);
			}
		}

		/// <summary>
		/// Media id is the audiobook Guid, the same form GetLastAudiobook and SearchAudiobook
		/// return. Duration goes in extras as milliseconds.
		/// </summary>
		private MediaBrowserCompat.MediaItem CreateMediaItem(AudiobookView audiobook)
		{
			using (AndroidOS.Bundle data = new AndroidOS.Bundle())
			using (MediaDescriptionCompat.Builder builder = new MediaDescriptionCompat.Builder())
			{
				data.PutLong(MediaMetadataCompat.MetadataKeyDuration, (long)audiobook.Duration.TotalMilliseconds);

				builder.SetMediaId(audiobook.ID.ToString() ?? "")
					.SetTitle(audiobook.Title)
					.SetSubtitle(audiobook.Author)
					.SetIconUri(GetCoverUri(audiobook.ID))
					.SetExtras(data);
				using (MediaDescriptionCompat description = builder.Build())
				{
					return new MediaBrowserCompat.MediaItem(description, MediaBrowserCompat.MediaItem.FlagPlayable);
				}
			}
		}

		/// <summary>
		/// Duration is the chapter span: start 00:01:00, end 00:03:30 gives 150000 ms. The track
		/// number is also the queue item id.
		/// </summary>
		private static QueueItem CreateQueueItem(AudiobookChapter chapter, int trackNumber, bool isCurrent)
		{
			long duration = (long)(chapter.EndTime - chapter.StartTime).TotalMilliseconds;
			using (AndroidOS.Bundle data = new AndroidOS.Bundle())
			using (MediaDescriptionCompat.Builder builder = new MediaDescriptionCompat.Builder())
			{
				data.PutLong(MediaMetadataCompat.MetadataKeyDuration, duration);
				data.PutLong(MediaMetadataCompat.MetadataKeyTrackNumber, trackNumber);
				builder.SetMediaId(chapter.ID.ToString())
					.SetTitle(isCurrent
						? $"* {chapter.Title}"
						: chapter.Title
					)
					.SetExtras(data);
				using (MediaDescriptionCompat description = builder.Build())
				{
					return new QueueItem(description, trackNumber);
				}
			}
		}

		/// <summary>
		/// Falls back to the default cover when no cover file exists or any step throws. Otherwise
		/// read permission is granted to every whitelisted package on each call.
		/// </summary>
		public Uri GetCoverUri(Guid audiobookID)
		{
			try
			{
				string path = CoverStorageManager.Instance.GetPathIfExists(audiobookID);
				if (string.IsNullOrEmpty(path))
				{
					return DefaultCoverArt;
				}

				Uri uri = DataUtils.GetUriForFile(Context, path);
				foreach (string packageName in PackageWhitelist)
				{
					Context.GrantUriPermission(packageName, uri, ActivityFlags.GrantReadUriPermission);
				}
				return uri;
			}
			catch (Exception e)
			{
				Logger.Error(e);
				return DefaultCoverArt;
			}
		}

		#endregion

		/// <summary>
		/// Both hints default to the list style; callers can pass the grid value per kind.
		/// </summary>
		private static Bundle GetContentStyle(int browsableHint = CONTENT_STYLE_LIST_ITEM_HINT_VALUE, int playableHint = CONTENT_STYLE_LIST_ITEM_HINT_VALUE)
		{
			Bundle bundle = new Bundle();
			bundle.PutInt(CONTENT_STYLE_BROWSABLE_HINT, browsableHint);
			bundle.PutInt(CONTENT_STYLE_PLAYABLE_HINT, playableHint);
			return bundle;
		}

		#endregion
	}
}
