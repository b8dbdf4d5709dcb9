/*
 * Binds DirectoryView items into a layout the caller supplies and reports taps as row positions
 * through two events, leaving the caller to map a position back to Items.
 */
using System;
using System.Collections.Generic;
using Android.Views;
using Android.Widget;
using AndroidX.RecyclerView.Widget;

namespace Babel.Android.Views.Adapters
{
    /// <summary>
    /// Folder rows (DirectoryView) in the given layout; a row's tap raises ItemClick, its
    /// folder_remove button (when the layout has one) RemoveClick.
    /// </summary>
    public class DirectoryAdapter : RecyclerView.Adapter
    {
        /// <summary>
        /// The layout must contain Icon, Title and Subtitle views; folder_remove is optional.
        /// </summary>
        private readonly int layout;

        public List<DirectoryView> Items { get; set; } = new List<DirectoryView>();

        public event EventHandler<int> ItemClick;
        public event EventHandler<int> RemoveClick;

        public DirectoryAdapter(int layout)
        {
            this.layout = layout;
        }

        public override int ItemCount => Items.Count;

        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            var item = Items[position];
            holder.ItemView.FindViewById<ImageView>(Resource.Id.Icon).SetImageResource(item.Icon);
            holder.ItemView.FindViewById<TextView>(Resource.Id.Title).Text = item.Name;
            var subtitle = holder.ItemView.FindViewById<TextView>(Resource.Id.Subtitle);
            subtitle.Text = item.Info;
            // An empty Info hides the subtitle, so the row shows the name alone.
            subtitle.Visibility = string.IsNullOrEmpty(item.Info) ? ViewStates.Gone : ViewStates.Visible;
        }

        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            var view = LayoutInflater.From(parent.Context).Inflate(layout, parent, false);
            var holder = new DirectoryViewHolder(view);
            // The position is read at click time and can be -1 while the row is being removed;
            // handlers get it unchecked.
            view.Click += (sender, args) => ItemClick?.Invoke(this, holder.BindingAdapterPosition);
            var remove = view.FindViewById(Resource.Id.folder_remove);
            // Layouts without the button never raise RemoveClick.
            if (remove != null)
                remove.Click += (sender, args) => RemoveClick?.Invoke(this, holder.BindingAdapterPosition);
            return holder;
        }

        private class DirectoryViewHolder : RecyclerView.ViewHolder
        {
            public DirectoryViewHolder(View itemView) : base(itemView) { }
        }
    }
}
