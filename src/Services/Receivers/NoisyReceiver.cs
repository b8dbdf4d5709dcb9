using System;
using Android.Content;
using Android.Media;

namespace Babel.Android.Services.Receivers
{
    /// <summary>
    /// Audio is about to come out of the speaker (headphones unplugged).
    /// </summary>
    public class NoisyReceiver : BroadcastReceiver
    {
        public event EventHandler AudioBecomingNoisy;

        public override void OnReceive(Context context, Intent intent)
        {
            if (intent?.Action == AudioManager.ActionAudioBecomingNoisy)
                AudioBecomingNoisy?.Invoke(this, EventArgs.Empty);
        }
    }
}
