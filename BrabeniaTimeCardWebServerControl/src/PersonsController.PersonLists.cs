/*
 * Serves person lists as JSON for DevExtreme data sources. Each action first builds the complete
 * list on the server, then DataSourceLoader applies the client's filter, sort and paging options
 * to it. The result is serialized with Newtonsoft.Json. One action queries persons joined to their
 * email and user rows; the other passes on the Data list of a helper's result.
 */
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.WebServer.Filter;
using Brabenia.TimeCard.WebServer.Models;
using DevExtreme.AspNet.Data;
using DevExtreme.AspNet.Mvc;
using Duende.IdentityModel.OidcClient.Results;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    public partial class PersonsController : TcDbController
    {
        /// <summary>
        /// Diese Funktion liefert eine Liste aller Personen die eine gültige E-Mail Adresse besitzen.
        /// </summary>
        /// <param name="loadOptions">Angaben zur Filterung der angeforderten Daten</param>
        /// <returns>eine Liste der Objekte SimpleRegDataListView</returns>
        [TcUserAuthorizationFilter(Function = Security.Function.WorkingTimeTransmit, Operations = Security.Operation.Read)]
        [System.Web.Mvc.HttpGet]
        public ActionResult GetPersonsWhoHaveEmailAddresses(DataSourceLoadOptions loadOptions)
        {
            List<SimpleRegDataListView> org = new List<SimpleRegDataListView>();

            var queryPerson = timecardDB.tblPERSON.AsNoTracking();
            var queryEmail = timecardDB.tblEMAIL;
            // Inner join on the person id, so persons without an email row are dropped, and a
            // person with several email rows yields one row per address.
            var queryPersonEmail = queryPerson.Join(queryEmail, p => p.Id, e => e.refPerson,
                (p, e) => new
                {
                    Id = p.Id,
                    Surname = p.Surname,
                    Firstname = p.Firstname,
                    Deleted = p.Deleted,
                    Hidden = p.Hidden,

                    Email = e.Email,
                    eMailAddressType = e.eMailAddressType
                });

            // The inner join with the user table keeps only persons with at least one user row.
            // Because ValidFrom is projected, Distinct merges only rows equal in every field: two
            // user rows with different ValidFrom for the same address stay two rows. The filter
            // keeps persons who are neither deleted nor hidden, whose address has type TimeCardOwn
            // and whose ValidFrom is not in the future. It drops exactly one record: Id 1 with
            // Surname and Firstname both "Admin".
            var queryPersonEmailTimeCard = queryPersonEmail.Join(timecardDB.tblUSER, pe => pe.Id, u => u.refPerson,
                (pe, u) => new
                {
                    Id = pe.Id,
                    Surname = pe.Surname,
                    Firstname = pe.Firstname,
                    Deleted = pe.Deleted,
                    Hidden = pe.Hidden,

                    Email = pe.Email,
                    eMailAddressType = pe.eMailAddressType,

                    ValidFrom = u.ValidFrom,
                })
                .Distinct()
                .Where(t => ((!t.Deleted && !t.Hidden &&
                            t.eMailAddressType == (int)Security.MailAddressType.TimeCardOwn &&
                            t.ValidFrom <= DateTime.Now) &&
                            ((t.Id != 1) || (!t.Surname.Equals("Admin") || (!t.Firstname.Equals("Admin"))))))
                .OrderBy(t => t.Surname);

            // ToList runs the database query here. Name is built as "Surname, Firstname", for
            // example "Meier, Anna".
            org.AddRange(queryPersonEmailTimeCard.Select(t => new SimpleRegDataListView
            {
                Id = t.Id,
                Name = t.Surname + ", " + t.Firstname,
                Email = t.Email
            }).ToList());

            // The load options work on the in-memory list, so every matching row is read from the
            // database before any paging is applied.
            var result = DataSourceLoader.Load(org, loadOptions);

            return Content(JsonConvert.SerializeObject(result), "application/json");
        }

        /// <summary>
        /// Diese Funktion ermittelt die verbleibende Liste der Personen, für die der Dialog "Entfernen von Personen" infolge vorhandener Abhängigkeiten nicht ausgeführt werden kann.
        /// </summary>
        /// <param name="loadOptions">Angaben zur Filterung der angeforderten Daten</param>
        /// <param name="Id">Id der zu bearbeitenden Person</param>
        [TcUserAuthorizationFilter(Function = Security.Function.Personmanagement, Operations = Security.Operation.Delete)]
        [System.Web.Mvc.HttpGet]
        public ActionResult GetSupervisorAndLeaderListForPerson(DataSourceLoadOptions loadOptions, int Id)
        {
            HidePersonNotPossibleListView RestrictedPersons = GetSupervisorAndLeaderListForPersonInternal(Id);

            // Only the Data list of the helper's result goes to the loader and into the JSON
            // response.
            var result = DataSourceLoader.Load(RestrictedPersons.Data, loadOptions);

            return Content(JsonConvert.SerializeObject(result), "application/json");
        }
    }
}
