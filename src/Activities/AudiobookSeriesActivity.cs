/*
 * Shows one audiobook series: on each resume it reads the series id from the launching intent,
 * loads the series and its audiobooks from the shared database and fills a list adapter on the UI
 * thread. While the activity is started it binds to the torrent download service and listens for
 * that service's start broadcast. Either event starts a repeating job that merges torrent progress
 * into the loaded audiobooks and dispatches list diffs, and the job stops itself once the service
 * reports no activity. A toolbar sheet edits the series or confirms deleting it, and each row's
 * more button opens a second sheet that moves, removes or deletes that book. Each of those book
 * changes reloads the list through Startup and announces the change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Support.V4.App;
using Android.Support.V7.App;
using Android.Support.V7.Util;
using Android.Support.V7.Widget;
using Android.Views;
using Babel.Android.Models;
using Babel.Android.Services;
using Babel.Android.Services.Binding;
using Babel.Android.Services.Receivers;
using Babel.Android.Utils;
using Babel.Android.Utils.Permissions;
using Babel.Android.Views.Adapters;
using Babel.Android.Views.Dialogs;
using Microsoft.AppCenter.Analytics;
using NLog;
using AlertDialog = Android.Support.V7.App.AlertDialog;
using Exception = System.Exception;
using Object = Java.Lang.Object;

namespace Babel.Android.Activities
{
	[Activity(ScreenOrientation = global::Android.Content.PM.ScreenOrientation.Portrait, Theme = "@style/BabelAppTheme",
		 LaunchMode = global::Android.Content.PM.LaunchMode.SingleTop)]
	public partial class AudiobookSeriesActivity : BasePlayerActivity
	{
		private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Request code handed to CheckStoragePermissions before playback starts.
		/// </summary>
		public const int REQUEST_CODE_PERMISSIONS = 4;
		/// <summary>
		/// Intent extra key holding the series Guid as a string; Startup parses it with Guid.Parse,
		/// so a missing or malformed value throws there and is only logged by StartupSafeAsync.
		/// </summary>
		public const string AUDIOBOOK_SERIES_KEY = "AUDIOBOOK_SERIES_KEY";

		private readonly AudiobooksDatabase database = AudiobooksDatabase.GetInstance();
		/// <summary>
		/// Repeating job that runs UpdateDownloadIndicators; started on service connect or on the
		/// start broadcast, stopped on disconnect, in OnStop, or when the service reports itself
		/// idle.
		/// </summary>
		private readonly TimeframeJob indicatorsTimeframeJob = new TimeframeJob();

		private AudiobookSeriesView series;
		/// <summary>
		/// Filled by Startup and null until the first load completes, which is why
		/// UpdateDownloadIndicators checks it before use.
		/// </summary>
		private List<AudiobookView> audiobooks;
		private IMenu toolbarMenu;
		private Toolbar toolbar;

		private MenuBottomSheet menuBottomSheet;
		private MenuBottomSheet menuListBottomSheet;

		private RecyclerView recyclerView;
		private LibraryShelfAdapter adapter;

		private TorrentDownloadServiceConnection downloadServiceConnection;
		private DownloadServiceReceiver downloadServiceReceiver;
		/// <summary>
		/// Ids the per-book sheet acts on; ShelfAdapterOnMore sets it to a single id, and it stays
		/// null until a row's more button is used.
		/// </summary>
		private List<Guid> selectedBookIds;

		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
			SetContentView(Resource.Layout.audiobook_series_activity);

			InitializePlayer();

			toolbar = FindViewById<Toolbar>(Resource.Id.toolbar);
			SetSupportActionBar(toolbar);
			SupportActionBar.SetHomeAsUpIndicator(Resource.Drawable.ic_back_white_24dp);
			SupportActionBar.SetDisplayHomeAsUpEnabled(true);
			SupportActionBar.SetHomeButtonEnabled(true);
			SupportActionBar.Title = "";
			LinearLayoutManager layout = new LinearLayoutManager(this, LinearLayoutManager.Vertical, false);

			// The adapter raises Click, Play and More with the row's audiobook id; the handlers
			// below open details, start playback or open the per-book sheet.
			adapter = new LibraryShelfAdapter {ItemLayout = Resource.Layout.library_list_item};
			adapter.Click += ShelfAdapterOnClick;
			adapter.Play += ShelfAdapterOnPlay;
			adapter.More += ShelfAdapterOnMore;
			recyclerView = FindViewById<RecyclerView>(Resource.Id.recyclerView);
			recyclerView.SetLayoutManager(layout);
			recyclerView.SetAdapter(adapter);
			DividerItemDecoration dividerItemDecoration = new DividerItemDecoration(this, layout.Orientation);
			recyclerView.AddItemDecoration(dividerItemDecoration);

			// Series-level sheet reached from the toolbar actions item; the ids given here are the
			// ones MenuBottomSheetOnClick checks for.
			menuBottomSheet = new MenuBottomSheet(Resource.Layout.dialog_menu_series_detail, new[]
			{
				Resource.Id.edit_series_text_view,
				Resource.Id.delete_text_view
			});
			menuBottomSheet.Click += MenuBottomSheetOnClick;

			// Per-book sheet; its delete id equals the series sheet's, so each sheet needs its own
			// click handler to tell the two deletes apart.
			menuListBottomSheet = new MenuBottomSheet(Resource.Layout.cab_menu_series_detail, new[]
			{
				Resource.Id.move_text_view,
				Resource.Id.remove_from_text_view,
				Resource.Id.delete_text_view
			});
			menuListBottomSheet.Click += MenuListBottomSheetOnClick;
		}


		/// <summary>
		/// Reloads on every resume so changes made on other screens show up; this is async void, so
		/// failures are caught and logged inside StartupSafeAsync rather than thrown here.
		/// </summary>
		protected override async void OnResume()
		{
			base.OnResume();
			await StartupSafeAsync();
		}

		protected override void OnDestroy()
		{
			adapter.Click -= ShelfAdapterOnClick;
			adapter.Play -= ShelfAdapterOnPlay;

			base.OnDestroy();
		}

		protected override void OnStart()
		{
			base.OnStart();

			// The connection object is reused across start and stop cycles so ConnectionChanged
			// gets one handler only, while the binding itself is redone on each start.
			if (downloadServiceConnection == null)
			{
				downloadServiceConnection = new TorrentDownloadServiceConnection();
				downloadServiceConnection.ConnectionChanged += DownloadServiceConnectionOnConnectionChanged;
			}

			BindService(new Intent(this, typeof(TorrentDownloadService)), downloadServiceConnection, Bind.AutoCreate);

			if (downloadServiceReceiver == null)
			{
				downloadServiceReceiver = new DownloadServiceReceiver();
			}

			// The receiver is reused, but its Started handler is attached here and detached in
			// OnStop, keeping exactly one subscription per start.
			downloadServiceReceiver.Started += DownloadServiceReceiverOnStarted;
			RegisterReceiver(downloadServiceReceiver, new IntentFilter("com.android.babel.DownloadServiceReceiver.Started"));
		}

		protected override void OnStop()
		{
			base.OnStop();
			// Binding again in OnStart restarts the indicators once connected.
			indicatorsTimeframeJob.Stop();
			downloadServiceReceiver.Started -= DownloadServiceReceiverOnStarted;
			UnregisterReceiver(downloadServiceReceiver);
			UnbindService(downloadServiceConnection);
		}

		private void DownloadServiceConnectionOnConnectionChanged(object sender, EventArgs eventArgs)
		{
			// Polls only while bound; a lost connection stops the job so it never reads a dead
			// binder.
			if (downloadServiceConnection.IsConnected)
			{
				indicatorsTimeframeJob.Start(UpdateDownloadIndicators);
			}
			else
			{
				indicatorsTimeframeJob.Stop();
			}
		}

		/// <summary>
		/// The job may have stopped itself against an idle service while still bound, so a start
		/// broadcast restarts it.
		/// </summary>
		private void DownloadServiceReceiverOnStarted(object o, EventArgs eventArgs)
		{
			Logger.Debug($"[DownloadServiceReceiverOnStarted]");
			indicatorsTimeframeJob.Start(UpdateDownloadIndicators);
		}

		/// <summary>
		/// Keeps any load failure, such as a bad series extra, from escaping the async void
		/// callers.
		/// </summary>
		private async Task StartupSafeAsync()
		{
			try
			{
				await Startup();
			}
			catch (Exception e)
			{
				Logger.Error(e);
			}
		}

		private async Task Startup()
		{
			// Progress shows before the two awaited reads and is hidden in the same UI-thread
			// block that fills the list.
			RunOnUiThread(ShowProgress);
			Guid seriesId = Guid.Parse(Intent.GetStringExtra(AUDIOBOOK_SERIES_KEY));
			series = await database.GetAudiobookSeriesView(seriesId);
			audiobooks = await database.GetAudiobookViewsForSeries(seriesId);
			RunOnUiThread(() =>
			{
				SupportActionBar.Title = series.Title;
				SupportActionBar.Subtitle = series.Author;
				// The adapter works on ILibraryItem, so the audiobook views are cast into a new
				// list and the whole list is redrawn.
				adapter.Items = audiobooks.Cast<ILibraryItem>().ToList();
				adapter.NotifyDataSetChanged();
				HideProgress();
			});
		}

		/// <summary>
		/// Runs on the job's schedule: reads current torrents from the bound service, lets
		/// UpdateProgress apply them to the loaded audiobooks, and diffs the adapter items against
		/// the ids UpdateProgress returns so only those rows are updated on the UI thread.
		/// </summary>
		private void UpdateDownloadIndicators()
		{
			DiffUtil.DiffResult result;
			bool isActive = downloadServiceConnection != null && downloadServiceConnection.IsConnected;

			if (isActive && audiobooks != null)
			{
				try
				{
					var torrentModels = downloadServiceConnection.Binder.GetTorrents();
					var ids = audiobooks.UpdateProgress(torrentModels).Select(a => a.ID).ToList();
					result = DiffUtil
						.CalculateDiff(new LibraryShelfDiffCallback(adapter.Items, ids));
					RunOnUiThread(() => { result.DispatchUpdatesTo(adapter); });
				}
				catch (Exception e)
				{
					Logger.Error(e);
				}
			}

			// Once the bound service reports itself inactive the polling stops; a start broadcast
			// or a new connection starts it again.
			if (isActive && !downloadServiceConnection.Binder.IsActive)
			{
				Logger.Debug($"[UpdateDownloadIndicators] Stop");
				indicatorsTimeframeJob.Stop();
			}
		}

		public override bool OnCreateOptionsMenu(IMenu menu)
		{
			MenuInflater.Inflate(Resource.Menu.library_series_detail_menu, menu);
			return base.OnCreateOptionsMenu(menu);
		}

		/// <summary>
		/// Home finishes the activity; the actions item opens the series sheet only if it is not
		/// already added, so repeated taps do not show it twice.
		/// </summary>
		public override bool OnOptionsItemSelected(IMenuItem item)
		{
			if (item.ItemId == global::Android.Resource.Id.Home)
			{
				Finish();
			}
			else if (item.ItemId == Resource.Id.menu_actions && !menuBottomSheet.IsAdded)
			{
				menuBottomSheet.Show(SupportFragmentManager, menuBottomSheet.Tag);
			}

			return base.OnOptionsItemSelected(item);
		}

		private void MenuBottomSheetOnClick(object o, EventArgs eventArgs)
		{
			var view = o as View;
			if (view == null)
			{
				return;
			}

			if (view.Id == Resource.Id.edit_series_text_view)
			{
				// The dialog edits the loaded series object, and OnSaveSeries writes that same
				// object back.
				SeriesEditDialogFragment dialogFragment = new SeriesEditDialogFragment.Builder
				{
					Series = series,
					SaveHandler = OnSaveSeries
				}.Create();
				dialogFragment.Show(FragmentManager, nameof(SeriesEditDialogFragment));
			}
			else if (view.Id == Resource.Id.delete_text_view)
			{
				new AlertDialog.Builder(this)
					.SetTitle(Resource.String.dialog_delete_series)
					.SetPositiveButton(Resource.String.button_delete, OnDeleteSeries)
					.SetNegativeButton(Resource.String.button_cancel, (sender, args) => { })
					.Create().Show();
			}
		}

		/// <summary>
		/// Acts on the books in selectedBookIds; remove and move change series membership, reload
		/// the list and announce the series change.
		/// </summary>
		private async void MenuListBottomSheetOnClick(object o, EventArgs e)
		{
			var view = o as View;
			if (view == null)
			{
				return;
			}

			if (view.Id == Resource.Id.move_text_view)
			{
				await MoveToSeries();
			}
			else if (view.Id == Resource.Id.remove_from_text_view)
			{
				await RunSafeAsync(async () =>
				{
					await LibraryUtils.RemoveFromSeries(series, GetSelected());
					await StartupSafeAsync();
					this.NotifySeriesChanged(series.ID);
				});
				Analytics.TrackEvent("Series", new System.Collections.Generic.Dictionary<string, string>
				{
					{ "Action", "RemoveFrom" }
				});
			}
			else if (view.Id == Resource.Id.delete_text_view)
			{
				// ShelfAdapterOnMore always sets a single id, so this path picks the singular
				// text.
				int textResId = selectedBookIds.Count == 1
					? Resource.String.dialog_delete_audiobook
					: Resource.String.dialog_delete_audiobooks;

				MultiChoiceDialogFragment.Builder builder = new MultiChoiceDialogFragment.Builder
				{
					Title = textResId,
					PositiveButtonText = Resource.String.button_delete,
					NegativeButtonText = Resource.String.button_cancel,
					ChoiceItems = new[] {GetString(Resource.String.description_include_file)},
					CheckedItems = new bool[1],
					PositiveHandler = OnDeleteAudiobooks
				};
				MultiChoiceDialogFragment dialogFragment = builder.Create();
				dialogFragment.Show(FragmentManager, nameof(MultiChoiceDialogFragment));
			}
		}

		private async void ShelfAdapterOnPlay(object sender, Guid audiobookID)
		{
			// CheckStoragePermissions returns whether access is granted now; if not, nothing plays
			// from this tap.
			bool granted = this.CheckStoragePermissions(REQUEST_CODE_PERMISSIONS);
			if (granted)
			{
				// The player call runs on a worker thread via Task.Run.
				await Task.Run(() => { AudiobookPlayerFragment.Play(audiobookID); });
			}
		}

		private void ShelfAdapterOnClick(object sender, Guid audiobookID)
		{
			Intent intent = new Intent(Application.Context, typeof(LibraryDetailsActivity));
			intent.PutExtra("AUDIOBOOK_ID", audiobookID.ToString());
			// Navigation happens only when the sender is a View, since the scale-up animation
			// grows from that row's bounds.
			if (sender is View view)
			{
				Bundle options = ActivityOptionsCompat
					.MakeScaleUpAnimation(view, 0, 0, view.Width, view.Height).ToBundle();
				StartActivity(intent, options);
			}
		}

		private void ShelfAdapterOnMore(object sender, Guid id)
		{
			// Skipped while the sheet is showing, so the selection is not replaced while a choice
			// is pending.
			if (!menuListBottomSheet.IsAdded)
			{
				selectedBookIds = new List<Guid> {id};
				menuListBottomSheet.Show(SupportFragmentManager, menuListBottomSheet.Tag);
			}
		}

		private async void OnSaveSeries(object o, AudiobookSeriesView view)
		{
			await RunSafeAsync(async () =>
			{
				if (series == null)
				{
					return;
				}

				// Saves the activity's series object, then refreshes the toolbar title and author
				// from it.
				await AudiobooksDatabase.GetInstance().UpdateAsync(series);
				RunOnUiThread(() =>
				{
					SupportActionBar.Title = series.Title;
					SupportActionBar.Subtitle = series.Author;
				});
				this.NotifySeriesChanged(series.ID);
			});
		}

		private async void OnDeleteAudiobooks(object sender, bool[] bools)
		{
			await RunSafeAsync(async () =>
			{
				await LibraryUtils.Delete(GetSelected(), bools[0]);
				await StartupSafeAsync();
				// After deleting and reloading, a library broadcast goes out;
				// LibraryAsyncTaskLoader listens on this action and reloads on its Deleted event.
				SendBroadcast(new Intent("com.android.babel.01D78C3F015742BFA40CEC608EF15454").PutExtra(LibraryReceiver.DeletedAction,
					new[] {$"{Guid.Empty}"}));
			});
		}

		private async Task MoveToSeries()
		{
			// This local list shadows the series field, so inside this method series means all
			// series, not the current one.
			List<AudiobookSeriesView> series;
			var seriesTask = database.GetAudiobookSeriesViewsNoRelations();
			series = await seriesTask;

			// With existing series the user picks a target or creates one; with none, creation
			// opens directly.
			if (series.Any())
			{
				SeriesSelectDialogFragment dialogFragment = new SeriesSelectDialogFragment.Builder
				{
					Series = series,
					SelectHandler = OnSelectHandler,
					NewHandler = OnNewHandler
				}.Create();
				dialogFragment.Show(FragmentManager, nameof(SeriesEditDialogFragment));
			}
			else
			{
				OnNewHandler(this, EventArgs.Empty);
			}
		}

		private void OnNewHandler(object o, EventArgs eventArgs)
		{
			SeriesEditDialogFragment dialogFragment = new SeriesEditDialogFragment.Builder
			{
				CreateHandler = OnCreateHandler
			}.Create();
			dialogFragment.Show(FragmentManager, nameof(SeriesEditDialogFragment));
		}

		private async void OnSelectHandler(object sender, AudiobookSeriesView selectedSeries)
		{
			await RunSafeAsync(async () =>
			{
				// Moves the selected books from the current series into the chosen one.
				await LibraryUtils.MoveToSeries(series, selectedSeries, GetSelected());
				await StartupSafeAsync();
				this.NotifySeriesChanged(series.ID);
			});
		}

		private async void OnCreateHandler(object sender, AudiobookSeries result)
		{
			await RunSafeAsync(async () =>
			{
				// The new series is stored first so the move can refer to it through a view that
				// carries only its ID.
				await database.InsertOrReplace(result, false);
				await LibraryUtils.MoveToSeries(series, new AudiobookSeriesView {ID = result.ID}, GetSelected());
				await StartupSafeAsync();
				this.NotifySeriesChanged(series.ID);
			});
		}

		/// <summary>
		/// Maps selectedBookIds back to adapter items, dropping ids no longer listed;
		/// ShelfAdapterOnMore must have set selectedBookIds first or Contains is called on null.
		/// </summary>
		private List<AudiobookView> GetSelected()
		{
			return adapter.Items.Where(v => selectedBookIds.Contains(v.ID)).Cast<AudiobookView>().ToList();
		}
	}
}
