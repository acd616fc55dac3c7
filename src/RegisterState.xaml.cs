/*
 * Shows registration status as an LED and two text lines, driven by PropertyChanged notifications
 * from the shared DvnState resource. Status notifications go to ProcessStatus, which reduces the
 * DvnState flags to one named state and redraws through ShowInfo only when that name changes.
 * After every notification, if registration is still needed and no registered response has
 * arrived, a modal RegisterDialogWindow opens unless one is already open. The button opens the
 * same dialog on demand.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;

namespace VdnTray
{
    /// <summary>
    /// Interaction logic for RegisterState.xaml
    /// </summary>
    public partial class RegisterState : UserControl
    {
        /// <summary>
        /// The last state chosen by ProcessStatus; it starts empty, so the first computed state
        /// always differs and is drawn.
        /// </summary>
        String mVisualState = "";
        public RegisterState()
        {
            InitializeComponent();
            ledRegistration.IsActive = true;
            ledRegistration.ColorOn = ledRegistration.ColorNull;
            DvnState dvn = (DvnState)Application.Current.FindResource("DvnStateData");
            dvn.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(dvn_PropertyChanged);
            // The starting LED is green only when registration is not needed and the service is
            // online, and red otherwise, before any notification arrives.
            if (dvn.RegistrationNeeded == false && dvn.IsOnline == true) {
                ledRegistration.ColorOn = Colors.Green;
            } else {
                ledRegistration.ColorOn = Colors.Red;
            }
            ledRegistration.IsActive = true;
        }

        private void mButtonCommand_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Only one registration dialog may exist; ShowDialog blocks until it closes.
            int count = Application.Current.Windows.OfType<RegisterDialogWindow>().Count();
            if (count == 0) {
                RegisterDialogWindow dlg = new RegisterDialogWindow();
                dlg.ShowDialog();
            }
        }

        void dvn_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            DvnState dvn = (DvnState)Application.Current.FindResource("DvnStateData");
            RegisterDialogWindow win;

            // Status flags recompute the state, while ID or name changes only redraw the current
            // state so the new values appear.
            switch (e.PropertyName) {
                case "CommState":
                case "StatusUpdate":
                case "DsxConnecting":
                case "DsxConnected":
                case "RegistrationNeeded":
                case "RegistrationFailed":
                    ProcessStatus();
                    break;
                case "VtcId":
                case "VtcName":
                    ShowInfo();
                    break;
                case "SummaryUpdate":
                    break;
            }

            // && binds tighter than ||, so the test reads: registration needed, and either no
            // response yet or a response that, lowercased, is not exactly "vtc is registered".
            // Unlike the dialog's Contains test, this checks for an exact match.
            if ((dvn.RegistrationNeeded == true) && (dvn.RegistrationResponse != null) && (dvn.RegistrationResponse.ToLower() != "vtc is registered") || ((dvn.RegistrationNeeded == true) && (dvn.RegistrationResponse == null))) {
                if (Application.Current.MainWindow.IsVisible == true) { // in case if othe process closes the dvn tray while registration is in progress
                    // Notifications that arrive while a dialog is open find the count at 1 and do
                    // not stack another one.
                    int count = Application.Current.Windows.OfType<RegisterDialogWindow>().Count();
                    if (count == 0) {
                        win = new RegisterDialogWindow();
                        if (!win.IsVisible) {
                            win.ShowDialog();
                        }
                    }
                }
            }

        }

        private void ProcessStatus()
        {
            DvnState dvn = (DvnState)Application.Current.FindResource("DvnStateData");

            // The first true test in this chain wins, so an enabled service with no communication
            // that also needs registration shows "nocomm". "enabled" remains only when no later
            // flag applies.
            String stateNew = "enabled";
            if (dvn.IsEnabled == false) {
                stateNew = "disabled";
            } else if (dvn.IsStarting == true) {
                stateNew = "starting";
            } else if (dvn.CommStatus == false) {
                stateNew = "nocomm";
            } else if (dvn.RegistrationNeeded == true) {
                stateNew = "register";
            } else if (dvn.RegistrationInProgress == true) {
                stateNew = "registering";
            } else if (dvn.DsxConnecting == true) {
                stateNew = "connecting";
            } else if (dvn.DsxConnected == true) {
                stateNew = "connected";
            } else if (dvn.RegistrationFailed == true) {
                stateNew = "regfailed";
            }
            // Repeated notifications with the same result do not rewrite the texts or the LED.
            if (stateNew != mVisualState) {
                mVisualState = stateNew;
                ShowInfo();
            }
        }

        private void ShowInfo()
        {
            DvnState dvn = (DvnState)Application.Current.FindResource("DvnStateData");
            // "enabled" changes nothing, and "connecting" updates the texts but leaves the LED
            // colour as it was.
            switch (mVisualState) { 
                case "enabled":
                    break;
                case "disabled":
                    tbStatus.Text = "Disabled";
                    tbVTCName.Text = "DVN is disabled";
                    break;
                case "nocomm":
                    tbStatus.Text = "Error";
                    tbVTCName.Text = "Can't access DVN App";
                    ledRegistration.ColorOn = ledRegistration.ColorNull;
                    break;
                case "starting":
                    tbStatus.Text = "Starting Registration";
                    ledRegistration.ColorOn = Colors.Yellow;
                    break;
                case "register":
                    tbStatus.Text = "Registration required";
                    tbVTCName.Text = "Registration Key and Pin are required to activate DVN";
                    ledRegistration.ColorOn = Colors.Red;
                    break;
                case "registering":
                    tbStatus.Text = "Registration In Progress";
                    tbVTCName.Text = dvn.RegistrationResponse;
                    ledRegistration.ColorOn = Colors.Yellow;
                    break;
                case "connecting":
                    tbStatus.Text = "Connecting to Server";
                    tbVTCName.Text = "DVN ID " + dvn.VtcId + "/" + dvn.VtcName;
                    break;
                case "connected":
                    tbStatus.Text = "This computer is registered as";
                    tbVTCName.Text = dvn.VtcId;
                    ledRegistration.ColorOn = Colors.Green;
                    break;
                case "regfailed":
                    tbStatus.Text = "Registration Failed";
                    tbVTCName.Text = dvn.RegistrationResponse;
                    ledRegistration.ColorOn = Colors.Red;
                    break;
                default:
                    break;
            }  
        }

    }
}
