/*
 * Provides two file loggers, a countdown-and-postpone timer, and a device-tree rescan. Each logger
 * keeps one shared instance in a static property that its InitializeLog sets. If a file can't be
 * opened, InitializeLog falls back to a writer over a null stream, so callers never get a null
 * Log. Postponer counts down on a BackgroundWorker and reports progress through callbacks.
 * Postpone cancels that countdown and polls with a DispatcherTimer until the postpone period ends,
 * then restarts the countdown. DeviceManagerScan asks Windows to re-enumerate every device,
 * starting from the root node.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using FirmwareInstaller;

namespace IXVEVO.FirmwareInstaller
{
	#region CheckVersionLogWriter
	public class CheckVersionLogWriter : StreamWriter
	{
		public static CheckVersionLogWriter Log { get; private set; }

		public static CheckVersionLogWriter InitializeLog(string logFilePath, bool allowWrite)
		{
			// Logging, file-open failures and fallback all go through App.Log, so App must be set
			// up before this is called.
			App.Log.TraceIn(logFilePath);
			try
			{
				// Disabled or pathless logging gets the null-stream writer, whose AllowWrite stays
				// false, so its WriteLine discards input.
				if (!allowWrite || string.IsNullOrEmpty(logFilePath))
				{
					Log = new CheckVersionLogWriter();
				}
				else
				{
					// The base StreamWriter is opened with append false, so each call overwrites
					// any earlier version log.
					Log = new CheckVersionLogWriter(logFilePath, allowWrite);
				}
			}
			catch (Exception ex) { App.LogException(ex);  Log = new CheckVersionLogWriter(); }
			App.Log.TraceOut();
			return Log;
		}

		private bool AllowWrite { get; set; }
		
		private CheckVersionLogWriter(string filePath, bool allowWrite)
			 : base(filePath, false)
		{
			AllowWrite = allowWrite;
			AutoFlush = true;
		}

		/// <summary>
		/// Wraps the base stream of StreamWriter.Null, so output is thrown away rather than
		/// failing.
		/// </summary>
		private CheckVersionLogWriter() : base(StreamWriter.Null.BaseStream) { }

		public override void WriteLine(string value)
		{
			if (AllowWrite)
				base.WriteLine(value);
		}
	}
	#endregion CheckVersionLogWriter

	#region InstallLogWriter
	public class InstallLogWriter : StreamWriter
	{
		private const string DATE_FORMAT = "[MM/dd/yyyy HH:mm:ss]";

		public static InstallLogWriter Log { get; private set; }

		/// <summary>
		/// Replaces the shared Log on every call, and an empty path gives a discarding writer.
		/// </summary>
		public static InstallLogWriter InitializeLog(string logFilePath, bool append = false) // default not to append
		{
			try
			{
				if (string.IsNullOrEmpty(logFilePath))
				{
					Log = new InstallLogWriter();
				}
				else
				{
					// Appending is dropped once the existing file passes 1,000,000 bytes, so the
					// file is truncated and restarted rather than growing without bound.
					if (append && File.Exists(logFilePath) && new FileInfo(logFilePath).Length > 1000000)
					{
						append = false;
					}

					Log = new InstallLogWriter(logFilePath, append);
				}
			}
			catch (Exception ex) { App.LogException(ex);  Log = new InstallLogWriter(); }
			App.Log.TraceOut();
			return Log;
		}


		private InstallLogWriter(string filePath, bool append = true) : base(filePath, append) { AutoFlush = true; }

		private InstallLogWriter() : base(StreamWriter.Null.BaseStream) { }

		/// <summary>
		/// Each line is echoed to App.Log at verbose level, then written with the DATE_FORMAT
		/// timestamp in brackets placed directly before the text.
		/// </summary>
		public override void WriteLine(string value)
		{
			App.Log.Verbose(value);
			string time = DateTime.Now.ToString(DATE_FORMAT);
			base.WriteLine(time + value);
		}
		public void Error(string message)
		{
			App.Log.Error(message);
			// Goes through the overridden WriteLine, so the timestamp comes before the "ERROR: "
			// prefix.
			WriteLine("ERROR: " + message);
		}
	}
	#endregion InstallLogWriter

	#region class Postponer
	class Postponer
	{
		private const int COUNTDOWN_SLEEP_MS = 100;
		private const int COUNTDOWN_MIN = 30;
		private const int COUNTDOWN_MAX = 600;
		private const int COUNTDOWN_DEFAULT = 60;

		private const int POSTPONE_TIME_MIN = 120;
		private const int POSTPONE_TIME_MAX = 86400;
		private const int POSTPONE_TIME_DEFAULT = 3600;
		private const int POSTPONE_COUNT_MIN = 0;
		private const int POSTPONE_COUNT_DEFAULT = 1000;

		/// <summary>
		/// The worker is recreated on each start, and Postpone and StopCountdown cancel it through
		/// this field.
		/// </summary>
		System.ComponentModel.BackgroundWorker CountdownWorker;
		System.Windows.Threading.DispatcherTimer CountdownPostponeTimer;
		/// <summary>
		/// Set when a postpone begins and cleared when it ends; a null value makes the poll timer
		/// stop itself.
		/// </summary>
		DateTime? postponeStartTime;

		//properties
		public int PostponeTimeInSecs { get; private set; }
		public int CountdownInSecs { get; private set; }

		public int CountdownProgressMax { get; private set; }
		public int CountdownProgressValue { get; private set; }
		public string CountDownProgressText { get; private set; }

		public int PostponeCount { get; private set; }
		public int PostponeMaxCount { get; private set; }
		public bool AllowPostpone { get { return PostponeCount < PostponeMaxCount; } }

		public delegate void OnCountdownDelegate();
		public OnCountdownDelegate OnCountdown { get; private set; }

		public delegate void OnResumePostponedDelegate();
		public OnResumePostponedDelegate OnResumePostponed { get; private set; }

		public delegate void OnCountdownElapsedDelegate(object sender, RoutedEventArgs e);
		public OnCountdownElapsedDelegate OnCountdownElapsed { get; private set; }

		HPFirmwareWinRegistry WinRegistry;

		public Postponer(HPFirmwareWinRegistry winRegistry)
		{
			WinRegistry = winRegistry;

			// The registry value is treated as minutes and multiplied by COUNTDOWN_DEFAULT (60).
			// For example, 2 gives 120 s, 1 gives 60 s, which is raised to POSTPONE_TIME_MIN
			// (120), and 2000 gives 120000 s, which is capped at 86400.
			int min = WinRegistry.PostponeTime;
			PostponeTimeInSecs = min * COUNTDOWN_DEFAULT; // minutes to seconds
			if (PostponeTimeInSecs < 0) PostponeTimeInSecs = POSTPONE_TIME_DEFAULT;
			else if (PostponeTimeInSecs < POSTPONE_TIME_MIN) PostponeTimeInSecs = POSTPONE_TIME_MIN;
			else if (PostponeTimeInSecs > POSTPONE_TIME_MAX) PostponeTimeInSecs = POSTPONE_TIME_MAX;
			else PostponeTimeInSecs = ((PostponeTimeInSecs + 59) / 60) * 60;  // make sure multiples of 60 seconds

			// Negative means use the 60 s default; any other value is clamped into 30..600
			// seconds.
			CountdownInSecs = WinRegistry.PostponeCountdown;
			if (CountdownInSecs < 0) CountdownInSecs = COUNTDOWN_DEFAULT;
			else if (CountdownInSecs < COUNTDOWN_MIN) CountdownInSecs = COUNTDOWN_MIN;
			else if (CountdownInSecs > COUNTDOWN_MAX) CountdownInSecs = COUNTDOWN_MAX;

			// Negative selects 1000. Zero is kept, which makes AllowPostpone false from the start.
			PostponeMaxCount = WinRegistry.PostponeMax;
			if (PostponeMaxCount < 0) PostponeMaxCount = POSTPONE_COUNT_DEFAULT;
			else if (PostponeMaxCount < POSTPONE_COUNT_MIN) PostponeMaxCount = POSTPONE_COUNT_MIN;

			// Number of 100 ms ticks in the countdown; for example, 60 s gives 600.
			CountdownProgressMax = CountdownInSecs * 1000 / COUNTDOWN_SLEEP_MS;
		}

		private void StartCountdown()
		{
			CountdownWorker = new System.ComponentModel.BackgroundWorker();
			CountdownWorker.WorkerReportsProgress = true;
			CountdownWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(CountdownLoop);
			CountdownWorker.WorkerSupportsCancellation = true;
			CountdownWorker.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(CountdownProgress);
			CountdownWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(CountdownCompleted);
			CountdownWorker.RunWorkerAsync();
		}

		/// <summary>
		/// Stores the callbacks even when onCountdown is null, but only starts the worker when it
		/// is non-null. OnCountdown is then called on every tick without a null check.
		/// </summary>
		public void StartCountdown(OnCountdownDelegate onCountdown, OnResumePostponedDelegate onResumePostponed, OnCountdownElapsedDelegate onCountdownElapsed)
		{
			OnCountdown = onCountdown;
			OnResumePostponed = onResumePostponed;
			OnCountdownElapsed = onCountdownElapsed;
			if (onCountdown != null) StartCountdown();
		}

		private void CountdownLoop(object sender, System.ComponentModel.DoWorkEventArgs e)
		{
			// Counts down from CountdownInSecs*10 to 1, one report per 100 ms. Cancellation is
			// noticed only after a sleep, so a cancel takes effect within about one tick.
			int progressMax = CountdownInSecs * 1000 / COUNTDOWN_SLEEP_MS;
			for (int i = progressMax; i > 0; i--)
			{
				(sender as System.ComponentModel.BackgroundWorker).ReportProgress(i);
				System.Threading.Thread.Sleep(COUNTDOWN_SLEEP_MS);
				if (CountdownWorker.CancellationPending)
				{
					e.Cancel = true;
					return;
				}
			}
		}

		private void CountdownProgress(object sender, System.ComponentModel.ProgressChangedEventArgs e)
		{
			CountdownProgressValue = e.ProgressPercentage;
			// The remaining seconds use integer division: tick 600 shows 60, and ticks 1 to 9 show
			// 0.
			CountDownProgressText = string.Format(Strings.FlashCountdownFmt, (e.ProgressPercentage * COUNTDOWN_SLEEP_MS) / 1000);
			OnCountdown();
		}

		private void CountdownCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
		{
			// A cancelled run, from Postpone or StopCountdown, ends without firing the elapsed
			// callback.
			if (e.Cancelled) return;

			OnCountdownElapsed(sender, new System.Windows.RoutedEventArgs());
		}

		public void Postpone()
		{
			// The count is incremented without consulting AllowPostpone.
			PostponeCount++;
			if (CountdownWorker != null)
			{
				CountdownWorker.CancelAsync();
			}

			postponeStartTime = DateTime.Now;
			// Unhooks and stops any earlier poll timer so only one timer ends the postpone.
			if (CountdownPostponeTimer != null)
			{
				CountdownPostponeTimer.Stop();
				CountdownPostponeTimer.Tick -= new EventHandler(OnResumePostponedFlash);
			}
			CountdownPostponeTimer = new System.Windows.Threading.DispatcherTimer();
			CountdownPostponeTimer.Tick += new EventHandler(OnResumePostponedFlash);
			// Polls once a second; the postpone ends on the first tick at or after
			// PostponeTimeInSecs, so it can run up to about one second late.
			CountdownPostponeTimer.Interval = new TimeSpan(0, 0, 1);
			CountdownPostponeTimer.Start();
		}

		public void StopCountdown()
		{
			if (CountdownWorker != null) CountdownWorker.CancelAsync();
		}

		private void OnResumePostponedFlash(object sender, EventArgs e)
		{
			if (!postponeStartTime.HasValue)
			{
				CountdownPostponeTimer.Stop();
				return;
			}

			if (System.DateTime.Now.Subtract(postponeStartTime.Value).TotalSeconds < PostponeTimeInSecs)
				return;

			CountdownPostponeTimer.Stop(); // stop polling
			postponeStartTime = null;

			// The countdown restarts only if one had been started before, and it uses a fresh
			// worker. OnResumePostponed runs after the restart either way.
			if (CountdownWorker != null) StartCountdown(); // restart countdown on main thread
			OnResumePostponed();
		}
	}
	#endregion class Postponer

	#region class DeviceManagerScan
	public class DeviceManagerScan
	{
		public const UInt32 CrSuccess = 0x00000000;
		public const UInt64 CmReenumerateSynchronous = 0x00000001;
		public const UInt64 CmLocateDevnodeNormal = 0x00000000;

		public static UInt32 RescanAllDevices()
		{
			UInt32 deviceInstance = 0;
			// A zero device-ID pointer asks the Windows configuration manager for the root of the
			// device tree.
			UInt32 cr = NativeMethods.CM_Locate_DevNode_Ex(
				ref deviceInstance,
				IntPtr.Zero,
				CmLocateDevnodeNormal,
				IntPtr.Zero);

			if (cr == DeviceManagerScan.CrSuccess)
			{
				// Synchronous mode -- block new device requests to windows until after we finish.
				cr = NativeMethods.CM_Reenumerate_DevNode_Ex(
					deviceInstance,
					DeviceManagerScan.CmReenumerateSynchronous,
					IntPtr.Zero);
			}

			// Returns the first failing configuration-manager result, or CrSuccess (0) when both
			// calls succeed. A failed locate skips the re-enumeration.
			return cr;
		}
	}
	#endregion class DeviceManagerScan
}
