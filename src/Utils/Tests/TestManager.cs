/*
 * Runs a one-time device survey for each installed app version and reports it as analytics events.
 * Run compares the package version code with the one saved in this class's private shared
 * preferences and returns early on a match. Otherwise it saves the new code, sets the user's terms
 * agreement flag and calls each test in turn. Each test catches and logs its own exceptions, so
 * one failing probe does not stop the next.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Runtime;
using Android.Views;
using Babel.Android.Utils;
using NLog;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Babel.Android.Utils.Tests
{
    public class TestManager
    {
        private const string LAST_RUN_VERSION_CODE = "LAST_RUN_VERSION_CODE";

        /// <summary>
        /// Reads Application.Context, so the singleton can only be built once the Android
        /// application context exists. The preferences file is named after the class's full name.
        /// </summary>
        private TestManager()
        {
            Preferences = Application.Context.GetSharedPreferences(typeof(TestManager).FullName, FileCreationMode.Private);
        }

        private static readonly NLog.Logger Logger = LogManager.GetCurrentClassLogger();
        public static TestManager Instance { get; } = new TestManager();

        private ISharedPreferences Preferences { get; }
        public void Run()
        {
            try
            {
                var context = Application.Context.ApplicationContext;

                var packageInfo = context.PackageManager.GetPackageInfo(context.PackageName, 0);
                var versionCode = packageInfo.VersionCode;

                // Defaults to -1 when nothing is stored, so a fresh install never matches and the
                // tests run.
                var lastVersionCode = Preferences.GetInt(LAST_RUN_VERSION_CODE, -1);
                if (lastVersionCode == versionCode)
                {
                    return;
                }

                // The version is committed before the tests run, so a crash inside a test does not
                // make them run again on the next launch of the same version.
                Preferences.Edit().PutInt(LAST_RUN_VERSION_CODE, versionCode).Commit();

                App.PreferencesManager.UserAgreedTos = true;

                TestSensors(context);

                TestDisplay(context);

                TestStorage(context);
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }

        private static void TestSensors(Context context)
        {
            try
            {
                Microsoft.AppCenter.Analytics.Analytics.TrackEvent("Sensors", new Dictionary<string, string>() {
                    {"Accelerometer", $"{DataUtils.HasSensor(context, global::Android.Hardware.SensorType.Accelerometer)}"},
                    {"LinearAcceleration", $"{DataUtils.HasSensor(context, global::Android.Hardware.SensorType.LinearAcceleration)}"},
                });
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }

        private static void TestDisplay(Context context)
        {
            try
            {
                // The window service is cast through the Java bridge rather than with a plain C#
                // cast.
                var windowManager = context.GetSystemService("window").JavaCast<IWindowManager>();
                var point = new Point();
                windowManager.DefaultDisplay.GetRealSize(point);
                // Orders the sides so the report does not depend on orientation: a 1080x2340
                // portrait screen and a 2340x1080 landscape one both give size "2340x1080".
                var min = Math.Min(point.X, point.Y);
                var max = Math.Max(point.X, point.Y);
                var gcd = (int) GreatestCommonDivisor((ulong)min, (ulong)max);

                var size = $"{max}x{min}";
                // Decimal ratio to two places in invariant culture, so 2340/1080 gives "2.17". The
                // reduced ratio on the next line gives 2340/180 : 1080/180 = "13:6".
                var ar0 = (1.0*max/min).ToString("0.##", CultureInfo.InvariantCulture);
                var ar1 = $"{max/gcd}:{min/gcd}";
                var sw = $"{context.Resources.Configuration.SmallestScreenWidthDp}";

                Logger.Debug("[TestDisplay] " + size + " " + ar0 + " " + ar1 + " " + sw);
                Microsoft.AppCenter.Analytics.Analytics.TrackEvent("ScreenMetrics", new Dictionary<string, string>() {
                    {"Size", size},
                    {"Aspect Ratio 0", ar0},
                    {"Aspect Ratio 1", ar1},
                    {"Aspect Ratio - SW", ar0 + " - " + sw},
                    {"Smallest Screen Width Dp", sw},
                    {"Brand", global::Android.OS.Build.Brand?.ToUpper()},
                    {"Manufacturer", global::Android.OS.Build.Manufacturer?.ToUpper()},
                });
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }

        public static void TestStorage(Context context)
        {
        }

        /// <summary>
        /// Euclid's algorithm by repeated remainder, capped at 1000 rounds. Once one value reaches
        /// zero, a | b equals the other. For 1080 and 2340, b becomes 180, then a becomes 0, and
        /// the result is 180.
        /// </summary>
        private static ulong GreatestCommonDivisor(ulong a, ulong b)
        {
            var count = 0;
            while (a != 0 && b != 0)
            {
                if (a > b)
                {
                    a %= b;
                }
                else
                {
                    b %= a;
                }

                count++;
                if (count > 1000)
                {
                    break;
                }
            }

            return a | b;
        }
    }
}
