/*
 * Holds a header row whose entire item view is the title TextView and forwards taps on it to the
 * listener.
 */
using System;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AndroidX.RecyclerView.Widget;

namespace Babel.Android.Views.Adapters
{
    public class HeaderViewHolder : RecyclerView.ViewHolder
    {
        public TextView Title { get; }

        public HeaderViewHolder(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public HeaderViewHolder(View itemView, IShelfViewHolderActionListener listener) : base(itemView)
        {
            // Title is null when the item view is not a TextView, because the as cast yields null
            // instead of throwing.
            this.Title = itemView as TextView;
            itemView.Click += delegate (object sender, EventArgs args)
            { 
                // BindingAdapterPosition is read when the tap happens, so the listener gets the
                // row's current position, not its position at construction.
                listener.OnHeaderClick(sender, BindingAdapterPosition);
            };
        }
    }
}
