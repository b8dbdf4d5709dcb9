// Stand-in for the AndroidX.Media binding (Android.Support.V4.Media, .Session): the media session
// in process. Transport controls reach the session's Callback on its handler; metadata, playback
// state, queue and extras set on the session reach each controller's Callback on its handler.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Support.V4.Media.Session;

namespace Android.Support.V4.Media
{
    /// <summary>
    /// Imitates the support-library media session in one process, where each session creates its
    /// own controller and all traffic between them is posted to Handlers. TransportControls calls
    /// go through Dispatch to the session's single Callback. SetMetadata, SetPlaybackState,
    /// SetQueue and SetExtras store the value and then post it through Notify to every registered
    /// controller callback. Release posts OnSessionDestroyed and then drops all controller
    /// callbacks.
    /// </summary>
    internal static class MediaThreads
    {
        /// <summary>The calling thread's looper, as Android uses when no handler is given.</summary>
        public static Handler Current() => new Handler(Looper.MyLooper() ?? Looper.MainLooper);
    }

    public sealed partial class MediaDescriptionCompat : Java.Lang.Object
    {
        private MediaDescriptionCompat() { }

        public string MediaId { get; private set; }
        public string Title { get; private set; }
        public string Subtitle { get; private set; }
        public string Description { get; private set; }
        public Bitmap IconBitmap { get; private set; }
        public Android.Net.Uri IconUri { get; private set; }
        public Android.Net.Uri MediaUri { get; private set; }
        public Bundle Extras { get; private set; }

        public override string ToString() => $"{Title}, {Subtitle}, {Description}";

        public sealed partial class Builder : Java.Lang.Object
        {
            private readonly MediaDescriptionCompat d = new MediaDescriptionCompat();

            public Builder SetMediaId(string mediaId) { d.MediaId = mediaId; return this; }
            public Builder SetTitle(string title) { d.Title = title; return this; }
            public Builder SetSubtitle(string subtitle) { d.Subtitle = subtitle; return this; }
            public Builder SetDescription(string description) { d.Description = description; return this; }
            public Builder SetIconBitmap(Bitmap icon) { d.IconBitmap = icon; return this; }
            public Builder SetIconUri(Android.Net.Uri iconUri) { d.IconUri = iconUri; return this; }
            public Builder SetMediaUri(Android.Net.Uri mediaUri) { d.MediaUri = mediaUri; return this; }
            public Builder SetExtras(Bundle extras) { d.Extras = extras; return this; }

            public MediaDescriptionCompat Build() => new MediaDescriptionCompat
            {
                MediaId = d.MediaId, Title = d.Title, Subtitle = d.Subtitle, Description = d.Description,
                IconBitmap = d.IconBitmap, IconUri = d.IconUri, MediaUri = d.MediaUri, Extras = d.Extras,
            };
        }
    }

    public sealed partial class MediaMetadataCompat : Java.Lang.Object
    {
        public const string MetadataKeyTitle = Android.Media.MediaMetadata.MetadataKeyTitle;
        public const string MetadataKeyArtist = Android.Media.MediaMetadata.MetadataKeyArtist;
        public const string MetadataKeyDuration = Android.Media.MediaMetadata.MetadataKeyDuration;
        public const string MetadataKeyAlbum = Android.Media.MediaMetadata.MetadataKeyAlbum;
        public const string MetadataKeyAuthor = Android.Media.MediaMetadata.MetadataKeyAuthor;
        public const string MetadataKeyWriter = Android.Media.MediaMetadata.MetadataKeyWriter;
        public const string MetadataKeyComposer = Android.Media.MediaMetadata.MetadataKeyComposer;
        public const string MetadataKeyAlbumArtist = Android.Media.MediaMetadata.MetadataKeyAlbumArtist;
        public const string MetadataKeyTrackNumber = Android.Media.MediaMetadata.MetadataKeyTrackNumber;
        public const string MetadataKeyNumTracks = Android.Media.MediaMetadata.MetadataKeyNumTracks;
        public const string MetadataKeyArt = Android.Media.MediaMetadata.MetadataKeyArt;
        public const string MetadataKeyArtUri = Android.Media.MediaMetadata.MetadataKeyArtUri;
        public const string MetadataKeyAlbumArt = Android.Media.MediaMetadata.MetadataKeyAlbumArt;
        public const string MetadataKeyAlbumArtUri = Android.Media.MediaMetadata.MetadataKeyAlbumArtUri;
        public const string MetadataKeyDisplayTitle = Android.Media.MediaMetadata.MetadataKeyDisplayTitle;
        public const string MetadataKeyDisplaySubtitle = Android.Media.MediaMetadata.MetadataKeyDisplaySubtitle;
        public const string MetadataKeyDisplayDescription = Android.Media.MediaMetadata.MetadataKeyDisplayDescription;
        public const string MetadataKeyDisplayIcon = Android.Media.MediaMetadata.MetadataKeyDisplayIcon;
        public const string MetadataKeyDisplayIconUri = Android.Media.MediaMetadata.MetadataKeyDisplayIconUri;
        public const string MetadataKeyMediaId = Android.Media.MediaMetadata.MetadataKeyMediaId;

