/*
 * Turns Play Services sleep broadcasts into plain objects. For classification intents it converts
 * every event, logs each one as JSON and raises SleepClassification with the latest by UTC
 * timestamp. Segment intents are converted and logged but raise no event. The two data types copy
 * Play Services fields and convert epoch milliseconds to .NET time values.
 */
using System;
using System.Linq;
using Android.Content;
using Android.Gms.Location;
using NLog;
using Newtonsoft.Json;

namespace Babel.Android.Utils.Tracking
{
    public class SleepReceiver : BroadcastReceiver
    {
        static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public event EventHandler<SleepClassificationEvent> SleepClassification;
        
        /// <summary>
        /// Shared with ActivityRecognitionManager's intent filter and PendingIntent, so both sides
        /// must use this same string.
        /// </summary>
        public const string SLEEP_RECEIVER_ACTION = "com.ixroza.android.SleepMonitor";
        
        public override void OnReceive(Context context, Intent intent)
        {
            try
            {
                // Classification is tested first, so an intent carrying both kinds is handled only
                // as classification.
                if (SleepClassifyEvent.HasEvents(intent))
                {
                    // Materialised so the list can be enumerated for logging and again for
                    // ordering without extracting twice.
                    var classifyEvents = SleepClassifyEvent.ExtractEvents(intent)
                        .Select(SleepClassificationEvent.From)
                        .ToList();
                    foreach (var sleepClassify in classifyEvents)
                    {
                        Logger.Debug("[SleepClassify] " + JsonConvert.SerializeObject(sleepClassify));
                    }

                    // Ordering by UTC time and taking Last picks the newest event. If the list is
                    // empty, Last throws and the catch below logs it.
                    SleepClassification?.Invoke(this, classifyEvents
                        .OrderBy(s => s.TimestampUtc)
                        .Last());
                }
                else if (global::Android.Gms.Location.SleepSegmentEvent.HasEvents(intent))
                {
                    // The Select is lazy; the foreach below runs the conversion once.
                    var events = global::Android.Gms.Location.SleepSegmentEvent.ExtractEvents(intent)
                        .Select(SleepSegmentEvent.From);
                    foreach (var sleepEvent in events)
                    {
                        Logger.Debug("[SleepSegment] " + JsonConvert.SerializeObject(sleepEvent));
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions are logged instead of escaping OnReceive.
                Logger.Error(e);
            }
        }
    }

    /// <summary>
    /// The private constructor means instances come only from From.
    /// </summary>
    public class SleepClassificationEvent
    {
        private SleepClassificationEvent() { }

        public DateTime Timestamp { get; set; }
        public DateTime TimestampUtc { get; set; }
        public int Confidence { get; set; }
        public int Motion { get; set; }
        public int Light { get; set; }

        public static SleepClassificationEvent From(SleepClassifyEvent classify)
        {
            // Both timestamps come from the same instant: Timestamp is in the device's time zone,
            // TimestampUtc is what ordering and age checks use.
            var dateTimeOffset = DateTimeOffset.FromUnixTimeMilliseconds(classify.TimestampMillis);
            return new SleepClassificationEvent
            {
                Timestamp = dateTimeOffset.LocalDateTime,
                TimestampUtc = dateTimeOffset.UtcDateTime,
                Confidence = classify.Confidence,
                Motion = classify.Motion,
                Light = classify.Light
            };
        }
    }

    /// <summary>
    /// Great intro: https://developer.android.com/guide/topics/location/sleep
    /// </summary>
    public class SleepSegmentEvent
    {
        private SleepSegmentEvent() { }

        public int Status { get; set; }
        public DateTimeOffset StartTime { get; set; } // start time of the event
        public DateTimeOffset EndTime { get; set; } // end time of the event
        public TimeSpan Duration { get; set; } // duration of the event

        /// <summary>
        /// Start and end are shifted to the local offset; Duration is taken from the segment's own
        /// field, not computed from the two times.
        /// </summary>
        public static SleepSegmentEvent From(global::Android.Gms.Location.SleepSegmentEvent segment)
        {
            return new SleepSegmentEvent
            {
                Status = segment.Status,
                StartTime = DateTimeOffset.FromUnixTimeMilliseconds(segment.StartTimeMillis).ToLocalTime(),
                EndTime = DateTimeOffset.FromUnixTimeMilliseconds(segment.EndTimeMillis).ToLocalTime(),
                Duration = TimeSpan.FromMilliseconds(segment.SegmentDurationMillis)
            };
        }
    }
}
