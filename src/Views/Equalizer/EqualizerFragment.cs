/*
 * Bottom sheet for the equalizer, with an enable switch, an amplifier seek bar, per-band rows and
 * five presets. OnCreate prepares EqualizerManager and caches whether it is active. That flag
 * chooses between the full layout and a plain alert dialog, and later lifecycle methods check it
 * because the controls exist only in the active case. Controls are enabled only when the equalizer
 * is enabled and the app is the paid version. A preset is mapped onto the device's bands by
 * frequency-range overlap and applied as serialized settings through EqualizerManager.Load.
 */
using System;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.Widget;
using AndroidX.RecyclerView.Widget;
using Babel.Android.Activities;
using Babel.Android.Utils;
using Babel.Android.Utils.Billing;
using Babel.Android.Utils.Extensions;
using Babel.Android.Utils.Playback.Sound;
using Babel.Android.Views.Dialogs;
using Newtonsoft.Json;

namespace Babel.Android.Views.Equalizer
{
    public class EqualizerFragment : BaseBottomSheetDialogFragment
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Six frequency ranges. Column i of each row in presetGains is the gain for range i.
        /// </summary>
        private readonly int[][] presetFrequencies = new int[][] { new int[] { 0, 50 }, new int[] { 50, 250 }, new int[] { 250, 500 }, new int[] { 500, 4000 }, new int[] { 4000, 8000 }, new int[] { 8000, 20000 } };
        /// <summary>
        /// Row 0 is all zeros and serves as the reset preset. The row index matches the preset
        /// button index.
        /// </summary>
        private readonly int[][] presetGains = new int[][]
        {
            new int[] { 0, 0, 0, 0, 0, 0 }, new int[] { 0, 5, 5, 0, 0, 0 }, new int[] { 0, 5, 5, 0, 0, 5 }, new int[] { 0, 5, 5, 0, -5, 0 }, new int[] { 0, 5, 5, 0, -5, -5 }
        };

