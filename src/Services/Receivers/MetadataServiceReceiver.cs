/*
 * Turns cancel and restart broadcasts into Cancel and Restart events that subscribers attach to
 * this receiver instance.
 */
using System;
using Android.Content;
using Android.App;

namespace Babel.Android.Services.Receivers
{
    /// <summary>
    /// The filter lists only the two action strings declared below.
    /// </summary>
    [IntentFilter(new string[] { CANCEL_ACTION, RESTART_ACTION })]
    public class MetadataServiceReceiver : BroadcastReceiver
    {
        public const string CANCEL_ACTION = "MetadataServiceReceiver.Cancel";
        public const string RESTART_ACTION = "MetadataServiceReceiver.Restart";

        public event EventHandler Cancel;
        public event EventHandler Restart;

        public override void OnReceive(Context context, Intent intent)
        {
            // Any other action is ignored, and with no subscriber the null-conditional call skips
            // raising the event.
            if (intent.Action == CANCEL_ACTION)
            {
                Cancel?.Invoke(this, EventArgs.Empty);
            }
            else if (intent.Action == RESTART_ACTION)
            {
                Restart?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
