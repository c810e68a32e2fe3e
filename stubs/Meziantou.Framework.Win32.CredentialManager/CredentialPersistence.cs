// Stand-in for Meziantou.Framework.Win32.CredentialManager: how long a stored credential lasts (Windows CRED_PERSIST_* values).
namespace Meziantou.Framework.Win32
{
    public enum CredentialPersistence
    {
        LocalMachine = 2
    }
}
