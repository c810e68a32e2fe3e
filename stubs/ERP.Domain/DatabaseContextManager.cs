// Stand-in for ERP.Domain: the selected connection strings and helpers to open the ERP database with them.
using System;
using System.Collections.Generic;
using System.Data.Entity.Core.EntityClient;
using System.Data.SqlClient;
using System.Threading.Tasks;
using ERP.Database;

namespace ERP.Domain
{
    public static class DatabaseContextManager
    {
        /// <summary>
        /// Connection strings read from the configuration, by name, and the ones currently in use.
        /// A Selected* value is either a name in ConnectionStrings or a full connection string.
        /// </summary>
        public static class ConnectionStringsManager
        {
            public static Dictionary<string, string> ConnectionStrings { get; set; } = new Dictionary<string, string>();
            public static string SelectedConnectionString { get; set; }
            public static string SelectedViewsConnectionString { get; set; }
            public static string SelectedDynaSearchsConnectionString { get; set; }
            public static ERP.Database.Authentication.Database SelectedDatabase { get; set; }
        }

        /// <summary>Initial Catalog of the selected ERP connection string.</summary>
        public static string GetCurrentDbName()
        {
            return GetSqlBuilder(ConnectionStringsManager.SelectedConnectionString).InitialCatalog;
        }

        /// <summary>
        /// Plain SQL connection string on the server of the selected one, for the catalog of the
        /// given database; the purpose is written as the application name, so the connection can be
        /// told apart on the server.
        /// </summary>
        public static string BuildConnectionString(ERP.Database.Authentication.Database database, string purpose)
        {
            var builder = GetSqlBuilder(ConnectionStringsManager.SelectedConnectionString);
            builder.InitialCatalog = database.CatalogName;
            builder.ApplicationName = purpose;
            return builder.ConnectionString;
        }

        /// <summary>Runs the query on a new context over the selected connection string, with retries.</summary>
        public static Task PerformSafeQuery(Action<ErpDatabaseContainer> query)
        {
            try
            {
                new WMSExecutionStrategy(10, TimeSpan.FromSeconds(10)).Execute(() =>
                {
                    using (var dbContext = new ErpDatabaseContainer(ConnectionStringsManager.SelectedConnectionString))
                    {
                        query(dbContext);
                    }
                });
                return Task.FromResult(true);
            }
            catch (Exception ex)
            {
                var failed = new TaskCompletionSource<bool>();
                failed.SetException(ex);
                return failed.Task;
            }
        }

        private static SqlConnectionStringBuilder GetSqlBuilder(string nameOrConnectionString)
        {
            string connectionString;
            if (nameOrConnectionString == null || !ConnectionStringsManager.ConnectionStrings.TryGetValue(nameOrConnectionString, out connectionString))
            {
                connectionString = nameOrConnectionString;
            }
            // An Entity Framework model connection string carries the SQL one inside.
            if (connectionString != null && connectionString.IndexOf("provider connection string", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                connectionString = new EntityConnectionStringBuilder(connectionString).ProviderConnectionString;
            }
            return new SqlConnectionStringBuilder(connectionString);
        }
    }
}
