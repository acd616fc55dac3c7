/*
 * Runs the main window and its tray icon, driven by a DvnState object fetched from application
 * resources under the key DvnStateData. Setup subscribes to DvnState property changes and starts a
 * one-second timer. Each tick advances DvnState and then asks every PopupSequencer whether a
 * balloon is due. Status changes run ProcessStatus, which picks the tray icon image and which
 * sequencer is active, so the timer shows balloons only for the current condition. Closing the
 * window only hides it unless DvnState says it is shutting down, and a session logoff ends the
 * process.
 */
using System;
using System.Windows;
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Threading;
using System.IO;
using Hardcodet.Wpf.TaskbarNotification;
using Microsoft.Win32;
using System.Security.AccessControl;

using System.Windows.Threading;

namespace VdnTray
{
    /// <summary>
    /// Interaction logic for DvnWindow.xaml
    /// </summary>
    public partial class DvnWindow : Window
    {
        public  DvnWindow()
        {
            InitializeComponent();
            this.Loaded += new RoutedEventHandler(DvnWindow_Loaded);

            Title = OpenIDConfiguration.ProviderName + " Client";
            SystemEvents.SessionSwitch += new SessionSwitchEventHandler(OnSessionSwitch);
            SystemEvents.PowerModeChanged += new PowerModeChangedEventHandler(OnPowerChange);
            rdoStatus.Click += new RoutedEventHandler(RdoStatus_Click);
            rdoServices.Click += new RoutedEventHandler(RdoServices_Click);
            rdoProxies.Click += new RoutedEventHandler(RdoProxies_Click);
            rdoDiagnostics.Click += new RoutedEventHandler(RdoDiagnostics_Click);
            // When a .Org copy of the config exists, it replaces the live config, the live file
            // gets the copy's access rules, and then the copy is deleted. The rules are read from
            // the copy before that delete, so this order has to stay.
            if(File.Exists("C:/ProgramData/DVN/VdnTray.exe.config.Org"))
            {
                File.Delete("C:/ProgramData/DVN/VdnTray.exe.config");
                File.Copy("C:/ProgramData/DVN/VdnTray.exe.config.Org", "C:/ProgramData/DVN/VdnTray.exe.config");

                FileInfo configInfo = new FileInfo("C:/ProgramData/DVN/vdnTray.exe.config");
                FileInfo orgInfo = new FileInfo("C:/ProgramData/DVN/VdnTray.exe.config.Org");
                FileSecurity fSecurity = orgInfo.GetAccessControl();
                // Marks the rule set as protected from inheritance while keeping the inherited
                // rules as explicit entries, so the config keeps the same effective access.
                fSecurity.SetAccessRuleProtection(true, true);
                configInfo.SetAccessControl(fSecurity);
                             
                File.Delete("C:/ProgramData/DVN/VdnTray.exe.config.Org");
            }
        }

