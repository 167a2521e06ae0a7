using System.Collections.Generic;
using System.Linq;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.WebServer.Models;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    public partial class ImportController
    {
        /// <summary>
        /// Finds the persons of the workbook that exist already, by their personal number (the
        /// alphanumeric one when the setting EmployeeIdAlpha is on): those the user may see get
        /// their Id and state 2 (existing), and the login name they have now where the row gives
        /// none.
        /// </summary>
        private void GetCurrentPersons(List<int> allowedPersons, List<ImportView> persons)
        {
            string keyEmployeeIdAlpha = timecardDB.viewSettingsKeyname.FirstOrDefault().KeyEmployeeIdAlpha;
            bool employeeIdAlpha = timecardDB.tblSETTINGS.Where(t => t.Key == keyEmployeeIdAlpha).Select(t => t.BooleanValue).FirstOrDefault() ?? false;
            foreach (ImportView row in persons.Where(t => !string.IsNullOrEmpty(t.PersonalNo)))
            {
                tblPERSON person = null;
                if (employeeIdAlpha)
                    person = timecardDB.tblPERSON.FirstOrDefault(t => t.PersonalNoAlpha == row.PersonalNo);
                else if (long.TryParse(row.PersonalNo, out long personalNo))
                    person = timecardDB.tblPERSON.FirstOrDefault(t => t.PersonalNo == personalNo);
                if (person == null || !allowedPersons.Contains(person.Id))
                    continue;
                row.Id = person.Id;
                row.State = 2;
                if (string.IsNullOrEmpty(row.LoginName))
                    row.LoginName = person.tblUSER.Select(t => t.UserName).FirstOrDefault() ?? string.Empty;
            }
        }
    }
}
