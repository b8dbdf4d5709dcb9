/*
 * Plays one audio item through ExoPlayer and turns the player's callbacks into calls on an
 * IPlayerControllerListener. CreateMediaPlayer builds the player once, binds the shared equalizer
 * to its audio session, and loads each new item paused at the requested start. BindMediaPlayer
 * must then register this object as the player's listener before any callbacks arrive. The
 * isPrepared flag is reset on each load, so the first ready state reports the length and the
 * paused state once. Chapter positions become player messages that return through HandleMessage as
 * position changes, and DisposeMediaPlayer tears down the listener, the player and the equalizer
 * binding.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Android.App;
using Babel.Android.Utils.Playback.Controller;
using Babel.Android.Utils.Playback.Sound;
using Com.Google.Android.Exoplayer2;
using Com.Google.Android.Exoplayer2.Audio;
using Com.Google.Android.Exoplayer2.Extractor;
using Com.Google.Android.Exoplayer2.Source;
using Com.Google.Android.Exoplayer2.Upstream;
using NLog;
using BasePlayer = Com.Google.Android.Exoplayer2.BasePlayer;
using IPlayer = Com.Google.Android.Exoplayer2.IPlayer;
using Object = Java.Lang.Object;
using Uri = Android.Net.Uri;

namespace Babel.Android.Utils.Playback.Controller
{
    public class ExoPlayerController : Object, IPlayerController, IPlayer.IListener, PlayerMessage.ITarget
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// File extensions with their leading dot that PlayerController routes to this class; an
        /// extension must equal one of these strings to qualify.
        /// </summary>
        public static readonly string[] AudioExtensions =
        {
            ".aac", ".amr", ".awb", ".flac", ".m4a", ".m4b", ".mid", ".mka", 
            ".mp3", ".oga", ".ogg", ".opus", ".wav"
        };

        private readonly IPlayerControllerListener listener;

        private SimpleExoPlayer player;

        /// <summary>
        /// False from each new load until the first ready state, so the length and the initial
        /// paused state are reported once per item.
        /// </summary>
        private bool isPrepared;

        public bool HasPlayer => player != null;

        public bool IsReady => HasPlayer && player.PlaybackState == IPlayer.StateReady;

        /// <summary>
        /// Reports the intent to play rather than sound output, so it is also true while buffering
        /// with PlayWhenReady set.
        /// </summary>
        public bool IsPlaying => HasPlayer && player.PlayWhenReady;

        /// <summary>
        /// Length and Time read the player directly, so they need CreateMediaPlayer to have run
        /// first; both are in milliseconds.
        /// </summary>
        public long Length => player.Duration;

        public long Time => player.CurrentPosition;

        public int Volume
        {
            // Divides by 100 onto ExoPlayer's 0 to 1 gain scale, so 50 becomes 0.5.
            set => player.Volume = value / 100f;
        }

        public float Rate
        {
            // Falls back to normal speed 1 when no player exists, and the setter does nothing
            // then.
            get => player?.PlaybackParameters?.Speed ?? 1f;
            set => player?.SetPlaybackSpeed(value);
        }

        public ExoPlayerController(IPlayerControllerListener listener)
        {
            this.listener = listener;
        }


        public void DisposeMediaPlayer()
        {
            Logger.Debug("[DisposeMediaPlayer]");
            // A second call returns here because player was set to null by the first.
            if (player == null)
                return;

            try
            {
                UnbindMediaPlayer();

                player.Release();
                player.Dispose();
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }

            player = null;

            // Runs after the try block, so the equalizer is unbound even if release throws.
            EqualizerManager.Instance.Unbind();
        }

        [Obsolete("Obsolete")]
        public void CreateMediaPlayer(Uri uri, long time, long[] chapters)
        {
            Logger.Debug($"[CreateMediaPlayer] {uri.Path} {time}");

            if (player == null)
            {
                // The player is built only once and reused for later items; audio focus handling
                // and pausing when audio becomes noisy are both turned off here.
                player = new SimpleExoPlayer.Builder(Application.Context, CreateRenderersFactory())
                    .SetMediaSourceFactory(CreateMediaSourceFactory())
                    .SetAudioAttributes(CreateAudioAttributes(), false)
                    .SetHandleAudioBecomingNoisy(false)
                    .Build();

                player.PlaybackParameters = PlaybackParameters.Default;

                // The shared equalizer attaches to this player's audio session so its effects
                // apply to this output.
                EqualizerManager.Instance.Bind(player.AudioSessionId);
            }

            isPrepared = false;
            // Each item loads paused, and playback starts only through Play.
            player.PlayWhenReady = false;
            // The start is the requested time plus 20 ms, so a time of 5000 starts at 5020.
            player.SetMediaItem(MediaItem.FromUri(uri), time + 20);
            player.Prepare();

            CreateChapterMessages(chapters);
        }

        public void UnbindMediaPlayer()
        {
            player?.RemoveListener(this);
        }

        public void BindMediaPlayer()
        {
            // Has no effect until CreateMediaPlayer has built a player; the callbacks below only
            // arrive once this listener is added.
            player?.AddListener(this);
        }

        public void OnPlayWhenReadyChanged(bool playWhenReady, int reason)
        {
            Logger.Debug(
                $"OnPlayWhenReadyChanged: Reason={reason} PlaybackState={player.PlaybackState} PlayWhenReady={player.PlayWhenReady}");

            // Any change of the play intent is forwarded as playing or paused, based on the new
            // PlayWhenReady.
            PostIsPlayingChanged();
        }

        public void OnPlaybackStateChanged(int playbackState)
        {
            Logger.Debug(
                $"OnPlaybackStateChanged: PlaybackState={playbackState} PlayWhenReady={player.PlayWhenReady}");

            if (playbackState == IPlayer.StateReady)
            {
                if (!isPrepared)
                {
                    isPrepared = true;
                    // A paused item is announced here, so the listener learns the paused state
                    // even if PlayWhenReady did not change during the load; the playing case is
                    // left to OnPlayWhenReadyChanged.
                    if (!player.PlayWhenReady)
                    {
                        PostIsPlayingChanged();
                    }

                    // Duration is read once the item is ready, once per load.
                    listener?.MediaPlayerOnLengthChanged(this, player.Duration);
                }

                // Each ready transition also signals a position change.
                listener?.MediaPlayerOnPositionChanged(this, EventArgs.Empty);
            }
            else if (playbackState == IPlayer.StateEnded)
            {
                listener?.MediaPlayerOnEndReached(this, EventArgs.Empty);
            }
        }

        public void OnPositionDiscontinuity(IPlayer.PositionInfo oldPosition, IPlayer.PositionInfo newPosition,
            int reason)
        {
            Logger.Debug($"OnPositionDiscontinuity: [{reason}] PlaybackState={player.PlaybackState}");

            // Jumps are reported only while ready; a jump into buffering is reported by the next
            // ready state instead.
            if (player.PlaybackState == IPlayer.StateReady)
                listener?.MediaPlayerOnPositionChanged(this, EventArgs.Empty);
        }

        public void OnPlayerError(global::Com.Google.Android.Exoplayer2.PlaybackException error)
        {
            Logger.Warn($"OnPlayerError: {error}");
            listener?.MediaPlayerOnEncounteredError(this, EventArgs.Empty);

            // A failure while meant to be playing is passed on as end reached, so the listener can
            // treat the item as finished; a failure while paused only refreshes the paused state.
            if (player.PlayWhenReady)
            {
                Logger.Debug("OnPlayerError: PlayWhenReady=true");
                listener?.MediaPlayerOnEndReached(this, EventArgs.Empty);
            }
            else
            {
                PostIsPlayingChanged();
            }
        }

        public void OnPlayerErrorChanged(global::Com.Google.Android.Exoplayer2.PlaybackException error)
        {
            Logger.Warn($"OnPlayerErrorChanged: {error}");
        }

        /// <summary>
        /// Called when playback crosses a chapter position scheduled by CreateChapterMessages; the
        /// message content is not used.
        /// </summary>
        public void HandleMessage(int messageType, Object message)
        {
            Logger.Debug($"HandleMessage: {messageType} {message}");
            listener?.MediaPlayerOnPositionChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// CallerMemberName fills memberName with the calling method's name, which is used only in
        /// the log line.
        /// </summary>
        private void PostIsPlayingChanged([CallerMemberName] string memberName = "")
        {
            Logger.Debug($"PostIsPlayingChanged: {IsPlaying} ({memberName})");

            if (IsPlaying)
                listener?.MediaPlayerOnPlaying(this, EventArgs.Empty);
            else
                listener?.MediaPlayerOnPaused(this, EventArgs.Empty);
        }

        private void CreateChapterMessages(IReadOnlyCollection<long> chapters)
        {
            // Zero or one chapter position schedules nothing.
            if (chapters == null || chapters.Count <= 1)
                return;

            // Each position becomes a message on window 0 that is kept after delivery, so playing
            // past the same chapter boundary again fires it again.
            foreach (var position in chapters)
                player.CreateMessage(this)
                    .SetPosition(0, position)
                    .SetDeleteAfterDelivery(false)
                    .Send();
        }

        private static AudioAttributes CreateAudioAttributes()
        {
            return new AudioAttributes.Builder().SetContentType(C.ContentTypeMusic).SetUsage(C.UsageMedia).Build();
        }

        private static IMediaSourceFactory CreateMediaSourceFactory()
        {
            // Constant-bitrate seeking lets seeks work in files that lack a seek index by
            // estimating the byte offset from the bitrate.
            var extractorsFactory =
                new DefaultExtractorsFactory().SetConstantBitrateSeekingEnabled(true);
            var dataSourceFactory = new DefaultDataSource.Factory(Application.Context);
            return new DefaultMediaSourceFactory(dataSourceFactory, extractorsFactory);
        }

        private static IRenderersFactory CreateRenderersFactory()
        {
            // Decoder fallback lets ExoPlayer try another decoder when the first one fails to
            // initialize.
            return new DefaultRenderersFactory(Application.Context).SetEnableDecoderFallback(true);
        }

        public void Play()
        {
            // An idle player holding an error cannot play without being prepared again, so the
            // item is reported as ended instead.
            if (player.PlayerError != null && player.PlaybackState == IPlayer.StateIdle)
            {
                Logger.Debug("Play: PlayerError & StateIdle");
                listener?.MediaPlayerOnEndReached(this, EventArgs.Empty);
            }
            else
            {
                player.Play();
            }
        }

        public void Pause()
        {
            player.Pause();
        }

        /// <summary>
        /// ExoPlayer is already prepared inside CreateMediaPlayer, so this step has nothing to do.
        /// </summary>
        public void Prepare()
        {
        }

        public void SetPosition(long position)
        {
            // Seeks within window 0, the only item set, to a position in milliseconds.
            player?.SeekTo(0, position);
        }
    }
}
