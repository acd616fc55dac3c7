using System;
using System.ComponentModel;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows;


namespace VdnTray
{
    /// <summary>
    /// Exchanges one JSON request and reply with the service over a named pipe per instance, and
    /// holds static named events shared by all tray instances and the service. The pipe state is
    /// per instance, so a VtcComms object should carry only one exchange at a time.
    /// </summary>
    public class VtcComms
    {
        public enum InterprocessRequest
        {
            Interprocess_None,                                          // nothing requested
            Interprocess_Switch,                                        // other instance asks for switchover
            Interprocess_Config                                         // other instance asks to open config screen
        }

        private const string LOGGER_PIPE_NAME = "vtc_app_log";
        private const string LOGGER_SEMAPHORE_NAME = @"Global\VtcAppDebug2";
        private const string VDN_ENABLE_EVENT_NAME = @"Global\Vdn_En";
        private const string VDN_DISABLE_EVENT_NAME = @"Global\Vdn_Dis";
        private const string VDN_CONFIG_EVENT_NAME = @"Global\VDNTRAY_CONFIG";
        private const string VDN_SWITCH_EVENT_NAME = @"Global\VDNTRAY_SWITCH";

        private const int BUFFER_SIZE = 2048;                           // max buffer

        private NamedPipeServerStream mPipeServer;                      // pipe used to try to connect to a listening process
        private NamedPipeClientStream mPipeClient;                      // pipe used to try to connect to a listening process

        private String mRequest;                                        // json command to post
        private String mDebugStr = null;                                // little bit of debug detail

        private VtcCommsCompletion mCompletion;                         // completion callback

        private AutoResetEvent mAutoEvent = new AutoResetEvent(false);  // signals end of a pipe exchange
        private Byte[] mResultBuffer = new Byte[BUFFER_SIZE];           // read buffer for replies
        private String mResponse = "";                                  // accumulated reply
        private Decoder mDecoder = Encoding.UTF8.GetDecoder();          // keeps a character split between two reads

        private static EventWaitHandle mEventDvnEnable = null;          // open event handle for VDN enable action in Daemon
        private static EventWaitHandle mEventDvnDisable = null;         // open event handle for VDN disable action in Daemon
        private static bool mCachedDvnEnabled = false;                  // last requested Dvn enable state

        private static EventWaitHandle mSwitchoverTrayEvent = null;     // check if running in standard mode, and switch to stand-by
        private static EventWaitHandle mConfigTrayEvent = null;         // check for call to active instance to open config screen
        private static int mCheckSwitchoverDelay = 0;                   // delay start of switchover checking.   

        private static int mConsequtiveConnectFailures = 0;             // try reducing timeouts if lots of consecutive can't connects. for faster recovery from clogged pipes.

        // open events for every update.  Allow inactive admin level process to drive; but can't open as creator; path to intitalize without deadlock
        public static bool SetDvnEnable( bool bEnable)                  // set Dvn enabled or disabled
        {
            // Set whenever a handle is opened on this call. It forces the requested state to be
            // written even when it matches the cache, so the tray's wish overrides whatever state
            // the event creator initialised.
            bool bJustOpened = false;

            // get and open handles to the event
            try
            {
                if (mEventDvnEnable == null)
                {
                    // Only Modify rights are requested, which is enough for Set and Reset. That
                    // lets a non-creator process drive the events without needing to create them.
                    mEventDvnEnable = EventWaitHandle.OpenExisting(VDN_ENABLE_EVENT_NAME, System.Security.AccessControl.EventWaitHandleRights.Modify);  //added modify to be able to reset event
                    bJustOpened = true;
                }

                if (mEventDvnDisable == null)
                {
                    mEventDvnDisable = EventWaitHandle.OpenExisting(VDN_DISABLE_EVENT_NAME, System.Security.AccessControl.EventWaitHandleRights.Modify);    // added modify to be able to reset event
                    bJustOpened = true;
                }

                // if we just (re)opened the events, default to enabled
                if (bJustOpened && mEventDvnEnable != null && mEventDvnDisable != null)
                {
                    // Disable is reset before enable is set, so the two events are never both
                    // signalled at once. The same order is used in the update branch below.
                    mEventDvnDisable.Reset();
                    mEventDvnEnable.Set();
                }
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                // silently ignore exception, just don't open the handle
            }
            catch (UnauthorizedAccessException)
            {
                // no access; leave the handle unopened
            }

            // if handles are open, go ahead and process request
            if (mEventDvnEnable != null && mEventDvnDisable != null)
            {
                // if new Dvn state is desired, update it and push to Dvn
                if (mCachedDvnEnabled != bEnable || bJustOpened)            // if newly created, force setting to override creator initialization
                {
                    // The cache is updated only once both handles are open. A failed open
                    // therefore leaves the cache untouched, so the request is repeated in full
                    // later.
                    mCachedDvnEnabled = bEnable;
                    if (mCachedDvnEnabled)
                    {
                        mEventDvnDisable.Reset();
                        mEventDvnEnable.Set();
                    }
                    else
                    {
                        mEventDvnEnable.Reset();
                        mEventDvnDisable.Set();
                    }
                }

                return true;
            }

            return false;
        }

