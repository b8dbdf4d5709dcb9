// Stand-in for the Android framework (Mono.Android): Android.Content. Context keeps the app's
// folders under Application.DataDirectory, answers system services, runs services and delivers
// broadcasts on the main looper; Intent is a dictionary of extras; SharedPreferences are saved
// as JSON files under shared_prefs/; ContentResolver reads file://, content:// (the path) and
// android.resource:// uris.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Android.App;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;

namespace Android.Content
{
    public abstract partial class Context
    {
        public const string ActivityService = "activity";
        public const string AlarmService = "alarm";
        public const string AudioService = "audio";
        public const string ClipboardService = "clipboard";
        public const string ConnectivityService = "connectivity";
        public const string DownloadService = "download";
        public const string InputMethodService = "input_method";
        public const string KeyguardService = "keyguard";
        public const string LayoutInflaterService = "layout_inflater";
        public const string NotificationService = "notification";
        public const string PowerService = "power";
        public const string SensorService = "sensor";
        public const string StorageService = "storage";
        public const string TelephonyService = "phone";
        public const string UiModeService = "uimode";
        public const string VibratorService = "vibrator";
        public const string WindowService = "window";

        /// <summary>
        /// System services by name; other parts of the stand-in add theirs (audio, sensor, window...).
        /// A factory may return one shared instance.
        /// </summary>
        public static readonly Dictionary<string, Func<Context, Java.Lang.Object>> SystemServiceFactories =
            new Dictionary<string, Func<Context, Java.Lang.Object>>
            {
                [NotificationService] = c => NotificationManager.Instance,
                [PowerService] = c => PowerManagerInstance,
                [VibratorService] = c => VibratorInstance,
            };

        private static readonly PowerManager PowerManagerInstance = new PowerManager();
        private static readonly Vibrator VibratorInstance = new Vibrator();

        public const string PackageNameValue = "com.ixroza.android";

        public virtual string PackageName => PackageNameValue;
        public virtual Context ApplicationContext => Application.Context;
        public virtual PackageManager PackageManager => PackageManager.Instance;
        public virtual ContentResolver ContentResolver => ContentResolver.Instance;
        public virtual Resources Resources => Resources.Instance;
        public virtual Looper MainLooper => Looper.MainLooper;

        public virtual Java.Lang.Object GetSystemService(string name) =>
            name != null && SystemServiceFactories.TryGetValue(name, out var factory) ? factory(this) : null;

        public Java.Lang.Object GetSystemService(Java.Lang.Class serviceClass)
        {
            foreach (var name in SystemServiceFactories.Keys.ToList())
                if (GetSystemService(name) is Java.Lang.Object service && serviceClass.Type.IsInstanceOfType(service))
                    return service;
            return null;
        }

        #region Resources

        public string GetString(int resId) => Resources.GetString(resId);
        public string GetString(int resId, params Java.Lang.Object[] formatArgs) => Resources.GetString(resId, formatArgs);
        public string GetText(int resId) => Resources.GetText(resId);
        public Java.Lang.ICharSequence GetTextFormatted(int resId) => new Java.Lang.String(Resources.GetText(resId));
        public Android.Graphics.Color GetColor(int id) => new Android.Graphics.Color(Resources.ColorValue(id));

        /// <summary>An image resource as a bitmap drawable; anything else (shapes, selectors) as a plain drawable.</summary>
        public Android.Graphics.Drawables.Drawable GetDrawable(int id)
        {
            using var stream = ResourceTable.OpenFile(id);
            if (stream == null && ResourceTable.Value(id) is System.Xml.Linq.XElement e && e.Name.LocalName == "color")
                return new Android.Graphics.Drawables.ColorDrawable(new Android.Graphics.Color(Resources.ParseColor(Resources.Text(e))));
            if (stream == null) throw new NotFoundException($"Resource ID #0x{id:x}");
            // A file that does not decode as a bitmap, such as shape, vector or selector XML,
            // gives an empty ColorDrawable here. Android inflates such a file into the matching
            // drawable class.
            return Android.Graphics.BitmapFactory.DecodeStream(stream) is Android.Graphics.Bitmap b
                ? new Android.Graphics.Drawables.BitmapDrawable(Resources, b)
                : new Android.Graphics.Drawables.ColorDrawable();
        }

        #endregion

        #region Folders

        private static Java.IO.File Dir(params string[] parts)
        {
            var path = Path.Combine(new[] { Application.DataDirectory }.Concat(parts).ToArray());
            Directory.CreateDirectory(path);
            return new Java.IO.File(path);
        }

        private static readonly string[] AppExternal = { "external", "Android", "data", PackageNameValue };

        public virtual Java.IO.File DataDir => Dir();
        public virtual Java.IO.File FilesDir => Dir("files");
        public virtual Java.IO.File CacheDir => Dir("cache");
        public virtual Java.IO.File NoBackupFilesDir => Dir("no_backup");
        public virtual Java.IO.File CodeCacheDir => Dir("code_cache");
        public virtual Java.IO.File ExternalCacheDir => Dir(AppExternal.Append("cache").ToArray());
        public virtual Java.IO.File[] GetExternalCacheDirs() => new[] { ExternalCacheDir };

        public virtual Java.IO.File GetExternalFilesDir(string type) =>
            Dir(AppExternal.Append("files").Concat(string.IsNullOrEmpty(type) ? new string[0] : new[] { type }).ToArray());

        /// <summary>The app's external files folder on each volume: shared storage, then the SD card the host set.</summary>
        public virtual Java.IO.File[] GetExternalFilesDirs(string type)
        {
            var dirs = new List<Java.IO.File> { GetExternalFilesDir(type) };
            if (Application.RemovableStorageDirectory != null)
            {
                var path = Path.Combine(new[] { Path.GetFullPath(Application.RemovableStorageDirectory), "Android", "data", PackageNameValue, "files" }
                    .Concat(string.IsNullOrEmpty(type) ? new string[0] : new[] { type }).ToArray());
                Directory.CreateDirectory(path);
                dirs.Add(new Java.IO.File(path));
            }
            return dirs.ToArray();
        }

        public virtual Java.IO.File GetDatabasePath(string name) => new Java.IO.File(Dir("databases"), name);
        public virtual Java.IO.File GetDir(string name, FileCreationMode mode) => Dir("app_" + name);
        public virtual Java.IO.File GetFileStreamPath(string name) => new Java.IO.File(FilesDir, name);

