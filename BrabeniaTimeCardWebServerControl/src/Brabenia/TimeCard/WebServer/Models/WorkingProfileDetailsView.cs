namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A working profile in its edit form: the seven days (index 0 Sunday), its rules and free fields;
    /// Id -1 for a new one.
    /// </summary>
    public class WorkingProfileDetailsView
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Token { get; set; }
        public string Description { get; set; }
        public bool IsActive { get; set; }
        public int RGB { get; set; }
        public WorkingTargetType Type { get; set; }
        public int Rounding { get; set; }
        public int Begin { get; set; }
        public bool IsCrossover { get; set; }
        public string ExcludeMin { get; set; }
        public string ExcludeMax { get; set; }
        public bool AllowedCorrAbs { get; set; }
        public bool DisableStopTime { get; set; }
        public bool IsUsed { get; set; }
        public WorkingDayView[] WorkingDays { get; set; }
        public int TargetTimeWeekInSec { get; set; }
        public FreeFieldEntryView[] FreeFields { get; set; }
    }
}
