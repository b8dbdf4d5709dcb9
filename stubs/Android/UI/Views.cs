// Stand-in for the Android framework (Mono.Android): Android.Views. Views hold real state (id,
// visibility, enabled, listeners, children) so the host can walk, print and tap them.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.OS;
using Android.Runtime;

namespace Android.Views
{
    /// <summary>
    /// Imitates Android.Views with views that keep their state in fields and act at once. Posted
    /// work runs inline while the main looper has no thread, animations end as they start, and
    /// taps, long taps and gestures are replayed through PerformClick, DispatchTouchEvent and
    /// GestureDetector without any layout.
    /// </summary>
    public enum ViewStates { Visible = 0, Invisible = 4, Gone = 8 }

    [Flags]
    public enum GravityFlags
    {
        NoGravity = 0, CenterHorizontal = 1, Left = 3, Right = 5, CenterVertical = 16, Center = 17,
        Top = 48, Bottom = 80, Start = 8388611, End = 8388613
    }

    public enum MotionEventActions { Down = 0, Up = 1, Move = 2, Cancel = 3, Outside = 4, PointerDown = 5, PointerUp = 6 }

    public partial class MotionEvent : Java.Lang.Object
    {
        public MotionEventActions Action { get; set; }
        public MotionEventActions ActionMasked => Action;
        /// <summary>
        /// RawX and RawY give the event's own X and Y here, where Android gives screen coordinates.
        /// </summary>
        public float RawX => X;
        public float RawY => Y;
        public float X { get; set; }
        public float Y { get; set; }
        public int PointerCount { get; set; } = 1;
        public long DownTime { get; set; }
        public long EventTime { get; set; }
        public float GetX() => X;
        public float GetY() => Y;

        /// <summary>
        /// metaState is ignored in this stub; Android keeps it on the event.
        /// </summary>
        public static MotionEvent Obtain(long downTime, long eventTime, MotionEventActions action, float x, float y, int metaState) =>
            new MotionEvent { DownTime = downTime, EventTime = eventTime, Action = action, X = x, Y = y };

        public static MotionEvent Obtain(MotionEvent other) =>
            new MotionEvent { DownTime = other.DownTime, EventTime = other.EventTime, Action = other.Action, X = other.X, Y = other.Y, PointerCount = other.PointerCount };

        /// <summary>
        /// Recycle does nothing here; Android returns the event to its pool.
        /// </summary>
        public void Recycle() { }
    }

    public partial interface IViewParent : IJavaObject { }

    public partial class View : Java.Lang.Object
    {
        public const int NoId = -1;
        private ViewStates visibility;
        private bool enabled = true;
        private EventHandler click;
        private EventHandler<LongClickEventArgs> longClick;
        private EventHandler<TouchEventArgs> touch;
        private IOnClickListener clickListener;
        private IOnLongClickListener longClickListener;
        private IOnTouchListener touchListener;

