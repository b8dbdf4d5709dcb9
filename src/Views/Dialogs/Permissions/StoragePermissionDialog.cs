/*
 * Storage variant of the permission dialog. It shows the storage message with the "never ask
 * again" option hidden. Once permission is granted it may follow up with the all-files access
 * dialog, and the static helper makes that follow-up reachable from elsewhere too.
 */
using System;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AndroidX.Activity.Result;
using AndroidX.Activity.Result.Contract.ActivityResultContracts;
using AndroidX.AppCompat.Widget;
using AndroidX.Core.App;
using AndroidX.Core.Content;
using AndroidX.Fragment.App;
using Babel.Android.Utils.Permissions;
using Microsoft.AppCenter.Crashes;

namespace Babel.Android.Views.Dialogs.Permissions
{
    public class StoragePermissionDialog : RequestPermissionDialog
    {
        protected override string[] PermissionsRequired => PermissionExtensions.StoragePermissions;

        protected override void OnViewCreated(View view)
        {
            Message.Text = GetString(Resource.String.permission_storage);
            NeverAskAgain.Visibility = ViewStates.Gone;
            PositiveButton.SetText(Resource.String.common_give_permission);
        }

        protected override void OnGranted()
        {
            // ParentFragmentManager throws when the fragment is not attached, so the follow-up is
            // skipped in that case.
            if (IsAdded)
            {
                ShowAllFilesPermissionDialog(ParentFragmentManager);
            }
        }

        public static void ShowAllFilesPermissionDialog(FragmentManager fragmentManager)
        {
            // The all-files dialog appears only if the user has not opted out and
            // PermissionExtensions reports that the prompt applies.
            if (!App.PreferencesManager.DoNotAskAllFilesPermission && PermissionExtensions.AskAllFilesPermission)
            {
                AllFilesAccessPermissionDialog.Show(fragmentManager);
            }
        }
    }
}
