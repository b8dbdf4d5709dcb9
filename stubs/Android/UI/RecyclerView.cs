// Stand-in for AndroidX RecyclerView (Xamarin.AndroidX.RecyclerView): every item of the adapter
// gets a bound view holder, and their item views are the RecyclerView's children in order (no
// scrolling window), so the host sees and taps all rows. Adapter notifications update the holders
// at the next layout pass on the main thread.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;

namespace AndroidX.RecyclerView.Widget
{
    public partial class RecyclerView : ViewGroup
    {
        public const int Horizontal = 0, Vertical = 1, NoPosition = -1, InvalidType = -1;
        public const int ScrollStateIdle = 0, ScrollStateDragging = 1, ScrollStateSettling = 2;
        public const long NoId = -1;

        private Adapter adapter;
        private LayoutManager layout;
        private RecycledViewPool pool = new RecycledViewPool();
        private readonly List<ItemDecoration> decorations = new List<ItemDecoration>();
        internal readonly List<ViewHolder> Holders = new List<ViewHolder>();
        private bool layoutPosted, fullInvalid = true;

        public RecyclerView(Context context) : base(context) { }
        public RecyclerView(Context context, Android.Util.IAttributeSet attrs) : base(context) { }
        protected RecyclerView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public bool HasFixedSize { get; private set; }
        public void SetHasFixedSize(bool hasFixedSize) => HasFixedSize = hasFixedSize;
        public bool NestedScrollingEnabled { get; set; } = true;
        /// <summary>
        /// Stays at ScrollStateIdle here because nothing scrolls or drags, whereas AndroidX
        /// RecyclerView moves through dragging and settling while the list scrolls.
        /// </summary>
        public int ScrollState { get; private set; }
        public int ItemDecorationCount => decorations.Count;
        public Adapter GetAdapter() => adapter;
        /// <summary>For the host: the layout state item decorations are given.</summary>
        public State CurrentState() => new State { Count = adapter?.ItemCount ?? 0 };
        public LayoutManager GetLayoutManager() => layout;
        public RecycledViewPool GetRecycledViewPool() => pool;
        public void SetRecycledViewPool(RecycledViewPool pool) => this.pool = pool ?? new RecycledViewPool();

        public void SetAdapter(Adapter adapter)
        {
            if (this.adapter == adapter) return;
            if (this.adapter != null)
            {
                this.adapter.Views.Remove(this);
                foreach (var h in Holders.Where(h => h != null)) Recycle(h);
                Holders.Clear();
                RemoveAllViews();
                this.adapter.OnDetachedFromRecyclerView(this);
            }
            this.adapter = adapter;
            if (adapter != null)
            {
                adapter.Views.Add(this);
                adapter.OnAttachedToRecyclerView(this);
            }
            Invalidate(true);
        }

        public void SetLayoutManager(LayoutManager layout)
        {
            if (this.layout == layout) return;
            if (this.layout != null) this.layout.RecyclerView = null;
            this.layout = layout;
            if (layout != null) layout.RecyclerView = this;
            Invalidate(true);
        }

        public void AddItemDecoration(ItemDecoration decor) => decorations.Add(decor);
        public void AddItemDecoration(ItemDecoration decor, int index) { if (index < 0) decorations.Add(decor); else decorations.Insert(index, decor); }
        public void RemoveItemDecoration(ItemDecoration decor) => decorations.Remove(decor);
        public void RemoveItemDecorationAt(int index) => decorations.RemoveAt(index);
        public ItemDecoration GetItemDecorationAt(int index) => decorations[index];

        #region Positions

        public int ScrollPosition { get; private set; }

        /// <summary>
        /// Only records the position, clamped at 0, and moves no view; AndroidX hands the call to
        /// the layout manager, which scrolls the list.
        /// </summary>
        public virtual void ScrollToPosition(int position) => ScrollPosition = Math.Max(0, position);
        /// <summary>
        /// Jumps at once with no animation and leaves ScrollState idle, unlike AndroidX, which
        /// animates a smooth scroll.
        /// </summary>
        public virtual void SmoothScrollToPosition(int position) => ScrollToPosition(position);

