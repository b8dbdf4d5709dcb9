/*
 * Steps through a full-screen sequence of tips, one visible group of views at a time.
 * OnViewCreated collects six tip groups and six advance buttons from the layout and sets the
 * starting step. Every advance button shares NextStepOnClick, which moves the single currentStep
 * counter forward, hiding and showing groups until none is left, then dismisses. OnDestroyView
 * detaches the buttons and drops both arrays.
 */
using System;
using Android.App;
using Android.OS;
using AndroidX.ConstraintLayout.Widget;
using NLog;

namespace Babel.Android.Views.Dialogs
{
    public class PlayerTipsDialog : BaseDialogFragment
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private Group[]? groups;
        
        private global::Android.Widget.Button[]? nextStep;

        private int currentStep;
        
        public override void OnCreate(Bundle? savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetStyle((int)DialogFragmentStyle.NoTitle, Resource.Style.FullScreenDialogStyle);
        }

        public override global::Android.Views.View OnCreateView(
            global::Android.Views.LayoutInflater inflater,
            global::Android.Views.ViewGroup? container, Bundle? savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.audiobook_player_tips_dialog_layout, container, false);
        }

        public override void OnViewCreated(global::Android.Views.View view, Bundle? savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);

            groups = new[]
            {
                view.FindViewById<Group>(Resource.Id.chiptape_tip_group_start),
                view.FindViewById<Group>(Resource.Id.chiptape_tip_group_bookmarks),
                view.FindViewById<Group>(Resource.Id.chiptape_tip_group_bookmarks_menu),
                view.FindViewById<Group>(Resource.Id.chiptape_tip_group_bookmarks_rename),
                view.FindViewById<Group>(Resource.Id.chiptape_tip_group_bookmarks_add),
                view.FindViewById<Group>(Resource.Id.chiptape_tip_group_speed)
            };
            
            nextStep = new[]
            {
                view.FindViewById<global::Android.Widget.Button>(Resource.Id.chiptape_tip_step_1),
                view.FindViewById<global::Android.Widget.Button>(Resource.Id.chiptape_tip_step_2),
                view.FindViewById<global::Android.Widget.Button>(Resource.Id.chiptape_tip_step_3),
                view.FindViewById<global::Android.Widget.Button>(Resource.Id.chiptape_tip_step_4),
                view.FindViewById<global::Android.Widget.Button>(Resource.Id.chiptape_tip_step_5),
                view.FindViewById<global::Android.Widget.Button>(Resource.Id.chiptape_tip_step_6)
            };

            // If the layout has no start group, the walk begins at index 1 instead.
            currentStep = groups[0] != null ? 0 : 1;

            // Buttons absent from the layout come back null and are skipped; any present button
            // advances the same counter, whichever step it belongs to.
            foreach (var button in nextStep)
            {
                if (button != null)
                    button.Click += NextStepOnClick;
            }
        }

        public override void OnDestroyView()
        {
            base.OnDestroyView();

            foreach (var button in nextStep!)
            {
                if (button != null)
                    button.Click -= NextStepOnClick;
            }

            // Clearing the arrays releases the view references once the view is gone.
            groups = null;
            nextStep = null;
        }

        private void NextStepOnClick(object? sender, EventArgs args)
        {
            try
            {
                // Example: with currentStep 5 the last group is hidden and the counter becomes 6,
                // which equals groups.Length, so the dialog is dismissed; a null group at the next
                // index ends the walk the same way.
                groups![currentStep].Visibility = global::Android.Views.ViewStates.Gone;
                
                currentStep++;
                
                if (currentStep < groups!.Length && groups[currentStep] != null)
                {
                    groups[currentStep].Visibility = global::Android.Views.ViewStates.Visible;
                }
                else
                {
                    Dismiss();
                }
            }
            catch (Exception e)
            {
                // Failures, such as a missing current group, are logged and the dialog stays open.
                Logger.Error(e);
            }
        }
    }
}
