/*
 * Turns the screen configuration into layout sizes for the library: a grid column count stepped by
 * screen width, the pixel width of each grid cell, a clamped cover size, and a tablet check by
 * smallest width. Widths come from Configuration in dp and are converted to pixels with the
 * display density.
 */
using Android.Content.Res;
using Android.Util;

namespace Babel.Android.Utils
{
    public static class DeviceMetricsManager
    {
        public static int GetGridThumbSize(this Resources resources, int spanCount, int spacing)
        {
            // Spacing is subtracted from this pixel width, so callers must pass it in pixels.
            var width = resources.Configuration.ScreenWidthDp * resources.DisplayMetrics.Density;

            // There are spanCount + 1 gaps, one at each edge plus one between each pair of
            // columns. For example, 360dp at density 2 gives 720px; with 3 columns and 8px
            // spacing, (720 − 32) / 3 = 229px.
            return (int)((width - (spacing * (spanCount + 1))) / spanCount);
        }

        public static int GetGridSpanCount(this Resources resources)
        {
            var width = resources.Configuration.ScreenWidthDp;

            // Each step of about 120–160dp adds one column, from 3 on narrow phones up to 9 at
            // 1280dp and above.
            if (width < 480)
            {
                return 3;
            }
            else if (width < 600)
            {
                return 4;
            }
            else if (width < 720)
            {
                return 5;
            }
            else if (width < 840)
            {
                return 6;
            }
            else if (width < 960)
            {
                return 7;
            }
            else if (width < 1280)
            {
                return 8;
            }
            else
            {
                return 9;
            }
        }

        public static int GetLibraryCoverMaxSize(this Resources resources)
        {
            var swDp = resources.Configuration.SmallestScreenWidthDp;

            return (int)(GetCoverSizeDp(swDp) * resources.DisplayMetrics.Density);
        }

        static double GetCoverSizeDp(int smallestWidthDp)
        {
            // For example, a smallest width of 400dp gives 160dp. Results are clamped to
            // 128–200dp, so any width below 320dp or above 500dp hits a limit.
            var sizeDp = smallestWidthDp / 2.5;

            if (sizeDp < 128)
            {
                return 128;
            }
            else if (sizeDp > 200)
            {
                return 200;
            }
            else
            {
                return sizeDp;
            }
        }

        public static bool IsTablet(this Resources resources)
        {
            // A smallest width of 600dp or more counts as a tablet, whatever the orientation.
            return resources.Configuration.SmallestScreenWidthDp >= 600;
        }
    }
}
