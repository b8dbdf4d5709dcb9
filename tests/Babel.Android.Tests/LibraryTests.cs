/*
 * Builds a library of three two-chapter WAV books under the data folder's external storage and
 * points the scan preference at it. Each test then drives the host through the scan and its own
 * commands, and checks the library list as read back by Rows: grouping, filtering, search, series,
 * recents, not-found relinking and multi-select. Rows turns a printed screen into headers, titles
 * or folder names in list order, so each assertion compares a plain list of strings.
 */
using System.Text.RegularExpressions;

namespace Babel.Android.Tests;

/// <summary>
/// The library screens (J3-J9) on a scanned library: "Alpha Dawn" and "Beta Night" by Anna Smith,
/// "Gamma Sea" by Bob Jones. The folders sort otherwise than the titles (a-beta, b-alpha, c-gamma).
/// </summary>
public class LibraryTests
{
    /// <summary>
    /// xUnit makes a new class instance for each test, so each test gets its own HostRun, temp data
    /// folder and database.
    /// </summary>
    private readonly HostRun host = new();
    private readonly string books;

    public LibraryTests()
    {
        // Under the external storage, where the folder picker can reach them.
        books = Path.Combine(host.Data, "external", "Audiobooks");
        // The {i:00} format names the chapter files 01.wav and 02.wav inside each book's folder.
        foreach (var (folder, title, author) in new[] { ("b-alpha", "Alpha Dawn", "Anna Smith"), ("a-beta", "Beta Night", "Anna Smith"), ("c-gamma", "Gamma Sea", "Bob Jones") })
            for (uint i = 1; i <= 2; i++)
                Books.Audio(Path.Combine(books, folder, $"{i:00}.wav"), 2, $"{title} {i}", title, author, i);
        // The preferences file must exist before the first Run, because the scan reads its folder
        // list when the app starts.
        host.Preferences(books);
    }

    /// <summary>
    /// HostRun.Run returns the start screen plus one screen per command. Skipping Scan.Length
    /// screens keeps the screen after the scan's last command as s[0], so s[i] is the screen after
    /// the test's i-th command.
    /// </summary>
    private List<string> Run(params string[] commands) => host.Run(HostRun.Scan.Concat(commands).ToArray()).Skip(HostRun.Scan.Length).ToList();

    /// <summary>The rows of the library list: "header: X", a book or series title, or a folder name.</summary>
    private static List<string> Rows(string screen)
    {
        // If no list header line is found, FindIndex gives -1 and the take starts at the top of
        // the screen. Each row line matches one of two alternatives. "    #0 header: Anna Smith"
        // gives group 1, "header: Anna Smith". "    #1 art | title: Alpha Dawn | author: …" gives
        // group 2, "Alpha Dawn", because the lazy capture stops at the first " |" or at the line
        // end. A row matching neither yields an empty string.
        var lines = screen.Split('\n');
        var start = Array.FindIndex(lines, l => l.Contains("library_RecyclerView ["));
        return lines.Skip(start + 1).TakeWhile(l => l.StartsWith("    #"))
            .Select(l => Regex.Match(l, @"#\d+ (header: .*)|[tT]itle: ([^|]+?)(?: \||$)"))
            .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToList();
    }

    /// <summary>
    /// s[2] follows the author radio tap, and s[5] follows the checkbox and title sort. The first
    /// btnFinished (s[9]) leaves one row and the second (s[10]) brings back all three. s[12] is the
    /// folder view after the view style pick, and s[13] is inside the a-beta folder.
    /// </summary>
    [Fact]
    public void HomeListGroupsFiltersAndSwitchesToTheShelfHome()
    {
        var s = Run("menu home_sorting", "tap radio_author",
            "menu home_sorting", "tap checkbox", "tap radio_title",
            "tap moreButton#1", "tap mark_as", "tap text1#2", "tap btnFinished", "tap btnFinished",
            "menu home_view_style", "tap text1#0", "tap Title#0");

        Assert.Equal(new[] { "header: Anna Smith", "Alpha Dawn", "Beta Night", "header: Bob Jones", "Gamma Sea" }, Rows(s[2]));
        Assert.Equal(new[] { "Alpha Dawn", "Beta Night", "Gamma Sea" }, Rows(s[5]));
        Assert.Equal(new[] { "Beta Night" }, Rows(s[9]));
        Assert.Equal(3, Rows(s[10]).Count);
        Assert.Contains("LibraryFragment", s[12]);
        Assert.Equal(new[] { "header: Storage", "a-beta", "b-alpha", "c-gamma" }, Rows(s[12]));
        Assert.Contains("toolbar: a-beta", s[13]);
        Assert.Equal(new[] { "Beta Night" }, Rows(s[13]));
    }

    [Fact]
    public void SearchFindsBooksHoldingEveryWord()
    {
        // The results show that each type command replaces the query: "smith" alone lists both
        // books of that author, not just Beta Night.
        var s = Run("menu home_search_book", "type search_src_text anna beta", "type search_src_text smith", "type search_src_text zebra");

        Assert.Equal(new[] { "Beta Night" }, Rows(s[2]));
        Assert.Equal(new[] { "Alpha Dawn", "Beta Night" }, Rows(s[3]));
        Assert.Empty(Rows(s[4]));
    }

