/*
 * Builds the homepage tile model for the signed-in person. Each tile that the session's rights
 * allow is created through CreateFavorite, which receives the person's stored "Favorite."
 * settings, and all tiles are collected in one list in a fixed order. Category 21 is then folded
 * into 20. Each tile is routed by its Category and State into one of the twelve lists of
 * FavoriteHomepageView. Any of the four categories that has at least one tile with State 0 gets an
 * extra "Add ..." tile with a negative id at the end of its main list. The action needs a
 * Webclient object in session state and uses timecardDB from the base controller.
 */
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.Home;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Models;
using Brabenia.TimeCard.WebServer.Security;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    public partial class HomeController : TcDbController
    {
        #region FUNCTION: Homepage
        /// <summary>
        /// Takes no parameters. It reads the session, the database and resource strings, and
        /// returns the default view bound to the filled model.
        /// </summary>
        public ActionResult Homepage()
        {
            // The page name comes from the Home resource class and reaches the view through
            // ViewBag.
            ViewBag.PageName = Home.Home.HomepagePage;

            // The model groups tiles into four areas with three lists each: main, extended and
            // settings.
            FavoriteHomepageView favoriteViewModel = new FavoriteHomepageView();

            // All twelve lists are created up front, so the view always gets non-null lists, even
            // for a person with no permitted tiles. The routing loop below only ever appends to
            // them.
            favoriteViewModel.General = new List<FavoriteView>();
            favoriteViewModel.GeneralExtended = new List<FavoriteView>();
            favoriteViewModel.GeneralSettings = new List<FavoriteView>();
            favoriteViewModel.Timerecording = new List<FavoriteView>();
            favoriteViewModel.TimerecordingExtended = new List<FavoriteView>();
            favoriteViewModel.TimerecordingSettings = new List<FavoriteView>();
            favoriteViewModel.AccessControl = new List<FavoriteView>();
            favoriteViewModel.AccessControlExtended = new List<FavoriteView>();
            favoriteViewModel.AccessControlSettings = new List<FavoriteView>();
            favoriteViewModel.Reports = new List<FavoriteView>();
            favoriteViewModel.ReportsExtended = new List<FavoriteView>();
            favoriteViewModel.ReportsSettings = new List<FavoriteView>();


            // Collects every permitted tile in the order the checks below run. That order carries
            // through unchanged into each of the twelve lists, so moving a block here moves its
            // tile on the page.
            List<FavoriteView> allFavs = new List<FavoriteView>();
            ViewBag.Name = DbHelper.GetCurrentPersonName(timecardDB);
            // The session must hold a Webclient under this key. The as-cast yields null otherwise,
            // and the first IsFunctionAllowed call would then throw. Every permission check below
            // goes through this one object.
            Webclient session = HttpContext.Session["Webclient"] as Webclient;
            // The person id drives the settings query and also the id comparison in the
            // open-requests block.
            int person_Id = DbHelper.GetCurrentPersonId(timecardDB);
            // Loads the person's favorite settings in one query and materializes them. Each
            // CreateFavorite call below then works on the same in-memory list instead of querying
            // again. Only keys starting with "Favorite." are fetched.
            var settings = timecardDB.tblUSERSETTINGS.Where(t => t.refPerson == person_Id && t.Key.StartsWith("Favorite.")).ToList();
            //General

            #region Personalverwaltung
            if (session.IsFunctionAllowed(Function.PersonManagement, Operation.Show))
                allFavs.Add(CreateFavorite(Favorite.PersonManagement, settings, 0));
            #endregion

            #region Stellvertretung

            if (session.IsFunctionAllowed(Function.Deputy, Operation.Show))
                allFavs.Add(CreateFavorite(Favorite.Deputy, settings, 0));

            #endregion

            #region Zeitbasierte Ereignisse
            if (session.IsFunctionAllowed(Function.Events, Operation.Show))
                allFavs.Add(CreateFavorite(Favorite.Events, settings, 0));
            #endregion

            #region Abteilungen
            if (session.IsFunctionAllowed(Function.Departments, Operation.Show))
                allFavs.Add(CreateFavorite(Favorite.Departments, settings, 0));

            #endregion

            #region Gruppen

            if (session.IsFunctionAllowed(Function.Groups, Operation.Show))
                allFavs.Add(CreateFavorite(Favorite.Groups, settings, 0));
            #endregion

            #region Profil Urlaubsanspruch
            if (session.IsFunctionAllowed(Function.HolidayProfile, Operation.Show))
                allFavs.Add(CreateFavorite(Favorite.HolidayProfile, settings, 0));
            #endregion

            #region Profil Benutzer
            if (session.IsFunctionAllowed(Function.UserProfile, Operation.Show))
                allFavs.Add(CreateFavorite(Favorite.UserProfile, settings, 0));
            #endregion

            #region Meldeprofile
            // Unlike most tiles, which need only Show, this one needs the combined
            // Show_Edit_Add_Delete operation.
            if (session.IsFunctionAllowed(Function.MessageProfile, Operation.Show_Edit_Add_Delete))
                allFavs.Add(CreateFavorite(Favorite.MessageProfile, settings, 0));
            #endregion
            #region Antragsgruppen

            // Application groups need Edit_Add_Delete_Execute rather than Show.
            if (session.IsFunctionAllowed(Function.ApplicationGroups, Operation.Edit_Add_Delete_Execute))
                allFavs.Add(CreateFavorite(Favorite.ApplicationGroups, settings, 0));
            #endregion

            #region Benachrichtigungen
            if (session.IsFunctionAllowed(Function.Notifications, Operation.Show_Edit_Add_Delete))
                allFavs.Add(CreateFavorite(Favorite.Notifications, settings, 0));
            #endregion
            #region Import
            if (session.IsFunctionAllowed(Function.Import, Operation.Show))
                allFavs.Add(CreateFavorite(Favorite.Import, settings, 0));
            #endregion
            #region ExchangeSync Autoresponder
            // Users with both ChangeStandardSetting and ShowTasks get both the basic and the
            // individual Exchange tiles. Users with only one of the two get only the individual
            // tile.
            if (session.IsFunctionAllowed(Function.ExchangeSynchronization, Operation.ChangeStandardSetting)
                && session.IsFunctionAllowed(Function.ExchangeSynchronization, Operation.ShowTasks))
            {
                allFavs.Add(CreateFavorite(Favorite.ExchSyncARBasic, settings, 0));
                allFavs.Add(CreateFavorite(Favorite.ExchSyncARIndividual, settings, 0));
            }
            else if (session.IsFunctionAllowed(Function.ExchangeSynchronization, Operation.ChangeStandardSetting)
                || session.IsFunctionAllowed(Function.ExchangeSynchronization, Operation.ShowTasks))
            {
                allFavs.Add(CreateFavorite(Favorite.ExchSyncARIndividual, settings, 0));
            }
            #endregion
            #region Einwilligungen
            // This tile depends on a session field rather than a function right, so the rights
            // configured for the person do not affect it.
            if (session._isContactPerson)
            {
                allFavs.Add(CreateFavorite(Favorite.Consents, settings, 0));
            }
            #endregion
            #region Buchungsübersicht
            // The same right, BookingsOverview with Show, also gates the Inconsistent tile further
            // down, so the two tiles always appear or disappear together.
            if(session.IsFunctionAllowed(Function.BookingsOverview, Operation.Show))
            {
                allFavs.Add(CreateFavorite(Favorite.BookingsOverview, settings, 0));
            }

            #endregion

            //Time recording
            #region Prüfen offene Anträge
            if (session.IsFunctionAllowed(Function.AbsenceApplication, Operation.Show) || session.IsFunctionAllowed(Function.AbsApplConfApplicant, Operation.Show) ||
                session.IsFunctionAllowed(Function.AbsApplConfSupervisor, Operation.Show))
            {
                // This block is reached when any one of the three absence-application rights
                // allows Show. The count starts with the person's own open requests.
                int CountOpenRequests = GetOpenRequestsCreated(); //Own requests
                // Requests to approve are only added when the own count is at most 10. Above that,
                // the badge shows the own count alone and the second query is skipped. Example: 4
                // own and 3 to approve gives 7, while 12 own gives 12 regardless of approvals.
                if (CountOpenRequests <= 10)
                {
                    // The flag starts true only when the current person id equals 1. For anyone
                    // else it can still be set by the check below.
                    bool inconsitentApprovable = (person_Id == 1); 
                    // The flag is also set when the colleague-confirmation right allows Show but
                    // neither Add_Edit nor Delete. The resulting flag is passed to
                    // GetOpenRequestsToApprove.
                    if (!inconsitentApprovable &&
                        session.IsFunctionAllowed(Function.AbsApplConfColleague, Operation.Show) &&
                        !session.IsFunctionAllowed(Function.AbsApplConfColleague, Operation.Add_Edit) &&
                        !session.IsFunctionAllowed(Function.AbsApplConfColleague, Operation.Delete))
                    {
                        inconsitentApprovable = true;
                    }
                    CountOpenRequests = CountOpenRequests +  GetOpenRequestsToApprove(inconsitentApprovable); //Other requests
                }
                // The count is passed as the tile's number. The OpenRequests text is attached only
                // when the count is above zero; otherwise the label is an empty string.
                allFavs.Add(CreateFavorite(Favorite.AbsenceApplication, settings, CountOpenRequests, CountOpenRequests > 0 ? Home.Home.OpenRequests : string.Empty));
            }
            #endregion
            #region Krankmeldung
            if (session.IsFunctionAllowed(Function.AttestationSickNote, Operation.Show))
                allFavs.Add(CreateFavorite(Favorite.SickNote, settings, 0));
            #endregion
            #region Inkonsistenz
            // This tile shares the BookingsOverview Show right with the bookings overview tile
            // above.
            if (session.IsFunctionAllowed(Function.BookingsOverview, Operation.Show))
                allFavs.Add(CreateFavorite(Favorite.Inconsistent, settings, 0));
            #endregion
            #region Anwesenheit
            if (session.IsFunctionAllowed(Function.Presence, Operation.Show))
                allFavs.Add(CreateFavorite(Favorite.Presence, settings, 0));
            #endregion
            #region Onlineplanung

            // The OnlinePlanning right maps to the PlannerMonth tile, so the Function and Favorite
            // names differ here.
            if (session.IsFunctionAllowed(Function.OnlinePlanning, Operation.Show))
                allFavs.Add(CreateFavorite(Favorite.PlannerMonth, settings, 0));

            #endregion
            #region Schichtplanung
            if (session.IsFunctionAllowed(Function.ShiftPlanning, Operation.Show))
                allFavs.Add(CreateFavorite(Favorite.ShiftPlanung, settings, 0));
            #endregion
            #region News-Manager
            // The NewsManager right maps to the NotificationManager tile.
            if (session.IsFunctionAllowed(Function.NewsManager, Operation.Show))
                allFavs.Add(CreateFavorite(Favorite.NotificationManager, settings, 0));
            #endregion

            //Access control
            #region Zutrittskontrolle
            if (session.IsFunctionAllowed(Function.AbsenceMaint, Operation.Edit_Add_Delete))
            {
                // One right, AbsenceMaint with Edit_Add_Delete, gates all seven of these tiles,
                // which are added in this order.
                allFavs.Add(CreateFavorite(Favorite.ACAccess, settings, 0));
                allFavs.Add(CreateFavorite(Favorite.ACAccessGroup, settings, 0));
                allFavs.Add(CreateFavorite(Favorite.ACPermission, settings, 0));
                allFavs.Add(CreateFavorite(Favorite.ACPermissionGroup, settings, 0));
                allFavs.Add(CreateFavorite(Favorite.ACProfileAssistant, settings, 0));
                allFavs.Add(CreateFavorite(Favorite.ACBookings, settings, 0));
                allFavs.Add(CreateFavorite(Favorite.ACBlockingTime, settings, 0));
            }

            // Show on the same function gates a separate set of three tiles. A person with Show
            // but without Edit_Add_Delete still gets these three.
            if (session.IsFunctionAllowed(Function.AbsenceMaint, Operation.Show))
            {
                allFavs.Add(CreateFavorite(Favorite.ACTest, settings, 0));
                allFavs.Add(CreateFavorite(Favorite.ACPersonAccess, settings, 0));
                allFavs.Add(CreateFavorite(Favorite.ACAccessPerson, settings, 0));
            }

            // The alarm configuration tile needs its own function with
            // Edit_Add_Delete_Confirmation.
            if (session.IsFunctionAllowed(Function.AccessControlAlertConfiguration, Operation.Edit_Add_Delete_Confirmation))
            {
                allFavs.Add(CreateFavorite(Favorite.ACAlarmsConfig, settings, 0));
            }

            // Updating terminals hangs off AbsenceMaint again, but needs Recalc_Execute.
            if (session.IsFunctionAllowed(Function.AbsenceMaint, Operation.Recalc_Execute))
            {
                allFavs.Add(CreateFavorite(Favorite.ACUpdateTerminals, settings, 0));
            }


            #endregion

            #region Reports
            // Show on Reports yields both the viewer and the designer tiles. The manager tile
            // needs the separate Rights operation.
            if (session.IsFunctionAllowed(Function.Reports, Operation.Show))
            {
                allFavs.Add(CreateFavorite(Favorite.ReportViewer, settings, 0));
                allFavs.Add(CreateFavorite(Favorite.ReportDesigner, settings, 0));
            }

            if (session.IsFunctionAllowed(Function.Reports, Operation.Rights))
            {
                allFavs.Add(CreateFavorite(Favorite.ReportManager, settings, 0));
            }
            #endregion

            //Settings

            #region Profile Arbeitszeit
            if (session.IsFunctionAllowed(Function.ProfileWorkingTime, Operation.Execute))
                allFavs.Add(CreateFavorite(Favorite.WorkingProfile, settings, 0));
            #endregion

            #region Zuschlagprofile
            if (session.IsFunctionAllowed(Function.SurchargeProfile, Operation.Show))
                allFavs.Add(CreateFavorite(Favorite.Surcharge, settings, 0));
            #endregion
            #region Projekte
            if (session.IsFunctionAllowed(Function.Projects, Operation.Show))
                allFavs.Add(CreateFavorite(Favorite.Projects, settings, 0));
            #endregion
            #region Profile Pausen
            // Break times share the ProfileWorkingTime Execute right with the working-profile tile
            // above, so both appear together.
            if (session.IsFunctionAllowed(Function.ProfileWorkingTime, Operation.Execute))
                allFavs.Add(CreateFavorite(Favorite.Breaktime, settings, 0));
            #endregion
            #region Kalkulationstempleate
            if (session.IsFunctionAllowed(Function.CalculationTemplate, Operation.Show))
                allFavs.Add(CreateFavorite(Favorite.CalculationTemplate, settings, 0));
            #endregion
            #region Tätigkeiten
            // Work operations share the Projects Show right with the projects tile.
            if (session.IsFunctionAllowed(Function.Projects, Operation.Show))
                allFavs.Add(CreateFavorite(Favorite.WorkOperations, settings, 0));
            #endregion
            #region Schichtprofile

            if (session.IsFunctionAllowed(Function.ShiftProfile, Operation.Show))
                allFavs.Add(CreateFavorite(Favorite.ShiftProfile, settings, 0));

            #endregion

            #region Profile Arbeitszeiterkennung

            if (session.IsFunctionAllowed(Function.ProfileWorkingTimeRecognition, Operation.Show))
                allFavs.Add(CreateFavorite(Favorite.WorkingProfileRecognition, settings, 0));

            #endregion
            #region Abwesenheiten
            if (session.IsFunctionAllowed(Function.Absence, Operation.Show))
                allFavs.Add(CreateFavorite(Favorite.Absence, settings, 0));
            #endregion
            #region Freie Felder
             if (session.IsFunctionAllowed(Function.FreeFields, Operation.Show))
                allFavs.Add(CreateFavorite(Favorite.FreeFields, settings, 0));
            #endregion
            #region Monatsabrechnung
            // Month-end closing needs Recalc_Execute, not Show.
            if (session.IsFunctionAllowed(Function.MonthEndClosing, Operation.Recalc_Execute))
                allFavs.Add(CreateFavorite(Favorite.MonthEndClosing, settings, 0));
            #endregion
            #region Terminalimport
            if (session.IsFunctionAllowed(Function.TerminalImport, Operation.Edit_Add_Delete))
                allFavs.Add(CreateFavorite(Favorite.TerminalImport, settings, 0));
            #endregion

            #region InitialisierungSaldoRechenlauf
            // Balance recalculation also depends on ProfileWorkingTime, but needs
            // Show_Edit_Add_Delete rather than Execute.
            if (session.IsFunctionAllowed(Function.ProfileWorkingTime, Operation.Show_Edit_Add_Delete))
                allFavs.Add(CreateFavorite(Favorite.RecalculateBalance, settings, 0));
            #endregion

            #region Gerätemanager
            // The device tile is gated by the BackOffice function.
            if (session.IsFunctionAllowed(Function.BackOffice, Operation.Show))
            {
                allFavs.Add(CreateFavorite(Favorite.Devices, settings, 0));
            }
            #endregion

            #region Dokumente
            if (session.IsFunctionAllowed(Function.EmailAttachment, Operation.Show))
                allFavs.Add(CreateFavorite(Favorite.MailTemplate, settings, 0));
            #endregion

            #region Outboxmanager
            if (session.IsFunctionAllowed((Function.EmailOutbox), Operation.Show))
            {
                allFavs.Add(CreateFavorite(Favorite.Outbox, settings, 0));
            }
            #endregion

            #region 'Einstellungen'

            // GeneralSettings with Show gates this group and also the SMTP, database, registration
            // and license tiles below. Each is checked in its own block, but all of them appear
            // together.
            if (session.IsFunctionAllowed(Function.GeneralSettings, Operation.Show))
            {
                allFavs.Add(CreateFavorite(Favorite.RegionalSettings, settings, 0));
                allFavs.Add(CreateFavorite(Favorite.GeneralSettings, settings, 0));
                allFavs.Add(CreateFavorite(Favorite.SettingsLogin, settings, 0));
            }
            #endregion

            #region Einstellungen - SMTP

            if (session.IsFunctionAllowed(Function.GeneralSettings, Operation.Show))
            {
                allFavs.Add(CreateFavorite(Favorite.SMTPSettings, settings, 0));
            }

            #endregion

            #region Database settings
            if (session.IsFunctionAllowed(Function.GeneralSettings, Operation.Show))
            {
                allFavs.Add(CreateFavorite(Favorite.DatabaseSettings, settings, 0));
            }

            #endregion

            #region Einstellungen - Krankheiten

            // Illness configuration needs Confirmation on the sick-note function, while the eAU
            // tile below needs the combined Show_Edit_Add_Delete_Confirmation.
            if (session.IsFunctionAllowed(Function.AttestationSickNote, Operation.Confirmation))
            {
                allFavs.Add(CreateFavorite(Favorite.IllnessConfig, settings, 0));
            }

            #endregion

            #region eAU
            if (session.IsFunctionAllowed(Function.AttestationSickNote, Operation.Show_Edit_Add_Delete_Confirmation))
            {
                allFavs.Add(CreateFavorite(Favorite.EAUManager, settings, 0));
            }
            #endregion

            #region Manage 2FA
            if (session.IsFunctionAllowed(Function.TwoFactorAuthentication, Operation.Show))
            {
                allFavs.Add(CreateFavorite(Favorite.Manage2FA, settings, 0));
            }
            #endregion

            #region Licence data

            if (session.IsFunctionAllowed(Function.GeneralSettings, Operation.Show))
            {
                allFavs.Add(CreateFavorite(Favorite.RegistrationData, settings, 0));
            }

            if (session.IsFunctionAllowed(Function.GeneralSettings, Operation.Show))
            {
                allFavs.Add(CreateFavorite(Favorite.LicenseData, settings, 0));
            }
            #endregion


            //Terminal
            #region Terminal/Türöffner
            if (session.IsFunctionAllowed(Function.ACTerminalDoorOpener, Operation.Show))
            {
                allFavs.Add(CreateFavorite(Favorite.ACDoorOpener, settings, 0));
            }
            #endregion
            #region Terminal/Code
            // The door PIN tile needs Edit_Add_Delete on the same function that gates the door
            // opener with Show.
            if (session.IsFunctionAllowed(Function.ACTerminalDoorOpener, Operation.Edit_Add_Delete))
            {
                allFavs.Add(CreateFavorite(Favorite.ACDoorPIN, settings, 0));
            }
            #endregion


            #region Card Management

            if (session.IsFunctionAllowed(Function.CardManagement, Operation.Show))
            {
                allFavs.Add(CreateFavorite(Favorite.CardManagement, settings, 0));
            }

            // Card initialization needs Edit_Add_Delete, while the management tile above needs
            // only Show.
            if (session.IsFunctionAllowed(Function.CardManagement, Operation.Edit_Add_Delete))
            {
                allFavs.Add(CreateFavorite(Favorite.CardInitialize, settings, 0));
            }

            #endregion


            #region Dateianhänge
            
            if (session.IsFunctionAllowed(Function.FileAttachment, Operation.Show))
            {
                allFavs.Add(CreateFavorite(Favorite.FileAttachment, settings, 0));
            }
            #endregion

            #region Add-Ons
            // Add-Ons is the one tile added with no condition at all, so every person has it in
            // the list.
            allFavs.Add(CreateFavorite(Favorite.AddOns, settings, 0));
            #endregion

            #region SuperTCSupport
            // Partner support appears only when the session holds a non-blank link. Unlike every
            // other tile, that link is passed on to CreateFavorite with an empty label.
            if (!string.IsNullOrWhiteSpace(session._partnerSupportLink))
            {
                allFavs.Add(CreateFavorite(Favorite.PartnerSupport, settings, 0,"", session._partnerSupportLink));
            }
            #endregion

            // Tiles whose category came out as 21 are moved to 20, so they land in the
            // time-recording lists. Without this they would match no case below and be dropped.
            foreach (FavoriteView recent in allFavs)
            {
                if (recent.Category == 21)
                    recent.Category = 20;
            }
            // Each flag records whether its category has at least one tile with State 0. It
            // decides whether the "Add ..." tile is appended after the loop.
            bool addGeneral = false;
            bool addTimerecording = false;
            bool addAccessControl = false;
            bool addReports = false;
            foreach (FavoriteView recent in allFavs)
            {
                // Every tile takes the default branch, so routing depends only on Category and
                // State.
                switch (recent.Id)
                {
                    default:
                        // Category picks the area (10 general, 20 time recording, 30 access
                        // control, 40 reports) and State picks the list within it: 1 main, 2
                        // extended, 3 settings. Tiles with any other category or state are left
                        // out of the model. Example: Category 30 with State 2 goes to
                        // AccessControlExtended.
                        switch (recent.Category)
                        {
                            case 10:
                                if (recent.State == 1)
                                {
                                    favoriteViewModel.General.Add(recent);
                                }
                                if (recent.State == 2)
                                {
                                    favoriteViewModel.GeneralExtended.Add(recent);
                                }
                                if (recent.State == 3)
                                {
                                    favoriteViewModel.GeneralSettings.Add(recent);
                                }
                                // State 0 puts the tile in no list. It only marks the category as
                                // having tiles still to add.
                                if (recent.State==0)
                                {
                                    addGeneral = true;
                                }
                                break;
                            case 20:
                                if (recent.State == 1)
                                {
                                    favoriteViewModel.Timerecording.Add(recent);
                                }
                                if (recent.State == 2)
                                {
                                    favoriteViewModel.TimerecordingExtended.Add(recent);
                                }
                                if (recent.State == 3)
                                {
                                    favoriteViewModel.TimerecordingSettings.Add(recent);
                                }
                                if (recent.State == 0)
                                {
                                    addTimerecording = true;
                                }
                                break;
                            case 30:
                                if(recent.State == 1)
                                {
                                    favoriteViewModel.AccessControl.Add(recent);
                                }
                                if (recent.State == 2)
                                {
                                    favoriteViewModel.AccessControlExtended.Add(recent);
                                }
                                if (recent.State == 3)
                                {
                                    favoriteViewModel.AccessControlSettings.Add(recent);
                                }
                                if (recent.State == 0)
                                {
                                    addAccessControl = true; 
                                }
                                break;
                            case 40:
                                if (recent.State == 1)
                                {
                                    favoriteViewModel.Reports.Add(recent);
                                }
                                if (recent.State == 2)
                                {
                                    favoriteViewModel.ReportsExtended.Add(recent);
                                }
                                if (recent.State == 3)
                                {
                                    favoriteViewModel.ReportsSettings.Add(recent);
                                }
                                if (recent.State == 0)
                                {
                                    addReports = true;
                                }
                                break;
                        }
                        break;
                }
            }
            
            // The placeholder carries the negated category number as its id, an empty URL and
            // State 1. It goes last in the main list because it is appended after the loop.
            // Example: a person with two general tiles in State 1 and one in State 0 sees those
            // two tiles followed by "Add ...".
            if(addGeneral)
            {
                FavoriteView fv = new FavoriteView() 
                { 
                    Text = Brabenia.TimeCard.General.General.Add + " ...", 
                    Id = -10, 
                    Url = string.Empty, 
                    State = 1 };
                favoriteViewModel.General.Add(fv);
            }

            // Same placeholder for time recording, with id -20.
            if (addTimerecording)
            {
                FavoriteView fv = new FavoriteView()
                {
                    Text = Brabenia.TimeCard.General.General.Add + " ...",
                    Id = -20,
                    Url = string.Empty,
                    State = 1
                };
                favoriteViewModel.Timerecording.Add(fv);
            }

            // Same placeholder for access control, with id -30.
            if (addAccessControl)
            {
                FavoriteView fv = new FavoriteView()
                {
                    Text = Brabenia.TimeCard.General.General.Add + " ...",
                    Id = -30,
                    Url = string.Empty,
                    State = 1
                };
                favoriteViewModel.AccessControl.Add(fv);
            }
            // Same placeholder for reports, with id -40.
            if (addReports)
            {
                FavoriteView fv = new FavoriteView()
                {
                    Text = Brabenia.TimeCard.General.General.Add + " ...",
                    Id = -40,
                    Url = string.Empty,
                    State = 1
                };
                favoriteViewModel.Reports.Add(fv);
            }



            // Only the routed lists reach the view; the flat allFavs list is not passed on.
            return View(favoriteViewModel);
        }



        #endregion





    }
}
