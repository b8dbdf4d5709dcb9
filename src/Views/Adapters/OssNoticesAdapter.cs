/*
 * Shows OssNotice entries by name in a RecyclerView and raises ItemClick with the tapped notice.
 * Each view holder passes its current BindingAdapterPosition to the adapter's private OnClick,
 * which maps that position back to the item in Items.
 */
using System;

namespace Babel.Android.Views.Adapters;

public class OssNoticesAdapter : RecyclerView.Adapter {
    private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

    public List<OssNotice> Items { get; set; }

    public event EventHandler<OssNotice> ItemClick;
    
    public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position) {
        if (holder is not OssNoticeViewHolder viewHolder) {
            return;
        }

        try {
            OssNotice item = Items[position];
            viewHolder.Name.Text = item.Name;    
        } catch (Exception e) {
            Logger.Error(e);
        }
    }

    public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType) {
        View view = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.listitem_oss_notice, parent, false);
        return new OssNoticeViewHolder(view, OnClick);
    }

    /// <summary>
    /// BindingAdapterPosition is -1 (NO_POSITION) when the holder is not bound to this adapter, and
    /// the range check drops such clicks. A null Items list throws, and the exception is only
    /// logged.
    /// </summary>
    private void OnClick(int position) {
        try {
            if (0 <= position && position < Items.Count) {
                ItemClick?.Invoke(this, Items[position]);
            }
        } catch (Exception e) {
            Logger.Error(e);
        }
    }

    /// <summary>
    /// A null or unset Items list shows as empty.
    /// </summary>
    public override int ItemCount => Items?.Count ?? 0;
}

public class OssNoticeViewHolder : RecyclerView.ViewHolder {
    public TextView Name { get; }

    public OssNoticeViewHolder(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

    public OssNoticeViewHolder(View itemView, Action<int> listener) : base(itemView) {
        Name = itemView.FindViewById<TextView>(Resource.Id.txtName);

        // The position is read at click time, not at creation, so it follows the holder through
        // recycling and moves.
        itemView.Click += (sender, e) => listener(BindingAdapterPosition);
    }
}
