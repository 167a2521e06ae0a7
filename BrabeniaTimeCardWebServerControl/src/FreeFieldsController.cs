/*
 * Serves the admin page and JSON endpoints for custom "free fields": listing, loading details,
 * deleting, inserting or updating, and moving a field one place up or down in the order. Every
 * action works through the inherited timecardDB context and answers with JSON built by Newtonsoft.
 * Write actions fill an ErrorResultView, where Code 0 means success and other codes name a
 * specific refusal, and return it to the client. All fields share one sequence of OrderNo values,
 * which the update and sort actions renumber or swap.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using DevExtreme.AspNet.Data;
using DevExtreme.AspNet.Mvc;
using Newtonsoft.Json;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Filter;
using Brabenia.TimeCard.WebServer.Models;
using Brabenia.TimeCard.WebServer.Security;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    /// <summary>
    /// Each action needs the TimecardFreeFields function, and the operation it requires matches
    /// what the action changes: View for reads, Delete, Insert or Update, and Update for sorting.
    /// </summary>
    [BrabeniaAuthorize]
    [PerformanceTestFilter]
    public class FreeFieldsController : TcDbController
    {
        /// <summary>
        /// Renders the page and passes the user's insert, update and delete rights through ViewBag,
        /// so the view can show only the actions the user may take.
        /// </summary>
        [TcUserAuthorizationFilter(Function = Function.TimecardFreeFields, Operations = Operation.View)]
        public ActionResult Index()
        {
            ViewBag.PageName = "Individuelle Felder";
            ViewBag.Name = DbHelper.GetCurrentPersonName(timecardDB);
            // Reads the rights from the Webclient object kept in session state, not from the
            // attribute above, which checks only View.
            var webclient = HttpContext.Session["Webclient"] as Webclient;
            ViewBag.IsInsertAllowed = webclient.IsFunctionAllowed(Function.TimecardFreeFields, Operation.Insert);
            ViewBag.IsUpdateAllowed = webclient.IsFunctionAllowed(Function.TimecardFreeFields, Operation.Update);
            ViewBag.IsDeleteAllowed = webclient.IsFunctionAllowed(Function.TimecardFreeFields, Operation.Delete);
            return View();
        }

        /// <summary>
        /// Returns the non-system fields in OrderNo order, paged or filtered by the DevExtreme load
        /// options.
        /// </summary>
        [HttpGet]
        [TcUserAuthorizationFilter(Function = Function.TimecardFreeFields, Operations = Operation.View)]
        public ActionResult GetFreeFields(DataSourceLoadOptions loadOptions)
        {
            // ToList runs the query here, so DataSourceLoader applies the client's paging, sorting
            // and filtering to the list in memory.
            var Items = timecardDB.tblFREE_FIELD.Where(t => !t.System).OrderBy(t => t.OrderNo).Select(t => new FreeFieldView()
            {
                Id = t.Id,
                Name = t.Name,
                Type = (FreeFieldType)t.eType,
                IsActive = t.Active,
                OrderNo = t.OrderNo,
            }
            ).ToList();

            return Content(JsonConvert.SerializeObject(DataSourceLoader.Load(Items, loadOptions)), "application/json");
        }

        /// <summary>
        /// Returns one field's details, or a blank template for a new field when Id matches no row.
        /// </summary>
        [HttpGet]
        [TcUserAuthorizationFilter(Function = Function.TimecardFreeFields, Operations = Operation.View)]
        public ActionResult GetFreeFieldDetails(int Id)
        {
            // These defaults are sent when nothing is found; Id -1 marks the result as a new field
            // for the client.
            FreeFieldDetailsView freeFieldDetails = new FreeFieldDetailsView()
            {
                Id = -1,
                Name = string.Empty,
                Type = FreeFieldType.Person,
                DataType = FreeFieldDataType.String250Single,
                Lookup = string.Empty,
                IsUsed = false,
                IsActive = true,
                OrderNo = 0,
            };

            var entity = timecardDB.tblFREE_FIELD.AsNoTracking().Where(t => t.Id == Id).FirstOrDefault();
            if (entity != null)
            {
                freeFieldDetails.Id = Id;
                freeFieldDetails.Name = entity.Name;
                freeFieldDetails.Type = (FreeFieldType)entity.eType;
                freeFieldDetails.IsActive = entity.Active;
                freeFieldDetails.DataType = (FreeFieldDataType)entity.eDataType;
                freeFieldDetails.Lookup = entity.Lookup;
                freeFieldDetails.OrderNo = entity.OrderNo;

                // A field counts as used if any of the eight link collections has an entry; Delete
                // applies the same test.
                if (entity.tblFREEFIELD_ABSENCE.Any() ||
                    entity.tblFREEFIELD_GROUP.Any() ||
                    entity.tblFREEFIELD_PERSON.Any() ||
                    entity.tblFREEFIELD_PROJECT.Any() ||
                    entity.tblFREEFIELD_WORKOPERATION.Any() ||
                    entity.tblFREEFIELD_CALCULATION.Any() ||
                    entity.tblFREEFIELD_SURCHARGE.Any() ||
                    entity.tblFREEFIELD_WORKING_PROFILE.Any())
                {
                    freeFieldDetails.IsUsed = true;
                }
            }
            return Content(JsonConvert.SerializeObject(freeFieldDetails), "application/json");
        }


        /// <summary>
        /// Deletes a field only if it exists and no link table refers to it, with result codes 0
        /// (deleted), 1 (already gone) and 2 (in use).
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [TcUserAuthorizationFilter(Function = Function.TimecardFreeFields, Operations = Operation.Delete)]
        public ActionResult Delete(int Id)
        {
            var errorResult = new ErrorResultView()
            {
                Code = 0,
                Text = "Das ausgewählte individuelle Feld wurde gelöscht."
            };

            var entity = timecardDB.tblFREE_FIELD.Find(Id);

            if (entity == null)
            {
                errorResult.Code = 1;
                errorResult.Text = "Zu löschendes individuelles Feld existiert nicht mehr.";
            }
            else
            {
                // Same usage check as in GetFreeFieldDetails, so a field the client shows as used
                // is also refused here.
                if (entity.tblFREEFIELD_ABSENCE.Any() ||
                    entity.tblFREEFIELD_GROUP.Any() ||
                    entity.tblFREEFIELD_PERSON.Any() ||
                    entity.tblFREEFIELD_PROJECT.Any() ||
                    entity.tblFREEFIELD_WORKOPERATION.Any() ||
                    entity.tblFREEFIELD_CALCULATION.Any() ||
                    entity.tblFREEFIELD_SURCHARGE.Any() ||
                    entity.tblFREEFIELD_WORKING_PROFILE.Any())
                {
                    errorResult.Code = 2;
                    errorResult.Text = "Zu löschendes individuelles Feld wird verwendet unnd kann daher nicht mehr gelöscht werden.";
                }
                else
                {
                    // Marks the entity as deleted; the row is removed only by the SaveChanges call
                    // on the next line, which also gets errorResult and a failure message.
                    timecardDB.Entry(entity).State = System.Data.Entity.EntityState.Deleted;
                    DbHelper.SaveChanges(timecardDB, errorResult, "Fehler beim Löschen des individuellen Felds", true);
                }
            }

            return Content(JsonConvert.SerializeObject(errorResult), "application/json");
        }

        /// <summary>
        /// Inserts a new field when freeFieldDetails.Id matches no row, otherwise updates it. It
        /// validates the name, type and data type, and places the field in the order.
        /// </summary>
        [HttpPost]
        [TcUserAuthorizationFilter(Function = Function.TimecardFreeFields, Operations = Operation.Insert | Operation.Update)]
        public ActionResult UpdateFreeField(FreeFieldDetailsView freeFieldDetails)
        {
            var errorResult = new ErrorResultView()
            {
                Code = 0,
                Text = "Das ausgewählte individuelle Feld wurde geändert.",
                Id = freeFieldDetails.Id
            };

            // If Find returns null, a new active non-system entity is added, so an unknown Id,
            // including -1, always means insert.
            var entity = timecardDB.tblFREE_FIELD.Find(freeFieldDetails.Id);
            if (entity == null)
            {
                entity = new tblFREE_FIELD()
                {
                    Active = true,
                    System = false
                };
                timecardDB.tblFREE_FIELD.Add(entity);
                errorResult.Text = "Das neue individuelle Feld wurde hinzugefügt.";
            }

            // Each validation failure returns early, before DbHelper.SaveChanges is reached, so
            // nothing from this request is saved by this action.
            if (freeFieldDetails.Name == null || freeFieldDetails.Name.Length == 0)
            {
                errorResult.Code = 11;
                errorResult.Text = "Die Bezeichnung des individuellen Feldes fehlt.";
                return Content(JsonConvert.SerializeObject(errorResult), "application/json");
            }
            else if (freeFieldDetails.Name.Length > 250)
            {
                errorResult.Code = 12;
                errorResult.Text = "Die Bezeichnung des individuellen Feldes darf maximal 250 Zeichen lang sein.";
                return Content(JsonConvert.SerializeObject(errorResult), "application/json");
            }

            // freeFieldDetails.OrderNo is compared with field Ids. A value of 0 or less puts the
            // field first at OrderNo 1 and numbers the rest from 2. A positive value puts it right
            // after the field with that Id.
            var newOrderNo = 1;
            if (freeFieldDetails.OrderNo <= 0)
            {
                entity.OrderNo = 1;
                newOrderNo = 2;
            }

            // isPlaced is false only when OrderNo is positive and names no existing field. Then
            // every field, this one included, is simply renumbered 1, 2, 3… in its current order.
            var isPlaced = freeFieldDetails.OrderNo <= 0 || timecardDB.tblFREE_FIELD.Any(t => t.Id == freeFieldDetails.OrderNo);
            foreach (var tmpEntity in timecardDB.tblFREE_FIELD.OrderBy(t => t.OrderNo))
            {
                // The edited field is skipped here when it has a placement, because it gets its
                // number beside its target instead.
                if (tmpEntity != entity || !isPlaced)
                {
                    tmpEntity.OrderNo = newOrderNo;
                    ++newOrderNo;
                }
                // Example: A(Id 5, order 1), B(Id 7, order 2), C(Id 9, order 3). Updating C with
                // OrderNo 5 gives A=1, then C=2 right after A, then B=3, and C itself is skipped.
                if (tmpEntity.Id == freeFieldDetails.OrderNo)
                {
                    entity.OrderNo = newOrderNo;
                    ++newOrderNo;
                }
            }

            entity.Name = freeFieldDetails.Name;
            var type = freeFieldDetails.Type;
            // Enum.IsDefined rejects integers posted by the client that are no FreeFieldType
            // member, before the cast is stored in eType.
            if (!Enum.IsDefined(typeof(FreeFieldType), type))
            {
                errorResult.Code = 12;
                errorResult.Text = "Ungültiger Typ.";
                return Content(JsonConvert.SerializeObject(errorResult), "application/json");
            }
            entity.eType = (int)type;

            var dataType = freeFieldDetails.DataType;
            if (!Enum.IsDefined(typeof(FreeFieldDataType), dataType))
            {
                errorResult.Code = 14;
                errorResult.Text = "Ungültiger Datentyp.";
                return Content(JsonConvert.SerializeObject(errorResult), "application/json");
            }
            
            // A lookup list is kept only for the Lookup data type; for every other type it is
            // cleared to an empty string.
            if(dataType != FreeFieldDataType.Lookup)
            {
                entity.Lookup = string.Empty;
            }
            else
            {
                entity.Lookup = freeFieldDetails.Lookup;
            }

            entity.eDataType = (int)dataType;
            entity.Active = freeFieldDetails.IsActive;
            DbHelper.SaveChanges(timecardDB, errorResult, "Fehler beim Einfügen oder Ändern des individuellen Felds", true);
            // The Id is read after saving, so for an insert the response carries the key the new
            // entity has after the save.
            errorResult.Id = entity.Id;

            return Content(JsonConvert.SerializeObject(errorResult), "application/json");
        }

        /// <summary>
        /// Swaps the field's OrderNo with the field just before it in the whole table, system
        /// fields included. If it is already first, nothing changes but Code 0 is still returned.
        /// </summary>
        [HttpGet]
        [TcUserAuthorizationFilter(Function = Function.TimecardFreeFields, Operations = Operation.Update)]
        public ActionResult SortUp(int Id)
        {
            var errorResult = new ErrorResultView()
            {
                Code = 0,
                Text = "Die Reihenfolge der individuellen Felder wurde geändert.",
                Id = -1,
            };

            var entity = timecardDB.tblFREE_FIELD.Find(Id);
            if (entity == null)
            {
                errorResult.Code = 10;
                errorResult.Text = "Das zu verschiebende individuellen Felder existiert nicht mehr.";
                return Content(JsonConvert.SerializeObject(errorResult), "application/json");
            }

            tblFREE_FIELD lastEntry = null;
            // ToList loads all rows first, and lastEntry tracks the previous row in the ordered
            // list.
            foreach (var tmpEntity in timecardDB.tblFREE_FIELD.OrderBy(t => t.OrderNo).ToList())
            {
                if (tmpEntity.Id == Id)
                {
                    if (lastEntry != null)
                    {
                        var tmp = lastEntry.OrderNo;
                        lastEntry.OrderNo = tmpEntity.OrderNo;
                        tmpEntity.OrderNo = tmp;
                    }
                    break;
                }
                lastEntry = tmpEntity;
            }

            // Reached whether or not a swap happened, so a move beyond either end still reports
            // success.
            DbHelper.SaveChanges(timecardDB, errorResult, "Fehler beim Ändern der Reihenfolge der individuellen Felder", true);

            return Content(JsonConvert.SerializeObject(errorResult), "application/json");
        }

        /// <summary>
        /// Mirror of SortUp. It swaps the field's OrderNo with the next field's, and the last field
        /// stays where it is.
        /// </summary>
        [HttpGet]
        [TcUserAuthorizationFilter(Function = Function.TimecardFreeFields, Operations = Operation.Update)]
        public ActionResult SortDown(int Id)
        {
            var errorResult = new ErrorResultView()
            {
                Code = 0,
                Text = "Die Reihenfolge der individuellen Felder wurde geändert.",
                Id = -1,
            };

            var entity = timecardDB.tblFREE_FIELD.Find(Id);
            if (entity == null)
            {
                errorResult.Code = 10;
                errorResult.Text = "Das zu verschiebende individuelle Felder existiert nicht mehr.";
                return Content(JsonConvert.SerializeObject(errorResult), "application/json");
            }

            tblFREE_FIELD todo = null;
            foreach (var tmpEntity in timecardDB.tblFREE_FIELD.OrderBy(t => t.OrderNo).ToList())
            {
                if (todo != null)
                {
                    var tmp = todo.OrderNo;
                    todo.OrderNo = tmpEntity.OrderNo;
                    tmpEntity.OrderNo = tmp;
                    break;
                }
                if (tmpEntity.Id == Id)
                {
                    todo = tmpEntity;
                }
            }

            DbHelper.SaveChanges(timecardDB, errorResult, "Fehler beim Ändern der Reihenfolge der individuellen Felder", true);

            return Content(JsonConvert.SerializeObject(errorResult), "application/json");
        }
    }
}
