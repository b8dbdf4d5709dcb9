/*
 * Binds each text to a check box row and keeps Checked in step with the user's taps, so callers
 * read the choices from Checked.
 */
using System;

namespace Babel.Android.Views.Adapters;

/// <summary>
/// Rows of texts, each with a check box; Checked holds the positions checked.
/// </summary>
public class CheckItemAdapter : RecyclerView.Adapter {
    public List<string> Items { get; set; } = new();
    /// <summary>
    /// Holds row positions, not texts, so it is not cleared or remapped when Items changes.
    /// </summary>
    public HashSet<int> Checked { get; } = new();

    public override int ItemCount => Items.Count;

    public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position) {
        var checkBox = (CheckBox)holder.ItemView;
        checkBox.Text = Items[position];
        checkBox.Checked = Checked.Contains(position);
    }

    public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType) {
        var checkBox = (CheckBox)LayoutInflater.From(parent.Context).Inflate(Resource.Layout.listitem_check, parent, false);
        var holder = new CheckItemViewHolder(checkBox);
        // Registered once per holder; the position is read when the box changes, so a recycled
        // holder reports its current row.
        checkBox.CheckedChange += (sender, e) => {
            if (e.IsChecked) Checked.Add(holder.BindingAdapterPosition);
            else Checked.Remove(holder.BindingAdapterPosition);
        };
        return holder;
    }

    private class CheckItemViewHolder : RecyclerView.ViewHolder {
        public CheckItemViewHolder(View itemView) : base(itemView) { }
    }
}
