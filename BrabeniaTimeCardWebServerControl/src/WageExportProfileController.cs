/*
 * Serves the wage export profile pages: the Index view, JSON read endpoints for profiles, their
 * parameters, selectable accounts and profile details, plus delete and insert-or-update endpoints.
 * Every response except Index is built from entity queries on timecardDB, projected into view
 * models and written as JSON content. UpdateWageExportProfile takes the whole edited profile in
 * one post and brings the profile row, its person and group links and its parameter rows in line
 * with it through a single SaveChanges call. The parameter list the client edits comes from
 * GetWageExportParameters, and the ToChange and ToCreate flags the client sets on those entries
 * decide what the update does with each one.
 */
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Filter;
using Brabenia.TimeCard.WebServer.Models;
using Microsoft.AspNet.SignalR.Hubs;
using Newtonsoft.Json;
using System;
using Brabenia.TimeCard.WebServer.Security;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Data.Entity.Validation;
using DevExtreme.AspNet.Data;
using DevExtreme.AspNet.Mvc;
using Common.Logging;
using System.Web;
using System.Web.Mvc;
using System.Web.Hosting;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    /// <summary>
    /// Each action carries its own TcUserAuthorizationFilter for the Report_WageExport function;
    /// read actions require Read, Delete requires Delete, and the update action is declared with
    /// Insert and Update together.
    /// </summary>
    [BrabeniaAuthorize]
    [PerformanceTestFilter]
    public class WageExportProfileController : TcDbController
    {
        // GET: wageexportprofile
        [TcUserAuthorizationFilter(Function = Function.Report_WageExport, Operations = Operation.Read, Order = 0)]
        public ActionResult Index()
        {
            // Fills ViewBag with page data and builds the view model with the profile list and the
            // person and group lists for the selection controls.
            ViewBag.PageName = "Lohnexportprofil";
            ViewBag.Name = DbHelper.GetCurrentPersonName(timecardDB);
            // The webclient from the session is what the three permission flags below are read
            // from, so the session must already hold a Webclient object when this action runs.
            Webclient webclient = Session["Webclient"] as Webclient;

            // Any() lets the view know whether at least one wage export client row exists, without
            // loading the rows.
            ViewBag.WageExportClientExists = timecardDB.tblWAGEEXPORTCLIENT.Any();

            ViewBag.IsInsertAllowed = webclient.IsFunctionAllowed(Function.Report_WageExport, Operation.Insert);
            ViewBag.IsUpdateAllowed = webclient.IsFunctionAllowed(Function.Report_WageExport, Operation.Update);
            ViewBag.IsDeleteAllowed = webclient.IsFunctionAllowed(Function.Report_WageExport, Operation.Delete);

            var wageExportVM = new WageExportProfileView();

            // Only Id and Name are projected, so the query does not load the other profile
            // columns.
            wageExportVM.ProfileList = timecardDB.tblWAGEEXPORTPROFILE.
                                            Select(t => new WageExportProfile
                                            {
                                                Id = t.Id,
                                                Name = t.Name
                                            }).ToList();

            // Both helpers query the database on every call; the person list also looks up each
            // person's department as of today.
            wageExportVM.PersonList = GetPersonWageExport();
            wageExportVM.GroupList = GetGroups();

            return View(wageExportVM);
        }

        [HttpGet]
        [TcUserAuthorizationFilter(Function = Function.Report_WageExport, Operations = Operation.Read, Order = 0)]
        public ActionResult GetWageExportProfiles(DataSourceLoadOptions loadOptions)
        {
            // Loads every profile as an Id and Name pair into memory, then lets DataSourceLoader
            // apply the client's filtering, sorting and paging to that list before it is
            // serialized.
            var rt = timecardDB.tblWAGEEXPORTPROFILE.
                Select(t => new WageExportProfile
                {
                    Id = t.Id,
                    Name = t.Name
                }).ToList<WageExportProfile>();

            // The result is serialized by hand with Json.NET and returned as application/json
            // content rather than through the MVC Json helper.
            var res = JsonConvert.SerializeObject(DataSourceLoader.Load<WageExportProfile>(rt, loadOptions));

            return Content(res, "application/json");
        }

        [HttpGet]
        [TcUserAuthorizationFilter(Function = Function.Report_WageExport, Operations = Operation.Read, Order = 0)]
        public ActionResult GetWageExportParameters(int Id, DataSourceLoadOptions loadOptions)
        {
            // Builds one view entry per parameter row of profile Id, newest first, because the
            // rows are ordered by descending Id.
            var pagPersonenLst = new List<WageExportParameterView>();
            // AsNoTracking is used because the rows are only read and mapped, never saved in this
            // action.
            var profParameterLst = timecardDB.tblWAGEEXPORTPARAMETER
                                            .AsNoTracking()         // Change Tracking ausschalten
                                            .Where(t => t.refWageExportProfile == Id)
                                            .OrderByDescending(w => w.Id).ToList();
            WageExportParameterView parameterView = null;

            if (profParameterLst != null)
            {
                foreach (var tblProfileParam in profParameterLst)
                {
                    int exportTyp = -1;

                    // Selecting the foreign key and taking FirstOrDefault gives 0 when the
                    // parameter has no link row, so a value above 0 below means a link exists;
                    // only the first link of each kind is looked at.
                    var absenceListe = tblProfileParam.ltblWAGEEXPORT_ABSENCE.Select(w => w.refAbsence).FirstOrDefault();
                    var calcListe = tblProfileParam.ltblWAGEEXPORT_CALCULATION.Select(w => w.refCalculation).FirstOrDefault();

                    var tblExportId = 0;

                    // The absence link is tested first, so it wins when both kinds exist. Example:
                    // absence link 7 and no calculation link gives ExportAccountTyp 1 and
                    // AccountId 7; calculation link 4 alone gives 0 and 4; no link at all leaves
                    // -1 and 0.
                    if (absenceListe > 0)
                    {
                        exportTyp = 1;
                        tblExportId = absenceListe;
                    }
                    else if (calcListe > 0)
                    {
                        exportTyp = 0;
                        tblExportId = calcListe;
                    }

                    // ToChange, ToDelete and ToCreate start as false because these entries mirror
                    // the stored rows; the client sets the flags that UpdateWageExportProfile
                    // later reads.
                    parameterView = new WageExportParameterView
                    {
                        Id = tblProfileParam.Id,
                        ExportAccountTyp = exportTyp,
                        AccountId = tblExportId,
                        ExportTyp = tblProfileParam.WageExportType,
                        ExportTimeTyp = tblProfileParam.WageExportTimeType,
                        Lohnartnummer = tblProfileParam.Lohnartnummer,
                        Ausfallschluessel = tblProfileParam.Ausfallschluessel,
                        Bearbeitungsschluessel = tblProfileParam.Bearbeitungsschluessel,
                        Kostenstelle = tblProfileParam.Kostenstelle,
                        InvertExportValue = tblProfileParam.InvertExportValues,
                        ExportLastMonth = tblProfileParam.ExportLastMonth,
                        ToChange = false,
                        ToDelete = false,
                        ToCreate = false,
                        Description = tblProfileParam.Description,
                        OnlyForTestReport = tblProfileParam.OnlyForTestReport,
                        TestReportSortID = tblProfileParam.TestReportFieldID
                    };

                    pagPersonenLst.Add(parameterView);
                }
            }

            // DataSourceLoader applies the request's load options in memory to the list built
            // above.
            var res = JsonConvert.SerializeObject(DataSourceLoader.Load<WageExportParameterView>(pagPersonenLst, loadOptions));

            return Content(res, "application/json");
        }

        [HttpGet]
        [TcUserAuthorizationFilter(Function = Function.Report_WageExport, Operations = Operation.Read, Order = 0)]
        public ActionResult GetAccountData(DataSourceLoadOptions loadOptions)
        {
            // Returns a list of exactly two lists: at index 0 all absences, at index 1 all
            // calculations, each entry reduced to id and Name.
            var lstOfAccounts = new List<List<WageExportAccount>>();

            var firstAccounts = timecardDB.tblABSENCE.
                                    Select(absence => new WageExportAccount
                                    {
                                        id = absence.Id,
                                        Name = absence.Name
                                    }).ToList<WageExportAccount>();

            var secondAccounts = timecardDB.tblCALCULATION.
                                    Select(calc => new WageExportAccount
                                    {
                                        id = calc.Id,
                                        Name = calc.Name
                                    }).ToList<WageExportAccount>();

            // The adding order fixes the indexes the client sees, absences first and calculations
            // second.
            lstOfAccounts.Add(firstAccounts);
            lstOfAccounts.Add(secondAccounts);

            // The load options act on the outer list of two lists, not on the account entries
            // inside them.
            var res = JsonConvert.SerializeObject(DataSourceLoader.Load<List<WageExportAccount>>(lstOfAccounts, loadOptions));

            return Content(res, "application/json");
        }

        [HttpGet]
        [TcUserAuthorizationFilter(Function = Function.Report_WageExport, Operations = Operation.Read, Order = 0)]
        public ActionResult GetWageExportProfileDetails(int Id)
        {
            // These defaults are what the client receives for Id 0 or for a profile that cannot be
            // found: Id 0, empty name and description, client 0, format 0 and no alternative
            // personal number.
            var wageExportProfile = new WageExportProfile
            {
                Id = 0,
                Name = string.Empty,
            };

            var wageExportProfileDetails = new WageExportProfileDetailsView
            {
                Id = wageExportProfile.Id,
                Name = wageExportProfile.Name,
                Description = "",
                MandantId = 0,
                ExportFormat = 0,
                AlternativePersonalNo = false
            };

            // Id 0 skips all lookups and returns the defaults above unchanged.
            if (Id != 0)
            {
                // Id -1 stands for the complete wage export and picks the first profile the query
                // returns, provided any profile exists; with no profiles at all, -1 goes to the
                // else branch, finds no row and ends with the default response.
                try
                {
                    // Kompletter Lohn
                    if ((Id == -1) && (timecardDB.tblWAGEEXPORTPROFILE.Any()))
                    {
                        wageExportProfile = timecardDB.tblWAGEEXPORTPROFILE
                                    .AsNoTracking() // Change Tracking ausschalten
                                    .Select(t => new WageExportProfile
                                    {
                                        Id = t.Id,
                                        Name = t.Name
                                    }).FirstOrDefault();
                        // Id is replaced by the found profile's real key so that the details,
                        // person and group queries below use it instead of -1.
                        Id = wageExportProfile.Id;
                    }
                    else
                    {
                        wageExportProfile = timecardDB.tblWAGEEXPORTPROFILE
                                .AsNoTracking() // Change Tracking ausschalten
                                .Where(t => t.Id == Id).
                                Select(t => new WageExportProfile
                                            {
                                                Id = t.Id,
                                                Name = t.Name
                                            }).FirstOrDefault();
                    }
                }
                catch (Exception e)
                {
                    // The error is logged together with the requested Id; wageExportProfile then
                    // keeps the default object with Id 0 rather than becoming null, so execution
                    // continues past the null check.
                    log.Fatal(JsonConvert.SerializeObject("Es wurde kein Lohnprofil mit dieser Id gefunden: " + Id + "  Fehler:" + (e==null?null:e.ToString())));
                }

                // A null result means no profile has the requested Id, and the defaults built
                // above are returned.
                if (wageExportProfile == null)
                {
                    return Content(JsonConvert.SerializeObject(wageExportProfileDetails), "application/json");
                }

                // Id and Name are taken from the profile found above, the other columns come from
                // the same row queried again.
                wageExportProfileDetails = timecardDB.tblWAGEEXPORTPROFILE
                                .AsNoTracking() // Change Tracking ausschalten
                                .Where(t => t.Id == Id).
                                Select(t => new WageExportProfileDetailsView
                                            {
                                                Id = wageExportProfile.Id,
                                                Name = wageExportProfile.Name,
                                                Description = t.Description,
                                                MandantId = t.refWageExportClient,
                                                ExportFormat = t.eExportFormat,
                                                AlternativePersonalNo = t.AlternativePersonalNo
                                            }).FirstOrDefault();

                // The >= 0 condition also excludes link rows whose refPerson is null, since an SQL
                // comparison with null is never true, so only person links of this profile are
                // collected.
                var personIDsList = timecardDB.ltblWAGEEXPORT_PERSON_GROUP.AsNoTracking().Where(p => p.refPerson >= 0 && p.refWageExportProfile == Id).Select(r => r.refPerson).ToList<int?>();

                // Liste der Person IDs nachfiltern, damit nur die verwendet werden, die auch die Authorisierung
                // für Lohnexport haben
                List<int?> PIds = new List<int?>();
                // Each linked person is loaded separately and kept only when the first employee
                // record has UseWageLicence set; persons with no employee record are dropped here.
                foreach (int pp in personIDsList)
                {
                    int pId = (int)pp;
                    tblPERSON person = timecardDB.tblPERSON.Find(pId);  // Find hier ok, nur eine Person
                    if (person.tblEMPLOYEE.Any())
                    {
                        tblEMPLOYEE employee = person.tblEMPLOYEE.FirstOrDefault();
                        if (employee.UseWageLicence)
                        {
                            PIds.Add(new int?(person.Id));
                        }
                    }
                }
                // Person IDs are returned as a nullable int array, the same type
                // UpdateWageExportProfile receives and compares against its link rows.
                wageExportProfileDetails.PersonIDs = PIds.ToArray();

                // Group links are read the same way as person links, by the refGroup column of
                // this profile, but without the employee check.
                wageExportProfileDetails.GroupIDs = timecardDB.ltblWAGEEXPORT_PERSON_GROUP.AsNoTracking().Where(p => p.refGroup >= 0 && p.refWageExportProfile == Id).Select(r => r.refGroup).ToArray<int?>();
            }

            WageExportProfileDetailsView rt = wageExportProfileDetails;

            var res = JsonConvert.SerializeObject(rt);

            return Content(res, "application/json");
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [TcUserAuthorizationFilter(Function = Function.Report_WageExport, Operations = Operation.Delete, Order = 0)]
        public ActionResult Delete(int Id)
        {
            // The result starts out as the success message with code 0; it is passed to
            // DbHelper.SaveChanges together with the delete error text.
            var errorResult = new ErrorResultView()
            {
                Code = 0,
                Text = "Das ausgewählte individuelle Feld wurde gelöscht."
            };

            // Find loads the profile by key and marking its entry Deleted removes it on the next
            // SaveChanges.
            var wageProfile = timecardDB.tblWAGEEXPORTPROFILE.Find(Id);
            timecardDB.Entry(wageProfile).State = EntityState.Deleted;

            DbHelper.SaveChanges(timecardDB, errorResult, "Fehler beim Löschen des Lohnprofils");

            // After the delete the response carries the Id of whichever profile the query returns
            // first, or -1 when none is left, which is the same value GetWageExportProfileDetails
            // treats as "take the first profile".
            errorResult.Id = timecardDB.tblWAGEEXPORTPROFILE.Any() ? timecardDB.tblWAGEEXPORTPROFILE.First().Id : -1;

            var res = JsonConvert.SerializeObject(errorResult);
            return Content(res, "application/json");
        }

        [HttpPost]
        [TcUserAuthorizationFilter(Function = Function.Report_WageExport, Operations = Operation.Insert | Operation.Update, Order = 0)]
        public ActionResult UpdateWageExportProfile(WageExportProfileDetailsView WageExportProfileDetails)
        {
            // Inserts or updates the profile, syncs its person and group links and its parameter
            // rows, then saves everything in one SaveChanges call; validation failures return
            // early and write nothing.
            var errorResult = new ErrorResultView()
            {
                Code = 0,
                Text = "Das ausgewählte Lohnexportprofil wurde geändert.",
                Id = WageExportProfileDetails.Id
            };

            // A null or empty name returns code 11 before any database access.
            if (WageExportProfileDetails.Name == null || WageExportProfileDetails.Name.Length == 0)
            {
                errorResult.Code = 11;
                errorResult.Text = "Die Bezeichnung des Lohnexportes fehlt.";
                var res = JsonConvert.SerializeObject(errorResult);
                return Content(res, "application/json");
            }

            // A name longer than 50 characters returns code 12; for example a 51 character name
            // fails here while exactly 50 passes.
            if (WageExportProfileDetails.Name.Length > 50)
            {
                errorResult.Code = 12;
                errorResult.Text = "Die Bezeichnung des Lohnexports darf maximal 50 Zeichen lang sein.";
                var res = JsonConvert.SerializeObject(errorResult);
                return Content(res, "application/json");
           }

            // When Find returns null for the posted Id the profile is treated as new and added
            // below; otherwise the tracked row is updated in place.
            var profileDB = timecardDB.tblWAGEEXPORTPROFILE.Find(WageExportProfileDetails.Id);
            if (profileDB == null)
            {
                profileDB = new tblWAGEEXPORTPROFILE
                {
                    Name = WageExportProfileDetails.Name,
                    Description = WageExportProfileDetails.Description,
                    refWageExportClient = WageExportProfileDetails.MandantId,
                    eExportFormat = WageExportProfileDetails.ExportFormat,
                    AlternativePersonalNo = WageExportProfileDetails.AlternativePersonalNo
                };
                timecardDB.tblWAGEEXPORTPROFILE.Add(profileDB);
            }
            else
            {
                // Only the five header fields are copied; the Id of an existing profile is never
                // changed.
                profileDB.Name = WageExportProfileDetails.Name;
                profileDB.Description = WageExportProfileDetails.Description;
                profileDB.refWageExportClient = WageExportProfileDetails.MandantId;
                profileDB.eExportFormat = WageExportProfileDetails.ExportFormat;
                profileDB.AlternativePersonalNo = WageExportProfileDetails.AlternativePersonalNo;
            }


            // Personen Nummern in TABLE schreiben

            // neue Einträge schreiben
            if (WageExportProfileDetails.GroupIDs != null)
            {
                // A group link is only added when the profile has no link to that group yet, so
                // posting the same group again does not create a second row.
                foreach (int gId in WageExportProfileDetails.GroupIDs)
                {
                    // The check runs against the profile's navigation collection, which also holds
                    // links added earlier in this loop, so a group repeated in GroupIDs is added
                    // only once.
                    if (!profileDB.ltblWAGEEXPORT_PERSON_GROUP.Where(s => s.refGroup == gId).Select(p => p.Id).Any())
                    {
                        var tmpPerson = new ltblWAGEEXPORT_PERSON_GROUP
                        {
                            refGroup = gId
                        };

                        profileDB.ltblWAGEEXPORT_PERSON_GROUP.Add(tmpPerson);
                    }
                }
            }

            if (WageExportProfileDetails.PersonIDs != null)
            {
                // Person links go through the same existence check but are added to the context
                // set with the profile's current key instead of to the profile's collection.
                foreach (int pId in WageExportProfileDetails.PersonIDs)
                {
                    if (!profileDB.ltblWAGEEXPORT_PERSON_GROUP.Where(s => s.refPerson == pId).Select(p => p.Id).Any())
                    {
                        var tmpPerson = new ltblWAGEEXPORT_PERSON_GROUP
                        {
                            refPerson = pId,
                            refWageExportProfile = profileDB.Id
                        };
                        timecardDB.ltblWAGEEXPORT_PERSON_GROUP.Add(tmpPerson);
                    }
                }
            }

            // nicht mehr benoetigte loeschen
            ltblWAGEEXPORT_PERSON_GROUP pPerson = null;
            // Walks the collection from the end so the remaining indexes stay valid if marking an
            // entry Deleted takes it out of the collection.
            for (int index = profileDB.ltblWAGEEXPORT_PERSON_GROUP.Count - 1; index >= 0; index--)
            {
                pPerson = profileDB.ltblWAGEEXPORT_PERSON_GROUP.ElementAt(index);
                int ownsIndex = -1;
                int ownsIndexPerson = -1;
                if (WageExportProfileDetails.PersonIDs != null)
                {
                    // Array.IndexOf returns -1 when the link's person is not in the posted array,
                    // and that is also the value kept when the array is null.
                    ownsIndexPerson = Array.IndexOf(WageExportProfileDetails.PersonIDs, pPerson.refPerson);
                }
                if (WageExportProfileDetails.GroupIDs != null)
                {
                    ownsIndex = Array.IndexOf(WageExportProfileDetails.GroupIDs, pPerson.refGroup);
                }

                // A link is removed only when neither its person nor its group is in the posted
                // arrays. Example: PersonIDs {3, 5}, GroupIDs null, a link with refPerson 4 gives
                // -1 for both and is deleted; with both arrays null every link of the profile is
                // deleted.
                if ((ownsIndex <= -1) && (ownsIndexPerson <= -1))
                {
                    timecardDB.Entry(pPerson).State = EntityState.Deleted;
                }
            }

            // Profilparameter Inhalt
            tblWAGEEXPORTPARAMETER profileParameter = null;

            // The two Id lists let the code find parameters that exist in the database but are
            // missing from the posted list.
            List<int> profParameterInDBIds = new List<int>();
            List<int> profParameterInVmIds = new List<int>();

            if ((profileDB.tblWAGEEXPORTPARAMETER != null) && (profileDB.tblWAGEEXPORTPARAMETER.Any()))
            {
                profParameterInDBIds = profileDB.tblWAGEEXPORTPARAMETER.Select(t => t.Id).ToList();
            }

            if ((WageExportProfileDetails.WageParameterList != null) && (WageExportProfileDetails.WageParameterList.Any()))
            {
                profParameterInVmIds = WageExportProfileDetails.WageParameterList.Select(t => t.Id).ToList();
            }

            // jetzt Id für die einzelnen Profile prüfen auf to_change, to_delete und to_create:
            foreach (var paramInDB in profParameterInDBIds)
            {
                // Any stored parameter of this profile whose Id the client did not send back is
                // marked for deletion; the existing comment notes that its absence and calculation
                // links must go as well.
                if (!profParameterInVmIds.Contains(paramInDB))
                {
                    // Zu löschendes Profil
                    profileParameter = profileDB.tblWAGEEXPORTPARAMETER.Where(t => t.Id == paramInDB).FirstOrDefault(); // firstOrDefault ok, kann null sein!
                    if (profileParameter != null)
                    {
                        timecardDB.Entry(profileParameter).State = EntityState.Deleted;     // ltblWAGEEXPORT_ABSENCE und ltblWAGEEXPORT_CALCULATION müssen auch gelöscht werden!!
                    }
                }
            }

            // Änderung prüfen

            if (WageExportProfileDetails.WageParameterList != null)
            {
                // Each posted parameter falls into one case: an existing row with ToChange is
                // updated, a missing row with ToCreate is inserted, and every other combination is
                // left untouched.
                foreach (var parameterView in WageExportProfileDetails.WageParameterList)
                {
                    // The lookup searches all parameter rows by Id, not only those of this
                    // profile, and a null result is expected for entries that do not exist yet.
                    profileParameter = timecardDB.tblWAGEEXPORTPARAMETER.Where(t => t.Id == parameterView.Id).FirstOrDefault(); // firstOrDefault ok, kann null sein!

                    if ((profileParameter != null) && (parameterView.ToChange == true))
                    {
                        // Geändertes Profil
                        profileParameter.Lohnartnummer = parameterView.Lohnartnummer;
                        profileParameter.Bearbeitungsschluessel = parameterView.Bearbeitungsschluessel;
                        profileParameter.Kostenstelle = parameterView.Kostenstelle;
                        profileParameter.Ausfallschluessel = parameterView.Ausfallschluessel;
                        profileParameter.WageExportType = parameterView.ExportTyp;
                        profileParameter.WageExportTimeType = parameterView.ExportTimeTyp;
                        profileParameter.ExportLastMonth = parameterView.ExportLastMonth;
                        profileParameter.InvertExportValues = parameterView.InvertExportValue;
                        profileParameter.TestReportFieldID = parameterView.TestReportSortID;
                        profileParameter.OnlyForTestReport = parameterView.OnlyForTestReport;
                        profileParameter.Description = parameterView.Description;
                        // Every parameter that is saved through this path is marked active,
                        // whatever its earlier state.
                        profileParameter.WageExportActive = true;

                        // jetzt noch prüfen ob es ein Abwesenheits oder Berechnungsauftrag ist:
                        // geändert von Berechnung auf Abwesenheit, löschen von Berechnung und neuem Eintrag in Abwesenheitsliste
                        // geändert von Abwesenheiten auf Berechnungen, umgekehrter Weg!
                        ltblWAGEEXPORT_ABSENCE tblWageAbsence = profileParameter.ltblWAGEEXPORT_ABSENCE.FirstOrDefault();            // firstOrDefault ok, kann null sein!
                        ltblWAGEEXPORT_CALCULATION tblWageCalculation = profileParameter.ltblWAGEEXPORT_CALCULATION.FirstOrDefault(); // firstOrDefault ok, kann null sein!

                        // Account type 1 links the parameter to an absence, type 0 to a
                        // calculation; any other value, such as -1 from a parameter without a
                        // link, leaves the link rows unchanged.
                        if (parameterView.ExportAccountTyp == 1)   // Abwesenheiten
                        {
                            // An existing absence link pointing at a different absence is deleted
                            // and, when AccountId is above 0, replaced by a new link; if it
                            // already points at AccountId nothing changes.
                            if ((tblWageAbsence != null) && (tblWageAbsence.refAbsence != parameterView.AccountId))
                            {
                                // geänderte Abwesenheitsliste, löschen und gleichzeitig neu eintragen:
                                timecardDB.Entry(tblWageAbsence).State = EntityState.Deleted;
                                if (parameterView.AccountId > 0)
                                {
                                    ltblWAGEEXPORT_ABSENCE tmpTblAbsence = new ltblWAGEEXPORT_ABSENCE
                                    {
                                        refAbsence = parameterView.AccountId,
                                        refWageExportParameter = profileDB.Id
                                    };
                                    profileParameter.ltblWAGEEXPORT_ABSENCE.Add(tmpTblAbsence);
                                }
                            }
                            else if ((parameterView.ExportAccountTyp == 1) && tblWageAbsence == null) // von Berechnungen auf Abwesenheiten
                            {
                                // With no absence link yet, a new one is added and the old
                                // calculation link removed, but only when AccountId is above 0;
                                // with AccountId 0 both the missing absence and any calculation
                                // link stay as they are.
                                if (parameterView.AccountId > 0)
                                {
                                    ltblWAGEEXPORT_ABSENCE tmpTblAbsence = new ltblWAGEEXPORT_ABSENCE
                                    {
                                        refAbsence = parameterView.AccountId,
                                        refWageExportParameter = parameterView.Id
                                    };
                                    profileParameter.ltblWAGEEXPORT_ABSENCE.Add(tmpTblAbsence);
                                    if (tblWageCalculation != null)
                                    {
                                        // alte Berechnungsliste löschen
                                        timecardDB.Entry(tblWageCalculation).State = EntityState.Deleted;
                                    }
                                }
                            }
                        }
                        else if (parameterView.ExportAccountTyp == 0)  // Berechnungen
                        {
                            // Mirrors the absence branch for calculations: a calculation link to a
                            // different account is deleted and replaced when AccountId is above 0.
                            if ((tblWageCalculation != null) && (tblWageCalculation.refCalculation != parameterView.AccountId))
                            {
                                // Liste von Berechnungen geändert, löschen und gleichzeitig neu eintragen:
                                timecardDB.Entry(tblWageCalculation).State = EntityState.Deleted;
                                if (parameterView.AccountId > 0)
                                {
                                    ltblWAGEEXPORT_CALCULATION tmpTblCalculation = new ltblWAGEEXPORT_CALCULATION
                                    {
                                        refCalculation = parameterView.AccountId,
                                        refWageExportParameter = profileDB.Id
                                    };
                                    profileParameter.ltblWAGEEXPORT_CALCULATION.Add(tmpTblCalculation);
                                }
                            }
                            else if (tblWageCalculation == null) // von Abwesenheiten auf Berechnung!
                            {
                                // With no calculation link yet, a new one is added and any absence
                                // link removed, again only when AccountId is above 0.
                                if (parameterView.AccountId > 0)
                                {
                                    ltblWAGEEXPORT_CALCULATION tmpTblCalculation = new ltblWAGEEXPORT_CALCULATION
                                    {
                                        refCalculation = parameterView.AccountId,
                                        refWageExportParameter = parameterView.Id
                                    };
                                    profileParameter.ltblWAGEEXPORT_CALCULATION.Add(tmpTblCalculation);
                                    if (tblWageAbsence != null)
                                    {
                                        // alte Abwesenheitsliste löschen
                                        timecardDB.Entry(tblWageAbsence).State = EntityState.Deleted;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Neues Profil
                        if ((profileParameter == null) && (parameterView.ToCreate == true))
                        {
                            // The new parameter is attached through the profile's collection, so
                            // it is inserted together with a new profile in the same save; it gets
                            // WageExportActive true like updated rows.
                            profileParameter = new tblWAGEEXPORTPARAMETER
                            {
                                Ausfallschluessel = parameterView.Ausfallschluessel,
                                Lohnartnummer = parameterView.Lohnartnummer,
                                Bearbeitungsschluessel = parameterView.Bearbeitungsschluessel,
                                Kostenstelle = parameterView.Kostenstelle,
                                WageExportType = parameterView.ExportTyp,
                                WageExportTimeType = parameterView.ExportTimeTyp,
                                InvertExportValues = parameterView.InvertExportValue,
                                ExportLastMonth = parameterView.ExportLastMonth,
                                TestReportFieldID = parameterView.TestReportSortID,
                                OnlyForTestReport = parameterView.OnlyForTestReport,
                                Description = parameterView.Description,
                                WageExportActive = true
                                // Keine Lohnliste und Lohnexportprofileliste!
                            };
                            profileDB.tblWAGEEXPORTPARAMETER.Add(profileParameter);

                            // At most one account link is created, chosen by ExportAccountTyp, and
                            // none when AccountId is 0 or below.
                            if ((parameterView.ExportAccountTyp == 1) && (parameterView.AccountId > 0))   // Abwesenheiten
                            {
                                ltblWAGEEXPORT_ABSENCE tmpTblAbsence = new ltblWAGEEXPORT_ABSENCE
                                {
                                    refAbsence = parameterView.AccountId
                                };
                                profileParameter.ltblWAGEEXPORT_ABSENCE.Add(tmpTblAbsence);
                            }

                            if ((parameterView.ExportAccountTyp == 0) && (parameterView.AccountId > 0))   // Berechnungen
                            {
                                ltblWAGEEXPORT_CALCULATION tmpTblCalc = new ltblWAGEEXPORT_CALCULATION
                                {
                                    refCalculation = parameterView.AccountId
                                };
                                profileParameter.ltblWAGEEXPORT_CALCULATION.Add(tmpTblCalc);
                            }
                        }
                    }
                }
            }

            // All changes of this action, header, links and parameters, are written here in one
            // call; the error result object and message are handed to DbHelper.SaveChanges.
            DbHelper.SaveChanges(timecardDB, errorResult, "Fehler beim Einfügen oder Ändern des Lohnexportprofils");

            // profileDB.Id is read after saving so that a newly inserted profile reports the key
            // it got from the save instead of the posted Id.
            errorResult.Id = profileDB.Id;
            var response = JsonConvert.SerializeObject(errorResult);
            return Content(response, "application/json");
        }

        [TcUserAuthorizationFilter(Function = Function.Report_WageExport, Operations = Operation.Read, Order = 0)]
        private List<PersonReportView> GetPersonWageExport()
        {
            // Builds the person selection list for the Index view from every person row, one
            // iteration and one department lookup per person.
            List<PersonReportView> lstPersons = new List<PersonReportView>();

            foreach (tblPERSON p in timecardDB.tblPERSON)
            {
                // A person is listed when there is no employee record at all or when the first
                // employee record has UseWageLicence set; this differs from
                // GetWageExportProfileDetails, which drops persons without an employee record.
                if (!p.tblEMPLOYEE.Any() || p.tblEMPLOYEE.FirstOrDefault().UseWageLicence)
                {
                    string dep;
                    // The department is looked up for today's date and returned through the out
                    // parameter.
                    DbHelper.GetDepartment(timecardDB, p.Id, DateTime.Today, out dep);
                    bool permission = false;
                    // Number falls back to 0 when PersonalNo is null, the name is formatted as
                    // "Firstname, Surname", and ReportPermission is always false here.
                    var personL = new PersonReportView
                    {
                        Id = p.Id,
                        Number = p.PersonalNo.GetValueOrDefault(),
                        Name = p.Firstname + ", " + p.Surname,
                        Department = dep,
                        ReportPermission = permission
                    };
                    lstPersons.Add(personL);
                }
            }

            return lstPersons;
        }

        private List<GroupView> GetGroups()
        {
            // Returns the groups whose Generated flag is not true, sorted by name and reduced to
            // Id and Name.
            var lstGroups = timecardDB.tblGROUP.Where(t => t.Generated != true)
                                        .OrderBy(t => t.Name)
                                        .Select(g => new GroupView
                                            {
                                                Id = g.Id,
                                                Name = g.Name
                                            }).ToList();

            return lstGroups;
        }
    }
}
