// Stand-in for the Android framework (Mono.Android): Android.Media.MediaMetadataRetriever, reading
// tags, duration and the embedded picture with TagLibSharp, in the forms Android returns them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Android.Content;

namespace Android.Media
{
    public enum MetadataKey
    {
        CdTrackNumber = 0, Album = 1, Artist = 2, Author = 3, Composer = 4, Date = 5, Genre = 6, Title = 7, Year = 8,
        Duration = 9, NumTracks = 10, Writer = 11, Mimetype = 12, Albumartist = 13, DiscNumber = 14, Compilation = 15,
        HasAudio = 16, HasVideo = 17, Bitrate = 20
    }

    public partial class MediaMetadataRetriever : Java.Lang.Object
    {
        private static readonly Dictionary<string, string> MimeTypes = new Dictionary<string, string>
        {
            { ".mp3", "audio/mpeg" }, { ".m4a", "audio/mp4" }, { ".m4b", "audio/mp4" }, { ".mp4", "audio/mp4" }, { ".aac", "audio/mp4" },
            { ".flac", "audio/flac" }, { ".ogg", "audio/ogg" }, { ".oga", "audio/ogg" }, { ".opus", "audio/ogg" },
            { ".wav", "audio/x-wav" }, { ".wma", "audio/x-ms-wma" },
        };

        private Dictionary<MetadataKey, string> values;
        private byte[] picture;

        public void SetDataSource(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                throw new Java.Lang.IllegalArgumentException("setDataSource failed: " + path);
            using var stream = File.OpenRead(path);
            Read(path, stream);
        }

        public void SetDataSource(Context context, Android.Net.Uri uri)
        {
            if (uri == null)
                throw new Java.Lang.IllegalArgumentException("null uri");
            if (uri.Scheme == null || uri.Scheme == "file")
            {
                SetDataSource(uri.Path);
                return;
            }
            using var stream = context.ContentResolver.OpenInputStream(uri)
                               ?? throw new Java.Lang.IllegalArgumentException("setDataSource failed: " + uri);
            var copy = new MemoryStream();
            stream.CopyTo(copy);
            copy.Position = 0;
            Read(uri.LastPathSegment ?? uri.ToString(), copy);
        }

        private void Read(string name, System.IO.Stream stream)
        {
            TagLib.File file;
            try
            {
                file = TagLib.File.Create(new StreamAbstraction(name, stream));
            }
            catch (Exception e)
            {
                throw new Java.Lang.RuntimeException("setDataSource failed: status = 0x80000000 (" + e.Message + ")");
            }
            using (file)
            {
                var tag = file.Tag;
                var props = file.Properties;
                static string Nz(string s) => string.IsNullOrEmpty(s) ? null : s;
                static string Number(uint n, uint count) => n == 0 ? null : count > 0 ? $"{n}/{count}" : $"{n}";
                // The MIME type comes from the name's extension alone, so an unlisted or missing
                // extension gives null; Android reads the type from the content.
                MimeTypes.TryGetValue(Path.GetExtension(name).ToLowerInvariant(), out var mime);
                values = new Dictionary<MetadataKey, string>
                {
                    [MetadataKey.Title] = Nz(tag.Title),
                    [MetadataKey.Album] = Nz(tag.Album),
                    [MetadataKey.Artist] = Nz(tag.JoinedPerformers),
                    [MetadataKey.Albumartist] = Nz(tag.JoinedAlbumArtists),
                    [MetadataKey.Composer] = Nz(tag.JoinedComposers),
                    [MetadataKey.Genre] = Nz(tag.JoinedGenres),
                    [MetadataKey.CdTrackNumber] = Number(tag.Track, tag.TrackCount),
                    [MetadataKey.DiscNumber] = Number(tag.Disc, tag.DiscCount),
                    [MetadataKey.Year] = tag.Year > 0 ? $"{tag.Year}" : null,
                    [MetadataKey.Date] = ReadDate(file),
                    [MetadataKey.Duration] = props == null ? null : $"{(long)props.Duration.TotalMilliseconds}",
                    [MetadataKey.Bitrate] = props?.AudioBitrate > 0 ? $"{props.AudioBitrate * 1000}" : null,
                    [MetadataKey.NumTracks] = props == null ? null : $"{props.Codecs.Count(c => c != null)}",
                    [MetadataKey.HasAudio] = props?.MediaTypes.HasFlag(TagLib.MediaTypes.Audio) == true ? "yes" : null,
                    [MetadataKey.HasVideo] = props?.MediaTypes.HasFlag(TagLib.MediaTypes.Video) == true ? "yes" : null,
                    [MetadataKey.Mimetype] = mime,
                };
                var pictures = tag.Pictures ?? Array.Empty<TagLib.IPicture>();
                picture = (pictures.FirstOrDefault(p => p.Type == TagLib.PictureType.FrontCover) ?? pictures.FirstOrDefault())?.Data?.Data;
            }
        }

        private static string ReadDate(TagLib.File file)
        {
            var raw = (file.GetTag(TagLib.TagTypes.Id3v2) as TagLib.Id3v2.Tag)?.GetTextAsString("TDRC")
                      ?? (file.GetTag(TagLib.TagTypes.Xiph) as TagLib.Ogg.XiphComment)?.GetFirstField("DATE")
                      ?? (file.GetTag(TagLib.TagTypes.Apple) as TagLib.Mpeg4.AppleTag)?.GetText("©day")?.FirstOrDefault();
            if (string.IsNullOrWhiteSpace(raw))
                return null;
            return raw.Length >= 10 && DateTime.TryParse(raw, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var date)
                ? date.ToString("yyyyMMdd'T'HHmmss.fff'Z'", CultureInfo.InvariantCulture)
                : raw.Trim();
        }

        public string ExtractMetadata(MetadataKey keyCode) =>
            values != null && values.TryGetValue(keyCode, out var value) ? value : null;

        public byte[] GetEmbeddedPicture() => picture;

        /// <summary>
        /// After Release, ExtractMetadata and GetEmbeddedPicture give null here, where Android
        /// throws IllegalStateException.
        /// </summary>
        public void Release()
        {
            values = null;
            picture = null;
        }

        public void Close() => Release();

        protected override void Dispose(bool disposing) => Release();

        private sealed class StreamAbstraction : TagLib.File.IFileAbstraction
        {
            private readonly System.IO.Stream stream;

            public StreamAbstraction(string name, System.IO.Stream stream)
            {
                Name = name;
                this.stream = stream;
            }

            public string Name { get; }
            public System.IO.Stream ReadStream => stream;
            public System.IO.Stream WriteStream => stream;
            public void CloseStream(System.IO.Stream s) { }
        }
    }
}
