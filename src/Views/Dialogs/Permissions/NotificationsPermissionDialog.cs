/*
 * Asks for the notification-posting permission through the shared permission dialog and keeps the
 * user's "never ask again" choice in preferences. The checkbox is loaded from the stored flag when
 * the view is built and written back whenever the dialog is dismissed.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Microsoft.AppCenter.Crashes;
using AndroidX.AppCompat.Widget;
using AndroidX.Fragment.App;

namespace Babel.Android.Views.Dialogs.Permissions
{
    public class NotificationsPermissionDialog : RequestPermissionDialog
    {
        protected override string[] PermissionsRequired => new[] { "android.permission.POST_NOTIFICATIONS" };

        public override void OnDismiss(IDialogInterface dialog)
        {
            base.OnDismiss(dialog);
            // This is saved on any dismissal, so unticking the box later clears the stored flag
            // again.
            App.PreferencesManager.DoNotAskPostNotificationsPermission = NeverAskAgain.Checked;
        }

        protected override void OnViewCreated(View view)
        {
            Message.Text = GetString(Resource.String.permission_notifications);
            NeverAskAgain.SetText(Resource.String.common_ask_again_never);
            NeverAskAgain.Checked = App.PreferencesManager.DoNotAskPostNotificationsPermission;
            PositiveButton.SetText(Resource.String.common_give_permission);
        }
    }
}
