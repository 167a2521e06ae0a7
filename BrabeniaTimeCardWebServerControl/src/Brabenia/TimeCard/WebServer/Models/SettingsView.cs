/*
 * Carries the installation's general options as one flat object, mostly on/off flags, with a few
 * paths, addresses and numbers beside them.
 */
namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The general settings of the installation and its free fields (settings page).
    /// </summary>
    public class SettingsView
    {
        public string ManualServerURL { get; set; }
        public string ELOServerURL { get; set; }
        public int LicenseMessageProfile { get; set; }
        public bool BookingPictures { get; set; }
        public bool BookingMap { get; set; }
        public bool IsEmployeeIdAlpha { get; set; }
        public bool HideBalanceOnTerminal { get; set; }
        public bool HalfHolidayAllowed { get; set; }
        /// <summary>
        /// A count of days as a plain int. Nothing here stops zero or a negative value.
        /// </summary>
        public int ReminderDays { get; set; }
        public string FileAttachmentPath { get; set; }
        public bool TransmitProjectsToLegacyDevices { get; set; }
        /// <summary>
        /// HasCorrApp sits beside four finer HasCorrApp flags. This type does not tie them
        /// together, so each can be set on its own.
        /// </summary>
        public bool HasCorrApp { get; set; }
        public bool HasCorrAppBookings { get; set; }
        public bool HasCorrAppEval { get; set; }
        public bool HasCorrAppPause { get; set; }
        public bool HasCorrAppAZProfil { get; set; }
        public FreeFieldEntryView[] FreeFields { get; set; }
        public string ExchSyncDomainNames { get; set; }
        public bool MonthEndClosingAutomatic { get; set; }
        public string PartnerSupportLink { get; set; }
    }
}
