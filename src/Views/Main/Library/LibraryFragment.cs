/*
 * Lists either one shortcut per folder that holds books or the books of one folder, depending on
 * whether the arguments carry a DIRECTORY_KEY path. After the base handling, HandleData builds the
 * adapter items from the LibraryResult's ByDirectory map. A tapped shortcut opens a new instance
 * of this fragment on that folder through the IHolderActivity host.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Android.OS;
using Android.Views;
using Babel.Android.Activities;
using Babel.Android.Activities.Fragments;
using Babel.Android.Utils;
using Babel.Android.ViewModels;
using Babel.Android.Views.Adapters;
using NLog;

namespace Babel.Android.Views.Main.Library;

/// <summary>
/// The Default home: a header over one shortcut per folder of books. A shortcut opens the same
/// screen on that folder's books (DIRECTORY_KEY).
/// </summary>
public class LibraryFragment : HomeListFragment
{
    public const string DIRECTORY_KEY = "DIRECTORY_KEY";

    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    private string Directory => Arguments?.GetString(DIRECTORY_KEY);

    public override void OnViewCreated(View view, Bundle savedInstanceState)
    {
        base.OnViewCreated(view, savedInstanceState);
        // Titles the toolbar with the folder's last path segment, e.g. "/books/Series A" gives
        // "Series A".
        if (Directory != null)
            Toolbar.Title = System.IO.Path.GetFileName(Directory);
        Adapter.ShortcutClick += AdapterOnShortcutClick;
    }

    public override void OnDestroyView()
    {
        // Detaching here pairs with the subscription in OnViewCreated, so a recreated view does
        // not run the handler twice per tap.
        Adapter.ShortcutClick -= AdapterOnShortcutClick;
        base.OnDestroyView();
    }

    private void AdapterOnShortcutClick(object sender, object item)
    {
        if (item is DirectoryView directory)
        {
            var bundle = new Bundle();
            bundle.PutString(DIRECTORY_KEY, directory.Path);
            (Activity as IHolderActivity)?.ShowFragment(new LibraryFragment { Arguments = bundle });
        }
    }

    protected override void HandleData(LibraryResult result, CancellationToken cancellationToken)
    {
        // The list home's handling keeps the empty state and the filter chips.
        base.HandleData(result, cancellationToken);
        // The base handling has already run, even when the result is null or the load was
        // cancelled; only the item list is left unchanged.
        if (result == null || cancellationToken.IsCancellationRequested)
            return;

        try
        {
            List<object> items;
            if (Directory != null)
            {
                // A folder missing from the map shows an empty list rather than failing.
                items = result.ByDirectory.TryGetValue(Directory, out var books) ? books.Cast<object>().ToList() : new List<object>();
            }
            else
            {
                // Shortcuts only for the folders that hold books; their parents are keys too.
                var folders = result.ByDirectory.Keys.Where(k => result.ByDirectory[k].Count > 0).NaturalOrderBy(k => k).ToList();
                items = new List<object>();
                // The storage header appears only when there is at least one folder, so an empty
                // library yields no items.
                if (folders.Count > 0)
                    items.Add(new HeaderView { Title = GetString(Resource.String.library_storage) });
                items.AddRange(folders.Select(path => new DirectoryView
                {
                    Icon = Resource.Drawable.ic_folder,
                    Name = System.IO.Path.GetFileName(path),
                    Info = $"{result.ByDirectory[path].Count}",
                    Path = path,
                }));
            }

            Adapter.Items = items;
            Adapter.NotifyDataSetChanged();
        }
        catch (System.Exception e)
        {
            Logger.Error(e);
        }
    }
}
