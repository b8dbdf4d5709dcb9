/*
 * Tells a GridLayoutManager how many columns each adapter position spans: header and shortcut rows
 * take the full width, and every other item takes one column.
 */
using Android.Content;
using Android.Util;
using AndroidX.RecyclerView.Widget;

namespace Babel.Android.Views.Adapters
{
    public class LibrarySpanSizeLookup : GridLayoutManager.SpanSizeLookup
    {
        private int MaxColumns { get; }

        private RecyclerView.Adapter Adapter { get; }

        public LibrarySpanSizeLookup(RecyclerView.Adapter adapter, int maxColumns)
        {
            Adapter = adapter;
            MaxColumns = maxColumns;
        }

        public override int GetSpanSize(int position)
        {
            int itemViewType = Adapter.GetItemViewType(position);
            // The adapter's view types are layout resource ids, so they are compared against those
            // ids; with maxColumns 3, a header returns 3 and a grid item returns 1.
            switch (itemViewType)
            {
                case Resource.Layout.list_item_header:
                case Resource.Layout.list_item_shortcut:
                    return MaxColumns;
                default:
                    return 1;
            }
        }
    }
}