        public ViewHolder GetChildViewHolder(View child) => Holders.FirstOrDefault(h => h?.ItemView == child);
        public ViewHolder FindContainingViewHolder(View view) { for (var v = view; v != null; v = v.Parent as View) if (GetChildViewHolder(v) is ViewHolder h) return h; return null; }
        public int GetChildAdapterPosition(View child) => GetChildViewHolder(child)?.AdapterPosition ?? NoPosition;
        public int GetChildLayoutPosition(View child) => GetChildViewHolder(child)?.LayoutPosition ?? NoPosition;
        /// <summary>
        /// Finds a holder for any laid-out position because every item has one here; AndroidX
        /// returns null for items that are off screen.
        /// </summary>
        public ViewHolder FindViewHolderForAdapterPosition(int position) => position >= 0 && position < Holders.Count ? Holders[position] : null;
        public ViewHolder FindViewHolderForLayoutPosition(int position) => FindViewHolderForAdapterPosition(position);

        #endregion

        #region Layout pass

        internal void Invalidate(bool all)
        {
            if (all) fullInvalid = true;
            if (layoutPosted) return;
            layoutPosted = true;
            UiThread.Post(LayoutPass, 0);
        }

        internal void Changed(int start, int count, Java.Lang.Object payload)
        {
            for (int i = start; i < start + count && i < Holders.Count; i++)
            {
                var h = Holders[i];
                if (h == null) continue;
                if (payload == null) h.FullBind = true;
                else h.Payloads.Add(payload);
                h.NeedsBind = true;
            }
            Invalidate(false);
        }

        internal void Inserted(int start, int count)
        {
            if (start < 0 || start > Holders.Count) { Invalidate(true); return; }
            Holders.InsertRange(start, Enumerable.Repeat<ViewHolder>(null, count));
            Invalidate(false);
        }

        internal void Removed(int start, int count)
        {
            if (start < 0 || start + count > Holders.Count) { Invalidate(true); return; }
            var removed = Holders.GetRange(start, count);
            Holders.RemoveRange(start, count);
            foreach (var h in removed.Where(h => h != null))
            {
                RemoveView(h.ItemView);
                Recycle(h);
            }
            Invalidate(false);
        }

        internal void Moved(int from, int to)
        {
            if (from < 0 || to < 0 || from >= Holders.Count || to >= Holders.Count) { Invalidate(true); return; }
            var h = Holders[from];
            Holders.RemoveAt(from);
            Holders.Insert(to, h);
            Invalidate(false);
        }

        private void Recycle(ViewHolder h)
        {
            h.Owner = null;
            adapter?.OnViewRecycled(h);
            pool.Put(h);
        }

