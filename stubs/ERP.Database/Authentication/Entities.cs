// Stand-in for ERP.Database: entity classes of the authentication database.
using System;
using System.Collections.Generic;

namespace ERP.Database.Authentication
{
    public class Database : BaseEntity
    {
    }

    public class AuthenticationEntity : BaseEntity
    {
    }

    public class Employee : BaseEntity
    {
    }

    public class EmployeeDeposit : BaseEntity
    {
    }

    public class User : BaseEntity
    {
    }
}
