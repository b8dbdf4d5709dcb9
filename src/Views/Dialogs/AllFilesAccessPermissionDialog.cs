/*
 * Asks the user, on Android 11 and later, to grant all-files access, and opens the system settings
 * page for this app when the positive button is pressed. The "never ask again" checkbox starts
 * from the stored preference and is written back each time the dialog is dismissed. Allow, cancel
 * and dismiss each send an analytics event. The static Show is the entry point, and it does
 * nothing on older platform versions.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;
using AndroidX.AppCompat.Widget;
using AndroidX.Fragment.App;
using Babel.Android.Utils;
using Microsoft.AppCenter.Analytics;
using System;
using System.Collections.Generic;
using Dialog = Android.App.Dialog;
using FragmentManager = AndroidX.Fragment.App.FragmentManager;
using Uri = Android.Net.Uri;

namespace Babel.Android.Views.Dialogs
{
    public class AllFilesAccessPermissionDialog : BaseDialogFragment
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        private AppCompatCheckBox neverAskAgainCheckBox;

        public override Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            LayoutInflater inflater = Activity.LayoutInflater;
            View view = inflater.Inflate(Resource.Layout.dialog_all_files_access_permission, null);
            neverAskAgainCheckBox = view.FindViewById<AppCompatCheckBox>(Resource.Id.neverAskAgainCheckBox);
            neverAskAgainCheckBox.Text = GetString(Resource.String.d_all_files_access_permission_not_ask_again);
            // Starts the checkbox from the saved preference, so reopening the dialog shows the
            // user's earlier choice.
            neverAskAgainCheckBox.Checked = App.PreferencesManager.DoNotAskAllFilesPermission;

            TextView message = view.FindViewById<TextView>(Resource.Id.message);
            message.Text = GetString(Resource.String.d_all_files_access_permission_message);
            message.Visibility = ViewStates.Visible;

            return new AndroidX.AppCompat.App.AlertDialog.Builder(Activity)
                .SetTitle(Resource.String.d_all_files_access_permission_title)
                .SetView(view)
                .SetPositiveButton(Resource.String.d_all_files_access_permission_allow, PositiveButtonHandler)
                .Create();
        }

        private void PositiveButtonHandler(object sender, DialogClickEventArgs args)
        {
            try
            {
                // The "package" URI points the settings screen at this app's own entry. If no
                // activity handles the intent, the exception is caught below, so the Allow event
                // is tracked only after the screen has actually started.
                Activity.StartActivity(new Intent("android.settings.MANAGE_APP_ALL_FILES_ACCESS_PERMISSION", Uri.FromParts("package", Activity.PackageName, null)));
                Analytics.TrackEvent(nameof(AllFilesAccessPermissionDialog), new Dictionary<string, string>
                {
                    { "Action", "Allow" }
                });
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                // Context is null once the fragment has detached, and in that case no toast is
                // shown.
                Context?.ShowDefaultErrorToast();
            }
        }

        public override void OnCancel(IDialogInterface dialog)
        {
            base.OnCancel(dialog);
            Analytics.TrackEvent(nameof(AllFilesAccessPermissionDialog), new Dictionary<string, string>
            {
                { "Action", "Cancel" }
            });
        }

        public override void OnDismiss(IDialogInterface dialog)
        {
            base.OnDismiss(dialog);
            // Runs on every dismissal, whether the user allowed or cancelled, so the preference
            // always matches the checkbox as it was left. It depends on OnCreateDialog having
            // assigned neverAskAgainCheckBox.
            App.PreferencesManager.DoNotAskAllFilesPermission = neverAskAgainCheckBox.Checked;
            Analytics.TrackEvent(nameof(AllFilesAccessPermissionDialog), new Dictionary<string, string>
            {
                { "DoNotAskAllFilesPermission", $"{neverAskAgainCheckBox.Checked}" }
            });
        }

        public static void Show(FragmentManager fragmentManager)
        {
            // The all-files-access settings action exists only from API level R (Android 11), so
            // on earlier versions no dialog is created.
            if (Build.VERSION.SdkInt >= BuildVersionCodes.R) 
            {
                new AllFilesAccessPermissionDialog().Show(fragmentManager, nameof(AllFilesAccessPermissionDialog));
            }
        }
    }
}
