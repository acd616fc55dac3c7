/*
 * Drives a diagnostics page that is bound to itself. It sends fixed or typed requests through
 * VtcComms and shows each reply in a status box. It also toggles an advanced area, and opens a
 * support link and a modal diagnostics dialog. Every request path shares DoneDiagMessage, which
 * writes either the reply or a timeout note into mStatus. Ctrl plus right-click reveals the
 * advanced panel, and a toggle button shows the debug row.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Diagnostics;
using System.Configuration;

namespace VdnTray
{
    /// <summary>
    /// Interaction logic for DvnDiagnostic.xaml
    /// </summary>
    public partial class DvnDiagnostic
    {
        /// <summary>
        /// Stops OpenDiagDlg from opening a second dialog while its modal dialog is still open.
        /// </summary>
        private bool mbWindowOpen = false;
        private string ProviderName = string.Empty;

        public DvnDiagnostic()
        {
            this.InitializeComponent();

            ProviderName = OpenIDConfiguration.ProviderName;
            // Binding to itself lets the XAML reach CmdEnter.
            this.DataContext = this;

            try
            {
                // A missing SupportUrl setting is added with a default and saved before the link
                // is pointed at it. Any exception, including an invalid URI, leaves the link
                // unchanged.
                if (ProxyHelper.configFile.AppSettings.Settings["SupportUrl"] == null)
                {
                    ProxyHelper.configFile.AppSettings.Settings.Add("SupportUrl", "https://contoso.example/support");
                    ProxyHelper.configFile.Save(ConfigurationSaveMode.Modified);
                }
                lnksupport.NavigateUri = new Uri(ProxyHelper.configFile.AppSettings.Settings["SupportUrl"].Value);
            }
            catch (Exception)
            {
            }
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }

        private void Advanced_Click(object sender, RoutedEventArgs e)
        {
            if (this.mAdvancedButton.IsChecked == true)
            {
                // Row 2 holds the status area. Hidden still reserves an element's space, so the
                // row height is also set: 40 shows the row and 0 collapses it.
                this.mLayotGrid.RowDefinitions[2].Height = new GridLength(40.0);
                this.mStatus.Visibility = Visibility.Visible;
                this.pnldebug.Visibility = Visibility.Visible;
            }
            else
            {
                this.mLayotGrid.RowDefinitions[2].Height = new GridLength(0.0);
                this.mStatus.Visibility = Visibility.Hidden;
                this.pnldebug.Visibility = Visibility.Hidden;
            }
        }

        private void ClipboardButton_Click(object sender, RoutedEventArgs e)
        {
            Clipboard.SetText(this.mStatus.Text);
        }

        private void OpenDiagDlg(object sender, RoutedEventArgs e)
        {
            if (this.mbWindowOpen)
                return;

            VdnDiagDlg diagDlg = new VdnDiagDlg();
            this.mbWindowOpen = true;
            // ShowDialog blocks until the dialog closes, so the flag is cleared only after that.
            diagDlg.ShowDialog();
            this.mbWindowOpen = false;
        }

        public void OpenDefaultMailClient()
        {
            string subject = "";

            DvnState dvn = (DvnState)Application.Current.FindResource("DvnStateData");

            subject = "<A href=\"mailto: " + dvn.Email + "\">" + dvn.Email + "</A>";

            subject += "&subject=Connect test dump  from" + dvn.VtcId;
            subject += "&body=" + mStatus.Text;
        }


        private void DiagnosticButton_Click(object sender, RoutedEventArgs e)
        {
            // Sends a fixed request and handles the reply the same way as SendButton_Click.
            string sRequest = "slf";

            if (sRequest.Length > 0)
            {
                VtcComms comms = new VtcComms();
                comms.Request = sRequest;
                comms.CompletionCallback = DoneDiagMessage;
                comms.BeginJsonGetResponseLongerWait();
            }
        }

        private void SendButton_Click(object sender, RoutedEventArgs e)
        {
            string sRequest = this.mSendText.Text;

            // The typed text is sent as the request. Empty text sends nothing and leaves the
            // status box unchanged.
            if (sRequest.Length > 0)
            {
                VtcComms comms = new VtcComms();
                comms.Request = sRequest;
                comms.CompletionCallback = DoneDiagMessage;
                comms.BeginJsonGetResponseLongerWait();
            }
        }
        private void DoneDiagMessage(VtcComms sender, string sMsg)
        {
            // An empty reply means a timeout, and the status text is replaced with a fixed note.
            if (sMsg.Length > 0)
            {
                this.mStatus.Text = sMsg;
            }
            else
            {
                this.mStatus.Text = "Timed out";
            }

        }

        public ICommand CmdEnter
        {
            get
            {
                // Each read builds a new command. Enter routes to SendButton_Click with null
                // arguments, which that handler does not use.
                return new DelegateCommand
                {
                    CommandAction = () =>
                    {
                        this.SendButton_Click(null, null);
                    }
                };
            }
        }

        private void DockPanel_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // With Ctrl held, a right-click toggles the advanced panel. Hiding it also collapses
            // the debug row and unchecks the toggle, so the two stay consistent.
            if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
            {
                if (this.pnlAdvance.Visibility == Visibility.Visible)
                {
                    this.mLayotGrid.RowDefinitions[2].Height = new GridLength(0.0);
                    this.mStatus.Visibility = Visibility.Hidden;
                    this.pnldebug.Visibility = Visibility.Hidden;
                    this.mAdvancedButton.IsChecked = false;
                    this.pnlAdvance.Visibility = Visibility.Hidden;
                }
                else
                    this.pnlAdvance.Visibility = Visibility.Visible;
            }
        }
    }
}
