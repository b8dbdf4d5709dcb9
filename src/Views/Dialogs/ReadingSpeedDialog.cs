/*
 * Bottom sheet for picking playback speed with a seek bar, plus and minus buttons and five preset
 * buttons, all mapped onto one progress scale. Each seek bar step is SPEED_STEP above SPEED_MIN,
 * converted by ProgressToSpeed and SpeedToProgress, and every path ends in OnPlaybackSpeedChanged,
 * which updates the speed label and raises Changed only for user actions. PlaybackSpeed is read
 * when the seek bar's posted callback runs, so it must be set before then. On view destruction the
 * final speed is sent to App Center Analytics and all handlers are detached.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.Widget;
using Babel.Android.ViewModels;
using NLog;

namespace Babel.Android.Views.Dialogs
{
    public class ReadingSpeedDialog : BaseBottomSheetDialogFragment
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public const string MULTIPLICATION_X = "×";
        public const double SPEED_STEP = 0.05d;
        public const double SPEED_MAX = 3.5d;
        public const double SPEED_MIN = 0.5d;

        private global::Android.Views.View? speedPlus;
        private global::Android.Views.View? speedMinus;
        private TextView speedValue;
        private TextView[] speedValues;
        private AppCompatSeekBar? speedSeekBar;

        /// <summary>
        /// Preset speeds, paired by index with the five speedValues buttons; it needs at least as
        /// many entries as there are buttons.
        /// </summary>
        private readonly double[] defaultSpeedValues = new[] { 1d, 1.2d, 1.5d, 1.7d, 2d };
        
        public event EventHandler<float>? Changed;
        public float PlaybackSpeed { get; set; }

        public override global::Android.Views.View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            var view = inflater.Inflate(Resource.Layout.audiobook_player_reading_speed_dialog_layout, container, false);

            speedSeekBar = view.FindViewById<AppCompatSeekBar>(Resource.Id.reading_speed_seekbar);
            speedPlus = view.FindViewById(Resource.Id.reading_speed_plus);
            speedMinus = view.FindViewById(Resource.Id.reading_speed_minus);
            speedValue = view.FindViewById<TextView>(Resource.Id.speed_value);
            
            speedValues = new[]
            {
                view.FindViewById<TextView>(Resource.Id.book_speed_value_1),
                view.FindViewById<TextView>(Resource.Id.book_speed_value_2),
                view.FindViewById<TextView>(Resource.Id.book_speed_value_3),
                view.FindViewById<TextView>(Resource.Id.book_speed_value_4),
                view.FindViewById<TextView>(Resource.Id.book_speed_value_5)
            };

            // 60 steps of 0.05 above 0.5 reach 3.5, matching SPEED_MAX.
            speedSeekBar!.Max = 60;
            
            // Posted so it runs after the view is attached; fire: false shows the starting speed
            // without raising Changed.
            speedSeekBar.Post(() =>
            {
                speedSeekBar.Progress = SpeedToProgress(PlaybackSpeed);
                OnPlaybackSpeedChanged(PlaybackSpeed, fire: false);
            });

            speedPlus!.Click += SpeedPlusOnClick;
            speedMinus!.Click += SpeedMinusOnClick;

            speedSeekBar.ProgressChanged += SpeedSeekBarOnProgressChanged;

            for (int i = 0; i < speedValues.Length; i++)
            {
                speedValues[i].Click += SpeedValueOnClick;
                speedValues[i].Text = $"{defaultSpeedValues[i]:F1}";
            }

            return view;
        }

        public override void OnDestroyView()
        {
            // Invariant culture with "#.##" keeps a dot separator and drops trailing zeros, so
            // progress 10 gives "1" and progress 14 gives "1.2".
            var speed = ProgressToSpeed(speedSeekBar!.Progress)
                .ToString("#.##", System.Globalization.CultureInfo.InvariantCulture);

            Microsoft.AppCenter.Analytics.Analytics.TrackEvent(
                "AudiobookPlayerFragment",
                new Dictionary<string, string>
                {
                    { "ReadingSpeed", speed ?? "" }
                });
            
            speedPlus!.Click -= SpeedPlusOnClick;
            speedMinus!.Click -= SpeedMinusOnClick;
            speedSeekBar!.ProgressChanged -= SpeedSeekBarOnProgressChanged;

            foreach (var speedValueButton in speedValues)
            {
                speedValueButton.Click -= SpeedValueOnClick;
            }
            
            base.OnDestroyView();
        }

        private void SpeedPlusOnClick(object? sender, EventArgs args)
        {
            try
            {
                // Stops at Max; setting Progress in code reports FromUser as false, so this
                // handler raises the change itself and the seek bar handler does not repeat it.
                if(speedSeekBar!.Progress < speedSeekBar.Max)
                {
                    speedSeekBar.Progress++;
                    
                    OnPlaybackSpeedChanged(fire: true);
                }
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }

        private void SpeedMinusOnClick(object? sender, EventArgs? args)
        {
            try
            {
                if(speedSeekBar!.Progress > 0)
                {
                    // Stops at 0, the SPEED_MIN position.
                    speedSeekBar.Progress--;
                    
                    OnPlaybackSpeedChanged(fire: true);
                }
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }

        private void SpeedValueOnClick(object? sender, EventArgs args)
        {
            try
            {
                var viewId = ((global::Android.Views.View)sender!).Id;

                var speedIndex = Array.FindIndex(speedValues, button => button.Id == viewId);
                
                // The preset speed itself is reported, not the rounded-back value; for 1.7 the bar
                // goes to progress 24, which maps back to 1.7 anyway.
                if (speedIndex >= 0)
                {
                    var speed = (float)defaultSpeedValues[speedIndex];
                    
                    speedSeekBar!.Progress = SpeedToProgress(speed);
                    OnPlaybackSpeedChanged(speed, fire: true);
                }
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }

        private void SpeedSeekBarOnProgressChanged(object? sender, SeekBar.ProgressChangedEventArgs args)
        {
            try
            {
                // Only drags by the user fire here; changes made in code are reported by their own
                // handlers.
                if(args.FromUser)
                    OnPlaybackSpeedChanged(fire: true);
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }

        private void OnPlaybackSpeedChanged(bool fire)
        {
            try
            {
                var speed = ProgressToSpeed(speedSeekBar!.Progress);

                OnPlaybackSpeedChanged(speed, fire);
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }
        
        private void OnPlaybackSpeedChanged(float speed, bool fire)
        {
            try
            {
                // Two decimals and the × sign, formatted in the current culture, for example
                // "1.20×".
                speedValue.Text = $"{speed:F2}{MULTIPLICATION_X}";
                
                if (fire)
                    Changed?.Invoke(this, speed);
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }

        public float ProgressToSpeed(int progress)
        {
            var speedStep = SPEED_STEP * progress;
            // Rounding to two places drops floating residue: progress 14 gives 0.7 + 0.5 = 1.2.
            return (float)Math.Round(speedStep + SPEED_MIN, 2);
        }

        public int SpeedToProgress(float speed)
        {
            // Example: 1.2 gives 14; 0.3 gives -4, clamped to 0; 4.0 gives 70, clamped to Max 60.
            // It reads speedSeekBar, so it needs the view to exist.
            var progress = (int)Math.Round((speed - SPEED_MIN) / SPEED_STEP, 0);

            if (progress < 0)
                return 0;
            
            if(progress <= speedSeekBar!.Max)
                return progress;
            
            return speedSeekBar.Max;
        }
    }
}
