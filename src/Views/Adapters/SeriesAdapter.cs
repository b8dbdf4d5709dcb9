/*
 * Series rows pass their clicks as positions to the adapter's OnClick, which turns a valid
 * position into the series ID for SelectHandler; title and author are bound from Items.
 */
using System;
using System.Collections.Generic;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AndroidX.RecyclerView.Widget;
using Babel.Android.Utils;

namespace Babel.Android.Views.Adapters;

/// <summary>
/// Series rows (title and author). A tap hands the series ID to SelectHandler.
/// </summary>
public class SeriesAdapter : RecyclerView.Adapter
{
    public List<AudiobookSeriesView> Items { get; set; }
    public Action<object, Guid> SelectHandler { get; set; }

    /// <summary>
    /// Null Items shows an empty list.
    /// </summary>
    public override int ItemCount => Items?.Count ?? 0;

    public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
    {
        // Holders of other types are left unbound.
        if (holder is not SeriesViewHolder viewHolder) return;
        var series = Items[position];
        viewHolder.Title.Text = series.Title;
        viewHolder.Author.Text = series.Author;
        // An empty author hides its view, so the title stands alone.
        viewHolder.Author.Visibility = string.IsNullOrEmpty(series.Author) ? ViewStates.Gone : ViewStates.Visible;
    }

    public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
    {
        var itemView = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.listitem_series, parent, false);
        // Each holder is given OnClick, so every click goes through its position check.
        return new SeriesViewHolder(itemView, OnClick);
    }

    private void OnClick(object sender, int position)
    {
        // -1 or a stale position after a change is dropped.
        if (0 <= position && position < ItemCount)
            SelectHandler?.Invoke(sender, Items[position].ID);
    }
}

public class SeriesViewHolder : RecyclerView.ViewHolder
{
    public TextView Title { get; }
    public TextView Author { get; }

    /// <summary>
    /// Used when Android recreates the managed peer; Title and Author stay null then.
    /// </summary>
    public SeriesViewHolder(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

    public SeriesViewHolder(View itemView, Action<object, int> listener) : base(itemView)
    {
        Title = itemView.FindViewById<TextView>(Resource.Id.title);
        Author = itemView.FindViewById<TextView>(Resource.Id.author);
        // BindingAdapterPosition is read at click time, so a recycled holder reports its current
        // row.
        itemView.Click += (sender, e) => listener(sender, BindingAdapterPosition);
    }
}