        private EqualizerBandAdapter adapter;
        private RecyclerView recyclerView;
        private SwitchCompat equalizerEnabled;
        private TextView amplifierGain;
        private AppCompatSeekBar amplifierSeekBar;
        private TextView[] presets;
        private bool isEqualizerActive;

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            EqualizerManager equalizerManager = EqualizerManager.Instance;
            equalizerManager.Prepare();
            isEqualizerActive = equalizerManager.Active;
        }

        public override Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            if (isEqualizerActive)
            {
                return base.OnCreateDialog(savedInstanceState);
            }

            // When the equalizer is inactive and there is no valid audio session, the dialog
            // explains this and OK opens SettingsActivity. With a valid session, it reports that
            // the equalizer is not supported.
            return EqualizerManager.Instance.AudioSessionId <= 0
                ? new AlertDialog.Builder(Activity, Resource.Style.AlertDialog)
                    .SetMessage(Resource.String.e_switch_to_exoplayer)
                    .SetPositiveButton(
                        Resource.String.ok,
                        (sender, args) => StartActivity(new Intent(Application.Context, typeof(SettingsActivity))))
                    .Create()
                : new AlertDialog.Builder(Activity, Resource.Style.AlertDialog)
                    .SetTitle(Resource.String.e_equalizer)
                    .SetMessage(Resource.String.e_not_supported)
                    .SetPositiveButton(Resource.String.close, (sender, args) => { })
                    .Create();
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            // When the equalizer is inactive, the base view is returned and none of the fields
            // below are assigned.
            return isEqualizerActive
                ? inflater.Inflate(Resource.Layout.fragment_equalizer, container, false)
                : base.OnCreateView(inflater, container, savedInstanceState);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);
            if (!isEqualizerActive)
            {
                return;
            }

            bool paidVersion = BillingManager.IsPaidVersion();
            // Free users always see the equalizer as off, and the switch is disabled for them.
            bool enabled = EqualizerManager.Instance.Enabled && paidVersion;

            equalizerEnabled = view.FindViewById<SwitchCompat>(Resource.Id.equalizer_enabled);
            equalizerEnabled.Checked = enabled;
            equalizerEnabled.Enabled = paidVersion;
            equalizerEnabled.CheckedChange += EqualizerEnabledOnCheckedChange;

            amplifierGain = view.FindViewById<TextView>(Resource.Id.amplifier_gain);
            UpdateAmplifierGain(0);
            amplifierSeekBar = view.FindViewById<AppCompatSeekBar>(Resource.Id.amplifier_seekbar);
            amplifierSeekBar.Max = EqualizerManager.Instance.AmplifierMax;
            amplifierSeekBar.ProgressChanged += AmplifierSeekBarOnProgressChanged;
            amplifierSeekBar.Enabled = enabled;
            // Posting defers the initial progress to a later UI pass. The resulting
            // ProgressChanged has FromUser false, so it updates the label without writing the gain
            // back.
            amplifierSeekBar.Post(() => amplifierSeekBar.Progress = EqualizerManager.Instance.AmplifierGain);

            adapter = new EqualizerBandAdapter();
            recyclerView = view.FindViewById<RecyclerView>(Resource.Id.band_recycler_view);
            recyclerView.SetLayoutManager(new LinearLayoutManager(Activity, LinearLayoutManager.Vertical, false));
            recyclerView.SetAdapter(adapter);

            presets = new TextView[]
            {
                view.FindViewById<TextView>(Resource.Id.resetTextView),
                view.FindViewById<TextView>(Resource.Id.preset_one_text_view),
                view.FindViewById<TextView>(Resource.Id.preset_two_text_view),
                view.FindViewById<TextView>(Resource.Id.preset_three_text_view),
                view.FindViewById<TextView>(Resource.Id.preset_four_text_view)
            };
            for (int i = 0; i < presets.Length; i++) 
            {
                // The buttons are labelled "0" to "4", where "0" is the reset preset.
                presets[i].Text = $"{i}";
                presets[i].Click += PresetOnClick;
                presets[i].Enabled = enabled;
            }

            view.FindViewById<TextView>(Resource.Id.equalizerPremiumHint).Visibility = paidVersion 
                ? ViewStates.Gone
                : ViewStates.Visible;
        }

        public override void OnDestroyView()
        {
            // No controls were created in the inactive case, so there are no handlers to detach.
            if (!isEqualizerActive) 
            {
                base.OnDestroyView();
                return;
            }

            foreach (TextView preset in presets) 
            {
                preset.Click -= PresetOnClick;
            }

            equalizerEnabled.CheckedChange -= EqualizerEnabledOnCheckedChange;
            amplifierSeekBar.ProgressChanged -= AmplifierSeekBarOnProgressChanged;
            base.OnDestroyView();
        }

        private void EqualizerEnabledOnCheckedChange(object sender, CompoundButton.CheckedChangeEventArgs args)
        {
            try
            {
                EqualizerManager.Instance.SetEnabled(args.IsChecked);
                amplifierSeekBar.Enabled = args.IsChecked;
                // Rebinds all band rows after the enabled state changes.
                adapter.NotifyDataSetChanged();
                foreach (TextView preset in presets) 
                {
                    // Reads the manager's Enabled after SetEnabled instead of using the switch
                    // value, so the presets follow the state the manager actually holds.
                    preset.Enabled = EqualizerManager.Instance.Enabled;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        private void AmplifierSeekBarOnProgressChanged(object sender, SeekBar.ProgressChangedEventArgs args)
        {
            try
            {
                UpdateAmplifierGain(args.Progress);
                if (args.FromUser)
                {
                    EqualizerManager.Instance.AmplifierGain = args.Progress;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        private void UpdateAmplifierGain(int gain) => amplifierGain.Text = $"{(gain < 0 ? "" : "+")}{gain}dB";

        private void PresetOnClick(object sender, EventArgs args)
        {
            try
            {
                if (!(sender is View item))
                {
                    return;
                }

                // An unknown id falls back to the reset row.
                int index = item.Id switch
                {
                    Resource.Id.resetTextView => 0,
                    Resource.Id.preset_one_text_view => 1,
                    Resource.Id.preset_two_text_view => 2,
                    Resource.Id.preset_three_text_view => 3,
                    Resource.Id.preset_four_text_view => 4,
                    _ => 0
                };
                SetPreset(presetGains[index]);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                Context?.ShowDefaultErrorToast();
            }
        }

        /// <summary>
        /// Builds settings with Enabled set to true and the current amplifier gain. Each device
        /// band gets the gain of the preset range it overlaps most. The ordering is stable, so ties
        /// go to the earliest range, and a band with no overlap gets range 0. For example, band
        /// [150,600] overlaps [50,250] by 100, [250,500] by 250 and [500,4000] by 100, so it picks
        /// index 2, and preset 3 gives it a gain of 5.
        /// </summary>
        private void SetPreset(int[] preset)
        {
            var equalizerSettings = new EqualizerSettings
            {
                Enabled = true,
                AmplifierGain = EqualizerManager.Instance.AmplifierGain
            };
            var bandGains = new System.Collections.Generic.Dictionary<int, int>();
            for (int i = 0; i < EqualizerManager.Instance.NumberOfBands; i++)
            {
                int frequency = EqualizerManager.Instance.GetBandFrequency(i);
                int[] frequencyRange = EqualizerManager.Instance.GetBandFrequencyRange(i);
                // If any band reports no range, all gains are dropped and the settings carry an
                // empty band map.
                if (frequencyRange == null)
                {
                    bandGains.Clear();
                    break;
                }
                int[] presetFrequencyRange = presetFrequencies
                    .OrderByDescending(pf => Intersection(pf, frequencyRange))
                    .First();
                int presetFrequencyRangeIndex = Array.IndexOf(presetFrequencies, presetFrequencyRange);
                // Gains are keyed by the band's centre frequency. Two bands reporting the same
                // frequency would make Add throw, which PresetOnClick logs and reports with a
                // toast.
                bandGains.Add(frequency, preset[presetFrequencyRangeIndex]);
                Logger.Debug($"[EQ] {i}: ({frequencyRange[0]}, {frequencyRange[1]}) -> ({presetFrequencyRange[0]}, {presetFrequencyRange[1]}) Index={presetFrequencyRangeIndex}");
            }
            equalizerSettings.BandGains = bandGains;
            EqualizerManager.Instance.Load(JsonConvert.SerializeObject(equalizerSettings));
            adapter.NotifyDataSetChanged();
        }

        /// <summary>
        /// Returns the overlap length of two [start,end] ranges. For example, [250,500] and
        /// [150,600] give 500 - 250 = 250, and disjoint ranges give 0.
        /// </summary>
        private static int Intersection(int[] range0, int[] range1) => Math.Max(0, Math.Min(range0[1], range1[1]) - Math.Max(range0[0], range1[0]));
    }
}
