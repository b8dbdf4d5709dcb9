/*
 * Turns BottomSheetBehavior callbacks into .NET events: each slide offset and state change is
 * raised again with the sheet view as sender, and nothing happens when no handler is attached.
 */
using System;
using Android.Views;

using Google.Android.Material.BottomSheet;

using Math = System.Math;

namespace Babel.Android.Utils.Player
{
    public class CustomBottomSheetCallback : BottomSheetBehavior.BottomSheetCallback
    {
        public event EventHandler<float> Slide;
        public event EventHandler<int> StateChanged;

        public override void OnSlide(View bottomSheet, float slideOffset)
        {
            Slide?.Invoke(bottomSheet, slideOffset);            
        }

        public override void OnStateChanged(View bottomSheet, int newState)
        {
            StateChanged?.Invoke(bottomSheet, newState);
        }
    }
}
