// Stand-in for ERP.Domain: access to the optional MongoDB server named by the appSettings key "MongoConnectionString".
// It lives in namespace ERP.Database because src calls it there (Documents/UserTripDocument.cs imports only ERP.Database).
using System.Configuration;
using MongoDB.Driver;

namespace ERP.Database
{
    public static class MongoManager
    {
        private static MongoClient _client;
        private static string _clientConnectionString;

        private static string ConnectionString => ConfigurationManager.AppSettings["MongoConnectionString"];

        /// <summary>True only when a MongoDB connection string is configured.</summary>
        public static bool IsThereAnyMongo()
        {
            return !string.IsNullOrWhiteSpace(ConnectionString);
        }

        /// <summary>One client per configured connection string (MongoClient is meant to be shared).</summary>
        public static MongoClient GetClient()
        {
            var connectionString = ConnectionString;
            if (_client == null || _clientConnectionString != connectionString)
            {
                _client = new MongoClient(connectionString);
                _clientConnectionString = connectionString;
            }
            return _client;
        }
    }
}
