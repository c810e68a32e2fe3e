using ERP.Database.Authentication;
using Jalvovik.WMS.Models;
using Meziantou.Framework.Win32;
using System;
using System.Net;
using System.Security;
using ERP.Domain.Components;

namespace Jalvovik.WMS.ViewModel.Sections.Login
{
    public class LoginUtils
    {
        public static bool IsUserLogged(out UserModel loggedUserModel)
        {
            Credential savedCreds = null;

#if !DEBUG_
            try
            {
                savedCreds = CredentialManager.ReadCredential("JalvovikWMS");
            }
            catch
            {
                savedCreds = null;
            }

            if (savedCreds != null)
            {
                var model = new UserModel(new User());
                if (model != null)
                {
                    model.Entity.Username = savedCreds.UserName;
                    var user = model.Entity;
                    if (!Authentication.Authenticate(ref user, new NetworkCredential(String.Empty, savedCreds.Password).SecurePassword))
                    {
                        CredentialManager.DeleteCredential("JalvovikWMS");
                    }
                }
            }
#endif

            if (Authentication.IsAuthenticated())
            {
                loggedUserModel = new UserModel(SessionHandler.GetUser(Authentication.GetAuthenticatedUserId()));
                WMSSessionInfos.UserModel = loggedUserModel;
                return true;
            }

            loggedUserModel = null;
            WMSSessionInfos.UserModel = null;
            return false;
        }

        public static bool TryLogin(UserModel userModel, string password, SecureString securePassword, out UserModel loggedUserModel, bool isPersistent= false)
        {
            var user = userModel.Entity;
            if (Authentication.Authenticate(ref user, securePassword))
            {
                userModel.Entity = user;
                SessionHandler.Create(false, user);

                if (isPersistent)
                {
                    try
                    {
                        CredentialManager.WriteCredential("JalvovikWMS", userModel.Entity.Username, password, CredentialPersistence.LocalMachine);
                    }
                    catch
                    {
                    }
                }

                loggedUserModel = userModel;
                WMSSessionInfos.UserModel = loggedUserModel;
                return true;
            }

            loggedUserModel = null;
            WMSSessionInfos.UserModel = null;            
            return false;
        }

        public static UserModel Logout()
        {
#if !DEBUG_
            WMSSessionInfos.Clear();
            try
            {
                CredentialManager.DeleteCredential("JalvovikWMS");
            }
            catch
            {
            }
#endif
            return new UserModel(new User());
        }
    }
}
