// Stand-in for the Android framework (Mono.Android): LayoutInflater and MenuInflater build views
// and menus from the app's layout and menu XML (read through ResourceTable); menus, action modes
// and MenuHost, which lets the host pick a menu item that is on screen.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Android.Content;
using Android.Content.Res;
using Android.Runtime;

namespace Android.Views
{
    public partial class InflateException : Exception
    {
        public InflateException(string message, Exception inner = null) : base(message, inner) { }
    }

    public partial class LayoutInflater
    {
        public LayoutInflater(Context context) { Context = context; }
        protected LayoutInflater(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public Context Context { get; }
        public static LayoutInflater From(Context context) => new LayoutInflater(context);
        public LayoutInflater CloneInContext(Context context) => new LayoutInflater(context);

        public View Inflate(int resource, ViewGroup root) => Inflate(resource, root, root != null);

        public View Inflate(int resource, ViewGroup root, bool attachToRoot)
        {
            var doc = ResourceTable.LoadXml(resource);
            try
            {
                return Inflate(doc.Root, root, attachToRoot);
            }
            catch (Exception e) when (!(e is InflateException))
            {
                throw new InflateException($"Binary XML file: error inflating layout {ResourceTable.NameOf(resource)}: {e.Message}", e);
            }
        }

        internal View Inflate(XElement element, ViewGroup root, bool attachToRoot)
        {
            if (element.Name.LocalName == "merge")
            {
                // A merge root with attachToRoot false still has its children added to root here.
                // Android throws this same InflateException unless root is non-null and
                // attachToRoot is true.
                if (root == null) throw new InflateException("<merge /> can be used only with a valid ViewGroup root and attachToRoot=true");
                InflateChildren(element, root);
                return root;
            }
            var view = CreateView(element, root);
            var lp = LayoutParamsOf(element, root);
            if (root != null && attachToRoot)
            {
                root.AddView(view, lp);
                return root;
            }
            // Layout params are set even when root is null: they are built as MarginLayoutParams
            // from layout_width and layout_height. Android sets no layout params on a view
            // inflated without a root, so its LayoutParameters stay null.
            view.LayoutParameters = lp;
            return view;
        }

        private void InflateChildren(XElement element, ViewGroup parent)
        {
            foreach (var child in element.Elements())
            {
                var name = child.Name.LocalName;
                // requestFocus and tag elements are dropped here. In Android, requestFocus makes
                // the enclosing view ask for focus, and tag sets a keyed tag on that view.
                if (name == "requestFocus" || name == "tag") continue;
                if (name == "include")
                {
                    Include(child, parent);
                    continue;
                }
                if (parent == null) continue;
                var view = CreateView(child, parent);
                parent.AddView(view, LayoutParamsOf(child, parent));
            }
        }

        private void Include(XElement include, ViewGroup parent)
        {
            var layout = ResourceTable.IdOfReference((string)include.Attribute("layout"));
            var root = ResourceTable.LoadXml(layout).Root;
            if (root.Name.LocalName == "merge")
            {
                InflateChildren(root, parent);
                return;
            }
            var view = CreateView(root, parent);
            var id = Attr(include, "id");
            if (id != null) view.Id = IdOf(id);
            var visibility = Attr(include, "visibility");
            if (visibility != null) view.Visibility = VisibilityOf(visibility);
            var lp = Attr(include, "layout_width") != null ? LayoutParamsOf(include, parent) : LayoutParamsOf(root, parent);
            parent?.AddView(view, lp);
        }

        private View CreateView(XElement element, ViewGroup parent)
        {
            var name = element.Name.LocalName;
            if (name == "view") name = (string)element.Attribute("class") ?? "View";
            View view;
            if (name == "ViewStub")
            {
                view = new ViewStub(Context)
                {
                    LayoutResource = IdOf(Attr(element, "layout")),
                    InflatedId = Attr(element, "inflatedId") is string inflated ? IdOf(inflated) : View.NoId
                };
            }
            else if (name == "fragment" || name.EndsWith("FragmentContainerView"))
            {
                // fragment and FragmentContainerView elements become a plain FrameLayout. The
                // fragment is added by a committed transaction only when the context is a
                // FragmentActivity, the element has an id, and the class is found. An unknown
                // fragment class therefore passes silently here, where Android throws.
                view = new Widget.FrameLayout(Context);
                ApplyAttributes(view, element);
                var fragmentClass = Attr(element, "name") ?? (string)element.Attribute("class");
                if (fragmentClass != null && Context is AndroidX.Fragment.App.FragmentActivity activity && view.Id != View.NoId)
                {
                    var type = ViewTypes.FindAppType(fragmentClass);
                    if (type != null && activity.SupportFragmentManager.FindFragmentById(view.Id) == null)
                        activity.SupportFragmentManager.BeginTransaction()
                            .Add(view.Id, (AndroidX.Fragment.App.Fragment)Activator.CreateInstance(type), Attr(element, "tag"))
                            .Commit();
                }
                return view;
            }
            else
            {
                var type = ViewTypes.Resolve(name, element.HasElements);
                view = (View)Activator.CreateInstance(type, Context);
            }
            ApplyAttributes(view, element);
            if (view is ViewGroup group)
                InflateChildren(element, group);
            view.OnFinishInflate();
            return view;
        }

        #region Attributes

        internal static string Attr(XElement e, string name) =>
            (string)e.Attribute(ResourceTable.AndroidNs + name) ?? (string)e.Attribute(ResourceTable.AppNs + name);

        internal static int IdOf(string reference)
        {
            if (string.IsNullOrEmpty(reference)) return View.NoId;
            if (reference.StartsWith("@android:id/") || reference.StartsWith("@+android:id/"))
                return Android.Resource.Id.Of(reference.Substring(reference.IndexOf('/') + 1));
            var id = ResourceTable.IdOfReference(reference);
            return id == 0 ? View.NoId : id;
        }

        internal static GravityFlags Gravity(string value) =>
            value == null ? GravityFlags.NoGravity : value.Split('|').Aggregate(GravityFlags.NoGravity, (g, p) => g | p.Trim() switch
            {
                "start" => GravityFlags.Start, "end" => GravityFlags.End, "left" => GravityFlags.Left, "right" => GravityFlags.Right,
                "top" => GravityFlags.Top, "bottom" => GravityFlags.Bottom, "center" => GravityFlags.Center,
                "center_vertical" => GravityFlags.CenterVertical, "center_horizontal" => GravityFlags.CenterHorizontal, _ => GravityFlags.NoGravity
            });

        internal static ViewStates VisibilityOf(string value) =>
            value == "gone" ? ViewStates.Gone : value == "invisible" ? ViewStates.Invisible : ViewStates.Visible;

        /// <summary>An attribute's text: "@string/x" (or "@android:string/x") as the string resource, else the literal.</summary>
        internal static string Text(string value)
        {
            if (value == null || !value.StartsWith("@")) return ResourceTable.Unescape(value);
            if (value.StartsWith("@android:string/")) return Android.Resource.String.Text(Android.Resource.String.Of(value.Substring(16))) ?? value;
            var id = ResourceTable.IdOfReference(value);
            return id != 0 ? Widget.TextView.ResourceText(id) : ResourceTable.Resolve(value);
        }

        internal static bool? Bool(string value) => value == null ? null : ResourceTable.Resolve(value) == "true";

        internal static int? Int(string value)
        {
            value = ResourceTable.Resolve(value);
            return value != null && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : null;
        }

        internal static int Dimension(string value)
        {
            if (value == null) return ViewGroup.LayoutParams.WrapContent;
            if (value == "match_parent" || value == "fill_parent") return ViewGroup.LayoutParams.MatchParent;
            if (value == "wrap_content") return ViewGroup.LayoutParams.WrapContent;
            value = ResourceTable.Resolve(value);
            var number = new string(value.TakeWhile(c => char.IsDigit(c) || c == '.' || c == '-').ToArray());
            // Units are ignored, so "16dp" gives 16 and "1.5sp" gives 1, with none of the density
            // scaling Android applies. Text without a leading number gives 0.
            return float.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? (int)f : 0;
        }

        private static ViewGroup.LayoutParams LayoutParamsOf(XElement e, ViewGroup parent)
        {
            int w = Dimension(Attr(e, "layout_width")), h = Dimension(Attr(e, "layout_height"));
            var lp = parent?.CreateLayoutParams(w, h) ?? new ViewGroup.MarginLayoutParams(w, h);
            lp.ApplyXmlAttributes(name => Attr(e, name));
            return lp;
        }

        private static void ApplyAttributes(View view, XElement e)
        {
            string a;
            if ((a = Attr(e, "id")) != null) view.Id = IdOf(a);
            if ((a = Attr(e, "visibility")) != null) view.Visibility = VisibilityOf(a);
            if ((a = Attr(e, "enabled")) != null) view.Enabled = Bool(a) ?? true;
            if ((a = Attr(e, "clickable")) != null) view.Clickable = Bool(a) ?? false;
            if ((a = Attr(e, "longClickable")) != null) view.LongClickable = Bool(a) ?? false;
            if ((a = Attr(e, "tag")) != null) view.Tag = new Java.Lang.String(Text(a));
            view.ApplyXmlAttributes(name => Attr(e, name));
            view.ApplyDrawingAttributes(name => Attr(e, name));
        }

        #endregion
    }

