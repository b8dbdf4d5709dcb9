using System.Text.RegularExpressions;
using Android.Content;
using Babel.Host;

namespace Babel.Android.Tests;

/// <summary>The equalizer behind its premium lock (J20).</summary>
public class EqualizerTests
{
    private static readonly string[] OpenEqualizer = { "tap playerMenu", "tap menu_equalizer" };

    [Fact]
    public void UnpaidTheEqualizerOpensWithItsControlsDisabledAndThePremiumHint()
    {
        var s = PlayerLibrary.Play(PlayerLibrary.Host(20, "Alpha"), OpenEqualizer);

        Assert.Contains("equalizer_enabled: Equalizer [off, disabled]", s[1]);
        Assert.Contains("equalizerPremiumHint: The equalizer is a premium feature.", s[1]);
        Assert.Contains("amplifier_seekbar [0/15, disabled]", s[1]);
        Assert.Matches(@"#4 frequency: 14kHz \| band_seek_bar \[0/15, disabled\]", s[1]);
        Assert.Contains("preset_one_text_view: 1 [disabled]", s[1]);
    }

    /// <summary>
    /// The billing stand-in sells nothing, and the app syncs its purchase cache with it at start, so
    /// the test stands in for a purchase verified during the session: after the start it writes the
    /// cache entry that the billing flow writes. That needs the app in this process.
    /// </summary>
    [Fact]
    public void PaidABandLevelAndAPresetAreAppliedSavedForTheBookAndComeBackWhenItIsPlayedAgain()
    {
        var host = PlayerLibrary.Host(30, "Alpha", "Beta");
        var s = new List<string>();
        var start = "";
        Exception error = null;
        // The app's background work runs on this process's thread pool, which the other tests keep busy.
        ThreadPool.GetMinThreads(out var workers, out var ports);
        ThreadPool.SetMinThreads(Math.Max(workers, 64), ports);
        var thread = new Thread(() =>
        {
            try
            {
                var session = new HostSession(host.Data);
                session.Start();
                // In this process the app starts slower than in the host's: wait for the rows, then the player.
                string Until(string shown) => Enumerable.Range(0, 40).Select(_ => session.Execute("wait 250")).First(screen => screen.Contains(shown));
                foreach (var command in HostRun.Scan)
                    session.Execute(command);
                Until("| mediaButton");
                session.Execute("tap mediaButton");
                Until("progressStart");
                start = session.Execute("swipe player_container up");
                global::Android.App.Application.Context
                    .GetSharedPreferences("com.babel.android.BillingCache.SHARED_PREFERENCES_FILE_KEY", FileCreationMode.Private).Edit()
                    .PutString("purchase_cache.ad_free_version", "{\"originalJson\":\"{\\\"productId\\\":\\\"ad_free_version\\\"}\",\"signature\":\"test\"}")
                    .Commit();
                var first = Regex.Match(start, @"title: (\w+)").Groups[1].Value;
                var commands = OpenEqualizer.Concat(new[] { "tap equalizer_enabled", "tap preset_one_text_view", "seek band_seek_bar#4 -7", "back", "back" });
                s.AddRange(commands.Select(session.Execute));
                s.Add(session.Execute(PlayRow(s[^1], first == "Alpha" ? "Beta" : "Alpha")));
                s.AddRange(new[] { "wait 1000", "swipe player_container up" }.Concat(OpenEqualizer).Append("back").Append("back").Select(session.Execute));
                s.Add(session.Execute(PlayRow(s[^1], first)));
                s.AddRange(new[] { "wait 1000", "swipe player_container up" }.Concat(OpenEqualizer).Select(session.Execute));
                session.Stop();
            }
            catch (Exception e)
            {
                error = e;
            }
        });
        thread.Start();
        thread.Join();
        Assert.Null(error);
        Assert.Contains("playerMenu", start);

        Assert.Contains("equalizer_enabled: Equalizer [off]", s[1]);
        Assert.DoesNotContain("equalizerPremiumHint", s[1]);
        Assert.Contains("equalizer_enabled: Equalizer [on]", s[2]);
        Assert.Contains("#4 frequency: 14kHz | band_seek_bar [0/15] | gain: +0dB", s[2]);
        Assert.Contains("#0 frequency: 60Hz | band_seek_bar [5/15] | gain: +5dB", s[3]);
        Assert.Contains("#4 frequency: 14kHz | band_seek_bar [-7/15] | gain: -7dB", s[4]);
        Assert.Contains("equalizer_enabled: Equalizer [off]", s[11]);
        Assert.Contains("#0 frequency: 60Hz | band_seek_bar [0/15, disabled] | gain: +0dB", s[11]);
        Assert.Contains("equalizer_enabled: Equalizer [on]", s[18]);
        Assert.Contains("#0 frequency: 60Hz | band_seek_bar [5/15] | gain: +5dB", s[18]);
        Assert.Contains("#4 frequency: 14kHz | band_seek_bar [-7/15] | gain: -7dB", s[18]);
    }

    /// <summary>The tap on the play button of the home list row of the given book.</summary>
    private static string PlayRow(string screen, string title)
    {
        var rows = screen.Split('\n').Where(l => l.Contains("| mediaButton")).ToList();
        return $"tap mediaButton#{rows.FindIndex(l => l.Contains($"title: {title} "))}";
    }
}
