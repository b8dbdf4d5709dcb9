/*
 * Defines the SQLite row for one chapter, with a title and a time range. The chapter is tied to
 * its AudiobookFile through a foreign key and a many-to-one navigation property, and the
 * constructor gives it a new Guid.
 */
using System;
using SQLite;
using SQLiteNetExtensions.Attributes;

namespace Babel.Android.Models
{
    [Table("AudiobookChapter")]
    public class AudiobookChapter
    {
        [PrimaryKey]
        public Guid ID { get; set; }

        public string Title { get; set; }

        /// <summary>
        /// Start and end inside the chapter's own file.
        /// </summary>
        public TimeSpan StartTime { get; set; }

        public TimeSpan EndTime { get; set; }

        [ForeignKey(typeof(AudiobookFile))]
        public Guid AudiobookFileID { get; set; }

        [ManyToOne]
        public AudiobookFile AudiobookFile { get; set; }

        public AudiobookChapter()
        {
            ID = Guid.NewGuid();
        }
    }
}