        private static readonly string[] DescriptionOrder =
            { MetadataKeyTitle, MetadataKeyArtist, MetadataKeyAlbum, MetadataKeyAlbumArtist, MetadataKeyWriter, MetadataKeyAuthor, MetadataKeyComposer };

        private readonly Dictionary<string, object> values;
        private MediaDescriptionCompat description;

        private MediaMetadataCompat(Dictionary<string, object> values) { this.values = values; }

        public bool ContainsKey(string key) => values.ContainsKey(key);
        public int Size() => values.Count;
        public ICollection<string> KeySet() => values.Keys.ToList();
        public string GetString(string key) => values.TryGetValue(key, out var v) ? v as string : null;
        public string GetText(string key) => GetString(key);
        public long GetLong(string key) => values.TryGetValue(key, out var v) && v is long l ? l : 0;
        public Bitmap GetBitmap(string key) => values.TryGetValue(key, out var v) ? v as Bitmap : null;

        /// <summary>Display title/subtitle/description, else the first three of title, artist, album...;
        /// icon from display icon, art or album art.</summary>
        public MediaDescriptionCompat Description
        {
            get
            {
                if (description != null)
                    return description;
                var text = new string[3];
                if (!string.IsNullOrEmpty(GetText(MetadataKeyDisplayTitle)))
                {
                    text[0] = GetText(MetadataKeyDisplayTitle);
                    text[1] = GetText(MetadataKeyDisplaySubtitle);
                    text[2] = GetText(MetadataKeyDisplayDescription);
                }
                else
                {
                    var found = DescriptionOrder.Select(GetText).Where(t => !string.IsNullOrEmpty(t)).Take(3).ToArray();
                    Array.Copy(found, text, found.Length);
                }
                var iconUri = new[] { MetadataKeyDisplayIconUri, MetadataKeyArtUri, MetadataKeyAlbumArtUri }
                    .Select(GetString).FirstOrDefault(s => !string.IsNullOrEmpty(s));
                return description = new MediaDescriptionCompat.Builder()
                    .SetMediaId(GetString(MetadataKeyMediaId))
                    .SetTitle(text[0]).SetSubtitle(text[1]).SetDescription(text[2])
                    .SetIconBitmap(GetBitmap(MetadataKeyDisplayIcon) ?? GetBitmap(MetadataKeyArt) ?? GetBitmap(MetadataKeyAlbumArt))
                    .SetIconUri(iconUri == null ? null : Android.Net.Uri.Parse(iconUri))
                    .Build();
            }
        }

        public sealed partial class Builder : Java.Lang.Object
        {
            private readonly Dictionary<string, object> values;

            public Builder() { values = new Dictionary<string, object>(); }
            public Builder(MediaMetadataCompat source) { values = new Dictionary<string, object>(source.values); }

