/*
 * Shows a progress dialog while audiobooks are matched against media found under a path, and the
 * matches are saved to the database. The two Create factories set the book list, the path and the
 * multi-select flag. OnCreateDialog sizes the bar from that list, and OnStart does the work a
 * single time: it initializes the matcher for the path, matches each book on the thread pool, then
 * applies and saves the results one book at a time. OnDestroy cancels the shared token source,
 * which stops the loop and stops the dialog from dismissing itself.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;
using AndroidX.Fragment.App;
using Babel.Android.Models;
using Babel.Android.Services.Receivers;
using Babel.Android.Utils;
using Babel.Android.Utils.Storage;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using NLog;
using AlertDialog = AndroidX.AppCompat.App.AlertDialog;

namespace Babel.Android.Views.Dialogs;

public class FindFilesDialogFragment : BaseDialogFragment
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Cancelled in OnDestroy; its state also decides, in OnStart's finally block, whether Dismiss
    /// is still called.
    /// </summary>
    private readonly CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

    protected bool IsMultiSelect { get; set; }
    protected string Path { get; set; }
    /// <summary>
    /// Set only by the Create factories; on a fragment made through the empty constructor it is
    /// null, and OnStart then returns at once.
    /// </summary>
    protected List<AudiobookView> Audiobooks { get; set; }
    private ProgressBar progress;
    private bool started;

    public FindFilesDialogFragment()
    {
    }

    public override void OnDestroy()
    {
        cancellationTokenSource?.Cancel();

        base.OnDestroy();
    }

    public override Dialog OnCreateDialog(Bundle savedInstanceState)
    {
        var view = Activity.LayoutInflater.Inflate(Resource.Layout.find_multiple_files_dialog, null);
        progress = view.FindViewById<ProgressBar>(Resource.Id.progress);
        // Max is the number of books, or 0 when there is no list.
        progress.Max = Audiobooks?.Count ?? 0;

        return new AlertDialog.Builder(Activity)
            .SetTitle(Resource.String.find_multiple_files_dialog_title)
            .SetView(view)
            .SetNegativeButton(Resource.String.general_cancel, (sender, args) => { })
            .Create();
    }

    public override async void OnStart()
    {
        base.OnStart();

        try
        {
            // OnStart runs again when the user comes back; the matching runs once.
            if (Audiobooks == null || started)
            {
                return;
            }
            started = true;

            // The bar stays indeterminate while the matcher is initialized, until per-book
            // progress begins.
            progress.Indeterminate = true;
            
            var cancellationToken = cancellationTokenSource.Token;
            var matcher = new MetadataMatcher();
            
            await matcher.Initialize(new List<MediaWrapper>() { MediaWrapper.From(Path) }, cancellationToken);
            
            progress.Indeterminate = false;

            for (int i = 0; i < Audiobooks.Count; i++)
            {
                // Progress is set to the index before each match, so with 3 books the bar shows 0,
                // 1, 2 and never reaches Max.
                progress.Progress = i;
                
                var audiobook = Audiobooks[i];
                var matches = await Task.Run(async () =>
                {
                    return await matcher.Match(audiobook, cancellationToken);
                }, cancellationToken);

                // Cancellation that did not throw is caught here, so nothing is saved once the
                // fragment is destroyed.
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                if (matches != null)
                {
                    // Each entry pairs an audiobook file with its matched media; wrapper.To
                    // applies the media to that file before the batch update of all matched keys.
                    foreach (var (audiobookFile, wrapper) in matches)
                    {
                        wrapper.To(audiobookFile);
                    }

                    await AudiobooksDatabase.GetInstance().UpdateAllAsync(matches.Keys);
                }

                // Only single-book runs report whether a match was found.
                if (!IsMultiSelect)
                {
                    Analytics.TrackEvent(nameof(FindFilesDialogFragment), new Dictionary<string, string>
                    {
                        {"Success", $"{matches != null}"}
                    });
                }
            }

            // Runs once, after all books are processed.
            global::Android.App.Application.Context.NotifyRefresh();

            MemoryUtils.GarbageCollection(nameof(FindFilesDialogFragment));
            
            Analytics.TrackEvent(nameof(FindFilesDialogFragment), new Dictionary<string, string>
            {
                {"IsMultiSelect", $"{IsMultiSelect}"}
            });
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception e)
        {
            Logger.Error(e);

            Context?.ShowDefaultErrorToast();
        }
        finally
        {
            // Dismiss runs on every exit, normal or not, unless OnDestroy has cancelled the
            // source.
            if (!cancellationTokenSource.IsCancellationRequested)
            {
                Dismiss();
            }
        }
    }

    /// <summary>
    /// Single-book factory; setting IsMultiSelect to false turns on the per-book success event.
    /// </summary>
    public static FindFilesDialogFragment Create(AudiobookView audiobook, string path)
    {
        return new FindFilesDialogFragment
        {
            Audiobooks = new List<AudiobookView> { audiobook },
            IsMultiSelect = false,
            Path = path
        };
    }

    /// <summary>
    /// The given list is stored as is, not copied.
    /// </summary>
    public static FindFilesDialogFragment Create(List<AudiobookView> audiobooks, string path)
    {
        return new FindFilesDialogFragment
        {
            Audiobooks = audiobooks,
            IsMultiSelect = true,
            Path = path
        };
    }
}
