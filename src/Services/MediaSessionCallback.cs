/*
 * Turns media-session callbacks into C# events. Each override runs the base implementation first
 * and then raises the matching event if it has subscribers, passing the callback's arguments
 * through unchanged. No state is kept between calls. The custom-action and search events give
 * their handlers no sender, while the media-id events pass this instance as the sender.
 */
using System;
using Android.OS;
using Android.Support.V4.Media.Session;

namespace Babel.Android.Services
{
    public class MediaSessionCallback : MediaSessionCompat.Callback
    {
        public event EventHandler Play;
        public event EventHandler Pause;
        public event EventHandler<long> SeekTo;
        public event EventHandler SkipToNext;
        public event EventHandler SkipToPrevious;
        public event EventHandler FastForward;
        public event EventHandler Rewind;
        /// <summary>
        /// Preparing and playing by media id share one delegate type, so one handler method can
        /// serve both events.
        /// </summary>
        public event PlayFromMediaIdHandler PrepareFromMediaId;
        public event PlayFromMediaIdHandler PlayFromMediaId;
        public event EventHandler<long> SkipToQueueItem;
        /// <summary>
        /// CustomAction and PlayFromSearch use delegates without a sender, so their handlers cannot
        /// tell which callback instance raised them.
        /// </summary>
        public event CustomActionHandler CustomAction;
        public event PlayFromSearchHandler PlayFromSearch;

        public override void OnPlay()
        {
            // The base handler runs before subscribers are notified. An exception thrown by the
            // base call would therefore stop the event from being raised.
            base.OnPlay();

            Play?.Invoke(this, EventArgs.Empty);
        }

        public override void OnPause()
        {
            base.OnPause();

            Pause?.Invoke(this, EventArgs.Empty);
        }

        public override void OnPrepareFromMediaId(string mediaId, Bundle extras)
        {
            base.OnPrepareFromMediaId(mediaId, extras);

            PrepareFromMediaId?.Invoke(this, mediaId, extras);
        }

        public override void OnPlayFromMediaId(string mediaId, Bundle extras)
        {
            base.OnPlayFromMediaId(mediaId, extras);

            PlayFromMediaId?.Invoke(this, mediaId, extras);
        }

        public override void OnSkipToQueueItem(long id)
        {
            base.OnSkipToQueueItem(id);

            SkipToQueueItem?.Invoke(this, id);
        }

        public override void OnSeekTo(long pos)
        {
            base.OnSeekTo(pos);

            SeekTo?.Invoke(this, pos);
        }

        public override void OnSkipToNext()
        {
            base.OnSkipToNext();

            SkipToNext?.Invoke(this, EventArgs.Empty);
        }

        public override void OnSkipToPrevious()
        {
            base.OnSkipToPrevious();

            SkipToPrevious?.Invoke(this, EventArgs.Empty);
        }

        public override void OnFastForward()
        {
            base.OnFastForward();

            FastForward?.Invoke(this, EventArgs.Empty);
        }

        public override void OnRewind()
        {
            base.OnRewind();

            Rewind?.Invoke(this, EventArgs.Empty);
        }

        public override void OnCustomAction(string action, Bundle extras)
        {
            base.OnCustomAction(action, extras);

            // The action string and extras are passed on as given, with no filtering by action
            // name.
            CustomAction?.Invoke(action, extras);
        }

        public override void OnPlayFromSearch(string query, Bundle extras)
        {
            base.OnPlayFromSearch(query, extras);

            PlayFromSearch?.Invoke(query, extras);
        }

        /// <summary>
        /// These delegates are nested, so subscribers outside the class refer to them as
        /// MediaSessionCallback.CustomActionHandler and so on.
        /// </summary>
        public delegate void CustomActionHandler(string action, Bundle extras);
        public delegate void PlayFromMediaIdHandler(object sender, string mediaId, Bundle extras);
        public delegate void PlayFromSearchHandler(string query, Bundle extras);
    }
}
