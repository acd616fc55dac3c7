/*
 * Keeps a panel's enabled state and its version label in step with the shared state object, found
 * in application resources under "DvnStateData", by reacting to that object's change
 * notifications.
 */
using System.Windows;
using System.Windows.Controls;

namespace VdnTray
{
    /// <summary>
    /// Interaction logic for Data.xaml
    /// </summary>
    public partial class DataStatus 
    {
        public DataStatus()
        {
            this.InitializeComponent();
            DvnState dvn = (DvnState)Application.Current.FindResource("DvnStateData");
            dvn.PropertyChanged += this.dvn_PropertyChanged;
        }

        private void dvn_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            DvnState dvn = (DvnState)Application.Current.FindResource("DvnStateData");
            switch (e.PropertyName)
            {
                case "CommState":
                case "StatusUpdate":
                    // The panel is enabled only when the state is enabled and CommStatus is true;
                    // if either is false, the panel is disabled.
                    if (!dvn.IsEnabled || !dvn.CommStatus)
                    this.IsEnabled = false; 
                    else
                    this.IsEnabled = true;
                    break;
                case "DownloadedVersion":
                    // The label shows CurrentVersion.
                    mDvnVersion.Content = dvn.CurrentVersion;
                    break;
            }
        }
    }

    
}
