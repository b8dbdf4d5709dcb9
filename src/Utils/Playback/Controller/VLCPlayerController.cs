/*
 * Plays one item through LibVLC and forwards its events to an IPlayerControllerListener.
 * CreateMediaPlayer builds a CustomMediaPlayer on first use and chooses the audio output and
 * equalizer binding at that point. Later calls only swap in new media with audio-only and
 * start-time options. BindMediaPlayer and UnbindMediaPlayer add and remove the event handlers,
 * which pass VLC's own sender on to the listener. VLC may report no time before playback begins,
 * so startTime and wasTimeChanged let Time answer with the requested start until a real position
 * appears.
 */
using System;
using System.Globalization;
using Babel.Android.Utils.Playback.Controller;
using Babel.Android.Utils.Playback.Sound;
using LibVLCSharp.Shared;
using NLog;
using Uri = Android.Net.Uri;

namespace Babel.Android.Utils.Playback.Controller
{
    public class VLCPlayerController : IPlayerController
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private readonly IPlayerControllerListener listener;

        private CustomMediaPlayer mediaPlayer;

        /// <summary>
        /// Requested start in milliseconds, including the 20 ms offset; Time returns it until VLC
        /// reports a position.
        /// </summary>
        private long startTime;

        /// <summary>
        /// Set by SetPosition so that a reported time of 0 after a seek counts as real and is not
        /// replaced by startTime.
        /// </summary>
        private bool wasTimeChanged;

        public bool HasPlayer => mediaPlayer != null;

        public bool IsReady => HasPlayer && mediaPlayer.IsReady;

        public bool IsPlaying => HasPlayer && mediaPlayer.IsPlaying;

        public long Length => mediaPlayer.Length;

        public long Time
        {
            get
            {
                // For example, after loading at 60000, startTime is 60020: a reported -1, or 0
                // before any seek, gives 60020, while 0 after a seek gives 0.
                var value = mediaPlayer.Time;
                if (value < 0)
                    return startTime;
                if (value == 0 && !wasTimeChanged)
                    return startTime;
                return value;
            }
        }

        public int Volume
        {
            set => mediaPlayer.Volume = value;
        }

        public float Rate
        {
            get => mediaPlayer?.Rate ?? 1f;
            // The getter falls back to 1 with no player; the setter needs a created player.
            set => mediaPlayer.SetRate(value);
        }

        public VLCPlayerController(IPlayerControllerListener listener)
        {
            this.listener = listener;
        }

        public void DisposeMediaPlayer()
        {
            Logger.Debug("[DisposeMediaPlayer]");

            if (mediaPlayer == null)
                return;

            try
            {
                // Handlers are removed before the player is disposed, and the equalizer is unbound
                // after the try block even if disposal throws.
                UnbindMediaPlayer();
                mediaPlayer.Dispose();
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }

            mediaPlayer = null;

            EqualizerManager.Instance.Unbind();
        }

        public void CreateMediaPlayer(Uri uri, long time, long[] chapters)
        {
            var path = uri.Path;
            Logger.Debug($"[CreateMediaPlayer] {path} {time}");

            var media = new Media(VLCManager.LibVLC, path);
            // Turns off video output so only audio is played.
            media.AddOption(":no-video");

            startTime = time + 20;
            // VLC takes the start in seconds, formatted with the invariant culture so the decimal
            // separator is a dot: 60020 ms becomes :start-time=60.02.
            media.AddOption($":start-time={(startTime / 1000f).ToString(CultureInfo.InvariantCulture)}");
            // A newly loaded item has had no seek yet.
            wasTimeChanged = false;

            if (mediaPlayer == null)
            {
                // Both caches are set to 1500 ms.
                mediaPlayer = new CustomMediaPlayer(media)
                {
                    FileCaching = 1500,
                    NetworkCaching = 1500
                };

                var output = VLCManager.GetAudioOutput(App.PreferencesManager.AudioOutput);
                if (!string.IsNullOrEmpty(output))
                {
                    Logger.Debug("[CreateMediaPlayer] audioOutput=" + output);
                    mediaPlayer.SetAudioOutput(output);
                }


                // The equalizer is bound only when VLCManager has a session id and OpenSL ES
                // output is chosen; otherwise any earlier binding is dropped. This runs only when
                // the player is first created.
                if (VLCManager.AudioSessionId != 0 && App.PreferencesManager.AudioOutput == AudioOutput.OpenSLES)
                    EqualizerManager.Instance.Bind(VLCManager.AudioSessionId);
                else
                    EqualizerManager.Instance.Unbind();
            }
            else
            {
                // Reusing the player clears the error flag set by MediaPlayerOnEncounteredError
                // and keeps the existing event subscriptions.
                mediaPlayer.HasError = false;
                mediaPlayer.Media = media;
            }
            // The player holds its own reference to the media.
            media.Dispose();
        }

