/*
 * Adds spacing around single-column grid items so every column is narrowed by the same amount;
 * items spanning several columns, or not laid out by a GridLayoutManager, get no offsets.
 */
using Android.Content;
using AndroidX.RecyclerView.Widget;
using Android.Graphics;
using Android.Util;
using Android.Views;

namespace Babel.Android.Views.Adapters
{
    public class SpaceDividerItemDecoration : RecyclerView.ItemDecoration
    {
        private readonly int spacing;

        private readonly int spanCount;

        public SpaceDividerItemDecoration(int spacing, int spanCount)
        {
            this.spacing = spacing;
            this.spanCount = spanCount;
        }

        public override void GetItemOffsets(Rect outRect, View view, RecyclerView parent,
            RecyclerView.State state)
        {
            GridLayoutManager.LayoutParams layoutParams = view.LayoutParameters as GridLayoutManager.LayoutParams;

            if (layoutParams == null || layoutParams.SpanSize > 1)
            {
                return;
            }

            int spanIndex = layoutParams.SpanIndex;
            // With spacing 12 and spanCount 3, columns 0, 1 and 2 get left/right 12/4, 8/8 and
            // 4/12: each loses 16 in total, and neighbouring gaps add up to 12.
            outRect.Left = spacing - spanIndex * spacing / spanCount;
            outRect.Right = (spanIndex + 1) * spacing / spanCount;
            // Half above plus half below makes one full spacing between rows; an odd spacing loses
            // a pixel to integer division.
            outRect.Top = spacing / 2;
            outRect.Bottom = spacing / 2;
        }
    }
}
