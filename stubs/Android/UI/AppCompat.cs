// Stand-in for AndroidX AppCompat (Xamarin.AndroidX.AppCompat): AppCompatActivity with its
// support action bar, AppCompatDialogFragment, Toolbar (title, navigation button with id
// android:id/home, menu, action views), SearchView and the AppCompat widget classes.
using System;
using System.Linq;
using Android.Content;
using Android.Runtime;
using Android.Views;
using Android.Widget;

namespace AndroidX.AppCompat.App
{
    using View = Android.Views.View;
    using Toolbar = AndroidX.AppCompat.Widget.Toolbar;

    public partial class AppCompatActivity
    {
        private ActionBar actionBar;

        public AppCompatActivity() { }
        protected AppCompatActivity(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public ActionBar SupportActionBar => actionBar;

        /// <summary>The toolbar shows the activity's title and options menu; its navigation button is "home".</summary>
        public void SetSupportActionBar(Toolbar toolbar)
        {
            if (actionBar?.Toolbar != null) actionBar.Toolbar.ActionBarOwner = null;
            actionBar = toolbar == null ? null : new ActionBar(toolbar);
            if (toolbar == null) return;
            toolbar.ActionBarOwner = this;
            if (Title != null) toolbar.Title = Title;
            if (OptionsMenu != null) toolbar.ShowMenu(OptionsMenu);
            InvalidateOptionsMenu();
        }

        public virtual bool OnSupportNavigateUp() => false;
        /// <summary>
        /// The up intent is ignored and the activity just finishes, unlike AppCompat, which
        /// navigates up to the activity the intent names.
        /// </summary>
        public void SupportNavigateUpTo(Intent upIntent) => Finish();
        /// <summary>
        /// This stub always returns true, ignores featureId and requests nothing, while AppCompat
        /// returns whether the feature could be requested.
        /// </summary>
        public bool SupportRequestWindowFeature(int featureId) => true;

        public override bool OnMenuItemSelected(int featureId, IMenuItem item)
        {
            if (base.OnMenuItemSelected(featureId, item)) return true;
            return item.ItemId == Android.Resource.Id.Home && actionBar != null && actionBar.HomeAsUp && OnSupportNavigateUp();
        }

        internal override void OnTitleChanged(string title)
        {
            if (actionBar != null) actionBar.Title = title;
        }

        internal override void OptionsMenuBuilt(MenuImpl menu) => actionBar?.Toolbar.ShowMenu(menu);
    }

    /// <summary>The support action bar: a toolbar set with SetSupportActionBar.</summary>
    public partial class ActionBar : Java.Lang.Object
    {
        internal ActionBar(Toolbar toolbar) { Toolbar = toolbar; }
        internal Toolbar Toolbar { get; }
        internal bool HomeAsUp;

        public string Title { get => Toolbar.Title; set => Toolbar.Title = value; }
        public string Subtitle { get => Toolbar.Subtitle; set => Toolbar.Subtitle = value; }
        public void SetTitle(int resId) => Title = resId == 0 ? throw new Android.Content.Res.NotFoundException("String resource ID #0x0") : TextView.ResourceText(resId);
        public void SetSubtitle(int resId) => Subtitle = TextView.ResourceText(resId);
        public bool IsShowing => Toolbar.Visibility == ViewStates.Visible;
        public void Show() => Toolbar.Visibility = ViewStates.Visible;
        public void Hide() => Toolbar.Visibility = ViewStates.Gone;

        public void SetDisplayHomeAsUpEnabled(bool showHomeAsUp)
        {
            HomeAsUp = showHomeAsUp;
            Toolbar.NavigationVisible = showHomeAsUp;
        }

