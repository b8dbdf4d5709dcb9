/*
 * Shows the audiobooks of one series, chosen by a GUID string stored in the arguments under
 * SERIES_ID_KEY, and offers series actions: edit, delete, remove a book, switch view mode and
 * sort. On every library result, HandleData looks the series up, leaves the screen when it is
 * gone, and otherwise fills the adapter in the stored sort order. The toolbar's series menu opens
 * a bottom sheet whose clicks are routed to SeriesOptionsMenuOnClick. Deletes and removals are
 * written to the database first and then announced with NotifySeriesChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Android.OS;
using Android.Views;
using AndroidX.AppCompat.Widget;
using AndroidX.Fragment.App;
using Babel.Android.Services.Receivers;
using Babel.Android.Utils;
using Babel.Android.ViewModels;
using Babel.Android.Views.Adapters;
using Babel.Android.Views.Dialogs;
using Microsoft.AppCenter.Analytics;
using NLog;
using AlertDialog = Android.App.AlertDialog;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;

namespace Babel.Android.Activities.Fragments;

public class SeriesFragment : BaseAudiobooksFragment, IBackStackFragment
{
    public const string SERIES_ID_KEY = "SERIES_ID_KEY";
    public const string APPLY_FILTER = "APPLY_FILTER";

    /// <summary>
    /// Null until HandleData finds the series, so OnViewCreated can set a null title.
    /// </summary>
    private AudiobookSeriesView series;

    private MenuBottomSheet seriesOptionsMenu;
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// The series id string, which is also the name HandleData passes to PopAllInclusive when the
    /// series disappears.
    /// </summary>
    public string BackStackName => Arguments.GetString(SERIES_ID_KEY);
        
    public override void OnViewCreated(View view, Bundle savedInstanceState)
    {
        base.OnViewCreated(view, savedInstanceState);
        Toolbar.Title = series?.Title;
        SortingOptionsDialog.SelectedOption = App.PreferencesManager.SeriesBooksSorting;

        // Makes remove_from_series visible in the per-book menu; its clicks are handled by the
        // override of AudiobookOptionsMenuOnClick.
        AudiobookOptionsMenu.SetVisible(Resource.Id.remove_from_series, true);

        // A new sheet is built each time the view is created, and its Click subscription is
        // removed in OnDestroyView.
        seriesOptionsMenu = new MenuBottomSheet(
            Resource.Layout.series_menu_layout,
            Resource.Id.edit_series,
            Resource.Id.delete_series,
            Resource.Id.grid_3x3,
            Resource.Id.list,
            Resource.Id.sort);

        seriesOptionsMenu.Click += SeriesOptionsMenuOnClick;
    }
    
    public override void OnDestroyView()
    {
        seriesOptionsMenu.Click -= SeriesOptionsMenuOnClick;
        base.OnDestroyView();
    }

    protected override void InflateMenu() => Toolbar.InflateMenu(Resource.Menu.menu_series);
    
    protected override async Task AudiobookOptionsMenuOnClick(View view, AudiobookView audiobook)
    {
        // Only remove_from_series is handled here; every other id goes to the base handler.
        if (view.Id == Resource.Id.remove_from_series)
        {
            await OnRemoveFromSeries(audiobook);
        }
        else
        {
            await base.AudiobookOptionsMenuOnClick(view, audiobook);
        }
    }
    
    protected override void ToolbarOnMenuItemClick(object sender, Toolbar.MenuItemClickEventArgs args)
    {
        base.ToolbarOnMenuItemClick(sender, args);
        try
        {
            // The sheet opens only if it is not already added, which avoids a second show on a
            // repeated tap, and only while this fragment is attached, because
            // ParentFragmentManager throws otherwise.
            if (args.Item.ItemId == Resource.Id.series_menu &&
                !seriesOptionsMenu.IsAdded &&
                IsAdded)
            {
                // Hides the option for the mode already in use: in GridX3 only the list option
                // remains, in List only the grid option remains.
                seriesOptionsMenu.SetVisible(Resource.Id.grid_3x3,
                    App.PreferencesManager.SecondaryViewMode != LibraryViewMode.GridX3);
                seriesOptionsMenu.SetVisible(Resource.Id.list,
                    App.PreferencesManager.SecondaryViewMode != LibraryViewMode.List);

                seriesOptionsMenu.Show(ParentFragmentManager, seriesOptionsMenu.Tag);
            }
        }
        catch (Exception e)
        {
            Logger.Error(e);
        }
    }
    
    private void SeriesOptionsMenuOnClick(object o, EventArgs eventArgs)
    {
        // The sender must be the clicked View, and Activity must be present, because the delete
        // confirmation dialog is built from it.
        if (o is not View menuItem || Activity == null)
        {
            return;
        }

        try
        {
            if (menuItem.Id == Resource.Id.edit_series)
            {
                // Create may return null, in which case no dialog is shown.
                SeriesEditDialogFragment.Create(series)?
                    .Show(ParentFragmentManager, nameof(SeriesEditDialogFragment));
            }
            else if (menuItem.Id == Resource.Id.delete_series)
            {
                new AlertDialog.Builder(Activity)
                    .SetTitle(Resource.String.delete_series)
                    .SetPositiveButton(Resource.String.ok, OnDeleteSeries)
                    .SetNegativeButton(Resource.String.cancel, (sender, args) => { })
                    .Create()
                    .Show();
            }
            else if (menuItem.Id == Resource.Id.sort)
            {
                if (!SortingOptionsDialog.IsAdded && IsAdded)
                {
                    SortingOptionsDialog.Show(ParentFragmentManager, null);
                }
            }
            else if (menuItem.Id == Resource.Id.grid_3x3 || menuItem.Id == Resource.Id.list)
            {
                // Both ids lead to the same call; the choice of mode is not made from the id here.
                SwitchViewMode();
            }
        }
        catch (Exception e)
        {
            Logger.Error(e);
        }
    }

    private async void OnDeleteSeries(object o, DialogClickEventArgs args)
    {
        try
        {
            // The series can still be null if no library data has arrived yet.
            if (series == null)
            {
                return;
            }

            // The row is deleted before notifying, so listeners see the change. Context? skips
            // only the notification when the fragment is detached.
            await AudiobooksDatabase.GetInstance().DeleteAsync(series);
            Context?.NotifySeriesChanged(series.ID);
            Analytics.TrackEvent("Series",
                new Dictionary<string, string> { { "Action", "Delete" } });
        }
        catch (Exception e)
        {
            Logger.Error(e);
            if (Context == null)
            {
                return;
            }
            
            DataUtils.ShowDefaultErrorToast(Context);
        }
    }
    
    private async Task OnRemoveFromSeries(AudiobookView audiobook)
    {
        try
        {
            await LibraryUtils.RemoveFromSeries(series, new List<AudiobookView> { audiobook });
            Analytics.TrackEvent("Series",
                new Dictionary<string, string> { { "Action", "RemoveFrom" } });

            // The removal is already saved at this point; a missing Activity only skips the
            // notification.
            if (Activity == null)
            {
                return;
            }

            Activity.NotifySeriesChanged(series.ID);
        }
        catch (Exception e)
        {
            Logger.Error(e);
            if (Context == null)
            {
                return;
            }
            
            DataUtils.ShowDefaultErrorToast(Context);
        }
    }

    protected override void OnSortingChanged(object sender, LibrarySorting sorting)
    {
        // HandleData reads SeriesBooksSorting when it orders the books, so the saved value takes
        // effect when data is delivered again.
        App.PreferencesManager.SeriesBooksSorting = sorting;
        LibraryViewModel.Post();
    }

    protected override void HandleData(LibraryResult result, CancellationToken cancellationToken)
    {
        try
        {
            if (result == null || cancellationToken.IsCancellationRequested)
            {
                return;
            }

            // A malformed id makes Guid.Parse throw FormatException, which is logged below.
            var id = Guid.Parse(Arguments.GetString(SERIES_ID_KEY));
            // When APPLY_FILTER is absent it defaults to false, so the lookup searches AllSeries
            // instead of the filtered Series list.
            series = (Arguments.GetBoolean(APPLY_FILTER, false) ? result.Series : result.AllSeries)
                .FirstOrDefault(s => s.ID == id);

            // When the series no longer exists, for example after a delete, this entry and
            // everything above it are popped from the back stack.
            if (series == null)
            {
                DataUtils.PopAllInclusive(ParentFragmentManager, BackStackName);
                return;
            }

            // Tells the multi-select dialog which series selected books are removed from.
            MultiSelectOptionsDialog.RemoveFromSeries = series;
            Toolbar.Title = series.Title;

            Adapter.Items = series.Audiobooks
                .Order(App.PreferencesManager.SeriesBooksSorting)
                .Cast<object>()
                .ToList();
            Adapter.NotifyDataSetChanged();
            OnRestoreAdapterState();
        }
        catch (Exception e)
        {
            Logger.Error(e);
        }
    }
}
