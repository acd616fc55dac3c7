/*
 * Tests VtcComms directly: a request over a real named pipe served by a thread in this test, the
 * empty reply when no server listens, the two named enable events, and the config signal between
 * instances. The event test expects no such events to exist at its start, which is why
 * VtcCommsFirst puts this class first.
 */
using System.Collections.Generic;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using Xunit;

namespace VdnTray.Tests
{
    public class VtcCommsTests
    {
        [Fact]
        public void ReplyOverThePipeReachesTheCallback()
        {
            string request = null;
            Thread server = new Thread(() =>
            {
                using (NamedPipeServerStream pipe = new NamedPipeServerStream("vtc_app_log"))
                {
                    pipe.WaitForConnection();
                    List<byte> read = new List<byte>();
                    // Reads until a zero byte or the end of the stream (-1), so the request ends
                    // with a NUL or with the client closing its side.
                    for (int b = pipe.ReadByte(); b > 0; b = pipe.ReadByte())
                    {
                        read.Add((byte)b);
                    }
                    request = Encoding.UTF8.GetString(read.ToArray());
                    byte[] reply = Encoding.UTF8.GetBytes("{\"version\":\"1.0\"}");
                    pipe.Write(reply, 0, reply.Length);
                }
            });
            server.Start();
            // Gives the thread time to create the pipe; a client that connects too early gets the
            // empty reply that NoServerGivesAnEmptyReply expects.
            Thread.Sleep(200);

            Assert.Equal("{\"version\":\"1.0\"}", Exchange.Send("status"));
            // The join makes sure the thread has finished, so request has been assigned before it
            // is checked.
            Assert.True(server.Join(5000));
            Assert.Equal("status", request);
        }

        [Fact]
        public void NoServerGivesAnEmptyReply()
        {
            Assert.Equal("", Exchange.Send("status"));
        }

        [Fact]
        public void SetDvnEnableDrivesTheEventsOnceThereAreAny()
        {
            // With no events open yet, SetDvnEnable reports false.
            Assert.False(VtcComms.SetDvnEnable(false));

            // Manual-reset events, so WaitOne(0) reads their state without changing it.
            using (EventWaitHandle enable = new EventWaitHandle(true, EventResetMode.ManualReset, @"Global\Vdn_En"))
            using (EventWaitHandle disable = new EventWaitHandle(false, EventResetMode.ManualReset, @"Global\Vdn_Dis"))
            {
                Assert.True(VtcComms.SetDvnEnable(false));
                Assert.False(enable.WaitOne(0));
                Assert.True(disable.WaitOne(0));

                Assert.True(VtcComms.SetDvnEnable(true));
                Assert.True(enable.WaitOne(0));
                Assert.False(disable.WaitOne(0));
            }
        }

        [Fact]
        public void SignalConfigIsSeenOnceByCheckInterprocess()
        {
            // The signal is used up by the first check, so the second one sees none.
            VtcComms.SignalConfig();
            Assert.Equal(VtcComms.InterprocessRequest.Interprocess_Config, VtcComms.CheckInterprocess());
            Assert.Equal(VtcComms.InterprocessRequest.Interprocess_None, VtcComms.CheckInterprocess());
        }
    }
}
