/*
 * Presents the premium features layout inside an alert dialog and raises Buy when its buy button
 * is tapped. The button's click handler is attached when the dialog is built in OnCreateDialog and
 * detached in OnDestroy.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Widget;
using AndroidX.AppCompat.App;
using AlertDialog = AndroidX.AppCompat.App.AlertDialog;
using Resource = Babel.Android.Resource;

namespace Babel.Android.Views.Dialogs
{
    public class PremiumFeaturesDialog : BaseDialogFragment
    {
        private Button buy;
        
        public event EventHandler? Buy;

        public override Dialog OnCreateDialog(Bundle? savedInstanceState)
        {
            var view = Activity!.LayoutInflater.Inflate(Resource.Layout.premium_features_dialog_layout, null)!;
            
            // The button is kept in a field so OnDestroy can unhook the same handler.
            buy = view.FindViewById<Button>(Resource.Id.button_buy)!;
            
            buy.Click += BuyOnClick;
            
            return new AlertDialog.Builder(Activity!)
                .SetTitle(Resource.String.premium_features_title)
                .SetView(view)
                .Create();
        }

        public override void OnDestroy()
        {
            buy.Click -= BuyOnClick;
            base.OnDestroy();
        }

        private void BuyOnClick(object? sender, EventArgs args)
        {
            try
            {
                // There is no catch: a subscriber's exception still propagates, but the finally
                // block dismisses the dialog first.
                Buy?.Invoke(sender, EventArgs.Empty);
            }
            finally
            {
                Dismiss();
            }
        }
    }
}
