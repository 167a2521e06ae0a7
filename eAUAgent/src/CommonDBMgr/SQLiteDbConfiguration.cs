using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Infrastructure;
using System.Data.SQLite;
using System.Data.SQLite.EF6;

namespace CommonDBMgr
{
    /// <summary>
    /// Entity Framework's setup for the SQLite databases that stand in for SQL Server. Every
    /// context of the program uses this one configuration.
    /// </summary>
    public class SQLiteDbConfiguration : DbConfiguration
    {
        public SQLiteDbConfiguration()
        {
            var services = (DbProviderServices)SQLiteProviderFactory.Instance.GetService(typeof(DbProviderServices));
            SetProviderFactory("System.Data.SQLite", SQLiteFactory.Instance);
            SetProviderFactory("System.Data.SQLite.EF6", SQLiteProviderFactory.Instance);
            SetProviderServices("System.Data.SQLite", services);
            SetProviderServices("System.Data.SQLite.EF6", services);
            // The netstandard SQLiteConnection names no provider factory of its own.
            SetProviderFactoryResolver(new FactoryResolver());
            // A context made from a plain connection string opens an SQLite connection.
            SetDefaultConnectionFactory(new ConnectionFactory());
            SQLiteFunction.RegisterFunction(typeof(TruncateTimeFunction));
        }

        private sealed class ConnectionFactory : IDbConnectionFactory
        {
            public DbConnection CreateConnection(string nameOrConnectionString)
            {
                return new SQLiteConnection(nameOrConnectionString);
            }
        }

        private sealed class FactoryResolver : IDbProviderFactoryResolver
        {
            public DbProviderFactory ResolveProviderFactory(DbConnection connection)
            {
                return connection is SQLiteConnection ? SQLiteFactory.Instance : DbProviderFactories.GetFactory(connection);
            }
        }
    }
}
