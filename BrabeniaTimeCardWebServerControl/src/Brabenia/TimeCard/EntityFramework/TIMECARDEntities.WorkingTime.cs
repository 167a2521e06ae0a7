using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;
using System.Data.Entity.Core.Objects;
using System.Data.Entity.Infrastructure;
using System.Linq;
using System.Reflection;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// The stored procedures and functions of the working-time master data: the persons a change
    /// of a profile, rule or template affects, the settings of these pages, the projects and work
    /// operations a person may book; and the recording of the link tables the history pages read.
    /// </summary>
    public partial class TIMECARDEntities
    {
        /// <summary>
        /// The end of a period that is still open.
        /// </summary>
        private static readonly DateTime OpenEnd = new DateTime(9999, 12, 31);

        /// <summary>
        /// The link tables whose changes are recorded in tblEVENTLOG_LINKTABLES, by the types of
        /// the two rows they link (Value1 the first, Value2 the second).
        /// </summary>
        private static readonly Dictionary<Tuple<Type, Type>, string> recordedLinkTables = new Dictionary<Tuple<Type, Type>, string>
        {
            { Tuple.Create(typeof(tblCALCULATION), typeof(tblCLASS)), "ltblCALC_CLASS" },
            { Tuple.Create(typeof(tblCALCULATION), typeof(tblSURCHARGE)), "ltblCALC_EXT_SURCHARGE" },
        };

        /// <summary>
        /// The persons whose working profile schedules use the working profile, and when.
        /// </summary>
        public virtual ObjectResult<uspAffectedPersonsChange_Result> uspAffectedPersonsWorkingProfileChange(int? workingProfileId, DateTime? from, DateTime? to)
        {
            return AffectedPersons<uspAffectedPersonsChange_Result>(SchedulePeriods(1, s => s.tblWORKING_PROFILE.Any(w => w.Id == workingProfileId)), from, to);
        }

        /// <summary>
        /// The persons whose working profile schedules use a working profile with the break rule
        /// on one of its days, and when.
        /// </summary>
        public virtual ObjectResult<uspAffectedPersonsChange_Result> uspAffectedPersonsBreaktimeChange(int? breaktimeId, DateTime? from, DateTime? to)
        {
            var profiles = tblWORKING_DAY.Where(d => d.tblBREAKTIME.Any(b => b.Id == breaktimeId)).Select(d => d.refWorkingProfile).Distinct().ToList();
            return AffectedPersons<uspAffectedPersonsChange_Result>(SchedulePeriods(1, s => s.tblWORKING_PROFILE.Any(w => profiles.Contains(w.Id))), from, to);
        }

        /// <summary>
        /// The persons whose holiday profile schedules use the holiday profile, and when.
        /// </summary>
        public virtual ObjectResult<uspAffectedPersonsChange_Result> uspAffectedPersonsHolidayChange(int? holidayProfileId, DateTime? from, DateTime? to)
        {
            return AffectedPersons<uspAffectedPersonsChange_Result>(SchedulePeriods(9, s => s.tblHOLIDAY_PROFILE.Any(h => h.Id == holidayProfileId)), from, to);
        }

        /// <summary>
        /// The persons whose time-recording profiles have the recognition profile, and when.
        /// </summary>
        public virtual ObjectResult<uspAffectedPersonsChange_Result> uspAffectedPersonsProfileRecognitionChange(int? recognitionProfileId, DateTime? from, DateTime? to)
        {
            var periods = ltblTREC_PROFILE_WP_RECOGNITION.Where(t => t.refWorkingProfileRecognition == recognitionProfileId).ToList()
                .Select(t => new ProfilePeriod { TrecProfileId = t.refTRecProfile, From = t.ValidFrom.Date, To = t.ValidTo?.Date ?? OpenEnd });
            return AffectedPersons<uspAffectedPersonsChange_Result>(periods.ToList(), from, to);
        }

        /// <summary>
        /// The persons whose calculation schedules have the calculation template, and when.
        /// </summary>
        public virtual ObjectResult<uspAffectedPersonsChange_Result> uspAffectedPersonsCalculationChange(int? calculationId, DateTime? from, DateTime? to)
        {
            return AffectedPersons<uspAffectedPersonsChange_Result>(SchedulePeriods(8, s => s.tblSCHEDULE_MULTIPLE.Any(m => m.ltblSCHEDULE_CALCULATION.Any(c => c.refCalculation == calculationId))), from, to);
        }

        /// <summary>
        /// The persons whose calculation schedules have a calculation template with the surcharge,
        /// and when.
        /// </summary>
        public virtual ObjectResult<uspAffectedPersonsSurchargeChange_Result> uspAffectedPersonsSurchargeChange(int? surchargeId, DateTime? from, DateTime? to)
        {
            var calculations = tblCALCULATION.Where(c => c.tblSURCHARGE.Any(s => s.Id == surchargeId)).Select(c => c.Id).ToList();
            return AffectedPersons<uspAffectedPersonsSurchargeChange_Result>(SchedulePeriods(8, s => s.tblSCHEDULE_MULTIPLE.Any(m => m.ltblSCHEDULE_CALCULATION.Any(c => calculations.Contains(c.refCalculation)))), from, to);
        }

        /// <summary>
        /// Sets the number of days the monthly target of monthly working profiles is averaged over.
        /// </summary>
        public virtual void uspSetMonthlyAverage(int average)
        {
            Setting(viewSettingsKeyname.Select(t => t.KeyMonthlyAverage).First()).IntValue = average;
            SaveChanges();
        }

        /// <summary>
        /// Makes the holiday profile the one new persons get; an unknown or deleted profile changes
        /// nothing.
        /// </summary>
        public virtual void uspSetDefaultHolidayProfile(int holidayProfileId)
        {
            if (!tblHOLIDAY_PROFILE.Any(t => t.Id == holidayProfileId && !t.Deleted))
                return;
            Setting(viewSettingsKeyname.Select(t => t.KeyDefaultHolidayProfile).First()).IntValue = holidayProfileId;
            SaveChanges();
        }

        /// <summary>
        /// Sets whether a project booking is ended by the next booking of the day.
        /// </summary>
        public virtual void uspSetProjectAutoEnd(bool autoEnd)
        {
            Setting(viewSettingsKeyname.Select(t => t.KeyPrjAutoend).First()).BooleanValue = autoEnd;
            SaveChanges();
        }

        /// <summary>
        /// The projects the person may book in the subsystem on the day: those allowed in the
        /// subsystem and either restricted to no department or group, or to one the person belongs
        /// to on the day.
        /// </summary>
        public virtual IQueryable<fctGetAllowedProjects_Result> fctGetAllowedProjects(int? personId, int? subsystem, DateTime? day)
        {
            DateTime date = (day ?? DateTime.Today).Date;
            var groups = PersonGroups(personId, date);
            return tblPROJECT.Where(p => p.tblGROUP.Count == 0 || p.tblGROUP.Any(g => groups.Contains(g.Id)))
                .Where(p => lltblPROJECT_SUBSYSTEMS.Any(s => s.refProject == p.Id && s.eSubSystem == subsystem))
                .Select(p => new fctGetAllowedProjects_Result
                {
                    Id = p.Id,
                    Number = p.Number,
                    Token = p.Token,
                    Name = p.Name,
                    Active = p.Active,
                    WorkingTimeDependent = p.WorkingTimeDependent,
                    Enddate = p.Enddate,
                });
        }

        /// <summary>
        /// The work operations of the project the person may book in the subsystem at the time:
        /// those allowed in the subsystem and either restricted to no department or group, or to
        /// one the person belongs to then.
        /// </summary>
        public virtual IQueryable<fctGetAllowedWorkoperationsForSingleProject_Result> fctGetAllowedWorkoperationsForSingleProject(int? personId, int? subsystem, DateTime? time, int? projectId)
        {
            DateTime date = (time ?? DateTime.Now).Date;
            var groups = PersonGroups(personId, date);
            return tblWORK_OPERATIONS.Where(w => w.tblPROJECT.Any(p => p.Id == projectId))
                .Where(w => w.tblGROUP.Count == 0 || w.tblGROUP.Any(g => groups.Contains(g.Id)))
                .Where(w => lltblWORKOPERATION_SUBSYSTEMS.Any(s => s.refWorkoperation == w.Id && s.eSubSystem == subsystem))
                .Select(w => new fctGetAllowedWorkoperationsForSingleProject_Result
                {
                    Id = w.Id,
                    Number = w.Number,
                    Name = w.Name,
                    Active = w.Active,
                });
        }

        /// <summary>
        /// The departments and groups the person belongs to on the day.
        /// </summary>
        private List<int> PersonGroups(int? personId, DateTime day)
        {
            return ltblPERSON_GROUPS.Where(t => t.refPerson == personId && t.ValidFrom <= day && (t.ValidTo == null || t.ValidTo >= day))
                .Select(t => t.refGroup).Distinct().ToList();
        }

        /// <summary>
        /// The setting row of the key, added when there is none.
        /// </summary>
        private tblSETTINGS Setting(string key)
        {
            var setting = tblSETTINGS.FirstOrDefault(t => t.Key == key);
            if (setting == null)
            {
                setting = new tblSETTINGS { Key = key };
                tblSETTINGS.Add(setting);
            }
            return setting;
        }

        /// <summary>
        /// A period in which a time-recording profile uses an object.
        /// </summary>
        private sealed class ProfilePeriod
        {
            public int TrecProfileId;
            public DateTime From;
            public DateTime To;
        }

        /// <summary>
        /// The periods in which the time-recording profiles' schedules of the task use an object.
        /// A schedule is in force from its day until the day before the next schedule of the task
        /// begins (or its own end); of schedules beginning on the same day the last created counts.
        /// </summary>
        private List<ProfilePeriod> SchedulePeriods(byte task, Func<tblSCHEDULE, bool> usesObject)
        {
            var periods = new List<ProfilePeriod>();
            foreach (var profile in tblSCHEDULE.Where(s => s.eScheduleTask == task).ToList().GroupBy(s => s.refTRecProfile))
            {
                var schedules = profile.GroupBy(s => s.ValidFrom.Date).OrderBy(g => g.Key)
                    .Select(g => g.OrderByDescending(s => s.Created).ThenByDescending(s => s.Id).First()).ToList();
                for (int i = 0; i < schedules.Count; i++)
                {
                    if (!usesObject(schedules[i]))
                        continue;
                    DateTime end = i + 1 < schedules.Count ? schedules[i + 1].ValidFrom.Date.AddDays(-1) : OpenEnd;
                    if (schedules[i].ValidTo.HasValue && schedules[i].ValidTo.Value.Date < end)
                        end = schedules[i].ValidTo.Value.Date;
                    periods.Add(new ProfilePeriod { TrecProfileId = profile.Key, From = schedules[i].ValidFrom.Date, To = end });
                }
            }
            return periods;
        }

        /// <summary>
        /// The persons who have the time-recording profiles in the periods given: a personal
        /// profile within its validity, a group's profile while the group is the person's default
        /// group and no personal profile is in force; periods that meet are joined, and only those
        /// that overlap from to to are kept.
        /// </summary>
        private ObjectResult<T> AffectedPersons<T>(List<ProfilePeriod> periods, DateTime? from, DateTime? to) where T : uspAffectedPersonsChange_Result, new()
        {
            DateTime first = from?.Date ?? DateTime.MinValue, last = to?.Date ?? OpenEnd;
            var profileIds = periods.Select(p => p.TrecProfileId).Distinct().ToList();
            var profiles = tblTREC_PROFILE.Where(t => profileIds.Contains(t.Id)).ToList().ToDictionary(t => t.Id);
            var personal = tblTREC_PROFILE.Where(t => t.refPerson != null).ToList()
                .GroupBy(t => t.refPerson.Value).ToDictionary(g => g.Key, g => g.Select(t => Tuple.Create(t.ValidFrom.Date, t.ValidTo?.Date ?? OpenEnd)).ToList());
            var byPerson = new Dictionary<int, List<Tuple<DateTime, DateTime>>>();
            foreach (var period in periods)
            {
                var profile = profiles[period.TrecProfileId];
                var used = Intersect(Tuple.Create(period.From, period.To), Tuple.Create(profile.ValidFrom.Date, profile.ValidTo?.Date ?? OpenEnd));
                if (used == null)
                    continue;
                if (profile.refPerson.HasValue)
                {
                    Add(byPerson, profile.refPerson.Value, used);
                    continue;
                }
                foreach (var member in ltblPERSON_GROUPS.Where(t => t.refGroup == profile.refGroup && t.IsDefault).ToList())
                {
                    var asMember = Intersect(used, Tuple.Create(member.ValidFrom.Date, member.ValidTo?.Date ?? OpenEnd));
                    if (asMember == null)
                        continue;
                    var rest = new List<Tuple<DateTime, DateTime>> { asMember };
                    if (personal.TryGetValue(member.refPerson, out var own))
                        rest = own.Aggregate(rest, (left, cut) => left.SelectMany(r => Subtract(r, cut)).ToList());
                    foreach (var part in rest)
                        Add(byPerson, member.refPerson, part);
                }
            }

            var result = new List<T>();
            foreach (var person in byPerson)
            {
                var data = tblPERSON.Where(t => t.Id == person.Key).Select(t => new { t.Firstname, t.Surname }).First();
                foreach (var part in Join(person.Value).Where(p => p.Item2 >= first && p.Item1 <= last))
                {
                    DateTime start = part.Item1;
                    result.Add(new T
                    {
                        Id = person.Key,
                        FirstName = data.Firstname,
                        Surname = data.Surname,
                        Department = ltblPERSON_GROUPS.Where(t => t.refPerson == person.Key && t.tblGROUP.Department && t.ValidFrom <= start && (t.ValidTo == null || t.ValidTo >= start))
                            .OrderByDescending(t => t.ValidFrom).Select(t => t.tblGROUP.Name).FirstOrDefault() ?? string.Empty,
                        StartDate = start,
                        EndDate = part.Item2,
                    });
                }
            }
            return new ObjectResultList<T>(result.OrderBy(t => t.Surname).ThenBy(t => t.FirstName).ThenBy(t => t.StartDate));
        }

        private static void Add(Dictionary<int, List<Tuple<DateTime, DateTime>>> byPerson, int personId, Tuple<DateTime, DateTime> period)
        {
            if (!byPerson.TryGetValue(personId, out var list))
                byPerson[personId] = list = new List<Tuple<DateTime, DateTime>>();
            list.Add(period);
        }

        private static Tuple<DateTime, DateTime> Intersect(Tuple<DateTime, DateTime> a, Tuple<DateTime, DateTime> b)
        {
            DateTime start = a.Item1 > b.Item1 ? a.Item1 : b.Item1, end = a.Item2 < b.Item2 ? a.Item2 : b.Item2;
            return start <= end ? Tuple.Create(start, end) : null;
        }

        private static IEnumerable<Tuple<DateTime, DateTime>> Subtract(Tuple<DateTime, DateTime> period, Tuple<DateTime, DateTime> cut)
        {
            if (Intersect(period, cut) == null)
            {
                yield return period;
                yield break;
            }
            if (period.Item1 < cut.Item1)
                yield return Tuple.Create(period.Item1, cut.Item1.AddDays(-1));
            if (cut.Item2 < period.Item2)
                yield return Tuple.Create(cut.Item2.AddDays(1), period.Item2);
        }

        /// <summary>
        /// The periods, those that overlap or meet joined into one.
        /// </summary>
        private static List<Tuple<DateTime, DateTime>> Join(List<Tuple<DateTime, DateTime>> periods)
        {
            var joined = new List<Tuple<DateTime, DateTime>>();
            foreach (var period in periods.OrderBy(p => p.Item1))
            {
                var lastPeriod = joined.LastOrDefault();
                if (lastPeriod != null && period.Item1 <= (lastPeriod.Item2 == OpenEnd ? OpenEnd : lastPeriod.Item2.AddDays(1)))
                    joined[joined.Count - 1] = Tuple.Create(lastPeriod.Item1, period.Item2 > lastPeriod.Item2 ? period.Item2 : lastPeriod.Item2);
                else
                    joined.Add(period);
            }
            return joined;
        }

        /// <summary>
        /// The column a property is kept in, as tblEVENTLOG names it.
        /// </summary>
        private static string AuditedColumn(Type entityType, string property)
        {
            return entityType.GetProperty(property)?.GetCustomAttribute<ColumnAttribute>()?.Name ?? property;
        }

        /// <summary>
        /// A row linked or unlinked in a recorded link table.
        /// </summary>
        private sealed class LinkChange
        {
            public string Table;
            public object First;
            public object Second;
            public int Action;
        }

        /// <summary>
        /// The links of the recorded link tables made (1) or removed (3) by the pending changes.
        /// </summary>
        private List<LinkChange> LinkTableChanges()
        {
            var manager = ((IObjectContextAdapter)this).ObjectContext.ObjectStateManager;
            var links = new List<LinkChange>();
            foreach (var entry in manager.GetObjectStateEntries(EntityState.Added | EntityState.Deleted).Where(e => e.IsRelationship))
            {
                var values = entry.State == EntityState.Added ? entry.CurrentValues : (System.Data.Common.DbDataRecord)entry.OriginalValues;
                if (!manager.TryGetObjectStateEntry((System.Data.Entity.Core.EntityKey)values[0], out var one) || !manager.TryGetObjectStateEntry((System.Data.Entity.Core.EntityKey)values[1], out var other))
                    continue;
                Type oneType = ObjectContext.GetObjectType(one.Entity.GetType()), otherType = ObjectContext.GetObjectType(other.Entity.GetType());
                int action = entry.State == EntityState.Added ? 1 : 3;
                if (recordedLinkTables.TryGetValue(Tuple.Create(oneType, otherType), out string table))
                    links.Add(new LinkChange { Table = table, First = one.Entity, Second = other.Entity, Action = action });
                else if (recordedLinkTables.TryGetValue(Tuple.Create(otherType, oneType), out table))
                    links.Add(new LinkChange { Table = table, First = other.Entity, Second = one.Entity, Action = action });
            }
            return links;
        }

        /// <summary>
        /// Records the saved link changes in tblEVENTLOG_LINKTABLES, with the keys the rows have now.
        /// </summary>
        private void RecordLinkTableChanges(List<LinkChange> links)
        {
            if (links.Count == 0)
                return;
            DateTime now = DateTime.Now;
            foreach (var link in links)
            {
                tblEVENTLOG_LINKTABLES.Add(new tblEVENTLOG_LINKTABLES
                {
                    TableName = link.Table,
                    Value1 = link.First.GetType().GetProperty("Id").GetValue(link.First).ToString(),
                    Value2 = link.Second.GetType().GetProperty("Id").GetValue(link.Second).ToString(),
                    eAction = link.Action,
                    ActionTime = now,
                    User = currentUserName,
                });
            }
            base.SaveChanges();
        }
    }
}
