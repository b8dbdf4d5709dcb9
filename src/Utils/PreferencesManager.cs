using System;
using System.Collections.Generic;
using Android.Content;
using Babel.Android.Activities;
using Babel.Android.Utils.Playback;
using Babel.Android.ViewModels;
using Babel.Android.Views.Adapters;
using Newtonsoft.Json;

namespace Babel.Android.Utils
{
    /// <summary>
    /// The user's settings and the app's small saved state. Every read goes to SharedPreferences,
    /// so all instances see the same values at once. The key is the property name.
    /// </summary>
    public class PreferencesManager
    {
        public const string SHARED_PREFERENCES_FILE_KEY = "com.babel.android.PreferencesManager.SHARED_PREFERENCES_FILE_KEY";

        private static ISharedPreferences Preferences =>
            global::Android.App.Application.Context.GetSharedPreferences(SHARED_PREFERENCES_FILE_KEY, FileCreationMode.Private);

        #region Library

        public HomeViewMode HomeViewMode
        {
            get => GetEnum(nameof(HomeViewMode), HomeViewMode.List);
            set => PutEnum(nameof(HomeViewMode), value);
        }

        public LibraryViewMode SecondaryViewMode
        {
            get => GetEnum(nameof(SecondaryViewMode), LibraryViewMode.List);
            set => PutEnum(nameof(SecondaryViewMode), value);
        }

        public LibrarySorting HomeListSorting
        {
            get => GetEnum(nameof(HomeListSorting), LibrarySorting.Recent);
            set => PutEnum(nameof(HomeListSorting), value);
        }

        public bool HomeListShowHeaders
        {
            get => Preferences.GetBoolean(nameof(HomeListShowHeaders), true);
            set => Edit(e => e.PutBoolean(nameof(HomeListShowHeaders), value));
        }

        public LibrarySorting AuthorBooksSorting
        {
            get => GetEnum(nameof(AuthorBooksSorting), LibrarySorting.Year);
            set => PutEnum(nameof(AuthorBooksSorting), value);
        }

        public LibrarySorting SeriesBooksSorting
        {
            get => GetEnum(nameof(SeriesBooksSorting), LibrarySorting.Year);
            set => PutEnum(nameof(SeriesBooksSorting), value);
        }

        public AudiobookStatusFilter AudiobookStatusFilter
        {
            get => GetEnum(nameof(AudiobookStatusFilter), AudiobookStatusFilter.None);
            set => PutEnum(nameof(AudiobookStatusFilter), value);
        }

        /// <summary>
        /// Folders scanned for books; null until one is added.
        /// </summary>
        public List<string> ScanOnStartup
        {
            get => GetList(nameof(ScanOnStartup));
            set => PutList(nameof(ScanOnStartup), value);
        }

        /// <summary>
        /// Folders shown first in the storage browse node; null when none are set.
        /// </summary>
        public List<string> FavoriteFolders
        {
            get => GetList(nameof(FavoriteFolders));
            set => PutList(nameof(FavoriteFolders), value);
        }

        public bool DownloadToSdCard
        {
            get => Preferences.GetBoolean(nameof(DownloadToSdCard), false);
            set => Edit(e => e.PutBoolean(nameof(DownloadToSdCard), value));
        }

        /// <summary>
        /// Address of the web image and book search service.
        /// </summary>
        public string SearchServiceUrl => Preferences.GetString(nameof(SearchServiceUrl), "http://localhost:8737/");

        #endregion

        #region Playback

        public string LastPlayedBookID
        {
            get => Preferences.GetString(nameof(LastPlayedBookID), null);
            set => Edit(e => (value == null ? e.Remove(nameof(LastPlayedBookID)) : e.PutString(nameof(LastPlayedBookID), value)));
        }

        /// <summary>
        /// Seconds.
        /// </summary>
        public int SkipBackwardAmount
        {
            get => Preferences.GetInt(nameof(SkipBackwardAmount), 10);
            set => Edit(e => e.PutInt(nameof(SkipBackwardAmount), value));
        }

        /// <summary>
        /// Seconds.
        /// </summary>
        public int SkipForwardAmount
        {
            get => Preferences.GetInt(nameof(SkipForwardAmount), 30);
            set => Edit(e => e.PutInt(nameof(SkipForwardAmount), value));
        }

        /// <summary>
        /// Seconds rewound when playback resumes after a pause.
        /// </summary>
        public int SkipAfterPauseAmount
        {
            get => Preferences.GetInt(nameof(SkipAfterPauseAmount), 0);
            set => Edit(e => e.PutInt(nameof(SkipAfterPauseAmount), value));
        }

