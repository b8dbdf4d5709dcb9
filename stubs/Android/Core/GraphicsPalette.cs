// Stand-in for AndroidX Palette (AndroidX.Palette.Graphics) and AndroidX.Core.Graphics.ColorUtils:
// colours really computed from the bitmap's pixels (5-bit histogram, median cut, scored targets).
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Graphics;
using SkiaSharp;

namespace AndroidX.Core.Graphics
{
    public static partial class ColorUtils
    {
        public static double CalculateLuminance(int color)
        {
            static double Linear(int c)
            {
                var v = c / 255d;
                // The linear-segment cutoff here is 0.03928, while AndroidX ColorUtils uses
                // 0.04045 when it linearises sRGB channels, so luminance can differ very slightly
                // for channel values near that cutoff.
                return v < 0.03928 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4);
            }
            return 0.2126 * Linear(Color.GetRedComponent(color)) + 0.7152 * Linear(Color.GetGreenComponent(color)) +
                   0.0722 * Linear(Color.GetBlueComponent(color));
        }

        public static double CalculateContrast(int foreground, int background)
        {
            if (Color.GetAlphaComponent(background) != 255)
                throw new Java.Lang.IllegalArgumentException("background can not be translucent: #" + background.ToString("x8"));
            if (Color.GetAlphaComponent(foreground) < 255)
                foreground = CompositeColors(foreground, background);
            var l1 = CalculateLuminance(foreground) + 0.05;
            var l2 = CalculateLuminance(background) + 0.05;
            return Math.Max(l1, l2) / Math.Min(l1, l2);
        }

        public static int CalculateMinimumAlpha(int foreground, int background, float minContrastRatio)
        {
            if (Color.GetAlphaComponent(background) != 255)
                throw new Java.Lang.IllegalArgumentException("background can not be translucent: #" + background.ToString("x8"));
            if (CalculateContrast(SetAlphaComponent(foreground, 255), background) < minContrastRatio)
                return -1;
            int min = 0, max = 255;
            for (var i = 0; i <= 10 && max - min > 1; i++)
            {
                var test = (min + max) / 2;
                if (CalculateContrast(SetAlphaComponent(foreground, test), background) < minContrastRatio)
                    min = test;
                else
                    max = test;
            }
            return max;
        }

        public static int CompositeColors(int foreground, int background)
        {
            int fa = Color.GetAlphaComponent(foreground), ba = Color.GetAlphaComponent(background);
            var a = 0xFF - (0xFF - ba) * (0xFF - fa) / 0xFF;
            int Comp(int f, int b) => a == 0 ? 0 : (0xFF * f * fa + b * ba * (0xFF - fa)) / (a * 0xFF);
            return Color.Argb(a, Comp(Color.GetRedComponent(foreground), Color.GetRedComponent(background)),
                Comp(Color.GetGreenComponent(foreground), Color.GetGreenComponent(background)),
                Comp(Color.GetBlueComponent(foreground), Color.GetBlueComponent(background)));
        }

        public static int SetAlphaComponent(int color, int alpha)
        {
            if (alpha < 0 || alpha > 255)
                throw new Java.Lang.IllegalArgumentException("alpha must be between 0 and 255.");
            return (color & 0x00FFFFFF) | (alpha << 24);
        }

        public static int BlendARGB(int color1, int color2, float ratio)
        {
            var inverse = 1 - ratio;
            int Mix(int shift) => (int)(((color1 >> shift) & 0xFF) * inverse + ((color2 >> shift) & 0xFF) * ratio);
            return Color.Argb(Mix(24), Mix(16), Mix(8), Mix(0));
        }

        public static void ColorToHSL(int color, float[] outHsl) =>
            RGBToHSL(Color.GetRedComponent(color), Color.GetGreenComponent(color), Color.GetBlueComponent(color), outHsl);

        public static void RGBToHSL(int r, int g, int b, float[] outHsl)
        {
            float rf = r / 255f, gf = g / 255f, bf = b / 255f;
            float max = Math.Max(rf, Math.Max(gf, bf)), min = Math.Min(rf, Math.Min(gf, bf)), delta = max - min;
            float h, s, l = (max + min) / 2f;
            if (max == min)
            {
                h = s = 0f;
            }
            else
            {
                if (max == rf)
                    h = (gf - bf) / delta % 6f;
                else if (max == gf)
                    h = (bf - rf) / delta + 2f;
                else
                    h = (rf - gf) / delta + 4f;
                s = delta / (1f - Math.Abs(2f * l - 1f));
            }
            h = h * 60f % 360f;
            if (h < 0)
                h += 360f;
            outHsl[0] = Math.Clamp(h, 0f, 360f);
            outHsl[1] = Math.Clamp(s, 0f, 1f);
            outHsl[2] = Math.Clamp(l, 0f, 1f);
        }

