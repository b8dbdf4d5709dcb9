// Stand-in for the Android framework (Mono.Android, AndroidX, Material): the class hierarchy
// that both halves of the stand-in extend. Every class here is partial; its members live in the
// files of Core/ (runtime, OS, content, app, media) and UI/ (views, widgets, fragments, AndroidX UI).
using System;

namespace Java.Lang
{
    public partial class Object : Android.Runtime.IJavaObject, IDisposable
    {
        public Object() { }
        public Object(IntPtr handle, Android.Runtime.JniHandleOwnership transfer) { }
        /// <summary>
        /// In this stub, Handle is always IntPtr.Zero and the handle constructor ignores its
        /// arguments, unlike Mono.Android, where Handle is the JNI reference to the backing Java
        /// object.
        /// </summary>
        public IntPtr Handle => IntPtr.Zero;
        public void Dispose() { Dispose(true); }
        /// <summary>
        /// Disposing does nothing in this stub; in Mono.Android it releases the Java reference.
        /// </summary>
        protected virtual void Dispose(bool disposing) { }
    }
}

namespace Android.Runtime
{
    public enum JniHandleOwnership { DoNotTransfer = 0, TransferLocalRef = 1, TransferGlobalRef = 2 }
    public partial interface IJavaObject : IDisposable { IntPtr Handle { get; } }
}

namespace Android.Content
{
    public abstract partial class Context : Java.Lang.Object
    {
        protected Context() { }
        protected Context(IntPtr handle, Android.Runtime.JniHandleOwnership transfer) : base(handle, transfer) { }
    }

    public partial class ContextWrapper : Context
    {
        public ContextWrapper() { }
        public ContextWrapper(Context baseContext) { this.baseContext = baseContext; }
        protected ContextWrapper(IntPtr handle, Android.Runtime.JniHandleOwnership transfer) : base(handle, transfer) { }
    }
}

namespace Android.Views
{
    public partial class ContextThemeWrapper : Android.Content.ContextWrapper
    {
        public ContextThemeWrapper() { }
        protected ContextThemeWrapper(IntPtr handle, Android.Runtime.JniHandleOwnership transfer) : base(handle, transfer) { }
    }

    public partial class View : Java.Lang.Object { }
    public partial class ViewGroup : View { }
    public partial class LayoutInflater : Java.Lang.Object { }
}

namespace Android.App
{
    public partial class Application : Android.Content.ContextWrapper
    {
        public Application() { current = this; }
        protected Application(IntPtr handle, Android.Runtime.JniHandleOwnership transfer) : base(handle, transfer) { current = this; }
    }

    public partial class Activity : Android.Views.ContextThemeWrapper
    {
        public Activity() { }
        protected Activity(IntPtr handle, Android.Runtime.JniHandleOwnership transfer) : base(handle, transfer) { }
    }

    public abstract partial class Service : Android.Content.ContextWrapper
    {
        protected Service() { }
        protected Service(IntPtr handle, Android.Runtime.JniHandleOwnership transfer) : base(handle, transfer) { }
    }
}

namespace AndroidX.Core.App
{
    public partial class ComponentActivity : Android.App.Activity { }
}

namespace AndroidX.Activity
{
    public partial class ComponentActivity : AndroidX.Core.App.ComponentActivity { }
}

namespace AndroidX.Fragment.App
{
    public partial class FragmentActivity : AndroidX.Activity.ComponentActivity { }
    public partial class Fragment : Java.Lang.Object { }
    public partial class DialogFragment : Fragment { }
    public abstract partial class FragmentManager : Java.Lang.Object { }
}

namespace AndroidX.AppCompat.App
{
    public partial class AppCompatActivity : AndroidX.Fragment.App.FragmentActivity { }
    public partial class AppCompatDialogFragment : AndroidX.Fragment.App.DialogFragment { }
}

namespace Google.Android.Material.BottomSheet
{
    public partial class BottomSheetDialogFragment : AndroidX.AppCompat.App.AppCompatDialogFragment { }
}

namespace AndroidX.Lifecycle
{
    public partial interface ILifecycleOwner : Android.Runtime.IJavaObject { }
    public partial interface IObserver : Android.Runtime.IJavaObject { }
    public abstract partial class LiveData : Java.Lang.Object { }
    public partial class MutableLiveData : LiveData { }
    public abstract partial class ViewModel : Java.Lang.Object { }
}
