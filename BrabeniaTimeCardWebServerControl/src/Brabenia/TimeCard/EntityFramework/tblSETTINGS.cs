using System;
using System.Linq;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A setting of the whole program, by key.
    /// </summary>
    public partial class tblSETTINGS
    {
        /// <summary>
        /// The key of the access control (RSA, XML) that its terminals and the door opener share.
        /// </summary>
        public const string TIMECARD_ZUKO_PRIVATE = "timecard.zuko.privatekey";
        public const string TIMECARD_ZUKO_PUBLIC = "timecard.zuko.publickey";

        public int Id { get; set; }
        public string Key { get; set; }
        public string StringValue { get; set; }
        public int? IntValue { get; set; }
        public bool? BooleanValue { get; set; }
        public DateTime? TimestampValue { get; set; }
        public DateTime? DateValue { get; set; }
        public double? FloatValue { get; set; }

        /// <summary>
        /// Sets the setting's value in the column of the value's type (the other columns keep
        /// theirs), adding the setting when the context has none under the key yet. Saving is the
        /// caller's.
        /// </summary>
        public static void InsertOrCreate(string key, string value, TIMECARDEntities ctx) => Get(key, ctx).StringValue = value;

        public static void InsertOrCreate(string key, int? value, TIMECARDEntities ctx) => Get(key, ctx).IntValue = value;

        public static void InsertOrCreate(string key, bool? value, TIMECARDEntities ctx) => Get(key, ctx).BooleanValue = value;

        public static void InsertOrCreate(string key, DateTime? value, TIMECARDEntities ctx) => Get(key, ctx).DateValue = value;

        public static void InsertOrCreate(string key, double? value, TIMECARDEntities ctx) => Get(key, ctx).FloatValue = value;

        private static tblSETTINGS Get(string key, TIMECARDEntities ctx)
        {
            var setting = ctx.tblSETTINGS.Local.FirstOrDefault(t => t.Key == key) ?? ctx.tblSETTINGS.FirstOrDefault(t => t.Key == key);
            if (setting == null)
            {
                setting = new tblSETTINGS { Key = key };
                ctx.tblSETTINGS.Add(setting);
            }
            return setting;
        }
    }
}
