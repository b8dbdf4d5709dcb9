// Stand-in for the Android framework (Mono.Android): Android.App.Activity and its lifecycle, driven
// by ActivityStack (the part of Android's activity manager the host needs: start, finish,
// results, outside activities and permission requests waiting for the user), and the framework
// ids of Android.Resource.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;

namespace Android.App
{
    /// <summary>
    /// Activity and ActivityStack run the framework in process: Start posts Launch to the UI
    /// thread, which pushes a new activity and drives it through create, start and resume while
    /// pausing and then stopping the one below; Finish posts Destroy, which delivers the result,
    /// resumes the new top and destroys the finished activity. Intents that no app activity takes,
    /// and permission requests not already settled, wait in lists until the host calls
    /// AnswerExternal, AnswerPermissions or Back.
    /// </summary>
    public enum Result { Canceled = 0, Ok = -1, FirstUser = 1 }

    public partial class Activity
    {
        internal enum LifeState { Initialized, Created, Started, Resumed, Paused, Stopped, Destroyed }

        private Window window;
        private LayoutInflater layoutInflater;
        private string title;
        internal LifeState State;
        internal Result ResultCode = Result.Canceled;
        internal Intent ResultData;
        internal Action<Result, Intent> ResultCallback;
        internal MenuImpl OptionsMenu;
        private bool menuPosted;

        public Window Window => window ??= new Window(this);
        public virtual Intent Intent { get; set; }
        public bool IsFinishing { get; private set; }
        public bool IsDestroyed => State == LifeState.Destroyed;
        public LayoutInflater LayoutInflater => layoutInflater ??= new LayoutInflater(this);
        public virtual MenuInflater MenuInflater => new MenuInflater(this);
        public IWindowManager WindowManager { get; } = new WindowManagerService();
        public Android.App.Application Application => Android.App.Application.Context as Android.App.Application;
        public ComponentName ComponentName => new ComponentName(this, GetType());
        public ComponentName CallingActivity { get; internal set; }

        public string Title { get => title; set { title = value; OnTitleChanged(value); } }
        public Java.Lang.ICharSequence TitleFormatted { get => title == null ? null : new Java.Lang.String(title); set => Title = value?.ToString(); }
        public void SetTitle(int titleId) => Title = GetString(titleId);
        internal virtual void OnTitleChanged(string title) { }

        #region Views

        public virtual void SetContentView(int layoutResID)
        {
            var content = (ViewGroup)Window.FindViewById(Android.Resource.Id.Content);
            content.RemoveAllViews();
            LayoutInflater.Inflate(layoutResID, content, true);
            OnContentChanged();
        }

        public virtual void SetContentView(View view)
        {
            Window.SetContentView(view);
            OnContentChanged();
        }

        public virtual void SetContentView(View view, ViewGroup.LayoutParams @params)
        {
            if (view != null) view.LayoutParameters = @params;
            SetContentView(view);
        }

        public virtual void OnContentChanged() { }
        public View FindViewById(int id) => Window.FindViewById(id);
        public T FindViewById<T>(int id) where T : View => Window.FindViewById<T>(id);

        #endregion

        #region Lifecycle

        protected virtual void OnCreate(Bundle savedInstanceState) { }
        protected virtual void OnPostCreate(Bundle savedInstanceState) { }
        protected virtual void OnStart() { }
        protected virtual void OnRestart() { }
        protected virtual void OnResume() { }
        protected virtual void OnPostResume() { }
        protected virtual void OnPause() { }
        protected virtual void OnStop() { }
        protected virtual void OnDestroy() { }
        protected virtual void OnNewIntent(Intent intent) { }
        /// <summary>
        /// Nothing here calls OnSaveInstanceState or OnRestoreInstanceState, and Launch always
        /// passes null to OnCreate, whereas Android saves state when it stops an activity and hands
        /// it back when it recreates it.
        /// </summary>
        protected virtual void OnSaveInstanceState(Bundle outState) { }
        protected virtual void OnRestoreInstanceState(Bundle savedInstanceState) { }

