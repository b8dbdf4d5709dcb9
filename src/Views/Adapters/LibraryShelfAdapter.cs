/*
 * Shows the library shelf as a RecyclerView of mixed items: audiobooks, series, directory
 * shortcuts and section headers, all held together in Items. GetItemViewType returns a layout
 * resource id picked from the current ViewMode. OnCreateViewHolder inflates that same id and maps
 * it back to a holder class, so the two must agree for every item type. Holders send taps and long
 * taps to the adapter through IShelfViewHolderActionListener, and the adapter re-raises them as
 * its public events. Audiobook rows subscribe to the on-device and playback LiveData while bound
 * and unsubscribe when recycled, which keeps their play button and progress bar current.
 */
using System;
using System.Collections.Generic;
using Android.Views;
using Android.Widget;
using AndroidX.Lifecycle;
using AndroidX.RecyclerView.Widget;
using Babel.Android.Utils;
using Babel.Android.Views.Main.Library;
using Bumptech.Glide;
using Bumptech.Glide.Request;
using NLog;

namespace Babel.Android.Views.Adapters
{
	public partial class LibraryShelfAdapter : RecyclerView.Adapter, IShelfViewHolderActionListener
	{
		private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

		private readonly Dictionary<LibraryViewMode, int> audiobookLayouts;
		private readonly Dictionary<LibraryViewMode, int> seriesLayouts;
		private readonly Dictionary<LibraryViewMode, int> shortcutLayouts;

		/// <summary>
		/// Layout ids come from the per-mode dictionaries, and a ViewMode with no entry throws
		/// KeyNotFoundException. Because these ids double as view types, changing ViewMode changes
		/// the view type each item reports.
		/// </summary>
		private int  ItemLayout => audiobookLayouts[ViewMode];
		private int  SeriesItemLayout => seriesLayouts[ViewMode];
		private int  ShortcutItemLayout => shortcutLayouts[ViewMode];
		public LibraryViewMode ViewMode { get; set; }
		public int GridThumbSize { get; set; }
		public bool ShowActions { get; set; }

		public List<object> Items { get; set; }
		public Babel.Android.Views.Adapters.Selection.SelectionTracker<string> SelectionTracker { get; set; }
		private ILifecycleOwner LifecycleOwner { get; set; }
		private LiveData OnDevice { get; set; }
		public LiveData PlaybackState { get; set; }

		public event EventHandler<Guid> Click;
		public event EventHandler<Guid> SeriesClick;
		public event EventHandler<Guid> SeriesMore;
		public event EventHandler<Guid> Play;
		public event EventHandler<Guid> More;
		public event EventHandler<object> ShortcutClick;
		public event EventHandler<HeaderView> HeaderClick;
		public event EventHandler<Guid> LongClick;
		public event EventHandler<Guid> SeriesLongClick;
		public event EventHandler<object> ShortcutLongClick;


		/// <summary>
		/// LifecycleOwner and OnDevice are set only here. Without a lifecycle owner, rows never
		/// observe LiveData, even when ShowActions is on.
		/// </summary>
		public LibraryShelfAdapter(ILifecycleOwner lifecycleOwner, LiveData onDevice) : this()
		{
			LifecycleOwner = lifecycleOwner;
			OnDevice = onDevice;
		}

		/// <summary>
		/// Dispatches to the typed overloads; a holder of any other type is left unbound.
		/// </summary>
		public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
		{
			if (holder is ShelfViewHolder viewHolder)
			{
				OnBindViewHolder(viewHolder, position);
			}
			else if (holder is ShelfSeriesViewHolder seriesHolder)
			{
				OnBindViewHolder(seriesHolder, position);
			}
			else if (holder is ShortcutViewHolder shortcutHolder)
			{
				OnBindViewHolder(shortcutHolder, position);
			}
			else if (holder is HeaderViewHolder headerHolder)
			{
				OnBindViewHolder(headerHolder, position);
			}
		}

