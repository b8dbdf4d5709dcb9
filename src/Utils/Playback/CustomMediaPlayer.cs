/*
 * Extends the LibVLC media player with seek helpers that clamp the target to the media's bounds.
 * After each seek they raise PositionChangedManual, an event raised only by these helpers.
 */
using LibVLCSharp.Shared;
using System;

namespace Babel.Android.Utils.Playback
{
    public class CustomMediaPlayer : MediaPlayer
    {
        public event EventHandler PositionChangedManual;

        public bool HasError { get; set; }

        public bool IsReady => State == VLCState.Playing || State == VLCState.Paused;

        public CustomMediaPlayer(LibVLC libVLC) : base(libVLC)
        {
        }

        public CustomMediaPlayer(Media media) : base(media)
        {
        }

        public void SetPosition(long ms)
        {
            // The target gets 20 ms added and is then divided by the duration. For example, 4980
            // ms in a 10000 ms track gives 0.5, and the result is clamped to the 0..1 range.
            double position = (ms + 20) / (double)Media.Duration;
            if (position > 1)
            {
                position = 1;
            }
            else if (position < 0)
            {
                position = 0;
            }

            Position = (float)position;

            PositionChangedManual?.Invoke(this, EventArgs.Empty);
        }

        public void SetTime(long ms)
        {
            // This uses the same 20 ms offset as SetPosition, but clamps against Length in
            // milliseconds instead of a fraction.
            ms += 20;
            if (ms > Length)
            {
                ms = Length;
            }
            else if (ms < 0)
            {
                ms = 0;
            }

            Time = ms;

            PositionChangedManual?.Invoke(this, EventArgs.Empty);
        }
    }
}
