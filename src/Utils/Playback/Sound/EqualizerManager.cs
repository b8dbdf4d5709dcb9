/*
 * Keeps one shared equalizer for whichever player currently owns an audio session, and remembers
 * its settings as a JSON string so they survive player changes. Bind and Unbind set the session id
 * and call Load. Load always releases the current NativeEqualizer and rebuilds it from the stored
 * string only when settings exist and the session id is positive. Save serializes the live
 * equalizer back into that string. The pass-through members return 0, false or null while no
 * equalizer exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Babel.Android.Utils.Playback.Sound;
using Newtonsoft.Json;
using NLog;

namespace Babel.Android.Utils.Playback.Sound
{
    public class EqualizerSettings
    {
        public bool Enabled { get; set; }
        public int AmplifierGain { get; set; }
        /// <summary>
        /// Keys are band center frequencies in Hz and values are gains in dB, as written by Save.
        /// </summary>
        public Dictionary<int, int> BandGains { get; set; }
    }

    public class EqualizerManager
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public static EqualizerManager Instance { get; } = new EqualizerManager();

        /// <summary>
        /// Last settings string applied or saved; it is cleared when it fails to load.
        /// </summary>
        private string equalizerSettings;

        public int AudioSessionId { get; private set; }
        private IEqualizer Equalizer { get; set; }

        public bool Active => Equalizer != null;

        public bool Enabled => Equalizer?.Enabled ?? false;

        public int NumberOfBands => Equalizer?.NumberOfBands ?? 0;

        public int AmplifierMax => Equalizer?.AmplifierMax ?? 0;

        public int BandGainMin => Equalizer?.BandGainMin ?? 0;

        public int BandGainMax => Equalizer?.BandGainMax ?? 0;

        public int AmplifierGain
        {
            get => Equalizer?.AmplifierGain ?? 0;
            set
            {
                if (Equalizer != null)
                    Equalizer.AmplifierGain = value;
            }
        }

        private EqualizerManager()
        {
        }

        public void Bind(int audioSessionId)
        {
            try
            {
                Logger.Debug($"[Bind] audioSessionId={audioSessionId}");
                AudioSessionId = audioSessionId;
                // Rebuilding through Load reapplies the stored settings to the new session.
                Load();
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }

        public void Unbind()
        {
            try
            {
                AudioSessionId = 0;
                // A zero session makes Load release the equalizer and stop, while the stored
                // settings are kept for the next Bind.
                Load();
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }

        private void Release()
        {
            try
            {
                Equalizer?.Dispose();
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
            finally
            {
                // Cleared in finally, so the manager counts as inactive even if disposal throws.
                Equalizer = null;
            }
        }

        public void SetEnabled(bool enabled)
        {
            Equalizer?.SetEnabled(enabled);
        }

        public int GetBandFrequency(int band)
        {
            return Equalizer?.GetBandFrequency(band) ?? 0;
        }

        public int[] GetBandFrequencyRange(int band)
        {
            return Equalizer?.GetBandFrequencyRange(band);
        }

        public int GetBandGain(int band)
        {
            return Equalizer?.GetBandGain(band) ?? 0;
        }

        public void SetBandGain(int band, int gain)
        {
            Equalizer?.SetBandGain(band, gain);
        }

        public void Prepare()
        {
            try
            {
                // Does nothing if an equalizer exists or no session is bound; otherwise it creates
                // one with effects off and every gain at 0.
                if (Equalizer != null)
                    return;
                if (AudioSessionId <= 0)
                    return;

                Equalizer = new NativeEqualizer(AudioSessionId);
                Equalizer.SetEnabled(false);
                Equalizer.AmplifierGain = 0;

                for (var i = 0; i < NumberOfBands; i++)
                    Equalizer.SetBandGain(i, 0);
            }
            catch (Exception e)
            {
                Logger.Error(e);
                Release();
            }
        }

        public void Load()
        {
            Load(equalizerSettings);
        }

        public void Load(string serialized)
        {
            try
            {
                equalizerSettings = serialized;
                // The previous equalizer is released before parsing, so empty or missing settings
                // leave none active.
                Release();

                var settings = string.IsNullOrEmpty(serialized)
                    ? null
                    : JsonConvert.DeserializeObject<EqualizerSettings>(serialized);
                if (settings == null)
                    return;
                if (AudioSessionId <= 0)
                    return;

                Equalizer = new NativeEqualizer(AudioSessionId);
                Equalizer.SetEnabled(settings?.Enabled ?? false);
                // Capped at AmplifierMax, so a saved 20 becomes 15 with NativeEqualizer.
                AmplifierGain = Math.Min(AmplifierMax, settings?.AmplifierGain ?? 0);

                var bands = settings?.BandGains;

                for (var i = 0; i < NumberOfBands; i++)
                    if (bands == null || !bands.Any())
                    {
                        SetBandGain(i, 0);
                    }
                    else
                    {
                        var frequency = GetBandFrequency(i);
                        // Each band takes the saved gain whose frequency is nearest its own
                        // center, and the next lines clamp it to the device range. For example,
                        // with saved {60: 3, 250: -2}, a band centered at 200 Hz is 140 and 50
                        // away, so it gets -2.
                        var gain = bands.OrderBy(pair => Math.Abs(pair.Key - frequency)).First().Value;
                        gain = Math.Min(gain, BandGainMax);
                        gain = Math.Max(gain, BandGainMin);
                        SetBandGain(i, gain);
                    }
            }
            catch (Exception e)
            {
                Logger.Error(e);

                // Dropping the bad string means later Load calls without an argument leave the
                // equalizer off.
                equalizerSettings = null;
                Release();
            }
        }

        public string Save()
        {
            try
            {
                // Without a live equalizer, the last stored string is returned unchanged.
                if (Equalizer == null)
                    return equalizerSettings;

                var bands = new Dictionary<int, int>();
                for (var i = 0; i < NumberOfBands; i++)
                {
                    var frequency = GetBandFrequency(i);
                    var gain = GetBandGain(i);
                    // Add throws if two bands report the same center frequency, and the catch then
                    // returns null.
                    bands.Add(frequency, gain);
                }

                var settings = new EqualizerSettings
                {
                    Enabled = Enabled,
                    AmplifierGain = AmplifierGain,
                    BandGains = bands
                };

                equalizerSettings = JsonConvert.SerializeObject(settings);
                return equalizerSettings;
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return null;
            }
        }
    }
}