		protected virtual void OnBindViewHolder(ShelfViewHolder viewHolder, int position)
		{
			// The cast relies on GetItemViewType having mapped this position to ItemLayout, so the
			// item is an AudiobookView.
			var audiobook = (AudiobookView) Items[position];

			viewHolder.AudiobookID = audiobook.ID;
			viewHolder.Title.Text = audiobook.Title;
			viewHolder.Title.RequestLayout();
			viewHolder.Author.Text = audiobook.Author;
			// Author is collapsed only in List mode and only when empty; other modes keep its
			// space.
			viewHolder.Author.Visibility = string.IsNullOrEmpty(audiobook.Author) && ViewMode == LibraryViewMode.List ? ViewStates.Gone : ViewStates.Visible;
			// Selection is keyed by the audiobook ID as a string, the same key format series rows
			// use.
			viewHolder.ItemView.Activated = SelectionTracker?.IsSelected($"{audiobook.ID}") ?? false;
			// Sets IsFinished and the progress bar from the audiobook itself, before any playback
			// update arrives.
			viewHolder.UpdateProgress(audiobook);
			if (viewHolder.Info != null)
				viewHolder.Info.Text = $"{audiobook.Date.Year} • {DateUtils.ToDurationString(audiobook.Duration, viewHolder.Author.Context)}";

			var coverPath = CoverStorageManager.Instance.GetPathIfExists(audiobook.ID);
			if (!string.IsNullOrEmpty(coverPath))
			{
				// LastModifiedSignature ties the cache entry to DateUpdated. A cover changed at
				// the same path is therefore loaded again once the audiobook's update date moves.
				var opts = new RequestOptions()
					.LastModifiedSignature(audiobook.DateUpdated)
					.SetDiskCacheStrategy(Bumptech.Glide.Load.Engine.DiskCacheStrategy.Resource);
				// In GridX3 the width is GridThumbSize and the height is int.MinValue, Glide's
				// SIZE_ORIGINAL. Other modes request a square at the ImageView's MaxWidth.
				if (ViewMode == LibraryViewMode.GridX3)
					opts.Override(GridThumbSize, int.MinValue);
				else
					opts.Override(viewHolder.Art.MaxWidth);
				// Requests go through the application context, so they are not stopped along with
				// the activity; OnViewRecycled clears them explicitly.
				Glide.With(viewHolder.Art.Context.ApplicationContext)
					.Load(coverPath)
					.Apply(opts)
					.Into(viewHolder.Art);
			}
			else
			{
				// Cleared first, as clearing an earlier request empties the view.
				Glide.With(viewHolder.Art.Context.ApplicationContext).Clear(viewHolder.Art);
				viewHolder.Art.SetImageResource(GetDefaultCoverResource());
			}

			// AudiobookID is already set above, so any value Observe delivers is checked against
			// this row's book.
			if (ShowActions)
			{
				if (LifecycleOwner != null)
				{
					OnDevice?.Observe(LifecycleOwner, viewHolder);
					PlaybackState?.Observe(LifecycleOwner, viewHolder);
				}
			}
			else
			{
				// Without actions, the optional play, more and progress views are hidden. Each is
				// null-checked because not every layout has them.
				if (viewHolder.MediaButton != null)
					viewHolder.MediaButton.Visibility = ViewStates.Gone;
				if (viewHolder.MoreButton != null)
					viewHolder.MoreButton.Visibility = ViewStates.Gone;
				if (viewHolder.ProgressBar != null)
					viewHolder.ProgressBar.Visibility = ViewStates.Gone;
			}
		}

		protected virtual void OnBindViewHolder(ShelfSeriesViewHolder seriesHolder, int position)
		{
			// The cast relies on GetItemViewType having returned SeriesItemLayout for this
			// position.
			var series = (AudiobookSeriesView) Items[position];

			seriesHolder.ID = series.ID;
			seriesHolder.Title.Text = series.Title;
			seriesHolder.Title.RequestLayout();
			seriesHolder.Author.Text = series.Author;
			seriesHolder.ItemView.Activated = SelectionTracker?.IsSelected($"{series.ID}") ?? false;
			// The four cover slots are filled from the first four audiobooks of the series, in
			// order.
			BindSeriesCover(0, series, seriesHolder.Art0);
			BindSeriesCover(1, series, seriesHolder.Art1);
			BindSeriesCover(2, series, seriesHolder.Art2);
			BindSeriesCover(3, series, seriesHolder.Art3);
		}

		protected virtual void OnBindViewHolder(ShortcutViewHolder shortcutHolder, int position)
		{
			var item = Items[position];
			if (item is DirectoryView shortcut)
			{
				shortcutHolder.Icon.SetImageResource(shortcut.Icon);
				shortcutHolder.Title.Text = shortcut.Name;
				shortcutHolder.Subtitle.Text = shortcut.Info;
				shortcutHolder.Subtitle.Visibility = string.IsNullOrEmpty(shortcut.Info) ? ViewStates.Gone : ViewStates.Visible;
				shortcutHolder.ItemView.Activated = SelectionTracker?.IsSelected(shortcut.Path) ?? false;
			}
		}

