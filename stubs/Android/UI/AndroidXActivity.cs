// Stand-in for AndroidX Activity and Core (Xamarin.AndroidX.Activity, Xamarin.AndroidX.Core):
// ComponentActivity with its lifecycle, view models, back dispatcher and activity-result
// launchers (permission requests go to ActivityStack.PendingPermissions), and ActivityCompat.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Runtime;
using AndroidX.Activity.Result;
using AndroidX.Activity.Result.Contract;
using AndroidX.Lifecycle;

namespace Android.App
{
    public partial class Activity
    {
        /// <summary>Called after OnCreate/OnStart/OnResume and before OnPause/OnStop/OnDestroy.</summary>
        internal virtual void LifecycleEvent(LifeState state) { }
    }
}

namespace AndroidX.Core.App
{
    public partial class ComponentActivity
    {
        /// <summary>
        /// ComponentActivity maps each Activity lifecycle step onto its LifecycleRegistry and
        /// clears its view models on destroy; Back runs the newest enabled callback, then the
        /// fragment back stack, then the base OnBackPressed; result launchers send permission
        /// contracts to ActivityStack.RequestPermissions and other contracts to
        /// ActivityStack.Start, parsing the result for the callback.
        /// </summary>
        public ComponentActivity() { }
        protected ComponentActivity(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
    }

    public partial class ActivityCompat : AndroidX.Core.Content.ContextCompat
    {
        public static void RequestPermissions(Android.App.Activity activity, string[] permissions, int requestCode) =>
            activity.RequestPermissions(permissions, requestCode);

        public static bool ShouldShowRequestPermissionRationale(Android.App.Activity activity, string permission) =>
            activity.ShouldShowRequestPermissionRationale(permission);
    }
}

namespace AndroidX.Activity
{
    public partial class ComponentActivity : ILifecycleOwner, IViewModelStoreOwner
    {
        private LifecycleRegistry lifecycle;
        private ViewModelStore viewModelStore;
        private OnBackPressedDispatcher dispatcher;

        public ComponentActivity() { }
        protected ComponentActivity(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public Lifecycle.Lifecycle Lifecycle => lifecycle ??= new LifecycleRegistry(this);
        public ViewModelStore ViewModelStore => viewModelStore ??= new ViewModelStore();
        public OnBackPressedDispatcher OnBackPressedDispatcher => dispatcher ??= new OnBackPressedDispatcher(() => base.OnBackPressed()) { FragmentBack = PopFragmentBackStack };

        internal override void LifecycleEvent(LifeState state)
        {
            var registry = (LifecycleRegistry)Lifecycle;
            registry.MoveTo(state switch
            {
                LifeState.Created => AndroidX.Lifecycle.Lifecycle.State.Created,
                LifeState.Started => AndroidX.Lifecycle.Lifecycle.State.Started,
                LifeState.Resumed => AndroidX.Lifecycle.Lifecycle.State.Resumed,
                LifeState.Paused => AndroidX.Lifecycle.Lifecycle.State.Started,
                LifeState.Stopped => AndroidX.Lifecycle.Lifecycle.State.Created,
                _ => AndroidX.Lifecycle.Lifecycle.State.Destroyed
            });
            if (state == LifeState.Destroyed) viewModelStore?.Clear();
        }

        /// <summary>Back goes to the dispatcher's callbacks, then pops the fragment back stack, then finishes.</summary>
        public override void OnBackPressed() => OnBackPressedDispatcher.OnBackPressed();

        internal virtual bool PopFragmentBackStack() => false;

        /// <summary>
        /// No lifecycle check: AndroidX throws when a lifecycle owner registers after reaching
        /// STARTED, while here registration works at any time.
        /// </summary>
        public ActivityResultLauncher RegisterForActivityResult(ActivityResultContract contract, IActivityResultCallback callback) =>
            new ActivityResultLauncher(this, contract, callback, null);
    }

    public abstract partial class OnBackPressedCallback : Java.Lang.Object
    {
        internal OnBackPressedDispatcher Dispatcher;
        protected OnBackPressedCallback(bool enabled) { Enabled = enabled; }
        public bool Enabled { get; set; }
        public abstract void HandleOnBackPressed();
        public void Remove() => Dispatcher?.Callbacks.Remove(this);
    }

    public partial class OnBackPressedDispatcher : Java.Lang.Object
    {
        internal readonly List<OnBackPressedCallback> Callbacks = new List<OnBackPressedCallback>();
        private readonly Action fallback;

        public OnBackPressedDispatcher(Action fallback) { this.fallback = fallback; }
        public OnBackPressedDispatcher() { }