        public View(Context context) { Context = context; }
        /// <summary>
        /// The attribute set is ignored here, so XML attributes set nothing on the view, unlike
        /// Android.
        /// </summary>
        public View(Context context, Android.Util.IAttributeSet attrs) : this(context) { }
        public View(Context context, Android.Util.IAttributeSet attrs, int defStyleAttr) : this(context) { }
        protected View(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public Context Context { get; internal set; }
        public virtual Android.Content.Res.Resources Resources => Context?.Resources;
        public virtual int Id { get; set; } = NoId;
        public virtual IViewParent Parent { get; internal set; }
        public virtual ViewGroup.LayoutParams LayoutParameters { get; set; }
        public Java.Lang.Object Tag { get; set; }

        public virtual ViewStates Visibility
        {
            get => visibility;
            set { if (visibility == value) return; visibility = value; OnVisibilityChanged(this, value); }
        }
        protected virtual void OnVisibilityChanged(View changedView, ViewStates visibility) { }
        /// <summary>
        /// A visible view with no parent counts as shown here; Android's IsShown is false for a
        /// view that is not attached to a window.
        /// </summary>
        public bool IsShown { get { for (View v = this; v != null; v = v.Parent as View) if (v.Visibility != ViewStates.Visible) return false; return true; } }

        public virtual bool Enabled { get => enabled; set => enabled = value; }
        public virtual bool Activated { get; set; }
        public virtual bool Selected { get; set; }
        public virtual bool Clickable { get; set; }
        public virtual float Alpha { get; set; } = 1f;
        public virtual float TranslationX { get; set; }
        public virtual float TranslationY { get; set; }
        public virtual float Elevation { get; set; }
        public virtual bool LongClickable { get; set; }

        public int PaddingLeft { get; private set; }
        public int PaddingTop { get; private set; }
        public int PaddingRight { get; private set; }
        public int PaddingBottom { get; private set; }
        public virtual void SetPadding(int left, int top, int right, int bottom) { PaddingLeft = left; PaddingTop = top; PaddingRight = right; PaddingBottom = bottom; }
        public virtual void RequestLayout() { }
        public virtual bool CanScrollHorizontally(int direction) => false;
        public virtual void ClearFocus() { }

        #region Events and listeners

        public partial interface IOnClickListener : IJavaObject { void OnClick(View v); }
        public partial interface IOnLongClickListener : IJavaObject { bool OnLongClick(View v); }
        public partial interface IOnTouchListener : IJavaObject { bool OnTouch(View v, MotionEvent e); }

        public partial class LongClickEventArgs : EventArgs
        {
            public LongClickEventArgs(bool handled) { Handled = handled; }
            public bool Handled { get; set; }
        }

        public partial class TouchEventArgs : EventArgs
        {
            public TouchEventArgs(bool handled, MotionEvent e) { Handled = handled; Event = e; }
            public bool Handled { get; set; }
            public MotionEvent Event { get; }
        }

        public event EventHandler Click
        {
            add { click += value; Clickable = true; }
            remove { click -= value; }
        }

        public event EventHandler<LongClickEventArgs> LongClick
        {
            add { longClick += value; LongClickable = true; }
            remove { longClick -= value; }
        }

        public event EventHandler<TouchEventArgs> Touch { add => touch += value; remove => touch -= value; }

        public void SetOnClickListener(IOnClickListener l) { clickListener = l; if (l != null) Clickable = true; }
        public void SetOnLongClickListener(IOnLongClickListener l) { longClickListener = l; if (l != null) LongClickable = true; }
        public void SetOnTouchListener(IOnTouchListener l) => touchListener = l;

        /// <summary>Raises Click (and the click listener). A tap on a view that takes no click
        /// reaches its parent, as a touch does on Android. A disabled view takes no tap.</summary>
        public virtual bool PerformClick()
        {
            // Android's PerformClick does neither of these: it ignores Enabled and returns false
            // when the view has no click listener, without asking the parent.
            if (!Enabled) return false;
            if (click == null && clickListener == null)
                return !Clickable && Parent is View p && p.PerformClick();
            var pressed = Pressed;
            Pressed = true;
            try
            {
                click?.Invoke(this, EventArgs.Empty);
                clickListener?.OnClick(this);
            }
            finally { Pressed = pressed; }
            return true;
        }

        public virtual bool PerformLongClick()
        {
            if (!Enabled) return false;
            if (longClick == null && longClickListener == null)
                return !LongClickable && Parent is View p && p.PerformLongClick();
            var handled = false;
            if (longClick != null)
            {
                var args = new LongClickEventArgs(true);
                longClick(this, args);
                handled = args.Handled;
            }
            if (longClickListener != null) handled |= longClickListener.OnLongClick(this);
            return handled;
        }

        /// <summary>A touch event: the touch listener first, else OnTouchEvent (Up taps).</summary>
        public virtual bool DispatchTouchEvent(MotionEvent e)
        {
            if (Enabled && touchListener != null && touchListener.OnTouch(this, e)) return true;
            if (Enabled && touch != null)
            {
                var args = new TouchEventArgs(true, e);
                touch(this, args);
                if (args.Handled) return true;
            }
            return OnTouchEvent(e);
        }

        public virtual bool OnTouchEvent(MotionEvent e)
        {
            if (!Clickable) return false;
            // A lone Up clicks here; Android clicks only when the press began with a Down on this
            // view, and there a long-clickable view also takes the touch.
            if (e.Action == MotionEventActions.Up) PerformClick();
            return true;
        }

        #endregion

        #region Tree

        public View FindViewById(int id)
        {
            if (id == NoId) return null;
            return FindViewTraversal(id);
        }

        public T FindViewById<T>(int id) where T : View => FindViewById(id) as T;

        internal virtual View FindViewTraversal(int id) => Id == id ? this : null;

        internal IEnumerable<View> Descendants()
        {
            yield return this;
            if (this is ViewGroup g)
                foreach (var child in g.Children.ToList())
                    foreach (var v in child.Descendants())
                        yield return v;
        }

        #endregion

        #region Main thread

        public bool Post(Action action) => UiThread.Post(action, 0);
        public bool PostDelayed(Action action, long delayMillis) => UiThread.Post(action, delayMillis);
        /// <summary>
        /// Nothing is removed here; Android's RemoveCallbacks drops queued runs of the action.
        /// </summary>
        public bool RemoveCallbacks(Action action) => true;
        public Handler Handler => UiThread.Handler;

        #endregion

        #region Animation

        public Animations.Animation Animation { get; private set; }

        /// <summary>Animations end at once, in their final state.</summary>
        public virtual void StartAnimation(Animations.Animation animation)
        {
            Animation = animation;
            animation?.RunAtOnce();
        }

        #endregion
    }

