/*
 * Keeps the tray's picture of the DVN service and tells the views when it changes. Tick sends a
 * status request, and an advanced request when PullAdvancedData is set, but only while no exchange
 * is pending. Commands go through Post, which counts them, so a status reply requested before the
 * latest command is dropped. Every reply and every event goes to all four state machines inside
 * Update. Update compares flattened snapshots of the values before and after, raises the name of
 * each one that changed, and then raises StatusUpdate. Values from the advanced reply are kept
 * apart and never raise StatusUpdate.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace VdnTray
{
    /// <summary>
    /// The tray's live state, kept from the DVN service's replies and its four state machines.
    /// Tick runs once a second; every exchange with the service goes through its own VtcComms, and
    /// a change is announced by PropertyChanged under the name the views listen for.
    /// </summary>
    public class DvnState : INotifyPropertyChanged
    {
        /// <summary>
        /// This is the per-user Run key, whose values Windows starts at logon.
        /// AutomaticStartupCurrent writes the quoted path of this assembly under RUN_VALUE there,
        /// and reads it back as true whenever that value exists.
        /// </summary>
        private const string RUN_KEY = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string RUN_VALUE = "VdnTray";
        /// <summary>
        /// Tick compares this against what mUpgradeStarted.Stop() returns, and only while
        /// mRestartExpected is set.
        /// </summary>
        private const int UPGRADE_START_TIMEOUT = 120;                  // seconds an upgrade may take to bring the service back

        /// <summary>
        /// Each machine is built with this DvnState. Feed passes every event to all four of them.
        /// </summary>
        private DvnAppState_sm mAppState;
        private DvnServerProcess_sm mServerProcess;
        private DvnRegState_sm mRegState;
        private DvnProxyState_sm mProxyState;

        /// <summary>
        /// Send increments this and the start of each completion decrements it, always through
        /// Interlocked. Tick polls only when it is zero, so an outstanding command or status
        /// request holds back the next poll.
        /// </summary>
        private int mPendingExchanges = 0;                              // requests sent and not yet answered
        /// <summary>
        /// Post increments this, and Tick captures it when a status request leaves. For example, a
        /// status request goes out at 3 and a registration is posted, making 4. When the status
        /// reply arrives, 3 != 4, so ProcessReply drops it.
        /// </summary>
        private int mCommandCount = 0;                                  // a status asked for before the last command is stale
        private bool mIsEnabled = true;
        /// <summary>
        /// SendUpgradeDelay(0) sets this. It is cleared when a reply shows a version other than
        /// mVersionAtUpgrade, or when Tick sees the timeout pass. While it is set, a missing reply
        /// does not feed vtc_stopped.
        /// </summary>
        private bool mRestartExpected = false;                          // an upgrade now was asked for, new version not yet seen
        private string mVersionAtUpgrade = "";
        private DelayMonitor mUpgradeStarted = new DelayMonitor();
        /// <summary>
        /// Each row holds four strings in this order. Services and Snapshot both read them by
        /// position.
        /// </summary>
        private string[][] mServices = new string[0][];                 // name, type, status, IP

        public event PropertyChangedEventHandler PropertyChanged;

        public DvnState()
        {
            mAppState = new DvnAppState_sm(this);
            mServerProcess = new DvnServerProcess_sm(this);
            mRegState = new DvnRegState_sm(this);
            mProxyState = new DvnProxyState_sm(this);
            // This starts empty because Snapshot(false) enumerates it before any advanced reply
            // has arrived.
            NicList = new Dictionary<string, string>();
        }

        // from the service's status
        public string SwVersion { get; private set; } = "";
        public string VtcId { get; private set; } = "";
        public string VtcName { get; private set; } = "";
        public string Email { get; private set; } = "";
        public string HttpPort { get; private set; } = "";
        public int NumCallps { get; set; }
        public bool IsOnline { get; private set; }
        public bool AlarmPresent { get; private set; }
        public bool RegistrationNeeded { get; private set; }
        public bool RegistrationFailed { get; private set; }
        public bool LoginNeeded { get; private set; }
        public bool PasswordChangeRequired { get; private set; }
        public bool DownloadedUpgrade { get; private set; }
        public string CurrentVersion { get; private set; } = "";         // version of the downloaded upgrade
        public string httpsProxyStatus { get; private set; } = "";

        // from the service's advanced data
        public Dictionary<string, string> NicList { get; private set; }
        public Int64 NicSent { get; private set; }
        public Int64 NicRecv { get; private set; }
        public uint Uptime { get; private set; }
        public int FwIngress { get; private set; }
        public int FwEgress { get; private set; }
        public int FwArp { get; private set; }
        public int ProvisionedServicesCount { get; private set; }
        public int ActiveSessionsCount { get; private set; }

        /// <summary>
        /// Each get builds a new list from the rows of the last advanced reply. The list is empty
        /// until one arrives.
        /// </summary>
        public List<ServiceItem> Services
        {
            get { return mServices.Select(s => new ServiceItem(s[0], s[1], s[2], s[3])).ToList(); }
        }

        // from the state machines
        public bool CommStatus { get { return mAppState.IsOk; } }
        public bool IsStarting { get { return mAppState.IsStarting; } }
        public bool DsxConnected { get { return mServerProcess.IsConnected; } }
        public bool DsxConnecting { get { return mServerProcess.IsConnecting; } }
        public bool RegistrationInProgress { get { return mRegState.IsCommandInProgress; } }
        public string RegistrationResponse { get { return mRegState.ServerResponse; } }
        public string UserName { get { return mProxyState.UserName; } }
        public bool LoginInProgress { get { return mProxyState.IsProxyInProgress; } }
        public bool LoginPossible { get { return mProxyState.IsProxyConnected; } }
        public bool IsLoginWarning { get { return mProxyState.IsProxyAlarm; } }
        /// <summary>
        /// A null response from the proxy machine reads as "".
        /// </summary>
        public string LoginFailedMsg { get { return mProxyState.ServerResponse ?? ""; } }

        // the tray's own
        public bool ShuttingDown { get; set; }
        /// <summary>
        /// When this is set, each Tick that polls also sends an "advanced" request next to the
        /// status request.
        /// </summary>
        public bool PullAdvancedData { get; set; }

        /// <summary>
        /// The value is only kept locally; no reply writes it back. The setter passes the value on
        /// through VtcComms.SetDvnEnable and raises StatusUpdate even if the value did not change.
        /// </summary>
        public bool IsEnabled
        {
            get { return mIsEnabled; }
            set
            {
                mIsEnabled = value;
                VtcComms.SetDvnEnable(value);
                Raise("StatusUpdate");
            }
        }

        public bool TrayEnable
        {
            // A missing setting, or any text other than "false" in any case, counts as enabled.
            get { return !"false".Equals(Setting("TrayEnable"), StringComparison.OrdinalIgnoreCase); }
            set
            {
                KeyValueConfigurationCollection settings = ProxyHelper.configFile.AppSettings.Settings;
                // Removing the key first leaves it holding only the new value. Save with Modified
                // then writes the change to the configuration file.
                settings.Remove("TrayEnable");
                settings.Add("TrayEnable", value.ToString());
                ProxyHelper.configFile.Save(ConfigurationSaveMode.Modified);
                Raise("TrayEnable");
            }
        }

        public bool SurpressAlarms
        {
            // Only "true", in any case, suppresses alarms. A missing setting does not, which is
            // the opposite default to TrayEnable.
            get { return "true".Equals(Setting("SurpressAlarms"), StringComparison.OrdinalIgnoreCase); }
        }

        public bool AutomaticStartupCurrent
        {
            get
            {
                using (RegistryKey run = Registry.CurrentUser.OpenSubKey(RUN_KEY))
                {
                    // OpenSubKey gives null when the key is missing. The contents of the value are
                    // never checked, only whether it exists.
                    return run != null && run.GetValue(RUN_VALUE) != null;
                }
            }
            set
            {
                // CreateSubKey opens the key for writing, or creates it if it is missing.
                using (RegistryKey run = Registry.CurrentUser.CreateSubKey(RUN_KEY))
                {
                    if (value)
                    {
                        // The quotes keep a path with spaces as one command.
                        run.SetValue(RUN_VALUE, "\"" + Assembly.GetExecutingAssembly().Location + "\"");
                    }
                    else
                    {
                        // With false, a value that is already absent does not throw.
                        run.DeleteValue(RUN_VALUE, false);
                    }
                }
            }
        }

        public void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            // the state machines name their changes after themselves; the views know them as CommState and LoginState
            string name = e.PropertyName == "AppState" ? "CommState" : e.PropertyName == "ProxyState" ? "LoginState" : e.PropertyName;
            // Copying the handler first means one removed between the check and the call cannot
            // leave a null to invoke.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        public void AnnounceStartup()
        {
            // This lets the views read the whole status once at start.
            Raise("StatusUpdate");
        }

        /// <summary>
        /// Once a second: runs the machines' timeouts, answers the other instance, and asks the
        /// service for its status (and the advanced data once pulled) when nothing is pending.
        /// </summary>
        public void Tick()
        {
            // The tick goes inside Update, so a timeout the machines act on shows up as a property
            // change.
            Update(true, () => Feed("tick"));

            if (mRestartExpected && mUpgradeStarted.Stop() > UPGRADE_START_TIMEOUT)
            {
                mRestartExpected = false;
                // mRestartExpected is cleared first, so this is raised once for each upgrade.
                Raise("UpgradeStartTimeout");
            }

            switch (VtcComms.CheckInterprocess())
            {
                case VtcComms.InterprocessRequest.Interprocess_Switch:
                    Raise("AppSwitch");
                    break;
                case VtcComms.InterprocessRequest.Interprocess_Config:
                    Raise("ShowConfig");
                    break;
            }

            // commandsAtSend is captured per request. The lambda compares it with mCommandCount
            // only when the reply comes back.
            if (mPendingExchanges == 0)
            {
                int commandsAtSend = mCommandCount;
                Send("status", (sender, sMsg) => ProcessReply(sMsg, commandsAtSend != mCommandCount, null));
                if (PullAdvancedData)
                {
                    Send("advanced", ProcessAdvancedReply);
                }
            }
        }

        public void StartRegistrationProcess(string key, string pin)
        {
            // Feeding first changes RegistrationInProgress, which Update raises, before the
            // request leaves.
            Update(true, () => Feed("dsx_reg_posted"));
            RegistrationFailed = false;                                 // quietly: a new refusal raises it again
            // The callback runs inside ProcessReply's Update, before the events are fed. What
            // ServerResponse* and RegistrationFailed change is therefore compared and raised with
            // the rest. It does not run when no reply arrives.
            Post("register " + Json("key", key, "pin", pin), reply =>
            {
                switch (Value(reply, "result"))
                {
                    case "ok":
                        mRegState.ServerResponseOk(Value(reply, "reason"));
                        break;
                    case "wait":
                        mRegState.ServerResponseWait(Value(reply, "reason"));
                        break;
                    // Any other result counts as a refusal, including a missing result, which
                    // reads as "".
                    default:
                        mRegState.ServerResponseFail(Value(reply, "reason"));
                        RegistrationFailed = true;
                        break;
                }
            });
        }

        public void StartPasswordProcess(string user, string oldPassword, string newPassword)
        {
            Update(true, () => Feed("dsx_passw_posted"));
            Raise("PasswordModState");
            // With no result handler, the outcome is seen only through the status fields and
            // events of the reply.
            Post("ch-password " + Json("user", user, "old", oldPassword, "new", newPassword), null);
        }

        public void StartLogoutProcess()
        {
            Post("logout", null);
        }

        public void SendUpgradeDelay(int seconds)
        {
            // Only a delay of 0 sets up the restart watch; any other delay is just posted. Either
            // way the seconds go out as a JSON string, for example {"seconds":"0"}.
            if (seconds == 0)
            {                                                           // the service restarts to upgrade
                mRestartExpected = true;
                // The version is remembered so that ProcessReply can tell when the service comes
                // back as a new one.
                mVersionAtUpgrade = SwVersion;
                mUpgradeStarted.Start();
                Update(true, () => Feed("vtc_expect_restart"));
            }
            Post("upgrade-delay " + Json("seconds", seconds.ToString()), null);
        }

        public void SetProxyInfo(ProxyData http, ProxyData https)
        {
            // Null fields are sent as "" because Quote turns null into an empty string.
            Post("proxy " + Json("http_ip", http.mIp, "http_user", http.mUser, "http_password", http.mPassword,
                "https_ip", https.mIp, "https_user", https.mUser, "https_password", https.mPassword), null);
        }

        public void GetCertificates()
        {
            Post("certificates", null);
        }

        private void Raise(string name)
        {
            OnPropertyChanged(new PropertyChangedEventArgs(name));
        }

        private void Feed(string ev)
        {
            // Every event reaches all four machines, in this fixed order.
            mAppState.ProcessEvent(ev);
            mServerProcess.ProcessEvent(ev);
            mRegState.ProcessEvent(ev);
            mProxyState.ProcessEvent(ev);
        }

        private void Send(string request, VtcCommsCompletion completion)
        {
            VtcComms comms = new VtcComms();
            comms.Request = request;
            comms.CompletionCallback = completion;
            // The count goes up before the exchange begins, so its completion's decrement cannot
            // come first.
            Interlocked.Increment(ref mPendingExchanges);
            comms.BeginJsonGetResponse();
        }

        // a command's reply holds the service's status too, and is fed back as one
        private void Post(string request, Action<Dictionary<string, string>> result)
        {
            // Counting before Send marks any status reply already in flight as stale. This
            // command's own reply is never marked stale.
            mCommandCount++;
            Send(request, (sender, sMsg) => ProcessReply(sMsg, false, result));
        }

        private void ProcessReply(string sMsg, bool bStale, Action<Dictionary<string, string>> result)
        {
            // Even a stale reply is decremented here, otherwise Tick would never poll again.
            Interlocked.Decrement(ref mPendingExchanges);
            if (bStale)
            {                                                           // asked before a command; it may undo the command's state
                return;
            }

            // A single Update wraps the callback, the events and the fields. Each changed name is
            // raised once, and StatusUpdate is raised at most once per reply.
            Update(true, () =>
            {
                // An empty message means the service did not answer. Every machine gets
                // vtc_comm_fail, and nothing is parsed.
                if (sMsg.Length == 0)
                {
                    Feed("vtc_comm_fail");
                    if (!mRestartExpected)
                    {                                                   // seems to be stopped
                        // Only the app machine is told the service stopped, and only when no
                        // upgrade restart explains the silence.
                        mAppState.ProcessEvent("vtc_stopped");
                    }
                    return;
                }

                Dictionary<string, string> reply = SimplifiedJson.ConvertJson(sMsg);
                if (result != null)
                {
                    result(reply);
                }
                Feed("vtc_comm_ok");
                string events = Value(reply, "events");
                foreach (string ev in events.Split(','))
                {
                    // Each name is trimmed of spaces and then quotes. For example, '
                    // "dsx_login_ok"' becomes dsx_login_ok.
                    Feed(ev.Trim().Trim('"'));
                }
                mProxyState.UserName = Value(reply, "user");

                SwVersion = Value(reply, "version");
                VtcId = Value(reply, "vtc_id");
                VtcName = Value(reply, "vtc_name");
                Email = Value(reply, "email");
                HttpPort = Value(reply, "http_port");
                // A missing or non-numeric field reads as 0 through Number.
                NumCallps = (int)Number(reply, "num_callps");
                IsOnline = Flag(reply, "online");
                // Only whether there are alarms is kept. The AlarmCount snapshot key carries this
                // bool, not a count.
                AlarmPresent = Number(reply, "alarms") > 0;
                // This is found in the raw events text, not in a field of its own.
                RegistrationNeeded = events.Contains("dsx_reg_required");
                LoginNeeded = Flag(reply, "login_required");
                PasswordChangeRequired = Flag(reply, "passw_change_required");
                CurrentVersion = Value(reply, "upgrade");
                // Any non-empty upgrade version counts as a downloaded upgrade.
                DownloadedUpgrade = CurrentVersion.Length > 0;
                httpsProxyStatus = Value(reply, "https_proxy");
                if (Flag(reply, "downloading"))
                {
                    // This is raised on every reply while the flag is set, not only when it
                    // changes.
                    Raise("DownloadingUpgrade");
                }
                // For example, the upgrade was asked for at 1.0.0. Replies still show 1.0.0 until
                // the restart, and the first reply with 1.1.0 clears the watch, so Tick stops
                // checking the timeout.
                if (mRestartExpected && SwVersion != mVersionAtUpgrade)
                {                                                       // back with the new version
                    mRestartExpected = false;
                }
            });
        }

        private void ProcessAdvancedReply(VtcComms sender, string sMsg)
        {
            // Unlike ProcessReply, there is no stale check here. An empty reply is just ignored,
            // and no machine hears of it.
            Interlocked.Decrement(ref mPendingExchanges);
            if (sMsg.Length == 0)
            {
                return;
            }

            Dictionary<string, string> reply = SimplifiedJson.ConvertJson(sMsg);
            // Passing false selects the advanced snapshot, so only those names are raised and
            // never StatusUpdate.
            Update(false, () =>
            {
                NicList = SimplifiedJson.ConvertJson(Value(reply, "nics"));
                NicSent = Number(reply, "sent");
                NicRecv = Number(reply, "recv");
                Uptime = (uint)Number(reply, "uptime");
                List<int> fw = SimplifiedJson.ConvertToIntArray(Value(reply, "fw"));
                // For example, if fw gives two numbers [5,7], the list becomes [5,7,0,0,0] and
                // FwArp is 0. An empty list gives three zeros.
                fw.AddRange(new int[3]);                                // a short list leaves the rest off
                FwIngress = fw[0];
                FwEgress = fw[1];
                FwArp = fw[2];
                ProvisionedServicesCount = (int)Number(reply, "provisioned");
                ActiveSessionsCount = (int)Number(reply, "active");
                // Services arrive as an object keyed by service name. Each value is itself an
                // object with type, status and ip.
                mServices = SimplifiedJson.ConvertJson(Value(reply, "services")).Select(service =>
                {
                    Dictionary<string, string> item = SimplifiedJson.ConvertJson(service.Value);
                    return new string[] { service.Key, Value(item, "type"), Value(item, "status"), Value(item, "ip") };
                }).ToArray();
            });
        }

        /// <summary>
        /// Runs a change and raises the name of every value it changed; for the status, then
        /// "StatusUpdate" when anything did.
        /// </summary>
        private void Update(bool bStatus, Action change)
        {
            // Both snapshots are built with the same keys, so before[now.Key] always finds its
            // entry.
            Dictionary<string, string> before = Snapshot(bStatus);
            change();
            bool bChanged = false;
            foreach (KeyValuePair<string, string> now in Snapshot(bStatus))
            {
                // Each key flattens several values into one string. For example, LoginState is
                // "True|False"; if either part flips, LoginState is raised once.
                if (before[now.Key] != now.Value)
                {
                    bChanged = true;
                    // StatusUpdate is left for the end, so it is raised only once, after the names
                    // of the values that changed.
                    if (now.Key != "StatusUpdate")
                    {
                        Raise(now.Key);
                    }
                }
            }
            // Any change among the status keys, SwVersion included, raises StatusUpdate.
            if (bStatus && bChanged)
            {
                Raise("StatusUpdate");
            }
        }

        private Dictionary<string, string> Snapshot(bool bStatus)
        {
            if (!bStatus)
            {
                // The firewall counts go into both SummaryUpdate and ServicesSum, so a change to
                // them raises both names.
                string fw = FwIngress + "|" + FwEgress + "|" + FwArp;
                return new Dictionary<string, string>
                {
                    { "NicList", string.Join("|", NicList.Select(nic => nic.Key + "=" + nic.Value)) },
                    { "SummaryUpdate", NicSent + "|" + NicRecv + "|" + Uptime + "|" + fw },
                    { "ServicesSum", ProvisionedServicesCount + "|" + ActiveSessionsCount + "|" + fw },
                    { "ServiceUpdate", string.Join("|", mServices.Select(s => string.Join(",", s))) },
                };
            }

            // Names are raised in the order the loop gets them from this dictionary. The comment
            // on RegistrationFailed relies on that order.
            return new Dictionary<string, string>
            {
                { "SwVersion", SwVersion },
                { "VtcId", VtcId },
                { "VtcName", VtcName },
                { "AlarmCount", AlarmPresent.ToString() },
                { "RegistrationNeeded", RegistrationNeeded.ToString() },
                { "RegistrationInProgress", RegistrationInProgress.ToString() },
                { "RegistrationResponse", RegistrationResponse },
                { "RegistrationFailed", RegistrationFailed.ToString() },     // after the two above: the dialog ends on it
                { "LoginState", LoginNeeded + "|" + PasswordChangeRequired },
                { "DsxConnected", DsxConnected.ToString() },
                { "DsxConnecting", DsxConnecting.ToString() },
                { "DownloadedVersion", DownloadedUpgrade + "|" + CurrentVersion },
                { "StatusUpdate", Email + "|" + HttpPort + "|" + NumCallps + "|" + IsOnline + "|" + httpsProxyStatus },
            };
        }

        private static string Value(Dictionary<string, string> reply, string key)
        {
            string value;
            // A missing key gives "", so callers can test Length and call Split without a null
            // check.
            return reply.TryGetValue(key, out value) ? value : "";
        }

        private static Int64 Number(Dictionary<string, string> reply, string key)
        {
            Int64 value;
            // For example, "12" gives 12, while "" or "abc" gives 0.
            return Int64.TryParse(Value(reply, key), out value) ? value : 0;
        }

        private static bool Flag(Dictionary<string, string> reply, string key)
        {
            string value = Value(reply, key);
            // Only "1", or "true" in any case, is true. "0", "", and "yes" are all false.
            return value == "1" || value.ToLower() == "true";
        }

        private static string Setting(string key)
        {
            KeyValueConfigurationElement setting = ProxyHelper.configFile.AppSettings.Settings[key];
            // A missing setting gives "".
            return setting == null ? "" : setting.Value;
        }

        private static string Json(params string[] pairs)
        {
            StringBuilder json = new StringBuilder("{");
            // Arguments are taken as key, value pairs. An odd last argument is dropped because i +
            // 1 < Length. For example, Json("user", "a", "pin", "1") gives {"user":"a","pin":"1"},
            // with every value written as a string.
            for (int i = 0; i + 1 < pairs.Length; i += 2)
            {
                json.Append(i > 0 ? "," : "").Append(Quote(pairs[i])).Append(':').Append(Quote(pairs[i + 1]));
            }
            return json.Append('}').ToString();
        }

        private static string Quote(string s)
        {
            // Backslashes are escaped before quotes, so the backslashes added for quotes are not
            // doubled again. For example, a"b becomes "a\"b".
            return "\"" + (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }
    }
}
