/*
 * Shows a notice alert whose title is a caller-chosen string resource, with a body about premium
 * features and a close button. The static Show stores that resource id in the fragment's
 * Arguments, which OnCreateDialog reads back when building the alert.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using AndroidX.AppCompat.App;
using AndroidX.Fragment.App;
using AlertDialog = AndroidX.AppCompat.App.AlertDialog;
using FragmentManager = AndroidX.Fragment.App.FragmentManager;
using Resource = Babel.Android.Resource;

namespace Babel.Android.Views.Dialogs
{
    public class PremiumFeaturesNoticeDialog : BaseDialogFragment
    {
        private const string TAG = nameof(PremiumFeaturesNoticeDialog);
        private const string FEATURE_NAME_RESOURCE = "FEATURE_NAME_RESOURCE";
        
        public override Dialog OnCreateDialog(Bundle? savedInstanceState)
        {
            return new AlertDialog.Builder(Activity!)
                .SetTitle(Arguments?.GetInt(FEATURE_NAME_RESOURCE) ?? Resource.String.premium_features_title)
                .SetMessage(Resource.String.premium_features_notice)
                .SetPositiveButton(Resource.String.close, (object? sender, DialogClickEventArgs args) => {})
                .Create();
        }

        public static void Show(int nameResource, FragmentManager fragmentManager)
        {
            // A fragment already registered under TAG means a notice is showing, so a second call
            // does nothing.
            if (fragmentManager.FindFragmentByTag(TAG) != null)
                return;

            var arguments = new Bundle();
            arguments.PutInt(FEATURE_NAME_RESOURCE, nameResource);
            
            var instance = new PremiumFeaturesNoticeDialog
            {
                Arguments = arguments
            };
            
            instance.Show(fragmentManager, TAG);
        }
    }
}
