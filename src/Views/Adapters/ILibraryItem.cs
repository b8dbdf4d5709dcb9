/*
 * Describes a library item by ID, title, author and date, plus a contents-equality check.
 */
using System;

namespace Babel.Android.Views.Adapters
{
	public interface ILibraryItem
    {
		Guid ID { get; }

		string Title { get; }

		string Author { get; }

		DateTime Date { get; }

		bool AreContentsTheSame(ILibraryItem item);
	}
}