    public partial class ViewGroup : View, IViewParent
    {
        internal readonly List<View> Children = new List<View>();

        public ViewGroup(Context context) : base(context) { }
        public ViewGroup(Context context, Android.Util.IAttributeSet attrs) : base(context, attrs) { }
        public ViewGroup(Context context, Android.Util.IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }
        protected ViewGroup(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public int ChildCount => Children.Count;
        public View GetChildAt(int index) => index >= 0 && index < Children.Count ? Children[index] : null;
        public int IndexOfChild(View child) => Children.IndexOf(child);
        public virtual bool ClipChildren { get; set; }
        public virtual bool ClipToPadding { get; set; }
        public bool LayoutTransitionEnabled { get; set; }

        /// <summary>
        /// When neither the child nor the call gives layout params, the child keeps null ones here;
        /// Android fills in the group's default params.
        /// </summary>
        public virtual void AddView(View child) => AddView(child, -1, child?.LayoutParameters);
        public virtual void AddView(View child, int index) => AddView(child, index, child?.LayoutParameters);
        public virtual void AddView(View child, LayoutParams @params) => AddView(child, -1, @params);
        public virtual void AddView(View child, int width, int height) => AddView(child, -1, new LayoutParams(width, height));

        public virtual void AddView(View child, int index, LayoutParams @params)
        {
            if (child == null) throw new ArgumentNullException(nameof(child));
            if (child.Parent != null)
                throw new Java.Lang.IllegalStateException("The specified child already has a parent. You must call removeView() on the child's parent first.");
            if (@params != null) child.LayoutParameters = @params;
            child.Parent = this;
            if (index < 0 || index > Children.Count) Children.Add(child); else Children.Insert(index, child);
            OnViewAdded(child);
        }

        public virtual void RemoveView(View view)
        {
            if (view != null && Children.Remove(view))
            {
                view.Parent = null;
                OnViewRemoved(view);
            }
        }

        public virtual void RemoveViewAt(int index) => RemoveView(GetChildAt(index));
        public virtual void RemoveViewInLayout(View view) => RemoveView(view);
        public virtual void RemoveAllViews() { foreach (var v in Children.ToList()) RemoveView(v); }
        public virtual void RemoveAllViewsInLayout() => RemoveAllViews();
        public virtual void OnViewAdded(View child) { }
        public virtual void OnViewRemoved(View child) { }

        internal override View FindViewTraversal(int id)
        {
            if (Id == id) return this;
            foreach (var child in Children.ToList())
            {
                var found = child.FindViewTraversal(id);
                if (found != null) return found;
            }
            return null;
        }

        public partial class LayoutParams : Java.Lang.Object
        {
            public const int FillParent = -1, MatchParent = -1, WrapContent = -2;
            public LayoutParams(int width, int height) { Width = width; Height = height; }
            public LayoutParams(LayoutParams source) { Width = source?.Width ?? WrapContent; Height = source?.Height ?? WrapContent; }
            /// <summary>
            /// The attribute set is read for nothing here, so Width and Height stay 0; Android
            /// reads layout_width and layout_height from it.
            /// </summary>
            public LayoutParams(Context c, Android.Util.IAttributeSet attrs) { }
            public int Width { get; set; }
            public int Height { get; set; }
        }

        public partial class MarginLayoutParams : LayoutParams
        {
            public MarginLayoutParams(int width, int height) : base(width, height) { }
            public MarginLayoutParams(LayoutParams source) : base(source) { }
            public int LeftMargin { get; set; }
            public int TopMargin { get; set; }
            public int RightMargin { get; set; }
            public int BottomMargin { get; set; }
            /// <summary>
            /// Start and end margins are the left and right ones here; Android keeps them apart and
            /// resolves them by layout direction.
            /// </summary>
            public int MarginStart { get => LeftMargin; set => LeftMargin = value; }
            public int MarginEnd { get => RightMargin; set => RightMargin = value; }
            public void SetMargins(int left, int top, int right, int bottom) { LeftMargin = left; TopMargin = top; RightMargin = right; BottomMargin = bottom; }
        }
    }

