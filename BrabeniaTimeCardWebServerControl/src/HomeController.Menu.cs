/*
 * Builds the navigation menu for the logged-in person as a partial view. It resolves the person
 * id, loads that person's user settings whose key starts with "Favorite." once, then runs a fixed
 * sequence of checks against the Webclient held in the session and appends one FavoriteView per
 * granted entry, mostly through CreateFavorite. A few entries depend on data rather than
 * permissions: the contact-person flag, the login-mode setting with the user's domain name, a
 * stored elevated profile and the partner support link. The finished list becomes the model of
 * "_Menu", and the ViewBag receives the GPS flag, the person id, two message permissions and a
 * menu color.
 */
using Newtonsoft.Json;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Mvc;
using System.Web.Script.Serialization;
using System.Web.Security;
using System.Xml.Serialization;
using TcCore.utils;
using Core = Brabenia.TimeCard.Core;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    #region HomeController

    public partial class HomeController
    {

            /// <summary>
            /// Produces the menu list in the order of the checks below, so moving a block moves its
            /// entries within the list; nothing is sorted afterwards.
            /// </summary>
            public PartialViewResult Menu()
            {
                // Collects every entry for the view model; entries are only appended, and nothing
                // here removes duplicates.
                var categoryFavorites = new List<FavoriteView>();
                // The person id filters the user settings, the login and user lookups, the
                // elevated-profile query and the GPS setting further down.
                int personId = DbHelper.GetCurrentPersonId(timecardDB);

                // ToList runs the query once, and the same in-memory list is then handed to every
                // CreateFavorite call instead of a fresh query per entry; only keys beginning with
                // "Favorite." are loaded.
                var userSettings = timecardDB.tblUSERSETTINGS
                                                .Where(t => t.refPerson == personId && t.Key.StartsWith("Favorite."))
                                                .ToList();

                // The session must hold a Webclient under "Webclient"; the as cast yields null for
                // a missing or different value, and the first IsFunctionAllowed call would then
                // throw NullReferenceException.
                var webclient = HttpContext.Session["Webclient"] as Webclient;

                // Each check pairs a function with an operation, and one function can gate
                // different entries through different operations, such as WorkingProfile with
                // Execute and with Assignment below.
                if (webclient.IsFunctionAllowed(Security.Function.Bookings, Security.Operation.Read))
                {
                    categoryFavorites.Add(CreateFavorite(Favorite.BookingsOverview, userSettings, 0, "", ""));
                }

                // Any one of the three absence functions is enough, and a person holding all three
                // still gets the single AbsenceApplication entry because the checks are joined by
                // or inside one if.
                if (webclient.IsFunctionAllowed(Security.Function.AbsenceApplication, Security.Operation.Read) || webclient.IsFunctionAllowed(Security.Function.AbsenceApplicationLimited, Security.Operation.Read) || webclient.IsFunctionAllowed(Security.Function.AbsenceApplicationLimited2, Security.Operation.Read))
                {
                    categoryFavorites.Add(CreateFavorite(Favorite.AbsenceApplication, userSettings, 0, "", ""));
                }

                if (webclient.IsFunctionAllowed(Security.Function.SickNoteApp, Security.Operation.Read))
                {
                    categoryFavorites.Add(CreateFavorite(Favorite.SickNote, userSettings, 0, "", ""));
                }

                if (webclient.IsFunctionAllowed(Security.Function.PersonManagement, Security.Operation.Read))
                {
                    categoryFavorites.Add(CreateFavorite(Favorite.PersonManagement, userSettings, 0, "", ""));
                }

                // The Bookings read grant is tested a second time, so one grant adds both
                // BookingsOverview and Inconsistent, each at its own place in the list.
                if (webclient.IsFunctionAllowed(Security.Function.Bookings, Security.Operation.Read))
                {
                    categoryFavorites.Add(CreateFavorite(Favorite.Inconsistent, userSettings, 0, "", ""));
                }

                if (webclient.IsFunctionAllowed(Security.Function.PlannerMonth, Security.Operation.Read))
                {
                    categoryFavorites.Add(CreateFavorite(Favorite.PlannerMonth, userSettings, 0, "", ""));
                }

                if (webclient.IsFunctionAllowed(Security.Function.DeputyBooking, Security.Operation.Read))
                {
                    categoryFavorites.Add(CreateFavorite(Favorite.Deputy, userSettings, 0, "", ""));
                }

                if (webclient.IsFunctionAllowed(Security.Function.Location, Security.Operation.Read))
                {
                    categoryFavorites.Add(CreateFavorite(Favorite.Presence, userSettings, 0, "", ""));
                }

                if (webclient.IsFunctionAllowed(Security.Function.Events, Security.Operation.Read))
                {
                    categoryFavorites.Add(CreateFavorite(Favorite.Events, userSettings, 0, "", ""));
                }

                // App clients never get the report entries, whatever their ReportViewer rights,
                // because both checks sit inside this branch.
                if (!IsApp)
                {
                    if (webclient.IsFunctionAllowed(Security.Function.ReportViewer, Security.Operation.Read))
                    {
                        categoryFavorites.Add(CreateFavorite(Favorite.ReportViewer, userSettings, 0, "", ""));
                    }

                    // ExecuteSet is checked on its own, so a person can get ReportManager and
                    // ReportDesigner with or without the ReportViewer entry from the Read check.
                    if (webclient.IsFunctionAllowed(Security.Function.ReportViewer, Security.Operation.ExecuteSet))
                    {
                        categoryFavorites.Add(CreateFavorite(Favorite.ReportManager, userSettings, 0, "", ""));
                        categoryFavorites.Add(CreateFavorite(Favorite.ReportDesigner, userSettings, 0, "", ""));
                    }
                }

                if (webclient.IsFunctionAllowed(Security.Function.Department, Security.Operation.Read))
                {
                    categoryFavorites.Add(CreateFavorite(Favorite.Departments, userSettings, 0, "", ""));
                }

                if (webclient.IsFunctionAllowed(Security.Function.Group, Security.Operation.Read))
                {
                    categoryFavorites.Add(CreateFavorite(Favorite.Groups, userSettings, 0, "", ""));
                }

                if (webclient.IsFunctionAllowed(Security.Function.WorkOrder, Security.Operation.Read))
                {
                    categoryFavorites.Add(CreateFavorite(Favorite.Projects, userSettings, 0, "", ""));
                    categoryFavorites.Add(CreateFavorite(Favorite.WorkOperations, userSettings, 0, "", ""));
                }

                // Execute on WorkingProfile adds two entries here; Assignment on the same function
                // is checked separately further down and adds RecalculateBalance.
                if (webclient.IsFunctionAllowed(Security.Function.WorkingProfile, Security.Operation.Execute))
                {
                    categoryFavorites.Add(CreateFavorite(Favorite.WorkingProfile, userSettings, 0, "", ""));
                    categoryFavorites.Add(CreateFavorite(Favorite.Breaktime, userSettings, 0, "", ""));
                }

                if (webclient.IsFunctionAllowed(Security.Function.VacationProfile, Security.Operation.Read))
                {
                    categoryFavorites.Add(CreateFavorite(Favorite.HolidayProfile, userSettings, 0, "", ""));
                }

                if (webclient.IsFunctionAllowed(Security.Function.Absence, Security.Operation.Read))
                {
                    categoryFavorites.Add(CreateFavorite(Favorite.Absence, userSettings, 0, "", ""));
                }

                if (webclient.IsFunctionAllowed(Security.Function.CalcTemplate, Security.Operation.Read))
                {
                    categoryFavorites.Add(CreateFavorite(Favorite.CalculationTemplate, userSettings, 0, "", ""));
                }

                if (webclient.IsFunctionAllowed(Security.Function.Surcharge, Security.Operation.Read))
                {
                    categoryFavorites.Add(CreateFavorite(Favorite.Surcharge, userSettings, 0, "", ""));
                }

                if (webclient.IsFunctionAllowed(Security.Function.FreeFields, Security.Operation.Read))
                {
                    categoryFavorites.Add(CreateFavorite(Favorite.FreeFields, userSettings, 0, "", ""));
                }

                // Month-end closing requires ExecuteAdmin on Wip; no other operation on that
                // function is checked here.
                if (webclient.IsFunctionAllowed(Security.Function.Wip, Security.Operation.ExecuteAdmin))
                {
                    categoryFavorites.Add(CreateFavorite(Favorite.MonthEndClosing, userSettings, 0, "", ""));
                }

                if (webclient.IsFunctionAllowed(Security.Function.ShiftProfileModule, Security.Operation.Read))
                {
                    categoryFavorites.Add(CreateFavorite(Favorite.ShiftProfile, userSettings, 0, "", ""));
                }

                if (webclient.IsFunctionAllowed(Security.Function.WorkingProfileRecognition, Security.Operation.Assignment))
                {
                    categoryFavorites.Add(CreateFavorite(Favorite.WorkingProfileRecognition, userSettings, 0, "", ""));
                }

                if (webclient.IsFunctionAllowed(Security.Function.Profile, Security.Operation.Read))
                {
                    categoryFavorites.Add(CreateFavorite(Favorite.UserProfile, userSettings, 0, "", ""));
                }

                if (webclient.IsFunctionAllowed(Security.Function.InfoMessage, Security.Operation.Assignment))
                {
                    categoryFavorites.Add(CreateFavorite(Favorite.MessageProfile, userSettings, 0, "", ""));
                }

                // Create on PersonManagement gates ApplicationGroups independently of the Read
                // check that adds the PersonManagement entry.
                if (webclient.IsFunctionAllowed(Security.Function.PersonManagement, Security.Operation.Create))
                {
                    categoryFavorites.Add(CreateFavorite(Favorite.ApplicationGroups, userSettings, 0, "", ""));
                }

                // Assignment on ApplicationServer adds Notifications, while Read on the same
                // function gates the settings, SMTP, license, database and registration entries
                // below.
                if (webclient.IsFunctionAllowed(Security.Function.ApplicationServer, Security.Operation.Assignment))
                {
                    categoryFavorites.Add(CreateFavorite(Favorite.Notifications, userSettings, 0, "", ""));
                }

                if (webclient.IsFunctionAllowed(Security.Function.ImportModuleInteractive, Security.Operation.Read))
                {
                    categoryFavorites.Add(CreateFavorite(Favorite.Import, userSettings, 0, "", ""));
                }

                if (webclient.IsFunctionAllowed(Security.Function.TerminalImport, Security.Operation.Create))
                {
                    categoryFavorites.Add(CreateFavorite(Favorite.TerminalImport, userSettings, 0, "", ""));
                }

                if (webclient.IsFunctionAllowed(Security.Function.WorkingProfile, Security.Operation.Assignment))
                {
                    categoryFavorites.Add(CreateFavorite(Favorite.RecalculateBalance, userSettings, 0, "", ""));
                }

                if (webclient.IsFunctionAllowed(Security.Function.ShiftPlanung, Security.Operation.Read))
                {
                    categoryFavorites.Add(CreateFavorite(Favorite.ShiftPlanung, userSettings, 0, "", ""));
                }

                if (webclient.IsFunctionAllowed(Security.Function.DeviceConfigMobileClientAccess, Security.Operation.Read))
                {
                    categoryFavorites.Add(CreateFavorite(Favorite.CardManagement, userSettings, 0, "", ""));
                }

                if (webclient.IsFunctionAllowed(Security.Function.DeviceConfigMobileClientAccess, Security.Operation.Write))
                {
                    categoryFavorites.Add(CreateFavorite(Favorite.CardInitialize, userSettings, 0, "", ""));
                }

                if (webclient.IsFunctionAllowed(Security.Function.FileAttachment, Security.Operation.Read))
                {
                    categoryFavorites.Add(CreateFavorite(Favorite.FileAttachment, userSettings, 0, "", ""));
                }

                if (webclient.IsFunctionAllowed(Security.Function.Device, Security.Operation.Read))
                {
                    categoryFavorites.Add(CreateFavorite(Favorite.Devices, userSettings, 0, "", ""));
                }

                if (webclient.IsFunctionAllowed(Security.Function.MailTemplate, Security.Operation.Read))
                {
                    categoryFavorites.Add(CreateFavorite(Favorite.MailTemplate, userSettings, 0, "", ""));
                }

                if (webclient.IsFunctionAllowed(Security.Function.Mail, Security.Operation.Read))
                {
                    categoryFavorites.Add(CreateFavorite(Favorite.Outbox, userSettings, 0, "", ""));
                }

                // Read on ApplicationServer is tested here and again in four later blocks, each
                // adding one more entry, so a single grant yields seven entries in total.
                if (webclient.IsFunctionAllowed(Security.Function.ApplicationServer, Security.Operation.Read))
                {
                    categoryFavorites.Add(CreateFavorite(Favorite.RegionalSettings, userSettings, 0, "", ""));
                    categoryFavorites.Add(CreateFavorite(Favorite.GeneralSettings, userSettings, 0, "", ""));
                    categoryFavorites.Add(CreateFavorite(Favorite.SettingsLogin, userSettings, 0, "", ""));
                }

                // Contact and Assignment on Illness are separate checks, so IllnessConfig and
                // EAUManager can appear independently of each other.
                if (webclient.IsFunctionAllowed(Security.Function.Illness, Security.Operation.Contact))
                {
                    categoryFavorites.Add(CreateFavorite(Favorite.IllnessConfig, userSettings, 0, "", ""));
                }

                if (webclient.IsFunctionAllowed(Security.Function.Illness, Security.Operation.Assignment))
                {
                    categoryFavorites.Add(CreateFavorite(Favorite.EAUManager, userSettings, 0, "", ""));
                }

                if (webclient.IsFunctionAllowed(Security.Function.TwoFactorAuthentication, Security.Operation.Read))
                {
                    categoryFavorites.Add(CreateFavorite(Favorite.Manage2FA, userSettings, 0, "", ""));
                }

                if (webclient.IsFunctionAllowed(Security.Function.ApplicationServer, Security.Operation.Read))
                {
                    categoryFavorites.Add(CreateFavorite(Favorite.SMTPSettings, userSettings, 0, "", ""));
                }

                if (webclient.IsFunctionAllowed(Security.Function.ApplicationServer, Security.Operation.Read))
                {
                    categoryFavorites.Add(CreateFavorite(Favorite.LicenseData, userSettings, 0, "", ""));
                }

                if (webclient.IsFunctionAllowed(Security.Function.ApplicationServer, Security.Operation.Read))
                {
                    categoryFavorites.Add(CreateFavorite(Favorite.DatabaseSettings, userSettings, 0, "", ""));
                }

                if (webclient.IsFunctionAllowed(Security.Function.ApplicationServer, Security.Operation.Read))
                {
                    categoryFavorites.Add(CreateFavorite(Favorite.RegistrationData, userSettings, 0, "", ""));
                }

                if (webclient.IsFunctionAllowed(Security.Function.NotificationsManager, Security.Operation.Read))
                {
                    categoryFavorites.Add(CreateFavorite(Favorite.NotificationManager, userSettings, 0, "", ""));
                }

                // ExecuteReverse together with ExecutePartial gives both the basic and the
                // individual sync entries. Only one of the two gives only the individual entry.
                if (webclient.IsFunctionAllowed(Security.Function.ExchangeSyncAR, Security.Operation.ExecuteReverse) && webclient.IsFunctionAllowed(Security.Function.ExchangeSyncAR, Security.Operation.ExecutePartial))
                {
                    categoryFavorites.Add(CreateFavorite(Favorite.ExchSyncARBasic, userSettings, 0, "", ""));
                    categoryFavorites.Add(CreateFavorite(Favorite.ExchSyncARIndividual, userSettings, 0, "", ""));
                }
                else if (webclient.IsFunctionAllowed(Security.Function.ExchangeSyncAR, Security.Operation.ExecuteReverse) || webclient.IsFunctionAllowed(Security.Function.ExchangeSyncAR, Security.Operation.ExecutePartial))
                {
                    // Because this is an else branch, ExchSyncARIndividual is added at most once
                    // even when both operations are granted.
                    categoryFavorites.Add(CreateFavorite(Favorite.ExchSyncARIndividual, userSettings, 0, "", ""));
                }

                // Consents depends on the contact-person flag of the Webclient, not on a
                // permission check.
                if (webclient._isContactPerson)
                {
                    categoryFavorites.Add(CreateFavorite(Favorite.Consents, userSettings, 0, "", ""));
                }

                // The view supplies the key name of the login-mode setting; FirstOrDefault on an
                // empty view returns null, and reading KeyLoginMode would then throw, so the view
                // needs a row.
                var keyLoginMode = timecardDB.viewSettingsKeyname.FirstOrDefault().KeyLoginMode;
                // IntValue is nullable, and FirstOrDefault also returns null when no settings row
                // has that key, so "no row" and "row without a value" both arrive as a null here.
                var loginKeyValue = timecardDB.tblSETTINGS
                    .Where(t => t.Key == keyLoginMode)
                    .Select(t => t.IntValue).FirstOrDefault();

                // Find must return a person for this id, otherwise the navigation access throws; a
                // person without user rows gives a null userName.
                var userName = timecardDB.tblPERSON.Find(personId).tblUSER
                    .Select(t => t.DomainUserName)
                    .FirstOrDefault();

                // ChangePassword is shown when the login mode is absent, when it equals 1, or when
                // the person has no domain user name; for example, mode 2 with a domain name hides
                // it, and mode 2 with an empty name shows it.
                if (!loginKeyValue.HasValue || loginKeyValue.Value == 1 || string.IsNullOrEmpty(userName))
                {
                    categoryFavorites.Add(CreateFavorite(Favorite.ChangePassword, userSettings, 0, "", ""));
                }

                // LohnManage requires both the ExecuteAdmin grant and a non-null
                // LohnInterfaceUsageId setting, while LohnGenerateData needs only the grant.
                if (webclient.IsFunctionAllowed(Security.Function.LohnAccountantModule, Security.Operation.ExecuteAdmin))
                {
                    categoryFavorites.Add(CreateFavorite(Favorite.LohnGenerateData, userSettings, 0, "", ""));
                    if (properties.Get(Core.Settings.LohnInterfaceUsageId) != null)
                    {
                        categoryFavorites.Add(CreateFavorite(Favorite.LohnManage, userSettings, 0, "", ""));
                    }
                }

                // The same LohnConfigModule ExecuteAdmin check is made twice, adding LohnConfig
                // and LohnClientSettings as two separate entries.
                if (webclient.IsFunctionAllowed(Security.Function.LohnConfigModule, Security.Operation.ExecuteAdmin))
                {
                    categoryFavorites.Add(CreateFavorite(Favorite.LohnConfig, userSettings, 0, "", ""));
                }

                if (webclient.IsFunctionAllowed(Security.Function.LohnConfigModule, Security.Operation.ExecuteAdmin))
                {
                    categoryFavorites.Add(CreateFavorite(Favorite.LohnClientSettings, userSettings, 0, "", ""));
                }

                if (webclient.IsFunctionAllowed(Security.Function.InfoMessage, Security.Operation.Assignment))
                {
                    // These entries bypass CreateFavorite and set only Category, so the user
                    // settings play no part in them; the number depends on IsApp, giving 96 for
                    // app clients and 98 otherwise.
                    categoryFavorites.Add(new FavoriteView
                    {
                        //Nachrichten oder Messages
                        Category = IsApp ? 96 : 98
                    });
                }

                if (webclient.IsFunctionAllowed(Security.Function.InfoMessage, Security.Operation.Execute))
                {
                    // Same pattern with Execute on InfoMessage: category 97 for app clients, 99
                    // otherwise.
                    categoryFavorites.Add(new FavoriteView
                    {
                        //Info erfassen oder write Info
                        Category = IsApp ? 97 : 99
                    });
                }

                // DefaultIfEmpty followed by FirstOrDefault yields null when the person has no
                // user row, so the null check below covers both "no user" and "no elevated profile
                // set".
                int? refUserProfileElevated = timecardDB.tblUSER.Where(t => t.refPerson == personId).Select(t => t.refUserProfileElevated)
                                                            .DefaultIfEmpty()
                                                            .FirstOrDefault();

                if (refUserProfileElevated != null)
                {
                    // The referenced profile must still exist in tblUSERPROFILE; a reference to a
                    // missing profile adds no switch entry at all.
                    if (timecardDB.tblUSERPROFILE.Where(t => t.Id == refUserProfileElevated.Value).Any())
                    {
                        // The Elevated flag in the session picks the direction: 95 while the
                        // session is elevated, 94 while it is on the basic profile.
                        if (webclient.Elevated)
                        {
                            categoryFavorites.Add(new FavoriteView
                            {
                                //Switch to basic profile
                                Category = 95
                            });
                        }
                        else
                        {
                            categoryFavorites.Add(new FavoriteView
                            {
                                //Switch to elevated profile
                                Category = 94
                            });
                        }
                    }
                }

                // Write on AccessControlSystem adds seven entries, Read adds three others, and
                // ExecutePartial below adds ACUpdateTerminals; these are independent checks, so
                // any combination of the three groups can appear.
                if (webclient.IsFunctionAllowed(Security.Function.AccessControlSystem, Security.Operation.Write))
                {
                    categoryFavorites.Add(CreateFavorite(Favorite.ACAccess, userSettings, 0, "", ""));
                    categoryFavorites.Add(CreateFavorite(Favorite.ACAccessGroup, userSettings, 0, "", ""));
                    categoryFavorites.Add(CreateFavorite(Favorite.ACPermission, userSettings, 0, "", ""));
                    categoryFavorites.Add(CreateFavorite(Favorite.ACPermissionGroup, userSettings, 0, "", ""));
                    categoryFavorites.Add(CreateFavorite(Favorite.ACProfileAssistant, userSettings, 0, "", ""));
                    categoryFavorites.Add(CreateFavorite(Favorite.ACBookings, userSettings, 0, "", ""));
                    categoryFavorites.Add(CreateFavorite(Favorite.ACBlockingTime, userSettings, 0, "", ""));
                }

                if (webclient.IsFunctionAllowed(Security.Function.AccessControlSystem, Security.Operation.Read))
                {
                    categoryFavorites.Add(CreateFavorite(Favorite.ACTest, userSettings, 0, "", ""));
                    categoryFavorites.Add(CreateFavorite(Favorite.ACPersonAccess, userSettings, 0, "", ""));
                    categoryFavorites.Add(CreateFavorite(Favorite.ACAccessPerson, userSettings, 0, "", ""));
                }

                // Alarm configuration is gated by its own function with Assignment, not by
                // AccessControlSystem.
                if (webclient.IsFunctionAllowed(Security.Function.ACAlarmConfigModule, Security.Operation.Assignment))
                {
                    categoryFavorites.Add(CreateFavorite(Favorite.ACAlarmsConfig, userSettings, 0, "", ""));
                }
                if (webclient.IsFunctionAllowed(Security.Function.AccessControlSystem, Security.Operation.ExecutePartial))
                {
                    categoryFavorites.Add(CreateFavorite(Favorite.ACUpdateTerminals, userSettings, 0, "", ""));
                }

                // Read and Write on ACDoorOpenerPage are separate checks, adding ACDoorOpener and
                // ACDoorPIN independently.
                if (webclient.IsFunctionAllowed(Security.Function.ACDoorOpenerPage, Security.Operation.Read))
                {
                    categoryFavorites.Add(CreateFavorite(Favorite.ACDoorOpener, userSettings, 0, "", ""));
                }

                if (webclient.IsFunctionAllowed(Security.Function.ACDoorOpenerPage, Security.Operation.Write))
                {
                    categoryFavorites.Add(CreateFavorite(Favorite.ACDoorPIN, userSettings, 0, "", ""));
                }

                // AddOns is the only CreateFavorite entry added with no condition, so the list is
                // never empty when the method returns.
                categoryFavorites.Add(CreateFavorite(Favorite.AddOns, userSettings, 0, "", ""));

                if (!string.IsNullOrWhiteSpace(webclient._partnerSupportLink))
                {
                    // Only this call passes a non-empty last argument, the partner support link
                    // from the Webclient; a null, empty or whitespace link adds no entry.
                    categoryFavorites.Add(CreateFavorite(Favorite.PartnerSupport, userSettings, 0, "", webclient._partnerSupportLink));
                }

                // The list is wrapped as a strongly typed model of "_Menu", and the ViewBag values
                // below are set on this result object after it is built.
                PartialViewResult result = new PartialViewResult
                {
                    ViewName = "_Menu",
                    ViewData = new ViewDataDictionary<List<FavoriteView>>(categoryFavorites)
                };

                //Get whether the GPS is required from the DB and store it in a ViewBag
                var isGPSRequiredOnClientApprovalDevices = timecardDB.tblUSERSETTINGS.SingleOrDefault(x => x.refPerson == personId && x.Key == tblUSERSETTINGS.USER_HAS_TO_SEND_GPS_DATA_WITH_APP_BOOKING);
                // SingleOrDefault throws if the person has more than one row with this key; no row
                // means GPS is not required.
                if (isGPSRequiredOnClientApprovalDevices != null)
                {
                    // BooleanValue is nullable, and Value throws when a matching row holds no
                    // boolean.
                    result.ViewBag.IsGPSRequired = isGPSRequiredOnClientApprovalDevices.BooleanValue.Value;
                }
                else
                {
                    result.ViewBag.IsGPSRequired = false;
                }

                // The person id is fetched again through DbHelper rather than reusing personId
                // from the start of the method.
                result.ViewBag.LoggedInPersonId = DbHelper.GetCurrentPersonId(timecardDB);
                // Read on InfoMessage sets the message flag, and Assignment, which also gates
                // MessageProfile and the message category entry, sets the alarm flag.
                result.ViewBag.LoggedInPersonIsMessagePermission = webclient.IsFunctionAllowed(Security.Function.InfoMessage, Security.Operation.Read);
                result.ViewBag.LoggedInPersonIsAlarmPermission = webclient.IsFunctionAllowed(Security.Function.InfoMessage, Security.Operation.Assignment);
                // The color stays empty when the alternative design setting is "true" or the
                // version appendix is Default.
                result.ViewBag.MenuColor = string.Empty;
                // ToLower makes the comparison case-insensitive, so "True" also skips the color;
                // properties.Get must return a non-null string here, or ToLower throws.
                if (properties.Get(Core.Settings.UseAlternativeDesign).ToLower() != "true")
                {
                    // Any appendix other than Default and Classic takes the first color; the else
                    // branch can only be reached with Classic, since Default fails both tests.
                    if (Versioning.VERSION_APENDIX != Versioning.VersionApendix.Default && Versioning.VERSION_APENDIX != Versioning.VersionApendix.Classic)
                    {
                        // Modern
                        result.ViewBag.MenuColor = "#125c87";
                    }
                    else if (Versioning.VERSION_APENDIX != Versioning.VersionApendix.Default)
                    {
                        // Classic
                        result.ViewBag.MenuColor = "#59ff00";
                    }
                }
                // The caller receives the partial view with the menu list as its model and the
                // ViewBag values set above.
                return result;
            }
    }

    #endregion
}
