// Stand-in for the Android framework (Mono.Android): the measure and layout pass (groups stack
// like FrameLayout or LinearLayout; ConstraintLayout honours 0dp and the dimension ratio), run
// when a dialog is shown, and View.Draw, which paints backgrounds, images and text on a Canvas.
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Widget;

namespace Android.Views
{
    public partial class View
    {
        private bool laidOut, measured;
        private int left, top, width, height, measuredWidth, measuredHeight;
        private Color? background;

        // Before a layout pass a view is as large as its layout parameters say, else the screen.
        public int Width => laidOut ? width : LayoutParameters?.Width > 0 ? LayoutParameters.Width : 1080;
        /// <summary>
        /// Android's View gives 0 for width and height until it has been laid out.
        /// </summary>
        public int Height => laidOut ? height : LayoutParameters?.Height > 0 ? LayoutParameters.Height : 1920;
        /// <summary>
        /// Before a measure pass these fall back to Width and Height, where Android's View gives 0.
        /// </summary>
        public int MeasuredWidth => measured ? measuredWidth : Width;
        public int MeasuredHeight => measured ? measuredHeight : Height;
        public int Left => left;
        public int Top => top;
        public int Right => left + Width;
        public int Bottom => top + Height;

        public virtual void SetBackgroundColor(Color color) => background = color;

        public void Measure(int widthMeasureSpec, int heightMeasureSpec) => OnMeasure(widthMeasureSpec, heightMeasureSpec);

        protected virtual void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
        {
            int w = Resolve(ContentWidth() + PaddingLeft + PaddingRight, widthMeasureSpec);
            SetMeasuredDimension(w, Resolve(ContentHeight(w - PaddingLeft - PaddingRight) + PaddingTop + PaddingBottom, heightMeasureSpec));
        }

        protected void SetMeasuredDimension(int measuredWidth, int measuredHeight)
        {
            this.measuredWidth = measuredWidth;
            this.measuredHeight = measuredHeight;
            measured = true;
        }

        internal virtual int ContentWidth() => 0;
        internal virtual int ContentHeight(int width) => 0;

        internal static int Resolve(int size, int spec) => MeasureSpec.GetMode(spec) switch
        {
            MeasureSpecMode.Exactly => MeasureSpec.GetSize(spec),
            MeasureSpecMode.AtMost => Math.Min(size, MeasureSpec.GetSize(spec)),
            _ => size
        };

        public void Layout(int l, int t, int r, int b)
        {
            left = l; top = t; width = r - l; height = b - t;
            laidOut = true;
            OnLayout(true, l, t, r, b);
        }

        protected virtual void OnLayout(bool changed, int left, int top, int right, int bottom) { }

        /// <summary>Lays the window's views out on the screen's width, as a shown dialog is.</summary>
        internal void LayOutOnScreen()
        {
            var metrics = Resources?.DisplayMetrics;
            Measure(MeasureSpec.MakeMeasureSpec(metrics?.WidthPixels ?? 1080, MeasureSpecMode.Exactly),
                MeasureSpec.MakeMeasureSpec(metrics?.HeightPixels ?? 1920, MeasureSpecMode.AtMost));
            Layout(0, 0, MeasuredWidth, MeasuredHeight);
        }

        public virtual void Draw(Canvas canvas)
        {
            if (background is Color color)
                canvas.DrawRect(0, 0, Width, Height, new Paint { Color = color });
            OnDraw(canvas);
            DispatchDraw(canvas);
        }

        protected virtual void OnDraw(Canvas canvas) { }
        protected virtual void DispatchDraw(Canvas canvas) { }

        /// <summary>Padding, text size and orientation from the layout XML.</summary>
        internal virtual void ApplyDrawingAttributes(Func<string, string> attr)
        {
            int all = Px(attr("padding"), -1);
            SetPadding(Px(attr("paddingLeft") ?? attr("paddingStart"), all), Px(attr("paddingTop"), all),
                Px(attr("paddingRight") ?? attr("paddingEnd"), all), Px(attr("paddingBottom"), all));
        }

