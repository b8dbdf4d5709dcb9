/*
 * Relays the media browser's children-loaded callback as a C# event that carries the loaded items,
 * after the base handling has run; the parent id is not passed on.
 */
using Android.OS;
using Android.Support.V4.Media;
using System;
using System.Collections.Generic;

namespace Babel.Android.Utils.Playback
{
    public class MediaBrowserSubscriptionCallback : MediaBrowserCompat.SubscriptionCallback
    {
        public event EventHandler<IList<MediaBrowserCompat.MediaItem>> ChildrenLoaded;

        public override void OnChildrenLoaded(string parentId, IList<MediaBrowserCompat.MediaItem> children)
        {
            base.OnChildrenLoaded(parentId, children);
            ChildrenLoaded?.Invoke(this, children);
        }
    }
}
