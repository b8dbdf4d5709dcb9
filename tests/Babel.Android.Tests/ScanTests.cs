/*
 * Scripts a host run that builds a folder tree, adds folders through the picker, scans them and
 * then checks the home list. The assertions index the returned screens so that s[n] is the screen
 * after the n-th command, with s[0] as the start. The picker taps depend on its listing order:
 * Android, Audiobooks, Empty.
 */
namespace Babel.Android.Tests;

/// <summary>Library scan (J2): folders to scan, the folder picker and LocalMetadataService.</summary>
public class ScanTests
{
    /// <summary>
    /// Base64 image bytes written as Emma's cover.png; the Emma row on the home list is expected to
    /// show them as art.
    /// </summary>
    private const string Png = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==";

    [Fact]
    public void FolderAddedInFoldersToScanIsScannedIntoTheHomeListOnce()
    {
        var host = new HostRun();
        var external = Path.Combine(host.Data, "external");
        var books = Path.Combine(external, "Audiobooks");
        Books.Book(books, "Dune", "Frank Herbert", 2, 40);
        var emma = Books.Book(books, "Emma", "Jane Austen", 1, 70);
        File.WriteAllBytes(Path.Combine(emma, "cover.png"), Convert.FromBase64String(Png));
        // The empty folder is added and scanned first, so the home list must stay empty until the
        // Audiobooks folder is added too.
        Directory.CreateDirectory(Path.Combine(external, "Empty"));

        // The picker lists Android, Audiobooks, Empty under the phone storage.
        var s = host.Run("back", "tap home_empty_folders_button", "tap folders_add", "tap permission_give", "allow", "back",
            "tap folders_add", "tap Title#0", "tap Title#2", "tap directory_select", "wait 500", "back",
            "tap home_empty_scan_button", "wait 500",
            "tap home_empty_folders_button", "tap folders_add", "tap Title#0", "tap Title#1", "tap Title#0", "back",
            "tap directory_select", "wait 1000", "tap folders_scan", "wait 1000", "back");

        Assert.Contains("folders_empty", s[2]);
        Assert.Contains("toolbar: Choose a folder / Add folder", s[7]);
        Assert.Contains($"directory_path: {external}/Empty", s[9]);
        Assert.Contains($"Title: Empty | Subtitle: {external}/Empty | folder_remove", s[10]);
        Assert.Contains("home_empty_message", s[12]);
        Assert.Contains("home_empty_message", s[14]);
        Assert.Contains($"directory_path: {books}", s[20]);
        Assert.Contains($"Title: Audiobooks | Subtitle: {books}", s[21]);
        var home = s[25];
        Assert.DoesNotContain("toast", home);
        // Counting "title: " checks that each book is listed once, even though scans ran after
        // both folders were added.
        Assert.Equal(2, home.Split("title: ").Length - 1);
        Assert.Matches(@"art \[image 1x1\] \| title: Emma \| author: Jane Austen \| info: .* 0 h 1 min", home);
        Assert.Matches(@"title: Dune \| author: Frank Herbert \| info: .* 0 h 1 min", home);
    }
}
