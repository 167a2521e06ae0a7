/*
 * Builds a grid preview of person records from a spreadsheet stored at a fixed path under the
 * configured source directory. GetPreviewData opens the workbook read-only and reads the first row
 * of each sheet to map column letters to import field numbers through the current user's settings.
 * Each later row becomes an ImportView that starts from defaults and is overwritten by the cells
 * it maps, with cell text read either directly or from the shared string table. Errors in single
 * cells are logged and skipped, while any other failure stops reading but keeps the rows gathered
 * so far. The list then goes to GetCurrentPersons, rows still in State 1 without a password get a
 * fixed one, and the result is shaped by the grid's load options and returned as JSON.
 */
using System;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using System.Web.Mvc;
using System.ServiceModel.Syndication;
using System.IO;
using System.Collections.Generic;
using Entity = Brabenia.TimeCard.EntityFramework;
using DataModel = Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Models;
using System.Linq;
using Brabenia.TimeCard.WebServer.Security;
using DevExtreme.AspNet.Data;
using DevExtreme.AspNet.Mvc;
using Newtonsoft.Json;
using Brabenia.TimeCard.WebServer.Filter;
using DocumentFormat.OpenXml;
using Brabenia.TimeCard.Core;
using DocumentFormat.OpenXml.Spreadsheet;
using DocumentFormat.OpenXml.Packaging;
using System.Globalization;
using OpenXmlAttributeList = System.Collections.Generic.IList<DocumentFormat.OpenXml.OpenXmlAttribute>;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    public partial class ImportController : TcDbController
    {
        /// <summary>
        /// get preview of person import data
        /// </summary>
        /// <param name="loadOptions"></param>
        /// <returns></returns>
        [HttpGet]
        [TcUserAuthorizationFilter(Function = Function.Person_ImportExport, Operations = Operation.READ, Order = 0)]
        public ActionResult GetPreviewData(DataSourceLoadOptions loadOptions)
        {
            // The session object supplies the caller's rights, and both right checks are passed to
            // GetAllowedPersons.
            Webclient sm = HttpContext.Session["Webclient"] as Webclient;
            bool hasRightReadAll = sm.IsFunctionAllowed(Function.Person_ImportExport, Operation.READ_ALL);
            bool hasRightReadOrg = sm.IsFunctionAllowed(Function.Person_ImportExport, Operation.READ_ORG);
            // Computed before the file is read, but used only by GetCurrentPersons after parsing
            // ends.
            List<int> allowedPersons = DataModel.DbHelper.GetAllowedPersons(timecardDB, hasRightReadAll, hasRightReadOrg, true);
            List<ImportView> persons = new List<ImportView>();
            // Offset in days added to every serial date before DateTime.FromOADate. It stays 0 for
            // the default 1900 date system and becomes 1462 below when the workbook uses the 1904
            // date system.
            int fromOADate = 0;
            // Id of the current person; it selects whose ImportColumn. settings map the columns,
            // so different users may read the same file into different fields.
            int person_id = DataModel.DbHelper.GetCurrentPersonId(timecardDB);
            // Reference of the last cell read, such as "C7". It is declared outside the loops so
            // the per-cell error message can name the cell that failed.
            string eCell = string.Empty;
            // The file is always read from the Import subfolder with the fixed name import.xlsx.
            // If it is missing, SpreadsheetDocument.Open throws, the outer catch logs it, and the
            // method continues with no rows from the file.
            string sourceDir = Path.Combine(Webclient.App.Config.Get(Settings.REGISTRY_SOURCE_DIR), "Import");
            string excelFilePart = Path.Combine(sourceDir, "import.xlsx");

            // Maps a column letter to an import field number, filled from the header rows and
            // consulted for every data cell. Example: if B1 holds a header text that equals the
            // StringValue of one of the user's ImportColumn. settings, then "B" maps to that
            // setting's IntValue.
            Dictionary<string, int> mappedColumns = new Dictionary<string, int>();
            // Covers opening and walking the whole workbook. Any exception raised outside the
            // per-cell handler ends reading here, and rows already added to persons are kept.
            try
            {
                // Open the Excel file using OpenXML
                using (SpreadsheetDocument spreadSheetDocument = SpreadsheetDocument.Open(excelFilePart, false))
                {
                    // WorkbookProperties or Date1904 may be absent. The resulting exception is
                    // swallowed, so fromOADate keeps 0 and the 1900 date system is assumed.
                    try
                    {
                        if (spreadSheetDocument.WorkbookPart.Workbook.WorkbookProperties.Date1904 != null && spreadSheetDocument.WorkbookPart.Workbook.WorkbookProperties.Date1904.HasValue
                            && spreadSheetDocument.WorkbookPart.Workbook.WorkbookProperties.Date1904.Value == true)
                        {
                            // 1462 is the number of days between the 1900 and 1904 epochs. Adding
                            // it turns a 1904-based serial into the 1900-based number FromOADate
                            // expects; for example, 27823 + 1462 = 29285, which is 5 March 1980.
                            fromOADate = 1462;
                        }
                    }
                    catch
                    {

                    }
                    // Get all columns headers
                    SharedStringTable sharedStringTable = spreadSheetDocument.WorkbookPart.SharedStringTablePart.SharedStringTable;

                    // Every worksheet is read the same way and shares mappedColumns and persons,
                    // so rows from several sheets end up in one preview list.
                    foreach (WorksheetPart worksheetPart in spreadSheetDocument.WorkbookPart.WorksheetParts)
                    {

                        // Each SheetData element holds the Row elements of its worksheet.
                        foreach (SheetData sheetData in worksheetPart.Worksheet.Elements<SheetData>())
                        {
                            OpenXmlAttributeList sheetDataAttributes = sheetData.GetAttributes();
                            // Sheets without rows are skipped. iRow and isHeader are reset for
                            // each SheetData, so the first stored row of every sheet is treated as
                            // a header.
                            if (sheetData.HasChildren)
                            {
                                // Counts added data rows to produce the preview Id. It starts at 1
                                // and advances only when a row is actually added.
                                int iRow = 1;
                                bool isHeader = true;
                                // Rows come in stored order. OpenXML stores no Row element for
                                // rows that were never written, so iRow need not match the sheet's
                                // row number.
                                foreach (Row row in sheetData.Elements<Row>())
                                {
                                    // Only the first stored Row element is the header. If the
                                    // sheet begins with unwritten rows, this can be a later row
                                    // than row 1. The header is used only for mapping and never
                                    // becomes a person.
                                    if (isHeader)
                                    {
                                        isHeader = false;
                                        // Read column headers, map columns
                                        string cellValue;
                                        StringValue cellRefHeader;
                                        foreach (Cell cell in row.Elements<Cell>())
                                        {
                                            // Header cells without a stored value are skipped,
                                            // which leaves their column unmapped.
                                            if (cell.CellValue != null)
                                            {
                                                cellRefHeader = cell.CellReference;
                                                // eCell is updated for header cells too. However,
                                                // the header loop is not inside the per-cell try, so
                                                // a failure here goes to the outer catch and stops
                                                // all further reading.
                                                eCell = cellRefHeader.Value;
                                                // InnerXml is the raw stored value. This is the text
                                                // or number for ordinary cells, or an index for
                                                // cells that use the shared string table.
                                                cellValue = cell.CellValue.InnerXml;

                                                if (cell.DataType != null && cell.DataType == CellValues.SharedString)
                                                {
                                                    // For shared-string cells the stored value is a
                                                    // zero-based index into the table. For example, "3"
                                                    // selects the fourth SharedStringItem, and its text
                                                    // becomes the cell value.
                                                    int iIndex = Convert.ToInt32(cell.InnerText);
                                                    cellValue = sharedStringTable.Elements<SharedStringItem>().ElementAt(iIndex).InnerText;
                                                }
                                                string cellColumn = GetExcelColumn(cellRefHeader);
                                                // Looks for a setting of the current person whose
                                                // key starts with ImportColumn. and whose
                                                // StringValue equals the header text exactly. A
                                                // header that matches no such setting leaves its
                                                // column unmapped.
                                                Entity.tblUSERSETTINGS keyResult = timecardDB.tblUSERSETTINGS.Where(t => t.refPerson == person_id && t.Key.StartsWith("ImportColumn.") && t.StringValue == cellValue).FirstOrDefault();
                                                if (keyResult != null)
                                                {
                                                    // The field number is stored under the column
                                                    // letter, not the header text, so data cells can
                                                    // find it from their own reference.
                                                    mappedColumns.Add(cellColumn, (int)keyResult.IntValue);
                                                }
                                            }
                                        }
                                        // Skips the person-building code so the header row is
                                        // never added as a person.
                                        continue;
                                    }
                                    // Every field starts at a default, so a row with empty or
                                    // unmapped cells still yields a complete record. Id is the
                                    // negative data-row count: the first added row gets -1 and the
                                    // second gets -2.
                                    ImportView importPerson = new ImportView()
                                    {
                                        Id = -iRow,
                                        Selected = false,
                                        ValidFrom = DateTime.Today,
                                        Department = string.Empty,
                                        Groups = string.Empty,
                                        State = 1,
                                        Birthday = null,
                                        Sex = 3,
                                        HasLicenseEmployee = true,
                                        HasLicenseAU = true,
                                        HasLicenseExchSyncCal = false,
                                        HasLicenseAccessControl = true,
                                        UserProfile = string.Empty,
                                        UserProfileElevated = string.Empty,
                                        MonthlyTargetHours = null,
                                        LoginName = string.Empty,
                                        DateOfEntry = null,
                                        RecordingBegin = null,
                                        NumberOfHolidays = 30,
                                        CarryOverFlexitime = 0,
                                        CarryOverHolidays = 0,
                                        WorkingtimeProfile = string.Empty,
                                        Firstname = string.Empty,
                                        Lastname = string.Empty,
                                        CalculationTemplates = string.Empty,
                                        HolidayProfile = string.Empty,
                                        FirstDayOfMonth = null,
                                        Email = string.Empty,
                                        AccessKey = string.Empty,
                                        Birthname = string.Empty,
                                        DateOfTermination = null,
                                        NamePrefix = string.Empty,
                                        PersonalNo = null,
                                        Title = string.Empty,
                                        TimecardUser = false,
                                        Password = string.Empty,
                                        FirstAt = (int)EntityEntry.FirstAt.AV,
                                        LeaveType = (int)EntityEntry.LeaveType.DAYS,
                                        GPSRequired = false,
                                        NoBookingImage = false,
                                        ProfileRecognition = string.Empty,
                                        ApplicationGroup = string.Empty,

                                        ESCalEmailAddressesFull = string.Empty,
                                        ESCalEmailAddressesFullMarked = string.Empty,
                                        ESCalCalendarAddressesFull = string.Empty,
                                        ESCalEmailAddressesAlt = string.Empty,
                                        ESCalEmailAddressesAltMarked = string.Empty,
                                        ESCalCalendarAddressesAlt = string.Empty,
                                        ESCalBookingEmailAddressesFull = string.Empty,
                                        ESCalBookingCalendarAddressesFull = string.Empty,
                                        ESCalBookingEmailAddressesAlt = string.Empty,
                                        ESCalBookingCalendarAddressesAlt = string.Empty,
                                        ESAutoEmailAddress = string.Empty,
                                        ExchSyncEvents = false,
                                        HasLicenseExchSyncAuto = false,
                                    };
                                    // Read column values
                                    bool hasColumns = false;
                                    // Each cell is handled in its own try. A value that cannot be
                                    // parsed leaves only that field at its default, and the rest
                                    // of the row is still read.
                                    foreach (Cell cell in row.Elements<Cell>())
                                    {

                                        try
                                        {
                                            // Cells with no stored value are skipped before
                                            // hasColumns is set, so a row made only of such cells
                                            // is dropped.
                                            if (cell.CellValue == null)
                                            {
                                                continue;
                                            }
                                            // Set before any parsing, so a row counts as present
                                            // even if every one of its values later fails to
                                            // parse.
                                            hasColumns = true;
                                            StringValue cellRef;
                                            string cellValue;

                                            cellRef = cell.CellReference;
                                            eCell = cellRef.Value;
                                            cellValue = cell.CellValue.InnerXml;

                                            if (cell.DataType != null && cell.DataType == CellValues.SharedString)
                                            {
                                                int iIndex = Convert.ToInt32(cell.InnerText);
                                                cellValue = sharedStringTable.Elements<SharedStringItem>().ElementAt(iIndex).InnerText;
                                            }
                                            string cellColumn = GetExcelColumn(cellRef);
                                            // determint column number
                                            int nColumn = -1;
                                            // A mapping from the header row is tried first.
                                            // nColumn stays -1 when nothing maps, and -1 falls to
                                            // the default case, so the cell is ignored.
                                            if (mappedColumns.ContainsKey(cellColumn))
                                            {
                                                nColumn = mappedColumns[cellColumn];
                                            }
                                            // try to fetch column number from user settings by column letter
                                            Entity.tblUSERSETTINGS keyResult = timecardDB.tblUSERSETTINGS.Where(t => t.refPerson == person_id && t.Key.StartsWith("ImportColumn.") && t.StringValue == cellColumn).FirstOrDefault();
                                            // A setting whose StringValue is the column letter
                                            // itself, such as "D", overrides the header mapping
                                            // for that column. When both exist, the letter-based
                                            // setting wins.
                                            if (keyResult != null)
                                            {
                                                nColumn = (int)keyResult.IntValue;
                                            }
                                            // Values are trimmed, so " Anna " becomes "Anna". An
                                            // empty value stays empty and then fails every numeric
                                            // or date parse below.
                                            if (string.IsNullOrEmpty(cellValue))
                                            {
                                                cellValue = string.Empty;
                                            }
                                            else
                                            {
                                                cellValue = cellValue.Trim();
                                            }

                                            // Picks the ImportView field by field number. Numeric
                                            // and date cases throw on text they cannot parse; the
                                            // per-cell catch logs this and the field keeps its
                                            // default.
                                            switch (nColumn)
                                            {
                                                case (int)ImportExcel.Column.FIRSTNAME:
                                                    importPerson.Firstname = cellValue;
                                                    break;
                                                case (int)ImportExcel.Column.LASTNAME:
                                                    importPerson.Lastname = cellValue;
                                                    break;
                                                case (int)ImportExcel.Column.SEX:
                                                    // Accepts either the number or the German
                                                    // salutation. Any other value leaves Sex at its
                                                    // initial value of 3.
                                                    switch (cellValue)
                                                    {
                                                        case "1":
                                                        case "Herr":
                                                            importPerson.Sex = (int)EntityEntry.Sex.MALE;
                                                            break;
                                                        case "2":
                                                        case "Frau":
                                                            importPerson.Sex = (int)EntityEntry.Sex.FEMALE;
                                                            break;
                                                        case "3":
                                                        case "Divers":
                                                            importPerson.Sex = (int)EntityEntry.Sex.DIVERSE;
                                                            break;
                                                    }
                                                    break;
                                                case (int)ImportExcel.Column.TITLE:
                                                    importPerson.Title = cellValue;
                                                    break;
                                                case (int)ImportExcel.Column.BIRTH_NAME:
                                                    importPerson.Birthname = cellValue;
                                                    break;
                                                case (int)ImportExcel.Column.NAME_PREFIX:
                                                    importPerson.NamePrefix = cellValue;
                                                    break;
                                                case (int)ImportExcel.Column.BIRTHDAY:
                                                    try
                                                    {
                                                        // Text in dd.MM.yyyy form, such as "05.03.1980", is
                                                        // tried first. Otherwise the value is read as a
                                                        // serial number plus fromOADate; for example,
                                                        // "29285" in a 1900-system workbook is also 5 March
                                                        // 1980. If both fail, the exception from the
                                                        // fallback reaches the per-cell catch and Birthday
                                                        // stays null.
                                                        importPerson.Birthday = DateTime.ParseExact(cellValue, "dd.MM.yyyy", CultureInfo.InvariantCulture);
                                                    }
                                                    catch
                                                    {
                                                        importPerson.Birthday = DateTime.FromOADate(double.Parse(cellValue, CultureInfo.InvariantCulture) + fromOADate);
                                                    }
                                                    // Dates more than 100 years before today are cleared
                                                    // to null. For example, serial "1" becomes 31
                                                    // December 1899 in FromOADate and is removed here.
                                                    if (importPerson.Birthday != null &&
                                                        importPerson.Birthday < DateTime.Today.AddYears(-100)
                                                    )
                                                    {
                                                        // incorrect!
                                                        importPerson.Birthday = null;
                                                    }

                                                    break;
                                                case (int)ImportExcel.Column.EMAIL:
                                                    importPerson.Email = cellValue;
                                                    break;
                                                case (int)ImportExcel.Column.LOGIN_NAME:
                                                    // Login names are lowercased, so "ABC" and "abc"
                                                    // give the same preview value.
                                                    importPerson.LoginName = cellValue.ToLower();
                                                    break;
                                                case (int)ImportExcel.Column.USER_ID:
                                                    bool employeeIdAlpha = false;
                                                    // check for the existance of a setting with the key EmployeeIdAlpha and use the bool value to determine a sring or int personal number
                                                    string keyEmployeeIdAlpha = timecardDB.viewSettingsKeyname.FirstOrDefault().KeyEmployeeIdAlpha;
                                                    // A settings entry decides whether personal numbers
                                                    // are compared as text or as integers; its key name
                                                    // is taken from the first row of
                                                    // viewSettingsKeyname. A missing entry or a null
                                                    // BooleanValue keeps integer comparison.
                                                    Entity.tblSETTINGS keyEmployeeIdAlphaResult = (Entity.tblSETTINGS)timecardDB.tblSETTINGS.Where(t => t.Key.Equals(keyEmployeeIdAlpha)).FirstOrDefault();
                                                    if (keyEmployeeIdAlphaResult != null)
                                                    {
                                                        if (keyEmployeeIdAlphaResult.BooleanValue != null)
                                                        {
                                                            employeeIdAlpha = (bool)keyEmployeeIdAlphaResult.BooleanValue;
                                                        }
                                                    }
                                                    // The number is always kept as text. State is reset
                                                    // to 1 and becomes 2 only when a stored person
                                                    // already has this number.
                                                    importPerson.PersonalNo = cellValue;
                                                    importPerson.State = 1;
                                                    if (!string.IsNullOrEmpty(importPerson.PersonalNo))
                                                    {
                                                        if (employeeIdAlpha)
                                                        {
                                                            // In text mode the trimmed cell value must equal
                                                            // PersonalNoAlpha exactly; for example, "A-17"
                                                            // matches only "A-17".
                                                            importPerson.State = timecardDB.tblPERSON.Where(t => t.PersonalNoAlpha == importPerson.PersonalNo).Any() ? 2 : 1;
                                                        }
                                                        else
                                                        {
                                                            // do we already have this personal no?
                                                            int personalNo;
                                                            // In integer mode, a value that does not parse, such
                                                            // as "A-17", keeps State 1. "0042" parses to 42 and
                                                            // matches a stored PersonalNo of 42.
                                                            if (int.TryParse(importPerson.PersonalNo, out personalNo))
                                                            {
                                                                importPerson.State = timecardDB.tblPERSON.Where(t => t.PersonalNo == (long)personalNo).Any() ? 2 : 1;
                                                            }
                                                        }
                                                    }
                                                    break;
                                                case (int)ImportExcel.Column.DEPARTMENT:
                                                    importPerson.Department = cellValue;
                                                    break;
                                                case (int)ImportExcel.Column.ACCESS_KEY:
                                                    importPerson.AccessKey = cellValue;
                                                    break;
                                                case (int)ImportExcel.Column.GROUPS:
                                                    importPerson.Groups = cellValue;
                                                    break;
                                                case (int)ImportExcel.Column.VALIDFROM:
                                                    try
                                                    {
                                                        // Uses the same two-step date parse as the birthday
                                                        // but has no age check. If both parses fail,
                                                        // ValidFrom keeps today's date.
                                                        importPerson.ValidFrom = DateTime.ParseExact(cellValue, "dd.MM.yyyy", CultureInfo.InvariantCulture);
                                                    }
                                                    catch
                                                    {
                                                        importPerson.ValidFrom = DateTime.FromOADate(double.Parse(cellValue, CultureInfo.InvariantCulture) + fromOADate);
                                                    }
                                                    break;
                                                case (int)ImportExcel.Column.USER_PROFILE:
                                                    importPerson.UserProfile = cellValue;
                                                    break;
                                                case (int)ImportExcel.Column.USER_PROFILE_ELEVATED:
                                                    importPerson.UserProfileElevated = cellValue;
                                                    break;
                                                case (int)ImportExcel.Column.EXCHSYNCCAL:
                                                    // Flag columns are true only for "1" or "wahr"; any
                                                    // other text, including "0", "true" or an empty
                                                    // value, sets them false. Spreadsheet boolean cells
                                                    // store 1 or 0, so they map directly.
                                                    importPerson.HasLicenseExchSyncCal = cellValue == "1" || cellValue == "wahr";
                                                    break;
                                                case (int)ImportExcel.Column.AU:
                                                    importPerson.HasLicenseAU = cellValue == "1" || cellValue == "wahr";
                                                    break;
                                                case (int)ImportExcel.Column.EMPLOYEE:
                                                    importPerson.HasLicenseEmployee = cellValue == "1" || cellValue == "wahr";
                                                    break;
                                                case (int)ImportExcel.Column.ACCESSCONTROL:
                                                    importPerson.HasLicenseAccessControl = cellValue == "1" || cellValue == "wahr";
                                                    break;
                                                case (int)ImportExcel.Column.WORKINGTIME_PROFILE:
                                                    importPerson.WorkingtimeProfile = cellValue;
                                                    break;
                                                case (int)ImportExcel.Column.NUMBER_OF_HOLIDAYS:
                                                    // Numbers are parsed with the invariant culture, so
                                                    // a stored "27.5" gives 27.5. An empty or
                                                    // non-numeric value throws, and the initial 30
                                                    // stays.
                                                    importPerson.NumberOfHolidays = float.Parse(cellValue, CultureInfo.InvariantCulture);
                                                    break;
                                                case (int)ImportExcel.Column.CALCTEMPLATES:
                                                    importPerson.CalculationTemplates = cellValue;
                                                    break;

                                                case (int)ImportExcel.Column.HOLIDAY_PROFILE:
                                                    importPerson.HolidayProfile = cellValue;
                                                    break;
                                                case (int)ImportExcel.Column.FIRST_DAY_OF_MONTH:
                                                    // Must be an integer string such as "15". Anything
                                                    // else, including "15.0", throws and leaves the
                                                    // value null.
                                                    importPerson.FirstDayOfMonth = int.Parse(cellValue, CultureInfo.InvariantCulture);
                                                    break;
                                                case (int)ImportExcel.Column.MONTHLY_TARGET_HOURS:
                                                    // Uses the same invariant parse as the holiday
                                                    // count; a failure leaves the value null.
                                                    importPerson.MonthlyTargetHours = float.Parse(cellValue, CultureInfo.InvariantCulture);
                                                    break;
                                                case (int)ImportExcel.Column.ENTRY_DATE:
                                                    try
                                                    {
                                                        // Same two-step date parse as above; a failure
                                                        // leaves DateOfEntry null.
                                                        importPerson.DateOfEntry = DateTime.ParseExact(cellValue, "dd.MM.yyyy", CultureInfo.InvariantCulture);
                                                    }
                                                    catch
                                                    {
                                                        importPerson.DateOfEntry = DateTime.FromOADate(double.Parse(cellValue, CultureInfo.InvariantCulture) + fromOADate);
                                                    }
                                                    break;
                                                case (int)ImportExcel.Column.RECORDING_BEGIN:
                                                    try
                                                    {
                                                        // Same two-step date parse; a failure leaves
                                                        // RecordingBegin null.
                                                        importPerson.RecordingBegin = DateTime.ParseExact(cellValue, "dd.MM.yyyy", CultureInfo.InvariantCulture); ;
                                                    }
                                                    catch
                                                    {
                                                        importPerson.RecordingBegin = DateTime.FromOADate(double.Parse(cellValue, CultureInfo.InvariantCulture) + fromOADate);
                                                    }
                                                    break;
                                                case (int)ImportExcel.Column.TERMINATION_DATE:
                                                    try
                                                    {
                                                        // Same two-step date parse; a failure leaves
                                                        // DateOfTermination null.
                                                        importPerson.DateOfTermination = DateTime.ParseExact(cellValue, "dd.MM.yyyy", CultureInfo.InvariantCulture);
                                                    }
                                                    catch
                                                    {
                                                        importPerson.DateOfTermination = DateTime.FromOADate(double.Parse(cellValue, CultureInfo.InvariantCulture) + fromOADate);
                                                    }
                                                    break;

                                                case (int)ImportExcel.Column.INCLUDE_IN_TIMECARD:
                                                    // Unlike most licence flags, TimecardUser starts
                                                    // false, so only "1" or "wahr" turns it on.
                                                    importPerson.TimecardUser = cellValue == "1" || cellValue == "wahr";
                                                    break;
                                                case (int)ImportExcel.Column.PASSWORD:
                                                    // The password is taken as written. If it is empty,
                                                    // it may be replaced after parsing, depending on the
                                                    // row's State.
                                                    importPerson.Password = cellValue;
                                                    break;
                                                case (int)ImportExcel.Column.LEAVETYPE:
                                                    // 1 et, hours
                                                    // 2 days
                                                    if (cellValue == "1" || cellValue == "Urlaub in Stunden")
                                                    {
                                                        // Only "1" or the German hours text selects hours.
                                                        // Every other value, including "2" and an empty
                                                        // cell, gives days.
                                                        importPerson.LeaveType = (int)EntityEntry.LeaveType.TIME;
                                                    }
                                                    else
                                                    {
                                                        importPerson.LeaveType = (int)EntityEntry.LeaveType.DAYS;
                                                    }
                                                    break;
                                                case (int)ImportExcel.Column.FIRSTAT:
                                                    // "1" or "2", or their German names, select the
                                                    // entry day or the recording start. Any other value
                                                    // falls back to AV, the same as the initial value.
                                                    if (cellValue == "1" || cellValue == "Eintrittsdatum")
                                                    {
                                                        importPerson.FirstAt = (int)EntityEntry.FirstAt.ENTRY_DAY;
                                                    }
                                                    else if (cellValue == "2" || cellValue == "Erfassungsbeginn")
                                                    {
                                                        importPerson.FirstAt = (int)EntityEntry.FirstAt.START_RECORDING;
                                                    }
                                                    else
                                                    {
                                                        importPerson.FirstAt = (int)EntityEntry.FirstAt.AV;
                                                    }
                                                    break;
                                                case (int)ImportExcel.Column.CARRY_OVER_FLEXITIME:
                                                    // Invariant-culture parse; a failure keeps the
                                                    // initial 0.
                                                    importPerson.CarryOverFlexitime = float.Parse(cellValue, CultureInfo.InvariantCulture);
                                                    break;
                                                case (int)ImportExcel.Column.CARRY_OVER_HOLIDAYS:
                                                    importPerson.CarryOverHolidays = float.Parse(cellValue, CultureInfo.InvariantCulture);
                                                    break;
                                                case (int)ImportExcel.Column.GPS_REQUIRED:
                                                    importPerson.GPSRequired = cellValue == "1" || cellValue == "wahr";
                                                    break;
                                                case (int)ImportExcel.Column.NO_BOOKING_IMAGE:
                                                    importPerson.NoBookingImage = cellValue == "1" || cellValue == "wahr";
                                                    break;
                                                case (int)ImportExcel.Column.PROFILE_RECOGNITION:
                                                    importPerson.ProfileRecognition = cellValue;
                                                    break;
                                                case (int)ImportExcel.Column.APPLICATION_GROUP:
                                                    importPerson.ApplicationGroup = cellValue;
                                                    break;
                                                case (int)ImportExcel.Column.ES_CAL_EMAIL_ADDRESSES_FULL:
                                                    // Address fields are copied as trimmed text without
                                                    // any check of their format.
                                                    importPerson.ESCalEmailAddressesFull = cellValue;
                                                    break;
                                                case (int)ImportExcel.Column.ES_CAL_EMAIL_ADDRESSES_FULL_MARKED:
                                                    importPerson.ESCalEmailAddressesFullMarked = cellValue;
                                                    break;
                                                case (int)ImportExcel.Column.ES_CAL_CALENDAR_ADDRESSES_FULL:
                                                    importPerson.ESCalCalendarAddressesFull = cellValue;
                                                    break;
                                                case (int)ImportExcel.Column.ES_CAL_EMAIL_ADDRESSES_ALT:
                                                    importPerson.ESCalEmailAddressesAlt = cellValue;
                                                    break;
                                                case (int)ImportExcel.Column.ES_CAL_EMAIL_ADDRESSES_ALT_MARKED:
                                                    importPerson.ESCalEmailAddressesAltMarked = cellValue;
                                                    break;
                                                case (int)ImportExcel.Column.ES_CAL_CALENDAR_ADDRESSES_ALT:
                                                    importPerson.ESCalCalendarAddressesAlt = cellValue;
                                                    break;
                                                case (int)ImportExcel.Column.ES_CAL_BOOKING_EMAIL_ADDRESSES_FULL:
                                                    importPerson.ESCalBookingEmailAddressesFull = cellValue;
                                                    break;
                                                case (int)ImportExcel.Column.ES_CAL_BOOKING_CALENDAR_ADDRESSES_FULL:
                                                    importPerson.ESCalBookingCalendarAddressesFull = cellValue;
                                                    break;
                                                case (int)ImportExcel.Column.ES_CAL_BOOKING_EMAIL_ADDRESSES_ALT:
                                                    importPerson.ESCalBookingEmailAddressesAlt = cellValue;
                                                    break;
                                                case (int)ImportExcel.Column.ES_CAL_BOOKING_CALENDAR_ADDRESSES_ALT:
                                                    importPerson.ESCalBookingCalendarAddressesAlt = cellValue;
                                                    break;
                                                case (int)ImportExcel.Column.ES_AUTO_EMAIL_ADDRESS:
                                                    importPerson.ESAutoEmailAddress = cellValue;
                                                    break;
                                                case (int)ImportExcel.Column.EXCHANGE_SYNC_EVENTS:
                                                    importPerson.ExchSyncEvents = cellValue == "1" || cellValue == "wahr";
                                                    break;
                                                case (int)ImportExcel.Column.USES_LICENSE_EXCHSYNC_AUTO:
                                                    importPerson.HasLicenseExchSyncAuto = cellValue == "1" || cellValue == "wahr";
                                                    break;

                                                // Unmapped columns (-1) and field numbers without a
                                                // case are ignored.
                                                default: break;
                                            }

                                        }
                                        catch (Exception e)
                                        {
                                            // eCell names the last cell whose reference was read,
                                            // which is normally the cell that failed.
                                            string strMessage = "Fehler beim Lesen der Excel Datei, Zelle " + eCell + ": ";
                                            Exception eWork = e;
                                            // Walks down to the innermost exception so the log
                                            // shows the root message rather than a wrapper's.
                                            while (eWork.InnerException != null)
                                            {
                                                eWork = eWork.InnerException;
                                            }
                                            strMessage += eWork.Message;
                                            // Logged at Info level only. The row is still added
                                            // afterward with whatever fields were read.
                                            log.Info(m => m(strMessage));
                                        }

                                    }
                                    // Rows with no stored values are not added and do not advance
                                    // iRow, so Ids stay consecutive. For example, a blank row
                                    // between the rows holding -1 and -2 does not create a gap.
                                    if (hasColumns)
                                    {
                                        iRow++;
                                        persons.Add(importPerson);
                                    }
                                }

                            }
                        }
                    }

                }
            }
            catch (Exception e)
            {
                // Reached for failures outside single cells, such as a missing file or an error in
                // a header row. Rows added before the failure remain in persons.
                string strMessage = "Allgemeiner Fehler beim Lesen der Excel Datei";
                Exception eWork = e;
                while (eWork.InnerException != null)
                {
                    eWork = eWork.InnerException;
                }
                strMessage = strMessage + " " + eWork.Message;
                log.Info(m => m(strMessage));
            }

            // load employees and get current login name and personalno
            GetCurrentPersons(allowedPersons, persons);

            // Runs after GetCurrentPersons, so the State values present after that call decide
            // which rows receive the default.
            foreach (ImportView o in persons)
            {
                if (o.State == 1 &&
                    string.IsNullOrEmpty(o.Password)
                )
                {
                    // Rows in State 1 with no password from the sheet receive the fixed password
                    // "1234". Rows in any other State keep their empty password.
                    o.Password = "1234";
                }
            }
            // DataSourceLoader applies the grid's sorting, filtering and paging from loadOptions
            // to the in-memory list. The result is serialized with Newtonsoft.Json and returned as
            // application/json content.
            return Content(JsonConvert.SerializeObject((DataSourceLoader.Load(persons, loadOptions))), "application/json");

        }


    }
}
