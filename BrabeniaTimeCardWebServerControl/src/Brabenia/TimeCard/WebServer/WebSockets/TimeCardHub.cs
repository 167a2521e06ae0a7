/*
 * Relays database change notifications from a background service to every connected browser client
 * through SignalR. The caller invokes Send with a service name and a JSON array of changed entity
 * keys, and only one fixed name is accepted. Updates takes an optional person or department suffix
 * from the keys. CheckKeysMatched turns the keys into the channel names listed in filter, and
 * InformClients broadcasts one message per matched channel with the suffix appended.
 */
using Microsoft.AspNet.SignalR;
using Newtonsoft.Json;
using Brabenia.TimeCard.EntityFramework;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Http;
using System.Web.WebPages;

namespace Brabenia.TimeCard.WebServer.WebSockets
{
    /// <summary>
    /// SignalR creates a new hub instance for each call, so filter is rebuilt on every invocation
    /// and nothing carries over between calls.
    /// </summary>
    public class TimeCardHub : Hub
    {
        /// <summary>
        /// Dictionary mit Filternamen (chanells) und Schlüsselwort der geänderten Daten für die das Update an die Clients geschickt werden soll
        /// </summary>
        public Dictionary<string, List<string>> filter = new Dictionary<string, List<string>>()
        {
            { "BookingsChangedHub", new List<string>{ typeof(tblBOOKING).ToString(), typeof(tblBOOKING_EXT).ToString(), typeof(tblBOOKING_HISTORY).ToString() } },
            { "BreaktimeChangedHub", new List<string>{ typeof(tblBREAKTIME).ToString() } },
            { "PersonalMessageHub", new List<string>{ typeof(tblPERSONMESSAGE).ToString() } },
            { "AlarmHub", new List<string>{ typeof(tblAPPLICATIONMESSAGE).ToString() } },
            { "WorkOperationsChangedHub", new List<string>{ typeof(tblWORK_OPERATIONS).ToString() } },
            { "HolidayProfileChangedHub", new List<string>{ typeof(tblHOLIDAY).ToString(), typeof(tblHOLIDAY_PROFILE).ToString()} },
            { "CalculationTemplateChangedHub", new List<string>{ typeof(tblCALCULATION).ToString(), typeof(tblCALCULATION_OUT).ToString() } },
            { "WorkingProfileChangedHub", new List<string>{ typeof(tblWORKING_PROFILE).ToString(), typeof(tblWORKING_DAY).ToString() } },
            { "ProjectChangedHub", new List<string>{typeof(tblPROJECT).ToString() } },
            { "ACBookingChangedHub", new List<string>{typeof(tblAC_BOOKING).ToString() } },
            { "TerminalCommandosChangedHub", new List<string>{typeof(tblDEVICE_COMMAND).ToString() } },
            { "TerminalUpdateChanged",  new List<string>{ typeof(tblSCHEDULEDUPDATES).ToString() } },
            { "ApplicationChangedHub", new List<string>{ typeof(tblABSAPP).ToString(), typeof(tblCORRAPP).ToString() } },
            { "GroupChangedHub", new List<string>{ typeof(tblGROUP).ToString()} },
            { "UserProfileChangedHub", new List<string>{ typeof(tblUSERPROFILE).ToString()} },
             { "TRecGroupChangeHub", new List<string>{ typeof(tblTREC_PROFILE).ToString()} },
            { "SupervisorChangeHub", new List<string>{ typeof(ltblPERSON_GROUPS).ToString()} },
            { "GroupMessageProfileChangeHub", new List<string>{ typeof(ltblPERSON_MESSAGEPROFILE).ToString()} },
            { "SettingChangeHub", new List<string>{ typeof(tblSETTINGS).ToString()} },

            { "PersonEmailChangedHub", new List<string>{ typeof(tblPERSON).ToString(), typeof(tblEMAIL).ToString() } },
            { "PersonChangedHub", new List<string>{ typeof(tblPERSON).ToString()} },
            { "Supervisor2ChangeHub", new List<string>{ typeof(tblSUPERVISOR).ToString()} },
        };

