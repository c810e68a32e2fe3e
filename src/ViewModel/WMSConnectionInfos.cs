using ERP.Database;
using ERP.Domain;
using System;
using System.Threading;

namespace Jalvovik.WMS.ViewModel
{
    public enum DbConnectionState
    {
        Connected, Disconnected
    }

    /// <summary>
    /// State of the database connection, shown by the home screen's indicator. From its first use
    /// the connection is checked every 5 seconds off the UI thread.
    /// </summary>
    public static class WMSConnectionInfos
    {
        private static int _isChecking;
        private static readonly Timer _checkTimer = new Timer(_ => _checkConnection(), null, 0, 5000);

        public static DbConnectionState DbConnectionState { get; private set; }

        private static void _checkConnection()
        {
            // A check still waiting on a slow server makes the next tick skip.
            if (Interlocked.Exchange(ref _isChecking, 1) == 1)
            {
                return;
            }
            try
            {
                using (var dbContext = new ErpDatabaseContainer(DatabaseContextManager.ConnectionStringsManager.SelectedConnectionString))
                {
                    dbContext.Database.Connection.Open();
                }
                DbConnectionState = DbConnectionState.Connected;
            }
            catch (Exception)
            {
                DbConnectionState = DbConnectionState.Disconnected;
            }
            finally
            {
                Interlocked.Exchange(ref _isChecking, 0);
            }
        }
    }
}
