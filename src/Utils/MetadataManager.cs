using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Android.Media;
using Babel.Android.Models;
using Babel.Android.Utils.Storage;
using NLog;

namespace Babel.Android.Utils
{
    /// <summary>
    /// Reads audio files' tags into AudiobookFiles and groups them into books.
    /// </summary>
    public class MetadataManager
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public static readonly string[] AudioExtensions =
        {
            ".mp3", ".m4a", ".m4b", ".mp4", ".aac", ".ogg", ".oga", ".opus", ".flac", ".wav", ".wma", ".mka", ".ac3", ".amr", ".3gp"
        };

        public static readonly string[] ImageExtensions = { ".jpg", ".jpeg", ".png", ".webp", ".bmp", ".gif" };

        /// <summary>
        /// Title, album, artists, track and disc numbers, duration and embedded cover (cached under
        /// the file's id), with one chapter spanning the file. Null when the file can't be read.
        /// </summary>
        public Task<AudiobookFile> ParseFile(MediaWrapper wrapper) => Task.Run(() => Parse(wrapper));

        private static AudiobookFile Parse(MediaWrapper wrapper)
        {
            var file = new AudiobookFile();
            wrapper.To(file);

            using (var retriever = new MediaMetadataRetriever())
            {
                try
                {
                    retriever.SetDataSource(wrapper.Path);
                }
                catch (Exception e)
                {
                    Logger.Error(e, $"Cannot read {wrapper.Path}");
                    return null;
                }

                try
                {
                    file.Title = Clean(retriever.ExtractMetadata(MetadataKey.Title));
                    file.Album = Clean(retriever.ExtractMetadata(MetadataKey.Album));
                    file.Artist = Clean(retriever.ExtractMetadata(MetadataKey.Artist) ?? retriever.ExtractMetadata(MetadataKey.Author));
                    file.AlbumArtist = Clean(retriever.ExtractMetadata(MetadataKey.Albumartist));
                    file.Genre = Clean(retriever.ExtractMetadata(MetadataKey.Genre));
                    file.Year = ParseNumber(retriever.ExtractMetadata(MetadataKey.Year), out _);
                    file.Track = ParseNumber(retriever.ExtractMetadata(MetadataKey.CdTrackNumber), out var tracks);
                    file.Tracks = tracks;
                    file.Disc = ParseNumber(retriever.ExtractMetadata(MetadataKey.DiscNumber), out var discs);
                    file.Discs = discs;
                    file.Duration = long.TryParse(retriever.ExtractMetadata(MetadataKey.Duration), out var ms) ? TimeSpan.FromMilliseconds(ms) : TimeSpan.Zero;

                    var picture = retriever.GetEmbeddedPicture();
                    if (picture != null && picture.Length > 0)
                        CoverStorageManager.Instance.Cache(file.ID, picture);
                }
                catch (Exception e)
                {
                    Logger.Error(e, $"Tags of {wrapper.Path}");
                }
                finally
                {
                    retriever.Release();
                }
            }

            file.Title ??= Path.GetFileNameWithoutExtension(wrapper.Path);
            file.Chapters.Add(new AudiobookChapter
            {
                Title = file.Title,
                StartTime = TimeSpan.Zero,
                EndTime = file.Duration,
                AudiobookFileID = file.ID,
                AudiobookFile = file
            });

            return file;
        }

        /// <summary>
        /// One book per folder; a folder whose files carry several albums gives one book per album.
        /// </summary>
        public List<Audiobook> Group(List<AudiobookFile> files)
        {
            var result = new List<Audiobook>();

            foreach (var folder in files.GroupBy(f => Path.GetDirectoryName(f.Uri)))
            {
                var albums = folder.Select(f => f.Album).Where(a => a != null).Distinct().Count();
                var groups = albums <= 1
                    ? new List<List<AudiobookFile>> { folder.ToList() }
                    : folder.GroupBy(f => f.Album).Select(g => g.ToList()).ToList();

                result.AddRange(groups.Select(CreateAudiobook));
            }

            return result;
        }

        private static Audiobook CreateAudiobook(List<AudiobookFile> files)
        {
            var year = MostCommon(files.Select(f => f.Year > 0 ? (int?)f.Year : null));
            var audiobook = new Audiobook
            {
                Title = MostCommon(files.Select(f => f.Album)),
                Author = MostCommon(files.Select(f => f.AlbumArtist)) ?? MostCommon(files.Select(f => f.Artist)),
                Genre = MostCommon(files.Select(f => f.Genre)),
                Date = year.HasValue ? new DateTime(year.Value, 1, 1) : DateTime.MinValue,
                Files = files.Order().ToList()
            };

            foreach (var file in audiobook.Files)
                file.AudiobookID = audiobook.ID;

            return audiobook;
        }

        private static T MostCommon<T>(IEnumerable<T> values) =>
            values.Where(v => v != null).GroupBy(v => v).OrderByDescending(g => g.Count()).Select(g => g.Key).FirstOrDefault();

        private static string Clean(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

        /// <summary>
        /// "3/12" gives 3 with total 12; anything unreadable gives 0.
        /// </summary>
        private static int ParseNumber(string value, out int total)
        {
            total = 0;
            if (string.IsNullOrWhiteSpace(value)) return 0;

            var parts = value.Split('/');
            if (parts.Length > 1) int.TryParse(parts[1].Trim(), out total);
            var digits = new string(parts[0].Trim().TakeWhile(char.IsDigit).ToArray());
            return int.TryParse(digits, out var number) ? number : 0;
        }
    }
}
