/*
 * Serves the JSON endpoints and the page for maintaining surcharge definitions. Rows in
 * tblSURCHARGE and their free-field values are read, validated and written through the shared
 * timecardDB context. The grid loads rows with GetSurcharges, and one surcharge is edited through
 * GetDetails, which fills defaults for a new entry, then Update or Delete. Update stores some
 * settings in forms that GetDetails turns back into display defaults, so the two methods must stay
 * in step. GetHistory and GetHistoryUsage read the event log and a stored procedure to show
 * changes and affected persons. Each action returns Newtonsoft-serialized JSON as content rather
 * than a JsonResult.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Web.Mvc;
using DevExtreme.AspNet.Data;
using DevExtreme.AspNet.Mvc;
using Newtonsoft.Json;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Filter;
using Brabenia.TimeCard.WebServer.Models;
using Brabenia.TimeCard.WebServer.Security;
using TcCore.utils;

namespace Brabenia.TimeCard.WebServer.Controllers
{
/// <summary>
/// Every action is gated on the SurchargeConfiguration function. Only the operation needed differs
/// per action.
/// </summary>
[BrabeniaAuthorize]
[PerformanceTestFilter]
public class SurchargeController : TcDbController
{
    /// <summary>
    /// Renders the page and tells the view which edit buttons to enable from the session's
    /// permissions. The Read check in the filter runs before this body.
    /// </summary>
    [TcUserAuthorizationFilter(Function = Function.SurchargeConfiguration, Operations = Operation.Read, Order = 0)]
    public ActionResult Index()
    {
        base.ViewBag.PageName = "Zeitzuschläge";
        base.ViewBag.Name = DbHelper.GetCurrentPersonName(timecardDB);
        // The session entry is read with an "as" cast, so the code expects a Webclient object to
        // have been stored under this key.
        Webclient clientData = base.HttpContext.Session["Webclient"] as Webclient;
        // The three flags let the view hide insert, update and delete controls. The filters on
        // Update and Delete still check the same operations on the server.
        base.ViewBag.IsInsertAllowed = clientData.IsFunctionAllowed(Function.SurchargeConfiguration, Operation.Insert);
        base.ViewBag.IsUpdateAllowed = clientData.IsFunctionAllowed(Function.SurchargeConfiguration, Operation.Update);
        base.ViewBag.IsDeleteAllowed = clientData.IsFunctionAllowed(Function.SurchargeConfiguration, Operation.Delete);
        base.ViewBag.VersionProfile = Versioning.Version3;
        base.ViewBag.Magic = "454D9373-9005-4400-9D6B-22C0F37FE3EE";
        return base.View();
    }

    /// <summary>
    /// Grid data source. Rows are projected to SurchargeView and materialized with ToList.
    /// DataSourceLoader.Load then applies the client's paging, sorting and filtering in memory.
    /// </summary>
    [HttpGet]
    [TcUserAuthorizationFilter(Function = Function.SurchargeConfiguration, Operations = Operation.Read, Order = 0)]
    public ActionResult GetSurcharges(DataSourceLoadOptions loadOptions)
    {
        List<SurchargeView> dataSource = (from w in timecardDB.tblSURCHARGE.AsNoTracking()
                                          select new SurchargeView
                                          {
                                              Id = w.Id,
                                              Name = w.Name,
                                              Type = (SurchargeType)w.eType
                                          }).ToList();
        // The loader result is serialized with Newtonsoft instead of the MVC JSON serializer, the
        // same as every other action here.
        return base.Content(JsonConvert.SerializeObject(DataSourceLoader.Load(dataSource, loadOptions)), "application/json");
    }

    /// <summary>
    /// Returns one surcharge for the edit form. An unknown Id, such as a new entry, yields the
    /// defaults below with Id -1. The free-field list is still filled from the active definitions.
    /// </summary>
    [TcUserAuthorizationFilter(Function = Function.SurchargeConfiguration, Operations = Operation.Read, Order = 0)]
    [HttpGet]
    public ActionResult GetDetails(int Id)
    {
        // Defaults for a new surcharge. The time range 00:00–24:00 means the whole day, and 40
        // percent is preset. Update turns "24:00" into a null To, and the null To falls back to
        // this "24:00" default when read again.
        SurchargeDetailsView view = new SurchargeDetailsView
        {
            IsUsed = false,
            Id = -1,
            Name = string.Empty,
            Type = SurchargeType.SpecialDay,
            Day = DateTime.Today.ToString("yyyy-MM-dd"),
            IsMonday = false,
            IsTuesday = false,
            IsWednesday = false,
            IsThursday = false,
            IsFriday = false,
            IsSaturday = false,
            IsSunday = false,
            UsePresenceTime = false,
            From = "00:00",
            To = "24:00",
            Percent = 40,
            Fixtime = "00:00",
            Threshold = "00:00",
            CalculationType = SurchargeCalculation.Saldo,
            InTo = false,
            OutFrom = false,
            InOutThreshold = "00:00",
            PrefixSuffixTime = "04:00",
            Prio = 1
        };
        // AsNoTracking because the row is only read here. Any change goes through Update, which
        // loads its own tracked instance.
        tblSURCHARGE entity = timecardDB.tblSURCHARGE.AsNoTracking().Where((tblSURCHARGE t) => t.Id == Id).FirstOrDefault();
        if (entity != null)
        {
            view.Id = Id;
            view.Name = entity.Name;
            view.Type = (SurchargeType)entity.eType;
            if (entity.Day.HasValue)
            {
                view.Day = entity.Day.Value.ToString("yyyy-MM-dd");
            }

            if (entity.WeekDayMask.HasValue)
            {
                // The stored int is read as flags, so each weekday checkbox is set from its own
                // bit. A null mask leaves all seven false.
                WeekDayMask mask = (WeekDayMask)entity.WeekDayMask.Value;
                view.IsMonday = mask.HasFlag(WeekDayMask.Monday);
                view.IsTuesday = mask.HasFlag(WeekDayMask.Tuesday);
                view.IsWednesday = mask.HasFlag(WeekDayMask.Wednesday);
                view.IsThursday = mask.HasFlag(WeekDayMask.Thursday);
                view.IsFriday = mask.HasFlag(WeekDayMask.Friday);
                view.IsSaturday = mask.HasFlag(WeekDayMask.Saturday);
                view.IsSunday = mask.HasFlag(WeekDayMask.Sunday);
            }

            if (entity.From.HasValue)
            {
                // TimeSpan custom format with an escaped colon, which gives two-digit hours and
                // minutes such as "06:30". Nullable times that are null keep their defaults above.
                view.From = entity.From.Value.ToString("hh\\:mm");
            }

            if (entity.To.HasValue)
            {
                view.To = entity.To.Value.ToString("hh\\:mm");
            }

            view.UsePresenceTime = entity.UsePresenceTime;
            view.Percent = entity.Percent;
            view.Fixtime = entity.Fixtime.ToString("hh\\:mm");
            if (entity.Threshold.HasValue)
            {
                view.Threshold = entity.Threshold.Value.ToString("hh\\:mm");
            }

            if (entity.InTo.HasValue)
            {
                view.InTo = entity.InTo.Value;
            }

            if (entity.OutFrom.HasValue)
            {
                view.OutFrom = entity.OutFrom.Value;
            }

            view.CalculationType = (SurchargeCalculation)entity.eCalculationType;
            if (entity.InOutThreshold.HasValue)
            {
                view.InOutThreshold = entity.InOutThreshold.Value.ToString("hh\\:mm");
            }

            if (entity.PrefixSuffixTime.HasValue)
            {
                view.PrefixSuffixTime = entity.PrefixSuffixTime.Value.ToString("hh\\:mm");
            }

            view.Prio = entity.Prio;
            // A surcharge counts as used once daily-surcharge or calculation rows point to it.
            // Delete uses the same test to refuse removal.
            if (entity.ltblDAILY_SURCHARGES.Any() || entity.tblCALCULATION.Any())
            {
                view.IsUsed = true;
            }
        }

        List<FreeFieldEntryView> freeFields = new List<FreeFieldEntryView>();
        // Only active free-field definitions of type 8 are offered, in their configured order.
        // Each becomes an entry with Id -1 and an empty value unless a stored value exists.
        foreach (tblFREE_FIELD freeField in from t in timecardDB.tblFREE_FIELD.AsNoTracking()
                                            where t.eType == 8 && t.Active
                                            orderby t.OrderNo
                                            select t)
        {
            FreeFieldEntryView userFreeField = new FreeFieldEntryView
            {
                Id = -1,
                FreeFieldId = freeField.Id,
                DataType = freeField.eDataType,
                Name = freeField.Name,
                Lookup = freeField.Lookup,
                Value = string.Empty
            };
            if (entity != null)
            {
                // One lookup per free field fetches this surcharge's stored value. Its row Id
                // replaces -1 so the client can tell existing values from new ones.
                tblFREEFIELD_SURCHARGE freeFields1 = timecardDB.tblFREEFIELD_SURCHARGE.AsNoTracking().Where((tblFREEFIELD_SURCHARGE t) => t.refFreeField == freeField.Id && t.refSurcharge == entity.Id).FirstOrDefault();
                if (freeFields1 != null)
                {
                    userFreeField.Id = freeFields1.Id;
                    userFreeField.Value = freeFields1.Value;
                }
            }

            freeFields.Add(userFreeField);
        }

        view.FreeFields = freeFields.ToArray();
        return base.Content(JsonConvert.SerializeObject(view), "application/json");
    }

    /// <summary>
    /// Deletes a surcharge and returns an ErrorResultView. Code 0 means deleted, 10 means the row
    /// no longer exists, and 11 means the row is in use.
    /// </summary>
    [HttpGet]
    [TcUserAuthorizationFilter(Function = Function.SurchargeConfiguration, Operations = Operation.Delete, Order = 0)]
    public ActionResult Delete(int Id)
    {
        ErrorResultView result = new ErrorResultView
        {
            Code = 0,
            Text = "Der ausgewählte Zeitzuschlag wurde gelöscht."
        };
        // Find returns a tracked entity, so marking its state as Deleted below is enough for the
        // save to remove it.
        tblSURCHARGE entity = timecardDB.tblSURCHARGE.Find(Id);
        if (entity == null)
        {
            result.Code = 10;
            result.Text = "Zu löschender Zeitzuschlag existiert nicht mehr.";
            return base.Content(JsonConvert.SerializeObject(result), "application/json");
        }

        // A surcharge referenced by daily surcharges or calculations is kept, so stored results
        // never point to a missing row.
        if (entity.ltblDAILY_SURCHARGES.Any() || entity.tblCALCULATION.Any())
        {
            result.Code = 11;
            result.Text = "Zu löschender Zeitzuschlag wird bereits verwendet und kann daher nicht mehr gelöscht werden.";
            return base.Content(JsonConvert.SerializeObject(result), "application/json");
        }

        // DbHelper.SaveChanges is handed the result object and the error text to use for the save.
        timecardDB.Entry(entity).State = EntityState.Deleted;
        DbHelper.SaveChanges(timecardDB, result, "Fehler beim Löschen des Zeitzuschlags", true);
        return base.Content(JsonConvert.SerializeObject(result), "application/json");
    }

    /// <summary>
    /// Handles both insert and update. A matching Id updates the row, and any other Id, such as the
    /// -1 from GetDetails, creates one. Each validation failure returns at once with codes 11–17.
    /// </summary>
    [HttpPost]
    [TcUserAuthorizationFilter(Function = Function.SurchargeConfiguration, Operations = Operation.Insert | Operation.Update, Order = 0)]
    public ActionResult Update(SurchargeDetailsView surchargeDetails)
    {
        ErrorResultView result = new ErrorResultView
        {
            Code = 0,
            Text = "Der ausgewählte Zeitzuschlag wurde geändert."
        };
        // A new entity is added to the context before validation so that all following assignments
        // apply the same way to new and existing rows.
        tblSURCHARGE entity = timecardDB.tblSURCHARGE.Find(surchargeDetails.Id);
        if (entity == null)
        {
            entity = new tblSURCHARGE();
            timecardDB.tblSURCHARGE.Add(entity);
            result.Text = "Der neue Zeitzuschlag wurde hinzugefügt.";
        }

        // Name must be 1–40 characters. The name is checked before any field of the entity is
        // changed.
        if (surchargeDetails.Name == null || surchargeDetails.Name.Length == 0)
        {
            result.Code = 11;
            result.Text = "Die Bezeichnung des Zeitzuschlags fehlt.";
            return base.Content(JsonConvert.SerializeObject(result), "application/json");
        }

        if (surchargeDetails.Name.Length > 40)
        {
            result.Code = 12;
            result.Text = "Die Bezeichnung des Zeitzuschlags darf höchstens 40 Zeichen lang sein.";
            return base.Content(JsonConvert.SerializeObject(result), "application/json");
        }

        entity.Name = surchargeDetails.Name;
        entity.eType = (int)surchargeDetails.Type;
        entity.eCalculationType = (int)surchargeDetails.CalculationType;
        // Day is parsed with the invariant culture, which matches the yyyy-MM-dd text GetDetails
        // sends. It is stored for every type, not only the special-day type.
        entity.Day = DateTime.Parse(surchargeDetails.Day, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeLocal);
        entity.UsePresenceTime = surchargeDetails.UsePresenceTime;
        // The mask is rebuilt from scratch, so an unchecked day clears its bit. With no day
        // checked, None is stored.
        WeekDayMask mask = WeekDayMask.None;
        if (surchargeDetails.IsMonday)
        {
            mask |= WeekDayMask.Monday;
        }

        if (surchargeDetails.IsTuesday)
        {
            mask |= WeekDayMask.Tuesday;
        }

        if (surchargeDetails.IsWednesday)
        {
            mask |= WeekDayMask.Wednesday;
        }

        if (surchargeDetails.IsThursday)
        {
            mask |= WeekDayMask.Thursday;
        }

        if (surchargeDetails.IsFriday)
        {
            mask |= WeekDayMask.Friday;
        }

        if (surchargeDetails.IsSaturday)
        {
            mask |= WeekDayMask.Saturday;
        }

        if (surchargeDetails.IsSunday)
        {
            mask |= WeekDayMask.Sunday;
        }

        entity.WeekDayMask = (int)mask;
        if (!TimeSpan.TryParse(surchargeDetails.From, out var from))
        {
            result.Code = 13;
            result.Text = "Der Startwert des Zeitraums hat ein ungültiges Format.";
            return base.Content(JsonConvert.SerializeObject(result), "application/json");
        }

        // "24:00" is the form's end-of-day value. It is replaced with 23:59:59 so that it parses
        // as a TimeSpan within a single day.
        if (surchargeDetails.To == "24:00")
        {
            surchargeDetails.To = "23:59:59";
        }

        if (!TimeSpan.TryParse(surchargeDetails.To, out var to))
        {
            result.Code = 14;
            result.Text = "Der Endwert des Zeitraums hat ein ungültiges Format.";
            return base.Content(JsonConvert.SerializeObject(result), "application/json");
        }

        // Only when From and To are both zero does the sum reach zero; such a range is stored as
        // no period, with both fields null.
        if ((from + to).TotalSeconds == 0.0)
        {
            entity.From = default(TimeSpan?);
            entity.To = default(TimeSpan?);
        }
        else
        {
            // An end of 00:00 after a non-zero start means midnight. For example, 22:00–00:00
            // becomes 22:00–23:59:59.
            if (to.TotalSeconds == 0.0)
            {
                to = new TimeSpan(23, 59, 59);
            }

            // Ranges over midnight such as 22:00–06:00 are rejected with code 15 and must be
            // entered as two surcharges. An equal start and end is rejected too.
            if (to <= from)
            {
                result.Code = 15;
                result.Text = "Der Endwert des Zeitraums liegt vor dem Startwert des Zeitraums. Zeitzuschläge über den Tageswechsel müssen separat definiert werden für vor Mitternacht und nach Mitternacht da diese in Abhängigkeit von Wochentagen oder Feiertagen möglicherweise unterschiedlich bewertet werden.";
                return base.Content(JsonConvert.SerializeObject(result), "application/json");
            }

            entity.From = from;
            // End of day is stored as a null To. For example, the default 00:00–24:00 saves From
            // 00:00 and To null, and GetDetails shows that null as "24:00" again.
            if (to == new TimeSpan(23, 59, 59))
            {
                entity.To = default(TimeSpan?);
            }
            else
            {
                entity.To = to;
            }
        }

        entity.InTo = surchargeDetails.InTo;
        entity.OutFrom = surchargeDetails.OutFrom;
        // Percent and fixed time exclude each other. A positive percent zeroes Fixtime, and
        // otherwise Percent is set to 0 and Fixtime must parse or code 16 is returned.
        if (surchargeDetails.Percent > 0)
        {
            entity.Percent = surchargeDetails.Percent;
            entity.Fixtime = default(TimeSpan);
        }
        else
        {
            entity.Percent = 0;
            if (!TimeSpan.TryParse(surchargeDetails.Fixtime, out var fixtime))
            {
                result.Code = 16;
                result.Text = "Der feste Wert für den Zeitzuschlag hat ein ungültiges Format.";
                return base.Content(JsonConvert.SerializeObject(result), "application/json");
            }

            entity.Fixtime = fixtime;
        }

        // The minimum duration must parse (code 17). A zero minimum duration is stored as null
        // rather than 00:00.
        if (!TimeSpan.TryParse(surchargeDetails.Threshold, out var threshold))
        {
            result.Code = 17;
            result.Text = "Die Mindestdauer für den Zeitzuschlag hat ein ungültiges Format.";
            return base.Content(JsonConvert.SerializeObject(result), "application/json");
        }

        if (threshold.TotalSeconds == 0.0)
        {
            entity.Threshold = default(TimeSpan?);
        }
        else
        {
            entity.Threshold = threshold;
        }

        // The result of TryParse is not checked here. On a parse failure the out value is
        // TimeSpan.Zero, and that zero is what gets stored.
        TimeSpan.TryParse(surchargeDetails.InOutThreshold, out var inOutThreshold);
        entity.InOutThreshold = inOutThreshold;
        TimeSpan.TryParse(surchargeDetails.PrefixSuffixTime, out var prefixSuffixTime);
        entity.PrefixSuffixTime = prefixSuffixTime;
        entity.Prio = surchargeDetails.Prio;
        // Submitted free-field values are merged by FreeFieldId into the surcharge's child rows.
        // Existing rows are overwritten, missing ones are added, and a null value is saved as an
        // empty string.
        if (surchargeDetails.FreeFields != null)
        {
            for (int i = 0; i < surchargeDetails.FreeFields.Length; i++)
            {
                // This searches the entity's navigation collection, not a database query, and
                // FirstOrDefault runs it at once within this iteration.
                tblFREEFIELD_SURCHARGE freeField = entity.tblFREEFIELD_SURCHARGE.Where((tblFREEFIELD_SURCHARGE t) => t.refFreeField == surchargeDetails.FreeFields[i].FreeFieldId).FirstOrDefault();
                if (freeField != null)
                {
                    freeField.Value = surchargeDetails.FreeFields[i].Value ?? string.Empty;
                    continue;
                }

                freeField = new tblFREEFIELD_SURCHARGE
                {
                    refFreeField = surchargeDetails.FreeFields[i].FreeFieldId,
                    Value = surchargeDetails.FreeFields[i].Value ?? string.Empty
                };
                entity.tblFREEFIELD_SURCHARGE.Add(freeField);
            }
        }

        DbHelper.SaveChanges(timecardDB, result, "Fehler beim Einfügen oder Ändern des Zeitzuschlags", true);
        // The Id is read after saving, so an inserted row reports the key the save assigned to it.
        result.Id = entity.Id;
        return base.Content(JsonConvert.SerializeObject(result), "application/json");
    }

    /// <summary>
    /// Builds a change list for one surcharge from tblEVENTLOG. A null id returns an empty list.
    /// Column names get German display labels, and coded values are made readable.
    /// </summary>
    [TcUserAuthorizationFilter(Function = Function.SurchargeConfiguration, Operations = Operation.Read, Order = 0)]
    [HttpGet]
    public ActionResult GetHistory(int? id)
    {
        List<SurchargeHistoryView> history = new List<SurchargeHistoryView>();
        // The counter numbers entries across both loops below, so every history item has a
        // distinct Id.
        if (id.HasValue)
        {
            int counter = 1;
            // Creation metadata columns are left out. Every other logged column of this surcharge
            // row becomes one history entry.
            foreach (tblEVENTLOG log in timecardDB.tblEVENTLOG.Where((tblEVENTLOG t) => t.TableName == "tblSURCHARGE" && t.TablePk == id.Value && t.ColumnName != "Created" && t.ColumnName != "refCreator"))
            {
                string columnName = log.ColumnName;
                string value = log.Value;
                switch (columnName)
                {
                    case "Name":
                        columnName = "Bezeichnung";
                        break;
                    case "Day":
                        columnName = "Spezieller Tag";
                        // The logged Day value is parsed with the invariant culture and reshown in
                        // day.month.year form.
                        value = DateTime.Parse(value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeLocal).ToString("dd.MM.yyyy");
                        break;
                    case "Fixtime":
                        columnName = "Fester Wert";
                        break;
                    case "eType":
                        // Type codes 1, 2 and 3 get names. Any other code is shown as its raw
                        // number.
                        if (value == "1")
                        {
                            value = "Spezieller Tag";
                        }
                        else if (value == "2")
                        {
                            value = "Wochentage";
                        }
                        else if (value == "3")
                        {
                            value = "Feiertag";
                        }

                        columnName = "Typ";
                        break;
                    case "Threshold":
                        columnName = "Mindestzeit für Zuschlag";
                        break;
                    case "WeekDayMask":
                        columnName = "Wochentage";
                        // The log stores the mask as an integer. Bit 1 is Sunday and bits 2
                        // through 0x40 are Monday through Saturday, with Sunday listed last. For
                        // example, 34 (0x22) gives "Mo,Fr".
                        int mask = int.Parse(value);
                        value = string.Empty;
                        if ((mask & 2) != 0)
                        {
                            value += "Mo,";
                        }

                        if ((mask & 4) != 0)
                        {
                            value += "Di,";
                        }

                        if ((mask & 8) != 0)
                        {
                            value += "Mi,";
                        }

                        if ((mask & 0x10) != 0)
                        {
                            value += "Do,";
                        }

                        if ((mask & 0x20) != 0)
                        {
                            value += "Fr,";
                        }

                        if ((mask & 0x40) != 0)
                        {
                            value += "Sa,";
                        }

                        if ((mask & 1) != 0)
                        {
                            value += "So,";
                        }

                        // Trim removes the trailing comma, and a mask of 0 gives an empty string.
                        value = value.Trim(',');
                        break;
                    case "From":
                        columnName = "Zeitraum vom";
                        break;
                    case "To":
                        columnName = "Zeitraum bis";
                        break;
                    case "InOutThreshold":
                        columnName = "Mindestarbeitszeit";
                        break;
                    case "PrefixSuffixTime":
                        columnName = "Folgetag bis";
                        break;
                    case "Prio":
                        columnName = "Priorität";
                        break;
                    case "Percent":
                        columnName = "Prozent";
                        break;
                    case "eCalculationType":
                        columnName = "Kategorie";
                        break;
                    case "UsePresenceTime":
                        // Logged flags are compared with "1". Any other value, including null,
                        // picks the second label.
                        value = ((!(value == "1")) ? "Arbeitszeit" : "Anwesenheitszeit");
                        columnName = "Arbeitszeit/Anwesenheitszeit";
                        break;
                    case "InTo":
                        value = ((!(value == "1")) ? "nein" : "ja");
                        columnName = "Vorher bereits gearbeitet";
                        break;
                    case "OutFrom":
                        value = ((!(value == "1")) ? "nein" : "ja");
                        columnName = "Auch Folgetag";
                        break;
                    case "Deleted":
                        value = ((!(value == "1")) ? "nein" : "ja");
                        columnName = "Gelöscht";
                        break;
                }

                // ActionTimeUser joins the formatted time with the user name that DbHelper
                // resolves for that user at that time.
                SurchargeHistoryView historyItem = new SurchargeHistoryView
                {
                    Id = counter,
                    ActionTime = log.ActionTime,
                    ActionTimeUser = log.ActionTime.ToString("dd.MM.yyyy HH:mm:ss") + " " + DbHelper.GetUserName(timecardDB, log.User, log.ActionTime),
                    eAction = log.eAction,
                    Column = columnName,
                    Value = value
                };
                history.Add(historyItem);
                counter++;
            }

            // Free-field links of this surcharge are found through log entries whose refSurcharge
            // value equals the id. This finds link rows that have since been deleted.
            foreach (tblEVENTLOG freeFieldAbs in timecardDB.tblEVENTLOG.Where((tblEVENTLOG t) => t.TableName == "tblFREEFIELD_SURCHARGE" && t.ColumnName == "refSurcharge" && t.Value == id.Value.ToString()))
            {
                string freeFieldName = "gelöschtes individuelles Feld";
                // If the link row no longer exists, the field name stays at the placeholder label
                // for a deleted field.
                tblFREEFIELD_SURCHARGE freeField = timecardDB.tblFREEFIELD_SURCHARGE.Where((tblFREEFIELD_SURCHARGE t) => t.Id == freeFieldAbs.TablePk).FirstOrDefault();
                if (freeField != null)
                {
                    freeFieldName = freeField.tblFREE_FIELD.Name;
                }

                // All other logged columns of that link row are listed. The refFreeField entry
                // shows the field name instead of the raw key.
                foreach (tblEVENTLOG log2 in timecardDB.tblEVENTLOG.Where((tblEVENTLOG t) => t.TableName == "tblFREEFIELD_SURCHARGE" && t.TablePk == freeFieldAbs.TablePk && t.ColumnName != "refSurcharge"))
                {
                    string columnName2 = log2.ColumnName;
                    string value2 = log2.Value;
                    switch (columnName2)
                    {
                        case "refFreeField":
                            columnName2 = "Individuelles Feld";
                            value2 = freeFieldName;
                            break;
                        case "Value":
                            columnName2 = "Individuelles Feld (" + freeFieldName + ")";
                            break;
                    }

                    SurchargeHistoryView historyItem2 = new SurchargeHistoryView
                    {
                        Id = counter,
                        ActionTime = log2.ActionTime,
                        ActionTimeUser = log2.ActionTime.ToString("dd.MM.yyyy HH:mm:ss") + " " + DbHelper.GetUserName(timecardDB, log2.User, log2.ActionTime),
                        eAction = log2.eAction,
                        Column = columnName2,
                        Value = value2
                    };
                    history.Add(historyItem2);
                    counter++;
                }
            }
        }

        return base.Content(JsonConvert.SerializeObject(history), "application/json");
    }

    /// <summary>
    /// Lists persons affected by this surcharge, using the stored procedure's date ranges. This
    /// action needs the Update operation, unlike the other read actions.
    /// </summary>
    [TcUserAuthorizationFilter(Function = Function.SurchargeConfiguration, Operations = Operation.Update, Order = 0)]
    [HttpGet]
    public ActionResult GetHistoryUsage(int id, bool openPeriod)
    {
        List<HistoryUsageView> history = new List<HistoryUsageView>();
        System.Data.Entity.Core.Objects.ObjectResult<uspAffectedPersonsSurchargeChange_Result> rs = timecardDB.uspAffectedPersonsSurchargeChange((int?)id, null, null);
        // By default the window runs from a fixed early date to ten years ahead, so nearly every
        // range passes the filter.
        DateTime startClosedPeriod = new DateTime(2000, 1, 1);
        DateTime endClosedPeriod = DateTime.Today.AddYears(10);
        // For the open period, the close-date key name is looked up and its date read from the
        // settings. The window then runs from the day after the close date to today, and only when
        // a close date is set.
        if (openPeriod)
        {
            string keyCloseDate = timecardDB.viewSettingsKeyname.Select((viewSettingsKeyname t) => t.KeyCloseDate).First();
            DateTime? closeDate = (from t in timecardDB.tblSETTINGS
                                   where t.Key == keyCloseDate
                                   select t.DateValue).First();
            if (closeDate.HasValue)
            {
                startClosedPeriod = closeDate.Value.AddDays(1.0);
                endClosedPeriod = DateTime.Today;
            }
        }

        foreach (uspAffectedPersonsSurchargeChange_Result rec in rs)
        {
            // A record is kept only if both dates are present, the end is not before the start,
            // and the range overlaps the window.
            if (rec.EndDate.HasValue && rec.StartDate.HasValue && rec.EndDate >= rec.StartDate && rec.EndDate >= startClosedPeriod && rec.StartDate <= endClosedPeriod)
            {
                DateTime startDate = rec.StartDate.Value;
                // The start is clipped to the window. A range beginning before the day after the
                // close date is shown as starting on that day.
                if (startClosedPeriod > startDate)
                {
                    startDate = startClosedPeriod;
                }

                DateTime? endDate = rec.EndDate;
                // An end beyond the window is sent as null, which leaves the range open. With a
                // close date set, a range ending after today has no end date.
                if (rec.EndDate > endClosedPeriod)
                {
                    endDate = default(DateTime?);
                }

                HistoryUsageView view = new HistoryUsageView
                {
                    Id = (rec.Id ?? 0),
                    Firstname = rec.FirstName,
                    Lastname = rec.Surname,
                    Department = rec.Department,
                    StartDate = startDate,
                    EndDate = endDate
                };
                history.Add(view);
            }
        }

        return base.Content(JsonConvert.SerializeObject(history), "application/json");
    }
}
}
