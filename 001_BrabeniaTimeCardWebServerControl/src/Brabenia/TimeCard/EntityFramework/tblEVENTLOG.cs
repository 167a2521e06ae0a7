using System;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A recorded change of a row: the table, the row's key, when, and the new value.
    /// </summary>
    public partial class tblEVENTLOG
    {
        public int Id { get; set; }
        public string TableName { get; set; }
        public int TablePk { get; set; }
        public DateTime ActionTime { get; set; }
        public string Value { get; set; }
    }
}
