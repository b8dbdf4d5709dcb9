/*
 * Defines the SQLite row for a book, with cascading one-to-many files and one-to-one playback
 * state through SQLiteNetExtensions. The constructor gives each instance a fresh ID, sets the
 * three timestamps to the same UTC moment, and starts with an empty file list. GetDirectory finds
 * the deepest folder shared by the files' paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SQLite;
using SQLiteNetExtensions.Attributes;

namespace Babel.Android.Models
{
    [Table("Audiobook")]
    public class Audiobook
    {
        [PrimaryKey]
        public Guid ID { get; set; }

        [Indexed]
        public string InfoHash { get; set; }

        public string Title { get; set; }

        public string Author { get; set; }

        public string Reader { get; set; }

        public string Genre { get; set; }

        public DateTime Date { get; set; }

        public string Lyrics { get; set; }

        public DateTime DateCreated { get; set; }

        public DateTime DateUpdated { get; set; }

        public DateTime LastModified { get; set; }

        /// <summary>
        /// When the book was marked finished; DateTime.MinValue while it is not.
        /// </summary>
        public DateTime DateRead { get; set; }

        [OneToMany(CascadeOperations = CascadeOperation.All)]
        public List<AudiobookFile> Files { get; set; }

        [OneToOne(CascadeOperations = CascadeOperation.All)]
        public PlaybackState PlaybackState { get; set; }

        public Audiobook()
        {
            ID = Guid.NewGuid();
            DateCreated = DateTime.UtcNow;
            DateUpdated = DateCreated;
            LastModified = DateCreated;
            Files = new List<AudiobookFile>();
        }

        public string GetDirectory() => GetDirectory(Files?.Select(f => f.Uri));

        /// <summary>
        /// The deepest folder holding every path, or null when there are none.
        /// </summary>
        public static string GetDirectory(IEnumerable<string> paths)
        {
            // Null and empty paths are skipped; if none remain, the result is null.
            var directories = paths?.Where(p => !string.IsNullOrEmpty(p)).Select(Path.GetDirectoryName).ToList();
            if (directories == null || directories.Count == 0) return null;

            // Each further directory makes common climb until it equals or contains that
            // directory. Example: "/a/b/c" and "/a/b/d" give "/a/b".
            var common = directories[0];
            foreach (var directory in directories.Skip(1))
            {
                // The trailing "/" stops "/a/bc" from counting as inside "/a/b". In that case
                // common climbs to "/a". Climbing past the root leaves null.
                while (common != null && directory != common && !directory.StartsWith(common.TrimEnd('/') + "/"))
                    common = Path.GetDirectoryName(common);
            }

            return common;
        }
    }
}