        public static int HSLToColor(float[] hsl)
        {
            float h = hsl[0], s = hsl[1], l = hsl[2];
            var c = (1f - Math.Abs(2 * l - 1f)) * s;
            var m = l - 0.5f * c;
            var x = c * (1f - Math.Abs(h / 60f % 2f - 1f));
            float r, g, b;
            switch ((int)h / 60)
            {
                case 0: r = c; g = x; b = 0; break;
                case 1: r = x; g = c; b = 0; break;
                case 2: r = 0; g = c; b = x; break;
                case 3: r = 0; g = x; b = c; break;
                case 4: r = x; g = 0; b = c; break;
                default: r = c; g = 0; b = x; break;
            }
            int C(float v) => Math.Clamp((int)Math.Round(255 * (v + m)), 0, 255);
            return Color.Rgb(C(r), C(g), C(b));
        }
    }
}

namespace AndroidX.Palette.Graphics
{
    using ColorUtils = AndroidX.Core.Graphics.ColorUtils;

    public sealed partial class Palette : Java.Lang.Object
    {
        private Palette(List<Swatch> swatches)
        {
            Swatches = swatches;
            DominantSwatch = swatches.OrderByDescending(s => s.Population).FirstOrDefault();
            var used = new HashSet<Swatch>();
            var maxPopulation = DominantSwatch?.Population ?? 1;
            Swatch Pick(float minL, float targetL, float maxL, float minS, float targetS, float maxS)
            {
                var best = swatches
                    .Where(s => !used.Contains(s))
                    .Select(s => (s, hsl: s.GetHsl()))
                    .Where(t => t.hsl[1] >= minS && t.hsl[1] <= maxS && t.hsl[2] >= minL && t.hsl[2] <= maxL)
                    .OrderByDescending(t => 0.24f * (1 - Math.Abs(t.hsl[1] - targetS)) + 0.52f * (1 - Math.Abs(t.hsl[2] - targetL)) +
                                            0.24f * t.s.Population / maxPopulation)
                    .Select(t => t.s).FirstOrDefault();
                if (best != null)
                    used.Add(best);
                return best;
            }
            LightVibrantSwatch = Pick(0.55f, 0.74f, 1f, 0.35f, 1f, 1f);
            VibrantSwatch = Pick(0.3f, 0.5f, 0.7f, 0.35f, 1f, 1f);
            DarkVibrantSwatch = Pick(0f, 0.26f, 0.45f, 0.35f, 1f, 1f);
            LightMutedSwatch = Pick(0.55f, 0.74f, 1f, 0f, 0.3f, 0.4f);
            MutedSwatch = Pick(0.3f, 0.5f, 0.7f, 0f, 0.3f, 0.4f);
            DarkMutedSwatch = Pick(0f, 0.26f, 0.45f, 0f, 0.3f, 0.4f);
        }

        public IList<Swatch> Swatches { get; }
        public Swatch DominantSwatch { get; }
        public Swatch VibrantSwatch { get; }
        public Swatch LightVibrantSwatch { get; }
        public Swatch DarkVibrantSwatch { get; }
        public Swatch MutedSwatch { get; }
        public Swatch LightMutedSwatch { get; }
        public Swatch DarkMutedSwatch { get; }

        public int GetDominantColor(int defaultColor) => DominantSwatch?.Rgb ?? defaultColor;

        public static Builder From(Bitmap bitmap) => new Builder(bitmap);

        public partial interface IFilter : Android.Runtime.IJavaObject
        {
            bool IsAllowed(int rgb, float[] hsl);
        }

        private sealed class DefaultFilter : Java.Lang.Object, IFilter
        {
            public bool IsAllowed(int rgb, float[] hsl) =>
                hsl[2] > 0.05f && hsl[2] < 0.95f && !(hsl[0] >= 10f && hsl[0] <= 37f && hsl[1] <= 0.82f);
        }

        public sealed partial class Builder : Java.Lang.Object
        {
            private readonly Bitmap bitmap;
            private readonly List<IFilter> filters = new List<IFilter> { new DefaultFilter() };
            private int maxColors = 16;

            /// <summary>
            /// Only a null bitmap is rejected in this stub; AndroidX Palette.Builder also throws
            /// IllegalArgumentException("Bitmap is not valid") for a recycled bitmap.
            /// </summary>
            internal Builder(Bitmap bitmap) { this.bitmap = bitmap ?? throw new Java.Lang.IllegalArgumentException("Bitmap is not valid"); }

            public Builder MaximumColorCount(int colors)
            {
                maxColors = colors;
                return this;
            }

            public Builder ClearFilters()
            {
                filters.Clear();
                return this;
            }

            public Builder AddFilter(IFilter filter)
            {
                if (filter != null)
                    filters.Add(filter);
                return this;
            }

            public Palette Generate() => new Palette(Quantize());

            private bool Allowed(int rgb)
            {
                var hsl = new float[3];
                ColorUtils.ColorToHSL(rgb, hsl);
                return filters.All(f => f.IsAllowed(rgb, hsl));
            }

            private static int ToRgb(int r5, int g5, int b5) => Color.Rgb(r5 << 3, g5 << 3, b5 << 3);

