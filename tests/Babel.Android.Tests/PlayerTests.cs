/*
 * PlayerLibrary builds hosts whose books each have three chapters of the given length, one file
 * per chapter, all by one author. Play scans, starts the first book, opens the player sheet and
 * returns only the screens after the test's commands. The equalizer tests reuse it. PlayerTests
 * then drives the chapters and bookmarks tabs, the player menu and touch gestures on the cover,
 * reading positions with Position and building double taps with DoubleTap.
 */
using System.Text.RegularExpressions;

namespace Babel.Android.Tests;

/// <summary>Books of three chapters (one a file) in the scan list; the first is played from the home list.</summary>
internal static class PlayerLibrary
{
    /// <summary>
    /// The wait lets playback start before the sheet is swiped up.
    /// </summary>
    private static readonly string[] Open = { "tap mediaButton", "wait 1500", "swipe player_container up" };

    /// <summary>
    /// Each album name becomes one book; seconds is the length of each of its three chapters.
    /// </summary>
    internal static HostRun Host(double seconds, params string[] albums)
    {
        var host = new HostRun();
        var books = Path.Combine(host.Data, "books");
        foreach (var album in albums)
            Books.Book(books, album, "Jules Verne", 3, seconds);
        host.Preferences(books);
        return host;
    }

    /// <summary>The commands that scan, play the first book and open the player.</summary>
    internal static readonly string[] ScanAndPlay = HostRun.Scan.Concat(Open).ToArray();

    /// <summary>Scans, plays, opens the player, then runs the commands; screen i is the one after command i.</summary>
    internal static List<string> Play(HostRun host, params string[] commands) =>
        host.Run(ScanAndPlay.Concat(commands).ToArray()).Skip(ScanAndPlay.Length + 1).ToList();

    /// <summary>The player's position in the chapter, in seconds.</summary>
    internal static int Position(string screen)
    {
        var m = Regex.Match(screen, @"progressStart: (\d+):(\d+)");
        Assert.True(m.Success, screen);
        // For example, "progressStart: 00:19" gives 19.
        return int.Parse(m.Groups[1].Value) * 60 + int.Parse(m.Groups[2].Value);
    }

    /// <summary>
    /// Two down/up pairs at the same point in one touch command, with y fixed at 0.5.
    /// </summary>
    internal static string DoubleTap(double x) => $"touch artContainer down {x} 0.5 up {x} 0.5 down {x} 0.5 up {x} 0.5";
}

/// <summary>The player's chapters and bookmarks tabs, its menu and the cover gestures (J16-J18).</summary>
public class PlayerTests
{
    [Fact]
    public void ChaptersTabMarksTheCurrentChapterAndTappingAnotherPlaysIt()
    {
        // Tapping duration#2 plays chapter 3 and closes the list (s[1]). Reopening it (s[2]) moves
        // the selected mark to chapter 3.
        var s = PlayerLibrary.Play(PlayerLibrary.Host(20, "Alpha"), "tap chaptersButton", "tap duration#2", "tap chaptersButton");

        Assert.Contains("#0 title: Alpha 1 [selected]", s[0]);
        Assert.Contains("#2 title: Alpha 3 |", s[0]);
        Assert.Contains("chapterNumber: 3∕3", s[1]);
        Assert.DoesNotContain("chrecyclerView", s[1]);
        Assert.Contains("#0 title: Alpha 1 |", s[2]);
        Assert.Contains("#2 title: Alpha 3 [selected]", s[2]);
    }

    [Fact]
    public void BookmarksAddedFromTheMenuAndByLongPressAreListedPlayedEditedAndDeleted()
    {
        // s[1] follows the menu bookmark and s[5] the 700 ms hold. s[8] is the bookmarks tab, s[9]
        // the timestamp tap, s[14] the saved edit and s[16] the delete.
        var s = PlayerLibrary.Play(PlayerLibrary.Host(20, "Alpha"),
            "tap playerMenu", "tap menu_add_bookmark", PlayerLibrary.DoubleTap(0.9), "wait 2000",
            "touch artContainer down 0.5 0.5", "wait 700", "touch artContainer up 0.5 0.5",
            "tap chaptersButton", "tap text1#1", "tap timestamp#0", "tap chaptersButton",
            "tap moreButton#1", "tap action_selected_book_edit", "type bookmark_title Harbour", "tap bookmark_save",
            "tap moreButton#2", "tap action_selected_book_delete");

        Assert.Contains("toast: Bookmark added.", s[1]);
        Assert.Contains("toast: Bookmark added.", s[5]);
        // The 00:0\d pattern relies on both bookmarks falling within a chapter's first ten
        // seconds. The first bookmark's seconds digit is captured for the later checks.
        var listed = Regex.Match(s[8], @"-- Alpha 1 --\s+#0 timestamp: 00:0(\d) \| moreButton\s+-- Alpha 2 --\s+#1 timestamp: 00:0\d \| moreButton");
        Assert.True(listed.Success, s[8]);
        Assert.Contains("chapterNumber: 1∕3", s[9]);
        // Playing a bookmark must land at its saved second or one later.
        Assert.InRange(PlayerLibrary.Position(s[9]) - int.Parse(listed.Groups[1].Value), 0, 1);
        Assert.Contains("[BookmarkEditActivity]", s[12]);
        Assert.Contains($"#0 title: Harbour | timestamp: 00:0{listed.Groups[1].Value}", s[14]);
        Assert.Contains("#1 timestamp: 00:0", s[14]);
        Assert.Contains("chrecyclerView [1 rows]", s[16]);
        Assert.Contains("#0 title: Harbour", s[16]);
    }

    [Fact]
    public void MenuOpensTipsAndEqualizerAndCoverGesturesSkipPauseAndSeek()
    {
        // s[5] is the equalizer dialog, s[7] follows DoubleTap(0.5), s[8] follows DoubleTap(0.9),
        // and s[9] follows the drag from 0.2 to 0.5 across the cover of a 40 s chapter.
        var s = PlayerLibrary.Play(PlayerLibrary.Host(40, "Alpha"),
            "tap playerMenu", "tap menu_tips", "tap chiptape_tip_step_1", "back", "tap playerMenu", "tap menu_equalizer", "back",
            PlayerLibrary.DoubleTap(0.5), PlayerLibrary.DoubleTap(0.9),
            "touch artContainer down 0.2 0.5 move 0.3 0.5 move 0.5 0.5 up 0.5 0.5");

        Assert.Contains("-- dialog PlayerMenuDialog --", s[0]);
        Assert.Contains("chiptape_tip_text_1: Double tap", s[1]);
        Assert.DoesNotContain("mediaButtonPrime [selected]", s[1]);
        Assert.Contains("chiptape_tip_text_2: Long press", s[2]);
        Assert.Contains("-- dialog EqualizerFragment --", s[5]);
        Assert.Contains("mediaButtonPrime [selected]", s[7]);
        Assert.Contains("chapterNumber: 2∕3", s[8]);
        Assert.InRange(PlayerLibrary.Position(s[9]), 18, 19);
    }
}
