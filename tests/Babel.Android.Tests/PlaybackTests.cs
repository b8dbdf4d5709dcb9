/*
 * Creates a fresh host per test with two-chapter books for the chosen player. It grants the
 * notification permission during the scan, then drives playback from the list, the player sheet,
 * notification actions, the widget, media-session search and browse, audio focus and the noisy
 * broadcast. Position turns the printed progressStart into seconds, so most checks compare
 * positions between consecutive screens. Some tests call host.Run again on the same data folder,
 * which restarts the app to check what was saved.
 */
using System.Text.RegularExpressions;

namespace Babel.Android.Tests;

/// <summary>Playback (J13-J15): the service, both players, the player sheet and outside control.</summary>
public class PlaybackTests
{
    /// <summary>HostRun's scan, with the notifications permission given instead of put off.</summary>
    private static readonly string[] Scan = new[] { "tap permission_give", "allow" }.Concat(HostRun.Scan.Skip(1)).ToArray();

    /// <summary>
    /// A host whose scan list holds the given books of two chapters each; player is Exo or Vlc.
    /// Exo's books are Ogg files, which it must seek where asked; VLC's are WAVs, as LibVLC's own
    /// Ogg demuxer can't (README).
    /// </summary>
    private static HostRun Library(string player, params (string Album, string Artist, int Seconds)[] books)
    {
        var host = new HostRun();
        var folder = Path.Combine(host.Data, "books");
        foreach (var book in books)
            Books.Book(folder, book.Album, book.Artist, 2, book.Seconds, player == "Exo" ? ".ogg" : ".wav");
        // The player name is written under the DefaultPLayer key exactly as given here.
        host.Preferences(folder, $",\"DefaultPLayer\":[\"string\",\"{player}\"]");
        return host;
    }

    /// <summary>Scans, then runs the commands; screen i is the one after command i.</summary>
    private static List<string> AfterScan(HostRun host, params string[] commands) =>
        host.Run(Scan.Concat(commands).ToArray()).Skip(Scan.Length + 1).ToList();

    /// <summary>The player sheet's position in the chapter, in seconds.</summary>
    private static int Position(string screen)
    {
        // Reads minutes and seconds, e.g. "progressStart: 01:05" gives 65. If the screen has no
        // position, the assert fails and prints the whole screen.
        var m = Regex.Match(screen, @"progressStart: (\d+):(\d+)");
        Assert.True(m.Success, screen);
        return int.Parse(m.Groups[1].Value) * 60 + int.Parse(m.Groups[2].Value);
    }

    [Theory]
    [InlineData("Exo")]
    [InlineData("Vlc")]
    public void PlayFromTheListDrivesTheSheetAndIsPreparedAgainAfterARestartUntilTheEnd(string player)
    {
        var host = Library(player, ("Moby Dick", "Herman Melville", 40));
        // s[3] pauses, and s[4] shows the same position after 1.5 s. Forward adds 30 s (s[5]) and
        // Replay then takes 10 back (s[6], paused + 20). The final Prime tap (s[11]) leaves Play
        // offered, paused at 12 s of chapter 1.
        var s = AfterScan(host, "tap mediaButton", "wait 2000", "swipe player_container up", "tap mediaButtonPrime", "wait 1500",
            "tap mediaButtonForward", "tap mediaButtonReplay", "swipe chapterPager left", "seek appCompatSeekBar 30",
            "swipe chapterPager right", "seek appCompatSeekBar 12", "tap mediaButtonPrime");

        Assert.InRange(Position(s[1]), 1, 3);
        Assert.Contains("title: Moby Dick", s[2]);
        Assert.Contains("author: Herman Melville", s[2]);
        Assert.Contains("chapterNumber: 1∕2", s[2]);
        Assert.Contains("progressEnd: -00:", s[2]);
        var paused = Position(s[3]);
        Assert.Equal(paused, Position(s[4]));
        Assert.Equal(paused + 30, Position(s[5]));
        Assert.Equal(paused + 20, Position(s[6]));
        Assert.Contains("chapterNumber: 2∕2", s[7]);
        Assert.Equal(30, Position(s[8]));
        Assert.Contains("chapterNumber: 1∕2", s[9]);
        Assert.Contains("[Replay, Play, Forward, Stop]", s[11]);

        // A new start prepares the book where it was paused; played to the end, it is finished.
        s = host.Run("swipe chapterPager left", "seek appCompatSeekBar 38", "wait 4000", "tap btnFinished");
        // Worked number: the book is 2 × 40 = 80 s long, and 12 s into it gives 12 / 80 × 200 =
        // 30, so 31 is allowed for rounding. In the restarted run s[0] is the start screen, s[3]
        // follows the 4 s wait past 38 s in chapter 2, and s[4] follows btnFinished.
        Assert.Contains("chapterNumber: 1∕2", s[0]);
        Assert.Equal(12, Position(s[0]));
        Assert.Matches(@"title: Moby Dick .*progressBar \[3[01]/200\]", s[0]);
        Assert.Contains("chapterNumber: 1∕2", s[3]);
        Assert.Equal(0, Position(s[3]));
        Assert.Matches(@"#\d+ art \| title: Moby Dick", s[4]);
    }

