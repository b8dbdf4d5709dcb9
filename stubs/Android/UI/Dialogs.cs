// Stand-in for the Android framework (Mono.Android): Android.App.Dialog, AlertDialog (framework and
// AppCompat) with their builders, DatePickerDialog, and the dialog interfaces of Android.Content.
// A shown dialog is listed in Dialog.Showing; its views (title, message, list rows, buttons) are
// real views the host can find and tap.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;

namespace Android.Content
{
    public partial interface IDialogInterface : IJavaObject
    {
        void Cancel();
        void Dismiss();
    }

    public enum DialogButtonType { Positive = -1, Negative = -2, Neutral = -3 }

    public partial class DialogClickEventArgs : EventArgs
    {
        public DialogClickEventArgs(int which) { Which = which; }
        public int Which { get; }
    }

    public partial class DialogMultiChoiceClickEventArgs : EventArgs
    {
        public DialogMultiChoiceClickEventArgs(int which, bool isChecked) { Which = which; IsChecked = isChecked; }
        public int Which { get; }
        public bool IsChecked { get; }
    }

    public partial interface IDialogInterfaceOnClickListener : IJavaObject { void OnClick(IDialogInterface dialog, int which); }
    public partial interface IDialogInterfaceOnMultiChoiceClickListener : IJavaObject { void OnClick(IDialogInterface dialog, int which, bool isChecked); }
    public partial interface IDialogInterfaceOnDismissListener : IJavaObject { void OnDismiss(IDialogInterface dialog); }
    public partial interface IDialogInterfaceOnCancelListener : IJavaObject { void OnCancel(IDialogInterface dialog); }
    public partial interface IDialogInterfaceOnShowListener : IJavaObject { void OnShow(IDialogInterface dialog); }
}

namespace Android.App
{
    public partial class Dialog : Java.Lang.Object, IDialogInterface
    {
        /// <summary>The dialogs on screen, oldest first (the host prints them and taps the last one's views).</summary>
        public static readonly List<Dialog> Showing = new List<Dialog>();

        private bool created, showing, hidden;
        private IDialogInterfaceOnDismissListener dismissListener;
        private IDialogInterfaceOnCancelListener cancelListener;
        private IDialogInterfaceOnShowListener showListener;
        private string title;

        public Dialog(Context context) : this(context, 0) { }

        /// <summary>
        /// The theme id is not used here, unlike Android's Dialog, which applies the given theme to
        /// its window.
        /// </summary>
        public Dialog(Context context, int themeResId)
        {
            Context = context;
            OwnerActivity = context as Activity;
            Window = new Window(context);
        }

