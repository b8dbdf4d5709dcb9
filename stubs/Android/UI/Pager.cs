// Stand-in for AndroidX ViewPager and ViewPager2 (Xamarin.AndroidX.ViewPager, .ViewPager2) and
// FragmentPagerAdapter: all pages are created, only the current one is visible; a swipe changes
// the current page and tells the page-change listeners as a user's drag would.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Runtime;
using Android.Views;
using AndroidX.Fragment.App;

namespace AndroidX.ViewPager.Widget
{
    public abstract partial class PagerAdapter : Java.Lang.Object
    {
        public const int PositionUnchanged = -1, PositionNone = -2;
        internal event Action Changed;

        protected PagerAdapter() { }
        protected PagerAdapter(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public abstract int Count { get; }
        public abstract bool IsViewFromObject(View view, Java.Lang.Object @object);
        public virtual Java.Lang.Object InstantiateItem(ViewGroup container, int position) => throw new Java.Lang.UnsupportedOperationException("Required method instantiateItem was not overridden");
        public virtual void DestroyItem(ViewGroup container, int position, Java.Lang.Object @object) { }
        public virtual void SetPrimaryItem(ViewGroup container, int position, Java.Lang.Object @object) { }
        public virtual void StartUpdate(ViewGroup container) { }
        public virtual void FinishUpdate(ViewGroup container) { }
        public virtual int GetItemPosition(Java.Lang.Object @object) => PositionUnchanged;
        public virtual Java.Lang.ICharSequence GetPageTitleFormatted(int position) => null;
        public virtual float GetPageWidth(int position) => 1f;
        public virtual void NotifyDataSetChanged() => Changed?.Invoke();
    }

    public partial class ViewPager : ViewGroup
    {
        public const int ScrollStateIdle = 0, ScrollStateDragging = 1, ScrollStateSettling = 2;

        private PagerAdapter adapter;
        private int current;
        private readonly List<Java.Lang.Object> items = new List<Java.Lang.Object>();
        private readonly List<IOnPageChangeListener> listeners = new List<IOnPageChangeListener>();
        private bool populatePosted;
        internal readonly List<Action<int>> PageSelectedInternal = new List<Action<int>>();
        internal readonly List<Action> AdapterChangedInternal = new List<Action>();

        public ViewPager(Context context) : base(context) { }
        /// <summary>
        /// The attribute set is ignored in this stub, unlike AndroidX, where it is passed on to the
        /// view base so that XML attributes take effect.
        /// </summary>
        public ViewPager(Context context, Android.Util.IAttributeSet attrs) : base(context) { }

        /// <summary>
        /// This is only stored; the stub creates every page anyway. AndroidX keeps just this many
        /// pages on each side of the current one and raises values below one to one.
        /// </summary>
        public int OffscreenPageLimit { get; set; } = 1;
        public int PageMargin { get; set; }
        public int ScrollState { get; private set; }

        public PagerAdapter Adapter
        {
            get => adapter;
            set
            {
                if (adapter == value) return;
                if (adapter != null)
                {
                    adapter.Changed -= SchedulePopulate;
                    adapter.StartUpdate(this);
                    for (int i = 0; i < items.Count; i++) adapter.DestroyItem(this, i, items[i]);
                    adapter.FinishUpdate(this);
                    items.Clear();
                }
                adapter = value;
                current = 0;
                if (adapter != null) adapter.Changed += SchedulePopulate;
                SchedulePopulate();
                foreach (var a in AdapterChangedInternal.ToList()) a();
            }
        }

        public int CurrentItem
        {
            get => current;
            set => SetCurrentItem(value, true);
        }

        public event EventHandler<PageSelectedEventArgs> PageSelected;
        public event EventHandler<PageScrollStateChangedEventArgs> PageScrollStateChanged;
        public event EventHandler<PageScrolledEventArgs> PageScrolled;
        public void AddOnPageChangeListener(IOnPageChangeListener listener) => listeners.Add(listener);
        public void RemoveOnPageChangeListener(IOnPageChangeListener listener) => listeners.Remove(listener);
        public void ClearOnPageChangeListeners() => listeners.Clear();

