/*
 * Shows a dialog with a checkbox list and two buttons, configured through the nested Builder. The
 * checked states live in one bool array: list clicks update it in place, and the positive handler
 * receives it. Texts and choices are saved in the instance state and restored in OnCreate, but the
 * handlers are not, so the buttons of a rebuilt dialog only close it.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Support.V7.App;
using AlertDialog = Android.Support.V7.App.AlertDialog;

namespace Babel.Android.Views.Dialogs
{
    public class MultiChoiceDialogFragment : DialogFragment
    {
        /// <summary>
        /// The title and button texts are string resource IDs, not text.
        /// </summary>
        protected int Title { get; set; }
        protected int PositiveButtonText { get; set; }
        protected int NegativeButtonText { get; set; }
        protected string[] ChoiceItems { get; set; }
        protected bool[] CheckedItems { get; set; }
        protected EventHandler<bool[]> PositiveHandler;
        protected EventHandler<DialogClickEventArgs> NegativeHandler;

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // A fresh fragment keeps the values the Builder set; only a recreated fragment reads
            // them from the bundle.
            if (savedInstanceState == null)
                return;

            // A rebuilt fragment (after a rotation) gets back its texts and choices. The handlers
            // belong to the screen that made it and are not kept.
            Title = savedInstanceState.GetInt(nameof(Title));
            PositiveButtonText = savedInstanceState.GetInt(nameof(PositiveButtonText));
            NegativeButtonText = savedInstanceState.GetInt(nameof(NegativeButtonText));
            ChoiceItems = savedInstanceState.GetStringArray(nameof(ChoiceItems));
            CheckedItems = savedInstanceState.GetBooleanArray(nameof(CheckedItems));
        }

        public override void OnSaveInstanceState(Bundle outState)
        {
            base.OnSaveInstanceState(outState);
            outState.PutInt(nameof(Title), Title);
            outState.PutInt(nameof(PositiveButtonText), PositiveButtonText);
            outState.PutInt(nameof(NegativeButtonText), NegativeButtonText);
            outState.PutStringArray(nameof(ChoiceItems), ChoiceItems);
            outState.PutBooleanArray(nameof(CheckedItems), CheckedItems);
        }

        public override Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            // SetMultiChoiceItems pairs ChoiceItems with CheckedItems by index, so the two arrays
            // need the same length.
            return new AlertDialog.Builder(Activity)
                .SetTitle(Title)
                .SetPositiveButton(PositiveButtonText, OnPositiveHandler)
                .SetNegativeButton(NegativeButtonText, OnNegativeHandler)
                .SetMultiChoiceItems(ChoiceItems, CheckedItems, OnMultiChoiceSelectedHandler)
                .Create();
        }

        private void OnPositiveHandler(object sender, DialogClickEventArgs args)
        {
            // The handler receives the live CheckedItems array and is cleared right after, so it
            // runs at most once.
            PositiveHandler?.Invoke(sender, CheckedItems);
            PositiveHandler = null;
        }
        
        private void OnNegativeHandler(object sender, DialogClickEventArgs args)
        {
            NegativeHandler?.Invoke(sender, args);
            NegativeHandler = null;
        }

        private void OnMultiChoiceSelectedHandler(object sender, DialogMultiChoiceClickEventArgs args)
        {
            // Before any recreation, this is the same array the Builder received, so the caller's
            // array shows the ticks even if the dialog is dismissed some other way.
            CheckedItems[args.Which] = args.IsChecked;
        }
        
        public class Builder
        {
            public int Title { get; set; }
            public int PositiveButtonText { get; set; }
            public int NegativeButtonText { get; set; }
            public string[] ChoiceItems { get; set; }
            public bool[] CheckedItems { get; set; }
            public EventHandler<bool[]> PositiveHandler;
            public EventHandler<DialogClickEventArgs> NegativeHandler;

            /// <summary>
            /// Copies the settings into a new fragment. The arrays and handlers are shared by
            /// reference, not copied.
            /// </summary>
            public MultiChoiceDialogFragment Create()
            {
                return new MultiChoiceDialogFragment
                {
                    Title = Title,
                    PositiveButtonText = PositiveButtonText,
                    NegativeButtonText = NegativeButtonText,
                    ChoiceItems = ChoiceItems,
                    CheckedItems = CheckedItems,
                    PositiveHandler = PositiveHandler,
                    NegativeHandler = NegativeHandler
                };
            }
        }

        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
    }
}
