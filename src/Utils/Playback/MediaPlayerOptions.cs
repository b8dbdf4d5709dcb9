namespace Babel.Android.Utils.Playback
{
    public enum MediaPlayerOptions
    {
        Exo,
        Vlc
    }
}