    internal static class ViewServices
    {
        private static readonly WindowManagerService WindowManager = new WindowManagerService();

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Register()
        {
            Context.SystemServiceFactories[Context.LayoutInflaterService] = c => LayoutInflater.From(c);
            Context.SystemServiceFactories[Context.WindowService] = c => WindowManager;
        }
    }

    /// <summary>Runs work on the main looper (inline while no thread runs it).</summary>
    internal static class UiThread
    {
        private static Handler handler;

        public static Handler Handler => handler ??= new Handler(Looper.MainLooper);

        public static bool IsMain => Looper.MainLooper.Thread == null || Looper.MainLooper.IsCurrentThread;

        public static bool Post(Action action, long delayMillis)
        {
            if (Looper.MainLooper.Thread == null) { action(); return true; }
            return delayMillis > 0 ? Handler.PostDelayed(action, delayMillis) : Handler.Post(action);
        }
    }

    public partial class ContextThemeWrapper
    {
        public ContextThemeWrapper(Context baseContext, int themeResId) : base(baseContext) { }
    }

    #region Window

    public partial class Window : Java.Lang.Object
    {
        internal Window(Context context)
        {
            Context = context;
            var decor = new DecorFrame(context) { Window = this };
            ContentParent = new Widget.FrameLayout(context) { Id = Android.Resource.Id.Content };
            decor.AddView(ContentParent);
            DecorView = decor;
        }

        /// <summary>The root of a window's views: the host walks it to print the screen.</summary>
        internal sealed class DecorFrame : Widget.FrameLayout
        {
            public DecorFrame(Context context) : base(context) { }
            public Window Window;
        }

        public Context Context { get; }
        public View DecorView { get; }
        internal Widget.FrameLayout ContentParent { get; }
        public WindowManagerLayoutParams Attributes { get; } = new WindowManagerLayoutParams();
        public void SetContentView(View view) { ContentParent.RemoveAllViews(); if (view != null) ContentParent.AddView(view); }
        public View FindViewById(int id) => DecorView.FindViewById(id);
        public T FindViewById<T>(int id) where T : View => DecorView.FindViewById<T>(id);
        public void SetLayout(int width, int height) { Attributes.Width = width; Attributes.Height = height; }
    }

    public partial class WindowManagerLayoutParams : ViewGroup.LayoutParams
    {
        public WindowManagerLayoutParams() : base(MatchParent, MatchParent) { }
    }

