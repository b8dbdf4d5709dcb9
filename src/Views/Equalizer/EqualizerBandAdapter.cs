using Android.Views;
using AndroidX.RecyclerView.Widget;
using Babel.Android.Utils.Billing;
using Babel.Android.Utils.Playback.Sound;

namespace Babel.Android.Views.Equalizer
{
    /// <summary>
    /// One row per equalizer band. The seek bar runs from BandGainMin to BandGainMax (dB), so its
    /// progress is the gain itself, negative values included.
    /// </summary>
    public class EqualizerBandAdapter : RecyclerView.Adapter
    {
        public override int ItemCount => EqualizerManager.Instance.NumberOfBands;

        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            if (!(holder is EqualizerBandViewHolder viewHolder))
            {
                return;
            }

            var equalizer = EqualizerManager.Instance;
            var frequency = equalizer.GetBandFrequency(position);
            viewHolder.Frequency.Text = frequency < 1000 ? $"{frequency}Hz" : $"{frequency / 1000f:0.#}kHz";

            var gain = equalizer.GetBandGain(position);
            // Max first: Min may not exceed the current Max.
            viewHolder.BandSeekBar.Max = equalizer.BandGainMax;
            viewHolder.BandSeekBar.Min = equalizer.BandGainMin;
            viewHolder.BandSeekBar.Progress = gain;
            viewHolder.BandSeekBar.Enabled = equalizer.Enabled && BillingManager.IsPaidVersion();
            viewHolder.UpdateGain(gain);
        }

        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            var itemView = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.listitem_equalizer_band, parent, false);
            return new EqualizerBandViewHolder(itemView);
        }
    }
}
