using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// The evaluation a correction application asks for: Evaluation above 0 evaluates the day only
    /// from From to To (times of day; none: the day's begin or end).
    /// </summary>
    public partial class ltblCORRAPP_EVALUATION
    {
        public int Id { get; set; }
        public int refCorrApp { get; set; }
        public int Evaluation { get; set; }
        [Column("From")]
        public string FromText { get; set; }
        [NotMapped]
        public TimeSpan? From { get => TimeColumn.ReadNullable(FromText); set => FromText = TimeColumn.Write(value); }
        [Column("To")]
        public string ToText { get; set; }
        [NotMapped]
        public TimeSpan? To { get => TimeColumn.ReadNullable(ToText); set => ToText = TimeColumn.Write(value); }
    }
}
