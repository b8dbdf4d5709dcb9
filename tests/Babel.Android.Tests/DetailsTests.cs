/*
 * Drives the app through HostRun on the details screen of one scanned book. Each test writes
 * tagged book folders into the books folder that the constructor hands to host.Preferences, runs
 * the scan commands and then taps, menus, typing and waits, and checks the text dumps of the
 * screens that come back. The returned list holds one screen from before the first command and
 * then one screen per command. So screens[^n] is the screen after the n-th command from the end,
 * and screens[i] is the screen after the i-th command. Some tests also read or change
 * audiobooks.db3 between runs.
 */
using SkiaSharp;

namespace Babel.Android.Tests;

/// <summary>The details screen of a scanned book and the actions of its sheet (J10).</summary>
public class DetailsTests
{
    /// <summary>
    /// xUnit builds a new instance of the class for every test, so each test gets its own HostRun
    /// and books folder.
    /// </summary>
    private readonly HostRun host = new();
    private readonly string books;

    public DetailsTests()
    {
        books = Path.Combine(host.Data, "books");
        host.Preferences(books);
    }

    /// <summary>A tagged book of two 3 s files from 2015, with a cover.jpg: blue over an orange band.</summary>
    private string Book(string album)
    {
        // The defaults of Books.Book give two 3 s .wav files; the year written below is the 2015
        // that the date and progress lines check.
        var folder = Books.Book(books, album, "Frank Herbert");
        foreach (var path in Directory.GetFiles(folder))
        {
            using var file = TagLib.File.Create(path);
            file.Tag.Year = 2015;
            file.Save();
        }
        // The cover is 300×450. DrawRect takes x, y, width and height, so the orange band covers
        // rows 300 to 449 and blue fills the rows above it.
        using var bitmap = new SKBitmap(300, 450);
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(new SKColor(20, 30, 120));
            canvas.DrawRect(0, 300, 300, 150, new SKPaint { Color = SKColors.Orange });
        }
        File.WriteAllBytes(Path.Combine(folder, "cover.jpg"), bitmap.Encode(SKEncodedImageFormat.Jpeg, 90).ToArray());
        return folder;
    }

    /// <summary>
    /// Prepending HostRun.Scan starts each test from a scanned library; tests that already scanned
    /// with an earlier Run() call host.Run directly.
    /// </summary>
    private List<string> Run(params string[] commands) => host.Run(HostRun.Scan.Concat(commands).ToArray());

    private static string Size(string folder)
    {
        // Sizes are read after tagging, so tag bytes count. Two untagged 3 s files would be 2 ×
        // 24,044 bytes, about 46.96 KB, which the "0.#" format shows as 47 KB.
        var kb = Directory.GetFiles(folder, "*.wav").Sum(f => new FileInfo(f).Length) / 1024.0;
        return $"{kb:0.#} KB";
    }

    [Fact]
    public void TappingABookShowsItsDetails()
    {
        var folder = Book("Dune");

        var details = Run("tap title").Last();

        Assert.Contains("DetailsFragment", details);
        Assert.Contains("art [image 300x450]", details);
        Assert.Contains("title: Dune", details);
        Assert.Contains("author: Frank Herbert", details);
        // Six seconds of audio in all round down to 0 h 0 min.
        Assert.Contains($"dateAndDuration: 2015 • 0 h 0 min • {Size(folder)}", details);
        Assert.Contains("action_play", details);
        Assert.DoesNotContain("finished", details);
    }

    [Fact]
    public void MarkAsFinishedThenInProgress()
    {
        Book("Dune");

        var screens = Run("tap title", "menu menu_more", "tap mark_as", "tap text1#2", "wait 800",
            "menu menu_more", "tap mark_as", "tap text1#1", "wait 800", "back", "tap btnInProgress");

        // screens[^9] follows the first tap mark_as, where the choice list marks the current
        // state; text1#2 is the entry that screens[^5] then shows as Finished [on].
        Assert.Contains("text1: Not started [on]", screens[^9]);
        Assert.Contains("  finished", screens[^7]);
        Assert.Contains("text1: Finished [on]", screens[^5]);
        Assert.DoesNotContain("  finished", screens[^3]);
        // After choosing text1#1, the finished mark is gone and the line shows 0% progress ahead
        // of the year.
        Assert.Contains("dateAndDuration: 0% • 2015", screens[^3]);
        Assert.Contains("title: Dune", screens[^1]);
    }

    [Fact]
    public void DeleteBookRemovesFilesOnlyWhenAsked()
    {
        Book("Dune");
        Book("Emma");

        var screens = Run("tap title#0", "menu menu_more", "tap delete", "tap button1", "wait 800",
            "tap title#0", "menu menu_more", "tap delete", "tap removeFilesCheckBox", "tap button1", "wait 800");

        // title#0 is whichever book the list shows first, so the first details screen tells which
        // book was deleted without its files.
        var first = screens[^11].Contains("title: Dune") ? "Dune" : "Emma";
        Assert.Contains("removeFilesCheckBox: Also delete the files [off]", screens[^9]);
        Assert.Contains("HomeListFragment", screens[^7]);
        Assert.DoesNotContain("DetailsFragment", screens[^7]);
        Assert.DoesNotContain($"title: {first}", screens[^7]);
        Assert.Contains("home_empty_message", screens[^1]);
        // The first delete kept its files; the second, with the checkbox on, removed the other
        // book's .wav files.
        Assert.Equal(2, Directory.GetFiles(Path.Combine(books, first), "*.wav").Length);
        Assert.Empty(Directory.GetFiles(Path.Combine(books, first == "Dune" ? "Emma" : "Dune"), "*.wav"));
    }

    [Fact]
    public void DeleteFilesKeepsTheBookWithoutFiles()
    {
        var folder = Book("Dune");

        var screens = Run("tap title", "menu menu_more", "tap delete_files", "tap button1", "wait 800", "back");

        // Counted from the end, [^4] follows tap delete_files, [^3] follows tap button1, and [^1]
        // is back on the list, where the book stays.
        Assert.Contains("Delete the files of this book from the device?", screens[^4]);
        Assert.Contains("toast: Files deleted.", screens[^3]);
        Assert.Contains("action_download", screens[^3]);
        Assert.DoesNotContain("action_play", screens[^3]);
        Assert.Contains("title: Dune", screens[^1]);
        Assert.Empty(Directory.GetFiles(folder, "*.wav"));
    }

    [Fact]
    public void AddToSeriesShowsTheSeriesShelf()
    {
        Book("Dune");

        var screens = Run("tap title", "menu menu_more", "tap series_select",
            "type title#1 Dune Saga", "type author Frank Herbert", "tap button1", "wait 800");

        Assert.Contains("SeriesEditDialogFragment", screens[^5]);
        Assert.Contains("title: Dune Saga | author: Frank Herbert", screens[^1]);
    }

    [Fact]
    public void ShareFilesOfATorrentBookSendsItsFiles()
    {
        var folder = Book("Dune");
        Run();
        using (var db = new SQLite.SQLiteConnection(Path.Combine(host.Data, "databases", "audiobooks.db3")))
            db.Execute("UPDATE Audiobook SET InfoHash = ?", "0123456789abcdef0123456789abcdef01234567");

        var screens = host.Run("back", "tap moreButton", "tap share", "tap title", "menu menu_more", "tap share");

        // The list's share leaves out the files that the media store hasn't indexed (here none is).
        Assert.Contains("android.intent.action.CHOOSER android.intent.extra.INTENT=(android.intent.action.SEND_MULTIPLE type=audio/* android.intent.extra.STREAM=[])", screens[3]);
        Assert.Contains("share: Share files", screens[^2]);
        // Each file-provider URI appends the book folder's absolute path to the authority, one URI
        // per .wav in name order.
        Assert.Contains($"android.intent.action.CHOOSER android.intent.extra.INTENT=(android.intent.action.SEND_MULTIPLE type=audio/* android.intent.extra.STREAM=[content://com.ixroza.android.fileprovider{folder}/01.wav, content://com.ixroza.android.fileprovider{folder}/02.wav])", screens[^1]);
    }

    [Fact]
    public void ShareCardWritesThePngOfTheCover()
    {
        Book("Dune");

        var screens = Run("tap title", "menu menu_share", "wait 1000", "tap button1");

        Assert.Contains("-- dialog AudiobookShareDialog --", screens[^2]);
        Assert.Contains("android.intent.action.SEND type=image/png", screens[^1]);
        using var card = SKBitmap.Decode(Path.Combine(host.Data, "external/Android/data/com.ixroza.android/files/backup/Ixroza.png"));
        // The checks assume the 300-pixel-wide cover is scaled by 3.6 to 1080. It is then 1620
        // tall with its orange band starting at row 1080, so row 1500 lies in the band and the bar
        // lies below row 1620.
        Assert.Equal(1080, card.Width);
        Assert.True(card.Height > 1620, $"{card.Height}");
        Assert.Equal(new SKColor(20, 30, 120), card.GetPixel(10, 10), (a, b) => Math.Abs(a.Blue - b.Blue) < 8 && Math.Abs(a.Red - b.Red) < 8);
        Assert.Equal(SKColors.Orange.Red, card.GetPixel(10, 1500).Red, 8f);
        // The bar under the cover takes the cover's main colour and shows the app's name in light text.
        var bar = Enumerable.Range(1620, card.Height - 1620).SelectMany(y => Enumerable.Range(0, 500).Select(x => card.GetPixel(x, y))).ToList();
        Assert.Contains(bar, p => p.Red > 150 && p.Blue > 150);
        // In the bar's left 500 columns, at least one pixel must be light and more than half must
        // be dark blue (blue over 80, red under 60).
        Assert.True(bar.Count(p => p.Blue > 80 && p.Red < 60) > bar.Count / 2);
    }

    [Fact]
    public void DownloadOfAMovedBookRelinksItsFilesFromThePickedFolder()
    {
        var folder = Book("Dune");
        // The first run scans the book in place; moving the folder afterwards leaves the database
        // pointing at files that are gone.
        Run();
        var moved = Path.Combine(host.Data, "external", "Moved", "Dune");
        Directory.CreateDirectory(Path.GetDirectoryName(moved)!);
        Directory.Move(folder, moved);

        // The picker lists the phone storage, then its folders Android and Moved.
        var screens = host.Run("back", "tap title", "tap action_download", "tap button1",
            "tap Title#0", "tap Title#1", "tap Title#0", "tap directory_select", "wait 800");

        // screens[2] follows tap title, screens[3] tap action_download, screens[4] tap button1,
        // and screens[9] the final wait.
        Assert.Contains("action_download", screens[2]);
        Assert.Contains("The files of this book are missing.", screens[3]);
        Assert.Contains("[DirectoryPickerActivity]", screens[4]);
        Assert.Contains("action_play", screens[9]);
        Assert.DoesNotContain("action_download", screens[9]);
        using var db = new SQLite.SQLiteConnection(Path.Combine(host.Data, "databases", "audiobooks.db3"));
        // The stored Uri values, in order, now lie under the moved folder.
        Assert.Equal(new[] { $"{moved}/01.wav", $"{moved}/02.wav" }, db.QueryScalars<string>("SELECT Uri FROM AudiobookFile ORDER BY Uri"));
    }

    [Fact]
    public void MetadataToolMergeAndSplitStartTheirActivities()
    {
        Book("Dune");

        var screens = Run("tap title", "menu menu_more", "tap transcription", "back",
            "menu menu_more", "tap merge", "back", "menu menu_more", "tap split");

        // Each screen dump begins with its command and then the bracketed activity name, so
        // StartsWith checks which activity opened.
        Assert.StartsWith("tap transcription\n[MetadataToolActivity]", screens[^7]);
        Assert.StartsWith("tap merge\n[MergeBooksActivity]", screens[^4]);
        Assert.StartsWith("tap split\n[SplitBookActivity]", screens[^1]);
    }
}
