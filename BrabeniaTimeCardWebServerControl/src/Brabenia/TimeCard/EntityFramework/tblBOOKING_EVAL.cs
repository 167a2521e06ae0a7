using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// The span of a day whose bookings count, as a day rule sets it (from the day's begin; none: the
    /// day's begin or end).
    /// </summary>
    public partial class tblBOOKING_EVAL
    {
        public int Id { get; set; }
        public int refBooking { get; set; }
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
