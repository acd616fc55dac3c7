// Stand-in for the DVN service, which commands the network, registers the device and signs the
// user in, and cannot be had here. It serves the tray's pipe vtc_app_log from its own state:
// one request up to its '\0', one reply, then the pipe closes. It never registers: every
// activation is refused, so it stays unregistered.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace DvnService
{
    public class StandInService : IDisposable
    {
        public const string PIPE_NAME = "vtc_app_log";
        public const string REGISTRATION_REFUSED = "activation refused: this stand-in reaches no activation server";

        private readonly JavaScriptSerializer mJson = new JavaScriptSerializer();
        private readonly ManualResetEvent mStop = new ManualResetEvent(false);
        private readonly DateTime mStarted = DateTime.Now;
        private readonly StringBuilder mLog = new StringBuilder();      // also the lock of its state
        private readonly string mUser;
        private readonly int mRestartSeconds;
        private readonly EventWaitHandle mEnableEvent;                  // null where it could not make the events
        private readonly EventWaitHandle mDisableEvent;                 // held so that the event lives as long as the service

        private string mPassword;
        private string mVersion;
        private string mPendingUpgrade;
        private DateTime mUpgradeAt = DateTime.MaxValue;
        private bool mSignedIn = true;
        private string mPasswordStatus = "no password change";
        private string mHttpProxy = "";
        private string mHttpsProxy = "";
        private int mCertificateRequests = 0;

        public StandInService(string version, string pendingUpgrade, int restartSeconds, string user, string password)
        {
            mVersion = version;
            mPendingUpgrade = pendingUpgrade;
            mRestartSeconds = restartSeconds;
            mUser = user;
            mPassword = password;
            try
            {
                mEnableEvent = new EventWaitHandle(true, EventResetMode.ManualReset, @"Global\Vdn_En");
                mDisableEvent = new EventWaitHandle(false, EventResetMode.ManualReset, @"Global\Vdn_Dis");
            }
            catch (Exception)
            {
                mEnableEvent = null;                                    // no right to make them: always enabled
                mDisableEvent = null;
            }
        }

        public bool Enabled { get { return mEnableEvent == null || mEnableEvent.WaitOne(0); } }

        public void Start()
        {
            new Thread(Run) { IsBackground = true, Name = "DvnService" }.Start();
        }

        public void Dispose()
        {
            mStop.Set();
        }

        /// <summary>
        /// Serves until Dispose, each exchange on its own thread while the next instance of the
        /// pipe listens; a due upgrade stops it answering for the restart time, then it answers
        /// with the new version.
        /// </summary>
        public void Run()
        {
            while (!mStop.WaitOne(0))
            {
                if (UpgradeDue())
                {
                    Log("restart to upgrade to " + mPendingUpgrade);
                    if (mStop.WaitOne(mRestartSeconds * 1000))
                    {
                        break;
                    }
                    lock (mLog)
                    {
                        mVersion = mPendingUpgrade;
                        mPendingUpgrade = "";
                        mUpgradeAt = DateTime.MaxValue;
                    }
                }

                NamedPipeServerStream pipe = new NamedPipeServerStream(PIPE_NAME, PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                IAsyncResult accept = pipe.BeginWaitForConnection(null, null);
                if (WaitHandle.WaitAny(new WaitHandle[] { accept.AsyncWaitHandle, mStop }) == 1)
                {
                    pipe.Dispose();
                    break;
                }
                new Thread(() => Serve(pipe, accept)) { IsBackground = true }.Start();
            }
        }

        private bool UpgradeDue()
        {
            lock (mLog)
            {
                return mPendingUpgrade.Length > 0 && DateTime.Now >= mUpgradeAt;
            }
        }

        // one request up to its '\0', one reply, then the pipe closes
        private void Serve(NamedPipeServerStream pipe, IAsyncResult accept)
        {
            using (pipe)
            {
                try
                {
                    pipe.EndWaitForConnection(accept);
                    List<byte> request = new List<byte>();
                    for (int b = pipe.ReadByte(); b > 0; b = pipe.ReadByte())
                    {
                        request.Add((byte)b);
                    }
                    byte[] reply = Encoding.UTF8.GetBytes(Answer(Encoding.UTF8.GetString(request.ToArray())));
                    pipe.Write(reply, 0, reply.Length);
                    pipe.Flush();
                }
                catch (IOException)
                {                                                       // the tray gave up on this exchange
                }
            }
        }

        /// <summary>
        /// A request is a command, then optionally a space and its arguments as JSON; one that
        /// cannot be read or carried out gets an error text.
        /// </summary>
        public virtual string Answer(string request)
        {
            int space = request.IndexOf(' ');
            string command = space < 0 ? request : request.Substring(0, space);
            lock (mLog)
            {
                Log(command);
                try
                {
                    Dictionary<string, object> args = space < 0 ? new Dictionary<string, object>()
                        : mJson.Deserialize<Dictionary<string, object>>(request.Substring(space + 1));
                    return Answer(command, args);
                }
                catch (Exception e)
                {                                                       // arguments it cannot read or carry out
                    string error = "error: " + request + ": " + e.Message;
                    Log(error);
                    return error;
                }
            }
        }

        private string Answer(string command, Dictionary<string, object> args)
        {
            switch (command)
            {
                case "status":
                    return Reply(null, null);
                case "advanced":
                    return Advanced();
                case "register":
                    return Reply("refused", REGISTRATION_REFUSED);
                case "ch-password":
                    bool bOk = Arg(args, "user") == mUser && Arg(args, "old") == mPassword;
                    if (bOk)
                    {
                        mPassword = Arg(args, "new");
                    }
                    mPasswordStatus = bOk ? "password changed ok" : "password change failed";
                    return Reply(bOk ? "ok" : "refused", mPasswordStatus);
                case "ch-password-status":
                    return Reply("ok", mPasswordStatus);
                case "logout":
                    mSignedIn = false;
                    return Reply("ok", "signed out");
                case "upgrade-delay":
                    if (mPendingUpgrade.Length == 0)
                    {
                        return Reply("refused", "no upgrade pending");
                    }
                    mUpgradeAt = DateTime.Now.AddSeconds(Convert.ToInt32(args["seconds"]));
                    return Reply("ok", "upgrade to " + mPendingUpgrade + " at " + mUpgradeAt.ToString("s"));
                case "proxy":
                    mHttpProxy = Arg(args, "http_ip");
                    mHttpsProxy = Arg(args, "https_ip");
                    return Reply("ok", "proxy settings kept");
                case "certificates":
                    mCertificateRequests++;
                    return Reply("ok", "certificates requested");
                case "slf":
                    return mLog.ToString();
                default:
                    return "error: unknown command " + command;
            }
        }

        private string Reply(string result, string reason)
        {
            Dictionary<string, object> status = new Dictionary<string, object>
            {
                { "version", mVersion },
                { "upgrade", mPendingUpgrade },
                { "vtc_name", Environment.MachineName },
                { "online", NetworkInterface.GetIsNetworkAvailable() ? 1 : 0 },
                { "enabled", Enabled ? 1 : 0 },
                { "user", mSignedIn ? mUser : "" },
                { "login_required", mSignedIn ? 0 : 1 },
                { "events", new string[] { "dsx_reg_required", mSignedIn ? "dsx_login_ok" : "dsx_login_disabled" } },
                { "http_proxy", mHttpProxy },
                { "https_proxy", mHttpsProxy.Length == 0 ? "HTTPS proxy not configured" : "HTTPS proxy unknown status" },
                { "certificates", mCertificateRequests },
            };
            if (result != null)
            {
                status["result"] = result;
                status["reason"] = reason;
            }
            return mJson.Serialize(status);
        }

        // this machine's own interfaces and byte counters
        private string Advanced()
        {
            Dictionary<string, object> nics = new Dictionary<string, object>();
            long sent = 0, recv = 0;
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                OperationalStatus state = nic.OperationalStatus;
                nics[nic.Name] = state == OperationalStatus.Up ? "connected" : state == OperationalStatus.Down ? "enabled" : state.ToString().ToLower();
                IPv4InterfaceStatistics counters = nic.GetIPv4Statistics();
                sent += counters.BytesSent;
                recv += counters.BytesReceived;
            }
            return mJson.Serialize(new Dictionary<string, object>
            {
                { "nics", nics },
                { "sent", sent },
                { "recv", recv },
                { "uptime", (long)(DateTime.Now - mStarted).TotalSeconds },
            });
        }

        private static string Arg(Dictionary<string, object> args, string key)
        {
            object value;
            return args.TryGetValue(key, out value) ? Convert.ToString(value) : "";
        }

        private void Log(string line)
        {
            lock (mLog)
            {
                mLog.AppendLine(DateTime.Now.ToString("s") + " " + line);
            }
        }
    }
}
