/*
 * A Palette filter that admits only colors standing out from a reference color: at least 7:1
 * contrast, neither near-black nor near-white, and a hue more than 10 degrees away.
 */
using Android.Graphics;
using AndroidX.Core.Graphics;
using AndroidX.Palette.Graphics;
using System;

namespace Babel.Android.Utils
{
    public class ForegroundFilter : Java.Lang.Object, Palette.IFilter
    {
        public int Rgb { get; }

        public float[] Hsl { get; }

        public ForegroundFilter(int rgb)
        {
            // Forcing full alpha makes the reference opaque for contrast calculations.
            Rgb = ColorUtils.SetAlphaComponent(rgb, 255);
            Hsl = new float[3];
            ColorUtils.ColorToHSL(rgb, Hsl);
        }

        public bool IsAllowed(int rgb, float[] hsl)
        {
            if (ColorUtils.CalculateContrast(rgb, Rgb) < CoverColorUtils.CONTRAST_RATIO_AAA)
            {
                return false;
            }

            if (CoverColorUtils.IsWhiteOrBlack(hsl))
            {
                return false;
            }

            var hueDifference = Math.Abs(hsl[0] - Hsl[0]);
            // Hue runs from 0 to 360 and wraps around, so a difference above 350 is also within 10
            // degrees; for example, 355 against 2 gives 353 and is rejected.
            var isOpposite = hueDifference > 10 && hueDifference < 350;

            if (!isOpposite)
            {
                return false;
            }

            return true;
        }
    }
}
