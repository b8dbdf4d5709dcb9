// Stand-in for AndroidX Core (Xamarin.AndroidX.Core): ContextCompat and FileProvider over the
// Context stand-in, NotificationCompat building the Notification the host prints, and
// NotificationManagerCompat over NotificationManager.
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.Content.PM;

namespace AndroidX.Core.Content
{
    public partial class ContextCompat : Java.Lang.Object
    {
        public const int ReceiverVisibleToInstantApps = 1;
        public const int ReceiverExported = 2;
        public const int ReceiverNotExported = 4;

        public static Permission CheckSelfPermission(Context context, string permission) => context.CheckSelfPermission(permission);
        public static int GetColor(Context context, int id) => Android.Content.Res.Resources.ColorValue(id);
        public static Android.Graphics.Drawables.Drawable GetDrawable(Context context, int id) => context.GetDrawable(id);
        public static void StartForegroundService(Context context, Intent intent) => context.StartForegroundService(intent);
        public static Java.IO.File[] GetExternalFilesDirs(Context context, string type) => context.GetExternalFilesDirs(type);
        public static Java.IO.File[] GetExternalCacheDirs(Context context) => context.GetExternalCacheDirs();
        public static Intent RegisterReceiver(Context context, BroadcastReceiver receiver, IntentFilter filter, int flags) =>
            context.RegisterReceiver(receiver, filter, (ReceiverFlags)flags);
        public static Java.Lang.Object GetSystemService(Context context, Java.Lang.Class serviceClass) => context.GetSystemService(serviceClass);
    }

    public partial class FileProvider : Android.Content.ContentProvider
    {
        /// <summary>content://authority/absolute/path: the content resolver reads the path back.</summary>
        public static Android.Net.Uri GetUriForFile(Context context, string authority, Java.IO.File file) =>
            new Android.Net.Uri.Builder().Scheme("content").Authority(authority).Path(file.AbsolutePath).Build();
    }
}

namespace Android.Content
{
    public abstract partial class ContentProvider : Java.Lang.Object { }
}

namespace AndroidX.Core.App
{
    public partial class NotificationCompat : Java.Lang.Object
    {
        public const int PriorityMin = -2;
        public const int PriorityLow = -1;
        public const int PriorityDefault = 0;
        public const int PriorityHigh = 1;
        public const int PriorityMax = 2;
        public const int VisibilitySecret = -1;
        public const int VisibilityPrivate = 0;
        public const int VisibilityPublic = 1;
        public const int ForegroundServiceDefault = 0;
        public const int ForegroundServiceImmediate = 1;
        public const int ForegroundServiceDeferred = 2;
        public const string CategoryProgress = "progress";
        public const string CategoryService = "service";
        public const string CategoryTransport = "transport";
        public const string CategoryStatus = "status";
        public const string ExtraTitle = "android.title";
        public const string ExtraText = "android.text";
        public const string ExtraSubText = "android.subText";
        public const string ExtraBigText = "android.bigText";

        public partial class Action : Java.Lang.Object
        {
            public Action(int icon, string title, PendingIntent intent)
            {
                Icon = icon;
                Title = title;
                ActionIntent = intent;
            }
            public Action(int icon, Java.Lang.ICharSequence title, PendingIntent intent) : this(icon, title?.ToString(), intent) { }
            public int Icon { get; }
            public string Title { get; }
            public PendingIntent ActionIntent { get; }
        }

        public abstract partial class Style : Java.Lang.Object
        {
            protected Style() { }
            protected Builder MBuilder { get; private set; }
            public void SetBuilder(Builder builder)
            {
                if (MBuilder == builder) return;
                MBuilder = builder;
                builder?.SetStyle(this);
            }
            public Notification Build() => MBuilder?.Build();
            /// <summary>What the style adds to the notification it is built into.</summary>
            protected internal virtual void Apply(Notification notification) { }
        }

        public partial class BigTextStyle : Style
        {
            private string bigText, title, summary;
            public BigTextStyle() { }
            public BigTextStyle(Builder builder) { SetBuilder(builder); }
            public BigTextStyle BigText(string cs) { bigText = cs; return this; }
            public BigTextStyle SetBigContentTitle(string title) { this.title = title; return this; }
            public BigTextStyle SetSummaryText(string cs) { summary = cs; return this; }
            protected internal override void Apply(Notification n)
            {
                n.BigText = bigText;
                if (title != null) n.Extras.PutString("android.title.big", title);
                if (summary != null) n.Extras.PutString("android.summaryText", summary);
            }
        }

        public partial class Builder : Java.Lang.Object
        {
            private readonly Context context;
            private readonly List<Notification.Action> actions = new List<Notification.Action>();
            private string channelId, title, text, subText, category;
            private int icon, color, priority, progressMax, progress, visibility;
            private bool indeterminate, showWhen = true;
            private long when = Java.Lang.JavaSystem.CurrentTimeMillis();
            private NotificationFlags flags;
            private PendingIntent contentIntent, deleteIntent;
            private Style style;
            private Android.Graphics.Bitmap largeIcon;

            public Builder(Context context, string channelId)
            {
                this.context = context;
                this.channelId = channelId;
            }
            public Builder(Context context) : this(context, null) { }

