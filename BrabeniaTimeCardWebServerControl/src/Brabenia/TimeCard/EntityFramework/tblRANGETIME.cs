using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A range of a working day (eType 1 evaluated, 2 permitted, 3 core, 4 second core time), counted
    /// from the profile's day begin.
    /// </summary>
    public partial class tblRANGETIME
    {
        public int Id { get; set; }
        public int refWorkingDay { get; set; }
        public int eType { get; set; }
        [Column("From")]
        public string FromText { get; set; }
        [NotMapped]
        public TimeSpan From { get => TimeColumn.Read(FromText); set => FromText = TimeColumn.Write(value); }
        [Column("To")]
        public string ToText { get; set; }
        [NotMapped]
        public TimeSpan To { get => TimeColumn.Read(ToText); set => ToText = TimeColumn.Write(value); }
    }
}
