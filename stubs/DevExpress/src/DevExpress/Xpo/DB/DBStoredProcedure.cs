// Stand-in for DevExpress.Xpo.DB.DBStoredProcedure (DevExpress XPO): a stored procedure of a
// database schema.
namespace DevExpress.Xpo.DB
{
    public class DBStoredProcedure
    {
        public string Name { get; set; }
    }
}
