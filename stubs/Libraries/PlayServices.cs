// Stand-in for Google Play Services (Android.Gms.Common, .Tasks, .Location bindings): services
// are always available, tasks complete at once with callbacks on the main thread, and sleep
// events come only when the host sends them (ActivityRecognition.SendSleepClassifyEvents /
// SendSleepSegmentEvents broadcast the registered PendingIntent with the events in its extras).
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Newtonsoft.Json;

namespace Android.Gms.Common
{
    public partial class ConnectionResult : Java.Lang.Object
    {
        public const int Success = 0;
        public const int ServiceMissing = 1;
    }

    public partial class GoogleApiAvailability : Java.Lang.Object
    {
        public static GoogleApiAvailability Instance { get; } = new();
        /// <summary>
        /// Always Success in this stub, whatever the device; the real GoogleApiAvailability checks
        /// whether Play Services is installed, enabled and up to date.
        /// </summary>
        public int IsGooglePlayServicesAvailable(Context context) => ConnectionResult.Success;
        /// <summary>
        /// Always false here, and GetErrorDialog below gives no dialog, whereas the real class
        /// treats errors such as ServiceMissing as resolvable and builds a dialog for them.
        /// </summary>
        public bool IsUserResolvableError(int errorCode) => false;
        public Dialog GetErrorDialog(Activity activity, int errorCode, int requestCode) => null;
    }
}

namespace Android.Gms.Tasks
{
    public partial interface IOnSuccessListener : Runtime.IJavaObject { void OnSuccess(Java.Lang.Object result); }
    public partial interface IOnFailureListener : Runtime.IJavaObject { void OnFailure(Java.Lang.Exception e); }
    public partial interface IOnCanceledListener : Runtime.IJavaObject { void OnCanceled(); }
    public partial interface IOnCompleteListener : Runtime.IJavaObject { void OnComplete(Task task); }

    public abstract partial class Task : Java.Lang.Object
    {
        public abstract bool IsComplete { get; }
        public abstract bool IsSuccessful { get; }
        public abstract bool IsCanceled { get; }
        public abstract Java.Lang.Object Result { get; }
        public abstract Java.Lang.Exception Exception { get; }
        public abstract Task AddOnSuccessListener(IOnSuccessListener listener);
        public abstract Task AddOnFailureListener(IOnFailureListener listener);
        public abstract Task AddOnCanceledListener(IOnCanceledListener listener);
        public abstract Task AddOnCompleteListener(IOnCompleteListener listener);
    }

    // A task that is already complete; listeners are called on the main thread, as Play's are.
    internal sealed class CompleteTask : Task
    {
        private readonly Handler main = new(Looper.MainLooper);
        private readonly Java.Lang.Object result;
        private readonly Java.Lang.Exception exception;

        public CompleteTask(Java.Lang.Object result, Java.Lang.Exception exception = null)
        {
            this.result = result;
            this.exception = exception;
        }

        public override bool IsComplete => true;
        public override bool IsSuccessful => exception == null;
        public override bool IsCanceled => false;
        /// <summary>
        /// A failed task throws its own exception here; the real Play Tasks result getter wraps it
        /// in a RuntimeExecutionException.
        /// </summary>
        public override Java.Lang.Object Result => exception == null ? result : throw exception;
        public override Java.Lang.Exception Exception => exception;

        private Task Post(bool when, System.Action call)
        {
            if (when) main.Post(call);
            return this;
        }

        public override Task AddOnSuccessListener(IOnSuccessListener listener) => Post(IsSuccessful, () => listener.OnSuccess(result));
        public override Task AddOnFailureListener(IOnFailureListener listener) => Post(!IsSuccessful, () => listener.OnFailure(exception));
        public override Task AddOnCanceledListener(IOnCanceledListener listener) => this;
        public override Task AddOnCompleteListener(IOnCompleteListener listener) => Post(true, () => listener.OnComplete(this));
    }
}

namespace Android.Gms.Location
{
    public static partial class ActivityRecognition
    {
        private const string ClassifyExtra = "com.google.android.location.internal.EXTRA_SLEEP_CLASSIFY_RESULT";
        private const string SegmentExtra = "com.google.android.location.internal.EXTRA_SLEEP_SEGMENT_RESULT";
        internal static readonly List<PendingIntent> SleepIntents = new();

        public static ActivityRecognitionClient GetClient(Context context) => new();

        // Host side: what the Play Services sleep API would deliver to the registered intents.
        public static int SendSleepClassifyEvents(params SleepClassifyEvent[] events) =>
            Send(ClassifyExtra, events.Select(e => new[] { e.TimestampMillis, e.Confidence, e.Motion, e.Light }));

