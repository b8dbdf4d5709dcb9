/*
 * Receives sleep classification updates from Google Play Services activity recognition and
 * re-raises them as a C# event. The constructor builds one receiver, an intent filter and one
 * mutable broadcast PendingIntent, all on the receiver's action string. Prepare registers the
 * receiver, Start asks Play Services to deliver sleep updates to that PendingIntent, Stop
 * withdraws them, and Destroy unregisters the receiver. Prepare must run before any update can
 * reach subscribers, and Destroy undoes it. Start and Stop return early without the activity
 * recognition permission, and the outcome of each request is only logged and sent to analytics.
 */
using System;
using System.Collections.Generic;
using Android;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Gms.Location;
using Android.Gms.Tasks;
using Android.OS;
using AndroidX.Core.App;
using AndroidX.Core.Content;
using Microsoft.AppCenter.Analytics;
using NLog;

namespace Babel.Android.Utils.Tracking
{
    public class ActivityRecognitionManager
    {
        /// <summary>
        /// Default request code for RequestPermissions; the activity's permission result callback
        /// receives this value back.
        /// </summary>
        public const int REQUEST_CODE_PERMISSIONS = 4001;
        /// <summary>
        /// Set as soon as Start passes the permission check, before the Play Services task
        /// finishes, so true does not mean the request succeeded.
        /// </summary>
        public bool IsStarted { get; private set; }

        static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Created once and reused; Prepare and Destroy register and unregister this same instance.
        /// </summary>
        readonly SleepReceiver sleepReceiver;
        /// <summary>
        /// Start and Stop pass this same PendingIntent, so the removal in Stop targets the request
        /// made in Start.
        /// </summary>
        readonly PendingIntent sleepPendingIntent;
        readonly ActivityRecognitionClient arClient;
        readonly IntentFilter intentFilter;
        
        public event EventHandler<SleepClassificationEvent> SleepClassification;
        
        public ActivityRecognitionManager()
        {
            sleepReceiver = new SleepReceiver();
            intentFilter = new IntentFilter(SleepReceiver.SLEEP_RECEIVER_ACTION);
            arClient = ActivityRecognition.GetClient(Application.Context);
            // Play Services fills the sleep events into this intent, so it has to be mutable.
            sleepPendingIntent = PendingIntent.GetBroadcast(Application.Context, 0,
                new Intent(SleepReceiver.SLEEP_RECEIVER_ACTION),
                PendingIntentFlags.Mutable |
                PendingIntentFlags.UpdateCurrent);
        }

        public void Prepare()
        {
            // Subscribing happens before registering, so any broadcast delivered after
            // registration is already forwarded. Calling Prepare twice would subscribe twice and
            // forward each event twice.
            sleepReceiver.SleepClassification += SleepReceiverOnSleepClassification;
            Application.Context.RegisterReceiver(sleepReceiver, intentFilter);
        }

        public void Start()
        {
            // Returning here leaves IsStarted unchanged, so callers can retry Start later.
            if (!HasPermissions())
            {
                Logger.Debug("[Start] Permissions not granted.");
                return;
            }

            IsStarted = true;

            // The request completes asynchronously; the listener below only records the outcome
            // and does not change IsStarted.
            var task = arClient.RequestSleepSegmentUpdates(sleepPendingIntent, SleepSegmentRequest.DefaultSleepSegmentRequest);
            var listener = new ActivityRecognitionTaskListener
            {
                Tag = "[RequestSleepSegmentUpdates]"
            };
            // One listener handles all four outcomes, so a successful request logs both OnSuccess
            // and OnComplete.
            task.AddOnCanceledListener(listener);
            task.AddOnCompleteListener(listener);
            task.AddOnFailureListener(listener);
            task.AddOnSuccessListener(listener);
        }

