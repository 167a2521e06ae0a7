/*
 * Serves the web pages for managing calculation templates. It lists them as JSON for DevExtreme
 * grids and select boxes, and loads one template with its type-specific extension row, class and
 * surcharge links, carry target and free-field values. It also saves, deletes and reorders
 * templates. On their normal path Update, Delete, SortUp and SortDown fill an ErrorResultView,
 * persist through DbHelper.SaveChanges and then call CheckCalculationOrder, which flags any carry
 * whose target is not ordered after its source. Templates 1 and 2 get special handling, and a
 * close date from tblSETTINGS, compared with FirstUsage, decides whether a template's calculation
 * settings may still change. GetHistory turns audit log rows into German display text, and
 * GetHistoryUsage lists persons affected by a change within a date window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using DevExtreme.AspNet.Mvc;
using DevExtreme.AspNet.Data;
using Newtonsoft.Json;
using Brabenia.TimeCard.WebServer.Models;
using Brabenia.TimeCard.EntityFramework;
using static Brabenia.TimeCard.WebServer.Security.Functions;
using Brabenia.TimeCard.WebServer.Filter;
using Brabenia.TimeCard.WebServer.Data.Models;
using System.Globalization;
using System.Data.Entity;
using TcCore.utils;
using System.Data.Entity.SqlServer;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    [BrabeniaAuthorize]
    [PerformanceTestFilter]
    public partial class CalculationTemplateController : TcDbController
    {
        /// <summary>
        /// Renders the main page. The read right on EvalAccGeneral is checked by the filter
        /// attribute, while the insert, update, delete and full-recalculation rights are looked up
        /// on the session's Webclient and handed to the view as boolean flags.
        /// </summary>
        [TcUserAuthorizationFilter(Function = TcFunctions.EvalAccGeneral, Operations = MayReadData, Order = 0)]
        public ActionResult Index()
        {
            ViewBag.PageName = "Kalkulationsvorlagen";
            // The current person's display name is resolved through DbHelper on the same context
            // the rest of the controller uses.
            ViewBag.Name = DbHelper.GetCurrentPersonName(timecardDB);

            // The Webclient is read from the session with an as-cast, and the permission calls
            // below use it directly, so a Webclient object must be in the session under this key
            // for the page to render.
            Webclient webclient = HttpContext.Session["Webclient"] as Webclient;

            ViewBag.IsInsertAllowed = webclient.IsFunctionAllowed(TcFunctions.EvalAccGeneral, MayInsertData);
            ViewBag.IsUpdateAllowed = webclient.IsFunctionAllowed(TcFunctions.EvalAccGeneral, MayUpdateData);
            ViewBag.IsDeleteAllowed = webclient.IsFunctionAllowed(TcFunctions.EvalAccGeneral, MayDeleteData);
            // Recalculation is governed by its own function, RecalculationFull, with the
            // MayExecuteCalculationRecalc operation, not by the EvalAccGeneral rights used for the
            // three flags above.
            ViewBag.CanRecalculate = webclient.IsFunctionAllowed(TcFunctions.RecalculationFull, MayExecuteCalculationRecalc);
            ViewBag.VersionProfile = Versioning.Version3;
            ViewBag.Magic = "047E0C62-71AF-4B84-A671-7EE12B11C740";
            return View();
        }

        /// <summary>
        /// Returns the template list for the grid as CalculationTemplateView rows. The list is
        /// materialised first, and DataSourceLoader.Load then applies the grid's paging, sorting
        /// and filtering from loadOptions to it in memory.
        /// </summary>
        [TcUserAuthorizationFilter(Function = TcFunctions.EvalAccGeneral, Operations = MayReadData, Order = 0)]
        [HttpGet]
        public ActionResult GetCalculationTemplates(DataSourceLoadOptions loadOptions, bool showActiveOnly)
        {
            // With showActiveOnly the Active filter and the OrderNo sort both run in the database,
            // so inactive templates never reach the client.
            if (showActiveOnly)
            {
                // disabled is the negation of Active, the field a DevExtreme list uses to grey out
                // items. In this branch it is always false because only active rows pass the
                // filter.
                List<CalculationTemplateView> preview = timecardDB.tblCALCULATION.Where(t => t.Active == true).OrderBy(t => t.OrderNo).Select(w => new CalculationTemplateView {
                    Id = w.Id,
                    OrderNo = w.OrderNo,
                    Name = w.Name,
                    LastChange = w.LastChange,
                    IsActive = w.Active,
                    disabled = !w.Active,
                    Type = (CalculationType)w.eType
                }).ToList();

                // The loader result is serialised with Newtonsoft.Json and returned as raw content
                // with the application/json type.
                return Content(JsonConvert.SerializeObject(DataSourceLoader.Load(preview, loadOptions)), "application/json");
            }
            else
            {
                // Without the filter every template is loaded unsorted, and the ordering happens
                // below in memory.
                List<CalculationTemplateView> preview = timecardDB.tblCALCULATION.Select(w => new CalculationTemplateView {
                    Id = w.Id,
                    OrderNo = w.OrderNo,
                    Name = w.Name,
                    LastChange = w.LastChange,
                    IsActive = w.Active,
                    disabled = !w.Active,
                    Type = (CalculationType)w.eType
                }).ToList();

                // Sorting by !IsActive puts active templates first because false sorts before
                // true, and then by OrderNo within each group. For example, active at OrderNo 3,
                // inactive at 1 and active at 2 come out in the order 2, 3, 1.
                return Content(JsonConvert.SerializeObject(DataSourceLoader.Load(preview.OrderBy(t => !t.IsActive).ThenBy(t => t.OrderNo), loadOptions)), "application/json");
            }
        }

        /// <summary>
        /// GetCalculationTemplatesSelect
        /// </summary>
        /// <param name="loadOptions"></param>
        /// <returns></returns>
        [TcUserAuthorizationFilter(Function = TcFunctions.AbsenceRequest, Operations = MayReadData, Order = 0)]
        [HttpGet]
        public ActionResult GetCalculationTemplatesSelect(DataSourceLoadOptions loadOptions, int personId)
        {
            // Builds the choice list for one person: all active templates in OrderNo order, plus
            // any inactive template that the person's current schedule still links. An inactive
            // template already in use by that schedule therefore still appears. Unlike the other
            // readers, this action is authorised through the AbsenceRequest read right.
            List<CalculationTemplateView> preview = timecardDB.tblCALCULATION.Where(t => t.Active == true).OrderBy(t => t.OrderNo).Select(w => new CalculationTemplateView {
                Id = w.Id,
                OrderNo = w.OrderNo,
                Name = w.Name,
                LastChange = w.LastChange,
                IsActive = w.Active,
                disabled = !w.Active,
                Type = (CalculationType)w.eType
            }).ToList();

            // An unknown personId skips the whole lookup chain and yields only the active
            // templates. Each step below likewise stops quietly when its row is missing.
            tblPERSON person = timecardDB.tblPERSON.Where(t => t.Id == personId).FirstOrDefault();
            if (person != null)
            {
                // The time-recording profile is resolved for today. The schedule lookup then asks
                // DbHelper for the last created schedule of that profile for today, passing the
                // argument 8 through unchanged.
                tblTREC_PROFILE tRecProfile = DbHelper.GetTRecProfile(timecardDB, person, DateTime.Today);
                if (tRecProfile != null)
                {
                    tblSCHEDULE schedulePer = DbHelper.GetLastCreatedSchedule(timecardDB, tRecProfile.Id, DateTime.Today, 8);
                    if (schedulePer != null)
                    {
                        // Only the first tblSCHEDULE_MULTIPLE entry of that schedule is inspected;
                        // further entries are not consulted.
                        tblSCHEDULE_MULTIPLE multipleTransac = schedulePer.tblSCHEDULE_MULTIPLE.FirstOrDefault();
                        if (multipleTransac != null)
                        {
                            foreach (ltblSCHEDULE_CALCULATION loadSC in multipleTransac.ltblSCHEDULE_CALCULATION)
                            {
                                // Each linked template is fetched by key. Active ones are skipped
                                // because the query above already holds them, and keys without a
                                // row are ignored.
                                tblCALCULATION schedTemplate = timecardDB.tblCALCULATION.Find(loadSC.refCalculation);
                                if ((schedTemplate != null) && (!schedTemplate.Active))
                                {
                                    CalculationTemplateView calTempView = new CalculationTemplateView
                                    {
                                        Id = schedTemplate.Id,
                                        OrderNo = schedTemplate.OrderNo,
                                        Name = schedTemplate.Name,
                                        LastChange = schedTemplate.LastChange,
                                        IsActive = schedTemplate.Active,
                                        disabled = !schedTemplate.Active,
                                        Type = (CalculationType)schedTemplate.eType
                                    };

                                    // Added inactive templates are appended after the sorted
                                    // active list, in the order the schedule links are enumerated,
                                    // unless loadOptions asks for a different sort.
                                    preview.Add(calTempView);
                                }
                            }
                        }
                    }
                }
            }

            // The combined list goes through the same DataSourceLoader step as the grid actions.
            return Content(JsonConvert.SerializeObject(DataSourceLoader.Load(preview, loadOptions)), "application/json");
        }

        /// <summary>
        /// Returns one template as CalculationTemplateDetailsView JSON for the edit form. The view
        /// is first filled with defaults and Id -1. When no template with the Id exists, these
        /// defaults come back as the starting point for a new template, still with the full
        /// free-field list. Otherwise the stored columns, links, type-specific extension and carry
        /// settings overwrite the defaults, and IsUsed, IsClosed and firstUsedDate are derived.
        /// </summary>
        [HttpGet]
        [TcUserAuthorizationFilter(Function = TcFunctions.EvalAccGeneral, Operations = MayReadData, Order = 0)]
        public ActionResult GetDetails(int Id)
        {
            // IsSystem is set from the requested Id alone, before the row is looked up, so Id 1 or
            // 2 is reported as a system template even when no row is found.
            CalculationTemplateDetailsView calculationTemplateDetails = new CalculationTemplateDetailsView
            {
                Id = -1,
                Name = string.Empty,
                ClassIds = new int[0],
                ClassNames = string.Empty,
                Type = CalculationType.CalculationWorktime,
                IsUsed = false,
                IsClosed = false,
                IsSystem = (Id == 1) || (Id == 2) ? true : false,
                IsSystemAccount = false,
                IsHidden = false,
                DefaultMonthOverview = false,
                LimitMin = null,
                LimitMax = null,
                DynamicLimitMax = false,
                Threshold = null,
                SubtractIfLess = false,
                SubtractIfEqual = false,
                SubtractIfMore = false,
                Period = PeriodType.PeriodDay, 
                TargetType = CalculationTargetType.PaidWorkingTime,
                HasCarry = false,
                OutputPeriodValue = CalcExtPeriodValue.ValueBeforeSubtractingLimits,
                IsActive = true,
                AbsenceId = null,
                OutputFormat = CalcOutputFormat.Hours,
                AbsenceTargetValue = null,
                ProjectId = null,
                WorkOperationId = null,
                ProjectTargetValue = null,
                SurchargeIds = new int[0],
                InputCalculationId = null,
                PeriodValue = CalcExtPeriodValue.ValueBeforeSubtractingLimits,
                IsFactorPercent = true,
                Factor = 100.0f,
                UseScript = false,
                Script = string.Empty,
                FreeFields = null,
                OutputCalculationName = string.Empty,
                OutputCalculationId = -1,
                AbsenceName = string.Empty,
                InputCalculationName = string.Empty,
                ProjectName = string.Empty,
                WorkOperationName = string.Empty,
                SurchargeNames = string.Empty,
                BalanceAddToTotal = true,
                BalanceDateAdd = 0,
                NegativValue = false,
                OrderNo = 0,
                IsImport = false
            };

            // AsNoTracking loads a copy that the context does not track, so this action only reads
            // and changes nothing.
            tblCALCULATION calculationTemplate = timecardDB.tblCALCULATION.AsNoTracking().Where(t => t.Id == Id).FirstOrDefault();
            if (calculationTemplate != null)
            {
                calculationTemplateDetails.Id = Id;
                calculationTemplateDetails.Name = calculationTemplate.Name;
                // The integer columns eType, ePeriodType and eTargetType are cast straight to
                // their enums, so a stored code without an enum member passes through as a bare
                // number.
                calculationTemplateDetails.Type = (CalculationType)calculationTemplate.eType;
                calculationTemplateDetails.Period = (PeriodType)calculationTemplate.ePeriodType;
                calculationTemplateDetails.TargetType = (CalculationTargetType)calculationTemplate.eTargetType;
                // Where a flag column is nullable, the (bool) cast requires it to hold a value
                // when it is read.
                calculationTemplateDetails.IsSystemAccount = (bool)calculationTemplate.SystemAccount;
                calculationTemplateDetails.IsHidden = (bool)calculationTemplate.Hidden;
                calculationTemplateDetails.DefaultMonthOverview = (bool)calculationTemplate.DefaultMonthOverview;
                calculationTemplateDetails.IsActive = calculationTemplate.Active;
                calculationTemplateDetails.LimitMin = calculationTemplate.LimitMin;
                calculationTemplateDetails.LimitMax = calculationTemplate.LimitMax;
                calculationTemplateDetails.DynamicLimitMax = (bool)calculationTemplate.DynamicLimitMax;
                calculationTemplateDetails.Threshold = calculationTemplate.Threshold;
                calculationTemplateDetails.SubtractIfLess = (bool)calculationTemplate.SubtractIfLess;
                calculationTemplateDetails.SubtractIfEqual = (bool)calculationTemplate.SubtractIfEqual;
                calculationTemplateDetails.SubtractIfMore = (bool)calculationTemplate.SubtractIfMore;
                calculationTemplateDetails.UseScript = (bool)calculationTemplate.UseScript;
                calculationTemplateDetails.Script = calculationTemplate.Script;

                // ClassIds always ends up as an array, empty when the template has no classes, so
                // the client never receives null here.
                if (calculationTemplate.tblCLASS.Any())
                {
                    calculationTemplateDetails.ClassIds = calculationTemplate.tblCLASS.Select(t => t.Id).ToArray();
                }
                else
                {
                    calculationTemplateDetails.ClassIds = new int[0];
                }
                // Despite its name, separator accumulates the joined class names: a "$" is
                // inserted only between names, so classes "A" and "B" give "A$B" and one class
                // gives just its name. Update splits ClassNames on the same character when
                // importing.
                string separator = string.Empty;
                foreach (var className in calculationTemplate.tblCLASS.Select(t => t.Name))
                {
                    if (separator.Length > 0)
                    {
                        separator += "$";
                    }
                    separator += className;
                }
                calculationTemplateDetails.ClassNames = separator;

                // Only the extension matching the stored type is read; the other type-specific
                // fields keep their defaults. CalculationWorktime has no case and so only carries
                // the common columns.
                switch (calculationTemplateDetails.Type)
                {
                    case CalculationType.CalculationAbsence:
                        // Only the first absence extension row is used. If none exists, AbsenceId
                        // stays null and the absence fields keep their defaults.
                        ltblCALC_EXT_ABSENCE calcAbsence = calculationTemplate.ltblCALC_EXT_ABSENCE.FirstOrDefault();
                        if (calcAbsence != null)  
                        { 
                            calculationTemplateDetails.AbsenceId = calcAbsence.refAbsence;
                            // The absence name is fetched in a separate query for display. A
                            // reference to a missing absence gives a null name, not an error.
                            calculationTemplateDetails.AbsenceName = timecardDB.tblABSENCE.Where(t => t.Id == calcAbsence.refAbsence).Select(t => t.Name).FirstOrDefault();
                            calculationTemplateDetails.OutputFormat = (CalcOutputFormat)calcAbsence.eOutputFormat;
                            calculationTemplateDetails.AbsenceTargetValue = calcAbsence.TargetValue;
                        }
                        break;
                    case CalculationType.CalculationProject:
                        ltblCALC_EXT_PROJECT calcProject = calculationTemplate.ltblCALC_EXT_PROJECT.FirstOrDefault();
                        if (calcProject != null)
                        {
                            calculationTemplateDetails.ProjectId = calcProject.refProject;
                            // Project and work-operation names are looked up the same way.
                            // refWorkOperation may be null, in which case the name query matches
                            // no row and WorkOperationName becomes null.
                            calculationTemplateDetails.ProjectName = timecardDB.tblPROJECT.Where(t => t.Id == calcProject.refProject).Select(t => t.Name).FirstOrDefault();
                            calculationTemplateDetails.WorkOperationId = calcProject.refWorkOperation;
                            calculationTemplateDetails.WorkOperationName = timecardDB.tblWORK_OPERATIONS.Where(t => t.Id == calcProject.refWorkOperation).Select(t => t.Name).FirstOrDefault();
                            calculationTemplateDetails.ProjectTargetValue = calcProject.TargetValue;
                        }
                        break;
                    case CalculationType.CalculationSurcharge:
                        // Surcharges are the one type linked many-to-many instead of through an
                        // extension row. Ids and "$"-joined names are built in the same way as for
                        // classes.
                        calculationTemplateDetails.SurchargeIds = calculationTemplate.tblSURCHARGE.Select(t => t.Id).ToArray();
                        string separator1 = string.Empty;
                        foreach (var surchargeName in calculationTemplate.tblSURCHARGE.Select(t => t.Name))
                        {
                            if (separator1.Length > 0)
                            {
                                separator1 += "$";
                            }
                            separator1 += surchargeName;
                        }
                        calculationTemplateDetails.SurchargeNames = separator1;
                        break;
                    case CalculationType.CalculationExt:
                        // A follow-up calculation takes from the first ltblCALC_EXT_CALCULATION
                        // row its input template, which of that template's values is used, and the
                        // factor with its percent flag. Without such a row the defaults of 100
                        // with percent set remain.
                        ltblCALC_EXT_CALCULATION calcCalculation = calculationTemplate.ltblCALC_EXT_CALCULATION.FirstOrDefault();
                        if (calcCalculation != null)
                        {
                            calculationTemplateDetails.InputCalculationId = calcCalculation.refInputCalculation;
                            calculationTemplateDetails.InputCalculationName = timecardDB.tblCALCULATION.Where(t => t.Id == calcCalculation.refInputCalculation).Select(t => t.Name).FirstOrDefault();
                            calculationTemplateDetails.PeriodValue = (CalcExtPeriodValue)calcCalculation.ePeriodValueType;
                            calculationTemplateDetails.IsFactorPercent = calcCalculation.Percent;
                            calculationTemplateDetails.Factor = calcCalculation.Factor;
                        }
                        break;
                }

                // A carry exists exactly when the template has a tblCALCULATION_OUT row, HasCarry
                // mirrors that, and only the first such row is read.
                tblCALCULATION_OUT calculationOut = calculationTemplate.tblCALCULATION_OUT.FirstOrDefault();
                if (calculationOut == null)
                {
                    // These repeat the initial defaults so that the no-carry case is explicit;
                    // OutputCalculationName keeps its empty default.
                    calculationTemplateDetails.HasCarry = false;
                    calculationTemplateDetails.OutputPeriodValue = CalcExtPeriodValue.ValueBeforeSubtractingLimits;
                    calculationTemplateDetails.OutputCalculationId = -1;
                    calculationTemplateDetails.BalanceDateAdd = 0;
                    calculationTemplateDetails.BalanceAddToTotal = true;
                    calculationTemplateDetails.NegativValue = false;
                }
                else
                {
                    calculationTemplateDetails.HasCarry = true;
                    calculationTemplateDetails.OutputPeriodValue = (CalcExtPeriodValue)calculationOut.ePeriodValueType;
                    calculationTemplateDetails.OutputCalculationId = calculationOut.refOutputCalculation;
                    calculationTemplateDetails.OutputCalculationName = timecardDB.tblCALCULATION.Where(t => t.Id == calculationOut.refOutputCalculation).Select(t => t.Name).FirstOrDefault();
                    // BalanceDateAdd is widened to int here, while Update writes it back narrowed
                    // to a byte.
                    calculationTemplateDetails.BalanceDateAdd = (int)calculationOut.BalanceDateAdd;
                    calculationTemplateDetails.BalanceAddToTotal = calculationOut.BalanceAddToTotal;
                    calculationTemplateDetails.NegativValue = calculationOut.NegativValue;
                }

                // IsUsed is true when the template has calculation accounts, is a system template,
                // is the carry target of any template, or is the input of any follow-up
                // calculation. Delete refuses with code 12 on the same carry-target test.
                calculationTemplateDetails.IsUsed = (calculationTemplate.tblCALC_ACCOUNT.Any() || calculationTemplateDetails.IsSystem || timecardDB.tblCALCULATION_OUT.Where(t => t.refOutputCalculation == calculationTemplate.Id).Any() || timecardDB.ltblCALC_EXT_CALCULATION.Where(t => t.refInputCalculation == calculationTemplate.Id).Any()) ? true : false;

                // The close date is stored in tblSETTINGS under a key name taken from
                // viewSettingsKeyname. Both queries use First, so each needs at least one row,
                // while the date value itself may be null.
                string keyCloseDate = timecardDB.viewSettingsKeyname.Select(t => t.KeyCloseDate).First();
                DateTime? closeDate = timecardDB.tblSETTINGS.Where(t => t.Key == keyCloseDate).Select(t => t.DateValue).First();
                DateTime firstUsedDate = FirstUsage(Id);
                // IsClosed is true when the first use falls on or before the close date's day,
                // whatever its time of day. A first use on the 10th with a close date on the 15th
                // is closed; a first use on the 16th is not. Without a close date nothing is
                // closed.
                if ((closeDate.HasValue) && (firstUsedDate <= closeDate.Value.Date))
                {
                    calculationTemplateDetails.IsClosed = true;
                }
                else
                {
                    calculationTemplateDetails.IsClosed = false;
                }

                try
                {
                    // The first-use date goes to the client as a "dd.MM.yyyy" string, not as a
                    // DateTime value.
                    calculationTemplateDetails.firstUsedDate = firstUsedDate.ToString("dd.MM.yyyy");
                }
                catch (Exception ex)
                {
                    // A formatting failure is logged at debug level as serialised JSON and does
                    // not fail the request; the client then gets an empty date string.
                    log.Debug(JsonConvert.SerializeObject(ex));

                    calculationTemplateDetails.firstUsedDate = string.Empty;
                }
            }

            // The free-field list is built for new and existing templates alike. Every active free
            // field with eType 7 gets an entry in OrderNo order, so the form always receives the
            // complete set.
            List<FreeFieldEntryView> listFreeFieldEntryView = new List<FreeFieldEntryView>();
            foreach (tblFREE_FIELD freeField in timecardDB.tblFREE_FIELD.AsNoTracking().Where(t => (t.eType == 7) && (t.Active)).OrderBy(t => t.OrderNo))
            {
                // Id -1 with an empty Value marks a field for which the template has no stored
                // value yet. Update matches entries by FreeFieldId, not by this Id.
                FreeFieldEntryView fieldEntryView = new FreeFieldEntryView
                {
                    Id = -1,
                    FreeFieldId = freeField.Id,
                    DataType = freeField.eDataType,
                    Name = freeField.Name,
                    Lookup = freeField.Lookup,
                    Value = string.Empty
                };
                if (calculationTemplate != null)
                {
                    // Each free field costs one query against tblFREEFIELD_CALCULATION, and only
                    // the first row for that pair of field and template is used.
                    tblFREEFIELD_CALCULATION freeFieldCalculation = timecardDB.tblFREEFIELD_CALCULATION.AsNoTracking().Where(t => (t.refFreeField == freeField.Id) && (t.refCalculation == calculationTemplate.Id)).FirstOrDefault();
                    if (freeFieldCalculation != null)
                    {
                        fieldEntryView.Id = freeFieldCalculation.Id;
                        fieldEntryView.Value = freeFieldCalculation.Value;
                    }
                }
                listFreeFieldEntryView.Add(fieldEntryView);
            }
            // FreeFields is replaced here for both outcomes, so the null default above never
            // reaches the client.
            calculationTemplateDetails.FreeFields = listFreeFieldEntryView.ToArray();

            return Content(JsonConvert.SerializeObject(calculationTemplateDetails), "application/json");
        }

        /// <summary>
        /// Checks that every carry goes forward in the calculation order. Templates are walked by
        /// OrderNo, and for each one with a tblCALCULATION_OUT row the target must have a strictly
        /// greater OrderNo. The first violation sets Code -1 with an explanatory text and stops the
        /// walk. Callers invoke it after saving, so it undoes nothing and only turns a success
        /// result into a warning.
        /// </summary>
        private void CheckCalculationOrder(ErrorResultView result)
        {
            // An earlier non-zero code is left untouched, so this check never overwrites a more
            // specific failure message.
            if (result.Code != 0)
            {
                return;
            }
            foreach (var calculation in timecardDB.tblCALCULATION.OrderBy(t => t.OrderNo))
            {
                // Only the first carry row of each template is checked, matching how GetDetails
                // and Update handle at most one carry.
                tblCALCULATION_OUT calculationOut = calculation.tblCALCULATION_OUT.FirstOrDefault();
                if (calculationOut != null)
                {
                    // A carry pointing to a template that no longer exists is skipped rather than
                    // reported.
                    var outputCalc = timecardDB.tblCALCULATION.Where(t => t.Id == calculationOut.refOutputCalculation).FirstOrDefault();
                    if (outputCalc != null)
                    {
                        // Equal OrderNo also counts as a violation. Template A at OrderNo 3
                        // carrying into B at OrderNo 2 or 3 is reported, while a carry into
                        // OrderNo 4 passes.
                        if (outputCalc.OrderNo <= calculation.OrderNo)
                        {
                            result.Code = -1;
                            var calcFrom = calculation.Name;
                            var calcTo = outputCalc.Name;
                            result.Text = $"Von der Kalkulationsvorlage {calcFrom} gibt es Überträge in die Kalkulationvorlage {calcTo}, diese wird aber zuvor berechnet. Bei der Berechnung können keine Überträge aus einer nachfolgenden Kalkulationsvorlage berücksichtigt werden. Bitte ändern Sie die Reihenfolge der Kalkulationsvorlagen entsprechend.";
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Löscht eine Kalkulationsvorlage
        /// </summary>
        /// <param name="Id">Die Id der Kalkulationsvorlage, die gelöscht werden soll</param>
        /// <returns></returns>
        [HttpGet]
        [TcUserAuthorizationFilter(Function = TcFunctions.EvalAccGeneral, Operations = MayDeleteData, Order = 0)]
        public ActionResult Delete(int Id)
        {
            // The result starts as success with Id -1. Codes 10, 11 and 12 each return before any
            // change is made, so only the last path touches the database.
            ErrorResultView result = new ErrorResultView
            {
                Code = 0,
                Text = "Die ausgewählte Kalkulationsvorlage wurde gelöscht.",
                Id = -1
            };

            // Find checks the context's tracked entities first and otherwise queries by primary
            // key.
            tblCALCULATION calTem = timecardDB.tblCALCULATION.Find(Id);
            if (calTem == null)
            {
                result.Code = 10;
                result.Text = "Die zu löschende Kalkulationsvorlage existiert nicht mehr.";

                return Content(JsonConvert.SerializeObject(result), "application/json");
            }
            else if (Id <= 2)
            {
                result.Code = 11;
                result.Text = "Die zu löschende Kalkulationsvorlage ist eine Systemvorlage welche nicht gelöscht werden kann.";
                return Content(JsonConvert.SerializeObject(result), "application/json");
            }
            else if (timecardDB.tblCALCULATION_OUT.Where(t => t.refOutputCalculation == Id).Any())
            {
                result.Code = 12;
                result.Text = "In die zu löschende Kalkulationsvorlage werden Überträge aus einem anderen Kalkulationskonto geschrieben, daher ist ein Löschen nicht möglich.";
                return Content(JsonConvert.SerializeObject(result), "application/json");
            }

            // Setting the entry state to Deleted removes the row at the next SaveChanges. This
            // method does not remove the template's extension rows, links or accounts itself.
            timecardDB.Entry(calTem).State = EntityState.Deleted;
            // DbHelper.SaveChanges receives the result object and the error text to use for a
            // failed save.
            DbHelper.SaveChanges(timecardDB, result, "Fehler beim Löschen der Kalkulationsvorlage", true);
            // The order check runs after the delete has been saved, over the remaining templates.
            CheckCalculationOrder(result);
            return Content(JsonConvert.SerializeObject(result), "application/json");
        }

        /// <summary>
        /// Ändert die Sortierung einer Kalkulationsvorlage. Die Kalkulationsvorlage mit der übergebenen Id wird eins nach oben gewandert, sofern
        /// es eine andere Kalkulationsvorlage gibt, welche bisher direkt darüber ist.
        /// </summary>
        /// <param name="Id">Die Id der zu verschiebenden Kalkulationsvorlage</param>
        /// <returns></returns>
        [HttpGet]
        [TcUserAuthorizationFilter(Function = TcFunctions.EvalAccGeneral, Operations = MayUpdateData, Order = 0)]
        public ActionResult SortUp(int Id)
        {
            // Swaps OrderNo with the template directly before it in the current OrderNo sequence.
            // When the template is already first, the loop stops without any change, but
            // SaveChanges still runs and the success text is returned.
            ErrorResultView result = new ErrorResultView
            {
                Code = 0,
                Text = "Die Reihenfolge der Kalkulationkonten wurde geändert.",
                Id = -1
            };

            // The existence check only guards the 'gone' message; the swap itself works from the
            // ordered list below.
            tblCALCULATION calTem = timecardDB.tblCALCULATION.Find(Id);
            if (calTem == null)
            {
                result.Code = 10;
                result.Text = "Die zu verschiebende Kalkulationsvorlage existiert nicht mehr.";

                return Content(JsonConvert.SerializeObject(result), "application/json");
            }

            tblCALCULATION higherTem = null;
            // The query is materialised with ToList before any row is changed. The entities are
            // tracked, so the swapped OrderNo values are stored by the save below.
            foreach (var dbTem in timecardDB.tblCALCULATION.OrderBy(t => t.OrderNo).ToList())
            {
                if (dbTem.Id == Id)
                {
                    // higherTem always holds the previous row of the walk. For OrderNo values 1, 2
                    // and 5 with the template at 5, the row at 2 is higherTem, and after the swap
                    // the template has 2 and the other row has 5.
                    if (higherTem == null)
                    {
                        break;
                    }
                    else
                    {
                        var temp = higherTem.OrderNo;
                        higherTem.OrderNo = dbTem.OrderNo;
                        dbTem.OrderNo = temp;
                        break;
                    }
                }
                higherTem = dbTem;
            }
            // A swap that makes a carry point backwards is still saved; CheckCalculationOrder only
            // reports it afterwards.
            DbHelper.SaveChanges(timecardDB, result, "Fehler beim Ändern der Reihenfolge der Kalkulationskonten", true);
            CheckCalculationOrder(result);
            return Content(JsonConvert.SerializeObject(result), "application/json");
        }

        /// <summary>
        /// Ändert die Sortierung einer Kalkulationsvorlage. Die Kalkulationsvorlage mit der übergebenen Id wird eins nach unten gewandert, sofern
        /// es eine andere Kalkulationsvorlage gibt, welche bisher direkt darunter ist.
        /// </summary>
        /// <param name="Id">Die Id der zu verschiebenden Kalkulationsvorlage</param>
        /// <returns></returns>
        [HttpGet]
        [TcUserAuthorizationFilter(Function = TcFunctions.EvalAccGeneral, Operations = MayUpdateData, Order = 0)]
        public ActionResult SortDown(int Id)
        {
            // Mirror image of SortUp: swaps OrderNo with the template directly after it. When the
            // template is last there is no following row, nothing changes, and the success text is
            // still returned.
            ErrorResultView result = new ErrorResultView
            {
                Code = 0,
                Text = "Die Reihenfolge der Kalkulationkonten wurde geändert.",
                Id = -1
            };

            tblCALCULATION calTem = timecardDB.tblCALCULATION.Find(Id);
            if (calTem == null)
            {
                result.Code = 10;
                result.Text = "Die zu verschiebende Kalkulationsvorlage existiert nicht mehr.";

                return Content(JsonConvert.SerializeObject(result), "application/json");
            }

            tblCALCULATION lowerTem = null;
            foreach (var dbTem in timecardDB.tblCALCULATION.OrderBy(t => t.OrderNo).ToList())
            {
                // lowerTem is set on the matching row. On the next iteration that row and the
                // current one exchange values and the loop ends. With OrderNo values 1, 4 and 6
                // and the template at 4, the template ends at 6 and the other row moves to 4.
                if (lowerTem != null)
                {
                    var temp = lowerTem.OrderNo;
                    lowerTem.OrderNo = dbTem.OrderNo;
                    dbTem.OrderNo = temp;
                    break;
                }
                if (dbTem.Id == Id)
                {
                    lowerTem = dbTem;
                }
            }
            // The save and the order check run whether or not a swap happened.
            DbHelper.SaveChanges(timecardDB, result, "Fehler beim Ändern der Reihenfolge der Kalkulationskonten", true);
            CheckCalculationOrder(result);
            return Content(JsonConvert.SerializeObject(result), "application/json");
        }

        /// <summary>
        /// Inserts or updates a template from the posted view. Steps in order: reject a duplicate
        /// name; pin type, period and target for templates 1 and 2; create and position a new row
        /// when the Id is unknown; validate and set the name; work out whether the template is
        /// closed. Then the always-editable flags, classes, type-specific data (only when neither
        /// closed nor fixed), limits and carry (only when not closed) and free fields are copied.
        /// Every early return happens before SaveChanges, so nothing of that request is stored.
        /// </summary>
        [HttpPost]
        [TcUserAuthorizationFilter(Function = TcFunctions.EvalAccGeneral, Operations = MayInsertData | MayUpdateData, Order = 0)]
        public ActionResult Update(CalculationTemplateDetailsView calculationTemplateDetails)
        {
            // result.Id starts as the posted Id and is replaced with the stored Id at the end,
            // which gives a new template its generated key for the client.
            ErrorResultView result = new ErrorResultView
            {
                Code = 0,
                Text = "Die ausgewählte Kalkulationsvorlage wurde geändert.",
                Id = calculationTemplateDetails.Id
            };

            // Names must be unique across all templates. The posted Id is excluded, so a template
            // can keep its own name on update.
            if (timecardDB.tblCALCULATION.Where(t => (t.Id != calculationTemplateDetails.Id) && (t.Name == calculationTemplateDetails.Name)).Count() > 0)
            {
                result.Code = 11;
                result.Text = "Eine Kalkulationsvorlage mit dieser Bezeichnung existiert bereits. Ein Import/eine Neuanlage kann deswegen nicht durchgeführt werden.";
                return Content(JsonConvert.SerializeObject(result), "application/json");
            }

            // For Id 1 and Id 2 the type, period and target type in the posted view are
            // overwritten with fixed values. isFixed later keeps these columns of the row from
            // being written.
            if (calculationTemplateDetails.Id == 1)
            {
                calculationTemplateDetails.Type = CalculationType.CalculationWorktime;
                calculationTemplateDetails.Period = PeriodType.PeriodMonth;
                calculationTemplateDetails.TargetType = CalculationTargetType.CreditHours;
            }
            if (calculationTemplateDetails.Id == 2)
            {
                calculationTemplateDetails.Type = CalculationType.CalculationAbsence;
                calculationTemplateDetails.Period = PeriodType.PeriodYear;
                calculationTemplateDetails.TargetType = CalculationTargetType.PaidWorkingTime;
            }

            // Find returns null for any Id without a row, including the -1 that GetDetails hands
            // out for a new template, and that selects the insert path.
            tblCALCULATION calculation = timecardDB.tblCALCULATION.Find(calculationTemplateDetails.Id);
            if (calculation == null)
            {
                #region Insert
                // eine völlig neue Kalkulationsvorlage
                calculation = new tblCALCULATION();
                // Adding the entity to the set only marks it for insertion; it gets its key at the
                // SaveChanges further down.
                timecardDB.tblCALCULATION.Add(calculation);
                result.Text = "Die neue Kalkulationsvorlage wurde hinzugefügt.";

                // For an insert, the posted OrderNo is not a position but the Id of the template
                // after which the new one goes, and a negative value puts it first. All existing
                // templates are renumbered 1, 2, 3 and so on in their current order, leaving a gap
                // for the new row. With existing Ids 5 and 7 at OrderNo 1 and 2 and a posted
                // OrderNo of 5, Id 5 gets 1, the new row 2 and Id 7 gets 3.
                int counter = 1;
                if (calculationTemplateDetails.OrderNo < 0)
                {
                    calculation.OrderNo = 1;
                    counter = 2;
                }
                // The query reads from the database, so the added but unsaved row is not part of
                // this loop. Its number is only set through the Id match or the negative case;
                // otherwise it is not assigned here.
                foreach(var t in timecardDB.tblCALCULATION.OrderBy(t => t.OrderNo))
                {
                    t.OrderNo = counter;
                    counter++;
                    if (t.Id == calculationTemplateDetails.OrderNo)
                    {
                        calculation.OrderNo = counter;
                        counter++;
                    }
                }
                #endregion Insert
            }

            // The name checks come after the insert preparation. A rejected name returns before
            // SaveChanges, so the added row and the renumbering are never stored.
            if (string.IsNullOrEmpty(calculationTemplateDetails.Name))
            {
                result.Code = 12;
                result.Text = "Die Bezeichnung der Kalkulationsvorlage fehlt.";

                return Content(JsonConvert.SerializeObject(result), "application/json");
            }
            else if (calculationTemplateDetails.Name.Length > 40)
            {
                result.Code = 13;
                result.Text = "Die Bezeichnung der Kalkulationsvorlage darf höchstens 40 Zeichen lang sein.";

                return Content(JsonConvert.SerializeObject(result), "application/json");
            }
            calculation.Name = calculationTemplateDetails.Name;

            // isFixed is based on the row's own key. A new row has no generated key yet, so a new
            // template is never fixed.
            bool isFixed = (calculation.Id >= 1) && (calculation.Id <= 2) ? true : false;

            // The close date is read as in GetDetails, with the same requirement that both queries
            // find a row.
            string keyCloseDate = timecardDB.viewSettingsKeyname.Select(t => t.KeyCloseDate).First();
            DateTime? closeDate = timecardDB.tblSETTINGS.Where(t => t.Key == keyCloseDate).Select(t => t.DateValue).First();
            var closed = false;
            if (closeDate.HasValue)
            {
                // closed is true only when a close date exists and FirstUsage for this template
                // falls on or before that date's day.
                DateTime firstUsedDate = FirstUsage(calculation.Id);
                if (firstUsedDate <= closeDate.Value.Date)
                {
                    closed = true;
                }
            }

            // Active, the system-account flag, Hidden and DefaultMonthOverview are written even
            // for closed and fixed templates.
            calculation.Active = calculationTemplateDetails.IsActive;
            calculation.SystemAccount = calculationTemplateDetails.IsSystemAccount;
            calculation.Hidden = calculationTemplateDetails.IsHidden;
            calculation.DefaultMonthOverview = calculationTemplateDetails.DefaultMonthOverview;
            // On import, classes arrive as "$"-joined names, as GetDetails produces them, and are
            // resolved to Ids. The first unknown name aborts with code 36 before anything is
            // saved, so "A$X" with no class X stops at X.
            if ((calculationTemplateDetails.IsImport) && (!string.IsNullOrEmpty(calculationTemplateDetails.ClassNames)))
            {
                List<int> ids = new List<int>();
                var classNames = calculationTemplateDetails.ClassNames.Split('$');
                for (int i = 0; i < classNames.Length; i++)
                {
                    var className = classNames[i];
                    // DefaultIfEmpty(0) turns a name with no match into 0, which the <= 0 test
                    // below catches.
                    var classId = timecardDB.tblCLASS.Where(t => t.Name == className).Select(t => t.Id).DefaultIfEmpty(0).FirstOrDefault();
                    if (classId <= 0)
                    {
                        result.Code = 36;
                        result.Text = "Der Import ist nicht möglich, da die Klasse  <i>" + className + "</i> nicht vorhanden ist.<br/><br/>Bitte legen Sie über <i>Klassen verwalten</i> vor dem Import die Klasse <i>" + className + "</i> an.";
                        return Content(JsonConvert.SerializeObject(result), "application/json");
                    }
                    ids.Add(classId);
                }
                calculationTemplateDetails.ClassIds = ids.ToArray();
            }
            // A null ClassIds is treated as an empty selection, which removes every class link in
            // the second pass below.
            if (calculationTemplateDetails.ClassIds == null)
            {
                calculationTemplateDetails.ClassIds = new int[0];
            }
            var classCount = calculationTemplateDetails.ClassIds.Length;
            // Classes are synchronised in two passes. First every selected Id that is not yet
            // linked is added, and Ids with no class row are skipped silently. Then links that the
            // database holds but the selection lacks are removed.
            for (int i = 0; i < classCount; i++)
            {
                if (!(calculation.tblCLASS.Where(t => t.Id == calculationTemplateDetails.ClassIds[i]).Any()))
                {
                    // Eine Klasse, die bisher nicht in dem Kalkulationskonto enthalten war. Diese nun hinzufügen.
                    var tblCLASS = timecardDB.tblCLASS.Find(calculationTemplateDetails.ClassIds[i]);
                    if (tblCLASS != null)
                    {
                        calculation.tblCLASS.Add(tblCLASS);
                    }
                }
            }

            // Ermitteln, zu welchen Klassen dieser RT derzeit zugeordnet ist. Die Gruppen, die nun im Frontend nicht mehr markiert sind, kommen in das Array remClassIds.
            // Diese RT-Klasse-Verbindungen müssen wieder entfernt werden. 
            int[] classIdsFromDB = timecardDB.tblCALCULATION.Where(t => t.Id == calculationTemplateDetails.Id).SelectMany(t => t.tblCLASS).Select(t => t.Id).ToArray();
            // The current links are read from the database by the posted Id, so links added above
            // in memory are not among them, and for a new template nothing is found. Stored 1, 2
            // and 3 with 2 and 4 selected means 1 and 3 are removed here.
            int[] remClassIds = classIdsFromDB.Except(calculationTemplateDetails.ClassIds).ToArray();

            int classIdsRemoved = remClassIds.Length;
            for (int i = 0; i < classIdsRemoved; i++)
            {
                var tblCLASS = timecardDB.tblCLASS.Find(remClassIds[i]);
                if (tblCLASS != null)
                {
                    // Removing from the navigation collection drops only the link, not the class
                    // row.
                    calculation.tblCLASS.Remove(tblCLASS);
                }
            }

            // Type, period, target type, script and the type-specific extension can only be
            // written while the template is neither closed nor fixed; otherwise the posted values
            // for them are ignored.
            if (!closed && !isFixed)
            {
                calculation.eType = (int)calculationTemplateDetails.Type;
                calculation.ePeriodType = (int)calculationTemplateDetails.Period;
                // Only worktime, absence and project templates keep a chosen target type;
                // surcharge and follow-up calculation templates are stored with PaidWorkingTime.
                if ((calculationTemplateDetails.Type == CalculationType.CalculationWorktime) || (calculationTemplateDetails.Type == CalculationType.CalculationAbsence) || (calculationTemplateDetails.Type == CalculationType.CalculationProject))
                {
                    calculation.eTargetType = (int)calculationTemplateDetails.TargetType;
                }
                else
                {
                    calculation.eTargetType = (int)CalculationTargetType.PaidWorkingTime;
                }

                // An empty script forces UseScript off, so a template is never stored as
                // script-driven without a script; the empty script itself is still written.
                if (string.IsNullOrEmpty(calculationTemplateDetails.Script))
                {
                    calculationTemplateDetails.UseScript = false;
                }
                calculation.UseScript = calculationTemplateDetails.UseScript;
                calculation.Script = calculationTemplateDetails.Script;

                switch (calculationTemplateDetails.Type)
                {
                    // Absence templates need a valid absence. On import it is resolved by name,
                    // with code 31 when unknown; in either case the Id is then checked with Find,
                    // with code 14 when no absence row exists.
                    case CalculationType.CalculationAbsence:
                        if (calculationTemplateDetails.IsImport)
                        {
                            calculationTemplateDetails.AbsenceId = timecardDB.tblABSENCE.Where(t => t.Name == calculationTemplateDetails.AbsenceName).Select(t => t.Id).DefaultIfEmpty(0).FirstOrDefault();
                            if (calculationTemplateDetails.AbsenceId <= 0)
                            {
                                result.Code = 31;
                                result.Text = "Der Import ist nicht möglich, da die Abwesenheit " + calculationTemplateDetails.AbsenceName + " nicht vorhanden ist, Kalkulationsvorlage ist vom Typ Abwesenheit.";
                                return Content(JsonConvert.SerializeObject(result), "application/json");
                            }
                        }
                        tblABSENCE absence = timecardDB.tblABSENCE.Find(calculationTemplateDetails.AbsenceId);
                        if (absence == null)
                        {
                            result.Code = 14;
                            result.Text = "Es ist keine gültige Abwesenheit angegeben bei Typ Abwesenheitszeit.";
                            return Content(JsonConvert.SerializeObject(result), "application/json");
                        }

                        // The first existing extension row is reused and a new one is attached
                        // only when none exists, so repeated saves update the same row.
                        ltblCALC_EXT_ABSENCE calcAbsence = calculation.ltblCALC_EXT_ABSENCE.FirstOrDefault();
                        if (calcAbsence == null)
                        {
                            calcAbsence = new ltblCALC_EXT_ABSENCE();
                            calculation.ltblCALC_EXT_ABSENCE.Add(calcAbsence);
                        }
                        calcAbsence.refAbsence = absence.Id;
                        calcAbsence.eOutputFormat = (int)calculationTemplateDetails.OutputFormat;
                        // A missing target value is stored as 0.
                        if (calculationTemplateDetails.AbsenceTargetValue != null)
                        {
                            calcAbsence.TargetValue = (float)calculationTemplateDetails.AbsenceTargetValue;
                        }
                        else
                        {
                            calcAbsence.TargetValue = 0;
                        }
                        break;
                    // Project templates follow the absence pattern, using code 33 for an unknown
                    // imported project name and code 15 for a missing project; the work operation
                    // is optional.
                    case CalculationType.CalculationProject:
                        if (calculationTemplateDetails.IsImport)
                        {
                            calculationTemplateDetails.ProjectId = timecardDB.tblPROJECT.Where(t => t.Name == calculationTemplateDetails.ProjectName).Select(t => t.Id).DefaultIfEmpty(0).FirstOrDefault();
                            if (calculationTemplateDetails.ProjectId <= 0)
                            {
                                result.Code = 33;
                                result.Text = "Der Import ist nicht möglich, da das  " + calculationTemplateDetails.ProjectName + " nicht vorhanden ist, Kalkulationsvorlage ist vom Typ Projekt.";
                                return Content(JsonConvert.SerializeObject(result), "application/json");
                            }
                        }

                        tblPROJECT project = timecardDB.tblPROJECT.Find(calculationTemplateDetails.ProjectId);
                        if (project == null)
                        {
                            result.Code = 15;
                            result.Text = "Es ist kein gültiges Projekt angegeben bei Typ Projektzeit.";
                            return Content(JsonConvert.SerializeObject(result), "application/json");
                        }
                        // As with absences, the first project extension row is reused or a new one
                        // is attached.
                        ltblCALC_EXT_PROJECT calcProject = calculation.ltblCALC_EXT_PROJECT.FirstOrDefault();
                        if (calcProject == null)
                        {
                            calcProject = new ltblCALC_EXT_PROJECT();
                            calculation.ltblCALC_EXT_PROJECT.Add(calcProject);
                        }
                        calcProject.refProject = project.Id;
                        // refWorkOperation is cleared first and only set again when the posted
                        // work operation resolves to a row, so a missing one leaves the project
                        // link without a work operation.
                        calcProject.refWorkOperation = null;

                        if (calculationTemplateDetails.IsImport)
                        {
                            // On import an empty work-operation name sets the Id to -1, and a
                            // non-empty unknown name aborts with code 34. When Find resolves no
                            // row, no work operation is linked.
                            if (string.IsNullOrEmpty(calculationTemplateDetails.WorkOperationName))
                            {
                                calculationTemplateDetails.WorkOperationId = -1;
                            }
                            else
                            {
                                calculationTemplateDetails.WorkOperationId = timecardDB.tblWORK_OPERATIONS.Where(t => t.Name == calculationTemplateDetails.WorkOperationName).Select(t => t.Id).DefaultIfEmpty(0).FirstOrDefault();
                                if (calculationTemplateDetails.WorkOperationId <= 0)
                                {
                                    result.Code = 34;
                                    result.Text = "Der Import ist nicht möglich, da die Tätigkeit " + calculationTemplateDetails.WorkOperationName + " nicht vorhanden ist, Kalkulationsvorlage ist vom Typ Projekt.";
                                    return Content(JsonConvert.SerializeObject(result), "application/json");
                                }
                            }
                        }

                        tblWORK_OPERATIONS workOperation = timecardDB.tblWORK_OPERATIONS.Find(calculationTemplateDetails.WorkOperationId);
                        if (workOperation != null)
                        {
                            calcProject.refWorkOperation = workOperation.Id;
                        }
                        // As for absences, a missing project target value is stored as 0.
                        if (calculationTemplateDetails.ProjectTargetValue != null)
                        {
                            calcProject.TargetValue = (float)calculationTemplateDetails.ProjectTargetValue;
                        }
                        else
                        {
                            calcProject.TargetValue = 0;
                        }
                        break;
                    case CalculationType.CalculationSurcharge:
                        // Surcharge templates need at least one surcharge. On import, the names
                        // are split at "$" and resolved, with code 35 for the first unknown name.
                        // An empty or missing selection is rejected with code 17. The links are
                        // then synchronised with the same add-then-remove passes as classes.
                        if ((calculationTemplateDetails.IsImport) && (!string.IsNullOrEmpty(calculationTemplateDetails.SurchargeNames)))
                        {
                            List<int> ids = new List<int>();
                            var surchargeNames = calculationTemplateDetails.SurchargeNames.Split('$');
                            for (int i = 0; i < surchargeNames.Length; i++)
                            {
                                var surchargeName = surchargeNames[i];
                                var surchargeId = timecardDB.tblSURCHARGE.Where(t => t.Name == surchargeName).Select(t => t.Id).DefaultIfEmpty(0).FirstOrDefault();
                                if (surchargeId <= 0)
                                {
                                    result.Code = 35;
                                    result.Text = "Der Import ist nicht möglich, da der Zuschlag  " + surchargeName + " nicht vorhanden ist, Kalkulationsvorlage ist vom Typ Zeitzuschlag.";
                                    return Content(JsonConvert.SerializeObject(result), "application/json");
                                }
                                ids.Add(surchargeId);
                            }
                            calculationTemplateDetails.SurchargeIds = ids.ToArray();
                        }
                        if ((calculationTemplateDetails.SurchargeIds == null) || (calculationTemplateDetails.SurchargeIds.Length == 0))
                        {
                            result.Code = 17;
                            result.Text = "Es ist kein gültiger Zeitzuschlag angegeben bei Typ Gleitzeitzuschlag.";
                            return Content(JsonConvert.SerializeObject(result), "application/json");
                        }
                        int surchargeCount = calculationTemplateDetails.SurchargeIds.Length;
                        // Selected Ids without a surcharge row are skipped silently, as for
                        // classes.
                        for(int i = 0; i < surchargeCount; i++)
                        {
                            if(!(calculation.tblSURCHARGE.Where(t => t.Id == calculationTemplateDetails.SurchargeIds[i]).Any()))
                            {
                                // Ein Zeitzuschlag, der bisher nicht im RT enthalten war. Diesen nun hinzufügen.
                                var surcharge = timecardDB.tblSURCHARGE.Find(calculationTemplateDetails.SurchargeIds[i]);
                                if (surcharge != null)
                                {
                                    calculation.tblSURCHARGE.Add(surcharge);
                                }
                            }
                        }
                        // Ermitteln, zu welchen Zeitzuschlägen dieser RT derzeit zugeordnet ist. Die Gruppen, die nun im Frontend nicht mehr markiert sind, kommen in das Array remSurchargeIds.
                        // Diese RT-Zuschlag-Verbindungen müssen wieder entfernt werden. 
                        int[] idsFromDB = timecardDB.tblCALCULATION.Where(t => t.Id == calculationTemplateDetails.Id).SelectMany(t => t.tblSURCHARGE).Select(t => t.Id).ToArray();
                        // remSurchargeIds holds the Ids stored for the template but no longer
                        // selected: with 4 and 6 stored and 6 and 9 selected, 4 is removed here
                        // and 9 was added above.
                        int[] remSurchargeIds = idsFromDB.Except(calculationTemplateDetails.SurchargeIds).ToArray();

                        int idsRemoved = remSurchargeIds.Length;
                        for (int i = 0; i < idsRemoved; i++)
                        {
                            var surcharge = timecardDB.tblSURCHARGE.Find(remSurchargeIds[i]);
                            if (surcharge != null)
                            {
                                calculation.tblSURCHARGE.Remove(surcharge);
                            }
                        }


                        break;
                    case CalculationType.CalculationExt:
                        // The extension row is fetched or attached before validation. A request
                        // that fails below returns before SaveChanges, so a newly attached row is
                        // not stored.
                        ltblCALC_EXT_CALCULATION calcCalculation = calculation.ltblCALC_EXT_CALCULATION.FirstOrDefault();
                        if (calcCalculation == null)
                        {
                            calcCalculation = new ltblCALC_EXT_CALCULATION();
                            calculation.ltblCALC_EXT_CALCULATION.Add(calcCalculation);
                        }
                        if ((calculationTemplateDetails.IsImport))
                        {
                            // On import the input template is resolved by its name, with code 32
                            // when no template has that name.
                            calculationTemplateDetails.InputCalculationId = timecardDB.tblCALCULATION.Where(t => t.Name == calculationTemplateDetails.InputCalculationName).Select(t => t.Id).DefaultIfEmpty(0).FirstOrDefault();
                            if (calculationTemplateDetails.InputCalculationId <= 0)
                            {
                                result.Code = 32;
                                result.Text = "Der Import ist nicht möglich, da die Kalkulationsvorlage " + calculationTemplateDetails.InputCalculationName + " nicht vorhanden ist, Kalkulationsvorlage ist vom Typ Nachkalkulation.";
                                return Content(JsonConvert.SerializeObject(result), "application/json");
                            }
                        }
                        tblCALCULATION inputCalc = timecardDB.tblCALCULATION.Find(calculationTemplateDetails.InputCalculationId);
                        if (inputCalc == null)
                        {
                            result.Code = 18;
                            result.Text = "Es ist keine gültige Nachkalkulation angegeben bei Typ Nachkalkulation.";
                            return Content(JsonConvert.SerializeObject(result), "application/json");
                        }
                        else if ((!inputCalc.Active) && (inputCalc.Id != calcCalculation.refInputCalculation))
                        {
                            result.Code = 21;
                            result.Text = "Das Eingangskonto für die Nachkalkulation muss aktiv sein.";
                            return Content(JsonConvert.SerializeObject(result), "application/json");
                        }
                        // The input template is not compared with the template itself here; only
                        // existence and the active rule are checked.
                        calcCalculation.refInputCalculation = inputCalc.Id;
                        calcCalculation.ePeriodValueType = (int)calculationTemplateDetails.PeriodValue;
                        calcCalculation.Percent = calculationTemplateDetails.IsFactorPercent;
                        calcCalculation.Factor = calculationTemplateDetails.Factor;
                        break;
                }
            }

            // Limits, threshold flags and the carry can be changed whenever the template is not
            // closed, fixed templates included.
            if (!(closed))
            {
                calculation.LimitMin = calculationTemplateDetails.LimitMin;
                calculation.LimitMax = calculationTemplateDetails.LimitMax;
                calculation.DynamicLimitMax = calculationTemplateDetails.DynamicLimitMax;
                calculation.Threshold = calculationTemplateDetails.Threshold;
                calculation.SubtractIfLess = calculationTemplateDetails.SubtractIfLess;
                calculation.SubtractIfEqual = calculationTemplateDetails.SubtractIfEqual;
                calculation.SubtractIfMore = calculationTemplateDetails.SubtractIfMore;

                // Switching HasCarry off marks the first existing tblCALCULATION_OUT row as
                // deleted.
                if ((calculation.tblCALCULATION_OUT.Count() > 0) && (!calculationTemplateDetails.HasCarry))
                {
                    tblCALCULATION_OUT oldCarry = calculation.tblCALCULATION_OUT.First();
                    timecardDB.Entry(oldCarry).State = EntityState.Deleted;
                }
                // With HasCarry, the first carry row is reused or a new one attached. The target
                // is then resolved, by name on import with code 30, and checked: code 19 for a
                // missing target, code 20 for an inactive one unless it is already the stored
                // target.
                if (calculationTemplateDetails.HasCarry)
                {
                    tblCALCULATION_OUT outputCalc = calculation.tblCALCULATION_OUT.FirstOrDefault();

                    if (outputCalc == null)
                    {
                        outputCalc = new tblCALCULATION_OUT();
                        calculation.tblCALCULATION_OUT.Add(outputCalc);
                    }

                    if (calculationTemplateDetails.IsImport)
                    {
                        calculationTemplateDetails.OutputCalculationId = timecardDB.tblCALCULATION.Where(t => t.Name == calculationTemplateDetails.OutputCalculationName).Select(t => t.Id).DefaultIfEmpty(0).FirstOrDefault();
                        if (calculationTemplateDetails.OutputCalculationId <= 0)
                        {
                            result.Code = 30;
                            result.Text = "Der Import ist nicht möglich, da die Kalkulationsvorlage " + calculationTemplateDetails.OutputCalculationName + " als Ziel für einen Übertrag nicht vorhanden ist.";
                            return Content(JsonConvert.SerializeObject(result), "application/json");
                        }
                    }

                    // The target's position is not checked here; a target ordered before the
                    // source is only reported by CheckCalculationOrder after saving.
                    tblCALCULATION outputCalculation = timecardDB.tblCALCULATION.Where(t => t.Id == calculationTemplateDetails.OutputCalculationId).FirstOrDefault();
                    if (outputCalculation == null)
                    {
                        result.Code = 19;
                        result.Text = "Es ist keine gültige Kalkulationsvorlage als Ziel für einen Übertrag angegeben.";
                        return Content(JsonConvert.SerializeObject(result), "application/json");
                    }
                    else if ((!outputCalculation.Active) && (outputCalculation.Id != outputCalc.refOutputCalculation))
                    {
                        result.Code = 20;
                        result.Text = "Die als Ziel angegebene Kalkulationsvorlage darf nicht inaktiv sein.";
                        return Content(JsonConvert.SerializeObject(result), "application/json");
                    }
                    outputCalc.ePeriodValueType = (int)calculationTemplateDetails.OutputPeriodValue;
                    outputCalc.refOutputCalculation = calculationTemplateDetails.OutputCalculationId;
                    // BalanceDateAdd is narrowed to a byte when stored.
                    outputCalc.BalanceDateAdd = (byte)calculationTemplateDetails.BalanceDateAdd;
                    outputCalc.BalanceAddToTotal = calculationTemplateDetails.BalanceAddToTotal;
                    outputCalc.NegativValue = calculationTemplateDetails.NegativValue;
                }
            }

            // Free-field values are upserted by FreeFieldId: an existing row of this template for
            // that field gets the new value, otherwise a new row is attached. Fields missing from
            // the posted array are left as they are.
            if (calculationTemplateDetails.FreeFields != null)
            {
                var ffCount = calculationTemplateDetails.FreeFields.Length;
                for (int i = 0; i < ffCount; i++)
                {
                    // On import each field is identified by its name among free fields with eType
                    // 7. An unknown name aborts with code 37 before anything is saved, even when
                    // earlier fields were already processed.
                    if(calculationTemplateDetails.IsImport)
                    {
                        string fieldName = calculationTemplateDetails.FreeFields[i].Name;
                        int ffId = timecardDB.tblFREE_FIELD.Where(t => (t.eType == 7) && (t.Name == fieldName)).Select(t => t.Id).DefaultIfEmpty(0).FirstOrDefault();
                        if (ffId <= 0)
                        {
                            result.Code = 37;
                            result.Text = "Der Import ist nicht möglich, da das individuelle Feld  " + fieldName + " nicht vorhanden ist.";
                            return Content(JsonConvert.SerializeObject(result), "application/json");
                        }
                        calculationTemplateDetails.FreeFields[i].FreeFieldId = ffId;
                    }

                    tblFREEFIELD_CALCULATION freeFieldCalculation = calculation.tblFREEFIELD_CALCULATION.Where(t => t.refFreeField == calculationTemplateDetails.FreeFields[i].FreeFieldId).FirstOrDefault();
                    if(freeFieldCalculation!=null)
                    {
                        // Null values are stored as empty strings, both for existing and for new
                        // rows.
                        freeFieldCalculation.Value = calculationTemplateDetails.FreeFields[i].Value ?? string.Empty;
                    }
                    else
                    {
                        freeFieldCalculation = new tblFREEFIELD_CALCULATION
                        {
                        refFreeField = calculationTemplateDetails.FreeFields[i].FreeFieldId,
                        Value = calculationTemplateDetails.FreeFields[i].Value ?? string.Empty
                        };
                        calculation.tblFREEFIELD_CALCULATION.Add(freeFieldCalculation);
                    }
                }
            }

            // LastChange is set to the local server time on every pass that reaches the save,
            // whatever was changed.
            calculation.LastChange = DateTime.Now;

            // All edits so far are stored by this one SaveChanges. A new row gets its key here,
            // and DbHelper receives the result and the error text.
            DbHelper.SaveChanges(timecardDB, result, "Fehler beim Einfügen oder Ändern der Kalkulationsvorlage", true);

            // When the calculation settings were writable, the stored tblCALC_ACC_PERIOD rows of
            // every account that uses this template are removed in a second save. For closed or
            // fixed templates they are kept.
            if ((!isFixed) && (!closed))
            {
                timecardDB.tblCALC_ACC_PERIOD.RemoveRange(timecardDB.tblCALC_ACC_PERIOD.Where(p => p.tblCALC_ACCOUNT.refCalculation == calculation.Id));
                DbHelper.SaveChanges(timecardDB, result, "Fehler beim Einfügen oder Ändern der Kalkulationsvorlage", true); 
            }

            // After the save a new template has its generated key, which goes back to the client
            // in result.Id.
            result.Id = calculation.Id;

            // The order check runs last, so a request can come back as Code -1 with the
            // carry-order warning even though its changes are stored.
            CheckCalculationOrder(result);

            return Content(JsonConvert.SerializeObject(result), "application/json");
        }

        /// <summary>
        /// Gibt eine Historie liste der Kalkulationsvorlagen Bearbeitung im JSON
        /// </summary>
        /// <param name="id">Id der KalkulationsVorlage</param>
        /// <returns></returns>
        [HttpGet]
        [TcUserAuthorizationFilter(Function = TcFunctions.EvalAccGeneral, Operations = MayReadData, Order = 0)]
        public ActionResult GetHistory(int? id)
        {
            // Collects the audit trail of one template from tblEVENTLOG and tblEVENTLOG_LINKTABLES
            // as a flat list of column/value entries, with column names and coded values turned
            // into German display text. A null id returns an empty list. The sections are appended
            // in a fixed order: template columns, carry rows, follow-up extension, absence
            // extension, project extension, surcharge links, class links and free fields. counter
            // gives every entry a running Id across all of them.
            List<CalculationTemplateHistoryView> result = new List<CalculationTemplateHistoryView>();
            if (id != null)
            {
                var counter = 1;
                // Log entries for LastChange and Deleted are skipped. Any other column of the
                // template row is listed, and unknown columns keep their raw name and value.
                foreach (var eventlog in timecardDB.tblEVENTLOG.Where(t => t.TableName == "tblCALCULATION" && t.TablePk == id && t.ColumnName != "LastChange" && t.ColumnName != "Deleted"))
                {
                    string columnName = eventlog.ColumnName;
                    string value = eventlog.Value;
                    switch (columnName)
                    {
                        // A value not covered by the if chains, such as "6" for eType, is shown
                        // unchanged, while the column label is still translated.
                        case "eType":
                            if (value == "1")
                            {
                                value = "Arbeitszeit";
                            }
                            else if (value == "2")
                            {
                                value = "Abwesenheitszeit";
                            }
                            else if (value == "3")
                            {
                                value = "Projektzeit";
                            }
                            else if (value == "4")
                            {
                                value = "Zeitzuschlag";
                            }
                            else if (value == "5")
                            {
                                value = "Nachkalkulation";
                            }
                            columnName = "Typ";
                            break;
                        case "eTargetType":
                            if (value == "1")
                            {
                                value = "bezahlte Arbeitszeit";
                            }
                            else if (value == "2")
                            {
                                value = "Gleitzeit";
                            }
                            else if (value == "3")
                            {
                                value = "Anwesenheitszeit";
                            }
                            else if (value == "4")
                            {
                                value = "manuelle Befüllung";
                            }
                            columnName = "Verwendeter Typ";
                            break;
                        case "ePeriodType":
                            if (value == "1")
                            {
                                value = "Tag";
                            }
                            else if (value == "2")
                            {
                                value = "Woche";
                            }
                            else if (value == "3")
                            {
                                value = "Monat";
                            }
                            else if (value == "4")
                            {
                                value = "Quartal";
                            }
                            else if (value == "5")
                            {
                                value = "Halbjahr";
                            }
                            else if (value == "6")
                            {
                                value = "Jahr";
                            }
                            columnName = "Periode";
                            break;
                        case "Name":
                            columnName = "Bezeichnung";
                            break;
                        // Limits and threshold are logged in seconds and shown unconverted with a
                        // " sec" suffix.
                        case "LimitMin":
                            columnName = "Unterer Grenzwert";
                            value = value + " sec";
                            break;
                        case "LimitMax":
                            columnName = "Oberer Grenzwert";
                            value = value + " sec";
                            break;
                        case "OrderNo":
                            columnName = "Sortierung";
                            break;
                        case "Threshold":
                            columnName = "Schwelle";
                            value = value + " sec";
                            break;
                        case "Active":
                            // Flag columns are shown as "ja" only for the logged value "1";
                            // anything else becomes "nein".
                            value = value == "1" ? "ja" : "nein";
                            columnName = "Aktiv";
                            break;
                        case "SystemAccount":
                            value = value == "1" ? "ja" : "nein";
                            columnName = "Systemkonto";
                            break;
                        case "SubtractIfLess":
                            value = value == "1" ? "ja" : "nein";
                            columnName = "Wenn Schwelle nicht erreicht";
                            break;
                        case "SubtractIfMore":
                            value = value == "1" ? "ja" : "nein";
                            columnName = "Wenn Schwelle überschritten";
                            break;
                        case "SubtractIfEqual":
                            value = value == "1" ? "ja" : "nein";
                            columnName = "Wenn Wert gleich Schwelle";
                            break;
                        case "UseScript":
                            value = value == "1" ? "ja" : "nein";
                            columnName = "Verwende Formel";
                            break;
                        case "Script":
                            columnName = "Formel";
                            break;
                        case "DynamicLimitMax":
                            value = value == "1" ? "ja" : "nein";
                            columnName = "Hinzugekommener Wert in Periode";
                            break;
                        case "DefaultMonthOverview":
                            value = value == "1" ? "ja" : "nein";
                            columnName = "Standardkonto für Monatsübersicht";
                            break;
                        case "Hidden":
                            value = value == "1" ? "ja" : "nein";
                            columnName = "Versteckt";
                            break;
                    }
                    // ActionTimeUser combines the timestamp in "dd.MM.yyyy HH:mm:ss" with the user
                    // name DbHelper resolves for that user at that time, which is one extra lookup
                    // per entry.
                    var entity = new CalculationTemplateHistoryView
                    {
                        Id = counter,
                        ActionTime = eventlog.ActionTime,
                        ActionTimeUser = eventlog.ActionTime.ToString("dd.MM.yyyy HH:mm:ss") + " " + DbHelper.GetUserName(timecardDB, eventlog.User, eventlog.ActionTime),
                        eAction = eventlog.eAction,
                        Column = columnName,
                        Value = value
                    };
                    result.Add(entity);
                    counter++;
                }

                // Carry rows are found indirectly. The log entry that set a row's refCalculation
                // to this template's Id gives that row's key, and all other logged columns of that
                // key are then listed. The id is compared in its string form, so 12 matches the
                // logged value "12".
                foreach (var calcOut in timecardDB.tblEVENTLOG.Where(t => (t.TableName == "tblCALCULATION_OUT") && (t.ColumnName == "refCalculation") && (t.Value == id.Value.ToString())))
                {
                    foreach (var eventlogOut in timecardDB.tblEVENTLOG.Where(t => (t.TableName == "tblCALCULATION_OUT") && (t.TablePk == calcOut.TablePk) && (t.ColumnName != "refCalculation")))
                    {
                        string columnName = eventlogOut.ColumnName;
                        string value = eventlogOut.Value;
                        switch (columnName)
                        {
                            case "refOutputCalculation":
                                columnName = "Zielkalkulationskonto";
                                int refOutputCalculation;
                                // An unparsable value leaves 0, and a target that no longer exists
                                // yields a null value.
                                int.TryParse(value, out refOutputCalculation);
                                value = timecardDB.tblCALCULATION.Where(t => t.Id == refOutputCalculation).Select(t => t.Name).FirstOrDefault();
                                break;
                            case "ePeriodValueType":
                                if (value == "1")
                                {
                                    value = "Wert vor Berücksichtigung der Grenzwerte";
                                }
                                else if (value == "2")
                                {
                                    value = "Wert nach Berücksichtigung der Grenzwerte";
                                }
                                else if (value == "3")
                                {
                                    value = "Differenzwert über oberem Grenzwert";
                                }
                                else if (value == "4")
                                {
                                    value = "Wert nach Berücksichtigung Schwellenwert";
                                }
                                else if (value == "5")
                                {
                                    value = "Abgezogener Wert aufgrund Schwellenwert";
                                }
                                else if (value == "6")
                                {
                                    value = "Differenzwert unter unterem Grenzwert";
                                }
                                columnName = "Zu übertragender Wert";
                                break;
                            case "BalanceDateAdd":
                                columnName = "Zusatztage Übertrag";
                                break;
                            case "BalanceAddToTotal":
                                // For BalanceAddToTotal the mapping is the reverse of the other
                                // flags: "1" is shown as "nein" and anything else as "ja".
                                value = value == "1" ? "nein" : "ja";
                                columnName = "Erhöhe Grenzwert";
                                break;
                            case "NegativValue":
                                value = value == "1" ? "ja" : "nein";
                                columnName = "Vorzeichen invertieren";
                                break;
                        }
                        var entity = new CalculationTemplateHistoryView
                        {
                            Id = counter,
                            ActionTime = eventlogOut.ActionTime,
                            ActionTimeUser = eventlogOut.ActionTime.ToString("dd.MM.yyyy HH:mm:ss") + " " + DbHelper.GetUserName(timecardDB, eventlogOut.User, eventlogOut.ActionTime),
                            eAction = eventlogOut.eAction,
                            Column = columnName,
                            Value = value
                        };
                        result.Add(entity);
                        counter++;
                    }
                }

                // Follow-up extension rows are traced the same way as carry rows, through their
                // refCalculation log entries.
                foreach (var calcOut in timecardDB.tblEVENTLOG.Where(t => (t.TableName == "ltblCALC_EXT_CALCULATION") && (t.ColumnName == "refCalculation") && (t.Value == id.Value.ToString())))
                {
                    foreach (var eventlogOut in timecardDB.tblEVENTLOG.Where(t => (t.TableName == "ltblCALC_EXT_CALCULATION") && (t.TablePk == calcOut.TablePk) && (t.ColumnName != "refCalculation")))
                    {
                        string columnName = eventlogOut.ColumnName;
                        string value = eventlogOut.Value;
                        switch (columnName)
                        {
                            case "refInputCalculation":
                                columnName = "Werte aus Konto";
                                int refInputCalc;
                                int.TryParse(value, out refInputCalc);
                                value = timecardDB.tblCALCULATION.Where(t => t.Id == refInputCalc).Select(t => t.Name).FirstOrDefault();
                                break;
                            case "ePeriodValueType":
                                if (value == "1")
                                {
                                    value = "Arbeitszeit in Periode (Wert ohne Startwert, Überträge, Zuschläge)";
                                }
                                else if (value == "2")
                                {
                                    value = "Kalkulationswert vor Berücksichtigung Schwellenwert und Grenzwerte";
                                }
                                else if (value == "3")
                                {
                                    value = "Kalkulationswert nach Berücksichtigung Schwellenwert und Grenzwerte";
                                }
                                else if (value == "4")
                                {
                                    value = "Differenzwert über Schwellenwert";
                                }
                                else if (value == "5")
                                {
                                    value = "Abgezogener Wert aufgrund Schwellenwert";
                                }
                                columnName = "Berechnung und Darstellung";
                                break;
                            case "Factor":
                                columnName = "Wert";
                                float factor;
                                // Factor is parsed with the invariant culture in which it was
                                // logged and then formatted with the current culture; an
                                // unparsable value shows as 0.
                                float.TryParse(value, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out factor);
                                value = factor.ToString();
                                break;
                            case "Percent":
                                columnName = "Faktor/Prozent";
                                value = value == "0" ? "Faktor" : "Prozentual";
                                break;
                        }
                        var entity = new CalculationTemplateHistoryView
                        {
                            Id = counter,
                            ActionTime = eventlogOut.ActionTime,
                            ActionTimeUser = eventlogOut.ActionTime.ToString("dd.MM.yyyy HH:mm:ss") + " " + DbHelper.GetUserName(timecardDB, eventlogOut.User, eventlogOut.ActionTime),
                            eAction = eventlogOut.eAction,
                            Column = columnName,
                            Value = value
                        };
                        result.Add(entity);
                        counter++;
                    }
                }
                // Absence extension rows use the same two-step lookup, and TargetValue is parsed
                // invariantly and shown in seconds.
                foreach (var ntblCalcExtAbs in timecardDB.tblEVENTLOG.Where(t => (t.TableName == "ltblCALC_EXT_ABSENCE") && (t.ColumnName == "refCalculation") && (t.Value == id.Value.ToString())))
                {
                    foreach (var eventlogOut in timecardDB.tblEVENTLOG.Where(t => (t.TableName == "ltblCALC_EXT_ABSENCE") && (t.TablePk == ntblCalcExtAbs.TablePk) && (t.ColumnName != "refCalculation")))
                    {
                        string columnName = eventlogOut.ColumnName;
                        string value = eventlogOut.Value;
                        switch (columnName)
                        {
                            case "refAbsence":
                                columnName = "Abwesenheit";
                                int refAbsence;
                                int.TryParse(value, out refAbsence);
                                // The absence Id is replaced by the current absence name, which is
                                // null when the absence no longer exists.
                                value = timecardDB.tblABSENCE.Where(t => t.Id == refAbsence).Select(t => t.Name).FirstOrDefault();
                                break;
                            case "eOutputFormat":
                                if (value == "1")
                                {
                                    value = "In Stunden";
                                }
                                else if (value == "2")
                                {
                                    value = "In Tagen";
                                }
                                columnName = "Berechnung und Darstellung";
                                break;
                            case "TargetValue":
                                columnName = "Sollzeit pro Periode";
                                float seconds;
                                float.TryParse(value, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out seconds);
                                value = seconds.ToString() + " sec";
                                break;
                        }
                        var entity = new CalculationTemplateHistoryView
                        {
                            Id = counter,
                            ActionTime = eventlogOut.ActionTime,
                            ActionTimeUser = eventlogOut.ActionTime.ToString("dd.MM.yyyy HH:mm:ss") + " " + DbHelper.GetUserName(timecardDB, eventlogOut.User, eventlogOut.ActionTime),
                            eAction = eventlogOut.eAction,
                            Column = columnName,
                            Value = value
                        };
                        result.Add(entity);
                        counter++;
                    }
                }
                // Project extension rows follow the same pattern, and project and work-operation
                // Ids are replaced by their current names.
                foreach (var ntblCalcExtProj in timecardDB.tblEVENTLOG.Where(t => (t.TableName == "ltblCALC_EXT_PROJECT") && (t.ColumnName == "refCalculation") && (t.Value == id.Value.ToString())))
                {
                    foreach (var eventlogOut in timecardDB.tblEVENTLOG.Where(t => (t.TableName == "ltblCALC_EXT_PROJECT") && (t.TablePk == ntblCalcExtProj.TablePk) && (t.ColumnName != "refCalculation")))
                    {
                        string columnName = eventlogOut.ColumnName;
                        string value = eventlogOut.Value;
                        switch (columnName)
                        {
                            case "refProject":
                                columnName = "Projekt";
                                int refProject;
                                int.TryParse(value, out refProject);
                                value = timecardDB.tblPROJECT.Where(t => t.Id == refProject).Select(t => t.Name).FirstOrDefault();
                                break;
                            case "refWorkOperation":
                                columnName = "Tätigkeit";
                                int refWorkOperation;
                                int.TryParse(value, out refWorkOperation);
                                value = timecardDB.tblWORK_OPERATIONS.Where(t => t.Id == refWorkOperation).Select(t => t.Name).FirstOrDefault();
                                break;
                            case "TargetValue":
                                columnName = "Sollzeit pro Periode";
                                float seconds;
                                float.TryParse(value, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out seconds);
                                value = seconds.ToString() + " sec";
                                break;
                        }
                        var entity = new CalculationTemplateHistoryView
                        {
                            Id = counter,
                            ActionTime = eventlogOut.ActionTime,
                            ActionTimeUser = eventlogOut.ActionTime.ToString("dd.MM.yyyy HH:mm:ss") + " " + DbHelper.GetUserName(timecardDB, eventlogOut.User, eventlogOut.ActionTime),
                            eAction = eventlogOut.eAction,
                            Column = columnName,
                            Value = value
                        };
                        result.Add(entity);
                        counter++;
                    }
                }
                // Surcharge links come from tblEVENTLOG_LINKTABLES, where Value1 holds the
                // template Id and Value2 the linked Id. A surcharge that no longer exists is shown
                // with a placeholder text.
                foreach (var ntblCalcExtSUR in timecardDB.tblEVENTLOG_LINKTABLES.Where(t => (t.TableName == "ltblCALC_EXT_SURCHARGE") && (t.Value1 == id.Value.ToString())))
                {
                    string columnName = "Zeitzuschlag";
                    int refSurcharge;
                    string value = ntblCalcExtSUR.Value2;
                    int.TryParse(value, out refSurcharge);
                    value = timecardDB.tblSURCHARGE.Where(t => t.Id == refSurcharge).Select(t => t.Name).FirstOrDefault();
                    if (string.IsNullOrEmpty(value))
                    {
                        value = "(gelöschter Zeitzuschlag)";
                    }
                    var entity = new CalculationTemplateHistoryView
                    {
                        Id = counter,
                        ActionTime = ntblCalcExtSUR.ActionTime,
                        ActionTimeUser = ntblCalcExtSUR.ActionTime.ToString("dd.MM.yyyy HH:mm:ss") + " " + DbHelper.GetUserName(timecardDB, ntblCalcExtSUR.User, ntblCalcExtSUR.ActionTime),
                        eAction = ntblCalcExtSUR.eAction,
                        Column = columnName,
                        Value = value
                    };
                    result.Add(entity);
                    counter++;
                }
                // Class links are read the same way; here the local named refSurcharge holds the
                // class Id.
                foreach (var ntblCalcExtClass in timecardDB.tblEVENTLOG_LINKTABLES.Where(t => (t.TableName == "ltblCALC_CLASS") && (t.Value1 == id.Value.ToString())))
                {
                    string columnName = "Klasse";
                    int refSurcharge;
                    string value = ntblCalcExtClass.Value2;
                    int.TryParse(value, out refSurcharge);
                    value = timecardDB.tblCLASS.Where(t => t.Id == refSurcharge).Select(t => t.Name).FirstOrDefault();
                    if (string.IsNullOrEmpty(value))
                    {
                        value = "(gelöschte Klasse)";
                    }
                    var entity = new CalculationTemplateHistoryView
                    {
                        Id = counter,
                        ActionTime = ntblCalcExtClass.ActionTime,
                        ActionTimeUser = ntblCalcExtClass.ActionTime.ToString("dd.MM.yyyy HH:mm:ss") + " " + DbHelper.GetUserName(timecardDB, ntblCalcExtClass.User, ntblCalcExtClass.ActionTime),
                        eAction = ntblCalcExtClass.eAction,
                        Column = columnName,
                        Value = value
                    };
                    result.Add(entity);
                    counter++;
                }
                // Free-field values are traced through their refCalculation log entries. The field
                // name comes from the current tblFREEFIELD_CALCULATION row through its
                // tblFREE_FIELD navigation, with a placeholder when that row no longer exists.
                foreach (var freeFieldCalc in timecardDB.tblEVENTLOG.Where(t => (t.TableName == "tblFREEFIELD_CALCULATION") && (t.ColumnName == "refCalculation") && (t.Value == id.Value.ToString())))
                {
                    string freeFieldName = "gelöschtes individuelles Feld";
                    tblFREEFIELD_CALCULATION freeFieldCalculation = timecardDB.tblFREEFIELD_CALCULATION.Where(t => t.Id == freeFieldCalc.TablePk).FirstOrDefault();
                    if(freeFieldCalculation != null)
                    {
                        freeFieldName = freeFieldCalculation.tblFREE_FIELD.Name;
                    }
                    foreach (tblEVENTLOG log in timecardDB.tblEVENTLOG.Where(t => (t.TableName == "tblFREEFIELD_CALCULATION") && (t.TablePk == freeFieldCalc.TablePk) && (t.ColumnName != "refCalculation")))
                    {
                        string columnName = log.ColumnName;
                        string value = log.Value;
                        switch (columnName)
                        {
                            // For refFreeField the logged Id is replaced by the field name, and
                            // for Value the name is added to the column label instead.
                            case "refFreeField":
                                columnName = "Individuelles Feld";
                                value = freeFieldName;
                                break;
                            case "Value":
                                columnName = "Individuelles Feld (" + freeFieldName + ")";
                                break;
                        }
                        var entity = new CalculationTemplateHistoryView
                        {
                            Id = counter,
                            ActionTime = log.ActionTime,
                            ActionTimeUser = log.ActionTime.ToString("dd.MM.yyyy HH:mm:ss") + " " + DbHelper.GetUserName(timecardDB, log.User, log.ActionTime),
                            eAction = log.eAction,
                            Column = columnName,
                            Value = value
                        };
                        result.Add(entity);
                        counter++;
                    }
                }
            }
            // The list is serialised in section order as collected, not sorted by ActionTime.
            string jSonString = JsonConvert.SerializeObject(result);
            return Content(jSonString, "application/json");
        }

        /// <summary>
        /// Zeigt AusWirkungen der Änderung an Kalkulationsvorlagen an Im JSON.
        /// </summary>
        /// <param name="id">Id der Kalkulationsvorlage</param>
        /// <returns></returns>
        [HttpGet]
        [TcUserAuthorizationFilter(Function = TcFunctions.EvalAccGeneral, Operations = MayUpdateData, Order = 0)]
        public ActionResult GetHistoryUsage(int id, bool openPeriod)
        {
            // Lists the persons affected by a change of the template, with the part of their
            // assignment that falls inside a date window. Only the template Id is passed to the
            // stored procedure uspAffectedPersonsCalculationChange; its two other arguments are
            // null.
            List<HistoryUsageView> result = new List<HistoryUsageView>();

            var entities = timecardDB.uspAffectedPersonsCalculationChange(id, null, null);

            // By default the window runs from a fixed early start date to ten years after today.
            DateTime startDate = new DateTime(2000, 01, 01);
            DateTime endDate = DateTime.Today.AddYears(10);         /// vorerst bis in die Zukunft unendlich.

            // With openPeriod and a close date, the window shrinks to the open period, from the
            // day after the close date up to today. Without a close date the wide default window
            // stays.
            if (openPeriod)
            {
                string keyCloseDate = timecardDB.viewSettingsKeyname.Select(t => t.KeyCloseDate).First();
                var closeDate = timecardDB.tblSETTINGS.Where(t => t.Key == keyCloseDate).Select(t => t.DateValue).First();
                if (closeDate != null)
                {
                    startDate = closeDate.Value.AddDays(1);
                    endDate = DateTime.Today;
                }
            }
            foreach (var getEntity in entities)
            {
                // A row is kept only when both dates exist, its end is not before its start, and
                // it overlaps the window: it ends on or after the window start and starts on or
                // before the window end.
                if ((getEntity.EndDate != null) && (getEntity.StartDate != null) && (getEntity.EndDate >= getEntity.StartDate) && (getEntity.EndDate >= startDate) && (getEntity.StartDate <= endDate))
                {
                    // The start is clipped to the window start, and an end beyond the window end
                    // is sent as null. In the open-period window, a row that began a year before
                    // the close date starts at the window start, and a row ending after today gets
                    // no end date.
                    var starting = getEntity.StartDate.Value;
                    if (startDate > starting)
                    {
                        starting = startDate;
                    }
                    DateTime? ending = getEntity.EndDate;
                    if ((getEntity.EndDate > endDate))
                    {
                        ending = null;
                    }

                    // A null Id from the procedure is reported as 0.
                    result.Add(new HistoryUsageView
                    {
                        Id = getEntity.Id == null ? 0 : (int)getEntity.Id,
                        Firstname = getEntity.FirstName,
                        Lastname = getEntity.Surname,
                        Department = getEntity.Department,
                        StartDate = starting,
                        EndDate = ending
                    });
                }
            }
            // Like the other actions, the result is serialised with Newtonsoft.Json and returned
            // as raw application/json content.
            string jSonString = JsonConvert.SerializeObject(result);

            return Content(jSonString, "application/json");
        }
    }
}
