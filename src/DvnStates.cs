using System;
using System.ComponentModel;

namespace VdnTray
{
    // Support classes for DVN state data managed in DvnState

    public class DvnAppState_sm
    {
        public enum DvnAppState
        {
            APP_STATE_OFF,                              // seems to be stopped
            APP_STATE_EXPECT_RESTART,                   // expecting service restart
            APP_STATE_STARTING,                         // service started; wait for comm to be valid
            APP_STATE_RUNNING,                          // comm is valid
            APP_STATE_FAILED,                           // retries have timed out
        }

        /// <summary>
        /// The default value is APP_STATE_OFF, so IsOk is false until the first comm_ok arrives.
        /// </summary>
        private DvnAppState mState;
        private DelayMonitor mTimeFromCommLoss;         // time current communication loss has been going on
        private DelayMonitor mTimeRestartExpected;      // time we've expected a service restart action
        private DvnState mParent;                       // for messaging callbacks

        public DvnAppState_sm( DvnState parent)
        {
            mParent = parent;
            mTimeFromCommLoss = new DelayMonitor();     // time we've been trying to restart
            mTimeRestartExpected = new DelayMonitor();  // time from service offline
        }

        public bool IsStarting { get { return mState == DvnAppState.APP_STATE_STARTING; } }

        // state updates
        public void ProcessEvent(string ev)
        {
            switch (ev)
            {
                case "vtc_stopped":
                    MoveState(DvnAppState.APP_STATE_OFF);
                    break;

                case "vtc_comm_ok":                        // TRUE if we have the Dvn Params - only valid if comms are running
                    {
                        if (mState == DvnAppState.APP_STATE_EXPECT_RESTART)
                        {                                       // already down, restart not yet detected
                            // While a restart is expected, comm_ok is ignored for the first 60 s,
                            // because the service may still answer before it actually goes down.
                            if (mTimeRestartExpected.Stop() > 60)
                            {
                                MoveState(DvnAppState.APP_STATE_RUNNING);
                            }
                        }
                        else
                        {
                            MoveState(DvnAppState.APP_STATE_RUNNING);
                        }
                    }
                    break;

                case "vtc_expect_restart":
                    MoveState(DvnAppState.APP_STATE_EXPECT_RESTART);
                    break;

                case "tick":                                // monitor for comms timeouts
                    {
                        if (mState == DvnAppState.APP_STATE_EXPECT_RESTART)
                        {                                   // if we are currently looking for restart, failure delay is longer
                            // The comm-loss timer is restarted only on entering RUNNING. This
                            // therefore measures the time since comms were last good, not the time
                            // since the restart was announced.
                            if (mTimeFromCommLoss.Stop() > 10)
                            {                               // doesn't take that long to restart
                                MoveState(DvnAppState.APP_STATE_STARTING);
                            }
                        }
                        else if (mState != DvnAppState.APP_STATE_RUNNING)
                        {
                            // Any state other than RUNNING or EXPECT_RESTART, including STARTING
                            // and OFF, turns into FAILED after 30 s without comm_ok.
                            if (mTimeFromCommLoss.Stop() > 30)
                            {
                                MoveState(DvnAppState.APP_STATE_FAILED);
                            }
                        }
                    }
                    break;
            }
        }

        private void MoveState(DvnAppState newState)
        {
            // The timer restarts on every RUNNING event, even when the state does not change, so
            // each comm_ok pushes the failure timeout back.
            if (newState == DvnAppState.APP_STATE_RUNNING)               // clear time of comm loss is we recovered
            {
                mTimeFromCommLoss.Start();
            }

            // A change notification is raised only on an actual change, so repeated events do not
            // flood listeners.
            if (mState != newState)
            {
                mState = newState;
                if (mState == DvnAppState.APP_STATE_EXPECT_RESTART)
                {
                    mTimeRestartExpected.Start();
                    mParent.OnPropertyChanged(new PropertyChangedEventArgs("AppState"));
                }
                else
                {
                    mParent.OnPropertyChanged(new PropertyChangedEventArgs("AppState"));
                }
            }
        }

