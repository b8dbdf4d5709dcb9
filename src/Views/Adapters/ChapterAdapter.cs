/*
 * Shows a list of chapters in a RecyclerView, with optional section headers between runs of equal
 * subtitles and a highlight on the selected chapter. ChapterAdapter binds MediaItems to
 * ChapterViewHolder rows, and each row reports taps back through a position callback that the
 * adapter range-checks before raising ItemClick. ChapterDiffCallback compares two item lists
 * together with the old and new selected ids, so a DiffUtil pass rebinds rows whose highlight
 * changes as well as rows whose data changed.
 */
using System;
using System.Collections.Generic;
using AndroidX.RecyclerView.Widget;
using Babel.Android.Utils;
using Babel.Android.Views.Adapters.Utils;
using NLog;

namespace Babel.Android.Views.Adapters
{
	public class ChapterAdapter : RecyclerView.Adapter
	{
		private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

		public bool ShowHeaders { get; set; }
		public string SelectedItemId { get; set; }
		public List<MediaItemView> MediaItems { get; set; }

		public event EventHandler<long> ItemClick;

		public ChapterAdapter()
		{
			MediaItems = new List<MediaItemView>();
		}
		/// <summary>
		/// A header is set only on the first row of each run of equal Subtitle values, and only
		/// when ShowHeaders is on. For subtitles A, A, B, rows 0 and 2 get headers and row 1 gets
		/// null. Duration is cut to whole seconds before formatting, so 61.9 s shows as 61 s. An
		/// exception during binding is logged, and the row keeps whatever it showed before.
		/// </summary>
		public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
		{
			if (holder is ChapterViewHolder viewHolder)
			{
				try
				{
					var mediaItem = MediaItems[position];
					var previous = position == 0 ? null : MediaItems[position - 1];
					var isNewHeader = ShowHeaders && (previous == null || mediaItem.Subtitle != previous.Subtitle);
					var isSelected = SelectedItemId == mediaItem.MediaId;
					viewHolder.Header = isNewHeader ? mediaItem.Subtitle : null;
					viewHolder.Title.Text = mediaItem.Title;
					viewHolder.Title.Selected = isSelected;
					viewHolder.Duration.Text = TimeSpan.FromSeconds((long)mediaItem.Duration.TotalSeconds).ToStringCustom();
					viewHolder.Duration.Selected = isSelected;
				}
				catch (Exception e)
				{
					Logger.Error(e);
				}
			}
		}

		// Create new views (invoked by the layout manager)
		public override RecyclerView.ViewHolder OnCreateViewHolder(global::Android.Views.ViewGroup parent, int viewType)
		{
			// Create a new view.
			var itemView = global::Android.Views.LayoutInflater.From(parent.Context).Inflate(Resource.Layout.chapter_list_item, parent, false);
			return new ChapterViewHolder(itemView, OnClick);
		}

		/// <summary>
		/// The position comes from BindingAdapterPosition at tap time and can fall outside
		/// MediaItems, for example while the row is not bound; such taps are dropped. ItemClick
		/// carries the position, not the media id.
		/// </summary>
		private void OnClick(int position)
		{
			try
			{
				if (0 <= position && position < MediaItems.Count)
					ItemClick?.Invoke(this, position);
			}
			catch (Exception e)
			{
				Logger.Error(e);
			}
		}

		// Return the size of your dataset (invoked by the layout manager)
		public override int ItemCount => MediaItems?.Count ?? 0;

		/// <summary>
		/// Returns -1 when no item has SelectedItemId.
		/// </summary>
		public int FindSelectedIndex() => MediaItems.FindIndex(m => m.MediaId == SelectedItemId);
	}

	public class ChapterViewHolder : RecyclerView.ViewHolder, ISectionHeaderViewHolder
	{
		public string Header { get; set; }
		public global::Android.Widget.TextView Title { get; }
		public global::Android.Widget.TextView Duration { get; }

		/// <summary>
		/// Used when the runtime wraps an existing Java object; Title and Duration stay null on
		/// this path.
		/// </summary>
		public ChapterViewHolder(IntPtr javaReference, global::Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer)
		{
		}

		public ChapterViewHolder(global::Android.Views.View itemView, Action<int> listener) : base(itemView)
		{
			Title = itemView.FindViewById<global::Android.Widget.TextView>(Resource.Id.title);
			Duration = itemView.FindViewById<global::Android.Widget.TextView>(Resource.Id.duration);

			// Tap
			itemView.Click += (sender, e) => listener(BindingAdapterPosition);
		}
	}

	public class ChapterDiffCallback : DiffUtil.Callback
	{
		private string OldSelectedItemId { get; }
		private string NewSelectedItemId { get; }
		private List<MediaItemView> OldItems { get; }
		private List<MediaItemView> NewItems { get; }

		public ChapterDiffCallback(List<MediaItemView> oldItems, List<MediaItemView> newItems, string oldSelectedItemId, string newSelectedItemId)
		{
			OldItems = oldItems;
			NewItems = newItems;
			OldSelectedItemId = oldSelectedItemId;
			NewSelectedItemId = newSelectedItemId;
		}

		public override bool AreItemsTheSame(int oldItemPosition, int newItemPosition) => 
			OldItems[oldItemPosition].MediaId == NewItems[newItemPosition].MediaId;

		/// <summary>
		/// Any row whose id is the old or new selected id counts as changed. So when the selection
		/// moves from X to Y, both rows are rebound and their Selected state is updated, even if
		/// their data is equal.
		/// </summary>
		public override bool AreContentsTheSame(int oldItemPosition, int newItemPosition)
		{
			var oldItem = OldItems[oldItemPosition];
			var newItem = NewItems[newItemPosition];
			if (oldItem.MediaId == OldSelectedItemId || oldItem.MediaId == NewSelectedItemId ||
				newItem.MediaId == OldSelectedItemId || newItem.MediaId == NewSelectedItemId)
				return false;
			return
				oldItem.MediaId  == newItem.MediaId &&
				oldItem.Title    == newItem.Title &&
				oldItem.Subtitle == newItem.Subtitle &&
				oldItem.Duration == newItem.Duration;
		}

		public override int OldListSize => OldItems?.Count ?? 0;
		public override int NewListSize => NewItems?.Count ?? 0;
	}
}