        protected Dialog(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public Context Context { get; }
        public Activity OwnerActivity { get; set; }
        public Window Window { get; }
        /// <summary>All of the dialog's views (its window's root).</summary>
        public View ContentView => Window?.DecorView;
        /// <summary>How the host names the dialog (its DialogFragment's class, else its own).</summary>
        public string Name { get; set; }
        public bool IsShowing => showing && !hidden;
        public bool Cancelable { get; private set; } = true;
        public LayoutInflater LayoutInflater => LayoutInflater.From(Context);
        public string Title => title;

        public event EventHandler ShowEvent;
        public event EventHandler DismissEvent;
        public event EventHandler CancelEvent;

        public void SetOnDismissListener(IDialogInterfaceOnDismissListener l) => dismissListener = l;
        public void SetOnCancelListener(IDialogInterfaceOnCancelListener l) => cancelListener = l;
        public void SetOnShowListener(IDialogInterfaceOnShowListener l) => showListener = l;
        public virtual void SetCancelable(bool flag) => Cancelable = flag;
        /// <summary>
        /// Empty in this stub, so touching outside a dialog never cancels it; Android's Dialog
        /// keeps the flag and cancels on an outside touch when it is set.
        /// </summary>
        public void SetCanceledOnTouchOutside(bool cancel) { }
        public virtual void SetTitle(int titleId) => SetTitle(TextView.ResourceText(titleId));
        public virtual void SetTitle(string text) => title = text;
        public void SetTitle(Java.Lang.ICharSequence text) => SetTitle(text?.ToString());

        public virtual void SetContentView(int layoutResID)
        {
            Window.ContentParent.RemoveAllViews();
            LayoutInflater.Inflate(layoutResID, Window.ContentParent, true);
        }

        public virtual void SetContentView(View view) => Window.SetContentView(view);
        public View FindViewById(int id) => Window.FindViewById(id);
        public T FindViewById<T>(int id) where T : View => Window.FindViewById<T>(id);

        protected virtual void OnCreate(Bundle savedInstanceState) { }
        protected virtual void OnStart() { }
        protected virtual void OnStop() { }

        internal void EnsureCreated()
        {
            if (created) return;
            created = true;
            OnCreate(null);
        }

        public void Create() => EnsureCreated();

        public virtual void Show()
        {
            if (showing)
            {
                if (hidden) { hidden = false; Showing.Add(this); }
                return;
            }
            EnsureCreated();
            showing = true;
            Name ??= GetType().Name;
            Showing.Add(this);
            OnStart();
            Window?.DecorView?.LayOutOnScreen();
            ShowEvent?.Invoke(this, EventArgs.Empty);
            showListener?.OnShow(this);
        }

        /// <summary>Takes the dialog off the screen until it is shown again.</summary>
        public void Hide()
        {
            if (!showing || hidden) return;
            hidden = true;
            Showing.Remove(this);
        }

        public virtual void Dismiss()
        {
            if (!showing) return;
            showing = hidden = false;
            Showing.Remove(this);
            OnStop();
            DismissEvent?.Invoke(this, EventArgs.Empty);
            dismissListener?.OnDismiss(this);
        }

        public virtual void Cancel()
        {
            CancelEvent?.Invoke(this, EventArgs.Empty);
            cancelListener?.OnCancel(this);
            Dismiss();
        }

        /// <summary>Back pressed while the dialog is on top: cancels it if it is cancelable.</summary>
        public virtual void OnBackPressed()
        {
            if (Cancelable) Cancel();
        }
    }

    /// <summary>What an alert dialog builder collects; builds the dialog's views.</summary>
    internal sealed class AlertParams
    {
        public Context Context;
        public string Title, Message;
        public View View;
        public int ViewLayout;
        public bool Cancelable = true;
        public readonly string[] ButtonText = new string[3];
        public readonly Action<IDialogInterface, int>[] ButtonHandler = new Action<IDialogInterface, int>[3];
        public string[] Items;
        public IListAdapter Adapter;
        public int CheckedItem = -2;
        public bool[] CheckedItems;
        public Action<IDialogInterface, int> ItemHandler;
        public Action<IDialogInterface, int, bool> MultiHandler;
        public IDialogInterfaceOnDismissListener DismissListener;
        public IDialogInterfaceOnCancelListener CancelListener;

        public static string Text(int resId) => TextView.ResourceText(resId);
        public static string[] Texts(int arrayId) => Android.Content.Res.ResourceTable.Value(arrayId)?.Elements().Select(e => Android.Content.Res.ResourceTable.Resolve(e.Value)).ToArray() ?? new string[0];

        public static Action<IDialogInterface, int> Handler(EventHandler<DialogClickEventArgs> handler) =>
            handler == null ? null : (d, w) => handler(d, new DialogClickEventArgs(w));

        public static Action<IDialogInterface, int> Handler(IDialogInterfaceOnClickListener listener) =>
            listener == null ? null : listener.OnClick;

        public void Apply(Dialog dialog, AlertController controller)
        {
            dialog.SetCancelable(Cancelable);
            if (DismissListener != null) dialog.SetOnDismissListener(DismissListener);
            if (CancelListener != null) dialog.SetOnCancelListener(CancelListener);
            controller.Params = this;
            controller.Title = Title;
            controller.Message = Message;
        }
    }

    /// <summary>Builds an alert dialog's views: title, message, custom view, list, buttons.</summary>
    internal sealed class AlertController
    {
        private readonly Dialog dialog;
        public AlertParams Params;
        public string Title, Message;
        public readonly Button[] Buttons = new Button[3];
        public TextView TitleView, MessageView;
        public LinearLayout List;

        public AlertController(Dialog dialog) { this.dialog = dialog; }

