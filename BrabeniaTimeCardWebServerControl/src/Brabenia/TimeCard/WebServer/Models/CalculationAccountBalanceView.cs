/*
 * Holds one carried balance as plain properties: the numeric Value beside its display text
 * FormattedValue, with IsDays telling the unit. LastChanged is text, not a date.
 */
using System;

namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A balance carried into a calculation account of a person.
    /// </summary>
    public class CalculationAccountBalanceView
    {
        public int Id { get; set; }
        public int PersonId { get; set; }
        public int CalculationId { get; set; }
        public int CalcAccount { get; set; }
        public DateTime BalanceDate { get; set; }
        public float Value { get; set; }
        public string FormattedValue { get; set; }
        public bool IsDays { get; set; }
        public string Reason { get; set; }
        public bool AddToTotal { get; set; }
        public string LastChanged { get; set; }
    }
}
