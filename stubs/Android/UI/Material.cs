// Stand-in for Material Components (Xamarin.Google.Android.Material): bottom sheets (behavior,
// dialog, dialog fragment), app bar, navigation drawer view, buttons and toggle groups, text
// fields, tabs, chips, slider and Snackbar (shown ones listed for the host).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Android.Content;
using Android.Runtime;
using Android.Views;
using Android.Widget;

namespace Google.Android.Material.BottomSheet
{
    using View = global::Android.Views.View;

    /// <summary>The state of a bottom sheet view; state changes tell the callbacks at once.</summary>
    public partial class BottomSheetBehavior : AndroidX.CoordinatorLayout.Widget.CoordinatorLayout.Behavior
    {
        public const int StateDragging = 1, StateSettling = 2, StateExpanded = 3, StateCollapsed = 4, StateHidden = 5, StateHalfExpanded = 6;
        public const int PeekHeightAuto = -1;

        private static readonly ConditionalWeakTable<View, BottomSheetBehavior> behaviors = new ConditionalWeakTable<View, BottomSheetBehavior>();
        private readonly List<BottomSheetCallback> callbacks = new List<BottomSheetCallback>();
        private View sheet;
        private int state = StateCollapsed;

        public BottomSheetBehavior() { }
        public BottomSheetBehavior(Context context, global::Android.Util.IAttributeSet attrs) { }

        public static BottomSheetBehavior From(View view)
        {
            if (view == null) throw new Java.Lang.IllegalArgumentException("The view is not associated with BottomSheetBehavior");
            // This stub gives any non-null view a behavior, created on the first call and kept per
            // view. Material throws IllegalArgumentException unless the view is a
            // CoordinatorLayout child whose layout params carry a BottomSheetBehavior.
            return behaviors.GetValue(view, v => new BottomSheetBehavior { sheet = v });
        }

        /// <summary>For the host: true when the view is a hidden bottom sheet.</summary>
        public static bool IsHidden(View view) => behaviors.TryGetValue(view, out var b) && b.state == StateHidden;

        public int PeekHeight { get; set; } = PeekHeightAuto;
        public bool Hideable { get; set; }
        public bool SkipCollapsed { get; set; }
        public bool Draggable { get; set; } = true;
        public float HalfExpandedRatio { get; set; } = 0.5f;

        public int State
        {
            get => state;
            set
            {
                if (value == state) return;
                if (value == StateHidden && !Hideable) throw new Java.Lang.IllegalArgumentException("Cannot set state: " + value);
                if (value == StateDragging || value == StateSettling) throw new Java.Lang.IllegalArgumentException("STATE_" + (value == StateDragging ? "DRAGGING" : "SETTLING") + " should not be set externally.");
                Settle(value, false);
            }
        }

        public void SetState(int value) => State = value;

        private void Settle(int target, bool dragged)
        {
            if (dragged) Dispatch(StateDragging);
            Dispatch(StateSettling);
            var offset = target == StateExpanded ? 1f : target == StateHidden ? -1f : target == StateHalfExpanded ? HalfExpandedRatio : 0f;
            // Each change gives one OnSlide call with the final offset, whereas Material animates
            // the sheet and reports a stream of intermediate offsets while it settles.
            foreach (var c in callbacks.ToList()) c.OnSlide(sheet, offset);
            Dispatch(target);
        }

        private void Dispatch(int newState)
        {
            state = newState;
            foreach (var c in callbacks.ToList()) c.OnStateChanged(sheet, newState);
        }

        /// <summary>The user drags the sheet up (expand) or down (collapse, or hide when hideable).</summary>
        public void SimulateUserDrag(bool up)
        {
            if (!Draggable) return;
            var target = up ? StateExpanded : state == StateExpanded && !SkipCollapsed ? StateCollapsed : Hideable ? StateHidden : StateCollapsed;
            if (target != state) Settle(target, true);
        }

        public void AddBottomSheetCallback(BottomSheetCallback callback) { if (!callbacks.Contains(callback)) callbacks.Add(callback); }
        public void RemoveBottomSheetCallback(BottomSheetCallback callback) => callbacks.Remove(callback);
        public void SetBottomSheetCallback(BottomSheetCallback callback) { callbacks.Clear(); if (callback != null) callbacks.Add(callback); }

