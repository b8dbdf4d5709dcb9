/*
 * Shows an audiobook's files as a list that can be reordered by dragging or by one of three sorts,
 * and opens an edit dialog for a tapped track. The audiobook comes from the attached context
 * through IAudiobookHolder, and Refresh loads its files into the adapter in Order(). Drags and
 * sorts only rearrange adapter.Items. Save then turns that order into track numbers. Edits made in
 * the dialog come back through OnSaveChanges, which rebinds the changed row.
 */
using System;
using System.Linq;
using Android.Content;
using Android.OS;
using Android.Views;
using AndroidX.AppCompat.App;
using AndroidX.Fragment.App;
using AndroidX.RecyclerView.Widget;
using Babel.Android.Models;
using Babel.Android.Utils;
using Babel.Android.Views.Adapters;
using Babel.Android.Views.Adapters.Drag;
using Babel.Android.Views.Dialogs;
using Google.Android.Material.Slider;
using Java.IO;
using NLog;
using Exception = System.Exception;

namespace Babel.Android.Activities.Fragments
{
    public class MetadataToolTracksFragment : Fragment, IMetadataEditTrackDialogListener
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Passed to SetTargetFragment so the edit dialog can reach this fragment as its listener.
        /// </summary>
        private const int REQUEST_CODE = 300;
        private RecyclerView recyclerView;
        private MetadataToolTrackAdapter adapter;
        private ItemTouchCallback callback;
        private ItemTouchHelper itemTouchHelper;
        private AlertDialog sortDialog;
        private string[] sortOptions;
        /// <summary>
        /// Holds the index of the checked entry in sortOptions, starting at 0, which matches the
        /// Order() used by Refresh. A drag sets it to -1, so the sort dialog then opens with
        /// nothing checked.
        /// </summary>
        private int currentTrackSort = 0;

