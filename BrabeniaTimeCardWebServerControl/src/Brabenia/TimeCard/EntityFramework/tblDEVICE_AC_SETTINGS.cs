namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// The door of an access-control device: how long the door may stand open (seconds), how long
    /// the two relays switch (seconds), whether the outputs switch to ground, and when relay 2 and
    /// the alarm react (open case, open door, blocking time).
    /// </summary>
    public partial class tblDEVICE_AC_SETTINGS
    {
        public int Id { get; set; }
        public int refDevice { get; set; }
        public short DoorSensorOpenTime { get; set; }
        public byte Relais1 { get; set; }
        public byte Relais2 { get; set; }
        public bool VCCGND { get; set; }
        public bool Relais2BlockingTime { get; set; }
        public bool Relais2OpenCase { get; set; }
        public bool Relais2OpenDoor { get; set; }
        public bool AlarmOpenCase { get; set; }
        public bool AlarmOpenDoor { get; set; }

        public virtual tblDEVICE tblDEVICE { get; set; }
    }
}