        public void SetCurrentItem(int item, bool smoothScroll) => Move(item, smoothScroll ? ScrollStateSettling : -1);

        /// <summary>The user swipes by a number of pages (negative: back).</summary>
        public void SimulateUserSwipe(int step) => Move(current + step, ScrollStateDragging);

        private void Move(int item, int state)
        {
            var count = adapter?.Count ?? 0;
            if (count == 0) return;
            item = Math.Clamp(item, 0, count - 1);
            if (state == ScrollStateDragging) SetState(ScrollStateDragging);
            if (item != current)
            {
                if (state >= 0) SetState(ScrollStateSettling);
                current = item;
                ShowCurrent();
                foreach (var l in listeners.ToList()) l.OnPageSelected(item);
                PageSelected?.Invoke(this, new PageSelectedEventArgs(item));
                foreach (var a in PageSelectedInternal.ToList()) a(item);
                // This stub reports scroll progress once with zero offsets. AndroidX calls
                // OnPageScrolled many times with fractional offsets while a page moves.
                foreach (var l in listeners.ToList()) l.OnPageScrolled(item, 0, 0);
                PageScrolled?.Invoke(this, new PageScrolledEventArgs(item, 0, 0));
            }
            if (state >= 0) SetState(ScrollStateIdle);
        }

        private void SetState(int state)
        {
            if (ScrollState == state) return;
            ScrollState = state;
            foreach (var l in listeners.ToList()) l.OnPageScrollStateChanged(state);
            PageScrollStateChanged?.Invoke(this, new PageScrollStateChangedEventArgs(state));
        }

        private void SchedulePopulate()
        {
            if (populatePosted) return;
            populatePosted = true;
            UiThread.Post(Populate, 0);
        }

        /// <summary>Instantiates every page (as ViewPager does for the pages near the current one).</summary>
        private void Populate()
        {
            populatePosted = false;
            if (adapter == null) return;
            var count = adapter.Count;
            adapter.StartUpdate(this);
            for (int i = items.Count - 1; i >= 0; i--)
            {
                // Here a page is destroyed only for PositionNone or when it is out of range. A
                // returned new position is ignored and the page keeps its index, whereas AndroidX
                // moves the page to that position.
                var pos = adapter.GetItemPosition(items[i]);
                if (pos == PagerAdapter.PositionNone || i >= count)
                {
                    adapter.DestroyItem(this, i, items[i]);
                    items.RemoveAt(i);
                }
            }
            while (items.Count < count) items.Add(adapter.InstantiateItem(this, items.Count));
            current = Math.Clamp(current, 0, Math.Max(0, count - 1));
            if (count > 0) adapter.SetPrimaryItem(this, current, items[current]);
            adapter.FinishUpdate(this);
            ShowCurrent();
        }

        private void ShowCurrent()
        {
            if (adapter == null) return;
            foreach (var child in Children.ToList())
            {
                var page = items.FindIndex(o => o != null && adapter.IsViewFromObject(child, o));
                child.Visibility = page == current ? ViewStates.Visible : ViewStates.Gone;
            }
        }

        public override void OnViewAdded(View child) => ShowCurrent();

        public partial interface IOnPageChangeListener : IJavaObject
        {
            void OnPageScrollStateChanged(int state);
            void OnPageScrolled(int position, float positionOffset, int positionOffsetPixels);
            void OnPageSelected(int position);
        }

        public partial class SimpleOnPageChangeListener : Java.Lang.Object, IOnPageChangeListener
        {
            public virtual void OnPageScrollStateChanged(int state) { }
            public virtual void OnPageScrolled(int position, float positionOffset, int positionOffsetPixels) { }
            public virtual void OnPageSelected(int position) { }
        }