    public partial class View
    {
        /// <summary>Takes the class's own layout attributes (text, checked, max, src...).</summary>
        internal virtual void ApplyXmlAttributes(Func<string, string> attr) { }
        protected internal virtual void OnFinishInflate() { }
    }

    /// <summary>Finds the view class for a layout element name.</summary>
    internal static class ViewTypes
    {
        private static Dictionary<string, Type> byFullName;
        private static List<Type> framework;

        private static void Load()
        {
            if (byFullName != null) return;
            framework = typeof(View).Assembly.GetTypes().Where(t => typeof(View).IsAssignableFrom(t) && !t.IsAbstract && (t.IsPublic || t.IsNestedPublic)).ToList();
            byFullName = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
            foreach (var t in framework)
                byFullName[t.FullName.Replace('+', '.')] = t;
        }

        public static Type FindAppType(string name)
        {
            var app = ResourceTable.App;
            if (app == null) return null;
            if (name.StartsWith(".")) name = name.Substring(1);
            return app.GetTypes().FirstOrDefault(t => string.Equals(t.FullName.Replace('+', '.'), name, StringComparison.OrdinalIgnoreCase))
                ?? app.GetTypes().FirstOrDefault(t => t.FullName.EndsWith("." + name.Split('.').Last(), StringComparison.OrdinalIgnoreCase) && !t.IsAbstract);
        }

