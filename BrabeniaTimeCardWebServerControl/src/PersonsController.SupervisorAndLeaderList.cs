/*
 * Works out whether a person may be deactivated by collecting every role that still ties them to
 * others. It gathers supervisor assignments from the current-supervisor view (over persons,
 * application groups and request-profile groups or departments) and leader memberships in groups
 * or departments. Each category is its own Entity Framework query, left-joined to the person or
 * group table, projected to Role/Type/Name/Path, deduplicated and materialised. The results are
 * concatenated, given German display roles, sorted by role then name, and returned with code 28
 * and a refusal text, or with code 0 and a permission text when nothing was found. The method only
 * reads through the controller's timecardDB context.
 */
using System;
using System.Web;
using System.Web.Mvc;
using System.Collections.Generic;
using System.Web.Routing;
using System.Text.Json;
using System.Linq;
using System.Data.Entity;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.WebServer.Models;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    public partial class PersonsController: TcDbController
    {
        /// <summary>
        /// Takes the person's key and always returns a non-null view whose Data list is non-null,
        /// so callers can show the blocking entries without null checks.
        /// </summary>
        private HidePersonNotPossibleListView GetSupervisorAndLeaderListForPersonInternal(Int32 Id)
        {
            // Both lists start empty so that the final Concat still works when the supervisor or
            // leader branch is skipped because its Any() check is false.
            IEnumerable<HidePersonNotPossibleView> supervisorList = new List<HidePersonNotPossibleView>();
            IEnumerable<HidePersonNotPossibleView> leaderList = new List<HidePersonNotPossibleView>();

            #region Supervisor Liste

            // Deferred query: nothing runs until Any() or a later ToList, and the three sections
            // below narrow this same query by which target column of the view row is filled.
            IQueryable<viewCurrentSUPERVISORWithSubordinated> supervisors = from v in timecardDB.viewCurrentSUPERVISORWithSubordinated
                                                                            where v.srefPerson == Id
                                                                            select v;

            // Any() costs one database round-trip but skips the several supervisor joins entirely
            // for people who supervise nothing.
            if (supervisors.Any())
            { 
            #region 1. Liste von Personen die Supervisor sind
            var personSupervisors = from v in supervisors
                                    where v.trrefPerson != null
                                    select v;

            // The into/DefaultIfEmpty pair makes this a left join, so a view row whose trrefPerson
            // has no tblPERSON match still yields an entry; unlike the group sections, this result
            // is not filtered on Name.
            var supervisorPersonsList = from v in personSupervisors.AsNoTracking()
                                        join p in timecardDB.tblPERSON
                                        on v.trrefPerson equals p.Id into persons
                                        from p in persons.DefaultIfEmpty()
                                        select new
                                        {
                                            Role = "Supervisor",
                                            Type = "Person",
                                            Name = p.Firstname + " " + p.Surname,
                                            Path = "/Persons/Details?id=" + p.Id,
                                        };

            // Distinct runs on the projected fields in SQL, so a person reached through several
            // view rows is listed once; for example, two rows both pointing to person 7 give a
            // single "Person" entry.
            List<HidePersonNotPossibleView> personList = supervisorPersonsList.Distinct().Select(t => new HidePersonNotPossibleView() {
                                                                        Role = t.Role,
                                                                        Type = t.Type,
                                                                        Name = t.Name,
                                                                        Path = t.Path,
                                                                    }).ToList();
            #endregion
            #region 2. Liste von Groups/Departments die Supervisor sind  
            var groupSupervisors = from v in supervisors
                                   where v.refApplGroup != null
                                   select v;

            // Same left-join pattern as above, now against tblGROUP via refApplGroup; the link
            // goes to the application-group page rather than a group or department page.
            var supervisorAppGroupList = from v in groupSupervisors.AsNoTracking()
                                         join g in timecardDB.tblGROUP
                                         on v.refApplGroup equals g.Id into groups
                                         from g in groups.DefaultIfEmpty()
                                         select new
                                         {
                                             Role = "Supervisor",
                                             Type = "ApplGroup",
                                             Name = g.Name,
                                             Path = "/ApplicationGroups/Index?id=" + g.Id
                                         };

            List<HidePersonNotPossibleView> appGroupeList = supervisorAppGroupList.Distinct().Select(t => new HidePersonNotPossibleView() {
                                                                            Role = t.Role,
                                                                            Type = t.Type,
                                                                            Name = t.Name,
                                                                            Path = t.Path,
                                                                            }).ToList();
            #endregion
            #region  3. Liste von Groups/Departments die ein persönliches Antragsprofil Supervisor für Profile ihrer Untergeordneten Personen sind.

            // Only rows that name a request profile and neither a person nor an application group
            // count here, so a row already reported in sections 1 or 2 is not listed a second time
            // as a profile group.
            var groupTRECSupervisors = from v in supervisors
                                    where v.refTrecProfile != null
                                    && v.trrefPerson == null
                                    && v.refApplGroup == null
                                    select v;

            // Non-department groups only; the department counterpart follows below, and the same
            // profile query is run once against each set.
            var sgroups = timecardDB.tblGROUP.Where(g => g.Department == false);

            // Two left joins: view row to request profile, then the profile's refGroup to a
            // non-department group. When the profile belongs to a department, g is null here and
            // Name ends up null.
            var supervisorTRECGroupProfileList = from v in groupTRECSupervisors.AsNoTracking()
                                             join trec in timecardDB.tblTREC_PROFILE
                                             on v.refTrecProfile equals trec.Id into trecs
                                             from trec in trecs.DefaultIfEmpty()
                                             join g in sgroups
                                             on trec.refGroup equals g.Id into groups
                                             from g in groups.DefaultIfEmpty()
                                             select new
                                             {
                                                 Role = "Supervisor",
                                                 Type = "Group",
                                                 Name = g.Name,
                                                 Path = "/Group?id=" + g.Id
                                             };

            // The Name != null filter drops the rows where the second join found no group of this
            // kind. Example: a profile whose refGroup is a department gives a null-name row here
            // that is removed, and a named row in the department query.
            List<HidePersonNotPossibleView> trecGroupList = supervisorTRECGroupProfileList.Distinct().Select(t => new HidePersonNotPossibleView()
            {
                Role = t.Role,
                Type = t.Type,
                Name = t.Name,
                Path = t.Path
            }).Where(t => t.Name != null).ToList();

            // Department groups only, the complement of sgroups, so each profile group is reported
            // under exactly one of the two types.
            var dgroups = timecardDB.tblGROUP.Where(g => g.Department == true);

            // Mirror of the group query above. Only the group set, the Type value and the link
            // path differ.
            var supervisorTRECDepartmentGroupProfileList = from v in groupTRECSupervisors.AsNoTracking()
                                                 join trec in timecardDB.tblTREC_PROFILE
                                                 on v.refTrecProfile equals trec.Id into trecs
                                                 from trec in trecs.DefaultIfEmpty()
                                                 join g in dgroups
                                                 on trec.refGroup equals g.Id into groups
                                                 from g in groups.DefaultIfEmpty()
                                                 select new
                                                 {
                                                     Role = "Supervisor",
                                                     Type = "Department",
                                                     Name = g.Name,
                                                     Path = "/Department?id=" + g.Id
                                                 };

            var trecDepartmentProfileList = supervisorTRECDepartmentGroupProfileList.Distinct().Select(t => new HidePersonNotPossibleView()
            {
                Role = t.Role,
                Type = t.Type,
                Name = t.Name,
                Path = t.Path
            }).Where(t => t.Name != null).ToList();

            #endregion

            // Concat over the four materialised lists is lazy but touches no database, since every
            // part has already been loaded by ToList.
            supervisorList = personList.Concat(appGroupeList).Concat(trecGroupList).Concat(trecDepartmentProfileList);
            }
            #endregion
            #region Leader Liste
            // Membership rows in which this person is flagged as leader of a group; like the
            // supervisor query, it is deferred until Any() runs.
            var leaders = from pg in timecardDB.ltblPERSON_GROUPS
                          where pg.refPerson == Id && pg.Leader == true
                          select pg;

            if (leaders.Any())
            {
            // Left join to non-department groups. Memberships in departments produce null-name
            // rows that the Name filter below removes.
            var leaderListGroups = from v in leaders.AsNoTracking()
                                   join g in timecardDB.tblGROUP.Where(x => x.Department == false)
                       on v.refGroup equals g.Id into groups
                       from g in groups.DefaultIfEmpty()
                       select new
                       {
                           Role = "Leader",
                           Type = "Group",
                           Name = g.Name,
                           Path = "/Group?id=" + g.Id
                       };

            // Distinct collapses duplicate membership rows for the same group before mapping, and
            // the Where then discards the unmatched rows from the left join.
            List<HidePersonNotPossibleView> leaderGroupList = leaderListGroups.Distinct().Select(t => new HidePersonNotPossibleView() {
                                                                Role = t.Role,
                                                                Type = t.Type,
                                                                Name = t.Name,
                                                                Path = t.Path,
                                                                }).Where(t => t.Name != null).ToList();

            // Same membership rows joined to departments, so one leader membership ends up either
            // as a "Group" or a "Department" entry depending on the group's Department flag.
            var leaderListDepartment = from v in leaders.AsNoTracking()
                                       join g in timecardDB.tblGROUP.Where(x => x.Department == true)
                           on v.refGroup equals g.Id into groups
                           from g in groups.DefaultIfEmpty()
                           select new
                           {
                               Role = "Leader",
                               Type = "Department",
                               Name = g.Name,
                               Path = "/Department?id=" + g.Id
                           };

            var leaderDepartmentList = leaderListDepartment.Distinct().Select(t => new HidePersonNotPossibleView() {
                                                                    Role = t.Role,
                                                                    Type = t.Type,
                                                                    Name = t.Name,
                                                                    Path = t.Path,
                                                                    }).Where(t => t.Name != null).ToList();

            // Like the supervisor list, this is a lazy Concat of in-memory lists.
            leaderList = leaderGroupList.Concat(leaderDepartmentList);
            }

            #endregion

            // The combined sequence is enumerated twice (Any and foreach); because every part is a
            // materialised list, this does not re-query the database.
            IEnumerable<HidePersonNotPossibleView> list = supervisorList.Concat(leaderList);

            HidePersonNotPossibleListView listView = new HidePersonNotPossibleListView()
            {
                Data = new List<HidePersonNotPossibleView>()
            };
            // The decision uses the raw combined list, so a single supervisor or leader entry of
            // any kind is enough to block deactivation.
            if (list.Any())
            {
                foreach (var item in list)
                {
                    // Maps each internal Role/Type pair to its German display role. The pairs
                    // produced above are Leader with Group or Department, and Supervisor with
                    // Person, ApplGroup, Group or Department, and each of these has a branch here.
                    if (item.Role.Equals("Leader"))
                    {
                        if (item.Type.Equals("Group"))
                        {
                            listView.Data.Add(new HidePersonNotPossibleView()
                            {
                                Role = "Gruppenleiter",
                                Type = item.Type,
                                Name = item.Name,
                                Path = item.Path
                            });
                        }
                        if (item.Type.Equals("Department"))
                        {
                            listView.Data.Add(new HidePersonNotPossibleView()
                            {
                                Role = "Abteilungsleiter",
                                Type = item.Type,
                                Name = item.Name,
                                Path = item.Path
                            });
                        }
                    }
                    else if (item.Role.Equals("Supervisor"))
                    {
                        // A Supervisor/Group entry comes from a request profile bound to a
                        // non-department group (section 3), not from a group membership.
                        if (item.Type.Equals("Group"))
                        {
                            listView.Data.Add(new HidePersonNotPossibleView()
                            {
                                Role = "Vorgesetzter im Antragswesen einer Gruppe",
                                Type = item.Type,
                                Name = item.Name,
                                Path = item.Path
                            });
                        }
                        if (item.Type.Equals("Department"))
                        {
                            listView.Data.Add(new HidePersonNotPossibleView()
                            {
                                Role = "Vorgesetzter im Antragswesen einer Abteilung",
                                Type = item.Type,
                                Name = item.Name,
                                Path = item.Path
                            });
                        }
                        // ApplGroup entries come from section 2, where the view row names an
                        // application group directly.
                        if (item.Type.Equals("ApplGroup"))
                        {
                            listView.Data.Add(new HidePersonNotPossibleView()
                            {
                                Role = "Vorgesetzter einer Antragsgruppe",
                                Type = item.Type,
                                Name = item.Name,
                                Path = item.Path
                            });
                        }
                        // Person entries come from section 1: the person supervises another
                        // person's personal request profile.
                        if (item.Type.Equals("Person"))
                        {
                            listView.Data.Add(new HidePersonNotPossibleView()
                            {
                                Role = "Vorgesetzter eines persönlichen Antragsprofil",
                                Type = item.Type,
                                Name = item.Name,
                                Path = item.Path
                            }); 
                        }
                    }
                }

                // Sorts by the display role and then by name with the default string comparer, so
                // for example "Abteilungsleiter" entries come before "Gruppenleiter", and both
                // come before the "Vorgesetzter …" entries.
                var list2 = listView.Data.OrderBy(u => u.Role).ThenBy(u => u.Name).ToList();
                listView.Data = list2;

                // Code 28 always comes with the refusal text below, and code 0 with the permission
                // text in the else branch.
                listView.Code = 28;
                listView.Text = "Person darf nicht inaktiviert werden, da ihr noch eine Rolle als Vorgesetzter/Leiter zugewiesen ist.";
                return listView;
            }
            else
            {
                // Data is already an empty list from the initialiser; it is set again here so the
                // empty result is explicit next to code 0.
                listView.Data = new List<HidePersonNotPossibleView>();

                listView.Code = 0;
                listView.Text = "Person darf inaktiviert werden.";
                return listView;
            }
        }
    }
}
