/*
 * One setting under Key, with a value column for each type: text, integer, boolean and timestamp.
 * The last three are nullable, so a column without a value reads as null.
 */
using System;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A row that uspGetSettings returns.
    /// </summary>
    public partial class uspGetSettings_Result
    {
        public int Id { get; set; }
        public string Key { get; set; }
        public string StringValue { get; set; }
        public int? IntValue { get; set; }
        public bool? BooleanValue { get; set; }
        public DateTime? TimestampValue { get; set; }
    }
}
