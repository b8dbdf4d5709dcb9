// Stand-in for the Android framework (Mono.Android): Android.Media and Android.Media.Audiofx.
// AudioManager grants focus to one holder and lets the host send it a focus change; the audio
// effects keep their settings like a device would; MediaPlayer only keeps its state (no sound).
using System;
using System.Runtime.CompilerServices;
using Android.Content;
using Android.OS;
using Android.Runtime;

namespace Android.Media
{
    public enum AudioFocus { None = 0, Gain = 1, GainTransient = 2, GainTransientMayDuck = 3, GainTransientExclusive = 4, Loss = -1, LossTransient = -2, LossTransientCanDuck = -3 }
    public enum AudioFocusRequest { Failed = 0, Granted = 1, Delayed = 2 }
    public enum Stream { VoiceCall = 0, System = 1, Ring = 2, Music = 3, Alarm = 4, Notification = 5 }
    public enum AudioUsageKind { Unknown = 0, Media = 1, VoiceCommunication = 2, Alarm = 4, Notification = 5, Game = 14, AssistanceNavigationGuidance = 12 }
    public enum AudioContentType { Unknown = 0, Speech = 1, Music = 2, Movie = 3, Sonification = 4 }

    public partial class AudioAttributes : Java.Lang.Object
    {
        public AudioUsageKind Usage { get; private set; }
        public AudioContentType ContentType { get; private set; }

        public partial class Builder : Java.Lang.Object
        {
            private readonly AudioAttributes attributes = new AudioAttributes();
            public Builder SetUsage(AudioUsageKind usage) { attributes.Usage = usage; return this; }
            public Builder SetContentType(AudioContentType contentType) { attributes.ContentType = contentType; return this; }
            /// <summary>
            /// Build hands back the one object the builder keeps editing, so a setter called after
            /// Build changes attributes already built; Android's build() returns a new
            /// AudioAttributes on each call.
            /// </summary>
            public AudioAttributes Build() => attributes;
        }
    }

    public partial class AudioFocusRequestClass : Java.Lang.Object
    {
        public AudioFocus FocusGain { get; private set; }
        public AudioAttributes AudioAttributes { get; private set; }
        public bool AcceptsDelayedFocusGain { get; private set; }
        public bool WillPauseWhenDucked { get; private set; }
        internal AudioManager.IOnAudioFocusChangeListener Listener { get; private set; }
        internal Handler Handler { get; private set; }

        public partial class Builder : Java.Lang.Object
        {
            private readonly AudioFocusRequestClass request = new AudioFocusRequestClass();
            public Builder(AudioFocus focusGain) { request.FocusGain = focusGain; }
            public Builder SetAudioAttributes(AudioAttributes attributes) { request.AudioAttributes = attributes; return this; }
            public Builder SetAcceptsDelayedFocusGain(bool acceptsDelayedFocusGain) { request.AcceptsDelayedFocusGain = acceptsDelayedFocusGain; return this; }
            public Builder SetWillPauseWhenDucked(bool pauseOnDuck) { request.WillPauseWhenDucked = pauseOnDuck; return this; }
            public Builder SetOnAudioFocusChangeListener(AudioManager.IOnAudioFocusChangeListener listener) => SetOnAudioFocusChangeListener(listener, null);

            public Builder SetOnAudioFocusChangeListener(AudioManager.IOnAudioFocusChangeListener listener, Handler handler)
            {
                request.Listener = listener;
                request.Handler = handler;
                return this;
            }

            /// <summary>
            /// Build returns the same request each time and checks nothing; Android's build() makes
            /// a new AudioFocusRequest and throws IllegalStateException when delayed focus gain or
            /// pause-when-ducked is set without a listener.
            /// </summary>
            public AudioFocusRequestClass Build() => request;
        }
    }

    /// <summary>One device-wide instance (Context.AudioService). Focus goes to the last requester.</summary>
    public partial class AudioManager : Java.Lang.Object
    {
        public const string ActionAudioBecomingNoisy = "android.media.AUDIO_BECOMING_NOISY";

        private static readonly object Sync = new object();
        private static IOnAudioFocusChangeListener holder;
        private static Handler holderHandler;

        internal static AudioManager Instance { get; } = new AudioManager();

        internal AudioManager() { }

        public partial interface IOnAudioFocusChangeListener : IJavaObject
        {
            void OnAudioFocusChange([GeneratedEnum] AudioFocus focusChange);
        }