        public abstract partial class BottomSheetCallback : Java.Lang.Object
        {
            public abstract void OnSlide(View bottomSheet, float slideOffset);
            public abstract void OnStateChanged(View bottomSheet, int newState);
        }
    }

    /// <summary>A dialog whose content sits in a frame (id design_bottom_sheet) with a BottomSheetBehavior.</summary>
    public partial class BottomSheetDialog : AndroidX.AppCompat.App.AppCompatDialog
    {
        private readonly FrameLayout sheet;

        public BottomSheetDialog(Context context) : this(context, 0) { }

        public BottomSheetDialog(Context context, int theme) : base(context, theme)
        {
            var id = global::Android.Content.Res.ResourceTable.IdOf("id", "design_bottom_sheet");
            sheet = new FrameLayout(context) { Id = id == 0 ? View.NoId : id };
            base.SetContentView(sheet);
        }

        public BottomSheetBehavior Behavior => BottomSheetBehavior.From(sheet);
        public bool DismissWithAnimation { get; set; }

        public override void SetContentView(View view)
        {
            sheet.RemoveAllViews();
            if (view != null) sheet.AddView(view);
        }

        public override void SetContentView(int layoutResID)
        {
            sheet.RemoveAllViews();
            LayoutInflater.Inflate(layoutResID, sheet, true);
        }

        public override void Cancel()
        {
            // This stub cancels at once even when DismissWithAnimation is set. In that case
            // Material's dialog first hides the sheet through its behavior and cancels only once
            // it is hidden.
            base.Cancel();
        }
    }

    public partial class BottomSheetDialogFragment
    {
        public BottomSheetDialogFragment() { }
        protected BottomSheetDialogFragment(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
        public override global::Android.App.Dialog OnCreateDialog(global::Android.OS.Bundle savedInstanceState) => new BottomSheetDialog(RequireContext(), Theme);
    }
}

namespace Google.Android.Material.AppBar
{
    using View = global::Android.Views.View;

    public partial class AppBarLayout : LinearLayout
    {
        private readonly List<IOnOffsetChangedListener> listeners = new List<IOnOffsetChangedListener>();
        private bool expanded = true;

        public AppBarLayout(Context context) : base(context) { Orientation = global::Android.Widget.Orientation.Vertical; }

        /// <summary>
        /// This stub sums the fixed heights of every child except Toolbars, with a floor of 1.
        /// Material sums the heights of the leading children that have scroll flags, and can return
        /// 0.
        /// </summary>
        public int TotalScrollRange => Math.Max(1, Children.Where(c => !(c is AndroidX.AppCompat.Widget.Toolbar)).Sum(c => c.LayoutParameters?.Height > 0 ? c.LayoutParameters.Height : 0));
        private int Offset => expanded ? 0 : -TotalScrollRange;

        public void SetExpanded(bool expanded) => SetExpanded(expanded, true);

        /// <summary>
        /// The animate argument is ignored, so listeners get one jump to 0 or to minus
        /// TotalScrollRange, whereas Material animates through intermediate offsets.
        /// </summary>
        public void SetExpanded(bool expanded, bool animate)
        {
            if (this.expanded == expanded) return;
            this.expanded = expanded;
            foreach (var l in listeners.ToList()) l.OnOffsetChanged(this, Offset);
        }

        public void AddOnOffsetChangedListener(IOnOffsetChangedListener listener)
        {
            if (listeners.Contains(listener)) return;
            listeners.Add(listener);
            UiThread.Post(() => { if (listeners.Contains(listener)) listener.OnOffsetChanged(this, Offset); }, 0);
        }

        public void RemoveOnOffsetChangedListener(IOnOffsetChangedListener listener) => listeners.Remove(listener);

        public partial interface IOnOffsetChangedListener : IJavaObject
        {
            void OnOffsetChanged(AppBarLayout appBarLayout, int verticalOffset);
        }
    }
}

namespace Google.Android.Material.Navigation
{
    using View = global::Android.Views.View;

