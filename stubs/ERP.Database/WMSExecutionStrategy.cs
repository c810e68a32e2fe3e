// Stand-in for ERP.Database: retrying execution strategy for SQL Server operations.
using System;
using System.Data.Entity.SqlServer;
using System.Threading;
using System.Threading.Tasks;

namespace ERP.Database
{
    /// <summary>Retries an operation on transient SQL Server errors.</summary>
    public class WMSExecutionStrategy : SqlAzureExecutionStrategy
    {
        public WMSExecutionStrategy() { }
        public WMSExecutionStrategy(int maxRetryCount, TimeSpan maxDelay) : base(maxRetryCount, maxDelay) { }

        public Task ExecuteAsync(Func<Task> operation) => ExecuteAsync(operation, CancellationToken.None);
        public Task<T> ExecuteAsync<T>(Func<Task<T>> operation) => ExecuteAsync(operation, CancellationToken.None);
    }
}
