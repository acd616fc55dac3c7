/*
 * Holds a name and status pair for display, and picks a fixed background brush from the status
 * string once, at construction, so that a bound list can colour each row.
 */
using System.Windows.Media;

namespace VdnTray
{
    internal class CbNicsItem
    {
        private Brush mColor;

        public CbNicsItem(string sName, string sStatus)
        {
            Name = sName;
            Status = sStatus;

            // The status is matched exactly and case-sensitively: "connected" gives light green,
            // "enabled" gives light pink, and anything else, null included, gives light gray.
            switch (sStatus)
            {
                case "connected":
                    mColor = new SolidColorBrush(Colors.LightGreen);
                    break;
                case "enabled":
                    mColor = new SolidColorBrush(Colors.LightPink);
                    break;
                default:
                    mColor = new SolidColorBrush(Colors.LightGray);
                    break;
            }
        }

        public string Name { get; set; }

        public string Status { get; set; }

        public string PortType
        {
            get { return Status; }
        }

        /// <summary>
        /// The brush chosen in the constructor is kept as is, and PortType simply returns Status.
        /// </summary>
        public Brush Color
        {
            get { return mColor; }
        }
    }
}