    [Fact]
    public void AuthorHeaderOpensTheAuthorsBooksWhichItsSheetSorts()
    {
        // s[3] is after the author header tap, s[6] is after the sort pick, s[8] is after the view
        // switch, and s[9] is the reopened context menu.
        var s = Run("menu home_sorting", "tap radio_author", "tap header#0",
            "menu actionContextMenu", "tap actionSortOptions", "tap text1#2", "menu actionContextMenu", "tap actionSwitchView", "menu actionContextMenu");

        Assert.Contains("toolbar: Anna Smith", s[3]);
        Assert.Equal(new[] { "Alpha Dawn", "Beta Night" }, Rows(s[3]));
        Assert.Equal(new[] { "Beta Night", "Alpha Dawn" }, Rows(s[6]));
        Assert.Contains("art | mediaButton | title: Beta Night", s[8]);
        Assert.Contains("actionSwitchViewMode: Show as list", s[9]);
    }

    [Fact]
    public void SeriesAreMadeSortedRenamedEmptiedAndDeleted()
    {
        // After the second series tap adds the other book (s[10]), the series row replaces both
        // its books in the list. Deleting the series (s[23]) returns to the home list with all
        // three books still present.
        var s = Run("menu home_sorting", "tap radio_title",
            "tap moreButton#0", "tap series", "type title#1 Dawn Saga", "type author Anna Smith", "tap button1",
            "tap moreButton#0", "tap series", "tap title#1", "tap title#0",
            "menu series_menu", "tap sort", "tap text1#3",
            "menu series_menu", "tap edit_series", "type title#1 Night Saga", "tap button1",
            "tap moreButton#1", "tap remove_from_series",
            "menu series_menu", "tap delete_series", "tap button1");

        Assert.Equal(new[] { "header: D", "Dawn Saga", "header: G", "Gamma Sea" }, Rows(s[10]));
        Assert.Equal(new[] { "Alpha Dawn", "Beta Night" }, Rows(s[11]));
        Assert.Equal(new[] { "Beta Night", "Alpha Dawn" }, Rows(s[14]));
        Assert.Contains("toolbar: Night Saga", s[18]);
        Assert.Equal(new[] { "Beta Night" }, Rows(s[20]));
        Assert.Contains("HomeListFragment", s[23]);
        Assert.Equal(new[] { "header: A", "Alpha Dawn", "header: B", "Beta Night", "header: G", "Gamma Sea" }, Rows(s[23]));
    }

    [Fact]
    public void RecentsPutTheLastPlayedBookFirst()
    {
        // recents[1] is the first book under the header, and it must equal the last home row after
        // the scan. Four rows are expected in all.
        var s = Run("tap mediaButton#2", "wait 1000", "tap home", "menu nav_recents");

        var recents = Rows(s[4]);
        Assert.Contains("toolbar: Recent", s[4]);
        Assert.StartsWith("header: ", recents[0]);
        Assert.Equal(Rows(s[0]).Last(), recents[1]);
        Assert.Equal(4, recents.Count);
    }

    [Fact]
    public void NotFoundListsMovedBooksAndRelinksThemFromAPickedFolder()
    {
        // The first run only scans, so the database knows c-gamma before its folder is moved out
        // of the scanned tree.
        Run();
        var moved = Directory.CreateDirectory(Path.Combine(host.Data, "external", "0-Moved")).FullName;
        Directory.Move(Path.Combine(books, "c-gamma"), Path.Combine(moved, "c-gamma"));

        // This second run restarts on the same data folder without the scan prefix, so s[0] is the
        // start screen and s[i] follows command i.
        var s = host.Run("back", "tap home", "menu nav_not_found",
            "tap not_found_search", "tap button1", "tap permission_give", "allow", "back",
            "tap not_found_search", "tap button1", "tap Title#0", "tap Title#0", "tap directory_select", "wait 1000", "back");

        Assert.Equal(new[] { "Gamma Sea" }, Rows(s[3]));
        Assert.Contains("directory_path: " + moved, s[12]);
        Assert.Contains("not_found_empty_layout", s[14]);
        Assert.Matches(@"title: Gamma Sea \| author: Bob Jones \| info: [^|]+ \| mediaButton", s[15]);
    }

    [Fact]
    public void MultiSelectAddsToSeriesMarksAndDeletes()
    {
        // s[4] follows the second selection and s[9] follows the series creation. Select all
        // (s[11]) counts the series row and Gamma Sea as two. After the delete (s[20]), only the
        // series remains.
        var s = Run("menu home_sorting", "tap radio_title", "longtap title#0", "tap title#1", "menu library_options", "tap addToSeriesText",
            "type title#1 Dawn Saga", "type author Anna Smith", "tap button1",
            "longtap title#0", "menu library_select_all", "menu library_options", "tap ratingText", "tap text1#2", "tap btnFinished",
            "longtap title#1", "menu library_options", "tap deleteAudiobookText", "tap button1", "wait 300");

        Assert.Contains("action mode: 2 selected", s[4]);
        Assert.Equal(new[] { "header: D", "Dawn Saga", "header: G", "Gamma Sea" }, Rows(s[9]));
        Assert.Contains("action mode: 2 selected", s[11]);
        Assert.Equal(new[] { "header: D", "Dawn Saga", "header: G", "Gamma Sea" }, Rows(s[15]));
        Assert.Equal(new[] { "header: D", "Dawn Saga" }, Rows(s[20]));
    }
}
