/*
 * Base for dialogs that request runtime permissions. OnCreate registers the result launcher.
 * OnCreateDialog then inflates the dialog view and binds its message, checkbox and button fields,
 * and only after that runs the subclass's OnViewCreated to fill them in. Pressing the button hands
 * the subclass's permission list to the launcher, and OnGranted and OnDenied are overridable hooks
 * for the outcome.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Microsoft.AppCenter.Crashes;
using AndroidX.Activity.Result;
using AndroidX.Activity.Result.Contract.ActivityResultContracts;
using AndroidX.AppCompat.Widget;
using AndroidX.Core.App;
using AndroidX.Core.Content;
using NLog;

namespace Babel.Android.Views.Dialogs.Permissions
{
    public abstract partial class RequestPermissionDialog : BaseDialogFragment, IActivityResultCallback
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        protected TextView Message;
        protected AppCompatCheckBox NeverAskAgain;
        protected Button PositiveButton;
        protected ActivityResultLauncher Launcher;

        protected abstract string[] PermissionsRequired { get; }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // Registration must happen here, before the fragment starts, because the AndroidX
            // result API rejects later registration. This instance receives the result callback.
            Launcher = RegisterForActivityResult(new RequestMultiplePermissions(), this);
        }

        public override Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            // The view is inflated with no parent, because the AlertDialog built below becomes its
            // container.
            var view = Activity.LayoutInflater.Inflate(Resource.Layout.fragment_permission_request, null);

            Message = view.FindViewById<TextView>(Resource.Id.permission_request_message);
            NeverAskAgain = view.FindViewById<AppCompatCheckBox>(Resource.Id.permission_never_ask_again);
            PositiveButton = view.FindViewById<Button>(Resource.Id.permission_give);

            PositiveButton.Click += PositiveButtonOnClick;

            OnViewCreated(view);

            return new AlertDialog.Builder(Activity).SetView(view).Create();
        }

        protected abstract void OnViewCreated(View view);

        public override void OnDestroyView()
        {
            PositiveButton.Click -= PositiveButtonOnClick;
            base.OnDestroyView();
        }
        
        private void PositiveButtonOnClick(object sender, EventArgs args)
        {
            try
            {
                // A failed launch is only logged, and the dialog stays open.
                Launcher.Launch(PermissionsRequired);
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }

        protected void OpenAppSettings()
        {
            // Opens the system app-details settings page for this app's own package.
            StartActivity(new Intent(
                global::Android.Provider.Settings.ActionApplicationDetailsSettings,
                global::Android.Net.Uri.FromParts("package", Application.Context.PackageName, null)));
        }

        protected virtual void OnGranted()
        {
        }

        protected virtual void OnDenied(bool permanentlyDenied)
        {
            // By default only a permanent denial leads anywhere: the user is sent to the settings
            // page, while an ordinary denial does nothing.
            if (permanentlyDenied)
            {
                OpenAppSettings();
            }
        }
    }
}
