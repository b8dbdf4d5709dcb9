/*
 * Leaves a gap under every row except the adapter's last item and paints the divider drawable into
 * it. GetItemOffsets reserves the drawable's intrinsic height as a bottom offset, and OnDraw draws
 * the drawable across the list's padded width. Both do nothing until SetDrawable provides a
 * drawable.
 */
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Views;
using AndroidX.RecyclerView.Widget;

namespace Babel.Android.Views.Adapters;

/// <summary>
/// Draws the given drawable as a divider between rows, none after the last one.
/// </summary>
public class SeriesItemDecoration : RecyclerView.ItemDecoration
{
    private Drawable divider;

    public SeriesItemDecoration(Context context)
    {
    }

    public void SetDrawable(Drawable drawable) => divider = drawable;

    public override void GetItemOffsets(Rect outRect, View view, RecyclerView parent, RecyclerView.State state)
    {
        base.GetItemOffsets(outRect, view, parent, state);
        if (divider != null && !IsLast(view, parent, state))
            outRect.Bottom = divider.IntrinsicHeight;
    }

    public override void OnDraw(Canvas c, RecyclerView parent, RecyclerView.State state)
    {
        if (divider == null) return;
        var left = parent.PaddingLeft;
        var right = parent.Width - parent.PaddingRight;
        for (var i = 0; i < parent.ChildCount; i++)
        {
            var child = parent.GetChildAt(i);
            if (IsLast(child, parent, state)) continue;
            // Adding TranslationY keeps the divider under a row while that row is being animated.
            var top = child.Bottom + (int)child.TranslationY;
            divider.SetBounds(left, top, right, top + divider.IntrinsicHeight);
            divider.Draw(c);
        }
    }

    /// <summary>
    /// With 5 items, only adapter position 4 counts as last.
    /// </summary>
    private static bool IsLast(View view, RecyclerView parent, RecyclerView.State state) =>
        parent.GetChildAdapterPosition(view) == state.ItemCount - 1;
}
