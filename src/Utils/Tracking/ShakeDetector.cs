/*
 * Detects a shake as repeated reversals of strong acceleration along the device's x axis. It uses
 * the linear acceleration sensor; when that sensor is absent it uses the accelerometer and works
 * with the change between consecutive x readings. Each reversal above Threshold is timestamped
 * into a queue pruned to the last WINDOW_SIZE_MS, and once SHAKES_COUNT entries remain, Shake
 * fires and the state resets. Callbacks run on the constructor's Handler.
 */
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.Hardware;
using Android.OS;
using Android.Runtime;
using NLog;

namespace Babel.Android.Utils.Tracking
{
    public class ShakeDetector : Java.Lang.Object, ISensorEventListener
    {
        static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public event EventHandler Shake;
        
        public const int SHAKES_COUNT = 3;
        public const int WINDOW_SIZE_MS = 600;
        
        /// <summary>
        /// The absolute x value must exceed this for a reading to count as strong.
        /// </summary>
        double Threshold { get; } = 6.060509799957275;
        
        readonly List<DateTime> queue = new List<DateTime>();
        readonly SensorManager sensorManager;
        readonly Handler handler;
        readonly Sensor sensor;
        /// <summary>
        /// True when the accelerometer replaced the linear acceleration sensor; OnSensorChanged
        /// then uses differences between readings.
        /// </summary>
        readonly bool fallback;

        public ShakeDetector(Handler handler)
        {
            this.handler = handler;
            sensorManager = (SensorManager) Application.Context.GetSystemService(Context.SensorService);
            
            sensor = sensorManager.GetDefaultSensor(SensorType.LinearAcceleration);
            if (sensor == null)
            {
                sensor = sensorManager.GetDefaultSensor(SensorType.Accelerometer);
                fallback = true;
            }
        }

        public void Start()
        {
            Logger.Debug($"Start {fallback}");
            sensorManager.UnregisterListener(this);
            sensorManager.RegisterListener(this, sensor, SensorDelay.Game, handler);
        }

        public void Stop()
        {
            Logger.Debug("Stop");
            sensorManager.UnregisterListener(this);
        }

        public void OnAccuracyChanged(Sensor sensor, [GeneratedEnum] SensorStatus accuracy) { }

        /// <summary>
        /// Holds the last strong x reading. At zero the product test cannot be negative, so the
        /// first strong reading after a reset never counts as a reversal.
        /// </summary>
        float lastAcceleratingX;
        float lastX;

        public void OnSensorChanged(SensorEvent e)
        {
            if (e?.Values == null || e.Values.Count < 3) return;

            var x = e.Values[0];
            
            if (fallback)
            {
                // x becomes the change since the previous raw reading, which removes the steady
                // part of that axis.
                x -= lastX;
                lastX = e.Values[0];
            }
            
            var isAccelerating = System.Math.Abs(x) > Threshold;

            if (isAccelerating)
            {
                // Example: last strong reading 7 and current -8 give a product of -56, so this
                // counts as a reversal; 7 and 8 do not.
                var isDirectionChanged = lastAcceleratingX * x < 0;
                if (isDirectionChanged)
                {
                    var now = DateTime.UtcNow;
                    var min = now.AddMilliseconds(-WINDOW_SIZE_MS);
                    
                    // The new entry is added before pruning, so it is never removed by this pass.
                    queue.Add(now);
                    // remove any entries in the list that are > max shake duration
                    queue.RemoveAll(t => t < min);
                }
                
                // Updated on every strong reading, reversal or not, so the next reversal is judged
                // against the most recent direction.
                lastAcceleratingX = x;
            }

            // Example: reversals at 0, 250 and 500 ms all lie within 600 ms, so the third one
            // raises Shake.
            if (queue.Count < SHAKES_COUNT) return;
            
            // Resetting both means the next shake needs three fresh reversals.
            lastAcceleratingX = 0.0f;
            queue.Clear();
            
            Shake?.Invoke(null, System.EventArgs.Empty);
        }
    }
}