    [Fact]
    public void NotificationButtonsUnpluggingSearchBrowseAndTheWidgetFollowThePlayer()
    {
        var host = Library("Exo", ("Moby Dick", "Herman Melville", 40), ("Emma", "Jane & Cassandra Austen", 40));
        // The \1 backreference requires the chapter title to begin with the book title. s[9]
        // follows the noisy broadcast, s[12] the search for "austen", s[13] browse and s[14] the
        // stop action.
        var s = AfterScan(host, "widget", "tap mediaButton", "wait 1000", "notification 1 pause", "wait 1000", "notification 1 forward",
            "notification 1 replay", "notification 1 play", "wait 1500", "broadcast android.media.AUDIO_BECOMING_NOISY", "wait 1000",
            "media play-from-search austen", "wait 1000", "browse", "notification 1 stop");

        Assert.Matches(@"notification 1: (.+) \| \1 1 \[Replay, Pause, Forward, Stop\]", s[1]);
        Assert.Contains("[Replay, Play, Forward, Stop]", s[3]);
        var paused = Position(s[3]);
        Assert.Equal(paused, Position(s[4]));
        Assert.Equal(paused + 30, Position(s[5]));
        Assert.Equal(paused + 20, Position(s[6]));
        Assert.Contains("[Replay, Pause, Forward, Stop]", s[7]);
        Assert.True(Position(s[8]) > paused + 20, s[8]);
        Assert.Contains("[Replay, Play, Forward, Stop]", s[9]);
        Assert.Matches(@"widget 1: (.+) \| \1 1 \| 1∕2 \| ic_play_arrow", s[9]);
        Assert.Equal(Position(s[9]), Position(s[10]));
        Assert.Contains("notification 1: Emma | Emma 1 [Replay, Pause, Forward, Stop]", s[12]);
        Assert.Contains("widget 1: Emma | Emma 1 | 1∕2 | ic_pause", s[12]);
        Assert.Contains("browse //__ROOT__:\n  //__ROOT__/recent | Recent |  [browsable]\n  //__ROOT__/authors | Authors |  [browsable]\n  //__ROOT__/storage | Storage |  [browsable]", s[13]);
        Assert.DoesNotContain("notification 1:", s[14]);

        // An author node keeps a name that holds a URI's reserved characters.
        var author = Regex.Match(host.Run("browse //__ROOT__/authors")[1], @"\n  (.+) \| Jane & Cassandra Austen \|").Groups[1].Value;
        // The author id is taken from the label line of the author whose name holds "&". Browsing
        // that id in another restarted run must list Emma.
        Assert.Contains("| Emma |", host.Run($"browse {author}")[1]);
    }

