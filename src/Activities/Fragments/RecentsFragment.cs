/*
 * Lists all audiobooks by month of last modification, newest month first and newest book first
 * within a month, with a header before each month. The toolbar's sort action is hidden because
 * this order is fixed.
 */
#region using

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Babel.Android.Utils;
using Babel.Android.Views.Adapters;
using NLog;
using Babel.Android.ViewModels;

#endregion

namespace Babel.Android.Activities.Fragments
{
    public class RecentsFragment : BaseAudiobooksFragment
    {
	    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        protected override void InflateMenu()
        {
            Toolbar.InflateMenu(Resource.Menu.fragment_base_options_menu);
            Toolbar.Menu.FindItem(Resource.Id.actionSort).SetVisible(false);
        }

        protected override void HandleData(LibraryResult result, CancellationToken cancellationToken)
        {
            try
            {
                if(result is null || cancellationToken.IsCancellationRequested)
                    return;

                // Each book is keyed by the 1st of its modification month, so books from the 3rd
                // and the 28th of one month share a group.
                var resultSelector = result.Audiobooks.GroupBy(a => new DateTime(a.LastModified.Year, a.LastModified.Month, 1)).ToDictionary(g => g.Key, g => g.OrderByDescending(s => s.LastModified));
                var items = new List<object>();
                var sortedKeys = resultSelector.Keys.OrderByDescending(d => d);
                foreach (var dateTime in sortedKeys)
                {
                    items.Add(new HeaderView
                              {
                                      Title = dateTime.ToString(dateTime.Year == DateTime.UtcNow.Year ? "MMMM" : "Y").ToUpperFirstLetter(),
                              });

                    items.AddRange(resultSelector[dateTime]);
                }

                Toolbar.Title = GetString(Resource.String.title_recents);
                Adapter.Items = items;
                Adapter.NotifyDataSetChanged();

                OnRestoreAdapterState();
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }
    }
}
