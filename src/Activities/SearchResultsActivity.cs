/*
 * Runs one web search on create. Subclasses give the path, the row shown for each result, and the
 * extras returned. The results list keeps the parsed objects in the adapter's order, so a tapped
 * position leads straight back to its JSON. Errors in the request or in parsing are logged and
 * shown as a toast. The empty message appears whenever no results were kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.RecyclerView.Widget;
using Babel.Android.Utils;
using Babel.Android.Views.Adapters;
using Newtonsoft.Json.Linq;
using NLog;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;

namespace Babel.Android.Activities
{
    /// <summary>
    /// Asks the search service (its address is a setting) for QUERY and lists the results; a tap
    /// returns the chosen one to the caller.
    /// </summary>
    public abstract class SearchResultsActivity : BaseAppCompatActivity
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Shared by all searches; a request that takes over 30 seconds fails and goes down the
        /// error path.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        private List<JObject> results = new List<JObject>();

        /// <summary>
        /// The service's path for this kind of search.
        /// </summary>
        protected abstract string SearchPath { get; }

        protected abstract (string Title, string Subtitle, string Image) Row(JObject result);

        protected abstract void PutResult(Intent data, JObject result);

        protected override async void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.activity_search_results);
            // A missing query becomes an empty search rather than failing.
            var query = Intent.GetStringExtra("QUERY") ?? "";
            SetSupportActionBar(FindViewById<Toolbar>(Resource.Id.toolbar));
            SupportActionBar.Title = query;

            var adapter = new SearchResultAdapter();
            adapter.ItemClick += AdapterOnItemClick;
            var recyclerView = FindViewById<RecyclerView>(Resource.Id.items);
            recyclerView.SetLayoutManager(new LinearLayoutManager(this));
            recyclerView.SetAdapter(adapter);

            try
            {
                // Trailing slashes on the setting are trimmed so one slash joins it to the path. A
                // base ending in / with the images path and query "a b" gives base/images?q=a%20b.
                var url = $"{App.PreferencesManager.SearchServiceUrl.TrimEnd('/')}/{SearchPath}?q={Uri.EscapeDataString(query)}";
                // Only object entries of the top-level array are kept; other JSON values are
                // dropped.
                results = JArray.Parse(await Http.GetStringAsync(url)).OfType<JObject>().ToList();
                adapter.Items = results.Select(Row).ToList();
                adapter.NotifyDataSetChanged();
            }
            catch (Exception e)
            {
                Logger.Error(e);
                this.ShowDefaultErrorToast();
            }
            // The spinner hides whether the request succeeded or failed.
            FindViewById(Resource.Id.progress).Visibility = ViewStates.Gone;
            FindViewById(Resource.Id.empty).Visibility = results.Count == 0 ? ViewStates.Visible : ViewStates.Gone;
        }

        private void AdapterOnItemClick(object sender, int position)
        {
            var data = new Intent();
            PutResult(data, results[position]);
            SetResult(Result.Ok, data);
            Finish();
        }
    }
}