        public static Type Resolve(string name, bool hasChildren)
        {
            Load();
            var simple = name.Split('.').Last();
            if (!name.Contains('.'))
            {
                foreach (var ns in new[] { "Android.Widget.", "Android.Views.", "Android.Webkit." })
                    if (byFullName.TryGetValue(ns + name, out var t)) return t;
            }
            else
            {
                var key = name.StartsWith("com.google.") ? name.Substring(4) : name;
                if (byFullName.TryGetValue(key, out var t)) return t;
                var app = FindAppType(name);
                if (app != null && typeof(View).IsAssignableFrom(app)) return app;
            }
            var bySimple = framework.Where(t => t.Name == simple).OrderBy(t => t.Namespace.StartsWith("Android.") ? 0 : 1).FirstOrDefault();
            if (bySimple != null) return bySimple;
            // An unknown class: the known class its name ends with (ShapeableImageView -> ImageView).
            var suffix = framework.Where(t => simple.EndsWith(t.Name) && t.Namespace == "Android.Widget").OrderByDescending(t => t.Name.Length).FirstOrDefault();
            if (suffix != null && (!hasChildren || typeof(ViewGroup).IsAssignableFrom(suffix))) return suffix;
            // A class name that matches nothing still yields a view here. Elements with children,
            // or names ending in Layout, get a FrameLayout; anything else gets a plain View.
            // Android throws an InflateException for a class it cannot find.
            return hasChildren || simple.EndsWith("Layout") ? typeof(Widget.FrameLayout) : typeof(View);
        }
    }