    /// <summary>A drawer's menu (app:menu) and header; the host picks items through MenuHost.</summary>
    public partial class NavigationView : FrameLayout
    {
        private MenuImpl menu;
        private IOnNavigationItemSelectedListener listener;
        private readonly LinearLayout headers;

        public NavigationView(Context context) : base(context)
        {
            headers = new LinearLayout(context) { Orientation = global::Android.Widget.Orientation.Vertical };
            AddView(headers);
        }

        public IMenu Menu => menu ??= new AndroidX.AppCompat.View.Menu.MenuBuilder(Context);
        public void InflateMenu(int resId) => new MenuInflater(Context).Inflate(resId, Menu);
        public int HeaderCount => headers.ChildCount;
        public View GetHeaderView(int index) => headers.GetChildAt(index);
        public View InflateHeaderView(int resId) { var v = LayoutInflater.From(Context).Inflate(resId, headers, false); headers.AddView(v); return v; }
        public void AddHeaderView(View view) => headers.AddView(view);
        public IMenuItem CheckedItem => menu?.AllItems().FirstOrDefault(i => i.IsChecked);

        public void SetCheckedItem(int id)
        {
            var item = Menu.FindItem(id);
            if (item != null) SetCheckedItem(item);
        }

        public void SetCheckedItem(IMenuItem item)
        {
            foreach (var i in ((MenuImpl)Menu).AllItems()) if (i != item && i.IsCheckable) i.SetChecked(false);
            item.SetCheckable(true);
            item.SetChecked(true);
        }

        public event EventHandler<NavigationItemSelectedEventArgs> NavigationItemSelected;
        public void SetNavigationItemSelectedListener(IOnNavigationItemSelectedListener l) => listener = l;

        internal bool PerformItemSelected(IMenuItem item)
        {
            var handled = false;
            if (NavigationItemSelected != null)
            {
                var args = new NavigationItemSelectedEventArgs(true, item);
                NavigationItemSelected(this, args);
                handled = args.Handled;
            }
            if (listener != null) handled |= listener.OnNavigationItemSelected(item);
            if (handled && item.IsCheckable) SetCheckedItem(item);
            return handled;
        }

        internal override void ApplyXmlAttributes(Func<string, string> attr)
        {
            if (attr("menu") is string m) InflateMenu(global::Android.Content.Res.ResourceTable.IdOfReference(m));
            if (attr("headerLayout") is string h) InflateHeaderView(global::Android.Content.Res.ResourceTable.IdOfReference(h));
        }

        public partial class NavigationItemSelectedEventArgs : EventArgs
        {
            public NavigationItemSelectedEventArgs(bool handled, IMenuItem menuItem) { Handled = handled; MenuItem = menuItem; }
            public bool Handled { get; set; }
            public IMenuItem MenuItem { get; }
        }

        public partial interface IOnNavigationItemSelectedListener : IJavaObject
        {
            bool OnNavigationItemSelected(IMenuItem menuItem);
        }
    }
}

namespace Google.Android.Material.Button
{
    /// <summary>A button that can be checked (inside a MaterialButtonToggleGroup a tap toggles it).</summary>
    public partial class MaterialButton : AndroidX.AppCompat.Widget.AppCompatButton
    {
        private bool isChecked;

        public MaterialButton(Context context) : base(context) { }

        public bool Checkable { get; set; }

        public bool Checked
        {
            get => isChecked;
            set
            {
                if (isChecked == value) return;
                if (Parent is MaterialButtonToggleGroup group && Id != NoId) { if (value) group.Check(Id); else group.Uncheck(Id); }
                else if (Checkable) isChecked = value;
            }
        }

        internal void SetCheckedInternal(bool value) => isChecked = value;
        public void Toggle() => Checked = !Checked;

        public override bool PerformClick()
        {
            if (!Enabled) return false;
            if (Checkable || Parent is MaterialButtonToggleGroup) Toggle();
            base.PerformClick();
            return true;
        }

        public int IconResource { get; set; }
        /// <summary>
        /// This stub only stores the id and loads no icon drawable, unlike Material's button.
        /// </summary>
        public void SetIconResource(int id) => IconResource = id;

