/*
 * Turns broadcast intents into .NET events. OnReceive matches the intent's action against the
 * action constants and raises the one matching event on this receiver. An unknown action, a null
 * action or a null intent raises nothing. Senders put one of the constants in the intent's action,
 * and listeners subscribe to the events.
 */
using System;
using Android.Content;

namespace Babel.Android.Services.Receivers
{
    /// <summary>
    /// Player commands from the notification, the widget and the app's screens.
    /// </summary>
    public class PlayerReceiver : BroadcastReceiver
    {
        /// <summary>
        /// A sender's action must match these full strings exactly. Changing one makes intents that
        /// still carry the old value go unanswered.
        /// </summary>
        public const string PLAY = "Babel.Android.Services.Receivers.PlayerReceiver.PLAY";
        public const string PAUSE = "Babel.Android.Services.Receivers.PlayerReceiver.PAUSE";
        public const string REPLAY = "Babel.Android.Services.Receivers.PlayerReceiver.REPLAY";
        public const string FORWARD = "Babel.Android.Services.Receivers.PlayerReceiver.FORWARD";
        public const string STOP = "Babel.Android.Services.Receivers.PlayerReceiver.STOP";
        public const string RESTART = "Babel.Android.Services.Receivers.PlayerReceiver.RESTART";
        public const string UPDATE_WIDGET = "Babel.Android.Services.Receivers.PlayerReceiver.UPDATE_WIDGET";

        public event EventHandler Play;
        public event EventHandler Pause;
        public event EventHandler Replay;
        public event EventHandler Forward;
        public event EventHandler Stop;
        public event EventHandler Restart;
        public event EventHandler UpdateWidget;

        public override void OnReceive(Context context, Intent intent)
        {
            // A null intent or action falls through to the default arm, so handler stays null. The
            // chosen event delegate is read once into handler, so the null check and the call
            // below see the same value.
            var handler = intent?.Action switch
            {
                PLAY => Play,
                PAUSE => Pause,
                REPLAY => Replay,
                FORWARD => Forward,
                STOP => Stop,
                RESTART => Restart,
                UPDATE_WIDGET => UpdateWidget,
                _ => null
            };
            handler?.Invoke(this, EventArgs.Empty);
        }
    }
}
