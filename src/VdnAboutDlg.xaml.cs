/*
 * Opens the About window centred over the main window and keeps it on top.
 */
using System.Windows;
using System.Windows.Controls;

namespace VdnTray
{
    /// <summary>
    /// Interaction logic for VdnAboutDlg.xaml
    /// </summary>
    public partial class VdnAboutDlg : Window
    {
        public VdnAboutDlg()
        {
            InitializeComponent();
            this.Loaded += new RoutedEventHandler(VdnAboutDlg_Loaded);
        }

        void VdnAboutDlg_Loaded(object sender, RoutedEventArgs e) {
            try {
                Window mainWin = Application.Current.MainWindow;
                // This runs on Loaded, when ActualWidth and ActualHeight are known. Any exception
                // leaves the window where it opened.
                this.Left = mainWin.Left + (mainWin.Width - this.ActualWidth) / 2;
                this.Top = mainWin.Top + (mainWin.Height - this.ActualHeight) / 2;
                this.Topmost = true;
                this.Focus();
            } catch { }
        }
    }
}