        #endregion

        #region Preferences and permissions

        /// <summary>
        /// The mode is ignored here and the values go to a JSON file. Android stores them as XML
        /// under shared_prefs, and throws SecurityException for the world-readable and
        /// world-writeable modes in apps targeting Android 7 and later.
        /// </summary>
        public virtual ISharedPreferences GetSharedPreferences(string name, FileCreationMode mode) =>
            SharedPreferences.Get(Path.Combine(Application.DataDirectory, "shared_prefs", (name ?? "null") + ".json"));

        public virtual Permission CheckSelfPermission(string permission) =>
            PackageManager.IsGranted(permission) ? Permission.Granted : Permission.Denied;
        public virtual Permission CheckPermission(string permission, int pid, int uid) => CheckSelfPermission(permission);
        public virtual Permission CheckCallingOrSelfPermission(string permission) => CheckSelfPermission(permission);

        /// <summary>Uri grants asked for (package, uri), for the host to see.</summary>
        public static readonly List<(string Package, Android.Net.Uri Uri)> UriGrants = new List<(string, Android.Net.Uri)>();
        public virtual void GrantUriPermission(string toPackage, Android.Net.Uri uri, ActivityFlags modeFlags)
        {
            lock (UriGrants) UriGrants.Add((toPackage, uri));
        }
        public virtual void RevokeUriPermission(Android.Net.Uri uri, ActivityFlags modeFlags)
        {
            lock (UriGrants) UriGrants.RemoveAll(g => Equals(g.Uri, uri));
        }

        #endregion

        #region Activities, services, broadcasts

        public virtual void StartActivity(Intent intent) => ActivityStack.Start(this, intent, -1);
        public virtual void StartActivity(Intent intent, Bundle options) => StartActivity(intent);
        public void StartActivity(Type type) => StartActivity(new Intent(this, type));

        /// <summary>
        /// Android 8 and later throw IllegalStateException when an app in the background starts a
        /// service; this stub starts the service in any state.
        /// </summary>
        public virtual ComponentName StartService(Intent service) => ServiceRecord.Start(service, false);
        /// <summary>
        /// Nothing here checks that the service then calls StartForeground in time. On Android, a
        /// service started this way must do so within the system's time limit, or the app is
        /// stopped with an error.
        /// </summary>
        public virtual ComponentName StartForegroundService(Intent service) => ServiceRecord.Start(service, true);
        public virtual bool StopService(Intent service) => ServiceRecord.Stop(service);
        public virtual bool BindService(Intent service, IServiceConnection conn, Bind flags) => ServiceRecord.BindTo(service, conn, flags);
        public virtual void UnbindService(IServiceConnection conn) => ServiceRecord.Unbind(conn);

