/*
 * Defines the SQLite row for one audio file of a book, holding tag metadata, size and duration.
 * AudiobookID links it to its book, and it owns its chapters through cascading operations. The
 * constructor gives it a new Guid and an empty chapter list.
 */
using System;
using System.Collections.Generic;
using SQLite;
using SQLiteNetExtensions.Attributes;

namespace Babel.Android.Models
{
    [Table("AudiobookFile")]
    public class AudiobookFile
    {
        [PrimaryKey]
        public Guid ID { get; set; }

        [ForeignKey(typeof(Audiobook))]
        public Guid AudiobookID { get; set; }

        /// <summary>
        /// Filesystem path of the audio file.
        /// </summary>
        [Indexed]
        public string Uri { get; set; }

        public long Filesize { get; set; }

        public string Title { get; set; }

        public string Album { get; set; }

        public string Artist { get; set; }

        public string AlbumArtist { get; set; }

        public string Genre { get; set; }

        public int Year { get; set; }

        public int Disc { get; set; }

        public int Discs { get; set; }

        public int Track { get; set; }

        public int Tracks { get; set; }

        public TimeSpan Duration { get; set; }

        [OneToMany(CascadeOperations = CascadeOperation.All)]
        public List<AudiobookChapter> Chapters { get; set; }

        public AudiobookFile()
        {
            ID = Guid.NewGuid();
            Chapters = new List<AudiobookChapter>();
        }
    }
}