        internal void PerformCreate(Bundle state)
        {
            OnCreate(state);
            State = LifeState.Created;
            LifecycleEvent(State);
            OnPostCreate(state);
        }

        internal void PerformStart()
        {
            OnStart();
            State = LifeState.Started;
            LifecycleEvent(State);
        }

        internal void PerformRestart()
        {
            OnRestart();
            PerformStart();
        }

        internal void PerformResume()
        {
            OnResume();
            State = LifeState.Resumed;
            LifecycleEvent(State);
            OnPostResume();
            if (OptionsMenu == null) InvalidateOptionsMenu();
        }

        internal void PerformPause()
        {
            if (State != LifeState.Resumed) return;
            LifecycleEvent(LifeState.Paused);
            OnPause();
            State = LifeState.Paused;
        }

        internal void PerformStop()
        {
            if (State != LifeState.Paused && State != LifeState.Started) return;
            LifecycleEvent(LifeState.Stopped);
            OnStop();
            State = LifeState.Stopped;
        }

        internal void PerformDestroy()
        {
            if (ActionMode.Current?.Owner == this) ActionMode.Current.Finish();
            LifecycleEvent(LifeState.Destroyed);
            OnDestroy();
            State = LifeState.Destroyed;
            foreach (var dialog in Dialog.Showing.Where(d => d.OwnerActivity == this).ToList())
                dialog.Dismiss();
        }

        internal void PerformNewIntent(Intent intent) => OnNewIntent(intent);

        #endregion

        #region Activities and results

        public virtual void StartActivityForResult(Intent intent, int requestCode) =>
            ActivityStack.Start(this, intent, requestCode, requestCode < 0 ? null : (r, d) => DispatchActivityResult(requestCode, r, d));

        /// <summary>
        /// The options bundle is ignored, where Android applies it, for example for a launch
        /// animation.
        /// </summary>
        public void StartActivityForResult(Intent intent, int requestCode, Bundle options) => StartActivityForResult(intent, requestCode);

        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data) { }
        internal virtual void DispatchActivityResult(int requestCode, Result resultCode, Intent data) => OnActivityResult(requestCode, resultCode, data);

        public void SetResult(Result resultCode) { ResultCode = resultCode; ResultData = null; }
        public void SetResult(Result resultCode, Intent data) { ResultCode = resultCode; ResultData = data; }

        public virtual void Finish()
        {
            if (IsFinishing) return;
            IsFinishing = true;
            ActivityStack.Finished(this);
        }

        /// <summary>
        /// Empty: no transition runs, whereas Android plays the given enter and exit animations.
        /// </summary>
        public void OverridePendingTransition(int enterAnim, int exitAnim) { }

        public virtual void OnBackPressed() => Finish();

        #endregion

        #region Permissions