    [Fact]
    public void ReadingSpeedPlaysFasterAndIsKeptPerBookAlsoWhenPlayedFromDetails()
    {
        var host = Library("Exo", ("Moby Dick", "Herman Melville", 40), ("Emma", "Jane Austen", 40));
        // Each speed check plays from 0 for 4 s. At 1.5× the position should be about 6 s against
        // about 4 s, so the test requires at least one more second.
        var s = AfterScan(host, "tap mediaButton", "seek appCompatSeekBar 0", "wait 4000", "swipe player_container up", "tap speedButton",
            "tap book_speed_value_3", "back", "seek appCompatSeekBar 0", "wait 4000", "tap mediaButtonPrime", "swipe player_container down",
            "tap mediaButton#1", "wait 500", "tap title#1", "tap action_play", "wait 500");

        var normal = Position(s[2]);
        Assert.Contains("speed_value: 1.00×", s[4]);
        Assert.Contains("speedButton: 1.5×", s[5]);
        var fast = Position(s[8]);
        Assert.True(fast >= normal + 1, $"{normal} s at 1.0, {fast} s at 1.5");
        var book = Regex.Match(s[9], @"notification 1: (.+?) \|").Groups[1].Value;
        // Playing the other book via mediaButton#1 (s[12]) shows 1×. Playing again from the
        // details screen (s[15]) brings back the book named in s[9] with its 1.5×.
        Assert.DoesNotContain($"notification 1: {book} |", s[12]);
        Assert.Contains("speedButton: 1×", s[12]);
        Assert.Contains($"notification 1: {book} |", s[15]);
        Assert.Contains("speedButton: 1.5×", s[15]);
    }

    [Fact]
    public void TheWidgetsButtonPausesAndPlays()
    {
        // s[2] is after the 1 s wait, and each widget_play tap toggles between paused (s[3]) and
        // playing (s[4]).
        var s = AfterScan(Library("Exo", ("Moby Dick", "Herman Melville", 40)), "widget", "tap mediaButton", "wait 1000", "tap widget_play", "tap widget_play");

        Assert.Matches(@"widget 1: .* \| ic_pause", s[2]);
        Assert.Contains("[Replay, Play, Forward, Stop]", s[3]);
        Assert.Matches(@"widget 1: .* \| ic_play_arrow", s[3]);
        Assert.Contains("[Replay, Pause, Forward, Stop]", s[4]);
        Assert.Matches(@"widget 1: .* \| ic_pause", s[4]);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ClosingTheAppStopsPlaybackOnlyWhenSetAndTheWidgetThenPlaysTheBookOnFromThere(bool stopOnClose)
    {
        var host = Library("Exo", ("Moby Dick", "Herman Melville", 40));
        // The preferences are written again with StopPlaybackOnClose before the first run, so the
        // app reads the flag at start.
        host.Preferences(Path.Combine(host.Data, "books"), $",\"StopPlaybackOnClose\":[\"boolean\",{(stopOnClose ? "true" : "false")}]");
        var s = AfterScan(host, "widget", "tap mediaButton", "wait 2000", "close", "wait 1000", "tap widget_play", "wait 2000", "tap widget_play");

        // s[3] follows the close. When stopping, the notification is gone at s[4] and the widget
        // tap restarts play at s[5]; otherwise play continues at s[4].
        Assert.Contains("[no activity]", s[3]);
        if (stopOnClose)
        {
            Assert.DoesNotContain("notification 1:", s[4]);
            Assert.Contains("[Replay, Pause, Forward, Stop]", s[5]);
        }
        else
            Assert.Contains("[Replay, Pause, Forward, Stop]", s[4]);
        // Paused at about 4 s (2 s, stopped, 2 s more) or 3 s (2 s, 1 s more after the close).
        Assert.InRange(Position(host.Run()[0]), 3, 5);
    }

    [Fact]
    public void AudioFocusLostForAWhilePausesAndItsReturnResumes()
    {
        // s[3] follows the transient loss and s[4] shows no progress. The gain at s[5] resumes
        // play, seen at s[6].
        var s = AfterScan(Library("Exo", ("Moby Dick", "Herman Melville", 40)),
            "tap mediaButton", "wait 1000", "focus losstransient", "wait 1000", "wait 1000", "focus gain", "wait 1000");

        Assert.Contains("[Replay, Play, Forward, Stop]", s[3]);
        Assert.Equal(Position(s[3]), Position(s[4]));
        Assert.Contains("[Replay, Pause, Forward, Stop]", s[6]);
    }
}
