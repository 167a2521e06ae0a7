/*
 * MVC controller for the staging table of offline terminal bookings (tblSHADOW_BOOKING). Rows get
 * in through uploaded files (MultiSelectionUpload via ReadFilesToDatabase), single legacy lines or
 * Terminal3 JSON bookings. They can be listed, deleted or assigned to a person, and
 * ImportBookingUtil.ImportShadowBookings moves them on. Every action works on the inherited
 * timecardDB context. Most actions catch exceptions and return the error as response content
 * instead of an error status, so clients must read the body to detect failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Newtonsoft.Json;
using DevExtreme.AspNet.Data;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.Helpers;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Models;
using Brabenia.TimeCard.WebServer.Filter;
using Brabenia.TimeCard.WebServer.Security;
using DevExtreme.AspNet.Mvc;
using DevExpress.Web;
using TcCore.import;
using Brabenia.TimeCard.Core.Terminal.Terminal3;
using TcCore.terminal;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    /// <summary>
    /// The class-level attribute applies to every action, including those without a
    /// TcUserAuthorizationFilter such as UploadedFilesContainer and MultiFileSelection.
    /// </summary>
    [BrabeniaAuthorize]
    public class TerminalImportController : TcDbController
    {

        [TcUserAuthorizationFilter(Function = Function.TERMINAL_OFFLINEIMPORT, Operations = Operation.READ)]
        public ContentResult LoadShadowBookings(DataSourceLoadOptions loadOptions)
        {
            // The 500 newest rows by Id are chosen before DataSourceLoader applies the grid's
            // filter, sort and paging. With 800 staged rows, a grid filter only searches the top
            // 500.
            return Content(JsonConvert.SerializeObject(DataSourceLoader.Load(timecardDB.viewSHADOW_BOOKING_VIEW.OrderByDescending(t => t.Id).Take(500), loadOptions)));
        }


        [HttpDelete]
        [TcUserAuthorizationFilter(Function = Function.TERMINAL_OFFLINEIMPORT, Operations = Operation.DELETE)]
        public void DeleteShadowBookings(int key)
        {
            // SingleOrDefault throws if more than one row has this Id; an unknown key returns
            // without changes.
            var booking = timecardDB.tblSHADOW_BOOKING.SingleOrDefault(x => key == x.Id);
            if (booking == null)
            {
                return;
            }
            timecardDB.tblSHADOW_BOOKING.Remove(booking);
            // Direct edits in this controller all persist through SaveChangesWithoutNotify;
            // imports go through ImportBookingUtil.
            timecardDB.SaveChangesWithoutNotify();
        }

        [HttpPost]
        [TcUserAuthorizationFilter(Function = Function.TERMINAL_OFFLINEIMPORT, Operations = Operation.DELETE)]
        public void DeleteAllSelectedShadowBookings(List<int> ids)
        {
            try
            {
                // Ids with no matching row are skipped, and all found rows are removed in one
                // save.
                var idList = timecardDB.tblSHADOW_BOOKING.Where(x => ids.Contains(x.Id)).OrderBy(x => x.Id).ToList();
                timecardDB.tblSHADOW_BOOKING.RemoveRange(idList);
                timecardDB.SaveChangesWithoutNotify();
            }
            catch (Exception ex)
            {
                // The action is void, so a failure only reaches the log and the client still gets
                // a normal response.
                log.Fatal("Error deleting shadowbookings: " + JsonConvert.SerializeObject(ex), ex);
            }
        }

        [TcUserAuthorizationFilter(Function = Function.TERMINAL_OFFLINEIMPORT, Operations = Operation.READ)]
        public ActionResult Index()
        {
            ViewBag.PageName = "Buchungsdaten importieren (Datei einlesen)";
            ViewBag.Name = DbHelper.GetCurrentPersonName(timecardDB);
            return View("TerminalImport");
        }

        [TcUserAuthorizationFilter(Function = Function.TERMINAL_OFFLINEIMPORT, Operations = Operation.READ)]
        public ActionResult ShadowBookingsList()
        {
            ViewBag.PageName = "Buchungsdaten importieren (Daten einfügen)";
            ViewBag.Name = DbHelper.GetCurrentPersonName(timecardDB);
            return View("ShadowBookingsList");
        }

        //Routing erledigt Controller + Aktion
        public ActionResult SelectTerminalImport()
        {
            // Index is called as a plain method, so its authorization filter is not evaluated
            // again for this action.
            return Index();
        }
        
        public ActionResult UploadedFilesContainer(bool useExtendedPopup)
        {
            // The flag reaches the partial view only through ViewData.
            ViewData["UseExtendedPopup"] = useExtendedPopup;
            return PartialView("UploadedFilesContainer");
        }

        public ActionResult MultiFileSelection()
        {
            return View("MultiSelectUpload");
        }

        [HttpGet]
        [TcUserAuthorizationFilter(Function = Function.TERMINAL_OFFLINEIMPORT, Operations = Operation.WRITE)]

        public ActionResult GetPersonList()
        {
            var resultSet = new List<PersonView>();
            try
            {
                // Only non-deleted persons whose first employee record has UseEmployeeLicense set
                // are listed. AsEnumerable moves the projection into memory, so a null PersonalNo
                // becomes 0 and "0" there.
                resultSet.AddRange(
                    timecardDB.tblPERSON.Where(p => (!p.Deleted && p.tblEMPLOYEE.FirstOrDefault() != null && p.tblEMPLOYEE.FirstOrDefault().UseEmployeeLicense)
                    ).AsEnumerable().Select(p => new PersonView
                    {
                        Firstname = p.Firstname,
                        Lastname = p.Surname,
                        PersonNoString = (p.PersonalNo == null ? "0" : p.PersonalNo.Value.ToString()),
                        PersonNo = (p.PersonalNo == null ? 0 : p.PersonalNo.Value),
                        Id = p.Id
                    }));
            }
            catch (Exception ex)
            {
                // Exception text comes back with status 200, so callers must tell it apart from
                // the serialized list by its content.
                return Content(ex.ToString(), "application/json");
            }
            return Content(JsonConvert.SerializeObject(resultSet), "application/json");
        }


        [HttpPost]
        [TcUserAuthorizationFilter(Function = Function.TERMINAL_OFFLINEIMPORT, Operations = Operation.WRITE)]
        public ActionResult AddPersonToBookings(List<int> ids, int refPerson)
        {
            try
            {
                // Each matching booking is loaded and changed in memory, and all of them are saved
                // in one call. refPerson is not checked against existing persons here.
                foreach (var b in timecardDB.tblSHADOW_BOOKING.Where(x => ids.Contains(x.Id)))
                {
                    b.PersonId = refPerson;
                }
                timecardDB.SaveChangesWithoutNotify();
            }
            catch (Exception ex)
            {
                return Content(ex.ToString(), "application/json");
            }
            // The requested ids are echoed as given, including ids that matched no row.
            return Content(JsonConvert.SerializeObject(ids), "application/json");
        }


        [HttpPost]
        [TcUserAuthorizationFilter(Function = Function.TERMINAL_OFFLINEIMPORT, Operations = Operation.WRITE)]
        public ActionResult Commit(List<int> ids)
        {
            List<int> result = new List < int>();
            try
            {
                // The list returned by the import is serialized unchanged; CommitAll compares its
                // count with the number of ids requested.
                result = ImportBookingUtil.ImportShadowBookings(timecardDB, ids, false);
            }
            catch (Exception ex)
            {
                return Content(JsonConvert.SerializeObject(ex), "application/json");
            }
            return Content(JsonConvert.SerializeObject(result), "application/json");
        }


        [HttpGet]
        [TcUserAuthorizationFilter(Function = Function.TERMINAL_OFFLINEIMPORT, Operations = Operation.WRITE)]
        public ActionResult Commit()
        {
            try
            {
                // Takes a snapshot of every staged Id, imports it with the flag set to true and
                // discards the returned list. The response is only OK or the serialized exception.
                List<int> x = timecardDB.tblSHADOW_BOOKING.Select(t => t.Id).ToList();

                _ = ImportBookingUtil.ImportShadowBookings(timecardDB, x, true);

            }
            catch (Exception ex)
            {
                return Content(JsonConvert.SerializeObject(ex), "application/json");
            }
            return new HttpStatusCodeResult(System.Net.HttpStatusCode.OK);
        }


        [HttpPost]
        [TcUserAuthorizationFilter(Function = Function.TERMINAL_OFFLINEIMPORT, Operations = Operation.WRITE)]
        public ActionResult CommitAll()
        {
            // Code is 0 on success, 1 when fewer rows come back than were staged, and 2 on an
            // exception; Id carries the returned count. With 10 staged and 8 returned, the result
            // is Code 1 and Id 8, with the success text unchanged.
            var result = new ErrorResultView() { Code = 0, Id = 0, Text = "Der Import war erfolgreich." };
            List<int> ids = new List<int>();
            try
            {
                ids = timecardDB.tblSHADOW_BOOKING.Select(t => t.Id).ToList();
                result.Id = ImportBookingUtil.ImportShadowBookings(timecardDB, ids, false).Count();
                if (ids.Count != result.Id)
                {
                    result.Code = 1;
                }
            }
            catch (Exception ex)
            {
                result.Code = 2;
                result.Text = "Es gab einen Fehler beim Import: " + ex.Message;
                log.Fatal("Es gab einen Fehler beim Import von offline Buchungen: " + ex.Message);
                return Content(JsonConvert.SerializeObject(result), "application/json"); ;
            }
            return Content(JsonConvert.SerializeObject(result), "application/json");
        }


        [TcUserAuthorizationFilter(Function = Function.TERMINAL_OFFLINEIMPORT, Operations = Operation.WRITE)]
        public ActionResult MultiSelectionUpload([ModelBinder(typeof(MultiFileSelectionBinder))] IEnumerable<UploadedFile> ucMultiSelection)
        {
            // The summed count is discarded, and MVC treats the null result as an empty response.
            ReadFilesToDatabase(timecardDB, ucMultiSelection);
            return null;
        }


        [HttpGet]
        [TcUserAuthorizationFilter(Function = Function.TERMINAL_OFFLINEIMPORT, Operations = Operation.WRITE)]
        public ActionResult InsertBookingIntoDatabase(string terminalname, string line)
        {
            try
            {
                // The raw line text and terminal name are passed through unparsed, with the final
                // flag set to true.
                TerminalLegacyOfflineUtils.InsertIntoShadowBookingsSelect(timecardDB, line, terminalname, true);

            }
            catch (Exception ex)
            {
                return Content(ex.ToString(), "application/json");
            }
            return new HttpStatusCodeResult(System.Net.HttpStatusCode.OK);
        }

        [HttpPost]
        [TcUserAuthorizationFilter(Function = Function.TERMINAL_OFFLINEIMPORT, Operations = Operation.WRITE)]
        public ActionResult InsertT3BookingIntoDatabase(string terminalname, string booking)
        {
            try
            {
                // booking must be a JSON TerminalDreiOfflineBooking; a malformed payload is caught
                // below and its text is returned.
                var bookingLine = JsonConvert.DeserializeObject<TerminalDreiOfflineBooking>(booking);
                TerminalDreiOfflineUtils.InsertIntoShadowBookings(timecardDB, bookingLine, terminalname, automatedImport: true);
            }
            catch (Exception ex)
            {
                return Content(ex.ToString(), "application/json");
            }
            return new HttpStatusCodeResult(System.Net.HttpStatusCode.OK);
        }

        /// <summary>
        /// Adds up the int that ImportBookingUtil returns for each file and returns 0 for an empty
        /// collection. For example, files returning 5, 0 and 2 give 7.
        /// </summary>
        public int ReadFilesToDatabase(TIMECARDEntities entities, IEnumerable<UploadedFile> ucMultiSelection)
        {
            var successfulFilesCount = 0;
            // Loop over each file uploaded in the ucMultiSelection collection
            foreach (var file in ucMultiSelection)
            {
                // Get the file's path in storage using the FileNameInStorage property
                string pathInStorage = file.FileNameInStorage;
                // Get the client-side file name 
                string clientFileName = file.FileName;

                // The client name and storage path are both passed, so the helper receives the
                // original name as well as the location of the stored content.
                var fileResult = ImportBookingUtil.ReadFilesToDatabase(entities, clientFileName, pathInStorage);

                successfulFilesCount = successfulFilesCount + fileResult;

            }
            return successfulFilesCount;
        }

    }
}
