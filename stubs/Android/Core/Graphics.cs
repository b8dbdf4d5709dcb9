// Stand-in for the Android framework (Mono.Android): Android.Graphics and Android.Graphics.Drawables.
// Bitmaps are SkiaSharp bitmaps, so decoding, drawing on a Canvas and PNG/JPEG output are real.
using System;
using System.Collections.Generic;
using System.IO;
using SkiaSharp;

namespace Android.Graphics
{
    public partial struct Color : IEquatable<Color>
    {
        private uint argb;

        public Color(int argb) { this.argb = (uint)argb; }
        public Color(byte r, byte g, byte b) : this(r, g, b, (byte)255) { }
        public Color(byte r, byte g, byte b, byte a) { argb = (uint)(a << 24 | r << 16 | g << 8 | b); }
        public Color(int r, int g, int b) : this((byte)r, (byte)g, (byte)b, (byte)255) { }
        public Color(int r, int g, int b, int a) : this((byte)r, (byte)g, (byte)b, (byte)a) { }

        public byte A { get => (byte)(argb >> 24); set => argb = (argb & 0x00FFFFFF) | (uint)value << 24; }
        public byte R { get => (byte)(argb >> 16); set => argb = (argb & 0xFF00FFFF) | (uint)value << 16; }
        public byte G { get => (byte)(argb >> 8); set => argb = (argb & 0xFFFF00FF) | (uint)value << 8; }
        public byte B { get => (byte)argb; set => argb = (argb & 0xFFFFFF00) | value; }

        public int ToArgb() => (int)argb;

        public static Color Argb(int alpha, int red, int green, int blue) => new Color(red, green, blue, alpha);
        public static Color Rgb(int red, int green, int blue) => new Color(red, green, blue);
        public static int GetAlphaComponent(int color) => (color >> 24) & 0xFF;
        public static int GetRedComponent(int color) => (color >> 16) & 0xFF;
        public static int GetGreenComponent(int color) => (color >> 8) & 0xFF;
        public static int GetBlueComponent(int color) => color & 0xFF;

        /// <summary>"#RRGGBB", "#AARRGGBB" or a colour name, as android.graphics.Color.parseColor.</summary>
        public static Color ParseColor(string colorString)
        {
            var s = colorString?.Trim() ?? throw new Java.Lang.IllegalArgumentException("Unknown color");
            if (s.StartsWith("#") && (s.Length == 7 || s.Length == 9) &&
                uint.TryParse(s.Substring(1), System.Globalization.NumberStyles.HexNumber, null, out var v))
                return new Color((int)(s.Length == 7 ? v | 0xFF000000 : v));
            // Only these names are known; Android's parseColor also accepts names such as cyan,
            // magenta, darkgray, lightgray, aqua, fuchsia, navy, olive, purple, silver, teal and
            // maroon, which throw here.
            switch (s.ToLowerInvariant())
            {
                case "black": return Black;
                case "white": return White;
                case "red": return Red;
                case "green": case "lime": return Green;
                case "blue": return Blue;
                case "gray": case "grey": return Gray;
                case "yellow": return new Color(unchecked((int)0xFFFFFF00));
                case "transparent": return Transparent;
            }
            throw new Java.Lang.IllegalArgumentException("Unknown color");
        }

        public static Color Transparent => new Color(0);
        public static Color Black => new Color(unchecked((int)0xFF000000));
        public static Color White => new Color(unchecked((int)0xFFFFFFFF));
        public static Color Red => new Color(unchecked((int)0xFFFF0000));
        public static Color Green => new Color(unchecked((int)0xFF00FF00));
        public static Color Blue => new Color(unchecked((int)0xFF0000FF));
        public static Color Gray => new Color(unchecked((int)0xFF888888));

        public static implicit operator int(Color color) => color.ToArgb();
        public static bool operator ==(Color a, Color b) => a.argb == b.argb;
        public static bool operator !=(Color a, Color b) => a.argb != b.argb;
        public bool Equals(Color other) => argb == other.argb;
        public override bool Equals(object obj) => obj is Color c && c.argb == argb;
        public override int GetHashCode() => (int)argb;
        public override string ToString() => $"#{argb:X8}";

        internal SKColor ToSk() => new SKColor(argb);
    }

    public sealed partial class Bitmap : Java.Lang.Object
    {
        internal SKBitmap Sk { get; private set; }