        internal int Px(string value, int otherwise)
        {
            var m = Regex.Match(Android.Content.Res.ResourceTable.Resolve(value) ?? "", @"^(-?[\d.]+)(dp|dip|sp|px)?$");
            if (!m.Success) return Math.Max(otherwise, 0);
            // sp is scaled by Density just as dp is, whereas Android scales sp by ScaledDensity.
            var density = m.Groups[2].Value == "px" ? 1 : Resources?.DisplayMetrics.Density ?? 2f;
            return (int)(float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) * density);
        }
    }

    public partial class ViewGroup
    {
        protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
        {
            // Layout weights are not read, so children never share leftover space as they do in
            // Android's LinearLayout.
            var vertical = (this as LinearLayout)?.Orientation == Orientation.Vertical;
            var horizontal = this is LinearLayout && !vertical;
            int availW = Avail(widthMeasureSpec, PaddingLeft + PaddingRight), availH = Avail(heightMeasureSpec, PaddingTop + PaddingBottom);
            int w = 0, h = 0;
            foreach (var child in Visible)
            {
                var lp = child.LayoutParameters;
                var margins = lp as MarginLayoutParams;
                int mw = (margins?.LeftMargin ?? 0) + (margins?.RightMargin ?? 0), mh = (margins?.TopMargin ?? 0) + (margins?.BottomMargin ?? 0);
                child.Measure(ChildSpec(horizontal ? Rest(availW, w) : availW, mw, lp?.Width ?? LayoutParams.MatchParent),
                    ChildSpec(vertical ? Rest(availH, h) : availH, mh, lp?.Height ?? LayoutParams.WrapContent));
                if (lp is AndroidX.ConstraintLayout.Widget.ConstraintLayout.LayoutParams c && c.Height == 0 && Ratio(c.DimensionRatio) is float ratio)
                {
                    var ratioH = (int)(child.MeasuredWidth / ratio);
                    if (c.MatchConstraintMaxHeight > 0) ratioH = Math.Min(ratioH, c.MatchConstraintMaxHeight);
                    child.Measure(MeasureSpec.MakeMeasureSpec(child.MeasuredWidth, MeasureSpecMode.Exactly), MeasureSpec.MakeMeasureSpec(ratioH, MeasureSpecMode.Exactly));
                }
                w = horizontal ? w + child.MeasuredWidth + mw : Math.Max(w, child.MeasuredWidth + mw);
                h = vertical ? h + child.MeasuredHeight + mh : Math.Max(h, child.MeasuredHeight + mh);
            }
            SetMeasuredDimension(Resolve(w + PaddingLeft + PaddingRight, widthMeasureSpec), Resolve(h + PaddingTop + PaddingBottom, heightMeasureSpec));
        }

        protected override void OnLayout(bool changed, int l, int t, int r, int b)
        {
            var orientation = (this as LinearLayout)?.Orientation;
            int x = PaddingLeft, y = PaddingTop;
            foreach (var child in Visible)
            {
                var margins = child.LayoutParameters as MarginLayoutParams;
                var gravity = (child.LayoutParameters as LinearLayout.LayoutParams)?.Gravity ?? GravityFlags.NoGravity;
                int cx = x + (margins?.LeftMargin ?? 0), cy = y + (margins?.TopMargin ?? 0);
                if (orientation == Orientation.Horizontal && (gravity & GravityFlags.CenterVertical) == GravityFlags.CenterVertical)
                    cy = (b - t - child.MeasuredHeight) / 2;
                child.Layout(cx, cy, cx + child.MeasuredWidth, cy + child.MeasuredHeight);
                if (orientation == Orientation.Horizontal) x = child.Right + (margins?.RightMargin ?? 0);
                if (orientation == Orientation.Vertical) y = child.Bottom + (margins?.BottomMargin ?? 0);
            }
        }

        protected override void DispatchDraw(Canvas canvas)
        {
            foreach (var child in Visible)
            {
                canvas.Save();
                canvas.Translate(child.Left, child.Top);
                canvas.ClipRect(0, 0, child.Width, child.Height);
                child.Draw(canvas);
                canvas.Restore();
            }
        }

        private System.Collections.Generic.IEnumerable<View> Visible => Children.Where(c => c.Visibility != ViewStates.Gone).ToList();

        private static int Avail(int spec, int padding) =>
            MeasureSpec.GetMode(spec) == MeasureSpecMode.Unspecified ? -1 : Math.Max(MeasureSpec.GetSize(spec) - padding, 0);

        private static int Rest(int avail, int used) => avail < 0 ? -1 : Math.Max(avail - used, 0);

        // match_parent (and ConstraintLayout's 0dp) fills what is left; wrap_content may take it at most.
        private static int ChildSpec(int avail, int margins, int size)
        {
            if (size > 0) return MeasureSpec.MakeMeasureSpec(size, MeasureSpecMode.Exactly);
            if (avail < 0) return MeasureSpec.MakeMeasureSpec(0, MeasureSpecMode.Unspecified);
            var left = Math.Max(avail - margins, 0);
            return MeasureSpec.MakeMeasureSpec(left, size == LayoutParams.WrapContent ? MeasureSpecMode.AtMost : MeasureSpecMode.Exactly);
        }

        private static float? Ratio(string ratio)
        {
            var parts = ratio?.Split(':');
            return parts?.Length == 2 && float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var w)
                && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var h) && w > 0 && h > 0 ? w / h : null;
        }
    }
}