		protected virtual void OnBindViewHolder(HeaderViewHolder holder, int position)
		{
			var item = Items[position];
			if (item is HeaderView headerView)
			{
				holder.Title.Text = headerView.Title;
				// Clickable follows the header's own flag; OnHeaderClick still re-checks the item
				// type.
				holder.ItemView.Clickable = headerView.Clickable;
			}
		}

		/// <summary>
		/// Slot i shows the stored cover of the i-th audiobook. A series of two books leaves slots
		/// 2 and 3 with cover_empty, while a book with no stored cover gets default_cover.
		/// </summary>
		private void BindSeriesCover(int i, AudiobookSeriesView series, global::Android.Widget.ImageView art)
		{
			var audiobook = series.Audiobooks.Count > i ? series.Audiobooks[i] : null;
			var coverPath = audiobook == null ? null : CoverStorageManager.Instance.GetPathIfExists(audiobook.ID);
			if (!string.IsNullOrEmpty(coverPath))
			{
				var opts = new RequestOptions()
					.LastModifiedSignature(audiobook.DateUpdated)
					.SetDiskCacheStrategy(Bumptech.Glide.Load.Engine.DiskCacheStrategy.Resource);
				Glide.With(art.Context.ApplicationContext)
					.Load(coverPath)
					.Apply(opts)
					.Into(art);
			}
			else
			{
				Glide.With(art.Context.ApplicationContext).Clear(art);
				art.SetImageResource(audiobook == null
					? Resource.Drawable.cover_empty
					: Resource.Drawable.default_cover);
			}
		}

		// Create new views (invoked by the layout manager)
		public override RecyclerView.ViewHolder OnCreateViewHolder(global::Android.Views.ViewGroup parent, int viewType)
		{
			// Create a new view.
			var itemView = global::Android.Views.LayoutInflater.From(parent.Context).Inflate(viewType, parent, false);

			// viewType is the layout id from GetItemViewType. The checks run in this order, so if
			// two dictionaries give the same id for a mode, the first matching holder type wins.
			// An id that matches none of them throws.
			if (viewType == ItemLayout)
				return new ShelfViewHolder(itemView, this);

			if (viewType == SeriesItemLayout)
				return new ShelfSeriesViewHolder(itemView, this);

			if (viewType == ShortcutItemLayout)
				return new ShortcutViewHolder(itemView, this);

			if (viewType == Resource.Layout.list_item_header)
				return new HeaderViewHolder(itemView, this);

			throw new NotImplementedException($"No holder for {viewType}");
		}

		/// <summary>
		/// Audiobook holders stop observing LiveData here, so a recycled row no longer reacts to
		/// updates for its old book, and its pending cover load is cancelled.
		/// </summary>
		public override void OnViewRecycled(Java.Lang.Object holder)
		{
			base.OnViewRecycled(holder);
			if (holder is ShelfViewHolder viewHolder)
			{
				if (LifecycleOwner != null)
				{
					OnDevice?.RemoveObserver(viewHolder);
					PlaybackState?.RemoveObserver(viewHolder);
				}
				Glide.With(viewHolder.Art.Context.ApplicationContext).Clear(viewHolder.Art);
			}
		}

		/// <summary>
		/// Returns layout resource ids rather than small type codes; any item type other than the
		/// four listed throws.
		/// </summary>
		public override int GetItemViewType(int position)
		{
			var item = Items[position];
			if (item is AudiobookView)
				return ItemLayout;
			if (item is AudiobookSeriesView)
				return SeriesItemLayout;
			if (item is DirectoryView)
				return ShortcutItemLayout;
			if (item is HeaderView)
				return Resource.Layout.list_item_header;
			throw new NotImplementedException($"No layout for {item.GetType()}");
		}

		public override int ItemCount => Items.Count;

		/// <summary>
		/// The list layout gets a placeholder made for it; every other layout uses default_cover.
		/// </summary>
		private int GetDefaultCoverResource()
		{
			return  ItemLayout == Resource.Layout.item_audiobook_list
				? Resource.Drawable.default_cover_list
				: Resource.Drawable.default_cover;
		}

		/// <summary>
		/// These forwarders raise the matching event with the id the holder had at tap time. Unlike
		/// the long-tap forwarders, they do not catch handler exceptions.
		/// </summary>
		public void OnClick(object sender, Guid audiobookID) =>
			Click?.Invoke(sender, audiobookID);

