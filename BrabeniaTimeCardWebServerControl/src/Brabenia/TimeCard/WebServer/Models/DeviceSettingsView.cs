/*
 * Bundles one device's settings as nested objects built from stored rows for showing, and as flat
 * fields a form posts back. No member is derived from another, so both halves must be filled or
 * read separately.
 */
namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The settings of a device: as shown (Device, DisplayLine, NewDevice, Bonobox, ACSettings) and
    /// as the form sends them (the other members; DeviceId 0 or less adds a device).
    /// </summary>
    public class DeviceSettingsView
    {
        public int Id { get; set; }
        /// <summary>
        /// Each nested object stays null until set, so readers must check it before use.
        /// </summary>
        public Device Device { get; set; }
        public DisplayLine DisplayLine { get; set; }
        /// <summary>
        /// Holds the Terminal 3 data as a Gen3Device, whose RestartTime is already a formatted
        /// string.
        /// </summary>
        public Gen3Device NewDevice { get; set; }
        public BonoBox Bonobox { get; set; }
        public ACSettings ACSettings { get; set; }
        public string ImagePath { get; set; }
        public string DeviceTypeName { get; set; }
        public int freelics { get; set; }

        /// <summary>
        /// DeviceId is separate from Id and from Device.Id, and nothing here keeps them equal.
        /// </summary>
        public int DeviceId { get; set; }
        public int DeviceType { get; set; }
        public string DeviceName { get; set; }
        public string Description { get; set; }
        public bool Active { get; set; }
        public int MaxInterruptionTimeInSec { get; set; }
        public int PoolingTimeInSec { get; set; }
        public string RestartTimeAsString { get; set; }
        public bool IsLogLevelDetailed { get; set; }
        public string Ip { get; set; }
        public int Port { get; set; }
        public string TerminalTextLeft { get; set; }
        public string TerminalTextRight { get; set; }
        public int SpecialModeOneProject { get; set; }
        public int DoorOpenTime { get; set; }
        public int Relais1 { get; set; }
        public int Relais2 { get; set; }
        public bool VCCGND { get; set; }
        public bool Relais2BlockingTime { get; set; }
        public bool Relais2OpenCase { get; set; }
        public bool Relais2OpenDoor { get; set; }
        public bool AlarmOpenCase { get; set; }
        public bool AlarmOpenDoor { get; set; }
        /// <summary>
        /// These arrays default to null, not empty, when never set.
        /// </summary>
        public int[] RestrictedDepartments { get; set; }
        public int[] RestrictedGroups { get; set; }
        public bool licActivated { get; set; }
    }
}
