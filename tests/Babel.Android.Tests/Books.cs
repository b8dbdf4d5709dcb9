namespace Babel.Android.Tests;

/// <summary>Audio files made on the spot for the tries: silent WAVs (or Oggs made from them by sox) with tags.</summary>
public static class Books
{
    /// <summary>
    /// Writes a mono 8 kHz 8-bit WAV of the given length, converted by sox when the path names
    /// another format (.ogg), tagged when the tags are given.
    /// </summary>
    public static string Audio(string path, double seconds, string title = null, string album = null, string artist = null, uint track = 0)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var samples = (int)(seconds * 8000);
        var wav = Path.ChangeExtension(path, ".wav");
        using (var writer = new BinaryWriter(File.Create(wav)))
        {
            writer.Write("RIFF"u8); writer.Write(36 + samples); writer.Write("WAVEfmt "u8);
            writer.Write(16); writer.Write((short)1); writer.Write((short)1); writer.Write(8000); writer.Write(8000);
            writer.Write((short)1); writer.Write((short)8); writer.Write("data"u8); writer.Write(samples);
            writer.Write(Enumerable.Repeat((byte)128, samples).ToArray());
        }
        if (wav != path)
        {
            System.Diagnostics.Process.Start("sox", $"\"{wav}\" \"{path}\"")!.WaitForExit();
            File.Delete(wav);
        }
        if (title != null || album != null || artist != null)
        {
            using var file = TagLib.File.Create(path);
            var tag = file.GetTag(wav == path ? TagLib.TagTypes.Id3v2 : TagLib.TagTypes.Xiph, true);
            tag.Title = title;
            tag.Album = album;
            tag.Performers = artist == null ? null : new[] { artist };
            tag.Track = track;
            file.Save();
        }
        return path;
    }

    /// <summary>A folder holding one book: its files tagged with the book's album and artist.</summary>
    public static string Book(string root, string album, string artist, int files = 2, double seconds = 3, string extension = ".wav")
    {
        var folder = Path.Combine(root, album);
        for (uint i = 1; i <= files; i++)
            Audio(Path.Combine(folder, $"{i:00}{extension}"), seconds, $"{album} {i}", album, artist, i);
        return folder;
    }
}