        internal override void ApplyXmlAttributes(Func<string, string> attr)
        {
            base.ApplyXmlAttributes(attr);
            if (LayoutInflater.Bool(attr("checkable")) is bool c) Checkable = c;
            if (LayoutInflater.Bool(attr("checked")) is bool on) isChecked = on;
        }
    }

    public partial class MaterialButtonToggleGroup : LinearLayout
    {
        private readonly List<IOnButtonCheckedListener> listeners = new List<IOnButtonCheckedListener>();

        public MaterialButtonToggleGroup(Context context) : base(context) { }

        public bool SingleSelection { get; set; }
        public bool SelectionRequired { get; set; }
        private IEnumerable<MaterialButton> Buttons => Children.OfType<MaterialButton>();
        public int CheckedButtonId => SingleSelection ? Buttons.FirstOrDefault(b => b.Checked)?.Id ?? NoId : NoId;
        public IList<int> CheckedButtonIds => Buttons.Where(b => b.Checked).Select(b => b.Id).ToList();

        public event EventHandler<ButtonCheckedEventArgs> ButtonChecked;
        public void AddOnButtonCheckedListener(IOnButtonCheckedListener l) => listeners.Add(l);
        public void RemoveOnButtonCheckedListener(IOnButtonCheckedListener l) => listeners.Remove(l);
        public void ClearOnButtonCheckedListeners() => listeners.Clear();

        public void Check(int id) => Update(b => b.Id == id ? true : SingleSelection ? false : b.Checked);

        public void Uncheck(int id)
        {
            if (SelectionRequired && CheckedButtonIds.SequenceEqual(new[] { id })) return;
            Update(b => b.Id == id ? false : b.Checked);
        }

        public void ClearChecked() => Update(b => false);

        /// <summary>Sets every button's state, then tells the listeners about each change in child order.</summary>
        private void Update(Func<MaterialButton, bool> state)
        {
            var changed = new List<MaterialButton>();
            foreach (var b in Buttons.ToList())
            {
                var now = state(b);
                if (now == b.Checked) continue;
                b.SetCheckedInternal(now);
                changed.Add(b);
            }
            foreach (var b in changed)
            {
                ButtonChecked?.Invoke(this, new ButtonCheckedEventArgs(b.Id, b.Checked));
                foreach (var l in listeners.ToList()) l.OnButtonChecked(this, b.Id, b.Checked);
            }
        }

        internal override void ApplyXmlAttributes(Func<string, string> attr)
        {
            if (LayoutInflater.Bool(attr("singleSelection")) is bool s) SingleSelection = s;
            if (LayoutInflater.Bool(attr("selectionRequired")) is bool r) SelectionRequired = r;
        }

        public partial class ButtonCheckedEventArgs : EventArgs
        {
            public ButtonCheckedEventArgs(int checkedId, bool isChecked) { CheckedId = checkedId; IsChecked = isChecked; }
            public int CheckedId { get; }
            public bool IsChecked { get; }
        }

        public partial interface IOnButtonCheckedListener : IJavaObject
        {
            void OnButtonChecked(MaterialButtonToggleGroup group, int checkedId, bool isChecked);
        }
    }
}

namespace Google.Android.Material.FloatingActionButton
{
    public partial class FloatingActionButton : ImageButton
    {
        public FloatingActionButton(Context context) : base(context) { }
        public void Show() => Visibility = ViewStates.Visible;
        public void Hide() => Visibility = ViewStates.Gone;
        public bool IsOrWillBeShown => Visibility == ViewStates.Visible;
        public bool IsOrWillBeHidden => Visibility != ViewStates.Visible;
    }
}

namespace Google.Android.Material.TextField
{
    public partial class TextInputEditText : AndroidX.AppCompat.Widget.AppCompatEditText
    {
        public TextInputEditText(Context context) : base(context) { }
    }
}

namespace Google.Android.Material.Tabs
{
    using View = global::Android.Views.View;

    /// <summary>Tabs as views: each tab's text is a TextView with id android:id/text1; a tap selects it.</summary>
    public partial class TabLayout : HorizontalScrollView
    {
        private readonly List<Tab> tabs = new List<Tab>();
        private readonly List<IOnTabSelectedListener> listeners = new List<IOnTabSelectedListener>();
        private readonly LinearLayout strip;
        private Tab selected;
        private AndroidX.ViewPager.Widget.ViewPager pager;

