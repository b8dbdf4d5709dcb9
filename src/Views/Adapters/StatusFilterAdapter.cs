/*
 * Connects a single-selection toggle group of buttons to the stored audiobook status filter. Bind
 * finds the group, checks the button that matches the saved preference and only then subscribes,
 * so setting the initial state does not run the handler. Unbind removes the subscription and drops
 * the reference. When the user changes the checked button, the new filter is written to
 * preferences and Changed is raised, but only if it differs from the stored value.
 */
using System;
using Babel.Android.ViewModels;
using MaterialButtonToggleGroup = Google.Android.Material.Button.MaterialButtonToggleGroup;

namespace Babel.Android.Views.Adapters;

public class StatusFilterAdapter {
    private MaterialButtonToggleGroup filterToggleGroup;

    public event EventHandler<AudiobookStatusFilter> Changed;

    /// <summary>
    /// Each call adds a handler subscription, so Bind and Unbind must alternate or Changed is
    /// raised more than once per change.
    /// </summary>
    public void Bind(View view) {
        filterToggleGroup = view.FindViewById<MaterialButtonToggleGroup>(Resource.Id.btnToggleGroup);

        // A layout without the group leaves the adapter inert: Unbind and SetVisibility then do
        // nothing.
        if (filterToggleGroup == null) {
            return;
        }

        filterToggleGroup.SingleSelection = true;

        switch (App.PreferencesManager.AudiobookStatusFilter) {
            case AudiobookStatusFilter.None:
                filterToggleGroup.ClearChecked();
                break;
            case AudiobookStatusFilter.NotStarted:
                filterToggleGroup.Check(Resource.Id.btnNotStarted);
                break;
            case AudiobookStatusFilter.InProgress:
                filterToggleGroup.Check(Resource.Id.btnInProgress);
                break;
            case AudiobookStatusFilter.Finished:
                filterToggleGroup.Check(Resource.Id.btnFinished);
                break;
            default:
                // A stored value outside the four known filters throws here, before any handler is
                // attached.
                throw new ArgumentOutOfRangeException();
        }

        filterToggleGroup.ButtonChecked += FilterToggleGroupOnButtonChecked;
    }

    public void Unbind() {
        if (filterToggleGroup == null) {
            return;
        }
        filterToggleGroup.ButtonChecked -= FilterToggleGroupOnButtonChecked;
        filterToggleGroup = null;
    }

    public void SetVisibility(ViewStates visibility) {
        if (filterToggleGroup == null) {
            return;
        }
        filterToggleGroup.Visibility = visibility;
    }
    
    /// <summary>
    /// Reads the group's current checked ID rather than the event arguments, so events for a button
    /// being unchecked also resolve to the state that remains.
    /// </summary>
    private void FilterToggleGroupOnButtonChecked(object sender, MaterialButtonToggleGroup.ButtonCheckedEventArgs args) {
        AudiobookStatusFilter type;
        switch (filterToggleGroup.CheckedButtonId) {
            case Resource.Id.btnNotStarted:
                type = AudiobookStatusFilter.NotStarted;
                break;
            case Resource.Id.btnInProgress:
                type = AudiobookStatusFilter.InProgress;
                break;
            case Resource.Id.btnFinished:
                type = AudiobookStatusFilter.Finished;
                break;
            // -1 means no button is checked, which maps to no filter.
            case -1:
                type = AudiobookStatusFilter.None;
                break;
            default:
                // An unrecognized button ID leaves preferences untouched and raises nothing.
                return;
        }
        // Events that resolve to the filter already stored raise nothing, so Changed fires once
        // per actual change of the preference.
        if (App.PreferencesManager.AudiobookStatusFilter == type) {
            return;
        }
        
        App.PreferencesManager.AudiobookStatusFilter = type;
        Changed?.Invoke(this, type);
    }
}
