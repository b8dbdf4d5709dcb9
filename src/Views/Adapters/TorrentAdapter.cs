/*
 * Lists torrents in a RecyclerView, showing name, downloaded and total size, download rate and
 * percent progress for each. Items holds plain objects, but only TorrentModel has a layout, and
 * GetItemViewType throws for anything else. TorrentDiffCallback matches old and new entries by
 * info hash and never reports their contents as equal, so each matched torrent gets a payload
 * carrying the new model. The payload overload of OnBindViewHolder rebinds from that payload
 * rather than from Items. Row clicks arrive with the holder's adapter position and are raised as
 * ItemClick with the model.
 */
using System;
using Babel.Android.Services;
using Babel.Android.Utils;
using NLog;

namespace Babel.Android.Views.Adapters;

public class TorrentAdapter : RecyclerView.Adapter {
    private static readonly NLog.Logger Logger = LogManager.GetCurrentClassLogger();

    public event EventHandler<TorrentModel> ItemClick;

    public Context Context { get; }
    public List<object> Items { get; set; }

    public TorrentAdapter(Context context) {
        Context = context;
        Items = new List<object>();
    }

    public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position) {
        Bind(holder, Items[position]);
    }

    /// <summary>
    /// DiffUtil delivers one wrapped TorrentModel for a changed torrent, and binding from it
    /// updates the row in place. Any other payload set goes to the base, which runs the full bind
    /// with Items[position].
    /// </summary>
    public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position, IList<Java.Lang.Object> payloads) {
        if (payloads.Count == 1 && payloads[0] is JavaObjectWrapper<TorrentModel> item) {
            Bind(holder, item.Obj);
            return;
        }
        base.OnBindViewHolder(holder, position, payloads);
    }
    
    private void Bind(RecyclerView.ViewHolder holder, object obj) {
        if (holder is TorrentViewHolder viewHolder) {
            // GetItemViewType runs before a holder is created or bound, so objects that are not
            // TorrentModel are rejected there first.
            var torrent = (TorrentModel) obj;
            // The cast truncates, so 99.9 percent shows as 99%.
            int progressPercent = (int) torrent.TotalProgressPercent;
            string totalSize = DataUtils.FormatBytes(Context, torrent.TotalSize);
            string totalProgress = DataUtils.FormatBytes(Context, torrent.TotalProgress);
            // A torrent with no status shows a download rate of zero.
            string downloadRate = DataUtils.FormatBytes(Context, torrent.Status?.DownloadRate ?? 0, " ");
            string perSecondsLabel = Context.GetString(Resource.String.list_unit_seconds);
            viewHolder.Name.Text = torrent.Name;
            viewHolder.Info.Text = totalProgress + " / " + totalSize + " • " + downloadRate + "/" + perSecondsLabel;
            viewHolder.Progress.Text = $"{progressPercent}%";
            viewHolder.ProgressBar.Progress = progressPercent;
            viewHolder.ProgressBar.Indeterminate = !torrent.HasMetadata;
        }
    }

    public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType) {
        View view = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.listitem_torrent, parent, false);
        return new TorrentViewHolder(view, OnClick);
    }

    /// <summary>
    /// The layout resource ID doubles as the view type. OnCreateViewHolder ignores viewType and
    /// always inflates the torrent layout.
    /// </summary>
    public override int GetItemViewType(int position) {
        return Items[position] switch {
            TorrentModel _ => Resource.Layout.listitem_torrent,
            var o => throw new NotImplementedException($"No layout for {o.GetType()}")
        };
    }

    /// <summary>
    /// The position comes from BindingAdapterPosition. A value of -1 for an unbound holder makes
    /// the index throw, and the exception is only logged.
    /// </summary>
    private void OnClick(int position) {
        try {
            if (Items[position] is TorrentModel model) {
                ItemClick?.Invoke(this, model);
            }
        } catch (Exception e) {
            Logger.Error(e);
        }
    }

    /// <summary>
    /// Items must not be null here. The constructor starts it as an empty list.
    /// </summary>
    public override int ItemCount => Items.Count;
}

public class TorrentViewHolder : RecyclerView.ViewHolder {
    public TextView Name { get; }
    public TextView Info { get; }
    public TextView Progress { get; }
    public ProgressBar ProgressBar { get; }

    public TorrentViewHolder(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

    public TorrentViewHolder(View itemView, Action<int> listener) : base(itemView) {
        Name = itemView.FindViewById<TextView>(Resource.Id.txtName);
        Info = itemView.FindViewById<TextView>(Resource.Id.txtInfo);
        Progress = itemView.FindViewById<TextView>(Resource.Id.txtProgress);
        ProgressBar = itemView.FindViewById<ProgressBar>(Resource.Id.progressBar);

        itemView.Click += (sender, e) => listener(BindingAdapterPosition);
    }
}

/// <summary>
/// Lets DiffUtil turn an old and a new snapshot of the torrent list into row-level updates. Both
/// lists are only read by position.
/// </summary>
public class TorrentDiffCallback : DiffUtil.Callback {
    private List<object> OldTorrents { get; }
    private List<object> NewTorrents { get; }

    public TorrentDiffCallback(List<object> oldTorrents, List<object>  newTorrents) {
        OldTorrents = oldTorrents;
        NewTorrents = newTorrents;
    }
    
    public override bool AreItemsTheSame(int oldItemPosition, int newItemPosition) {
        object oldItem = OldTorrents[oldItemPosition];
        object newItem = NewTorrents[newItemPosition];
        // Only two TorrentModel entries with an equal InfoHash count as the same item, so a
        // torrent keeps its row when the list is reordered.
        return oldItem is TorrentModel a && newItem is TorrentModel b && a.InfoHash == b.InfoHash;
    }

    public override bool AreContentsTheSame(int oldItemPosition, int newItemPosition) {
        object oldItem = OldTorrents[oldItemPosition];
        object newItem = NewTorrents[newItemPosition];
        
        // This always evaluates to false, so every matched torrent is treated as changed and
        // GetChangePayload is called for it.
        return (oldItem is TorrentModel && false);
    }
    
    /// <summary>
    /// Wrapping the new model lets it pass as a Java object through RecyclerView's payload list to
    /// the payload bind overload.
    /// </summary>
    public override Java.Lang.Object GetChangePayload(int oldItemPosition, int newItemPosition) {
        if (OldTorrents[oldItemPosition] is TorrentModel && NewTorrents[newItemPosition] is TorrentModel) {
            var wrapper = new JavaObjectWrapper<TorrentModel>();
            wrapper.Obj = (TorrentModel) NewTorrents[newItemPosition];
            return wrapper;
        }
        return null;
    }

    /// <summary>
    /// A null list counts as empty.
    /// </summary>
    public override int OldListSize => OldTorrents?.Count ?? 0;
    public override int NewListSize => NewTorrents?.Count ?? 0;
}