        public void Install()
        {
            var context = dialog.Context;
            var p = Params ?? new AlertParams();
            var root = new LinearLayout(context) { Orientation = Orientation.Vertical };
            TitleView = new TextView(context) { Id = Android.Resource.Id.Title, Text = Title ?? "" };
            TitleView.Visibility = string.IsNullOrEmpty(Title) ? ViewStates.Gone : ViewStates.Visible;
            root.AddView(TitleView);
            MessageView = new TextView(context) { Id = Android.Resource.Id.Message, Text = Message ?? "" };
            MessageView.Visibility = string.IsNullOrEmpty(Message) ? ViewStates.Gone : ViewStates.Visible;
            root.AddView(MessageView);
            var custom = p.View ?? (p.ViewLayout != 0 ? LayoutInflater.From(context).Inflate(p.ViewLayout, null) : null);
            if (custom != null)
            {
                var frame = new FrameLayout(context) { Id = Android.Resource.Id.Custom };
                (custom.Parent as ViewGroup)?.RemoveView(custom);
                frame.AddView(custom);
                root.AddView(frame);
            }
            if (p.Items != null || p.Adapter != null)
            {
                List = new LinearLayout(context) { Id = Android.Resource.Id.List, Orientation = Orientation.Vertical };
                FillList(p);
                if (p.Adapter is BaseAdapter baseAdapter) baseAdapter.Changed += (s, e) => FillList(p);
                root.AddView(List);
            }
            var ids = new[] { Android.Resource.Id.Button1, Android.Resource.Id.Button2, Android.Resource.Id.Button3 };
            var bar = new LinearLayout(context) { Orientation = Orientation.Horizontal };
            for (int i = 0; i < 3; i++)
            {
                var which = -1 - i;
                var button = new Button(context) { Id = ids[i], Text = p.ButtonText[i] ?? "" };
                button.Visibility = p.ButtonText[i] == null ? ViewStates.Gone : ViewStates.Visible;
                var handler = p.ButtonHandler[i];
                button.Click += (s, e) =>
                {
                    handler?.Invoke(dialog, which);
                    dialog.Dismiss();
                };
                Buttons[i] = button;
                bar.AddView(button);
            }
            root.AddView(bar);
            dialog.Window.SetContentView(root);
        }

        private void FillList(AlertParams p)
        {
            List.RemoveAllViews();
            var count = p.Items?.Length ?? p.Adapter.Count;
            for (int i = 0; i < count; i++)
            {
                var which = i;
                View row;
                if (p.Adapter != null && p.CheckedItem == -2)
                    row = p.Adapter.GetView(i, null, List);
                else
                {
                    var text = p.Items != null ? p.Items[i] : p.Adapter.GetItem(i)?.ToString();
                    row = p.CheckedItems != null ? new CheckBox(dialog.Context) { Checked = p.CheckedItems[i] }
                        : p.CheckedItem != -2 ? new RadioButton(dialog.Context) { Checked = i == p.CheckedItem }
                        : new TextView(dialog.Context) { Clickable = true };
                    ((TextView)row).Text = text;
                    row.Id = Android.Resource.Id.Text1;
                }
                row.Click += (s, e) => ItemClicked(p, which, row);
                List.AddView(row);
            }
        }

        private void ItemClicked(AlertParams p, int which, View row)
        {
            if (p.CheckedItems != null)
            {
                var isChecked = ((CompoundButton)row).Checked;
                p.CheckedItems[which] = isChecked;
                p.MultiHandler?.Invoke(dialog, which, isChecked);
                return;
            }
            if (p.CheckedItem != -2)
            {
                p.CheckedItem = which;
                for (int i = 0; i < List.ChildCount; i++)
                    if (List.GetChildAt(i) is CompoundButton c) c.Checked = i == which;
                p.ItemHandler?.Invoke(dialog, which);
                return;
            }
            p.ItemHandler?.Invoke(dialog, which);
            dialog.Dismiss();
        }

        public void SetTitle(string text)
        {
            Title = text;
            if (TitleView != null) { TitleView.Text = text ?? ""; TitleView.Visibility = string.IsNullOrEmpty(text) ? ViewStates.Gone : ViewStates.Visible; }
        }

        public void SetMessage(string text)
        {
            Message = text;
            if (MessageView != null) { MessageView.Text = text ?? ""; MessageView.Visibility = string.IsNullOrEmpty(text) ? ViewStates.Gone : ViewStates.Visible; }
        }