        // Open event to watch for request of tray instance to take over role as Master
        protected static void OpenTrayAppSwitchEvent()
        {                                                                 // create the event accessible to everyone; fall back to opening it if that fails
            // The handle is static, so it is created or opened only once per process and then
            // reused by both the signal side and the check side.
            if (mSwitchoverTrayEvent == null)
            {
                bool bIgnored = false;

                try
                {
                    // security identifier for Everyone.
                    var securityId = new SecurityIdentifier(WellKnownSidType.WorldSid, null);

                    // rule allowing SecurityId to Modify and Synchronize the event.
                    var rule = new EventWaitHandleAccessRule(securityId, EventWaitHandleRights.Modify | EventWaitHandleRights.Synchronize, AccessControlType.Allow);

                    // Security containing the above mentioned rule.
                    var sec = new EventWaitHandleSecurity();
                    sec.AddAccessRule(rule);

                    // An auto-reset event means a single Set is consumed by exactly one WaitOne in
                    // one instance, so a switchover request reaches only one tray. The Everyone
                    // rule lets instances running under other accounts open it.
                    mSwitchoverTrayEvent = new EventWaitHandle( false, EventResetMode.AutoReset, VDN_SWITCH_EVENT_NAME, out bIgnored, sec);

                }
                catch (Exception)
                {
                    // Creation can throw, for example when the event already exists with a
                    // different security. Opening with Modify (Set, Reset) and Synchronize (WaitOne)
                    // covers that case, but if this also fails the exception leaves the method.
                    mSwitchoverTrayEvent = EventWaitHandle.OpenExisting(VDN_SWITCH_EVENT_NAME, EventWaitHandleRights.Modify | EventWaitHandleRights.Synchronize);
                }
            }
        }

        /// <summary>
        /// Unlike the switch event this one is created with default security and has no fallback.
        /// Any failure leaves the handle null, so config requests are simply never seen or sent.
        /// </summary>
        protected static void OpenTrayAppConfigEvent()
        {                                                               // create or open the config request event
            if (mConfigTrayEvent == null)
            {
                bool bIgnored = false;
                try
                {
                    mConfigTrayEvent = new EventWaitHandle(false, EventResetMode.AutoReset, VDN_CONFIG_EVENT_NAME, out bIgnored);
                }
                catch (Exception)
                {
                }
            }
        }

        // used to check for event actions from other instance
        public static InterprocessRequest CheckInterprocess()
        {
            OpenTrayAppSwitchEvent();
            OpenTrayAppConfigEvent();

            // delay start of switchover checking in case we are instance coming up
            if (mCheckSwitchoverDelay < 12)
            {
                mCheckSwitchoverDelay++;
            }

            // periodically silently clear the event, in case an odd number is left
            if (mSwitchoverTrayEvent != null && mCheckSwitchoverDelay == 10)
            {
                mSwitchoverTrayEvent.Reset();
            }

            // check for switchover request - only if fully started, and only if event was actually opened
            if (mSwitchoverTrayEvent != null && mCheckSwitchoverDelay >= 12 && mSwitchoverTrayEvent.WaitOne(0))
            {
                return InterprocessRequest.Interprocess_Switch;
            }
            else if (mConfigTrayEvent != null && mConfigTrayEvent.WaitOne(0))
            {
                return InterprocessRequest.Interprocess_Config;
            }
            else
            {
                return InterprocessRequest.Interprocess_None;
            }
        }

