/*
 * Plays a prepared library and scripts the sleep timer dialog, its settings screen, the
 * end-of-chapter timer, shake to continue and sleep readings. Here s[n] is the screen after
 * command n, counting from zero.
 */
using System.Text.RegularExpressions;

namespace Babel.Android.Tests;

/// <summary>The sleep timer, its settings screen and shake to continue (J19).</summary>
public class SleepTimerTests
{
    /// <summary>
    /// Four linear acceleration readings swing the x axis between 10 and -10, and they are sent as
    /// one sensor command to make a shake.
    /// </summary>
    private const string Shake = "sensor linearacceleration 10 0 0 -10 0 0 10 0 0 -10 0 0";

    [Fact]
    public void FiveMinuteTimerShowsItsTimeLeftAndOffCancelsIt()
    {
        var s = PlayerLibrary.Play(PlayerLibrary.Host(20, "Alpha"),
            "tap snoozeButton", "tap timerButton0", "wait 1500", "tap sleepTimerIndicatorContainer", "tap timerNone");

        Assert.Contains("timerNone: Off [selected]", s[0]);
        Assert.Contains("sleepTimerIndicatorContainer [selected]", s[2]);
        Assert.Contains("sleepTimerIndicator: 5", s[2]);
        Assert.DoesNotContain("snoozeButton", s[2]);
        Assert.Contains("timerButton0 [selected]", s[3]);
        Assert.Contains("snoozeButton", s[4]);
        Assert.DoesNotContain("sleepTimerIndicator", s[4]);
    }

    [Fact]
    public void SettingsKeepTheModeAShakeResumesAfterTheEndOfChapterPauseAndOnlyASureSleepLetsTheTimerRun()
    {
        var s = PlayerLibrary.Play(PlayerLibrary.Host(8, "Alpha"),
            "tap mediaButtonPrime", "tap snoozeButton", "tap timerSettings", "tap timer_mode_container", "tap text1#2", "allow",
            "tap shake_to_continue", "back", "tap snoozeButton", "tap timerSettings", "back",
            "tap mediaButtonPrime", "tap snoozeButton", "tap timerEndChapter", "wait 7000", Shake, "wait 1000",
            "tap endOfChapterButton", "tap timerButton0", "sleep 50", "sleep 95");

        Assert.Contains("text1: On play [on]", s[3]);
        Assert.Contains("permission request: android.permission.ACTIVITY_RECOGNITION", s[4]);
        Assert.Contains("timer_mode: Sleep tracking", s[5]);
        Assert.Contains("[SleepTimerSettingsActivity]", s[9]);
        Assert.Contains("timer_mode: Sleep tracking", s[9]);
        Assert.Contains("shake_to_continue: Shake to continue [on]", s[9]);
        Assert.Contains("endOfChapterButton", s[13]);
        // The chapter is read before the end-of-chapter timer fires. The separator is the Unicode
        // division slash, not an ASCII slash, so both patterns must keep it.
        var chapter = int.Parse(Regex.Match(s[12], @"chapterNumber: (\d)∕3").Groups[1].Value);
        Assert.Contains($"chapterNumber: {chapter + 1}∕3", s[14]);
        // After the 7 s wait the book is paused at the start of the next chapter, and the shake
        // then resumes it.
        Assert.Equal(0, PlayerLibrary.Position(s[14]));
        Assert.DoesNotContain("mediaButtonPrime [selected]", s[14]);
        Assert.Contains("mediaButtonPrime [selected]", s[15]);
        Assert.InRange(PlayerLibrary.Position(s[16]), 1, 2);
        // In sleep tracking, an unsure sleep stops the 5-minute timer as motion does, a sure one lets it run.
        Assert.Contains("sleepTimerIndicatorContainer [selected]", s[18]);
        // The newline right after the name requires the indicator to have lost its [selected] mark
        // after sleep 50.
        Assert.Matches(@"sleepTimerIndicatorContainer\n", s[19]);
        Assert.Contains("sleepTimerIndicatorContainer [selected]", s[20]);
    }
}
