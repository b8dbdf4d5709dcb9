/*
 * Shows a single-choice alert listing library sort orders and reports the one the user taps.
 * OnCreateDialog fills Options if it is unset, turns each entry into a label through
 * ToSortingString and checks the entry equal to SelectedOption. The click handler stores the
 * tapped option, raises SortingSelected and then closes the dialog.
 */
using System;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Babel.Android.ViewModels;
using NLog;

namespace Babel.Android.Views.Dialogs
{
    public class LibrarySortingOptionsDialogFragment : BaseDialogFragment
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public LibrarySorting SelectedOption { get; set; }
        
        public LibrarySorting[] Options { get; set; } = default;
        
        public event EventHandler<LibrarySorting>? SortingSelected;

        public override Dialog OnCreateDialog(Bundle? savedInstanceState)
        {
            // A caller may assign Options before showing the dialog; only a null array gets this
            // four-entry default.
            Options ??= new[]
                { LibrarySorting.Year, LibrarySorting.Title, LibrarySorting.Author, LibrarySorting.Path };
        
            return new AndroidX.AppCompat.App.AlertDialog.Builder(Activity!)
                .SetTitle(Resource.String.library_sorting_title)
                .SetSingleChoiceItems(Options.Select(ToSortingString).ToArray(), Array.IndexOf(Options, SelectedOption),
                    OnOptionSelectedHandler)
                .Create();
        }
        
        private void OnOptionSelectedHandler(object? sender, DialogClickEventArgs args)
        {
            try
            {
                // args.Which is the tapped index into the same Options array the labels were built
                // from.
                SelectedOption = Options[args.Which];
                SortingSelected?.Invoke(this, SelectedOption);
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
            finally
            {
                // Runs whether or not a subscriber throws, so one tap always closes the dialog.
                Dismiss();
            }
        }

        private string ToSortingString(LibrarySorting sorting)
        {
            switch (sorting)
            {
                case LibrarySorting.Author:
                    return Context!.GetString(Resource.String.author);
                case LibrarySorting.Title:
                    return Context!.GetString(Resource.String.title);
                case LibrarySorting.Year:
                    return Context!.GetString(Resource.String.newest);
                case LibrarySorting.Path:
                    return Context!.GetString(Resource.String.by_path);
                
                default:
                    // Any value without a label here throws while the labels are built, which ends
                    // dialog creation.
                    throw new ArgumentOutOfRangeException(nameof(sorting), sorting, null);
            }
        }
    }
}