        /// <summary>Brings the holders in line with the adapter: creates, binds and orders them.</summary>
        private void LayoutPass()
        {
            layoutPosted = false;
            if (adapter == null || layout == null)
            {
                foreach (var h in Holders.Where(h => h != null)) Recycle(h);
                Holders.Clear();
                RemoveAllViews();
                return;
            }
            var count = adapter.ItemCount;
            if (fullInvalid || Holders.Count != count)
            {
                foreach (var h in Holders.Where(h => h != null)) Recycle(h);
                Holders.Clear();
                Holders.AddRange(Enumerable.Repeat<ViewHolder>(null, count));
                fullInvalid = false;
            }
            for (int i = 0; i < count; i++)
            {
                var type = adapter.GetItemViewType(i);
                var h = Holders[i];
                if (h != null && h.ItemViewType != type)
                {
                    Recycle(h);
                    h = null;
                }
                if (h == null)
                {
                    h = pool.Take(type) ?? adapter.CreateViewHolder(this, type);
                    h.NeedsBind = h.FullBind = true;
                    Holders[i] = h;
                }
                h.Owner = this;
                h.LayoutPosition = i;
                if (h.NeedsBind)
                {
                    var payloads = h.FullBind ? new List<Java.Lang.Object>() : h.Payloads.ToList();
                    h.NeedsBind = h.FullBind = false;
                    h.Payloads.Clear();
                    h.ItemId = adapter.HasStableIds ? adapter.GetItemId(i) : NoId;
                    adapter.OnBindViewHolder(h, i, payloads);
                }
            }
            var spans = layout as GridLayoutManager;
            var spanIndex = 0;
            for (int i = 0; i < Holders.Count; i++)
            {
                var view = Holders[i].ItemView;
                var lp = layout.GenerateLayoutParams(view.LayoutParameters);
                lp.ViewAdapterPosition = i;
                if (spans != null && lp is GridLayoutManager.LayoutParams glp)
                {
                    glp.SpanSize = Math.Min(spans.SpanCount, spans.GetSpanSizeLookup().GetSpanSize(i));
                    if (spanIndex + glp.SpanSize > spans.SpanCount) spanIndex = 0;
                    glp.SpanIndex = spanIndex;
                    spanIndex = (spanIndex + glp.SpanSize) % spans.SpanCount;
                }
                view.LayoutParameters = lp;
                if (i < ChildCount && GetChildAt(i) == view) continue;
                (view.Parent as ViewGroup)?.RemoveView(view);
                AddView(view, Math.Min(i, ChildCount));
            }
            while (ChildCount > Holders.Count) RemoveViewAt(ChildCount - 1);
            AfterLayout?.Invoke();
        }

        #endregion

        internal override void ApplyXmlAttributes(Func<string, string> attr)
        {
            var manager = attr("layoutManager");
            if (manager == null) return;
            var vertical = attr("orientation") != "horizontal";
            var span = Android.Views.LayoutInflater.Int(attr("spanCount")) ?? 1;
            if (manager.EndsWith("GridLayoutManager")) SetLayoutManager(new GridLayoutManager(Context, span, vertical ? Vertical : Horizontal, false));
            else if (manager.EndsWith("LinearLayoutManager")) SetLayoutManager(new LinearLayoutManager(Context, vertical ? Vertical : Horizontal, false));
        }

        public abstract partial class Adapter : Java.Lang.Object
        {
            internal readonly List<RecyclerView> Views = new List<RecyclerView>();

            protected Adapter() { }
            protected Adapter(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

            public abstract int ItemCount { get; }
            public abstract ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType);
            public abstract void OnBindViewHolder(ViewHolder holder, int position);
            public virtual void OnBindViewHolder(ViewHolder holder, int position, IList<Java.Lang.Object> payloads) => OnBindViewHolder(holder, position);
            public virtual int GetItemViewType(int position) => 0;
            public virtual long GetItemId(int position) => NoId;
            public bool HasStableIds { get; private set; }
            public virtual void SetHasStableIds(bool hasStableIds) => HasStableIds = hasStableIds;
            public virtual void OnViewRecycled(Java.Lang.Object holder) { }
            public virtual bool OnFailedToRecycleView(Java.Lang.Object holder) => false;
            public virtual void OnAttachedToRecyclerView(RecyclerView recyclerView) { }
            public virtual void OnDetachedFromRecyclerView(RecyclerView recyclerView) { }
            public bool HasObservers => Views.Count > 0;

            public ViewHolder CreateViewHolder(ViewGroup parent, int viewType)
            {
                var holder = OnCreateViewHolder(parent, viewType);
                if (holder.ItemView.Parent != null)
                    throw new Java.Lang.IllegalStateException("ViewHolder views must not be attached when created. Ensure that you are not passing 'true' to the attachToRoot parameter of LayoutInflater.inflate(..., boolean attachToRoot)");
                holder.ItemViewType = viewType;
                return holder;
            }

            public void NotifyDataSetChanged()
            {
                foreach (var v in Views.ToList()) v.Invalidate(true);
            }

            public void NotifyItemChanged(int position) => NotifyItemRangeChanged(position, 1, null);
            public void NotifyItemChanged(int position, Java.Lang.Object payload) => NotifyItemRangeChanged(position, 1, payload);
            public void NotifyItemRangeChanged(int positionStart, int itemCount) => NotifyItemRangeChanged(positionStart, itemCount, null);

