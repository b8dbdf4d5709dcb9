/*
 * Sets up the Android application process. On creation it starts App Center analytics and crash
 * reporting, hooks the process-wide exception handlers into the logger, applies the file-logging
 * preference and initializes LibVLC. It then hands log cleanup, cover cache trimming, the test run
 * and calendar warm-up to a thread-pool task. Memory trim requests force a garbage collection.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Runtime;
using Babel.Android.Utils;
using Babel.Android.Utils.Tests;
using LibVLCSharp.Shared;
using NLog;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using LogManager = NLog.LogManager;

namespace Babel.Android
{
    [Application(Debuggable = false)]
    public class App : global::Android.App.Application
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Created once with the class and shared through this static field; OnCreate reads the
        /// file-logging switch from it.
        /// </summary>
        public static readonly PreferencesManager PreferencesManager = new PreferencesManager();

        /// <summary>
        /// Constructor the Xamarin.Android runtime uses to wrap the native application object; it
        /// adds nothing of its own.
        /// </summary>
        public App(IntPtr handle, global::Android.Runtime.JniHandleOwnership transfer)
            : base(handle, transfer)
        {

        }

        public override void OnCreate()
        {
            base.OnCreate();

            // The Crashes.TrackError calls below report through App Center, so it is started
            // before any step that may fail.
            AppCenter.Start("APP_CENTER_SECRET_PLACEHOLDER", typeof(Analytics), typeof(Crashes));

            // Handlers are attached before the remaining steps, so an uncaught exception from here
            // on reaches Logger.Fatal.
            InitErrorHandling();

            try
            {
                // A failure here goes straight to Crashes rather than Logger, since file logging
                // is the part that failed to start.
                LogManager.EnableFileLogging(PreferencesManager.EnableFiLeLogging);
            }
            catch (Exception e)
            {
                Crashes.TrackError(e);
            }

            try
            {
                // A LibVLC initialization failure is logged and start-up goes on without it.
                Core.Initialize();
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }

            // Nothing awaits this task, so its steps run after OnCreate returns and may overlap
            // early activity code. TestManager.Run has no catch here, so an exception from it ends
            // the task, skips the calendar warm-up, and can surface later through the
            // UnobservedTaskException handler.
            Task.Run(() =>
            {
                Analytics.TrackEvent("App", new Dictionary<string, string> { { "Event", "OnCreate" } });

                try
                {
                    LogManager.Cleanup();
                }
                catch (Exception e)
                {
                    Crashes.TrackError(e);
                }

                try
                {
                    // Errors here are logged instead of ending the task, so the test run and
                    // calendar warm-up still happen.
                    CoverStorageManager.Instance.ClearCache(6);
                }
                catch (Exception e)
                {
                    Logger.Error(e);
                }

                TestManager.Instance.Run();

                // Initialize calendar classes on a background thread to avoid creating heavy ones on the main thread.
                new ChineseLunisolarCalendar();
                new GregorianCalendar();
                new HebrewCalendar();
                new HijriCalendar();
                new JapaneseCalendar();
                new JapaneseLunisolarCalendar();
                new JulianCalendar();
                new KoreanCalendar();
                new KoreanLunisolarCalendar();
                new PersianCalendar();
                new TaiwanCalendar();
                new TaiwanLunisolarCalendar();
                new ThaiBuddhistCalendar();
                new UmAlQuraCalendar();
            });
        }

        /// <summary>
        /// Routes three kinds of uncaught failure to Logger.Fatal, which sends them to Crashes and,
        /// while file logging is on, to the log file. The handlers only log; none of them marks the
        /// exception as handled.
        /// </summary>
        private static void InitErrorHandling()
        {
            // https://docs.microsoft.com/en-us/appcenter/diagnostics/error-applicationwide
            AppDomain.CurrentDomain.UnhandledException += (sender, args) =>
            {
                var e = (System.Exception)args.ExceptionObject;

                Logger.Fatal(e);
            };

            AndroidEnvironment.UnhandledExceptionRaiser += (sender, args) =>
            {
                var e = args.Exception;

                Logger.Fatal(e);
            };

            TaskScheduler.UnobservedTaskException += (sender, args) =>
            {
                var e = args.Exception;

                Logger.Fatal(e);
            };
        }

        /// <summary>
        /// Every trim level triggers a full collection. The catch keeps a logging or GC failure
        /// from skipping the base call.
        /// </summary>
        public override void OnTrimMemory(TrimMemory level)
        {
            try
            {
                Logger.Debug($"[APP] OnTrimMemory {level}");
                System.GC.Collect();
            }
            catch (System.Exception e)
            {
                Logger.Error(e);
            }

            base.OnTrimMemory(level);
        }
    }
}
