/*
 * Shows an advanced status panel fed from the shared DvnState resource: a grid of network
 * interfaces, a total/active interface counter, service counts and three firewall indicators. The
 * constructor fills the interface collection once and subscribes to state changes. After that,
 * each NicList change rebuilds the collection and counter, and each ServicesSum change redraws the
 * counts and indicators. A hidden link, shown by ctrl plus right-click, opens the local web page
 * on the state's HTTP port. InterfaceStatus is a read-only name and status pair for binding.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Input;
using System.Windows.Navigation;

namespace VdnTray
{
    /// <summary>
    /// Interaction logic for AdvancedStatus.xaml
    /// </summary>
    /// 
    public partial class AdvancedStatus : UserControl
    {
        /// <summary>
        /// Bound once as the grid's ItemsSource. It is cleared and refilled in place rather than
        /// replaced, so the binding keeps pointing at the same collection.
        /// </summary>
        ObservableCollection<CbNicsItem> mNicItems;
        /// <summary>
        /// Plus0 marks a firewall feature that is on and XMark0 one that is off; both are looked up
        /// once from application resources.
        /// </summary>
        Style mStylePlus;
        Style mStyleMinus;
        /// <summary>
        /// Green and gray fill the firewall icons; light pink and light green are backgrounds for
        /// the interface counter.
        /// </summary>
        Brush mGreen;
        Brush mGray;
        Brush mReddish;
        Brush mGreenish;

        public AdvancedStatus()
        {
            InitializeComponent();

            // hook up for status watch
            DvnState dvn = (DvnState)Application.Current.FindResource("DvnStateData");
            // Subscribing in the constructor rather than on Loaded means updates arrive for the
            // control's whole lifetime, not only while it is shown.
            dvn.PropertyChanged += new PropertyChangedEventHandler(dvn_PropertyChanged);

            // create a collection from the nic status
            mNicItems = new ObservableCollection<CbNicsItem>();
            // Fills the grid only. The counter text and its background stay unset until the first
            // NicList change event.
            foreach (KeyValuePair<string, string> pair in dvn.NicList)
            {
                mNicItems.Add(new CbNicsItem(pair.Key, pair.Value));
            }
            mInterfacesGrid.ItemsSource = mNicItems;

            // styles
            mStylePlus = (Style)Application.Current.FindResource("Plus0");
            mStyleMinus = (Style)Application.Current.FindResource("XMark0");

            // indicator colors
            mGreen = new SolidColorBrush(Colors.Green);
            mGray = new SolidColorBrush(Colors.Gray);
            mReddish = new SolidColorBrush(Colors.LightPink);
            mGreenish = new SolidColorBrush(Colors.LightGreen);
        }
        
        private void dvn_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            DvnState dvn = (DvnState)Application.Current.FindResource("DvnStateData");

            int ifCount;
            int ifCountActive;
            string statusStr;

            switch (e.PropertyName)
            {
                // Rebuilds the whole list, comparing each status case-insensitively through
                // ToLower. For example, statuses Active, down and Connected give 3/2 on a light
                // green background, and an empty list gives 0/0 on light pink.
                case "NicList":
                    // update nic list
                    ifCount = 0;
                    ifCountActive = 0;
                    mNicItems.Clear();
                    foreach (KeyValuePair<string, string> pair in dvn.NicList)
                    {
                        ifCount++;
                        statusStr = pair.Value.ToLower();
                        if (statusStr == "active" || statusStr == "connected")
                            ifCountActive++;
                        mNicItems.Add(new CbNicsItem(pair.Key, pair.Value));
                    }
                    mInterfaces.Text = ifCount.ToString() + "/" + ifCountActive.ToString();
                    if (ifCountActive == 0)
                        mInterfaces.Background = mReddish;
                    else
                        mInterfaces.Background = mGreenish;

                    break;


                // Shows provisioned services over active sessions, so 5 provisioned and 2 active
                // give 5/2. Each firewall value acts as an on/off flag: zero shows the minus style
                // in gray, and any other value shows the plus style in green.
                case "ServicesSum":
                    // update services count
                    mServices.Text = dvn.ProvisionedServicesCount.ToString() + "/" + dvn.ActiveSessionsCount.ToString();

                     // update the fw indicators
                    mFwWhitelistIcon.Style = (dvn.FwIngress == 0) ? mStyleMinus : mStylePlus;
                    mFwFullIcon.Style = (dvn.FwEgress == 0) ? mStyleMinus : mStylePlus;
                    mArpProtectionIcon.Style = (dvn.FwArp == 0) ? mStyleMinus : mStylePlus;
                    mFwWhitelistIcon.Fill = (dvn.FwIngress == 0) ? mGray : mGreen;
                    mFwFullIcon.Fill = (dvn.FwEgress == 0) ? mGray : mGreen;
                    mArpProtectionIcon.Fill = (dvn.FwArp == 0) ? mGray : mGreen;
                    break;
            }
        }

        private void LocalWeb_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Launch in default web browser
            DvnState dvn = (DvnState)Application.Current.FindResource("DvnStateData");
            Uri url = new Uri("http://localhost:" + dvn.HttpPort);
            ProcessStartInfo psInfo = new ProcessStartInfo(url.AbsoluteUri);
            System.Diagnostics.Process.Start(psInfo);
            e.Handled = true; // done
        }

        /// <summary>
        /// Only reveals the link. Nothing in this control hides it again, so once shown it stays
        /// visible.
        /// </summary>
        private void DockPanel_MouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // show web link on ctrl + right mouse down only
            if (System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftCtrl)
                || System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.RightCtrl))
            {
                mWebLinkTextBlock.Visibility = Visibility.Visible;
            }
        }
    }

    /// <summary>
    /// class to bind network interface status
    /// </summary>
    public class InterfaceStatus
    {
        /// <summary>
        /// Both fields are fixed at construction, and Status and StatusString return the same
        /// value.
        /// </summary>
        string mStatus;
        string mName;

        public InterfaceStatus(string name, string status) {
            mName = name;
            mStatus = status;
        }

        public string Name
        {
            get
            {
                return mName;
            }
        }

        public string Status
        {
            get
            {
                return mStatus;
            }
        }
        public string StatusString
        {
            get
            {
                return mStatus;
            }
        }
    }
}