    /// <summary>A placeholder that inflates its layout in its place when asked or made visible.</summary>
    public sealed partial class ViewStub : View
    {
        public ViewStub(Context context) : base(context) { base.Visibility = ViewStates.Gone; }
        public int LayoutResource { get; set; }
        public int InflatedId { get; set; } = NoId;
        public LayoutInflater LayoutInflater { get; set; }
        public event EventHandler<InflateEventArgs> InflateEvent;

        public override ViewStates Visibility
        {
            get => base.Visibility;
            set { if (value != ViewStates.Gone && Parent is ViewGroup) Inflate().Visibility = value; else base.Visibility = value; }
        }

        public View Inflate()
        {
            if (!(Parent is ViewGroup parent)) throw new Java.Lang.IllegalStateException("ViewStub must have a non-null ViewGroup viewParent");
            if (LayoutResource == 0) throw new ArgumentException("ViewStub must have a valid layoutResource");
            var view = (LayoutInflater ?? LayoutInflater.From(Context)).Inflate(LayoutResource, parent, false);
            if (InflatedId != NoId) view.Id = InflatedId;
            var index = parent.IndexOfChild(this);
            parent.RemoveView(this);
            parent.AddView(view, index, LayoutParameters ?? view.LayoutParameters);
            InflateEvent?.Invoke(this, new InflateEventArgs(this, view));
            return view;
        }

        public partial class InflateEventArgs : EventArgs
        {
            public InflateEventArgs(ViewStub stub, View inflated) { Stub = stub; Inflated = inflated; }
            public ViewStub Stub { get; }
            public View Inflated { get; }
        }
    }

    #region Menus

    public enum ShowAsAction { Never = 0, IfRoom = 1, Always = 2, WithText = 4, CollapseActionView = 8 }

    public partial interface IMenu : IJavaObject
    {
        IMenuItem Add(int groupId, int itemId, int order, Java.Lang.ICharSequence title);
        IMenuItem Add(int groupId, int itemId, int order, int titleRes);
        IMenuItem Add(Java.Lang.ICharSequence title);
        IMenuItem Add(int titleRes);
        void Clear();
        void Close();
        IMenuItem FindItem(int id);
        IMenuItem GetItem(int index);
        bool HasVisibleItems { get; }
        void RemoveGroup(int groupId);
        void RemoveItem(int id);
        void SetGroupCheckable(int group, bool checkable, bool exclusive);
        void SetGroupEnabled(int group, bool enabled);
        void SetGroupVisible(int group, bool visible);
        int Size();
    }

    public partial interface ISubMenu : IMenu
    {
        IMenuItem Item { get; }
    }

    public partial interface IMenuItem : IJavaObject
    {
        int ItemId { get; }
        int GroupId { get; }
        int Order { get; }
        Java.Lang.ICharSequence TitleFormatted { get; }
        IMenuItem SetTitle(Java.Lang.ICharSequence title);
        IMenuItem SetTitle(int title);
        bool IsVisible { get; }
        IMenuItem SetVisible(bool visible);
        bool IsEnabled { get; }
        IMenuItem SetEnabled(bool enabled);
        bool IsCheckable { get; }
        IMenuItem SetCheckable(bool checkable);
        bool IsChecked { get; }
        IMenuItem SetChecked(bool @checked);
        Android.Graphics.Drawables.Drawable Icon { get; }
        IMenuItem SetIcon(int iconRes);
        IMenuItem SetIcon(Android.Graphics.Drawables.Drawable icon);
        View ActionView { get; }
        IMenuItem SetActionView(View view);
        IMenuItem SetActionView(int resId);
        bool IsActionViewExpanded { get; }
        bool ExpandActionView();
        bool CollapseActionView();
        bool HasSubMenu { get; }
        ISubMenu SubMenu { get; }
        void SetShowAsAction(ShowAsAction actionEnum);
        IMenuItem SetOnMenuItemClickListener(IMenuItemOnMenuItemClickListener menuItemClickListener);
        Intent Intent { get; }
    }

