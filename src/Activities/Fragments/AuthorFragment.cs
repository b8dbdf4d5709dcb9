/*
 * Shows the audiobooks of one author, whose name is read from the fragment arguments under
 * AUTHOR_NAME_KEY, and adds an options bottom sheet for sorting and changing the view.
 * OnViewCreated builds the sheet, sets up the sorting dialog and subscribes the sheet's click
 * handler, which OnDestroyView unsubscribes. The toolbar's context-menu item opens the sheet, and
 * its entries either open the sorting dialog or switch the view mode. A new sorting is saved to
 * preferences and applied on a background task, and HandleData fills the adapter with this
 * author's entries from the library result.
 */
#region using

using System;
using System.Collections.Generic;
using System.Threading;
using Android.OS;
using Android.Views;
using Babel.Android.Exceptions;
using Babel.Android.Views.Adapters;
using Babel.Android.Views.Dialogs;
using NLog;
using Babel.Android.ViewModels;

#endregion

namespace Babel.Android.Activities.Fragments
{
    public class AuthorFragment : BaseAudiobooksFragment
    {

	    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        public const string AUTHOR_NAME_KEY = "AUTHOR_NAME_KEY";

        private MenuBottomSheet authorOptionsMenu;

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);

            // The dialog starts at the stored author sorting and offers only year, title and path,
            // in that order.
            SortingOptionsDialog.SelectedOption = App.PreferencesManager.AuthorBooksSorting;
            SortingOptionsDialog.Options = new[] { ViewModels.LibrarySorting.Year, ViewModels.LibrarySorting.Title, ViewModels.LibrarySorting.Path };

            authorOptionsMenu = new MenuBottomSheet(Resource.Layout.fragment_author_options_menu, new[]
            {
                Resource.Id.actionMarkAllAsListened, Resource.Id.actionShare, Resource.Id.actionSwitchView, Resource.Id.actionSwitchViewMode, Resource.Id.actionSortOptions
            });
            // Mark-all-as-listened and share stay hidden, so the sheet only offers view switching
            // and sorting.
            authorOptionsMenu.SetVisible(Resource.Id.actionMarkAllAsListened, false);
            authorOptionsMenu.SetVisible(Resource.Id.actionShare, false);
            authorOptionsMenu.Click += AuthorOptionsMenuOnClick;
		}

        public override void OnDestroyView()
        {
            // A new sheet is built on each OnViewCreated, so removing the handler here keeps the
            // old sheet from holding this fragment through its event.
            authorOptionsMenu.Click -= AuthorOptionsMenuOnClick;
            base.OnDestroyView();
        }

        protected override void InflateMenu()
        {
            Toolbar.InflateMenu(Resource.Menu.fragment_context_menu);
        }

        protected override void OnSortingChanged(object sender, ViewModels.LibrarySorting sorting)
        {
            App.PreferencesManager.AuthorBooksSorting = sorting;
            // The preference is saved before the re-sort starts, and UpdateSorting runs on a
            // thread-pool task rather than the UI thread.
            System.Threading.Tasks.Task.Run(() => LibraryViewModel.UpdateSorting());
        }

        protected override void ToolbarOnMenuItemClick(object sender, AndroidX.AppCompat.Widget.Toolbar.MenuItemClickEventArgs args)
        {
            base.ToolbarOnMenuItemClick(sender, args);
            try
            {
                if (args.Item.ItemId == Resource.Id.actionContextMenu)
                {
                    // Showing is skipped while the sheet is already added or this fragment is
                    // detached, which keeps the sheet from being shown twice.
                    if (!authorOptionsMenu.IsAdded && IsAdded)
                    {
                        // Entry visibility depends on the current mode: in GridX3 only
                        // switch-view-mode shows, in List only switch-view shows, and any other
                        // mode shows both.
                        authorOptionsMenu.SetVisible(Resource.Id.actionSwitchView, App.PreferencesManager.SecondaryViewMode != LibraryViewMode.GridX3);
                        authorOptionsMenu.SetVisible(Resource.Id.actionSwitchViewMode, App.PreferencesManager.SecondaryViewMode != LibraryViewMode.List);
                        authorOptionsMenu.Show(ParentFragmentManager, authorOptionsMenu.Tag);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }

        private void AuthorOptionsMenuOnClick(object o, EventArgs eventArgs)
        {
            // Clicks whose sender is not a View, or that arrive once the fragment has no activity,
            // are ignored.
            if(!(o is View menuItem) || Activity == null)
                return;

            try
            {
                if (menuItem.Id == Resource.Id.actionSortOptions)
                {
                    if (!SortingOptionsDialog.IsAdded && IsAdded)
                        SortingOptionsDialog.Show(ParentFragmentManager, null);
                }
                else if (menuItem.Id == Resource.Id.actionSwitchView || menuItem.Id == Resource.Id.actionSwitchViewMode)
                {
                    SwitchViewMode();
                }
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }

        protected override void HandleData(LibraryResult result, CancellationToken cancellationToken)
        {
            try
            {
                if(result is null || cancellationToken.IsCancellationRequested)
                    return;

                var authorName = Arguments.GetString(AUTHOR_NAME_KEY);
                // An empty author name gets the generic single-author title instead of a blank
                // toolbar.
                Toolbar.Title = authorName == string.Empty ? GetString(Resource.String.title_single_author) : authorName;
                // An author with no key in ByAuthor gets an empty list, so the adapter is cleared
                // rather than the lookup throwing.
                Adapter.Items = result.ByAuthor.ContainsKey(authorName) ? result.ByAuthor[authorName] : new List<object>();
                Adapter.NotifyDataSetChanged();

                // Adapter state is restored only after the new items are set and the adapter is
                // notified.
                OnRestoreAdapterState();
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }
    }
}