		public void OnSeriesClick(object sender, Guid seriesID) =>
			SeriesClick?.Invoke(sender, seriesID);

		public void OnSeriesMore(object sender, Guid seriesID) =>
			SeriesMore?.Invoke(sender, seriesID);

		public void OnPlay(object sender, Guid audiobookID) =>
			Play?.Invoke(sender, audiobookID);
		
		public void OnMore(object sender, Guid audiobookID) =>
			More?.Invoke(sender, audiobookID);

		/// <summary>
		/// Passes the item itself, not the position. An out-of-range position or a throwing handler
		/// is logged rather than propagated.
		/// </summary>
		public void OnShortcutClick(object sender, int position)
		{
			try
			{
				ShortcutClick?.Invoke(sender, Items[position]);
			}
			catch (Exception e)
			{
				Logger.Error(e);
			}
		}
		/// <summary>
		/// Raises HeaderClick only when the item at position is a HeaderView.
		/// </summary>
		public void OnHeaderClick(object sender, int position)
		{
			try
			{
				var item = Items[position];
				if (item is HeaderView headerView)
					HeaderClick?.Invoke(sender, headerView);
			}
			catch (Exception e)
			{
				Logger.Error(e);
			}
		}

		/// <summary>
		/// Long-tap forwarders log any handler exception instead of letting it escape the click
		/// callback.
		/// </summary>
		public void OnLongClick(object sender, Guid id)
		{
			try
			{
				LongClick?.Invoke(sender, id);
			}
			catch (Exception e)
			{
				Logger.Error(e);
			}
		}
		public void OnSeriesLongClick(object sender, Guid id)
		{
			try
			{
				SeriesLongClick?.Invoke(sender, id);
			}
			catch (Exception e)
			{
				Logger.Error(e);
			}
		}
		public void OnShortcutLongClick(object sender, int position)
		{
			try
			{
				ShortcutLongClick?.Invoke(sender, Items[position]);
			}
			catch (Exception e)
			{
				Logger.Error(e);
			}
		}
	}

	/// <summary>
	/// Row for one audiobook that is also a LiveData observer; the adapter registers it in
	/// OnBindViewHolder and removes it in OnViewRecycled.
	/// </summary>
	public class ShelfViewHolder : RecyclerView.ViewHolder, IObserver, Utils.ISectionHeaderViewHolder
	{
		/// <summary>
		/// Progress is drawn on a 0..200 scale, so a fraction of 0.37 becomes 74.
		/// </summary>
		public const int PROGRESS_MAX = 200;

		public Guid AudiobookID { get; set; }
		public bool IsFinished { get; set; }
		public string Header { get; set; }

		public ImageView Art        { get; }
		public TextView Title       { get; }
		public TextView Author      { get; }
		public TextView Info        { get; }
		public ImageButton MoreButton { get; }
		public View       MediaButton { get; }
		public ProgressBar ProgressBar { get; set; }

		public ShelfViewHolder(IntPtr javaReference, global::Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer)
		{
		}

		/// <summary>
		/// Art and MediaButton are used without null checks, so every audiobook layout needs both
		/// ids, while info, moreButton and progressBar are optional. The click handlers read
		/// AudiobookID when tapped, so they report whichever book is bound at that moment.
		/// </summary>
		public ShelfViewHolder(View itemView, IShelfViewHolderActionListener listener) : base(itemView)
		{
			Title  = itemView.FindViewById<TextView>(Resource.Id.title);
			Author = itemView.FindViewById<TextView>(Resource.Id.author);
			Info   = itemView.FindViewById<TextView>(Resource.Id.info);
			Art    = itemView.FindViewById<ImageView>(Resource.Id.art);
			MoreButton  = itemView.FindViewById<ImageButton>(Resource.Id.moreButton);
			MediaButton = itemView.FindViewById<View>(Resource.Id.mediaButton);
			ProgressBar = itemView.FindViewById<ProgressBar>(Resource.Id.progressBar);
			if (ProgressBar != null)
				ProgressBar.Max = PROGRESS_MAX;

			Art.ClipToOutline = true;

			itemView.Click       += (sender, e) => listener.OnClick(sender, AudiobookID);
			itemView.LongClick   +=	(sender, e) => listener.OnLongClick(sender, AudiobookID);
			MediaButton.Click    += (sender, e) => listener.OnPlay(sender, AudiobookID);
			if (MoreButton != null)
				MoreButton.Click     += (sender, e) => listener.OnMore(sender, AudiobookID);
		}

