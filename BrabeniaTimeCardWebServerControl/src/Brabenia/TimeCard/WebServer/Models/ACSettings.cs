/*
 * Holds the door settings of an access-control device, either left empty or copied field by field
 * from its stored tblDEVICE_AC_SETTINGS row.
 */
using Brabenia.TimeCard.EntityFramework;

namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The door settings of an access-control device.
    /// </summary>
    public class ACSettings
    {
        /// <summary>
        /// Leaves every setting at its default: zero times and relays, all switches off.
        /// </summary>
        public ACSettings()
        {
        }

        /// <summary>
        /// The row must not be null; the first read of it would throw.
        /// </summary>
        public ACSettings(tblDEVICE_AC_SETTINGS settings)
        {
            // The stored DoorSensorOpenTime goes into DoorOpenTime under another name.
            DoorOpenTime = settings.DoorSensorOpenTime;
            Relais1 = settings.Relais1;
            Relais2 = settings.Relais2;
            VCCGND = settings.VCCGND;
            Relais2BlockingTime = settings.Relais2BlockingTime;
            Relais2OpenCase = settings.Relais2OpenCase;
            Relais2OpenDoor = settings.Relais2OpenDoor;
            AlarmOpenCase = settings.AlarmOpenCase;
            AlarmOpenDoor = settings.AlarmOpenDoor;
        }

        public int DoorOpenTime { get; set; }
        public int Relais1 { get; set; }
        public int Relais2 { get; set; }
        public bool VCCGND { get; set; }
        public bool Relais2BlockingTime { get; set; }
        public bool Relais2OpenCase { get; set; }
        public bool Relais2OpenDoor { get; set; }
        public bool AlarmOpenCase { get; set; }
        public bool AlarmOpenDoor { get; set; }
    }
}