        public void Stop()
        {
            if (!HasPermissions())
            {
                Logger.Debug("[Stop] Permissions not granted.");
                return;
            }
            
            // Cleared before the removal task completes, in the same way Start sets it.
            IsStarted = false;

            var task = arClient.RemoveSleepSegmentUpdates(sleepPendingIntent);
            var listener = new ActivityRecognitionTaskListener
            {
                Tag = "[RemoveSleepSegmentUpdates]"
            };
            task.AddOnCanceledListener(listener);
            task.AddOnCompleteListener(listener);
            task.AddOnFailureListener(listener);
            task.AddOnSuccessListener(listener);
        }

        public void Destroy()
        {
            // Unsubscribes before unregistering so no further event is forwarded through this
            // manager.
            sleepReceiver.SleepClassification -= SleepReceiverOnSleepClassification;
            Application.Context.UnregisterReceiver(sleepReceiver);
        }

        /// <summary>
        /// Passes on the receiver's sender, so subscribers see the SleepReceiver as sender, not
        /// this manager.
        /// </summary>
        void SleepReceiverOnSleepClassification(object sender, SleepClassificationEvent classificationEvent)
        {
            SleepClassification?.Invoke(sender, classificationEvent);
        }
        
        /// <summary>
        /// Below Android Q the activity recognition permission is not a runtime permission, so this
        /// reports true; from Q on it checks the actual grant.
        /// </summary>
        public static bool HasPermissions()
        {
            return Build.VERSION.SdkInt < BuildVersionCodes.Q ||
                   ContextCompat.CheckSelfPermission(Application.Context,
                       Manifest.Permission.ActivityRecognition) == Permission.Granted;
        }

        /// <summary>
        /// The result arrives in the activity's permission result callback with requestCode.
        /// </summary>
        public static void RequestPermissions(Activity activity, int requestCode = REQUEST_CODE_PERMISSIONS)
        {
            ActivityCompat.RequestPermissions(activity, new[] {Manifest.Permission.ActivityRecognition},
                requestCode);
        }

        /// <summary>
        /// Returns the negation of the platform's rationale flag, which the platform reports as
        /// false both for a permission never requested and for one the user has blocked from
        /// further prompts.
        /// </summary>
        public static bool IsNeverAskAgainSet(Activity activity)
        {
            return !ActivityCompat.ShouldShowRequestPermissionRationale(activity,
                Manifest.Permission.ActivityRecognition);
        }
    }

    /// <summary>
    /// Records each outcome of a Play Services task in the log and as an analytics event keyed by
    /// Tag; Tag is its only state.
    /// </summary>
    public class ActivityRecognitionTaskListener : Java.Lang.Object, IOnSuccessListener, IOnFailureListener, IOnCanceledListener, IOnCompleteListener
    {
        static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        public string Tag { get; set; }

        public void OnSuccess(Java.Lang.Object result)
        {
            Logger.Debug($"{Tag} OnSuccess: {result}");
            // The property maps Tag to the outcome name, so one request yields a separate
            // analytics event for each callback that fires.
            Analytics.TrackEvent("ActivityRecognitionTaskListener", new Dictionary<string, string>
            {
                {Tag, "OnSuccess"}
            });
        }

        public void OnFailure(Java.Lang.Exception e)
        {
            Logger.Debug($"{Tag} OnFailure: {e}");
            // A failure is logged twice: once at debug level with the tag, once at error level
            // with the exception.
            Logger.Error(e);
            Analytics.TrackEvent("ActivityRecognitionTaskListener", new Dictionary<string, string>
            {
                {Tag, "OnFailure"}
            });
        }

        public void OnCanceled()
        {
            Logger.Debug($"{Tag} OnCanceled");
            Analytics.TrackEvent("ActivityRecognitionTaskListener", new Dictionary<string, string>
            {
                {Tag, "OnCanceled"}
            });
        }

        public void OnComplete(global::Android.Gms.Tasks.Task task)
        {
            Logger.Debug($"{Tag} OnComplete {task}");
            Analytics.TrackEvent("ActivityRecognitionTaskListener", new Dictionary<string, string>
            {
                {Tag, "OnComplete"}
            });
        }
    }
}
