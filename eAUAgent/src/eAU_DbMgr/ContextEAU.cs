using System.Data.Entity;
using eAU_Entity.EntityFramework;

namespace eAU_DbMgr
{
    /// <summary>
    /// The eAU database as the web application opens it.
    /// </summary>
    [DbConfigurationType(typeof(CommonDBMgr.SQLiteDbConfiguration))]
    public class ContextEAU : eAU_TIMECARDEntities
    {
        static ContextEAU()
        {
            Database.SetInitializer<ContextEAU>(null);
        }

        public ContextEAU(string connectionString) : base(connectionString)
        {
        }
    }
}