        public TabLayout(Context context) : base(context)
        {
            strip = new LinearLayout(context);
            base.AddView(strip, -1, new ViewGroup.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.MatchParent));
        }

        public int TabCount => tabs.Count;
        public int SelectedTabPosition => selected?.Position ?? -1;
        public Tab GetTabAt(int index) => index >= 0 && index < tabs.Count ? tabs[index] : null;
        public int TabMode { get; set; }
        public int TabGravity { get; set; }

        public event EventHandler<TabSelectedEventArgs> TabSelected;
        public event EventHandler<TabUnselectedEventArgs> TabUnselected;
        public event EventHandler<TabReselectedEventArgs> TabReselected;
        public void AddOnTabSelectedListener(IOnTabSelectedListener l) => listeners.Add(l);
        public void RemoveOnTabSelectedListener(IOnTabSelectedListener l) => listeners.Remove(l);
        public void ClearOnTabSelectedListeners() => listeners.Clear();

        public Tab NewTab() => new Tab(this);
        public void AddTab(Tab tab) => AddTab(tab, tabs.Count == 0);
        public void AddTab(Tab tab, bool setSelected) => AddTab(tab, tabs.Count, setSelected);

        public void AddTab(Tab tab, int position, bool setSelected)
        {
            tabs.Insert(position, tab);
            strip.AddView(tab.View, position);
            if (setSelected) SelectTab(tab);
        }

        public void RemoveTabAt(int position)
        {
            var tab = tabs[position];
            tabs.RemoveAt(position);
            strip.RemoveView(tab.View);
            // In this stub, removing the selected tab leaves no tab selected and tells no
            // listener. Material instead selects the tab before it, or the first tab.
            if (selected == tab) selected = null;
        }

        public void RemoveAllTabs()
        {
            tabs.Clear();
            strip.RemoveAllViews();
            selected = null;
        }

        public void SelectTab(Tab tab) => SelectTab(tab, true);

        public void SelectTab(Tab tab, bool updateIndicator)
        {
            if (tab == selected)
            {
                if (tab != null)
                {
                    TabReselected?.Invoke(this, new TabReselectedEventArgs(tab));
                    foreach (var l in listeners.ToList()) l.OnTabReselected(tab);
                }
                return;
            }
            var old = selected;
            selected = tab;
            foreach (var t in tabs) t.View.Selected = t == tab;
            if (old != null)
            {
                TabUnselected?.Invoke(this, new TabUnselectedEventArgs(old));
                foreach (var l in listeners.ToList()) l.OnTabUnselected(old);
            }
            if (tab != null)
            {
                TabSelected?.Invoke(this, new TabSelectedEventArgs(tab));
                foreach (var l in listeners.ToList()) l.OnTabSelected(tab);
                if (pager != null && pager.CurrentItem != tab.Position) pager.CurrentItem = tab.Position;
            }
        }

        public void SetupWithViewPager(AndroidX.ViewPager.Widget.ViewPager viewPager) => SetupWithViewPager(viewPager, true);

        public void SetupWithViewPager(AndroidX.ViewPager.Widget.ViewPager viewPager, bool autoRefresh)
        {
            pager?.PageSelectedInternal.Remove(PagerPageSelected);
            pager?.AdapterChangedInternal.Remove(PopulateFromPager);
            pager = viewPager;
            if (pager == null) return;
            pager.PageSelectedInternal.Add(PagerPageSelected);
            pager.AdapterChangedInternal.Add(PopulateFromPager);
            PopulateFromPager();
        }

        private void PagerPageSelected(int position)
        {
            var tab = GetTabAt(position);
            if (tab != null && tab != selected) SelectTab(tab);
        }

        private void PopulateFromPager()
        {
            RemoveAllTabs();
            var adapter = pager?.Adapter;
            if (adapter == null) return;
            for (int i = 0; i < adapter.Count; i++)
                AddTab(NewTab().SetText(adapter.GetPageTitleFormatted(i)?.ToString()), false);
            if (tabs.Count > 0) SelectTab(GetTabAt(Math.Min(pager.CurrentItem, tabs.Count - 1)));
        }