        public static int SendSleepSegmentEvents(params SleepSegmentEvent[] events) =>
            Send(SegmentExtra, events.Select(e => new[] { e.StartTimeMillis, e.EndTimeMillis, e.Status }));

        private static int Send(string key, IEnumerable<long[]> events)
        {
            PendingIntent[] targets;
            lock (SleepIntents) targets = SleepIntents.ToArray();
            var json = JsonConvert.SerializeObject(events);
            foreach (var target in targets)
                target.Send(Application.Context, 0, new Intent().PutExtra(key, json));
            return targets.Length;
        }

        internal static bool HasClassify(Intent intent) => intent?.HasExtra(ClassifyExtra) == true;
        internal static bool HasSegment(Intent intent) => intent?.HasExtra(SegmentExtra) == true;

        internal static IList<SleepClassifyEvent> ExtractClassify(Intent intent) =>
            Extract(intent, ClassifyExtra).Select(v => new SleepClassifyEvent(v[0], (int)v[1], (int)v[2], (int)v[3])).ToList();

        internal static IList<SleepSegmentEvent> ExtractSegment(Intent intent) =>
            Extract(intent, SegmentExtra).Select(v => new SleepSegmentEvent(v[0], v[1], (int)v[2])).ToList();

        private static long[][] Extract(Intent intent, string key) =>
            intent?.HasExtra(key) == true ? JsonConvert.DeserializeObject<long[][]>(intent.GetStringExtra(key)) : new long[0][];
    }

    public partial class ActivityRecognitionClient : Java.Lang.Object
    {
        /// <summary>
        /// The request's data type is ignored and no activity-recognition permission is checked in
        /// this stub; the real client delivers only the requested kind of events and fails without
        /// the permission.
        /// </summary>
        public Tasks.Task RequestSleepSegmentUpdates(PendingIntent callbackIntent, SleepSegmentRequest request)
        {
            lock (ActivityRecognition.SleepIntents)
                if (!ActivityRecognition.SleepIntents.Contains(callbackIntent))
                    ActivityRecognition.SleepIntents.Add(callbackIntent);
            return new Tasks.CompleteTask(null);
        }

        public Tasks.Task RemoveSleepSegmentUpdates(PendingIntent callbackIntent)
        {
            lock (ActivityRecognition.SleepIntents)
                ActivityRecognition.SleepIntents.Remove(callbackIntent);
            return new Tasks.CompleteTask(null);
        }
    }

    public partial class SleepSegmentRequest : Java.Lang.Object
    {
        public const int SegmentEventsOnly = 1;
        public const int ClassifyEventsOnly = 2;
        public const int SegmentAndClassifyEvents = 0;
        public SleepSegmentRequest(int requestedDataType) { RequestedDataType = requestedDataType; }
        public int RequestedDataType { get; }
        public static SleepSegmentRequest DefaultSleepSegmentRequest => new(SegmentAndClassifyEvents);
    }

    public partial class SleepClassifyEvent : Java.Lang.Object
    {
        public SleepClassifyEvent(long timestampMillis, int confidence, int motion, int light)
        {
            TimestampMillis = timestampMillis;
            Confidence = confidence;
            Motion = motion;
            Light = light;
        }

        public long TimestampMillis { get; }
        public int Confidence { get; }
        public int Motion { get; }
        public int Light { get; }

        public static bool HasEvents(Intent intent) => ActivityRecognition.HasClassify(intent);
        public static IList<SleepClassifyEvent> ExtractEvents(Intent intent) => ActivityRecognition.ExtractClassify(intent);
    }

    public partial class SleepSegmentEvent : Java.Lang.Object
    {
        public const int StatusSuccessful = 0;
        public const int StatusMissingData = 1;
        public const int StatusNotDetected = 2;

        public SleepSegmentEvent(long startTimeMillis, long endTimeMillis, int status)
        {
            StartTimeMillis = startTimeMillis;
            EndTimeMillis = endTimeMillis;
            Status = status;
        }

        public long StartTimeMillis { get; }
        public long EndTimeMillis { get; }
        public int Status { get; }
        public long SegmentDurationMillis => EndTimeMillis - StartTimeMillis;

        public static bool HasEvents(Intent intent) => ActivityRecognition.HasSegment(intent);
        public static IList<SleepSegmentEvent> ExtractEvents(Intent intent) => ActivityRecognition.ExtractSegment(intent);
    }
}
