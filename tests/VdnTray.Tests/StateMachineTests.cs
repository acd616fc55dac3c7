using System.Collections.Generic;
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
        [InlineData("dsx_passw_posted", false)]
        public void DsxConnectedKeepsAPendingRegistrationOrLogin(string posted, bool bStillPending)
        {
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
            reg.ServerResponseFail("early");
            Assert.Null(reg.ServerResponse);

            reg.ProcessEvent("dsx_reg_posted");
            Assert.True(reg.IsCommandInProgress);
            reg.ServerResponseFail("refused");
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
            Assert.Equal(new[] { "LoginState" }, mRaised);
        }

        [Fact]
        public void CommOkWhileARestartIsExpectedRaisesNothing()
        {
            DvnAppState_sm app = new DvnAppState_sm(mDvn);
            app.ProcessEvent("vtc_comm_ok");
            app.ProcessEvent("vtc_expect_restart");
            app.ProcessEvent("vtc_comm_ok");

            Assert.True(app.IsOk);
            Assert.Equal(new[] { "CommState", "CommState" }, mRaised);
        }
    }
}
