/*
 * Builds the day-by-day calendar of access permissions for a month view and returns it as JSON.
 * GetPermissionDays resolves the permission groups, either from a person's group memberships or
 * from the request. It then expands every permission in those groups over a two-month window into
 * one entry per matching day. getPermissionDescription supplies the label shown for each entry.
 */
#region Using Directives
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.WebServer.Filter;
using Brabenia.TimeCard.WebServer.Models;
using Brabenia.TimeCard.WebServer.Security;
using System.Data.Entity;
using System.Web.Mvc;
using TcUICore.Helpers;
#endregion Using Directives
namespace Brabenia.TimeCard.WebServer.Controllers
{
    
    /// <summary>
    /// Database access goes through timecardDB from the TcDbController base; the class keeps no
    /// state of its own between requests.
    /// </summary>
    public class ACProfileVisualizationController : TcDbController
    {

        /// <summary>
        /// Expects SelectedMonth as three '/'-separated integers, year first and month second. The
        /// days run from the first of that month to the last day of the following month. For
        /// example, month 11 gives the first of November through the last of December, 61 days. The
        /// result is a JSON array with one entry per permission per matching day, all sharing the
        /// same RGB value.
        /// </summary>
        [TcUserAuthorizationFilter(Function = Function.FKT_ACCESS_PROFILE_VISUALISATION, Operations = Operation.OPR_ITEM_ACCESS_EXECUTE,Order=0)]
        public ActionResult GetPermissionDays(ACProfileVisualisationView profileVisuals)
        {
            // Fewer than three parts, or a part that is not an integer, throws in the parsing
            // below, outside the try block.
            string[] split = profileVisuals.SelectedMonth.Split(new char[] { '/' });
            List<DayWithInfo> dayWithInfos = new List<DayWithInfo>();
            DayWithInfo dayWithInfo = null;
            int rgb = 9498256;
            int[] permissionGroups = null;
            // For a person, permission groups come from their group memberships joined to access
            // profiles on refGroup. A membership counts while ValidTo is null or not before today.
            // Two profiles pointing at the same permission group yield that group twice, and its
            // days are then emitted twice.
            if (profileVisuals.Person > 0)
            {
                permissionGroups = timecardDB.tblPERSON.Find(new object[]
                {
                    profileVisuals.Person
                })
                .ltblPERSON_GROUPS.Join(timecardDB.ltblAC_PROFILE.AsNoTracking<ltblAC_PROFILE>(), (ltblPERSON_GROUPS grou) => grou.refGroup, (ltblAC_PROFILE acprofile) => acprofile.refGroup, (ltblPERSON_GROUPS grou, ltblAC_PROFILE acprofile) => new
                {
                    grou,
                    acprofile
                })
                .Where(a => a.grou.ValidTo == null || a.grou.ValidTo.Value >= DateTime.Today).Select(a => a.acprofile.refAcPermissionGroup).ToArray<int>();
            }
            else
            {
                // Without a person, the caller's list is used as given; null or empty yields an
                // empty JSON array.
                permissionGroups = profileVisuals.PermissionGroups;
            }
            DateTime d = DateTime.Now;
            DateTime dateTime = DateTime.Now;
            DateTime t = new DateTime(1970, 1, 1);
            // The third part is parsed only so that a non-numeric value throws; its value is not
            // used.
            int year = int.Parse(split[0]);
            int month = int.Parse(split[1]);
            int.Parse(split[2]);
            d = new DateTime(year, month, 1);
            // Adding two months and stepping back one day lands on the last day of the next month,
            // whatever its length.
            dateTime = d.AddMonths(2).AddDays(-1.0);
            if (permissionGroups != null && permissionGroups.Length != 0)
            {
                // Any exception inside the expansion, such as a group id that Find cannot resolve,
                // ends it silently, and only the entries collected so far are returned.
                try
                {

                    for (int i = 0; i < permissionGroups.Length; i++)
                    {
                        foreach (tblAC_PERMISSION permission in timecardDB.tblAC_PERMISSIONGROUP.Find(new object[]
                        {
                            permissionGroups[i]
                        }).tblAC_PERMISSION.ToList<tblAC_PERMISSION>())
                        {
                            string permissionDescription = getPermissionDescription(permission);
                            // The day loop advances d, so it must be reset for each permission;
                            // otherwise every permission after the first would see no days.
                            d = new DateTime(year, month, 1);
                            for (; d <= dateTime; d = d.AddDays(1.0))
                            {
                                if (permission.Begin <= d)
                                {
                                    DateTime? end = permission.End;
                                    DateTime dateTime2 = t;
                                    // An End equal to 1970-01-01 means open-ended, and the end
                                    // check is skipped. Otherwise End must be set and not before
                                    // the day, so a null End produces no days.
                                    if (!((end.GetValueOrDefault() == dateTime2) && end != null))
                                    {
                                        end = permission.End;
                                        DateTime d2 = d;
                                        if (!((end.GetValueOrDefault() >= d2) && end != null))
                                        {
                                            continue;
                                        }
                                    }
                                    // A new entry is built for each day, so entries added to the
                                    // list never share an instance.
                                    dayWithInfo = new DayWithInfo
                                    {
                                        RGB = new int?(rgb),
                                        BookingTime = new DateTime?(d),
                                        IsRequested=false,
                                        Name=permissionDescription,
                                        Key= "ID:" + permission.Id.ToString()
                                    };
                                    // Iteration selects the recurrence: 1 every day in range, 2
                                    // the weekdays in the mask, 3 the same day of month as Begin,
                                    // 4 the same day and month as Begin. Any other value adds
                                    // nothing.
                                    switch (permission.Iteration)
                                    {
                                        case 1:
                                            dayWithInfos.Add(dayWithInfo);
                                            break;
                                        case 2:
                                            // The day has exactly one DayOfWeek, so at most one of
                                            // the checks below adds it.
                                            WeekDayMask weekDayMask = (WeekDayMask)permission.WeekDayMask;
                                            if (d.DayOfWeek == DayOfWeek.Monday && weekDayMask.HasFlag(WeekDayMask.Monday))
                                            {
                                                dayWithInfos.Add(dayWithInfo);
                                            }
                                            if (d.DayOfWeek == DayOfWeek.Tuesday && weekDayMask.HasFlag(WeekDayMask.Tuesday))
                                            {
                                                dayWithInfos.Add(dayWithInfo);
                                            }
                                            if (d.DayOfWeek == DayOfWeek.Wednesday && weekDayMask.HasFlag(WeekDayMask.Wednesday))
                                            {
                                                dayWithInfos.Add(dayWithInfo);
                                            }
                                            if (d.DayOfWeek == DayOfWeek.Thursday && weekDayMask.HasFlag(WeekDayMask.Thursday))
                                            {
                                                dayWithInfos.Add(dayWithInfo);
                                            }
                                            if (d.DayOfWeek == DayOfWeek.Friday && weekDayMask.HasFlag(WeekDayMask.Friday))
                                            {
                                                dayWithInfos.Add(dayWithInfo);
                                            }
                                            if (d.DayOfWeek == DayOfWeek.Saturday && weekDayMask.HasFlag(WeekDayMask.Saturday))
                                            {
                                                dayWithInfos.Add(dayWithInfo);
                                            }
                                            if (d.DayOfWeek == DayOfWeek.Sunday && weekDayMask.HasFlag(WeekDayMask.Sunday))
                                            {
                                                dayWithInfos.Add(dayWithInfo);
                                            }
                                            break;
                                        case 3:
                                            // A Begin on the 31st matches only months that have a
                                            // 31st; shorter months are skipped.
                                            if (d.Day == permission.Begin.Day)
                                            {
                                                dayWithInfos.Add(dayWithInfo);
                                            }
                                            break;
                                        case 4:
                                            if (d.Day == permission.Begin.Day && d.Month == permission.Begin.Month)
                                            {
                                                dayWithInfos.Add(dayWithInfo);
                                            }
                                            break;
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
            // Returned as raw JSON content rather than a JsonResult, with property names as
            // Newtonsoft serializes them.
            return Content(JsonConvert.SerializeObject(dayWithInfos), "application/json");
        }

        /// <summary>
        /// Builds the entry label from the iteration kind, the From–To range and the permission id.
        /// An Iteration outside 1–4 gets the "nicht gefunden" label, although such permissions
        /// never produce entries.
        /// </summary>
        private string getPermissionDescription(tblAC_PERMISSION pm)
        {
            string permission = "";
            switch (pm.Iteration)
            {
                case 1:
                    permission = "Täglich:  " + pm.From.ToString() + " - " + pm.To.ToString()+" ID:"+pm.Id.ToString();
                    break;
                case 2:
                    permission = "Wöchentlich:  " + pm.From.ToString() + " - " + pm.To.ToString() + " ID:" + pm.Id.ToString();
                    break;
                case 3:
                    permission = "Monatlich:  " + pm.From.ToString() + " - " + pm.To.ToString() + " ID:" + pm.Id.ToString();
                    break;
                case 4:
                    permission = "Jährlich:  " + pm.From.ToString() + " - " + pm.To.ToString() + " ID:" + pm.Id.ToString();
                    break;
                default:
                    permission = "nicht gefunden";
                    break;
            }
            return permission;

        }
        #region Constructors
     
        #endregion Constructors
    }
}
