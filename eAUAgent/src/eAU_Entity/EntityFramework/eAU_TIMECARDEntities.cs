/*
 * Entity Framework context over the eAU tables, with one DbSet for each table, built from a
 * connection string passed in as is; SQLiteDbConfiguration, named by the attribute, supplies the
 * SQLite provider it runs on.
 */
using System.Data.Entity;
using System.Data.Entity.ModelConfiguration.Conventions;

namespace eAU_Entity.EntityFramework
{
    /// <summary>
    /// The eAU database: an SQLite file of its own, created from eAU_schema.sql. Tables are named
    /// as the entity classes (tblSETTING as tblSETTINGS).
    /// </summary>
    [DbConfigurationType(typeof(CommonDBMgr.SQLiteDbConfiguration))]
    public partial class eAU_TIMECARDEntities : DbContext
    {
        static eAU_TIMECARDEntities()
        {
            // A null initializer means the context never creates or checks the schema, so the
            // database file must already exist with all its tables.
            Database.SetInitializer<eAU_TIMECARDEntities>(null);
        }

        public eAU_TIMECARDEntities(string connectionString) : base(connectionString)
        {
        }

        public virtual DbSet<tblSETTING> tblSETTINGS { get; set; }
        public virtual DbSet<tblCONFIGURATION> tblCONFIGURATIONs { get; set; }
        public virtual DbSet<tblPERSON> tblPERSONs { get; set; }
        public virtual DbSet<tblHEALTHINSURANCE> tblHEALTHINSURANCEs { get; set; }
        public virtual DbSet<tblSICKLEAVE> tblSICKLEAVEs { get; set; }
        public virtual DbSet<ltblSICKLEAVE_RANGE> ltblSICKLEAVE_RANGEs { get; set; }
        public virtual DbSet<tblREQUEST> tblREQUESTs { get; set; }
        public virtual DbSet<tblRESPONSE> tblRESPONSEs { get; set; }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // Without this, Entity Framework would look for each entity under a pluralized table
            // name instead of the class name.
            modelBuilder.Conventions.Remove<PluralizingTableNameConvention>();
        }
    }
}
