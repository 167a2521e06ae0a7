/*
 * Keeps a person's e-mail and calendar address rows of one type in step with a semicolon-separated
 * import string, and turns the stored rows back into such a string. Placeholders in the import
 * text are filled from the person's names and normalised before they are compared with the stored
 * rows. New rows are added to the person's navigation collections, and dropped rows are marked
 * Deleted on timecardDB, so nothing is written until that context is saved. A separate validator
 * checks address syntax and, optionally, the domain, and a small controller serves DevExtreme CLDR
 * localisation data.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Linq.Expressions;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Runtime.CompilerServices;
using System.Web.Mvc;
using System.Linq;
using Newtonsoft.Json.Linq;

using Brabenia.TimeCard.WebServer.Models;
using Brabenia.TimeCard.EntityFramework;
using System.Web.Security;

namespace Brabenia.TimeCard.WebServer.Controllers {
    public partial class ImportController : TcDbController
    {

        /// <summary>
        /// Initialize email addresses, insert or remove if there are changes
        /// </summary>
        /// <param name="importDataEmailAddresses"></param>
        /// <param name="person"></param>
        /// <param name="eType"></param>
        private void UpdateESEmailAddresses(string importDataEmailAddresses, tblPERSON person, int eType)
        {
            // A null or empty import string clears every address of this type for the person.
            if (String.IsNullOrEmpty(importDataEmailAddresses))
            {
                // ToList takes a snapshot, so the collection is not enumerated while its entries
                // change state.
                foreach (var item in person.tblEMAIL.Where(t => t.eMailAddressType == eType).ToList())
                {
                    timecardDB.Entry(item).State = System.Data.Entity.EntityState.Deleted;
                }
            }
            else
            {
                var emailAddresses = person.tblEMAIL.Where(t => t.eMailAddressType == eType).ToList();
                var parts = importDataEmailAddresses.Split(';').Select(part => part.ToLower()
                    .Replace("%v%", person.Firstname.Substring(0, 1))
                    .Replace("%vorname%", person.Firstname)
                    .Replace("%n%", person.Surname.Substring(0, 1))
                    .Replace("%nachname%", person.Surname).ToLower()
                    .Replace("ä", "ae")
                    .Replace("ö", "oe")
                    .Replace("ü", "ue")
                    .Replace("ß", "ss")
                    .Replace(" ", "")
                    .Trim()).ToList();
                // With no stored rows of this type, every part is added as it stands, including
                // repeated parts.
                if (emailAddresses.Count == 0)
                {
                    foreach (string part in parts)
                    {
                        person.tblEMAIL.Add(new tblEMAIL()
                        {
                            Name = String.Empty,
                            Email = part,
                            eMailAddressType = eType
                        });
                    }
                }
                else
                {
                    // Only parts with no stored Email exactly equal to them are added; the
                    // comparison is case-sensitive against the already normalised part.
                    foreach (string part in parts.Where(t => !emailAddresses.Any(e => e.Email == t.Trim())).ToList())
                    {
                        person.tblEMAIL.Add(new tblEMAIL()
                        {
                            Name = String.Empty,
                            Email = part.Trim(),
                            eMailAddressType = eType
                        });
                    }
                    // Stored rows whose Email is not among the normalised parts are deleted, so an
                    // address listed both before and now is left untouched.
                    foreach (var item in emailAddresses.Where(t => !(parts.Contains(t.Email))).ToList())
                    {
                        timecardDB.Entry(item).State = System.Data.Entity.EntityState.Deleted;
                    }
                }
            }
        }


        /// <summary>
        /// Initialize calendar addresses, insert or remove if there is any change
        /// </summary>
        /// <param name="importDataCalendarAddresses"></param>
        /// <param name="person"></param>
        /// <param name="eType"></param>
        private void UpdateESCalendarAddresses(string importDataCalendarAddresses, tblPERSON person, int eType)
        {
            if (String.IsNullOrEmpty(importDataCalendarAddresses))
            {
                foreach (var item in person.tblCALENDAR_ADDRESS.Where(t => t.eCalendarAddressType == eType).ToList())
                {
                    timecardDB.Entry(item).State = System.Data.Entity.EntityState.Deleted;
                }
            }
            else
            {
                // Mirrors the e-mail update, working on CalendarAddress and eCalendarAddressType
                // instead.
                var calendarAddresses = person.tblCALENDAR_ADDRESS.Where(t => t.eCalendarAddressType == eType).ToList();
                var parts = importDataCalendarAddresses.Split(';').Select(part => part.ToLower()
                    .Replace("%v%", person.Firstname.Substring(0, 1))
                    .Replace("%vorname%", person.Firstname)
                    .Replace("%n%", person.Surname.Substring(0, 1))
                    .Replace("%nachname%", person.Surname).ToLower()
                    .Replace("ä", "ae")
                    .Replace("ö", "oe")
                    .Replace("ü", "ue")
                    .Replace("ß", "ss")
                    .Replace(" ", "")
                    .Trim()).ToList();
                // As for e-mail, with no stored rows of this type, each part becomes a new row.
                if (calendarAddresses.Count == 0)
                {
                    foreach (string part in parts)
                    {
                        person.tblCALENDAR_ADDRESS.Add(new tblCALENDAR_ADDRESS()
                        {
                            CalendarAddress = part,
                            eCalendarAddressType = eType
                        });
                    }
                }
                else
                {
                    // Adds only parts that no stored calendar address equals exactly.
                    foreach (string part in parts.Where(t => !calendarAddresses.Any(e => e.CalendarAddress == t.Trim())).ToList())
                    {
                        person.tblCALENDAR_ADDRESS.Add(new tblCALENDAR_ADDRESS()
                        {
                            CalendarAddress = part.Trim(),
                            eCalendarAddressType = eType
                        });
                    }
                    // Deletes stored calendar addresses that are no longer in the import list.
                    foreach (var item in calendarAddresses.Where(t => !(parts.Contains(t.CalendarAddress))).ToList())
                    {
                        timecardDB.Entry(item).State = System.Data.Entity.EntityState.Deleted;
                    }
                }
            }
        }

        private string GetESEmailAddresses(tblPERSON person, int eType)
        {
            // Produces the same semicolon format that the update methods read, in collection
            // order.
            var list = person.tblEMAIL.Where(t => t.eMailAddressType == eType).ToList();
            if (list.Count != 0)
            {
                StringBuilder adresses = new StringBuilder();
                foreach (tblEMAIL address in list)
                {
                    adresses.Append(address.Email).Append(';');
                }
                return adresses.ToString().TrimEnd(';');
            }
            // With no rows of this type, the result is an empty string, which the update methods
            // treat as "remove all".
            return String.Empty;
        }

        private string GetESCalendarAddresses(tblPERSON person, int eType)
        {
            // Same joining as for e-mail addresses, using CalendarAddress values.
            var list = person.tblCALENDAR_ADDRESS.Where(t => t.eCalendarAddressType == eType).ToList();
            if (list.Count != 0)
            {
                StringBuilder adresses = new StringBuilder();
                foreach (tblCALENDAR_ADDRESS address in list)
                {
                    adresses.Append(address.CalendarAddress).Append(';');
                }
                return adresses.ToString().TrimEnd(';');
            }
            return String.Empty;
        }

        private bool IsEmailValid(string email, List<string> exchSyncDomains)
        {
            if (Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$", RegexOptions.IgnoreCase))
            {
                // check for valid domain
                if (exchSyncDomains != null && exchSyncDomains.Count > 0)
                {
                    bool valid = false;
                    // The regex guarantees a single @, so index 1 is the whole domain part.
                    var domainname = email.Split('@')[1];
                    foreach (var domain in exchSyncDomains)
                    {
                        // Compares in lowercase, so "X.DE" matches "x.de"; the loop keeps running
                        // after a match, but the result stays true.
                        if (domainname.ToLower().Equals(domain.ToLower()))
                        {
                            valid = true;
                        }
                    }
                    return valid;
                }
                else
                {
                    // A null or empty domain list accepts any address that passes the syntax
                    // check.
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Serves the CLDR localisation script used by the DevExtreme client controls.
    /// </summary>
    public class LocalizationController : Controller
    {
        public ActionResult CldrData()
        {
            // Builds the script from the files under ~/Content/cldr-data, limited to the German
            // and Russian locales.
            return new DevExtreme.AspNet.Mvc.CldrDataScriptBuilder().SetCldrPath("~/Content/cldr-data").UseLocales("de", "ru").Build();
        }
    }
}