        public void AddCallback(OnBackPressedCallback callback) { callback.Dispatcher = this; Callbacks.Add(callback); }
        /// <summary>
        /// The owner is ignored, so the callback stays active until Remove; AndroidX enables it
        /// only while the owner is started and removes it when the owner is destroyed.
        /// </summary>
        public void AddCallback(ILifecycleOwner owner, OnBackPressedCallback callback) => AddCallback(callback);
        public bool HasEnabledCallbacks() => Callbacks.Any(c => c.Enabled);

        internal Func<bool> FragmentBack;

        public void OnBackPressed()
        {
            var callback = Callbacks.LastOrDefault(c => c.Enabled);
            if (callback != null) { callback.HandleOnBackPressed(); return; }
            if (FragmentBack?.Invoke() == true) return;
            fallback?.Invoke();
        }
    }
}

namespace AndroidX.Activity.Result
{
    public partial interface IActivityResultCallback : IJavaObject
    {
        void OnActivityResult(Java.Lang.Object result);
    }

    public partial class ActivityResult : Java.Lang.Object
    {
        public ActivityResult(int resultCode, Intent data) { ResultCode = resultCode; Data = data; }
        public int ResultCode { get; }
        public Intent Data { get; }
    }

    /// <summary>Launches a contract: permission contracts ask the user (ActivityStack.PendingPermissions),
    /// others start an activity and parse its result.</summary>
    public partial class ActivityResultLauncher : Java.Lang.Object
    {
        private readonly Context context;
        private readonly ActivityResultContract contract;
        private readonly IActivityResultCallback callback;
        private readonly Func<bool> alive;

        internal ActivityResultLauncher(Context context, ActivityResultContract contract, IActivityResultCallback callback, Func<bool> alive)
        {
            this.context = context;
            this.contract = contract;
            this.callback = callback;
            this.alive = alive;
        }

        public ActivityResultContract Contract => contract;
        public void Launch(string[] input) => Launch(new Java.Lang.Boxed(input));

        public virtual void Launch(Java.Lang.Object input)
        {
            var host = context ?? Application.Context;
            switch (contract)
            {
                case Contract.ActivityResultContracts.RequestMultiplePermissions _:
                    var permissions = (Java.Lang.Object.Unwrap(input) as IEnumerable<string>)?.ToArray() ?? new string[0];
                    ActivityStack.RequestPermissions(host, permissions, (perms, results) =>
                    {
                        var map = new Java.Util.HashMap();
                        for (int i = 0; i < perms.Length; i++)
                            map.Put(new Java.Lang.String(perms[i]), new Java.Lang.Boolean(results[i] == Permission.Granted));
                        Deliver(map);
                    });
                    break;
                case Contract.ActivityResultContracts.RequestPermission _:
                    var permission = input?.ToString();
                    ActivityStack.RequestPermissions(host, new[] { permission }, (perms, results) => Deliver(new Java.Lang.Boolean(results[0] == Permission.Granted)));
                    break;
                default:
                    var intent = contract.CreateIntent(host, input);
                    ActivityStack.Start(host, intent, 0, (result, data) => Deliver(contract.ParseResult((int)result, data)));
                    break;
            }
        }

        private void Deliver(Java.Lang.Object result)
        {
            if (alive == null || alive()) callback.OnActivityResult(result);
        }

        /// <summary>
        /// Empty: results still reach the callback after this call, whereas AndroidX unregisters
        /// the launcher.
        /// </summary>
        public void Unregister() { }
    }
}

namespace AndroidX.Activity.Result.Contract
{
    public abstract partial class ActivityResultContract : Java.Lang.Object
    {
        public abstract Intent CreateIntent(Context context, Java.Lang.Object input);
        public abstract Java.Lang.Object ParseResult(int resultCode, Intent intent);
    }
}

namespace AndroidX.Activity.Result.Contract.ActivityResultContracts
{
    public sealed partial class RequestMultiplePermissions : ActivityResultContract
    {
        public override Intent CreateIntent(Context context, Java.Lang.Object input) => new Intent("androidx.activity.result.contract.action.REQUEST_PERMISSIONS");
        public override Java.Lang.Object ParseResult(int resultCode, Intent intent) => new Java.Util.HashMap();
    }

    public sealed partial class RequestPermission : ActivityResultContract
    {
        public override Intent CreateIntent(Context context, Java.Lang.Object input) => new Intent("androidx.activity.result.contract.action.REQUEST_PERMISSIONS");
        public override Java.Lang.Object ParseResult(int resultCode, Intent intent) => new Java.Lang.Boolean(resultCode == (int)Android.App.Result.Ok);
    }

    public sealed partial class StartActivityForResult : ActivityResultContract
    {
        public override Intent CreateIntent(Context context, Java.Lang.Object input) => (Intent)input;
        public override Java.Lang.Object ParseResult(int resultCode, Intent intent) => new ActivityResult(resultCode, intent);
    }
}
