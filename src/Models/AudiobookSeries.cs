/*
 * Maps a series of audiobooks to a SQLite table and links it many-to-many with audiobooks through
 * a join table of audiobook and series ID pairs.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using SQLite;
using SQLiteNetExtensions.Attributes;
using Babel.Android.Models;
using Android.Graphics.Drawables;

namespace Babel.Android.Models
{
    [Table("AudiobookSeries")]
    public class AudiobookSeries
    {
        [PrimaryKey]
        public Guid ID { get; set; }
        public string Title { get; set; }
        public string Author { get; set; }
        public DateTime Created { get; set; }
        public DateTime Modified { get; set; }

        /// <summary>
        /// The extension's WithChildren calls fill and save this list through
        /// AudiobookSeriesIntermediate rows, and cascading carries those calls on to the linked
        /// audiobooks.
        /// </summary>
        [ManyToMany(typeof(AudiobookSeriesIntermediate), CascadeOperations = CascadeOperation.All)]
        public List<Audiobook> Audiobooks { get; set; }

        public AudiobookSeries()
        {
            // Each new instance gets its own key and UTC timestamps before any insert.
            ID = Guid.NewGuid();
            Created = DateTime.UtcNow;
            Modified = DateTime.UtcNow;
        }
    }

    public class AudiobookSeriesIntermediate
    {
        [ForeignKey(typeof(Audiobook))]
        public Guid AudiobookID { get; set; }
        [ForeignKey(typeof(AudiobookSeries))]
        public Guid AudiobookSeriesID { get; set; }
    }
}
