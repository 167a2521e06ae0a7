/*
 * Builds the FavoriteView for one entry of the favorites dialog, and serves the About page.
 * CreateFavorite first copies the caller's id, badge and info into a new item. A switch on the
 * Favorite value then fills in the title, route, tooltip, a Cat category and a numeric State.
 * After the switch, if no info was passed in, the item's numeric id becomes a user-setting key,
 * and a matching tblUSERSETTINGS row can replace Info and State. About reads a Webclient from
 * session state and the current person's name from the database context, then returns the default
 * view.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.Security;
using Duende.IdentityModel.Client;
using Newtonsoft.Json;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.Home;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Models;
using Brabenia.TimeCard.WebServer.Controllers;
using Brabenia.TimeCard.WebServer.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using Microsoft.Kiota.Abstractions.Authentication;
using Microsoft.Kiota.Abstractions.Serialization;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    /// <summary>
    /// Controlling the landing page
    /// </summary>
    public partial class HomeController : TcDbController
    {
            /// <summary>
            /// Create one Item for the Favorites dialog
            /// </summary>
            /// <param name="Id">The favourite.</param>
            /// <param name="settings">The settings.</param>
            /// <param name="badge">The badge.</param>
            /// <param name="info">The information.</param>
            private FavoriteView CreateFavorite(Favorite Id, List<tblUSERSETTINGS> settings, int badge = 0, string info = "", string url = "")
        {
            // The initializer sets only Id, Badge and Info. Text, Url, Tooltip, Category and State
            // come from the switch below. A Favorite value with no matching case therefore returns
            // an item with those properties at their defaults, but it still goes through the
            // settings lookup. The enum is stored as its integer value, and that integer later
            // builds the settings key.
            FavoriteView item = new FavoriteView
            {
                Id = (int)Id,
                Badge = badge,
                Info = info
            };
            // Each case follows the same pattern: a title (usually from the Home or General
            // resource classes), a route, a tooltip that is empty where no hint resource is used,
            // a category from Cat and a State of 1, 2 or 3. Only two cases depend on anything
            // besides the enum value: ChangePassword reads IsApp and PartnerSupport reads the url
            // argument. There is no default branch, so unmatched values fall straight through to
            // the settings lookup.
            switch (Id)
            {
                // BookingsOverview, AbsenceApplication, Inconsistent, PlannerMonth and Presence
                // share the MANAGEKOMFORT category with State 1. Many later entries in the same
                // category use State 3 instead.
                case Favorite.BookingsOverview:
                    item.Text = Home.Home.PageBookingOverviewTitle;
                    item.Url = "/Timerecording";
                    item.Tooltip = Home.Home.PageBookingOverviewHint;
                    item.Category = (int)Cat.MANAGEKOMFORT;
                    item.State = 1;
                    break;
                case Favorite.AbsenceApplication:
                    item.Text = Home.Home.PageAbsenceRequestTitle;
                    item.Url = "/AbsenceApplication";
                    item.Tooltip = Home.Home.PageAbsenceRequestHint;
                    item.State = 1;
                    item.Category = (int)Cat.MANAGEKOMFORT;
                    break;
                // Unlike every other case, Settings assigns no Category, so the item keeps that
                // property's default value. Its route targets this controller's Settings action,
                // which differs from the "/Settings" route used by GeneralSettings further down.
                case Favorite.Settings:
                    item.Text = General.General.Settings;
                    item.Url = "/Home/Settings";
                    item.Tooltip = string.Empty;
                    item.State = 1;
                    break;
                // PersonManagement, Deputy and Events are the STAFF entries with State 1. Every
                // other STAFF entry uses State 2 or 3.
                case Favorite.PersonManagement:
                    item.Text = Home.Home.ManagePersonsTitle;
                    item.Url = "/Persons/Details";
                    item.Tooltip = Home.Home.ManagePersonsHint;
                    item.Category = (int)Cat.STAFF;
                    item.State = 1;
                    break;
                case Favorite.Deputy:
                    item.Text = Home.Home.DeputyTitle;
                    item.Url = "/Deputy";
                    item.Tooltip = Home.Home.DeputyHint;
                    item.Category = (int)Cat.STAFF;
                    item.State = 1;
                    break;
                // Inbox and Messages both land in HELP with an empty tooltip. They differ only in
                // title and in route, PersonMessage versus ApplicationMessage.
                case Favorite.Inbox:
                    item.Text = Home.Home.Inbox;
                    item.Url = "/PersonMessage";
                    item.Tooltip = string.Empty;
                    item.Category = (int)Cat.HELP;
                    item.State = 1;
                    break;
                case Favorite.Messages:
                    item.Text = Home.Home.SystemMessages;
                    item.Url = "/ApplicationMessage";
                    item.Tooltip = string.Empty;
                    item.Category = (int)Cat.HELP;
                    item.State = 1;
                    break;
                case Favorite.Inconsistent:
                    item.Text = Home.Home.InconsistentBookingsTitile;
                    item.Url = "/Timerecording/Inconsistent";
                    item.Tooltip = Home.Home.InconsistentBookingsHint;
                    item.Category = (int)Cat.MANAGEKOMFORT;
                    item.State = 1;
                    break;
                case Favorite.PlannerMonth:
                    item.Text = Home.Home.AbsenceOverviewTitle;
                    item.Url = "/Planner/Month";
                    item.Tooltip = Home.Home.AbsenceOverviewHint;
                    item.Category = (int)Cat.MANAGEKOMFORT;
                    item.State = 1;
                    break;
                // ReportViewer and ReportManager are the only REPORT entries. ReportDesigner below
                // is filed under HELP instead.
                case Favorite.ReportViewer:
                    item.Text = Home.Home.ReportsViewTitle;
                    item.Url = string.Format("/Report/ReportSelection");
                    item.Tooltip = string.Empty;
                    item.Category = (int)Cat.REPORT;
                    item.State = 1;
                    break;
                case Favorite.ReportManager:
                    item.Text = Home.Home.ReportsManageTitle;
                    item.Url = "/Report/Index";
                    item.Tooltip = string.Empty;
                    item.Category = (int)Cat.REPORT;
                    item.State = 1;
                    break;
                // Unlike most entries, ReportDesigner's Url is an absolute address outside this
                // application rather than a route of this site. The braces around the assignment
                // only form a nested block and change nothing at run time.
                case Favorite.ReportDesigner:
                    item.Text = Home.Home.ReportsHelpTitle;
                    {
                        item.Url = "http://help.vendor.example/interface-elements-for-web/articles/report-designer.html";
                    }

                    item.Tooltip = Home.Home.ReportsHelpHint;
                    item.Category = (int)Cat.HELP;
                    item.State = 1;
                    break;
                // Departments and Groups are STAFF entries with State 2 and empty tooltips. Their
                // titles come from General rather than Home.
                case Favorite.Departments:
                    item.Text = General.General.Departments;
                    item.Url = "/Department";
                    item.Tooltip = string.Empty;
                    item.Category = (int)Cat.STAFF;
                    item.State = 2;
                    break;
                case Favorite.Groups:
                    item.Text = General.General.Groups;
                    item.Url = "/Group";
                    item.Tooltip = string.Empty;
                    item.Category = (int)Cat.STAFF;
                    item.State = 2;
                    break;
                // From Projects through FreeFields every entry uses State 3. All of them fall
                // under MANAGEKOMFORT except HolidayProfile, which is STAFF.
                case Favorite.Projects:
                    item.Text = General.General.Projects;
                    item.Url = "/Projects";
                    item.Tooltip = string.Empty;
                    item.Category = (int)Cat.MANAGEKOMFORT;
                    item.State = 3;
                    break;
                case Favorite.WorkOperations:
                    item.Text = Home.Home.WorkOperationsTitle;
                    item.Url = "/WorkOperations";
                    item.Tooltip = string.Empty;
                    item.Category = (int)Cat.MANAGEKOMFORT;
                    item.State = 3;
                    break;
                case Favorite.WorkingProfile:
                    item.Text = Home.Home.WorkingTimeProfilesTitle;
                    item.Url = "/WorkingProfile";
                    item.Tooltip = string.Empty;
                    item.Category = (int)Cat.MANAGEKOMFORT;
                    item.State = 3;
                    break;
                case Favorite.ShiftProfile:
                    item.Text = Home.Home.ShiftWorkProfilesTitle;
                    item.Url = "/ShiftWorkProfile/Index";
                    item.Tooltip = Home.Home.ShiftWorkProfilesHint;
                    item.Category = (int)Cat.MANAGEKOMFORT;
                    item.State = 3;
                    break;
                case Favorite.WorkingProfileRecognition:
                    item.Text = Home.Home.ProfileRecognitionRulesTitle;
                    item.Url = "/WorkingProfileRecognition";
                    item.Tooltip = string.Empty;
                    item.Category = (int)Cat.MANAGEKOMFORT;
                    item.State = 3;
                    break;
                case Favorite.Breaktime:
                    item.Text = Home.Home.BreakRulesTitle;
                    item.Url = "/Breaktime";
                    item.Tooltip = string.Empty;
                    item.Category = (int)Cat.MANAGEKOMFORT;
                    item.State = 3;
                    break;
                case Favorite.HolidayProfile:
                    item.Text = Home.Home.HolidayProfileTitle;
                    item.Url = "/HolidayProfile";
                    item.Tooltip = string.Empty;
                    item.Category = (int)Cat.STAFF;
                    item.State = 3;
                    break;
                // The Absence case takes its label from PresencesTitle and routes to /Absence. The
                // separate Presence case further down routes to /Presence with PresenceViewTitle.
                case Favorite.Absence:
                    item.Text = Home.Home.PresencesTitle;
                    item.Url = "/Absence";
                    item.Tooltip = string.Empty;
                    item.Category = (int)Cat.MANAGEKOMFORT;
                    item.State = 3;
                    break;
                case Favorite.CalculationTemplate:
                    item.Text = Home.Home.CalculationTemplatesTitle;
                    item.Url = "/CalculationTemplate";
                    item.Tooltip = string.Empty;
                    item.Category = (int)Cat.MANAGEKOMFORT;
                    item.State = 3;
                    break;
                case Favorite.Surcharge:
                    item.Text = Home.Home.TimeSurchargesTitle;
                    item.Url = "/Surcharge";
                    item.Tooltip = string.Empty;
                    item.Category = (int)Cat.MANAGEKOMFORT;
                    item.State = 3;
                    break;
                case Favorite.FreeFields:
                    item.Text = Home.Home.IndividualFieldsTitle;
                    item.Url = "/FreeFields";
                    item.Tooltip = string.Empty;
                    item.Category = (int)Cat.MANAGEKOMFORT;
                    item.State = 3;
                    break;
                case Favorite.UserProfile:
                    item.Text = Home.Home.UserProfileTitle;
                    item.Url = "/UserProfile";
                    item.Tooltip = string.Empty;
                    item.Category = (int)Cat.STAFF;
                    item.State = 3;
                    break;
                case Favorite.Presence:
                    item.Text = Home.Home.PresenceViewTitle;
                    item.Url = "/Presence";
                    item.Tooltip = Home.Home.PresenceViewHint;
                    item.Category = (int)Cat.MANAGEKOMFORT;
                    item.State = 1;
                    break;
                case Favorite.Events:
                    item.Text = Home.Home.EmployeeEventsTitle;
                    item.Url = "/PersonEvent";
                    item.Tooltip = Home.Home.EmployeeEventsHint;
                    item.Category = (int)Cat.STAFF;
                    item.State = 1;
                    break;
                // MonthEndClosing takes its title from General but its hint from Home, and uses
                // State 2.
                case Favorite.MonthEndClosing:
                    item.Text = General.General.MonthEndClosing;
                    item.Url = "/Timerecording/MonthEndClosing";
                    item.Tooltip = Home.Home.MonthEndClosingHint;
                    item.Category = (int)Cat.MANAGEKOMFORT;
                    item.State = 2;
                    break;
                case Favorite.MessageProfile:
                    item.Text = Home.Home.MessageProfileTitle;
                    item.Url = "/MessageProfile";
                    item.Tooltip = Home.Home.MessageProfileHint;
                    item.Category = (int)Cat.STAFF;
                    item.State = 3;
                    break;
                // ChangePassword is the only case whose category depends on controller state. When
                // IsApp is true it is filed under STAFFOUTPUT, otherwise under HELP. Text, route
                // and State 1 stay the same either way.
                case Favorite.ChangePassword:
                    item.Text = Home.Home.ChangePasswordTitle;
                    item.Url = "/Home/ChangePassword";
                    item.Tooltip = Home.Home.ChangePasswordHint;
                    item.Category = IsApp ? (int)Cat.STAFFOUTPUT : (int)Cat.HELP;
                    item.State = 1;
                    break;
                // Import is labeled with the master-data overview title and hint while routing to
                // Import/Index.
                case Favorite.Import:
                    item.Text = Home.Home.MasterDataOverviewTitle;
                    item.Url = "/Import/Index";
                    item.Tooltip = Home.Home.MasterDataOverviewHint;
                    item.Category = (int)Cat.STAFF;
                    item.State = 3;
                    break;
                case Favorite.RecalculateBalance:
                    item.Text = Home.Home.RecalculateBalancesTitle;
                    item.Url = "/Balance/RecalculateBalance";
                    item.Tooltip = string.Empty;
                    item.Category = (int)Cat.MANAGEKOMFORT;
                    item.State = 3;
                    break;
                // ScheduledTasks and ShiftPlanung both use State 2 but fall into different
                // categories, STAFF and MANAGEKOMFORT.
                case Favorite.ScheduledTasks:
                    item.Text = Home.Home.SystemTasksTitle;
                    item.Url = "/ScheduledTasks";
                    item.Tooltip = string.Empty;
                    item.Category = (int)Cat.STAFF;
                    item.State = 2;
                    break;
                case Favorite.ShiftPlanung:
                    item.Text = Home.Home.ShiftScheduleTitle;
                    item.Url = "/ShiftSchedule/Index";
                    item.Tooltip = Home.Home.ShiftScheduleHint;
                    item.Category = (int)Cat.MANAGEKOMFORT;
                    item.State = 2;
                    break;
                case Favorite.TerminalImport:
                    item.Text = Home.Home.ImportTerminalDataTitle;
                    item.Url = "/TerminalImport";
                    item.Tooltip = Home.Home.ImportTerminalDataHint;
                    item.Category = (int)Cat.MANAGEKOMFORT;
                    item.State = 3;
                    break;
                // Every case whose name starts with AC uses the ACCONTROL category, wherever it
                // appears in the switch. Their routes sit under the AC, ACLogging, ACReport,
                // ACSettings and ACDoorOpener controllers, and their State varies between 1, 2 and
                // 3.
                case Favorite.ACAccess:
                    item.Text = Home.Home.EntrancesTitle;
                    item.Url = "/AC/ACAccess";
                    item.Tooltip = Home.Home.EntrancesHint;
                    item.Category = (int)Cat.ACCONTROL;
                    item.State = 1;
                    break;
                case Favorite.ACAccessGroup:
                    item.Text = Home.Home.EntranceGroupsTitle;
                    item.Url = "/AC/ACAccessGroup";
                    item.Tooltip = Home.Home.EntranceGroupsHint;
                    item.Category = (int)Cat.ACCONTROL;
                    item.State = 1;
                    break;
                case Favorite.ACPermission:
                    item.Text = Home.Home.PermissionsTitle;
                    item.Url = "/AC/ACPermission";
                    item.Tooltip = Home.Home.PermissionsHint;
                    item.Category = (int)Cat.ACCONTROL;
                    item.State = 1;
                    break;
                // Among the AC entries from ACAccess to ACAccessPerson, ACBlockingTime is the only
                // one with State 3. Its route uses the plural action name ACBlockingTimes.
                case Favorite.ACBlockingTime:
                    item.Text = Home.Home.AlarmTimesTitle;
                    item.Url = "/AC/ACBlockingTimes";
                    item.Tooltip = Home.Home.AlarmTimesHint;
                    item.Category = (int)Cat.ACCONTROL;
                    item.State = 3;
                    break;
                case Favorite.ACPermissionGroup:
                    item.Text = Home.Home.PermissionGroupsTitle;
                    item.Url = "/AC/ACPermissionGroup";
                    item.Tooltip = Home.Home.PermissionGroupsHint;
                    item.Category = (int)Cat.ACCONTROL;
                    item.State = 1;
                    break;
                case Favorite.ACProfileAssistant:
                    item.Text = Home.Home.AccessLogicTitle;
                    item.Url = "/AC/ACProfileAssistant";
                    item.Tooltip = Home.Home.AccessLogicHint;
                    item.Category = (int)Cat.ACCONTROL;
                    item.State = 1;
                    break;
                // The logging and report entries ACBookings through ACAccessPerson all use State
                // 2. Their routes split between the ACLogging and ACReport controllers.
                case Favorite.ACBookings:
                    item.Text = Home.Home.ACBookingsTitle;
                    item.Url = "/ACLogging/ACBookings";
                    item.Tooltip = Home.Home.ACBookingsHint;
                    item.Category = (int)Cat.ACCONTROL;
                    item.State = 2;
                    break;
                case Favorite.ACTest:
                    item.Text = Home.Home.AccessTestTitle;
                    item.Url = "/ACLogging/ACTest";
                    item.Tooltip = Home.Home.AccessTestHint;
                    item.Category = (int)Cat.ACCONTROL;
                    item.State = 2;
                    break;
                case Favorite.ACPersonAccess:
                    item.Text = Home.Home.ACPersonAccessTitle;
                    item.Url = "/ACReport/ACPersonAccess";
                    item.Tooltip = Home.Home.ACPersonAccessHint;
                    item.Category = (int)Cat.ACCONTROL;
                    item.State = 2;
                    break;
                case Favorite.ACAccessPerson:
                    item.Text = Home.Home.ACAccessPersonTitle;
                    item.Url = "/ACReport/ACAccessPerson";
                    item.Tooltip = Home.Home.ACAccessPersonHint;
                    item.Category = (int)Cat.ACCONTROL;
                    item.State = 2;
                    break;
                case Favorite.Devices:
                    item.Text = Home.Home.TerminalsTitle;
                    item.Url = "/Device";
                    item.Tooltip = Home.Home.TerminalsHint;
                    item.Category = (int)Cat.STAFF;
                    item.State = 2;
                    break;
                // GeneralSettings, RegionalSettings, SMTPSettings, DatabaseSettings,
                // RegistrationData and LicenseData are consecutive STAFF entries with State 3.
                // DatabaseSettings takes its title and hint from the backup resources.
                case Favorite.GeneralSettings:
                    item.Text = Home.Home.AdvancedSettingsTitle;
                    item.Url = "/Settings";
                    item.Tooltip = Home.Home.AdvancedSettingsHint;
                    item.Category = (int)Cat.STAFF;
                    item.State = 3;
                    break;
                case Favorite.RegionalSettings:
                    item.Text = Home.Home.RegionalSettingsTitle;
                    item.Url = "/Region";
                    item.Tooltip = Home.Home.RegionalSettingsHint;
                    item.Category = (int)Cat.STAFF;
                    item.State = 3;
                    break;
                case Favorite.SMTPSettings:
                    item.Text = Home.Home.SMTPSettingsTitle;
                    item.Url = "/SettingsSMTP";
                    item.Tooltip = Home.Home.SMTPMailServerHint;
                    item.Category = (int)Cat.STAFF;
                    item.State = 3;
                    break;
                case Favorite.DatabaseSettings:
                    item.Text = Home.Home.BackupTitle;
                    item.Url = "/SettingsDatabase";
                    item.Tooltip = Home.Home.BackupHint;
                    item.Category = (int)Cat.STAFF;
                    item.State = 3;
                    break;
                case Favorite.RegistrationData:
                    item.Text = Home.Home.RegistrationDataTitle;
                    item.Url = "/RegistrationData";
                    item.Tooltip = Home.Home.RegistrationDataHint;
                    item.Category = (int)Cat.STAFF;
                    item.State = 3;
                    break;
                // LicenseData, ACDoorPIN and CardInitialize reuse their title resource as the
                // tooltip instead of a separate hint resource.
                case Favorite.LicenseData:
                    item.Text = Home.Home.LicenseTitle;
                    item.Url = "/License";
                    item.Tooltip = Home.Home.LicenseTitle;
                    item.Category = (int)Cat.STAFF;
                    item.State = 3;
                    break;
                // CardManagement routes to CardManagement/Index, while CardInitialize further down
                // routes to the CardReader controller. Both are STAFF entries, with State 2 and 3
                // respectively.
                case Favorite.CardManagement:
                    item.Text = Home.Home.CardManagementTitle;
                    item.Url = "/CardManagement/Index";
                    item.Tooltip = Home.Home.CardManagementHint;
                    item.Category = (int)Cat.STAFF;
                    item.State = 2;
                    break;
                case Favorite.ACAlarmsConfig:
                    item.Text = Home.Home.AlarmConfigurationTitle;
                    item.Url = "/ACSettings/Alarms";
                    item.Tooltip = Home.Home.AlarmConfigurationHint;
                    item.Category = (int)Cat.ACCONTROL;
                    item.State = 3;
                    break;
                case Favorite.ACUpdateTerminals:
                    item.Text = Home.Home.UpdateAccessInfoTitle;
                    item.Url = "/ACSettings/UpdateTerminals";
                    item.Tooltip = Home.Home.UpdateAccessInfoHint;
                    item.Category = (int)Cat.ACCONTROL;
                    item.State = 3;
                    break;
                // ACDoorOpener and ACDoorPIN share the ACDoorOpener controller, and the PIN entry
                // targets its CreatePIN action. Both use State 2.
                case Favorite.ACDoorOpener:
                    item.Text = Home.Home.DoorOpenerTitle;
                    item.Url = "/ACDoorOpener";
                    item.Tooltip = Home.Home.DoorOpenerHint;
                    item.Category = (int)Cat.ACCONTROL;
                    item.State = 2;
                    break;
                case Favorite.ACDoorPIN:
                    item.Text = Home.Home.CreatePINTitle;
                    item.Url = "/ACDoorOpener/CreatePIN";
                    item.Tooltip = Home.Home.CreatePINTitle;
                    item.Category = (int)Cat.ACCONTROL;
                    item.State = 2;
                    break;
                case Favorite.CardInitialize:
                    item.Text = Home.Home.CardInitialize;
                    item.Url = "/CardReader/Index";
                    item.Tooltip = Home.Home.CardInitialize;
                    item.Category = (int)Cat.STAFF;
                    item.State = 3;
                    break;
                case Favorite.ApplicationGroups:
                    item.Text = Home.Home.ApplicationGroupsTitle;
                    item.Url = "/ApplicationGroups/Index";
                    item.Tooltip = Home.Home.ApplicationGroupsHint;
                    item.Category = (int)Cat.STAFF;
                    item.State = 3;
                    break;
                case Favorite.FileAttachment:
                    item.Text = Home.Home.FileAttachmentTitle;
                    item.Url = "/FileAttachment/Index";
                    item.Tooltip = Home.Home.FileAttachmentHint;
                    item.Category = (int)Cat.STAFF;
                    item.State = 3;
                    break;
                // Notifications and NotificationManager share the Notification controller but
                // differ in category and State: STAFF with 3 versus MANAGEKOMFORT with 2.
                case Favorite.Notifications:
                    item.Text = Home.Home.NotificationsTitle;
                    item.Url = "/Notification/Index";
                    item.Tooltip = Home.Home.NotificationsHint;
                    item.Category = (int)Cat.STAFF;
                    item.State = 3;
                    break;
                case Favorite.NotificationManager:
                    item.Text = Home.Home.NotificationManagerTitle;
                    item.Url = "/Notification/NotificationManager";
                    item.Tooltip = Home.Home.NotificationManagerHint;
                    item.Category = (int)Cat.MANAGEKOMFORT;
                    item.State = 2;
                    break;
                // The three ILLNESS entries all route to the Illness controller. SickNote uses its
                // index route and State 2; IllnessConfig and EAUManager use State 3.
                case Favorite.IllnessConfig:
                    item.Text = Home.Home.IllnessConfigTitle;
                    item.Url = "/Illness/Config";
                    item.Tooltip = Home.Home.IllnessConfigHint;
                    item.Category = (int)Cat.ILLNESS;
                    item.State = 3;
                    break;
                case Favorite.EAUManager:
                    item.Text = Home.Home.EAUManagerTitle;
                    item.Url = "/Illness/EAUManager";
                    item.Tooltip = Home.Home.EAUManagerHint;
                    item.Category = (int)Cat.ILLNESS;
                    item.State = 3;
                    break;
                case Favorite.SickNote:
                    item.Text = Home.Home.SickNoteTitle;
                    item.Url = "/Illness";
                    item.Tooltip = Home.Home.SickNoteHint;
                    item.Category = (int)Cat.ILLNESS;
                    item.State = 2;
                    break;
                case Favorite.Manage2FA:
                    item.Text = Home.Home.Manage2FA;
                    item.Url = "/Totp";
                    item.Tooltip = Home.Home.Manage2FAHint;
                    item.Category = (int)Cat.STAFF;
                    item.State = 3;
                    break;
                // MailTemplate and Outbox share the MailTemplate controller. Both are STAFF
                // entries with State 3.
                case Favorite.MailTemplate:
                    item.Text = Home.Home.MailTemplate;
                    item.Url = "/MailTemplate";
                    item.Tooltip = Home.Home.MailTemplateHint;
                    item.Category = (int)Cat.STAFF;
                    item.State = 3;
                    break;
                case Favorite.Outbox:
                    item.Text = Home.Home.Outbox;
                    item.Url = "/MailTemplate/Outbox";
                    item.Tooltip = Home.Home.OutboxHint;
                    item.Category = (int)Cat.STAFF;
                    item.State = 3;
                    break;
                // The LOHN entries that route to the Lohn controller all use State 1: Transfer,
                // BenutzerInfo, Revoke, UploadFile, GenerateData and Manage. LohnConfig and
                // LohnClientSettings route to the wage export controllers and use State 3.
                case Favorite.LohnTransfer:
                    item.Text = Home.Home.LuGTransferTitle;
                    item.Url = "/Lohn/Transfer";
                    item.Tooltip = Home.Home.LuGTransferHint;
                    item.Category = (int)Cat.LOHN;
                    item.State = 1;
                    break;
                case Favorite.LohnConfig:
                    // Some cases use fixed literal German text instead of a resource property:
                    // LohnConfig, LohnClientSettings, SettingsLogin, both ExchangeSync entries,
                    // Consents, AddOns and PartnerSupport. Their labels, and for the two Lohn
                    // entries also their tooltips, therefore do not change with the UI culture.
                    item.Text = "Lohnprofile";
                    item.Url = "/WageExportProfile/Index";
                    item.Tooltip = "Lohnprofile";
                    item.Category = (int)Cat.LOHN;
                    item.State = 3;
                    break;
                case Favorite.LohnClientSettings:
                    item.Text = "Lohnmandanten";
                    item.Url = "/WageExportClientSettings/Index";
                    item.Tooltip = "Lohnmandanten";
                    item.Category = (int)Cat.LOHN;
                    item.State = 3;
                    break;
                case Favorite.LohnBenutzerInfo:
                    item.Text = Home.Home.LuGUserInfoTitle;
                    item.Url = "/Lohn/UserInfo";
                    item.Tooltip = Home.Home.LuGUserInfoHint;
                    item.Category = (int)Cat.LOHN;
                    item.State = 1;
                    break;
                case Favorite.LohnRevoke:
                    item.Text = Home.Home.LuGRevokeTitle;
                    item.Url = "/Lohn/Revoke";
                    item.Tooltip = Home.Home.LugRevokeHint;
                    item.Category = (int)Cat.LOHN;
                    item.State = 1;
                    break;
                case Favorite.LohnUploadFile:
                    item.Text = Home.Home.LuGUploadFileTitle;
                    item.Url = "/Lohn/UploadFile";
                    item.Tooltip = Home.Home.LuGUploadFileHint;
                    item.Category = (int)Cat.LOHN;
                    item.State = 1;
                    break;
                case Favorite.LohnGenerateData:
                    item.Text = Home.Home.LuGGenerateDataTitle;
                    item.Url = "/Lohn/GenerateData";
                    item.Tooltip = Home.Home.LuGGenerateDataHint;
                    item.Category = (int)Cat.LOHN;
                    item.State = 1;
                    break;
                case Favorite.LohnManage:
                    item.Text = Home.Home.LuGManageTitle;
                    item.Url = "/Lohn/Manage";
                    item.Tooltip = Home.Home.LuGManageHint;
                    item.Category = (int)Cat.LOHN;
                    item.State = 1;
                    break;
                // SettingsLogin has literal text and an empty tooltip, and sits under STAFF with
                // State 3.
                case Favorite.SettingsLogin:
                    item.Text = "Login Einstellungen";
                    item.Url = "/SettingsLogin";
                    item.Tooltip = string.Empty;
                    item.Category = (int)Cat.STAFF;
                    item.State = 3;
                    break;
                // ExchSyncARBasic and ExchSyncARIndividual show the same text. They differ only in
                // route (BasicSettings versus IndividualSettings), category (STAFF versus
                // STAFFOUTPUT) and State (3 versus 1).
                case Favorite.ExchSyncARBasic:
                    item.Text = "ExchangeSync Autoresponder";
                    item.Url = "/ExchSyncAutoResponder/BasicSettings";
                    item.Tooltip = string.Empty;
                    item.Category = (int)Cat.STAFF;
                    item.State = 3;
                    break;
                case Favorite.ExchSyncARIndividual:
                    item.Text = "ExchangeSync Autoresponder";
                    item.Url = "/ExchSyncAutoResponder/IndividualSettings";
                    item.Tooltip = string.Empty;
                    item.Category = (int)Cat.STAFFOUTPUT;
                    item.State = 1;
                    break;
                // Consents shares STAFFOUTPUT and State 1 with the individual ExchangeSync entry,
                // with an empty tooltip.
                case Favorite.Consents:
                    item.Text = "Einwilligungen";
                    item.Url = "/Consents/Index";
                    item.Tooltip = string.Empty;
                    item.Category = (int)Cat.STAFFOUTPUT;
                    item.State = 1;
                    break;
                // Like ReportDesigner, AddOns points to an absolute external address rather than a
                // route of this site, and it is filed under HELP.
                case Favorite.AddOns:
                    item.Text = "timeCard AddOns";
                    item.Url = "https://www.vendor.example/zeiterfassung/timecard-addons/";
                    item.Tooltip = string.Empty;
                    item.Category = (int)Cat.HELP;
                    item.State = 1;
                    break;
                // PartnerSupport is the only case that uses the url argument. The value is copied
                // unchanged, so an empty or omitted argument yields an empty Url.
                case Favorite.PartnerSupport:
                    item.Text = "Partnersupport";
                    item.Url = url;
                    item.Tooltip = string.Empty;
                    // The category follows the target. A url beginning with the exact prefix
                    // "mailto:" files the entry under STAFFOUTPUT; anything else, including null,
                    // empty or whitespace-only, goes under HELP. The whitespace check runs first,
                    // so StartsWith is never called on null. StartsWith(string) compares
                    // case-sensitively, so "MAILTO:" also ends up under HELP.
                    item.Category = !string.IsNullOrWhiteSpace(url) && url.StartsWith("mailto:") ? (int)Cat.STAFFOUTPUT : (int)Cat.HELP;
                    item.State = 1;
                    break;
            }

            // The stored user setting is consulted only when the caller passed no info (null or
            // empty). A non-empty info argument skips this whole block, which also skips the
            // stored State override. settings must be non-null whenever this block runs, because
            // Where is called on it directly.
            if (string.IsNullOrEmpty(item.Info))
            {
                // The key uses the enum's integer value, not its name. For example, a Favorite
                // whose underlying value is 12 looks up "Favorite.12.Info". Stored rows are
                // therefore tied to the numeric values of the enum members.
                string key = "Favorite." + item.Id.ToString() + ".Info";
                // Keys are compared with ordinal string equality. If several rows share the key,
                // FirstOrDefault takes the first one in list order; if none match, the result is
                // null and nothing is overridden.
                tblUSERSETTINGS setting = settings.Where(t => t.Key == key).FirstOrDefault();
                if (setting != null)
                {
                    // A null or empty StringValue leaves Info as it is, which is empty at this
                    // point. IntValue is checked separately, so a row can override State without
                    // supplying text, and the other way round.
                    if (!string.IsNullOrEmpty(setting.StringValue))
                    {
                        // Newline, carriage-return, tab and single-quote characters are removed,
                        // not escaped. For example, a stored value of "Late\r\nDon't" becomes
                        // "LateDont". All other characters, including double quotes, pass through
                        // unchanged.
                        item.Info = setting.StringValue.Replace("\n", string.Empty).Replace("\r", string.Empty).Replace("\t", string.Empty).Replace("'", string.Empty);
                    }
                    if (setting.IntValue != null)
                    {
                        // A stored integer replaces the State chosen in the switch, whatever its
                        // value. For example, an entry set to 3 above becomes 1 when the row's
                        // IntValue is 1. Because IntValue is nullable, a null leaves the switch's
                        // State in place.
                        item.State = (int)setting.IntValue;
                    }
                }
            }
            return item;
        }

        /// <summary>
        /// Renders the about page. The ViewBag flag IsTimecardSetup records whether the session's
        /// Webclient allows READ on the ABOUT_WEBCLIENT function.
        /// </summary>
        public ActionResult About()
        {
            // The page relies on a Webclient being stored in session under "Webclient". The
            // as-cast yields null when the entry is missing or has another type, and the next line
            // calls a method on the result directly.
            Webclient webclient = HttpContext.Session["Webclient"] as Webclient;
            ViewBag.IsTimecardSetup = webclient.IsFunctionAllowed(Function.ABOUT_WEBCLIENT, Operation.READ);
            ViewBag.PageName = Home.Home.Copyright;
            ViewBag.Name = DbHelper.GetCurrentPersonName(this.timecardDB);
            return View();
        }
    }
}
