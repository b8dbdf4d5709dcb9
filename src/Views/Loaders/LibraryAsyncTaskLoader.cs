/*
 * Loads the whole library in the background for a support-library loader: all audiobook views, all
 * series views, and the audiobooks that belong to no series. The result is kept in a Java wrapper
 * that is redelivered on each start. A library broadcast receiver, registered on first start,
 * marks content changed for new, changed, deleted, refreshed, merged or split items so the loader
 * reloads. A played event instead updates the cached book's LastModified and redelivers without a
 * database read, and reset unregisters the receiver and drops the cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Runtime;
using Android.Support.V4.Content;
using Babel.Android.Services.Receivers;
using Babel.Android.Utils;
using Microsoft.AppCenter.Crashes;
using NLog;
using Polly;
using Exception = System.Exception;

namespace Babel.Android.Views.Loaders
{
	/// <summary>
	/// Snapshot of one load; LoadLibrary derives NoSeries from the other two lists.
	/// </summary>
	public class LibraryResult
	{
		public List<AudiobookView> Audiobooks { get; set; }
		public List<AudiobookSeriesView> Series { get; set; }
		public List<AudiobookView> NoSeries { get; set; }
	}

	public class LibraryAsyncTaskLoader : AsyncTaskLoader
	{
		private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Holds the last result between loads; a null Obj means nothing is loaded yet, which
		/// OnStartLoading uses to decide on a load.
		/// </summary>
		private readonly JavaObjectWrapper<LibraryResult> wrapper = new JavaObjectWrapper<LibraryResult>();
		private readonly AudiobooksDatabase database = AudiobooksDatabase.GetInstance();

		private LibraryReceiver libraryReceiver;

		public LibraryAsyncTaskLoader(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
		{
		}

		public LibraryAsyncTaskLoader(Context context) : base(context)
		{
		}

		protected override void OnStartLoading()
		{
			Logger.Debug("[LibraryAsyncTaskLoader] OnStartLoading");
			// A cached result is handed back at once so a restarted screen shows data before any
			// reload.
			if (wrapper.Obj != null)
			{
				DeliverResult(wrapper);
			}

			// Registered once and kept until OnReset, so repeated starts do not add receivers.
			if (libraryReceiver == null)
			{
				libraryReceiver = new LibraryReceiver();
				libraryReceiver.New += LibraryReceiverOnNew;
				libraryReceiver.Played += LibraryReceiverOnPlayed;
				libraryReceiver.Changed += LibraryReceiverOnChanged;
				libraryReceiver.Deleted += LibraryReceiverOnDeleted;
				libraryReceiver.FileDeleted += LibraryReceiverOnFileDeleted;
				libraryReceiver.Refresh += LibraryReceiverOnRefresh;
				libraryReceiver.Merged += LibraryReceiverOnMerged;
				libraryReceiver.Split += LibraryReceiverOnSplit;
				Context.RegisterReceiver(libraryReceiver, new IntentFilter("com.android.babel.01D78C3F015742BFA40CEC608EF15454"));
			}

			// TakeContentChanged also clears the flag OnContentChanged set while stopped, so a
			// pending change causes one reload.
			if (TakeContentChanged() || wrapper.Obj == null)
			{
				ForceLoad();
			}
		}

		public override Java.Lang.Object LoadInBackground()
		{
			Logger.Debug("[LibraryAsyncTaskLoader] LoadInBackground");
			// Retry(10) allows ten retries after the first try, so LoadLibrary can run up to 11
			// times, each failure logged with its count.
			var policy = Policy
				.Handle<Exception>()
				.Retry(10, (exception, retryCount) =>
				{
					Logger.Debug($"[LibraryAsyncTaskLoader] ERROR retryCount={retryCount}");
				});
				
			try
			{
				wrapper.Obj = policy.Execute(LoadLibrary);
			}
			catch (Exception e)
			{
				Logger.Error(e);
				// When every attempt fails, an empty result is stored so consumers get empty
				// lists, not null.
				wrapper.Obj = new LibraryResult
				{
					Audiobooks = new List<AudiobookView>(),
					Series = new List<AudiobookSeriesView>(),
					NoSeries = new List<AudiobookView>()
				};
			}

			return wrapper;
		}
		
		private LibraryResult LoadLibrary()
		{
			// Both queries start together, and this background thread blocks until both finish;
			// null results become empty lists.
			var audiobookTask = database.GetAudiobookViews();
			var seriesTask = database.GetAudiobookSeriesViews();

			System.Threading.Tasks.Task.WhenAll(audiobookTask, seriesTask).Wait();

			var result = new LibraryResult
			{
				Audiobooks = audiobookTask.Result ?? new List<AudiobookView>(),
				Series = seriesTask.Result ?? new List<AudiobookSeriesView>()
			};

			foreach (var audiobookView in result.Audiobooks)
			{
				try
				{
					// Untitled books fall back to their directory name; a failure there is logged
					// per book, so it neither fails the load nor triggers a retry.
					if (string.IsNullOrEmpty(audiobookView.Title))
					{
						audiobookView.Title = audiobookView.GetDirectoryName();
					}
				}
				catch (Exception e)
				{
					Logger.Error(e);
				}
			}

			// Example: series A lists books 1 and 2 and the library holds 1, 2 and 3, so NoSeries
			// becomes [3].
			var audiobookWithSeriesIds = result.Series.SelectMany(s => s.Audiobooks).ToList();
			result.NoSeries = result.Audiobooks.Where(a => !audiobookWithSeriesIds.Contains(a.ID)).ToList();

			return result;
		}

		protected override void OnReset()
		{
			Logger.Debug("[LibraryAsyncTaskLoader] OnReset");
			// Every handler is detached before unregistering, and the cache is cleared so the next
			// start loads afresh.
			if (libraryReceiver != null)
			{
				libraryReceiver.New -= LibraryReceiverOnNew;
				libraryReceiver.Played -= LibraryReceiverOnPlayed;
				libraryReceiver.Changed -= LibraryReceiverOnChanged;
				libraryReceiver.Deleted -= LibraryReceiverOnDeleted;
				libraryReceiver.FileDeleted -= LibraryReceiverOnFileDeleted;
				libraryReceiver.Refresh -= LibraryReceiverOnRefresh;
				libraryReceiver.Merged -= LibraryReceiverOnMerged;
				libraryReceiver.Split -= LibraryReceiverOnSplit;
				Context.UnregisterReceiver(libraryReceiver);
				libraryReceiver = null;
			}

			if (wrapper != null)
			{
				wrapper.Obj = null;
			}
		}

		private void LibraryReceiverOnPlayed(object sender, Guid id)
		{
			try
			{
				// With no cached result or no matching book, a full reload is requested instead.
				var audiobookView = wrapper.Obj?.Audiobooks.FirstOrDefault(a => a.ID == id);
				if (audiobookView == null)
				{
					OnContentChanged();
					return;
				}

				// Only the timestamp changes, so the cached wrapper is redelivered without
				// touching the database.
				audiobookView.LastModified = DateTime.UtcNow;
				DeliverResult(wrapper);
			}
			catch (Exception e)
			{
				Crashes.TrackError(e);
			}
		}

		private void LibraryReceiverOnNew(object sender, int i)
		{
			// Every other library event invalidates the cache and reloads fully.
			OnContentChanged();
		}

		private void LibraryReceiverOnChanged(object sender, Guid guid)
		{
			OnContentChanged();
		}

		private void LibraryReceiverOnDeleted(object sender, Guid[] ids)
		{
			OnContentChanged();
		}

		private void LibraryReceiverOnFileDeleted(object sender, Guid[] ids)
		{
			OnContentChanged();
		}

		private void LibraryReceiverOnRefresh(object sender, EventArgs eventArgs)
		{
			OnContentChanged();
		}

		private void LibraryReceiverOnSplit(object sender, Guid e)
		{
			OnContentChanged();
		}

		private void LibraryReceiverOnMerged(object sender, Guid e)
		{
			OnContentChanged();
		}
	}
}
