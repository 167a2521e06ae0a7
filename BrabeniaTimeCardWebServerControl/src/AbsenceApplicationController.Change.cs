/*
 * Fills the ViewBag for the absence change-request page and renders its default view. It reads the
 * user's name and id, a display color and settings from the database, takes rights from the
 * session client, and uses a supervisor lookup to find the persons the user may act for.
 */
namespace Brabenia.TimeCard.WebServer.Controllers
{
  using System;
  using System.Linq;
  using System.Data;
  using System.Web.Mvc;
  using Brabenia.TimeCard.EntityFramework;
  using Brabenia.TimeCard.WebServer.Data.Models;
  using Brabenia.TimeCard.WebServer.Filter;
  using Brabenia.TimeCard.WebServer.Security;
  using Brabenia.TimeCard.WebServer.Models;
  using eAU_DbMgr;
  using System.Collections.Generic;
  using Brabenia.TimeCard.AbsenceApplication;
  using Newtonsoft.Json;

  public partial class AbsenceApplicationController : TcDbController
  {
    [TcUserAuthorizationFilter(
      Function = Function.AbsenceApplicationIndex,
      Operations = Operation.Read,
      Order = 0)]
    public ActionResult Change()
    {
      ViewBag.PageName = AbsenceApplication.ChangeRequest;
      ViewBag.Name     = DbHelper.GetCurrentPersonName( timecardDB );
      // The color is written as six uppercase hex digits, so 16744448 gives "FF8000"; with no
      // matching row, the default 0 gives "000000".
      ViewBag.PHColor  = timecardDB.tblABSENCE.Where( t => t.eType == (byte)EType.等価振出の年月日 ).Select( t => t.RGB ).FirstOrDefault().ToString( "X06" );

      var wc      = Session[ "Webclient" ] as Webclient;
      var selfId  = DbHelper.GetCurrentPersonId( timecardDB );

      ViewBag.SelfId = selfId;
      ViewBag.isSuperAdmin = wc.IsFunctionAllowed( Function.AdminAbsenceApplication, Operation.Write );

      // 申請者情報
      List<int> applicants = new List<int>();
      List<int> entreaters = new List<int>();

      // Users with an id below 2 and super admins skip the lookup, so both lists stay empty and
      // the view receives "[]".
      if ( selfId >= 2 && !ViewBag.isSuperAdmin )
      {
        {
          var dataApp  = new List<fctgetAllApplicantsForSupervisor_Result>();
          var dataCorr = new List<fctgetAllApplicantsForSupervisor_Result>();

          AbsenceApplicationView.fctGetAllApplicantsForSupervisor( timecardDB, selfId, ref dataApp, ref dataCorr );

          // 代理承認候補の対象
          if ( dataApp.Any() )
          {
            // A null person reference is kept as 0 rather than dropped.
            applicants.AddRange( dataApp.Select( a => a.refPerson ?? 0 ).ToList() );
          }
          // 修正申請候補の対象
          if ( dataCorr.Any() )
          {
            entreaters.AddRange( dataCorr.Select( a => a.refPerson ?? 0 ).ToList() );
          }
        }
      }

      // The ids are joined into JSON-style array text, so 5 and 12 give "[5,12]".
      ViewBag.ApplicantsForAbsApp = "[" + string.Join( ",", applicants.Select( a => a.ToString() ).ToArray() ) + "]";
      ViewBag.ApplicantsForCorrApp = "[" + string.Join( ",", entreaters.Select( a => a.ToString() ).ToArray() ) + "]";

      var keyHalfHolidayAllowed = timecardDB.viewSettingsKeyname.FirstOrDefault().KeyHalfHolidayAllowed;
      var settingHalfHolidayAllowed = timecardDB.tblSETTINGS.FirstOrDefault( s => s.Key.Equals( keyHalfHolidayAllowed ) );
      // A missing setting, or a value of false or null, marks half-day holidays as not allowed.
      if ( settingHalfHolidayAllowed != null )
      {
        if ( settingHalfHolidayAllowed.BooleanValue != true )
        {
          ViewBag.HalfDayHolidayNotAllowed = true;
        }
        else
        {
          ViewBag.HalfDayHolidayNotAllowed = false;
        }
      }
      else
      {
        ViewBag.HalfDayHolidayNotAllowed = true;
      }

      return View();
    }
  }
}
