/*
 * Holds the views of one bookmark row and forwards taps on the row and on its more button to a
 * listener, along with the holder's current position.
 */
using System;

using Android.Runtime;
using Android.Views;
using Android.Widget;
using AndroidX.RecyclerView.Widget;
using Babel.Android.Views.Adapters.Utils;

namespace Babel.Android.Views.Adapters;

public class BookmarkViewHolder : RecyclerView.ViewHolder, ISectionHeaderViewHolder
{
    /// <summary>
    /// Holds the chapter title when this row starts a group and null otherwise, as set by the
    /// adapter's Bind.
    /// </summary>
    public string Header { get; set; }
    public TextView Title { get; }
    public TextView Note { get; }
    public TextView Timestamp { get; }
    public ImageButton MoreButton { get; }

    /// <summary>
    /// The runtime uses this when it wraps an existing Java instance, and the view properties stay
    /// unset.
    /// </summary>
    public BookmarkViewHolder(IntPtr javaReference, JniHandleOwnership transfer)
        : base(javaReference, transfer) { }

    public BookmarkViewHolder(View itemView, IBookmarkViewHolderActionListener listener)
        : base(itemView)
    {
        Title = itemView.FindViewById<TextView>(Resource.Id.title);
        Note = itemView.FindViewById<TextView>(Resource.Id.note);
        Timestamp = itemView.FindViewById<TextView>(Resource.Id.timestamp);
        MoreButton = itemView.FindViewById<ImageButton>(Resource.Id.moreButton);
        // The position is read when the tap happens, so a recycled holder reports the item it
        // shows now.
        itemView.Click += (sender, e) => listener.OnClick(sender, BindingAdapterPosition);
        MoreButton.Click += (sender, e) => listener.OnMore(sender, BindingAdapterPosition);
    }
}