        public override void AddView(View child, int index, ViewGroup.LayoutParams @params)
        {
            if (child is TabItem item)
            {
                AddTab(NewTab().SetText(item.Text));
                return;
            }
            base.AddView(child, index, @params);
        }

        public partial class Tab : Java.Lang.Object
        {
            private readonly TextView text;

            internal Tab(TabLayout parent)
            {
                Parent = parent;
                View = new LinearLayout(parent.Context) { Clickable = true };
                text = new TextView(parent.Context) { Id = global::Android.Resource.Id.Text1 };
                View.AddView(text);
                View.Click += (s, e) => Select();
            }

            public TabLayout Parent { get; }
            public LinearLayout View { get; }
            public string Text { get => text.Text; set => text.Text = value; }
            public Java.Lang.ICharSequence TextFormatted { get => new Java.Lang.String(Text); set => Text = value?.ToString(); }
            public int Position => Parent.tabs.IndexOf(this);
            public bool IsSelected => Parent.selected == this;
            public Java.Lang.Object Tag { get; set; }
            public View CustomView { get; private set; }
            public Tab SetText(string value) { Text = value; return this; }
            public Tab SetText(Java.Lang.ICharSequence value) { Text = value?.ToString(); return this; }
            public Tab SetText(int resId) { Text = TextView.ResourceText(resId); return this; }
            /// <summary>
            /// This stub ignores the icon id, whereas Material sets the tab's icon.
            /// </summary>
            public Tab SetIcon(int resId) => this;
            public Tab SetTag(Java.Lang.Object tag) { Tag = tag; return this; }
            /// <summary>
            /// The custom view is added beside the default text, and an earlier custom view stays.
            /// Material's tab shows the custom view in place of its default text and icon.
            /// </summary>
            public Tab SetCustomView(View view) { CustomView = view; if (view != null) View.AddView(view); return this; }
            public void Select() => Parent.SelectTab(this);
        }

        public partial class TabSelectedEventArgs : EventArgs { public TabSelectedEventArgs(Tab tab) { Tab = tab; } public Tab Tab { get; } }
        public partial class TabUnselectedEventArgs : EventArgs { public TabUnselectedEventArgs(Tab tab) { Tab = tab; } public Tab Tab { get; } }
        public partial class TabReselectedEventArgs : EventArgs { public TabReselectedEventArgs(Tab tab) { Tab = tab; } public Tab Tab { get; } }

        public partial interface IOnTabSelectedListener : IJavaObject
        {
            void OnTabReselected(Tab tab);
            void OnTabSelected(Tab tab);
            void OnTabUnselected(Tab tab);
        }
    }

    public partial class TabItem : View
    {
        public TabItem(Context context) : base(context) { }
        public string Text { get; set; }

        internal override void ApplyXmlAttributes(Func<string, string> attr)
        {
            if (attr("text") is string t) Text = LayoutInflater.Text(t);
        }
    }

    /// <summary>Keeps a TabLayout's tabs in step with a ViewPager2.</summary>
    public partial class TabLayoutMediator : Java.Lang.Object
    {
        private readonly TabLayout tabs;
        private readonly AndroidX.ViewPager2.Widget.ViewPager2 pager;
        private readonly ITabConfigurationStrategy strategy;

        public TabLayoutMediator(TabLayout tabLayout, AndroidX.ViewPager2.Widget.ViewPager2 viewPager, ITabConfigurationStrategy tabConfigurationStrategy)
        {
            tabs = tabLayout;
            pager = viewPager;
            strategy = tabConfigurationStrategy;
        }

        public bool IsAttached { get; private set; }

