/*
 * Handles clicks in a tray popup control. One click shows the application's main window or brings
 * it forward. Another opens the about dialog, or raises it if it is already open. A third opens a
 * support address in the system's default handler. A field records whether the modal about dialog
 * is still running, since ShowDialog blocks until it closes.
 */
namespace VdnTray
{
    using System;
    using System.Diagnostics;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;

    /// <summary>
    /// Interaction logic for BlackTrayPopup.xaml
    /// </summary>
    public partial class BlackTrayPopup : UserControl
    {
        /// <summary>
        /// True only while the about dialog opened here is running; cleared when ShowDialog
        /// returns.
        /// </summary>
        private bool mbWindowOpen = false;

        public BlackTrayPopup()
        {
            InitializeComponent();
        }

        private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!Application.Current.MainWindow.IsVisible)
            {
                this.SetMainWidow();
            }
            else
            {
                Application.Current.MainWindow.Activate();
                // Setting Topmost on then off raises the window above others without leaving it
                // pinned on top.
                Application.Current.MainWindow.Topmost = true;
                Application.Current.MainWindow.Topmost = false;
                Application.Current.MainWindow.Focus();
            }

            // Any open about dialog is then raised above the main window.
            foreach (Window window in Application.Current.Windows)
            {
                if (window.GetType() == typeof(VdnAboutDlg))
                {
                    window.Topmost = true;
                    window.Focus();
                }
            }
        }

        private void SetMainWidow()
        {
            Application.Current.MainWindow.Show();
            Application.Current.MainWindow.Activate();
            Application.Current.MainWindow.Topmost = true;
            Application.Current.MainWindow.Topmost = false;
            Application.Current.MainWindow.Focus();
        }

        private void Grid_MouseLeftButtonDown_about(object sender, MouseButtonEventArgs e)
        {
            // A click while the modal dialog runs raises it instead of opening a second one.
            if (this.mbWindowOpen)
            {
                foreach (Window window in Application.Current.Windows)
                {
                    if (window.GetType() == typeof(VdnAboutDlg))
                    {
                        window.Topmost = true;
                        window.Focus();
                    }
                }
                return;
            }

            var aboutDlg = new VdnAboutDlg();
            this.mbWindowOpen = true;
            aboutDlg.ShowDialog();
            this.mbWindowOpen = false;
        }

        private void Hyperlink_RequestNavigate(object sender, MouseButtonEventArgs e)
        {
            String url = "https://support.vendor.example/support";  // default to the vendor support website

            try
            {
                // If reading the setting throws, as when the key is absent, the default address
                // above is kept.
                url = ProxyHelper.configFile.AppSettings.Settings["SupportUrl"].Value;
            }
            catch (Exception)
            {
            }

            Process.Start(new ProcessStartInfo(url));
            // Marks the click handled so it does not bubble further.
            e.Handled = true;
        }
    }
}
