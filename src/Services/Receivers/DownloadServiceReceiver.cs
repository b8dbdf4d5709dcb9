/*
 * Raises Started for intents with StartedAction and ignores every other intent, including null.
 */
using System;
using Android.Content;

namespace Babel.Android.Services.Receivers
{
    public class DownloadServiceReceiver : BroadcastReceiver
    {
        public const string StartedAction = "com.android.babel.DownloadServiceReceiver.Started";

        public event EventHandler Started;

        public override void OnReceive(Context context, Intent intent)
        {
            if (intent?.Action == StartedAction)
                Started?.Invoke(this, EventArgs.Empty);
        }
    }
}
