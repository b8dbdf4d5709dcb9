/*
 * Shows a bottom sheet from a layout resource and treats the listed child views as menu items,
 * hiding the ones marked hidden. Clicking any item dismisses the sheet and then raises Click, with
 * the clicked view as sender. The layout ID, item IDs and hidden list are saved in
 * OnSaveInstanceState and restored in OnCreate, so a sheet recreated through the parameterless
 * constructor keeps its setup. SetVisible only edits the hidden list, which takes effect the next
 * time OnCreateView runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.OS;
using Android.Views;
using Babel.Android.Utils;
using NLog;

namespace Babel.Android.Views.Dialogs {
    public class MenuBottomSheet : BaseBottomSheetDialogFragment {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public event EventHandler Click;

        public int ViewId { get; protected set; }
        public int[] ItemIds { get; protected set; }

        private List<int> hidden = new List<int>();

        public MenuBottomSheet() { }

        public MenuBottomSheet(int viewId, params int[] itemIds) {
            ViewId = viewId;
            ItemIds = itemIds;
        }

        public override void OnCreate(Bundle savedInstanceState) {
            base.OnCreate(savedInstanceState);
            // On first creation there is no saved state, so the values passed to the constructor
            // are kept.
            if (savedInstanceState == null)
                return;

            ViewId = savedInstanceState.GetInt(nameof(ViewId));
            ItemIds = savedInstanceState.GetIntArray(nameof(ItemIds));
            // If no hidden array was saved, an empty list is used so later Contains and Add calls
            // still work.
            hidden = savedInstanceState.GetIntArray(nameof(hidden))?.ToList() ?? new List<int>();
        }

        /// <summary>
        /// Any failure, such as an item ID missing from the layout, is logged and makes this return
        /// a null view.
        /// </summary>
        public override View? OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) {
            try {
                var view = inflater.Inflate(ViewId, container, false);
                foreach (var id in ItemIds) {
                    var viewById = view!.FindViewById(id);
                    viewById!.Click += OnClick;
                    // Gone is used rather than Invisible, so a hidden item takes up no space.
                    viewById.Visibility = hidden.Contains(id) ? ViewStates.Gone : ViewStates.Visible;
                }

                return view;
            }
            catch (Exception e) {
                Logger.Error(e);
                return null;
            }
        }

        public override void OnSaveInstanceState(Bundle outState) {
            base.OnSaveInstanceState(outState);
            outState.PutInt(nameof(ViewId), ViewId);
            outState.PutIntArray(nameof(ItemIds), ItemIds);
            outState.PutIntArray(nameof(hidden), hidden.ToArray());
        }

        /// <summary>
        /// Each ID appears in the hidden list at most once, and showing an ID that is not hidden
        /// does nothing.
        /// </summary>
        public void SetVisible(int id, bool visible) {
            if (visible) {
                hidden.Remove(id);
                return;
            }

            if (!hidden.Contains(id))
                hidden.Add(id);
        }

        private void OnClick(object sender, EventArgs eventArgs) {
            Dismiss();
            Click?.Invoke(sender, eventArgs);
        }
    }
}
