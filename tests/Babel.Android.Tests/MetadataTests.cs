/*
 * Sets up a books folder and a web folder in the data folder, and sends the app's search service
 * to a local port. Each test writes its books, runs the scan and then its commands, and looks up
 * screens by n = HostRun.Scan.Length plus the command number. The first test edits text fields and
 * a picked cover, then takes metadata and a cover from a SearchServer that serves the web folder,
 * and reorders and renames chapters. The second test merges one book into another and splits a
 * chapter back out.
 */
using System.Net;
using System.Net.Sockets;
using SkiaSharp;

namespace Babel.Android.Tests;

/// <summary>The metadata tool (J11), merge and split (J12), on scanned books listed by title.</summary>
public class MetadataTests
{
    private readonly HostRun host = new();
    private readonly string books, web;
    private readonly int port;

    public MetadataTests()
    {
        books = Path.Combine(host.Data, "books");
        web = Directory.CreateDirectory(Path.Combine(host.Data, "web")).FullName;
        // Binding to port 0 lets the system pick a free loopback port. The port is read and the
        // listener stopped, so that SearchServer can bind the same port later.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // Title sorting with headers off keeps the list to plain book rows, so the tests can
        // address them as moreButton#0 and title.
        host.Preferences(books, ",\"HomeListSorting\":[\"string\",\"Title\"],\"HomeListShowHeaders\":[\"boolean\",false]," +
            $"\"SearchServiceUrl\":[\"string\",\"http://localhost:{port}/\"]");
    }

    /// <summary>
    /// Returns the path so callers can use it inline. Screens print images as "[image WxH]", so the
    /// distinct sizes 20x20, 40x30 and 10x10 show which picture the app is displaying.
    /// </summary>
    private static string Png(string path, int width, int height)
    {
        using var bitmap = new SKBitmap(width, height);
        bitmap.Erase(SKColors.Teal);
        File.WriteAllBytes(path, bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray());
        return path;
    }

    private List<string> Run(params string[] commands) => host.Run(HostRun.Scan.Concat(commands).ToArray());

    [Fact]
    public void EditsMetadataCoverAndTracks()
    {
        Books.Book(books, "Alpha", "Ann");
        var cover = Png(Path.Combine(host.Data, "cover.png"), 20, 20);
        Png(Path.Combine(web, "new-title-front.png"), 40, 30);
        Png(Path.Combine(web, "other.png"), 10, 10);
        File.WriteAllText(Path.Combine(web, "books.json"),
            "[{\"title\":\"New Title\",\"author\":\"Web Author\",\"date\":\"2005-06-07\",\"description\":\"From the web.\"}]");
        // The server must be running before Run, since the search commands query it during the
        // run. The using disposes it when the test ends.
        using var server = new Babel.SearchServer.SearchServer(web, port);

        var screens = Run(
            "tap moreButton", "tap metadata", "type title New Title", "type author New Author",
            "tap date", "type input 1999-05-04", "tap button1", "tap uploadCover", $"pick {cover}", "menu metadata_save",
            "tap title",
            "back", "tap moreButton", "tap metadata", "tap searchCoverGoogleBooks", "wait 3000", "tap result", "tap searchCover", "wait 3000", "tap result",
            "swipe pager left", "drag viewHandle#0 1", "tap txtTitle#0", "type title#1 Second First", "tap button1",
            "menu metadata_save", "tap mediaButton", "wait 500");

        // Worked offsets: n+7 follows the date dialog's button1, n+10 the first save, n+16 the
        // text search wait, n+19 the cover search wait, n+22 the chapter drag, and n+26 the second
        // save.
        var n = HostRun.Scan.Length;
        Assert.Contains("date:  04 May 1999", screens[n + 7]);
        Assert.Contains("art [image 20x20] | title: New Title | author: New Author | info: 1999", screens[n + 10]);
        Assert.Contains("title: New Title", screens[n + 11]);
        Assert.Contains("author: New Author", screens[n + 11]);
        Assert.Contains("1999", screens[n + 11]);
        Assert.Contains("art [image 20x20]", screens[n + 11]);
        Assert.Contains("#0 result | image | title: New Title | subtitle: Web Author, 2005-06-07", screens[n + 16]);
        Assert.Contains("lyrics: From the web.", screens[n + 17]);
        Assert.Contains("#0 result | image [image 40x30] | title: new-title-front.png", screens[n + 19]);
        Assert.DoesNotContain("other.png", screens[n + 19]);
        Assert.Contains("art [image 40x30]", screens[n + 20]);
        Assert.Contains("#0 txtTitle: Alpha 2", screens[n + 22]);
        Assert.Contains("art [image 40x30] | title: New Title | author: Web Author | info: 2005", screens[n + 26]);
        Assert.Contains("chapterNumber: 1∕2", screens[^1]);
        Assert.Contains("#0 Title: Second First", screens[^1]);
    }

    [Fact]
    public void MergesTwoBooksThenSplitsThemAgain()
    {
        Books.Book(books, "Alpha", "Ann");
        Books.Book(books, "Beta", "Bob", files: 1);

        // Merging Beta (one file) into Alpha (two files) yields three chapters. Splitting at
        // checkbox#2 (n+6 shows Beta 1) gives a second book titled after that chapter, under
        // Alpha's author.
        var screens = Run(
            "tap moreButton#0", "tap merge", "tap checkbox#0", "tap confirm",
            "tap moreButton#0", "tap split", "tap checkbox#2", "tap confirm");

        var n = HostRun.Scan.Length;
        Assert.Contains("#0 checkbox: Beta [off]", screens[n + 2]);
        Assert.Contains("library_RecyclerView [1 rows]", screens[n + 4]);
        Assert.Contains("title: Alpha", screens[n + 4]);
        Assert.Contains("#0 checkbox: Alpha 1 [off]", screens[n + 6]);
        Assert.Contains("#1 checkbox: Alpha 2 [off]", screens[n + 6]);
        Assert.Contains("#2 checkbox: Beta 1 [off]", screens[n + 6]);
        Assert.Contains("library_RecyclerView [2 rows]", screens[^1]);
        Assert.Contains("#0 art | title: Alpha | author: Ann", screens[^1]);
        Assert.Contains("#1 art | title: Beta 1 | author: Ann", screens[^1]);
    }
}