        public bool IsOk
        {
            get
            {
                return ((mState != DvnAppState.APP_STATE_OFF) && (mState != DvnAppState.APP_STATE_FAILED));
            }
        }
    }

    public class DvnServerProcess_sm
    {
        public enum DvnServerProcess
        {
            SERVER_PROCESS_UNKN,                            // not yet initialized
            SERVER_PROCESS_CONNECTING,                      // trying to connect to dvn
            SERVER_PROCESS_FAILED,                          // gave up trying to connect
            SERVER_PROCESS_CONNECTED,                       // successful connection to service
            SERVER_PROCESS_REG_REQUIRED,                    // successfully connected to but requires registration.
            SERVER_PROCESS_REG_SENT,                        // registration info sent
            SERVER_PROCESS_LOGIN_SENT,                      // registered or local login sent
            SERVER_PROCESS_PASSW_CHANGE_SENT                // initiate password change
        }

        private DvnServerProcess mState;
        DelayMonitor mConnectingDelay;
        DelayMonitor mCommandReplyDelay;
        private DvnState mParent;

        public DvnServerProcess_sm( DvnState parent)
        {
            mConnectingDelay = new DelayMonitor();
            mCommandReplyDelay = new DelayMonitor();
            mParent = parent;
        }

        // non-destructive properties to use
        public bool IsConnected
        {
            get
            {
                // REG_REQUIRED counts as not connected, so a dsx_connected arriving in that state
                // moves the machine back to CONNECTED; a pending command keeps its state.
                return (mState == DvnServerProcess.SERVER_PROCESS_CONNECTED 
                    || mState == DvnServerProcess.SERVER_PROCESS_REG_SENT
                    || mState == DvnServerProcess.SERVER_PROCESS_LOGIN_SENT
                    || mState == DvnServerProcess.SERVER_PROCESS_PASSW_CHANGE_SENT);
            }
        }

        public bool IsConnecting {  get { return mState == DvnServerProcess.SERVER_PROCESS_CONNECTING; } }
        public bool IsCommandInProgress { get { return (mState == DvnServerProcess.SERVER_PROCESS_REG_SENT || mState == DvnServerProcess.SERVER_PROCESS_PASSW_CHANGE_SENT || mState == DvnServerProcess.SERVER_PROCESS_LOGIN_SENT); } }

        // state updates
        public void ProcessEvent(string ev)
        {
            switch (ev)
            {
                case "vtc_stopped":
                    MoveState(DvnServerProcess.SERVER_PROCESS_UNKN);
                    break;

                case "vtc_comm_fail":
                    MoveState(DvnServerProcess.SERVER_PROCESS_UNKN);
                    break;

                case "dsx_connected":
                    // This keeps the REG_SENT, LOGIN_SENT and PASSW_CHANGE_SENT states from being
                    // lost when a routine connected report arrives.
                    if (!IsConnected)
                    {                                       // don't regress if already an active state
                        MoveState(DvnServerProcess.SERVER_PROCESS_CONNECTED);
                    }
                    break;

                case "dsx_attempting":
                    MoveState(DvnServerProcess.SERVER_PROCESS_CONNECTING);
                    break;

                case "dsx_reg_required":
                    MoveState(DvnServerProcess.SERVER_PROCESS_REG_REQUIRED);
                    break;

                case "dsx_reg_posted":
                    MoveState(DvnServerProcess.SERVER_PROCESS_REG_SENT);
                    mCommandReplyDelay.Start();
                    break;

                case "dsx_login_posted":                                         // login bypass: local IP or validated credential
                    MoveState(DvnServerProcess.SERVER_PROCESS_LOGIN_SENT);
                    mCommandReplyDelay.Start();
                    break;

                case "dsx_passw_posted":
                    MoveState(DvnServerProcess.SERVER_PROCESS_PASSW_CHANGE_SENT);
                    mCommandReplyDelay.Start();
                    break;

                case "dsx_post_completed":
                    MoveState(DvnServerProcess.SERVER_PROCESS_CONNECTED);
                    break;

                case "tick":
                    if (IsCommandInProgress)
                    {
                        // After 10 s with no reply, a pending registration falls back to
                        // REG_REQUIRED and any other pending command falls back to CONNECTED.
                        if (mCommandReplyDelay.Stop() > 10)
                        {
                            if (mState == DvnServerProcess.SERVER_PROCESS_REG_SENT)
                            {
                                MoveState(DvnServerProcess.SERVER_PROCESS_REG_REQUIRED);
                            }
                            else
                            {
                                MoveState(DvnServerProcess.SERVER_PROCESS_CONNECTED);
                            }
                        }
                    }
                    else if (mState == DvnServerProcess.SERVER_PROCESS_CONNECTING)
                    {
                        if (mConnectingDelay.Stop() > 30)
                        {
                            MoveState(DvnServerProcess.SERVER_PROCESS_FAILED);
                        }
                    }
                    break;
            }
        }

