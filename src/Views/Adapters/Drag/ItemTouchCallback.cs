using System;
using AndroidX.RecyclerView.Widget;

namespace Babel.Android.Views.Adapters.Drag;

/// <summary>
/// Up/down dragging without swipe. Drags start from a handle (ItemTouchHelper.StartDrag), not
/// from a long press; each step is handed to Move, which reorders the data.
/// </summary>
public class ItemTouchCallback : ItemTouchHelper.Callback
{
    public event Action<RecyclerView, RecyclerView.ViewHolder, RecyclerView.ViewHolder> Move;

    public override bool IsLongPressDragEnabled => false;
    public override bool IsItemViewSwipeEnabled => false;

    public override int GetMovementFlags(RecyclerView recyclerView, RecyclerView.ViewHolder viewHolder) =>
        MakeMovementFlags(ItemTouchHelper.Up | ItemTouchHelper.Down, 0);

    public override bool OnMove(RecyclerView recyclerView, RecyclerView.ViewHolder viewHolder, RecyclerView.ViewHolder target)
    {
        Move?.Invoke(recyclerView, viewHolder, target);
        return true;
    }

    public override void OnSwiped(RecyclerView.ViewHolder viewHolder, int direction)
    {
    }
}
