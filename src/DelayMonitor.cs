/*
 * Measures elapsed whole seconds from a start mark to a stop mark on the local clock. Stop records
 * the stop mark and returns the gap, while Delay repeats the last result without reading the
 * clock.
 */
using System;

namespace VdnTray
{
    public class DelayMonitor
    {
        private DateTime mStart;               // start time
        private DateTime mStop;                // stop time

        public DelayMonitor()
        {
            mStart = DateTime.Now;              // start moment
            mStop = DateTime.Now;               // stop moment
        }

        public void Start()
        {
            mStart = DateTime.Now;
        }

        public Int64 Stop()
        {
            mStop = DateTime.Now;
            return Delay();
        }

        public Int64 Delay()
        {
            // Integer division drops fractions, so 10.9 seconds yields 10.
            return (mStop.Ticks - mStart.Ticks) / TimeSpan.TicksPerSecond;
        }

        /// <summary>
        /// Backdates the start mark by delay seconds, so an immediate Stop after Override(30)
        /// returns 30.
        /// </summary>
        public void Override(int delay)
        {
            mStart = DateTime.Now.Subtract(new TimeSpan(0, 0, delay));          // fake the start time for other restart timeouts
        }
    }
}