            public void NotifyItemRangeChanged(int positionStart, int itemCount, Java.Lang.Object payload)
            {
                foreach (var v in Views.ToList()) v.Changed(positionStart, itemCount, payload);
            }

            public void NotifyItemInserted(int position) => NotifyItemRangeInserted(position, 1);

            public void NotifyItemRangeInserted(int positionStart, int itemCount)
            {
                foreach (var v in Views.ToList()) v.Inserted(positionStart, itemCount);
            }

            public void NotifyItemRemoved(int position) => NotifyItemRangeRemoved(position, 1);

            public void NotifyItemRangeRemoved(int positionStart, int itemCount)
            {
                foreach (var v in Views.ToList()) v.Removed(positionStart, itemCount);
            }

            public void NotifyItemMoved(int fromPosition, int toPosition)
            {
                foreach (var v in Views.ToList()) v.Moved(fromPosition, toPosition);
            }
        }

        public abstract partial class ViewHolder : Java.Lang.Object
        {
            internal RecyclerView Owner;
            internal bool NeedsBind, FullBind;
            internal readonly List<Java.Lang.Object> Payloads = new List<Java.Lang.Object>();

            /// <summary>
            /// A null item view throws ArgumentNullException here, where AndroidX throws
            /// IllegalArgumentException.
            /// </summary>
            protected ViewHolder(View itemView) { ItemView = itemView ?? throw new ArgumentNullException(nameof(itemView)); }
            protected ViewHolder(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

            public View ItemView { get; }
            public int ItemViewType { get; internal set; }
            public long ItemId { get; internal set; } = NoId;
            public int LayoutPosition { get; internal set; } = NoPosition;
            public int AdapterPosition => Owner?.Holders.IndexOf(this) ?? NoPosition;
            public int BindingAdapterPosition => AdapterPosition;
            public int AbsoluteAdapterPosition => AdapterPosition;
            public Adapter BindingAdapter => Owner?.GetAdapter();
            public bool IsRecyclable { get; private set; } = true;
            public void SetIsRecyclable(bool recyclable) => IsRecyclable = recyclable;
        }

        public partial class LayoutParams : MarginLayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height) { }
            public LayoutParams(ViewGroup.LayoutParams source) : base(source) { }
            public int ViewAdapterPosition { get; internal set; } = NoPosition;
        }

        public abstract partial class LayoutManager : Java.Lang.Object
        {
            internal RecyclerView RecyclerView;
            protected LayoutManager() { }
            protected LayoutManager(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

            public int ChildCount => RecyclerView?.ChildCount ?? 0;
            public View GetChildAt(int index) => RecyclerView?.GetChildAt(index);
            public int ItemCount => RecyclerView?.GetAdapter()?.ItemCount ?? 0;
            public View FindViewByPosition(int position) => RecyclerView?.FindViewHolderForAdapterPosition(position)?.ItemView;
            public virtual bool CanScrollVertically() => false;
            public virtual bool CanScrollHorizontally() => false;
            public virtual void ScrollToPosition(int position) => RecyclerView?.ScrollToPosition(position);
            public virtual void SmoothScrollToPosition(RecyclerView recyclerView, State state, int position) => recyclerView.ScrollToPosition(position);

            internal virtual LayoutParams GenerateLayoutParams(ViewGroup.LayoutParams lp) =>
                lp as LayoutParams ?? new LayoutParams(lp ?? new ViewGroup.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent));

            /// <summary>The scroll position, kept in a Bundle.</summary>
            public virtual IParcelable OnSaveInstanceState()
            {
                // Returns a Bundle holding the scroll position, while the base LayoutManager in
                // AndroidX returns null and LinearLayoutManager saves its own state object.
                var state = new Bundle();
                state.PutInt("position", RecyclerView?.ScrollPosition ?? 0);
                return state;
            }

            public virtual void OnRestoreInstanceState(IParcelable state)
            {
                if (state is Bundle b) RecyclerView?.ScrollToPosition(b.GetInt("position"));
            }
        }

