/*
 * Shows whether an upgrade is waiting, using an LED, a label and an update button driven by
 * DvnState notifications. Each relevant notification is reduced to one of three view states, and
 * the controls are redrawn only when that state changes. The button backs up the config file
 * together with its access rules, then asks DvnState to upgrade at once.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.IO;
using System.Security.AccessControl;


namespace VdnTray
{
    /// <summary>
    /// Interaction logic for UpgradeStatus.xaml
    /// </summary>
    public partial class UpgradeStatus : UserControl
    {
        /// <summary>
        /// The last view state drawn; a notification that gives the same state returns early
        /// without touching the controls.
        /// </summary>
        String mPrevViewState = "";
        public UpgradeStatus()
        {
            InitializeComponent();
            DvnState dvn = (DvnState)Application.Current.FindResource("DvnStateData");
            dvn.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(dvn_PropertyChanged);
            ledUpdate.ColorOn = Colors.Green;
            ledUpdate.IsActive = true;
            btnUpdate.Visibility = Visibility.Hidden;
            mUpdate.Content = "Up to date.";
            mUpdate.Foreground = new SolidColorBrush(Colors.Green);
        }

        private void btnUpdate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The backup copies the original's access rules with inheritance turned off, so
                // the copy keeps the original's permissions rather than the folder's.
                if (File.Exists("C:/ProgramData/DVN/VdnTray.exe.config"))
                {
                    File.Copy("C:/ProgramData/DVN/vdnTray.exe.config", "C:/ProgramData/DVN/VdnTray.exe.config.Org");
                    FileInfo fInfoOrig = new FileInfo("C:/ProgramData/DVN/vdnTray.exe.config");
                    FileInfo fInfoBackup = new FileInfo("C:/ProgramData/DVN/VdnTray.exe.config.Org");
                    FileSecurity fSecOrig = fInfoOrig.GetAccessControl();
                    fSecOrig.SetAccessRuleProtection(true, true); // stop inheriting, keep the inherited rules
                    fInfoBackup.SetAccessControl(fSecOrig);
                }
            }
            catch { }

            // The upgrade request goes out whether or not the backup worked; the empty catch hides
            // any copy failure, including an existing backup, which File.Copy will not overwrite.
            DvnState dvn = (DvnState)Application.Current.FindResource("DvnStateData");
            dvn.SendUpgradeDelay(0); //0 - to upgrade NOW
        }

        private void dvn_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
             DvnState dvn = (DvnState)Application.Current.FindResource("DvnStateData");
             switch (e.PropertyName) {
                case "CommState":
                case "StatusUpdate":
                case "DownloadingUpgrade":
                case "SummaryUpdate":
                case "DownloadedVersion":
                case "UpgradeStartTimeout":
                    // Lost communication is checked before the downloaded flag, so it takes
                    // precedence. That state is only recorded and leaves the previous display on
                    // screen.
                    if (!dvn.CommStatus)
                    {
                        if (mPrevViewState == "NoComm")
                        {
                            return;
                        }
                        else
                        {
                            mPrevViewState = "NoComm";
                        }
                    }else if (dvn.DownloadedUpgrade)
                    {
                        if (mPrevViewState == "Downloaded")
                        {
                            return;
                        }
                        ledUpdate.ColorOn = Colors.Red;
                        ledUpdate.IsActive = true;
                        btnUpdate.Visibility = Visibility.Visible;
                        mUpdate.Content = "New update is avaliable.";
                        mUpdate.Foreground = new SolidColorBrush(Colors.Red);
                        mPrevViewState = "Downloaded";
                    } else
                    {
                        if (mPrevViewState == "Latest")
                        {
                            return;
                        }
                        ledUpdate.ColorOn = Colors.Green;
                        ledUpdate.IsActive = true;
                        btnUpdate.Visibility = Visibility.Hidden;
                        mUpdate.Content = "Up to date.";
                        mUpdate.Foreground = new SolidColorBrush(Colors.Green);
                        mPrevViewState = "Latest";
                    }
                    break;
             }
        }
    }
}
