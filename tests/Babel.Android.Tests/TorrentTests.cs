/*
 * Builds two-file .torrent files with a small bencoder and opens them in the app. The tests check
 * the manager list, per-file priority, details progress, and that only a finished download is
 * scanned into the library. Torrent can also copy the book into the folder named by its info hash,
 * so the app finds that download complete.
 */
using System.Security.Cryptography;
using System.Text;

namespace Babel.Android.Tests;

public class TorrentTests
{
    private const int PieceLength = 16384;

    [Fact]
    public void OpenedTorrentIsListedItsFilesChosenAndAFinishedOneScannedIntoTheLibrary()
    {
        var run = new HostRun();
        var inPlace = Torrent(run, "Found", inSaveFolder: true);
        var absent = Torrent(run, "Missing", inSaveFolder: false);

        var screens = run.Run("back", $"open {inPlace}", "wait 1500", $"open {absent}", "wait 1000",
            "tap txtName#1", "tap checkPriority#1", "back", "back", "tap title");

        Assert.Contains("[TorrentManagerActivity]", screens[4]);
        Assert.Contains("#0 txtName: Found", screens[5]);
        Assert.Contains("txtProgress: 100%", screens[5]);
        Assert.Contains("#1 txtName: Missing", screens[5]);
        Assert.Contains("toolbar: Missing / Downloading • 0%", screens[6]);
        Assert.Contains("#0 checkPriority [on] | imgIcon | txtName: 01.wav", screens[6]);
        Assert.Contains("#1 checkPriority [on] | imgIcon | txtName: 02.wav", screens[6]);
        Assert.Contains("#1 checkPriority [off] | imgIcon | txtName: 02.wav", screens[7]);
        // Unticking 02.wav leaves only 01.wav, so the size shown is 23.6KB, half of the 47.2KB the
        // other test shows for the whole book.
        Assert.Contains("#1 txtName: Missing | txtInfo: 0B / 23.6KB", screens[8]);
        Assert.Contains("txtProgress: 0%", screens[8]);
        Assert.Contains("title: Found", screens[9]);
        Assert.DoesNotContain("Missing", screens[9]);
        // The details' torrent badge shows for a book with an info hash.
        Assert.Matches(@"(?m)^\s+magnet$", screens[10]);
    }

    [Fact]
    public void DetailsDownloadOfATorrentBookShowsItsProgressAndOpensTheManager()
    {
        var run = new HostRun();
        var torrent = Torrent(run, "Found", inSaveFolder: true);

        // Deleting the finished book's files lets action_download start it again from 0%.
        var screens = run.Run("back", $"open {torrent}", "wait 2500", "back", "tap title", "menu menu_more",
            "tap delete_files", "tap button1", "tap action_download", "wait 1000", "tap progressBarContainer");

        Assert.Contains("action_download", screens[8]);
        Assert.Contains("progressValue: 0%", screens[10]);
        Assert.Contains("[TorrentManagerActivity]", screens[11]);
        Assert.Contains("#0 txtName: Found | txtInfo: 0B / 47.2KB", screens[11]);
    }

    /// <summary>
    /// Writes a .torrent for a two-file book; with inSaveFolder its files are put where the
    /// download saves them (files/data/&lt;info hash&gt;/).
    /// </summary>
    internal static string Torrent(HostRun run, string name, bool inSaveFolder)
    {
        var root = Directory.CreateTempSubdirectory("babel-torrent-").FullName;
        var folder = Books.Book(root, name, "Torrent Author");
        // The files are sorted so the file list and the piece hashes follow the same order as the
        // joined data.
        var files = Directory.GetFiles(folder).Order().ToArray();
        var data = files.SelectMany(File.ReadAllBytes).ToArray();
        // Ordinal sorting keeps dictionary keys in byte order, and the info hash depends on these
        // exact bytes. Pieces are the SHA-1 hashes of each 16384-byte chunk of all files joined:
        // 40000 bytes gives chunks of 16384, 16384 and 7232 bytes, and 60 hash bytes.
        var info = Bencode(new SortedDictionary<string, object>(StringComparer.Ordinal)
        {
            ["name"] = name,
            ["piece length"] = (long)PieceLength,
            ["pieces"] = data.Chunk(PieceLength).SelectMany(c => SHA1.HashData(c)).ToArray(),
            ["files"] = files.Select(f => (object)new SortedDictionary<string, object>(StringComparer.Ordinal)
            {
                ["length"] = new FileInfo(f).Length,
                ["path"] = new object[] { Path.GetFileName(f) }
            }).ToList()
        });
        var torrent = Path.Combine(root, name + ".torrent");
        // Wraps info as the only entry of the outer dictionary; 4:info is the key encoded as a
        // four-byte string.
        File.WriteAllBytes(torrent, [.. "d4:info"u8, .. info, (byte)'e']);

        if (inSaveFolder)
        {
            // The folder name is the lowercase hex SHA-1 of the bencoded info bytes, followed by
            // the torrent name.
            var saveFolder = Path.Combine(run.Data, "files", "data", Convert.ToHexStringLower(SHA1.HashData(info)), name);
            Directory.CreateDirectory(saveFolder);
            foreach (var file in files)
                File.Copy(file, Path.Combine(saveFolder, Path.GetFileName(file)));
        }
        return torrent;
    }

    /// <summary>
    /// Encodes long, string, byte array, sorted dictionary and list of objects, and throws on any
    /// other type, which is why PieceLength is cast to long. For example, 16384 gives i16384e, and
    /// "Found" gives 5:Found, where the length counts UTF-8 bytes.
    /// </summary>
    private static byte[] Bencode(object value) => value switch
    {
        long n => Encoding.ASCII.GetBytes($"i{n}e"),
        string s => Bencode(Encoding.UTF8.GetBytes(s)),
        byte[] b => [.. Encoding.ASCII.GetBytes($"{b.Length}:"), .. b],
        SortedDictionary<string, object> d => [(byte)'d', .. d.SelectMany(p => Bencode(p.Key).Concat(Bencode(p.Value))), (byte)'e'],
        IEnumerable<object> list => [(byte)'l', .. list.SelectMany(Bencode), (byte)'e'],
        _ => throw new ArgumentException($"{value}")
    };
}