    public partial interface IMenuItemOnMenuItemClickListener : IJavaObject
    {
        bool OnMenuItemClick(IMenuItem item);
    }

    public static partial class IMenuExtensions
    {
        public static IMenuItem Add(this IMenu menu, string title) => menu.Add(new Java.Lang.String(title));
        public static IMenuItem Add(this IMenu menu, int groupId, int itemId, int order, string title) => menu.Add(groupId, itemId, order, new Java.Lang.String(title));
    }

    public static partial class IMenuItemExtensions
    {
        public static IMenuItem SetTitle(this IMenuItem item, string title) => item.SetTitle(new Java.Lang.String(title));
    }

    /// <summary>A menu as MenuInflater builds it.</summary>
    public partial class MenuImpl : Java.Lang.Object, ISubMenu
    {
        internal readonly List<MenuItemImpl> Items = new List<MenuItemImpl>();
        public MenuImpl(Context context, IMenuItem item = null) { Context = context; Item = item; }
        public Context Context { get; }
        public IMenuItem Item { get; }

        public IMenuItem Add(int groupId, int itemId, int order, Java.Lang.ICharSequence title)
        {
            var item = new MenuItemImpl(this, groupId, itemId, order) { Title = title?.ToString() };
            var index = Items.FindIndex(i => i.Order > order);
            if (index < 0) Items.Add(item); else Items.Insert(index, item);
            return item;
        }

        public IMenuItem Add(int groupId, int itemId, int order, int titleRes) => Add(groupId, itemId, order, new Java.Lang.String(MenuItemImpl.StringOf(titleRes)));
        public IMenuItem Add(Java.Lang.ICharSequence title) => Add(0, 0, 0, title);
        public IMenuItem Add(int titleRes) => Add(0, 0, 0, titleRes);
        public void Clear() => Items.Clear();
        public void Close() { }
        public IMenuItem FindItem(int id) => AllItems().FirstOrDefault(i => i.ItemId == id);
        public IMenuItem GetItem(int index) => Items[index];
        public bool HasVisibleItems => Items.Any(i => i.IsVisible);
        public void RemoveGroup(int groupId) => Items.RemoveAll(i => i.GroupId == groupId);
        public void RemoveItem(int id) => Items.RemoveAll(i => i.ItemId == id);
        public void SetGroupCheckable(int group, bool checkable, bool exclusive) { foreach (var i in Items.Where(i => i.GroupId == group)) { i.SetCheckable(checkable); i.Exclusive = exclusive; } }
        public void SetGroupEnabled(int group, bool enabled) { foreach (var i in Items.Where(i => i.GroupId == group)) i.SetEnabled(enabled); }
        public void SetGroupVisible(int group, bool visible) { foreach (var i in Items.Where(i => i.GroupId == group)) i.SetVisible(visible); }
        public int Size() => Items.Count;

        /// <summary>Every item, those of sub menus included.</summary>
        public IEnumerable<MenuItemImpl> AllItems() => Items.SelectMany(i => new[] { i }.Concat(i.SubMenuImpl?.AllItems() ?? Enumerable.Empty<MenuItemImpl>()));

        public IEnumerable<MenuItemImpl> VisibleItems() =>
            Items.Where(i => i.IsVisible).SelectMany(i => new[] { i }.Concat(i.SubMenuImpl?.VisibleItems() ?? Enumerable.Empty<MenuItemImpl>()));
    }

