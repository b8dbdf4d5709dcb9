namespace Babel.Android.Utils.Playback
{
    /// <summary>
    /// The first three values are the indexes of SleepTimerSettingsActivity's mode list; the
    /// screen offers no choice for PlaybackEnded.
    /// </summary>
    public enum SleepTimerMode
    {
        OnPlay = 0,
        MotionTracking = 1,
        SleepTracking = 2,
        PlaybackEnded = 3
    }
}
