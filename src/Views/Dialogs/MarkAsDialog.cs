/*
 * Lets the user set a group of audiobooks to not started, in progress or finished. OnCreateDialog
 * builds matching option and filter arrays and preselects a status only when all books share one.
 * The click handler updates the database for the chosen status, sends a notification with the book
 * ids, records analytics and then dismisses. Audiobooks is set by the caller; when it is null or
 * empty, nothing is changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using AndroidX.AppCompat.App;
using AndroidX.Fragment.App;
using Babel.Android.Services.Receivers;
using Babel.Android.Utils;
using Babel.Android.ViewModels;
using Microsoft.AppCenter.Analytics;
using NLog;
using AlertDialog = AndroidX.AppCompat.App.AlertDialog;

namespace Babel.Android.Views.Dialogs;

public class MarkAsDialog : BaseDialogFragment
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    
    private int checkedItem;
    private string[] options;
    /// <summary>
    /// Kept in the same order as options, so a tapped index selects the matching status.
    /// </summary>
    private AudiobookStatusFilter[] filters;
    public List<AudiobookView> Audiobooks { get; set; }

    public override Dialog OnCreateDialog(Bundle savedInstanceState)
    {
        options = new[]
        {
            Context.GetString(Resource.String.badge_not_started),
            Context.GetString(Resource.String.badge_in_progress),
            Context.GetString(Resource.String.badge_finished)
        };

        filters = new[]
        {
            AudiobookStatusFilter.NotStarted,
            AudiobookStatusFilter.InProgress,
            AudiobookStatusFilter.Finished
        };

        var distinctAudiobooksByStatus = Audiobooks?
            .Select(a => a.GetStatus())
            .Distinct()
            .ToList();
        
        // Example: two finished books give one distinct status and preselect index 2, while a
        // finished book and a not-started book give -1, so no item is checked; IndexOf also gives
        // -1 for a status not in filters.
        checkedItem = distinctAudiobooksByStatus?.Count == 1
            ? Array.IndexOf(filters, distinctAudiobooksByStatus[0]) 
            : -1;

        return new AlertDialog.Builder(Activity)
            .SetTitle(Resource.String.audiobook_details_contextual_option_mark_as)
            .SetSingleChoiceItems(options, checkedItem, OnOptionSelectedHandler)
            .Create();
    }

    private async void OnOptionSelectedHandler(object sender, DialogClickEventArgs args)
    {
        // Tapping the status that is already checked returns before the try, so the finally block
        // does not run and the dialog stays open.
        if (checkedItem == args.Which)
        {
            return;
        }
        
        try
        {
            if (Audiobooks == null || !Audiobooks.Any())
            {
                return;
            }
            
            var database = AudiobooksDatabase.GetInstance();
            var ids = Audiobooks.Select(a => a.ID);
            
            var filter = filters[args.Which];
            if (filter == AudiobookStatusFilter.Finished)
            {
                await database.MarkAsFinished(Audiobooks, true);

                global::Android.App.Application.Context.NotifyMovedToFinished(ids);
            }
            else if (filter == AudiobookStatusFilter.InProgress)
            {
                // In progress clears the finished flag and makes sure a playback state exists; not
                // started clears the flag and deletes the playback state.
                await database.MarkAsFinished(Audiobooks, false);
                await database.CreatePlaybackStateIfNotExists(Audiobooks);

                global::Android.App.Application.Context.NotifyMovedToInProgress(ids);
            }
            else if (filter == AudiobookStatusFilter.NotStarted)
            {
                await database.MarkAsFinished(Audiobooks, false);
                await database.DeletePlaybackState(Audiobooks);
                
                global::Android.App.Application.Context.NotifyMovedToNotStarted(ids);
            }

            Analytics.TrackEvent(nameof(MarkAsDialog), new Dictionary<string, string>
            {
                {"Option", $"{filter}"},
                {"Multiple", $"{Audiobooks.Count > 1}"}
            });
        }
        catch (Exception e)
        {
            Logger.Error(e);
        }
        finally
        {
            // Runs on every path inside the try, including the empty-list return and errors.
            Dismiss();
        }
    }
}
