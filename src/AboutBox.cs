/*
 * Shows the software version from the shared DvnState resource and two banner images. It keeps the
 * version label current by subscribing to the state's change events while the control is loaded
 * and dropping the subscription when it unloads. The version is set at construction and again on
 * each load, so it is right before any change event arrives.
 */
using System.Windows;
using System.Windows.Controls;

namespace VdnTray
{ 
    /// <summary>
    /// Interaction logic for AboutBox.xaml
    /// </summary>
    public partial class AboutBox : UserControl
    {
        public AboutBox()
        {
            InitializeComponent();
            
            // hook up for version update while shown: a tab or a dialog unloads it
            this.Loaded += new RoutedEventHandler(AboutBox_Loaded);
            DvnState dvn = (DvnState)Application.Current.FindResource("DvnStateData");
            this.Unloaded += (sender, e) => dvn.PropertyChanged -= dvn_PropertyChanged;
            this.mDvnVersion.Content = dvn.SwVersion;
        }

        /// <summary>
        /// Runs on every load, so each load adds one handler, which the Unloaded lambda removes
        /// again. The version is read again here because it may have changed while the control was
        /// unloaded.
        /// </summary>
        private void AboutBox_Loaded(object sender, RoutedEventArgs e)
        {
            DvnState dvn = (DvnState)Application.Current.FindResource("DvnStateData");
            dvn.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(dvn_PropertyChanged);
            this.mDvnVersion.Content = dvn.SwVersion;

            // load images for the top banner
            try
            {
                // getImage returns null instead of throwing when the file or the config lookup
                // fails, which leaves the image empty. The second banner is tried on its own, so
                // one failing does not stop the other.
                imglogo.Source = Imagehelper.getImage("about-top-0", "about-top-0.png");
                imglogo.Stretch = System.Windows.Media.Stretch.Uniform;

            }
            catch
            {

            }

            try
            {
                imgpoweredby.Source = Imagehelper.getImage("about-top-1", "about-top-1.png");
                imgpoweredby.Stretch = System.Windows.Media.Stretch.Uniform;

            }
            catch
            {

            }

        }

        /// <summary>
        /// Only SwVersion changes are acted on; any other property name falls through the switch
        /// with no effect.
        /// </summary>
        private void dvn_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            DvnState dvn = (DvnState)Application.Current.FindResource("DvnStateData");

            switch (e.PropertyName)
            {
                case "SwVersion":
                    this.mDvnVersion.Content = dvn.SwVersion;
                    break;
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Window wnd = Window.GetWindow(this); // assumes the User Control is within a window
            wnd.Close();
        }

    }
}