		/// <summary>
		/// The payload type decides the update: an on-device id set toggles the play button, and a
		/// playback state moves the progress bar. Other payloads are ignored.
		/// </summary>
		public void OnChanged(Java.Lang.Object data)
		{
			if (data is JavaObjectWrapper<HashSet<Guid>> onDevice)
			{
				UpdateActions(onDevice.Obj);
			}
			else if (data is JavaObjectWrapper<Models.PlaybackState> playbackState)
			{
				UpdateProgress(playbackState.Obj);
			}
		}

		private void UpdateActions(ICollection<Guid> onDevice)
		{
			if (MediaButton == null)
				return;

			// Guid.Empty means no audiobook has been bound yet. The button stays hidden until a
			// set containing this book arrives.
			if (AudiobookID == Guid.Empty || onDevice == null)
			{
				MediaButton.Visibility = ViewStates.Gone;
				return;
			}

			MediaButton.Visibility = onDevice.Contains(AudiobookID) ? ViewStates.Visible : ViewStates.Gone;
		}

		public void UpdateProgress(Models.PlaybackState playbackState)
		{
			// Only playback of this row's own book moves its bar. IsFinished keeps the value from
			// the last bind.
			if (playbackState != null && playbackState.AudiobookID == AudiobookID)
				UpdateProgress(DataUtils.GetTotalProgress(playbackState));
		}

		public void UpdateProgress(AudiobookView audiobook)
		{
			// A finished book fills the secondary progress, so the bar shows full behind the
			// current Progress.
			IsFinished = DataUtils.IsFinished(audiobook);
			if (ProgressBar != null)
				ProgressBar.SecondaryProgress = IsFinished ? PROGRESS_MAX : 0;
			UpdateProgress(DataUtils.GetTotalProgress(audiobook));
		}

		private void UpdateProgress(double? progress)
		{
			if (ProgressBar == null)
				return;

			// Truncates to the 0..200 scale: null becomes 0, and 0.004 gives 0.8, which truncates
			// to 0. A zero value shows a full bar when the book is finished and hides the bar
			// otherwise.
			var p = (int)((progress ?? 0) * PROGRESS_MAX);
			ProgressBar.Progress = p == 0 && IsFinished
				? PROGRESS_MAX
				: p;
			ProgressBar.Visibility = p > 0 || IsFinished ? ViewStates.Visible : ViewStates.Gone;
		}
	}

	/// <summary>
	/// Row for a series with four cover slots. Its clicks report ID as it stands at tap time.
	/// </summary>
	public class ShelfSeriesViewHolder : RecyclerView.ViewHolder
	{
		public Guid ID { get; set; }

		public ImageView Art0 { get; }
		public ImageView Art1 { get; }
		public ImageView Art2 { get; }
		public ImageView Art3 { get; }
		public TextView Title { get; }
		public TextView Author { get; }
		public ImageButton MoreButton { get; }

		public ShelfSeriesViewHolder(IntPtr javaReference, global::Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer)
		{
		}
		/// <summary>
		/// Art0 to Art3 are required by this code, while the cover container and more button are
		/// optional. ClipToOutline makes each cover follow its view's outline shape.
		/// </summary>
		public ShelfSeriesViewHolder(View itemView, IShelfViewHolderActionListener listener) : base(itemView)
		{
			Title  = itemView.FindViewById<TextView>(Resource.Id.title);
			Author = itemView.FindViewById<TextView>(Resource.Id.author);
			Art0   = itemView.FindViewById<ImageView>(Resource.Id.art0);
			Art1   = itemView.FindViewById<ImageView>(Resource.Id.art1);
			Art2   = itemView.FindViewById<ImageView>(Resource.Id.art2);
			Art3   = itemView.FindViewById<ImageView>(Resource.Id.art3);
			MoreButton = itemView.FindViewById<ImageButton>(Resource.Id.moreButton);

			var coverRoot = itemView.FindViewById<View>(Resource.Id.artContainer);
			if (coverRoot != null)
				coverRoot.ClipToOutline = true;
			Art0.ClipToOutline = true;
			Art1.ClipToOutline = true;
			Art2.ClipToOutline = true;
			Art3.ClipToOutline = true;

			itemView.Click += (sender, e) => listener.OnSeriesClick(sender, ID);
			itemView.LongClick += (sender, e) => listener.OnSeriesLongClick(sender, ID);
			if (MoreButton != null)
				MoreButton.Click += (sender, e) => listener.OnSeriesMore(sender, ID);
		}
	}
}