        internal Bitmap(SKBitmap sk) { Sk = sk; }

        public int Width => Sk?.Width ?? 0;
        public int Height => Sk?.Height ?? 0;
        public bool IsRecycled => Sk == null;

        /// <summary>
        /// config is ignored: every bitmap gets Skia's default 32-bit type, so Rgb565 gives the
        /// same result as Argb8888, unlike Android, which allocates the requested format.
        /// </summary>
        public static Bitmap CreateBitmap(int width, int height, Config config)
        {
            if (width <= 0 || height <= 0)
                throw new Java.Lang.IllegalArgumentException("width and height must be > 0");
            var sk = new SKBitmap(width, height);
            sk.Erase(SKColors.Transparent);
            return new Bitmap(sk);
        }

        public static Bitmap CreateBitmap(Bitmap source, int x, int y, int width, int height)
        {
            if (x < 0 || y < 0 || width <= 0 || height <= 0 || x + width > source.Width || y + height > source.Height)
                throw new Java.Lang.IllegalArgumentException("x, y, width and height must lie within the source bitmap");
            var sk = new SKBitmap(width, height);
            using (var canvas = new SKCanvas(sk))
            {
                canvas.Clear(SKColors.Transparent);
                canvas.DrawBitmap(source.Sk, -x, -y);
            }
            return new Bitmap(sk);
        }

        public static Bitmap CreateScaledBitmap(Bitmap src, int dstWidth, int dstHeight, bool filter) =>
            new Bitmap(src.Sk.Resize(new SKImageInfo(dstWidth, dstHeight), filter ? SKSamplingOptions.Default : new SKSamplingOptions(SKFilterMode.Nearest)));

        /// <summary>
        /// After Recycle, Sk is null and this throws NullReferenceException, whereas Android throws
        /// IllegalStateException for a recycled bitmap.
        /// </summary>
        public int GetPixel(int x, int y) => (int)(uint)Sk.GetPixel(x, y);

        /// <summary>
        /// Every bitmap here can be written, decoded ones included, whereas Android throws
        /// IllegalStateException from setPixel on an immutable bitmap such as one BitmapFactory
        /// returns.
        /// </summary>
        public void SetPixel(int x, int y, int color) => Sk.SetPixel(x, y, new SKColor((uint)color));

        public void GetPixels(int[] pixels, int offset, int stride, int x, int y, int width, int height)
        {
            for (var row = 0; row < height; row++)
                for (var col = 0; col < width; col++)
                    pixels[offset + row * stride + col] = GetPixel(x + col, y + row);
        }

        public bool Compress(CompressFormat format, int quality, Stream stream)
        {
            // A recycled bitmap gives false here; Android throws IllegalStateException instead.
            if (Sk == null)
                return false;
            using var data = SKImage.FromBitmap(Sk).Encode(format.Sk, quality);
            if (data == null)
                return false;
            data.SaveTo(stream);
            return true;
        }

        public void Recycle()
        {
            Sk?.Dispose();
            Sk = null;
        }

        // Like a Java peer, disposing the C# object leaves the bitmap itself alive; Recycle frees it.
        protected override void Dispose(bool disposing) { }

        public sealed partial class Config : Java.Lang.Object
        {
            private Config() { }
            public static Config Argb8888 { get; } = new Config();
            public static Config Rgb565 { get; } = new Config();
        }

        public sealed partial class CompressFormat : Java.Lang.Object
        {
            internal SKEncodedImageFormat Sk { get; }
            private CompressFormat(SKEncodedImageFormat sk) { Sk = sk; }
            public static CompressFormat Png { get; } = new CompressFormat(SKEncodedImageFormat.Png);
            public static CompressFormat Jpeg { get; } = new CompressFormat(SKEncodedImageFormat.Jpeg);
            public static CompressFormat Webp { get; } = new CompressFormat(SKEncodedImageFormat.Webp);
        }
    }

