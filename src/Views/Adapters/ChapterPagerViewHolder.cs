/*
 * Holds one chapter item's title view and reports clicks on the item to the adapter's callback as
 * the holder's current adapter position.
 */
using System;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AndroidX.RecyclerView.Widget;

namespace Babel.Android.Views.Adapters
{
	public class ChapterPagerViewHolder : RecyclerView.ViewHolder
	{
		public TextView Title { get; }

#pragma warning disable CS0618 // Type or member is obsolete
		public ChapterPagerViewHolder(IntPtr javaReference, JniHandleOwnership transfer)
			: base(javaReference, transfer)
		{
		}
#pragma warning restore CS0618 // Type or member is obsolete

		public ChapterPagerViewHolder(View itemView, Action<int> listener) : base(itemView)
		{
			Title = itemView.FindViewById<TextView>(Resource.Id.Title);

			// The position is read at click time, so it stays current after rebinding or moves.
			itemView.Click += (sender, e) => listener(BindingAdapterPosition);
		}
	}
}
