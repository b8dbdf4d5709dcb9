using System;

namespace Babel.Android.Utils.Playback.Sound
{
    /// <summary>
    /// Band equalizer plus amplifier on one audio session.
    /// </summary>
    public interface IEqualizer : IDisposable
    {
        bool Enabled { get; }
        int NumberOfBands { get; }
        int AmplifierMax { get; }
        int BandGainMin { get; }
        int BandGainMax { get; }
        int AmplifierGain { get; set; }

        void SetEnabled(bool enabled);
        int GetBandFrequency(int band);
        int[] GetBandFrequencyRange(int band);
        int GetBandGain(int band);
        void SetBandGain(int band, int gain);
    }
}
