/*
 * Turns raw touches on one view into player gestures. The constructor sets itself as the view's
 * touch listener and passes every event to a GestureDetectorCompat, whose scroll, double-tap and
 * long-press callbacks come back here and raise events. ControlState holds the gesture chosen at
 * the first scroll of a touch sequence and is cleared on down, up and cancel, so each new touch
 * starts undecided. Horizontal scrolls raise a start event, progress events as a fraction of view
 * width, and a finished event.
 */
using System;
using NLog;
using Android.Views;

using Math = System.Math;
using Babel.Android.Views.Dialogs.Tools;

namespace Babel.Android.Utils.Player
{
    public class GestureControlManager : GestureDetector.SimpleOnGestureListener, View.IOnTouchListener
    {
        private readonly AndroidX.Core.View.GestureDetectorCompat gestureDetector;
        private readonly float displayWidthPixels;
        private static readonly Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        public View View { get; }
        public int PointerCount { get; private set; }
        public GestureControlStates ControlState { get; private set; }

        public event EventHandler Canceled;
        public event EventHandler<(float x, float y)> DoubleTap;
        public event EventHandler LongPress;
        public event EventHandler ScrollHorizontalStart;
        public event EventHandler<float> ScrollHorizontal;
        public event EventHandler ScrollHorizontalFinished;

        public GestureControlManager(View view)
        {
            View = view;
            View.SetOnTouchListener(this);
            displayWidthPixels = View.Context.Resources.DisplayMetrics.WidthPixels;
            ControlState = GestureControlStates.None;
            gestureDetector = new AndroidX.Core.View.GestureDetectorCompat(View.Context, this);
        }

        public void Cancel()
        {
            if (ControlState == GestureControlStates.None) // Has been canceled previously
                return;

            // Once the state is cleared, the next OnScroll in the same touch sequence picks a
            // gesture anew instead of continuing the old one.
            ControlState = GestureControlStates.None;
            Canceled?.Invoke(this, EventArgs.Empty);
        }

        public bool OnTouch(View v, MotionEvent e)
        {
            // The detector sees the event before the state is reset below, so callbacks fired on
            // Up still see the current gesture.
            gestureDetector.OnTouchEvent(e);

            if (e.Action == MotionEventActions.Up) // Always reset the current guesture when all the fingers leave the screen
            {
                // The finished event is raised only for a sequence that was classified as
                // horizontal, which pairs it with the earlier start event.
                if (ControlState == GestureControlStates.ScrollHorizontal)
                {
                    ScrollHorizontalFinished?.Invoke(this, EventArgs.Empty);
                }

                ControlState = GestureControlStates.None;
            }
            else if (e.Action == MotionEventActions.Down)
            {
                ControlState = GestureControlStates.None;
            }
            else if (e.Action == MotionEventActions.Cancel)
            {
                ControlState = GestureControlStates.None;
            }

            // Returning true consumes every event, so the detector keeps receiving the whole
            // sequence and the view's own touch handling does not run.
            return true;
        }

        #region Scroll

        public override bool OnScroll(MotionEvent e1, MotionEvent e2, float distanceX, float distanceY)
        {
            try
            {
                // Check if a control is already being used
                if (ControlState == GestureControlStates.None)
                {
                    PointerCount = e2.PointerCount;
                    // Horizontal means the x step is more than twice the y step: distanceX 10 with
                    // distanceY 3 gives 3.3 and is horizontal, while distanceY 6 gives 1.7 and is
                    // Scroll. A zero distanceY gives infinity and counts as horizontal, and 0/0
                    // gives NaN and counts as Scroll.
                    ControlState = Math.Abs(distanceX / distanceY) > 2 ? GestureControlStates.ScrollHorizontal : GestureControlStates.Scroll;

                    if (ControlState == GestureControlStates.ScrollHorizontal)
                        ScrollHorizontalStart?.Invoke(this, EventArgs.Empty);
                }

                if (ControlState == GestureControlStates.ScrollHorizontal)
                {
                    // Process events match to the gesture currently running
                    if (PointerCount == 1 || e2.PointerCount > 1)
                    {
                        // X
                        float scrollX = e2.GetX() - e1.GetX();
                        // The value is the total displacement since the first down event, not this
                        // callback's step; e.g. 270 px on a 1080 px wide view gives 0.25, and it
                        // is negative when moving left.
                        scrollX /= View.Width;

                        ScrollHorizontal?.Invoke(this, scrollX);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }

            return base.OnScroll(e1, e2, distanceX, distanceY);
        }

        #endregion

        public override bool OnDoubleTap(MotionEvent e)
        {
            try
            {
                // The tap position is given as fractions of the view size, so (0.5, 0.5) is the
                // centre.
                DoubleTap?.Invoke(this, (e.GetX() / View.Width, e.GetY() / View.Height));
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }

            return base.OnDoubleTap(e);
        }

        public override void OnLongPress(MotionEvent e)
        {
            base.OnLongPress(e);
            LongPress?.Invoke(this, EventArgs.Empty);
        }
    }
}
