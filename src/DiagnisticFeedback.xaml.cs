/*
 * Runs a diagnostic request as soon as the control is built, shows progress on a bar and a label,
 * and writes the reply to a log file under the common application data folder. The constructor
 * sends the request through VtcComms with DoneDiagMessage as its callback. The callback creates
 * the folder if it is missing, then records either the reply or a timeout note. Buttons close the
 * host window, open the configured privacy page or open the log folder in Explorer.
 */
using System;
using System.Configuration;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace VdnTray
{
    /// <summary>
    /// Interaction logic for DiagnisticFeedback.xaml
    /// </summary>
    public partial class DiagnisticFeedback : UserControl
    {
        private const string FILENAME = "Contoso_log.txt";
        /// <summary>
        /// The path ends with a backslash, so FILENAME can be appended to it directly.
        /// </summary>
        private string strPath = Environment.GetFolderPath
                          (Environment.SpecialFolder.CommonApplicationData) + "\\DVN\\DiagnosticLog\\";

        public DiagnisticFeedback()
        {
            this.InitializeComponent();
            DvnState dvn = (DvnState)Application.Current.FindResource("DvnStateData");
            dvn.PropertyChanged += this.dvn_PropertyChanged;
            // Removing the handler stops the long-lived shared state from keeping a reference to
            // this control.
            this.Unloaded += (sender, e) => dvn.PropertyChanged -= this.dvn_PropertyChanged;      // its dialog closed
            DiagnosticButton();
        }

        private void dvn_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
        }

        private void DiagnosticButton()
        {
            string sRequest = "slf";

            // The request is a fixed literal, so this branch always runs. Progress is 10 before
            // sending and 20 once the send call returns.
            if (sRequest.Length > 0)
            {
                pbTesting.Value = 10;
                VtcComms comms = new VtcComms();
                comms.Request = sRequest;
                comms.CompletionCallback = DoneDiagMessage;
                comms.BeginJsonGetResponseLongerWait();
                pbTesting.Value = 20;
            }
        }

        private void DoneDiagMessage(VtcComms sender, string sMsg)
        {
            if (Directory.Exists(strPath) == false)
            {
                Directory.CreateDirectory(strPath);
            }

            // An empty reply is treated as a timeout. A message box blocks until it is dismissed,
            // then the log is overwritten with a timeout note; the appended reply text is empty.
            if (sMsg.Length > 0)
            {
                lblPB.Content = "Testing in progress ...";
                pbTesting.Value = 60;
                // WriteAllText replaces any earlier log, so only the latest run is kept.
                File.WriteAllText(strPath + FILENAME, sMsg);
                pbTesting.Value = 100;
                lblPB.Content = "Test is Completed ...";
            }
            else
            {
                System.Windows.MessageBox.Show("System Timed out");
                pbTesting.Value = 60;
                File.WriteAllText(strPath + FILENAME, string.Format("System Timed out - {0}", sMsg));
                lblPB.Content = "Test Failed ...";
                pbTesting.Value = 100;
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Window window = System.Windows.Window.GetWindow(this);
            window.Close();
        }

        private void ClosePrivacy_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A missing privacy address setting is added with a default and saved before the
                // address is opened. Any exception is swallowed, so a failed click shows nothing.
                if (ProxyHelper.configFile.AppSettings.Settings["PrivacyStatementUrl"] == null)
                {
                    ProxyHelper.configFile.AppSettings.Settings.Add("PrivacyStatementUrl", "https://contoso.example/privacy-statement");
                    ProxyHelper.configFile.Save(ConfigurationSaveMode.Modified);
                }
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(ProxyHelper.configFile.AppSettings.Settings["PrivacyStatementUrl"].Value));
                e.Handled = true;
            }
            catch (Exception)
            {
            }
        }

        private void btnOpenFolder(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = strPath
            });
        }
    }
}
