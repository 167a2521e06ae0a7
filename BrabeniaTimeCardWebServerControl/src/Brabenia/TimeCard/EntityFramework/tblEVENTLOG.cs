using System;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A recorded change of a column of a row: the table, the row's key, the column, the action
    /// (eAction 1 insert, 2 update, 3 delete), when, by which user, and the value.
    /// </summary>
    public partial class tblEVENTLOG
    {
        public int Id { get; set; }
        public string TableName { get; set; }
        public int TablePk { get; set; }
        public string ColumnName { get; set; }
        public int eAction { get; set; }
        public DateTime ActionTime { get; set; }
        public string User { get; set; }
        public string Value { get; set; }
    }
}
