/*
 * Drives RecyclerView diffing for the library list, whose entries are either group items or native
 * ads. Groups match by ID and compare their children one by one through LibraryShelfDiffCallback's
 * static check. For a changed group, the payload is a nested DiffResult for its child list, so the
 * bound row receives the inner changes as a precomputed diff.
 */
using Android.Gms.Ads.Formats;
using System;
using System.Collections.Generic;
using Android.Support.V7.Util;
using Babel.Android.Utils;
using static Android.Support.V7.Util.DiffUtil;

namespace Babel.Android.Views.Adapters
{
    public class LibraryDiffCallback : Callback
    {
        private List<object> OldItems { get; }
        private List<object> NewItems { get; }
        private List<Guid> UpdatedItemIds { get; }

        /// <summary>
        /// Uses one list as both old and new, for refreshing rows whose audiobooks are named in
        /// updatedItemIds. A null id list becomes an empty list.
        /// </summary>
        public LibraryDiffCallback(List<object> items,
            List<Guid> updatedItemIds)
        {
            OldItems = items;
            NewItems = items;
            UpdatedItemIds = updatedItemIds ?? new List<Guid>();
        }

        public LibraryDiffCallback(List<object> oldItems, List<object> newItems,
            List<Guid> updatedItemIds)
        {
            OldItems = oldItems;
            NewItems = newItems;
            UpdatedItemIds = updatedItemIds;
        }

        /// <summary>
        /// Pairs of different kinds never match, so a group replaced by an ad counts as a removal
        /// plus an insertion.
        /// </summary>
        public override bool AreItemsTheSame(int oldItemPosition, int newItemPosition)
        {
            var oldItem = OldItems[oldItemPosition];
            var newItem = NewItems[newItemPosition];

            if (oldItem is LibraryGroupItem lvgo && newItem is LibraryGroupItem lvgn) return lvgo.ID == lvgn.ID;

            if (oldItem is UnifiedNativeAd nao && newItem is UnifiedNativeAd nan) return nao == nan;

            return false;
        }

        public override bool AreContentsTheSame(int oldItemPosition, int newItemPosition)
        {
            var oldItem = OldItems[oldItemPosition];
            var newItem = NewItems[newItemPosition];

            // A group counts as changed if its child count differs, or if any child at the same
            // index differs in contents or has its ID in UpdatedItemIds. Groups that pass fall
            // through to the final true.
            if (oldItem is LibraryGroupItem lvgo && newItem is LibraryGroupItem lvgn)
            {
                var oldSeries = lvgo.LibraryItems;
                var newSeries = lvgn.LibraryItems;

                if (oldSeries.Count != newSeries.Count) return false;

                for (var i = 0; i < oldSeries.Count; i++)
                {
                    var oldSeriesItem = oldSeries[i];
                    var newSeriesItem = newSeries[i];
                    if (!LibraryShelfDiffCallback.AreContentsTheSame(oldSeriesItem, newSeriesItem, UpdatedItemIds))
                        return false;
                }
            }

            if (oldItem is UnifiedNativeAd nao && newItem is UnifiedNativeAd nan) return nao == nan;

            // DiffUtil asks this only for pairs that AreItemsTheSame accepted, and those are
            // always of one kind, so only matching groups reach this line.
            return true;
        }

        public override Java.Lang.Object GetChangePayload(int oldItemPosition,
            int newItemPosition)
        {
            var oldItem = OldItems[oldItemPosition];
            var newItem = NewItems[newItemPosition];
            if (oldItem is LibraryGroupItem lvgo && newItem is LibraryGroupItem lvgn)
            {
                var oldSeries = lvgo.LibraryItems;
                var newSeries = lvgn.LibraryItems;
                // The nested diff is computed here, on whatever thread runs the outer diff. It is
                // wrapped so it can travel as a Java object payload.
                var diffResult = CalculateDiff(new LibraryShelfDiffCallback(oldSeries, newSeries, UpdatedItemIds));
                return new JavaObjectWrapper<DiffResult> {Obj = diffResult};
            }

            return null;
        }

        /// <summary>
        /// A null list counts as empty.
        /// </summary>
        public override int OldListSize => OldItems?.Count ?? 0;
        public override int NewListSize => NewItems?.Count ?? 0;
    }
}
