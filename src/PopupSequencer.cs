/*
 * Decides when a tray balloon for one condition may be shown, so that a condition that stays
 * active repeats with growing gaps instead of on every tick. The caller polls Ready or
 * GetDisplayInfo, shows the returned text, then calls DoneDisplay, which restarts the elapsed-time
 * monitor and advances the repeat count. Changing Active resets the count and decides whether the
 * next display waits only the short filter delay.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using LedControl;
using Hardcodet.Wpf.TaskbarNotification;

using Microsoft.Win32;



using System.Windows.Threading;

namespace VdnTray
{
    class PopupSequencer
    {
        int mDisplayCount = 0;
        bool mbActive = false;
        int mLowRate = 120;
        int mHighRate = 1800;   // 30 min
        int mFilterRate = 60;

        string mActiveString = "";
        string mInactiveString = "";
        DelayMonitor mTimeSinceLastDisplay = new DelayMonitor();

        public PopupSequencer(int nLowRate, int nHighRate, int nFilterRate)
        {
            mLowRate = nLowRate;
            mHighRate = nHighRate;
            mFilterRate = nFilterRate;
        }

        public PopupSequencer(int nLowRate, int nHighRate, int nFilterRate, string sActiveStr, string sInactiveStr)
        {
            mLowRate = nLowRate;
            mHighRate = nHighRate;
            mFilterRate = nFilterRate;

            mActiveString = sActiveStr;
            mInactiveString = sInactiveStr;

        }

        public void SetActive(string s)
        {
            if (mActiveString != s)
            {
                mActiveString = s;
                Filtering = true;
            }

            Active = true;
        }

        public bool Active
        {
            get
            { return mbActive; }
            set
            {
                if (Active != value)
                {
                    mbActive = value;

                    // If the last display was longer ago than the low rate, the change is
                    // announced after the filter delay; otherwise the normal schedule applies.
                    if (mTimeSinceLastDisplay.Stop() > mLowRate)
                    {
                        Filtering = true;
                    }
                    else
                    {
                        Filtering = false;
                    }
                    mDisplayCount = 0;
                }
            }
        }

        public bool Filtering
        { get; set; }

        public bool Ready
        {
            get { return GetDisplayInfo().Length > 0; }
        }


        public void SetInActive(string s)
        {
            mInactiveString = s;
            Active = false;
        }

        private int GetCurrentDelay()
        {
            if (this.Filtering && mFilterRate > 0)
            {
                return mFilterRate;
            }
            else if (Active)
            {
                // With low 120 and high 1200, counts 1, 2 and 3 give 480, 840 and 1200, and any
                // larger count gives 1200. The multiply happens before the integer divide.
                if (mDisplayCount == 0) return mLowRate;
                if (mDisplayCount > 3) return mHighRate;

                // if it is between 0 and 3, interpolate it
                return mLowRate + (mHighRate - mLowRate) * mDisplayCount / 3;
            }
            else
            {
                if (Filtering && mFilterRate > 0)
                {
                    return mFilterRate;
                }
            }

            return 0;
        }

        public string GetDisplayInfo()
        {
            long nSecSinceDisplay = this.mTimeSinceLastDisplay.Stop();

            int thresh = GetCurrentDelay();
            // Elapsed time must strictly exceed the threshold. A threshold of 0, as for an
            // inactive sequencer that is not filtering, means nothing is ready, and an empty
            // string for the chosen state also makes Ready false.
            if (thresh > 0 && nSecSinceDisplay > thresh)
            {
                if (Active) return mActiveString;
                else return mInactiveString;
            }

            return "";
        }

        public void DoneDisplay()
        {

            this.Filtering = false;
            if (!Active)
            {
                mDisplayCount = 0;

            }
            else
            {
                mDisplayCount++;
            }
            this.mTimeSinceLastDisplay.Start();
        }

    }
}
