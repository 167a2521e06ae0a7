using System;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// An alarm of the access control (uspGenerateACAlaram): the entrance, person and key, when,
    /// why (tblAC_ALARM_eReason) and where it is to be reported (eAlarmChannel).
    /// </summary>
    public partial class tblAC_ALARM
    {
        public int Id { get; set; }
        public int? refAcAccess { get; set; }
        public int? refPerson { get; set; }
        public string AccessKey { get; set; }
        public DateTime AlarmTime { get; set; }
        public int eReason { get; set; }
        public int eChannel { get; set; }
    }
}