        /// <summary>
        /// Funktion für die Schnittstelle zum Windows Service um die Updates zu verteilen
        /// </summary>
        /// <param name="name">Windows Service</param>
        /// <param name="message">Geändeter EntityTyp</param>
        public void Send(string name, string message)
        {
            // A call with any other name is ignored without error, so only that one service can
            // trigger broadcasts.
            if (name == "belsatixservice")
            {
                Updates(message);
            }
        }

        /// <summary>
        /// Verteilt die Updates der zugehörigen Clients
        /// </summary>
        /// <param name="message">Geändetere EntityTyp</param>
        private void Updates(string message)
        {
            var keys = JsonConvert.DeserializeObject<List<string>>(message);
            var personstring = string.Empty;
            // The last key that contains a '#' decides personstring, and that one suffix is
            // appended to every channel broadcast below. For example, the keys ["tblBOOKING#42"]
            // produce "BookingsChangedHub#42".
            foreach (var s in keys)
            {
                if (s.Contains("#refPerson"))
                {
                    // For a key such as "x#refPerson5", the segment that starts with refPerson is
                    // kept and its '#' is put back, giving "#refPerson5".
                    var parts = s.Split('#');
                    foreach (var s2 in parts)
                    {
                        if (s2.StartsWith("refPerson"))
                        {
                            personstring = "#" + s2;
                        }
                    }
                }
                else if (s.Contains("#isDepartment"))
                {
                    var parts = s.Split('#');
                    foreach (var s2 in parts)
                    {
                        if (s2.StartsWith("isDepartment"))
                        {
                            personstring = "#" + s2;
                        }
                    }
                }
                else if (s.Contains("#"))
                {
                    // In all other cases the segment after the first '#' is taken as the person
                    // id; an empty segment leaves the earlier suffix in place.
                    string personId = s.Split('#')[1];
                    if (!personId.IsEmpty())
                        personstring = "#" + personId;
                }

            }

            foreach (var key in CheckKeysMatched(keys, filter))
            {
                // Each matched channel is sent once, always with TimeCardHub as the first
                // argument.
                InformClients("TimeCardHub", key + personstring);
            }
        }

        /// <summary>
        /// Informiert die Clients über die Updates
        /// </summary>
        /// <param name="name">Hubname</param>
        /// <param name="message">EntityTyp + PersonId(Optional)</param>
        private void InformClients(string name, string message)
        {
            // broadcastMessage is resolved dynamically, so every connected client gets a call to
            // its client-side handler of that name.
            Clients.All.broadcastMessage(name, message);
        }

        /// <summary>
        /// Prüft welche EntityTypen für welchen Filter einen neuen Entry bekommen haben
        /// </summary>
        /// <param name="keys">Liste der Enitytypen der ältberreichnung</param>
        /// <param name="filters">Dictionary mit Filterdefinitionen</param>
        /// <returns>Liste mit Filtern die von den geänderten EntityTypen betroffen sind. (Sortiert nach den zu ladenden Clientfunktionen)</returns>
        private List<string> CheckKeysMatched(List<string> keys, Dictionary<string,List<string>> filters)
        {
            List<string> matched = new List<string>();
            foreach (var filter in filters)
            {
                foreach (var filterValue in filter.Value)
                {
                    foreach (var key in keys)
                    {
                        // Only the type name after the last dot is compared, and it is compared as
                        // a substring. So a key containing tblBOOKING_EXT also matches tblBOOKING,
                        // and one containing tblPERSONMESSAGE also matches tblPERSON.
                        string lastPart = filterValue.Split('.').Last();
                        // The matched.Contains check keeps each channel only once even when
                        // several of its types or keys match; the result follows the enumeration
                        // order of filters.
                        if (key.Contains(lastPart) && !matched.Contains(filter.Key))
                        {
                            matched.Add(filter.Key);
                        }
                    }
                }
            }
            return matched;
        }

    }
}