        /// <summary>
        /// Seconds rewound when playback resumes after another app's short sound.
        /// </summary>
        public int SkipAfterDuckAmount
        {
            get => Preferences.GetInt(nameof(SkipAfterDuckAmount), 0);
            set => Edit(e => e.PutInt(nameof(SkipAfterDuckAmount), value));
        }

        public MediaPlayerOptions DefaultPLayer
        {
            get => GetEnum(nameof(DefaultPLayer), MediaPlayerOptions.Exo);
            set => PutEnum(nameof(DefaultPLayer), value);
        }

        public AudioOutput AudioOutput
        {
            get => GetEnum(nameof(AudioOutput), AudioOutput.AudioTrack);
            set => PutEnum(nameof(AudioOutput), value);
        }

        public ActionOnNotificationSound ActionOnNotificationSound
        {
            get => GetEnum(nameof(ActionOnNotificationSound), ActionOnNotificationSound.Pause);
            set => PutEnum(nameof(ActionOnNotificationSound), value);
        }

        public bool KeepPlaybackServiceActiveOnPause
        {
            get => Preferences.GetBoolean(nameof(KeepPlaybackServiceActiveOnPause), false);
            set => Edit(e => e.PutBoolean(nameof(KeepPlaybackServiceActiveOnPause), value));
        }

        public bool StopPlaybackOnClose
        {
            get => Preferences.GetBoolean(nameof(StopPlaybackOnClose), false);
            set => Edit(e => e.PutBoolean(nameof(StopPlaybackOnClose), value));
        }

        public bool ShowCoverOnLockScreen
        {
            get => Preferences.GetBoolean(nameof(ShowCoverOnLockScreen), true);
            set => Edit(e => e.PutBoolean(nameof(ShowCoverOnLockScreen), value));
        }

        #endregion

        #region Sleep timer

        /// <summary>
        /// 0 = off, -1 = end of chapter, otherwise minutes.
        /// </summary>
        public int LastSnoozeState
        {
            get => Preferences.GetInt(nameof(LastSnoozeState), 0);
            set => Edit(e => e.PutInt(nameof(LastSnoozeState), value));
        }

        public SleepTimerMode SleepTimerMode
        {
            get => GetEnum(nameof(SleepTimerMode), SleepTimerMode.OnPlay);
            set => PutEnum(nameof(SleepTimerMode), value);
        }

        /// <summary>
        /// Acceleration change in m/s² that counts as movement.
        /// </summary>
        public float MotionThreshold
        {
            get => Preferences.GetFloat(nameof(MotionThreshold), 1.0f);
            set => Edit(e => e.PutFloat(nameof(MotionThreshold), value));
        }

        public bool ShakeToContinue
        {
            get => Preferences.GetBoolean(nameof(ShakeToContinue), false);
            set => Edit(e => e.PutBoolean(nameof(ShakeToContinue), value));
        }

        #endregion

        #region App

        public bool DoNotAskAllFilesPermission
        {
            get => Preferences.GetBoolean(nameof(DoNotAskAllFilesPermission), false);
            set => Edit(e => e.PutBoolean(nameof(DoNotAskAllFilesPermission), value));
        }

        public bool DoNotAskPostNotificationsPermission
        {
            get => Preferences.GetBoolean(nameof(DoNotAskPostNotificationsPermission), false);
            set => Edit(e => e.PutBoolean(nameof(DoNotAskPostNotificationsPermission), value));
        }

        public bool EnableFiLeLogging
        {
            get => Preferences.GetBoolean(nameof(EnableFiLeLogging), false);
            set => Edit(e => e.PutBoolean(nameof(EnableFiLeLogging), value));
        }

        public bool UserAgreedTos
        {
            get => Preferences.GetBoolean(nameof(UserAgreedTos), false);
            set => Edit(e => e.PutBoolean(nameof(UserAgreedTos), value));
        }

        #endregion

        private static void Edit(Func<ISharedPreferencesEditor, ISharedPreferencesEditor> change)
        {
            change(Preferences.Edit()).Apply();
        }

        /// <summary>
        /// Enums are stored by name; an unknown name reads as the default.
        /// </summary>
        private static T GetEnum<T>(string key, T defaultValue) where T : struct, Enum
        {
            return Enum.TryParse(Preferences.GetString(key, null), out T value) && Enum.IsDefined(value) ? value : defaultValue;
        }

        private static void PutEnum<T>(string key, T value) where T : struct, Enum
        {
            Edit(e => e.PutString(key, value.ToString()));
        }

        private static List<string> GetList(string key)
        {
            var json = Preferences.GetString(key, null);
            return json == null ? null : JsonConvert.DeserializeObject<List<string>>(json);
        }

        private static void PutList(string key, List<string> value)
        {
            Edit(e => value == null ? e.Remove(key) : e.PutString(key, JsonConvert.SerializeObject(value)));
        }
    }
}
