/*
 * Binds an authentication User entity to the shared BaseModel, optionally from an existing user.
 */
using ERP.Database.Authentication;
using Infralution.Localization.Wpf;

namespace Jalvovik.WMS.Models
{
    public class UserModel : BaseModel<User>
    {
        public UserModel() { }
        public UserModel(User user) : base(user) { }
    }
}