        public Button GetButton(int whichButton) => whichButton >= -3 && whichButton <= -1 ? Buttons[-1 - whichButton] : null;
    }

    /// <summary>The builder methods both AlertDialog.Builder classes share.</summary>
    public abstract partial class AlertDialogBuilderBase<TBuilder> : Java.Lang.Object where TBuilder : AlertDialogBuilderBase<TBuilder>
    {
        internal readonly AlertParams P = new AlertParams();

        protected AlertDialogBuilderBase(Context context) { P.Context = context; }

        public Context Context => P.Context;
        private TBuilder Self => (TBuilder)this;

        public TBuilder SetTitle(int titleId) { P.Title = AlertParams.Text(titleId); return Self; }
        public TBuilder SetTitle(string title) { P.Title = title; return Self; }
        public TBuilder SetTitle(Java.Lang.ICharSequence title) { P.Title = title?.ToString(); return Self; }
        public TBuilder SetMessage(int messageId) { P.Message = AlertParams.Text(messageId); return Self; }
        public TBuilder SetMessage(string message) { P.Message = message; return Self; }
        public TBuilder SetMessage(Java.Lang.ICharSequence message) { P.Message = message?.ToString(); return Self; }
        /// <summary>
        /// Both SetIcon overloads ignore the icon here, so no icon view is built; Android's builder
        /// shows the icon beside the title.
        /// </summary>
        public TBuilder SetIcon(int iconId) => Self;
        public TBuilder SetIcon(Android.Graphics.Drawables.Drawable icon) => Self;
        public TBuilder SetView(View view) { P.View = view; return Self; }
        public TBuilder SetView(int layoutResId) { P.ViewLayout = layoutResId; return Self; }
        public TBuilder SetCancelable(bool cancelable) { P.Cancelable = cancelable; return Self; }
        public TBuilder SetOnDismissListener(IDialogInterfaceOnDismissListener l) { P.DismissListener = l; return Self; }
        public TBuilder SetOnCancelListener(IDialogInterfaceOnCancelListener l) { P.CancelListener = l; return Self; }

        private TBuilder Button(int index, string text, Action<IDialogInterface, int> handler)
        {
            P.ButtonText[index] = text;
            P.ButtonHandler[index] = handler;
            return Self;
        }

        public TBuilder SetPositiveButton(int textId, EventHandler<DialogClickEventArgs> handler) => Button(0, AlertParams.Text(textId), AlertParams.Handler(handler));
        public TBuilder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) => Button(0, text, AlertParams.Handler(handler));
        public TBuilder SetPositiveButton(int textId, IDialogInterfaceOnClickListener listener) => Button(0, AlertParams.Text(textId), AlertParams.Handler(listener));
        public TBuilder SetPositiveButton(string text, IDialogInterfaceOnClickListener listener) => Button(0, text, AlertParams.Handler(listener));
        public TBuilder SetNegativeButton(int textId, EventHandler<DialogClickEventArgs> handler) => Button(1, AlertParams.Text(textId), AlertParams.Handler(handler));
        public TBuilder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler) => Button(1, text, AlertParams.Handler(handler));
        public TBuilder SetNegativeButton(int textId, IDialogInterfaceOnClickListener listener) => Button(1, AlertParams.Text(textId), AlertParams.Handler(listener));
        public TBuilder SetNegativeButton(string text, IDialogInterfaceOnClickListener listener) => Button(1, text, AlertParams.Handler(listener));
        public TBuilder SetNeutralButton(int textId, EventHandler<DialogClickEventArgs> handler) => Button(2, AlertParams.Text(textId), AlertParams.Handler(handler));
        public TBuilder SetNeutralButton(string text, EventHandler<DialogClickEventArgs> handler) => Button(2, text, AlertParams.Handler(handler));
        public TBuilder SetNeutralButton(int textId, IDialogInterfaceOnClickListener listener) => Button(2, AlertParams.Text(textId), AlertParams.Handler(listener));
        public TBuilder SetNeutralButton(string text, IDialogInterfaceOnClickListener listener) => Button(2, text, AlertParams.Handler(listener));

