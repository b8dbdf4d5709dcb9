// Stand-in for the AndroidX.Media binding: MediaBrowserCompat connects in process to the app's
// MediaBrowserServiceCompat through Context.BindService (the service's binder carries the service
// itself), asks it for a root and its children; plus the notification MediaStyle.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Support.V4.Media;
using Android.Support.V4.Media.Session;

namespace Android.Support.V4.Media
{
    public sealed partial class MediaBrowserCompat : Java.Lang.Object
    {
        private enum ConnectionState { Disconnected, Connecting, Connected, Suspended }

        private readonly Context context;
        private readonly ConnectionCallback callback;
        private readonly Bundle rootHints;
        private readonly Handler handler = MediaThreads.Current();
        private readonly List<(string ParentId, Bundle Options, SubscriptionCallback Callback)> subscriptions =
            new List<(string, Bundle, SubscriptionCallback)>();
        private ConnectionState state = ConnectionState.Disconnected;
        private Connection connection;
        private AndroidX.Media.MediaBrowserServiceCompat service;
        private string root;
        private Bundle extras;
        private MediaSessionCompat.Token sessionToken;

        public MediaBrowserCompat(Context context, ComponentName serviceComponent, ConnectionCallback callback, Bundle rootHints)
        {
            this.context = context ?? throw new Java.Lang.IllegalArgumentException("context must not be null");
            ServiceComponent = serviceComponent ?? throw new Java.Lang.IllegalArgumentException("service component must not be null");
            this.callback = callback ?? throw new Java.Lang.IllegalArgumentException("connection callback must not be null");
            this.rootHints = rootHints;
            ClientPackageName = context.PackageName;
            ClientUid = Android.OS.Process.MyUid();
        }

        /// <summary>Host side: who the service sees connecting (an outside client for `browse`).</summary>
        public string ClientPackageName { get; set; }
        public int ClientUid { get; set; }

        public ComponentName ServiceComponent { get; }
        public bool IsConnected => state == ConnectionState.Connected;
        public string Root => IsConnected ? root : throw new Java.Lang.IllegalStateException("getRoot() called while not connected");
        public Bundle Extras => IsConnected ? extras : throw new Java.Lang.IllegalStateException("getExtras() called while not connected");
        public MediaSessionCompat.Token SessionToken =>
            IsConnected ? sessionToken : throw new Java.Lang.IllegalStateException("getSessionToken() called while not connected");

        public void Connect()
        {
            if (state != ConnectionState.Disconnected && state != ConnectionState.Suspended)
                throw new Java.Lang.IllegalStateException($"connect() called while neither disconnecting nor disconnected (state={state})");
            state = ConnectionState.Connecting;
            handler.Post(() =>
            {
                if (state != ConnectionState.Connecting)
                    return;
                var intent = new Intent(AndroidX.Media.MediaBrowserServiceCompat.ServiceInterface);
                intent.SetComponent(ServiceComponent);
                connection = new Connection(this);
                bool bound;
                try
                {
                    bound = context.BindService(intent, connection, Bind.AutoCreate);
                }
                catch (Exception)
                {
                    bound = false;
                }
                if (!bound)
                    Fail();
            });
        }

        public void Disconnect()
        {
            state = ConnectionState.Disconnected;
            Close();
        }

        public void Subscribe(string parentId, SubscriptionCallback callback) => Subscribe(parentId, null, callback);

        public void Subscribe(string parentId, Bundle options, SubscriptionCallback callback)
        {
            if (string.IsNullOrEmpty(parentId))
                throw new Java.Lang.IllegalArgumentException("parentId is empty");
            if (callback == null)
                throw new Java.Lang.IllegalArgumentException("callback is null");
            var subscription = (parentId, options, callback);
            lock (subscriptions)
            {
                subscriptions.RemoveAll(s => s.ParentId == parentId && s.Callback == callback);
                subscriptions.Add(subscription);
            }
            if (IsConnected)
                handler.Post(() => Load(subscription));
        }

