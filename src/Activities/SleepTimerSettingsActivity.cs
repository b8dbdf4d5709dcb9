/*
 * Runs the sleep timer settings screen, which edits two preferences: a shake-to-continue switch
 * and a timer mode picked from a three-item dialog. Each change is written straight to
 * App.PreferencesManager and tracked with App Center Analytics. Choosing sleep tracking is gated:
 * Play Services must be available, and the activity-recognition permission must already be held or
 * be granted through a request. Only when those pass does OnTimerModeSelected(SleepTimerMode)
 * store the mode, refresh the labels and broadcast PlayerReceiver.RESTART. If the permission is
 * denied with never-ask-again set, a dialog offers the app's system settings page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Gms.Common;
using Android.Net;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;
using AndroidX.AppCompat.Widget;
using Babel.Android.Utils;
using Babel.Android.Utils.Playback;
using Babel.Android.Utils.Tracking;
using Babel.Android.Services.Receivers;
using Microsoft.AppCenter.Analytics;
using NLog;

namespace Babel.Android.Activities
{
    [Activity(Theme = "@style/BabelAppTheme", LaunchMode = LaunchMode.SingleTop)]
    public class SleepTimerSettingsActivity : BaseAppCompatActivity
    {
        /// <summary>
        /// Passed to the Play Services error dialog; this class has no handler for a result
        /// carrying this code.
        /// </summary>
        public const int PLAY_SERVICES_RESOLUTION_REQUEST = 1037;

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private AndroidX.AppCompat.Widget.Toolbar toolbar;
        private SwitchCompat shakeToContinue;
        private View shakeToContinueContainer;
        private View timerModeContainer;
        private TextView timerMode;
        private TextView timerModeDescription;
        /// <summary>
        /// Both arrays are indexed by the integer value of SleepTimerMode, so their order (ad,
        /// time, tracking) must match the enum's numbering for the labels and the dialog's checked
        /// item to line up.
        /// </summary>
        private string[] timerModeStrings;
        private string[] timerModeDescriptionStrings;
        private AndroidX.AppCompat.App.AlertDialog timerModeDialog;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.SleepTimerSettingsActivity);

            toolbar = FindViewById<AndroidX.AppCompat.Widget.Toolbar>(Resource.Id.toolbar);
            SetSupportActionBar(toolbar);

            SupportActionBar.SetHomeAsUpIndicator(Resource.Drawable.ic_arrow_back_white_24px);
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);
            SupportActionBar.SetHomeButtonEnabled(true);
            SupportActionBar.SetTitle(Resource.String.txt_sleep_timer_settings);

            shakeToContinue = FindViewById<SwitchCompat>(Resource.Id.shake_to_continue);
            // Checked is set before CheckedChange is subscribed, so loading the stored value does
            // not write it back or send an analytics event.
            shakeToContinue.Checked = App.PreferencesManager.ShakeToContinue;
            shakeToContinueContainer = FindViewById<View>(Resource.Id.shake_to_continue_container);
            shakeToContinue.CheckedChange += ShakeToContinueOnCheckedChange;
            // Tapping anywhere on the row calls Toggle, which raises CheckedChange, so the
            // preference is still saved through the one handler.
            shakeToContinueContainer.Click += ShakeToContinueContainerOnClick;

            timerMode = FindViewById<TextView>(Resource.Id.timer_mode);
            timerModeDescription = FindViewById<TextView>(Resource.Id.timer_mode_description);
            timerModeContainer = FindViewById(Resource.Id.timer_mode_container);
            timerModeContainer.Click += TimerModeContainerOnClick;
            timerModeStrings = new string[] { GetString(Resource.String.txt_sleep_timer_mode_ad), GetString(Resource.String.txt_sleep_timer_mode_time), GetString(Resource.String.txt_sleep_timer_tracking_mode) };
            timerModeDescriptionStrings = new string[] { GetString(Resource.String.txt_sleep_timer_mode_ad_description), GetString(Resource.String.txt_sleep_timer_mode_time_description), GetString(Resource.String.txt_sleep_timer_tracking_mode_description) };

            // Shows the stored mode's label and description before the user opens the dialog.
            UpdateTimerModeViews();
        }

        protected override void OnDestroy()
        {
            shakeToContinue.CheckedChange -= ShakeToContinueOnCheckedChange;
            shakeToContinueContainer.Click -= ShakeToContinueContainerOnClick;
            timerModeContainer.Click -= TimerModeContainerOnClick;

            base.OnDestroy();
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
            // Results for other request codes are ignored.
            if (requestCode == ActivityRecognitionManager.REQUEST_CODE_PERMISSIONS)
            {
                // An interrupted request delivers no results, which grants nothing.
                if (grantResults.Length > 0 && grantResults.All(p => p == Permission.Granted))
                {
                    // Play Services were already checked before the request was made, so the
                    // tracking mode is applied directly.
                    OnTimerModeSelected(SleepTimerMode.SleepTracking);
                }
                else
                {
                    // If the user can still be asked again, a denial just leaves the previous mode
                    // in place.
                    if (ActivityRecognitionManager.IsNeverAskAgainSet(this))
                    {
                        // Points at this app's details page in system Settings, where the
                        // permission can be granted by hand; nothing applies the mode on return,
                        // so the user must pick it again.
                        var settingsIntent = new Intent(global::Android.Provider.Settings.ActionApplicationDetailsSettings, global::Android.Net.Uri.FromParts("package", PackageName, null));

                        new AndroidX.AppCompat.App.AlertDialog.Builder(this)
                            .SetMessage(Resource.String.txt_allow_activity_recognition_permission)
                            .SetPositiveButton(Resource.String.txt_allow, (sender, args) =>
                            {
                                StartActivity(settingsIntent);
                            })
                            .SetNegativeButton(Resource.String.txt_cancel, (sender, args) => { })
                            .Create()
                            .Show();
                    }
                }
            }
        }

        private void ShakeToContinueOnCheckedChange(object sender, CompoundButton.CheckedChangeEventArgs args)
        {
            App.PreferencesManager.ShakeToContinue = args.IsChecked;

            Analytics.TrackEvent(nameof(SleepTimerSettingsActivity), new Dictionary<string, string> {
                { "ShakeToContinue", $"{args.IsChecked}" }
            });
            
        }

        private void ShakeToContinueContainerOnClick(object sender, EventArgs e)
        {
            shakeToContinue.Toggle();
        }

        private void TimerModeContainerOnClick(object sender, EventArgs args)
        {
            // A new dialog is built on every tap. The preselected item is the current mode's
            // index, and tapping an item calls the DialogClickEventArgs overload of
            // OnTimerModeSelected.
            timerModeDialog = new AndroidX.AppCompat.App.AlertDialog.Builder(this)
                .SetTitle(Resource.String.txt_sleep_timer_mode)
                .SetSingleChoiceItems(timerModeStrings, (int)App.PreferencesManager.SleepTimerMode, (OnTimerModeSelected))
                .Create();
            timerModeDialog?.Show();
        }

        private void OnTimerModeSelected(object sender, DialogClickEventArgs args)
        {
            // A single-choice dialog stays open after a selection, so it is dismissed here and the
            // field cleared.
            timerModeDialog?.Dismiss();
            timerModeDialog = null;

            // Which is the tapped item's position, so picking the third entry gives the enum value
            // 2; this relies on the arrays matching the enum order.
            var timerMode = (SleepTimerMode)args.Which;

            if (timerMode == SleepTimerMode.SleepTracking)
            {
                if (CheckPlayServices(this))
                {
                    if (ActivityRecognitionManager.HasPermissions())
                    {
                        OnTimerModeSelected(timerMode);
                    }
                    else
                    {
                        ActivityRecognitionManager.RequestPermissions(this, ActivityRecognitionManager.REQUEST_CODE_PERMISSIONS);
                    }
                }
                else
                {
                    // The selection is dropped and the stored mode stays as it was;
                    // CheckPlayServices has already shown a dialog or toast.
                    Logger.Debug("Google Play Services NOT Available");
                }
            }
            else
            {
                OnTimerModeSelected(timerMode);
            }
        }

        /// <summary>
        /// Every mode change ends here, whether from the dialog or after a permission grant.
        /// </summary>
        private void OnTimerModeSelected(SleepTimerMode mode)
        {
            try
            {
                App.PreferencesManager.SleepTimerMode = mode;
                UpdateTimerModeViews();
                // Sent after the preference and the views are updated, so whatever handles RESTART
                // sees the new mode.
                SendBroadcast(new Intent(PlayerReceiver.RESTART));

                Analytics.TrackEvent(nameof(SleepTimerSettingsActivity), new Dictionary<string, string> {
                    { "TimerMode", $"{App.PreferencesManager.SleepTimerMode}" }
                });
            }
            catch (Exception exc)
            {
                // Errors are only logged; any steps that already ran, such as saving the
                // preference, stay in effect.
                Logger.Error(exc);
            }
        }

        /// <summary>
        /// Returns true only when the status is Success. Otherwise it shows the library's
        /// resolution dialog for user-resolvable errors, or a toast for other errors, and returns
        /// false. An exception also gives false.
        /// </summary>
        private static bool CheckPlayServices(Activity activity)
        {
            try
            {
                var googleApiAvailability = GoogleApiAvailability.Instance;

                var status = googleApiAvailability.IsGooglePlayServicesAvailable(activity);

                // The raw status is tracked on every call, before any branch is taken.
                Analytics.TrackEvent(nameof(SleepTimerSettingsActivity), new Dictionary<string, string> {
                    { nameof(googleApiAvailability.IsGooglePlayServicesAvailable), $"{status}" }
                });

                if (status == ConnectionResult.Success)
                {
                    return true;
                }
                
                if (googleApiAvailability.IsUserResolvableError(status))
                {
                    // Any outcome of this dialog is not fed back into mode selection, so the user
                    // has to choose sleep tracking again afterwards.
                    googleApiAvailability.GetErrorDialog(activity, status, PLAY_SERVICES_RESOLUTION_REQUEST).Show();
                }
                else
                {
                    DataUtils.ShowToast(activity, activity.GetString(Resource.String.txt_play_services_not_available) + " " + activity.GetString(Resource.String.txt_retry_later), ToastLength.Short);
                }

                return false;
            }
            catch (Exception exc)
            {
                Logger.Error(exc);
                return false;
            }
        }

        private void UpdateTimerModeViews()
        {
            // A stored mode outside 0 to 2 would throw IndexOutOfRangeException on the array
            // lookups below.
            var index = (int)App.PreferencesManager.SleepTimerMode;
            timerMode.Text = timerModeStrings[index];
            timerModeDescription.Text = timerModeDescriptionStrings[index];
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            // The toolbar's Up arrow closes this screen; the base handler is still called
            // afterwards.
            if (item.ItemId == global::Android.Resource.Id.Home)
            {
                Finish();
            }

            return base.OnOptionsItemSelected(item);
        }
    }
}
