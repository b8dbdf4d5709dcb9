// Stand-in for ExoPlayer 2 (Com.Google.Android.Exoplayer2 binding): a small player that hands the
// media on to LibVLCSharp (one LibVLC for all players; App calls Core.Initialize first). Listener
// callbacks and messages arrive on the looper of the thread that built the player.
using System;
using System.Collections.Generic;
using System.Globalization;
using Android.Content;
using Android.OS;
using Com.Google.Android.Exoplayer2.Audio;
using Com.Google.Android.Exoplayer2.Source;
using LibVLCSharp.Shared;

namespace Com.Google.Android.Exoplayer2
{
    public partial interface IPlayer : global::Android.Runtime.IJavaObject
    {
        const int StateIdle = 1;
        const int StateBuffering = 2;
        const int StateReady = 3;
        const int StateEnded = 4;
        const int PlayWhenReadyChangeReasonUserRequest = 1;
        const int DiscontinuityReasonSeek = 1;

        public partial interface IListener : global::Android.Runtime.IJavaObject
        {
            void OnPlaybackStateChanged(int playbackState) { }
            void OnPlayWhenReadyChanged(bool playWhenReady, int reason) { }
            void OnIsPlayingChanged(bool isPlaying) { }
            void OnPositionDiscontinuity(PositionInfo oldPosition, PositionInfo newPosition, int reason) { }
            void OnPlayerError(PlaybackException error) { }
            void OnPlayerErrorChanged(PlaybackException error) { }
        }

        public sealed partial class PositionInfo : Java.Lang.Object
        {
            internal PositionInfo(int mediaItemIndex, long positionMs) { MediaItemIndex = mediaItemIndex; PositionMs = positionMs; }
            public int MediaItemIndex { get; }
            public long PositionMs { get; }
            public override string ToString() => $"PositionInfo({MediaItemIndex}, {PositionMs})";
        }
    }

    public static partial class C
    {
        public const long TimeUnset = long.MinValue + 1;
        public const int ContentTypeSpeech = 1;
        public const int ContentTypeMusic = 2;
        public const int UsageMedia = 1;
    }

    public partial class PlaybackException : Java.Lang.Exception
    {
        public const int ErrorCodeIoUnspecified = 2000;
        internal PlaybackException(string message, int errorCode) : base(message) { ErrorCode = errorCode; }
        public int ErrorCode { get; }
    }

    public partial class PlaybackParameters : Java.Lang.Object
    {
        public static readonly PlaybackParameters Default = new(1f);
        public readonly float Speed;
        public readonly float Pitch;
        public PlaybackParameters(float speed) : this(speed, 1f) { }
        public PlaybackParameters(float speed, float pitch) { Speed = speed; Pitch = pitch; }
    }

    public partial class MediaItem : Java.Lang.Object
    {
        internal global::Android.Net.Uri Uri;
        public static MediaItem FromUri(global::Android.Net.Uri uri) => new() { Uri = uri };
    }

    public partial interface IRenderersFactory : global::Android.Runtime.IJavaObject { }

    public partial class DefaultRenderersFactory : Java.Lang.Object, IRenderersFactory
    {
        public DefaultRenderersFactory(Context context) { }
        /// <summary>
        /// The flag is ignored in this stub, which plays through LibVLC; ExoPlayer's factory uses
        /// it to try another decoder when the first one fails to initialise.
        /// </summary>
        public DefaultRenderersFactory SetEnableDecoderFallback(bool enableDecoderFallback) => this;
    }

    public partial class PlayerMessage : Java.Lang.Object
    {
        public partial interface ITarget : global::Android.Runtime.IJavaObject
        {
            void HandleMessage(int messageType, Java.Lang.Object payload);
        }

        private readonly SimpleExoPlayer player;
        internal readonly ITarget Target;
        internal long PositionMs = C.TimeUnset;
        internal Looper Looper;
        internal bool DeleteAfterDelivery = true;
        internal int Type;
        internal Java.Lang.Object Payload;

        internal PlayerMessage(SimpleExoPlayer player, ITarget target) { this.player = player; Target = target; }

        public PlayerMessage SetType(int messageType) { Type = messageType; return this; }
        public PlayerMessage SetPayload(Java.Lang.Object payload) { Payload = payload; return this; }
        public PlayerMessage SetPosition(long positionMs) { PositionMs = positionMs; return this; }
        /// <summary>
        /// The media item index is ignored here, so the message fires at that position in whichever
        /// item is loaded; ExoPlayer delivers it only when that item is playing.
        /// </summary>
        public PlayerMessage SetPosition(int mediaItemIndex, long positionMs) { PositionMs = positionMs; return this; }
        public PlayerMessage SetLooper(Looper looper) { Looper = looper; return this; }
        public PlayerMessage SetDeleteAfterDelivery(bool deleteAfterDelivery) { DeleteAfterDelivery = deleteAfterDelivery; return this; }
        public PlayerMessage Send() { player.Send(this); return this; }
    }

