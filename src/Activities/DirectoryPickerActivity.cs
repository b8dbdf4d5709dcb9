/*
 * Lets the user walk the device's folders, starting from a list of external storage roots, and
 * return one folder as a file URI. Show is the only method that changes what is listed. It sets
 * current, refills the adapter, updates the path line, and enables the select button only inside a
 * folder. Taps on list items and the back key both go through Show, so current matches the list on
 * screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Widget;
using AndroidX.RecyclerView.Widget;
using Babel.Android.Utils;
using Babel.Android.Views.Adapters;
using NaturalSort.Extension;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;
using Uri = Android.Net.Uri;

namespace Babel.Android.Activities
{
    /// <summary>
    /// Folder browser; returns the chosen folder in the result's Intent.Data (extra TOOLBAR_SUBTITLE).
    /// </summary>
    [Activity(Theme = "@style/BabelAppTheme")]
    public class DirectoryPickerActivity : BaseAppCompatActivity
    {
        /// <summary>
        /// Intent extra key the caller uses to pass the toolbar's subtitle.
        /// </summary>
        public const string TOOLBAR_SUBTITLE = "TOOLBAR_SUBTITLE";

        private DirectoryAdapter adapter;
        private TextView pathView;
        private Button selectButton;
        /// <summary>
        /// Root paths of the storages last listed; OnBackPressed checks against them to know when
        /// climbing should return to the roots list.
        /// </summary>
        private List<string> roots;

        /// <summary>
        /// The folder shown; null while the storage roots are listed.
        /// </summary>
        private string current;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.activity_directory_picker);

            SetSupportActionBar(FindViewById<Toolbar>(Resource.Id.toolbar));
            SupportActionBar.SetTitle(Resource.String.directory_picker_title);
            SupportActionBar.Subtitle = Intent.GetStringExtra(TOOLBAR_SUBTITLE);

            pathView = FindViewById<TextView>(Resource.Id.directory_path);
            selectButton = FindViewById<Button>(Resource.Id.directory_select);
            selectButton.Click += SelectOnClick;

            adapter = new DirectoryAdapter(Resource.Layout.list_item_shortcut);
            // Every item carries its full path, so a tap opens that folder whether it is a storage
            // root or a subfolder.
            adapter.ItemClick += (sender, position) => Show(adapter.Items[position].Path);
            var recyclerView = FindViewById<RecyclerView>(Resource.Id.directory_list);
            recyclerView.SetLayoutManager(new LinearLayoutManager(this));
            recyclerView.SetAdapter(adapter);

            // Browsing starts at the storage roots.
            Show(null);
        }

        public override void OnBackPressed()
        {
            // Back climbs one folder; from a storage root to the roots, and from there it cancels.
            if (current == null)
                base.OnBackPressed();
            else
                Show(roots.Contains(current) ? null : new Java.IO.File(current).Parent);
        }

        private void Show(string path)
        {
            current = path;
            if (path == null)
            {
                // The roots are read again each time they are shown, so the roots list stays in
                // step with the entries on screen.
                var storages = StorageUtils.GetExternalStorageInfos().ToList();
                roots = storages.Select(s => s.RootPath).ToList();
                adapter.Items = storages.Select(s => new DirectoryView
                {
                    Icon = Resource.Drawable.ic_sd_storage_16dp,
                    Name = GetString(s.IsSdCard ? Resource.String.library_storage_sd_card : Resource.String.directory_picker_phone),
                    Info = s.RootPath,
                    Path = s.RootPath
                }).ToList();
            }
            else
            {
                // Java's ListFiles gives null when the folder cannot be read, and the empty array
                // turns that into an empty list. Only visible subfolders are kept, ordered
                // naturally and ignoring case, so "Disc 2" comes before "Disc 10".
                adapter.Items = (new Java.IO.File(path).ListFiles() ?? new Java.IO.File[0])
                    .Where(f => f.IsDirectory && !f.IsHidden)
                    .OrderBy(f => f.Name, StringComparison.OrdinalIgnoreCase.WithNaturalSort())
                    .Select(f => new DirectoryView { Icon = Resource.Drawable.ic_folder, Name = f.Name, Path = f.AbsolutePath })
                    .ToList();
            }
            adapter.NotifyDataSetChanged();
            pathView.Text = path;
            // Selecting is blocked on the roots list, where current is null and there is no single
            // folder to return.
            selectButton.Enabled = path != null;
        }

        private void SelectOnClick(object sender, EventArgs e)
        {
            // The button is disabled while current is null, so this always wraps a real folder
            // path.
            SetResult(Result.Ok, new Intent().SetData(Uri.FromFile(new Java.IO.File(current))));
            Finish();
        }
    }
}