        public partial class PageSelectedEventArgs : EventArgs { public PageSelectedEventArgs(int position) { Position = position; } public int Position { get; } }
        public partial class PageScrollStateChangedEventArgs : EventArgs { public PageScrollStateChangedEventArgs(int state) { State = state; } public int State { get; } }

        public partial class PageScrolledEventArgs : EventArgs
        {
            public PageScrolledEventArgs(int position, float positionOffset, int positionOffsetPixels) { Position = position; PositionOffset = positionOffset; PositionOffsetPixels = positionOffsetPixels; }
            public int Position { get; }
            public float PositionOffset { get; }
            public int PositionOffsetPixels { get; }
        }
    }
}

namespace AndroidX.Fragment.App
{
    /// <summary>Pages are fragments added to the pager (its id as container) through the given manager.</summary>
    public abstract partial class FragmentPagerAdapter : AndroidX.ViewPager.Widget.PagerAdapter
    {
        public const int BehaviorSetUserVisibleHint = 0, BehaviorResumeOnlyCurrentFragment = 1;
        private readonly FragmentManager manager;
        private FragmentTransaction transaction;
        private Fragment primary;

        protected FragmentPagerAdapter(FragmentManager fm) : this(fm, BehaviorSetUserVisibleHint) { }
        /// <summary>
        /// The behavior argument is dropped, so pages always get menu visibility and user-visible
        /// hints. AndroidX with BehaviorResumeOnlyCurrentFragment instead caps each non-current
        /// fragment at the STARTED lifecycle state.
        /// </summary>
        protected FragmentPagerAdapter(FragmentManager fm, int behavior) { manager = fm; }
        protected FragmentPagerAdapter(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public abstract Fragment GetItem(int position);
        public virtual long GetItemId(int position) => position;

        public override void StartUpdate(ViewGroup container)
        {
            if (container.Id == View.NoId) throw new Java.Lang.IllegalStateException($"ViewPager with adapter {this} requires a view id");
        }

        public override Java.Lang.Object InstantiateItem(ViewGroup container, int position)
        {
            transaction ??= manager.BeginTransaction();
            var name = $"android:switcher:{container.Id}:{GetItemId(position)}";
            var fragment = manager.FindFragmentByTag(name);
            if (fragment != null) transaction.Attach(fragment);
            else
            {
                fragment = GetItem(position);
                transaction.Add(container.Id, fragment, name);
            }
            if (fragment != primary)
            {
                fragment.SetMenuVisibility(false);
                fragment.UserVisibleHint = false;
            }
            return fragment;
        }

        public override void DestroyItem(ViewGroup container, int position, Java.Lang.Object @object)
        {
            transaction ??= manager.BeginTransaction();
            transaction.Detach((Fragment)@object);
        }

        public override void SetPrimaryItem(ViewGroup container, int position, Java.Lang.Object @object)
        {
            var fragment = @object as Fragment;
            if (fragment == primary) return;
            if (primary != null) { primary.SetMenuVisibility(false); primary.UserVisibleHint = false; }
            if (fragment != null) { fragment.SetMenuVisibility(true); fragment.UserVisibleHint = true; }
            primary = fragment;
        }

        public override void FinishUpdate(ViewGroup container)
        {
            var t = transaction;
            transaction = null;
            t?.CommitNowAllowingStateLoss();
        }

        public override bool IsViewFromObject(View view, Java.Lang.Object @object) => ((Fragment)@object).View == view;
    }
}

namespace AndroidX.ViewPager2.Widget
{
    /// <summary>Pages are the rows of a RecyclerView adapter; only the current one is visible.</summary>
    public sealed partial class ViewPager2 : ViewGroup
    {
        public const int ScrollStateIdle = 0, ScrollStateDragging = 1, ScrollStateSettling = 2;
        public const int OrientationHorizontal = 0, OrientationVertical = 1, OffscreenPageLimitDefault = -1;

        private readonly RecyclerView.Widget.RecyclerView pages;
        private readonly List<OnPageChangeCallback> callbacks = new List<OnPageChangeCallback>();
        private int current;
        internal readonly List<Action<int>> PageSelectedInternal = new List<Action<int>>();

