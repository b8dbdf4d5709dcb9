/*
 * Diffs one shelf of the library, whose entries are audiobooks or audiobook series. Items match by
 * ID only within their own kind. Contents are compared with the view models' own
 * AreContentsTheSame, and an audiobook whose ID is in the updated list always counts as changed.
 * The static check is shared with LibraryDiffCallback, which runs it over the children of each
 * group.
 */
using Android.Support.V7.Util;
using Babel.Android.Utils;
using System;
using System.Collections.Generic;
using static Android.Support.V7.Util.DiffUtil;

namespace Babel.Android.Views.Adapters
{
    public class LibraryShelfDiffCallback : Callback
    {
        private List<object> OldItems { get; }
        private List<object> NewItems { get; }
        private List<Guid> UpdatedItemIds { get; }

        /// <summary>
        /// Diffs the list against itself. A null updatedItemIds becomes empty, so the Contains call
        /// below always has a list.
        /// </summary>
        public LibraryShelfDiffCallback(List<object> items,
            List<Guid> updatedItemIds)
        {
            OldItems = items;
            NewItems = items;
            UpdatedItemIds = updatedItemIds ?? new List<Guid>();
        }

        public LibraryShelfDiffCallback(List<object> oldItems, List<object> newItems,
            List<Guid> updatedItemIds)
        {
            OldItems = oldItems;
            NewItems = newItems;
            UpdatedItemIds = updatedItemIds ?? new List<Guid>();
        }

        public override bool AreItemsTheSame(int oldItemPosition, int newItemPosition)
        {
            var oldItem = OldItems[oldItemPosition];
            var newItem = NewItems[newItemPosition];

            if (oldItem is AudiobookView avo && newItem is AudiobookView avn) return avo.ID == avn.ID;

            if (oldItem is AudiobookSeriesView aso && newItem is AudiobookSeriesView asn) return aso.ID == asn.ID;

            return false;
        }

        public override bool AreContentsTheSame(int oldItemPosition, int newItemPosition)
        {
            var oldItem = OldItems[oldItemPosition];
            var newItem = NewItems[newItemPosition];
            return AreContentsTheSame(oldItem, newItem, UpdatedItemIds);
        }

        public static bool AreContentsTheSame(object oldItem, object newItem,
            List<Guid> updatedItemIds)
        {
            // Example: if the audiobook's ID is in updatedItemIds, this returns false even when
            // all its fields compare equal, so DiffUtil reports a change.
            if (oldItem is AudiobookView avo && newItem is AudiobookView avn)
                return avo.AreContentsTheSame(avn) && !updatedItemIds.Contains(avn.ID);

            // Series are not affected by updatedItemIds.
            if (oldItem is AudiobookSeriesView aso && newItem is AudiobookSeriesView asn) return aso.AreContentsTheSame(asn);

            return false;
        }

        public override Java.Lang.Object GetChangePayload(int oldItemPosition,
            int newItemPosition)
        {
            // Only audiobook rows get a payload, which is the new audiobook wrapped as a Java
            // object. Series get null, which means a full bind.
            if (NewItems[newItemPosition] is AudiobookView av) return new JavaObjectWrapper<AudiobookView> {Obj = av};

            return null;
        }

        public override int OldListSize => OldItems?.Count ?? 0;
        public override int NewListSize => NewItems?.Count ?? 0;
    }
}
