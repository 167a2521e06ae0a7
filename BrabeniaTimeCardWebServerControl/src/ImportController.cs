/*
 * Drives a master-data import from an Excel workbook through four actions. Index and ExcelColumns
 * only prepare pages and permission flags. UploadExcelFile stores the uploaded workbook under one
 * fixed path, and GetColumns later reopens that same file, so an upload must come before the
 * columns are read. GetColumns turns the first row of the first non-empty worksheet into a list of
 * header columns, each with a proposed import type. ImportData saves the chosen header-to-type
 * pairs as personal user settings; GetColumns reads those settings back first, so earlier choices
 * are proposed on the next import.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Web;
using System.Web.Mvc;
using DevExtreme.AspNet.Data;
using DevExtreme.AspNet.Mvc;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Newtonsoft.Json;
using Brabenia.TimeCard.Core;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.WebServer.Controllers;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Filter;
using Brabenia.TimeCard.WebServer.Models;
using Brabenia.TimeCard.WebServer.Security;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    /// <summary>
    /// Zeiterfassung, Import von Stammdaten
    /// </summary>
    [BrabeniaAuthorize]
    public partial class ImportController : TcDbController
    {
        /// <summary>
        /// Öffnet die Seite Stammdatenimport
        /// </summary>
        /// <param name="import">Stammdaten importieren?</param>
        /// <returns>View</returns>
        [TcUserAuthorizationFilter(Function = Function.User_zeitimport, Operations = Operation.Read)]
        public ActionResult Index(int? import)
        {
            // The permission flags for the view come from the Webclient kept in the session, not
            // from the authorization attributes. The attributes only decide whether the action
            // runs at all.
            var webclient = Session["Webclient"] as Webclient;
            // IsBackupAllowed depends on a different function (AU_Prozesssteuerung), so it can be
            // true or false independently of the import rights checked below.
            ViewBag.IsBackupAllowed = webclient.IsFunctionAllowed(Function.AU_Prozesssteuerung, Operation.Access);
            ViewBag.PageName = "Stammdatenübersicht";
            ViewBag.Name = DbHelper.GetCurrentPersonName(timecardDB);

            // Only the exact query value 1 switches the page into import mode. A missing value, 0,
            // or any other number leaves ViewBag.Import false.
            if (import.HasValue && import.Value == 1)
                ViewBag.Import = true;
            else
                ViewBag.Import = false;
            // Import needs both Access and Change on User_zeitimport. This matches the two filters
            // on ExcelColumns, UploadExcelFile and ImportData, while Index itself only requires
            // Read.
            ViewBag.IsImportAllowed = webclient.IsFunctionAllowed(Function.User_zeitimport, Operation.Access) && webclient.IsFunctionAllowed(Function.User_zeitimport, Operation.Change);
            // IsChangeAllowed checks Change alone, so it can be true while IsImportAllowed is
            // false when Access is missing.
            ViewBag.IsChangeAllowed = webclient.IsFunctionAllowed(Function.User_zeitimport, Operation.Change);

            return View();
        }

        /// <summary>
        /// Öffnet die Seite Spaltenzuordnung für den Stammdatenimport
        /// </summary>
        /// <returns>View</returns>
        [TcUserAuthorizationFilter(Function = Function.User_zeitimport, Operations = Operation.Access)]
        [TcUserAuthorizationFilter(Function = Function.User_zeitimport, Operations = Operation.Change)]
        public ActionResult ExcelColumns()
        {
            // Both authorization filters on this action must pass, Access and Change, so read-only
            // users cannot reach the column mapping page.
            ViewBag.PageName = "Stammdaten aus Excel importieren";            
            ViewBag.Name = DbHelper.GetCurrentPersonName(timecardDB);

            return View();
        }

        /// <summary>
        /// Speichert die hochgeladene Excel Datei
        /// </summary>
        /// <param name="file">Hochgeladene Excel Datei</param>
        /// <returns>HTTP Statuscode</returns>
        [TcUserAuthorizationFilter(Function = Function.User_zeitimport, Operations = Operation.Access)]
        [TcUserAuthorizationFilter(Function = Function.User_zeitimport, Operations = Operation.Change)]
        [HttpPost]
        public ActionResult UploadExcelFile(HttpPostedFileBase file)
        {
            // Any exception inside the try block, including one thrown when no file was posted and
            // file is null, ends in the catch block and a 500 response.
            try
            {
                // An empty upload writes nothing but still falls through to the 200 OK at the end.
                // The client cannot tell an empty file from a saved one.
                if (file.ContentLength > 0)
                {
                    // The import folder sits under the configured application working directory.
                    // GetColumns builds the same path, so both settings must agree.
                    var uploadPath = Path.Combine(Webclient.App.Config.Get(Settings.paths_app_working_directory), "Import");
                    if (!Directory.Exists(uploadPath))
                    {
                        Directory.CreateDirectory(uploadPath);//Directory.CreateDirectory  is  safe  to use even when a directory already exists
                    }
                    // The file name is fixed, so all uploads go to the same import.xlsx.
                    // GetColumns always reads whatever workbook was stored at this path last,
                    // whichever user uploaded it.
                    uploadPath = Path.Combine(uploadPath, "import.xlsx");
                    // The file is saved under the .xlsx name whatever its real format was. If it
                    // is not an OpenXML workbook, the later SpreadsheetDocument.Open in GetColumns
                    // fails and returns an empty column list.
                    file.SaveAs(uploadPath);
                    // The request stream is released only after SaveAs has finished reading from
                    // it.
                    file.InputStream.Dispose();
                }
            }
            catch(Exception e)
            {
                // The exception text only goes to the debug log; the client receives a bare status
                // 500 with no message.
                log.Debug(m => m("Fehler beim Hochladen der Excel Importdatei: " + e));
                return new HttpStatusCodeResult(HttpStatusCode.InternalServerError);
            }

            return new HttpStatusCodeResult(HttpStatusCode.OK);
        }

        /// <summary>
        /// Liefert die Spalten aus der Excel-Datei mit den zugeordneten Daten
        /// </summary>
        /// <param name="loadOptions">Ladeoptionen</param>
        /// <returns>Spaltenzuordnung</returns>
        [HttpGet]
        [TcUserAuthorizationFilter(Function = Function.User_zeitimport, Operations = Operation.Read)]
        public ActionResult GetColumns(DataSourceLoadOptions loadOptions)
        {
            // The list starts empty and is returned in every case. A failure while reading
            // therefore produces an empty or partly filled grid rather than an error response.
            var columns = new List<ImportColumnsView>(); // ColumnId-ColumnName
            // The current person id scopes the lookup of stored column assignments, so each user
            // sees their own earlier mapping.
            int person_id = DbHelper.GetCurrentPersonId(timecardDB);

            // This must match the folder and name used by UploadExcelFile; otherwise the open
            // below throws and an empty list is returned.
            var excelFile = Path.Combine(Webclient.App.Config.Get(Settings.paths_app_working_directory), "Import", "import.xlsx");
            try
            {
                // The workbook is opened read-only (second argument false), so reading the headers
                // never changes the uploaded file.
                using (SpreadsheetDocument document = SpreadsheetDocument.Open(excelFile, false))
                {
                    // Text cells in an xlsx file hold an index into the shared string table rather
                    // than the text itself. A workbook without a shared string part throws here,
                    // and the catch returns an empty list.
                    SharedStringTable sst = document.WorkbookPart.SharedStringTablePart.SharedStringTable;
                    // Worksheets are visited in the order the package lists them. The return
                    // inside the loop means only the first sheet data with rows is ever used.
                    foreach (WorksheetPart worksheet in document.WorkbookPart.WorksheetParts)
                    {
                        foreach (SheetData sd in worksheet.Worksheet.Elements<SheetData>())
                        {
                            if (sd.HasChildren)
                            {
                                // Only the first row is treated as the header row; data rows are
                                // not read by this action.
                                var row = sd.Elements<Row>().FirstOrDefault();
                                if (row != null)
                                {
                                    // i counts only the cells that are added, so Id is the
                                    // position among text headers, not the Excel column. With a
                                    // text header in A, a number in B and text in C, A gets Id 0
                                    // and C gets Id 1.
                                    int i = 0;
                                    foreach (Cell c in row.Elements<Cell>())
                                    {
                                        StringValue column = c.CellReference;
                                        // Cells that are not shared strings, such as numbers,
                                        // dates, inline strings or formulas, are skipped and never
                                        // appear in the column list.
                                        if (c.DataType != null && c.DataType == CellValues.SharedString)
                                        {
                                            // For a shared-string cell, InnerText is the table
                                            // index. For example, "3" selects the fourth
                                            // SharedStringItem; ElementAt walks the table from its
                                            // start on every cell.
                                            int ssid = Convert.ToInt32(c.InnerText);
                                            string name = sst.Elements<SharedStringItem>().ElementAt(ssid).InnerText;
                                            // ColumnType 0 means no assignment. ImportData ignores
                                            // columns with type 0, and the switch below leaves
                                            // unknown headers at 0.
                                            ImportColumnsView column1 = new ImportColumnsView { Id = i, ExcelColumn = GetExcelColumn(column), Name = name, ColumnType = 0 };

                                            //Auslesen der Spaltenzuordnung -> Persönliche Einstellung
                                            var setting = timecardDB.tblUSERSETTINGS.Where(t => t.refPerson == person_id && t.Key.StartsWith("ImportColumn.") && t.StringValue == name).FirstOrDefault();
                                            // Stored settings are matched by header text
                                            // (StringValue), not by key. If several keys of this
                                            // person carry the same header text, the first row
                                            // returned wins. IntValue is read with .Value, which
                                            // ImportData always fills when it writes a setting.
                                            if (setting != null)
                                                column1.ColumnType = setting.IntValue.Value;
                                            else
                                            {
                                                // Used only when the user has no stored assignment
                                                // for this header. The match is on the exact header
                                                // text, case and umlauts included; "Vorname" gets
                                                // Person_Vorname, while "vorname" or "Vorname "
                                                // keeps type 0.
                                                switch (name)
                                                {   // Standardzuordnungen
                                                    // The validity date of a change is mapped outside
                                                    // the master-data region but works the same way as
                                                    // every other case.
                                                    case "Änderung gültig ab":
                                                        column1.ColumnType = (int)ImportColumn.Person_GültigAb;
                                                        break;
                                                    #region Stammdaten

                                                    // Person
                                                    case "Vorname":
                                                        // Each case maps one German header label to one
                                                        // ImportColumn member cast to int. The int is what
                                                        // the grid shows and what ImportData later stores in
                                                        // the setting key.
                                                        column1.ColumnType = (int)ImportColumn.Person_Vorname;
                                                        break;
                                                    case "Nachname":
                                                        column1.ColumnType = (int)ImportColumn.Person_Nachname;
                                                        break;
                                                    case "Geschlecht":
                                                        column1.ColumnType = (int)ImportColumn.Person_Geschlecht;
                                                        break;
                                                    case "Titel":
                                                        column1.ColumnType = (int)ImportColumn.Person_Title;
                                                        break;
                                                    case "Geburtsname":
                                                        column1.ColumnType = (int)ImportColumn.Person_Geburtsname;
                                                        break;
                                                    case "Namenszusatz":
                                                        column1.ColumnType = (int)ImportColumn.Person_Namenszusatz;
                                                        break;
                                                    case "Geburtsdatum":
                                                        column1.ColumnType = (int)ImportColumn.Person_Geburtsdatum;
                                                        break;
                                                    case "E-Mail-Adresse":
                                                        column1.ColumnType = (int)ImportColumn.Person_E_Mail_Adresse;
                                                        break;
                                                    case "Personalnummer":
                                                        column1.ColumnType = (int)ImportColumn.Person_Personalnummer;
                                                        break;
                                                    case "Abteilung":
                                                        column1.ColumnType = (int)ImportColumn.Person_Abteilung;
                                                        break;
                                                    case "Gruppen":
                                                        column1.ColumnType = (int)ImportColumn.Person_Gruppen;
                                                        break;
                                                    case "Ausweisnummer":
                                                        column1.ColumnType = (int)ImportColumn.Person_Ausweisnummer;
                                                        break;
                                                    // Person - Module
                                                    case "Lizenz Zeiterfassung":
                                                        // The license headers each map to their own column
                                                        // type, one per module.
                                                        column1.ColumnType = (int)ImportColumn.Person_License_Zeiterfassung;
                                                        break;
                                                    case "Lizenz AU":
                                                        column1.ColumnType = (int)ImportColumn.Person_License_AU;
                                                        break;
                                                    case "Lizenz ExchangeSync Calendar":
                                                        column1.ColumnType = (int)ImportColumn.Person_License_ExchangeSync_Calendar;
                                                        break;
                                                    case "Lizenz Zutrittskontrolle":
                                                        column1.ColumnType = (int)ImportColumn.Person_License_Zutrittskontrolle;
                                                        break;
                                                    // Benutzer
                                                    case "timeCard Benutzer":
                                                        column1.ColumnType = (int)ImportColumn.Person_User;
                                                        break;
                                                    case "Benutzername":
                                                        column1.ColumnType = (int)ImportColumn.Person_Benutzername;
                                                        break;
                                                    // The header text decides the type; a header named
                                                    // "Anfangskennwort" is proposed as the initial
                                                    // password column.
                                                    case "Anfangskennwort":
                                                        column1.ColumnType = (int)ImportColumn.Person_Anfangskennwort;
                                                        break;
                                                    case "Benutzerprofil":
                                                        column1.ColumnType = (int)ImportColumn.Person_User_Role;
                                                        break;
                                                    case "Erhöhtes Benutzerprofil":
                                                        column1.ColumnType = (int)ImportColumn.Person_Erhöhtes_Benutzerprofil;
                                                        break;
                                                    // Arbeitszeit
                                                    case "Arbeitszeitprofil":
                                                        column1.ColumnType = (int)ImportColumn.Person_Arbeitszeitprofil;
                                                        break;
                                                    case "Monatssoll":
                                                        column1.ColumnType = (int)ImportColumn.Person_Monatssoll;
                                                        break;
                                                    // Abwesenheit
                                                    case "Urlaubstyp":
                                                        column1.ColumnType = (int)ImportColumn.Person_Urlaubstyp;
                                                        break;
                                                    // The label must contain the exact text
                                                    // "Urlaubstage(-stunden)/Jahr", brackets and slash
                                                    // included, to get Person_Vacation automatically.
                                                    case "Urlaubstage(-stunden)/Jahr":
                                                        column1.ColumnType = (int)ImportColumn.Person_Vacation;
                                                        break;
                                                    case "Auffüllen Urlaub":
                                                        column1.ColumnType = (int)ImportColumn.Person_Urlaub_Aufrunden;
                                                        break;
                                                    // Zeitkontenparameter
                                                    case "Kalkulationsvorlagen":
                                                        column1.ColumnType = (int)ImportColumn.Person_Kalkulationsvorlagen;
                                                        break;
                                                    case "Feiertagsprofil":
                                                        column1.ColumnType = (int)ImportColumn.Person_Feiertagsprofil;
                                                        break;
                                                    case "Monatsbeginn":
                                                        column1.ColumnType = (int)ImportColumn.Person_Monatsbeginn;
                                                        break;
                                                    // Person - Status
                                                    case "Eintrittsdatum":
                                                        column1.ColumnType = (int)ImportColumn.Person_Eintrittsdatum;
                                                        break;
                                                    case "Erfassungsbeginn":
                                                        column1.ColumnType = (int)ImportColumn.Person_Erfassungsbeginn;
                                                        break;
                                                    case "Austrittsdatum":
                                                        column1.ColumnType = (int)ImportColumn.Person_Austrittsdatum;
                                                        break;
                                                    // Zeitkonten
                                                    case "Übertrag Gleitzeit (h)":
                                                        column1.ColumnType = (int)ImportColumn.Time_flextime_C;
                                                        break;
                                                    case "Übertrag Urlaub (Tage)":
                                                        column1.ColumnType = (int)ImportColumn.Time_vacation_C;
                                                        break;
                                                    case "GPS notwendig":
                                                        column1.ColumnType = (int)ImportColumn.Person_GPS_vorhanden;
                                                        break;
                                                    case "Buchungsbilder verwerfen":
                                                        column1.ColumnType = (int)ImportColumn.Person_Buchungsbilder_verwerfen;
                                                        break;
                                                    case "Profilerkennung":
                                                        column1.ColumnType = (int)ImportColumn.Person_Profilerkennung;
                                                        break;
                                                    case "Antragsgruppe":
                                                        column1.ColumnType = (int)ImportColumn.Person_Antragsgruppe;
                                                        break;
                                                    // ExchangeSync Calendar
                                                    case "ExchangeSync Calendar E-Mail-Adressen (voll)":
                                                        column1.ColumnType = (int)ImportColumn.ESC_CrewmitglieridetAbwesenheiten;
                                                        break;
                                                    case "ExchangeSync Calendar E-Mail-Adressen (voll + persönlich)":
                                                        column1.ColumnType = (int)ImportColumn.ESC_CrewmitglieridetAbwesenheitenInklusivePersönlichemKalender;
                                                        break;
                                                    case "ExchangeSync Calendar Kalender-Adressen (voll)":
                                                        column1.ColumnType = (int)ImportColumn.ESC_CrewmitgliederabwesenheitendirektineinenKalenderschreiben;
                                                        break;
                                                    case "ExchangeSync Calendar E-Mail-Adressen (alternativ)":
                                                        column1.ColumnType = (int)ImportColumn.ESC_CrewmitglieridetAbwesenheiten_ers;
                                                        break;
                                                    case "ExchangeSync Calendar E-Mail-Adressen (alternativ + persönlich)":
                                                        column1.ColumnType = (int)ImportColumn.ESC_CrewmitglieridetAbwesenheitenInklusivePersönlichemKalender_ers;
                                                        break;
                                                    case "ExchangeSync Calendar Kalender-Adressen (alternativ)":
                                                        column1.ColumnType = (int)ImportColumn.ESC_CrewmitgliederabwesenheitendirektineinenKalenderschreiben_ers;
                                                        break;
                                                    case "ExchangeSync Calendar E-Mail-Adressen für Zeitbuchungen (voll)":
                                                        column1.ColumnType = (int)ImportColumn.ESC_Crewmitglieridavon;
                                                        break;
                                                    case "ExchangeSync Calendar Kalender-Adressen für Zeitbuchungen (voll)":
                                                        column1.ColumnType = (int)ImportColumn.ESC_CrewmitgliederdavondirektineinenKalenderschreiben;
                                                        break;
                                                    case "ExchangeSync Calendar E-Mail-Adressen für Zeitbuchungen (alternativ)":
                                                        column1.ColumnType = (int)ImportColumn.ESC_Crewmitglieridavon_ers;
                                                        break;
                                                    case "ExchangeSync Calendar Kalender-Adressen für Zeitbuchungen (alternativ)":
                                                        column1.ColumnType = (int)ImportColumn.ESC_CrewmitgliederdavondirektineinenKalenderschreiben_ers;
                                                        break;
                                                    case "ExchangeSync Autoresponder E-Mail-Adresse":
                                                        column1.ColumnType = (int)ImportColumn.ESC_EMailAdresseBenachrichtigung;
                                                        break;
                                                    case "ExchangeSync Calendar Ereignisse":
                                                        column1.ColumnType = (int)ImportColumn.ESC_Abwesenheitsverwendungen;
                                                        break;
                                                    // This license header is matched inside the
                                                    // ExchangeSync group, after the calendar labels, but
                                                    // like every case it depends only on the exact text.
                                                    case "Lizenz ExchangeSync Autoresponder":
                                                        column1.ColumnType = (int)ImportColumn.Person_License_ExchangeSync_Autoresponder;
                                                        break;

                                                    #endregion

                                                    // Any other header keeps ColumnType 0, so it is
                                                    // listed in the grid without a proposed assignment.
                                                    default:                                                                                                                                   
                                                        break;
                                                }
                                            }
                                            // Every shared-string header is added, assigned or
                                            // not, so the user can map it by hand in the grid.
                                            columns.Add(column1);
                                            i++;
                                        }
                                    }
                                }
                                // Returns as soon as the first non-empty sheet data has been
                                // handled. DataSourceLoader.Load applies the grid's paging,
                                // sorting and filtering to the in-memory list before it is
                                // serialized as JSON.
                                return Content(JsonConvert.SerializeObject(DataSourceLoader.Load(columns, loadOptions)), "application/json");
                            }
                        }
                    }
                }
            }
            catch(Exception e)
            {
                // Errors such as a missing file, a missing shared string table or a null IntValue
                // are only logged at debug level. The method then returns whatever columns were
                // collected up to that point.
                log.Debug(m => m("Fehler beim Lesen der Excel Datei: " + e));
            }

            // Reached after an exception, or when no worksheet has rows. In both cases the
            // response has the same JSON shape as a normal result, possibly with an empty list.
            return Content(JsonConvert.SerializeObject(DataSourceLoader.Load(columns, loadOptions)), "application/json");
        }

        /// <summary>
        /// Speichert die Spaltenzuordnungen
        /// </summary>
        /// <param name="columns">Spalten</param>
        /// <returns>Ergebnis</returns>
        [HttpPost]
        [TcUserAuthorizationFilter(Function = Function.User_zeitimport, Operations = Operation.Access)]
        [TcUserAuthorizationFilter(Function = Function.User_zeitimport, Operations = Operation.Change)]
        public ActionResult ImportData(List<ImportColumnsView> columns)
        {
            // The result starts as success (code 0) and is handed to DbHelper.SaveChanges together
            // with a failure text. The same object is serialized as the response, so the client
            // learns the outcome from its Code and Text.
            ErrorResultView errors = new ErrorResultView { Code = 0, Text = "Die Stammdaten wurden importiert." };
            int person_id = DbHelper.GetCurrentPersonId(timecardDB);

            // A null list skips all setting changes, but SaveChanges still runs and the response
            // keeps its initial value.
            if (columns != null)
            {
                // Zuordnungen dieser Spaltennamen zu Typen, die nicht mehr gewählt sind, entfernen
                var assignedKeys = columns.Where(t => t.ColumnType != 0).Select(t => "ImportColumn." + t.ColumnType.ToString() + ".Text").ToList();
                // A stored setting is stale when its header text is one of the submitted names but
                // its key is no longer among the assigned type keys. For example, if "Vorname" was
                // saved under the key for Person_Vorname and is now sent with type 0, that setting
                // is removed. GetColumns then falls back to its default mapping for this header.
                var names = columns.Select(t => t.Name).ToList();
                // All of this person's import settings are loaded first; the name and key checks
                // run in memory on the loaded list.
                var stale = timecardDB.tblUSERSETTINGS.Where(t => t.refPerson == person_id && t.Key.StartsWith("ImportColumn.")).ToList()
                    .Where(t => names.Contains(t.StringValue) && !assignedKeys.Contains(t.Key)).ToList();
                // The removal is only staged here. It is committed together with the inserts and
                // updates by the single SaveChanges call below.
                timecardDB.tblUSERSETTINGS.RemoveRange(stale);

                //Speichern der Spaltenzuordnung -> Persönliche Einstellung
                foreach (var column in columns.Where(t => t.ColumnType != 0))
                {
                    // The key contains the type number, so each type has one stored setting per
                    // person. Assigning a type to a different header updates the header name on
                    // that setting instead of creating a new one.
                    string key = "ImportColumn." + column.ColumnType.ToString() + ".Text";
                    // The lookup is by key (type), not by header text, which is the reverse of the
                    // lookup by StringValue in GetColumns.
                    var setting = timecardDB.tblUSERSETTINGS.Where(t => t.refPerson == person_id && t.Key == key).FirstOrDefault();
                    if (setting == null)
                    {
                        // A new setting is only added to the context here; it gets written to the
                        // database with the final SaveChanges.
                        setting = new tblUSERSETTINGS { refPerson = person_id, Key = key };
                        timecardDB.tblUSERSETTINGS.Add(setting);
                    }
                    // IntValue repeats the type already encoded in the key, because GetColumns
                    // reads the type from IntValue after finding the setting by header text.
                    setting.IntValue = column.ColumnType;
                    setting.StringValue = column.Name;
                }
            }
            // Removals, new settings and changed settings are all saved by this one call, which
            // also receives the errors object and the failure text.
            DbHelper.SaveChanges(timecardDB, errors, "Fehler beim Speichern der Spaltenzuordnungen", true);

            // The response is always the JSON of the result object, for both success and failure,
            // and never a status code.
            return Content(JsonConvert.SerializeObject(errors), "application/json");
        }
    }
}