            /// <summary>
            /// Keys are not typed here, so any value goes under any key; AndroidX throws
            /// IllegalArgumentException when a key with a declared type gets another kind of value,
            /// such as PutLong on the title key.
            /// </summary>
            public Builder PutString(string key, string value) { values[key] = value; return this; }
            public Builder PutText(string key, string value) { values[key] = value; return this; }
            public Builder PutLong(string key, long value) { values[key] = value; return this; }
            public Builder PutBitmap(string key, Bitmap value) { values[key] = value; return this; }

            public MediaMetadataCompat Build() => new MediaMetadataCompat(new Dictionary<string, object>(values));
        }
    }
}

namespace Android.Support.V4.Media.Session
{
    public sealed partial class PlaybackStateCompat : Java.Lang.Object
    {
        public const int StateNone = 0, StateStopped = 1, StatePaused = 2, StatePlaying = 3, StateFastForwarding = 4,
            StateRewinding = 5, StateBuffering = 6, StateError = 7, StateConnecting = 8, StateSkippingToPrevious = 9,
            StateSkippingToNext = 10, StateSkippingToQueueItem = 11;
        public const long ActionStop = 1, ActionPause = 2, ActionPlay = 4, ActionRewind = 8, ActionSkipToPrevious = 16,
            ActionSkipToNext = 32, ActionFastForward = 64, ActionSeekTo = 256, ActionPlayPause = 512,
            ActionPlayFromMediaId = 1024, ActionPlayFromSearch = 2048, ActionSkipToQueueItem = 4096,
            ActionPrepare = 16384, ActionPrepareFromMediaId = 32768;
        public const long PlaybackPositionUnknown = -1;

        private PlaybackStateCompat() { }

        public int State { get; private set; }
        public long Position { get; private set; }
        public float PlaybackSpeed { get; private set; }
        public long BufferedPosition { get; private set; }
        public long Actions { get; private set; }
        public int ErrorCode { get; private set; }
        public string ErrorMessage { get; private set; }
        public long LastPositionUpdateTime { get; private set; }
        public long ActiveQueueItemId { get; private set; } = MediaSessionCompat.QueueItem.UnknownId;
        public Bundle Extras { get; private set; }
        public IList<CustomAction> CustomActions { get; private set; } = new List<CustomAction>();

        public override string ToString() => $"PlaybackState {{state={State}, position={Position}, speed={PlaybackSpeed}, updated={LastPositionUpdateTime}}}";

        public sealed partial class CustomAction : Java.Lang.Object
        {
            private CustomAction() { }

            public string Action { get; private set; }
            public string Name { get; private set; }
            public int Icon { get; private set; }
            public Bundle Extras { get; private set; }

            public sealed partial class Builder : Java.Lang.Object
            {
                private readonly CustomAction a = new CustomAction();

                public Builder(string action, string name, int icon)
                {
                    // Only the action is checked; the AndroidX builder also throws
                    // IllegalArgumentException for an empty name or a zero icon resource id.
                    if (string.IsNullOrEmpty(action))
                        throw new Java.Lang.IllegalArgumentException("You must specify an action to build a CustomAction");
                    a.Action = action;
                    a.Name = name;
                    a.Icon = icon;
                }

                public Builder SetExtras(Bundle extras) { a.Extras = extras; return this; }
                public CustomAction Build() => new CustomAction { Action = a.Action, Name = a.Name, Icon = a.Icon, Extras = a.Extras };
            }
        }

        public sealed partial class Builder : Java.Lang.Object
        {
            private readonly PlaybackStateCompat s = new PlaybackStateCompat();
            private readonly List<CustomAction> customActions = new List<CustomAction>();

            public Builder() { }

            public Builder(PlaybackStateCompat source)
            {
                SetState(source.State, source.Position, source.PlaybackSpeed, source.LastPositionUpdateTime);
                s.BufferedPosition = source.BufferedPosition;
                s.Actions = source.Actions;
                s.ErrorCode = source.ErrorCode;
                s.ErrorMessage = source.ErrorMessage;
                s.ActiveQueueItemId = source.ActiveQueueItemId;
                s.Extras = source.Extras;
                customActions.AddRange(source.CustomActions);
            }

