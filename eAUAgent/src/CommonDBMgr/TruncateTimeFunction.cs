/*
 * Gives SQLite a TruncateTime scalar function that cuts a date and time to midnight of its day and
 * returns it as invariant-culture text.
 */
using System;
using System.Data.SQLite;
using System.Globalization;

namespace CommonDBMgr
{
    /// <summary>
    /// SQLite's counterpart of DbFunctions.TruncateTime: the date part of a date and time.
    /// </summary>
    [SQLiteFunction(Name = "TruncateTime", Arguments = 1, FuncType = FunctionType.Scalar)]
    public class TruncateTimeFunction : SQLiteFunction
    {
        public override object Invoke(object[] args)
        {
            if (args[0] == null || args[0] is DBNull)
                return null;
            // Values that are not already DateTime are read as invariant-culture text, and
            // unparsable text throws.
            DateTime value = args[0] is DateTime d ? d : DateTime.Parse(Convert.ToString(args[0], CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
            // The time is always written as 00:00:00, so values from the same day compare equal as
            // text.
            return value.Date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }
    }
}
