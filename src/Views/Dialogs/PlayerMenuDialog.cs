/*
 * Shows a small menu of three items and reports which one was tapped by its view id. OnViewCreated
 * attaches one shared click handler to each item, and OnDestroyView detaches it from the same
 * three views, so the handlers live only as long as the view.
 */
using System;
using Android.OS;
using Android.Views;

namespace Babel.Android.Views.Dialogs
{
    public class PlayerMenuDialog : BaseDialogFragment
    {
        private View equalizer;
        private View addBookmark;
        private View tips;
        
        public event EventHandler<int>? ItemSelected;
        
        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            // The layout is inflated without the container as its parent.
            return Activity!.LayoutInflater.Inflate(Resource.Layout.audiobook_player_dialog_more_menu_layout, null);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);

            equalizer = view.FindViewById(Resource.Id.menu_equalizer);
            addBookmark = view.FindViewById(Resource.Id.menu_add_bookmark);
            tips = view.FindViewById(Resource.Id.menu_tips);
            
            equalizer!.Click += ItemOnClick;
            addBookmark!.Click += ItemOnClick;
            tips!.Click += ItemOnClick;
        }

        public override void OnDestroyView()
        {
            equalizer!.Click -= ItemOnClick;
            addBookmark!.Click -= ItemOnClick;
            tips!.Click -= ItemOnClick;
            
            base.OnDestroyView();
        }

        private void ItemOnClick(object sender, EventArgs e)
        {
            // The dialog closes first; ItemSelected then carries the clicked view's Id, one of the
            // three menu ids, for the subscriber to branch on.
            Dismiss();
            
            ItemSelected?.Invoke(sender, ((View)sender!).Id);
        }
    }
}
