/*
 * Feeds a RecyclerView with bookmarks grouped under chapter headers and turns row taps into
 * events. OnCreateViewHolder inflates a row and passes the adapter itself to the holder as its
 * action listener. The holder reports taps back through OnClick and OnMore, which look up the
 * bookmark by position and raise ItemClick or MoreClick. Both bind paths end in Bind, which reads
 * the previous entry in Items to decide whether a row starts a new chapter group, so bookmarks of
 * one chapter must sit next to each other in Items.
 */
using System;
using System.Collections.Generic;

using Android.Views;
using Android.Widget;
using AndroidX.RecyclerView.Widget;

using Babel.Android.Utils;
using NLog;
using Object = Java.Lang.Object;

namespace Babel.Android.Views.Adapters;

public class BookmarkAdapter : RecyclerView.Adapter, IBookmarkViewHolderActionListener
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    public List<BookmarkView> Items { get; set; }
    /// <summary>
    /// A null Items reports an empty list instead of failing.
    /// </summary>
    public override int ItemCount => Items?.Count ?? 0;

    public event EventHandler<BookmarkView> ItemClick;
    public event EventHandler<BookmarkView> MoreClick;

    public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
    {
        if (holder is not BookmarkViewHolder viewHolder) return;
        Bind(viewHolder, position, Items[position]);
    }

    public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position, IList<Object> payloads)
    {
        // A single wrapped bookmark payload rebinds from that object instead of Items[position].
        // Any other payload goes to the base, which does a full bind through the two-argument
        // overload.
        if (payloads.Count == 1 && payloads[0] is JavaObjectWrapper<BookmarkView> wrapper)
        {
            if (holder is not BookmarkViewHolder viewHolder) return;
            Bind(viewHolder, position, wrapper.Obj);
        }
        else
        {
            base.OnBindViewHolder(holder, position, payloads);
        }
    }

    private void Bind(BookmarkViewHolder viewHolder, int position, BookmarkView item)
    {
        // This is the offset from the chapter start, cut to whole seconds: 75,900 ms gives 75 s.
        var diff = (long)(item.StartTime - item.ChapterStartTime).TotalMilliseconds;
        var ts = TimeSpan.FromSeconds((int)(diff / 1000));
        var timestamp = ts.ToStringCustom();
        // Only the first bookmark in a run with the same chapter title gets a header. The previous
        // title is read from Items even on the payload path.
        var isFirstInGroup = position == 0 || item.ChapterTitle != Items[position - 1].ChapterTitle;

        viewHolder.Header = isFirstInGroup ? item.ChapterTitle : null;
        viewHolder.Title.Text = item.Title;
        viewHolder.Note.Text = item.Note;
        viewHolder.Timestamp.Text = timestamp;
        viewHolder.Note.Visibility = string.IsNullOrEmpty(item.Note) ? ViewStates.Gone : ViewStates.Visible;
        viewHolder.Title.Visibility = string.IsNullOrEmpty(item.Title) ? ViewStates.Gone : ViewStates.Visible;
    }

    public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
    {
        var itemView = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.browse_bookmark, parent, false);
        return new BookmarkViewHolder(itemView, this);
    }

    public void OnClick(object sender, int position)
    {
        try
        {
            // Skips positions outside Items, such as the -1 a holder reports once it is no longer
            // bound. Exceptions from the event handlers are logged, not rethrown.
            if (0 <= position && position < Items.Count)
            {
                ItemClick?.Invoke(this, Items[position]);
            }
        }
        catch (Exception e)
        {
            Logger.Error(e);
        }
    }

    public void OnMore(object sender, int position)
    {
        try
        {
            if (0 <= position && position < Items.Count)
            {
                MoreClick?.Invoke(this, Items[position]);
            }
        }
        catch (Exception e)
        {
            Logger.Error(e);
        }
    }
}
