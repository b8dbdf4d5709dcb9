/*
 * Shows the library's series and audiobooks whose author or title contain every word typed into
 * the toolbar search box. Each text change stores the text in lastQuery and restarts the search.
 * HandleData stores the latest library result and reruns the same search, so the list is filtered
 * against the current text whichever of the two arrives last. Matching runs on a worker task.
 * Results reach the adapter only if no newer search has cancelled that run's token in the
 * meantime.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.Widget;
using AndroidX.Fragment.App;
using Babel.Android.Utils;
using Microsoft.AppCenter.Analytics;
using NLog;
using SearchView = AndroidX.AppCompat.Widget.SearchView;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;
using View = Android.Views.View;

namespace Babel.Android.Activities.Fragments;

public class SearchFragment : BaseAudiobooksFragment
{
    private SearchView searchView;
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    private ViewModels.LibraryResult libraryResult;
    private CancellationTokenSource cancellationTokenSource;
    private string lastQuery;

    public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        => inflater.Inflate(Resource.Layout.search_layout, container, false);

    public override void OnViewCreated(View view, Bundle savedInstanceState)
    {
        base.OnViewCreated(view, savedInstanceState);
        Toolbar.Title = "";
        var item = Toolbar.Menu.FindItem(Resource.Id.menu_search);
        searchView = (SearchView) item.ActionView;

        // The field is expanded only when no earlier query is kept; with a kept query it is left
        // as it is.
        if (string.IsNullOrEmpty(lastQuery))
        {
            searchView.Iconified = false;
        }
       
        searchView.SetIconifiedByDefault(false);
        searchView.QueryHint = GetString(Resource.String.search);
        searchView.QueryTextChange += SearchViewOnQueryTextChange;

        // Sets the inner plate's left margin to zero when its layout params are LinearLayout
        // params; any other type is left unchanged.
        if (searchView.FindViewById(Resource.Id.search_plate)?.LayoutParameters
            is LinearLayout.LayoutParams plateParams)
        {
            plateParams.LeftMargin = 0;
        }
    }

    public override void OnPause()
    {
        base.OnPause();
        searchView.ClearFocus();
    }

    public override void OnDestroyView()
    {
        // Removes the handler added in OnViewCreated, so each recreated view ends up with exactly
        // one subscription.
        searchView.QueryTextChange -= SearchViewOnQueryTextChange;
        base.OnDestroyView();
    }

    protected override void InflateMenu() => Toolbar.InflateMenu(Resource.Menu.menu_search);
    
    /// <summary>
    /// This is an async void event handler, so exceptions are caught inside Search() rather than by
    /// the caller.
    /// </summary>
    private async void SearchViewOnQueryTextChange(object sender, SearchView.QueryTextChangeEventArgs args)
    {
        lastQuery = args.NewText;
        await Search();
    }
    
    private async Task Search()
    {
        try
        {
            // The old run is cancelled before the new token replaces it, so a slower older search
            // sees its token cancelled and drops its result.
            cancellationTokenSource?.Cancel();
            cancellationTokenSource = new CancellationTokenSource();
            await Search(lastQuery, libraryResult, cancellationTokenSource.Token);
        }
        catch (OperationCanceledException)
        {
            // Do nothing if task was cancelled
        }
        catch (Exception e)
        {
            Logger.Error(e);
        }
    }
    
    private async Task Search(string text, ViewModels.LibraryResult library, CancellationToken cancellationToken)
    {
        // Does nothing until HandleData has stored library data.
        if (libraryResult == null)
        {
            return;
        }

        // Blank or whitespace-only text clears the list, and it notifies the adapter only when
        // there was something to clear.
        if (string.IsNullOrEmpty(text?.Trim()))
        {
            if (Adapter.ItemCount > 0)
            {
                Adapter.Items = new List<object>();
                Adapter.NotifyDataSetChanged();
            }

            return;
        }

        var items = await Task.Run(() =>
        {
            // Example: "Tolkien, hob" gives ["tolkien", "hob"]. A book titled "The Hobbit" by
            // "J.R.R. Tolkien" matches, because each word can be found in either field. A null
            // author or title counts as no match for that field.
            var query = Regex.Matches(text, @"\w+")
                .OfType<Match>()
                .Select(m => m.Value.ToLower()).ToArray();

            var result = new List<object>();
            // Text without letters or digits gives no words, and then nothing matches.
            if (query.Length == 0)
                return result;

            var series = library.Series
                .Where(a => query.All(w => a.Author?.ToLower().Contains(w) == true ||
                                           a.Title?.ToLower().Contains(w) == true))
                .NaturalOrderBy(a => a.Title);

            var audiobooks = library.Audiobooks
                .Where(a => query.All(w => a.Author?.ToLower().Contains(w) == true ||
                                           a.Title?.ToLower().Contains(w) == true))
                .NaturalOrderBy(a => a.Title);

            // Matching series are listed first, then matching audiobooks, each group in natural
            // order by title.
            result.AddRange(series);
            result.AddRange(audiobooks);

            return result;
        }, cancellationToken);

        // If the token was cancelled before the task started, Task.Run throws and Search()
        // swallows it; if it was cancelled while the task ran, the result is discarded here.
        if (cancellationToken.IsCancellationRequested)
        {
            return;
        }

        Adapter.Items = items;
        Adapter.NotifyDataSetChanged();
        OnRestoreAdapterState();
    }

    protected override async void HandleData(ViewModels.LibraryResult result, CancellationToken cancellationToken)
    {
        libraryResult = result;
        await Search();
    }
}