        public void RequestPermissions(string[] permissions, int requestCode) =>
            ActivityStack.RequestPermissions(this, permissions, (perms, results) => OnRequestPermissionsResult(requestCode, perms, results));

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults) { }

        public bool ShouldShowRequestPermissionRationale(string permission) => ActivityStack.ShouldShowRationale(permission);

        #endregion

        #region Main thread, menus, action modes

        public void RunOnUiThread(Action action)
        {
            if (UiThread.IsMain) action();
            else UiThread.Post(action, 0);
        }

        public void RunOnUiThread(Java.Lang.IRunnable action) => RunOnUiThread(action.Run);

        public virtual bool OnCreateOptionsMenu(IMenu menu) => true;
        public virtual bool OnPrepareOptionsMenu(IMenu menu) => true;
        public virtual bool OnOptionsItemSelected(IMenuItem item) => false;
        public virtual void OnOptionsMenuClosed(IMenu menu) { }
        public virtual bool OnMenuItemSelected(int featureId, IMenuItem item) => OnOptionsItemSelected(item) || DispatchFragmentsOptionsItem(item);
        internal virtual bool DispatchFragmentsOptionsItem(IMenuItem item) => false;
        internal bool SelectOptionsItem(IMenuItem item) => OnMenuItemSelected(0, item);

        /// <summary>Builds the options menu again (after the current message, as Android does).</summary>
        public virtual void InvalidateOptionsMenu()
        {
            if (menuPosted) return;
            menuPosted = true;
            UiThread.Post(() =>
            {
                menuPosted = false;
                if (IsDestroyed) return;
                var menu = new MenuImpl(this);
                if (OnCreateOptionsMenu(menu))
                {
                    CreateFragmentsOptionsMenu(menu);
                    OnPrepareOptionsMenu(menu);
                    OptionsMenuBuilt(menu);
                    OptionsMenu = menu;
                }
                else OptionsMenu = new MenuImpl(this);
            }, 0);
        }

        internal virtual void CreateFragmentsOptionsMenu(IMenu menu) { }
        internal virtual void OptionsMenuBuilt(MenuImpl menu) { }

        public ActionMode StartActionMode(ActionMode.ICallback callback) => ActionMode.Start(this, callback);

        #endregion
    }

    /// <summary>The activities of the app, newest last, and what waits for the user: outside
    /// activities (pickers, share, browser...) and permission requests. The host drives it.</summary>
    public static partial class ActivityStack
    {
        public sealed class ExternalRequest
        {
            public Intent Intent { get; internal set; }
            public Context Caller { get; internal set; }
            public int RequestCode { get; internal set; }
            internal Action<Result, Intent> Callback;
            public override string ToString() => $"{Intent?.Action} {Intent?.Data}".Trim();
        }

        public sealed class PermissionRequest
        {
            public string[] Permissions { get; internal set; }
            internal Action<string[], Permission[]> Callback;
            public override string ToString() => string.Join(", ", Permissions);
        }

        private static readonly Dictionary<string, int> denials = new Dictionary<string, int>();

        public static readonly List<Activity> Activities = new List<Activity>();
        public static readonly List<ExternalRequest> PendingExternal = new List<ExternalRequest>();
        public static readonly List<PermissionRequest> PendingPermissions = new List<PermissionRequest>();

        /// <summary>The activity on top (not finishing).</summary>
        public static Activity Current => Activities.LastOrDefault(a => !a.IsFinishing);

        public static void Start(Context caller, Intent intent, int requestCode) =>
            Start(caller, intent, requestCode, requestCode >= 0 && caller is Activity a ? (r, d) => a.DispatchActivityResult(requestCode, r, d) : null);

        /// <summary>Starts the app activity the intent names (or whose intent filter takes it),
        /// after the current message; any other intent waits in PendingExternal.</summary>
        internal static void Start(Context caller, Intent intent, int requestCode, Action<Result, Intent> onResult)
        {
            var type = Resolve(intent);
            // Android throws ActivityNotFoundException when nothing handles an intent; here such
            // an intent never fails and waits in PendingExternal until the host answers it.
            if (type == null)
            {
                PendingExternal.Add(new ExternalRequest { Intent = intent, Caller = caller, RequestCode = requestCode, Callback = onResult });
                return;
            }
            UiThread.Post(() => Launch(type, caller, intent, onResult), 0);
        }

        private static Type Resolve(Intent intent)
        {
            var app = Android.Content.Res.ResourceTable.App;
            var activities = app?.GetTypes().Where(t => typeof(Activity).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<ActivityAttribute>() != null).ToList()
                ?? new List<Type>();
            var className = intent.Component?.ClassName;
            if (className != null)
            {
                var named = activities.FirstOrDefault(t => t.FullName == className || t.GetCustomAttribute<ActivityAttribute>().Name == className)
                    ?? Java.Lang.Class.FindType(className);
                return named != null && typeof(Activity).IsAssignableFrom(named) ? named : null;
            }
            if (intent.Action == null) return null;
            return activities.FirstOrDefault(t => t.GetCustomAttributes<IntentFilterAttribute>().Any(f => f.Actions?.Contains(intent.Action) == true && Accepts(f, intent)));
        }

        /// <summary>
        /// Only the MIME type and path patterns are checked; the filter's schemes, hosts and
        /// categories are ignored, unlike Android, which needs them to match, including the DEFAULT
        /// category for implicit starts.
        /// </summary>
        private static bool Accepts(IntentFilterAttribute filter, Intent intent)
        {
            if (filter.DataMimeType != null && intent.Type != null && !MimeMatches(filter.DataMimeType, intent.Type)) return false;
            var path = intent.Data?.Path;
            var patterns = filter.DataPathPatterns ?? (filter.DataPathPattern != null ? new[] { filter.DataPathPattern } : null);
            return patterns == null || path == null || patterns.Any(p => System.Text.RegularExpressions.Regex.IsMatch(path,
"^" + p + "$"));
        }

        private static bool MimeMatches(string pattern, string type) =>
            pattern == "*/*" || (pattern.EndsWith("/*") ? type.StartsWith(pattern.Substring(0, pattern.Length - 1)) : pattern == type);

        private static void Launch(Type type, Context caller, Intent intent, Action<Result, Intent> onResult)
        {
            var launchMode = type.GetCustomAttribute<ActivityAttribute>()?.LaunchMode;
            var existing = (intent.Flags & ActivityFlags.ClearTop) != 0 ? Activities.LastOrDefault(a => a.GetType() == type && !a.IsFinishing) : null;
            if (existing != null)
            {
                foreach (var above in Activities.Skip(Activities.IndexOf(existing) + 1).ToList()) above.Finish();
                if ((intent.Flags & ActivityFlags.SingleTop) == 0 && launchMode != LaunchMode.SingleTop) existing.Finish();
            }
            var top = Current;
            // A SingleTask or SingleInstance activity is reused only when it is on top; Android
            // reuses its one instance wherever it is in the task and finishes the activities above
            // it.
            if (top != null && top.GetType() == type && (launchMode == LaunchMode.SingleTop || launchMode == LaunchMode.SingleTask || launchMode == LaunchMode.SingleInstance
                || (intent.Flags & ActivityFlags.SingleTop) != 0))
            {
                if (top.State == Activity.LifeState.Stopped) top.PerformRestart(); else top.PerformPause();
                top.PerformNewIntent(intent);
                top.PerformResume();
                return;
            }
            var activity = (Activity)Activator.CreateInstance(type, true);
            activity.Intent = intent;
            var label = type.GetCustomAttribute<ActivityAttribute>()?.Label ?? Android.App.Application.Context?.GetType().GetCustomAttribute<ApplicationAttribute>()?.Label;
            if (label != null) activity.Title = LayoutInflater.Text(label);
            activity.ResultCallback = onResult;
            if (caller is Activity callerActivity && onResult != null) activity.CallingActivity = callerActivity.ComponentName;
            var below = top;
            Activities.Add(activity);
            below?.PerformPause();
            activity.PerformCreate(null);
            if (!activity.IsFinishing)
            {
                activity.PerformStart();
                if (!activity.IsFinishing) activity.PerformResume();
            }
            if (below != null && !activity.IsFinishing) below.PerformStop();
            else if (below != null && activity.IsFinishing && !below.IsFinishing) below.PerformResume();
        }

        internal static void Finished(Activity activity) => UiThread.Post(() => Destroy(activity), 0);

        private static void Destroy(Activity activity)
        {
            if (!Activities.Contains(activity)) return;
            activity.PerformPause();
            activity.ResultCallback?.Invoke(activity.ResultCode, activity.ResultData);
            var top = Current;
            if (top != null && top.State == Activity.LifeState.Stopped) top.PerformRestart();
            if (top != null && top.State != Activity.LifeState.Resumed) top.PerformResume();
            activity.PerformStop();
            activity.PerformDestroy();
            Activities.Remove(activity);
        }

        /// <summary>The user presses Back: closes an outside activity or permission request that
        /// waits, else the current activity's OnBackPressed.</summary>
        public static void Back()
        {
            if (PendingPermissions.Count > 0) { AnswerPermissions(false); return; }
            if (PendingExternal.Count > 0) { AnswerExternal(Result.Canceled, null); return; }
            Current?.OnBackPressed();
        }

        /// <summary>The outside activity opened last returns a result (a picked file...).</summary>
        public static void AnswerExternal(Result result, Intent data)
        {
            var request = PendingExternal.LastOrDefault() ?? throw new InvalidOperationException("no outside activity is open");
            PendingExternal.Remove(request);
            request.Callback?.Invoke(result, request.Callback == null ? null : data);
        }

        internal static void RequestPermissions(Context context, string[] permissions, Action<string[], Permission[]> callback)
        {
            permissions ??= new string[0];
            // Granted ones and those denied twice ("don't ask again") get no dialog.
            if (permissions.All(p => PackageManager.GrantedPermissions.Contains(p) || denials.TryGetValue(p, out var n) && n >= 2))
            {
                UiThread.Post(() => callback(permissions, Results(permissions)), 0);
                return;
            }
            PendingPermissions.Add(new PermissionRequest { Permissions = permissions, Callback = callback });
        }

        private static Permission[] Results(string[] permissions) =>
            permissions.Select(p => PackageManager.GrantedPermissions.Contains(p) ? Permission.Granted : Permission.Denied).ToArray();

        /// <summary>The user answers the oldest permission request.</summary>
        public static void AnswerPermissions(bool allow)
        {
            var request = PendingPermissions.FirstOrDefault() ?? throw new InvalidOperationException("no permission request is open");
            PendingPermissions.Remove(request);
            foreach (var p in request.Permissions)
            {
                if (allow) PackageManager.GrantedPermissions.Add(p);
                else if (!PackageManager.GrantedPermissions.Contains(p)) denials[p] = denials.TryGetValue(p, out var n) ? n + 1 : 1;
            }
            request.Callback(request.Permissions, Results(request.Permissions));
        }

        internal static bool ShouldShowRationale(string permission) =>
            !PackageManager.GrantedPermissions.Contains(permission) && denials.TryGetValue(permission, out var n) && n == 1;
    }
}