        public abstract partial class ItemDecoration : Java.Lang.Object
        {
            public virtual void GetItemOffsets(Android.Graphics.Rect outRect, View view, RecyclerView parent, State state) { }
            public virtual void OnDraw(Android.Graphics.Canvas c, RecyclerView parent, State state) { }
            public virtual void OnDrawOver(Android.Graphics.Canvas c, RecyclerView parent, State state) { }
        }

        public partial class State : Java.Lang.Object
        {
            internal int Count;
            public int ItemCount => Count;
            /// <summary>
            /// Always false here, since no pre-layout pass or predictive animation runs as it does
            /// in AndroidX.
            /// </summary>
            public bool IsPreLayout => false;
        }

        public partial class RecycledViewPool : Java.Lang.Object
        {
            private readonly Dictionary<int, int> max = new Dictionary<int, int>();
            private readonly Dictionary<int, Stack<ViewHolder>> scrap = new Dictionary<int, Stack<ViewHolder>>();

            public void SetMaxRecycledViews(int viewType, int max) => this.max[viewType] = max;
            public int GetRecycledViewCount(int viewType) => scrap.TryGetValue(viewType, out var s) ? s.Count : 0;
            public void Clear() => scrap.Clear();

            internal void Put(ViewHolder h)
            {
                if (!h.IsRecyclable) return;
                (h.ItemView.Parent as ViewGroup)?.RemoveView(h.ItemView);
                if (!scrap.TryGetValue(h.ItemViewType, out var s)) scrap[h.ItemViewType] = s = new Stack<ViewHolder>();
                if (s.Count < (max.TryGetValue(h.ItemViewType, out var m) ? m : 5)) s.Push(h);
            }

