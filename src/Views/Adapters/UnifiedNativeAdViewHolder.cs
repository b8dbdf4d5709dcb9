/*
 * Holds a native ad row and registers each child view of its layout with the UnifiedNativeAdView,
 * so the ads SDK knows which view shows which asset. It also watches the media view's children so
 * that images added there later keep their aspect ratio.
 */
using Android.Content;
using Android.Gms.Ads.Formats;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Runtime;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Widget;
using Babel.Android.Utils;

namespace Babel.Android.Views.Adapters
{
    public class UnifiedNativeAdViewHolder : RecyclerView.ViewHolder, ViewGroup.IOnHierarchyChangeListener
    {
        public UnifiedNativeAdView AdView { get; }

        /// <summary>
        /// Used by the runtime when it rebuilds the wrapper from a Java handle; AdView stays null
        /// on this path.
        /// </summary>
        public UnifiedNativeAdViewHolder(global::System.IntPtr javaReference, JniHandleOwnership transfer)
            : base(javaReference, transfer)
        {
        }

        public UnifiedNativeAdViewHolder(View view)
            : base(view)
        {
            AdView = (UnifiedNativeAdView)view.FindViewById(Resource.Id.ad_view);
            
            var mediaView = (MediaView)AdView.FindViewById(Resource.Id.mediaView);
            // The media view is optional in the layout. Without it, no media view is registered
            // and no child listener is set.
            if (mediaView != null)
            {
                AdView.MediaView = mediaView;
                AdView.MediaView.SetOnHierarchyChangeListener(this);
                AdView.MediaView.ClipToOutline = true;
            }
            AdView.HeadlineView = AdView.FindViewById(Resource.Id.primary);
            AdView.BodyView = AdView.FindViewById(Resource.Id.body);
            AdView.CallToActionView = AdView.FindViewById(Resource.Id.cta);
            AdView.IconView = AdView.FindViewById(Resource.Id.icon);
            // Clipping to the outline makes the icon follow its background's shape.
            AdView.IconView.ClipToOutline = true;
            AdView.StarRatingView = AdView.FindViewById(Resource.Id.rating_bar);
            AdView.StoreView = AdView.FindViewById(Resource.Id.store);
            AdView.AdvertiserView = AdView.FindViewById(Resource.Id.advertiser);
        }

        public void OnChildViewAdded(View parent, View child)
        {
            // Only image children are adjusted; other children are left as they were added.
            if (child is ImageView imageView)
            {
                imageView.SetAdjustViewBounds(true);
            }
        }

        public void OnChildViewRemoved(View parent, View child)
        {
        }
    }
}
