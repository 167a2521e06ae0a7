/*
 * Carries one calculation template's row for a list as plain settable properties, with no logic of
 * its own.
 */
using System;

namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A calculation template in a list.
    /// </summary>
    public class CalculationTemplateView
    {
        public int Id { get; set; }
        public int OrderNo { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Nullable, so a template can be listed with no change time at all.
        /// </summary>
        public DateTime? LastChange { get; set; }
        public bool IsActive { get; set; }
        public bool disabled { get; set; }
        public CalculationType Type { get; set; }
        public bool IsSystemAccount { get; set; }
        public bool IsDefaultMonthOverview { get; set; }
    }
}
