/*
 * Shows the home library list by flattening a LibraryResult into one list of optional header rows
 * and book items, chosen by the saved sorting preference, and hands it to the inherited adapter.
 * An empty-state panel is inflated from a stub the first time the library has no audiobooks, and
 * its three buttons are wired only then, which is why OnDestroyView unhooks them only when the
 * panel exists. Toolbar items open search, the view-style dialog or the sorting dialog. A sorting
 * change posts the library view model, and clicking an author header opens that author's screen.
 */
using System;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.Widget;
using Babel.Android.Utils;
using Babel.Android.Utils.Extensions;
using Babel.Android.ViewModels;
using Babel.Android.Views.Adapters;
using Babel.Android.Views.Dialogs;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Java.Lang;
using Fragment = AndroidX.Fragment.App.Fragment;

namespace Babel.Android.Activities.Fragments;

public class HomeListFragment : BaseAudiobooksFragment
{
    private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

    private View emptyScreenView;
    private ViewStub emptyScreenStub;
    private Button scanFolder;
    private Button foldersToScan;

    private Button downloadTorrent;

    private HomeListSortingDialog sortingDialog;
    private HomeViewDialog homeViewDialog;
    
    public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
    {
        return inflater.Inflate(Resource.Layout.fragment_home_list_view, container, false);
    }

    public override void OnViewCreated(View view, Bundle savedInstanceState)
    {
        base.OnViewCreated(view, savedInstanceState);

        // Any "!" in the localized home string is stripped before it is used as the toolbar title.
        Toolbar.Title = GetString(Resource.String.ui_home).Replace("!", "");
        Toolbar.SetNavigationIcon(Resource.Drawable.ic_menu_24);
        
        emptyScreenStub = view.FindViewById<ViewStub>(Resource.Id.home_empty_screen_stub);
        // The adapter and sorting dialog handlers added here are removed in OnDestroyView, so a
        // recreated view does not end up with duplicate subscriptions.
        Adapter.HeaderClick += AdapterOnHeaderClick;
        
        // Both dialogs are new instances for each created view, so IsAdded below only reflects the
        // dialog belonging to the current view.
        homeViewDialog = new HomeViewDialog();
        sortingDialog = new HomeListSortingDialog();
        sortingDialog.Changed += SortingDialogOnChanged;
    }

    public override void OnDestroyView()
    {
        Logger.Debug("OnDestroyView");
        sortingDialog.Changed -= SortingDialogOnChanged;
        Adapter.HeaderClick -= AdapterOnHeaderClick;
        
        // The buttons are only assigned when HandleData inflates the empty panel, so without this
        // check the unsubscribe lines would hit null fields.
        if (emptyScreenView != null)
        {
            scanFolder.Click -= ScanFolderOnClick;
            foldersToScan.Click -= FoldersToScanOnClick;
            downloadTorrent.Click -= DownloadTorrentOnClick;
            emptyScreenView = null;
            scanFolder = null;
            foldersToScan = null;
            downloadTorrent = null;
        }

        base.OnDestroyView();
    }

    protected override void InflateMenu()
    {
        Toolbar.InflateMenu(Resource.Menu.home_list_menu);
    }
    
    protected override void ToolbarOnNavigationClick(object sender, Toolbar.NavigationClickEventArgs e)
    {
        (Activity as IHolderActivity)?.OpenDrawer();
    }
    
    protected override void ToolbarOnMenuItemClick(object sender, Toolbar.MenuItemClickEventArgs args)
    {
        try
        {
            if (args.Item?.ItemId == Resource.Id.home_search_book)
            {
                (Activity as IHolderActivity)?.ShowFragment(new SearchFragment());
                return;
            }

            if (args.Item?.ItemId == Resource.Id.home_view_style)
            {
                // The IsAdded check stops a second tap from showing the same dialog instance again
                // while it is still open.
                if (!homeViewDialog.IsAdded && Activity != null)
                {
                    homeViewDialog.Show(Activity.SupportFragmentManager, homeViewDialog.Tag);
                }

                return;
            }

            if (args.Item?.ItemId == Resource.Id.home_sorting && !sortingDialog.IsAdded && Activity != null)
            {
                sortingDialog.Show(Activity.SupportFragmentManager, sortingDialog.Tag);
            }
        }
        catch (System.Exception e)
        {
            Logger.Error(e);
        }
    }
    
