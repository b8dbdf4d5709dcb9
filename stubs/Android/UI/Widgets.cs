// Stand-in for the Android framework (Mono.Android): Android.Widget. Widgets keep their state
// (text, checked, progress, image) and raise the binding's events when it changes.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Runtime;
using Android.Views;

namespace Android.Text
{
    public partial class TextChangedEventArgs : EventArgs
    {
        public TextChangedEventArgs(IEnumerable<char> text, int start, int before, int after)
        {
            Text = text; Start = start; BeforeCount = before; AfterCount = after;
        }
        public IEnumerable<char> Text { get; }
        public int Start { get; }
        public int BeforeCount { get; }
        public int AfterCount { get; }
    }
}

namespace Android.Widget
{
    public enum ToastLength { Short = 0, Long = 1 }

    public enum Orientation { Horizontal = 0, Vertical = 1 }

    public partial class TextView : View
    {
        private string text = "";

        public TextView(Context context) : base(context) { }
        public TextView(Context context, Android.Util.IAttributeSet attrs) : base(context, attrs) { }
        protected TextView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        /// <summary>The text shown. Setting it raises BeforeTextChanged, TextChanged and AfterTextChanged.</summary>
        public virtual string Text
        {
            get => text;
            set
            {
                var old = text;
                var now = value ?? "";
                BeforeTextChanged?.Invoke(this, new Android.Text.TextChangedEventArgs(old, 0, old.Length, now.Length));
                text = now;
                OnTextChanged(now, 0, old.Length, now.Length);
                TextChanged?.Invoke(this, new Android.Text.TextChangedEventArgs(now, 0, old.Length, now.Length));
                AfterTextChanged?.Invoke(this, new AfterTextChangedEventArgs(now));
            }
        }

        protected virtual void OnTextChanged(string text, int start, int lengthBefore, int lengthAfter) { }
        public Java.Lang.ICharSequence TextFormatted { get => new Java.Lang.String(Text); set => Text = value?.ToString(); }
        /// <summary>
        /// The buffer type is ignored and the text is kept as a plain string, while Android uses it
        /// to choose between plain, spannable and editable text.
        /// </summary>
        public void SetText(string text, BufferType type) => Text = text;
        public void SetText(Java.Lang.ICharSequence text, BufferType type) => Text = text?.ToString();
        public void SetText(int resid) => Text = ResourceText(resid);

        public string Hint { get; set; }
        public void SetHint(int resid) => Hint = ResourceText(resid);

        public event EventHandler<Android.Text.TextChangedEventArgs> BeforeTextChanged;
        public event EventHandler<Android.Text.TextChangedEventArgs> TextChanged;
        public event EventHandler<AfterTextChangedEventArgs> AfterTextChanged;

        public Android.Graphics.Color CurrentTextColor { get; private set; }
        public virtual void SetTextColor(Android.Graphics.Color color) => CurrentTextColor = color;

        internal override void ApplyXmlAttributes(Func<string, string> attr)
        {
            if (attr("text") is string t) Text = LayoutInflater.Text(t);
            if (attr("hint") is string h) Hint = LayoutInflater.Text(h);
        }

        /// <summary>The text of a string resource (the app's or the framework's).</summary>
        internal static string ResourceText(int resid) => Android.Resource.String.Text(resid) ?? Android.Content.Res.Resources.System.GetString(resid);

        public enum BufferType { Normal = 0, Spannable = 1, Editable = 2 }

        public partial class AfterTextChangedEventArgs : EventArgs
        {
            public AfterTextChangedEventArgs(string text) { Text = text; }
            public string Text { get; }
        }
    }

    public partial class EditText : TextView
    {
        public EditText(Context context) : base(context) { Clickable = true; }
        public EditText(Context context, Android.Util.IAttributeSet attrs) : this(context) { }
    }

    public partial class AutoCompleteTextView : EditText
    {
        public AutoCompleteTextView(Context context) : base(context) { }
    }

    public partial class Button : TextView
    {
        public Button(Context context) : base(context) { Clickable = true; }
        public Button(Context context, Android.Util.IAttributeSet attrs) : this(context) { }
        protected Button(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
    }