        /// <summary>
        /// These overloads always return null, never the current sticky broadcast, and they ignore
        /// the flags, permission and scheduler, so delivery is always on the main looper. Android
        /// returns the last matching sticky intent and runs OnReceive on the given handler.
        /// </summary>
        public virtual Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter) => Broadcasts.Register(this, receiver, filter);
        public virtual Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter, ReceiverFlags flags) => Broadcasts.Register(this, receiver, filter);
        public virtual Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter, string broadcastPermission, Handler scheduler) => Broadcasts.Register(this, receiver, filter);
        public virtual void UnregisterReceiver(BroadcastReceiver receiver) => Broadcasts.Unregister(receiver);
        public virtual void SendBroadcast(Intent intent) => Broadcasts.Send(intent);
        public virtual void SendBroadcast(Intent intent, string receiverPermission) => Broadcasts.Send(intent);

        #endregion
    }

    public partial class ContextWrapper
    {
        private Context baseContext;
        /// <summary>
        /// A wrapper that was never attached falls back to the application here; Android returns
        /// null until AttachBaseContext is called.
        /// </summary>
        public Context BaseContext => baseContext ?? (this is Application ? null : Application.Context);
        protected virtual void AttachBaseContext(Context @base) { baseContext = @base; }
    }

    #region Broadcasts and services (the system's part)

    internal static class Broadcasts
    {
        private sealed class Registration
        {
            public Context Context;
            public BroadcastReceiver Receiver;
            public IntentFilter Filter;
        }

        private static readonly List<Registration> registrations = new List<Registration>();
        private static Handler main;
        internal static Handler Main => main ??= new Handler(Looper.MainLooper);

        public static Intent Register(Context context, BroadcastReceiver receiver, IntentFilter filter)
        {
            if (receiver == null) return null;
            lock (registrations) registrations.Add(new Registration { Context = context, Receiver = receiver, Filter = filter });
            return null;
        }

        public static void Unregister(BroadcastReceiver receiver)
        {
            lock (registrations)
                if (registrations.RemoveAll(r => r.Receiver == receiver) == 0)
                    throw new Java.Lang.IllegalArgumentException("Receiver not registered: " + receiver);
        }

        public static void Send(Intent intent)
        {
            intent = new Intent(intent);
            var type = intent.Component?.Type;
            if (type != null)
            {
                Main.Post(() =>
                {
                    if (Activator.CreateInstance(type) is BroadcastReceiver receiver)
                        receiver.OnReceive(Application.Context, intent);
                });
                return;
            }
            List<Registration> targets;
            lock (registrations) targets = registrations.Where(r => r.Filter != null && r.Filter.Matches(intent)).ToList();
            if (targets.Count == 0) return;
            Main.Post(() =>
            {
                foreach (var r in targets)
                {
                    bool registered;
                    lock (registrations) registered = registrations.Contains(r);
                    if (registered) r.Receiver.OnReceive(r.Context, intent);
                }
            });
        }
    }

    /// <summary>The running services: one instance per class while started or bound. Their lifecycle runs on the main looper.</summary>
    internal sealed class ServiceRecord
    {
        private static readonly Dictionary<Type, ServiceRecord> running = new Dictionary<Type, ServiceRecord>();
        private static readonly Dictionary<IServiceConnection, (Type Type, ComponentName Name)> bindings = new Dictionary<IServiceConnection, (Type, ComponentName)>();

        private Service service;
        private bool started;
        private int lastStartId;
        private IBinder binder;
        private bool bound;
        private readonly List<IServiceConnection> connections = new List<IServiceConnection>();

        private static Handler Main => Broadcasts.Main;

        /// <summary>
        /// Only a component makes an intent explicit here. Android also accepts an intent that
        /// names just a package and resolves it through the service's intent filters.
        /// </summary>
        private static Type Resolve(Intent intent) =>
            intent?.Component?.Type ?? throw new Java.Lang.IllegalArgumentException("Service Intent must be explicit: " + intent);

        /// <summary>On the main thread: the running record of the class, created (OnCreate) when create is set.</summary>
        private static ServiceRecord Obtain(Type type, bool create)
        {
            lock (running)
                if (running.TryGetValue(type, out var existing) || !create) return existing;
            var service = (Service)(type.GetConstructor(Type.EmptyTypes) != null
                ? Activator.CreateInstance(type)
                : Activator.CreateInstance(type, IntPtr.Zero, Android.Runtime.JniHandleOwnership.DoNotTransfer));
            var record = new ServiceRecord { service = service };
            lock (running) running[type] = record;
            service.OnCreate();
            return record;
        }

        /// <summary>The running instance of a service class, or null.</summary>
        public static Service Find(Type type)
        {
            lock (running) return running.TryGetValue(type, out var r) ? r.service : null;
        }

        public static ComponentName Start(Intent intent, bool foreground)
        {
            var type = Resolve(intent);
            intent = new Intent(intent);
            Main.Post(() =>
            {
                var record = Obtain(type, true);
                record.started = true;
                // The flags are always 0 and the returned StartCommandResult is discarded. Android
                // uses that result to decide whether and how to restart the service after its
                // process is killed.
                record.service.OnStartCommand(intent, 0, ++record.lastStartId);
            });
            return intent.Component;
        }

        public static void RemoveTask(Intent rootIntent)
        {
            List<ServiceRecord> started;
            lock (running) started = running.Values.Where(r => r.started).ToList();
            foreach (var record in started)
                record.service.OnTaskRemoved(rootIntent);
        }

        public static bool Stop(Intent intent)
        {
            var type = Resolve(intent);
            if (Find(type) == null) return false;
            Main.Post(() => StopService(type, null, -1));
            return true;
        }

        /// <summary>StopSelf(startId): true when startId is the last start (or -1), and the service then stops.</summary>
        public static bool StopSelf(Service service, int startId)
        {
            lock (running)
                if (!running.TryGetValue(service.GetType(), out var record) || record.service != service ||
                    startId >= 0 && startId != record.lastStartId) return false;
            Main.Post(() => StopService(service.GetType(), service, startId));
            return true;
        }

        private static void StopService(Type type, Service expected, int startId)
        {
            var record = Obtain(type, false);
            if (record == null || expected != null && record.service != expected || startId >= 0 && startId != record.lastStartId) return;
            record.started = false;
            if (record.connections.Count > 0) return;
            lock (running) running.Remove(type);
            record.service.Destroyed();
        }

        public static bool BindTo(Intent intent, IServiceConnection connection, Bind flags)
        {
            var type = Resolve(intent);
            intent = new Intent(intent);
            lock (bindings) bindings[connection] = (type, intent.Component);
            Main.Post(() =>
            {
                lock (bindings)
                    if (!bindings.TryGetValue(connection, out var b) || b.Type != type) return;
                var record = Obtain(type, flags.HasFlag(Bind.AutoCreate));
                // Without AutoCreate and with no running instance, the binding stays recorded but
                // is never connected, even when the service starts later. Android connects it once
                // the service is created.
                if (record == null) return;
                record.connections.Add(connection);
                if (!record.bound)
                {
                    record.bound = true;
                    // OnBind runs once for the whole service, and its binder serves every intent.
                    // Android calls onBind once for each intent that differs by filterEquals.
                    record.binder = record.service.OnBind(intent);
                }
                // A null binder gets no callback here; Android calls onNullBinding on the
                // connection in that case.
                if (record.binder != null)
                    connection.OnServiceConnected(intent.Component, record.binder);
            });
            return true;
        }

        public static void Unbind(IServiceConnection connection)
        {
            Type type;
            lock (bindings)
            {
                if (connection == null || !bindings.TryGetValue(connection, out var b))
                    throw new Java.Lang.IllegalArgumentException("Service not registered: " + connection);
                bindings.Remove(connection);
                type = b.Type;
            }
            Main.Post(() =>
            {
                var record = Obtain(type, false);
                if (record == null || !record.connections.Remove(connection) || record.connections.Count > 0) return;
                // OnUnbind gets a fresh intent naming only the class, not the bound intent. Its
                // result is ignored, so OnRebind never runs. Android passes the original intent
                // and calls onRebind on a later bind when onUnbind returned true.
                record.service.OnUnbind(new Intent(Application.Context, type));
                record.bound = false;
                record.binder = null;
                if (record.started) return;
                lock (running) running.Remove(type);
                record.service.Destroyed();
            });
        }
    }

    #endregion

    public partial interface IServiceConnection : Android.Runtime.IJavaObject
    {
        void OnServiceConnected(ComponentName name, IBinder service);
        void OnServiceDisconnected(ComponentName name);
    }

    [Flags]
    public enum Bind
    {
        AutoCreate = 1, DebugUnbind = 2, NotForeground = 4, AboveClient = 8, AllowOomManagement = 16,
        WaivePriority = 32, Important = 64, AdjustWithActivity = 128, NotPerceptible = 256, IncludeCapabilities = 4096
    }

    [Flags]
    public enum ReceiverFlags { VisibleToInstantApps = 1, Exported = 2, NotExported = 4 }

    [Flags]
    public enum FileCreationMode
    {
        Private = 0, WorldReadable = 1, WorldWriteable = 2, MultiProcess = 4, EnableWriteAheadLogging = 8,
        NoLocalizedCollators = 16, Append = 32768
    }

    [Flags]
    public enum ActivityFlags
    {
        GrantReadUriPermission = 1, GrantWriteUriPermission = 2, FromBackground = 4, DebugLogResolution = 8,
        ExcludeStoppedPackages = 16, IncludeStoppedPackages = 32, GrantPersistableUriPermission = 64,
        GrantPrefixUriPermission = 128, RequireNonBrowser = 1024, RequireDefault = 512, LaunchAdjacent = 4096,
        RetainInRecents = 8192, TaskOnHome = 16384, ClearTask = 32768, NoAnimation = 65536, ReorderToFront = 131072,
        NoUserAction = 262144, NewDocument = 524288, ClearWhenTaskReset = 524288, ResetTaskIfNeeded = 2097152,
        BroughtToFront = 4194304, ExcludeFromRecents = 8388608, PreviousIsTop = 16777216, ForwardResult = 33554432,
        MultipleTask = 134217728, NewTask = 268435456, ReceiverForeground = 268435456, SingleTop = 536870912,
        NoHistory = 1073741824, ClearTop = 67108864
    }

    public partial class ClipData : Java.Lang.Object, IParcelable { }

    public abstract partial class BroadcastReceiver : Java.Lang.Object
    {
        protected BroadcastReceiver() { }
        protected BroadcastReceiver(IntPtr handle, Android.Runtime.JniHandleOwnership transfer) : base(handle, transfer) { }

        public abstract void OnReceive(Context context, Intent intent);

        public int ResultCode { get; set; }
        public string ResultData { get; set; }
        /// <summary>
        /// Every broadcast counts as unordered here: AbortBroadcast and the result fields have no
        /// effect, and GoAsync's Finish does nothing.
        /// </summary>
        public bool IsOrderedBroadcast => false;
        public bool IsInitialStickyBroadcast => false;
        public void AbortBroadcast() { }
        public PendingResult GoAsync() => new PendingResult();

        public partial class PendingResult : Java.Lang.Object
        {
            public void Finish() { }
        }
    }

    public partial class ComponentName : Java.Lang.Object, IParcelable
    {
        public ComponentName(string pkg, string cls)
        {
            PackageName = pkg;
            ClassName = cls;
        }
        public ComponentName(Context pkg, string cls) : this(pkg?.PackageName ?? Context.PackageNameValue, cls) { }
        public ComponentName(Context pkg, Type cls) : this(pkg, cls.FullName) { type = cls; }
        public ComponentName(Context pkg, Java.Lang.Class cls) : this(pkg, cls.Type) { }

        private Type type;
        /// <summary>The CLR type of the component, found from the class name.</summary>
        public Type Type => type ??= Java.Lang.Class.FindType(ClassName);

        public string PackageName { get; }
        public string ClassName { get; }
        public string ShortClassName => ClassName != null && PackageName != null && ClassName.StartsWith(PackageName + ".")
            ? ClassName.Substring(PackageName.Length) : ClassName;
        public string FlattenToString() => PackageName + "/" + ClassName;
        public string FlattenToShortString() => PackageName + "/" + ShortClassName;
        public static ComponentName UnflattenFromString(string str)
        {
            var i = str?.IndexOf('/') ?? -1;
            if (i < 0) return null;
            var cls = str.Substring(i + 1);
            if (cls.StartsWith(".")) cls = str.Substring(0, i) + cls;
            return new ComponentName(str.Substring(0, i), cls);
        }

        public override bool Equals(object obj) => obj is ComponentName c && c.PackageName == PackageName && c.ClassName == ClassName;
        public override int GetHashCode() => (PackageName, ClassName).GetHashCode();
        public override string ToString() => "ComponentInfo{" + FlattenToString() + "}";
    }

    public partial class IntentFilter : Java.Lang.Object, IParcelable
    {
        private readonly List<string> actions = new List<string>();
        private readonly List<string> categories = new List<string>();
        private readonly List<string> schemes = new List<string>();
        private readonly List<string> types = new List<string>();

        public IntentFilter() { }
        public IntentFilter(string action) { AddAction(action); }
        public IntentFilter(string action, string dataType) : this(action) { AddDataType(dataType); }
        public IntentFilter(IntentFilter o)
        {
            actions.AddRange(o.actions); categories.AddRange(o.categories); schemes.AddRange(o.schemes); types.AddRange(o.types);
            Priority = o.Priority;
        }

        public int Priority { get; set; }
        public void AddAction(string action) { if (action != null && !actions.Contains(action)) actions.Add(action); }
        public void AddCategory(string category) { if (!categories.Contains(category)) categories.Add(category); }
        public void AddDataScheme(string scheme) => schemes.Add(scheme);
        public void AddDataType(string type) => types.Add(type);
        public bool HasAction(string action) => actions.Contains(action);
        public bool HasCategory(string category) => categories.Contains(category);
        public int CountActions() => actions.Count;
        public string GetAction(int index) => actions[index];
        public int CountCategories() => categories.Count;
        public string GetCategory(int index) => categories[index];

        /// <summary>Android's match on action, categories, data scheme and type.</summary>
        public bool Matches(Intent intent)
        {
            if (intent.Action == null || !actions.Contains(intent.Action)) return false;
            if (intent.Categories != null && intent.Categories.Any(c => !categories.Contains(c))) return false;
            var scheme = intent.Data?.Scheme;
            var type = intent.Type;
            if (schemes.Count == 0 && types.Count == 0) return scheme == null && type == null;
            if (schemes.Count > 0 && !schemes.Contains(scheme)) return false;
            if (schemes.Count == 0 && scheme != null && scheme != "file" && scheme != "content") return false;
            return types.Count == 0 ? type == null : type != null && types.Any(t => TypeMatches(t, type));
        }

        private static bool TypeMatches(string pattern, string type) =>
            pattern == "*/*" || pattern == type || pattern.EndsWith("/*") && type.StartsWith(pattern.Substring(0, pattern.Length - 1));
    }

    public partial class Intent : Java.Lang.Object, IParcelable
    {
        public const string ActionMain = "android.intent.action.MAIN";
        public const string ActionView = "android.intent.action.VIEW";
        public const string ActionEdit = "android.intent.action.EDIT";
        public const string ActionPick = "android.intent.action.PICK";
        public const string ActionSend = "android.intent.action.SEND";
        public const string ActionSendMultiple = "android.intent.action.SEND_MULTIPLE";
        public const string ActionSendto = "android.intent.action.SENDTO";
        public const string ActionChooser = "android.intent.action.CHOOSER";
        public const string ActionGetContent = "android.intent.action.GET_CONTENT";
        public const string ActionOpenDocument = "android.intent.action.OPEN_DOCUMENT";
        public const string ActionOpenDocumentTree = "android.intent.action.OPEN_DOCUMENT_TREE";
        public const string ActionCreateDocument = "android.intent.action.CREATE_DOCUMENT";
        public const string ActionSearch = "android.intent.action.SEARCH";
        public const string ActionWebSearch = "android.intent.action.WEB_SEARCH";
        public const string ActionMediaButton = "android.intent.action.MEDIA_BUTTON";
        public const string ActionHeadsetPlug = "android.intent.action.HEADSET_PLUG";
        public const string ActionBootCompleted = "android.intent.action.BOOT_COMPLETED";
        public const string ActionScreenOn = "android.intent.action.SCREEN_ON";
        public const string ActionScreenOff = "android.intent.action.SCREEN_OFF";
        public const string ActionMediaMounted = "android.intent.action.MEDIA_MOUNTED";
        public const string ActionMediaScannerScanFile = "android.intent.action.MEDIA_SCANNER_SCAN_FILE";
        public const string CategoryDefault = "android.intent.category.DEFAULT";
        public const string CategoryLauncher = "android.intent.category.LAUNCHER";
        public const string CategoryBrowsable = "android.intent.category.BROWSABLE";
        public const string CategoryOpenable = "android.intent.category.OPENABLE";
        public const string ExtraStream = "android.intent.extra.STREAM";
        public const string ExtraText = "android.intent.extra.TEXT";
        public const string ExtraHtmlText = "android.intent.extra.HTML_TEXT";
        public const string ExtraSubject = "android.intent.extra.SUBJECT";
        public const string ExtraTitle = "android.intent.extra.TITLE";
        public const string ExtraEmail = "android.intent.extra.EMAIL";
        public const string ExtraCc = "android.intent.extra.CC";
        public const string ExtraBcc = "android.intent.extra.BCC";
        public const string ExtraIntent = "android.intent.extra.INTENT";
        public const string ExtraKeyEvent = "android.intent.extra.KEY_EVENT";
        public const string ExtraMimeTypes = "android.intent.extra.MIME_TYPES";
        public const string ExtraAllowMultiple = "android.intent.extra.ALLOW_MULTIPLE";
        public const string ExtraLocalOnly = "android.intent.extra.LOCAL_ONLY";
        public const string ExtraInitialIntents = "android.intent.extra.INITIAL_INTENTS";

        private Bundle extras;
        private List<string> categories;

        public Intent() { }
        public Intent(string action) { Action = action; }
        public Intent(string action, Android.Net.Uri uri) { Action = action; Data = uri; }
        public Intent(Context packageContext, Type type) { Component = new ComponentName(packageContext, type); }
        public Intent(Context packageContext, Java.Lang.Class cls) { Component = new ComponentName(packageContext, cls); }
        public Intent(string action, Android.Net.Uri uri, Context packageContext, Type type) : this(packageContext, type) { Action = action; Data = uri; }
        public Intent(Intent o)
        {
            Action = o.Action; Data = o.Data; Type = o.Type; Component = o.Component; Package = o.Package; Flags = o.Flags;
            if (o.categories != null) categories = new List<string>(o.categories);
            if (o.extras != null) extras = new Bundle(o.extras);
        }

        public string Action { get; set; }
        public Android.Net.Uri Data { get; private set; }
        public string DataString => Data?.ToString();
        public string Type { get; private set; }
        public string Scheme => Data?.Scheme;
        public ComponentName Component { get; private set; }
        public string Package { get; private set; }
        public ActivityFlags Flags { get; set; }
        public ICollection<string> Categories => categories;
        /// <summary>A copy of the extras, or null when there are none.</summary>
        public Bundle Extras => extras == null ? null : new Bundle(extras);
        private Bundle E => extras ??= new Bundle();

        public Intent SetAction(string action) { Action = action; return this; }
        public Intent SetData(Android.Net.Uri data) { Data = data; Type = null; return this; }
        public Intent SetType(string type) { Type = type; Data = null; return this; }
        public Intent SetDataAndType(Android.Net.Uri data, string type) { Data = data; Type = type; return this; }
        public Intent SetComponent(ComponentName component) { Component = component; return this; }
        public Intent SetClass(Context packageContext, Type cls) { Component = new ComponentName(packageContext, cls); return this; }
        public Intent SetClass(Context packageContext, Java.Lang.Class cls) { Component = new ComponentName(packageContext, cls); return this; }
        public Intent SetClassName(Context packageContext, string className) { Component = new ComponentName(packageContext, className); return this; }
        public Intent SetClassName(string packageName, string className) { Component = new ComponentName(packageName, className); return this; }
        public Intent SetPackage(string packageName) { Package = packageName; return this; }
        public Intent SetFlags(ActivityFlags flags) { Flags = flags; return this; }
        public Intent AddFlags(ActivityFlags flags) { Flags |= flags; return this; }
        public Intent AddCategory(string category)
        {
            categories ??= new List<string>();
            if (!categories.Contains(category)) categories.Add(category);
            return this;
        }
        public bool HasCategory(string category) => categories?.Contains(category) == true;
        public void RemoveCategory(string category) => categories?.Remove(category);

        public static Intent CreateChooser(Intent target, string title)
        {
            var chooser = new Intent(ActionChooser).PutExtra(ExtraIntent, target);
            if (title != null) chooser.PutExtra(ExtraTitle, title);
            chooser.Flags = target.Flags & (ActivityFlags.GrantReadUriPermission | ActivityFlags.GrantWriteUriPermission);
            return chooser;
        }
        public static Intent CreateChooser(Intent target, Java.Lang.ICharSequence title) => CreateChooser(target, title?.ToString());

        private Intent Put(string name, object value) { E.Set(name, value); return this; }

        public Intent PutExtra(string name, string value) => Put(name, value);
        public Intent PutExtra(string name, int value) => Put(name, value);
        public Intent PutExtra(string name, long value) => Put(name, value);
        public Intent PutExtra(string name, float value) => Put(name, value);
        public Intent PutExtra(string name, double value) => Put(name, value);
        public Intent PutExtra(string name, bool value) => Put(name, value);
        public Intent PutExtra(string name, string[] value) => Put(name, value);
        public Intent PutExtra(string name, int[] value) => Put(name, value);
        public Intent PutExtra(string name, long[] value) => Put(name, value);
        public Intent PutExtra(string name, float[] value) => Put(name, value);
        public Intent PutExtra(string name, bool[] value) => Put(name, value);
        public Intent PutExtra(string name, byte[] value) => Put(name, value);
        public Intent PutExtra(string name, Bundle value) => Put(name, value);
        public Intent PutExtra(string name, IParcelable value) => Put(name, value);
        public Intent PutExtra(string name, IParcelable[] value) => Put(name, value);
        public Intent PutExtra(string name, Java.IO.ISerializable value) => Put(name, value);
        public Intent PutExtra(string name, Java.Lang.ICharSequence value) => Put(name, value?.ToString());
        public Intent PutExtras(Bundle extras) { E.PutAll(extras); return this; }
        public Intent PutExtras(Intent src) { if (src.extras != null) E.PutAll(src.extras); return this; }
        public Intent ReplaceExtras(Bundle extras) { this.extras = extras == null ? null : new Bundle(extras); return this; }
        public Intent PutParcelableArrayListExtra(string name, IList<IParcelable> value) => Put(name, value?.ToList());
        public Intent PutStringArrayListExtra(string name, IList<string> value) => Put(name, value?.ToList());
        public void RemoveExtra(string name) => extras?.Remove(name);

        public bool HasExtra(string name) => extras?.ContainsKey(name) == true;
        public string GetStringExtra(string name) => extras?.GetString(name);
        public int GetIntExtra(string name, int defaultValue) => extras == null ? defaultValue : extras.GetInt(name, defaultValue);
        public long GetLongExtra(string name, long defaultValue) => extras == null ? defaultValue : extras.GetLong(name, defaultValue);
        public float GetFloatExtra(string name, float defaultValue) => extras == null ? defaultValue : extras.GetFloat(name, defaultValue);
        public double GetDoubleExtra(string name, double defaultValue) => extras == null ? defaultValue : extras.GetDouble(name, defaultValue);
        public bool GetBooleanExtra(string name, bool defaultValue) => extras == null ? defaultValue : extras.GetBoolean(name, defaultValue);
        public string[] GetStringArrayExtra(string name) => extras?.GetStringArray(name);
        public int[] GetIntArrayExtra(string name) => extras?.GetIntArray(name);
        public long[] GetLongArrayExtra(string name) => extras?.GetLongArray(name);
        public byte[] GetByteArrayExtra(string name) => extras?.GetByteArray(name);
        public Bundle GetBundleExtra(string name) => extras?.GetBundle(name);
        public string GetCharSequenceExtra(string name) => extras?.GetCharSequence(name);
        public Java.Lang.Object GetParcelableExtra(string name) => extras?.GetParcelable(name);
        /// <summary>
        /// The class argument is ignored; Android returns null when the stored value is not of that
        /// class.
        /// </summary>
        public Java.Lang.Object GetParcelableExtra(string name, Java.Lang.Class clazz) => extras?.GetParcelable(name);
        public IParcelable[] GetParcelableArrayExtra(string name) => extras?.GetParcelableArray(name);
        public IList<IParcelable> GetParcelableArrayListExtra(string name) => extras?.GetParcelableArrayList(name);
        public IList<string> GetStringArrayListExtra(string name) => extras?.GetStringArrayList(name);
        public Java.IO.ISerializable GetSerializableExtra(string name) => extras?.GetSerializable(name);

        /// <summary>
        /// Categories are not compared here; Android's filterEquals also requires equal categories.
        /// </summary>
        public bool FilterEquals(Intent other) =>
            other != null && other.Action == Action && Equals(other.Data, Data) && other.Type == Type &&
            Equals(other.Component, Component) && other.Package == Package;

        public override string ToString()
        {
            var parts = new List<string>();
            if (Action != null) parts.Add("act=" + Action);
            if (categories != null) parts.Add("cat=[" + string.Join(",", categories) + "]");
            if (Data != null) parts.Add("dat=" + Data);
            if (Type != null) parts.Add("typ=" + Type);
            if (Flags != 0) parts.Add($"flg=0x{(int)Flags:x}");
            if (Component != null) parts.Add("cmp=" + Component.FlattenToShortString());
            if (extras != null) parts.Add("(has extras)");
            return "Intent { " + string.Join(" ", parts) + " }";
        }
    }

    #region SharedPreferences

    public partial interface ISharedPreferences : Android.Runtime.IJavaObject
    {
        IDictionary<string, object> All { get; }
        bool Contains(string key);
        ISharedPreferencesEditor Edit();
        bool GetBoolean(string key, bool defValue);
        float GetFloat(string key, float defValue);
        int GetInt(string key, int defValue);
        long GetLong(string key, long defValue);
        string GetString(string key, string defValue);
        ICollection<string> GetStringSet(string key, ICollection<string> defValues);
        void RegisterOnSharedPreferenceChangeListener(ISharedPreferencesOnSharedPreferenceChangeListener listener);
        void UnregisterOnSharedPreferenceChangeListener(ISharedPreferencesOnSharedPreferenceChangeListener listener);
    }

    public partial interface ISharedPreferencesEditor : Android.Runtime.IJavaObject
    {
        void Apply();
        ISharedPreferencesEditor Clear();
        bool Commit();
        ISharedPreferencesEditor PutBoolean(string key, bool value);
        ISharedPreferencesEditor PutFloat(string key, float value);
        ISharedPreferencesEditor PutInt(string key, int value);
        ISharedPreferencesEditor PutLong(string key, long value);
        ISharedPreferencesEditor PutString(string key, string value);
        ISharedPreferencesEditor PutStringSet(string key, ICollection<string> values);
        ISharedPreferencesEditor Remove(string key);
    }

    public partial interface ISharedPreferencesOnSharedPreferenceChangeListener : Android.Runtime.IJavaObject
    {
        void OnSharedPreferenceChanged(ISharedPreferences sharedPreferences, string key);
    }

    /// <summary>One instance per file, so every reader sees a write at once; saved as JSON on each commit.</summary>
    internal sealed class SharedPreferences : Java.Lang.Object, ISharedPreferences
    {
        private static readonly Dictionary<string, SharedPreferences> open = new Dictionary<string, SharedPreferences>();

        private readonly string file;
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private readonly List<ISharedPreferencesOnSharedPreferenceChangeListener> listeners = new List<ISharedPreferencesOnSharedPreferenceChangeListener>();

        public static SharedPreferences Get(string file)
        {
            lock (open)
            {
                if (!open.TryGetValue(file, out var prefs))
                    open[file] = prefs = new SharedPreferences(file);
                return prefs;
            }
        }

        private SharedPreferences(string file)
        {
            this.file = file;
            if (!File.Exists(file)) return;
            using var doc = JsonDocument.Parse(File.ReadAllText(file));
            foreach (var p in doc.RootElement.EnumerateObject())
            {
                var type = p.Value[0].GetString();
                var v = p.Value[1];
                values[p.Name] = type switch
                {
                    "string" => v.GetString(),
                    "int" => v.GetInt32(),
                    "long" => v.GetInt64(),
                    "float" => v.GetSingle(),
                    "boolean" => v.GetBoolean(),
                    "set" => new HashSet<string>(v.EnumerateArray().Select(e => e.GetString())),
                    _ => null
                };
            }
        }

        private void Save()
        {
            using var stream = new MemoryStream();
            using (var w = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
            {
                w.WriteStartObject();
                foreach (var e in values)
                {
                    w.WriteStartArray(e.Key);
                    switch (e.Value)
                    {
                        case string s: w.WriteStringValue("string"); w.WriteStringValue(s); break;
                        case int i: w.WriteStringValue("int"); w.WriteNumberValue(i); break;
                        case long l: w.WriteStringValue("long"); w.WriteNumberValue(l); break;
                        case float f: w.WriteStringValue("float"); w.WriteNumberValue(f); break;
                        case bool b: w.WriteStringValue("boolean"); w.WriteBooleanValue(b); break;
                        case HashSet<string> set:
                            w.WriteStringValue("set");
                            w.WriteStartArray();
                            foreach (var item in set) w.WriteStringValue(item);
                            w.WriteEndArray();
                            break;
                    }
                    w.WriteEndArray();
                }
                w.WriteEndObject();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            var temp = file + ".tmp";
            File.WriteAllBytes(temp, stream.ToArray());
            File.Move(temp, file, true);
        }

        private T Typed<T>(string key, T defValue)
        {
            lock (values)
            {
                if (key == null || !values.TryGetValue(key, out var v)) return defValue;
                return v is T t ? t : throw new Java.Lang.ClassCastException($"{v?.GetType().Name} cannot be cast to {typeof(T).Name}");
            }
        }

        public IDictionary<string, object> All
        {
            get { lock (values) return values.ToDictionary(e => e.Key, e => e.Value is HashSet<string> s ? new HashSet<string>(s) : e.Value); }
        }
        public bool Contains(string key) { lock (values) return key != null && values.ContainsKey(key); }
        public bool GetBoolean(string key, bool defValue) => Typed(key, defValue);
        public float GetFloat(string key, float defValue) => Typed(key, defValue);
        public int GetInt(string key, int defValue) => Typed(key, defValue);
        public long GetLong(string key, long defValue) => Typed(key, defValue);
        public string GetString(string key, string defValue) => Typed(key, defValue);
        public ICollection<string> GetStringSet(string key, ICollection<string> defValues) =>
            Typed<HashSet<string>>(key, null) is HashSet<string> s ? new HashSet<string>(s) : defValues;
        public ISharedPreferencesEditor Edit() => new Editor(this);

        public void RegisterOnSharedPreferenceChangeListener(ISharedPreferencesOnSharedPreferenceChangeListener listener)
        {
            // Listeners are held strongly here. Android keeps them in a weak map, so a listener
            // that nothing else references can be collected and then stops hearing changes.
            lock (listeners) if (!listeners.Contains(listener)) listeners.Add(listener);
        }
        public void UnregisterOnSharedPreferenceChangeListener(ISharedPreferencesOnSharedPreferenceChangeListener listener)
        {
            lock (listeners) listeners.Remove(listener);
        }

        private bool Apply(bool clear, Dictionary<string, object> changes)
        {
            var changed = new List<string>();
            lock (values)
            {
                // A clear on its own notifies no listener here; in apps targeting Android 11 and
                // later, Android reports it as one call with a null key.
                if (clear && values.Count > 0) { values.Clear(); }
                foreach (var c in changes)
                {
                    if (c.Value == null) { if (values.Remove(c.Key)) changed.Add(c.Key); }
                    else if (!values.TryGetValue(c.Key, out var old) || !Equals(old, c.Value) || c.Value is HashSet<string>)
                    {
                        // A string set reaches here even when it equals the stored one, so
                        // listeners hear about it. Android skips any value that equals the old
                        // one.
                        values[c.Key] = c.Value;
                        changed.Add(c.Key);
                    }
                }
                try { Save(); } catch (System.Exception e) { Console.Error.WriteLine($"SharedPreferences {file}: {e.Message}"); return false; }
            }
            List<ISharedPreferencesOnSharedPreferenceChangeListener> targets;
            lock (listeners) targets = listeners.ToList();
            if (targets.Count > 0 && changed.Count > 0)
                Broadcasts.Main.Post(() => { foreach (var key in changed) foreach (var l in targets) l.OnSharedPreferenceChanged(this, key); });
            return true;
        }

        private sealed class Editor : Java.Lang.Object, ISharedPreferencesEditor
        {
            private readonly SharedPreferences prefs;
            private readonly Dictionary<string, object> changes = new Dictionary<string, object>();
            private bool clear;

            public Editor(SharedPreferences prefs) { this.prefs = prefs; }

            private ISharedPreferencesEditor Put(string key, object value) { lock (changes) changes[key] = value; return this; }
            public ISharedPreferencesEditor PutBoolean(string key, bool value) => Put(key, value);
            public ISharedPreferencesEditor PutFloat(string key, float value) => Put(key, value);
            public ISharedPreferencesEditor PutInt(string key, int value) => Put(key, value);
            public ISharedPreferencesEditor PutLong(string key, long value) => Put(key, value);
            public ISharedPreferencesEditor PutString(string key, string value) => Put(key, value);
            public ISharedPreferencesEditor PutStringSet(string key, ICollection<string> values) => Put(key, values == null ? null : new HashSet<string>(values));
            public ISharedPreferencesEditor Remove(string key) => Put(key, null);
            public ISharedPreferencesEditor Clear() { clear = true; return this; }
            public bool Commit()
            {
                Dictionary<string, object> copy;
                lock (changes) { copy = new Dictionary<string, object>(changes); changes.Clear(); }
                var c = clear;
                clear = false;
                return prefs.Apply(c, copy);
            }
            /// <summary>
            /// Apply writes synchronously here, exactly like Commit. Android's apply updates memory
            /// at once and writes the file in the background.
            /// </summary>
            public void Apply() => Commit();
        }
    }

    #endregion

    #region ContentResolver

    public partial class ContentResolver : Java.Lang.Object
    {
        public const string SchemeFile = "file";
        public const string SchemeContent = "content";
        public const string SchemeAndroidResource = "android.resource";

        internal static readonly ContentResolver Instance = new ContentResolver();

        /// <summary>The file a uri stands for: file:// and content:// give their path.</summary>
        public static string PathOf(Android.Net.Uri uri) => uri?.Scheme switch
        {
            null or SchemeFile or SchemeContent => uri.Path,
            _ => null
        };

        private static Stream OpenResource(Android.Net.Uri uri)
        {
            var segments = uri.PathSegments;
            int id = segments.Count == 1 && int.TryParse(segments[0], out var n) ? n
                : segments.Count == 2 ? ResourceTable.IdOf(segments[0], segments[1]) : 0;
            return ResourceTable.OpenFile(id) ?? throw new Java.IO.FileNotFoundException("No resource found for: " + uri);
        }

        public Stream OpenInputStream(Android.Net.Uri uri)
        {
            if (uri?.Scheme == SchemeAndroidResource) return OpenResource(uri);
            var path = PathOf(uri) ?? throw new Java.IO.FileNotFoundException("No content provider: " + uri);
            try { return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete); }
            catch (System.Exception e) when (e is IOException || e is UnauthorizedAccessException) { throw new Java.IO.FileNotFoundException($"{path}: {e.Message}"); }
        }

        public Stream OpenOutputStream(Android.Net.Uri uri) => OpenOutputStream(uri, "w");

        public Stream OpenOutputStream(Android.Net.Uri uri, string mode)
        {
            var path = PathOf(uri) ?? throw new Java.IO.FileNotFoundException("No content provider: " + uri);
            try
            {
                return new FileStream(path, mode.Contains('a') ? FileMode.Append : mode.Contains('t') || mode == "w" ? FileMode.Create : FileMode.OpenOrCreate,
                    mode.Contains('r') ? FileAccess.ReadWrite : FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
            }
            catch (System.Exception e) when (e is IOException || e is UnauthorizedAccessException) { throw new Java.IO.FileNotFoundException($"{path}: {e.Message}"); }
        }

        public string GetType(Android.Net.Uri uri) =>
            MimeTypes.FromExtension(Path.GetExtension(PathOf(uri) ?? "").TrimStart('.'));

        /// <summary>MediaStore and providers: an empty cursor with the asked columns (nothing is indexed here).</summary>
        public Android.Database.ICursor Query(Android.Net.Uri uri, string[] projection, string selection, string[] selectionArgs, string sortOrder) =>
            new Android.Database.MatrixCursor(projection ?? new string[0]);

        public int Delete(Android.Net.Uri uri, string where, string[] selectionArgs)
        {
            var path = PathOf(uri);
            if (path == null || !File.Exists(path)) return 0;
            File.Delete(path);
            return 1;
        }

        /// <summary>Persisted uri grants (document trees the user picked).</summary>
        public static readonly List<Android.Net.Uri> PersistedUris = new List<Android.Net.Uri>();
        public void TakePersistableUriPermission(Android.Net.Uri uri, ActivityFlags modeFlags)
        {
            lock (PersistedUris) if (!PersistedUris.Contains(uri)) PersistedUris.Add(uri);
        }
        public void ReleasePersistableUriPermission(Android.Net.Uri uri, ActivityFlags modeFlags)
        {
            lock (PersistedUris) PersistedUris.Remove(uri);
        }
    }

    public static partial class ContentUris
    {
        public static Android.Net.Uri WithAppendedId(Android.Net.Uri contentUri, long id) => contentUri.BuildUpon().AppendPath(id.ToString()).Build();
        /// <summary>
        /// A uri with no path segments throws here; Android's parseId returns -1 for it.
        /// </summary>
        public static long ParseId(Android.Net.Uri contentUri) =>
            long.TryParse(contentUri.LastPathSegment, out var id) ? id : throw new Java.Lang.NumberFormatException(contentUri.LastPathSegment);
    }

    #endregion
}

namespace Android.Content
{
    /// <summary>Mime types by file extension (the few the app's files have).</summary>
    internal static class MimeTypes
    {
        public static string FromExtension(string ext) => ext?.ToLowerInvariant() switch
        {
            "mp3" => "audio/mpeg", "m4a" or "m4b" or "aac" => "audio/mp4", "ogg" or "oga" or "opus" => "audio/ogg",
            "flac" => "audio/flac", "wav" => "audio/x-wav", "wma" => "audio/x-ms-wma",
            "jpg" or "jpeg" => "image/jpeg", "png" => "image/png", "gif" => "image/gif", "webp" => "image/webp",
            "txt" => "text/plain", "json" => "application/json", "torrent" => "application/x-bittorrent",
            _ => null
        };
    }
}

namespace Java.Lang
{
    public partial class NumberFormatException : IllegalArgumentException
    {
        public NumberFormatException(string message) : base(message) { }
    }
}

namespace Android
{
    public static partial class Manifest
    {
        public static partial class Permission
        {
            public const string AccessNetworkState = "android.permission.ACCESS_NETWORK_STATE";
            public const string ActivityRecognition = "android.permission.ACTIVITY_RECOGNITION";
            public const string ForegroundService = "android.permission.FOREGROUND_SERVICE";
            public const string Internet = "android.permission.INTERNET";
            public const string ManageExternalStorage = "android.permission.MANAGE_EXTERNAL_STORAGE";
            public const string PostNotifications = "android.permission.POST_NOTIFICATIONS";
            public const string ReadExternalStorage = "android.permission.READ_EXTERNAL_STORAGE";
            public const string ReadMediaAudio = "android.permission.READ_MEDIA_AUDIO";
            public const string ReadMediaImages = "android.permission.READ_MEDIA_IMAGES";
            public const string ReadMediaVideo = "android.permission.READ_MEDIA_VIDEO";
            public const string RecordAudio = "android.permission.RECORD_AUDIO";
            public const string Vibrate = "android.permission.VIBRATE";
            public const string WakeLock = "android.permission.WAKE_LOCK";
            public const string WriteExternalStorage = "android.permission.WRITE_EXTERNAL_STORAGE";
        }
    }
}
