// Stand-in for the Android framework (Mono.Android): the non-UI part of Android.App. Application
// is the running app (its folders live under DataDirectory, a host setting), Service runs its
// lifecycle through Context's service calls, PendingIntent keeps its intent and kind and Send()
// does it, and NotificationManager records the posted notifications for the host to print.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.Content;
using Android.Content.PM;
using Android.OS;

namespace Android.App
{
    public partial class Application
    {
        private static Application current;

        /// <summary>Host setting: the app's data folder (files/, cache/, databases/, shared_prefs/, external/).</summary>
        public static string DataDirectory { get; set; } = Path.Combine(Path.GetTempPath(), "android-data");

        /// <summary>Host setting: the folder of a removable SD card, or null for none.</summary>
        public static string RemovableStorageDirectory { get; set; }

        /// <summary>The running application.</summary>
        public static Context Context => current;

        public virtual void OnCreate() { }
        public virtual void OnTerminate() { }
        public virtual void OnLowMemory() { }
        public virtual void OnTrimMemory(TrimMemory level) { }
        public virtual void OnConfigurationChanged(Android.Content.Res.Configuration newConfig) { }
    }

    public enum TrimMemory
    {
        RunningModerate = 5, RunningLow = 10, RunningCritical = 15, UiHidden = 20, Background = 40, Moderate = 60, Complete = 80
    }

    #region Services

    public enum StartCommandResult { StickyCompatibility = 0, Sticky = 1, NotSticky = 2, RedeliverIntent = 3, ContinuationMask = 15 }

    [Flags]
    public enum StartCommandFlags { Redelivery = 1, Retry = 2 }

    public enum StopForegroundFlags { Legacy = 0, Remove = 1, Detach = 2 }

    public partial class Service
    {
        private int foregroundId;

        public Application Application => (Application)Application.Context;

        /// <summary>The running instance of a service class, or null (for in-process clients such as media browsers).</summary>
        public static Service GetRunning(Type type) => ServiceRecord.Find(type);

        /// <summary>Host side: the user swipes the app's task away; each started service hears OnTaskRemoved.</summary>
        public static void RemoveTask(Intent rootIntent) => ServiceRecord.RemoveTask(rootIntent);

        public virtual void OnCreate() { }
        public virtual StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId) => StartCommandResult.Sticky;
        public abstract IBinder OnBind(Intent intent);
        public virtual bool OnUnbind(Intent intent) => false;
        public virtual void OnRebind(Intent intent) { }
        public virtual void OnDestroy() { }
        public virtual void OnTaskRemoved(Intent rootIntent) { }
        public virtual void OnLowMemory() { }
        public virtual void OnTrimMemory(TrimMemory level) { }
        public virtual void OnConfigurationChanged(Android.Content.Res.Configuration newConfig) { }

        /// <summary>Whether StartForeground holds the service in the foreground now.</summary>
        public bool IsForeground => foregroundId != 0;

        public void StartForeground(int id, Notification notification)
        {
            if (id == 0) throw new Java.Lang.IllegalArgumentException("Notification ID cannot be 0");
            foregroundId = id;
            NotificationManager.Instance.Notify(id, notification);
        }

        /// <summary>
        /// The foreground service type is ignored in this stub. Android 14 and later check it
        /// against the types the manifest declares for the service, and throw when it is not among
        /// them.
        /// </summary>
        public void StartForeground(int id, Notification notification, ForegroundService foregroundServiceType) => StartForeground(id, notification);

        /// <summary>
        /// Here false becomes Detach, and StopForeground then clears foregroundId, so Destroyed no
        /// longer cancels the notification. Android's stopForeground(false) uses the legacy mode
        /// instead, where the notification goes when the service is destroyed.
        /// </summary>
        public void StopForeground(bool removeNotification) =>
            StopForeground(removeNotification ? StopForegroundFlags.Remove : StopForegroundFlags.Detach);

        public void StopForeground(StopForegroundFlags flags)
        {
            if (foregroundId != 0 && flags == StopForegroundFlags.Remove)
                NotificationManager.Instance.Cancel(foregroundId);
            foregroundId = 0;
        }

        public void StopSelf() => ServiceRecord.StopSelf(this, -1);
        public void StopSelf(int startId) => ServiceRecord.StopSelf(this, startId);
        public bool StopSelfResult(int startId) => ServiceRecord.StopSelf(this, startId);

