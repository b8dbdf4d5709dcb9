using System.Collections.Generic;

namespace Babel.Android.Utils
{
    public static class EnumerableExtensions
    {
        /// <summary>
        /// Consecutive batches of at most size items.
        /// </summary>
        public static IEnumerable<List<T>> Split<T>(this IEnumerable<T> source, int size)
        {
            var batch = new List<T>(size);
            foreach (var item in source)
            {
                batch.Add(item);
                if (batch.Count == size)
                {
                    yield return batch;
                    batch = new List<T>(size);
                }
            }

            if (batch.Count > 0)
                yield return batch;
        }
    }
}
