// Stand-in for AndroidX layout containers (ConstraintLayout, CardView, DrawerLayout,
// CoordinatorLayout, Core NestedScrollView and GestureDetectorCompat): plain containers; a
// DrawerLayout shows its drawers (children after the first) only while open, a ConstraintLayout
// Group sets the visibility of the views it names.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Runtime;
using Android.Views;
using Android.Widget;

namespace Android.Views
{
    public partial class ViewGroup
    {
        /// <summary>The layout parameters this container gives its children (as generateLayoutParams does).</summary>
        internal virtual LayoutParams CreateLayoutParams(int width, int height) => new MarginLayoutParams(width, height);

        public partial class LayoutParams
        {
            /// <summary>Takes the layout_* attributes of a child element.</summary>
            internal virtual void ApplyXmlAttributes(Func<string, string> attr) { }
        }
    }

    public partial class View
    {
        public static partial class MeasureSpec
        {
            public static int MakeMeasureSpec(int size, MeasureSpecMode mode) => (size & 0x3fffffff) | (int)mode;
            public static int GetSize(int measureSpec) => measureSpec & 0x3fffffff;
            public static MeasureSpecMode GetMode(int measureSpec) => (MeasureSpecMode)(measureSpec & unchecked((int)0xc0000000));
        }

        public bool ClipToOutline { get; set; }
    }

    public enum MeasureSpecMode { Unspecified = 0, Exactly = 1073741824, AtMost = int.MinValue }
}

namespace Android.Widget
{
    public partial class LinearLayout
    {
        internal override ViewGroup.LayoutParams CreateLayoutParams(int width, int height) => new LayoutParams(width, height);

        public new partial class LayoutParams
        {
            internal override void ApplyXmlAttributes(Func<string, string> attr)
            {
                Gravity = Android.Views.LayoutInflater.Gravity(attr("layout_gravity"));
                if (float.TryParse(attr("layout_weight"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var w)) Weight = w;
            }
        }
    }

    public partial class FrameLayout
    {
        internal override ViewGroup.LayoutParams CreateLayoutParams(int width, int height) => new LayoutParams(width, height);

        public new partial class LayoutParams
        {
            internal override void ApplyXmlAttributes(Func<string, string> attr) => Gravity = Android.Views.LayoutInflater.Gravity(attr("layout_gravity"));
        }
    }
}

namespace AndroidX.ConstraintLayout.Widget
{
    public partial class ConstraintLayout : ViewGroup
    {
        public ConstraintLayout(Context context) : base(context) { }
        /// <summary>
        /// The attribute set is ignored in this stub, unlike AndroidX ConstraintLayout, which reads
        /// its layout attributes from it.
        /// </summary>
        public ConstraintLayout(Context context, Android.Util.IAttributeSet attrs) : base(context) { }

        internal override ViewGroup.LayoutParams CreateLayoutParams(int width, int height) => new LayoutParams(width, height);

        protected internal override void OnFinishInflate()
        {
            foreach (var helper in Children.OfType<ConstraintHelper>().ToList()) helper.Apply();
        }

        public new partial class LayoutParams : MarginLayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height) { }
            public LayoutParams(ViewGroup.LayoutParams source) : base(source) { }
            public string DimensionRatio { get; set; }
            public int MatchConstraintMaxHeight { get; set; }
            public int MatchConstraintMaxWidth { get; set; }
        }
    }

    public abstract partial class ConstraintHelper : View
    {
        protected ConstraintHelper(Context context) : base(context) { }
        internal string[] ReferencedNames = new string[0];

        public int[] ReferencedIds
        {
            get => ReferencedNames.Select(n => Android.Content.Res.ResourceTable.IdOf("id", n)).ToArray();
            set => ReferencedNames = value.Select(Android.Content.Res.ResourceTable.NameOf).Where(n => n != null).ToArray();
        }

        internal override void ApplyXmlAttributes(Func<string, string> attr)
        {
            if (attr("constraint_referenced_ids") is string ids)
                ReferencedNames = ids.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
        }

        internal virtual void Apply() { }
    }

    /// <summary>Sets its visibility on the views it references (app:constraint_referenced_ids).</summary>
    public partial class Group : ConstraintHelper
    {
        public Group(Context context) : base(context) { }

        public override ViewStates Visibility
        {
            get => base.Visibility;
            set { base.Visibility = value; Apply(); }
        }

        internal override void Apply()
        {
            if (!(Parent is ViewGroup parent)) return;
            foreach (var id in ReferencedIds.Where(i => i != 0))
                if (parent.FindViewById(id) is View v && v != this) v.Visibility = Visibility;
        }
    }
}

namespace AndroidX.CardView.Widget
{
    public partial class CardView : FrameLayout
    {
        public CardView(Context context) : base(context) { }
        public CardView(Context context, Android.Util.IAttributeSet attrs) : base(context) { }
    }
}

namespace AndroidX.DrawerLayout.Widget
{
    /// <summary>Children with a start/end layout_gravity are drawers, visible only while open.</summary>
    public partial class DrawerLayout : ViewGroup
    {
        private readonly List<IDrawerListener> listeners = new List<IDrawerListener>();

        public DrawerLayout(Context context) : base(context) { }
        public DrawerLayout(Context context, Android.Util.IAttributeSet attrs) : base(context) { }

        internal override ViewGroup.LayoutParams CreateLayoutParams(int width, int height) => new LayoutParams(width, height);