    public partial interface IWindowManager : IJavaObject
    {
        Display DefaultDisplay { get; }
    }

    /// <summary>The window service (Context.WindowService): one 1080x1920 display.</summary>
    public partial class WindowManagerService : Java.Lang.Object, IWindowManager
    {
        public Display DefaultDisplay { get; } = new Display();
    }

    public partial class Display : Java.Lang.Object
    {
        public void GetRealSize(Android.Graphics.Point outSize) { outSize.X = 1080; outSize.Y = 1920; }
    }

    #endregion

    #region Gestures

    /// <summary>Detects taps, double taps, long presses and scrolls from a stream of touch events.</summary>
    public partial class GestureDetector : Java.Lang.Object
    {
        /// <summary>
        /// The slop and timeouts are fixed here, in pixels and milliseconds; Android takes them
        /// from ViewConfiguration and scales the slop by screen density.
        /// </summary>
        private const int TouchSlop = 16, DoubleTapTimeout = 300, LongPressTimeout = 500;
        private readonly IOnGestureListener listener;
        private IOnDoubleTapListener doubleTapListener;
        private MotionEvent down, previousUp;
        private float lastX, lastY;
        private bool moved, longPressed, inDoubleTap;
        private int longPressToken;

        public GestureDetector(Context context, IOnGestureListener listener)
        {
            this.listener = listener;
            doubleTapListener = listener as IOnDoubleTapListener;
        }

        public GestureDetector(IOnGestureListener listener) : this(null, listener) { }

        public bool IsLongpressEnabled { get; set; } = true;
        public void SetOnDoubleTapListener(IOnDoubleTapListener l) => doubleTapListener = l;

        public virtual bool OnTouchEvent(MotionEvent e)
        {
            var handled = false;
            switch (e.Action)
            {
                case MotionEventActions.Down:
                    var time = e.EventTime > 0 ? e.EventTime : System.Environment.TickCount64;
                    // A double tap is judged by time alone here; Android also requires the second
                    // Down to land near the first.
                    inDoubleTap = doubleTapListener != null && previousUp != null && down != null
                        && time - previousUp.EventTime < DoubleTapTimeout;
                    if (inDoubleTap)
                        handled |= doubleTapListener.OnDoubleTap(down) | doubleTapListener.OnDoubleTapEvent(e);
                    down = MotionEvent.Obtain(e);
                    if (down.EventTime == 0) down.EventTime = time;
                    lastX = e.X; lastY = e.Y;
                    moved = longPressed = false;
                    var token = ++longPressToken;
                    if (IsLongpressEnabled)
                        UiThread.Post(() =>
                        {
                            if (token != longPressToken || moved || down == null) return;
                            longPressed = true;
                            listener.OnLongPress(down);
                        }, LongPressTimeout);
                    handled |= listener.OnDown(e);
                    break;
                case MotionEventActions.Move:
                    if (down == null || longPressed) break;
                    if (!moved && Math.Abs(e.X - down.X) < TouchSlop && Math.Abs(e.Y - down.Y) < TouchSlop) break;
                    moved = true;
                    longPressToken++;
                    // OnFling and OnShowPress are never called here, unlike Android.
                    handled |= listener.OnScroll(down, e, lastX - e.X, lastY - e.Y);
                    lastX = e.X; lastY = e.Y;
                    break;
                case MotionEventActions.Up:
                    longPressToken++;
                    if (down == null) break;
                    if (inDoubleTap)
                        handled |= doubleTapListener.OnDoubleTapEvent(e);
                    else if (!moved && !longPressed)
                    {
                        handled |= listener.OnSingleTapUp(e);
                        if (doubleTapListener != null)
                        {
                            var tapDown = down;
                            UiThread.Post(() => { if (previousUp != null && down == tapDown) doubleTapListener.OnSingleTapConfirmed(tapDown); }, DoubleTapTimeout);
                        }
                    }
                    var tap = !moved && !longPressed && !inDoubleTap;
                    previousUp = tap ? MotionEvent.Obtain(e) : null;
                    if (previousUp != null && previousUp.EventTime == 0) previousUp.EventTime = System.Environment.TickCount64;
                    inDoubleTap = false;
                    break;
                case MotionEventActions.Cancel:
                    longPressToken++;
                    down = previousUp = null;
                    break;
            }
            return handled;
        }