        public TBuilder SetItems(string[] items, EventHandler<DialogClickEventArgs> handler) { P.Items = items; P.ItemHandler = AlertParams.Handler(handler); return Self; }
        public TBuilder SetItems(int itemsId, EventHandler<DialogClickEventArgs> handler) => SetItems(AlertParams.Texts(itemsId), handler);
        public TBuilder SetItems(string[] items, IDialogInterfaceOnClickListener listener) { P.Items = items; P.ItemHandler = AlertParams.Handler(listener); return Self; }
        public TBuilder SetAdapter(IListAdapter adapter, EventHandler<DialogClickEventArgs> handler) { P.Adapter = adapter; P.ItemHandler = AlertParams.Handler(handler); return Self; }
        public TBuilder SetAdapter(IListAdapter adapter, IDialogInterfaceOnClickListener listener) { P.Adapter = adapter; P.ItemHandler = AlertParams.Handler(listener); return Self; }

        public TBuilder SetSingleChoiceItems(string[] items, int checkedItem, EventHandler<DialogClickEventArgs> handler)
        {
            P.Items = items; P.CheckedItem = checkedItem; P.ItemHandler = AlertParams.Handler(handler);
            return Self;
        }

        public TBuilder SetSingleChoiceItems(int itemsId, int checkedItem, EventHandler<DialogClickEventArgs> handler) => SetSingleChoiceItems(AlertParams.Texts(itemsId), checkedItem, handler);

        public TBuilder SetSingleChoiceItems(string[] items, int checkedItem, IDialogInterfaceOnClickListener listener)
        {
            P.Items = items; P.CheckedItem = checkedItem; P.ItemHandler = AlertParams.Handler(listener);
            return Self;
        }

        public TBuilder SetSingleChoiceItems(IListAdapter adapter, int checkedItem, EventHandler<DialogClickEventArgs> handler)
        {
            P.Adapter = adapter; P.CheckedItem = checkedItem; P.ItemHandler = AlertParams.Handler(handler);
            return Self;
        }

        public TBuilder SetMultiChoiceItems(string[] items, bool[] checkedItems, EventHandler<DialogMultiChoiceClickEventArgs> handler)
        {
            P.Items = items;
            P.CheckedItems = checkedItems ?? new bool[items.Length];
            P.MultiHandler = handler == null ? null : (d, w, c) => handler(d, new DialogMultiChoiceClickEventArgs(w, c));
            return Self;
        }

        public TBuilder SetMultiChoiceItems(int itemsId, bool[] checkedItems, EventHandler<DialogMultiChoiceClickEventArgs> handler) =>
            SetMultiChoiceItems(AlertParams.Texts(itemsId), checkedItems, handler);
    }

    public partial class AlertDialog : Dialog
    {
        internal readonly AlertController Alert;

        protected AlertDialog(Context context) : this(context, 0) { }
        protected AlertDialog(Context context, int themeResId) : base(context, themeResId) { Alert = new AlertController(this); }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            Alert.Install();
        }

        public Button GetButton(int whichButton) => Alert.GetButton(whichButton);
        public override void SetTitle(string text) { base.SetTitle(text); Alert.SetTitle(text); }
        public void SetMessage(string message) => Alert.SetMessage(message);
        public void SetMessage(Java.Lang.ICharSequence message) => Alert.SetMessage(message?.ToString());
        public void SetView(View view) => (Alert.Params ??= new AlertParams()).View = view;

        public partial class Builder : AlertDialogBuilderBase<Builder>
        {
            public Builder(Context context) : base(context) { }
            /// <summary>
            /// The theme id is dropped here, unlike Android's builder, which builds the dialog with
            /// that theme.
            /// </summary>
            public Builder(Context context, int themeResId) : base(context) { }

            public AlertDialog Create()
            {
                var dialog = new AlertDialog(P.Context);
                P.Apply(dialog, dialog.Alert);
                return dialog;
            }

            public AlertDialog Show()
            {
                var dialog = Create();
                dialog.Show();
                return dialog;
            }
        }
    }

    public partial class DatePickerDialog : AlertDialog
    {
        private readonly EventHandler<DateSetEventArgs> callBack;

        public DatePickerDialog(Context context, EventHandler<DateSetEventArgs> callBack, int year, int monthOfYear, int dayOfMonth) : base(context)
        {
            this.callBack = callBack;
            DatePicker = new DatePicker(context);
            DatePicker.UpdateDate(year, monthOfYear, dayOfMonth);
            var p = new AlertParams { View = DatePicker };
            p.ButtonText[0] = Android.Resource.String.Text(Android.Resource.String.Ok);
            p.ButtonHandler[0] = (d, w) => callBack?.Invoke(this, new DateSetEventArgs(DatePicker, DatePicker.Year, DatePicker.Month, DatePicker.DayOfMonth));
            // The Cancel button gets no handler, so tapping it only dismisses the dialog and
            // neither CancelEvent nor the cancel listener runs; Android's DatePickerDialog cancels
            // the dialog from that button.
            p.ButtonText[1] = Android.Resource.String.Text(Android.Resource.String.Cancel);
            Alert.Params = p;
        }

        public DatePicker DatePicker { get; }
        public void UpdateDate(int year, int month, int dayOfMonth) => DatePicker.UpdateDate(year, month, dayOfMonth);

        public partial class DateSetEventArgs : EventArgs
        {
            public DateSetEventArgs(DatePicker view, int year, int monthOfYear, int dayOfMonth)
            {
                View = view; Year = year; MonthOfYear = monthOfYear; DayOfMonth = dayOfMonth;
            }
            public DatePicker View { get; }
            public int Year { get; }
            public int MonthOfYear { get; }
            public int DayOfMonth { get; }
            public DateTime Date => new DateTime(Year, MonthOfYear + 1, DayOfMonth);
        }
    }
}

