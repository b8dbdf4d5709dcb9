/*
 * Decides when to ask the user for a Google Play in-app review. A private SharedPreferences file
 * holds a startup counter, raised by Initialize, and a finished-book flag, set by OnFinishedBook.
 * ShowRateDialogIfNeeded launches the review flow only once both conditions hold, then clears the
 * file so that counting starts over. Failures are logged, not thrown.
 */
using System;
using NLog;
using Android.App;
using System.Threading.Tasks;
using System.Collections.Generic;
using Android.Content;

using Microsoft.AppCenter.Analytics;

using Xamarin.Google.Android.Play.Core.Review;

using Babel.Android.Utils.Tasks;

namespace Babel.Android.Utils.Review
{
    public class RateAppManager
    {
        public const string SHARED_PREFERENCES_FILE_KEY = "com.babel.android.RateAppManager.SHARED_PREFERENCES_FILE_KEY";
        public const string STARTUP_COUNT_KEY = "STARTUP_COUNT_KEY";
        public const string FINISHED_BOOK_KEY = "FINISHED_BOOK_KEY";
        public const int DEFAULT_STARTUP_COUNT = 20;

        private static RateAppManager instance;
        private static readonly Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        private ISharedPreferences Preferences { get; }

        /// <summary>
        /// Created on first access; later accesses return the same instance and the same
        /// preferences file.
        /// </summary>
        public static RateAppManager Instance => instance ?? (instance = new RateAppManager());

        private RateAppManager()
        {
            Preferences = FullApplication.Context.GetSharedPreferences(SHARED_PREFERENCES_FILE_KEY, FileCreationMode.Private);
        }

        public void Initialize()
        {
            try
            {
                var startups = Preferences.GetInt(STARTUP_COUNT_KEY, 0);
                startups++;
                // Commit writes synchronously, so the new count is already stored when this
                // returns.
                Preferences.Edit().PutInt(STARTUP_COUNT_KEY, startups).Commit();
            }
            catch(Exception ex)
            {
                Logger.Error(ex);
            }
        }

        public void OnFinishedBook()
        {
            try
            {
                Preferences.Edit().PutBoolean(FINISHED_BOOK_KEY, true).Commit();
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        public async Task ShowRateDialogIfNeeded(Activity activity)
        {
            try
            {
                var isFinishedBook = Preferences.GetBoolean(FINISHED_BOOK_KEY, false);
                var startupCount = Preferences.GetInt(STARTUP_COUNT_KEY, 0);

                // e.g. 25 startups with no finished book, or a finished book with 19 startups,
                // shows nothing; 20 startups plus a finished book passes.
                if (startupCount < DEFAULT_STARTUP_COUNT || !isFinishedBook)
                {
                    Logger.Debug($"STARTUP_COUNT={startupCount} FINISHED_BOOK={isFinishedBook}");
                    return;
                }                

                // Both values are cleared before the flow runs, so a failing flow still does not
                // prompt again on the next start; another 20 startups and another finished book
                // are needed.
                Preferences.Edit().Clear().Commit();
                await ShowGooglePlayDialog(activity);
                // The event is tracked only after the flow returns, and is skipped when it throws.
                Analytics.TrackEvent("RateAppManager", new Dictionary<string, string>() { { "Action", "ShowDialog" } });
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        static async Task ShowGooglePlayDialog(Activity activity)
        {
            IReviewManager manager = ReviewManagerFactory.Create(activity);
            // The review launches only when the request yields a ReviewInfo; a null or other
            // result fails the pattern match.
            if (await AndroidTaskExtensions.Await(manager.RequestReviewFlow()) is ReviewInfo reviewInfo) 
                await AndroidTaskExtensions.Await(manager.LaunchReviewFlow(activity, reviewInfo));
        }
    }
}
