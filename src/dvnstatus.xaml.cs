/*
 * Backs a status panel that shows traffic counters, two firewall indicator lights and a list of
 * network interfaces taken from the shared DvnState resource. The constructor seeds the list and
 * subscribes to property changes. SummaryUpdate refreshes the counters and lights, while
 * ServiceUpdate or NicList rebuilds the interface list in place and picks a default selection.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;


namespace VdnTray
{
    /// <summary>
    /// Interaction logic for dvnstatus.xaml
    /// </summary>
    public partial class DvnStatus : UserControl
    {
        public DvnStatus()
        {
            DvnState vs = (DvnState)Application.Current.FindResource("DvnStateData");

            // The list is built before InitializeComponent and bound once; later rebuilds clear
            // and refill the same ObservableCollection, so the bound control follows without
            // rebinding.
            mNicItems = new ObservableCollection<CbNicsItem>();
            // A Loading placeholder sits at index 0, ahead of the interfaces known now, so the
            // initial selection of index 0 shows it until the first rebuild clears it.
            mNicItems.Add(new CbNicsItem("Loading", "--"));

            foreach (KeyValuePair<string, string> localNic in vs.NicList)
            {
                mNicItems.Add(new CbNicsItem(localNic.Key, localNic.Value));
            }

            InitializeComponent();

            vs.PropertyChanged += new PropertyChangedEventHandler(dvn_PropertyChanged);

            mInterfaces.ItemsSource = Interfaces;
            mInterfaces.SelectedIndex = 0;
        }
        private String formatNumber(Int64 value)
        {
            // Scales by thousands with one optional decimal: 1,234,567 gives 1.2 M, 2,000 gives 2
            // K, and 999 or any negative value prints as is.
            if (value >= 1000000000000)
            {
                return (value / 1000000000000.0).ToString("0.#") + " T";
            }
            if (value >= 1000000000)
            {
                return (value / 1000000000.0).ToString("0.#") + " B";
            }
            else if (value >= 1000000)
            {
                return (value / 1000000.0).ToString("0.#") + " M";
            }
            else if (value >= 1000)
            {
                return (value / 1000.0).ToString("0.#") + " K";
            }
            else
            {
                return value.ToString();
            }
        }

        private void dvn_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            DvnState vs = (DvnState)Application.Current.FindResource("DvnStateData");
            switch (e.PropertyName)
            {
                case "SummaryUpdate":
                    mPacketRxDetail.Text = formatNumber(vs.NicRecv);
                    mPacketTxDetail.Text = formatNumber(vs.NicSent);

                  
                    // A flag counts as on only when it equals exactly 1, and the firewall light is
                    // on when either direction is.
                    ledARP.IsActive = (vs.FwArp == 1);
                    ledFirewall.IsActive = (vs.FwEgress == 1) || (vs.FwIngress == 1);

                    ledARP.ColorOn = (vs.FwArp == 1) ? Colors.Green : Colors.Gray;
                    ledFirewall.ColorOn = ((vs.FwEgress == 1) || (vs.FwIngress == 1)) ? Colors.Green : Colors.Gray;
                    break;

                case "ServiceUpdate":
                case "NicList":
                    mNicItems.Clear();
                    int connectedIndex = -1;
                    int enabledIndex = -1;
                    int i = 0; //localcount recieved
                    // The selection prefers the first interface reported connected, then the first
                    // enabled, then index 0. For the values enabled, connected, disabled it picks
                    // index 1.
                    foreach (KeyValuePair<string, string> localNic in vs.NicList)
                    {
                        mNicItems.Add(new CbNicsItem(localNic.Key, localNic.Value));
                        // set item will pick the highest preference choice
                        if ((localNic.Value == "connected") && (connectedIndex < 0))
                        {
                            connectedIndex = i;
                        }
                        else if ((localNic.Value == "enabled") && (enabledIndex < 0))
                        {
                            enabledIndex = i;
                        }
                           
                        i++;
                    }
                    // An empty list gets a None placeholder so the control still has an item to
                    // select.
                    if (i == 0) 
                    {
                        this.mNicItems.Add(new CbNicsItem("None", "--"));
                        mInterfaces.SelectedIndex  = 0;
                        break;
                    }
                    if(connectedIndex>=0)
                    {
                        mInterfaces.SelectedIndex = connectedIndex;
                        break;
                    }
                   
                    if(enabledIndex>=0)
                     {
                        mInterfaces.SelectedIndex=enabledIndex;
                        break;
                     }
                    mInterfaces.SelectedIndex = 0;

                    break;

                  
            }
        }

        private ObservableCollection<CbNicsItem> mNicItems;
        private System.Collections.ObjectModel.ObservableCollection<CbNicsItem> Interfaces
        {
            get { return this.mNicItems; }
        }

    }
}