    public static partial class BitmapFactory
    {
        public static Bitmap DecodeFile(string pathName)
        {
            try
            {
                return File.Exists(pathName) ? Wrap(SKBitmap.Decode(pathName)) : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static Bitmap DecodeStream(Stream stream)
        {
            try
            {
                return stream == null ? null : Wrap(SKBitmap.Decode(stream));
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static Bitmap DecodeByteArray(byte[] data, int offset, int length) =>
            data == null ? null : Wrap(SKBitmap.Decode(new ReadOnlySpan<byte>(data, offset, length)));

        private static Bitmap Wrap(SKBitmap sk)
        {
            if (sk == null)
                return null;
            if (sk.ColorType == SKColorType.Bgra8888 && sk.AlphaType == SKAlphaType.Premul)
                return new Bitmap(sk);
            var converted = new SKBitmap(sk.Width, sk.Height);
            using (var canvas = new SKCanvas(converted))
            {
                canvas.Clear(SKColors.Transparent);
                canvas.DrawBitmap(sk, 0, 0);
            }
            sk.Dispose();
            return new Bitmap(converted);
        }
    }

    public partial class Rect : Java.Lang.Object
    {
        public Rect() { }
        public Rect(int left, int top, int right, int bottom) { Set(left, top, right, bottom); }
        public Rect(Rect r) { Set(r.Left, r.Top, r.Right, r.Bottom); }

        public int Left { get; set; }
        public int Top { get; set; }
        public int Right { get; set; }
        public int Bottom { get; set; }

        public int Width() => Right - Left;
        public int Height() => Bottom - Top;
        public bool IsEmpty => Left >= Right || Top >= Bottom;
        public bool Contains(int x, int y) => x >= Left && x < Right && y >= Top && y < Bottom;

        public void Set(int left, int top, int right, int bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        internal SKRect ToSk() => new SKRect(Left, Top, Right, Bottom);
        public override string ToString() => $"Rect({Left}, {Top} - {Right}, {Bottom})";
    }

    public partial class RectF : Java.Lang.Object
    {
        public RectF() { }
        public RectF(float left, float top, float right, float bottom) { Set(left, top, right, bottom); }
        public RectF(Rect r) { Set(r.Left, r.Top, r.Right, r.Bottom); }

        public float Left { get; set; }
        public float Top { get; set; }
        public float Right { get; set; }
        public float Bottom { get; set; }

        public float Width() => Right - Left;
        public float Height() => Bottom - Top;

        public void Set(float left, float top, float right, float bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        internal SKRect ToSk() => new SKRect(Left, Top, Right, Bottom);
    }

    public partial class Point : Java.Lang.Object
    {
        public Point() { }
        public Point(int x, int y) { Set(x, y); }

        public int X { get; set; }
        public int Y { get; set; }

        public void Set(int x, int y)
        {
            X = x;
            Y = y;
        }
    }

    public partial class PorterDuff : Java.Lang.Object
    {
        public sealed partial class Mode : Java.Lang.Object
        {
            internal SKBlendMode Sk { get; }
            private Mode(SKBlendMode sk) { Sk = sk; }
            public static Mode Clear { get; } = new Mode(SKBlendMode.Clear);
            public static Mode Src { get; } = new Mode(SKBlendMode.Src);
            public static Mode SrcOver { get; } = new Mode(SKBlendMode.SrcOver);
            public static Mode SrcIn { get; } = new Mode(SKBlendMode.SrcIn);
            public static Mode SrcAtop { get; } = new Mode(SKBlendMode.SrcATop);
            public static Mode DstIn { get; } = new Mode(SKBlendMode.DstIn);
            public static Mode Multiply { get; } = new Mode(SKBlendMode.Modulate);
            public static Mode Screen { get; } = new Mode(SKBlendMode.Screen);
        }
    }

    public partial class ColorFilter : Java.Lang.Object
    {
        internal virtual SKColorFilter ToSk() => null;
    }

    public partial class PorterDuffColorFilter : ColorFilter
    {
        private readonly Color color;
        private readonly PorterDuff.Mode mode;

        public PorterDuffColorFilter(Color color, PorterDuff.Mode mode)
        {
            this.color = color;
            this.mode = mode;
        }

        internal override SKColorFilter ToSk() => SKColorFilter.CreateBlendMode(color.ToSk(), mode.Sk);
    }

    public enum TypefaceStyle { Normal = 0, Bold = 1, Italic = 2, BoldItalic = 3 }

    public partial class Typeface : Java.Lang.Object
    {
        private Typeface(string family, TypefaceStyle style)
        {
            Family = family;
            Style = style;
        }

        internal string Family { get; }
        public TypefaceStyle Style { get; }
        public bool IsBold => (Style & TypefaceStyle.Bold) != 0;
        public bool IsItalic => (Style & TypefaceStyle.Italic) != 0;

        public static Typeface Default { get; } = new Typeface(null, TypefaceStyle.Normal);
        public static Typeface DefaultBold { get; } = new Typeface(null, TypefaceStyle.Bold);
        public static Typeface SansSerif { get; } = new Typeface("sans-serif", TypefaceStyle.Normal);
        public static Typeface Serif { get; } = new Typeface("serif", TypefaceStyle.Normal);
        public static Typeface Monospace { get; } = new Typeface("monospace", TypefaceStyle.Normal);

        public static Typeface Create(Typeface family, TypefaceStyle style) => new Typeface(family?.Family, style);
        public static Typeface Create(string familyName, TypefaceStyle style) => new Typeface(familyName, style);

        internal SKTypeface ToSk() => SKTypeface.FromFamilyName(Family,
            IsBold ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal, SKFontStyleWidth.Normal,
            IsItalic ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright) ?? SKTypeface.Default;
    }

    [Flags]
    public enum PaintFlags { AntiAlias = 1, FilterBitmap = 2, Dither = 4 }

    public partial class Paint : Java.Lang.Object
    {
        private Style style = Style.Fill;
        private ColorFilter colorFilter;

        public Paint() { }
        /// <summary>
        /// Only AntiAlias is read from the flags; FilterBitmap and Dither have no effect here,
        /// while Android's Paint keeps every flag it is given.
        /// </summary>
        public Paint(PaintFlags flags) { AntiAlias = flags.HasFlag(PaintFlags.AntiAlias); }

        public Color Color { get; set; } = Color.Black;
        public int Alpha { get => Color.A; set => Color = new Color(Color.R, Color.G, Color.B, (byte)value); }
        public bool AntiAlias { get; set; }
        public float TextSize { get; set; } = 12f;
        public float StrokeWidth { get; set; }
        public Align TextAlign { get; set; } = Align.Left;

        public void SetStyle(Style style) { this.style = style; }
        public Style GetStyle() => style;

        public ColorFilter SetColorFilter(ColorFilter filter) => colorFilter = filter;
        public Typeface SetTypeface(Typeface typeface) => Typeface = typeface;
        public Typeface Typeface { get; private set; }

        public float MeasureText(string text)
        {
            using var font = Font();
            return font.MeasureText(text ?? "");
        }

        internal SKFont Font() => new SKFont(Typeface?.ToSk() ?? SKTypeface.Default, TextSize);

        internal SKPaint ToSk() => new SKPaint
        {
            Color = Color.ToSk(),
            IsAntialias = AntiAlias,
            StrokeWidth = StrokeWidth,
            Style = style.Sk,
            ColorFilter = colorFilter?.ToSk(),
        };

        public sealed partial class Style : Java.Lang.Object
        {
            internal SKPaintStyle Sk { get; }
            private Style(SKPaintStyle sk) { Sk = sk; }
            public static Style Fill { get; } = new Style(SKPaintStyle.Fill);
            public static Style Stroke { get; } = new Style(SKPaintStyle.Stroke);
            public static Style FillAndStroke { get; } = new Style(SKPaintStyle.StrokeAndFill);
        }

        public sealed partial class Align : Java.Lang.Object
        {
            internal SKTextAlign Sk { get; }
            private Align(SKTextAlign sk) { Sk = sk; }
            public static Align Left { get; } = new Align(SKTextAlign.Left);
            public static Align Center { get; } = new Align(SKTextAlign.Center);
            public static Align Right { get; } = new Align(SKTextAlign.Right);
        }
    }

    public partial class Canvas : Java.Lang.Object
    {
        private readonly Bitmap bitmap;
        internal SKCanvas Sk { get; }

        /// <summary>
        /// No mutability check is made, whereas Android's Canvas constructor throws
        /// IllegalStateException for an immutable bitmap.
        /// </summary>
        public Canvas(Bitmap bitmap)
        {
            this.bitmap = bitmap;
            Sk = new SKCanvas(bitmap.Sk);
        }

        public int Width => bitmap.Width;
        public int Height => bitmap.Height;

        public int Save() => Sk.Save();
        public void Restore() => Sk.Restore();
        public void Translate(float dx, float dy) => Sk.Translate(dx, dy);
        public void Scale(float sx, float sy) => Sk.Scale(sx, sy);

        public bool ClipRect(int left, int top, int right, int bottom)
        {
            Sk.ClipRect(new SKRect(left, top, right, bottom));
            return !Sk.LocalClipBounds.IsEmpty;
        }

        public bool ClipRect(Rect rect) => ClipRect(rect.Left, rect.Top, rect.Right, rect.Bottom);

        public void DrawColor(Color color) => Sk.DrawColor(color.ToSk(), SKBlendMode.SrcOver);
        public void DrawColor(Color color, PorterDuff.Mode mode) => Sk.DrawColor(color.ToSk(), mode.Sk);

        public void DrawRect(float left, float top, float right, float bottom, Paint paint)
        {
            using var p = paint.ToSk();
            Sk.DrawRect(new SKRect(left, top, right, bottom), p);
        }

        public void DrawRect(Rect r, Paint paint) => DrawRect(r.Left, r.Top, r.Right, r.Bottom, paint);
        public void DrawRect(RectF r, Paint paint) => DrawRect(r.Left, r.Top, r.Right, r.Bottom, paint);

        public void DrawRoundRect(RectF rect, float rx, float ry, Paint paint)
        {
            using var p = paint.ToSk();
            Sk.DrawRoundRect(rect.ToSk(), rx, ry, p);
        }

        /// <summary>The texts drawn so far, in order (for the host's screen).</summary>
        public List<string> DrawnTexts { get; } = new List<string>();

        public void DrawText(string text, float x, float y, Paint paint)
        {
            DrawnTexts.Add(text);
            using var p = paint.ToSk();
            using var font = paint.Font();
            Sk.DrawText(text ?? "", x, y, paint.TextAlign.Sk, font, p);
        }

        public void DrawBitmap(Bitmap bitmap, float left, float top, Paint paint) =>
            Draw(bitmap, null, SKRect.Create(left, top, bitmap.Width, bitmap.Height), paint);

        public void DrawBitmap(Bitmap bitmap, Rect src, Rect dst, Paint paint) => Draw(bitmap, src?.ToSk(), dst.ToSk(), paint);
        public void DrawBitmap(Bitmap bitmap, Rect src, RectF dst, Paint paint) => Draw(bitmap, src?.ToSk(), dst.ToSk(), paint);

        private void Draw(Bitmap bitmap, SKRect? src, SKRect dst, Paint paint)
        {
            if (bitmap?.Sk == null)
                return;
            using var p = paint?.ToSk() ?? new SKPaint();
            p.Style = SKPaintStyle.Fill;
            if (paint == null)
                p.Color = SKColors.Black;
            Sk.DrawBitmap(bitmap.Sk, src ?? new SKRect(0, 0, bitmap.Width, bitmap.Height), dst, SKSamplingOptions.Default, p);
        }

        protected override void Dispose(bool disposing)
        {
            Sk.Flush();
        }
    }
}

namespace Android.Graphics.Drawables
{
    public abstract partial class Drawable : Java.Lang.Object
    {
        public Rect Bounds { get; set; } = new Rect();
        public virtual int IntrinsicWidth => -1;
        public virtual int IntrinsicHeight => -1;

        public void SetBounds(int left, int top, int right, int bottom) => Bounds = new Rect(left, top, right, bottom);

        public abstract void Draw(Canvas canvas);
    }

    public partial class BitmapDrawable : Drawable
    {
        public BitmapDrawable(Bitmap bitmap) { Bitmap = bitmap; }
        public BitmapDrawable(Android.Content.Res.Resources res, Bitmap bitmap) { Bitmap = bitmap; }

        public Bitmap Bitmap { get; }
        public override int IntrinsicWidth => Bitmap?.Width ?? -1;
        public override int IntrinsicHeight => Bitmap?.Height ?? -1;

        public override void Draw(Canvas canvas)
        {
            if (Bitmap != null)
                canvas.DrawBitmap(Bitmap, null, Bounds, new Paint(PaintFlags.FilterBitmap));
        }
    }

    public partial class ColorDrawable : Drawable
    {
        public ColorDrawable() { }
        public ColorDrawable(Color color) { Color = color; }

        public Color Color { get; set; }

        public override void Draw(Canvas canvas) => canvas.DrawRect(Bounds, new Paint { Color = Color });
    }
}
