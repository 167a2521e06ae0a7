using System;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A recorded change of a link table: the two linked keys (Value1, Value2), the action (1 linked, 3
    /// unlinked), when and by which user.
    /// </summary>
    public partial class tblEVENTLOG_LINKTABLES
    {
        public int Id { get; set; }
        public string TableName { get; set; }
        public string Value1 { get; set; }
        public string Value2 { get; set; }
        public int eAction { get; set; }
        public DateTime ActionTime { get; set; }
        public string User { get; set; }
    }
}
