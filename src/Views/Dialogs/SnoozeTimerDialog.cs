/*
 * Bottom-sheet picker for the snooze timer. Eight preset buttons pair by index with
 * defaultTimerValues and the value labels. Two extra choices send SnoozeManager's "none" and "end
 * of chapter" states. Any choice raises Changed with the chosen value and closes the sheet, and
 * the last stored state decides which option is highlighted when the view is built. A settings
 * button, shown only on devices with an accelerometer, opens the sleep timer settings screen
 * instead.
 */
using System;
using Android.Content;
using Android.Hardware;
using Android.OS;
using Android.Views;
using Android.Widget;
using Babel.Android.Utils.Playback;
using NLog;

namespace Babel.Android.Views.Dialogs
{
    public class SnoozeTimerDialog : BaseBottomSheetDialogFragment
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Entry i is the value for timerButton i and timerValue i, so the arrays below must keep
        /// the same order and the same length of eight.
        /// </summary>
        private readonly int[] defaultTimerValues = new[] { 5, 10, 15, 30, 45, 60, 90, 120 };
        private ImageButton timerSettings;
        private View timerNone;
        private View timerChapterEnd;
        private View[] timerButtons;
        private TextView[] values;

        public event EventHandler<int> Changed;

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            var view = inflater.Inflate(Resource.Layout.dialog_timer, container, false);

            timerSettings = view.FindViewById<ImageButton>(Resource.Id.timerSettings);
            timerNone = view.FindViewById(Resource.Id.timerNone);
            timerChapterEnd = view.FindViewById(Resource.Id.timerEndChapter);

            // On a device without an accelerometer, the settings entry is hidden entirely.
            timerSettings.Visibility = Utils.DataUtils.HasSensor(Context, SensorType.Accelerometer) ? ViewStates.Visible : ViewStates.Gone;

            timerButtons = new View[]
            {
                view.FindViewById(Resource.Id.timerButton0),
                view.FindViewById(Resource.Id.timerButton1),
                view.FindViewById(Resource.Id.timerButton2),
                view.FindViewById(Resource.Id.timerButton3),
                view.FindViewById(Resource.Id.timerButton4),
                view.FindViewById(Resource.Id.timerButton5),
                view.FindViewById(Resource.Id.timerButton6),
                view.FindViewById(Resource.Id.timerButton7),
            };

            values = new TextView[]
            {
                view.FindViewById<TextView>(Resource.Id.timerValue0),
                view.FindViewById<TextView>(Resource.Id.timerValue1),
                view.FindViewById<TextView>(Resource.Id.timerValue2),
                view.FindViewById<TextView>(Resource.Id.timerValue3),
                view.FindViewById<TextView>(Resource.Id.timerValue4),
                view.FindViewById<TextView>(Resource.Id.timerValue5),
                view.FindViewById<TextView>(Resource.Id.timerValue6),
                view.FindViewById<TextView>(Resource.Id.timerValue7),
            };

            timerSettings.Click += TimerSettingsOnClick;

            timerNone.Click += ButtonOnClick;
            timerChapterEnd.Click += ButtonOnClick;

            foreach (var button in timerButtons)
                button.Click += ButtonOnClick;

            // This runs only after both arrays are bound, because it reads them.
            UpdateTimers();

            return view;
        }

        public override void OnDestroyView()
        {
            // Each subscription made in OnCreateView is undone here, handler for handler.
            timerSettings.Click -= TimerSettingsOnClick;

            timerNone.Click -= ButtonOnClick;
            timerChapterEnd.Click -= ButtonOnClick;

            foreach (var button in timerButtons)
                button.Click -= ButtonOnClick;

            base.OnDestroyView();
        }

        private void TimerSettingsOnClick(object sender, EventArgs e)
        {
            StartActivity(new Intent(Context, typeof(Activities.SleepTimerSettingsActivity)));
            // The sheet closes right after launching settings, and no Changed event is raised.
            Dismiss();
        }

        private void ButtonOnClick(object sender, EventArgs args)
        {
            try
            {
                // The sender is matched by its view id, which lets one handler serve all ten
                // options.
                var id = ((View)sender).Id;

                // For example, a click on timerButton3 gives index 3 and reports 30.
                var index = Array.FindIndex(timerButtons, b => b.Id == id);

                if (index >= 0)
                {
                    Changed?.Invoke(this, defaultTimerValues[index]);
                }
                else if (id == Resource.Id.timerEndChapter)
                {
                    Changed?.Invoke(this, SnoozeManager.STATE_CHAPTER_END);
                }
                else if (id == Resource.Id.timerNone)
                {
                    Changed?.Invoke(this, SnoozeManager.STATE_NONE);
                }
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
            finally
            {
                // The sheet is dismissed in every case. That includes a thrown exception or an id
                // that matched no option, and in those cases no event is raised.
                Dismiss();
            }
        }

        private void UpdateTimers()
        {
            // The stored value is compared with both special states and with each preset. For
            // example, a stored 45 selects only timerButton4, and a value matching none leaves
            // nothing highlighted.
            var snooze = App.PreferencesManager.LastSnoozeState;

            timerNone.Selected = (snooze == SnoozeManager.STATE_NONE);
            timerChapterEnd.Selected = (snooze == SnoozeManager.STATE_CHAPTER_END);

            for (var i = 0; i < values.Length; i++)
            {
                // Labels come from the array, so changing a preset here changes both the label
                // shown and the value reported.
                values[i].Text = $"{defaultTimerValues[i]}";
                timerButtons[i].Selected = (defaultTimerValues[i] == snooze);
            }
        }
    }
}
