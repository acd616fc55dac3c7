/*
 * A user control with two buttons. Disable writes ProxyRequired as false for both the http and
 * https config entries, clears the shared DvnState proxy info with empty ProxyData, sets
 * ProxyHelper.forceDisable and then restores the host window. Continue only restores the window.
 */
#region Using Directives

using System.Windows;
using System.Windows.Controls;

#endregion

namespace VdnTray
{
    /// <summary>
    /// Interaction logic for dvnCustomProxyMessage.xaml
    /// </summary>
    public partial class dvnCustomProxyMessage : UserControl
    {
        #region #--Constructor
        public dvnCustomProxyMessage()
        {
            InitializeComponent();
        }
        #endregion

        #region #--Button Click

        private void btnDisablehttp_Click(object sender, RoutedEventArgs e)
        {
            ProxyHelper.SaveAppProxySettingsByName("httpConfig", "ProxyRequired", "false");
            ProxyHelper.SaveAppProxySettingsByName("httpsConfig", "ProxyRequired", "false");
            // The empty host, port and third value stand for "no proxy" in the in-memory state,
            // matching the saved settings above.
            ProxyData httpData = new ProxyData("", "", "");
            ProxyData httpsData = new ProxyData("", "", "");
            // The state object is fetched from application resources rather than created here, so
            // the cleared proxy info lands on the resource-held instance.
            DvnState dvn = (DvnState)Application.Current.FindResource("DvnStateData");
            dvn.SetProxyInfo(httpData, httpsData);
            ProxyHelper.forceDisable = true;
            resetControls();
        }

        private void btnContinue_Click(object sender, RoutedEventArgs e)
        {
            // Continue leaves saved proxy settings untouched.
            resetControls();
        }

        #endregion

        #region #--resetControls

        private void resetControls()
        {
            // The control must sit inside a window that names pnlCustomProxyMessage and mTab.
            // Resetting collapses the panel and gives mTab back full opacity and input.
            Window wndMain = Window.GetWindow(this);
            ((UIElement)wndMain.FindName("pnlCustomProxyMessage")).Visibility = Visibility.Collapsed;
            ((UIElement)wndMain.FindName("mTab")).Opacity = 1;
            ((UIElement)wndMain.FindName("mTab")).IsEnabled = true;
        }

        #endregion
    }
}