        private void MoveState(DvnServerProcess newState)
        {
            // The connecting timer starts only on entering CONNECTING. Repeated dsx_attempting
            // events therefore do not reset it, and FAILED is reached 30 s after the first
            // attempt.
            if (newState == DvnServerProcess.SERVER_PROCESS_CONNECTING && mState != DvnServerProcess.SERVER_PROCESS_CONNECTING)
            {
                mConnectingDelay.Start();
            }

            if (newState == DvnServerProcess.SERVER_PROCESS_LOGIN_SENT
                || newState == DvnServerProcess.SERVER_PROCESS_PASSW_CHANGE_SENT
                || newState == DvnServerProcess.SERVER_PROCESS_REG_SENT)
            {
                mCommandReplyDelay.Start();
            }

            // No property change is raised here, unlike the other state machines, so listeners
            // must poll the Is* properties.
            mState = newState;
        }
    }

    public class DvnRegState_sm
    {
        private enum DvnRegState
        {
            REGSTATE_NA,                                        // not available, i.e. this version can't register.
            REGSTATE_INFO_REQUIRED,                             // at least one required registration field empty
            REGSTATE_INFO_POSTED,                               // registration info sent
            REGSTATE_OK,                                        // registration info successfully sent.
            REGSTATE_ACCEPTED,                                  // actively connecting
            REGSTATE_FAILED                                     // never got a response for some reason?
        }

        DvnRegState mState;
        DelayMonitor mRegSentDelay;
        string mServerResponse;                                 // last text from some error dialog.
        DvnState mParent;

        // inactive attributes
        public string ServerResponse { get { return mServerResponse; } }
        public bool IsCommandInProgress { get { return mState == DvnRegState.REGSTATE_INFO_POSTED; } }

        public DvnRegState_sm(DvnState parent)
        {
            mRegSentDelay = new DelayMonitor();
            mParent = parent;
        }

        /// <summary>
        /// A reply is accepted only while a post is pending. Late replies after a timeout or a
        /// state change are dropped.
        /// </summary>
        public void ServerResponseOk(string sResp)
        {
            if (mState == DvnRegState.REGSTATE_INFO_POSTED)
            {
                mServerResponse = sResp;
                MoveState(DvnRegState.REGSTATE_ACCEPTED);
            }
        }

        public void ServerResponseFail(string sResp)
        {
            if (mState == DvnRegState.REGSTATE_INFO_POSTED)
            {
                mServerResponse = sResp;
                MoveState(DvnRegState.REGSTATE_FAILED);
            }
        }

        public void ServerResponseWait(string sResp)
        {
            // This records the text without changing state, so a pending post keeps its timeout
            // running.
            mServerResponse = sResp;
        }

