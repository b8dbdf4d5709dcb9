namespace Babel.Android.Utils.Playback
{
    public enum ActionOnNotificationSound
    {
        Nothing,
        Pause,
        VolumeDown
    }
}