namespace Android
{
    /// <summary>The framework's own resource ids (android.R).</summary>
    public sealed partial class Resource
    {
        public sealed partial class Id
        {
            public const int Checkbox = 0x01020001, Content = 0x01020002, Empty = 0x01020004, Icon = 0x01020006, Input = 0x01020009,
                List = 0x0102000a, Message = 0x0102000b, Progress = 0x0102000d, Summary = 0x01020010, Text1 = 0x01020014,
                Text2 = 0x01020015, Title = 0x01020016, Button1 = 0x01020019, Button2 = 0x0102001a, Button3 = 0x0102001b,
                Custom = 0x0102002b, Home = 0x0102002c;

            /// <summary>The id named in a layout as "@android:id/name" (NoId when unknown).</summary>
            public static int Of(string name) => Find(typeof(Id), name);

            internal static int Find(Type type, string name)
            {
                var key = name.Replace("_", "");
                var field = type.GetFields(BindingFlags.Public | BindingFlags.Static)
                    .FirstOrDefault(f => f.IsLiteral && string.Equals(f.Name, key, StringComparison.OrdinalIgnoreCase));
                return field == null ? -1 : (int)field.GetRawConstantValue();
            }
        }

        public sealed partial class String
        {
            /// <summary>
            /// Text gives fixed English words, where Android returns these framework strings in the
            /// device language.
            /// </summary>
            public const int Cancel = 0x01040000, Copy = 0x01040001, No = 0x01040009, Ok = 0x0104000a, Yes = 0x01040013;

            /// <summary>The English text of a framework string, or null if the id is no framework string.</summary>
            public static string Text(int id) => id switch
            {
                Cancel => "Cancel", Copy => "Copy", No => "No", Ok => "OK", Yes => "Yes", _ => null
            };

            public static int Of(string name) => Id.Find(typeof(String), name);
        }
    }
}
