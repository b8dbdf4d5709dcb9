namespace Babel.Android.Utils.Playback
{
    public enum SleepTimerMode
    {
        OnPlay,
        MotionTracking,
        SleepTracking,
        PlaybackEnded
    }
}