            public Builder SetState(int state, long position, float playbackSpeed) =>
                SetState(state, position, playbackSpeed, SystemClock.ElapsedRealtime());

            public Builder SetState(int state, long position, float playbackSpeed, long updateTime)
            {
                s.State = state;
                s.Position = position;
                s.PlaybackSpeed = playbackSpeed;
                s.LastPositionUpdateTime = updateTime;
                return this;
            }

            public Builder SetActions(long actions) { s.Actions = actions; return this; }
            public Builder SetBufferedPosition(long bufferedPosition) { s.BufferedPosition = bufferedPosition; return this; }
            public Builder SetActiveQueueItemId(long id) { s.ActiveQueueItemId = id; return this; }
            public Builder SetExtras(Bundle extras) { s.Extras = extras; return this; }

            public Builder SetErrorMessage(int errorCode, string errorMessage)
            {
                s.ErrorCode = errorCode;
                s.ErrorMessage = errorMessage;
                return this;
            }

            public Builder AddCustomAction(string action, string name, int icon) =>
                AddCustomAction(new CustomAction.Builder(action, name, icon).Build());

            public Builder AddCustomAction(CustomAction customAction)
            {
                customActions.Add(customAction ?? throw new Java.Lang.IllegalArgumentException("You may not add a null CustomAction to PlaybackStateCompat"));
                return this;
            }

            public PlaybackStateCompat Build() => new PlaybackStateCompat
            {
                State = s.State, Position = s.Position, PlaybackSpeed = s.PlaybackSpeed, LastPositionUpdateTime = s.LastPositionUpdateTime,
                BufferedPosition = s.BufferedPosition, Actions = s.Actions, ErrorCode = s.ErrorCode, ErrorMessage = s.ErrorMessage,
                ActiveQueueItemId = s.ActiveQueueItemId, Extras = s.Extras, CustomActions = customActions.ToList(),
            };
        }
    }

    public partial class MediaSessionCompat : Java.Lang.Object
    {
        public const int FlagHandlesMediaButtons = 1, FlagHandlesTransportControls = 2, FlagHandlesQueueCommands = 4;

        private readonly object sync = new object();
        private readonly List<(MediaControllerCompat.Callback Callback, Handler Handler)> controllerCallbacks =
            new List<(MediaControllerCompat.Callback, Handler)>();
        private Callback callback;
        private Handler callbackHandler;
        private bool released;

        public MediaSessionCompat(Context context, string tag)
        {
            // No arguments are checked; AndroidX throws IllegalArgumentException for a null
            // context or a null or empty tag.
            Context = context;
            Tag = tag;
            SessionToken = new Token(this);
            Controller = new MediaControllerCompat(context, this);
        }

        internal Context Context { get; }
        internal string Tag { get; }
        internal MediaMetadataCompat Metadata { get; private set; }
        internal PlaybackStateCompat PlaybackState { get; private set; }
        internal IList<QueueItem> Queue { get; private set; }
        internal string QueueTitle { get; private set; }
        internal Bundle Extras { get; private set; }
        internal PendingIntent SessionActivity { get; private set; }
        internal PendingIntent MediaButtonReceiver { get; private set; }
        internal int Flags { get; private set; }

        public Token SessionToken { get; }
        public MediaControllerCompat Controller { get; }
        public bool Active { get; set; }

        public void SetCallback(Callback callback) => SetCallback(callback, null);

        public void SetCallback(Callback callback, Handler handler)
        {
            lock (sync)
            {
                this.callback = callback;
                // With no handler, this stub falls back to the main looper on a thread without
                // one, while AndroidX creates a plain Handler there, which throws on such a
                // thread.
                callbackHandler = callback == null ? null : handler ?? MediaThreads.Current();
            }
        }

        public void SetFlags(int flags) { Flags = flags; }
        public void SetSessionActivity(PendingIntent pi) { SessionActivity = pi; }
        public void SetMediaButtonReceiver(PendingIntent mbr) { MediaButtonReceiver = mbr; }

        public void SetMetadata(MediaMetadataCompat metadata)
        {
            Metadata = metadata;
            Notify(c => c.OnMetadataChanged(metadata));
        }

