using System.Collections.Generic;
using Babel.Android.Utils;

namespace Babel.Android.ViewModels
{
    /// <summary>
    /// The "All" lists hold the whole library; the others only what passed the filter it was
    /// loaded with.
    /// </summary>
    public class LibraryResult
    {
        public List<AudiobookView> AllAudiobooks { get; set; }
        public List<AudiobookView> Audiobooks { get; set; }
        public List<AudiobookSeriesView> AllSeries { get; set; }
        public List<AudiobookSeriesView> Series { get; set; }
        public List<AudiobookView> NoSeries { get; set; }

        /// <summary>
        /// Series and books outside any series, keyed by author ("" when unknown).
        /// </summary>
        public Dictionary<string, List<object>> ByAuthor { get; set; }

        /// <summary>
        /// Books keyed by their folder; every parent folder is a key too, with the books directly
        /// inside it.
        /// </summary>
        public Dictionary<string, List<AudiobookView>> ByDirectory { get; set; }
    }
}
