/*
 * Runs a timed countdown before the flash step and lets the user delay it a limited number of
 * times. The constructor reads the postpone time, countdown length and maximum postpone count from
 * the registry object passed in, and clamps each one to the constants below. StartCountdown runs a
 * BackgroundWorker that ticks every 100 ms and reports the ticks left, so CountdownProgress can
 * update the value and text and call OnCountdown. When the loop ends without being cancelled,
 * OnCountdownElapsed fires. Postpone cancels the worker and arms a DispatcherTimer, and that
 * timer's tick restarts the countdown and calls OnResumePostponed.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;

namespace IXVEVO
{
    internal class Postponer
    {
        public delegate void OnCountdownDelegate();
        public delegate void OnResumePostponedDelegate();
        public delegate void OnCountdownElapsedDelegate(object sender, RoutedEventArgs e);

        // Total time delay (postpone) in seconds
        public int PostponeTimeInSecs { get; private set; }

        // Total count down time
        public int CountdownInSecs { get; private set; }

        // Overall bounds of count down
        public int CountdownProgressMax { get; private set; }

        // Current progress value
        public int CountdownProgressValue { get; private set; }

        // Text to display during countdown
        public string CountDownProgressText { get; private set; }

        // Number of times postponed
        // Each time you try to press Later
        public int PostponeCount{ get; private set; }

        // Total postpone times allowed
        public int PostponeMaxCount { get; private set; }
        public OnCountdownDelegate OnCountdown { get; private set; }
        public OnResumePostponedDelegate OnResumePostponed { get; private set; }
        public OnCountdownElapsedDelegate OnCountdownElapsed { get; private set; }

        // Windows registry
        private HPFirmwareWinRegistry WinRegistry;

        // Threads
        private BackgroundWorker CountdownWorker;
        private DispatcherTimer CountdownPostponeTimer;

        /// <summary>
        /// True while fewer postpones have been made than allowed, so a maximum of 0 never allows
        /// one.
        /// </summary>
        public bool AllowPostpone
        {
            get
            {
                return (PostponeCount < PostponeMaxCount);
            }
        }

        /// <summary>
        /// CountdownProgressMax is the countdown in 100 ms ticks, so the default of 60 seconds
        /// gives 600.
        /// </summary>
        public Postponer(HPFirmwareWinRegistry winRegistry)
        {
            this.WinRegistry = winRegistry;

            // Postpone
            int val = this.WinRegistry.PostponeTime;
            // The registry value is in minutes, so 5 gives 300 seconds, which is inside the range
            // and kept. 1 gives 60, which is raised to 120. A negative value falls back to 3600.
            PostponeTimeInSecs = val * 60;
            if (PostponeTimeInSecs < 0)
            {
                PostponeTimeInSecs = POSTPONE_TIME_DEFAULT;
            }
            else if (PostponeTimeInSecs < POSTPONE_TIME_MIN)
            {
                PostponeTimeInSecs = POSTPONE_TIME_MIN;
            }
            else if (PostponeTimeInSecs > POSTPONE_TIME_MAX)
            {
                PostponeTimeInSecs = POSTPONE_TIME_MAX;
            }
            else
            {
                // Round up to whole minutes
                PostponeTimeInSecs = ((PostponeTimeInSecs + 59) / 60) * 60;
            }

            // Countdown
            CountdownInSecs = this.WinRegistry.PostponeCountdown;
            // The value is taken as seconds: a negative value becomes 60, values below 30 are
            // raised to 30, and values above 600 are capped at 600.
            if (CountdownInSecs < 0)
            {
                CountdownInSecs = COUNTDOWN_DEFAULT;
            }
            else if (CountdownInSecs < COUNTDOWN_MIN)
            {
                CountdownInSecs = COUNTDOWN_MIN;
            }
            else if (CountdownInSecs > COUNTDOWN_MAX)
            {
                CountdownInSecs = COUNTDOWN_MAX;
            }

            // Max postpone count
            PostponeMaxCount = this.WinRegistry.PostponeMax;
            // A negative value becomes 1000, and there is no upper cap.
            if (PostponeMaxCount < 0)
            {
                PostponeMaxCount = POSTPONE_COUNT_DEFAULT;
            }
            else if (PostponeMaxCount < POSTPONE_COUNT_MIN)
            {
                PostponeMaxCount = POSTPONE_COUNT_MIN;
            }

            // End of countdown
            CountdownProgressMax = (CountdownInSecs * 1000 / COUNTDOWN_SLEEP_MS);
        }

        // Time in millisecs between count down progress
        private const int COUNTDOWN_SLEEP_MS = 100;

        // Min count down in seconds
        private const int COUNTDOWN_MIN = 30;

        // Max count down in seconds
        private const int COUNTDOWN_MAX = 600;

        // Default count down in seconds
        private const int COUNTDOWN_DEFAULT = 60;

        // Min postpone time in seconds
        private const int POSTPONE_TIME_MIN = 120;

        // Max postpone time in seconds
        private const int POSTPONE_TIME_MAX = 86400;

        // Default postpone time in seconds
        private const int POSTPONE_TIME_DEFAULT = 3600;

        // Min number of postpone times allowed in this session
        private const int POSTPONE_COUNT_MIN = 0;

        // Default
        private const int POSTPONE_COUNT_DEFAULT = 1000;

        /// <summary>
        /// A new worker is built on every start, so a restart after a postpone does not reuse the
        /// cancelled one. All handlers are attached before RunWorkerAsync, so the first progress
        /// report is not missed.
        /// </summary>
        private void StartCountdown()
        {
            CountdownWorker = new BackgroundWorker();
            CountdownWorker.WorkerReportsProgress = true;
            CountdownWorker.DoWork += CountdownLoop;
            CountdownWorker.WorkerSupportsCancellation = true;
            CountdownWorker.ProgressChanged += CountdownProgress;
            CountdownWorker.RunWorkerCompleted += CountdownCompleted;
            CountdownWorker.RunWorkerAsync();
        }

        /// <summary>
        /// The countdown starts only when onCountdown is given. The other two callbacks are later
        /// invoked without a null check.
        /// </summary>
        public void StartCountdown(OnCountdownDelegate onCountdown, OnResumePostponedDelegate onResumePostponed, OnCountdownElapsedDelegate onCountdownElapsed)
        {
            OnCountdown = onCountdown;
            OnResumePostponed = onResumePostponed;
            OnCountdownElapsed = onCountdownElapsed;
            if (onCountdown != null)
            {
                StartCountdown();
            }
        }

        private void CountdownLoop(object sender, DoWorkEventArgs e)
        {
            // Counts down from the total tick count to 1, for example 600 to 1 for 60 seconds.
            // ReportProgress carries this tick count, not a percentage.
            for (int num = (CountdownInSecs * 1000 / COUNTDOWN_SLEEP_MS); num > 0; num--)
            {
                (sender as BackgroundWorker).ReportProgress(num);
                System.Threading.Thread.Sleep(COUNTDOWN_SLEEP_MS);

                // Cancellation is checked after each sleep, so a stop takes effect within about
                // one tick. Setting Cancel keeps CountdownCompleted from firing the elapsed
                // callback.
                if (CountdownWorker.CancellationPending)
                {
                    e.Cancel = true;
                    return;
                }
            }
        }

        /// <summary>
        /// The seconds shown are ticks times 100 divided by 1000 with integer division, so 455
        /// ticks shows 45.
        /// </summary>
        private void CountdownProgress(object sender, ProgressChangedEventArgs e)
        {
            // Set progress
            CountdownProgressValue = e.ProgressPercentage;

            // Set text below the progress bar
            CountDownProgressText = string.Format(Strings.FlashCountdownFmt, (e.ProgressPercentage * COUNTDOWN_SLEEP_MS / 1000));

            OnCountdown.Invoke();
        }

        /// <summary>
        /// The elapsed callback is skipped only when the loop returned through cancellation.
        /// </summary>
        private void CountdownCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (!e.Cancelled)
            {
                OnCountdownElapsed.Invoke(sender, new RoutedEventArgs());
            }
        }

        /// <summary>
        /// The count increases on every call whether or not AllowPostpone is true.
        /// </summary>
        public void Postpone()
        {
            // Increment count
            PostponeCount++;

            // Stop flash process
            if (CountdownWorker != null)
            {
                CountdownWorker.CancelAsync();
            }

            // Delay flash process
            CountdownPostponeTimer = new DispatcherTimer();
            // Each call creates a new timer, and the tick handler stops whichever timer the field
            // holds at that moment.
            CountdownPostponeTimer.Tick += OnResumePostponedFlash;
            CountdownPostponeTimer.Interval = new TimeSpan(0, 0, PostponeTimeInSecs);
            CountdownPostponeTimer.Start();
        }

        public void StopCountdown()
        {
            if (CountdownWorker != null)
            {
                CountdownWorker.CancelAsync();
            }
        }

        /// <summary>
        /// Stopping the timer first makes the delay fire only once. The countdown restarts only if
        /// a worker was created earlier.
        /// </summary>
        private void OnResumePostponedFlash(object sender, System.EventArgs e)
        {
            CountdownPostponeTimer.Stop();

            // Resume flash
            if (CountdownWorker != null)
            {
                StartCountdown();
            }

            OnResumePostponed.Invoke();
        }
    }
}