        /// <summary>
        /// Both overloads always grant focus here, ignoring the stream type and the hint, and the
        /// replaced holder never hears a loss; Android can answer Failed, or Delayed for a request
        /// that accepts it, and tells the previous owner of its loss.
        /// </summary>
        public AudioFocusRequest RequestAudioFocus(IOnAudioFocusChangeListener listener, Stream streamType, AudioFocus durationHint)
        {
            lock (Sync)
            {
                holder = listener;
                holderHandler = null;
            }
            return AudioFocusRequest.Granted;
        }

        public AudioFocusRequest RequestAudioFocus(AudioFocusRequestClass focusRequest)
        {
            lock (Sync)
            {
                holder = focusRequest.Listener;
                holderHandler = focusRequest.Handler;
            }
            return AudioFocusRequest.Granted;
        }

        public AudioFocusRequest AbandonAudioFocus(IOnAudioFocusChangeListener listener)
        {
            lock (Sync)
            {
                if (holder == listener)
                    holder = null;
            }
            return AudioFocusRequest.Granted;
        }

        public AudioFocusRequest AbandonAudioFocusRequest(AudioFocusRequestClass focusRequest) => AbandonAudioFocus(focusRequest.Listener);

        /// <summary>This host has no audio device to open a session on: AudioManager.ERROR (-1), as Android answers then.</summary>
        public int GenerateAudioSessionId() => -1;

        /// <summary>Host side: another app took or gave back the focus. The holder's listener hears it
        /// on its handler (or the main looper); a permanent loss ends its hold. False with no holder.</summary>
        public static bool SimulateFocusChange(AudioFocus change)
        {
            IOnAudioFocusChangeListener listener;
            Handler handler;
            lock (Sync)
            {
                listener = holder;
                handler = holderHandler;
                if (change == AudioFocus.Loss)
                    holder = null;
            }
            if (listener == null)
                return false;
            (handler ?? new Handler(Looper.MainLooper)).Post(() => listener.OnAudioFocusChange(change));
            return true;
        }
    }

    internal static class MediaServices
    {
#pragma warning disable CA2255 // registers the services before any Context asks for them
        [ModuleInitializer]
        internal static void Register()
        {
            Context.SystemServiceFactories[Context.AudioService] = c => AudioManager.Instance;
            Context.SystemServiceFactories[Context.SensorService] = c => Android.Hardware.SensorManager.Instance;
        }
#pragma warning restore CA2255
    }

    public partial class MediaPlayer : Java.Lang.Object
    {
        /// <summary>
        /// Any context and resource id give a new, silent player here; Android loads the resource
        /// and returns null when creation fails.
        /// </summary>
        public static MediaPlayer Create(Context context, int resid) => new MediaPlayer();

        public bool Looping { get; set; }
        public bool IsPlaying { get; private set; }

        /// <summary>
        /// Start succeeds from any state here, even after Stop or Release, where Android throws
        /// IllegalStateException.
        /// </summary>
        public void Start() { IsPlaying = true; }
        public void Pause() { IsPlaying = false; }
        public void Stop() { IsPlaying = false; }
        public void Release() { IsPlaying = false; }
    }

    public sealed partial class MediaMetadata : Java.Lang.Object
    {
        public const string MetadataKeyTitle = "android.media.metadata.TITLE";
        public const string MetadataKeyArtist = "android.media.metadata.ARTIST";
        public const string MetadataKeyDuration = "android.media.metadata.DURATION";
        public const string MetadataKeyAlbum = "android.media.metadata.ALBUM";
        public const string MetadataKeyAuthor = "android.media.metadata.AUTHOR";
        public const string MetadataKeyWriter = "android.media.metadata.WRITER";
        public const string MetadataKeyComposer = "android.media.metadata.COMPOSER";
        public const string MetadataKeyAlbumArtist = "android.media.metadata.ALBUM_ARTIST";
        public const string MetadataKeyTrackNumber = "android.media.metadata.TRACK_NUMBER";
        public const string MetadataKeyNumTracks = "android.media.metadata.NUM_TRACKS";
        public const string MetadataKeyArt = "android.media.metadata.ART";
        public const string MetadataKeyArtUri = "android.media.metadata.ART_URI";
        public const string MetadataKeyAlbumArt = "android.media.metadata.ALBUM_ART";
        public const string MetadataKeyAlbumArtUri = "android.media.metadata.ALBUM_ART_URI";
        public const string MetadataKeyDisplayTitle = "android.media.metadata.DISPLAY_TITLE";
        public const string MetadataKeyDisplaySubtitle = "android.media.metadata.DISPLAY_SUBTITLE";
        public const string MetadataKeyDisplayDescription = "android.media.metadata.DISPLAY_DESCRIPTION";
        public const string MetadataKeyDisplayIcon = "android.media.metadata.DISPLAY_ICON";
        public const string MetadataKeyDisplayIconUri = "android.media.metadata.DISPLAY_ICON_URI";
        public const string MetadataKeyMediaId = "android.media.metadata.MEDIA_ID";

