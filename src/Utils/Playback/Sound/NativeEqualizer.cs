/*
 * Wraps an Android Equalizer and a LoudnessEnhancer on one audio session and converts their units:
 * band levels and loudness gain from millibels to whole dB, and center frequencies from milliHertz
 * to Hz.
 */
using Android.Media.Audiofx;
using Java.Lang;
using Object = Java.Lang.Object;

namespace Babel.Android.Utils.Playback.Sound
{
    public class NativeEqualizer : IEqualizer
    {
        private Equalizer Equalizer { get; set; }
        private LoudnessEnhancer LoudnessEnhancer { get; set; }

        public bool Enabled => Equalizer?.Enabled ?? false;

        public int NumberOfBands => Equalizer?.NumberOfBands ?? 0;

        /// <summary>
        /// AmplifierGain is sent in millibels, so this maximum of 15 is 1500 on the enhancer.
        /// </summary>
        public int AmplifierMax => 15;

        public int BandGainMin { get; }
        public int BandGainMax { get; }

        public int AmplifierGain
        {
            // Integer division truncates, so a target gain of 1550 reads back as 15.
            get => LoudnessEnhancer != null ? (int) LoudnessEnhancer.TargetGain / 100 : 0;
            set => LoudnessEnhancer?.SetTargetGain(value * 100);
        }

        public NativeEqualizer(int audioSessionId)
        {
            if (audioSessionId <= 0)
                throw new System.Exception("audioSessionId is null");

            Equalizer = new Equalizer(0, audioSessionId);
            LoudnessEnhancer = new LoudnessEnhancer(audioSessionId);

            // BandGainMin and BandGainMax stay 0 when the device returns no range; otherwise a
            // range of -1500 and 1500 becomes -15 and 15.
            var range = Equalizer.GetBandLevelRange();
            if (range != null)
            {
                BandGainMin = range[0] / 100;
                BandGainMax = range[1] / 100;
            }
        }

        public void SetEnabled(bool enabled)
        {
            Equalizer?.SetEnabled(enabled);
            // Both effects switch together, though Enabled reads only the equalizer.
            LoudnessEnhancer?.SetEnabled(enabled);
        }

        public int GetBandFrequency(int band)
        {
            if (Equalizer == null)
                return 0;

            var value = Equalizer.GetCenterFreq((short) band);
            // A center of 60000 mHz returns 60 Hz.
            return value / 1000;
        }

        public int[] GetBandFrequencyRange(int band)
        {
            var range = Equalizer?.GetBandFreqRange((short) band);
            if (range == null)
                return null;

            range[0] = range[0] / 1000;
            range[1] = range[1] / 1000;
            return range;
        }

        public int GetBandGain(int band)
        {
            if (Equalizer == null)
                return 0;

            var value = Equalizer.GetBandLevel((short) band);
            return value / 100;
        }

        public void SetBandGain(int band, int gain)
        {
            // A gain of 3 dB is sent as 300 millibels.
            Equalizer?.SetBandLevel((short) band, (short) (gain * 100));
        }

        public void Dispose()
        {
            // Each effect is released and then disposed; a second call finds both null and does
            // nothing.
            Equalizer?.Release();
            Equalizer?.Dispose();
            Equalizer = null;

            LoudnessEnhancer?.Release();
            LoudnessEnhancer?.Dispose();
            LoudnessEnhancer = null;
        }
    }
}