    public abstract partial class BasePlayer : Java.Lang.Object, IPlayer { }

    public partial class SimpleExoPlayer : BasePlayer
    {
        public partial class Builder : Java.Lang.Object
        {
            private readonly Context context;
            public Builder(Context context) { this.context = context; }
            public Builder(Context context, IRenderersFactory renderersFactory) : this(context) { }
            /// <summary>
            /// These three settings are ignored in this stub. ExoPlayer uses the media source
            /// factory to load media, manages audio focus when asked to, and pauses when audio
            /// becomes noisy, such as when headphones are unplugged.
            /// </summary>
            public Builder SetMediaSourceFactory(IMediaSourceFactory mediaSourceFactory) => this;
            public Builder SetAudioAttributes(AudioAttributes audioAttributes, bool handleAudioFocus) => this;
            public Builder SetHandleAudioBecomingNoisy(bool handleAudioBecomingNoisy) => this;
            public SimpleExoPlayer Build() => new(context);
        }

        private static readonly Lazy<LibVLC> Vlc = new(() => new LibVLC("--no-video"));
        private const int TickMs = 50;
        private static readonly HashSet<string> OggExtensions = new() { ".ogg", ".oga", ".opus" };

        private readonly Handler handler;
        private readonly MediaPlayer vlc;
        private readonly List<IPlayer.IListener> listeners = new();
        private readonly List<PlayerMessage> messages = new();
        private MediaItem mediaItem;
        private int state = IPlayer.StateIdle;
        private bool playWhenReady;
        private long position;      // the position while VLC can't tell it yet
        private long openedAt;
        private bool positionFromVlc;
        private long duration = C.TimeUnset;
        private long lastMessagePosition;
        private int generation;
        private bool ticking;
        private float volume = 1f;
        private PlaybackParameters parameters = PlaybackParameters.Default;

        private SimpleExoPlayer(Context context)
        {
            handler = new Handler(Looper.MyLooper() ?? Looper.MainLooper);
            // The player's own session, which the equalizer stand-in keys its settings on.
            AudioSessionId = System.Threading.Interlocked.Increment(ref lastSessionId);
            vlc = new MediaPlayer(Vlc.Value);
            vlc.Paused += (s, e) => FromVlc(OnVlcPaused);
            vlc.EndReached += (s, e) => FromVlc(OnVlcEnded);
            vlc.EncounteredError += (s, e) => FromVlc(OnVlcError);
            vlc.LengthChanged += (s, e) => FromVlc(() => { if (e.Length > 0) duration = e.Length; });
            vlc.TimeChanged += (s, e) => { if (!positionFromVlc) FromVlc(() => positionFromVlc = true); };
        }

        private static int lastSessionId;
        public int AudioSessionId { get; }
        public int PlaybackState => state;
        public bool PlayWhenReady { get => playWhenReady; set => SetPlayWhenReady(value); }
        public bool IsPlaying => playWhenReady && state == IPlayer.StateReady;
        public PlaybackException PlayerError { get; private set; }
        public long Duration => duration;

        public long CurrentPosition
        {
            get
            {
                if (state == IPlayer.StateEnded) return duration == C.TimeUnset ? position : duration;
                if (state != IPlayer.StateReady || !positionFromVlc) return position;
                var time = vlc.Time;
                return time < 0 ? position : time;
            }
        }

        public float Volume
        {
            get => volume;
            set { volume = Math.Clamp(value, 0f, 1f); vlc.Volume = (int)Math.Round(volume * 100); }
        }

        public PlaybackParameters PlaybackParameters
        {
            get => parameters;
            // Only the speed reaches VLC in this stub; the pitch is stored but not applied, unlike
            // ExoPlayer, which changes the pitch as well.
            set { parameters = value ?? PlaybackParameters.Default; vlc.SetRate(parameters.Speed); }
        }

        public void SetPlaybackSpeed(float speed) => PlaybackParameters = new PlaybackParameters(speed, parameters.Pitch);

        public void AddListener(IPlayer.IListener listener) { if (!listeners.Contains(listener)) listeners.Add(listener); }
        public void RemoveListener(IPlayer.IListener listener) => listeners.Remove(listener);