namespace Android.Widget
{
    /// <summary>A date picker whose date the user types as yyyy-MM-dd into its box (id "input").</summary>
    public partial class DatePicker : FrameLayout
    {
        private readonly EditText box;

        public DatePicker(Context context) : base(context)
        {
            box = new EditText(context) { Id = Android.Resource.Id.Input };
            AddView(box);
        }

        /// <summary>
        /// Text that is not a yyyy-MM-dd date reads as today's date.
        /// </summary>
        private DateTime Date => DateTime.TryParseExact(box.Text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : DateTime.Today;
        public int Year => Date.Year;
        public int Month => Date.Month - 1;
        public int DayOfMonth => Date.Day;
        /// <summary>
        /// MinDate and MaxDate are only stored and nothing keeps the date between them, whereas
        /// Android's DatePicker holds its date within that range.
        /// </summary>
        public long MinDate { get; set; }
        public long MaxDate { get; set; }
        public void UpdateDate(int year, int month, int dayOfMonth) => box.Text = new DateTime(year, month + 1, dayOfMonth).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }
}

namespace AndroidX.AppCompat.App
{
    using View = Android.Views.View;

    public partial class AppCompatDialog : Android.App.Dialog
    {
        public AppCompatDialog(Context context) : base(context) { }
        public AppCompatDialog(Context context, int theme) : base(context, theme) { }
        /// <summary>
        /// Always returns true and requests nothing; AppCompat's dialog returns whether the window
        /// feature could be applied.
        /// </summary>
        public bool SupportRequestWindowFeature(int featureId) => true;
    }

    public partial class AlertDialog : AppCompatDialog
    {
        internal readonly Android.App.AlertController Alert;

        protected AlertDialog(Context context) : this(context, 0) { }
        protected AlertDialog(Context context, int themeResId) : base(context, themeResId) { Alert = new Android.App.AlertController(this); }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            Alert.Install();
        }

        public Button GetButton(int whichButton) => Alert.GetButton(whichButton);
        public override void SetTitle(string text) { base.SetTitle(text); Alert.SetTitle(text); }
        public void SetMessage(string message) => Alert.SetMessage(message);
        public void SetMessage(Java.Lang.ICharSequence message) => Alert.SetMessage(message?.ToString());
        public void SetView(View view) => (Alert.Params ??= new Android.App.AlertParams()).View = view;

        public partial class Builder : Android.App.AlertDialogBuilderBase<Builder>
        {
            public Builder(Context context) : base(context) { }
            /// <summary>
            /// The theme id is dropped here as well, unlike AppCompat's builder.
            /// </summary>
            public Builder(Context context, int themeResId) : base(context) { }

            public AlertDialog Create()
            {
                var dialog = new AlertDialog(P.Context);
                P.Apply(dialog, dialog.Alert);
                return dialog;
            }

            public AlertDialog Show()
            {
                var dialog = Create();
                dialog.Show();
                return dialog;
            }
        }
    }
}
