/*
 * Serves the card-initialisation page and answers card lookups with JSON describing the owning
 * person and a German status text for the card. GetPersonByCardId matches the numeric id against
 * the access key string of card-type keys, fills a CardReaderPersonInformationView and returns it
 * serialized in every case, with Error set instead when the lookup throws.
 */
using Newtonsoft.Json;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Filter;
using Brabenia.TimeCard.WebServer.Models;
using System;
using System.Linq;
using System.Web.Mvc;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    [BrabeniaAuthorize]
    public class CardReaderController : TcDbController
    {
        public ActionResult Index()
        {
            ViewBag.PageName = "Ausweis initialisieren";
            ViewBag.Name = DbHelper.GetCurrentPersonName(timecardDB);
            return View();
        }

        [HttpGet]
        [TcUserAuthorizationFilter(Function = Security.Function.CardReaderInitialisation, Operations = Security.Operation.Write)]
        public ContentResult GetPersonByCardId(int id)
        {
            var personInformation = new CardReaderPersonInformationView();
            try
            {
                // The int id is compared as its decimal string, so id 42 matches AccessKey "42";
                // First throws when no card-type key matches, which leads into the catch below.
                var card = timecardDB.tblACCESS_KEY.Where(x => x.AccessKey.Equals(id.ToString())
                                                            && x.eType == (int)AccessKey.cARD).First();
                if (card != null)
                {
                    personInformation.FullName = card.tblPERSON.Firstname + ", " + card.tblPERSON.Surname;
                    personInformation.PersonalNumber = DbHelper.GetPersonalNoString(timecardDB, (int)card.refPerson);
                    personInformation.CardState = "Der Ausweis ist zugewiesen und aktiv.";
                    if (card.State == (int)AccessKey.eSTATE.LOCKED)
                    {
                        personInformation.CardState = "Der Ausweis wurde gesperrt.";
                    }
                    else if (card.State == (int)AccessKey.eSTATE.LOST)
                    {
                        personInformation.CardState = "Der Ausweis wurde als verloren gemeldet.";
                    }


                    // The state text is overwritten in order: locked or lost replaces active, a
                    // not-yet-valid start replaces those, and an expired end replaces everything,
                    // so a locked card whose ValidTo lies in the past reports expiry.
                    if (card.ValidFrom >= DateTime.Now)
                    {
                        personInformation.CardState = $"Der Ausweis ist erst ab dem {card.ValidFrom.ToShortDateString()} {card.ValidFrom.ToShortTimeString()} gültig!";
                    }

                    // When ValidTo is null the lifted comparison is false, so a card without an
                    // end date never reports expiry.
                    if (DateTime.Now > card.ValidTo)
                    {
                        personInformation.CardState = $"Der Auseis ist seit dem {card.ValidTo.Value.ToShortDateString()} {card.ValidTo.Value.ToShortTimeString()} ungültig!";
                    }
                }
            }
            catch
            {
                // Any exception in the lookup, including no matching card, ends up here; the view
                // is still serialized and returned with whatever fields were already set.
                personInformation.Error = "Der Auseis wurde keiner Person zugeordnet";
            }
            return Content(JsonConvert.SerializeObject(personInformation), "application/json");
        }
    }
}
