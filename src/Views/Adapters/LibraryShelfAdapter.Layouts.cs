/*
 * Fills the adapter's per-mode layout maps for book, series and shortcut rows, and starts it with
 * an empty item list.
 */
using System.Collections.Generic;

namespace Babel.Android.Views.Adapters
{
	public partial class LibraryShelfAdapter
	{
		public LibraryShelfAdapter()
		{
			// Only book rows change layout between list and grid.
			audiobookLayouts = new Dictionary<LibraryViewMode, int>
			{
				{ LibraryViewMode.List, Resource.Layout.item_audiobook_list },
				{ LibraryViewMode.GridX3, Resource.Layout.item_audiobook_grid }
			};
			// Series keep their card in both modes; shortcuts span the whole row in the grid.
			seriesLayouts = new Dictionary<LibraryViewMode, int>
			{
				{ LibraryViewMode.List, Resource.Layout.item_series_card },
				{ LibraryViewMode.GridX3, Resource.Layout.item_series_card }
			};
			shortcutLayouts = new Dictionary<LibraryViewMode, int>
			{
				{ LibraryViewMode.List, Resource.Layout.list_item_shortcut },
				{ LibraryViewMode.GridX3, Resource.Layout.list_item_shortcut }
			};
			Items = new List<object>();
		}
	}
}