    private void SortingDialogOnChanged(object sender, System.EventArgs e)
    {
        // Post is the only reaction here; the new order takes effect because HandleData reads
        // HomeListSorting each time it runs.
        LibraryViewModel.Post();
    }

    private void ScanFolderOnClick(object sender, System.EventArgs eventArgs)
    {
        (Activity as IHolderActivity)?.ScanFolder();
    }
    
    private void FoldersToScanOnClick(object sender, System.EventArgs eventArgs)
    {
        StartActivity(new global::Android.Content.Intent(global::Android.App.Application.Context, typeof(FoldersToScanActivity)));
    }
    
    private void DownloadTorrentOnClick(object sender, System.EventArgs eventArgs)
    {
        this.StartActivity(new global::Android.Content.Intent(global::Android.App.Application.Context, typeof(TorrentManagerActivity)));
    }
    
    private void AdapterOnHeaderClick(object sender, HeaderView view)
    {
        try
        {
            Bundle bundle = new Bundle();
            // view.Data carries the raw author key set in GetByAuthor, so an unknown author passes
            // an empty string rather than the displayed "unknown" text.
            bundle.PutString("AUTHOR_NAME_KEY", view.Data as string);
            (Activity as IHolderActivity)?.ShowFragment(new AuthorFragment {Arguments = bundle});
        }
        catch (System.Exception e)
        {
            Logger.Error(e);
        }
    }

    protected override void HandleData(LibraryResult result, CancellationToken cancellationToken)
    {
        try
        {
            // A null result or a cancelled request leaves the current list and empty panel
            // untouched.
            if (result == null || cancellationToken.IsCancellationRequested)
            {
                return;
            }

            List<object> data;
            // Any sorting value other than Author, Title or Path, including recent, falls to
            // GetRecent.
            switch (App.PreferencesManager.HomeListSorting)
            {
                case LibrarySorting.Author:
                    data = GetByAuthor(result);
                    break;
                case LibrarySorting.Title:
                    data = GetByTitle(result);
                    break;
                case LibrarySorting.Path:
                    data = GetByPath(result);
                    break;
                default:
                    data = GetRecent(result);
                    break;
            }

            Adapter.Items = data;
            Adapter.NotifyDataSetChanged();
            // Saved adapter state is restored only after Items has been replaced.
            OnRestoreAdapterState();

            // Whether the empty panel shows depends on AllAudiobooks, not on the list just built,
            // so a built list that comes out empty still hides the panel while the library has
            // books.
            if (result.AllAudiobooks.Count > 0)
            {
                if (emptyScreenView != null)
                {
                    emptyScreenView.Visibility = ViewStates.Gone;
                }
                StatusFilterAdapter.SetVisibility(ViewStates.Visible);
            }
            else
            {
                if (emptyScreenView == null)
                {
                    // A ViewStub can be inflated only once, so later empty results reuse the
                    // stored emptyScreenView and just make it visible again.
                    emptyScreenView = emptyScreenStub.Inflate();

                    scanFolder = emptyScreenView.FindViewById<Button>(Resource.Id.home_empty_scan_button);
                    foldersToScan = emptyScreenView.FindViewById<Button>(Resource.Id.home_empty_folders_button);
                    downloadTorrent = emptyScreenView.FindViewById<Button>(Resource.Id.home_empty_download_button);
                
                    scanFolder.Click += ScanFolderOnClick;
                    foldersToScan.Click += FoldersToScanOnClick;
                    downloadTorrent.Click += DownloadTorrentOnClick;
                }
                StatusFilterAdapter.SetVisibility(ViewStates.Gone);
                emptyScreenView.Visibility = ViewStates.Visible;
            }
        }
        catch (System.Exception e)
        {
            Logger.Error(e);
        }
    }

