/*
 * Supplies a RecyclerView with one item per entry in Chapters, showing its title in an inflated
 * item_chapter view. Each holder gets a callback that re-raises taps as ItemClick with the tapped
 * position.
 */
using System;
using System.Collections.Generic;
using Android.Views;
using AndroidX.RecyclerView.Widget;
using Babel.Android.Models;

namespace Babel.Android.Views.Adapters
{
	public class ChapterPagerAdapter : RecyclerView.Adapter
	{
		public List<AudiobookChapter> Chapters { get; set; }

		public event EventHandler<int> ItemClick;

		public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
		{
			// Any other holder type is left unbound.
			if (holder is not ChapterPagerViewHolder chapterHolder)
				return;

			chapterHolder.Title.Text = Chapters[position].Title;
		}

		public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
		{
			View itemView = LayoutInflater.From(parent.Context)
				.Inflate(Resource.Layout.item_chapter, parent, false);

			return new ChapterPagerViewHolder(itemView, (position) => ItemClick?.Invoke(this, position));
		}

		/// <summary>
		/// A null Chapters list counts as zero items, so nothing is bound.
		/// </summary>
		public override int ItemCount => Chapters?.Count ?? 0;
	}
}
