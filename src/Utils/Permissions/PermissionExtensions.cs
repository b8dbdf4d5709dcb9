/*
 * Decides whether the app may use storage and post notifications, and shows a permission dialog
 * when it may not. Storage counts as granted when the app holds all-files access (Android R and
 * later) or when every entry in StoragePermissions is granted. The Fragment overload of
 * CheckStoragePermissions forwards to the activity overload, which shows StoragePermissionDialog
 * only when asked to. Each dialog is looked up by tag before it is shown, so repeated calls do not
 * stack copies on the same fragment manager.
 */
using System.Collections.Generic;
using Android.OS;
using Android.App;
using Android.Content;
using Android.Content.PM;

using AndroidX.Core.Content;
using AndroidX.Fragment.App;

using Babel.Android.Views.Dialogs.Permissions;

namespace Babel.Android.Utils.Permissions
{
    public static class PermissionExtensions
    {
        /// <summary>
        /// Below Tiramisu the legacy read/write pair is checked, and from Tiramisu on the three
        /// media-type permissions replace it; the choice is made once, when the class is first
        /// used.
        /// </summary>
        public static readonly string[] StoragePermissions = Build.VERSION.SdkInt < BuildVersionCodes.Tiramisu ? new[]
        {
            global::Android.Manifest.Permission.ReadExternalStorage,
            global::Android.Manifest.Permission.WriteExternalStorage,
        } : new[]
        {
            global::Android.Manifest.Permission.ReadMediaAudio,
            global::Android.Manifest.Permission.ReadMediaImages,
            global::Android.Manifest.Permission.ReadMediaVideo,
        };

        /// <summary>
        /// False below R because all-files access cannot be requested there; otherwise true while
        /// the app does not yet hold it.
        /// </summary>
        public static bool AskAllFilesPermission
        {
            get
            {
                if (Build.VERSION.SdkInt < BuildVersionCodes.R)
                    return false;

                return !IsExternalStorageManager;
            }
        }

        public static bool IsExternalStorageManager
        {
            get
            {
                if (Build.VERSION.SdkInt < BuildVersionCodes.R)
                    return false;

                return Environment.IsExternalStorageManager;
            }
        }

        public static void RequestNotificationsPermissionIfNeeded(this FragmentActivity activity)
        {
            // When no runtime grant is needed or it is already given, the do-not-ask flag is
            // reset, so a later revocation makes the dialog appear again.
            if (Build.VERSION.SdkInt < BuildVersionCodes.Tiramisu || ContextCompat.CheckSelfPermission(FullApplication.Context, "android.permission.POST_NOTIFICATIONS") == Permission.Granted)
            {
                App.PreferencesManager.DoNotAskPostNotificationsPermission = false;
                return;
            }

            // While the flag is set, the dialog stays hidden even though the permission is still
            // missing.
            if (App.PreferencesManager.DoNotAskPostNotificationsPermission)
                return;

            var fragmentManager = activity.SupportFragmentManager;
            if (fragmentManager.FindFragmentByTag("NotificationsPermissionDialog") == null)
                new NotificationsPermissionDialog().Show(fragmentManager, "NotificationsPermissionDialog");
        }

        public static bool HasStoragePermissions(this Context context)
        {
            // Check for general permissions
            if (IsExternalStorageManager)
                return true;

            // Check for storage access permission
            foreach (string permission in StoragePermissions)
            {
                // The first missing permission ends the loop; one ungranted entry fails the whole
                // check.
                if (ContextCompat.CheckSelfPermission(context, permission) != Permission.Granted)
                    return false;
            }

            return true;
        }

        public static bool CheckStoragePermissions(this AndroidX.Fragment.App.Fragment fragment, bool request)
        {
            // A fragment that is not attached has no activity to check against or to host the
            // dialog, so it reports no access.
            var activity = fragment.Activity;
            if (activity == null)
                return false;

            return CheckStoragePermissions(activity, request);
        }

        public static bool CheckStoragePermissions(this FragmentActivity activity, bool request) // If request is TRUE, it will request the permissions if needed
        {
            // Check for general permissions
            if (IsExternalStorageManager)
                return true;

            // Check for storage access permission
            List<string> necessaryPermissions = new List<string>();
            // Unlike HasStoragePermissions, every missing entry is collected; e.g. below Tiramisu
            // with only read granted, the list holds write, the dialog opens when request is true,
            // and false is returned.
            foreach (string permission in StoragePermissions)
            {
                if (ContextCompat.CheckSelfPermission(activity, permission) != Permission.Granted)
                    necessaryPermissions.Add(permission);
            }

            if (request && necessaryPermissions.Count > 0)
            {
                var fragmentManager = activity.SupportFragmentManager;
                if (fragmentManager.FindFragmentByTag("StoragePermissionDialog") == null)
                    new StoragePermissionDialog().Show(fragmentManager, "StoragePermissionDialog");
            }

            return necessaryPermissions.Count == 0;
        }
    }
}
