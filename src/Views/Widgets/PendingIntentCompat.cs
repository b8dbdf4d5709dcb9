using Android.App;
using Android.Content;
using Android.OS;

namespace Babel.Android.Views.Widgets
{
    public static class PendingIntentCompat
    {
        /// <summary>
        /// A pending intent that starts the service in the foreground where Android requires it
        /// (API 26+), and as a plain service before.
        /// </summary>
        public static PendingIntent GetForegroundService(Context context, int requestCode, Intent intent, PendingIntentFlags flags)
        {
            return Build.VERSION.SdkInt >= BuildVersionCodes.O
                ? PendingIntent.GetForegroundService(context, requestCode, intent, flags)
                : PendingIntent.GetService(context, requestCode, intent, flags);
        }
    }
}
