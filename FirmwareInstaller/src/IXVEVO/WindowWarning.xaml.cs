using FirmwareInstaller;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;

// This code implements the warning popup that shows error or instruction messages.

namespace IXVEVO
{
    // The popup's look is in the .xaml file with the same name.
    // ret tells the caller which button closed it.
    public partial class WindowWarning : Window
    {
        public WindowWarning(string popupmessage, string titlemessage, string project_name)
        {
            InitializeComponent();

            // The match is by substring, so any culture name containing "ar" switches the whole
            // window to right-to-left.
            if (CultureInfo.CurrentCulture.Name.Contains("ar"))
            {
                this.FlowDirection = FlowDirection.RightToLeft;
            }

            this.Message.Text = popupmessage;
            this.HPWarningTitle.Content = titlemessage;

            // Project names compare exactly and case-sensitively; null gives the generic warning,
            // and any unlisted name gets the do-not-disconnect line.
            if(project_name == null)
            {
                this.WarningText.Text = Strings.Warning;
            }

            else if (project_name == "Hughes")
            {
                this.WarningText.Text = Strings.Warning_Webcam;
            }
            else if (project_name == "Deora")
            {
                this.WarningText.Text = Strings.Warning_USBC_To_USBC;
            }
            else
            {
                this.WarningText.Text = Strings.Warning_DoNotDisconnect;
            }

            // Make the window draggable with the left mouse button
            this.MouseDown += (sender, e) =>
            {
                // DragMove throws unless the left button is down, so other buttons are ignored.
                if (e.ChangedButton == MouseButton.Left)
                    this.DragMove();
            };
        }

        /// <summary>
        /// Set to 0 by OK and 1 by Cancel; it stays at its default 0 if the window closes any other
        /// way.
        /// </summary>
        public int ret;

        private void OnClosePopup(object sender, RoutedEventArgs e)
        {
            ret = 0;
            this.Close();
        }

        private void OnClose(object sender, RoutedEventArgs e)
        {
            ret = 1;
            this.Close();
        }
    }
}