        public void UnbindMediaPlayer()
        {
            if (mediaPlayer == null)
                return;

            mediaPlayer.Playing -= MediaPlayerOnPlaying;
            mediaPlayer.Paused -= MediaPlayerOnPaused;
            mediaPlayer.EndReached -= MediaPlayerOnEndReached;
            mediaPlayer.PositionChanged -= MediaPlayerOnPositionChanged;
            mediaPlayer.PositionChangedManual -= MediaPlayerOnPositionChanged;
            mediaPlayer.EncounteredError -= MediaPlayerOnEncounteredError;
            mediaPlayer.LengthChanged -= MediaPlayerOnLengthChanged;
        }

        public void BindMediaPlayer()
        {
            if (mediaPlayer == null)
                return;

            // Each call adds every handler again, so calling twice without UnbindMediaPlayer
            // delivers each event twice; both position events share one handler.
            mediaPlayer.Playing += MediaPlayerOnPlaying;
            mediaPlayer.Paused += MediaPlayerOnPaused;
            mediaPlayer.EndReached += MediaPlayerOnEndReached;
            mediaPlayer.PositionChanged += MediaPlayerOnPositionChanged;
            mediaPlayer.PositionChangedManual += MediaPlayerOnPositionChanged;
            mediaPlayer.EncounteredError += MediaPlayerOnEncounteredError;
            mediaPlayer.LengthChanged += MediaPlayerOnLengthChanged;
        }

        private void MediaPlayerOnPlaying(object sender, EventArgs e)
        {
            // The sender passed on is the VLC player, not this controller.
            listener?.MediaPlayerOnPlaying(sender, e);
        }

        private void MediaPlayerOnPaused(object sender, EventArgs e)
        {
            listener?.MediaPlayerOnPaused(sender, e);
        }

        private void MediaPlayerOnEndReached(object sender, EventArgs e)
        {
            listener?.MediaPlayerOnEndReached(sender, e);
        }

        private void MediaPlayerOnPositionChanged(object sender, EventArgs e)
        {
            listener?.MediaPlayerOnPositionChanged(sender, e);
        }

        private void MediaPlayerOnEncounteredError(object sender, EventArgs e)
        {
            Logger.Debug($"[MediaPlayerOnEncounteredError] {mediaPlayer.State}");
            // The flag stays set until the next CreateMediaPlayer reuses the player.
            mediaPlayer.HasError = true;
            listener?.MediaPlayerOnEncounteredError(sender, e);
        }

        private void MediaPlayerOnLengthChanged(object sender, MediaPlayerLengthChangedEventArgs e)
        {
            listener?.MediaPlayerOnLengthChanged(sender, e.Length);
        }

        public void Play()
        {
            mediaPlayer.Play();
        }

        public void Pause()
        {
            mediaPlayer.Pause();
        }

        public void Prepare()
        {
            // Adding start-paused before Play makes VLC open the media and stop paused, so the
            // item loads without sound starting.
            mediaPlayer.Media.AddOption(":start-paused");
            mediaPlayer.Play();
        }

        public void SetPosition(long position)
        {
            // Marked even without a player, so a later 0 from VLC counts as a real position.
            wasTimeChanged = true;
            mediaPlayer?.SetPosition(position);
        }
    }
}
