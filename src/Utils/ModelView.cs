/*
 * Defines plain view models for audiobooks, their files, series and bookmarks. The audiobook and
 * series views implement ILibraryItem, so a list can ask whether two items show the same contents.
 * Each of these checks compares only a chosen subset of fields.
 */
using Babel.Android.Models;
using System;
using System.Collections.Generic;
using Babel.Android.Views.Adapters;

namespace Babel.Android.Utils
{
    public class AudiobookView : ILibraryItem
    {
        public Guid ID { get; set; }
        public string InfoHash { get; set; }
        public string Title { get; set; }
        public string Author { get; set; }
        public string Reader { get; set; }
        public string Genre { get; set; }
        public DateTime Date { get; set; }
        public string Lyrics { get; set; }
        public long Size { get; set; }
        public TimeSpan Duration { get; set; }
        public DateTime DateCreated { get; set; }
        public DateTime DateUpdated { get; set; }
        public DateTime LastModified { get; set; }
        public DateTime DateRead { get; set; }
        public string[] Files { get; set; }
        public string Uris { get; set; }
        public TimeSpan? TotalProgress { get; set; }
        public TimeSpan? TotalDuration { get; set; }
        public int? Progress { get; set; }
        /// <summary>
        /// Path is worked out from Files by Audiobook.GetDirectory on each read, not stored.
        /// </summary>
        public string Path => Audiobook.GetDirectory(Files);

        /// <summary>
        /// The cast uses as, so an item of any other type becomes null and is reported as
        /// different.
        /// </summary>
        bool ILibraryItem.AreContentsTheSame(ILibraryItem item) => AreContentsTheSame(item as AudiobookView);

        public bool AreContentsTheSame(AudiobookView view)
        {
            if (view == null)
                return false;

            // Only ID, InfoHash, Title, Author, Date, LastModified and Progress are compared. A
            // change to Reader, Genre, Size, Files or the TimeSpan progress fields alone leaves
            // the contents reported as the same.
            return ID == view.ID
                && InfoHash == view.InfoHash
                && Title == view.Title
                && Author == view.Author
                && Date == view.Date
                && LastModified == view.LastModified
                && Progress == view.Progress;
        }
    }

    public class AudiobookFileView 
    {
        public Guid AudiobookID { get; set; }
        public string Uri { get; set; }   
    }

    public class AudiobookSeriesView : ILibraryItem
    {
        public Guid ID { get; set; }
        public string Title { get; set; }
        public string Author { get; set; }
        public DateTime Date { get; set; }
        public string AudiobooksBuffer { get; set; }
        public List<AudiobookView> Audiobooks { get; set; }

        /// <summary>
        /// As with audiobooks, an item of another type casts to null and compares as different.
        /// </summary>
        bool ILibraryItem.AreContentsTheSame(ILibraryItem item) => AreContentsTheSame(item as AudiobookSeriesView);

        public bool AreContentsTheSame(AudiobookSeriesView view)
        {
            if (view == null)
                return false;

            // Audiobooks and AudiobooksBuffer are not compared, so adding or removing a book from
            // the series does not by itself mark it changed.
            return ID == view.ID
                && Title == view.Title
                && Author == view.Author
                && Date == view.Date;
        }
    }

    /// <summary>
    /// Carries a bookmark together with the chapter, disc, track, file ID and URI it points into.
    /// </summary>
    public class BookmarkView 
    {
        public Guid ID { get; set; }
        public string Title { get; set; }
        public string Note { get; set; }
        public TimeSpan StartTime { get; set; }
        public BookmarkTag Tags { get; set; }
        public Guid AudiobookFileID { get; set; }
        public string ChapterTitle { get; set; }        
        public TimeSpan ChapterStartTime { get; set; }
        public int Disc { get; set; }
        public int Track { get; set; }
        public string Uri { get; set; }
    }
}