        public void SetMediaItem(MediaItem item) => SetMediaItem(item, 0);

        public void SetMediaItem(MediaItem item, long startPositionMs)
        {
            mediaItem = item;
            messages.Clear();
            position = Math.Max(0, startPositionMs);
            duration = C.TimeUnset;
            if (state != IPlayer.StateIdle)
                Open();
        }

        public void Prepare()
        {
            if (state != IPlayer.StateIdle || mediaItem == null) return;
            if (PlayerError != null)
            {
                PlayerError = null;
                Notify(l => l.OnPlayerErrorChanged(null));
            }
            Open();
        }

        public void Play() => SetPlayWhenReady(true);
        public void Pause() => SetPlayWhenReady(false);
        public void SeekTo(long positionMs) => SeekTo(0, positionMs);

        /// <summary>
        /// The item index is ignored and positions are always reported at index 0; ExoPlayer seeks
        /// to the given item in its playlist.
        /// </summary>
        public void SeekTo(int mediaItemIndex, long positionMs)
        {
            var old = new IPlayer.PositionInfo(0, CurrentPosition);
            position = Math.Max(0, duration == C.TimeUnset ? positionMs : Math.Min(positionMs, duration));
            lastMessagePosition = position - 1;
            if (state == IPlayer.StateReady)
            {
                vlc.Time = position;
                positionFromVlc = true;
            }
            else if (state == IPlayer.StateEnded)
                Open();
            var now = new IPlayer.PositionInfo(0, position);
            Notify(l => l.OnPositionDiscontinuity(old, now, IPlayer.DiscontinuityReasonSeek));
            if (state == IPlayer.StateReady) DeliverMessages();
        }

        public PlayerMessage CreateMessage(PlayerMessage.ITarget target) => new(this, target);

        public void Release()
        {
            listeners.Clear();
            messages.Clear();
            try { vlc.Stop(); } catch (Exception) { }
            generation++;
            vlc.Dispose();
            state = IPlayer.StateIdle;
        }

        internal void Send(PlayerMessage message)
        {
            if (message.PositionMs == C.TimeUnset)
                Deliver(message);
            else
                messages.Add(message);
        }

        private void Open()
        {
            vlc.Stop();
            generation++;
            var uri = mediaItem.Uri;
            var scheme = uri.Scheme;
            using var media = string.IsNullOrEmpty(scheme) || scheme == "file"
                ? new Media(Vlc.Value, uri.Path, FromType.FromPath)
                : new Media(Vlc.Value, uri.ToString(), FromType.FromLocation);
            media.AddOption(":no-video");
            // LibVLC's own Ogg demuxer lands seeks and start times far from where asked (or at the
            // end); libavformat's seeks where asked, as ExoPlayer does.
            if (OggExtensions.Contains(System.IO.Path.GetExtension(uri.Path ?? "").ToLowerInvariant()))
                media.AddOption(":demux=avformat");
            media.AddOption(":start-paused");
            if (position > 0)
                media.AddOption($":start-time={(position / 1000.0).ToString(CultureInfo.InvariantCulture)}");
            positionFromVlc = false;
            openedAt = position;
            lastMessagePosition = position - 1;
            vlc.Media = media;
            vlc.SetRate(parameters.Speed);
            SetState(IPlayer.StateBuffering);
            vlc.Play();
        }

        // VLC raises its events on its own threads; they are handled on the player's looper, and
        // dropped when they belong to media opened before the current one.
        private void FromVlc(Action action)
        {
            var expected = generation;
            handler.Post(() => { if (expected == generation) action(); });
        }

        private void OnVlcPaused()
        {
            if (state != IPlayer.StateBuffering) return;
            if (vlc.Length > 0) duration = vlc.Length;
            if (position != openedAt)
            {
                vlc.Time = position;
                positionFromVlc = true;
            }
            SetState(IPlayer.StateReady);
            if (playWhenReady) vlc.SetPause(false);
            DeliverMessages();
            Tick();
        }

        private void OnVlcEnded()
        {
            if (state != IPlayer.StateReady) return;
            DeliverMessages(duration == C.TimeUnset ? long.MaxValue : duration);
            position = CurrentPosition;
            SetState(IPlayer.StateEnded);
        }

        private void OnVlcError()
        {
            generation++;
            var error = new PlaybackException($"Source error: {mediaItem?.Uri}", PlaybackException.ErrorCodeIoUnspecified);
            PlayerError = error;
            Notify(l => l.OnPlayerErrorChanged(error));
            Notify(l => l.OnPlayerError(error));
            SetState(IPlayer.StateIdle);
        }

