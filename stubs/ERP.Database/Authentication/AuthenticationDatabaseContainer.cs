// Stand-in for ERP.Database: the Entity Framework 6 code-first context of the authentication database.
using System.Data.Entity;

namespace ERP.Database.Authentication
{
    public class AuthenticationDatabaseContainer : DbContext
    {
        // The database already exists; the model must never create or check it.
        static AuthenticationDatabaseContainer() => System.Data.Entity.Database.SetInitializer<AuthenticationDatabaseContainer>(null);

        public AuthenticationDatabaseContainer() : base("name=AuthenticationDatabaseContainer") { }

        public virtual DbSet<Database> Databases { get; set; }
        public virtual DbSet<AuthenticationEntity> AuthenticationEntities { get; set; }
        public virtual DbSet<Employee> Employees { get; set; }
        public virtual DbSet<User> Users { get; set; }
    }
}
