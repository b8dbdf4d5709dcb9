namespace Babel.Android.Utils.Playback
{
    public enum AudioOutput
    {
        AudioTrack,
        OpenSLES
    }
}