        public static void SignalConfig()
        {
            OpenTrayAppConfigEvent();
            if (mConfigTrayEvent != null)
            {
                mConfigTrayEvent.Set();
            }
        }

        public static void SignalTraySwitch()
        {
            OpenTrayAppSwitchEvent();
            if (mSwitchoverTrayEvent != null)
            {
                mSwitchoverTrayEvent.Set();
            }
        }

        public VtcCommsCompletion CompletionCallback { set { mCompletion = value; } }
        /// <summary>
        /// The trailing NUL is sent as part of the request, presumably as the message terminator
        /// the service expects.
        /// </summary>
        public String Request { set { mRequest = value + '\0'; } }
        public String Reply { get { return mResponse; } }
        public String DebugString { get { return mDebugStr; } }

        /// <summary>
        /// This uses the same exchange as BeginJsonGetResponse but with a 5 s connect and a 60 s
        /// reply wait, and without the failure backoff.
        /// </summary>
        public void BeginJsonGetResponseLongerWait()
        {
            var worker = new BackgroundWorker();                        // background because it might 'hang' a while
            worker.DoWork += DoGetJsonResponseLongTimeout;              // don't need return code; just await reply
            worker.RunWorkerCompleted += RunWorkerCompleted;            // run on separate thread, callback on main thread
            worker.RunWorkerAsync();
        }

        public void BeginJsonGetResponse()
        {
            var worker = new BackgroundWorker();                        // background because it might 'hang' a while
            worker.DoWork += DoGetJsonResponse;                         // don't need return code; just await reply
            worker.RunWorkerCompleted += RunWorkerCompleted;            // run on separate thread, callback on main thread
            worker.RunWorkerAsync();
        }

        private void RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // BackgroundWorker raises this on the thread that called RunWorkerAsync, which is the
            // UI thread when started from there. mCompletion must be set beforehand, and it is
            // called even after a timeout, possibly with an empty or partial reply.
            mCompletion(this, mResponse);                               // call back on UI thread with completed request
        }

        // Basic worker function; exchange request and reply over the local named pipe.
        private void DoGetJsonResponseLongTimeout(object sender, DoWorkEventArgs args)
        {                                                               // OK to not set name still
            if (Thread.CurrentThread.Name == null)
            { Thread.CurrentThread.Name = "MyGetJsonThread"; }

            // A fresh client is made per exchange. The async write and read callbacks use
            // mPipeClient, so the field has to be assigned before BeginWrite.
            mPipeClient = new NamedPipeClientStream(".", LOGGER_PIPE_NAME, PipeDirection.InOut, PipeOptions.Asynchronous);

            try
            {
                mPipeClient.Connect(5000);                              // fails if not connected quickly enough

                mDebugStr += "(w)";
                Byte[] rb = Encoding.UTF8.GetBytes(mRequest);
                mPipeClient.BeginWrite(rb, 0, rb.Length, DoneClientWrite, null);
                // This waits for the read chain to finish or the timeout to expire. Disposing the
                // pipe afterwards makes any pending callback land in its ObjectDisposedException
                // branch.
                mAutoEvent.WaitOne(60000);                              // max of 60sec wait/timeout
                mDebugStr += "(e)";
            }
            catch (System.TimeoutException)
            {                                                          // Connect Timeout EXCEPTION
            }
            catch (IOException)
            {                                                          // PIPE CLOSED EXCEPTION, ETC.
            }
            finally
            {
                mPipeClient.Dispose();                                  // on every path, a failed one too
            }
        }

