/*
 * Manages the folders that AudiobookStorageManager keeps for library scanning, and starts
 * LocalMetadataService to scan them. Adding goes through DirectoryPickerActivity: the picked
 * folder comes back in OnActivityResult, is stored, the list is rebuilt, and that folder alone is
 * scanned. Removing and scan-all act straight from the buttons. Adding and scanning both stop
 * early if storage permission is missing. LoadFolders rebuilds the adapter from the manager after
 * each change.
 */
using System;
using System.IO;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.Core.Content;
using AndroidX.RecyclerView.Widget;
using Babel.Android.Services;
using Babel.Android.Utils.Permissions;
using Babel.Android.Utils.Storage;
using Babel.Android.Views.Adapters;
using NLog;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;

namespace Babel.Android.Activities
{
    /// <summary>
    /// Lists, adds and removes the folders the library scan covers.
    /// </summary>
    [Activity(Theme = "@style/BabelAppTheme")]
    public class FoldersToScanActivity : BaseAppCompatActivity
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Tags the picker's request so OnActivityResult ignores results that belong to any other
        /// request.
        /// </summary>
        private const int REQUEST_CODE_DIRECTORY_PICKER = 1;

        private DirectoryAdapter adapter;
        private TextView emptyView;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.activity_folders_to_scan);

            SetSupportActionBar(FindViewById<Toolbar>(Resource.Id.toolbar));
            SupportActionBar.SetTitle(Resource.String.nav_folders);

            emptyView = FindViewById<TextView>(Resource.Id.folders_empty);

            adapter = new DirectoryAdapter(Resource.Layout.listitem_folder);
            adapter.RemoveClick += AdapterOnRemoveClick;
            var recyclerView = FindViewById<RecyclerView>(Resource.Id.folders_list);
            recyclerView.SetLayoutManager(new LinearLayoutManager(this));
            recyclerView.SetAdapter(adapter);

            FindViewById<Button>(Resource.Id.folders_add).Click += AddOnClick;
            FindViewById<Button>(Resource.Id.folders_scan).Click += ScanOnClick;

            LoadFolders();
        }

        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
            // Nothing happens when the picker was cancelled or returned no URI.
            if (requestCode != REQUEST_CODE_DIRECTORY_PICKER || resultCode != Result.Ok || data?.Data == null)
                return;

            AudiobookStorageManager.Instance.AddFolderToScan(data.Data);
            LoadFolders();
            // The new folder is scanned at once.
            Scan(data.Data.Path);
        }

        private void LoadFolders()
        {
            // Name is the last path segment, so a folder at /storage/emulated/0/Audiobooks shows
            // as Audiobooks, with the full path as its info line.
            adapter.Items = AudiobookStorageManager.Instance.GetFoldersToScan()
                .Select(folder => new DirectoryView
                {
                    Icon = Resource.Drawable.ic_folder,
                    Name = Path.GetFileName(folder.Path),
                    Info = folder.Path,
                    Path = folder.Path
                })
                .ToList();
            adapter.NotifyDataSetChanged();
            // The empty message shows only when no folder is stored.
            emptyView.Visibility = adapter.ItemCount == 0 ? ViewStates.Visible : ViewStates.Gone;
        }

        private void AddOnClick(object sender, EventArgs e)
        {
            // Without storage permission the picker is not opened.
            if (!this.CheckStoragePermissions(true))
                return;

            var intent = new Intent(this, typeof(DirectoryPickerActivity));
            intent.PutExtra(DirectoryPickerActivity.TOOLBAR_SUBTITLE, GetString(Resource.String.folders_add));
            StartActivityForResult(intent, REQUEST_CODE_DIRECTORY_PICKER);
        }

        private void AdapterOnRemoveClick(object sender, int position)
        {
            // Removal goes by the path of the tapped adapter item, read before the list is
            // rebuilt.
            AudiobookStorageManager.Instance.RemoveFolderToScan(adapter.Items[position].Path);
            LoadFolders();
        }

        private void ScanOnClick(object sender, EventArgs e) => Scan(null);

        /// <summary>
        /// Scans one folder, or every folder to scan when path is null.
        /// </summary>
        private void Scan(string path)
        {
            if (!this.CheckStoragePermissions(true))
                return;

            Logger.Debug($"Scan {path ?? "all folders"}");
            var intent = new Intent(this, typeof(LocalMetadataService));
            // The extra is added only for a single folder; leaving it out is what asks for the
            // full scan.
            if (path != null)
                intent.PutExtra(LocalMetadataService.RESOURCE_PATH, path);
            // ContextCompat uses startForegroundService on API 26 and later, and startService
            // before that.
            ContextCompat.StartForegroundService(this, intent);
        }
    }
}
