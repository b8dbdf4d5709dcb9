// Stand-in for the Android framework (Mono.Android): Android.Hardware sensors. A sensor exists only
// for the types the host declares in SensorManager.Available; the host's values (Feed) reach the
// registered listeners on their handler's looper, or on the main looper.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.OS;
using Android.Runtime;

namespace Android.Hardware
{
    public enum SensorType { Accelerometer = 1, MagneticField = 2, Gyroscope = 4, Light = 5, Proximity = 8, Gravity = 9, LinearAcceleration = 10 }
    public enum SensorDelay { Fastest = 0, Game = 1, Ui = 2, Normal = 3 }
    public enum SensorStatus { NoContact = -1, Unreliable = 0, AccuracyLow = 1, AccuracyMedium = 2, AccuracyHigh = 3 }

    public sealed partial class Sensor : Java.Lang.Object
    {
        internal Sensor(SensorType type) { Type = type; }

        public SensorType Type { get; }
        public string Name => $"Host {Type}";
        public string Vendor => "Host";
    }

    public partial class SensorEvent : Java.Lang.Object
    {
        internal SensorEvent(Sensor sensor, float[] values, long timestamp)
        {
            Sensor = sensor;
            Values = values;
            Timestamp = timestamp;
        }

        public IList<float> Values { get; }
        public Sensor Sensor { get; }
        /// <summary>Nanoseconds of uptime, as SystemClock.ElapsedRealtimeNanos.</summary>
        public long Timestamp { get; }
        /// <summary>
        /// Always AccuracyHigh in this stub, while on Android the event carries the accuracy the
        /// sensor reported.
        /// </summary>
        public SensorStatus Accuracy => SensorStatus.AccuracyHigh;
    }

    public partial interface ISensorEventListener : IJavaObject
    {
        /// <summary>
        /// Never called by this stub, whereas Android calls it when a sensor's accuracy changes.
        /// </summary>
        void OnAccuracyChanged(Sensor sensor, [GeneratedEnum] SensorStatus accuracy);
        void OnSensorChanged(SensorEvent e);
    }

    public partial class SensorManager : Java.Lang.Object
    {
        private static readonly Dictionary<SensorType, Sensor> Sensors = new Dictionary<SensorType, Sensor>();
        private static readonly List<(ISensorEventListener Listener, Sensor Sensor, Handler Handler)> Registrations =
            new List<(ISensorEventListener, Sensor, Handler)>();

        internal static SensorManager Instance { get; } = new SensorManager();

        internal SensorManager() { }

        /// <summary>Host side: the sensor types this device has (accelerometer, linear acceleration...).</summary>
        public static ISet<SensorType> Available { get; } = new HashSet<SensorType>();

        public Sensor GetDefaultSensor(SensorType type)
        {
            lock (Sensors)
            {
                if (!Available.Contains(type))
                    return null;
                if (!Sensors.TryGetValue(type, out var sensor))
                    Sensors[type] = sensor = new Sensor(type);
                return sensor;
            }
        }

        public bool RegisterListener(ISensorEventListener listener, Sensor sensor, SensorDelay samplingPeriodUs) =>
            RegisterListener(listener, sensor, samplingPeriodUs, null);

        /// <summary>
        /// The sampling period is ignored here, unlike Android, which uses it to set the event
        /// rate; only Feed decides when readings arrive.
        /// </summary>
        public bool RegisterListener(ISensorEventListener listener, Sensor sensor, SensorDelay samplingPeriodUs, Handler handler)
        {
            if (listener == null || sensor == null)
                return false;
            lock (Sensors)
            {
                Registrations.RemoveAll(r => r.Listener == listener && r.Sensor == sensor);
                Registrations.Add((listener, sensor, handler));
            }
            return true;
        }

        public void UnregisterListener(ISensorEventListener listener)
        {
            lock (Sensors)
                Registrations.RemoveAll(r => r.Listener == listener);
        }

        public void UnregisterListener(ISensorEventListener listener, Sensor sensor)
        {
            lock (Sensors)
                Registrations.RemoveAll(r => r.Listener == listener && r.Sensor == sensor);
        }

        /// <summary>Host side (`sensor TYPE X Y Z`): one reading of the given sensor. Returns how many
        /// listeners it goes to.</summary>
        public static int Feed(SensorType type, float x, float y, float z)
        {
            List<(ISensorEventListener Listener, Sensor Sensor, Handler Handler)> targets;
            lock (Sensors)
                targets = Registrations.Where(r => r.Sensor.Type == type).ToList();
            // Built from millisecond uptime, so timestamps here only change in whole milliseconds,
            // unlike Android's nanosecond sensor timestamps.
            var timestamp = SystemClock.ElapsedRealtime() * 1_000_000L;
            foreach (var target in targets)
            {
                var e = new SensorEvent(target.Sensor, new[] { x, y, z }, timestamp);
                (target.Handler ?? new Handler(Looper.MainLooper)).Post(() =>
                {
                    bool registered;
                    lock (Sensors)
                        registered = Registrations.Contains(target);
                    if (registered)
                        target.Listener.OnSensorChanged(e);
                });
            }
            return targets.Count;
        }
    }
}
