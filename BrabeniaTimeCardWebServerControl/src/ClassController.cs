/*
 * Provides the JSON endpoints behind a class grid: listing classes with their linked calculations,
 * listing the active calculation templates of one class, and creating, renaming or deleting
 * classes. The read endpoints build in-memory lists and hand them to DataSourceLoader, so the
 * grid's loadOptions apply sorting, filtering and paging on the server. The write endpoints answer
 * with an ErrorResultView whose Code is 0 on success and 50 to 53 for specific rejections. They
 * persist through DbHelper.SaveChanges on the shared timecardDB context.
 */
using DevExtreme.AspNet.Data;
using DevExtreme.AspNet.Mvc;
using Newtonsoft.Json;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Filter;
using Brabenia.TimeCard.WebServer.Models;
using Brabenia.TimeCard.WebServer.Security;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Web.Mvc;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    [BrabeniaAuthorize]
    [PerformanceTestFilter]
    public class ClassController : TcDbController
    {

        [HttpGet]
        [TcUserAuthorizationFilter(Function = Function.CalcData, Operations = Operation.Read)]
        public ActionResult GetClasses(DataSourceLoadOptions loadOptions)
        {

            // Every class is iterated and its calculations read in the loop before loadOptions are
            // applied, so paging does not reduce the database work.
            List<ClassView> data = new List<ClassView>();
            foreach (tblCLASS record in timecardDB.tblCLASS.OrderBy(t => t.Name).OrderBy(t => t.Name))
            {
                string calculations = string.Empty;
                List<int> ids = new List<int>();
                // CalcIds and CalcNames are built in the same OrderNo order, so their positions
                // match; calculations named A and B give ids [idA, idB] and names "A,B", while a
                // class without calculations gets an empty array and an empty string.
                foreach (tblCALCULATION calc in record.tblCALCULATION.OrderBy(t => t.OrderNo))
                {
                    ids.Add(calc.Id);
                    if (calculations.Length > 0)
                    {
                        calculations += ",";
                    }

                    calculations += calc.Name;
                }

                ClassView elem = new ClassView
                {
                    Id = record.Id
                                ,
                    Name = record.Name
                                ,
                    CalcIds = ids.ToArray()
                                ,
                    CalcNames = calculations
                };
                data.Add(elem);
            }


            return Content(JsonConvert.SerializeObject(DataSourceLoader.Load(data, loadOptions)), "application/json");
        }

        [TcUserAuthorizationFilter(Function = Function.CalcData, Operations = Operation.Read)]
        [HttpGet]
        public ActionResult GetCalculationTemplates(DataSourceLoadOptions loadOptions, int classId)
        {

            // Only active calculations linked to classId through the many-to-many tblCLASS
            // navigation are returned, sorted by OrderNo; an unknown classId gives an empty list.
            var classtemplates = (from t in timecardDB.tblCALCULATION
                                  where t.Active && t.tblCLASS.Select(x => x.Id).Contains(classId)
                                  orderby t.OrderNo
                                  select new CalculationTemplateView
                                  {
                                      Id = t.Id,
                                      OrderNo = t.OrderNo,
                                      Name = t.Name,
                                      LastChange = t.LastChange,
                                      IsActive = t.Active,
                                      disabled = !t.Active,
                                      Type = (CalculationType)t.eType
                                  }).ToList();
            return Content(JsonConvert.SerializeObject(DataSourceLoader.Load(classtemplates, loadOptions)), "application/json");
        }

        [HttpGet]
        [TcUserAuthorizationFilter(Function = Function.CalcData, Operations = Operation.Execute)]
        public ActionResult Update(int Id, string Name)
        {
            ErrorResultView errorResult = new ErrorResultView();
            errorResult.Code = 0;
            errorResult.Text
                    = "Die ausgewählte Klasse wurde geändert.";
            errorResult.Id = -1;

            // An Id that finds no class turns the call into a create: a new entity is attached
            // before validation, and it is saved only if the checks below pass, because the early
            // returns skip SaveChanges.
            tblCLASS record = timecardDB.tblCLASS.Find(Id);
            if (record == null)
            {
                record = new tblCLASS();
                timecardDB.tblCLASS.Add(record);
                errorResult.Text
                    = "Die neue Klasse wurde hinzugefügt";
            }

            if (string.IsNullOrEmpty(Name))
            {
                errorResult.Code = 52;
                errorResult.Text = "Die Bezeichnung der Klasse darf nicht leer sein.";
                return
                    Content(JsonConvert.SerializeObject(errorResult), "application/json");
            }

            // Name uniqueness ignores the class being renamed; for a create, Id matches no row, so
            // any existing class with the same name blocks it with code 53.
            if (timecardDB.tblCLASS.Where(t => t.Name == Name && t.Id != Id).Any())
            {
                errorResult.Code = 53;
                errorResult.Text = "Ex existiert bereits eine Klasse mit dieser Bezeichnung, die Bezeichnung muss eindeutig sein.";
                return
                    Content(JsonConvert.SerializeObject(errorResult), "application/json");
            }

            record.Name = Name;

            // errorResult and a failure text are passed to the save helper, and the same object is
            // then returned to the client.
            DbHelper.SaveChanges(timecardDB, errorResult, "Fehler beim Ändern der Klasse", true);

            return Content(JsonConvert.SerializeObject(errorResult), "application/json");
        }

        [HttpGet]
        [TcUserAuthorizationFilter(Function = Function.CalcData, Operations = Operation.Execute)]
        public ActionResult Delete(int Id)
        {
            ErrorResultView errorResult = new ErrorResultView();
            errorResult.Code = 0;
            errorResult.Text
                    = "Die ausgewählte Klasse wurde gelöscht.";
            errorResult.Id = -1;

            tblCLASS record = timecardDB.tblCLASS.Find(Id);
            if (record == null)
            {
                errorResult.Code = 50;
                errorResult.Text
                    = "Die zu löschende Klasse existiert nicht mehr.";
                return
                    Content(JsonConvert.SerializeObject(errorResult), "application/json");
            }

            // A class still linked to any calculation is refused with code 51 rather than removed,
            // so its links must be cleared first.
            if (record.tblCALCULATION.Any())
            {
                errorResult.Code = 51;
                errorResult.Text
                    = "Die Klasse kann nicht gelöscht werden da diese noch verwendet wird.";
                return
                    Content(JsonConvert.SerializeObject(errorResult), "application/json");
            }

            // Marking the entry Deleted only stages the removal; the row disappears when the save
            // below succeeds.
            timecardDB.Entry(record).State = EntityState.Deleted;

            DbHelper.SaveChanges(timecardDB, errorResult, "Fehler beim Löschen der Klasse", true);

            return Content(JsonConvert.SerializeObject(errorResult), "application/json");
        }
    }
}