	private List<object> GetRecent(LibraryResult result)
	{
		List<object> list = new List<object>();
		// Books are grouped by the first day of the month of LastModified, so books modified on
		// the 2nd and the 15th of one month share a key, and each group is ordered newest first.
		Dictionary<System.DateTime, IOrderedEnumerable<AudiobookView>> dictionary = (from a in result.Audiobooks
			group a by new System.DateTime(a.LastModified.Year, a.LastModified.Month, 1)).ToDictionary((IGrouping<System.DateTime, AudiobookView> g) => g.Key, (IGrouping<System.DateTime, AudiobookView> g) => from s in g
			orderby s.LastModified descending
			select s);
		// Months are emitted newest first, and each month's books follow their optional header.
		IOrderedEnumerable<System.DateTime> orderedEnumerable = from d in dictionary.Keys
			orderby d descending
			select d;
		foreach (System.DateTime month in orderedEnumerable)
		{
			if (App.PreferencesManager.HomeListShowHeaders)
			{
                // A month in the current year is labelled with just its month name, while an older
                // month uses the "Y" year-month pattern so that it also shows the year.
                string title = month.ToString(month.Year == DateTime.UtcNow.Year ? "MMMM" : "Y");
                title = title.ToUpperFirstLetter();
				list.Add(new HeaderView
				{
					Title = title
				});
			}
			list.AddRange(dictionary[month]);
		}
		return list;
	}

	private List<object> GetByAuthor(LibraryResult result)
	{
		List<object> list = new List<object>();
		// Authors are sorted with the default string comparison, so the empty author key sorts
		// ahead of every named author.
		List<string> authors = result.ByAuthor.Keys.ToList();
		authors.Sort();
		foreach (string item in authors)
		{
			if (App.PreferencesManager.HomeListShowHeaders)
			{
				// Only the displayed title is replaced for the empty key; Data keeps the key so
				// that the header click can still look it up.
				string title = ((item == string.Empty) ? GetString(Resource.String.ui_unknown) : item);
				list.Add(new HeaderView
				{
					Title = title,
					Data = item,
					Clickable = true
				});
			}
			list.AddRange(result.ByAuthor[item]);
		}
		return list;
	}

	private List<object> GetByTitle(LibraryResult result)
	{
		List<object> list = new List<object>();
		// Series and standalone books are merged so that both are grouped together under the
		// uppercase first letter of their title.
		List<ILibraryItem> items = new List<ILibraryItem>();
		items.AddRange(result.Series);
		items.AddRange(result.NoSeries);
		// Letter groups are ordered by their key, and the items inside each group are ordered by
		// Title through NaturalOrderBy.
		Dictionary<string, IOrderedEnumerable<ILibraryItem>> dictionary = (from i in items
			group i by i.Title.GetUpperFirstLetter()).ToDictionary((IGrouping<string, ILibraryItem> g) => g.Key, (IGrouping<string, ILibraryItem> g) => g.NaturalOrderBy((ILibraryItem i) => i.Title));
		IOrderedEnumerable<string> orderedEnumerable = from d in dictionary.Keys
			orderby d
			select d;
		foreach (string item in orderedEnumerable)
		{
			if (App.PreferencesManager.HomeListShowHeaders)
			{
				list.Add(new HeaderView
				{
					Title = item
				});
			}
			list.AddRange(dictionary[item]);
		}
		return list;
	}

	private List<object> GetByPath(LibraryResult result)
	{
		// Path mode never adds header rows, whatever the HomeListShowHeaders setting is.
		return result.Audiobooks.Order(LibrarySorting.Path).Cast<object>().ToList();
	}
}
