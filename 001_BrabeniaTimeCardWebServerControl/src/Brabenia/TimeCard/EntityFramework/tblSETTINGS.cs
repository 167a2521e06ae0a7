using System;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A setting of the whole program, by key.
    /// </summary>
    public partial class tblSETTINGS
    {
        public int Id { get; set; }
        public string Key { get; set; }
        public string StringValue { get; set; }
        public int? IntValue { get; set; }
        public bool? BooleanValue { get; set; }
        public DateTime? TimestampValue { get; set; }
        public DateTime? DateValue { get; set; }
        public double? FloatValue { get; set; }
    }
}