        private MediaMetadata() { }
    }
}

namespace Android.Media.Session
{
    public enum PlaybackStateCode
    {
        None = 0, Stopped = 1, Paused = 2, Playing = 3, FastForwarding = 4, Rewinding = 5, Buffering = 6, Error = 7,
        Connecting = 8, SkippingToPrevious = 9, SkippingToNext = 10, SkippingToQueueItem = 11
    }
}

namespace Android.Media.Audiofx
{
    public partial class AudioEffect : Java.Lang.Object
    {
        public const int Success = 0;

        private bool enabled;

        protected AudioEffect(int audioSession) { AudioSession = audioSession; }

        internal int AudioSession { get; }
        public virtual bool Enabled => enabled;
        /// <summary>
        /// Control is always held here; on Android a session with a higher-priority effect can take
        /// it away, and this becomes false.
        /// </summary>
        public bool HasControl => true;

        public virtual int SetEnabled(bool enabled)
        {
            this.enabled = enabled;
            return Success;
        }

        /// <summary>
        /// Release leaves the effect usable here, while Android throws IllegalStateException on
        /// calls to a released effect.
        /// </summary>
        public virtual void Release() { }
    }

    /// <summary>The device's 5-band equalizer: levels in millibels within -1500..1500, frequencies in
    /// milliHertz, the usual ten presets.</summary>
    public partial class Equalizer : AudioEffect
    {
        private static readonly int[] CenterFreqs = { 60000, 230000, 910000, 3600000, 14000000 };
        private static readonly int[] BandEdges = { 30000, 120000, 460000, 1800000, 7000000, 20000000 };
        private static readonly (string Name, short[] Db)[] Presets =
        {
            ("Normal", new short[] { 3, 0, 0, 0, 3 }), ("Classical", new short[] { 5, 3, -2, 4, 4 }),
            ("Dance", new short[] { 6, 0, 2, 4, 1 }), ("Flat", new short[] { 0, 0, 0, 0, 0 }),
            ("Folk", new short[] { 3, 0, 0, 2, -1 }), ("Heavy Metal", new short[] { 4, 1, 9, 3, 0 }),
            ("Hip Hop", new short[] { 5, 3, 0, 1, 3 }), ("Jazz", new short[] { 4, 2, -2, 2, 5 }),
            ("Pop", new short[] { -1, 2, 5, 1, -2 }), ("Rock", new short[] { 5, 3, -1, 3, 5 }),
        };
        private const short MinLevel = -1500, MaxLevel = 1500;

        private readonly short[] levels = new short[CenterFreqs.Length];

        public Equalizer(int priority, int audioSession) : base(audioSession) { }

        public short NumberOfBands => (short)CenterFreqs.Length;
        public short NumberOfPresets => (short)Presets.Length;
        public short CurrentPreset { get; private set; } = -1;

        public short[] GetBandLevelRange() => new[] { MinLevel, MaxLevel };
        public int GetCenterFreq(short band) => CenterFreqs[CheckBand(band)];
        public int[] GetBandFreqRange(short band) => new[] { BandEdges[CheckBand(band)] + (band == 0 ? 0 : 1), BandEdges[band + 1] };
        public short GetBandLevel(short band) => levels[CheckBand(band)];

        public void SetBandLevel(short band, short level)
        {
            levels[CheckBand(band)] = Math.Clamp(level, MinLevel, MaxLevel);
            CurrentPreset = -1;
        }

        public string GetPresetName(short preset) => preset >= 0 && preset < Presets.Length ? Presets[preset].Name : "";

        public void UsePreset(short preset)
        {
            if (preset < 0 || preset >= Presets.Length)
                throw new Java.Lang.IllegalArgumentException("Bad preset " + preset);
            for (var i = 0; i < levels.Length; i++)
                levels[i] = (short)(Presets[preset].Db[i] * 100);
            CurrentPreset = preset;
        }

        private static int CheckBand(short band) =>
            band >= 0 && band < CenterFreqs.Length ? band : throw new Java.Lang.IllegalArgumentException("Bad band " + band);
    }

    public partial class LoudnessEnhancer : AudioEffect
    {
        private int gain;

        public LoudnessEnhancer(int audioSession) : base(audioSession) { }

        /// <summary>Target gain in millibels.</summary>
        public float TargetGain => gain;

        public void SetTargetGain(int gainmB) { gain = gainmB; }
    }
}
