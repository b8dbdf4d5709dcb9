/*
 * Creates a series from a list of audiobooks or edits an existing series' title and author. The
 * factory method sets the mode: a non-null Series means edit, and otherwise a new series is
 * created and linked to Audiobooks. The text handlers and OnStart keep the positive button enabled
 * only while both fields hold text. The positive handler writes to the audiobook database and then
 * sends either a refresh or a series-changed notice.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Android.Content;
using Android.OS;
using Android.Text;
using Android.Views;
using Google.Android.Material.Chip;
using Google.Android.Material.TextField;
using AndroidX.AppCompat.App;
using AndroidX.ConstraintLayout.Widget;
using AndroidX.Fragment.App;

using Microsoft.AppCenter.Analytics;

using Babel.Android.Models;
using Babel.Android.Services.Receivers;
using Babel.Android.Utils;
using Android.App;
using NLog;
using AlertDialog = AndroidX.AppCompat.App.AlertDialog;

namespace Babel.Android.Views.Dialogs;

public class SeriesEditDialogFragment : BaseDialogFragment
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
	protected AudiobookSeriesView Series { get; set; }
	protected List<AudiobookView> Audiobooks { get; set; }
    private TextInputEditText title;
    private TextInputEditText author;

    public override global::Android.App.Dialog OnCreateDialog(Bundle savedInstanceState)
    {
        var view = Activity.LayoutInflater.Inflate(Resource.Layout.dialog_series_edit, null, false);

        title = view.FindViewById<TextInputEditText>(Resource.Id.title);
        author = view.FindViewById<TextInputEditText>(Resource.Id.author);
        // The handlers are attached before the fields are prefilled, so the assignments below
        // already run validation. Dialog is still null at that point, which ValidateEditText
        // allows for.
        title.TextChanged += ValidateEditText;
        author.TextChanged += ValidateEditText;

        title.Text = Series?.Title;
        author.Text = Series?.Author;

        return new AlertDialog.Builder(Activity)
            .SetTitle(Series == null ? Resource.String.newSeries : Resource.String.editSeries)
            .SetPositiveButton(
                Series == null ? Resource.String.create : Resource.String.done,
                OnPositiveHandler)
            .SetNegativeButton(Resource.String.cancel, (sender, args) => { /* Dismiss */ })
            .SetView(view)
            .Create();
    }

    public override void OnStart()
    {
        base.OnStart();
        // This must run after base.OnStart has shown the dialog, because an AlertDialog creates
        // its buttons only when shown. The call sets the starting button state.
        ValidateEditText(null, null);
    }

    private void ValidateEditText(object o, TextChangedEventArgs textChangedEventArgs)
    {
        if (Dialog is AlertDialog dialog)
        {
            var valid = !string.IsNullOrEmpty(title.Text) && !string.IsNullOrEmpty(author.Text);
            dialog.GetButton((int)DialogButtonType.Positive).Enabled = valid;
        }
    }

    /// <summary>
    /// This is async void, so exceptions after an await cannot reach the caller and all of them are
    /// handled here. The button click has already closed the dialog by the time this runs.
    /// </summary>
    private async void OnPositiveHandler(object sender, global::Android.Content.DialogClickEventArgs dialogClickEventArgs)
    {
        try
        {
            if (Series == null)
            {
                var series = new AudiobookSeries
                {
                    Title = title.Text,
                    Author = author.Text
                };

                // The series row is written before the audiobooks are linked to its ID.
                await AudiobooksDatabase.GetInstance().InsertOrReplace(series);
                await AudiobooksDatabase.GetInstance().AddToSeriesAsync(series.ID, Audiobooks.Select(a => a.ID).ToList());

                Application.Context.NotifyRefresh();
                Analytics.TrackEvent("Series", new Dictionary<string, string> { { "Action", "New" }});
            }
            else
            {
                Series.Title = title.Text;
                Series.Author = author.Text;

                await AudiobooksDatabase.GetInstance().UpdateAsync(Series);

                Application.Context.NotifySeriesChanged(Series.ID);
                Analytics.TrackEvent("Series", new Dictionary<string, string> { { "Action", "Edit" } });
            }
        }
        catch (Exception e)
        {
            Logger.Error(e);
            // The fragment may be detached by the time the awaits finish, which leaves Context
            // null and skips the toast.
            var context = Context;
            if (context == null) return;
            DataUtils.ShowDefaultErrorToast(context);
        }
    }

    public static SeriesEditDialogFragment Create(AudiobookSeriesView series)
    {
        return new() { Series = series };
    }
    public static SeriesEditDialogFragment Create(List<AudiobookView> audiobooks)
    {
        return new() { Audiobooks = audiobooks };
    }
}