        public ViewPager2(Context context) : base(context)
        {
            pages = new RecyclerView.Widget.RecyclerView(context);
            pages.SetLayoutManager(new RecyclerView.Widget.LinearLayoutManager(context, RecyclerView.Widget.RecyclerView.Horizontal, false));
            pages.AfterLayout = ShowCurrent;
            AddView(pages);
        }

        /// <summary>
        /// Attributes are ignored in this stub, so an orientation set in XML has no effect, unlike
        /// AndroidX.
        /// </summary>
        public ViewPager2(Context context, Android.Util.IAttributeSet attrs) : this(context) { }

        public RecyclerView.Widget.RecyclerView.Adapter Adapter
        {
            get => pages.GetAdapter();
            set
            {
                pages.SetAdapter(value);
                current = 0;
            }
        }

        public int CurrentItem
        {
            get => current;
            set => SetCurrentItem(value, true);
        }

        public int ScrollState { get; private set; }
        /// <summary>
        /// This is only stored; the inner list stays horizontal. In AndroidX, setting it changes
        /// the scrolling direction.
        /// </summary>
        public int Orientation { get; set; }
        /// <summary>
        /// This stub keeps any value and it has no effect. AndroidX throws for values below one
        /// other than OffscreenPageLimitDefault.
        /// </summary>
        public int OffscreenPageLimit { get; set; } = OffscreenPageLimitDefault;
        public bool UserInputEnabled { get; set; } = true;
        public bool IsUserInputEnabled => UserInputEnabled;
        /// <summary>
        /// This is fixed at false in the stub. AndroidX reports true between BeginFakeDrag and
        /// EndFakeDrag.
        /// </summary>
        public bool IsFakeDragging => false;

        public void RegisterOnPageChangeCallback(OnPageChangeCallback callback) => callbacks.Add(callback);
        public void UnregisterOnPageChangeCallback(OnPageChangeCallback callback) => callbacks.Remove(callback);

        public void SetCurrentItem(int item, bool smoothScroll) => Move(item, smoothScroll ? ScrollStateSettling : -1);

        /// <summary>The user swipes by a number of pages (negative: back).</summary>
        public void SimulateUserSwipe(int step)
        {
            if (UserInputEnabled) Move(current + step, ScrollStateDragging);
        }

        private void Move(int item, int state)
        {
            var count = Adapter?.ItemCount ?? 0;
            if (count == 0) return;
            item = Math.Clamp(item, 0, count - 1);
            if (state == ScrollStateDragging) SetState(ScrollStateDragging);
            if (item != current)
            {
                if (state >= 0) SetState(ScrollStateSettling);
                current = item;
                ShowCurrent();
                foreach (var c in callbacks.ToList()) c.OnPageSelected(item);
                foreach (var a in PageSelectedInternal.ToList()) a(item);
                foreach (var c in callbacks.ToList()) c.OnPageScrolled(item, 0, 0);
            }
            if (state >= 0) SetState(ScrollStateIdle);
        }

        private void SetState(int state)
        {
            if (ScrollState == state) return;
            ScrollState = state;
            foreach (var c in callbacks.ToList()) c.OnPageScrollStateChanged(state);
        }

        private void ShowCurrent()
        {
            var count = Adapter?.ItemCount ?? 0;
            if (count > 0 && current >= count) current = count - 1;
            for (int i = 0; i < pages.ChildCount; i++)
                pages.GetChildAt(i).Visibility = i == current ? ViewStates.Visible : ViewStates.Gone;
        }

        public abstract partial class OnPageChangeCallback : Java.Lang.Object
        {
            public virtual void OnPageScrolled(int position, float positionOffset, int positionOffsetPixels) { }
            public virtual void OnPageSelected(int position) { }
            public virtual void OnPageScrollStateChanged(int state) { }
        }
    }
}

namespace AndroidX.RecyclerView.Widget
{
    public partial class RecyclerView
    {
        internal Action AfterLayout;
    }
}
