/*
 * Shows whether the computer is protected, and lets the user switch protection, automatic startup
 * and tray visibility through the shared state object. The same protection test runs in the
 * constructor, in the enable handler and on each relevant state notification. It decides both the
 * message text and which of two icons is shown. The startup and tray handlers only write a flag on
 * the shared state.
 */
using MahApps.Metro.Controls;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using System.IO.Compression;
using System;

namespace VdnTray
{
    /// <summary>
    /// Interaction logic for OnlineStatus.xaml
    /// </summary>
    public partial class OnlineStatus
    {
        public OnlineStatus()
        {
            this.InitializeComponent();
            DvnState dvn = (DvnState)Application.Current.FindResource("DvnStateData");
            dvn.PropertyChanged += this.dvn_PropertyChanged;

            this.mEnabledCb.IsChecked = dvn.IsEnabled;
            // Protected means connected, enabled, a nonzero NumCallps, and either no login needed
            // or a UserName other than "[none]". For example, a computer that is connected and
            // enabled with NumCallps 2, login needed and UserName "[none]" is not protected.
            this.txtOnlineMessage.Text = dvn.DsxConnected && dvn.IsEnabled && dvn.NumCallps != 0 && (dvn.LoginNeeded && dvn.UserName != "[none]" || !dvn.LoginNeeded) ? "This computer is protected" : "This computer is not protected";
            this.SetVisibility(dvn.DsxConnected && dvn.IsEnabled && dvn.NumCallps != 0 && (dvn.LoginNeeded && dvn.UserName != "[none]" || !dvn.LoginNeeded));
            lblDVNStatus.Content = OpenIDConfiguration.ProviderName + " enabled";

        }

        private void SetVisibility(bool isProtected)
        {
            // Exactly one of the two icons is visible at a time.
            this.mFailIcon.Visibility = isProtected ? Visibility.Hidden : Visibility.Visible;
            this.mOkIcon.Visibility = !isProtected ? Visibility.Hidden : Visibility.Visible;
        }

        private void DvnEnabledOff(object sender, System.EventArgs e)
        {
            DvnState dvn = (DvnState)Application.Current.FindResource("DvnStateData");
            dvn.IsEnabled = false;
            // Passing IsEnabled, which is now false, fails the protection test without the other
            // checks.
            this.SetVisibility(dvn.IsEnabled);
        }

        private void DvnEnabledOn(object sender, System.EventArgs e)
        {
            DvnState dvn = (DvnState)Application.Current.FindResource("DvnStateData");
            dvn.IsEnabled = true;
            // The OK icon shows only if the full test passes; this handler does not update the
            // message text.
            this.SetVisibility(dvn.DsxConnected && dvn.IsEnabled && dvn.NumCallps != 0 && (dvn.LoginNeeded && dvn.UserName != "[none]" || !dvn.LoginNeeded));
        }

        private void dvn_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            DvnState dvn = (DvnState)Application.Current.FindResource("DvnStateData");
            switch (e.PropertyName)
            {
                case "CommState":
                case "SummaryUpdate":
                case "StatusUpdate":
                    // Each of these three notifications syncs the checkbox, the text and the icon
                    // from the shared state.
                    mEnabledCb.IsChecked = dvn.IsEnabled;
                    this.txtOnlineMessage.Text = dvn.DsxConnected && dvn.IsEnabled && dvn.NumCallps != 0 && (dvn.LoginNeeded && dvn.UserName != "[none]" || !dvn.LoginNeeded) ? "This computer is protected" : "This computer is not protected";
                    this.SetVisibility(dvn.DsxConnected && dvn.IsEnabled && dvn.NumCallps != 0 && (dvn.LoginNeeded && dvn.UserName != "[none]" || !dvn.LoginNeeded));
                    break;
            }
           
        }

        private void DVNSystemStartup_Checked(object sender, RoutedEventArgs e)
        {
            DvnState dvn = (DvnState)Application.Current.FindResource("DvnStateData");

            dvn.AutomaticStartupCurrent = true;
        }

        private void DVNSystemStartup_Unchecked(object sender, RoutedEventArgs e)
        {
            DvnState dvn = (DvnState)Application.Current.FindResource("DvnStateData");

            dvn.AutomaticStartupCurrent = false;
        }

        private void DVNHideStartup_Checked(object sender, RoutedEventArgs e)
        {
            DvnState dvn = (DvnState)Application.Current.FindResource("DvnStateData");

            // The hide option is the inverse of TrayEnable, so checking it stores false.
            dvn.TrayEnable = false;
        }

        private void DVNHideStartup_Unchecked(object sender, RoutedEventArgs e)
        {
            DvnState dvn = (DvnState)Application.Current.FindResource("DvnStateData");

            dvn.TrayEnable = true;
        }
    }
}