        public void SetPlaybackState(PlaybackStateCompat state)
        {
            PlaybackState = state;
            Notify(c => c.OnPlaybackStateChanged(state));
        }

        public void SetQueue(IList<QueueItem> queue)
        {
            var copy = queue?.ToList();
            Queue = copy;
            Notify(c => c.OnQueueChanged(copy));
        }

        /// <summary>
        /// Only stores the title; in AndroidX, setQueueTitle also reaches each controller
        /// callback's onQueueTitleChanged, which this stub's controller Callback does not declare.
        /// </summary>
        public void SetQueueTitle(string title) { QueueTitle = title; }

        public void SetExtras(Bundle extras)
        {
            Extras = extras;
            Notify(c => c.OnExtrasChanged(extras));
        }

        public void Release()
        {
            lock (sync)
            {
                if (released)
                    return;
                released = true;
                callback = null;
            }
            Active = false;
            Notify(c => c.OnSessionDestroyed());
            lock (sync)
                controllerCallbacks.Clear();
        }

        internal void AddControllerCallback(MediaControllerCompat.Callback cb, Handler handler)
        {
            lock (sync)
                if (!released && controllerCallbacks.All(c => c.Callback != cb))
                    controllerCallbacks.Add((cb, handler ?? MediaThreads.Current()));
        }

        internal void RemoveControllerCallback(MediaControllerCompat.Callback cb)
        {
            lock (sync)
                controllerCallbacks.RemoveAll(c => c.Callback == cb);
        }

        private void Notify(Action<MediaControllerCompat.Callback> call)
        {
            List<(MediaControllerCompat.Callback Callback, Handler Handler)> targets;
            lock (sync)
                targets = controllerCallbacks.ToList();
            foreach (var target in targets)
                target.Handler.Post(() =>
                {
                    bool registered;
                    lock (sync)
                        registered = controllerCallbacks.Contains(target) || released;
                    if (registered)
                        call(target.Callback);
                });
        }

        /// <summary>A transport command, run on the callback's handler.</summary>
        internal void Dispatch(Action<Callback> command)
        {
            Callback cb;
            Handler handler;
            lock (sync)
            {
                cb = callback;
                handler = callbackHandler;
            }
            if (cb != null)
                handler.Post(() => command(cb));
        }

        public abstract partial class Callback : Java.Lang.Object
        {
            public virtual void OnPlay() { }
            public virtual void OnPause() { }
            public virtual void OnStop() { }
            public virtual void OnPrepare() { }
            public virtual void OnSkipToNext() { }
            public virtual void OnSkipToPrevious() { }
            public virtual void OnFastForward() { }
            public virtual void OnRewind() { }
            public virtual void OnSeekTo(long pos) { }
            public virtual void OnSkipToQueueItem(long id) { }
            public virtual void OnPlayFromMediaId(string mediaId, Bundle extras) { }
            public virtual void OnPrepareFromMediaId(string mediaId, Bundle extras) { }
            public virtual void OnPlayFromSearch(string query, Bundle extras) { }
            public virtual void OnCustomAction(string action, Bundle extras) { }
        }

        public sealed partial class QueueItem : Java.Lang.Object
        {
            public const int UnknownId = -1;

            public QueueItem(MediaDescriptionCompat description, long id)
            {
                if (description == null)
                    throw new Java.Lang.IllegalArgumentException("Description cannot be null");
                if (id == UnknownId)
                    throw new Java.Lang.IllegalArgumentException("Id cannot be QueueItem.UNKNOWN_ID");
                Description = description;
                QueueId = id;
            }

            public MediaDescriptionCompat Description { get; }
            public long QueueId { get; }
        }

        public sealed partial class Token : Java.Lang.Object
        {
            internal Token(MediaSessionCompat session) { Session = session; }
            internal MediaSessionCompat Session { get; }
        }
    }

    public sealed partial class MediaControllerCompat : Java.Lang.Object
    {
        private static readonly ConditionalWeakTable<Activity, MediaControllerCompat> ByActivity =
            new ConditionalWeakTable<Activity, MediaControllerCompat>();

