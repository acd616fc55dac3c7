/*
 * Feeds event strings and server replies straight into each of the four state machines, with a
 * DvnState as parent. mRaised records the parent's PropertyChanged, so a test can see which
 * notifications a machine causes through it. The tests cover a pending command surviving a
 * connect, replies counting only while a post is pending, login timeouts and restarts.
 */
using System.Collections.Generic;
using System.Reflection;
using Xunit;

namespace VdnTray.Tests
{
    /// <summary>
    /// The four machines fed directly, with a DvnState as their parent.
    /// </summary>
    public class StateMachineTests
    {
        private readonly DvnState mDvn = new DvnState();
        private readonly List<string> mRaised = new List<string>();

        public StateMachineTests()
        {
            mDvn.PropertyChanged += (sender, e) => mRaised.Add(e.PropertyName);
        }

        [Theory]
        [InlineData("dsx_reg_posted", true)]
        [InlineData("dsx_login_posted", true)]
        [InlineData("dsx_passw_posted", true)]
        public void DsxConnectedKeepsAPendingCommand(string posted, bool bStillPending)
        {
            // In every InlineData row, a dsx_connected that arrives after a post leaves that post
            // still pending.
            DvnServerProcess_sm server = new DvnServerProcess_sm(mDvn);
            server.ProcessEvent(posted);
            server.ProcessEvent("dsx_connected");

            Assert.True(server.IsConnected);
            Assert.Equal(bStillPending, server.IsCommandInProgress);
        }

        [Fact]
        public void RegistrationReplyCountsOnlyWhileAPostIsPending()
        {
            DvnRegState_sm reg = new DvnRegState_sm(mDvn);
            // A reply with no post pending is ignored, so ServerResponse stays null.
            reg.ServerResponseFail("early");
            Assert.Null(reg.ServerResponse);

            reg.ProcessEvent("dsx_reg_posted");
            Assert.True(reg.IsCommandInProgress);
            reg.ServerResponseFail("refused");
            // The first reply ends the command, so the later Ok is ignored and "refused" stays.
            reg.ServerResponseOk("late");

            Assert.False(reg.IsCommandInProgress);
            Assert.Equal("refused", reg.ServerResponse);
        }

        [Fact]
        public void LoginPostedShowsConnected()
        {
            DvnProxyState_sm login = new DvnProxyState_sm(mDvn);
            login.ProcessEvent("dsx_login_posted");

            Assert.True(login.IsProxyConnected);
            // Exactly one notification, LoginState, and nothing else.
            Assert.Equal(new[] { "LoginState" }, mRaised);
        }

        [Fact]
        public void ALoginAttemptEndsOnAFailureReplyOrAfterItsTimeout()
        {
            DvnProxyState_sm failed = new DvnProxyState_sm(mDvn);
            failed.ProcessEvent("dsx_login_ok");
            failed.ProcessEvent("dsx_attempting");
            failed.ServerResponseFail("wrong password");
            Assert.True(failed.IsProxyFailed);
            Assert.Equal("wrong password", failed.ServerResponse);

            DvnProxyState_sm silent = new DvnProxyState_sm(mDvn);
            silent.ProcessEvent("dsx_login_ok");
            silent.ProcessEvent("dsx_attempting");
            silent.ProcessEvent("tick");
            Assert.True(silent.IsProxyInProgress);                      // within its 10 s
            ((DelayMonitor)typeof(DvnProxyState_sm).GetField("mCommandReplyDelay", BindingFlags.NonPublic | BindingFlags.Instance)
                .GetValue(silent)).Override(11);
            silent.ProcessEvent("tick");
            Assert.True(silent.IsProxyConnected);
            Assert.Equal("Timeout", silent.ServerResponse);
        }

        [Fact]
        public void CommOkWhileARestartIsExpectedRaisesNothing()
        {
            DvnAppState_sm app = new DvnAppState_sm(mDvn);
            app.ProcessEvent("vtc_comm_ok");
            app.ProcessEvent("vtc_expect_restart");
            app.ProcessEvent("vtc_comm_ok");

            Assert.True(app.IsOk);
            // Three events raise exactly two CommState notifications in all, and the machine ends
            // Ok.
            Assert.Equal(new[] { "CommState", "CommState" }, mRaised);
        }
    }
}