    public partial class MenuItemImpl : Java.Lang.Object, IMenuItem
    {
        private IMenuItemOnMenuItemClickListener clickListener;
        internal MenuItemImpl(MenuImpl menu, int groupId, int itemId, int order) { Menu = menu; GroupId = groupId; ItemId = itemId; Order = order; }
        internal MenuImpl Menu;
        internal MenuImpl SubMenuImpl;
        internal bool Exclusive;
        public int ItemId { get; }
        public int GroupId { get; }
        public int Order { get; }
        public string Title { get; set; }
        public Java.Lang.ICharSequence TitleFormatted => Title == null ? null : new Java.Lang.String(Title);
        public IMenuItem SetTitle(Java.Lang.ICharSequence title) { Title = title?.ToString(); return this; }
        public IMenuItem SetTitle(int title) { Title = StringOf(title); return this; }
        public bool IsVisible { get; private set; } = true;
        public IMenuItem SetVisible(bool visible) { IsVisible = visible; return this; }
        public bool IsEnabled { get; private set; } = true;
        public IMenuItem SetEnabled(bool enabled) { IsEnabled = enabled; return this; }
        public bool IsCheckable { get; private set; }
        public IMenuItem SetCheckable(bool checkable) { IsCheckable = checkable; return this; }
        public bool IsChecked { get; private set; }

        public IMenuItem SetChecked(bool @checked)
        {
            if (@checked && Exclusive)
                foreach (var other in Menu.Items.Where(i => i.GroupId == GroupId && i != this)) other.IsChecked = false;
            IsChecked = @checked;
            return this;
        }

        public int IconResource { get; private set; }
        public Android.Graphics.Drawables.Drawable Icon { get; private set; }
        /// <summary>
        /// Only the resource id is kept, so Icon stays null after this call. Android's getIcon
        /// loads the drawable for an icon set by resource id.
        /// </summary>
        public IMenuItem SetIcon(int iconRes) { IconResource = iconRes; return this; }
        public IMenuItem SetIcon(Android.Graphics.Drawables.Drawable icon) { Icon = icon; return this; }
        public View ActionView { get; private set; }
        public IMenuItem SetActionView(View view) { ActionView = view; return this; }
        public IMenuItem SetActionView(int resId) { ActionView = LayoutInflater.From(Menu.Context).Inflate(resId, null); return this; }
        public bool IsActionViewExpanded { get; private set; }
        /// <summary>
        /// This always succeeds and returns true, needing no action view and calling no expand
        /// listener. Android returns false when the item has no collapsible action view.
        /// </summary>
        public bool ExpandActionView() { IsActionViewExpanded = true; return true; }
        public bool CollapseActionView() { IsActionViewExpanded = false; return true; }
        public bool HasSubMenu => SubMenuImpl != null;
        public ISubMenu SubMenu => SubMenuImpl;
        public ShowAsAction ShowAsAction { get; private set; }
        public void SetShowAsAction(ShowAsAction actionEnum) => ShowAsAction = actionEnum;
        public IMenuItem SetOnMenuItemClickListener(IMenuItemOnMenuItemClickListener l) { clickListener = l; return this; }
        public Intent Intent { get; set; }
        internal bool InvokeListener() => clickListener != null && clickListener.OnMenuItemClick(this);

        internal static string StringOf(int id) => Widget.TextView.ResourceText(id);
        public override string ToString() => Title;
    }

    public partial class MenuInflater : Java.Lang.Object
    {
        public MenuInflater(Context context) { Context = context; }
        public Context Context { get; }

        public virtual void Inflate(int menuRes, IMenu menu)
        {
            var doc = ResourceTable.LoadXml(menuRes);
            Fill(doc.Root, menu, 0, null);
        }

