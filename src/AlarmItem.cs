/*
 * Holds one alarm as three read-only strings for time, type and description, each set once by the
 * constructor and exposed only through getters.
 */
namespace VdnTray
{
    public class AlarmItem
    {
        public AlarmItem(string _time, string _type, string _description)
        {
            mAlarmTime = _time;
            mAlarmType = _type;
            mAlarmDescription = _description;
        }
        

        

        public string AlarmTime
        {
            get
            { return mAlarmTime; }
        }

        public string AlarmType
        {
            get
            { return mAlarmType; }
        }

        public string AlarmDescription
        {
            get
            { return mAlarmDescription; }
        }

        /// <summary>
        /// No member of the class writes these fields after construction.
        /// </summary>
        private string mAlarmTime;
        private string mAlarmType;
        private string mAlarmDescription;
    }
}
