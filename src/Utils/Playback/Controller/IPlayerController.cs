using Android.Net;

namespace Babel.Android.Utils.Playback.Controller
{
    /// <summary>
    /// One player engine (Exo or VLC) as the playback service drives it. Times are in ms.
    /// </summary>
    public interface IPlayerController
    {
        bool HasPlayer { get; }
        bool IsReady { get; }
        bool IsPlaying { get; }
        long Time { get; }
        long Length { get; }
        int Volume { set; }
        float Rate { get; set; }

        void DisposeMediaPlayer();
        void CreateMediaPlayer(Uri uri, long time, long[] chapters);
        void UnbindMediaPlayer();
        void BindMediaPlayer();
        void Play();
        void Pause();
        void Prepare();
        void SetPosition(long position);
    }
}
