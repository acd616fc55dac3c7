using System.Threading;
using Xunit;

namespace VdnTray.Tests
{
    public class TimingTests
    {
        [Fact]
        public void DelayMonitorOverrideBackdatesTheStart()
        {
            DelayMonitor delay = new DelayMonitor();
            delay.Override(40);
            Assert.Equal(40, delay.Stop());
        }

        [Fact]
        public void PopupSequencerWaitsItsDelayAndShowsTheTextOfItsState()
        {
            PopupSequencer seq = new PopupSequencer(1, 4, 1, "DVN Unavailable", "DVN available");
            seq.Active = true;                                          // just made: no filtering, low rate
            Assert.False(seq.Ready);

            Thread.Sleep(2100);
            Assert.Equal("DVN Unavailable", seq.GetDisplayInfo());
            seq.DoneDisplay();
            Assert.False(seq.Ready);                                    // the delay starts again

            Thread.Sleep(2100);
            seq.SetInActive("DVN back");                                // a change after the low rate is filtered
            Assert.Equal("DVN back", seq.GetDisplayInfo());
            seq.DoneDisplay();
            Assert.False(seq.Ready);                                    // inactive and shown: nothing more
        }
    }
}