        private static int Side(View child) => (int)((child.LayoutParameters as LayoutParams)?.Gravity ?? GravityFlags.NoGravity) & 7;
        private IEnumerable<View> Drawers => Children.Where(c => Side(c) != 0);

        public override void OnViewAdded(View child)
        {
            if (Side(child) != 0) child.Visibility = ViewStates.Gone;
        }

        /// <summary>
        /// When no drawer has the requested side, this stub falls back to the first drawer, or null
        /// when there is none. AndroidX DrawerLayout instead throws an IllegalArgumentException
        /// from OpenDrawer and CloseDrawer in that case.
        /// </summary>
        private View DrawerAt(int gravity) => Drawers.FirstOrDefault(d => Side(d) == (gravity & 7)) ?? Drawers.FirstOrDefault();

        public void OpenDrawer(int gravity) => Open(DrawerAt(gravity), true);
        /// <summary>
        /// The animate argument is ignored here and the drawer simply becomes visible, whereas
        /// AndroidX DrawerLayout opens without animation when it is false.
        /// </summary>
        public void OpenDrawer(int gravity, bool animate) => Open(DrawerAt(gravity), true);
        public void OpenDrawer(View drawer) => Open(drawer, true);
        public void CloseDrawer(int gravity) => Open(DrawerAt(gravity), false);
        public void CloseDrawer(View drawer) => Open(drawer, false);
        public void CloseDrawers() { foreach (var d in Drawers.ToList()) Open(d, false); }
        public bool IsDrawerOpen(int gravity) => DrawerAt(gravity)?.Visibility == ViewStates.Visible;
        public bool IsDrawerOpen(View drawer) => drawer?.Visibility == ViewStates.Visible;
        public bool IsDrawerVisible(int gravity) => IsDrawerOpen(gravity);

        private void Open(View drawer, bool open)
        {
            if (drawer == null) return;
            var state = open ? ViewStates.Visible : ViewStates.Gone;
            if (drawer.Visibility == state) return;
            drawer.Visibility = state;
            // Only OnDrawerOpened and OnDrawerClosed are ever called in this stub. AndroidX
            // DrawerLayout also reports OnDrawerSlide and OnDrawerStateChanged as a drawer moves.
            foreach (var l in listeners.ToList()) { if (open) l.OnDrawerOpened(drawer); else l.OnDrawerClosed(drawer); }
            if (open) DrawerOpened?.Invoke(this, new DrawerOpenedEventArgs(drawer));
            else DrawerClosed?.Invoke(this, new DrawerClosedEventArgs(drawer));
        }

        public event EventHandler<DrawerOpenedEventArgs> DrawerOpened;
        public event EventHandler<DrawerClosedEventArgs> DrawerClosed;
        public void AddDrawerListener(IDrawerListener listener) => listeners.Add(listener);
        public void RemoveDrawerListener(IDrawerListener listener) => listeners.Remove(listener);

        public partial interface IDrawerListener : IJavaObject
        {
            void OnDrawerClosed(View drawerView);
            void OnDrawerOpened(View drawerView);
            void OnDrawerSlide(View drawerView, float slideOffset);
            void OnDrawerStateChanged(int newState);
        }

        public new partial class LayoutParams : MarginLayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height) { }
            public LayoutParams(ViewGroup.LayoutParams source) : base(source) { }
            public GravityFlags Gravity { get; set; }
            internal override void ApplyXmlAttributes(Func<string, string> attr) => Gravity = Android.Views.LayoutInflater.Gravity(attr("layout_gravity"));
        }

        public partial class DrawerOpenedEventArgs : EventArgs { public DrawerOpenedEventArgs(View drawerView) { DrawerView = drawerView; } public View DrawerView { get; } }
        public partial class DrawerClosedEventArgs : EventArgs { public DrawerClosedEventArgs(View drawerView) { DrawerView = drawerView; } public View DrawerView { get; } }
    }
}

namespace AndroidX.CoordinatorLayout.Widget
{
    public partial class CoordinatorLayout : ViewGroup
    {
        public CoordinatorLayout(Context context) : base(context) { }
        public CoordinatorLayout(Context context, Android.Util.IAttributeSet attrs) : base(context) { }

        internal override ViewGroup.LayoutParams CreateLayoutParams(int width, int height) => new LayoutParams(width, height);

        public new partial class LayoutParams : MarginLayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height) { }
            public LayoutParams(ViewGroup.LayoutParams source) : base(source) { }
            public Behavior Behavior { get; set; }
            public int Gravity { get; set; }
            public int AnchorId { get; set; } = View.NoId;
        }

        public abstract partial class Behavior : Java.Lang.Object
        {
            protected Behavior() { }
        }
    }
}

namespace AndroidX.Core.Widget
{
    public partial class NestedScrollView : FrameLayout
    {
        public NestedScrollView(Context context) : base(context) { }
    }
}

namespace AndroidX.Core.View
{
    public partial class GestureDetectorCompat : Java.Lang.Object
    {
        private readonly GestureDetector detector;

        public GestureDetectorCompat(Context context, GestureDetector.IOnGestureListener listener) { detector = new GestureDetector(context, listener); }

        public bool IsLongpressEnabled { get => detector.IsLongpressEnabled; set => detector.IsLongpressEnabled = value; }
        public bool OnTouchEvent(MotionEvent e) => detector.OnTouchEvent(e);
        public void SetOnDoubleTapListener(GestureDetector.IOnDoubleTapListener listener) => detector.SetOnDoubleTapListener(listener);
    }
}
