/*
 * Runs DvnState against a StandInService on this process's pipe, calling Tick by hand until the
 * awaited state shows, and records the name of each property DvnState raises. Each test starts its
 * own service, or a TableService with fixed replies, then drives DvnState through a public method
 * or property and waits on a property or a raised name. Requests that dialogs send themselves go
 * through Exchange. Dispose stops the service before the next test starts its own.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DvnService;
using Xunit;

namespace VdnTray.Tests
{
    /// <summary>
    /// DvnState against the service stand-in in this process, with Tick driven by hand.
    /// </summary>
    public class DvnStateTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets a fresh DvnState and an
        /// empty record of raised names.
        /// </summary>
        private readonly DvnState mDvn = new DvnState();
        /// <summary>
        /// Holds every raised property name in order; tests check it with Contains, so a name
        /// raised at any point during the test counts.
        /// </summary>
        private readonly ConcurrentQueue<string> mRaised = new ConcurrentQueue<string>();
        /// <summary>
        /// Stays null until StartService or a test sets it; a test that stops the service itself
        /// sets it back to null so Dispose does not dispose it twice.
        /// </summary>
        private StandInService mService;

        public DvnStateTests()
        {
            mDvn.PropertyChanged += (sender, e) => mRaised.Enqueue(e.PropertyName);
        }

        public void Dispose()
        {
            if (mService != null)
            {
                mService.Dispose();
            }
            Thread.Sleep(300);                                          // let the pipe close
        }

        /// <summary>
        /// The tests rely on these values: SwVersion "1.0.0", UserName "user" and the old password
        /// "Old-pass1"; a non-empty upgrade such as "2.0.0" becomes CurrentVersion.
        /// </summary>
        private void StartService(string upgrade = "")
        {
            mService = new StandInService("1.0.0", upgrade, 2, "user", "Old-pass1");
            mService.Start();
        }

        // ticks once every 100 ms, as the window does once a second, until done
        private void TickUntil(Func<bool> done)
        {
            // done is checked before each tick, so a condition already true costs no tick; at most
            // 200 ticks of 100 ms give about 20 s before the Assert below fails.
            for (int i = 0; i < 200 && !done(); i++)
            {
                mDvn.Tick();
                Thread.Sleep(100);
            }
            Assert.True(done());
        }

        [Fact]
        public void StatusBringsCommAndAServiceThatStopsAnsweringTakesItAway()
        {
            StartService();
            // Waits for the first CommState notification rather than CommStatus, so the other
            // status fields are expected to be filled by the time it is raised.
            TickUntil(() => mRaised.Contains("CommState"));
            Assert.True(mDvn.CommStatus);
            Assert.Equal("1.0.0", mDvn.SwVersion);
            Assert.True(mDvn.RegistrationNeeded);
            Assert.Equal("user", mDvn.UserName);

            // Nothing answers after this, and the ticks must bring CommStatus back to false.
            mService.Dispose();
            mService = null;
            TickUntil(() => !mDvn.CommStatus);
        }

        [Fact]
        public void RegistrationIsRefusedWithTheReason()
        {
            StartService();
            TickUntil(() => mDvn.CommStatus);

            mDvn.StartRegistrationProcess("0000000000000000", "00000");
            // RegistrationInProgress turns true as soon as the process starts, before any tick.
            Assert.True(mDvn.RegistrationInProgress);
            // Only the ticks that follow carry the reply, which ends the attempt with the reason
            // from StandInService.
            TickUntil(() => mRaised.Contains("RegistrationFailed"));
            Assert.True(mDvn.RegistrationFailed);
            Assert.False(mDvn.RegistrationInProgress);
            Assert.Equal(StandInService.REGISTRATION_REFUSED, mDvn.RegistrationResponse);
        }

        // what ChangeLoginDialogWindow sends: the change through DvnState, then its own status request
        private string ChangePassword(string oldPassword)
        {
            mDvn.StartPasswordProcess(mDvn.UserName, oldPassword, "New-pass1");
            string status = "";
            // Polls up to 50 times at 100 ms, about 5 s; status starts empty so the loop runs at
            // least once, and on timeout the last reply is returned and the caller's Contains
            // fails.
            for (int i = 0; i < 50 && !status.Contains("password change"); i++)
            {
                Thread.Sleep(100);
                status = Exchange.Send("ch-password-status");
            }
            return status;
        }

        [Fact]
        public void PasswordChangeChecksTheOldPassword()
        {
            StartService();
            TickUntil(() => mDvn.UserName == "user");

            // The refused attempt runs first, so the later change with "Old-pass1" shows that a
            // failed attempt leaves the old password in place.
            Assert.Contains("password change failed", ChangePassword("wrong"));
            Assert.Contains("PasswordModState", mRaised);
            Assert.Contains("password changed ok", ChangePassword("Old-pass1"));
        }

        [Fact]
        public void DisableAndEnableReachTheService()
        {
            StartService();

            // Asserted with no tick between, so the setter must reach the service before it
            // returns; the status reply shows the state as "0" or "1".
            mDvn.IsEnabled = false;
            Assert.False(mService.Enabled);
            Assert.Equal("0", SimplifiedJson.ConvertJson(Exchange.Send("status"))["enabled"]);

            mDvn.IsEnabled = true;
            Assert.True(mService.Enabled);
            Assert.Equal("1", SimplifiedJson.ConvertJson(Exchange.Send("status"))["enabled"]);
        }

        [Fact]
        public void UpgradeNowBringsTheNewVersionAfterTheRestart()
        {
            StartService("2.0.0");
            TickUntil(() => mDvn.DownloadedUpgrade);
            Assert.Equal("2.0.0", mDvn.CurrentVersion);

            mDvn.SendUpgradeDelay(0);
            List<bool> comm = new List<bool>();
            // Records CommStatus at every check while the service restarts into the new version.
            TickUntil(() => { comm.Add(mDvn.CommStatus); return mDvn.SwVersion == "2.0.0"; });
            Assert.DoesNotContain(false, comm);                         // the restart was expected
            Assert.False(mDvn.DownloadedUpgrade);
        }

        [Fact]
        public void AdvancedDataOnceItIsPulled()
        {
            StartService();
            TickUntil(() => mDvn.CommStatus);
            // Nothing advanced arrives until PullAdvancedData is set.
            Assert.Empty(mDvn.NicList);

            mDvn.PullAdvancedData = true;
            TickUntil(() => mRaised.Contains("NicList") && mRaised.Contains("SummaryUpdate"));
            Assert.NotEmpty(mDvn.NicList);
            Assert.True(mDvn.NicRecv > 0);
        }

        // the stand-in's pipe, with each request's reply from a table written in the test
        private class TableService : StandInService
        {
            /// <summary>
            /// Only the keys given are answered; any other request makes the indexer throw
            /// KeyNotFoundException inside Answer.
            /// </summary>
            private readonly Dictionary<string, string> mReplies;

            public TableService(Dictionary<string, string> replies) : base("1.0.0", "", 2, "user", "Old-pass1")
            {
                mReplies = replies;
            }

            public override string Answer(string request)
            {
                return mReplies[request];
            }
        }

        /// <summary>
        /// The fw array [1,0,1] is expected to map in order to FwIngress, FwEgress and FwArp, while
        /// "provisioned" and "active" give the two counts.
        /// </summary>
        [Fact]
        public void ServicesAndFirewallFromTheAdvancedData()
        {
            Dictionary<string, string> replies = new Dictionary<string, string>
            {
                { "status", "{\"version\":\"1.0.0\",\"user\":\"user\"}" },
                { "advanced", "{\"services\":{\"web\":{\"type\":\"http\",\"status\":\"1\",\"ip\":\"10.1.1.2\"},"
                    + "\"mail\":{\"type\":\"smtp\",\"status\":\"3\",\"ip\":\"10.1.1.3\"}},\"provisioned\":2,\"active\":1,\"fw\":[1,0,1]}" },
            };
            mService = new TableService(replies);
            mService.Start();

            mDvn.PullAdvancedData = true;
            TickUntil(() => mRaised.Contains("ServicesSum") && mRaised.Contains("ServiceUpdate"));
            Assert.Equal(2, mDvn.ProvisionedServicesCount);
            Assert.Equal(1, mDvn.ActiveSessionsCount);
            Assert.Equal(1, mDvn.FwIngress);
            Assert.Equal(0, mDvn.FwEgress);
            Assert.Equal(1, mDvn.FwArp);
        }

        [Fact]
        public void LogoutSignsTheUserOut()
        {
            StartService();
            // Logout is started only once a login is possible; afterwards UserName reads "[none]".
            TickUntil(() => mDvn.LoginPossible);

            mDvn.StartLogoutProcess();
            TickUntil(() => mDvn.LoginNeeded);
            Assert.Contains("LoginState", mRaised);
            Assert.Equal("[none]", mDvn.UserName);
        }

        [Fact]
        public void ProxySettingsShowInTheStatus()
        {
            StartService();
            TickUntil(() => mDvn.httpsProxyStatus == "HTTPS proxy not configured");

            // Only the second ProxyData carries an address, and the HTTPS status is expected to
            // change to match it.
            mDvn.SetProxyInfo(new ProxyData("", "", ""), new ProxyData("localhost:3128", "", ""));
            TickUntil(() => mDvn.httpsProxyStatus == "HTTPS proxy unknown status");
        }

        [Fact]
        public void AnotherInstanceAsksForConfigOrSwitch()
        {
            VtcComms.SignalConfig();
            // One tick is enough to turn the config signal into ShowConfig.
            mDvn.Tick();
            Assert.Contains("ShowConfig", mRaised);

            // A dozen ticks with no switch signal must raise no AppSwitch; only the signal and the
            // tick after it raise it.
            for (int i = 0; i < 12; i++)
            {
                mDvn.Tick();
            }
            Assert.DoesNotContain("AppSwitch", mRaised);
            VtcComms.SignalTraySwitch();
            mDvn.Tick();
            Assert.Contains("AppSwitch", mRaised);
        }
    }
}
