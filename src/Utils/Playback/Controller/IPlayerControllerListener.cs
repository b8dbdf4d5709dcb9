using System;

namespace Babel.Android.Utils.Playback.Controller
{
    /// <summary>
    /// Receives the player engine's events.
    /// </summary>
    public interface IPlayerControllerListener
    {
        void MediaPlayerOnPlaying(object sender, EventArgs eventArgs);
        void MediaPlayerOnPaused(object sender, EventArgs eventArgs);
        void MediaPlayerOnEndReached(object sender, EventArgs eventArgs);
        void MediaPlayerOnPositionChanged(object sender, EventArgs eventArgs);
        void MediaPlayerOnEncounteredError(object sender, EventArgs eventArgs);
        void MediaPlayerOnLengthChanged(object sender, long length);
    }
}