        /// <summary>
        /// Unlike the AndroidX browser, which throws IllegalArgumentException for an empty
        /// parentId, this stub takes any id, and an id with no subscription simply removes nothing.
        /// </summary>
        public void Unsubscribe(string parentId)
        {
            lock (subscriptions)
                subscriptions.RemoveAll(s => s.ParentId == parentId);
        }

        /// <summary>
        /// There are no argument checks here, while the AndroidX browser throws
        /// IllegalArgumentException for an empty parentId or a null callback.
        /// </summary>
        public void Unsubscribe(string parentId, SubscriptionCallback callback)
        {
            lock (subscriptions)
                subscriptions.RemoveAll(s => s.ParentId == parentId && s.Callback == callback);
        }

        private void OnBound(IBinder binder)
        {
            if (state != ConnectionState.Connecting)
                return;
            service = (binder as AndroidX.Media.MediaBrowserServiceCompat.ServiceBinder)?.Service;
            AndroidX.Media.MediaBrowserServiceCompat.BrowserRoot browserRoot = null;
            try
            {
                browserRoot = service?.OnGetRoot(ClientPackageName, ClientUid, rootHints);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"MediaBrowserCompat: OnGetRoot failed: {e}");
            }
            if (browserRoot == null)
            {
                Fail();
                return;
            }
            root = browserRoot.RootId;
            extras = browserRoot.Extras;
            service.AddBrowser(this);
        }

        /// <summary>Called by the service once it has a session token.</summary>
        internal void Complete(MediaSessionCompat.Token token)
        {
            if (state != ConnectionState.Connecting || token == null)
                return;
            sessionToken = token;
            state = ConnectionState.Connected;
            callback.OnConnected();
            List<(string, Bundle, SubscriptionCallback)> current;
            lock (subscriptions)
                current = subscriptions.ToList();
            foreach (var subscription in current)
                Load(subscription);
        }

        internal void Reload(string parentId)
        {
            List<(string ParentId, Bundle Options, SubscriptionCallback Callback)> current;
            lock (subscriptions)
                current = subscriptions.Where(s => s.ParentId == parentId).ToList();
            foreach (var subscription in current)
                handler.Post(() => Load(subscription));
        }

        private void Load((string ParentId, Bundle Options, SubscriptionCallback Callback) subscription)
        {
            if (!IsConnected)
                return;
            service.LoadChildren(subscription.ParentId, subscription.Options, items => handler.Post(() =>
            {
                bool current;
                lock (subscriptions)
                    current = IsConnected && subscriptions.Contains(subscription);
                if (!current)
                    return;
                if (items == null)
                {
                    if (subscription.Options == null)
                        subscription.Callback.OnError(subscription.ParentId);
                    else
                        subscription.Callback.OnError(subscription.ParentId, subscription.Options);
                }
                else if (subscription.Options == null)
                    subscription.Callback.OnChildrenLoaded(subscription.ParentId, items);
                else
                    subscription.Callback.OnChildrenLoaded(subscription.ParentId, items, subscription.Options);
            }));
        }

        private void Fail()
        {
            Close();
            state = ConnectionState.Disconnected;
            callback.OnConnectionFailed();
        }

        private void Close()
        {
            service?.RemoveBrowser(this);
            service = null;
            if (connection != null)
            {
                try
                {
                    context.UnbindService(connection);
                }
                catch (Exception)
                {
                    // Already unbound.
                }
                connection = null;
            }
            root = null;
            extras = null;
            sessionToken = null;
        }

        private void OnLost()
        {
            if (state == ConnectionState.Disconnected)
                return;
            service?.RemoveBrowser(this);
            service = null;
            state = ConnectionState.Suspended;
            callback.OnConnectionSuspended();
        }

        private sealed class Connection : Java.Lang.Object, IServiceConnection
        {
            private readonly MediaBrowserCompat browser;

            public Connection(MediaBrowserCompat browser) { this.browser = browser; }

            public void OnServiceConnected(ComponentName name, IBinder service) =>
                browser.handler.Post(() => { if (browser.connection == this) browser.OnBound(service); });

