/*
 * A SQLite row holding how an audiobook is being played: position in the current file, overall
 * progress and duration, speed, the current file's ID and equalizer settings as a string. Its
 * one-to-one link to the audiobook cascades every operation.
 */
using System;
using SQLite;
using SQLiteNetExtensions.Attributes;

namespace Babel.Android.Models
{
    [Table("PlaybackState")]
    public class PlaybackState
    {
        [PrimaryKey]
        public Guid ID { get; set; }

        public TimeSpan Progress { get; set; }

        public TimeSpan TotalProgress { get; set; }

        public TimeSpan TotalDuration { get; set; }

        public float Speed { get; set; }

        public Guid AudiobookFileID { get; set; }

        public string EqualizerSerialized { get; set; }

        [ForeignKey(typeof(Audiobook))]
        public Guid AudiobookID { get; set; }

        [OneToOne(CascadeOperations = CascadeOperation.All)]
        public Audiobook Audiobook { get; set; }

        public PlaybackState()
        {
            ID = Guid.NewGuid();
        }
    }
}
