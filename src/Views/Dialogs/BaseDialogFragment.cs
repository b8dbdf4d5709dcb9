/*
 * Base for plain dialog fragments: when one is recreated from saved state, OnCreate dismisses it
 * at once and reports any exception from that to App Center Crashes.
 */
using System;
using Android.OS;
using AndroidX.Fragment.App;
using Microsoft.AppCenter.Crashes;

namespace Babel.Android.Views.Dialogs;

public abstract class BaseDialogFragment : DialogFragment
{
    public override void OnCreate(Bundle savedInstanceState)
    {
        base.OnCreate(savedInstanceState);
        
        try
        {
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
}