        private void Fill(XElement root, IMenu menu, int groupId, XElement group)
        {
            foreach (var e in root.Elements())
            {
                if (e.Name.LocalName == "group")
                {
                    Fill(e, menu, LayoutInflater.IdOf(LayoutInflater.Attr(e, "id")) is var g && g > 0 ? g : 0, e);
                    continue;
                }
                if (e.Name.LocalName != "item") continue;
                string A(string n) => LayoutInflater.Attr(e, n);
                var id = LayoutInflater.IdOf(A("id"));
                var order = LayoutInflater.Int(A("orderInCategory")) ?? 0;
                var item = menu.Add(groupId, id == View.NoId ? 0 : id, order, new Java.Lang.String(LayoutInflater.Text(A("title")) ?? ""));
                if (item is MenuItemImpl impl)
                {
                    var groupVisible = group == null || LayoutInflater.Bool(LayoutInflater.Attr(group, "visible")) != false;
                    var groupEnabled = group == null || LayoutInflater.Bool(LayoutInflater.Attr(group, "enabled")) != false;
                    var behaviour = group == null ? null : LayoutInflater.Attr(group, "checkableBehavior");
                    impl.SetVisible(groupVisible && LayoutInflater.Bool(A("visible")) != false);
                    impl.SetEnabled(groupEnabled && LayoutInflater.Bool(A("enabled")) != false);
                    impl.SetCheckable(behaviour == "single" || behaviour == "all" || LayoutInflater.Bool(A("checkable")) == true);
                    impl.Exclusive = behaviour == "single";
                    impl.SetChecked(LayoutInflater.Bool(A("checked")) == true);
                    if (A("icon") is string icon) impl.SetIcon(ResourceTable.IdOfReference(icon));
                    if (A("showAsAction") is string show)
                        impl.SetShowAsAction(show.Split('|').Aggregate(ShowAsAction.Never, (s, p) => s | (p == "always" ? ShowAsAction.Always : p == "ifRoom" ? ShowAsAction.IfRoom : p == "withText" ? ShowAsAction.WithText : p == "collapseActionView" ? ShowAsAction.CollapseActionView : 0)));
                    if (A("actionViewClass") is string viewClass)
                        impl.SetActionView((View)Activator.CreateInstance(ViewTypes.Resolve(viewClass, false), Context));
                    else if (A("actionLayout") is string actionLayout)
                        impl.SetActionView(ResourceTable.IdOfReference(actionLayout));
                    var sub = e.Element("menu");
                    if (sub != null)
                    {
                        impl.SubMenuImpl = new MenuImpl(Context, impl);
                        Fill(sub, impl.SubMenuImpl, 0, null);
                    }
                }
            }
        }
    }

    public partial class ActionMode : Java.Lang.Object
    {
        private readonly ICallback callback;
        private readonly MenuImpl menu;

        internal ActionMode(Context context, ICallback callback)
        {
            Owner = context as Android.App.Activity;
            this.callback = callback;
            menu = new MenuImpl(context);
            MenuInflater = new MenuInflater(context);
        }

        public IMenu Menu => menu;
        public MenuInflater MenuInflater { get; }
        internal Android.App.Activity Owner;
        public string Title { get; set; }
        public string Subtitle { get; set; }
        public Java.Lang.Object Tag { get; set; }
        public bool IsFinished { get; private set; }
        public void SetTitle(int resId) => Title = MenuItemImpl.StringOf(resId);
        public void SetSubtitle(int resId) => Subtitle = MenuItemImpl.StringOf(resId);
        public void Invalidate() => callback.OnPrepareActionMode(this, menu);

        /// <summary>The action mode running now (the host lists its items).</summary>
        public static ActionMode Current { get; private set; }

        internal static ActionMode Start(Context context, ICallback callback)
        {
            Current?.Finish();
            var mode = new ActionMode(context, callback);
            if (!callback.OnCreateActionMode(mode, mode.menu)) return null;
            callback.OnPrepareActionMode(mode, mode.menu);
            Current = mode;
            return mode;
        }

        public void Finish()
        {
            if (IsFinished) return;
            IsFinished = true;
            if (Current == this) Current = null;
            callback.OnDestroyActionMode(this);
        }