        /// <summary>
        /// These three setters have empty bodies here, so for example the title stays shown after
        /// SetDisplayShowTitleEnabled(false). AppCompat's action bar applies each of these display
        /// options.
        /// </summary>
        public void SetHomeButtonEnabled(bool enabled) { }
        public void SetDisplayShowHomeEnabled(bool showHome) { }
        public void SetDisplayShowTitleEnabled(bool showTitle) { }
        public void SetHomeAsUpIndicator(int resId) => Toolbar.NavigationIconResource = resId;
        /// <summary>
        /// A drawable indicator is ignored in this stub, whereas AppCompat shows it as the
        /// navigation icon.
        /// </summary>
        public void SetHomeAsUpIndicator(Android.Graphics.Drawables.Drawable indicator) { }
    }

    public partial class AppCompatDialogFragment
    {
        public AppCompatDialogFragment() { }
        protected AppCompatDialogFragment(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
        public override Android.App.Dialog OnCreateDialog(Android.OS.Bundle savedInstanceState) => new AppCompatDialog(RequireContext(), Theme);
    }
}

namespace AndroidX.AppCompat.View.Menu
{
    public partial class MenuBuilder : Android.Views.MenuImpl
    {
        public MenuBuilder(Context context) : base(context) { }
        /// <summary>
        /// This is empty in this stub, whereas in AppCompat it lets item icons show in overflow
        /// menus.
        /// </summary>
        public void SetOptionalIconsVisible(bool visible) { }
    }
}

namespace AndroidX.AppCompat.Widget
{
    using View = Android.Views.View;

    public partial class Toolbar : ViewGroup
    {
        private readonly ImageButton navButton;
        private MenuImpl menu;
        private IOnMenuItemClickListener menuListener;
        private View.IOnClickListener navListener;
        private string title, subtitle;

        public Toolbar(Context context) : base(context)
        {
            navButton = new ImageButton(context) { Id = Android.Resource.Id.Home, Visibility = ViewStates.Gone };
            navButton.Click += (s, e) => PerformNavigationClick();
            AddView(navButton);
        }