            internal ViewHolder Take(int viewType) =>
                scrap.TryGetValue(viewType, out var s) && s.Count > 0 ? s.Pop() : null;
        }
    }

    public partial class LinearLayoutManager : RecyclerView.LayoutManager
    {
        public const int Horizontal = 0, Vertical = 1, InvalidOffset = int.MinValue;

        public LinearLayoutManager(Context context) : this(context, Vertical, false) { }
        public LinearLayoutManager(Context context, int orientation, bool reverseLayout) { Orientation = orientation; ReverseLayout = reverseLayout; }
        protected LinearLayoutManager(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public int Orientation { get; set; }
        public bool ReverseLayout { get; set; }
        public bool StackFromEnd { get; set; }
        public int InitialPrefetchItemCount { get; set; } = 2;
        public override bool CanScrollVertically() => Orientation == Vertical;
        public override bool CanScrollHorizontally() => Orientation == Horizontal;

        private int First => ItemCount == 0 ? RecyclerView.NoPosition : Math.Min(RecyclerView?.ScrollPosition ?? 0, ItemCount - 1);
        public int FindFirstVisibleItemPosition() => First;
        public int FindFirstCompletelyVisibleItemPosition() => First;
        /// <summary>
        /// Always the last item, since every row is a child here; AndroidX reports the last row
        /// inside the viewport.
        /// </summary>
        public int FindLastVisibleItemPosition() => ItemCount - 1;
        public int FindLastCompletelyVisibleItemPosition() => ItemCount - 1;
        /// <summary>
        /// The pixel offset is ignored and only the position is kept, whereas AndroidX scrolls the
        /// item to that offset from the edge.
        /// </summary>
        public void ScrollToPositionWithOffset(int position, int offset) => ScrollToPosition(position);
    }

    public partial class GridLayoutManager : LinearLayoutManager
    {
        private SpanSizeLookup lookup = new DefaultSpanSizeLookup();

        public GridLayoutManager(Context context, int spanCount) : this(context, spanCount, Vertical, false) { }
        public GridLayoutManager(Context context, int spanCount, int orientation, bool reverseLayout) : base(context, orientation, reverseLayout) { SpanCount = spanCount; }

        public int SpanCount { get; set; }
        public void SetSpanSizeLookup(SpanSizeLookup spanSizeLookup) => lookup = spanSizeLookup ?? new DefaultSpanSizeLookup();
        public SpanSizeLookup GetSpanSizeLookup() => lookup;

        internal override RecyclerView.LayoutParams GenerateLayoutParams(ViewGroup.LayoutParams lp) =>
            lp as LayoutParams ?? new LayoutParams(lp ?? new ViewGroup.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent));

        public abstract partial class SpanSizeLookup : Java.Lang.Object
        {
            public abstract int GetSpanSize(int position);
            public virtual int GetSpanIndex(int position, int spanCount)
            {
                var index = 0;
                for (int i = 0; i < position; i++)
                {
                    var size = GetSpanSize(i);
                    index = index + size > spanCount ? size : index + size;
                    if (index == spanCount) index = 0;
                }
                return index + GetSpanSize(position) > spanCount ? 0 : index;
            }
            public bool SpanIndexCacheEnabled { get; set; }
        }

        public sealed partial class DefaultSpanSizeLookup : SpanSizeLookup
        {
            public override int GetSpanSize(int position) => 1;
        }

        public new partial class LayoutParams : RecyclerView.LayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height) { }
            public LayoutParams(ViewGroup.LayoutParams source) : base(source) { }
            public int SpanIndex { get; internal set; }
            public int SpanSize { get; internal set; } = 1;
        }
    }

    public partial class DividerItemDecoration : RecyclerView.ItemDecoration
    {
        public const int Horizontal = 0, Vertical = 1;
        /// <summary>
        /// Context and orientation are ignored, and no GetItemOffsets or OnDraw is overridden, so
        /// no divider is drawn and no space is added; AndroidX draws the theme's list divider
        /// between rows.
        /// </summary>
        public DividerItemDecoration(Context context, int orientation) { }
        public Android.Graphics.Drawables.Drawable Drawable { get; private set; }
        public void SetDrawable(Android.Graphics.Drawables.Drawable drawable) => Drawable = drawable;
        /// <summary>
        /// Does nothing here, while AndroidX stores the orientation and throws for a value that is
        /// neither horizontal nor vertical.
        /// </summary>
        public void SetOrientation(int orientation) { }
    }

    public static partial class DiffUtil
    {
        public abstract partial class Callback : Java.Lang.Object
        {
            public abstract int OldListSize { get; }
            public abstract int NewListSize { get; }
            public abstract bool AreItemsTheSame(int oldItemPosition, int newItemPosition);
            public abstract bool AreContentsTheSame(int oldItemPosition, int newItemPosition);
            public virtual Java.Lang.Object GetChangePayload(int oldItemPosition, int newItemPosition) => null;
        }

        public static DiffResult CalculateDiff(Callback cb) => CalculateDiff(cb, true);
        /// <summary>
        /// Never calls the callback's item comparisons and ignores detectMoves; AndroidX computes a
        /// Myers diff between the two lists.
        /// </summary>
        public static DiffResult CalculateDiff(Callback cb, bool detectMoves) => new DiffResult(cb.OldListSize, cb.NewListSize);

        /// <summary>Dispatches the change as a whole (the rows are bound again).</summary>
        public partial class DiffResult : Java.Lang.Object
        {
            private readonly int oldSize, newSize;
            internal DiffResult(int oldSize, int newSize) { this.oldSize = oldSize; this.newSize = newSize; }
            /// <summary>
            /// Sends one NotifyDataSetChanged, so every row is bound again, where AndroidX
            /// dispatches separate insert, remove, move and change notifications.
            /// </summary>
            public void DispatchUpdatesTo(RecyclerView.Adapter adapter) => adapter.NotifyDataSetChanged();
            /// <summary>
            /// Maps positions by index alone, unlike AndroidX, which follows matched items across
            /// the two lists.
            /// </summary>
            public int ConvertOldPositionToNew(int oldListPosition) => oldListPosition < newSize ? oldListPosition : -1;
            public int ConvertNewPositionToOld(int newListPosition) => newListPosition < oldSize ? newListPosition : -1;
        }
    }

    /// <summary>Drag to reorder: StartDrag marks a row, DragTo moves it step by step through the callback.</summary>
    public partial class ItemTouchHelper : RecyclerView.ItemDecoration
    {
        public const int Up = 1, Down = 2, Left = 4, Right = 8, Start = 16, End = 32;
        public const int ActionStateIdle = 0, ActionStateSwipe = 1, ActionStateDrag = 2;

        private readonly Callback callback;
        private RecyclerView recyclerView;
        private RecyclerView.ViewHolder dragged;

        public ItemTouchHelper(Callback callback) { this.callback = callback; }

        /// <summary>The helper with a drag under way (the host finishes it with DragTo).</summary>
        public static ItemTouchHelper Dragging { get; private set; }

        /// <summary>
        /// Only adds the helper as a decoration, with no touch listener, so a long press or swipe
        /// starts nothing, unlike AndroidX.
        /// </summary>
        public void AttachToRecyclerView(RecyclerView recyclerView)
        {
            if (this.recyclerView == recyclerView) return;
            this.recyclerView?.RemoveItemDecoration(this);
            this.recyclerView = recyclerView;
            recyclerView?.AddItemDecoration(this);
        }

        public void StartDrag(RecyclerView.ViewHolder viewHolder)
        {
            if ((callback.GetMovementFlags(recyclerView, viewHolder) & 0xff0000) == 0) return;
            dragged = viewHolder;
            Dragging = this;
            callback.OnSelectedChanged(viewHolder, ActionStateDrag);
        }

        /// <summary>
        /// Empty here; AndroidX starts a swipe when the callback's movement flags allow it.
        /// </summary>
        public void StartSwipe(RecyclerView.ViewHolder viewHolder) { }

        /// <summary>Moves the dragged row to a position one neighbour at a time, then drops it.</summary>
        public void DragTo(int toPosition)
        {
            if (dragged == null) throw new InvalidOperationException("no drag was started");
            var holder = dragged;
            for (int guard = 0; guard < 1000; guard++)
            {
                var from = holder.AdapterPosition;
                if (from < 0 || from == toPosition) break;
                var target = recyclerView.FindViewHolderForAdapterPosition(from + Math.Sign(toPosition - from));
                if (target == null || !callback.CanDropOver(recyclerView, holder, target)) break;
                if (!callback.OnMove(recyclerView, holder, target)) break;
                callback.OnMoved(recyclerView, holder, from, target, target.AdapterPosition, 0, 0);
                if (holder.AdapterPosition == from) break;
            }
            dragged = null;
            Dragging = null;
            callback.OnSelectedChanged(null, ActionStateIdle);
            callback.ClearView(recyclerView, holder);
        }

        public abstract partial class Callback : Java.Lang.Object
        {
            public abstract int GetMovementFlags(RecyclerView recyclerView, RecyclerView.ViewHolder viewHolder);
            public abstract bool OnMove(RecyclerView recyclerView, RecyclerView.ViewHolder viewHolder, RecyclerView.ViewHolder target);
            public abstract void OnSwiped(RecyclerView.ViewHolder viewHolder, int direction);
            public virtual bool IsLongPressDragEnabled => true;
            public virtual bool IsItemViewSwipeEnabled => true;
            public virtual bool CanDropOver(RecyclerView recyclerView, RecyclerView.ViewHolder current, RecyclerView.ViewHolder target) => true;
            public virtual void OnMoved(RecyclerView recyclerView, RecyclerView.ViewHolder viewHolder, int fromPos, RecyclerView.ViewHolder target, int toPos, int x, int y) { }
            public virtual void OnSelectedChanged(RecyclerView.ViewHolder viewHolder, int actionState) { }
            public virtual void ClearView(RecyclerView recyclerView, RecyclerView.ViewHolder viewHolder) { }
            public static int MakeMovementFlags(int dragFlags, int swipeFlags) => MakeFlag(ActionStateIdle, swipeFlags | dragFlags) | MakeFlag(ActionStateSwipe, swipeFlags) | MakeFlag(ActionStateDrag, dragFlags);
            public static int MakeFlag(int actionState, int directions) => directions << (actionState * 8);
        }
    }
}
