using System.Windows;

namespace VdnTray
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            // ask an older tray instance to hand over and exit; this instance's own check
            // clears a stale signal before it starts to look for one
            VtcComms.SignalTraySwitch();
            base.OnStartup(e);
        }
    }
}