        public Toolbar(Context context, Android.Util.IAttributeSet attrs) : this(context) { }
        protected Toolbar(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        internal Android.App.Activity ActionBarOwner;

        public string Title { get => title; set => title = value; }
        public string Subtitle { get => subtitle; set => subtitle = value; }
        public Java.Lang.ICharSequence TitleFormatted { get => title == null ? null : new Java.Lang.String(title); set => title = value?.ToString(); }
        public Java.Lang.ICharSequence SubtitleFormatted { get => subtitle == null ? null : new Java.Lang.String(subtitle); set => subtitle = value?.ToString(); }
        public void SetTitle(int resId) => Title = TextView.ResourceText(resId);
        public void SetSubtitle(int resId) => Subtitle = TextView.ResourceText(resId);

        public IMenu Menu => menu ??= new AndroidX.AppCompat.View.Menu.MenuBuilder(Context);

        public void InflateMenu(int resId)
        {
            new MenuInflater(Context).Inflate(resId, Menu);
            RefreshActionViews();
        }

        internal void ShowMenu(MenuImpl options)
        {
            menu = options;
            RefreshActionViews();
        }

        /// <summary>Action views of the menu's items (a SearchView...) are children of the toolbar.</summary>
        private void RefreshActionViews()
        {
            for (int i = ChildCount - 1; i >= 0; i--)
                if (GetChildAt(i) != navButton) RemoveViewAt(i);
            foreach (var item in ((MenuImpl)Menu).Items.Where(i => i.ActionView != null))
            {
                var view = item.ActionView;
                if (view.Id == NoId && item.ItemId != 0) view.Id = item.ItemId;
                (view.Parent as ViewGroup)?.RemoveView(view);
                AddView(view);
            }
        }

        public event EventHandler<MenuItemClickEventArgs> MenuItemClick;
        public event EventHandler<NavigationClickEventArgs> NavigationClick;
        public void SetOnMenuItemClickListener(IOnMenuItemClickListener listener) => menuListener = listener;
        public void SetNavigationOnClickListener(View.IOnClickListener listener) { navListener = listener; }

        internal int NavigationIconResource
        {
            get => navButton.ImageResourceId;
            set { navButton.SetImageResource(value); }
        }

        internal bool NavigationVisible { set => navButton.Visibility = value ? ViewStates.Visible : ViewStates.Gone; }
        internal bool HasNavigation => navButton.Visibility == ViewStates.Visible;

        public Android.Graphics.Drawables.Drawable NavigationIcon => navButton.Drawable;

        public void SetNavigationIcon(int resId)
        {
            NavigationIconResource = resId;
            NavigationVisible = resId != 0;
        }

        public void SetNavigationIcon(Android.Graphics.Drawables.Drawable icon)
        {
            navButton.SetImageDrawable(icon);
            NavigationVisible = icon != null;
        }


        internal void PerformNavigationClick()
        {
            if (ActionBarOwner != null && NavigationClick == null && navListener == null)
            {
                ActionBarOwner.SelectOptionsItem(new MenuItemImpl(new MenuImpl(Context), 0, Android.Resource.Id.Home, 0));
                return;
            }
            NavigationClick?.Invoke(this, new NavigationClickEventArgs(navButton));
            navListener?.OnClick(navButton);
        }

        internal bool PerformMenuItemClick(IMenuItem item)
        {
            if (ActionBarOwner != null && menu == ActionBarOwner.OptionsMenu) return ActionBarOwner.SelectOptionsItem(item);
            var handled = false;
            if (MenuItemClick != null)
            {
                var args = new MenuItemClickEventArgs(true, item);
                MenuItemClick(this, args);
                handled = args.Handled;
            }
            if (menuListener != null) handled |= menuListener.OnMenuItemClick(item);
            return handled;
        }

        internal override void ApplyXmlAttributes(Func<string, string> attr)
        {
            if (attr("title") is string t) Title = LayoutInflater.Text(t);
            if (attr("subtitle") is string s) Subtitle = LayoutInflater.Text(s);
            if (attr("navigationIcon") is string icon) SetNavigationIcon(Android.Content.Res.ResourceTable.IdOfReference(icon));
            if (attr("menu") is string m) InflateMenu(Android.Content.Res.ResourceTable.IdOfReference(m));
        }

        public partial class MenuItemClickEventArgs : EventArgs
        {
            public MenuItemClickEventArgs(bool handled, IMenuItem item) { Handled = handled; Item = item; }
            public bool Handled { get; set; }
            public IMenuItem Item { get; }
        }

        public partial class NavigationClickEventArgs : EventArgs
        {
            public NavigationClickEventArgs(View v) { V = v; }
            public View V { get; }
        }

        public partial interface IOnMenuItemClickListener : IJavaObject
        {
            bool OnMenuItemClick(IMenuItem item);
        }
    }

    public partial class LinearLayoutCompat : LinearLayout
    {
        public LinearLayoutCompat(Context context) : base(context) { }
    }

    /// <summary>A search box: its text box (id search_src_text, inside search_plate) raises QueryTextChange.</summary>
    public partial class SearchView : LinearLayoutCompat
    {
        private readonly SearchAutoComplete box;
        private IOnQueryTextListener listener;

        public SearchView(Context context) : base(context)
        {
            var plate = new LinearLayout(context) { Id = IdOrNone("search_plate") };
            box = new SearchAutoComplete(context) { Id = IdOrNone("search_src_text") };
            plate.AddView(box, new LinearLayout.LayoutParams(0, ViewGroup.LayoutParams.MatchParent, 1f));
            AddView(plate, new LinearLayout.LayoutParams(0, ViewGroup.LayoutParams.WrapContent, 1f));
            box.TextChanged += (s, e) => QueryChanged(box.Text);
        }

        public SearchView(Context context, Android.Util.IAttributeSet attrs) : this(context) { }

