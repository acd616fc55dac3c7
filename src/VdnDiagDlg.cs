/*
 * Backs a WPF window; its constructor only builds the XAML-declared content.
 */
using System.Windows;
using System.Net.NetworkInformation;

namespace VdnTray
{
    /// <summary>
    /// VdnDiagDlg.xaml 的交互逻辑
    /// </summary>
    public partial class VdnDiagDlg : Window
    {
        public VdnDiagDlg()
        {
            // Must run first so that the named XAML elements exist.
            InitializeComponent();
        }
    }
}