            public void OnServiceDisconnected(ComponentName name) =>
                browser.handler.Post(() => { if (browser.connection == this) browser.OnLost(); });
        }

        public partial class ConnectionCallback : Java.Lang.Object
        {
            public virtual void OnConnected() { }
            public virtual void OnConnectionFailed() { }
            public virtual void OnConnectionSuspended() { }
        }

        public abstract partial class SubscriptionCallback : Java.Lang.Object
        {
            public virtual void OnChildrenLoaded(string parentId, IList<MediaItem> children) { }
            public virtual void OnChildrenLoaded(string parentId, IList<MediaItem> children, Bundle options) => OnChildrenLoaded(parentId, children);
            public virtual void OnError(string parentId) { }
            public virtual void OnError(string parentId, Bundle options) => OnError(parentId);
        }

        public partial class MediaItem : Java.Lang.Object
        {
            public const int FlagBrowsable = 1;
            public const int FlagPlayable = 2;

            public MediaItem(MediaDescriptionCompat description, int flags)
            {
                if (description == null)
                    throw new Java.Lang.IllegalArgumentException("description cannot be null");
                if (string.IsNullOrEmpty(description.MediaId))
                    throw new Java.Lang.IllegalArgumentException("description must have a non-empty media id");
                Description = description;
                Flags = flags;
            }

            public MediaDescriptionCompat Description { get; }
            public int Flags { get; }
            public string MediaId => Description.MediaId;
            public bool IsBrowsable => (Flags & FlagBrowsable) != 0;
            public bool IsPlayable => (Flags & FlagPlayable) != 0;

            public override string ToString() => $"MediaItem{{mFlags={Flags}, mDescription={Description}}}";
        }
    }
}

namespace AndroidX.Media
{
    public abstract partial class MediaBrowserServiceCompat : Service
    {
        public const string ServiceInterface = "android.media.browse.MediaBrowserService";

        private readonly List<MediaBrowserCompat> browsers = new List<MediaBrowserCompat>();
        private MediaSessionCompat.Token sessionToken;

        /// <summary>Setting it completes the connections waiting for it.</summary>
        public MediaSessionCompat.Token SessionToken
        {
            get => sessionToken;
            set
            {
                if (value == null)
                    throw new Java.Lang.IllegalArgumentException("Session token may not be null");
                if (sessionToken != null)
                    throw new Java.Lang.IllegalStateException("The session token has already been set");
                sessionToken = value;
                foreach (var browser in Browsers())
                    browser.Complete(value);
            }
        }

        public override IBinder OnBind(Intent intent) => intent?.Action == ServiceInterface ? new ServiceBinder(this) : null;

        public abstract BrowserRoot OnGetRoot(string clientPackageName, int clientUid, Bundle rootHints);
        public abstract void OnLoadChildren(string parentId, Result result);
        public virtual void OnLoadChildren(string parentId, Result result, Bundle options) => OnLoadChildren(parentId, result);
        public virtual void OnSearch(string query, Bundle extras, Result result) => result.SendResult(null);

        public void NotifyChildrenChanged(string parentId)
        {
            if (string.IsNullOrEmpty(parentId))
                throw new Java.Lang.IllegalArgumentException("parentId cannot be null in notifyChildrenChanged");
            foreach (var browser in Browsers())
                browser.Reload(parentId);
        }

        /// <summary>
        /// The options are ignored, so every subscription to parentId reloads whatever its own
        /// options are; the AndroidX service throws on null options and reloads only subscriptions
        /// whose options match the given ones.
        /// </summary>
        public void NotifyChildrenChanged(string parentId, Bundle options) => NotifyChildrenChanged(parentId);

        private List<MediaBrowserCompat> Browsers()
        {
            lock (browsers)
                return browsers.ToList();
        }

        internal void AddBrowser(MediaBrowserCompat browser)
        {
            lock (browsers)
                browsers.Add(browser);
            if (sessionToken != null)
                browser.Complete(sessionToken);
        }

