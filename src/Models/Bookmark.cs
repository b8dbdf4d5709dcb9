/*
 * A SQLite row recording a titled, annotated position within one audiobook file, linked to that
 * file through the foreign key AudiobookFileID.
 */
using System;
using SQLite;
using SQLiteNetExtensions.Attributes;

namespace Babel.Android.Models
{
    [Table("Bookmark")]
    public class Bookmark
    {
        [PrimaryKey]
        public Guid ID { get; set; }

        public string Title { get; set; }

        public string Note { get; set; }

        public TimeSpan StartTime { get; set; }

        public BookmarkTag Tags { get; set; }

        [ForeignKey(typeof(AudiobookFile))]
        public Guid AudiobookFileID { get; set; }

        [ManyToOne]
        public AudiobookFile AudiobookFile { get; set; }

        public Bookmark()
        {
            // Every new instance gets a fresh random key before any caller sets its properties.
            ID = Guid.NewGuid();
        }
    }
}
