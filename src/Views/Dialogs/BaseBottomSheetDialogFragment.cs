/*
 * Base class for bottom-sheet dialogs. It dismisses a fragment that is being restored from saved
 * state, limits the sheet's width on wide screens, and expands a collapsed sheet when it is shown.
 * The show handler is attached in OnViewCreated and detached in OnDestroyView before the base
 * call. Errors in these steps are reported to App Center Crashes and are not rethrown.
 */
using System;
using Android.OS;
using Android.Views;
using Google.Android.Material.BottomSheet;
using Microsoft.AppCenter.Crashes;

namespace Babel.Android.Views.Dialogs;

public abstract class BaseBottomSheetDialogFragment : BottomSheetDialogFragment
{
    public override void OnCreate(Bundle savedInstanceState)
    {
        base.OnCreate(savedInstanceState);
        
        try
        {
            // A non-null bundle means the fragment is being recreated from saved state, so the
            // dialog is closed instead of rebuilt.
            if (IsAdded && savedInstanceState != null)
            {
                Dismiss();
            }
        }
        catch (Exception e)
        {
            Crashes.TrackError(e);
        }
    }

    public override void OnViewCreated(View view, Bundle savedInstanceState)
    {
        base.OnViewCreated(view, savedInstanceState);

        if (Dialog != null)
        {
            Dialog.ShowEvent += DialogOnShowEvent;
        }
    }

    public override void OnDestroyView()
    {
        // Before base, which dismisses the dialog and lets it go.
        if (Dialog != null)
        {
            Dialog.ShowEvent -= DialogOnShowEvent;
        }

        base.OnDestroyView();
    }

    public override void OnStart()
    {
        base.OnStart();
        
        try
        {
            if (Context == null)
            {
                return;
            }

            int displayWidth = Context.Resources.DisplayMetrics.WidthPixels;
            int dialogWidth = (int)Context.Resources.GetDimension(Resource.Dimension.design_bottom_sheet_modal_max_width);
            // Example: if the max width resolves to 640 px on a 1440 px display, the window
            // becomes 640 px wide and full height; on a display 640 px or narrower the layout is
            // left unchanged.
            if (displayWidth > dialogWidth)
            {
                Dialog?.Window?.SetLayout(dialogWidth, ViewGroup.LayoutParams.MatchParent);
            }
        }
        catch (Exception e)
        {
            Crashes.TrackError(e);
        }
    }

    private void DialogOnShowEvent(object sender, EventArgs args)
    {
        try
        {
            var bottomSheet = Dialog?.FindViewById<global::Android.Widget.FrameLayout>(Resource.Id.design_bottom_sheet);
            if (bottomSheet == null)
            {
                return;
            }
            
            var behavior = BottomSheetBehavior.From(bottomSheet);
            // Only a collapsed sheet is expanded; a sheet in any other state, such as hidden or
            // already expanded, is left as it is.
            if (behavior != null && behavior.State == BottomSheetBehavior.StateCollapsed)
            {
                behavior.State = BottomSheetBehavior.StateExpanded;
            }
        }
        catch (Exception e)
        {
            Crashes.TrackError(e);
        }
    }
}
