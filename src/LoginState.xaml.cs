/*
 * Shows the sign-in status and user name from the shared DvnState, which it finds as the
 * application resource DvnStateData. It refreshes both whenever that object raises LoginState. Its
 * button opens the change-login dialog unless one is already open.
 */
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace VdnTray
{
    /// <summary>
    /// Interaction logic for LoginState.xaml
    /// </summary>
    public partial class LoginState : UserControl
    {
        public LoginState()
        {
            InitializeComponent();
            DvnState dvn = (DvnState)Application.Current.FindResource("DvnStateData");
            dvn.PropertyChanged += new PropertyChangedEventHandler(dvn_PropertyChanged);
            // Showing once here makes the text right before any change is raised.
            ShowInfo();
        }

        private void mButtonCommand_Click(object sender, RoutedEventArgs e)
        {
            if (Application.Current.Windows.OfType<ChangeLoginDialogWindow>().Count() == 0)
            {
                ChangeLoginDialogWindow dlg = new ChangeLoginDialogWindow();
                dlg.ShowDialog();
            }
        }

        void dvn_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // LoginState is raised when LoginNeeded or PasswordChangeRequired changes, and under
            // that name when the proxy machine reports a change.
            if (e.PropertyName == "LoginState")
            {
                ShowInfo();
            }
        }

        private void ShowInfo()
        {
            // The first condition that holds picks the text, so a disabled or unconnected service
            // reads N/A whatever the login state is.
            DvnState dvn = (DvnState)Application.Current.FindResource("DvnStateData");
            // the words and order of the change-password dialog
            tbStatus.Text = !dvn.IsEnabled || !dvn.DsxConnected ? "N/A"
                : dvn.LoginInProgress ? "Sending"
                : dvn.LoginNeeded ? "Login Required"
                : dvn.PasswordChangeRequired ? "Password Change Required"
                : dvn.IsLoginWarning ? "Login Expiring Soon"
                : dvn.LoginPossible ? "OK"
                : "N/A";
            tbUser.Text = dvn.UserName;
        }
    }
}
