/*
 * Binds AudiobookFile items to rows that show title, URI, a cover thumbnail and an optional drag
 * handle. Each view holder reports row clicks and handle touches through IItemHolderListener,
 * which this adapter implements: a click raises ItemClick with the item ID, and a touch-down on
 * the handle raises StartDrag with the holder. Selection is read from the optional
 * SelectionTracker by item ID. Thumbnails are loaded with Glide from the cover cache path when a
 * cached cover exists.
 */
using System;
using Babel.Android.Models;
using Babel.Android.Utils;
using Babel.Android.Views.Adapters.Selection;
using Bumptech.Glide;
using Bumptech.Glide.Load.Engine;
using Bumptech.Glide.Request;

namespace Babel.Android.Views.Adapters;

public class MetadataToolTrackAdapter : RecyclerView.Adapter, IItemHolderListener {
    private static readonly NLog.Logger Logger = LogManager.GetCurrentClassLogger();

    public event EventHandler<Guid> ItemClick;
    public event EventHandler<RecyclerView.ViewHolder> StartDrag;

    public bool Draggable { get; set; }
    public List<AudiobookFile> Items { get; set; }
    public SelectionTracker<Guid> SelectionTracker { get; set; }

    public MetadataToolTrackAdapter() {
        Items = new List<AudiobookFile>();
    }

    /// <summary>
    /// Any exception while binding, such as an index past the end of Items, is logged and can leave
    /// the row partly bound.
    /// </summary>
    public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position) {
        if (holder is not MetadataToolChapterViewHolder viewHolder) {
            return;
        }

        try {
            AudiobookFile item = Items[position];
            // The holder keeps the ID, so its click handler reports the item bound at that moment
            // without looking up the position again.
            viewHolder.ID = item.ID;
            viewHolder.Title.Text = item.Title;
            viewHolder.FileName.Text = item.Uri;
            viewHolder.HandleView.Visibility = Draggable ? ViewStates.Visible : ViewStates.Gone;
            // Activated gives the row its selected look. With no tracker, every row shows as
            // unselected.
            viewHolder.ItemView.Activated = SelectionTracker?.IsSelected(item.ID) ?? false;

            if (CoverStorageManager.Instance.CacheExists(item.ID)) {
                string path = CoverStorageManager.Instance.GetCachePath(item.ID);
                
                viewHolder.ArtThumbnailEmpty.Visibility = ViewStates.Gone;
                viewHolder.ArtThumbnail.Visibility = ViewStates.Visible;
                
                var options = new RequestOptions()
                    .LastModifiedSignature(path)
                    .SetDiskCacheStrategy(DiskCacheStrategy.Resource);
                
                // Passing the application context ties the load to the app's lifetime rather than
                // to the row's activity.
                Glide.With(viewHolder.ArtThumbnail.Context.ApplicationContext)
                    .Load(path)
                    .Apply(options)
                    .Into(viewHolder.ArtThumbnail);
            } else {
                viewHolder.ArtThumbnail.Visibility = ViewStates.Gone;
                viewHolder.ArtThumbnailEmpty.Visibility = ViewStates.Visible;
                // Clearing cancels any pending load, so a recycled row does not later show another
                // item's cover.
                Glide.With(viewHolder.ArtThumbnail.Context.ApplicationContext).Clear(viewHolder.ArtThumbnail);
            }
        } catch (Exception e) {
            Logger.Error(e);
        }
    }

    public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType) {
        View view = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.listitem_metadata_track, parent, false);
        return new MetadataToolChapterViewHolder(view, this);
    }

    /// <summary>
    /// A null Items list shows as empty instead of throwing.
    /// </summary>
    public override int ItemCount => Items?.Count ?? 0;

    public void OnItemClick(RecyclerView.ViewHolder holder, Guid id) {
        ItemClick?.Invoke(this, id);
    }

    /// <summary>
    /// Only the initial touch-down starts a drag, so pressing the handle begins dragging at once
    /// without waiting for a long press.
    /// </summary>
    public void OnItemTouch(RecyclerView.ViewHolder holder, View.TouchEventArgs args) {
        if (args.Event.Action == MotionEventActions.Down) {
            StartDrag?.Invoke(this, holder);
        }
    }
}

/// <summary>
/// Finds the row's views and wires click and handle-touch events to the listener once, at creation.
/// ID is overwritten on each bind, so the click lambda always reports the item currently shown.
/// </summary>
public class MetadataToolChapterViewHolder : RecyclerView.ViewHolder {
    public Guid ID { get; set; }
    public TextView Title { get; }
    public TextView FileName { get; }
    public ImageView ArtThumbnail { get; }
    public View ArtThumbnailEmpty { get; }
    public View HandleView { get; }

    public MetadataToolChapterViewHolder(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

    public MetadataToolChapterViewHolder(View itemView, IItemHolderListener listener) : base(itemView) {
        Title = itemView.FindViewById<TextView>(Resource.Id.txtTitle);
        FileName = itemView.FindViewById<TextView>(Resource.Id.txtFileName);
        ArtThumbnail = itemView.FindViewById<ImageView>(Resource.Id.imgThumb);
        ArtThumbnailEmpty = itemView.FindViewById<View>(Resource.Id.viewThumbEmpty);
        HandleView = itemView.FindViewById<View>(Resource.Id.viewHandle);

        itemView.Click += (sender, e) => listener.OnItemClick(this, ID);
        HandleView.Touch += (sender, args) => listener.OnItemTouch(this, args);
    }
}
