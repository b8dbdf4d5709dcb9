/*
 * Puts two playback backends behind one IPlayerController and forwards every member to whichever
 * one is current. CreateMediaPlayer picks the backend for each item: ExoPlayer when the preference
 * asks for it and the path's extension is in ExoPlayerController.AudioExtensions, VLC otherwise.
 * Switching disposes the previous backend's player first, so only one backend holds a player at a
 * time.
 */
using System.Linq;
using Android.Net;

namespace Babel.Android.Utils.Playback.Controller
{
    public class PlayerController : IPlayerController
    {
        private readonly IPlayerController exo;
        private readonly IPlayerController vlc;

        /// <summary>
        /// True selects the ExoPlayer backend; it starts true, so calls made before any item go
        /// there.
        /// </summary>
        private bool useNative;

        public bool HasPlayer => Current.HasPlayer;

        public bool IsReady => Current.IsReady;

        public bool IsPlaying => Current.IsPlaying;

        public long Time => Current.Time;

        public long Length => Current.Length;

        public int Volume
        {
            set => Current.Volume = value;
        }

        public float Rate
        {
            get => Current.Rate;
            set => Current.Rate = value;
        }

        private IPlayerController Current => useNative ? exo : vlc;

        public PlayerController(IPlayerControllerListener listener)
        {
            exo = new ExoPlayerController(listener);
            vlc = new VLCPlayerController(listener);

            useNative = true;
        }

        /// <summary>
        /// Only the current backend is disposed; the other has either never created a player or had
        /// it disposed at the last switch.
        /// </summary>
        public void DisposeMediaPlayer()
        {
            Current.DisposeMediaPlayer();
        }

        public void CreateMediaPlayer(Uri uri, long time, long[] chapters)
        {
            // For example, with the Exo preference a path ending in .m4b stays on ExoPlayer, while
            // an unlisted extension, or any other preference, moves to VLC.
            if (App.PreferencesManager.DefaultPLayer == MediaPlayerOptions.Exo
                && ExoPlayerController.AudioExtensions.Contains(DataUtils.GetExtension(uri.Path)))
            {
                if (!useNative)
                {
                    Current.DisposeMediaPlayer();
                    useNative = true;
                }
            }
            else if (useNative)
            {
                Current.DisposeMediaPlayer();
                useNative = false;
            }

            // The item is created only after any switch, so it goes to the backend the check
            // chose.
            Current.CreateMediaPlayer(uri, time, chapters);
        }

        public void UnbindMediaPlayer()
        {
            Current.UnbindMediaPlayer();
        }

        public void BindMediaPlayer()
        {
            Current.BindMediaPlayer();
        }

        public void Play()
        {
            Current.Play();
        }

        public void Pause()
        {
            Current.Pause();
        }

        public void Prepare()
        {
            Current.Prepare();
        }

        public void SetPosition(long position)
        {
            Current.SetPosition(position);
        }
    }
}
