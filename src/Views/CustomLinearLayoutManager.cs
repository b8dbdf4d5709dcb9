using Android.Content;
using AndroidX.RecyclerView.Widget;

namespace Babel.Android.Views;

/// <summary>
/// A LinearLayoutManager whose horizontal scrolling can be switched off.
/// </summary>
public class CustomLinearLayoutManager : LinearLayoutManager
{
    public bool IsHorizontalScrollEnabled { get; set; } = true;

    public CustomLinearLayoutManager(Context context, int orientation, bool reverseLayout)
        : base(context, orientation, reverseLayout)
    {
    }

    public override bool CanScrollHorizontally() => IsHorizontalScrollEnabled && base.CanScrollHorizontally();
}
