using Android.Graphics;
using Android.Views;
using Android.Widget;
using AndroidX.RecyclerView.Widget;

namespace Babel.Android.Views.Adapters.Utils;

/// <summary>
/// Draws a section header (the given layout, a TextView) above every row whose holder has a
/// Header, and makes room for it with a top offset.
/// </summary>
public class SectionHeaderItemDecoration : RecyclerView.ItemDecoration
{
    private readonly int headerLayout;
    private TextView headerView;

    public SectionHeaderItemDecoration(int headerLayout)
    {
        this.headerLayout = headerLayout;
    }

    public override void GetItemOffsets(Rect outRect, View view, RecyclerView parent, RecyclerView.State state)
    {
        base.GetItemOffsets(outRect, view, parent, state);
        if (parent.GetChildViewHolder(view) is ISectionHeaderViewHolder { Header: not null } holder)
            outRect.Top = GetHeaderView(parent, holder.Header).MeasuredHeight;
    }

    public override void OnDraw(Canvas c, RecyclerView parent, RecyclerView.State state)
    {
        base.OnDraw(c, parent, state);
        for (var i = 0; i < parent.ChildCount; i++)
        {
            var child = parent.GetChildAt(i);
            if (parent.GetChildViewHolder(child) is not ISectionHeaderViewHolder { Header: not null } holder)
                continue;

            var header = GetHeaderView(parent, holder.Header);
            c.Save();
            c.Translate(child.Left, child.Top - header.MeasuredHeight);
            header.Draw(c);
            c.Restore();
        }
    }

    /// <summary>
    /// One view is reused for every header: it is given the text, then measured and laid out at
    /// the list's width.
    /// </summary>
    private TextView GetHeaderView(RecyclerView parent, string text)
    {
        headerView ??= (TextView)LayoutInflater.From(parent.Context).Inflate(headerLayout, parent, false);
        headerView.Text = text;
        headerView.Measure(
            View.MeasureSpec.MakeMeasureSpec(parent.Width, MeasureSpecMode.Exactly),
            View.MeasureSpec.MakeMeasureSpec(0, MeasureSpecMode.Unspecified));
        headerView.Layout(0, 0, headerView.MeasuredWidth, headerView.MeasuredHeight);
        return headerView;
    }
}
