/*
 * Flattened rows of a torrent's file tree, each with a depth, directory flag and preformatted
 * progress and size text. TorrentFilesDiffCallback compares an old and a new list of these rows so
 * a RecyclerView can apply only the changed rows. Rows are matched by identity first, then checked
 * for changed display values.
 */
using System.Collections.Generic;
using AndroidX.RecyclerView.Widget;
using Babel.Android.Utils;
using Java.Lang;

namespace Babel.Android.Views.Adapters
{
	public class TorrentMemberView
	{
		public int Level { get; set; }

		public bool IsDirectory { get; set; }

		public string Name { get; set; }

		public string TotalProgressFormatted { get; set; }

		public string TotalSizeFormatted { get; set; }

		public int ProgressPercent { get; set; }

		public int Priority { get; set; }
	}

	/// <summary>
	/// Both lists are read by position and must not change while DiffUtil runs.
	/// </summary>
	public class TorrentFilesDiffCallback : DiffUtil.Callback
	{
		List<TorrentMemberView> OldItems { get; }
		List<TorrentMemberView> NewItems { get; }

		public TorrentFilesDiffCallback(List<TorrentMemberView> oldItems, List<TorrentMemberView> newItems)
		{
			OldItems = oldItems;
			NewItems = newItems;
		}

		/// <summary>
		/// Identity is depth plus directory flag plus name, so a same-named file at Level 1 and
		/// Level 2 counts as two items: removed and inserted, not moved.
		/// </summary>
		public override bool AreItemsTheSame(int oldItemPosition, int newItemPosition)
		{
			return OldItems[oldItemPosition].Level == NewItems[newItemPosition].Level
			       && OldItems[oldItemPosition].IsDirectory == NewItems[newItemPosition].IsDirectory
			       && OldItems[oldItemPosition].Name == NewItems[newItemPosition].Name;
		}

		/// <summary>
		/// A match on every shown field means the row needs no rebind; a change in any one, such as
		/// ProgressPercent 40 to 41, marks it changed.
		/// </summary>
		public override bool AreContentsTheSame(int oldItemPosition, int newItemPosition)
		{
			return OldItems[oldItemPosition].Level == NewItems[newItemPosition].Level
			       && OldItems[oldItemPosition].IsDirectory == NewItems[newItemPosition].IsDirectory
			       && OldItems[oldItemPosition].Name == NewItems[newItemPosition].Name
			       && OldItems[oldItemPosition].ProgressPercent == NewItems[newItemPosition].ProgressPercent
			       && OldItems[oldItemPosition].TotalSizeFormatted == NewItems[newItemPosition].TotalSizeFormatted
			       && OldItems[oldItemPosition].TotalProgressFormatted == NewItems[newItemPosition].TotalProgressFormatted
			       && OldItems[oldItemPosition].Priority == NewItems[newItemPosition].Priority;
		}

		/// <summary>
		/// DiffUtil asks for this only when items match but contents differ, and the payload
		/// carries the whole new row.
		/// </summary>
		public override Object GetChangePayload(int oldItemPosition, int newItemPosition)
		{
			return new JavaObjectWrapper<TorrentMemberView>()
			{
				Obj = NewItems[newItemPosition]
			};
		}

		/// <summary>
		/// A null list counts as empty, so no positions are compared against it.
		/// </summary>
		public override int OldListSize => OldItems?.Count ?? 0;

		public override int NewListSize => NewItems?.Count ?? 0;
	}
}
