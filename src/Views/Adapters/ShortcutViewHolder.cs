/*
 * Holds a shortcut row and finds its icon, title and subtitle child views once, at construction.
 * It forwards taps and long presses to the listener with the row's adapter position at the time of
 * the event.
 */
using System;
using AndroidX.RecyclerView.Widget;
using Android.Runtime;
using Android.Views;
using Android.Widget;

namespace Babel.Android.Views.Adapters
{
    public class ShortcutViewHolder : RecyclerView.ViewHolder
    {
        public ImageView Icon { get; }

        public TextView Title { get; }

        public TextView Subtitle { get; }

        /// <summary>
        /// This runtime wrapping constructor skips the view lookups and handlers, so Icon, Title
        /// and Subtitle stay null.
        /// </summary>
        public ShortcutViewHolder(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public ShortcutViewHolder(View itemView, IShelfViewHolderActionListener listener) : base(itemView)
        {
            Icon = itemView.FindViewById<ImageView>(Resource.Id.Icon);
            Title = itemView.FindViewById<TextView>(Resource.Id.Title);
            Subtitle = itemView.FindViewById<TextView>(Resource.Id.Subtitle);

            itemView.Click += delegate (object sender, EventArgs args)
            { 
                listener.OnShortcutClick(sender, BindingAdapterPosition);
            };

            itemView.LongClick += delegate (object? sender, View.LongClickEventArgs e) 
            {
                listener.OnShortcutLongClick(sender, BindingAdapterPosition);
            };
        }
    }
}
