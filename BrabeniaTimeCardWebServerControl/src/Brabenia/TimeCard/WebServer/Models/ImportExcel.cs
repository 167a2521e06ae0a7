/*
 * Numbers the workbook import's columns: each member copies the number of an ImportColumn member
 * through an int cast. An int that holds an ImportColumn number can therefore be cast straight to
 * Column without a mapping table. Every value comes from ImportColumn, so renumbering ImportColumn
 * renumbers these members with it. The order in which the members are listed here changes no
 * value.
 */
namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The import of persons from a workbook.
    /// </summary>
    public static class ImportExcel
    {
        /// <summary>
        /// The columns as the preview reads them: the numbers of ImportColumn.
        /// </summary>
        public enum Column
        {
            /// <summary>
            /// The explicit int cast is required because C# gives no implicit conversion from an
            /// enum member to a number. Each line therefore sets its value to the number of the
            /// ImportColumn member named.
            /// </summary>
            VALIDFROM = (int)ImportColumn.Person_GültigAb,
            FIRSTNAME = (int)ImportColumn.Person_Vorname,
            LASTNAME = (int)ImportColumn.Person_Nachname,
            SEX = (int)ImportColumn.Person_Geschlecht,
            TITLE = (int)ImportColumn.Person_Title,
            BIRTH_NAME = (int)ImportColumn.Person_Geburtsname,
            NAME_PREFIX = (int)ImportColumn.Person_Namenszusatz,
            BIRTHDAY = (int)ImportColumn.Person_Geburtsdatum,
            EMAIL = (int)ImportColumn.Person_E_Mail_Adresse,
            USER_ID = (int)ImportColumn.Person_Personalnummer,
            DEPARTMENT = (int)ImportColumn.Person_Abteilung,
            GROUPS = (int)ImportColumn.Person_Gruppen,
            ACCESS_KEY = (int)ImportColumn.Person_Ausweisnummer,
            /// <summary>
            /// There are five licence columns: EMPLOYEE, AU, EXCHSYNCCAL and ACCESSCONTROL stand
            /// here, and the fifth, USES_LICENSE_EXCHSYNC_AUTO, stands last.
            /// </summary>
            EMPLOYEE = (int)ImportColumn.Person_License_Zeiterfassung,
            AU = (int)ImportColumn.Person_License_AU,
            EXCHSYNCCAL = (int)ImportColumn.Person_License_ExchangeSync_Calendar,
            ACCESSCONTROL = (int)ImportColumn.Person_License_Zutrittskontrolle,
            /// <summary>
            /// Its number comes from Person_User, so the names here and in ImportColumn differ.
            /// Trace this column by the ImportColumn member, not by the name.
            /// </summary>
            INCLUDE_IN_TIMECARD = (int)ImportColumn.Person_User,
            LOGIN_NAME = (int)ImportColumn.Person_Benutzername,
            PASSWORD = (int)ImportColumn.Person_Anfangskennwort,
            USER_PROFILE = (int)ImportColumn.Person_User_Role,
            USER_PROFILE_ELEVATED = (int)ImportColumn.Person_Erhöhtes_Benutzerprofil,
            WORKINGTIME_PROFILE = (int)ImportColumn.Person_Arbeitszeitprofil,
            MONTHLY_TARGET_HOURS = (int)ImportColumn.Person_Monatssoll,
            LEAVETYPE = (int)ImportColumn.Person_Urlaubstyp,
            NUMBER_OF_HOLIDAYS = (int)ImportColumn.Person_Vacation,
            FIRSTAT = (int)ImportColumn.Person_Urlaub_Aufrunden,
            CALCTEMPLATES = (int)ImportColumn.Person_Kalkulationsvorlagen,
            HOLIDAY_PROFILE = (int)ImportColumn.Person_Feiertagsprofil,
            FIRST_DAY_OF_MONTH = (int)ImportColumn.Person_Monatsbeginn,
            ENTRY_DATE = (int)ImportColumn.Person_Eintrittsdatum,
            RECORDING_BEGIN = (int)ImportColumn.Person_Erfassungsbeginn,
            TERMINATION_DATE = (int)ImportColumn.Person_Austrittsdatum,
            /// <summary>
            /// The two carry-over members take their numbers from Time_ members of ImportColumn,
            /// not from Person_ members like the columns above.
            /// </summary>
            CARRY_OVER_FLEXITIME = (int)ImportColumn.Time_flextime_C,
            CARRY_OVER_HOLIDAYS = (int)ImportColumn.Time_vacation_C,
            GPS_REQUIRED = (int)ImportColumn.Person_GPS_vorhanden,
            NO_BOOKING_IMAGE = (int)ImportColumn.Person_Buchungsbilder_verwerfen,
            PROFILE_RECOGNITION = (int)ImportColumn.Person_Profilerkennung,
            APPLICATION_GROUP = (int)ImportColumn.Person_Antragsgruppe,
            /// <summary>
            /// The Exchange calendar address columns come in pairs. Each member ending in FULL or
            /// FULL_MARKED has an ALT or ALT_MARKED partner, and that partner maps to the same
            /// ImportColumn member with the _ers suffix.
            /// </summary>
            ES_CAL_EMAIL_ADDRESSES_FULL = (int)ImportColumn.ESC_CrewmitglieridetAbwesenheiten,
            ES_CAL_EMAIL_ADDRESSES_FULL_MARKED = (int)ImportColumn.ESC_CrewmitglieridetAbwesenheitenInklusivePersönlichemKalender,
            ES_CAL_CALENDAR_ADDRESSES_FULL = (int)ImportColumn.ESC_CrewmitgliederabwesenheitendirektineinenKalenderschreiben,
            ES_CAL_EMAIL_ADDRESSES_ALT = (int)ImportColumn.ESC_CrewmitglieridetAbwesenheiten_ers,
            ES_CAL_EMAIL_ADDRESSES_ALT_MARKED = (int)ImportColumn.ESC_CrewmitglieridetAbwesenheitenInklusivePersönlichemKalender_ers,
            ES_CAL_CALENDAR_ADDRESSES_ALT = (int)ImportColumn.ESC_CrewmitgliederabwesenheitendirektineinenKalenderschreiben_ers,
            ES_CAL_BOOKING_EMAIL_ADDRESSES_FULL = (int)ImportColumn.ESC_Crewmitglieridavon,
            ES_CAL_BOOKING_CALENDAR_ADDRESSES_FULL = (int)ImportColumn.ESC_CrewmitgliederdavondirektineinenKalenderschreiben,
            ES_CAL_BOOKING_EMAIL_ADDRESSES_ALT = (int)ImportColumn.ESC_Crewmitglieridavon_ers,
            ES_CAL_BOOKING_CALENDAR_ADDRESSES_ALT = (int)ImportColumn.ESC_CrewmitgliederdavondirektineinenKalenderschreiben_ers,
            ES_AUTO_EMAIL_ADDRESS = (int)ImportColumn.ESC_EMailAdresseBenachrichtigung,
            EXCHANGE_SYNC_EVENTS = (int)ImportColumn.ESC_Abwesenheitsverwendungen,
            /// <summary>
            /// It is listed apart from the other licence columns, but its position has no effect,
            /// because its value comes only from its ImportColumn member.
            /// </summary>
            USES_LICENSE_EXCHSYNC_AUTO = (int)ImportColumn.Person_License_ExchangeSync_Autoresponder,
        }
    }
}
