/*
 * Builds the settings screen by binding each row to one PreferencesManager property through three
 * helpers. Check handles switches, Choice opens a single-choice dialog, and Seconds turns an array
 * of second amounts into labels for Choice. Each helper shows the current value and takes a save
 * callback that writes the property as soon as the user changes it. Favourite folders use their
 * own multi-choice dialog, limited to the folders to scan, and their summary line is redrawn after
 * saving.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.Widget;
using AndroidX.Core.Content;
using Babel.Android.Services;
using Babel.Android.Utils;
using Babel.Android.Utils.Playback;
using Babel.Android.Utils.Torrents;
using NLog;
using AlertDialog = AndroidX.AppCompat.App.AlertDialog;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;

namespace Babel.Android.Activities
{
    /// <summary>
    /// The app's preferences. Each change is written to PreferencesManager at once.
    /// </summary>
    [Activity(Theme = "@style/BabelAppTheme")]
    public class SettingsActivity : BaseAppCompatActivity
    {
        /// <summary>
        /// A stored amount that is not in the array shows no label: Array.IndexOf gives -1, and
        /// Choice then leaves the text null.
        /// </summary>
        private static readonly int[] SkipAmounts = { 5, 10, 15, 20, 30, 45, 60 };
        /// <summary>
        /// Rewind choices include 0. The same rule applies as for SkipAmounts: a value outside the
        /// array shows an empty row.
        /// </summary>
        private static readonly int[] RewindAmounts = { 0, 1, 2, 3, 5, 10, 15 };
        /// <summary>
        /// Array.IndexOf matches floats by exact equality, so a stored 0.75 finds no entry and its
        /// row shows no label.
        /// </summary>
        private static readonly float[] MotionThresholds = { 0.5f, 1f, 1.5f, 2f, 3f };

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.SettingsActivity);

            SetSupportActionBar(FindViewById<Toolbar>(Resource.Id.toolbar));
            SupportActionBar.SetHomeAsUpIndicator(Resource.Drawable.ic_arrow_back_24dp);
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);
            SupportActionBar.SetTitle(Resource.String.settings_title);

            var prefs = App.PreferencesManager;
            Seconds(Resource.Id.skip_backward, SkipAmounts, prefs.SkipBackwardAmount, v => prefs.SkipBackwardAmount = v);
            Seconds(Resource.Id.skip_forward, SkipAmounts, prefs.SkipForwardAmount, v => prefs.SkipForwardAmount = v);
            Seconds(Resource.Id.skip_after_pause, RewindAmounts, prefs.SkipAfterPauseAmount, v => prefs.SkipAfterPauseAmount = v);
            Seconds(Resource.Id.skip_after_duck, RewindAmounts, prefs.SkipAfterDuckAmount, v => prefs.SkipAfterDuckAmount = v);
            // The chosen index maps back through MotionThresholds, so labels and values stay
            // parallel.
            Choice(Resource.Id.motion_threshold, MotionThresholds.Select(t => string.Format(GetString(Resource.String.settings_motion_threshold_format), t)).ToArray(),
                Array.IndexOf(MotionThresholds, prefs.MotionThreshold), i => prefs.MotionThreshold = MotionThresholds[i]);
            // The enum's numeric value is used as an index into the string array, so the array
            // order must follow the enum's values. For example, value 2 shows the third label.
            Choice(Resource.Id.default_player, Resources.GetStringArray(Resource.Array.settings_players), (int)prefs.DefaultPLayer, i => prefs.DefaultPLayer = (MediaPlayerOptions)i);
            Choice(Resource.Id.audio_output, Resources.GetStringArray(Resource.Array.settings_audio_outputs), (int)prefs.AudioOutput, i => prefs.AudioOutput = (AudioOutput)i);
            Choice(Resource.Id.notification_sound, Resources.GetStringArray(Resource.Array.settings_notification_sound_actions), (int)prefs.ActionOnNotificationSound,
                i => prefs.ActionOnNotificationSound = (ActionOnNotificationSound)i);

            Check(Resource.Id.keep_service_active, prefs.KeepPlaybackServiceActiveOnPause, v => prefs.KeepPlaybackServiceActiveOnPause = v);
            Check(Resource.Id.stop_playback_on_close, prefs.StopPlaybackOnClose, v => prefs.StopPlaybackOnClose = v);
            Check(Resource.Id.cover_on_lock_screen, prefs.ShowCoverOnLockScreen, v => prefs.ShowCoverOnLockScreen = v);
            Check(Resource.Id.file_logging, prefs.EnableFiLeLogging, v =>
            {
                prefs.EnableFiLeLogging = v;
                // Logging is switched on or off at once, so the change takes effect without a
                // restart.
                LogManager.EnableFileLogging(v);
            });
            // The move runs in SyncStorageService, which reads the preference when it starts.
            Check(Resource.Id.download_to_sd_card, prefs.DownloadToSdCard, v =>
            {
                // The preference is saved before the service starts, so the service reads the new
                // value. The switch is disabled when TorrentStorageManager reports no removable
                // storage.
                prefs.DownloadToSdCard = v;
                ContextCompat.StartForegroundService(this, new Intent(this, typeof(SyncStorageService)));
            }).Enabled = TorrentStorageManager.Instance.HasRemovableStorage;

            ShowFavoriteFolders();
            // The whole container is clickable, not just the text.
            FindViewById(Resource.Id.favorite_folders_container).Click += FavoriteFoldersOnClick;
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            if (item.ItemId == global::Android.Resource.Id.Home)
            {
                // Up finishes the activity, and the base call still runs for every item.
                Finish();
            }

            return base.OnOptionsItemSelected(item);
        }

        private SwitchCompat Check(int id, bool value, Action<bool> save)
        {
            var view = FindViewById<SwitchCompat>(id);
            // The value is set before the handler is attached. Otherwise setting Checked would
            // raise CheckedChange and write the old value back. The switch is returned so callers
            // can set Enabled.
            view.Checked = value;
            view.CheckedChange += (sender, args) => save(args.IsChecked);
            return view;
        }

        private void Seconds(int id, int[] amounts, int value, Action<int> save)
        {
            // Example: amounts {5,10,15,...} with value 15 give index 2. Picking index 4 saves
            // amounts[4] = 30.
            Choice(id, amounts.Select(a => string.Format(GetString(Resource.String.settings_seconds_format), a)).ToArray(),
                Array.IndexOf(amounts, value), i => save(amounts[i]));
        }

        /// <summary>
        /// A row showing the chosen label; tapping it offers the labels in a single-choice dialog.
        /// </summary>
        private void Choice(int id, string[] labels, int selected, Action<int> save)
        {
            var value = FindViewById<TextView>(id);
            // An index of -1 means the stored value has no label, so the text is cleared.
            value.Text = selected >= 0 ? labels[selected] : null;
            ((View)value.Parent).Click += (sender, args) =>
            {
                // The dialog is declared first so the item callback can dismiss the same instance.
                AlertDialog dialog = null;
                dialog = new AlertDialog.Builder(this)
                    .SetSingleChoiceItems(labels, selected, (s, e) =>
                    {
                        // This updates the captured parameter, so reopening the dialog preselects
                        // the latest choice.
                        selected = e.Which;
                        value.Text = labels[selected];
                        save(selected);
                        dialog.Dismiss();
                    })
                    .Create();
                dialog.Show();
            };
        }

        private void ShowFavoriteFolders()
        {
            var favorites = App.PreferencesManager.FavoriteFolders;
            // A null or empty list shows the "none" string. Otherwise the last path segments are
            // joined, so "/sdcard/Books/Fantasy" shows as "Fantasy".
            FindViewById<TextView>(Resource.Id.favorite_folders).Text = favorites?.Any() == true
                ? string.Join(", ", favorites.Select(System.IO.Path.GetFileName))
                : GetString(Resource.String.settings_favorite_folders_none);
        }

        /// <summary>
        /// Favourites are picked among the folders to scan.
        /// </summary>
        private void FavoriteFoldersOnClick(object sender, EventArgs e)
        {
            // Null lists are treated as empty. The chosen array runs parallel to folders, index
            // for index.
            var folders = App.PreferencesManager.ScanOnStartup ?? new List<string>();
            var favorites = App.PreferencesManager.FavoriteFolders ?? new List<string>();
            var chosen = folders.Select(favorites.Contains).ToArray();
            new AlertDialog.Builder(this)
                .SetTitle(Resource.String.settings_favorite_folders)
                .SetMultiChoiceItems(folders.ToArray(), chosen, (s, args) => chosen[args.Which] = args.IsChecked)
                .SetPositiveButton(Resource.String.ok, (s, args) =>
                {
                    // Saving keeps only scan folders that are checked, so any earlier favourite
                    // that is no longer a scan folder is dropped. Nothing is saved unless OK is
                    // pressed.
                    App.PreferencesManager.FavoriteFolders = folders.Where((f, i) => chosen[i]).ToList();
                    ShowFavoriteFolders();
                })
                .Create()
                .Show();
        }
    }
}
