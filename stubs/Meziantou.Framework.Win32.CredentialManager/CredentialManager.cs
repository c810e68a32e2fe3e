// Stand-in for Meziantou.Framework.Win32.CredentialManager: reads, writes and deletes generic credentials in the Windows credential store (advapi32).
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace Meziantou.Framework.Win32
{
    /// <summary>
    /// Outside Windows the advapi32 calls throw DllNotFoundException / EntryPointNotFoundException.
    /// </summary>
    public static class CredentialManager
    {
        private const int CredTypeGeneric = 1;

        private const int ErrorNotFound = 1168;

        public static Credential ReadCredential(string applicationName)
        {
            if (!CredRead(applicationName, CredTypeGeneric, 0, out IntPtr credentialPointer))
            {
                int error = Marshal.GetLastWin32Error();
                if (error == ErrorNotFound)
                {
                    return null;
                }

                throw new Win32Exception(error);
            }

            try
            {
                var credential = Marshal.PtrToStructure<NativeCredential>(credentialPointer);
                string password = credential.CredentialBlobSize > 0
                    ? Marshal.PtrToStringUni(credential.CredentialBlob, credential.CredentialBlobSize / 2)
                    : string.Empty;

                return new Credential(credential.UserName, password);
            }
            finally
            {
                CredFree(credentialPointer);
            }
        }

        public static void WriteCredential(string applicationName, string userName, string secret, CredentialPersistence persistence)
        {
            // The secret's length is not checked here; the library throws
            // ArgumentOutOfRangeException for a secret over 2560 bytes before calling CredWrite,
            // while this stub leaves any such failure to CredWrite and its Win32Exception.
            byte[] blob = Encoding.Unicode.GetBytes(secret ?? string.Empty);
            IntPtr blobPointer = Marshal.AllocCoTaskMem(Math.Max(blob.Length, 1));
            try
            {
                Marshal.Copy(blob, 0, blobPointer, blob.Length);

                var credential = new NativeCredential
                {
                    Type = CredTypeGeneric,
                    TargetName = applicationName,
                    UserName = userName,
                    CredentialBlobSize = blob.Length,
                    CredentialBlob = blobPointer,
                    Persist = (int)persistence
                };

                if (!CredWrite(ref credential, 0))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(blobPointer);
            }
        }

        public static void DeleteCredential(string applicationName)
        {
            if (!CredDelete(applicationName, CredTypeGeneric, 0))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct NativeCredential
        {
            public int Flags;
            public int Type;
            public string TargetName;
            public string Comment;
            public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
            public int CredentialBlobSize;
            public IntPtr CredentialBlob;
            public int Persist;
            public int AttributeCount;
            public IntPtr Attributes;
            public string TargetAlias;
            public string UserName;
        }

        [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredRead(string target, int type, int reservedFlag, out IntPtr credential);

        [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredWrite(ref NativeCredential credential, int flags);

        [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredDelete(string target, int type, int flags);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern void CredFree(IntPtr buffer);
    }
}
