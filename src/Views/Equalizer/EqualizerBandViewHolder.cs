/*
 * Holds the frequency label, gain label and seek bar for one equalizer band row. Every seek bar
 * change refreshes the gain label. Only changes made by the user are sent to EqualizerManager,
 * using the row's adapter position as the band index.
 */
using System;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.Widget;
using AndroidX.RecyclerView.Widget;
using Babel.Android.Utils.Extensions;
using Babel.Android.Utils.Playback.Sound;

namespace Babel.Android.Views.Equalizer
{
    public class EqualizerBandViewHolder : RecyclerView.ViewHolder
    {
        public TextView Frequency { get; }
        public TextView Gain { get; }
        public AppCompatSeekBar BandSeekBar { get; }

        /// <summary>
        /// Constructor used when the runtime wraps an existing Java object. The view properties
        /// stay null in that case.
        /// </summary>
        public EqualizerBandViewHolder(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        public EqualizerBandViewHolder(View itemView) : base(itemView)
        {
            Frequency = itemView.FindViewById<TextView>(Resource.Id.frequency);
            Gain = itemView.FindViewById<TextView>(Resource.Id.gain);
            BandSeekBar = itemView.FindViewById<AppCompatSeekBar>(Resource.Id.band_seek_bar);
            // BindingAdapterPosition is read when the event fires, so a recycled holder always
            // targets the band it is currently bound to.
            BandSeekBar.ProgressChanged += (sender, args) => BandSeekBarOnProgressChanged(BindingAdapterPosition, args.Progress, args.FromUser);
        }

        /// <summary>
        /// Formats the gain with an explicit sign. For example, 5 gives "+5dB", -3 gives "-3dB" and
        /// 0 gives "+0dB".
        /// </summary>
        public void UpdateGain(int gain) => Gain.Text = $"{(gain < 0 ? "" : "+")}{gain}dB";

        private void BandSeekBarOnProgressChanged(int band, int value, bool fromUser)
        {
            UpdateGain(value);
            // Progress set in code, for example while binding, is not written back to the
            // equalizer.
            if (fromUser)
            {
                EqualizerManager.Instance.SetBandGain(band, value);
            }
        }
    }
}
