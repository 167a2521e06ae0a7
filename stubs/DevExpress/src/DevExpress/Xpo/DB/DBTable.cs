// Stand-in for DevExpress.Xpo.DB.DBTable (DevExpress XPO): a table or view of a database schema.
namespace DevExpress.Xpo.DB
{
    public class DBTable
    {
        public string Name { get; set; }
    }
}