        internal void RemoveBrowser(MediaBrowserCompat browser)
        {
            lock (browsers)
                browsers.Remove(browser);
        }

        internal void LoadChildren(string parentId, Bundle options, Action<IList<MediaBrowserCompat.MediaItem>> deliver)
        {
            // The whole child list is delivered as sent, whereas the AndroidX service cuts out the
            // page named by the page and page-size options before sending it to the browser.
            var result = new Result(parentId, value => deliver(value == null
                ? null
                : (value as IEnumerable)?.OfType<MediaBrowserCompat.MediaItem>().ToList() ?? new List<MediaBrowserCompat.MediaItem>()));
            if (options == null)
                OnLoadChildren(parentId, result);
            else
                OnLoadChildren(parentId, result, options);
            if (!result.IsDetached && !result.IsDone)
                throw new Java.Lang.IllegalStateException($"onLoadChildren must call detach() or sendResult() before returning for package={PackageName} id={parentId}");
        }

        internal sealed class ServiceBinder : Binder
        {
            public ServiceBinder(MediaBrowserServiceCompat service) { Service = service; }
            public MediaBrowserServiceCompat Service { get; }
        }

        public sealed partial class BrowserRoot : Java.Lang.Object
        {
            public BrowserRoot(string rootId, Bundle extras)
            {
                RootId = rootId ?? throw new Java.Lang.IllegalArgumentException("The root id in BrowserRoot cannot be null. Use null for BrowserRoot instead");
                Extras = extras;
            }

            public string RootId { get; }
            public Bundle Extras { get; }
        }

        /// <summary>The children (a list of MediaItem) sent now or, after Detach, later from any thread.</summary>
        public partial class Result : Java.Lang.Object
        {
            private readonly object debug;
            private readonly Action<Java.Lang.Object> send;

            internal Result(object debug, Action<Java.Lang.Object> send)
            {
                this.debug = debug;
                this.send = send;
            }

            internal bool IsDetached { get; private set; }
            internal bool IsDone { get; private set; }

            public void Detach()
            {
                if (IsDetached)
                    throw new Java.Lang.IllegalStateException($"detach() called when detach() had already been called for: {debug}");
                if (IsDone)
                    throw new Java.Lang.IllegalStateException($"detach() called when sendResult() had already been called for: {debug}");
                IsDetached = true;
            }

            /// <summary>
            /// This stub has no SendError or SendProgressUpdate, which the AndroidX Result also
            /// offers.
            /// </summary>
            public void SendResult(Java.Lang.Object result)
            {
                if (IsDone)
                    throw new Java.Lang.IllegalStateException($"sendResult() called when either sendResult() or sendError() had already been called for: {debug}");
                IsDone = true;
                send(result);
            }
        }
    }
}

namespace AndroidX.Media.App
{
    public partial class NotificationCompat : Java.Lang.Object
    {
        public partial class MediaStyle : global::AndroidX.Core.App.NotificationCompat.Style
        {
            /// <summary>
            /// The MediaStyle setters only store their values and nothing in this stub reads them,
            /// so no media notification layout, compact actions or session link comes of them as it
            /// does with the AndroidX style.
            /// </summary>
            private MediaSessionCompat.Token token;
            private int[] actionsInCompactView = Array.Empty<int>();
            private bool showCancelButton;
            private PendingIntent cancelButtonIntent;

            public MediaStyle() { }

            public MediaStyle SetMediaSession(MediaSessionCompat.Token token)
            {
                this.token = token;
                return this;
            }

            public MediaStyle SetShowActionsInCompactView(params int[] actions)
            {
                actionsInCompactView = actions ?? Array.Empty<int>();
                return this;
            }

            public MediaStyle SetShowCancelButton(bool show)
            {
                showCancelButton = show;
                return this;
            }

            public MediaStyle SetCancelButtonIntent(PendingIntent pendingIntent)
            {
                cancelButtonIntent = pendingIntent;
                return this;
            }
        }
    }
}