namespace Android.Widget
{
    public partial class LinearLayout
    {
        internal override void ApplyDrawingAttributes(Func<string, string> attr)
        {
            base.ApplyDrawingAttributes(attr);
            if (attr("orientation") == "vertical") Orientation = Orientation.Vertical;
        }
    }

    public partial class TextView
    {
        private float textSize = -1;

        private Paint TextPaint() => new Paint(PaintFlags.AntiAlias)
        {
            TextSize = textSize > 0 ? textSize : 14 * (Resources?.DisplayMetrics.ScaledDensity ?? 2f),
            Color = CurrentTextColor.A == 0 ? Color.Black : CurrentTextColor
        };

        internal override int ContentWidth() => (int)Math.Ceiling(TextPaint().MeasureText(Text));
        /// <summary>
        /// Always one line high, whatever the width, whereas Android's TextView wraps long text
        /// onto more lines.
        /// </summary>
        internal override int ContentHeight(int width) => (int)(TextPaint().TextSize * 1.25f);

        internal override void ApplyDrawingAttributes(Func<string, string> attr)
        {
            base.ApplyDrawingAttributes(attr);
            if (attr("textSize") is string size) textSize = Px(size.Replace("sp", "dp"), 0);
        }

        protected override void OnDraw(Canvas canvas)
        {
            var paint = TextPaint();
            canvas.DrawText(Text, PaddingLeft, PaddingTop + paint.TextSize, paint);
        }
    }

    public partial class ImageView
    {
        private Bitmap Shown => ImageBitmap ?? (Drawable as BitmapDrawable)?.Bitmap;

        internal override int ContentWidth() => Shown?.Width ?? 0;
        internal override int ContentHeight(int width) => Shown?.Height ?? 0;

        /// <summary>Draws the image centred and scaled to fit inside the padding (fitCenter).</summary>
        protected override void OnDraw(Canvas canvas)
        {
            int w = Width - PaddingLeft - PaddingRight, h = Height - PaddingTop - PaddingBottom;
            var bitmap = Shown;
            if (bitmap == null || w <= 0 || h <= 0)
            {
                Drawable?.SetBounds(PaddingLeft, PaddingTop, PaddingLeft + w, PaddingTop + h);
                Drawable?.Draw(canvas);
                return;
            }
            var scale = Math.Min((float)w / bitmap.Width, (float)h / bitmap.Height);
            int dw = (int)(bitmap.Width * scale), dh = (int)(bitmap.Height * scale);
            int x = PaddingLeft + (w - dw) / 2, y = PaddingTop + (h - dh) / 2;
            canvas.DrawBitmap(bitmap, null, new Rect(x, y, x + dw, y + dh), new Paint(PaintFlags.FilterBitmap));
        }
    }
}

namespace AndroidX.ConstraintLayout.Widget
{
    public partial class ConstraintLayout
    {
        public new partial class LayoutParams
        {
            /// <summary>
            /// Only the dimension ratio is read from the XML; Android's
            /// ConstraintLayout.LayoutParams also reads the constraints that place the child.
            /// </summary>
            internal override void ApplyXmlAttributes(Func<string, string> attr) => DimensionRatio = attr("layout_constraintDimensionRatio");
        }
    }
}
