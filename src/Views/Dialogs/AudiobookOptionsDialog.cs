/*
 * Bottom sheet of actions for the selected audiobooks: add to a series, remove from a series,
 * delete, and rating. Callers set Audiobooks, and RemoveFromSeries when removal should be offered,
 * before showing it. Each tap is routed by view id to another dialog or to a library call. The
 * sheet dismisses itself after every tap, including ignored taps and failed ones.
 */
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.OS;
using Android.Views;
using Babel.Android.Services.Receivers;
using Babel.Android.Utils;
using Babel.Android.Utils.Extensions;

namespace Babel.Android.Views.Dialogs
{
    public class AudiobookOptionsDialog : BaseBottomSheetDialogFragment
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Every id listed here must exist in the layout. OnViewCreated indexes views by these ids
        /// and sets their visibility, so a missing view would throw.
        /// </summary>
        private readonly int[] itemIds = { Resource.Id.listenedText, Resource.Id.listeningText, Resource.Id.readText, Resource.Id.readingText, Resource.Id.deleteAudiobookText, Resource.Id.editAudiobookText, Resource.Id.addToSeriesText, Resource.Id.removeFromSeriesText, Resource.Id.ratingText };
        private MarkAsDialog markAsDialog;
        public List<AudiobookView> Audiobooks { get; set; }
        public AudiobookSeriesView RemoveFromSeries { get; set; }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) => inflater.Inflate(Resource.Layout.dialog_audiobook_options, container, false);

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);
            // Maps each id to its view through the FindViewById method group.
            Dictionary<int, View> itemViews = itemIds.ToDictionary(id => id, view.FindViewById);

            itemViews[Resource.Id.ratingText].Visibility = ViewStates.Visible;
            itemViews[Resource.Id.listenedText].Visibility = ViewStates.Gone;
            itemViews[Resource.Id.listeningText].Visibility = ViewStates.Gone;
            itemViews[Resource.Id.readText].Visibility = ViewStates.Gone;
            itemViews[Resource.Id.readingText].Visibility = ViewStates.Gone;
            itemViews[Resource.Id.editAudiobookText].Visibility = ViewStates.Gone;
            itemViews[Resource.Id.deleteAudiobookText].Visibility = ViewStates.Visible;
            itemViews[Resource.Id.addToSeriesText].Visibility = ViewStates.Visible;
            // The remove action appears only when the caller supplied the series to remove from.
            itemViews[Resource.Id.removeFromSeriesText].Visibility = RemoveFromSeries == null ? ViewStates.Gone : ViewStates.Visible;
            // Hidden items also get the handler, but they cannot be tapped while Gone.
            foreach (View itemView in itemViews.Values)
            {
                itemView.Click += ItemOnClick;
            }

            // One MarkAsDialog is created per view creation and reused by each rating tap.
            markAsDialog = new MarkAsDialog();
        }

        /// <summary>
        /// This is an async void handler, so every exception must be caught here. The finally block
        /// runs only after any awaited work completes, which means the sheet stays open while, for
        /// example, the series dialog is being built.
        /// </summary>
        private async void ItemOnClick(object sender, System.EventArgs args)
        {
            try
            {
                if (!(sender is View view) || Audiobooks == null || !Audiobooks.Any())
                {
                    return;
                }

                if (view.Id == Resource.Id.addToSeriesText)
                {
                    AndroidX.Fragment.App.DialogFragment dialog = await SeriesSelectDialogFragment.Create(Audiobooks);
                    // Create may return null, and in that case nothing is shown.
                    dialog?.Show(ParentFragmentManager, nameof(SeriesSelectDialogFragment));
                }
                else if (view.Id == Resource.Id.removeFromSeriesText)
                {
                    await LibraryUtils.RemoveFromSeries(RemoveFromSeries, Audiobooks);
                    // Broadcasts the change only after the removal has completed, so listeners
                    // reload the series with its new contents.
                    Application.Context.NotifySeriesChanged(RemoveFromSeries.ID);
                }
                else if (view.Id == Resource.Id.deleteAudiobookText)
                {
                    DeleteAudiobookDialogFragment dialog = DeleteAudiobookDialogFragment.Create(Audiobooks);
                    dialog?.Show(ParentFragmentManager, nameof(DeleteAudiobookDialogFragment));
                }
                else if (view.Id == Resource.Id.ratingText)
                {
                    // Hands the current selection over before showing, because the reused dialog
                    // keeps whatever list it was given last.
                    markAsDialog.Audiobooks = Audiobooks;
                    markAsDialog.Show(ParentFragmentManager, nameof(MarkAsDialog));
                }
            }
            catch (System.Exception ex)
            {
                Logger.Error(ex);
                Context?.ShowDefaultErrorToast();
            }
            finally
            {
                Dismiss();
            }
        }
    }
}