    public partial interface ICheckable : IJavaObject
    {
        bool Checked { get; set; }
        void Toggle();
    }

    public abstract partial class CompoundButton : Button, ICheckable
    {
        private bool isChecked;
        private IOnCheckedChangeListener listener;

        protected CompoundButton(Context context) : base(context) { }

        public virtual bool Checked
        {
            get => isChecked;
            set
            {
                if (isChecked == value) return;
                isChecked = value;
                CheckedChange?.Invoke(this, new CheckedChangeEventArgs(value));
                listener?.OnCheckedChanged(this, value);
                OnCheckedChanged(value);
            }
        }

        internal virtual void OnCheckedChanged(bool value) { }
        public virtual void Toggle() => Checked = !Checked;
        public event EventHandler<CheckedChangeEventArgs> CheckedChange;
        public void SetOnCheckedChangeListener(IOnCheckedChangeListener l) => listener = l;

        /// <summary>A tap toggles the state, then raises Click.</summary>
        public override bool PerformClick()
        {
            // Android's CompoundButton.performClick toggles even a disabled button and returns
            // whether a click listener ran. This stub does nothing and returns false when
            // disabled, and returns true whenever it toggles.
            if (!Enabled) return false;
            var pressed = Pressed;
            Pressed = true;
            try { Toggle(); base.PerformClick(); }
            finally { Pressed = pressed; }
            return true;
        }

        internal override void ApplyXmlAttributes(Func<string, string> attr)
        {
            base.ApplyXmlAttributes(attr);
            if (LayoutInflater.Bool(attr("checked")) is bool c) isChecked = c;
        }

        public partial class CheckedChangeEventArgs : EventArgs
        {
            public CheckedChangeEventArgs(bool isChecked) { IsChecked = isChecked; }
            public bool IsChecked { get; }
        }

        public partial interface IOnCheckedChangeListener : IJavaObject
        {
            void OnCheckedChanged(CompoundButton buttonView, bool isChecked);
        }
    }

    public partial class CheckBox : CompoundButton
    {
        public CheckBox(Context context) : base(context) { }
        public CheckBox(Context context, Android.Util.IAttributeSet attrs) : base(context) { }
    }

    public partial class RadioButton : CompoundButton
    {
        public RadioButton(Context context) : base(context) { }
        public RadioButton(Context context, Android.Util.IAttributeSet attrs) : base(context) { }

        /// <summary>A radio button is only ever checked by a tap.</summary>
        public override void Toggle() { if (!Checked) Checked = true; }

        internal override void OnCheckedChanged(bool value)
        {
            if (value && Parent is RadioGroup group) group.ChildChecked(this);
        }
    }

    public partial class LinearLayout : ViewGroup
    {
        public LinearLayout(Context context) : base(context) { }
        public LinearLayout(Context context, Android.Util.IAttributeSet attrs) : base(context) { }
        protected LinearLayout(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
        public Orientation Orientation { get; set; }

        public new partial class LayoutParams : MarginLayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height) { }
            public LayoutParams(int width, int height, float weight) : base(width, height) { Weight = weight; }
            public LayoutParams(ViewGroup.LayoutParams source) : base(source) { }
            public float Weight { get; set; }
            public GravityFlags Gravity { get; set; }
        }
    }

    public partial class RadioGroup : LinearLayout
    {
        private bool updating;

        public RadioGroup(Context context) : base(context) { }
        public RadioGroup(Context context, Android.Util.IAttributeSet attrs) : base(context) { }

        public int CheckedRadioButtonId { get; private set; } = NoId;
        public event EventHandler<CheckedChangeEventArgs> CheckedChange;

        public void Check(int id)
        {
            if (id != NoId && id == CheckedRadioButtonId) return;
            if (id == NoId) { ClearCheck(); return; }
            // An id that finds no RadioButton leaves the group unchanged here, while Android still
            // records it as the checked id and reports it to the listener.
            if (FindViewById(id) is RadioButton button) button.Checked = true;
        }

