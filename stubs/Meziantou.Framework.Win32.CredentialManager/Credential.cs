// Stand-in for Meziantou.Framework.Win32.CredentialManager: a credential read from the Windows credential store.
namespace Meziantou.Framework.Win32
{
    public sealed class Credential
    {
        internal Credential(string userName, string password)
        {
            UserName = userName;
            Password = password;
        }

        public string UserName { get; }

        public string Password { get; }
    }
}
