/*
 * Combines accelerometer motion and Play Services sleep classification into IsMoving and IsAwake,
 * reporting changes through events. Prepare must run first: it starts a background thread for
 * sensor callbacks, wires up the motion detector and activity recognition manager, and starts
 * recognition in sleep-tracking mode. Start and Stop post their work to the main looper, where a
 * runnable re-evaluates state every minute, and motion callbacks also switch to the main thread
 * before touching shared state. Destroy undoes Prepare.
 */
using System;
using Android.OS;
using Babel.Android.Utils.Playback;
using Java.Lang;
using Exception = System.Exception;
using Logger = NLog.Logger;
using LogManager = NLog.LogManager;

namespace Babel.Android.Utils.Tracking
{
    public class SleepTracker
    {
        static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        
        /// <summary>
        /// Used both as the re-check period and as how long after a motion event the device still
        /// counts as moving.
        /// </summary>
        const long MOTION_INTERVAL = 60000L;
        static readonly TimeSpan MotionInterval = TimeSpan.FromMilliseconds(MOTION_INTERVAL);
        
        Runnable stateUpdater; 
        HandlerThread backgroundHandlerThread;
        MotionDetector motionDetector;
        ActivityRecognitionManager activityRecognitionManager;
        
        public bool IsStarted { get; private set; }
        public bool IsMoving { get; private set; }
        public bool IsAwake { get; private set; }
        
        /// <summary>
        /// Starts at DateTime.MinValue, so the device counts as not moving until the first motion
        /// event.
        /// </summary>
        DateTime lastMotionTime;
        /// <summary>
        /// Newest classification received; null until the first arrives.
        /// </summary>
        SleepClassificationEvent sleepClassify;
        
        readonly Handler mainHandler = new Handler(Looper.MainLooper);
        
        public event EventHandler<bool> StartedChanged;
        public event EventHandler<bool> MotionChanged;
        public event EventHandler<bool> AwakeChanged;

        public void Prepare()
        {
            stateUpdater = new Runnable(StateUpdaterAction);
            
            backgroundHandlerThread = new HandlerThread("SleepTracker");
            backgroundHandlerThread.Start();

            // Sensor callbacks run on the background thread; MotionDetectorOnMotion then posts to
            // the main thread.
            motionDetector = new MotionDetector(new Handler(backgroundHandlerThread.Looper));
            motionDetector.Motion += MotionDetectorOnMotion;
            
            activityRecognitionManager = new ActivityRecognitionManager();
            activityRecognitionManager.SleepClassification += ActivityRecognitionManagerOnSleepClassification;
            activityRecognitionManager.Prepare();
            
            // Recognition starts here only in sleep-tracking mode; Reset can start it later.
            if (App.PreferencesManager.SleepTimerMode == SleepTimerMode.SleepTracking)
            {
                activityRecognitionManager.Start();
            }
        }

        public void Start()
        {
            mainHandler.Post(()=> {
                IsStarted = true;
                StartedChanged?.Invoke(null, IsStarted);

                // In PlaybackEnded mode neither motion detection nor the periodic updater runs, so
                // state changes only on this first update and on classification events.
                var motionEnabled = App.PreferencesManager.SleepTimerMode != SleepTimerMode.PlaybackEnded; 
                if (motionEnabled)
                {
                    motionDetector.Threshold = App.PreferencesManager.MotionThreshold;
                    motionDetector.Start();
                }

                // forceFire raises both events even when unchanged, so subscribers receive the
                // current values on every Start.
                UpdateState(true);
                
                // Removing first keeps a repeated Start from running two updater chains.
                mainHandler.RemoveCallbacks(stateUpdater);
                if (motionEnabled)
                {
                    mainHandler.PostDelayed(stateUpdater, MOTION_INTERVAL);
                }
            });
        }

        public void Stop()
        {
            mainHandler.Post(() =>
            {
                IsStarted = false;
                StartedChanged?.Invoke(null, IsStarted);
                
                motionDetector.Stop();
                
                // Stop halts motion checks and the updater but leaves activity recognition
                // running.
                mainHandler.RemoveCallbacks(stateUpdater);
            });
        }

        public void Reset()
        {
            // The manager's IsStarted stays false when its Start returned early for missing
            // permission, so calling Reset later retries the request.
            if (!activityRecognitionManager.IsStarted 
                && App.PreferencesManager.SleepTimerMode == SleepTimerMode.SleepTracking)
            {
                activityRecognitionManager.Start();
            }
        }

        public void Destroy()
        {
            mainHandler.RemoveCallbacks(stateUpdater);
            
            motionDetector.Motion -= MotionDetectorOnMotion;
            motionDetector.Stop();
            
            // The motion detector is already stopped, so no new sensor callbacks queue up before
            // the thread quits.
            backgroundHandlerThread.QuitSafely();
            
            activityRecognitionManager.SleepClassification -= ActivityRecognitionManagerOnSleepClassification;
            // Stop runs only for a request that was actually made; the manager's Stop does its own
            // permission check too.
            if (activityRecognitionManager.IsStarted)
            {
                activityRecognitionManager.Stop();
            }
            activityRecognitionManager.Destroy();
        }

        void MotionDetectorOnMotion(object sender, double delta)
        {
            // Reads IsMoving from the sensor thread only to decide whether to log.
            if (!IsMoving)
            {
                Logger.Debug($"OnMotion: {delta} m/s2");
            }
            
            // lastMotionTime and the state are changed only on the main thread.
            mainHandler.Post(() =>
            {
                lastMotionTime = DateTime.UtcNow;
                if (!IsMoving)
                {
                    // Only the change from still to moving is pushed here; the change back is
                    // found by the periodic updater once MotionInterval has passed.
                    UpdateState();
                }
            });
        }
        
        /// <summary>
        /// The receiver is registered without a Handler, so OnReceive and this handler run on the
        /// main thread like the other updates.
        /// </summary>
        void ActivityRecognitionManagerOnSleepClassification(object sender, SleepClassificationEvent classificationEvent)
        {
            sleepClassify = classificationEvent;
            UpdateState();
        }

        void StateUpdaterAction()
        {
            try
            {
                UpdateState();
            }
            finally
            {
                // Rescheduling in finally keeps the one-minute loop alive even if the update
                // throws.
                mainHandler.PostDelayed(stateUpdater, MOTION_INTERVAL);
            }
        }

        void UpdateState(bool forceFire = false)
        {
            try
            {
                Logger.Debug($"[{nameof(UpdateState)}] {forceFire}");

                // handle motion events
                var isMoving = DateTime.UtcNow - lastMotionTime < MotionInterval;
                // Example: a motion event 40 seconds ago counts as moving; one 70 seconds ago does
                // not.
                if (isMoving != IsMoving || forceFire)
                {
                    IsMoving = isMoving;
                    MotionChanged?.Invoke(null, IsMoving);
                }

                // handle sleep events
                var isSleeping = sleepClassify != null 
                                 && (DateTime.UtcNow - sleepClassify.TimestampUtc).TotalMinutes < 30;
                // && binds before ||: not moving with a classification 10 minutes old and
                // confidence 60 counts as awake; confidence 90 does not; a classification 40
                // minutes old does not; with no classification only motion makes it awake.
                var isAwake = isMoving || isSleeping && sleepClassify.Confidence < 85;
                if (isAwake != IsAwake || forceFire)
                {
                    IsAwake = isAwake;
                    AwakeChanged?.Invoke(null, IsAwake);
                }
            }
            catch (Exception e)
            {
                // Errors are logged so a failed update neither escapes the main-thread callback
                // nor stops the loop.
                Logger.Error(e);
            }
        }
    }
}