        public void ClearCheck()
        {
            updating = true;
            foreach (var b in Children.OfType<RadioButton>()) b.Checked = false;
            updating = false;
            SetChecked(NoId);
        }

        internal void ChildChecked(RadioButton button)
        {
            if (updating) return;
            updating = true;
            foreach (var other in Children.OfType<RadioButton>().Where(b => b != button)) other.Checked = false;
            updating = false;
            SetChecked(button.Id);
        }

        private void SetChecked(int id)
        {
            CheckedRadioButtonId = id;
            CheckedChange?.Invoke(this, new CheckedChangeEventArgs(id));
        }

        public override void OnViewAdded(View child)
        {
            // Android's RadioGroup also gives a RadioButton without an id a generated one, and
            // reports a checked child's id to its listener. This stub does neither: it only
            // unchecks the other buttons and records the id.
            if (child is RadioButton b && b.Checked)
            {
                foreach (var other in Children.OfType<RadioButton>().Where(o => o != b)) other.Checked = false;
                CheckedRadioButtonId = b.Id;
            }
        }

        internal override void ApplyXmlAttributes(Func<string, string> attr)
        {
            if (attr("checkedButton") is string id) CheckedButtonXml = LayoutInflater.IdOf(id);
        }

        private int CheckedButtonXml = NoId;
        protected internal override void OnFinishInflate() { if (CheckedButtonXml != NoId) Check(CheckedButtonXml); }

        public partial class CheckedChangeEventArgs : EventArgs
        {
            public CheckedChangeEventArgs(int checkedId) { CheckedId = checkedId; }
            public int CheckedId { get; }
        }
    }

