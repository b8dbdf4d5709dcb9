/*
 * Runs a timed shake-detection session on its own background looper thread. Start arms a timeout,
 * starts the shake detector and the silence player, and keeps the device awake. Result reports
 * true when a shake arrives, after a short vibration, or false when the timeout fires. The
 * detector, the silence player and the timeout all share one handler, so Stop and Destroy clear
 * pending work through it. Destroy ends the thread, so it comes last.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Babel.Android.Services;
using Babel.Android.Utils.Tracking;
using Java.Lang;
using System;

namespace Babel.Android.Utils.Playback
{
    public class ShakeDetectorManager
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The timeout is in seconds; Start multiplies it by 1000 for the handler's millisecond
        /// delay, giving 120000 ms.
        /// </summary>
        public const int TIMEOUT = 120;

        private readonly Vibrator vibrator;

        private readonly ShakeDetector shakeDetector;

        private readonly Handler backgroundHandler;
        private readonly HandlerThread backgroundHandlerThread;

        private readonly WakeLockManager wakeLockManager;

        private readonly SilencePlayer silencePlayer;

        /// <summary>
        /// One instance is created here and reused, so every Start posts this same runnable.
        /// </summary>
        private readonly Runnable timeoutRunnable;

        public event EventHandler<bool> Result;

        public bool IsRunning { get; private set; }

        public ShakeDetectorManager()
        {
            vibrator = (Vibrator)Application.Context.GetSystemService(Context.VibratorService);
            wakeLockManager = new WakeLockManager((PowerManager)Application.Context.GetSystemService(Context.PowerService));
            backgroundHandlerThread = new HandlerThread("ShakeDetectorManager");
            backgroundHandlerThread.Start();
            backgroundHandler = new Handler(backgroundHandlerThread.Looper);

            timeoutRunnable = new Runnable(ShakeDetectorOnTimeout);

            shakeDetector = new ShakeDetector(backgroundHandler);
            shakeDetector.Shake += ShakeDetectorOnShake;

            silencePlayer = new SilencePlayer(backgroundHandler);
        }

        public void Start()
        {
            Logger.Debug("Start");
            // Clears any timeout left from an earlier Start, so calling Start again restarts the
            // 120-second window instead of stacking a second timeout.
            backgroundHandler.RemoveCallbacksAndMessages(null);
            backgroundHandler.PostDelayed(timeoutRunnable, TIMEOUT * 1000);

            shakeDetector.Start();
            IsRunning = true;
            wakeLockManager.StayAwake(true);

            silencePlayer.Start();
        }

        public void Stop()
        {
            Logger.Debug("Stop");
            shakeDetector.Stop();
            // A null token removes every callback and message on the shared handler, including any
            // work the detector or the silence player posted there, not only the timeout.
            backgroundHandler.RemoveCallbacksAndMessages(null);
            IsRunning = false;
            wakeLockManager.StayAwake(false);

            silencePlayer.Stop();
        }

        public void Destroy()
        {
            Logger.Debug("Destroy");
            // Unsubscribes before stopping, so no Shake raised during shutdown reaches Result.
            shakeDetector.Shake -= ShakeDetectorOnShake;
            Stop();
            // QuitSafely lets messages that are already due run before the looper exits; any Start
            // after this would post to a looper that has quit.
            backgroundHandlerThread.QuitSafely();
        }

        private void ShakeDetectorOnTimeout()
        {
            // Runs on the background thread when the timeout is reached. Exceptions from Result
            // handlers are logged here instead of propagating into the looper.
            try
            {
                Logger.Debug("OnTimeout");
                Result?.Invoke(this, false);
            }
            catch (System.Exception ex)
            {
                Logger.Error(ex);
            }
        }

        private void ShakeDetectorOnShake(object sender, EventArgs args)
        {
            try
            {
                Logger.Debug("OnShake");

                Vibrate();

                Result?.Invoke(this, true);
            }
            catch (System.Exception ex)
            {
                Logger.Error(ex);
            }
        }

        private void Vibrate()
        {
            try
            {
                if (!vibrator.HasVibrator)
                {
                    return;
                }

                // API 26 and later use a one-shot VibrationEffect, while older versions fall back
                // to the deprecated millisecond overload; both vibrate for 100 ms.
                if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
                {
                    vibrator.Vibrate(VibrationEffect.CreateOneShot(100, VibrationEffect.DefaultAmplitude));
                }
                else
                {
#pragma warning disable CS0618
                    vibrator.Vibrate(100);
#pragma warning restore CS0618
                }
            }
            catch (System.Exception ex)
            {
                Logger.Error(ex);
            }
        }
    }
}
