/*
 * Collects every setting of a calculation template in one flat object. The settings group into
 * identity and state, limits and subtraction rules, the target and its linked objects, the factor
 * and script, and the carry into another template.
 */
namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A calculation template in its edit form, with what its type counts (absence, project,
    /// surcharges, input template) and its carry; limits and thresholds in seconds; Id -1 for a new
    /// one. On import the linked objects come by name (…Name, ClassNames and SurchargeNames joined with
    /// $).
    /// </summary>
    public class CalculationTemplateDetailsView
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int OrderNo { get; set; }
        /// <summary>
        /// ClassIds and ClassNames are independent properties, and nothing here derives one from
        /// the other.
        /// </summary>
        public int[] ClassIds { get; set; }
        public string ClassNames { get; set; }
        public CalculationType Type { get; set; }
        public bool IsUsed { get; set; }
        public bool IsClosed { get; set; }
        /// <summary>
        /// firstUsedDate is a string, not a DateTime, so its format is whatever the filler writes.
        /// </summary>
        public string firstUsedDate { get; set; }
        public bool IsSystem { get; set; }
        public bool IsSystemAccount { get; set; }
        public bool IsHidden { get; set; }
        public bool DefaultMonthOverview { get; set; }
        public bool IsActive { get; set; }
        /// <summary>
        /// LimitMin, LimitMax and Threshold are nullable, so null means "not set", apart from 0.
        /// For example, a limit of 8 hours is stored as 8 × 3600 = 28800.
        /// </summary>
        public int? LimitMin { get; set; }
        public int? LimitMax { get; set; }
        public bool DynamicLimitMax { get; set; }
        public int? Threshold { get; set; }
        /// <summary>
        /// The three Subtract flags are separate bools for less, equal and more, so any combination
        /// can be set at once.
        /// </summary>
        public bool SubtractIfLess { get; set; }
        public bool SubtractIfEqual { get; set; }
        public bool SubtractIfMore { get; set; }
        public PeriodType Period { get; set; }
        public CalculationTargetType TargetType { get; set; }
        /// <summary>
        /// The absence, project and work operation links are nullable ids, each paired with a name
        /// property.
        /// </summary>
        public int? AbsenceId { get; set; }
        public string AbsenceName { get; set; }
        public CalcOutputFormat OutputFormat { get; set; }
        public float? AbsenceTargetValue { get; set; }
        public int? ProjectId { get; set; }
        public string ProjectName { get; set; }
        public int? WorkOperationId { get; set; }
        public string WorkOperationName { get; set; }
        public float? ProjectTargetValue { get; set; }
        public int[] SurchargeIds { get; set; }
        public string SurchargeNames { get; set; }
        public int? InputCalculationId { get; set; }
        public string InputCalculationName { get; set; }
        public CalcExtPeriodValue PeriodValue { get; set; }
        public bool IsFactorPercent { get; set; }
        public float Factor { get; set; }
        public bool UseScript { get; set; }
        public string Script { get; set; }
        /// <summary>
        /// HasCarry goes with OutputPeriodValue, OutputCalculationId and the two Balance fields.
        /// Unlike InputCalculationId, OutputCalculationId is a plain int and has no null state.
        /// </summary>
        public bool HasCarry { get; set; }
        public CalcExtPeriodValue OutputPeriodValue { get; set; }
        public int OutputCalculationId { get; set; }
        public string OutputCalculationName { get; set; }
        public int BalanceDateAdd { get; set; }
        public bool BalanceAddToTotal { get; set; }
        public bool NegativValue { get; set; }
        public bool IsImport { get; set; }
        /// <summary>
        /// FreeFields is an array with no initializer, so it is null until assigned.
        /// </summary>
        public FreeFieldEntryView[] FreeFields { get; set; }
    }
}