        internal bool Click(IMenuItem item) => callback.OnActionItemClicked(this, item);
        internal MenuImpl Items => menu;

        public partial interface ICallback : IJavaObject
        {
            bool OnActionItemClicked(ActionMode mode, IMenuItem item);
            bool OnCreateActionMode(ActionMode mode, IMenu menu);
            void OnDestroyActionMode(ActionMode mode);
            bool OnPrepareActionMode(ActionMode mode, IMenu menu);
        }
    }

    /// <summary>The menu items on screen, as the host sees them: the action mode's, then the
    /// menus of visible toolbars and navigation drawers, then the activity's options menu.</summary>
    public static partial class MenuHost
    {
        public static IEnumerable<(string Source, IMenuItem Item)> VisibleItems()
        {
            if (ActionMode.Current != null)
                foreach (var i in ActionMode.Current.Items.VisibleItems()) yield return ("action mode", i);
            var activity = Android.App.ActivityStack.Current;
            var root = Android.App.Dialog.Showing.LastOrDefault()?.ContentView ?? activity?.Window?.DecorView;
            var shown = false;
            foreach (var (source, item, _) in ViewMenus(root))
            {
                shown |= ((MenuItemImpl)item).Menu == activity?.OptionsMenu;
                yield return (source, item);
            }
            if (activity?.OptionsMenu != null && !shown)
                foreach (var i in activity.OptionsMenu.VisibleItems()) yield return ("options", i);
        }

        private static IEnumerable<(string, IMenuItem, Func<IMenuItem, bool>)> ViewMenus(View root)
        {
            if (root == null || root.Visibility != ViewStates.Visible) yield break;
            if (root is AndroidX.AppCompat.Widget.Toolbar toolbar && toolbar.Menu is MenuImpl toolbarMenu)
                foreach (var i in toolbarMenu.VisibleItems()) yield return ("toolbar", i, toolbar.PerformMenuItemClick);
            if (root is Google.Android.Material.Navigation.NavigationView nav && nav.Menu is MenuImpl navMenu)
                foreach (var i in navMenu.VisibleItems()) yield return ("drawer", i, nav.PerformItemSelected);
            if (root is ViewGroup g)
                for (int c = 0; c < g.ChildCount; c++)
                    foreach (var m in ViewMenus(g.GetChildAt(c))) yield return m;
        }

        /// <summary>Picks the item with this id; false when no such item is on screen.</summary>
        public static bool Select(int itemId)
        {
            var mode = ActionMode.Current;
            var modeItem = mode?.Items.VisibleItems().FirstOrDefault(i => i.ItemId == itemId && i.IsEnabled);
            if (modeItem != null) { if (!modeItem.InvokeListener()) mode.Click(modeItem); return true; }
            var activity = Android.App.ActivityStack.Current;
            var root = Android.App.Dialog.Showing.LastOrDefault()?.ContentView ?? activity?.Window?.DecorView;
            if (itemId == Android.Resource.Id.Home && root != null)
            {
                var bar = root.Descendants().OfType<AndroidX.AppCompat.Widget.Toolbar>().FirstOrDefault(t => t.IsShown && t.HasNavigation);
                if (bar != null) { bar.PerformNavigationClick(); return true; }
                return activity != null && activity.SelectOptionsItem(new MenuItemImpl(new MenuImpl(activity), 0, itemId, 0));
            }
            foreach (var (_, item, handler) in ViewMenus(root))
                if (item.ItemId == itemId && item.IsEnabled)
                {
                    if (!((MenuItemImpl)item).InvokeListener()) handler(item);
                    return true;
                }
            var options = activity?.OptionsMenu?.VisibleItems().FirstOrDefault(i => i.ItemId == itemId && i.IsEnabled);
            if (options == null) return false;
            if (!options.InvokeListener()) activity.SelectOptionsItem(options);
            return true;
        }
    }

    #endregion
}