        // state updates
        public void ProcessEvent(string ev)
        {
            switch (ev)
            {
                case "vtc_stopped":
                    MoveState(DvnRegState.REGSTATE_NA);
                    break;

                case "vtc_comm_fail":
                    MoveState(DvnRegState.REGSTATE_NA);
                    break;

                case "dsx_connected":
                    MoveState(DvnRegState.REGSTATE_OK);
                    break;

                case "dsx_attempting":
                    MoveState(DvnRegState.REGSTATE_OK);
                    break;

                case "dsx_reg_required":
                    MoveState(DvnRegState.REGSTATE_INFO_REQUIRED);
                    break;

                case "dsx_reg_posted":
                    MoveState(DvnRegState.REGSTATE_INFO_POSTED);             // regular state
                   break;

                case "dsx_reg_trying":                                      // repost / retry condition
                    // A retry re-enters INFO_POSTED, which restarts the 10 s reply timer in
                    // MoveState.
                    MoveState(DvnRegState.REGSTATE_INFO_POSTED);
                    break;

                case "tick":
                    if (mState == DvnRegState.REGSTATE_INFO_POSTED && mRegSentDelay.Stop() > 10)
                    {
                        // A timeout goes through the normal fail path, with "Timeout" as the
                        // response text.
                        ServerResponseFail("Timeout");
                    }
                    break;
            }
        }

         private void MoveState(DvnRegState newState)
        {
            if (newState == DvnRegState.REGSTATE_INFO_POSTED)
            {
                mRegSentDelay.Start();
            }

            mState = newState;
        }
    }

    class DvnProxyState_sm
    {
        private enum DvnProxyState
        {
            PROXY_NOT_CONFIGURED,                                       // not configured to make it run
            PROXY_NO_CONNECTION,                                        // fail to connect
            PROXY_CONNECTING,                                           // try to connect to remote
            PROXY_CONNECTED,                                            // connected, proxy can accept connections
            PROXY_ALARM,                                                // error getting connected, proxy can't accept connections
            PROXY_STATUS_UNKNOWN
        }

        private DvnProxyState mState;
        /// <summary>
        /// This holds the last CONNECTED state (NOT_CONFIGURED until there is one), which
        /// timeouts and holdovers return to.
        /// </summary>
        private DvnProxyState mPrevLoginState;                          // last non-transient state
        private string mUserName = "";
        private string mServerResponse;

        private DelayMonitor mCommandReplyDelay;
        private DelayMonitor mOkFailedHoldoverDelay;
        private DvnState mParent;

        public string ServerResponse { get { return mServerResponse; } }
        public bool IsProxyConnected { get { return mState == DvnProxyState.PROXY_CONNECTED; } }
        public bool IsProxyFailed { get { return mState == DvnProxyState.PROXY_NO_CONNECTION; } }
        public bool IsProxyAlarm {  get { return mState == DvnProxyState.PROXY_ALARM; } }
        public bool IsProxyInProgress { get { return mState == DvnProxyState.PROXY_CONNECTING; } }
        public bool IsCommandInProgress { get { return mState == DvnProxyState.PROXY_CONNECTING; } } // just reuse proxy state since we can't force event on dsx_connected & dsx_post._completed

        public DvnProxyState_sm(DvnState parent)
        {
            mCommandReplyDelay = new DelayMonitor();
            mOkFailedHoldoverDelay = new DelayMonitor();
            mParent = parent;
        }

        public String UserName { get {
                if (mUserName.Length <= 0)
                {
                    return "[none]";                                    // until we setup a user, use this
                }
                return mUserName;
            }
            set
            {
                if (mUserName != value)
                {
                    mUserName = value;
                    mParent.OnPropertyChanged(new PropertyChangedEventArgs("UserName"));
                }
            } }

