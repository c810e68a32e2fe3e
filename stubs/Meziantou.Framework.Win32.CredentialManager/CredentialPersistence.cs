// Stand-in for Meziantou.Framework.Win32.CredentialManager: how long a stored credential lasts (Windows CRED_PERSIST_* values).
namespace Meziantou.Framework.Win32
{
    public enum CredentialPersistence
    {
        Session = 1,
        LocalMachine = 2,
        Enterprise = 3
    }
}
