/*
 * Shows one RecyclerView that switches between two adapters: the torrent list, and the selected
 * torrent's files at the file manager's current folder. Torrent data arrives from
 * TorrentDownloadService.TorrentLiveData through OnChanged. Every update, tap and back press goes
 * through Refresh, which finds the selected torrent again by info hash and diffs the new rows
 * against the old. Priority changes reach the service through the binder, which is held only
 * between OnStart and OnStop. A view intent with data copies the file to the cache and starts the
 * service with its path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.Core.Content;
using AndroidX.Lifecycle;
using AndroidX.RecyclerView.Widget;
using Babel.Android.Services;
using Babel.Android.Services.Binding;
using Babel.Android.Utils;
using Babel.Android.Utils.Torrents;
using Babel.Android.Views.Adapters;
using FrostWire.Libtorrent;
using NLog;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;

namespace Babel.Android.Activities
{
    /// <summary>
    /// Lists torrent downloads and, for a chosen one, its files with their priorities. A .torrent
    /// file opened with the app starts its download.
    /// </summary>
    [Activity(Theme = "@style/BabelAppTheme", LaunchMode = LaunchMode.SingleTop)]
    [IntentFilter(new[] { Intent.ActionView }, Categories = new[] { Intent.CategoryDefault, Intent.CategoryBrowsable },
        DataSchemes = new[] { "file", "content" }, DataHost = "*", DataPathPattern = ".*\\.torrent")]
    public class TorrentManagerActivity : BaseAppCompatActivity, IObserver
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        // One connection object is reused for every bind. Its Binder is null while unbound, and
        // priority changes made then are not sent.
        private readonly TorrentDownloadServiceConnection serviceConnection = new TorrentDownloadServiceConnection();
        private Toolbar toolbar;
        private TextView empty;
        private RecyclerView recyclerView;
        private TorrentAdapter torrentAdapter;
        private TorrentFilesAdapter filesAdapter;
        // Replaced as a whole on each live-data update, never edited in place.
        private List<TorrentModel> torrents = new List<TorrentModel>();
        // Null while the torrent list shows; otherwise the torrent whose files show.
        private TorrentModel selected;
        // Rebuilt on each torrent tap and used only while selected is set.
        private TorrentFileManager fileManager;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.activity_torrent_manager);
            toolbar = FindViewById<Toolbar>(Resource.Id.toolbar);
            SetSupportActionBar(toolbar);
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);

            empty = FindViewById<TextView>(Resource.Id.torrents_empty);
            recyclerView = FindViewById<RecyclerView>(Resource.Id.torrents_list);
            recyclerView.SetLayoutManager(new LinearLayoutManager(this));

            torrentAdapter = new TorrentAdapter(this);
            torrentAdapter.ItemClick += TorrentAdapterOnItemClick;
            // Starts with an empty list so the first files diff has an old list to compare.
            filesAdapter = new TorrentFilesAdapter { Items = new List<TorrentMemberView>() };
            filesAdapter.DirectoryClick += FilesAdapterOnDirectoryClick;
            filesAdapter.PriorityChanged += FilesAdapterOnPriorityChanged;
            recyclerView.SetAdapter(torrentAdapter);

            // The activity is the lifecycle owner, so LiveData stops delivering once it is
            // destroyed.
            TorrentDownloadService.TorrentLiveData.Observe(this, this);

            Refresh();
            // Handles a launch from a .torrent file, after the list has been drawn.
            OpenTorrentFile(Intent);
        }

        protected override void OnNewIntent(Intent intent)
        {
            base.OnNewIntent(intent);

            // With LaunchMode.SingleTop, a .torrent opened while this activity is on top arrives
            // here instead of in a new instance.
            OpenTorrentFile(intent);
        }

        protected override void OnStart()
        {
            base.OnStart();

            // Bound while shown, so finished downloads stay listed.
            BindService(new Intent(this, typeof(TorrentDownloadService)), serviceConnection, Bind.AutoCreate);
        }

        protected override void OnStop()
        {
            // Unbinding mirrors the bind in OnStart, so the service is held only while the screen
            // is visible.
            UnbindService(serviceConnection);

            base.OnStop();
        }

        protected override void OnDestroy()
        {
            torrentAdapter.ItemClick -= TorrentAdapterOnItemClick;
            filesAdapter.DirectoryClick -= FilesAdapterOnDirectoryClick;
            filesAdapter.PriorityChanged -= FilesAdapterOnPriorityChanged;

            base.OnDestroy();
        }

        public override void OnBackPressed()
        {
            // With no torrent selected, back leaves the activity.
            if (selected == null)
            {
                base.OnBackPressed();
                return;
            }

            // A single top folder was entered on opening, so leaving it closes the files too.
            if (fileManager.CurrentLevel > (fileManager.IsFirstFolderRoot ? 1 : 0))
                fileManager.Back();
            else
                selected = null;

            // Example: with IsFirstFolderRoot and CurrentLevel 2, back steps to level 1. The next
            // back clears selected and shows the torrent list again.
            Refresh();
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            if (item.ItemId == global::Android.Resource.Id.Home)
            {
                // Up behaves like back, climbing folder by folder before leaving.
                OnBackPressed();
                return true;
            }

            return base.OnOptionsItemSelected(item);
        }

        public void OnChanged(Java.Lang.Object data)
        {
            if (data is JavaObjectWrapper<List<TorrentModel>> wrapper)
            {
                // Other payload types are ignored, and a null list counts as empty.
                torrents = wrapper.Obj ?? new List<TorrentModel>();
                Refresh();
            }
        }

        /// <summary>
        /// The file is copied first, as a content URI may not outlive this intent.
        /// </summary>
        private async void OpenTorrentFile(Intent intent)
        {
            // Only view intents with data are handled; a plain launch passes through.
            if (intent?.Action != Intent.ActionView || intent.Data == null)
                return;

            try
            {
                var uri = intent.Data;
                // The copy is named after the URI's last segment, so a file of the same name in
                // the cache is overwritten by File.Create.
                var path = Path.Combine(CacheDir.AbsolutePath, Path.GetFileName(uri.LastPathSegment));
                // The stream copy runs off the UI thread.
                await Task.Run(() =>
                {
                    using var input = ContentResolver.OpenInputStream(uri);
                    using var output = File.Create(path);
                    input.CopyTo(output);
                });

                var serviceIntent = new Intent(this, typeof(TorrentDownloadService));
                serviceIntent.PutExtra(TorrentDownloadService.TORRENT_FILE, path);
                ContextCompat.StartForegroundService(this, serviceIntent);
            }
            catch (Exception e)
            {
                Logger.Error(e);
                this.ShowDefaultErrorToast();
            }
        }

        private void TorrentAdapterOnItemClick(object sender, TorrentModel torrent)
        {
            selected = torrent;
            // Paths come from each file state's OrigPath, and the same paths are matched again in
            // ToMemberView and the priority handler.
            fileManager = new TorrentFileManager(torrent.FileStates.Select(f => f.OrigPath).ToArray());
            if (fileManager.IsFirstFolderRoot)
                fileManager.Navigate(fileManager.Directories[0]);

            Refresh();
        }

        private void FilesAdapterOnDirectoryClick(object sender, TorrentMemberView item)
        {
            fileManager.Navigate(item.Name);
            Refresh();
        }

        private void FilesAdapterOnPriorityChanged(object sender, TorrentMemberView item, bool isChecked)
        {
            // A folder covers every file path beneath it; a file covers just its own path.
            var paths = item.IsDirectory ? fileManager.GetAllFilePaths(item.Name) : new List<string> { fileManager.GetFilePath(item.Name) };
            // Maps the libtorrent file index to Normal or Ignore, converted by Swig, for every
            // matching file state.
            var priorities = selected.FileStates.Where(f => paths.Contains(f.OrigPath))
                .ToDictionary(f => f.Index, f => isChecked ? Priority.Normal.Swig() : Priority.Ignore.Swig());

            serviceConnection.Binder?.SetPriorities(selected.InfoHash, priorities);
        }

        private void Refresh()
        {
            // This must run before fileManager is used. If the torrent is gone from the latest
            // list, selected becomes null and the list shows again.
            selected = selected == null ? null : torrents.FirstOrDefault(t => t.InfoHash == selected.InfoHash);
            if (selected == null)
            {
                SupportActionBar.SetTitle(Resource.String.nav_torrents);
                SupportActionBar.Subtitle = null;
                // The empty view appears only in list mode with zero torrents.
                empty.Visibility = torrents.Count == 0 ? ViewStates.Visible : ViewStates.Gone;

                var items = torrents.Cast<object>().ToList();
                // The diff is taken against the old items before they are replaced.
                var diff = DiffUtil.CalculateDiff(new TorrentDiffCallback(torrentAdapter.Items, items));
                torrentAdapter.Items = items;
                Show(torrentAdapter, diff);
                return;
            }

            SupportActionBar.Title = selected.Name;
            // The percentage is truncated by the cast, so 42.9 shows as 42.
            SupportActionBar.Subtitle = $"{selected.Status?.State.ToString(this)} • {(int)selected.TotalProgressPercent}%";
            empty.Visibility = ViewStates.Gone;

            // Folders come first, then files, each carrying the paths it covers.
            var members = fileManager.Directories.Select(d => ToMemberView(d, true, fileManager.GetAllFilePaths(d)))
                .Concat(fileManager.Files.Select(f => ToMemberView(f, false, new List<string> { fileManager.GetFilePath(f) })))
                .ToList();
            var filesDiff = DiffUtil.CalculateDiff(new TorrentFilesDiffCallback(filesAdapter.Items, members));
            filesAdapter.Items = members;
            Show(filesAdapter, filesDiff);
        }

        private void Show(RecyclerView.Adapter adapter, DiffUtil.DiffResult diff)
        {
            // A swapped-in adapter is bound fresh, so its diff is discarded; otherwise the diff is
            // applied to the adapter already shown.
            if (recyclerView.GetAdapter() != adapter)
                recyclerView.SetAdapter(adapter);
            else
                diff.DispatchUpdatesTo(adapter);
        }

        /// <summary>
        /// A folder sums its files; it is checked while any of them is wanted.
        /// </summary>
        private TorrentMemberView ToMemberView(string name, bool isDirectory, List<string> paths)
        {
            // Example: 300 of 1200 bytes done gives 25%. Math.Max(1, size) prevents division by
            // zero for zero-size entries, which show 0%.
            var files = selected.FileStates.Where(f => paths.Contains(f.OrigPath)).ToList();
            var size = files.Sum(f => f.Size);
            var progress = files.Sum(f => f.Progress);

            return new TorrentMemberView
            {
                Level = fileManager.CurrentLevel,
                IsDirectory = isDirectory,
                Name = name,
                TotalSizeFormatted = this.FormatBytes(size),
                TotalProgressFormatted = this.FormatBytes(progress),
                ProgressPercent = (int)(progress * 100 / Math.Max(1, size)),
                Priority = files.Select(f => f.Priority).DefaultIfEmpty().Max()
            };
        }
    }
}