        private readonly MediaSessionCompat session;
        private readonly TransportControls controls;

        public MediaControllerCompat(Context context, MediaSessionCompat.Token sessionToken)
            : this(context, sessionToken?.Session ?? throw new Java.Lang.IllegalArgumentException("sessionToken must not be null")) { }

        public MediaControllerCompat(Context context, MediaSessionCompat session)
        {
            this.session = session ?? throw new Java.Lang.IllegalArgumentException("session must not be null");
            controls = new TransportControls(session);
        }

        public MediaSessionCompat.Token SessionToken => session.SessionToken;
        public MediaMetadataCompat Metadata => session.Metadata;
        public PlaybackStateCompat PlaybackState => session.PlaybackState;
        public IList<MediaSessionCompat.QueueItem> Queue => session.Queue;
        public string QueueTitle => session.QueueTitle;
        public Bundle Extras => session.Extras;
        public PendingIntent SessionActivity => session.SessionActivity;
        public long Flags => session.Flags;
        public string PackageName => session.Context?.PackageName;

        public TransportControls GetTransportControls() => controls;

        public void RegisterCallback(Callback callback) => RegisterCallback(callback, null);

        public void RegisterCallback(Callback callback, Handler handler) =>
            session.AddControllerCallback(callback ?? throw new Java.Lang.IllegalArgumentException("callback must not be null"), handler);

        public void UnregisterCallback(Callback callback) => session.RemoveControllerCallback(callback);

        public static void SetMediaController(Activity activity, MediaControllerCompat mediaController)
        {
            ByActivity.Remove(activity);
            if (mediaController != null)
                ByActivity.Add(activity, mediaController);
        }

        public static MediaControllerCompat GetMediaController(Activity activity) =>
            activity != null && ByActivity.TryGetValue(activity, out var controller) ? controller : null;

        public abstract partial class Callback : Java.Lang.Object
        {
            public virtual void OnSessionDestroyed() { }
            public virtual void OnPlaybackStateChanged(PlaybackStateCompat state) { }
            public virtual void OnMetadataChanged(MediaMetadataCompat metadata) { }
            public virtual void OnQueueChanged(IList<MediaSessionCompat.QueueItem> queue) { }
            public virtual void OnExtrasChanged(Bundle extras) { }
        }

        public partial class TransportControls : Java.Lang.Object
        {
            private readonly MediaSessionCompat session;

            internal TransportControls(MediaSessionCompat session) { this.session = session; }

            public void Play() => session.Dispatch(c => c.OnPlay());
            public void Pause() => session.Dispatch(c => c.OnPause());
            public void Stop() => session.Dispatch(c => c.OnStop());
            public void Prepare() => session.Dispatch(c => c.OnPrepare());
            public void SkipToNext() => session.Dispatch(c => c.OnSkipToNext());
            public void SkipToPrevious() => session.Dispatch(c => c.OnSkipToPrevious());
            public void FastForward() => session.Dispatch(c => c.OnFastForward());
            public void Rewind() => session.Dispatch(c => c.OnRewind());
            public void SeekTo(long pos) => session.Dispatch(c => c.OnSeekTo(pos));
            public void SkipToQueueItem(long id) => session.Dispatch(c => c.OnSkipToQueueItem(id));
            public void PlayFromMediaId(string mediaId, Bundle extras) => session.Dispatch(c => c.OnPlayFromMediaId(mediaId, extras));
            public void PrepareFromMediaId(string mediaId, Bundle extras) => session.Dispatch(c => c.OnPrepareFromMediaId(mediaId, extras));
            public void PlayFromSearch(string query, Bundle extras) => session.Dispatch(c => c.OnPlayFromSearch(query, extras));
            public void SendCustomAction(string action, Bundle args) => session.Dispatch(c => c.OnCustomAction(action, args));
            public void SendCustomAction(PlaybackStateCompat.CustomAction customAction, Bundle args) => SendCustomAction(customAction.Action, args);
        }
    }
}
