/*
 * Detects device movement from the accelerometer and raises Motion with the size of the change.
 * Start registers for samples on the Handler's thread. Each sample updates a smoothed value per
 * axis, the sum of their absolute values is kept in a sliding window of eight entries, and Motion
 * fires when the newest and oldest entries differ by more than Threshold, at most once per
 * MinDelay. Start reseeds the smoothing and empties the window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Hardware;
using Android.OS;
using Android.Runtime;
using NLog;
using Math = System.Math;

namespace Babel.Android.Utils.Tracking
{
    public class MotionDetector : Java.Lang.Object, ISensorEventListener
    {
        static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public event EventHandler<double> Motion;

        /// <summary>
        /// Compared against the change across the window, in the same units as the sensor readings.
        /// </summary>
        public float Threshold { get; set; } = 1.0f; // [m/s2]
        public TimeSpan MinDelay { get; set; } = TimeSpan.FromSeconds(1);

        readonly SensorManager sensorManager;
        readonly Sensor sensor;
        readonly Handler handler;

        /// <summary>
        /// When set, the next sample only seeds the smoothed values and is not tested.
        /// </summary>
        bool isFirstRun;
        double dataX;
        double dataY;
        double dataZ;

        const int QUEUE_SIZE = 8;

        /// <summary>
        /// Recreated by Start; callbacks arrive only after Start registers the listener, so it is
        /// never null there.
        /// </summary>
        List<double> accelerations;
        /// <summary>
        /// Starts at DateTime.MinValue, so the first crossing passes the MinDelay check. Start does
        /// not reset it.
        /// </summary>
        DateTime lastMotionTime;

        public MotionDetector(Handler handler)
        {
            this.handler = handler;
            sensorManager = (SensorManager) Application.Context.GetSystemService(Context.SensorService);
            sensor = sensorManager.GetDefaultSensor(SensorType.Accelerometer);
        }

        public void Start()
        {
            Logger.Debug($"Start {Threshold}");
            // Unregistering first means a repeated Start leaves only the new registration.
            sensorManager.UnregisterListener(this);
            isFirstRun = true;
            accelerations = new List<double>(QUEUE_SIZE);
            // Sensor callbacks run on the Handler's looper, so all filter and window state is
            // touched from that one thread.
            sensorManager.RegisterListener(this, sensor, SensorDelay.Ui, handler);
        }

        public void Stop()
        {
            Logger.Debug("Stop");
            sensorManager.UnregisterListener(this);
        }

        public void OnAccuracyChanged(Sensor sensor, [GeneratedEnum] SensorStatus accuracy) { }

        public void OnSensorChanged(SensorEvent e)
        {
            try
            {
                if (e?.Values == null || e.Values.Count < 3) return;

                var x = e.Values[0];
                var y = e.Values[1];
                var z = e.Values[2];

                if (isFirstRun)
                {
                    dataX = x;
                    dataY = y;
                    dataZ = z;

                    isFirstRun = false;
                    return;
                }

                // Each stored value moves toward the new reading by a fraction that grows with the
                // gap: stored 9.8 and reading 12.8 give a gap of 3 and a step of 3*3/(3+7)=0.9, so
                // the stored value becomes 10.7; a gap of 1 moves it only 1/8.
                dataX = dataX + HighPassFilter(x, dataX);
                dataY = dataY + HighPassFilter(y, dataY);
                dataZ = dataZ + HighPassFilter(z, dataZ);

                // Once the window is full, this removes Count-7 entries from the front, leaving
                // room for exactly one Add and keeping the window at eight.
                if (accelerations.Count >= QUEUE_SIZE)
                {
                    accelerations.RemoveRange(0, accelerations.Count - QUEUE_SIZE + 1);
                }

                // The stored values follow the raw readings, so this sum includes gravity; only
                // its change across the window is tested.
                var acceleration = Math.Abs(dataX) + Math.Abs(dataY) + Math.Abs(dataZ);
                accelerations.Add(acceleration);
                
                // Testing waits for a full window, so after Start at least nine samples arrive,
                // one seed plus eight, before Motion can fire.
                if (accelerations.Count < QUEUE_SIZE) return;

                // Only the endpoints are compared, not the largest spread inside the window.
                var delta = Math.Abs(accelerations.Last() - accelerations.First());
                if (delta > Threshold)
                {
                    // Crossings inside MinDelay are dropped and do not push lastMotionTime
                    // forward.
                    if (DateTime.UtcNow - lastMotionTime < MinDelay) return;
                    
                    Motion?.Invoke(null, delta);
                    lastMotionTime = DateTime.UtcNow;
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged here rather than thrown out of the sensor callback.
                Logger.Error(ex);
            }
        }
        
        static double HighPassFilter(float value, double data)
        {
            const double damping = 7d;
            var input = value - data;
            // The fraction |input|/(|input|+7) is small for small gaps and approaches 1 for large
            // ones.
            return input * Math.Abs(input) / (Math.Abs(input) + damping);
        }
    }
}