        // Basic worker function; exchange request and reply over the local named pipe.
        private void DoGetJsonResponse(object sender, DoWorkEventArgs args)
        {                                                              // OK to not set name still
            if (Thread.CurrentThread.Name == null)
            { Thread.CurrentThread.Name = "MyGetJsonThread"; }

            // add this to pause processing to allow other side to reopen for comm
            if (mConsequtiveConnectFailures > 2)
            {
                
                mAutoEvent.WaitOne(1000);                                    // A wait here to stabilize message rate  
            }

            mPipeClient = new NamedPipeClientStream(".", LOGGER_PIPE_NAME, PipeDirection.InOut, PipeOptions.Asynchronous);
            
            // attempt Connection
            try
            {
                // 500 ms is the usual connect timeout. It drops to 100 ms after repeated failures,
                // so each failed poll returns quickly and recovery is noticed sooner.
                int timeout = 500;                                      // normal case

                // add this to speed up somewhat if we keep connecing.
                if (mConsequtiveConnectFailures > 2)
                {
                    timeout = 100;                                      // reduce if we are repeatedly failing to connect - regain quickly
                }

                mPipeClient.Connect(timeout);                               // try to connect to service.  throws IOException 109 if server times out
                // The counter resets only on a successful connect. Timeouts and IO errors while
                // connecting increment it.
                mConsequtiveConnectFailures = 0;                        // reset counter of number failed connected attempts

                mDebugStr += "(w)";
                Byte[] rb = Encoding.UTF8.GetBytes(mRequest);
                mPipeClient.BeginWrite(rb, 0, rb.Length, DoneClientWrite, null);
                // This bounds the whole write and read exchange to 5 s. A reply still arriving
                // after that is cut off by the Dispose.
                mAutoEvent.WaitOne(5000);                               // STOP at 5sec wait/timeout
                mDebugStr += "(e)";
            }
            catch (System.TimeoutException)
            {                                                          // Connect Timeout EXCEPTION
                mConsequtiveConnectFailures++;
            }
            catch (IOException)
            {                                                          // PIPE CLOSED EXCEPTION, ETC.
                mConsequtiveConnectFailures++;
            }
            finally
            {
                mPipeClient.Dispose();                                  // on every path, a failed one too
            }
        }

        private void DoneClientWrite(IAsyncResult r)
        {
            mDebugStr += "(W)";

            try
            {
                mPipeClient.EndWrite(r);
                // The reply read starts only after the write completes. An IO error signals
                // mAutoEvent so the worker stops waiting early.
                mPipeClient.BeginRead(mResultBuffer, 0, BUFFER_SIZE, PipeReadComplete, null);
            }
            catch (IOException)
            {
                mDebugStr += "(e)";
                mAutoEvent.Set();
            }
            catch (ObjectDisposedException)
            {                                                           // Mode STOP will hit this
                // The pipe was disposed by the worker after its timeout, so nothing is waiting any
                // more and no signal is needed.
                mDebugStr += "(d)";
            }
        }

        private void PipeWaitComplete(IAsyncResult r)
        {
            mDebugStr += "(w)";
            Byte[] rb = Encoding.UTF8.GetBytes(mRequest);
            try
            {
                mPipeServer.EndWaitForConnection(r);
                mPipeServer.Write(rb, 0, rb.Length);
                mPipeServer.WaitForPipeDrain();
                mPipeServer.BeginRead(mResultBuffer, 0, BUFFER_SIZE, PipeReadComplete, null);
            }
            catch (IOException)
            {                                                          // PIPE CLOSED EXCEPTION, ETC.
                mDebugStr += "(e)";
                mAutoEvent.Set();
            }
            catch (ObjectDisposedException)
            {                                                           // Mode STOP will hit this
                mDebugStr += "(d)";
            }
        }

        private void PipeReadComplete(IAsyncResult r)
        {
            try
            {
                mDebugStr += "r";
                // Reads always use mPipeClient, even when this callback was started by
                // PipeWaitComplete on mPipeServer.
                int nBytes = mPipeClient.EndRead(r);
                // Zero bytes means the other side closed its end, which is the only normal end of
                // a reply. The reply is not parsed for a terminator.
                if (nBytes > 0)
                {
                    // A multi-byte UTF-8 character split across a 2048-byte read boundary is held
                    // by the decoder until its last byte arrives.
                    Char[] chars = new Char[mDecoder.GetCharCount(mResultBuffer, 0, nBytes)];
                    mDecoder.GetChars(mResultBuffer, 0, nBytes, chars, 0);
                    String sPartial = new String(chars);
                    mResponse += sPartial;

                    //re-pend it to get the rest
                    mPipeClient.BeginRead(mResultBuffer, 0, BUFFER_SIZE, PipeReadComplete, null);
                }
                else
                { mAutoEvent.Set(); }
            }
            catch (IOException)
            {                                                           // EXCEPTION FOR DISCONNECT, BROKEN PIPE, ETC
                mAutoEvent.Set();
            }
            catch (ObjectDisposedException)
            {                                                           // Mode STOP will hit this
            }
        }
    }
}
