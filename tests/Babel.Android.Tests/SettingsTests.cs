/*
 * Checks settings, the move of downloads to the SD card, the help page, permission dialogs and the
 * review flow. Each test scripts host runs and reads back screens, the log, files and the SQLite
 * database. xUnit makes a new instance for each test, so every test starts from a fresh HostRun
 * whose books folder is passed to host.Preferences. A second Run on the same host is used to check
 * what was kept from the first.
 */
namespace Babel.Android.Tests;

/// <summary>Settings and the storage move (J21), help (J23), permissions (J24), rate app (J25).</summary>
public class SettingsTests
{
    private readonly HostRun host = new();
    private readonly string books;

    public SettingsTests()
    {
        books = Path.Combine(host.Data, "books");
        host.Preferences(books);
    }

    [Fact]
    public void SettingsAreKeptAfterARestartAndChangeSkipPlayerAndLogging()
    {
        Books.Book(books, "Long", "Author", 1, 90);
        // The first run scans, picks entry text1#6 for skip forward and text1#1 for the default
        // player, and turns file logging on; the second run checks that these choices survived.
        host.Run(HostRun.Scan.Concat(new[] { "tap home", "menu nav_settings", "tap skip_forward_container", "tap text1#6",
            "tap default_player_container", "tap text1#1", "tap file_logging" }).ToArray());

        var s = host.Run("back", "tap home", "menu nav_settings", "back", "tap title", "tap action_play", "wait 500",
            "tap mediaButtonForward", "wait 300");

        Assert.Contains("skip_forward: 60 s", s[3]);
        Assert.Contains("default_player: VLC", s[3]);
        Assert.Contains("file_logging: Write a log file [on]", s[3]);
        // One forward skip of 60 s from the start must land between 01:00 and 01:09, so the new
        // skip setting must have reached the player.
        Assert.Matches(@"progressStart: 01:0\d", s[^1]);
        // Single() fails the test unless exactly one log file was written.
        var log = Directory.GetFiles(Path.Combine(host.Data, "external/Android/data/com.ixroza.android/files/logs")).Single();
        Assert.Contains("[VLCPlayerController]: [CreateMediaPlayer]", File.ReadAllText(log));
    }

    [Fact]
    public void SwitchingToTheSdCardMovesTheDownloadAndTheDatabase()
    {
        var torrent = TorrentTests.Torrent(host, "Moved", inSaveFolder: true);

        var s = host.Run("back", $"open {torrent}", "wait 1500", "back", "tap home", "menu nav_settings",
            "tap download_to_sd_card", "wait 1000", "back", "tap title");

        Assert.Contains("toast: Moving downloads to SD card", s[7]);
        Assert.Contains("title: Moved", s[9]);
        Assert.Contains("action_play", s[10]);
        var sd = Path.Combine(host.Data, "sdcard/Android/data/com.ixroza.android/files/data");
        // The paths are sorted so they can be compared with the Uri column, which the query also
        // sorts. The database must point at the SD card copies, and the old files/data tree must
        // hold no files.
        var moved = Directory.GetFiles(sd, "*.wav", SearchOption.AllDirectories).Order();
        Assert.Equal(["01.wav", "02.wav"], moved.Select(Path.GetFileName));
        Assert.Empty(Directory.GetFiles(Path.Combine(host.Data, "files/data"), "*", SearchOption.AllDirectories));
        using var db = new SQLite.SQLiteConnection(Path.Combine(host.Data, "databases", "audiobooks.db3"));
        Assert.Equal(moved, db.QueryScalars<string>("SELECT Uri FROM AudiobookFile ORDER BY Uri"));
    }

    [Fact]
    public void HelpShowsTheLocalPageAndItsMailLinkSends()
    {
        var s = host.Run("back", "tap home", "menu nav_help", "tap text1");

        Assert.Contains("[HelpActivity]", s[3]);
        Assert.Contains("toolbar: Help", s[3]);
        Assert.Contains("Add the folders that hold your audiobooks", s[3]);
        Assert.Contains("external activity: android.intent.action.SENDTO data=mailto:support@example.com?subject=Audiobook%20player android.intent.extra.EMAIL=[support@example.com]", s[4]);
    }

    [Fact]
    public void DeniedStoragePermissionAsksAgainThenAllowingLetsTheScanRun()
    {
        Books.Book(books, "Dune", "Frank Herbert");

        var s = host.Run("back", "tap home_empty_scan_button", "tap permission_give", "deny", "tap permission_give", "allow",
            "tap button1", "back", "tap home_empty_scan_button", "wait 1500");

        Assert.Contains("-- dialog StoragePermissionDialog --", s[4]);
        // After the first deny the storage dialog is shown again, and no system screen is opened
        // yet.
        Assert.DoesNotContain("external activity", s[4]);
        Assert.Contains("-- dialog AllFilesAccessPermissionDialog --", s[6]);
        Assert.Contains("external activity: android.settings.MANAGE_APP_ALL_FILES_ACCESS_PERMISSION data=package:com.ixroza.android", s[7]);
        Assert.Contains("title: Dune", s[10]);
    }

    [Fact]
    public void DeniedTwiceOpensAppSettingsAndNotificationsNeverAskAgainIsKept()
    {
        // Never-ask-again is ticked on the notifications dialog so the later run can check that it
        // was stored; the two storage denies then lead to the app details settings.
        var s = host.Run("tap permission_never_ask_again", "back", "tap home_empty_scan_button", "tap permission_give", "deny",
            "tap permission_give", "deny");
        var restart = host.Run("screen");

        Assert.Contains("external activity: android.settings.APPLICATION_DETAILS_SETTINGS data=package:com.ixroza.android", s[7]);
        Assert.DoesNotContain("NotificationsPermissionDialog", restart[0]);
    }

    [Fact]
    public void ReviewFlowRunsOnceAfterEnoughStartsAndAFinishedBook()
    {
        Books.Book(books, "Short", "Author", 1, 2);
        // Seeds the rate-app preferences with a start count of 19 before the first run.
        File.WriteAllText(Path.Combine(host.Data, "shared_prefs", "com.babel.android.RateAppManager.SHARED_PREFERENCES_FILE_KEY.json"),
            "{\"STARTUP_COUNT_KEY\":[\"int\",19]}");

        host.Run(HostRun.Scan.Concat(new[] { "tap title", "tap action_play", "wait 4000" }).ToArray());
        // Each host.Log read follows one run, so the launch line must appear only in the second
        // run's log.
        var unfinished = host.Log;
        host.Run("wait 300");
        var shown = host.Log;
        host.Run("wait 300");

        Assert.DoesNotContain("review flow launched", unfinished);
        Assert.Contains("review flow launched from MainActivity", shown);
        Assert.DoesNotContain("review flow launched", host.Log);
    }
}
