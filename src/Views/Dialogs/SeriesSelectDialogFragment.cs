/*
 * Lets the user add a set of audiobooks to an existing series or start a new one. Create loads all
 * series first and returns the edit dialog in create mode when there are none, which is why it
 * returns DialogFragment. Otherwise the series are listed through SeriesAdapter, and picking one
 * links the audiobooks to it. The positive button hands the same audiobooks to the edit dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Android.OS;
using Android.Views;
using AndroidX.AppCompat.App;
using AndroidX.Fragment.App;
using AndroidX.RecyclerView.Widget;

using Microsoft.AppCenter.Analytics;

using Babel.Android.Services.Receivers;
using Babel.Android.Utils;
using Babel.Android.Utils.Extensions;
using Babel.Android.Views.Adapters;
using Google.Android.Material.Chip;
using NLog;

namespace Babel.Android.Views.Dialogs;

public class SeriesSelectDialogFragment : BaseDialogFragment
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    protected List<AudiobookSeriesView> Series { get; set; }
    protected List<AudiobookView> Audiobooks { get; set; }

    public override global::Android.App.Dialog OnCreateDialog(Bundle savedInstanceState)
    {
        var view = Activity.LayoutInflater.Inflate(Resource.Layout.dialog_series_select, null, false);

        var adapter = new SeriesAdapter
        {
            Items = Series,
            SelectHandler = OnSelectHandler
        };

        var layoutManager = new LinearLayoutManager(Activity, LinearLayoutManager.Vertical, false);

        var recyclerView = view.FindViewById<RecyclerView>(Resource.Id.list);
        recyclerView.SetLayoutManager(layoutManager);
        recyclerView.SetAdapter(adapter);

        var decoration = new SeriesItemDecoration(Activity);
        decoration.SetDrawable(Activity.GetDrawable(Resource.Drawable.card_divider));
        recyclerView.AddItemDecoration(decoration);

        return new AlertDialog.Builder(Activity)
            .SetTitle(Resource.String.seriesSelectTitle)
            .SetPositiveButton(Resource.String.newSeries, OnPositiveHandler)
            .SetNegativeButton(Resource.String.cancel, (sender, args) => { /* Dismiss */ })
            .SetView(view)
            .Create();
    }

    private async void OnSelectHandler(object o, Guid id)
    {
        try
        {
            // An ID that is not among the loaded series is ignored.
            AudiobookSeriesView series = Series.FirstOrDefault(s => s.ID == id);
            if (series == null) return;

            await AudiobooksDatabase.GetInstance().AddToSeriesAsync(series.ID, Audiobooks.Select(a => a.ID).ToList());

            global::Android.App.Application.Context.NotifyRefresh();
            Analytics.TrackEvent("Series", new Dictionary<string, string> { { "Action", "AddTo" } });
            // The dialog is dismissed only after the link succeeds. On failure it stays open, and
            // a toast is shown if the fragment is still attached.
            Dismiss();
        }
        catch (Exception e)
        {
            Logger.Error(e);
            var context = Context;
            if (context == null) return;
            DataUtils.ShowDefaultErrorToast(context);
        }
    }
    
    private void OnPositiveHandler(object sender, global::Android.Content.DialogClickEventArgs dialogClickEventArgs)
    {
        // The edit dialog goes on ParentFragmentManager, since the button click closes this
        // dialog. It receives the audiobooks but not the loaded series list.
        SeriesEditDialogFragment.Create(Audiobooks)?.Show(ParentFragmentManager, "SeriesEditDialogFragment");
    }

    public static async Task<DialogFragment> Create(List<AudiobookView> audiobooks)
    {
        var series = await AudiobooksDatabase.GetInstance().GetAudiobookSeriesViewsNoRelations();

        // When series exist, they are ordered by author and then by title through NaturalThenBy.
        return series.Any()
            ? new SeriesSelectDialogFragment
            {
                Series = series
                    .OrderBy(s => s.Author)
                    .NaturalThenBy(s => s.Title)
                    .ToList(),
                Audiobooks = audiobooks,
            }
            : SeriesEditDialogFragment.Create(audiobooks);
    }
}
