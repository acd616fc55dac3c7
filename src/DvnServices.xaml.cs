/*
 * Shows the shared list of service sessions along with a status LED and a summary label, and
 * refreshes all three when the shared state raises ServiceUpdate.
 */
using System.Linq;
using System.Media;
using System.Windows;
using System.Windows.Controls;

namespace VdnTray
{
    /// <summary>
    /// Interaction logic for Services.xaml
    /// </summary>
    public partial class DvnServices
    {
        public DvnServices()
        {
            this.InitializeComponent();

            DvnState dvn = (DvnState)Application.Current.FindResource("DvnStateData");
            dvn.PropertyChanged += this.dvn_PropertyChanged;

            // The LED is green when at least one entry has status "data" and gray otherwise.
            this.ledNetwork.ColorOn = dvn.Services.Where(i => i.Status == "data").Count() == 0 ? System.Windows.Media.Colors.Gray : System.Windows.Media.Colors.Green;

            // An empty list gives the no-session text. Otherwise the count of "data" entries is
            // shown; for example, 3 entries with 2 of them "data" shows 2.
            this.lblNetwork.Content = dvn.Services.Count == 0 ? "There are currently no active Connect network sessions." : "There are currently " + dvn.Services.Where(i => i.Status == "data").Count() + " active Connect network Sessions.";
            this.lstServices.ItemsSource = dvn.Services;
        }

        private void dvn_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            DvnState dvn = (DvnState)Application.Current.FindResource("DvnStateData");
            switch (e.PropertyName)
            {
                case "ServiceUpdate":
                    // Reassigning ItemsSource rebinds the list. On update, the label says only
                    // whether any "data" session exists.
                    this.lstServices.ItemsSource = dvn.Services;
                    this.ledNetwork.ColorOn = dvn.Services.Where(i => i.Status == "data").Count() == 0 ? System.Windows.Media.Colors.Gray : System.Windows.Media.Colors.Green;
                    this.lblNetwork.Content = dvn.Services.Count != 0 && dvn.Services.Where(i => i.Status == "data").Count() != 0 ? "There are currently active Connect network sessions." : "There are currently no active Connect network sessions.";
                    break;
            }
        }
    }
}
