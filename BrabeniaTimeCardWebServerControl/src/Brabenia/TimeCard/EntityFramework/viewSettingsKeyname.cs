/*
 * Maps a view of one row whose string columns each hold the key under which a setting is stored in
 * tblSETTINGS, not the setting's value, so a setting is found by the key read here. The keys cover
 * sign-in (Windows, Entra, LDAP, login failures, strong passwords), mail over SMTP, Exchange sync,
 * database saving and month closing, licences, devices, the access control and illness
 * certificates.
 */
namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// The keys under which tblSETTINGS holds the program's settings (an SQLite view of one row).
    /// </summary>
    public partial class viewSettingsKeyname
    {
        public int Id { get; set; }
        public string KeyLoginMode { get; set; }
        public string KeyWinAuthActive { get; set; }
        public string KeyWinAuthPort { get; set; }
        /// <summary>
        /// KeyWinAuthPort and KeyEntraAuthPort, like eAUPort, are names of port settings, not port
        /// numbers; the number is parsed from the setting's value, not from this string.
        /// </summary>
        public string KeyEntraAuthPort { get; set; }
        public string KeyRequireStrongPassword { get; set; }
        public string KeyDomainName { get; set; }
        public string KeyTimeCardGOAppID { get; set; }
        public string KeyDbVersion { get; set; }
        public string KeyMaxLoginFailures { get; set; }
        public string KeyEmployeeIdAlpha { get; set; }
        public string KeyContactPersonId { get; set; }
        public string KeyCloseDate { get; set; }
        public string KeyEntraAppId { get; set; }
        /// <summary>
        /// Like KeyLDAPPassword, KeySmtpPassword and KeySmtp365ClientSecret below, this holds only
        /// the key name under which a secret is stored; the secret itself stays in the settings
        /// table.
        /// </summary>
        public string KeyEntraAppSecret { get; set; }
        public string KeyExchangeSyncDomainNames { get; set; }
        public string KeyFileAttachmentPath { get; set; }
        public string KeyDefaultHolidayProfile { get; set; }
        /// <summary>
        /// eAURequired, ELODomainName, LicenseMessageProfile, HideBalanceOnDevice,
        /// TransmitProjectsToLegacyDevices and CalculationCurrentlyRunning lack the Key prefix.
        /// Entity Framework maps each property to the view column of the same name, so none of them
        /// can be renamed to fit the pattern without changing the view.
        /// </summary>
        public string eAURequired { get; set; }
        public string KeyMonthlyAverage { get; set; }
        public string KeyPrjAutoend { get; set; }
        public string ELODomainName { get; set; }
        public string LicenseMessageProfile { get; set; }
        public string KeyBookingImage { get; set; }
        public string KeyHalfHolidayAllowed { get; set; }
        public string KeyReminderDays { get; set; }
        public string HideBalanceOnDevice { get; set; }
        public string TransmitProjectsToLegacyDevices { get; set; }
        public string KeyLDAPPath { get; set; }
        public string KeyMonthEndClosingAutomatic { get; set; }
        public string KeyPartnerSupportLink { get; set; }
        public string KeyDbSave { get; set; }
        public string KeySaveMonth { get; set; }
        public string KeyLDAPAuth { get; set; }
        public string KeyLDAPUser { get; set; }
        public string KeyLDAPPassword { get; set; }
        public string KeyEntraTenantId { get; set; }
        public string KeyExchangeSyncOffset { get; set; }
        public string KeyExchangeSyncUseInternal { get; set; }
        public string KeyExchangeSyncSubjectInternal { get; set; }
        public string KeyExchangeSyncBodyInternal { get; set; }
        public string KeyExchangeSyncSignatureInternal { get; set; }
        public string KeyExchangeSyncSubjectExternal { get; set; }
        public string KeyExchangeSyncBodyExternal { get; set; }
        public string KeyExchangeSyncSignatureExternal { get; set; }
        public string KeyBalanceFuture { get; set; }
        /// <summary>
        /// This is a key name too, not a flag: whether a calculation is running is held in the
        /// setting stored under this key, not in this string.
        /// </summary>
        public string CalculationCurrentlyRunning { get; set; }
        public string KeySmtpServer { get; set; }
        public string KeySmtpPort { get; set; }
        public string KeySmtpEnabled { get; set; }
        public string KeySmtpSecurity { get; set; }
        public string KeySmtpUser { get; set; }
        public string KeySmtpPassword { get; set; }
        public string KeySmtpSender { get; set; }
        public string KeySmtpCert { get; set; }
        public string KeySmtpCertPath { get; set; }
        public string KeySmtpAuthMode { get; set; }
        public string KeySmtp365AppId { get; set; }
        public string KeySmtp365ClientSecret { get; set; }
        public string KeySmtp365tenantId { get; set; }

        // The access control's settings.
        public string ZukoUpdateTime { get; set; }
        public string ZukoAlarmLockedKey { get; set; }
        public string ZukoAlarmInvalidAccess { get; set; }
        public string ZukoAlarmNotTransmitted { get; set; }
        public string ZukoAlarmMessageProfile { get; set; }
        public string KeyCloseDateComment { get; set; }

        // The illness settings.
        public string eAUOverdue { get; set; }
        public string eAUMessageProfile { get; set; }
        public string eAUErrorMessageProfile { get; set; }
        public string eAUInconsistent { get; set; }
        public string eAUPort { get; set; }
    }
}
