/*
 * Offers three home view choices and stores the chosen one in two preferences, HomeViewMode and
 * SecondaryViewMode. OnCreateDialog works out the preselected index from those preferences. The
 * click handler maps the tapped index back to the preferences, logs an analytics event and asks
 * the hosting activity to show the home fragment. The dialog is then dismissed, and tapping the
 * current choice only dismisses it.
 */
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.OS;
using AndroidX.AppCompat.App;
using AndroidX.Fragment.App;
using Babel.Android.Activities;
using Babel.Android.Utils.Extensions;
using Babel.Android.Views.Adapters;
using Microsoft.AppCenter.Analytics;
using NLog;
using AlertDialog = AndroidX.AppCompat.App.AlertDialog;

namespace Babel.Android.Views.Dialogs;

public class HomeViewDialog : BaseDialogFragment
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    
    /// <summary>
    /// 0 is the default view, 1 the list and 2 the covers grid, in the same order as the items
    /// array.
    /// </summary>
    private int selectedIndex;
    
    public override Dialog OnCreateDialog(Bundle savedInstanceState)
    {
        // A non-default home mode whose secondary mode is anything other than List is shown as
        // covers, index 2.
        if (App.PreferencesManager.HomeViewMode == Activities.HomeViewMode.Default)
        {
            selectedIndex = 0;
        }
        else if (App.PreferencesManager.SecondaryViewMode == LibraryViewMode.List)
        {
            selectedIndex = 1;
        }
        else
        {
            selectedIndex = 2;
        }

        var items = new string[]
        {
            GetString(Resource.String.view_default),
            GetString(Resource.String.choice_mode_list),
            GetString(Resource.String.view_covers),
        };

        return new AlertDialog.Builder(Activity)
            .SetTitle(Resource.String.settings_title_home_view_mode)
            .SetSingleChoiceItems(items, selectedIndex, OnOptionSelectedHandler)
            .Create();
    }

    private void OnOptionSelectedHandler(object sender, DialogClickEventArgs args)
    {
        try
        {
            int which = args.Which;
            
            if (which == selectedIndex)
            {
                return;
            }

            if (which == 0)
            {
                App.PreferencesManager.HomeViewMode = Activities.HomeViewMode.Default;
            }
            else if (which == 1)
            {
                App.PreferencesManager.HomeViewMode = Activities.HomeViewMode.List;
                App.PreferencesManager.SecondaryViewMode = LibraryViewMode.List;
            }
            else
            {
                App.PreferencesManager.HomeViewMode = Activities.HomeViewMode.List;
                App.PreferencesManager.SecondaryViewMode = LibraryViewMode.GridX3;
            }

            // For index 0 the home mode is logged; otherwise the secondary mode is logged, for
            // example GridX3 for covers.
            var option = which == 0 ? $"{App.PreferencesManager.HomeViewMode}" : $"{App.PreferencesManager.SecondaryViewMode}";
            Analytics.TrackEvent(nameof(HomeViewDialog), new Dictionary<string, string>
            {
                {"Option", option}
            });

            (Activity as IHolderActivity)?.ShowHomeFragment();
        }
        catch (Exception e)
        {
            Logger.Error(e);
        }
        finally
        {
            // Dismiss runs on every path, including the unchanged-choice return and errors.
            Dismiss();
        }
    }
}
