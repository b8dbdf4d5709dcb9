/*
 * Derives UI colors from a Palette taken from cover art. The background comes from the dominant
 * swatch, foreground and text colors are picked among the palette's swatches by contrast, and the
 * progress color falls back to translucent white when the app accent sits too close to the
 * background. Whether a color is light or neutral is judged by its contrast ratio against pure
 * white and pure black, with 7:1 as the threshold. The HSL lightness helpers are used by palette
 * filters such as ForegroundFilter.
 */
using Android.App;
using Android.Content;
using Android.Graphics;
using AndroidX.Core.Content;
using AndroidX.Core.Graphics;
using AndroidX.Palette.Graphics;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Babel.Android.Utils
{
    public static class CoverColorUtils
    {
        /// <summary>
        /// The 7:1 ratio is the WCAG AAA level for text; both IsNeutralColor and ForegroundFilter
        /// test against it.
        /// </summary>
        public const float CONTRAST_RATIO_AAA = 7f;

        const float BLACK_MAX_LIGHTNESS = 0.08f;
        const float WHITE_MIN_LIGHTNESS = 0.9f;

        public static int SelectBackgroundColor(Palette palette)
        {
            var swatch = palette.DominantSwatch;

            if (swatch == null)
            {
                return (int)Color.Black;
            }

            // A color that already reaches 7:1 against white or black is returned unchanged; only
            // neutral mid-tones get blended.
            if (!IsNeutralColor(swatch.Rgb))
            {
                return swatch.Rgb;
            }

            // A neutral color moves 38.2% of the way toward white if it is light, or toward black
            // if it is dark, which pushes it away from the mid-range.
            var accentColor = ColorUtils.BlendARGB(swatch.Rgb, IsLightColor(swatch.Rgb) ? (int)Color.White : (int)Color.Black, 0.382f);

            return accentColor;
        }

        public static int SelectForegroundColor(int backgroundColor, Palette palette)
        {
            // The fallback is the opposite extreme of the background: black on light, white on
            // dark.
            var fallbackColor = IsLightColor(backgroundColor) ? Color.Black : Color.White;

            var swatches = new List<Palette.Swatch>
            {
                palette.DominantSwatch,
                palette.VibrantSwatch,
                palette.MutedSwatch,
                palette.DarkVibrantSwatch,
                palette.DarkMutedSwatch,
                palette.LightVibrantSwatch,
                palette.LightMutedSwatch
            };

            // Sorting is ascending by contrast against the fallback, so the swatch closest to the
            // fallback wins. When every swatch is null, the fallback itself is returned.
            return swatches.Where(HasEnoughPopulation)
                            .OrderBy(s => ColorUtils.CalculateContrast(s.Rgb, (int)fallbackColor))
                            .FirstOrDefault()?.Rgb ?? (int)fallbackColor;
        }

        public static int SelectTextColor(int backgroundColor, Palette palette)
        {
            // A light background takes the text_light resource and a dark one text_dark; this
            // color is used only when the palette has no swatches at all.
            var fallbackColorId = IsLightColor(backgroundColor) ? Resource.Color.text_light : Resource.Color.text_dark;
            var fallbackColor = ContextCompat.GetColor(Application.Context, fallbackColorId);

            var swatches = new List<Palette.Swatch>
            {
                palette.DominantSwatch,
                palette.VibrantSwatch,
                palette.MutedSwatch,
                palette.DarkVibrantSwatch,
                palette.DarkMutedSwatch,
                palette.LightVibrantSwatch,
                palette.LightMutedSwatch
            };

            // The swatch that stands out most from the background reads best.
            return swatches.Where(HasEnoughPopulation)
                            .OrderByDescending(s => ColorUtils.CalculateContrast(s.Rgb, backgroundColor))
                            .FirstOrDefault()?.Rgb ?? fallbackColor;
        }

        public static int SelectProgressColor(Palette backgroundPalette)
        {
            var accentColor = ContextCompat.GetColor(Application.Context, Resource.Color.accent);
            // A palette without a dominant swatch is treated as a black background.
            var backgroundColor = backgroundPalette.DominantSwatch?.Rgb ?? (int)Color.Black;

            // Euclidean distance between accent and background in RGB space, from 0 up to about
            // 441, that is sqrt(3 × 255²).
            var distance = Math.Sqrt(Math.Pow(Color.GetRedComponent(accentColor) - Color.GetRedComponent(backgroundColor), 2) +
                                     Math.Pow(Color.GetGreenComponent(accentColor) - Color.GetGreenComponent(backgroundColor), 2) +
                                     Math.Pow(Color.GetBlueComponent(accentColor) - Color.GetBlueComponent(backgroundColor), 2));

            // At 96 or more the accent is returned; otherwise white at alpha 132 of 255, about 52%
            // opacity.
            if (distance >= 96)
            {
                return accentColor;
            }

            return ColorUtils.SetAlphaComponent((int)Color.White, 132);
        }

        static bool HasEnoughPopulation(Palette.Swatch swatch)
        {
            // Only null swatches are excluded.
            return swatch != null;
        }

        public static bool IsNeutralColor(int rgb)
        {
            var contrastWhite = ColorUtils.CalculateContrast(rgb, (int)Color.White);
            var contrastBlack = ColorUtils.CalculateContrast(rgb, (int)Color.Black);

            // Neutral means neither white nor black reaches 7:1 against the color.
            return Math.Max(contrastWhite, contrastBlack) < CONTRAST_RATIO_AAA;
        }

        public static bool IsLightColor(int rgb)
        {
            var contrastWhite = ColorUtils.CalculateContrast(rgb, (int)Color.White);
            var contrastBlack = ColorUtils.CalculateContrast(rgb, (int)Color.Black);
            // Light means black contrasts more strongly with the color than white does.
            return contrastBlack > contrastWhite;
        }

        public static bool IsWhiteOrBlack(float[] hsl)
        {
            return IsBlack(hsl) || IsWhite(hsl);
        }

        static bool IsBlack(float[] hslColor)
        {
            // Index 2 of an HSL array filled by ColorToHSL is lightness, from 0 to 1.
            return hslColor[2] <= BLACK_MAX_LIGHTNESS;
        }

        static bool IsWhite(float[] hslColor)
        {
            return hslColor[2] >= WHITE_MIN_LIGHTNESS;
        }
    }
}