        public void ServerResponseOk(string sResp)
        {
            if (mState == DvnProxyState.PROXY_CONNECTING)
            {
                mServerResponse = sResp;
                MoveState(DvnProxyState.PROXY_CONNECTED);
            }
        }

        public void ServerResponseFail(string sResp)
        {
            // Like ServerResponseOk, this acts only while a login is in progress (CONNECTING).
            if (mState == DvnProxyState.PROXY_CONNECTING)
            {
                mServerResponse = sResp;
                if (mPrevLoginState == DvnProxyState.PROXY_CONNECTED ||  mPrevLoginState == DvnProxyState.PROXY_ALARM)
                {                                                   // keep connected display when failing in some circumstances
                    MoveState(DvnProxyState.PROXY_NO_CONNECTION);
                    mOkFailedHoldoverDelay.Start();
                }
                else
                {
                    MoveState(mPrevLoginState);
                }
            }
        }

        public void ProcessEvent(string ev)
        {
            switch (ev)
            {
                case "vtc_stopped":
                    MoveState(DvnProxyState.PROXY_NOT_CONFIGURED);
                    break;

                case "vtc_comm_fail":
                    MoveState(DvnProxyState.PROXY_ALARM);
                    break;

                // These events are deliberately ignored for the proxy, so they cannot finish a
                // pending login.
                case "dsx_connected":
                case "dsx_post_completed":
                    break;

                case "dsx_attempting":
                    mCommandReplyDelay.Start();                     // a reply is due within 10 s of the attempt
                    MoveState(DvnProxyState.PROXY_CONNECTING);
                    break;

                case "dsx_login_disabled":
                    MoveState(DvnProxyState.PROXY_NOT_CONFIGURED);
                    break;

                case "dsx_login_warning":
                    MoveState(DvnProxyState.PROXY_ALARM);
                    break;

                case "dsx_login_ok":
                    MoveState(DvnProxyState.PROXY_CONNECTED);
                    break;

                case "dsx_login_posted":
                    // Taking a snapshot while CONNECTING would make a timeout return to
                    // CONNECTING, which would retrigger the timeout every tick.
                    if (!IsCommandInProgress)
                    {                                               // don't save an 'inprogress' state if starting login
                        mPrevLoginState = mState;
                    }
                    mCommandReplyDelay.Start();
                    // Setting CONNECTED here also overwrites mPrevLoginState through MoveState, so
                    // the snapshot taken just above is replaced by CONNECTED.
                    MoveState(DvnProxyState.PROXY_CONNECTED);     // override until we get active validation to change
                    break;

                case "tick":
                    // IsCommandInProgress means CONNECTING. A dsx_attempting with no later login
                    // or ok result falls back to mPrevLoginState after 10 s.
                    if (IsCommandInProgress)
                    {
                        if (mCommandReplyDelay.Stop() > 10)
                        {
                            mServerResponse = "Timeout";
                            MoveState(mPrevLoginState);
                        }
                    }
                    else if (mState == DvnProxyState.PROXY_NO_CONNECTION)
                    {
                        // After 30 s in NO_CONNECTION the machine returns to the saved state.
                        if (mOkFailedHoldoverDelay.Stop() > 30)
                        {
                            MoveState(mPrevLoginState);
                        }
                    }
                    break;
            }
        }
    
        private void MoveState(DvnProxyState newState)
        {
            if (mState != newState)
            {
                mState = newState;

                if (mState == DvnProxyState.PROXY_CONNECTED)
                {
                    mPrevLoginState = mState;
                }

                if (mState == DvnProxyState.PROXY_STATUS_UNKNOWN
                    || mState == DvnProxyState.PROXY_ALARM
                    || mState == DvnProxyState.PROXY_NOT_CONFIGURED )
                {
                    UserName = "";      // clear user if we aren't clearly connected
                }

                mParent.OnPropertyChanged(new PropertyChangedEventArgs("ProxyState"));
            }
        }
    }
}
