/*
 * Adds month headers to the recents shelf. A row gets a header only when its month or year differs
 * from the row above it. The header is the month name alone in the current year, and month and
 * year otherwise.
 */
using Babel.Android.Utils;

namespace Babel.Android.Views.Adapters
{
    public class RecentsShelfAdapter : LibraryShelfAdapter
    {
        protected override void OnBindViewHolder(ShelfViewHolder viewHolder, int position)
        {
            base.OnBindViewHolder(viewHolder, position);
            // The casts require every item on this shelf to be an AudiobookView.
            var current = (AudiobookView)Items[position];
            var previous = position == 0 ? null : (AudiobookView)Items[position - 1];
            var currentDate = current.LastModified.ToLocalTime();
            var previousDate = previous?.LastModified.ToLocalTime();

            bool hasDifferentMonth = previousDate == null || currentDate.Month != previousDate.Value.Month || currentDate.Year != previousDate.Value.Year;
            viewHolder.Header = hasDifferentMonth
                ? currentDate.ToString(currentDate.Year == System.DateTime.Now.Year ? "MMMM" : "Y")
                : null;
        }
    }
}
