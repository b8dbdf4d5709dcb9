/*
 * Runs a sleep timer whose State is 0 for off, -1 for stopping at the end of a chapter, or
 * otherwise a number of minutes. For minute timers, a stopwatch counts only the time between Start
 * and Stop, so paused playback does not use up the timer. Start schedules a delay for the
 * remaining time, after which Snooze is raised with true. In chapter-end mode nothing is
 * scheduled; the player must call OnChapterEnd, which raises Snooze with the given flag while the
 * timer is active.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NLog;

namespace Babel.Android.Utils.Playback
{
    public class SnoozeManager
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public const int STATE_NONE = 0;
        public const int STATE_CHAPTER_END = -1;

        public event EventHandler<bool> Snooze;

        private CancellationTokenSource cancellationTokenSource;

        public int State { get; protected set; }

        public bool Active { get; protected set; }

        private readonly System.Diagnostics.Stopwatch stopwatch = new();

        public SnoozeManager(int state)
        {
            State = state;
        }

        /// <summary>
        /// Changing the state restarts the count from zero and cancels any pending delay without
        /// starting a new one. Active is left unchanged.
        /// </summary>
        public void Setup(int state)
        {
            State = state;
            stopwatch.Reset();
            StopSnoozeTimer();
        }

        public void Stop()
        {
            Active = false;
            if (State == STATE_NONE || State == STATE_CHAPTER_END)
            {
                return;
            }
            stopwatch.Stop();
            StopSnoozeTimer();
        }

        public void Start()
        {
            Active = true;
            if (State == STATE_NONE || State == STATE_CHAPTER_END)
            {
                return;
            }
            stopwatch.Start();
            // The task is not awaited. StartSnoozeTimer cancels any earlier pending delay, so
            // repeated Start calls leave only one delay pending.
            StartSnoozeTimer().ConfigureAwait(false);
        }

        public void Reset()
        {
            stopwatch.Reset();
        }

        public TimeSpan GetTimeLeft()
        {
            if (State == STATE_NONE || State == STATE_CHAPTER_END)
            {
                return TimeSpan.Zero;
            }
            // For example, State 30 with 12 minutes counted leaves 18 minutes. Once the time is
            // used up this returns zero, so a new delay fires at once.
            var timeLeft = TimeSpan.FromMinutes(State) - stopwatch.Elapsed;
            return timeLeft > TimeSpan.Zero ? timeLeft : TimeSpan.Zero;
        }

        private async Task StartSnoozeTimer()
        {
            cancellationTokenSource?.Cancel();
            cancellationTokenSource = new();
            var cancellationToken = cancellationTokenSource.Token;
            try
            {
                await Task.Run(async () =>
                {
                    await Task.Delay(GetTimeLeft(), cancellationToken);
                    InvokeSnooze();
                }, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // cancelled
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }

        private void StopSnoozeTimer()
        {
            cancellationTokenSource?.Cancel();
        }

        private void InvokeSnooze(bool fire = true)
        {
            // Resetting here means the next Start counts the full period again.
            stopwatch.Reset();
            Snooze?.Invoke(this, fire);
        }

        public bool OnChapterEnd(bool sameTrack)
        {
            if (State != STATE_CHAPTER_END || !Active)
            {
                return false;
            }
            InvokeSnooze(sameTrack);
            return true;
        }

        public static int ValidateSleepTimer(int timer)
        {
            if (timer == STATE_NONE || timer == STATE_CHAPTER_END)
            {
                return timer;
            }
            // Accepts 1 to 180 minutes besides the two special states; any other value throws.
            if (timer <= 0 || timer > 180)
            {
                throw new Exception($"Sleep timer bad value: {timer}");
            }
            return timer;
        }
    }
}
