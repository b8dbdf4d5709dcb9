/*
 * Sorting helpers for audiobook files and library views, built on a case-insensitive ordinal
 * comparer with natural number ordering, so Part 2 sorts before Part 10.
 */
using System.Collections.Generic;
using System.Linq;
using Babel.Android.Models;
using Babel.Android.ViewModels;
using NaturalSort.Extension;

namespace Babel.Android.Utils
{
    public static class LibraryOrderExtensions
    {
        public static IOrderedEnumerable<T> NaturalOrderBy<T>(this IEnumerable<T> source, System.Func<T, string> keySelector)
        {
            return source.OrderBy(keySelector, System.StringComparison.OrdinalIgnoreCase.WithNaturalSort());
        }

        public static IOrderedEnumerable<T> NaturalThenBy<T>(this IOrderedEnumerable<T> source, System.Func<T, string> keySelector)
        {
            return source.ThenBy(keySelector, System.StringComparison.OrdinalIgnoreCase.WithNaturalSort());
        }

        /// <summary>
        /// Files sort by disc, then track, and only when both are equal by natural order of their
        /// Uri.
        /// </summary>
        public static IOrderedEnumerable<AudiobookFile> Order(this IEnumerable<AudiobookFile> audiobookFiles)
        {
            return audiobookFiles
                .OrderBy(f => f.Disc)
                .ThenBy(f => f.Track)
                .NaturalThenBy(f => f.Uri);
        }
        public static IOrderedEnumerable<AudiobookView> Order(this IEnumerable<AudiobookView> views, LibrarySorting sorting)
        {
            switch (sorting)
            {
                // Author uses the default string comparer, not natural sort; only the title
                // tiebreak is natural.
                case LibrarySorting.Author:
                    return views
                        .OrderBy(o => o.Author)
                        .NaturalThenBy(o => o.Title);
                case LibrarySorting.Title:
                    return views
                        .NaturalOrderBy(o => o.Title);
                case LibrarySorting.Year:
                    return views
                        .OrderBy(o => o.Date)
                        .NaturalThenBy(o => o.Title);
                case LibrarySorting.Path:
                    // Only the first file entry is compared, and a view whose Files is null gets a
                    // null key.
                    return views
                        .NaturalOrderBy(o => o.Files?.FirstOrDefault());
            }

            // Reached for any enum value that no case above handles.
            throw new System.ArgumentOutOfRangeException(nameof(sorting), sorting, null);
        }
    }
}