        /// <summary>
        /// Each image load sits in its own empty catch, so a missing image leaves that one control
        /// blank without stopping the others.
        /// </summary>
        void DvnWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                imglogo.Source = Imagehelper.getImage("top-logo-marquee", "top-logo-marquee.png");
                imglogo.Stretch = System.Windows.Media.Stretch.Uniform;
            }
            catch { }
            try
            {
                imgpoweredby.Source = Imagehelper.getImage("nascar-row-right", "nascar-row-right.png");
                imgpoweredby.Stretch = System.Windows.Media.Stretch.Uniform;
            }
            catch { }
            try
            {
                imgPartner1.Source = Imagehelper.getImage("nascar-row-left-0", "nascar-row-left-0.png");
                imgPartner1.Stretch = System.Windows.Media.Stretch.Uniform;
            }
            catch { }
            try
            {
                imgPartner2.Source = Imagehelper.getImage("nascar-row-left-1", "nascar-row-left-1.png");
                imgPartner2.Stretch = System.Windows.Media.Stretch.Uniform;
            }
            catch { }
            try
            {
                imgPartner3.Source = Imagehelper.getImage("nascar-row-left-2", "nascar-row-left-2.png");
                imgPartner3.Stretch = System.Windows.Media.Stretch.Uniform;
            }
            catch { }
        }

        void OnPowerChange(object sender, PowerModeChangedEventArgs e)
        {
            DvnState vs = (DvnState)Application.Current.FindResource("DvnStateData");
            // Only a resume from sleep goes on to the proxy check; status changes, suspend and any
            // other mode return at once.
            switch (e.Mode)
            {
                case PowerModes.Resume:
                    break;
                case PowerModes.StatusChange:
                    return;
                case PowerModes.Suspend:
                    return;
                default:
                    return;
            }
          
                
                // After a resume, if either proxy setting is required and the connection is down
                // or the HTTPS proxy status is unknown, the window switches to the proxies tab,
                // shows the custom proxy message, dims and disables the tabs and raises a warning
                // balloon.
                if (ProxyHelper.getProxyRequired("httpConfig") || ProxyHelper.getProxyRequired("httpsConfig"))
                {
                    if (!vs.DsxConnected || vs.httpsProxyStatus== "HTTPS proxy unknown status")
                    {
                        mTab.SelectedIndex = 2;
                        rdoProxies.IsChecked = true;
                        pnlCustomProxyMessage.Visibility = Visibility.Visible;                       
                        mTab.Opacity = 0.3;
                        mTab.IsEnabled = false;

                        TaskbarIcon tb = new TaskbarIcon();
                        tb.ShowBalloonTip("DVN proxy Info", "Check your Proxy configurations", BalloonIcon.Warning);
                        
                    }
                }
         
        }

        void OnSessionSwitch(object sender, SessionSwitchEventArgs e)
        {
             DvnState vs = (DvnState)Application.Current.FindResource("DvnStateData");
            switch (e.Reason)
            {
                // On logoff, logout is started and the state is marked as shutting down and
                // disabled before the process exits with code 0; nothing after the Exit call runs.
                case SessionSwitchReason.SessionLogoff:
                    vs.StartLogoutProcess();
                    vs.ShuttingDown = true;
                    vs.IsEnabled = false;
                    System.Environment.Exit(0);
                    break;

                 case SessionSwitchReason.SessionLogon:
                    break;
            }
        }

       
        /// <summary>
        /// The four radio buttons map to tab indexes: status 0, services 1, proxies 2, diagnostics
        /// 3.
        /// </summary>
        void RdoDiagnostics_Click(object sender, RoutedEventArgs e)
        {
            mTab.SelectedIndex = 3;
        }
        void RdoProxies_Click(object sender, RoutedEventArgs e)
        {
            mTab.SelectedIndex = 2;
        }
        void RdoServices_Click(object sender, RoutedEventArgs e)
        {
            mTab.SelectedIndex = 1;
        }
        void RdoStatus_Click(object sender, RoutedEventArgs e)
        {
            mTab.SelectedIndex = 0;
        }

        /// <summary>
        /// Closing is cancelled and the window is hidden unless ShuttingDown is set, so the close
        /// box keeps the process and the tray icon alive.
        /// </summary>
        void DvnWindow_Closing(object sender, CancelEventArgs e)
        {
            DvnState vs = (DvnState)Application.Current.FindResource("DvnStateData");
            if (vs.ShuttingDown == false)
            {
                e.Cancel = true;
                this.Hide();
            }
        }

        protected void BecomeShown(EventArgs e)
        {
            DvnState vs = (DvnState)Application.Current.FindResource("DvnStateData");
            vs.PullAdvancedData = true;
        }
        /// <summary>
        /// The tick timer calls DvnState.Tick once a second for the whole life of the window.
        /// </summary>
        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);

            tickTimer.Tick += new EventHandler(TickTimer_Tick);
            tickTimer.Interval = TimeSpan.FromSeconds(1);

            tickTimer.Start();

            DvnState vs = (DvnState)Application.Current.FindResource("DvnStateData");

            vs.PropertyChanged += new PropertyChangedEventHandler(dvn_PropertyChanged);

            // The starting tray visibility follows TrayEnable; later TrayEnable changes are
            // handled in dvn_PropertyChanged.
            if (vs.TrayEnable)
            {
                mbTrayEnabled = true;
            }
            else
            {
                mbTrayEnabled = false;
                MyNotifyIcon.Visibility = Visibility.Hidden;
            }
            // AnnounceStartup runs after the PropertyChanged handler is attached, so any change it
            // raises reaches this window.
            vs.AnnounceStartup();
        }

        void dvn_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            DvnState vs = (DvnState)Application.Current.FindResource("DvnStateData");
            switch (e.PropertyName)
            {
                
                // While disconnected and not waiting for registration, a 30-second timer starts
                // only if it is not already running and showedProxyMessage is set. Reconnecting,
                // or needing registration, stops the timer and clears the flag.
                case "DsxConnected":
                    if (!vs.DsxConnected && !(vs.RegistrationNeeded))
                    {
                        if (!DSXStatusTimer.IsEnabled && showedProxyMessage)
                        {                           
                            DSXStatusTimer.Tick += new EventHandler(DSXStatusTimer_Tick);
                            DSXStatusTimer.Interval = TimeSpan.FromSeconds(30);
                            DSXStatusTimer.Start();
                        }

                    }
                    else
                    {
                        DSXStatusTimer.Stop();
                        showedProxyMessage = false;
                    }
                    break;
                case "AlarmCount":
                case "StatusUpdate":
                case "PasswordModState":
                case "LoginState":
                case "CommState":
                    // A status change brings a hidden window up. Setting Topmost on and then off
                    // raises it to the front without leaving it pinned above other windows.
                    if (!this.IsVisible)
                    {
                        Show();
                        Activate();
                        Topmost = true;  // important
                        Topmost = false; // important
                        this.Focus();         // important
                    }
                    ProcessStatus();
                    break;

                case "ShowConfig":
                    Show();
                    Activate();
                    break;

                // AppSwitch shuts the application down and then ends the process.
                case "AppSwitch":
                    Application.Current.Shutdown();
                    System.Environment.Exit(0);
                    break;

                case "TrayEnable":
                    if (vs.TrayEnable)
                    {
                        mbTrayEnabled = true;
                        MyNotifyIcon.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        mbTrayEnabled = false;
                        MyNotifyIcon.Visibility = Visibility.Hidden;
                    }
                    break;
            }
        }

        void DSXStatusTimer_Tick(object sender, EventArgs e)
        {
            if (Application.Current.FindResource("DvnStateData") == null)
            {
                return;
            }
            DvnState vs = (DvnState)Application.Current.FindResource("DvnStateData");
            // The timer stops itself once it finds the connection still down with the flag still
            // set.
            if (!vs.DsxConnected && showedProxyMessage)
            {
                DSXStatusTimer.Stop();
            }
        }
        /// <summary>
        /// Activates the given sequencer and switches off every other one that is active, setting
        /// mbNotificationChange for each one switched off. With null it only switches them all off,
        /// so at most one of the seven stays active after a call.
        /// </summary>
        private void MakeNoticationActive(PopupSequencer active)
        {
            if (active != null)
            {
                active.Active = true;
                mbNotificationActive = true;
            }

            if (mActivateSeq.Active == true && mActivateSeq != active)
            {
                mActivateSeq.Active = false;
                mbNotificationChange = true;
            }
            if (mLoginSeq.Active == true && mLoginSeq != active)
            {
                mLoginSeq.Active = false;
                mbNotificationChange = true;
            }

            if (mAlarmsSeq.Active == true && mAlarmsSeq != active)
            {
                mbNotificationChange = true;
                mAlarmsSeq.Active = false;
            }
            if (mUnavailableSeq.Active == true && mUnavailableSeq != active)
            {
                mUnavailableSeq.Active = false;
                mbNotificationChange = true;
            }

            if (mUpgradeSeq.Active == true && mUpgradeSeq != active)
            {
                mUpgradeSeq.Active = false;
                mbNotificationChange = true;
            }

            if (mProxySeq.Active == true && mProxySeq != active)
            {
                mProxySeq.Active = false;
                mbNotificationChange = true;

            }

            if (mWarningSeq.Active == true && mWarningSeq != active)
            {
                mWarningSeq.Active = false;
                mbNotificationChange = true;

            }

        }
        /// <summary>
        /// Works out the tray icon and the single active sequencer from DvnState in priority order:
        /// disabled, then no communication, then the registration, connection and login checks.
        /// Later MakeNoticationActive calls switch off earlier ones, so when registration and login
        /// are both needed only the login sequencer ends up active.
        /// </summary>
        private void ProcessStatus()
        {
            DvnState vs = (DvnState)Application.Current.FindResource("DvnStateData");
            string newState = "";

            mbNotificationActive = false;
            mbNotificationChange = false;

            // A disabled state activates no sequencer, so the step below switches them all off.
            if (!vs.IsEnabled)
            {
                newState = "Inactivity.ico";
            }
            else if (!vs.CommStatus)
            {
                newState = "Failure.ico";
                MakeNoticationActive(mUnavailableSeq);
            }
            else
            {
                if (vs.RegistrationNeeded)
                {
                    newState = "Failure.ico";
                    MakeNoticationActive(mActivateSeq);
                }
                else
                {
                    mActivateSeq.Active = false;
                }

                // A lost connection sets the failure icon but does not stop the checks below; a
                // login in progress then replaces it with the connecting icon.
                if (!vs.DsxConnected)
                {
                    newState = "Failure.ico";
                }

                if (vs.LoginInProgress)
                {
                    newState = "Connecting.ico";
                }
                else if (vs.LoginNeeded)
                {
                    newState = "Failure.ico";
                    MakeNoticationActive(mLoginSeq);
                }
                else if (vs.PasswordChangeRequired)
                {
                    newState = "Failure.ico";
                    MakeNoticationActive(mLoginSeq);
                }
                else if (vs.IsLoginWarning)
                {
                    // A login warning keeps the Protected icon, unless a check above failed, and
                    // still starts the warning sequencer.
                    if (newState.Length == 0)
                    {
                        newState = "Protected.ico";
                    }
                    MakeNoticationActive(mWarningSeq);
                }
                else if (!vs.IsOnline)
                {
                    newState = "Failure.ico";
                }
                else if (vs.DownloadedUpgrade)
                {
                    // Upgrade and alarm notices leave the icon alone, so it falls back to
                    // Protected below unless the connection check already chose Failure.
                    MakeNoticationActive(mUpgradeSeq);

                }
                else if (vs.AlarmPresent)
                {
                    MakeNoticationActive(mAlarmsSeq);
                }


                if (newState.Length == 0)
                {
                    newState = "Protected.ico";
                }
            }

            // then see if there are any sequencers that are still active
            if (!mbNotificationActive)
            {
                // Passing null switches off every sequencer still active, which only happens when
                // no branch above picked one.
                MakeNoticationActive(null);
            }
            if (mbNotificationChange)
            {
                // Switching any sequencer off hides the balloon on screen, so a stale message does
                // not stay up.
                MyNotifyIcon.HideBalloonTip();
            }

            // if the current notification state changes, re-announce it
            if (mVisualState != newState)
            {
                // The icon is reloaded only when the chosen file name differs, for example going
                // from Protected.ico to Failure.ico. mVisualState starts empty, so the first pass
                // always sets an icon.
                mVisualState = newState;
                Uri uriSource = new Uri(@"pack://application:,,,/img/" + mVisualState);
                MyNotifyIcon.IconSource = new BitmapImage(uriSource);
                mBallonShowCount = 30;

            }

        }

        public void ShowAlarms()
        {

        }

        /// <summary>
        /// Every sequencer is checked in turn, so several balloons can be requested in one tick.
        /// DoneDisplay restarts that sequencer's schedule even when PutBaloonMessage suppresses the
        /// balloon.
        /// </summary>
        private void CheckBaloonMessage()
        {
            // this will either fire an right away to shed some light on a new connection state
            // or it will queue a delayed display that can be reset if, during the next few seconds
            // a connection failure is resolved.
            if (mActivateSeq.Ready)
            {
                PutBaloonMessage(mActivateSeq.GetDisplayInfo());
                mActivateSeq.DoneDisplay();
            }
            if (mLoginSeq.Ready)
            {
                PutBaloonMessage(mLoginSeq.GetDisplayInfo());
                mLoginSeq.DoneDisplay();
            }
            if (mProxySeq.Ready)
            {
                PutBaloonMessage(mProxySeq.GetDisplayInfo());
                mProxySeq.DoneDisplay();
            }
            if (mAlarmsSeq.Ready)
            {
                PutBaloonMessage(mAlarmsSeq.GetDisplayInfo());
                mAlarmsSeq.DoneDisplay();
            }
            if (mUnavailableSeq.Ready)
            {
                PutBaloonMessage(mUnavailableSeq.GetDisplayInfo());
                mUnavailableSeq.DoneDisplay();
            }
            if (mWarningSeq.Ready)
            {
                PutBaloonMessage(mWarningSeq.GetDisplayInfo());
                mWarningSeq.DoneDisplay();
            }
            if (mUpgradeSeq.Ready)
            {
                PutBaloonMessage(mUpgradeSeq.GetDisplayInfo());
                mUpgradeSeq.DoneDisplay();
            }


        }

        private void PutBaloonMessage(String s)
        {
            DvnState vs = (DvnState)Application.Current.FindResource("DvnStateData");
            // With SurpressAlarms set nothing is shown, but the caller still counts the display.
            if (vs.SurpressAlarms) return;

            MyNotifyIcon.ShowBalloonTip("DVN", s, BalloonIcon.Info);
        }

        void TickTimer_Tick(object sender, EventArgs e)
        {
            if (Application.Current.FindResource("DvnStateData") == null)
            {
                return;
            }
            DvnState vs = (DvnState)Application.Current.FindResource("DvnStateData");
            // Tick runs first, so any status change it raises through PropertyChanged updates the
            // sequencers before they are polled.
            vs.Tick();
            CheckBaloonMessage();
        }

        private void TestButton_Click(object sender, RoutedEventArgs e)
        {
            // just for testing... allow one to set the current state by clicking test button

            DvnState vs = (DvnState)Application.Current.FindResource("DvnStateData");

            // Each click moves to the next of three states, starting at 1: enabled with NumCallps
            // 0, then enabled with 1, then disabled with 0, and round again.
            testState = (testState + 1) % 3;


            switch (testState)
            {

                case 0:
                    vs.IsEnabled = false;
                    vs.NumCallps = 0;
                    break;

                case 1:
                    vs.IsEnabled = true;
                    vs.NumCallps = 0;
                    break;

                case 2:
                    vs.IsEnabled = true;
                    vs.NumCallps = 1;
                    break;
            }
        }

        protected int testState;
        private string mVisualState = "";
        private string mPopuMsg = "";
        private int mBallonShowCount = -1;

        private bool mbUpgradeAvailable = false;
        private bool mbLoginRequired = false;
        private bool mbRegistrationRequired = false;
        private bool mbLoginWarning = false;
        private bool mbHasAlarms = false;
        private bool mbNotificationActive = false;
        private bool mbNotificationChange = false;
        private bool mbTrayEnabled = true;


        /// <summary>
        /// The arguments are low rate, high rate, filter delay, active text and inactive text. Only
        /// the alarms and unavailable sequencers have inactive text, so only they can show a
        /// balloon after their condition clears.
        /// </summary>
        private PopupSequencer mActivateSeq = new PopupSequencer(120, 1200, 30, "Activation Required", "");
        private PopupSequencer mLoginSeq = new PopupSequencer(120, 1200, 30, "User Login Required", "");
        private PopupSequencer mAlarmsSeq = new PopupSequencer(120, 1200, 30, "DVN Alarms", "DVN available");
        private PopupSequencer mUnavailableSeq = new PopupSequencer(120, 1200, 30, "DVN Unavailable", "DVN available");
        private PopupSequencer mUpgradeSeq = new PopupSequencer(120, 1200, 30, "Upgrade Pending", "");
        private PopupSequencer mProxySeq = new PopupSequencer(120, 1200, 30, "Proxy Information required", "");
        /// <summary>
        /// Login warnings repeat sooner, topping out at 600 instead of 1200.
        /// </summary>
        private PopupSequencer mWarningSeq = new PopupSequencer(120, 600, 30, "Login expiring soon", "");

        private DvnState _viewModelStates = new DvnState();
        private DispatcherTimer tickTimer = new DispatcherTimer();

        /// <summary>
        /// This timer is separate from the tick timer and runs only while the disconnected check in
        /// dvn_PropertyChanged keeps it going.
        /// </summary>
        private DispatcherTimer DSXStatusTimer = new DispatcherTimer();
        private bool showedProxyMessage = false;

        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            DvnState vs = (DvnState)Application.Current.FindResource("DvnStateData");

            // Certificates are fetched whenever a selection change leaves the About tab selected.
            if (mAbout.IsSelected)
            {
                vs.GetCertificates();
            }
        }

        /// <summary>
        /// Once the content has rendered, advanced data is requested from the state.
        /// </summary>
        private void Window_ContentRendered(object sender, EventArgs e)
        {
            DvnState vs = (DvnState)Application.Current.FindResource("DvnStateData");
            vs.PullAdvancedData = true;
        }
    }
}
