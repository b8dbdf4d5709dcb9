/*
 * Hosts the app's main screen: a navigation drawer, a container that shows one library screen at a
 * time, a progress overlay, and a player fragment inside a bottom sheet. The player fragment is
 * created once and found again by tag after recreation. Its metadata events decide whether the
 * sheet is hidden or shown, and sheet state changes tell it whether it is expanded. Fragments
 * reach this activity through IHolderActivity for navigation and progress, and through
 * IPlayerContextHolder for player events. The activity either raises those events to subscribers
 * or forwards them to the player fragment. Billing is started on create and stopped on destroy.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Support.V4.Media;
using Android.Views;
using AndroidX.AppCompat.App;
using AndroidX.Core.Content;
using AndroidX.DrawerLayout.Widget;
using AndroidX.Lifecycle;
using Babel.Android.Activities.Fragments;
using Babel.Android.Models;
using Babel.Android.Services;
using Babel.Android.Utils;
using Babel.Android.Utils.Billing;
using Babel.Android.Utils.Permissions;
using Babel.Android.Utils.Player;
using Babel.Android.Utils.Review;
using Babel.Android.ViewModels;
using Babel.Android.Views.Main.Library;
using Google.Android.Material.BottomSheet;
using Google.Android.Material.Navigation;
using NLog;
using Fragment = AndroidX.Fragment.App.Fragment;

namespace Babel.Android.Activities;

/// <summary>
/// The launcher: a drawer around the fragment container that holds the library screens, a
/// progress overlay, and the player in a bottom sheet.
/// </summary>
[Activity(MainLauncher = true, Theme = "@style/BabelAppTheme")]
public class MainActivity : AppCompatActivity, IHolderActivity, IPlayerContextHolder
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    private DrawerLayout drawerLayout;
    private View progressOverlay;
    private BottomSheetBehavior playerSheet;
    private CustomBottomSheetCallback playerSheetCallback;
    private AudiobookPlayerFragment playerFragment;
    private LibraryViewModel libraryViewModel;
    private BillingManager billingManager;

    /// <summary>
    /// Null when the player fragment is missing or has no book; IsPlayerActive is built on it.
    /// </summary>
    public Guid? AudiobookId => playerFragment?.AudiobookId;
    public string SelectedMediaItemId => playerFragment?.SelectedMediaItemId;
    public bool IsPlayerActive => AudiobookId.HasValue;

    /// <summary>
    /// Raised only through the Notify methods below.
    /// </summary>
    public event EventHandler PlayerDataChanged;
    public event EventHandler<bool> ChaptersVisibilityChanged;
    public event EventHandler<Bookmark> BookmarkAdded;

    protected override void OnCreate(Bundle savedInstanceState)
    {
        base.OnCreate(savedInstanceState);
        SetContentView(Resource.Layout.activity_main);

        drawerLayout = FindViewById<DrawerLayout>(Resource.Id.drawer_layout);
        progressOverlay = FindViewById(Resource.Id.progress_overlay);
        FindViewById<NavigationView>(Resource.Id.navigation_view).NavigationItemSelected += NavigationOnItemSelected;

        // One view model for the activity, shared by every library screen.
        libraryViewModel = new ViewModelProvider(this).Get(Java.Lang.Class.FromType(typeof(LibraryViewModel))) as LibraryViewModel;
        // The discard lets loading run on without holding up OnCreate.
        _ = libraryViewModel?.Load();

        playerSheet = BottomSheetBehavior.From(FindViewById(Resource.Id.player_container));
        playerSheetCallback = new CustomBottomSheetCallback();
        playerSheetCallback.StateChanged += PlayerSheetOnStateChanged;
        playerSheet.AddBottomSheetCallback(playerSheetCallback);
        // The sheet stays hidden until the player has a book.
        playerSheet.Hideable = true;
        playerSheet.State = BottomSheetBehavior.StateHidden;

        // On a fresh start the player and home screen are created. After recreation the fragment
        // manager restores them, so the player is only looked up to reattach its event.
        if (savedInstanceState == null)
        {
            playerFragment = new AudiobookPlayerFragment();
            SupportFragmentManager.BeginTransaction()
                .Replace(Resource.Id.player_container, playerFragment, AudiobookPlayerFragment.TAG)
                .Commit();
            ShowHomeFragment();
        }
        else
        {
            playerFragment = SupportFragmentManager.FindFragmentByTag(AudiobookPlayerFragment.TAG) as AudiobookPlayerFragment;
        }
        // Subscribed on every create and removed in OnDestroy, so each activity instance holds one
        // subscription.
        playerFragment.MetadataChanged += PlayerOnMetadataChanged;

        this.RequestNotificationsPermissionIfNeeded();

        // A cached purchase that fails its check is dropped, then the cache is synced with Play.
        billingManager = new BillingManager();
        billingManager.ValidateCache();
        _ = billingManager.Start(true);

        RateAppManager.Instance.Initialize();
        _ = RateAppManager.Instance.ShowRateDialogIfNeeded(this);
    }

    protected override void OnDestroy()
    {
        billingManager.Stop();
        playerSheetCallback.StateChanged -= PlayerSheetOnStateChanged;
        playerFragment.MetadataChanged -= PlayerOnMetadataChanged;
        base.OnDestroy();
    }

    /// <summary>
    /// Null metadata means no book, which hides the sheet. Metadata arriving while the sheet is
    /// hidden raises it to collapsed. A sheet already shown is left in the state the user set.
    /// </summary>
    private void PlayerOnMetadataChanged(object sender, MediaMetadataCompat metadata)
    {
        if (metadata == null)
            playerSheet.State = BottomSheetBehavior.StateHidden;
        else if (playerSheet.State == BottomSheetBehavior.StateHidden)
            playerSheet.State = BottomSheetBehavior.StateCollapsed;
    }

    private void PlayerSheetOnStateChanged(object sender, int state)
    {
        // Only the fully expanded state counts; every other state reports false.
        playerFragment?.SetExpanded(state == BottomSheetBehavior.StateExpanded);
    }

    private void NavigationOnItemSelected(object sender, NavigationView.NavigationItemSelectedEventArgs e)
    {
        // The drawer closes for every item, including those that open another activity.
        drawerLayout.CloseDrawers();
        var id = e.MenuItem.ItemId;
        if (id == Resource.Id.nav_home)
            ShowHomeFragment();
        else if (id == Resource.Id.nav_recents)
            ShowFragment(new RecentsFragment());
        else if (id == Resource.Id.nav_not_found)
            ShowFragment(new NotFoundFragment());
        else if (id == Resource.Id.nav_torrents)
            StartActivity(new Intent(this, typeof(TorrentManagerActivity)));
        else if (id == Resource.Id.nav_folders)
            StartActivity(new Intent(this, typeof(FoldersToScanActivity)));
        else if (id == Resource.Id.nav_settings)
            StartActivity(new Intent(this, typeof(SettingsActivity)));
        else if (id == Resource.Id.nav_help)
        {
            var intent = new Intent(this, typeof(HelpActivity));
            intent.PutExtra(HelpActivity.TITLE_ID, Resource.String.help_title);
            intent.PutExtra(HelpActivity.URL, GetString(Resource.String.help_url));
            StartActivity(intent);
        }
        e.Handled = true;
    }

    /// <summary>
    /// Back is consumed in order. It first collapses an expanded player, then lets the current
    /// screen handle it, then pops the back stack. Only with an empty stack does the activity's own
    /// handling get it.
    /// </summary>
    public override void OnBackPressed()
    {
        if (playerSheet.State == BottomSheetBehavior.StateExpanded)
        {
            playerSheet.State = BottomSheetBehavior.StateCollapsed;
            return;
        }

        if (SupportFragmentManager.FindFragmentById(Resource.Id.fragment_container) is IOnBackPressedCallback callback && callback.OnBackPressed())
            return;

        if (SupportFragmentManager.BackStackEntryCount > 0)
            SupportFragmentManager.PopBackStack();
        else
            base.OnBackPressed();
    }

    #region IHolderActivity

    public void OpenDrawer()
    {
        drawerLayout.OpenDrawer((int)GravityFlags.Start);
    }

    public void ShowProgress()
    {
        progressOverlay.Visibility = ViewStates.Visible;
    }

    public void HideProgress()
    {
        progressOverlay.Visibility = ViewStates.Gone;
    }

    /// <summary>
    /// Each screen replaces the current one and is added to the back stack, so back returns to the
    /// previous screen. A fragment that is not an IBackStackFragment gets an unnamed entry.
    /// </summary>
    public void ShowFragment(Fragment fragment)
    {
        // The back-stack name lets PopAllInclusive remove every entry of a book or series.
        SupportFragmentManager.BeginTransaction()
            .Replace(Resource.Id.fragment_container, fragment)
            .AddToBackStack((fragment as IBackStackFragment)?.BackStackName)
            .Commit();
    }

    public void ShowHomeFragment()
    {
        // Popping with a null name and the inclusive flag clears the whole back stack at once.
        // Home is then the root, and back from it reaches the activity's own handling.
        SupportFragmentManager.PopBackStackImmediate(null, AndroidX.Fragment.App.FragmentManager.PopBackStackInclusive);
        // Home is not added to the back stack; the stored view mode chooses between the list and
        // the library screen.
        SupportFragmentManager.BeginTransaction()
            .Replace(Resource.Id.fragment_container, App.PreferencesManager.HomeViewMode == HomeViewMode.List ? new HomeListFragment() : new LibraryFragment())
            .Commit();
    }

    public void ScanFolder()
    {
        if (!this.CheckStoragePermissions(true))
            return;

        // No path extra is given, so this asks the service for a scan of all folders, as the
        // folders screen's scan button does.
        ContextCompat.StartForegroundService(this, new Intent(this, typeof(LocalMetadataService)));
    }

    #endregion

    #region IPlayerContextHolder

    public void NotifyPlayerDataChanged() => PlayerDataChanged?.Invoke(this, EventArgs.Empty);

    public void NotifyChaptersVisibilityChanged(bool visible) => ChaptersVisibilityChanged?.Invoke(this, visible);

    /// <summary>
    /// Chapter and bookmark choices go straight to the player fragment, and are dropped when there
    /// is none.
    /// </summary>
    public void NotifyChapterSelected(long position) => playerFragment?.PlayChapter(position);

    public void NotifyBookmarkSelected(BookmarkView bookmark) => playerFragment?.PlayBookmark(bookmark);

    public void NotifyBookmarkAdded(Bookmark bookmark) => BookmarkAdded?.Invoke(this, bookmark);

    #endregion
}