        public partial interface IOnGestureListener : IJavaObject
        {
            bool OnDown(MotionEvent e);
            bool OnFling(MotionEvent e1, MotionEvent e2, float velocityX, float velocityY);
            void OnLongPress(MotionEvent e);
            bool OnScroll(MotionEvent e1, MotionEvent e2, float distanceX, float distanceY);
            void OnShowPress(MotionEvent e);
            bool OnSingleTapUp(MotionEvent e);
        }

        public partial interface IOnDoubleTapListener : IJavaObject
        {
            bool OnDoubleTap(MotionEvent e);
            bool OnDoubleTapEvent(MotionEvent e);
            bool OnSingleTapConfirmed(MotionEvent e);
        }

        public partial class SimpleOnGestureListener : Java.Lang.Object, IOnGestureListener, IOnDoubleTapListener
        {
            public virtual bool OnDown(MotionEvent e) => false;
            public virtual bool OnFling(MotionEvent e1, MotionEvent e2, float velocityX, float velocityY) => false;
            public virtual void OnLongPress(MotionEvent e) { }
            public virtual bool OnScroll(MotionEvent e1, MotionEvent e2, float distanceX, float distanceY) => false;
            public virtual void OnShowPress(MotionEvent e) { }
            public virtual bool OnSingleTapUp(MotionEvent e) => false;
            public virtual bool OnDoubleTap(MotionEvent e) => false;
            public virtual bool OnDoubleTapEvent(MotionEvent e) => false;
            public virtual bool OnSingleTapConfirmed(MotionEvent e) => false;
        }
    }

    #endregion
}

namespace Android.Views.Animations
{
    public partial class Animation : Java.Lang.Object
    {
        public Animation() { }
        public long Duration { get; set; }
        public bool FillAfter { get; set; }
        public bool HasStarted { get; private set; }
        public bool HasEnded { get; private set; }
        public void SetAnimationListener(IAnimationListener listener) => Listener = listener;
        internal IAnimationListener Listener;
        public event EventHandler<AnimationStartEventArgs> AnimationStart;
        public event EventHandler<AnimationEndEventArgs> AnimationEnd;
        public event EventHandler<AnimationRepeatEventArgs> AnimationRepeat;
        public virtual void Cancel() { }
        public virtual void Reset() { HasStarted = HasEnded = false; }

        internal void RunAtOnce()
        {
            HasStarted = true;
            Listener?.OnAnimationStart(this);
            AnimationStart?.Invoke(this, new AnimationStartEventArgs(this));
            HasEnded = true;
            Listener?.OnAnimationEnd(this);
            AnimationEnd?.Invoke(this, new AnimationEndEventArgs(this));
        }

        public partial interface IAnimationListener : IJavaObject
        {
            void OnAnimationEnd(Animation animation);
            void OnAnimationRepeat(Animation animation);
            void OnAnimationStart(Animation animation);
        }

        public partial class AnimationStartEventArgs : EventArgs { public AnimationStartEventArgs(Animation a) { Animation = a; } public Animation Animation { get; } }
        public partial class AnimationEndEventArgs : EventArgs { public AnimationEndEventArgs(Animation a) { Animation = a; } public Animation Animation { get; } }
        public partial class AnimationRepeatEventArgs : EventArgs { public AnimationRepeatEventArgs(Animation a) { Animation = a; } public Animation Animation { get; } }
    }

    public static partial class AnimationUtils
    {
        /// <summary>Checks the anim resource exists; the animation itself ends at once.</summary>
        public static Animation LoadAnimation(Context context, int id)
        {
            Android.Content.Res.ResourceTable.LoadXml(id);
            return new Animation();
        }
    }
}
