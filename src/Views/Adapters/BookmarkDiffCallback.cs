using System.Collections.Generic;
using AndroidX.RecyclerView.Widget;
using Babel.Android.Utils;

namespace Babel.Android.Views.Adapters;

/// <summary>
/// Diffs bookmark lists by ID. A null old list counts as empty.
/// </summary>
public class BookmarkDiffCallback : DiffUtil.Callback
{
    private List<BookmarkView> OldItems { get; }
    private List<BookmarkView> NewItems { get; }

    public BookmarkDiffCallback(List<BookmarkView> oldItems, List<BookmarkView> newItems)
    {
        OldItems = oldItems;
        NewItems = newItems;
    }

    public override int OldListSize => OldItems?.Count ?? 0;
    public override int NewListSize => NewItems?.Count ?? 0;

    public override bool AreItemsTheSame(int oldItemPosition, int newItemPosition) =>
        OldItems[oldItemPosition].ID == NewItems[newItemPosition].ID;

    /// <summary>
    /// A row whose chapter header appears or disappears (its neighbour above changed) counts as
    /// changed too, since BookmarkAdapter draws the header from the row above.
    /// </summary>
    public override bool AreContentsTheSame(int oldItemPosition, int newItemPosition)
    {
        var oldItem = OldItems[oldItemPosition];
        var newItem = NewItems[newItemPosition];
        return oldItem.Title == newItem.Title &&
               oldItem.Note == newItem.Note &&
               oldItem.StartTime == newItem.StartTime &&
               oldItem.ChapterTitle == newItem.ChapterTitle &&
               oldItem.ChapterStartTime == newItem.ChapterStartTime &&
               IsFirstInGroup(OldItems, oldItemPosition) == IsFirstInGroup(NewItems, newItemPosition);
    }

    /// <summary>
    /// The payload carries the new bookmark, which BookmarkAdapter binds directly.
    /// </summary>
    public override Java.Lang.Object GetChangePayload(int oldItemPosition, int newItemPosition) =>
        new JavaObjectWrapper<BookmarkView> { Obj = NewItems[newItemPosition] };

    private static bool IsFirstInGroup(List<BookmarkView> items, int position) =>
        position == 0 || items[position].ChapterTitle != items[position - 1].ChapterTitle;
}
