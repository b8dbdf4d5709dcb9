/*
 * Decides when to ask the user to rate the app, using a launch counter and two flags kept in a
 * private preferences file. Initialize bumps the counter. ShowRateDialogIfNeeded compares the
 * counter with a threshold the caller gives and shows a three-button dialog unless the user has
 * already rated or declined. Each button handler runs on a background task and records the choice
 * in analytics. It then either sets a flag or wipes the file, which restarts the counting.
 */
using Android.App;
using Android.Content;
using Android.Net;
using Android.Support.V7.App;
using Microsoft.AppCenter.Analytics;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Android.Preferences;
using AlertDialog = Android.Support.V7.App.AlertDialog;
using Uri = Android.Net.Uri;

namespace Babel.Android.Utils
{
    public class RateAppManager
    {
        public const string SHARED_PREFERENCES_FILE_KEY =
            "com.babel.android.RateAppManager.SHARED_PREFERENCES_FILE_KEY";

        public const string STARTUP_COUNT_KEY = "STARTUP_COUNT_KEY";
        public const string IS_RATED_KEY = "IS_RATED_KEY";
        public const string IS_OPT_OUT_KEY = "IS_OPT_OUT_KEY";

        private static RateAppManager instance;
        private ISharedPreferences Preferences { get; }

        /// <summary>
        /// Created on first access and reused afterwards. The preferences come from the application
        /// context, so the instance does not hold an activity.
        /// </summary>
        public static RateAppManager Instance => instance ?? (instance = new RateAppManager());

        private RateAppManager()
        {
            Preferences = Application.Context.GetSharedPreferences(SHARED_PREFERENCES_FILE_KEY,
                FileCreationMode.Private);
        }

        /// <summary>
        /// Meant for once per launch: each call reads the count, adds one and commits it, so the
        /// first run stores 1.
        /// </summary>
        public void Initialize()
        {
            try
            {
                var startupCount = Preferences.GetInt(STARTUP_COUNT_KEY, 0);
                startupCount++;
                Preferences.Edit()
                    .PutInt(STARTUP_COUNT_KEY, startupCount)
                    .Commit();
            }
            catch (System.Exception ex)
            {
                Logger.Error(ex);
            }
        }

        public void ShowRateDialogIfNeeded(Context context, int startupCount)
        {
            try
            {
                var currentStartupCount = Preferences.GetInt(STARTUP_COUNT_KEY, 0);
                // Example: with a threshold of 5 and a stored count of 3, the method logs and
                // returns. At 5 or more it goes on to the flag checks.
                if (currentStartupCount < startupCount)
                {
                    Logger.Debug($"STARTUP_COUNT={currentStartupCount}");
                    return;
                }

                var isRated = Preferences.GetBoolean(IS_RATED_KEY, false);
                var isOptOut = Preferences.GetBoolean(IS_OPT_OUT_KEY, false);
                if (isRated || isOptOut)
                {
                    Logger.Debug($"IS_RATED={isRated}; IS_OPT_OUT={isOptOut}");
                    return;
                }
                
                // Not cancelable, so back presses and outside taps cannot close the dialog; it
                // closes only through one of its three buttons.
                new AlertDialog.Builder(context)
                    .SetTitle(Resource.String.rate_app_title)
                    .SetMessage(Resource.String.rate_app_message)
                    .SetCancelable(false)
                    .SetPositiveButton(Resource.String.rate_app_positive_button_text,
                        async (o, args) => await PositiveButtonHandler(context))
                    .SetNegativeButton(Resource.String.rate_app_negative_button_text,
                        async (o, args) => await NegativeButtonHandler())
                    .SetNeutralButton(Resource.String.rate_app_neutral_button_text,
                        async (o, args) => await NeutralButtonHandler())
                    .Create()
                    .Show();
            }
            catch (System.Exception ex)
            {
                Logger.Error(ex);
            }
        }

        private Task PositiveButtonHandler(Context context)
        {
            return Task.Run(() =>
            {
                try
                {
                    Analytics.TrackEvent(nameof(RateAppManager), new Dictionary<string, string> {{"Action", "Rate"}});
                    // The rated flag is committed before the store is opened, so the dialog stays
                    // hidden even if starting the store activity throws.
                    Preferences.Edit()
                        .PutBoolean(IS_RATED_KEY, true)
                        .Commit();
                    
                    var playStoreUrl = context.GetString(Resource.String.play_store_app_url);
                    context.StartActivity(new Intent(Intent.ActionView, Uri.Parse(playStoreUrl)));
                }
                catch (System.Exception ex)
                {
                    Logger.Error(ex);
                }
            });
        }

        private Task NegativeButtonHandler()
        {
            return Task.Run(() =>
            {
                try
                {
                    Analytics.TrackEvent(nameof(RateAppManager), new Dictionary<string, string> {{"Action", "No"}});
                    // Opting out stops every later prompt, and only ClearData undoes it.
                    Preferences.Edit()
                        .PutBoolean(IS_OPT_OUT_KEY, true)
                        .Commit();
                }
                catch (System.Exception ex)
                {
                    Logger.Error(ex);
                }
            });
        }

        private Task NeutralButtonHandler()
        {
            return Task.Run(() =>
            {
                try
                {
                    Analytics.TrackEvent(nameof(RateAppManager), new Dictionary<string, string> {{"Action", "Later"}});
                    // "Later" wipes the whole file, counter included, so the dialog comes back
                    // only after the threshold number of launches has passed again.
                    ClearData();
                }
                catch (System.Exception ex)
                {
                    Logger.Error(ex);
                }
            });
        }

        /// <summary>
        /// Removes every key in this file: the counter and both flags alike.
        /// </summary>
        public void ClearData()
        {
            try
            {
                Preferences.Edit()
                    .Clear()
                    .Commit();
            }
            catch (System.Exception ex)
            {
                Logger.Error(ex);
            }
        }

        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
    }
}