            private List<Swatch> Quantize()
            {
                var sk = bitmap.Sk;
                var area = sk.Width * sk.Height;
                var scaled = area > 112 * 112
                    ? sk.Resize(new SKImageInfo(Math.Max(1, (int)Math.Ceiling(sk.Width * Math.Sqrt(12544d / area))),
                        Math.Max(1, (int)Math.Ceiling(sk.Height * Math.Sqrt(12544d / area)))), SKSamplingOptions.Default)
                    : sk;
                var histogram = new Dictionary<int, int>();
                for (var y = 0; y < scaled.Height; y++)
                    for (var x = 0; x < scaled.Width; x++)
                    {
                        var c = scaled.GetPixel(x, y);
                        var q = (c.Red >> 3) << 10 | (c.Green >> 3) << 5 | c.Blue >> 3;
                        histogram[q] = histogram.TryGetValue(q, out var n) ? n + 1 : 1;
                    }
                if (!ReferenceEquals(scaled, sk))
                    scaled.Dispose();

                var colors = histogram.Keys.Where(q => Allowed(ToRgb(q >> 10, (q >> 5) & 31, q & 31))).ToList();
                if (colors.Count <= maxColors)
                    return colors.Select(q => new Swatch(ToRgb(q >> 10, (q >> 5) & 31, q & 31), histogram[q])).ToList();

                // Median cut: split the box of largest volume at its population midpoint on its longest side.
                var boxes = new List<List<int>> { colors };
                static int Comp(int q, int d) => (q >> (10 - 5 * d)) & 31;
                static int Volume(List<int> b) => Enumerable.Range(0, 3).Aggregate(1, (v, d) => v * (b.Max(q => Comp(q, d)) - b.Min(q => Comp(q, d)) + 1));
                while (boxes.Count < maxColors)
                {
                    var box = boxes.Where(b => b.Count > 1).OrderByDescending(Volume).FirstOrDefault();
                    if (box == null)
                        break;
                    var dim = Enumerable.Range(0, 3).OrderByDescending(d => box.Max(q => Comp(q, d)) - box.Min(q => Comp(q, d))).First();
                    box.Sort((a, b) => Comp(a, dim).CompareTo(Comp(b, dim)));
                    var half = box.Sum(q => histogram[q]) / 2;
                    int split = 0, count = 0;
                    for (; split < box.Count; split++)
                    {
                        count += histogram[box[split]];
                        if (count >= half)
                            break;
                    }
                    split = Math.Min(box.Count - 2, split);
                    boxes.Remove(box);
                    boxes.Add(box.GetRange(0, split + 1));
                    boxes.Add(box.GetRange(split + 1, box.Count - split - 1));
                }
                var swatches = new List<Swatch>();
                foreach (var box in boxes)
                {
                    var population = box.Sum(q => histogram[q]);
                    int Avg(int d) => (int)Math.Round(box.Sum(q => (double)Comp(q, d) * histogram[q]) / population);
                    var rgb = ToRgb(Avg(0), Avg(1), Avg(2));
                    if (Allowed(rgb))
                        swatches.Add(new Swatch(rgb, population));
                }
                return swatches;
            }
        }

        public sealed partial class Swatch : Java.Lang.Object
        {
            private int? titleTextColor, bodyTextColor;

            public Swatch(int color, int population)
            {
                Rgb = color;
                Population = population;
            }

            public int Rgb { get; }
            public int Population { get; }

            public float[] GetHsl()
            {
                var hsl = new float[3];
                ColorUtils.ColorToHSL(Rgb, hsl);
                return hsl;
            }

            public int TitleTextColor { get { EnsureTextColors(); return titleTextColor.Value; } }
            public int BodyTextColor { get { EnsureTextColors(); return bodyTextColor.Value; } }

            private void EnsureTextColors()
            {
                if (titleTextColor.HasValue)
                    return;
                int white = Color.White, black = Color.Black;
                var lightBody = ColorUtils.CalculateMinimumAlpha(white, Rgb, 4.5f);
                var lightTitle = ColorUtils.CalculateMinimumAlpha(white, Rgb, 3f);
                if (lightBody != -1 && lightTitle != -1)
                {
                    bodyTextColor = ColorUtils.SetAlphaComponent(white, lightBody);
                    titleTextColor = ColorUtils.SetAlphaComponent(white, lightTitle);
                    return;
                }
                var darkBody = ColorUtils.CalculateMinimumAlpha(black, Rgb, 4.5f);
                var darkTitle = ColorUtils.CalculateMinimumAlpha(black, Rgb, 3f);
                if (darkBody != -1 && darkTitle != -1)
                {
                    bodyTextColor = ColorUtils.SetAlphaComponent(black, darkBody);
                    titleTextColor = ColorUtils.SetAlphaComponent(black, darkTitle);
                    return;
                }
                bodyTextColor = lightBody != -1 ? ColorUtils.SetAlphaComponent(white, lightBody) : ColorUtils.SetAlphaComponent(black, darkBody);
                titleTextColor = lightTitle != -1 ? ColorUtils.SetAlphaComponent(white, lightTitle) : ColorUtils.SetAlphaComponent(black, darkTitle);
            }
        }
    }
}