    public partial class FrameLayout : ViewGroup
    {
        public FrameLayout(Context context) : base(context) { }
        public FrameLayout(Context context, Android.Util.IAttributeSet attrs) : base(context) { }
        protected FrameLayout(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public new partial class LayoutParams : MarginLayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height) { }
            public LayoutParams(int width, int height, GravityFlags gravity) : base(width, height) { Gravity = gravity; }
            public LayoutParams(ViewGroup.LayoutParams source) : base(source) { }
            public GravityFlags Gravity { get; set; }
        }
    }

    public partial class ScrollView : FrameLayout
    {
        public ScrollView(Context context) : base(context) { }
    }

    public partial class HorizontalScrollView : FrameLayout
    {
        public HorizontalScrollView(Context context) : base(context) { }
    }

    public partial class ImageView : View
    {
        public ImageView(Context context) : base(context) { }
        public ImageView(Context context, Android.Util.IAttributeSet attrs) : base(context) { }
        protected ImageView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        /// <summary>What the view shows: a drawable resource id, a bitmap, a drawable or a uri (the last one set).</summary>
        public int ImageResourceId { get; private set; }
        public Android.Graphics.Bitmap ImageBitmap { get; private set; }
        /// <summary>
        /// Only SetImageDrawable fills this here, so after SetImageResource or SetImageBitmap it
        /// stays null. Android's getDrawable returns the drawable built from the resource or
        /// bitmap.
        /// </summary>
        public Android.Graphics.Drawables.Drawable Drawable { get; private set; }
        public Android.Net.Uri ImageUri { get; private set; }

        public virtual void SetImageResource(int resId) { Clear(); ImageResourceId = resId; }
        public virtual void SetImageBitmap(Android.Graphics.Bitmap bm) { Clear(); ImageBitmap = bm; }
        public virtual void SetImageDrawable(Android.Graphics.Drawables.Drawable drawable) { Clear(); Drawable = drawable; }
        public virtual void SetImageURI(Android.Net.Uri uri) { Clear(); ImageUri = uri; }
        private void Clear() { ImageResourceId = 0; ImageBitmap = null; Drawable = null; ImageUri = null; }

        public int MaxWidth { get; set; } = int.MaxValue;
        /// <summary>
        /// Both overloads do nothing in this stub, while Android tints the drawn image with the
        /// color.
        /// </summary>
        public void SetColorFilter(Android.Graphics.Color color) { }
        public void SetColorFilter(Android.Graphics.Color color, Android.Graphics.PorterDuff.Mode mode) { }

        internal override void ApplyXmlAttributes(Func<string, string> attr)
        {
            var src = attr("src") ?? attr("srcCompat");
            if (src != null) ImageResourceId = Android.Content.Res.ResourceTable.IdOfReference(src);
        }
    }

    public partial class ImageButton : ImageView
    {
        public ImageButton(Context context) : base(context) { Clickable = true; }
        public ImageButton(Context context, Android.Util.IAttributeSet attrs) : this(context) { }
        protected ImageButton(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
    }

    public partial class ProgressBar : View
    {
        private int progress, secondary, max = 100, min;

        public ProgressBar(Context context) : base(context) { }
        public ProgressBar(Context context, Android.Util.IAttributeSet attrs) : base(context) { }
        public ProgressBar(Context context, Android.Util.IAttributeSet attrs, int defStyleAttr) : base(context) { }
        protected ProgressBar(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public virtual int Progress { get => progress; set => SetProgressInternal(value, false); }
        public void SetProgress(int value, bool animate) => SetProgressInternal(value, false);
        public virtual int SecondaryProgress { get => secondary; set => secondary = Math.Clamp(value, min, max); }
        public virtual bool Indeterminate { get; set; }

        public virtual int Max
        {
            get => max;
            set
            {
                max = Math.Max(value, min);
                if (secondary > max) secondary = max;
                if (progress > max) SetProgressInternal(max, false);
            }
        }

        public virtual int Min
        {
            get => min;
            set
            {
                min = Math.Min(value, max);
                if (progress < min) SetProgressInternal(min, false);
            }
        }

        /// <summary>
        /// Android ignores progress changes while the bar is indeterminate. This stub clamps and
        /// stores the value whatever Indeterminate is.
        /// </summary>
        internal void SetProgressInternal(int value, bool fromUser)
        {
            value = Math.Clamp(value, min, max);
            if (value == progress) return;
            progress = value;
            OnProgressRefresh(value, fromUser);
        }

        internal virtual void OnProgressRefresh(int value, bool fromUser) { }

        internal override void ApplyXmlAttributes(Func<string, string> attr)
        {
            if (LayoutInflater.Int(attr("max")) is int mx) Max = mx;
            if (LayoutInflater.Int(attr("min")) is int mn) Min = mn;
            if (LayoutInflater.Int(attr("progress")) is int p) progress = Math.Clamp(p, min, max);
            if (LayoutInflater.Int(attr("secondaryProgress")) is int s) SecondaryProgress = s;
            if (LayoutInflater.Bool(attr("indeterminate")) is bool i) Indeterminate = i;
        }
    }

    public abstract partial class AbsSeekBar : ProgressBar
    {
        protected AbsSeekBar(Context context) : base(context) { }
    }

    public partial class SeekBar : AbsSeekBar
    {
        private IOnSeekBarChangeListener listener;

        public SeekBar(Context context) : base(context) { }
        public SeekBar(Context context, Android.Util.IAttributeSet attrs) : base(context) { }
        protected SeekBar(IntPtr javaReference, JniHandleOwnership transfer) : base(null) { }

        public event EventHandler<ProgressChangedEventArgs> ProgressChanged;
        public event EventHandler<StartTrackingTouchEventArgs> StartTrackingTouch;
        public event EventHandler<StopTrackingTouchEventArgs> StopTrackingTouch;
        public void SetOnSeekBarChangeListener(IOnSeekBarChangeListener l) => listener = l;

        internal override void OnProgressRefresh(int value, bool fromUser)
        {
            ProgressChanged?.Invoke(this, new ProgressChangedEventArgs(this, value, fromUser));
            listener?.OnProgressChanged(this, value, fromUser);
        }

        /// <summary>The user drags the thumb to a value: start tracking, progress (from user), stop tracking.</summary>
        public void SimulateUserSeek(int value)
        {
            if (!Enabled) throw new InvalidOperationException("seek bar is disabled");
            StartTrackingTouch?.Invoke(this, new StartTrackingTouchEventArgs(this));
            listener?.OnStartTrackingTouch(this);
            SetProgressInternal(value, true);
            StopTrackingTouch?.Invoke(this, new StopTrackingTouchEventArgs(this));
            listener?.OnStopTrackingTouch(this);
        }

        public partial class ProgressChangedEventArgs : EventArgs
        {
            public ProgressChangedEventArgs(SeekBar seekBar, int progress, bool fromUser) { SeekBar = seekBar; Progress = progress; FromUser = fromUser; }
            public SeekBar SeekBar { get; }
            public int Progress { get; }
            public bool FromUser { get; }
        }

        public partial class StartTrackingTouchEventArgs : EventArgs
        {
            public StartTrackingTouchEventArgs(SeekBar seekBar) { SeekBar = seekBar; }
            public SeekBar SeekBar { get; }
        }

        public partial class StopTrackingTouchEventArgs : EventArgs
        {
            public StopTrackingTouchEventArgs(SeekBar seekBar) { SeekBar = seekBar; }
            public SeekBar SeekBar { get; }
        }

        public partial interface IOnSeekBarChangeListener : IJavaObject
        {
            void OnProgressChanged(SeekBar seekBar, int progress, bool fromUser);
            void OnStartTrackingTouch(SeekBar seekBar);
            void OnStopTrackingTouch(SeekBar seekBar);
        }
    }

    /// <summary>A shown toast is added to Toast.Shown for the host to print.</summary>
    public partial class Toast : Java.Lang.Object
    {
        public static readonly List<string> Shown = new List<string>();

        public Toast(Context context) { }
        public string Text { get; private set; }
        public ToastLength Duration { get; set; }
        public View View { get; set; }

        public static Toast MakeText(Context context, string text, ToastLength duration) => new Toast(context) { Text = text, Duration = duration };
        public static Toast MakeText(Context context, Java.Lang.ICharSequence text, ToastLength duration) => MakeText(context, text?.ToString(), duration);
        public static Toast MakeText(Context context, int resId, ToastLength duration) => MakeText(context, TextView.ResourceText(resId), duration);
        public void SetText(string text) => Text = text;
        public void SetText(int resId) => Text = TextView.ResourceText(resId);
        /// <summary>
        /// The position is ignored in this stub, while Android places the toast by the gravity and
        /// offsets.
        /// </summary>
        public void SetGravity(GravityFlags gravity, int xOffset, int yOffset) { }
        /// <summary>
        /// Does nothing here, so a toast already shown stays in Toast.Shown; Android hides it.
        /// </summary>
        public void Cancel() { }

        /// <summary>
        /// Only Text is recorded, and Duration and a custom View play no part. Android shows the
        /// View when one is set.
        /// </summary>
        public virtual void Show()
        {
            lock (Shown) Shown.Add(Text);
        }
    }

    public partial interface IAdapter : IJavaObject
    {
        int Count { get; }
        Java.Lang.Object GetItem(int position);
        long GetItemId(int position);
        View GetView(int position, View convertView, ViewGroup parent);
    }

    public partial interface IListAdapter : IAdapter { }

    public abstract partial class BaseAdapter : Java.Lang.Object, IListAdapter
    {
        public abstract int Count { get; }
        public abstract Java.Lang.Object GetItem(int position);
        public abstract long GetItemId(int position);
        public abstract View GetView(int position, View convertView, ViewGroup parent);
        internal event EventHandler Changed;
        public virtual void NotifyDataSetChanged() => Changed?.Invoke(this, EventArgs.Empty);
        /// <summary>
        /// Raises the same Changed event as NotifyDataSetChanged. Android tells its observers the
        /// data is invalid, which is a separate callback from a change.
        /// </summary>
        public virtual void NotifyDataSetInvalidated() => Changed?.Invoke(this, EventArgs.Empty);
    }

    public abstract partial class BaseAdapter<T> : BaseAdapter
    {
        public abstract T this[int position] { get; }
        public override Java.Lang.Object GetItem(int position) => this[position] as Java.Lang.Object;
    }
}

namespace Android.Views
{
    public partial class View
    {
        public virtual bool Pressed { get; set; }
    }

}