        private void SetPlayWhenReady(bool value)
        {
            if (value == playWhenReady) return;
            var wasPlaying = IsPlaying;
            playWhenReady = value;
            if (state == IPlayer.StateReady)
            {
                if (!value) position = CurrentPosition;
                vlc.SetPause(!value);
            }
            Notify(l => l.OnPlayWhenReadyChanged(value, IPlayer.PlayWhenReadyChangeReasonUserRequest));
            if (wasPlaying != IsPlaying) Notify(l => l.OnIsPlayingChanged(IsPlaying));
            Tick();
        }

        private void SetState(int value)
        {
            if (value == state) return;
            var wasPlaying = IsPlaying;
            state = value;
            Notify(l => l.OnPlaybackStateChanged(value));
            if (wasPlaying != IsPlaying) Notify(l => l.OnIsPlayingChanged(IsPlaying));
        }

        // While playing, messages whose position has been passed are delivered.
        private void Tick()
        {
            if (ticking || !IsPlaying) return;
            ticking = true;
            handler.PostDelayed(() =>
            {
                ticking = false;
                if (!IsPlaying) return;
                DeliverMessages();
                Tick();
            }, TickMs);
        }

        private void DeliverMessages() => DeliverMessages(CurrentPosition);

        private void DeliverMessages(long now)
        {
            foreach (var message in messages.ToArray())
            {
                if (message.PositionMs <= lastMessagePosition || message.PositionMs > now) continue;
                if (message.DeleteAfterDelivery) messages.Remove(message);
                Deliver(message);
            }
            lastMessagePosition = Math.Max(lastMessagePosition, now);
        }

        private void Deliver(PlayerMessage message)
        {
            // Without SetLooper, the message is delivered here on the player's own looper;
            // ExoPlayer's CreateMessage delivers by default on its internal playback thread.
            var looper = message.Looper ?? handler.Looper;
            // On the player's own looper the target is called at once, inside Send or the seek or
            // tick that reached it. ExoPlayer passes each message through its playback thread
            // first, so delivery comes later than the call that triggered it.
            if (looper == handler.Looper && Looper.MyLooper() == looper)
                message.Target.HandleMessage(message.Type, message.Payload);
            else
                new Handler(looper).Post(() => message.Target.HandleMessage(message.Type, message.Payload));
        }

        private void Notify(Action<IPlayer.IListener> call)
        {
            foreach (var listener in listeners.ToArray())
                call(listener);
        }
    }
}

namespace Com.Google.Android.Exoplayer2.Audio
{
    public partial class AudioAttributes : Java.Lang.Object
    {
        public readonly int ContentType;
        public readonly int Usage;
        private AudioAttributes(int contentType, int usage) { ContentType = contentType; Usage = usage; }

        public partial class Builder : Java.Lang.Object
        {
            private int contentType;
            private int usage = C.UsageMedia;
            public Builder SetContentType(int value) { contentType = value; return this; }
            public Builder SetUsage(int value) { usage = value; return this; }
            public AudioAttributes Build() => new(contentType, usage);
        }
    }
}

namespace Com.Google.Android.Exoplayer2.Extractor
{
    public partial interface IExtractorsFactory : global::Android.Runtime.IJavaObject { }

    public partial class DefaultExtractorsFactory : Java.Lang.Object, IExtractorsFactory
    {
        /// <summary>
        /// Ignored in this stub; ExoPlayer's factory uses it to allow seeking in files without an
        /// index by assuming a constant bitrate.
        /// </summary>
        public DefaultExtractorsFactory SetConstantBitrateSeekingEnabled(bool enabled) => this;
    }
}

namespace Com.Google.Android.Exoplayer2.Upstream
{
    public partial interface IDataSourceFactory : global::Android.Runtime.IJavaObject { }

    public partial class DefaultDataSource : Java.Lang.Object
    {
        public partial class Factory : Java.Lang.Object, IDataSourceFactory
        {
            public Factory(Context context) { }
        }
    }
}

namespace Com.Google.Android.Exoplayer2.Source
{
    public partial interface IMediaSourceFactory : global::Android.Runtime.IJavaObject { }

    public partial class DefaultMediaSourceFactory : Java.Lang.Object, IMediaSourceFactory
    {
        public DefaultMediaSourceFactory(Context context) { }
        /// <summary>
        /// Both factories are ignored, and the builder drops the media source factory anyway;
        /// LibVLC opens the media from the item's URI.
        /// </summary>
        public DefaultMediaSourceFactory(Upstream.IDataSourceFactory dataSourceFactory, Extractor.IExtractorsFactory extractorsFactory) { }
    }
}
