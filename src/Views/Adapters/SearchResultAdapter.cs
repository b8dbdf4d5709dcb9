/*
 * Binds (title, subtitle, image) tuples to rows, loading each image string as a URI through Glide,
 * and reports taps by position.
 */
using System;
using Bumptech.Glide;

namespace Babel.Android.Views.Adapters;

/// <summary>
/// Rows of web search results: an image, a title and a subtitle. A tap raises ItemClick with the
/// row's position.
/// </summary>
public class SearchResultAdapter : RecyclerView.Adapter {
    public event EventHandler<int> ItemClick;

    /// <summary>
    /// Image is parsed as a URI; null or empty leaves the row without a picture.
    /// </summary>
    public List<(string Title, string Subtitle, string Image)> Items { get; set; } = new();

    public override int ItemCount => Items.Count;

    public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position) {
        var (title, subtitle, image) = Items[position];
        holder.ItemView.FindViewById<TextView>(Resource.Id.title).Text = title;
        holder.ItemView.FindViewById<TextView>(Resource.Id.subtitle).Text = subtitle;
        var imageView = holder.ItemView.FindViewById<ImageView>(Resource.Id.image);
        // Clearing stops a recycled row from keeping the previous result's image; Glide is bound
        // to the application context, so loads are not tied to an activity's lifecycle.
        if (string.IsNullOrEmpty(image)) Glide.With(imageView.Context.ApplicationContext).Clear(imageView);
        else Glide.With(imageView.Context.ApplicationContext).Load(global::Android.Net.Uri.Parse(image)).Into(imageView);
    }

    public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType) {
        View view = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.listitem_search_result, parent, false);
        var holder = new SearchResultViewHolder(view);
        // The position is read at click time; it can be -1 during a removal.
        view.Click += (sender, e) => ItemClick?.Invoke(this, holder.BindingAdapterPosition);
        return holder;
    }

    private class SearchResultViewHolder : RecyclerView.ViewHolder {
        public SearchResultViewHolder(View itemView) : base(itemView) { }
    }
}