        /// <summary>The system's end of the service: OnDestroy, and the foreground notification goes.</summary>
        internal void Destroyed()
        {
            StopForeground(StopForegroundFlags.Remove);
            OnDestroy();
        }
    }

    public partial class ServiceStartNotAllowedException : Java.Lang.IllegalStateException
    {
        public ServiceStartNotAllowedException(string message) : base(message) { }
    }

    public sealed partial class ForegroundServiceStartNotAllowedException : ServiceStartNotAllowedException
    {
        public ForegroundServiceStartNotAllowedException(string message) : base(message) { }
    }

    #endregion

    #region PendingIntent

    [Flags]
    public enum PendingIntentFlags
    {
        AllowUnsafeImplicitIntent = 16777216, Mutable = 33554432, Immutable = 67108864, UpdateCurrent = 134217728,
        CancelCurrent = 268435456, NoCreate = 536870912, OneShot = 1073741824
    }

    public sealed partial class PendingIntent : Java.Lang.Object, IParcelable
    {
        public enum Kinds { Activity, Service, ForegroundService, Broadcast }

        public partial class CanceledException : Android.Util.AndroidException
        {
            public CanceledException() { }
            public CanceledException(string message) : base(message) { }
        }

        private bool canceled;

        private PendingIntent(Context context, int requestCode, Intent intent, PendingIntentFlags flags, Kinds kind)
        {
            Context = context;
            RequestCode = requestCode;
            Intent = new Intent(intent);
            Flags = flags;
            Kind = kind;
        }

        public Context Context { get; }
        public int RequestCode { get; }
        /// <summary>The intent the PendingIntent sends.</summary>
        public Intent Intent { get; }
        public PendingIntentFlags Flags { get; }
        public Kinds Kind { get; }
        public string CreatorPackage => Context?.PackageName;
        public bool IsActivity => Kind == Kinds.Activity;
        public bool IsBroadcast => Kind == Kinds.Broadcast;
        public bool IsService => Kind == Kinds.Service;
        public bool IsForegroundService => Kind == Kinds.ForegroundService;

        /// <summary>
        /// Each factory makes a new object and ignores NoCreate, UpdateCurrent and CancelCurrent,
        /// so Cancel and OneShot affect only this object. On Android, an equal request code and
        /// intent (compared by filterEquals) give back the same PendingIntent, and NoCreate gives
        /// null when none exists.
        /// </summary>
        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags) =>
            new PendingIntent(context, requestCode, intent, flags, Kinds.Activity);
        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags, Bundle options) =>
            GetActivity(context, requestCode, intent, flags);
        public static PendingIntent GetService(Context context, int requestCode, Intent intent, PendingIntentFlags flags) =>
            new PendingIntent(context, requestCode, intent, flags, Kinds.Service);
        public static PendingIntent GetForegroundService(Context context, int requestCode, Intent intent, PendingIntentFlags flags) =>
            new PendingIntent(context, requestCode, intent, flags, Kinds.ForegroundService);
        public static PendingIntent GetBroadcast(Context context, int requestCode, Intent intent, PendingIntentFlags flags) =>
            new PendingIntent(context, requestCode, intent, flags, Kinds.Broadcast);

        public void Cancel() => canceled = true;

        public void Send() => Send(null, Result.Canceled, null);
        public void Send(int code) => Send(null, (Result)code, null);

        /// <summary>Does what the PendingIntent stands for; a mutable one takes the fill-in intent's extras.</summary>
        public void Send(Context context, Result code, Intent intent)
        {
            if (canceled) throw new CanceledException();
            var send = new Intent(Intent);
            if (intent != null && Flags.HasFlag(PendingIntentFlags.Mutable))
            {
                // Only the fill-in's extras and data are taken here. Android's fill-in also sets
                // the action, type, categories, package and other fields that the stored intent
                // lacks.
                send.PutExtras(intent);
                if (send.Data == null && intent.Data != null) send.SetData(intent.Data);
            }
            var ctx = Context ?? Application.Context;
            switch (Kind)
            {
                case Kinds.Activity: ctx.StartActivity(send.AddFlags(ActivityFlags.NewTask)); break;
                case Kinds.Service: ctx.StartService(send); break;
                case Kinds.ForegroundService: ctx.StartForegroundService(send); break;
                default: ctx.SendBroadcast(send); break;
            }
            if (Flags.HasFlag(PendingIntentFlags.OneShot)) canceled = true;
        }

        public override string ToString() => $"PendingIntent{{{Kind}: {Intent}}}";
    }

    #endregion

    #region Notifications

    public enum NotificationImportance { Unspecified = -1000, None = 0, Min = 1, Low = 2, Default = 3, High = 4, Max = 5 }

    public enum NotificationVisibility { Secret = -1, Private = 0, Public = 1 }

    public enum NotificationPriority { Min = -2, Low = -1, Default = 0, High = 1, Max = 2 }

    [Flags]
    public enum NotificationFlags
    {
        ShowLights = 1, OngoingEvent = 2, Insistent = 4, OnlyAlertOnce = 8, AutoCancel = 16, NoClear = 32,
        ForegroundService = 64, HighPriority = 128, LocalOnly = 256, GroupSummary = 512
    }

    public partial class NotificationChannel : Java.Lang.Object, IParcelable
    {
        public NotificationChannel(string id, string name, NotificationImportance importance)
        {
            Id = id;
            Name = name;
            Importance = importance;
        }
        public NotificationChannel(string id, Java.Lang.ICharSequence name, NotificationImportance importance) : this(id, name?.ToString(), importance) { }

        public string Id { get; }
        public string Name { get; set; }
        public string Description { get; set; }
        public NotificationImportance Importance { get; set; }
        public int LightColor { get; set; }
        public NotificationVisibility LockscreenVisibility { get; set; }
        public bool CanShowBadge { get; private set; } = true;
        public bool ShouldVibrate { get; private set; }
        public bool ShouldShowLights { get; private set; }
        public void SetShowBadge(bool showBadge) => CanShowBadge = showBadge;
        public void EnableVibration(bool vibration) => ShouldVibrate = vibration;
        public void EnableLights(bool lights) => ShouldShowLights = lights;
    }

    /// <summary>A posted notification: what it shows (title, text, progress, actions) and its intents.</summary>
    public partial class Notification : Java.Lang.Object, IParcelable
    {
        public partial class Action : Java.Lang.Object, IParcelable
        {
            public Action(int icon, string title, PendingIntent intent)
            {
                Icon = icon;
                Title = title;
                ActionIntent = intent;
            }
            public int Icon { get; }
            public string Title { get; }
            public PendingIntent ActionIntent { get; }
            public override string ToString() => Title;
        }

        public string ChannelId { get; set; }
        public string Title { get; set; }
        public string Text { get; set; }
        public string SubText { get; set; }
        public string BigText { get; set; }
        public int Icon { get; set; }
        public Android.Graphics.Bitmap LargeIcon { get; set; }
        public int Color { get; set; }
        public long When { get; set; }
        public string Category { get; set; }
        public int Priority { get; set; }
        public NotificationVisibility Visibility { get; set; }
        public NotificationFlags Flags { get; set; }
        public PendingIntent ContentIntent { get; set; }
        public PendingIntent DeleteIntent { get; set; }
        public Action[] Actions { get; set; } = new Action[0];
        /// <summary>The style set on the builder (big text, media...), or null.</summary>
        public Java.Lang.Object Style { get; set; }
        public int ProgressMax { get; set; }
        public int Progress { get; set; }
        public bool ProgressIndeterminate { get; set; }
        public bool HasProgress => ProgressMax > 0 || ProgressIndeterminate;
        public bool Ongoing => Flags.HasFlag(NotificationFlags.OngoingEvent);
        public Bundle Extras { get; set; } = new Bundle();

        public override string ToString() => $"{Title} | {Text}" +
            (HasProgress ? ProgressIndeterminate ? " [progress]" : $" [{Progress}/{ProgressMax}]" : "") +
            (Actions.Length > 0 ? $" [{string.Join(", ", Actions.Select(a => a.Title))}]" : "");
    }

    public partial class NotificationManager : Java.Lang.Object
    {
        internal static readonly NotificationManager Instance = new NotificationManager();

        /// <summary>The notifications shown now, by id (the host prints them and presses their actions).</summary>
        public static readonly ConcurrentDictionary<int, Notification> Posted = new ConcurrentDictionary<int, Notification>();

        private static readonly ConcurrentDictionary<int, string> tags = new ConcurrentDictionary<int, string>();
        private static readonly ConcurrentDictionary<string, NotificationChannel> channels = new ConcurrentDictionary<string, NotificationChannel>();

        public static NotificationManager FromContext(Context context) => Instance;

        /// <summary>Android 13+: nothing shows without the POST_NOTIFICATIONS runtime permission.</summary>
        public bool AreNotificationsEnabled() => PackageManager.IsGranted(Manifest.Permission.PostNotifications);

        public void Notify(int id, Notification notification) => Notify(null, id, notification);

        public void Notify(string tag, int id, Notification notification)
        {
            if (notification == null) throw new Java.Lang.IllegalArgumentException("notification");
            if (!AreNotificationsEnabled()) return;
            // Notifications are kept by id alone here, so a second tag with the same id replaces
            // the first notification, and Cancel with the first tag then does nothing. On Android
            // each tag and id pair is a separate notification.
            Posted[id] = notification;
            tags[id] = tag;
        }

        public void Cancel(int id) => Cancel(null, id);

        public void Cancel(string tag, int id)
        {
            if (tags.TryGetValue(id, out var t) && t != tag) return;
            Posted.TryRemove(id, out _);
            tags.TryRemove(id, out _);
        }

        public void CancelAll()
        {
            Posted.Clear();
            tags.Clear();
        }

        /// <summary>
        /// TryAdd keeps the first channel with an id, so creating it again changes nothing here.
        /// Android updates the existing channel's name and description from the new one.
        /// </summary>
        public void CreateNotificationChannel(NotificationChannel channel) => channels.TryAdd(channel.Id, channel);
        public void CreateNotificationChannels(IList<NotificationChannel> list) { foreach (var c in list) CreateNotificationChannel(c); }
        public NotificationChannel GetNotificationChannel(string channelId) => channelId != null && channels.TryGetValue(channelId, out var c) ? c : null;
        public IList<NotificationChannel> NotificationChannels => channels.Values.ToList();
        public void DeleteNotificationChannel(string channelId) => channels.TryRemove(channelId, out _);
        public NotificationImportance Importance => AreNotificationsEnabled() ? NotificationImportance.Default : NotificationImportance.None;
    }

    #endregion

    #region Manifest attributes

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Assembly)]
    public sealed partial class ApplicationAttribute : Attribute
    {
        public bool AllowBackup { get; set; }
        public bool Debuggable { get; set; }
        public string Icon { get; set; }
        public string Label { get; set; }
        public bool LargeHeap { get; set; }
        public string Name { get; set; }
        public string Theme { get; set; }
        public bool SupportsRtl { get; set; }
        public bool UsesCleartextTraffic { get; set; }
        public bool RequestLegacyExternalStorage { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed partial class ActivityAttribute : Attribute
    {
        public bool AlwaysRetainTaskState { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
        public bool Enabled { get; set; } = true;
        public bool ExcludeFromRecents { get; set; }
        public bool Exported { get; set; }
        public string Icon { get; set; }
        public string Label { get; set; }
        public LaunchMode LaunchMode { get; set; }
        public bool MainLauncher { get; set; }
        public string Name { get; set; }
        public bool NoHistory { get; set; }
        public Type ParentActivity { get; set; }
        public bool ResizeableActivity { get; set; }
        public ScreenOrientation ScreenOrientation { get; set; } = ScreenOrientation.Unspecified;
        public string TaskAffinity { get; set; }
        public string Theme { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed partial class ServiceAttribute : Attribute
    {
        public bool Enabled { get; set; } = true;
        public bool Exported { get; set; }
        public ForegroundService ForegroundServiceType { get; set; }
        public bool IsolatedProcess { get; set; }
        public string Label { get; set; }
        public string Name { get; set; }
        public string Permission { get; set; }
        public string Process { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed partial class BroadcastReceiverAttribute : Attribute
    {
        public bool Enabled { get; set; } = true;
        public bool Exported { get; set; }
        public string Label { get; set; }
        public string Name { get; set; }
        public string Permission { get; set; }
        public string Process { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed partial class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions) { Actions = actions; }
        public string[] Actions { get; }
        public bool AutoVerify { get; set; }
        public string[] Categories { get; set; }
        public string DataHost { get; set; }
        public string DataMimeType { get; set; }
        public string[] DataMimeTypes { get; set; }
        public string DataPath { get; set; }
        public string DataPathPattern { get; set; }
        public string DataPathPrefix { get; set; }
        public string[] DataHosts { get; set; }
        public string[] DataPaths { get; set; }
        public string[] DataPathPatterns { get; set; }
        public string[] DataPathPrefixes { get; set; }
        public string DataScheme { get; set; }
        public string[] DataSchemes { get; set; }
        public string Icon { get; set; }
        public string Label { get; set; }
        public int Priority { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed partial class MetaDataAttribute : Attribute
    {
        public MetaDataAttribute(string name) { Name = name; }
        public string Name { get; }
        public string Resource { get; set; }
        public string Value { get; set; }
    }

    #endregion
}
