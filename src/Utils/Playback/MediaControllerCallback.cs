/*
 * Turns media controller callbacks for playback state and metadata changes into two C# events.
 * Each event is raised after the base handler runs and carries the new value as its argument.
 */
using Android.Support.V4.Media;
using Android.Support.V4.Media.Session;
using System;

namespace Babel.Android.Utils.Playback
{
    public class MediaControllerCallback : MediaControllerCompat.Callback
    {
        public event EventHandler<PlaybackStateCompat> PlaybackStateChanged;
        public event EventHandler<MediaMetadataCompat> MetadataChanged;

        public override void OnPlaybackStateChanged(PlaybackStateCompat state)
        {
            base.OnPlaybackStateChanged(state);
            PlaybackStateChanged?.Invoke(this, state);
        }

        public override void OnMetadataChanged(MediaMetadataCompat metadata)
        {
            base.OnMetadataChanged(metadata);
            MetadataChanged?.Invoke(this, metadata);
        }
    }
}
