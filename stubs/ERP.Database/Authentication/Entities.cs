// Stand-in for ERP.Database: entity classes of the authentication database.
using System.Collections.Generic;

namespace ERP.Database.Authentication
{
    public class Database : BaseEntity
    {
        public string CatalogName { get; set; }
    }

    public class AuthenticationEntity
    {
        public int Id { get; set; }
        public bool isDeleted { get; set; }
        public int UserId { get; set; }
        public int? DatabaseId { get; set; }
        public int? TableRecordId { get; set; }
    }

    public class Employee : BaseEntity
    {
        public string Name { get; set; }
        public string Surname { get; set; }
        public virtual ICollection<EmployeeDeposit> EmployeeDeposits { get; set; } = new HashSet<EmployeeDeposit>();
    }

    public class EmployeeDeposit
    {
        public int Id { get; set; }
        public bool isDeleted { get; set; }
        public int EmployeeId { get; set; }
        public int? DatabaseId { get; set; }
        public int TableRecordId { get; set; }
    }

    public class User : BaseEntity
    {
        public string Username { get; set; }
        public string PasswordHash { get; set; }
        public int RoleId { get; set; }
        public int? WMSType { get; set; }
    }
}
