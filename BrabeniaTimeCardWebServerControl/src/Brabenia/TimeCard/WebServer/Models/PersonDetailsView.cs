/*
 * Carries every field of one person between the persons page and the server in one object. It
 * mixes the person's own values with figures shown beside them, such as counts of free licences
 * and the HasBookings flag. Dates travel as strings rather than DateTime, so their format is
 * settled by whoever fills and reads them. Several values come as a flag plus the value it
 * qualifies.
 */
using System.Collections.Generic;

namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A person as the persons page shows and changes it: personal data, employment, licences,
    /// user login, department and groups, card, e-mail and calendar addresses, free fields and the
    /// time-recording profile; changes names the fields the page changed (all when empty).
    /// </summary>
    public class PersonDetailsView
    {
        public int Id { get; set; }
        public string Title { get; set; }
        public string Firstname { get; set; }
        public string Lastname { get; set; }
        public string NamePrefix { get; set; }
        public string NameAffix { get; set; }
        public int Sex { get; set; }
        /// <summary>
        /// Birthday is a string, so HasBirthday is the flag to check before reading it.
        /// </summary>
        public bool HasBirthday { get; set; }
        public string Birthday { get; set; }
        public string Image { get; set; }
        public int Region { get; set; }
        public long? PersonalNo { get; set; }
        public string PersonalNoAlpha { get; set; }
        /// <summary>
        /// Flag beside the two forms of the personal number above, one a nullable long and one a
        /// string.
        /// </summary>
        public bool IsPersonalNoAlpha { get; set; }
        public string PersonalFile { get; set; }
        public bool IsDeleted { get; set; }
        /// <summary>
        /// Nullable, so a person can be sent without any department, and a null must be handled
        /// wherever this id is used.
        /// </summary>
        public int? Department { get; set; }
        public string DepartmentChangeDate { get; set; }
        /// <summary>
        /// Group ids as an array, with GroupsText as a separate string beside them, and nothing in
        /// this type keeps the two in step.
        /// </summary>
        public int[] Groups { get; set; }
        public string GroupsText { get; set; }
        public string GroupChangeDate { get; set; }
        public int GroupId { get; set; }
        public bool IsGroupProfile { get; set; }
        public bool HasTrProfile { get; set; }
        public string TRecProfileChangeDate { get; set; }
        public bool IsEmployee { get; set; }
        public bool HasBookings { get; set; }
        public string RecordingBegin { get; set; }
        public string DateOfEntry { get; set; }
        public string DateOfTermination { get; set; }
        public bool UseLicence { get; set; }
        public bool UseAU { get; set; }
        public bool UseLohn { get; set; }
        public bool UseExchSyncCalendar { get; set; }
        public bool UseExchSyncAutoResponder { get; set; }
        /// <summary>
        /// The Free…Licences counts are plain ints sent next to the Use… flags above, and this type
        /// does not check one against the other.
        /// </summary>
        public int FreeEmployeeLicences { get; set; }
        public int FreeACPersonLicences { get; set; }
        public int FreeAULicences { get; set; }
        public int FreeLohnLicences { get; set; }
        public int FreeExchSyncCalLicences { get; set; }
        public int FreeExchSyncAutoLicences { get; set; }
        public bool HasExchSyncCalLicence { get; set; }
        public bool HasExchSyncAutoLicence { get; set; }
        public bool IsTimecardUser { get; set; }
        /// <summary>
        /// There are three sign-in names: UserName with Password, DomainUserName and EntraUserName.
        /// IsDomainUser and IsEntraUser flag the latter two.
        /// </summary>
        public string UserName { get; set; }
        public string Password { get; set; }
        public string DomainUserName { get; set; }
        public string EntraUserName { get; set; }
        public bool IsDomainUser { get; set; }
        public bool IsEntraUser { get; set; }
        /// <summary>
        /// Two profile ids, a normal one and an elevated one, both plain ints with no null case.
        /// </summary>
        public int UserProfile { get; set; }
        public int UserProfileElevated { get; set; }
        public bool IsAccountLocked { get; set; }
        public bool IsACPerson { get; set; }
        public string AccessKey { get; set; }
        public string Email { get; set; }
        public string PersonDomainName { get; set; }
        public FreeFieldEntryView[] FreeFields { get; set; }
        public bool HasNoSupervisor { get; set; }
        public bool GpsTrackingRequired { get; set; }
        public bool NoBookingImagesAllowed { get; set; }
        public int AUPeriodDefault { get; set; }
        public int AUPeriodPerson { get; set; }
        public int ApplicationGroup { get; set; }
        public bool EnableAttachmentButton { get; set; }
        public string ExchSyncCalFullEmailMarked { get; set; }
        /// <summary>
        /// The ExchSyncCal e-mail and calendar values come in separate string lists. Any link
        /// between entries at the same index is kept only by the code that fills them.
        /// </summary>
        public List<string> ExchSyncCalFullEmails { get; set; }
        public List<string> ExchSyncCalFullCalendars { get; set; }
        public string ExchSyncCalAltEmailMarked { get; set; }
        public List<string> ExchSyncCalAltEmails { get; set; }
        public List<string> ExchSyncCalAltCalendars { get; set; }
        public List<string> ExchSyncCalBookingFullEmails { get; set; }
        public List<string> ExchSyncCalBookingFullCalendars { get; set; }
        public List<string> ExchSyncCalBookingAltEmails { get; set; }
        public List<string> ExchSyncCalBookingAltCalendars { get; set; }
        public string ExchSyncAutoEmail { get; set; }
        public string ExchSyncDomainNames { get; set; }
        public bool ExchSyncEnableEvents { get; set; }
        /// <summary>
        /// A nested reference type, so it may be null when the sender leaves it out.
        /// </summary>
        public TimeRecordingView TimeRecording { get; set; }
        /// <summary>
        /// The only lowercase property name here. Keep it as written wherever names are matched
        /// case-sensitively.
        /// </summary>
        public List<string> changes { get; set; }
    }
}
