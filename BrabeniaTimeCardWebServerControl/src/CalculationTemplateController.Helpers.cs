using System;
using System.Linq;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    public partial class CalculationTemplateController
    {
        /// <summary>
        /// The first day a person's calculation schedule uses the template (DateTime.MaxValue
        /// while none does).
        /// </summary>
        private DateTime FirstUsage(int calculationId)
        {
            return timecardDB.uspAffectedPersonsCalculationChange(calculationId, null, null)
                .Select(t => t.StartDate ?? DateTime.MaxValue).DefaultIfEmpty(DateTime.MaxValue).Min();
        }
    }
}
