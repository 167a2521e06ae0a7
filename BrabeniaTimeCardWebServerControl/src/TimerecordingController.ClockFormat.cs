/*
 * Reads and writes one per-person setting for the clock format (whether seconds are shown), stored
 * in tblUSERSETTINGS under the key "timecard.user.timeformat" and returned as JSON in an
 * ErrorResultView. ShowSeconds looks up the current person's row, and GetClockFormat turns that
 * into a numeric Id. SetClockFormat updates the same row, creating it first when it is missing.
 * The file also holds a check on a calculation's absence output format, two small data holders and
 * a string extension.
 */
using Newtonsoft.Json;
using NLog;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.WebServer;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Resources;
using System.Web;
using System.Web.Hosting;
using System.Web.Mvc;
using System.Web.SessionState;

namespace Brabenia.TimeCard.WebServer.Controllers
{
	/// <summary>
	/// Zeiterfassung API
	/// </summary>
	public partial class TimerecordingController : TcDbController
	{



		internal class GroupPersonGroup
		{
			public tblGROUP grp { get; set; }
			public ltblPERSON_GROUPS grpPersonGroups { get; set; }
		}



		/// <summary>
		/// Action for the GetClockFormat api/Timerecording/GetClockFormat
		/// </summary>
		/// <returns>the clock format</returns>
		[HttpGet]
		public ActionResult GetClockFormat()
		{
			ErrorResultView _result = new ErrorResultView
			{
				Code = (int)WebServer.Models.ErrorCode.OK,
				Text = Brabenia.TimeCard.Timerecording.Timerecording.ClockFormatQuery

			};
			// Id is 2 when seconds are shown and 1 otherwise, so a missing row or a null IntValue
			// also gives 1.
			_result.Id = (ShowSeconds() ? 2 : 1);
			return base.Content(JsonConvert.SerializeObject(_result), @"application/json");
		}

		/// <summary>
		/// Action for the SetClockFormat api/Timerecording/SetClockFormat
		/// </summary>
		/// <param name="showSeconds"> indicator, if seconds should be displayed in the mobile app</param>
		/// <returns>Errorevaluation on the save operation</returns>
		[HttpGet]
		public ActionResult SetClockFormat(bool showSeconds)
		{
			ErrorResultView _result = new ErrorResultView
			{
				Code = (int)WebServer.Models.ErrorCode.OK,
				Text = Brabenia.TimeCard.Timerecording.Timerecording.ClockFormatChanged

			};
			var personId = DbHelper.GetCurrentPersonId(timecardDB);
			// Uses the same person and key as ShowSeconds, so the value written here is the one
			// read there.
			var setting = timecardDB.tblUSERSETTINGS.Where(t => t.refPerson == personId && t.Key == "timecard.user.timeformat").FirstOrDefault();
			if (setting is null) //unprobable case, but just in case
			{
				// The new row is added to the set before IntValue is assigned, so one save stores
				// both the key and the value.
				setting = new tblUSERSETTINGS
				{
					refPerson = personId,
					Key = "timecard.user.timeformat"
				};
				timecardDB.tblUSERSETTINGS.Add(setting);
			}
			// Stores 1 or 0; ShowSeconds treats only exactly 1 as showing seconds.
			setting.IntValue = showSeconds ? 1 : 0;
			WebServer.Data.Models.DbHelper.SaveChanges(this.timecardDB, _result, Brabenia.TimeCard.Timerecording.Timerecording.ErrorSettingsPauseRule, true);
			return base.Content(JsonConvert.SerializeObject(_result), @"application/json");
		}

		bool IsHolidayAccountInDays(tblCALCULATION calculation)
		{
			var extAbsence = calculation.ltblCALC_EXT_ABSENCE.FirstOrDefault();
			// With no extended absence rows this gives false; otherwise only the first row's
			// output format decides.
			return extAbsence != null && extAbsence.eOutputFormat == (int)eAbsenceOutputFormat.Manualy;
		}

		bool ShowSeconds()
		{
			var personId = WebServer.Data.Models.DbHelper.GetCurrentPersonId(timecardDB);
			var showSeconds = this.timecardDB.tblUSERSETTINGS.Where(t => t.refPerson == personId && t.Key == "timecard.user.timeformat").FirstOrDefault();
			if (showSeconds is not null)
				if (showSeconds.IntValue.HasValue)
					return showSeconds.IntValue.Value == 1;
			return false;
		}
		internal class PersonName
		{
			public int Id { get; set; }
			public string Name { get; set; }
			public string SortName { get; set; }
			public string Department { get; set; }
		}
	}
	public static class StringExtensions
	{

		public static string RemoveFirst(this string text, string search)
		{
			// For example, "a-b-b".RemoveFirst("b") finds position 2 and returns "a--b"; if search
			// is not found, text comes back unchanged.
			int pos = text.IndexOf(search);
			if (pos >= 0)
			{
				return text.Remove(pos, search.Length);
			}
			return text;
		}
	}

}
