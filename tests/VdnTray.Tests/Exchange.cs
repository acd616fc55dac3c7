using System.Threading;
using Xunit;

namespace VdnTray.Tests
{
    /// <summary>
    /// One request and its reply through VtcComms, as the views send them.
    /// </summary>
    public static class Exchange
    {
        public static string Send(string request)
        {
            string reply = null;
            ManualResetEvent done = new ManualResetEvent(false);
            VtcComms comms = new VtcComms();
            comms.Request = request;
            comms.CompletionCallback = (sender, sMsg) => { reply = sMsg; done.Set(); };
            comms.BeginJsonGetResponse();
            Assert.True(done.WaitOne(10000), "no callback");
            return reply;
        }
    }
}
