/*
 * Holds the app-wide session: the signed-in user, deposit and type, plus lazily loaded permission
 * lists and an employee-name lookup. Permission lists load from the ERP database for the selected
 * connection and employee data from the authentication database, each inside a retrying execution
 * strategy. DepositId and WMSType are only filled in here as a side effect of reading Employee.
 * Clear resets the session for the next user.
 */
using Jalvovik.WMS.Models;
using ERP.Database;
using ERP.Database.Authentication;
using ERP.Domain;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;

namespace Jalvovik.WMS.ViewModel
{
    /// <summary>
    /// Static session state shared across the whole app. Clear resets the deposit, the type, the
    /// user and the cached user and role permissions.
    /// </summary>
    public static class WMSSessionInfos
    {
        public static WMSType WMSType { get; set; }
        public static int DepositId { get; set; }
        public static UserModel UserModel { get; set; }
        /// <summary>
        /// Each item is (SecureField name, IsVisible, IsReadOnly). The list is loaded on first read
        /// once a user is set, and Clear resets it.
        /// </summary>
        private static List<(string, bool, bool)> _currentUserPermissions;
        public static List<(string, bool, bool)> CurrentUserPermissions
        {
            get
            {
                // Loaded only once a user is set; with no user the getter returns null rather than
                // an empty list. A loaded empty list is kept, so it does not query again.
                if (_currentUserPermissions == null && UserModel != null)
                {
                    _currentUserPermissions = LoadCurrentUserPermissions();
                }
                return _currentUserPermissions;
            }
        }
        private static List<(string, bool, bool)> _currentRolePermissions;
        public static List<(string, bool, bool)> CurrentRolePermissions
        {
            get
            {
                if (_currentRolePermissions == null && UserModel != null)
                {
                    // Same rule as the user list; a user with RoleId 0 gets an empty list that
                    // stays cached until Clear.
                    _currentRolePermissions = LoadCurrentRolePermissions();
                }
                return _currentRolePermissions;
            }
        }
        private static Dictionary<int, string> _employeeNames;
        public static Dictionary<int, string> EmployeeNames
        {
            get
            {
                // Loaded once and not reset by Clear, so names added later are not seen during
                // this run.
                if (_employeeNames == null)
                {
                    _employeeNames = LoadEmployeeNames();
                }
                return _employeeNames;
            }
        }
        public static Employee Employee
        {
            get
            {
                using (AuthenticationDatabaseContainer context = new AuthenticationDatabaseContainer())
                {
                    // Throws if no user is set. Each read opens a new context and queries again;
                    // the result is not cached.
                    int userId = UserModel.Entity.Id;
                    // A user without a type falls back to FinishedGood.
                    if (!UserModel.Entity.WMSType.HasValue)
                    {
                        WMSSessionInfos.WMSType = WMSType.FinishedGood;
                    }
                    else
                    {
                        WMSSessionInfos.WMSType = (WMSType)UserModel.Entity.WMSType.Value;
                    }
                    AuthenticationEntity authenticationEntity = context.AuthenticationEntities.Where(x => x.UserId == userId && !x.isDeleted).FirstOrDefault();
                    // Only an authentication without a DatabaseId leads to an employee; any other
                    // case, including no match, returns null.
                    if (authenticationEntity != null && !authenticationEntity.DatabaseId.HasValue)
                    {
                        // First throws if the referenced employee row does not exist.
                        Employee employee = context.Employees.Where(x => x.Id == authenticationEntity.TableRecordId).Include(x => x.EmployeeDeposits).First();
                        int currentDb = DatabaseContextManager.ConnectionStringsManager.SelectedDatabase.Id;
                        // The deposit is the first non-deleted assignment for the currently
                        // selected database; with none, FirstOrDefault gives 0 and the earlier
                        // DepositId is left unchanged.
                        int depositId = employee.EmployeeDeposits
                            .Where(x => x.DatabaseId == currentDb && !x.isDeleted)
                            .Select(y => y.TableRecordId)
                            .FirstOrDefault();
                        if (depositId != 0)
                        {
                            WMSSessionInfos.DepositId = depositId;
                        }
                        return employee;
                    }
                    return null;
                }
            }
        }
        /// <summary>
        /// Disposes and drops the user and its cached permissions, and resets the deposit to 0 and
        /// the type to FinishedGood.
        /// </summary>
        public static void Clear()
        {
            DepositId = 0;
            WMSType = WMSType.FinishedGood;
            _currentUserPermissions = null;
            _currentRolePermissions = null;
            if (UserModel != null)
            {
                UserModel.Dispose();
                UserModel = null;
            }
        }
        #region DbImports
        public static Dictionary<int, string> LoadEmployeeNames()
        {
            Dictionary<int, string> employeeNames = new Dictionary<int, string>();
            new WMSExecutionStrategy(10, TimeSpan.FromSeconds(10)).Execute(() =>
            {
                // Cleared at the start of each attempt so a retry after a partial run does not hit
                // keys added by the previous attempt.
                employeeNames.Clear();
                using (AuthenticationDatabaseContainer context = new AuthenticationDatabaseContainer())
                {
                    // One employee query per authentication row; a repeated UserId makes Add
                    // throw, and a missing employee makes First throw.
                    foreach (AuthenticationEntity authenticationEntity in context.AuthenticationEntities.Where(x => !x.isDeleted && x.TableRecordId != null).ToList())
                    {
                        Employee employee = context.Employees.Where(x => x.Id == authenticationEntity.TableRecordId).First();
                        employeeNames.Add(authenticationEntity.UserId, employee.Name + " " + employee.Surname);
                    }
                }
            });
            return employeeNames;
        }
        public static List<(string, bool, bool)> LoadCurrentUserPermissions()
        {
            List<(string, bool, bool)> userPermissions = new List<(string, bool, bool)>();
            new WMSExecutionStrategy(10, TimeSpan.FromSeconds(10)).Execute(() =>
            {
                using (ErpDatabaseContainer context = new ErpDatabaseContainer(DatabaseContextManager.ConnectionStringsManager.SelectedConnectionString))
                {
                    // Materialized with ToList before projecting, so the tuples are built in
                    // memory; the list is reassigned, so a retry replaces it rather than
                    // appending.
                    userPermissions = context.UserSecureFields.Include(nameof(SecureField)).Where(x => !x.IsDeleted && x.UserId == UserModel.Entity.Id).ToList().Select(x => (x.SecureField.Name, x.IsVisible, x.IsReadOnly)).ToList();
                }
            });
            return userPermissions;
        }
        public static List<(string, bool, bool)> LoadCurrentRolePermissions()
        {
            List<(string, bool, bool)> rolePermissions = new List<(string, bool, bool)>();
            // RoleId 0 skips the query and returns the empty list.
            if (UserModel.Entity.RoleId == 0)
            {
                return rolePermissions;
            }
            new WMSExecutionStrategy(10, TimeSpan.FromSeconds(10)).Execute(() =>
            {
                using (ErpDatabaseContainer context = new ErpDatabaseContainer(DatabaseContextManager.ConnectionStringsManager.SelectedConnectionString))
                {
                    rolePermissions = context.UserSecureFields.Include(nameof(SecureField)).Where(x => !x.IsDeleted && x.RoleId == UserModel.Entity.RoleId).ToList().Select(x => (x.SecureField.Name, x.IsVisible, x.IsReadOnly)).ToList();
                }
            });
            return rolePermissions;
        }
        #endregion
    }
}
