using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.ComponentModel;
using System.Windows.Interop;
using System.Threading.Tasks;

using Postponer = IXVEVO.FirmwareInstaller.Postponer;
using FirmwareInstaller;
using System.Globalization;
using static IXVEVO.FirmwareInstaller.InstallLogWriter;

namespace IXVEVO.FirmwareInstaller
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// Derived from Window.
    /// </summary>
    public partial class MainWindow : Window
    {
        private Postponer FlashPostponer;
        private bool IsUserNotify;
        private bool AllowClose = true;

        /// <summary>
        /// Main window: shows the firmware table and install progress, or in user notification mode the
        /// update/postpone prompt. Uses right-to-left layout for Arabic cultures.
        /// </summary>
        /// <LogTrace>
        /// log.TraceIn() and log.TraceOut() at start and end of the constructor
        /// </LogTrace>
        /// <param name="vm">Main view model</param>
        /// <param name="nonInteractive">Batch mode: no start/close buttons, progress shown</param>
        /// <param name="userNotify">Show the user notification with postpone option</param>
        /// <param name="autoLaunchAfterShutdownUpdate">Launched after a shutdown update: only the close button is shown</param>
        public MainWindow(MainViewModel vm, bool nonInteractive, bool userNotify, bool autoLaunchAfterShutdownUpdate)
        {
            App.Log.TraceIn();

            // The handler is attached before InitializeComponent, but it runs only once the window
            // handle exists, after the constructor has set IsUserNotify. So the resize hook sees
            // the final mode.
            SourceInitialized += MainWindow_SourceInitialized;

            InitializeComponent();
            this.DataContext = vm;

            // The culture name is tested as a substring; for example "ar-SA" switches the layout
            // to right-to-left.
            if (CultureInfo.CurrentCulture.Name.Contains("ar"))
            {
                FlowDirection = FlowDirection.RightToLeft;
            }
            // hide user notification
            UserNotifyText.Visibility = Visibility.Collapsed;
            UserNotifyGrid.Visibility = Visibility.Collapsed;
            UserNotifyButtons.Visibility = Visibility.Collapsed;
            MinHeight = 500;

            // hide shutdown update options
            UpateAutoShutDown.Visibility = Visibility.Collapsed;
            btnUpdateAutoShutDown.Visibility = Visibility.Collapsed;
            btnClose.Visibility = Visibility.Collapsed;

            // if COMMERCIAL hide installed version
            if (vm.Configuration.PackageType == ConfigReader.TYPE.COMMERCIAL)
            {
                InstalledVersionBanner.Visibility = Visibility.Hidden;
            }

            if (userNotify) // user notification
            {
                IsUserNotify = true;
                InstalledVersionBanner.Visibility = Visibility.Hidden;
                Table.Visibility = Visibility.Collapsed;
                UserNotifyButtons.Visibility = Visibility.Visible;
                UserNotifyText.Visibility = Visibility.Visible;
                UserNotifyGrid.Visibility = Visibility.Visible;
                CloseButton.Visibility = Visibility.Collapsed;
                StartButton.Visibility = Visibility.Collapsed;
                ForceCheckBox.Visibility = Visibility.Collapsed;
                RadioUpdate.Visibility = Visibility.Hidden;
                FlashPostponer = new Postponer(vm.WinRegistry);
                // The postpone time is stored in seconds and shown in whole minutes through
                // integer division. For example, 900 seconds shows 15 and 90 seconds shows 1.
                btnPostpone.Content = String.Format(Strings.PostponeFmt, FlashPostponer.PostponeTimeInSecs / 60);
                ResizeMode = ResizeMode.CanResize;
                //Main form size should adjust without overlap (user notifications)
                Width = 400;
                // Clearing the 500 minimum height lets SizeToContent shrink the notification to
                // its few controls.
                MinHeight = 0;
                Topmost = true;
                gridProgressBar.Visibility = Visibility.Collapsed;
            }

            // This block runs after the user notification block, so batch mode also forbids
            // closing in notification mode until the install or countdown finishes.
            if (nonInteractive)     // batch/non-interative args passed
            {
                Visibility = Visibility.Visible;
                AllowClose = false;
                StartButton.Visibility = Visibility.Collapsed;
                ForceCheckBox.Visibility = Visibility.Collapsed;
                CloseButton.Visibility = Visibility.Collapsed;
                ProgressBarStatus.Visibility = Visibility.Visible;
                // With the start button hidden, the install starts once the window is shown.
                if (!userNotify)
                {
                    ContentRendered += (sender, e) => StartButton_Click(StartButton, null);
                }
            }

            // Both conditions must hold. The registry value is treated as a bit mask, so other
            // bits may be set alongside SHUTDOWN_UPDATE_BIT. The close-only layout applies just
            // when this run was launched after a shutdown update.
            if (((vm.WinRegistry.UpdateFirmwareAutoShutdown & vm.WinRegistry.SHUTDOWN_UPDATE_BIT) == vm.WinRegistry.SHUTDOWN_UPDATE_BIT) && autoLaunchAfterShutdownUpdate)
            {
                // 1. updater is in the shutdown update mode and 2. updater is reboot run mode
                // hide all control except finish/close button
                WarningMsg.Visibility = (Table.Visibility == Visibility.Collapsed) ? Visibility.Hidden : Visibility.Collapsed;
                WarningMsg2.Visibility = Visibility.Collapsed;
                ProgressBarStatus.Visibility = Visibility.Collapsed;
                ForceCheckBox.Visibility = Visibility.Collapsed;
                StartButton.Visibility = Visibility.Collapsed;
                RadioUpdate.Visibility = Visibility.Collapsed;
                CloseButton.IsEnabled = true;
                CloseButton.Visibility = Visibility.Visible;
            }

            // Dragging with the left button anywhere in the window moves it.
            MouseDown += (sender, e) => { if (e.ChangedButton == MouseButton.Left) DragMove(); };
            App.Log.TraceOut();
        }
        #region Window hook functions
        private void MainWindow_SourceInitialized(object sender, EventArgs e)
        {
            var interopHelper = new WindowInteropHelper(this);
            int style = GetWindowLong(interopHelper.Handle, GWL_STYLE);

            // The hook is added only for the notification dialog, so resizing is blocked only
            // there. In other modes the sizing border behaves normally.
            if (IsUserNotify) // user notification
            { 
                // hook only for user notification dialog
                ((HwndSource)PresentationSource.FromVisual(this)).AddHook(WindowProc);
            }
        }

        private IntPtr WindowProc(
                   IntPtr hwnd,
                   int msg,
                   IntPtr wParam,
                   IntPtr lParam,
                   ref bool handled)
        {
            if (msg == 0x84 /* WM_NCHITTEST  */)
            {
                // Prevent resizing: the sizing border hit values 0x0A..0x11 are
                // replaced with HTBORDER.
                IntPtr def = DefWindowProc(hwnd, 0x84, wParam, lParam);
                if (def.ToInt32() >= 0x0A && def.ToInt32() <= 0x11)
                {
                    // Setting handled stops WPF's own processing, so the returned HTBORDER is used
                    // and no sizing cursor or drag appears.
                    handled = true;
                    return (IntPtr)(18); // HTBORDER
                }
            }

            // Returning zero with handled left false passes every other message on to the default
            // processing.
            return IntPtr.Zero;
        }

        const int GWL_STYLE = -16;    //WPF's Window Style
        const int WS_SYSMENU = 0x80000; //Window Style for context menu
        const int WS_MAXIMIZEBOX = 0x10000; //Window Style for maximize box

        [DllImport("user32.dll")]
        private static extern IntPtr DefWindowProc(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")]
        static extern int SetWindowLong(IntPtr hwnd, int index, int value);
        [DllImport("user32.dll")]
        static extern int GetWindowLong(IntPtr hwnd, int index);
        #endregion

        #region UI Event Handlers

        /// <summary>
        /// Start button handler: disables the controls, prevents closing and runs the install on a
        /// background thread. The return code follows the install result; the window is updated when done.
        /// </summary>
        /// <LogTrace>
        /// log.TraceIn() and log.TraceOut() at start and end of the handler
        /// </LogTrace>
        /// <param name="sender">Start button</param>
        /// <param name="e">RoutedEvent arguments</param>
        private void StartButton_Click(object sender, RoutedEventArgs e)
        {
            App.Log.TraceIn();
            var vm = (MainViewModel)DataContext;

            // Closing stays blocked from here until the background install finishes. OnClosing
            // cancels any close request in between.
            AllowClose = false;

            CloseButton.IsEnabled = false;
            StartButton.IsEnabled = false;
            RadioUpdate.IsEnabled = false;
            ForceCheckBox.IsEnabled = false;

            // start install
            Task.Run(() =>
            {
                // The install runs off the UI thread so the window keeps repainting the progress
                // bar. Controls must only be touched through the Dispatcher after this point.
                var result = vm.Install(false);
                ((App)Application.Current).ReturnCode = (result == true) ? App.ExitCode.SUCCESS : App.ExitCode.FIRMWARE_UPDATE_FAIL;
                // AllowClose is set before OnFlashCompleted is queued, so the close button enabled
                // there actually works.
                AllowClose = true;
                this.Dispatcher.BeginInvoke(new Action(OnFlashCompleted), null);
            });
            ProgressBarStatus.Visibility = Visibility.Visible;

            App.Log.TraceOut();
        }

        /// <summary>
        /// Restores a maximized window. In user notification mode starts the postpone countdown; when a
        /// postponement ends the window closes if no device with an out-of-date version is connected any more,
        /// otherwise it is shown again. When the countdown elapses the install starts.
        /// </summary>
        /// <param name="sender">main window</param>
        /// <param name="e">event args</param>
        private void OnContentRendered(object sender, EventArgs e)
        {
            if (WindowState == WindowState.Maximized)
            {
                WindowState = WindowState.Normal;
            }

            if (FlashPostponer != null)
            {
                // The countdown keeps the window open: closing is refused until the postponement
                // ends with no outdated device, or the install completes.
                AllowClose = false;
                // OnOKUserNotify is also the elapse callback. When the countdown ends the install
                // starts as if the user had clicked update now.
                FlashPostponer.StartCountdown(() => { }, // do nothing on timer tick
                    () =>                               // call this this on postpone expiration
                    {                                   // check if there is still package connected with out of date version
                        var vm = (MainViewModel)DataContext;
                        vm.CheckPackageFirmware(false);
                        if (vm.PackageVersionOutOfDate == false)
                        {
                            InstallLogWriter.Log.WriteLine("Device with out-of-date package version no longer connected");
                            // AllowClose must be true before Close, otherwise OnClosing cancels
                            // it. Close is marshalled to the UI thread through the Dispatcher.
                            AllowClose = true;
                            Dispatcher.Invoke(() =>
                            {
                                Close();
                            });
                        }
                        else
                        {
                            // The postpone button is shown only while the postponer still allows
                            // another postponement. After that the user can only install.
                            btnPostpone.Visibility = FlashPostponer.AllowPostpone ? Visibility.Visible : Visibility.Collapsed;
                            Visibility = Visibility.Visible;
                        }
                    },
                    OnOKUserNotify);
            }
        }

        /// <summary>
        /// Cancels closing while closing is not allowed (install or countdown running).
        /// </summary>
        /// <param name="sender">main window</param>
        /// <param name="e">CancelEventArgs</param>
        private void OnClosing(object sender, CancelEventArgs e)
        {
            if (AllowClose == false)
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Starts the install from the user notification (update now, update offline or countdown elapsed).
        /// Stops the countdown, shows the table and progress and runs the install on a background thread
        /// if a device with an out-of-date version is still connected.
        /// </summary>
        /// <param name="sender">clicked button</param>
        /// <param name="e">event args</param>
        private void OnOKUserNotify(object sender, RoutedEventArgs e)
        {
            var vm = (MainViewModel)DataContext;
            if (sender == btnUpdateOffline)
            {
                vm.Radio_UpdateOffline = true;
            }

            // FlashPostponer exists only in notification mode, which is the only mode where these
            // buttons and the countdown callback can call this handler.
            FlashPostponer.StopCountdown();

            UserNotifyButtons.Visibility = Visibility.Collapsed;
            UserNotifyText.Visibility = Visibility.Collapsed;
            UserNotifyGrid.Visibility = Visibility.Collapsed;
            Table.Visibility = Visibility.Visible;
            if (vm.Configuration.PackageType != ConfigReader.TYPE.COMMERCIAL)
            {
                InstalledVersionBanner.Visibility = Visibility.Visible;
            }
            ProgressBarStatus.Visibility = Visibility.Visible;
            // start install
            Task.Run(() =>
            {
                InstallLogWriter.Log.WriteLine("User started install");
                // The connected devices are checked again, because the device may have been
                // removed while the prompt or postponement was pending. If none is outdated, the
                // install is skipped and the window just offers close.
                vm.CheckPackageFirmware(true);
                if(!vm.PackageVersionOutOfDate)
                {
                    InstallLogWriter.Log.WriteLine("Device with out-of-date package version no longer connected");
                    AllowClose = true;
                    this.Dispatcher.BeginInvoke(new Action(OnFlashCompleted), null);
                    return;
                }
                // Installed firmware is read only after the package check confirms there is still
                // something to update.
                vm.CheckFirmware(false);
                var result = vm.Install(true);
                ((App)Application.Current).ReturnCode = (result == true) ? App.ExitCode.SUCCESS : App.ExitCode.FIRMWARE_UPDATE_FAIL;
                AllowClose = true;
                this.Dispatcher.BeginInvoke(new Action(OnFlashCompleted), null);
            });
            // Topmost is dropped once the install starts, so the progress window does not stay
            // above other applications.
            Topmost = false;
        }

        /// <summary>
        /// Hides the install controls after the install and shows either the close button or the
        /// shutdown update buttons.
        /// <see cref="MainViewModel"/>
        /// </summary>
        private void OnFlashCompleted()
        {
            var viewModel = (MainViewModel)DataContext;
            WarningMsg.Visibility = (Table.Visibility == Visibility.Collapsed) ? Visibility.Hidden : Visibility.Collapsed;
            WarningMsg2.Visibility = Visibility.Collapsed;
            ProgressBarStatus.Visibility = Visibility.Collapsed;
            ForceCheckBox.Visibility = Visibility.Collapsed;
            StartButton.Visibility = Visibility.Collapsed;
            RadioUpdate.Visibility = Visibility.Collapsed;
            // When a shutdown update is still pending, the plain close button is replaced by the
            // shut-down-now and close-later choices.
            if (viewModel.RemainUserToShutDownUpdate)
            {
                CloseButton.Visibility = Visibility.Collapsed;
                UpateAutoShutDown.Visibility = Visibility.Visible;
                btnUpdateAutoShutDown.IsEnabled = true;
                btnUpdateAutoShutDown.Visibility = Visibility.Visible;
                btnClose.IsEnabled = true;
                btnClose.Visibility = Visibility.Visible;
            }
            else
            {
                CloseButton.IsEnabled = true;
                CloseButton.Visibility = Visibility.Visible;

            }
        }

        /// <summary>
        /// Close handler: closes the window if closing is allowed.
        /// </summary>
        /// <param name="sender">close button</param>
        /// <param name="e">Event Handler arg </param>
        private void OnClose(object sender, RoutedEventArgs e)
        {
            // Clicks while an install is running are ignored, matching what OnClosing enforces for
            // other close requests.
            if (AllowClose)
            {
                Close();
            }
        }

        /// <summary>
        /// Postpone button handler: postpones the update, hides the window and writes the log.
        /// </summary>
        /// <param name="sender">postpone button</param>
        /// <param name="e">event args</param>
        private void OnPostpone(object sender, RoutedEventArgs e)
        {
            FlashPostponer.Postpone();
            // The window is hidden rather than closed, so the process and the postpone countdown
            // keep running and can show the window again.
            Visibility = Visibility.Hidden;
            InstallLogWriter.Log.WriteLine("User postponed");

        }

        private void OnUpdateAutoShutDown(object sender, RoutedEventArgs e)
        {
            if (sender == btnUpdateAutoShutDown)
            {
                App.Log.Information("User click shut down now.");
            }
            else
            {
                App.Log.Information("User click shut down later and close.");
            }
            var viewModel = (MainViewModel)DataContext;
            // update forced shutdown to on
            viewModel.WinRegistry.UpdateFirmwareAutoShutdown = viewModel.WinRegistry.SHUTDOWN_UPDATE_BIT;
            // save top device as installed dock
            String installed_docks = "";
            // Each PNPDeviceID is recorded once even if several firmware rows belong to it. For
            // example, rows A, A and B give "A;B;". An empty list stores an empty string.
            HashSet<String> displayed = new HashSet<String>();
            foreach (var fw in viewModel.DisplayList)
            {
                if (displayed.Contains(fw.PNPDeviceID))
                {
                    continue;
                }
                installed_docks += fw.PNPDeviceID + ";";
                displayed.Add(fw.PNPDeviceID);
            }
            viewModel.WinRegistry.InstalledDock = installed_docks;
            // set HPFWUpdater_Shutdown scheduler to wake laptop from hibernation
            bool wakeUpFromHibernation = OnDemand.SetupSchedulerTask(viewModel.Configuration.PackageName, true, false);
            if (wakeUpFromHibernation == false)
            {
                App.Log.Error("setting scheduler fail. It can't wake up from hibernate");
            }
            // post shutdown command
            if(sender == btnUpdateAutoShutDown)
            {
                viewModel.DoForceShutdown();
            }
            // close HPFirmInstall.exe
            Close();
        }

        /// <summary>
        /// Window state handler: prevents the window from being maximized.
        /// </summary>
        /// <param name="sender">main window</param>
        /// <param name="e">Event handler and arguments to be passed</param>
        private void OnWindowStateChanged(object sender, EventArgs e)  
        {                                                              
            // A maximized state is reverted at once, and OnContentRendered does the same for a
            // window that starts maximized.
            if (WindowState == WindowState.Maximized)
            {
                WindowState = WindowState.Normal;
            }
        }
        #endregion
    }

}
