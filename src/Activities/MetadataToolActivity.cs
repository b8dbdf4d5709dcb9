/*
 * Loads one book into the Audiobook property, which the pager's cover and tracks pages read
 * through IAudiobookHolder, and writes it back when the user saves. Load replaces the book and
 * asks both pages to refresh. Save calls each page's Save and then stores the shared object. The
 * saving flag stops a second tap from starting another save while one is running. Success sends a
 * book-changed notice and closes the screen with Ok.
 */
using System;
using System.Threading.Tasks;
using Android.App;
using Android.OS;
using Android.Views;
using AndroidX.ViewPager.Widget;
using Babel.Android.Services.Receivers;
using Babel.Android.Utils;
using Babel.Android.Views.Adapters;
using Google.Android.Material.Tabs;
using NLog;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;

namespace Babel.Android.Activities
{
    /// <summary>
    /// Edits a book's metadata, cover and tracks (extra AUDIOBOOK_ID). Nothing is written until
    /// Save, which runs the pages' Save off the main thread and then stores the book.
    /// </summary>
    [Activity(Theme = "@style/BabelAppTheme")]
    public class MetadataToolActivity : BaseAppCompatActivity, IAudiobookHolder
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly AudiobooksDatabase database = AudiobooksDatabase.GetInstance();
        private MetadataToolFragmentPagerAdapter adapter;
        private ViewPager pager;
        /// <summary>
        /// Set while a save is running; Save returns at once while it is set.
        /// </summary>
        private bool saving;

        public Models.Audiobook Audiobook { get; private set; }

        protected override async void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.activity_metadata_tool);
            SetSupportActionBar(FindViewById<Toolbar>(Resource.Id.toolbar));
            SupportActionBar.SetTitle(Resource.String.metadata);

            adapter = new MetadataToolFragmentPagerAdapter(SupportFragmentManager, this);
            pager = FindViewById<ViewPager>(Resource.Id.pager);
            pager.Adapter = adapter;
            // The sort item belongs to the tracks page only.
            pager.PageSelected += (s, e) => InvalidateOptionsMenu();
            FindViewById<TabLayout>(Resource.Id.tabs).SetupWithViewPager(pager);

            // Awaited after the pager is wired, so Load's refresh calls reach whichever pages
            // exist by then.
            await Load();
        }

        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            MenuInflater.Inflate(Resource.Menu.metadata_tool, menu);
            // Index 1 is treated as the tracks page. On any other page, or before the pager
            // exists, the sort item is hidden.
            menu.FindItem(Resource.Id.metadata_sort).SetVisible(pager?.CurrentItem == 1);
            return true;
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            if (item.ItemId == Resource.Id.metadata_save) Save();
            else if (item.ItemId == Resource.Id.metadata_sort) adapter.TracksFragment?.ShowSortOptions();
            else if (item.ItemId == Resource.Id.metadata_refresh) _ = Load();
            else return base.OnOptionsItemSelected(item);
            return true;
        }

        /// <summary>
        /// Reads the book again from the database and shows it on both pages, dropping unsaved edits.
        /// </summary>
        private async Task Load()
        {
            try
            {
                Audiobook = await database.GetAudiobook(Guid.Parse(Intent.GetStringExtra("AUDIOBOOK_ID")));
                // A book that is no longer stored closes the screen instead of leaving empty
                // pages.
                if (Audiobook == null)
                {
                    Finish();
                    return;
                }
                adapter.CoverFragment?.Refresh();
                adapter.TracksFragment?.Refresh();
            }
            catch (Exception e)
            {
                Logger.Error(e);
                this.ShowDefaultErrorToast();
            }
        }

        private async void Save()
        {
            if (saving || Audiobook == null) return;
            saving = true;
            try
            {
                // The pages are taken on the main thread; their Save calls and the write then run
                // on the worker thread.
                var cover = adapter.CoverFragment;
                var tracks = adapter.TracksFragment;
                await Task.Run(async () =>
                {
                    cover?.Save();
                    tracks?.Save();
                    // The book is stored only after both pages have run their Save.
                    await database.InsertOrReplace(new[] { Audiobook });
                });
                this.NotifyBookChanged(Audiobook.ID);
                SetResult(Result.Ok);
                Finish();
            }
            catch (Exception e)
            {
                Logger.Error(e);
                this.ShowDefaultErrorToast();
            }
            // Also reached after a failure, so the user can try again.
            saving = false;
        }
    }
}