        private IAudiobookHolder Holder { get; set; }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            Logger.Debug("[OnCreateView]");
            View view = inflater.Inflate(Resource.Layout.fragment_metadata_tracks, container, false);
            adapter = new MetadataToolTrackAdapter
            {
                Draggable = true
            };
            // The adapter raises StartDrag from its drag handle, and AdapterOnStartDrag forwards
            // it to itemTouchHelper.
            adapter.ItemClick += AdapterOnItemClick;
            adapter.StartDrag += AdapterOnStartDrag;
            recyclerView = view.FindViewById<RecyclerView>(Resource.Id.items);
            recyclerView.SetLayoutManager(new LinearLayoutManager(Context, RecyclerView.Vertical, false));
            recyclerView.SetAdapter(adapter);
            callback = new ItemTouchCallback();
            callback.Move += ItemTouchOnMove;
            itemTouchHelper = new ItemTouchHelper(callback);
            itemTouchHelper.AttachToRecyclerView(recyclerView);
            sortOptions = Resources.GetStringArray(Resource.Array.metadata_track_sort_options);
            return view;
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            Logger.Debug("[OnViewCreated]");
            base.OnViewCreated(view, savedInstanceState);
            if (Refresh()) Logger.Info("[MetadataTool] Refresh {0} - {1}", GetType().Name, "Refreshed");
        }

        public override void OnAttach(Context context)
        {
            Logger.Debug("[OnAttach]");
            base.OnAttach(context);
            Holder = context as IAudiobookHolder;
        }

        public override void OnDetach()
        {
            Logger.Debug("[OnDetach]");
            base.OnDetach();
            Holder = null;
        }

        public bool Refresh()
        {
            try
            {
                if (Holder.Audiobook == null || View == null) return false;
                // This replaces the list outright, so any manual order or sort chosen earlier is
                // discarded.
                adapter.Items = Holder.Audiobook?.Files.Order().ToList();
                adapter.NotifyDataSetChanged();
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return false;
            }
            return true;
        }

        private void AdapterOnItemClick(object sender, Guid id)
        {
            try
            {
                AudiobookFile audiobookFile = Holder.Audiobook.Files.FirstOrDefault(f => f.ID == id);
                // Nothing is shown if the ID no longer matches a file or the fragment is not
                // added, since ParentFragmentManager needs an added fragment.
                if (audiobookFile == null || !IsAdded) return;
                MetadataEditTrackDialogFragment dialog = MetadataEditTrackDialogFragment.NewInstance(audiobookFile);
                dialog.Show(ParentFragmentManager, nameof(MetadataEditTrackDialogFragment));
                dialog.SetTargetFragment(this, REQUEST_CODE);
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }

        private void AdapterOnStartDrag(object sender, RecyclerView.ViewHolder viewHolder)
        {
            try
            {
                itemTouchHelper.StartDrag(viewHolder);
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }

        private void ItemTouchOnMove(RecyclerView rv, RecyclerView.ViewHolder viewHolder, RecyclerView.ViewHolder target)
        {
            try
            {
                // The list no longer follows any of the sort options.
                currentTrackSort = -1;
                int fromPosition = viewHolder.BindingAdapterPosition;
                int toPosition = target.BindingAdapterPosition;
                // Adjacent swaps shift every item in between by one place. For example, moving
                // from 1 to 4 swaps (1,2), (2,3) and (3,4), so the dragged item lands at 4 and the
                // old items at 2 to 4 move up to 1 to 3. This matches what NotifyItemMoved tells
                // the view.
                if (fromPosition < toPosition)
                {
                    for (int i = fromPosition; i < toPosition; i++)
                        DataUtils.Swap(adapter.Items, i, i + 1);
                }
                else
                {
                    for (int i = fromPosition; i > toPosition; i--)
                        DataUtils.Swap(adapter.Items, i, i - 1);
                }

                adapter.NotifyItemMoved(fromPosition, toPosition);
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }

        public void ShowSortOptions()
        {
            sortDialog = new AlertDialog.Builder(Activity)
                .SetTitle(Resource.String.sort)
                .SetSingleChoiceItems(sortOptions, currentTrackSort, SortDialogResultHandler)
                .Create();
            sortDialog.Show();
        }

        private void SortDialogResultHandler(object sender, DialogClickEventArgs args)
        {
            try
            {
                // A single-choice list does not close itself, so it is dismissed as soon as an
                // option is picked.
                sortDialog?.Dismiss();
                sortDialog = null;
                currentTrackSort = args.Which;
                // Index 0 is Order(), 1 is a natural sort by Uri, and 2 is a natural sort by
                // Title, then by Uri. Any other index leaves the items as they are but still
                // refreshes the list.
                if (currentTrackSort == 0) adapter.Items = Holder.Audiobook.Files.Order().ToList();
                else if (currentTrackSort == 1) adapter.Items = Holder.Audiobook.Files.NaturalOrderBy(f => f.Uri).ToList();
                else if (currentTrackSort == 2) adapter.Items = Holder.Audiobook.Files.NaturalOrderBy(f => f.Title).NaturalThenBy(f => f.Uri).ToList();
                adapter.NotifyDataSetChanged();
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }

        public void OnSaveChanges(AudiobookFile audiobookFile)
        {
            try
            {
                // Finds the edited file's place in the current display order so only that row is
                // rebound.
                var position = adapter.Items.IndexOf(audiobookFile);
                adapter.NotifyItemChanged(position);
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }

        public void Save()
        {
            // Tracks are numbered by their place in the list on screen. For example, five items
            // become tracks 1 to 5, each with Tracks set to 5, and disc numbers are cleared to 0.
            var list = adapter.Items.ToList();
            for (int i = 0; i < list.Count; i++)
            {
                var item = list[i];
                item.Disc = 0;
                item.Discs = 0;
                item.Track = i+1;
                item.Tracks = list.Count;
            }
        }
    }
}
