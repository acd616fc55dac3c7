/*
 * Turns one raw service record into display values: the type code becomes a readable label and the
 * status code becomes a color, while the raw strings are kept alongside them.
 */
using System.Windows.Media;

namespace VdnTray
{
    public class ServiceItem
    {
        private Brush mColor;

        public ServiceItem(string sName, string sType, string sStatus, string sIp)
        {
            Name = sName;
            // The description starts out equal to the name.
            ServiceDescription = sName;
            Ip = sIp;
            // Codes without a mapping, including null, keep their raw value as the label.
            switch (sType)
            {
                case "GW":
                    ServiceType = "Gateway";
                    break;
                case "ASG":
                    ServiceType = "Interface";
                    break;
                case "C/8":
                    ServiceType = "Client";
                    break;
                default:
                    ServiceType = sType;
                    break;
            }
            // Only data, sq and act get their own colors; any other status, or null, shows gray,
            // while Status keeps the raw code.
            switch (sStatus)
            {
                case "data":
                    StatusColor = Colors.LightGreen;
                    break;
                case "sq":
                    StatusColor = Colors.LightPink;
                    break;
                case "act":
                    StatusColor = Colors.Yellow;
                    break;
                default:
                    StatusColor = Colors.Gray;
                    break;
            }
            Status = sStatus;
        }
        public System.Windows.Media.Color StatusColor { get; set; }
        public string Name { get; set; }
        public string ServiceDescription { get; set; }
        public string Status { get; set; }
        public string ServiceType { get; set; }	
        public string Ip { get; set; }
   
    }
}
