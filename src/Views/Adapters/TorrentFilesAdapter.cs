/*
 * Shows the entries of a torrent's file tree as rows with an icon, name, progress text, a priority
 * checkbox and a progress bar. View holders forward row clicks and user-made checkbox changes
 * through ITorrentFilesViewHolderActionListener, which this adapter implements. A click on a
 * directory raises DirectoryClick, and a checkbox change raises PriorityChanged with the entry and
 * its new checked state. A single wrapped TorrentMemberView payload refreshes only the progress
 * part of a row and leaves the icon and name as they were bound.
 */
using System;
using Babel.Android.Utils;
using AppCompatCheckBox = AndroidX.AppCompat.Widget.AppCompatCheckBox;

namespace Babel.Android.Views.Adapters;

public class TorrentFilesAdapter : RecyclerView.Adapter, ITorrentFilesViewHolderActionListener {
    private static readonly NLog.Logger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Carries the entry and whether its checkbox is now checked. Receivers decide which priority
    /// that stands for.
    /// </summary>
    public delegate void PriorityChangedHandler(object sender, TorrentMemberView memberView, bool isChecked);

    public event EventHandler<TorrentMemberView> DirectoryClick;
    public event PriorityChangedHandler PriorityChanged;
    
    public List<TorrentMemberView> Items { get; set; }

    public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position) {
        if (holder is not TorrentFilesViewHolder viewHolder) {
            return;
        }
        TorrentMemberView item = Items[position];
        viewHolder.Icon.SetImageResource(item.IsDirectory ? Resource.Drawable.ic_folder : Resource.Drawable.ic_file_not_found);
        viewHolder.Name.Text = item.Name;
        BindProgressInfo(viewHolder, item);
    }

    /// <summary>
    /// Any other payload shape goes to the base, which runs the full bind.
    /// </summary>
    public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position, IList<Java.Lang.Object> payloads) {
        if (payloads.Count == 1 && payloads[0] is JavaObjectWrapper<TorrentMemberView> item) {
            if (holder is not TorrentFilesViewHolder viewHolder) {
                return;
            }

            BindProgressInfo(viewHolder, item.Obj);
            return;
        }
        base.OnBindViewHolder(holder, position, payloads);
    }

    /// <summary>
    /// A priority above zero checks the box and shows the bar; zero or below unchecks it and hides
    /// the bar. For example, with ProgressPercent 42 the info text starts with "42% • ".
    /// </summary>
    private void BindProgressInfo(TorrentFilesViewHolder viewHolder, TorrentMemberView item) {
        viewHolder.Info.Text = $"{item.ProgressPercent}% • {item.TotalProgressFormatted} / {item.TotalSizeFormatted}";
        // Assigning Checked also raises CheckedChange. The holder's Pressed test keeps this update
        // from raising PriorityChanged.
        viewHolder.Priority.Checked = item.Priority > 0;
        viewHolder.Progress.Progress = item.ProgressPercent;
        viewHolder.Progress.Visibility = item.Priority > 0 ? ViewStates.Visible : ViewStates.Gone;
    }

    public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType) {
        View view = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.listitem_torrent_tree, parent, false);
        return new TorrentFilesViewHolder(view, this);
    }
    
    public override int ItemCount => Items?.Count ?? 0;

    /// <summary>
    /// Only the upper bound is checked. A -1 position from an unbound holder makes the index throw,
    /// and the exception is logged with no event raised.
    /// </summary>
    public void OnClick(object sender, int position) {
        try {
            if (position >= Items.Count) {
                return;
            }
            TorrentMemberView item = Items[position];
            // Clicks on file entries raise nothing.
            if (item.IsDirectory) {
                DirectoryClick?.Invoke(sender, item);
            }
        } catch (Exception e) {
            Logger.Error(e);
        }
    }

    public void OnCheckedChange(object sender, int position, bool isChecked) {
        try {
            if (position >= Items.Count) {
                return;
            }
            TorrentMemberView item = Items[position];
            // The sender is the checkbox, not this adapter.
            PriorityChanged?.Invoke(sender, item, isChecked);
        } catch (Exception e) {
            Logger.Error(e);
        }
    }
}

/// <summary>
/// Finds the row's views and wires row clicks and checkbox changes to the listener once, at
/// creation. The position is read from BindingAdapterPosition each time an event fires.
/// </summary>
public class TorrentFilesViewHolder : RecyclerView.ViewHolder {
    public ImageView Icon { get; }
    public TextView Name { get; }
    public TextView Info { get; }
    public AppCompatCheckBox Priority { get; }
    public ProgressBar Progress { get; }

    public TorrentFilesViewHolder(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

    public TorrentFilesViewHolder(View itemView, ITorrentFilesViewHolderActionListener listener) : base(itemView) {
        Icon = itemView.FindViewById<ImageView>(Resource.Id.imgIcon);
        Name = itemView.FindViewById<TextView>(Resource.Id.txtName);
        Info = itemView.FindViewById<TextView>(Resource.Id.txtInfo);
        Priority = itemView.FindViewById<AppCompatCheckBox>(Resource.Id.checkPriority);
        Progress = itemView.FindViewById<ProgressBar>(Resource.Id.progress);
        
        itemView.Click += (sender, e) => listener.OnClick(sender, BindingAdapterPosition);

        // Pressed is true only while the user is touching the box, which separates taps from the
        // Checked assignment in BindProgressInfo that also raises this event.
        Priority.CheckedChange += (sender, args) => {
            if (sender is CompoundButton button && button.Pressed) {
                listener.OnCheckedChange(sender, BindingAdapterPosition, args.IsChecked);
            }
        };
    }
}
