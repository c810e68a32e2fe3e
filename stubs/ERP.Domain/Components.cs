// Stand-in for ERP.Domain: settings from the ERP database, login against the authentication database, and notifications.
using System;
using System.Collections.Concurrent;
using System.Data.Entity;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using ERP.Database;
using ERP.Database.Authentication;
using Notification.Wpf;

namespace ERP.Domain.Components
{
    /// <summary>
    /// Settings stored in the ERP database (Settings table). A key is "Category.Name": the part
    /// after the last dot is the setting name, the part before it the category name, e.g.
    /// "WMS.WMSTrips.ShowDestinationNameOverHolderName". A missing setting gives default(T).
    /// Values are read once per database and key.
    /// </summary>
    public static class AppSettings
    {
        private static readonly ConcurrentDictionary<string, string> _values = new ConcurrentDictionary<string, string>();

        public static T GetValue<T>(string key)
        {
            string connectionString = DatabaseContextManager.ConnectionStringsManager.SelectedConnectionString;
            string value = _values.GetOrAdd(connectionString + "|" + key, _ => ReadValue(connectionString, key));
            if (string.IsNullOrWhiteSpace(value))
            {
                return default(T);
            }
            var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            if (type == typeof(bool) && (value.Trim() == "0" || value.Trim() == "1"))
            {
                return (T)(object)(value.Trim() == "1");
            }
            return (T)TypeDescriptor.GetConverter(type).ConvertFromString(null, CultureInfo.InvariantCulture, value.Trim());
        }

        private static string ReadValue(string connectionString, string key)
        {
            int dot = key.LastIndexOf('.');
            string category = dot < 0 ? string.Empty : key.Substring(0, dot);
            string name = key.Substring(dot + 1);
            string value = null;
            new WMSExecutionStrategy(10, TimeSpan.FromSeconds(10)).Execute(() =>
            {
                using (var dbContext = new ErpDatabaseContainer(connectionString))
                {
                    value = dbContext.Settings
                        .Where(x => !x.IsDeleted && x.Name == name && x.SettingCategory.Name == category)
                        .Select(x => x.Value)
                        .FirstOrDefault();
                }
            });
            return value;
        }
    }

    /// <summary>
    /// Checks a user's password against the authentication database: the SHA-256 hash of the
    /// password (UTF-8, lower-case hex) must equal the user's stored PasswordHash. The signed-in
    /// user is kept for the life of the process.
    /// </summary>
    public static class Authentication
    {
        private static int? _authenticatedUserId;

        public static bool Authenticate(ref User user, SecureString password)
        {
            if (user == null || string.IsNullOrWhiteSpace(user.Username) || password == null)
            {
                return false;
            }
            string username = user.Username;
            User stored;
            using (var dbContext = new AuthenticationDatabaseContainer())
            {
                stored = dbContext.Users.AsNoTracking().FirstOrDefault(x => x.Username == username && !x.IsDeleted);
            }
            if (stored == null || string.IsNullOrEmpty(stored.PasswordHash) || !string.Equals(stored.PasswordHash, Hash(password), StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            user = stored;
            _authenticatedUserId = stored.Id;
            return true;
        }

        public static bool IsAuthenticated()
        {
            return _authenticatedUserId.HasValue;
        }

        /// <summary>Id of the signed-in user, 0 when nobody is signed in.</summary>
        public static int GetAuthenticatedUserId()
        {
            return _authenticatedUserId ?? 0;
        }

        private static string Hash(SecureString password)
        {
            IntPtr pointer = Marshal.SecureStringToGlobalAllocUnicode(password);
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(Marshal.PtrToStringUni(pointer));
                using (var sha = SHA256.Create())
                {
                    return string.Concat(sha.ComputeHash(bytes).Select(x => x.ToString("x2")));
                }
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(pointer);
            }
        }
    }

    /// <summary>
    /// The session of the signed-in user, kept in memory for the life of the process (a persistent
    /// session is not kept by this stand-in; the caller saves the credentials itself).
    /// </summary>
    public static class SessionHandler
    {
        private static User _sessionUser;

        public static void Create(bool isPersistent, User user)
        {
            _sessionUser = user;
        }

        /// <summary>The session user when the id is his, otherwise the user read from the authentication database.</summary>
        public static User GetUser(int userId)
        {
            if (_sessionUser != null && _sessionUser.Id == userId)
            {
                return _sessionUser;
            }
            using (var dbContext = new AuthenticationDatabaseContainer())
            {
                return dbContext.Users.AsNoTracking().FirstOrDefault(x => x.Id == userId);
            }
        }
    }
}

namespace ERP.Domain.Components.NotificationAlert
{
    public static class NotificationAlertManager
    {
        private static readonly NotificationManager _manager = new NotificationManager();

        /// <summary>Shows the message in the NotificationArea of that name (callable from any thread).</summary>
        public static void Send(string title, string message, NotificationType type, string areaName = "")
        {
            _manager.Show(title, message, type, areaName);
        }
    }
}