            public Builder SetContentTitle(string title) { this.title = title; return this; }
            public Builder SetContentTitle(Java.Lang.ICharSequence title) => SetContentTitle(title?.ToString());
            public Builder SetContentText(string text) { this.text = text; return this; }
            public Builder SetContentText(Java.Lang.ICharSequence text) => SetContentText(text?.ToString());
            public Builder SetSubText(string text) { subText = text; return this; }
            public Builder SetSmallIcon(int icon) { this.icon = icon; return this; }
            public Builder SetLargeIcon(Android.Graphics.Bitmap icon) { largeIcon = icon; return this; }
            public Builder SetColor(int argb) { color = argb; return this; }
            public Builder SetPriority(int pri) { priority = pri; return this; }
            public Builder SetVisibility(int visibility) { this.visibility = visibility; return this; }
            public Builder SetCategory(string category) { this.category = category; return this; }
            public Builder SetChannelId(string channelId) { this.channelId = channelId; return this; }
            public Builder SetWhen(long when) { this.when = when; return this; }
            public Builder SetShowWhen(bool show) { showWhen = show; return this; }
            public Builder SetProgress(int max, int progress, bool indeterminate)
            {
                progressMax = max;
                this.progress = progress;
                this.indeterminate = indeterminate;
                return this;
            }
            private Builder Flag(NotificationFlags flag, bool on) { flags = on ? flags | flag : flags & ~flag; return this; }
            public Builder SetOngoing(bool ongoing) => Flag(NotificationFlags.OngoingEvent, ongoing);
            public Builder SetOnlyAlertOnce(bool onlyAlertOnce) => Flag(NotificationFlags.OnlyAlertOnce, onlyAlertOnce);
            public Builder SetAutoCancel(bool autoCancel) => Flag(NotificationFlags.AutoCancel, autoCancel);
            /// <summary>
            /// The flag is ignored and nothing is recorded in this stub, unlike AndroidX, where it
            /// marks the notification as silent.
            /// </summary>
            public Builder SetSilent(bool silent) => this;
            /// <summary>
            /// The behavior is ignored in this stub; AndroidX stores it to decide whether the
            /// foreground service notification is shown at once or deferred.
            /// </summary>
            public Builder SetForegroundServiceBehavior(int behavior) => this;
            public Builder SetContentIntent(PendingIntent intent) { contentIntent = intent; return this; }
            public Builder SetDeleteIntent(PendingIntent intent) { deleteIntent = intent; return this; }
            public Builder SetStyle(Style style)
            {
                if (this.style == style) return this;
                this.style = style;
                style?.SetBuilder(this);
                return this;
            }
            public Builder AddAction(Action action)
            {
                if (action != null) actions.Add(new Notification.Action(action.Icon, action.Title, action.ActionIntent));
                return this;
            }
            public Builder AddAction(int icon, string title, PendingIntent intent) => AddAction(new Action(icon, title, intent));
            public Builder ClearActions() { actions.Clear(); return this; }

            public Notification Build()
            {
                // SetShowWhen(false) makes When 0 here, whereas the AndroidX builder keeps the
                // timestamp and only hides it.
                var n = new Notification
                {
                    ChannelId = channelId, Title = title, Text = text, SubText = subText, Icon = icon, Color = color,
                    Priority = priority, Visibility = (NotificationVisibility)visibility, Category = category,
                    When = showWhen ? when : 0, Flags = flags, ContentIntent = contentIntent, DeleteIntent = deleteIntent,
                    Actions = actions.ToArray(), Style = style, LargeIcon = largeIcon, ProgressMax = progressMax, Progress = progress,
                    ProgressIndeterminate = indeterminate
                };
                if (title != null) n.Extras.PutString(ExtraTitle, title);
                if (text != null) n.Extras.PutString(ExtraText, text);
                if (subText != null) n.Extras.PutString(ExtraSubText, subText);
                style?.Apply(n);
                if (n.BigText != null) n.Extras.PutString(ExtraBigText, n.BigText);
                return n;
            }
        }
    }

    public partial class NotificationManagerCompat : Java.Lang.Object
    {
        private static readonly NotificationManagerCompat Instance = new NotificationManagerCompat();
        private static NotificationManager Manager => NotificationManager.FromContext(null);

        /// <summary>
        /// Here the context is ignored and every caller gets one shared instance over
        /// NotificationManager.FromContext(null); AndroidX returns a new NotificationManagerCompat
        /// bound to the given context.
        /// </summary>
        public static NotificationManagerCompat From(Context context) => Instance;

        public bool AreNotificationsEnabled() => Manager.AreNotificationsEnabled();
        public void Notify(int id, Notification notification) => Manager.Notify(id, notification);
        public void Notify(string tag, int id, Notification notification) => Manager.Notify(tag, id, notification);
        public void Cancel(int id) => Manager.Cancel(id);
        public void Cancel(string tag, int id) => Manager.Cancel(tag, id);
        public void CancelAll() => Manager.CancelAll();
        public void CreateNotificationChannel(NotificationChannel channel) => Manager.CreateNotificationChannel(channel);
        public NotificationChannel GetNotificationChannel(string channelId) => Manager.GetNotificationChannel(channelId);
    }
}