        public void Attach()
        {
            if (IsAttached) throw new Java.Lang.IllegalStateException("TabLayoutMediator is already attached");
            IsAttached = true;
            tabs.RemoveAllTabs();
            // A missing adapter gives zero tabs here. Material throws IllegalStateException when
            // attaching before the ViewPager2 has an adapter, and it also rebuilds the tabs on
            // adapter changes, which this stub does not.
            var count = pager.Adapter?.ItemCount ?? 0;
            for (int i = 0; i < count; i++)
            {
                var tab = tabs.NewTab();
                strategy.OnConfigureTab(tab, i);
                tabs.AddTab(tab, false);
            }
            if (count > 0) tabs.SelectTab(tabs.GetTabAt(Math.Min(pager.CurrentItem, count - 1)));
            tabs.TabSelected += (s, e) => { if (pager.CurrentItem != e.Tab.Position) pager.SetCurrentItem(e.Tab.Position, true); };
            pager.PageSelectedInternal.Add(p => { var t = tabs.GetTabAt(p); if (t != null && !t.IsSelected) tabs.SelectTab(t); });
        }

        /// <summary>
        /// This stub only clears the flag, so the TabSelected handler and page callback added by
        /// Attach stay registered. Material's Detach removes its listeners and callbacks.
        /// </summary>
        public void Detach() => IsAttached = false;

        public partial interface ITabConfigurationStrategy : IJavaObject
        {
            void OnConfigureTab(TabLayout.Tab tab, int position);
        }
    }
}

namespace Google.Android.Material.Chip
{
    public partial class Chip : AndroidX.AppCompat.Widget.AppCompatCheckBox
    {
        public Chip(Context context) : base(context) { }
    }
}

namespace Google.Android.Material.Slider
{
    public partial class Slider : global::Android.Views.View
    {
        public Slider(Context context) : base(context) { }
        public float Value { get; set; }
    }
}

namespace Google.Android.Material.Snackbar
{
    using View = global::Android.Views.View;

    /// <summary>A shown snackbar is added to Snackbar.Shown; its action can be tapped with PerformAction.</summary>
    public partial class Snackbar : Java.Lang.Object
    {
        public const int LengthIndefinite = -2, LengthShort = -1, LengthLong = 0;
        public static readonly List<Snackbar> Shown = new List<Snackbar>();
        private Action<View> action;

        private Snackbar(View view, string text, int duration) { View = view; Text = text; Duration = duration; }

        public View View { get; }
        public string Text { get; private set; }
        public string ActionText { get; private set; }
        public int Duration { get; set; }
        public bool IsShown => Shown.Contains(this);

        /// <summary>
        /// This stub looks up no parent, whereas Material throws IllegalArgumentException when no
        /// suitable parent is found from the view.
        /// </summary>
        public static Snackbar Make(View view, string text, int duration) => new Snackbar(view, text, duration);
        public static Snackbar Make(View view, Java.Lang.ICharSequence text, int duration) => new Snackbar(view, text?.ToString(), duration);
        public static Snackbar Make(View view, int resId, int duration) => new Snackbar(view, TextView.ResourceText(resId), duration);

        public Snackbar SetText(string text) { Text = text; return this; }
        public Snackbar SetAction(string text, Action<View> clickHandler) { ActionText = text; action = clickHandler; return this; }
        public Snackbar SetAction(int resId, Action<View> clickHandler) => SetAction(TextView.ResourceText(resId), clickHandler);
        public Snackbar SetAction(Java.Lang.ICharSequence text, View.IOnClickListener listener) => SetAction(text?.ToString(), v => listener?.OnClick(v));
        /// <summary>
        /// Both setters ignore their argument and return the snackbar unchanged.
        /// </summary>
        public Snackbar SetActionTextColor(global::Android.Graphics.Color color) => this;
        public Snackbar SetAnchorView(View anchor) => this;

        /// <summary>
        /// The duration is ignored: a shown snackbar stays in Shown until Dismiss or PerformAction
        /// is called. Material instead queues it and dismisses it after its duration.
        /// </summary>
        public void Show() { lock (Shown) if (!Shown.Contains(this)) Shown.Add(this); }
        public void Dismiss() { lock (Shown) Shown.Remove(this); }

        /// <summary>The user taps the action: it runs and the snackbar goes.</summary>
        public void PerformAction()
        {
            // This stub dismisses before running the action, whereas Material runs the click
            // listener first and then dismisses.
            Dismiss();
            action?.Invoke(View);
        }

        public override string ToString() => ActionText == null ? Text : $"{Text} [{ActionText}]";
    }
}
