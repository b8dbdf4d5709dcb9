/*
 * Lets the user pick the home list sorting and whether headers are shown, and saves both when the
 * dialog is dismissed. Choosing a new radio option, or tapping the one already checked, dismisses
 * the dialog. OnDismiss then reads the checked button and the checkbox, and writes preferences
 * only if either has changed. After saving it logs an analytics event and raises Changed.
 * ToResourceId and ToSorting convert between the sorting enum and the radio button ids.
 */
using System;
using System.Collections.Generic;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.Widget;
using AndroidX.Fragment.App;
using Babel.Android.ViewModels;
using Microsoft.AppCenter.Analytics;
using NLog;

namespace Babel.Android.Views.Dialogs;

public class HomeListSortingDialog : BaseDialogFragment
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    
    /// <summary>
    /// Raised only when a setting has actually changed, after the new values are saved.
    /// </summary>
    public event EventHandler Changed;

    private RadioGroup radioGroup;
    private AppCompatRadioButton radioButton;
    private AppCompatCheckBox showHeaders;

    public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
    {
        var view = Activity.LayoutInflater.Inflate(Resource.Layout.home_list_sorting_dialog, null);
        showHeaders = view.FindViewById<AppCompatCheckBox>(Resource.Id.checkbox);
        showHeaders.Checked = App.PreferencesManager.HomeListShowHeaders;
        
        // A sorting value with no matching case falls back to the most-recent button.
        var checkId = ToResourceId(App.PreferencesManager.HomeListSorting);
        radioGroup = view.FindViewById<RadioGroup>(Resource.Id.radio_group);
        radioGroup.Check(checkId);
        // Subscribed after Check, so setting the initial selection does not dismiss the dialog.
        radioGroup.CheckedChange += RadioGroupOnCheckedChange;
        
        // Only the initially checked button gets a click handler, because tapping it leaves the
        // group unchanged and CheckedChange would not fire.
        radioButton = view.FindViewById<AppCompatRadioButton>(checkId);
        radioButton.Click += RadioButtonOnClick;

        return view;
    }
    
    public override void OnDestroyView()
    {
        base.OnDestroyView();
        
        radioGroup.CheckedChange -= RadioGroupOnCheckedChange;
        radioButton.Click -= RadioButtonOnClick;
    }

    public override void OnDismiss(IDialogInterface dialog)
    {
        base.OnDismiss(dialog);
        
        Logger.Debug("OnDismiss");

        try
        {
            // Any id without a matching case maps to Recent.
            var sorting = ToSorting(radioGroup.CheckedRadioButtonId);
            // If nothing changed, there is no save, no analytics event and no Changed.
            if (App.PreferencesManager.HomeListSorting == sorting && 
                App.PreferencesManager.HomeListShowHeaders == showHeaders.Checked)
            {
                return;
            }
            
            App.PreferencesManager.HomeListSorting = sorting;
            App.PreferencesManager.HomeListShowHeaders = showHeaders.Checked;
            
            Analytics.TrackEvent(nameof(HomeListSortingDialog), new Dictionary<string, string>
            {
                {"HomeListSorting", $"{App.PreferencesManager.HomeListSorting}"},
                {"HomeListShowHeaders", $"{App.PreferencesManager.HomeListShowHeaders}"}
            });

            Changed?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception e)
        {
            Logger.Error(e);
        }
    }

    private void RadioGroupOnCheckedChange(object sender, RadioGroup.CheckedChangeEventArgs e)
    {
        Dismiss();
    }

    private void RadioButtonOnClick(object sender, EventArgs e)
    {
        Dismiss();
    }

    private int ToResourceId(LibrarySorting sorting)
    {
        switch (sorting)
        {
            case LibrarySorting.Author:
                return Resource.Id.radio_author;
            case LibrarySorting.Title:
                return Resource.Id.radio_title;
            case LibrarySorting.Path:
                return Resource.Id.radio_path;
            default:
                return Resource.Id.radio_most_recent;
        }
    }

    private LibrarySorting ToSorting(int id)
    {
        switch (id)
        {
            case Resource.Id.radio_author:
                return LibrarySorting.Author;
            case Resource.Id.radio_title:
                return LibrarySorting.Title;
            case Resource.Id.radio_path:
                return LibrarySorting.Path;
            // Covers radio_most_recent and any other id, so a sorting value with no matching case
            // reads back as Recent.
            default:
                return LibrarySorting.Recent;
        }
    }
}
