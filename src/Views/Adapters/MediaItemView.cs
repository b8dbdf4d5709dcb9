/*
 * Mutable data holder for a media item: ids, display text, disc and track numbers, duration, start
 * time and a URI string.
 */
using System;

namespace Babel.Android.Views.Adapters
{
    public class MediaItemView
    {
        public string MediaId { get; set; }

        public string Title { get; set; }

        public string Subtitle { get; set; }

        public TimeSpan Duration { get; set; }

        public int Disc { get; set; }

        public int Track { get; set; }

        public string Uri { get; set; }

        public TimeSpan StartTime { get; set; }
    }
}