        private static int IdOrNone(string name)
        {
            var id = Android.Content.Res.ResourceTable.IdOf("id", name);
            return id == 0 ? NoId : id;
        }

        public string Query => box.Text;
        public Java.Lang.ICharSequence QueryFormatted => new Java.Lang.String(box.Text);
        public string QueryHint { get => box.Hint; set => box.Hint = value; }
        /// <summary>
        /// Setting Iconified only stores the flag here, while AppCompat's SearchView collapses to
        /// or expands from its search icon when it is set.
        /// </summary>
        public bool Iconified { get; set; } = true;
        public bool IsIconfiedByDefault { get; private set; } = true;
        public void SetIconifiedByDefault(bool iconified) { IsIconfiedByDefault = iconified; if (!iconified) Iconified = false; }

        public event EventHandler<QueryTextChangeEventArgs> QueryTextChange;
        public event EventHandler<QueryTextSubmitEventArgs> QueryTextSubmit;
        public event EventHandler<CloseEventArgs> Close;
        public void SetOnQueryTextListener(IOnQueryTextListener l) => listener = l;

        public void SetQuery(string query, bool submit)
        {
            box.Text = query ?? "";
            if (submit) Submit();
        }

        public void SetQuery(Java.Lang.ICharSequence query, bool submit) => SetQuery(query?.ToString(), submit);

        private void QueryChanged(string text)
        {
            QueryTextChange?.Invoke(this, new QueryTextChangeEventArgs(false, text));
            listener?.OnQueryTextChange(text);
        }

        /// <summary>The user presses the search key.</summary>
        public void Submit()
        {
            var handled = false;
            if (QueryTextSubmit != null)
            {
                var args = new QueryTextSubmitEventArgs(false, Query);
                QueryTextSubmit(this, args);
                handled = args.Handled;
            }
            if (listener != null) handled |= listener.OnQueryTextSubmit(Query);
        }

        public void OnActionViewExpanded() => Iconified = false;
        public void OnActionViewCollapsed() { SetQuery("", false); Iconified = true; Close?.Invoke(this, new CloseEventArgs(false)); }

        public partial class SearchAutoComplete : AppCompatAutoCompleteTextView
        {
            public SearchAutoComplete(Context context) : base(context) { }
        }

        public partial class QueryTextChangeEventArgs : EventArgs
        {
            public QueryTextChangeEventArgs(bool handled, string newText) { Handled = handled; NewText = newText; }
            public bool Handled { get; set; }
            public string NewText { get; }
        }

        public partial class QueryTextSubmitEventArgs : EventArgs
        {
            public QueryTextSubmitEventArgs(bool handled, string query) { Handled = handled; Query = query; }
            public bool Handled { get; set; }
            public string Query { get; }
        }

        public partial class CloseEventArgs : EventArgs
        {
            public CloseEventArgs(bool handled) { Handled = handled; }
            public bool Handled { get; set; }
        }

        public partial interface IOnQueryTextListener : IJavaObject
        {
            bool OnQueryTextChange(string newText);
            bool OnQueryTextSubmit(string query);
        }
    }

    public partial class AppCompatButton : Button { public AppCompatButton(Context context) : base(context) { } }
    public partial class AppCompatEditText : EditText { public AppCompatEditText(Context context) : base(context) { } }
    public partial class AppCompatAutoCompleteTextView : AutoCompleteTextView { public AppCompatAutoCompleteTextView(Context context) : base(context) { } }
    public partial class AppCompatCheckBox : CheckBox { public AppCompatCheckBox(Context context) : base(context) { } }
    public partial class AppCompatRadioButton : RadioButton { public AppCompatRadioButton(Context context) : base(context) { } }
    public partial class AppCompatSeekBar : SeekBar { public AppCompatSeekBar(Context context) : base(context) { } }
    public partial class SwitchCompat : CompoundButton { public SwitchCompat(Context context) : base(context) { } }
}
