using System;
using System.Linq;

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

        /// <summary>
        /// Sets the setting of the key to the value, in the column of the value's type (text,
        /// whole number, yes/no, date or number), adding the setting when it is missing. The
        /// caller saves.
        /// </summary>
        public static void InsertOrCreate(string key, object value, TIMECARDEntities ctx)
        {
            var setting = ctx.tblSETTINGS.Local.FirstOrDefault(t => t.Key == key) ?? ctx.tblSETTINGS.FirstOrDefault(t => t.Key == key);
            if (setting == null)
            {
                setting = new tblSETTINGS { Key = key };
                ctx.tblSETTINGS.Add(setting);
            }
            switch (value)
            {
                case int number: setting.IntValue = number; break;
                case bool flag: setting.BooleanValue = flag; break;
                case DateTime date: setting.DateValue = date; break;
                case double number: setting.FloatValue = number; break;
                default: setting.StringValue = value?.ToString(); break;
            }
        }
    }
}
