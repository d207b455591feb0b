/*
 * Wraps the Windows credential API through P/Invoke. Generic credentials are read, written and
 * deleted by target name, with the password stored as a UTF-16 blob. The Windows credential prompt
 * is shown pre-filled with a user name. Every native buffer is freed in a finally block or right
 * after its use.
 */
using System;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using NLog;

namespace Jallavik.Client.EWSConnector
{
    /// <summary>
    /// Account passwords in the Windows credential store (generic credentials, password as UTF-16
    /// blob) and the Windows credential prompt.
    /// </summary>
    internal static class WinAPICredentialManager
    {
        private static Logger _log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// These are native API values: a generic credential type, persistence across logon
        /// sessions on this machine, and the prompt flag for generic credentials.
        /// </summary>
        private const int CRED_TYPE_GENERIC = 1;
        private const int CRED_PERSIST_LOCAL_MACHINE = 2;
        private const int CREDUIWIN_GENERIC = 0x1;

        /// <summary>
        /// The native CREDENTIAL layout, marshalled field by field in this order. Reordering or
        /// removing a field breaks PtrToStructure and CredWrite.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct CREDENTIAL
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

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct CREDUI_INFO
        {
            public int cbSize;
            public IntPtr hwndParent;
            public string pszMessageText;
            public string pszCaptionText;
            public IntPtr hbmBanner;
        }

        [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredRead(string target, int type, int reservedFlag, out IntPtr credential);

        [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredWrite([In] ref CREDENTIAL credential, int flags);

        [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredDelete(string target, int type, int flags);

        [DllImport("advapi32.dll")]
        private static extern void CredFree(IntPtr buffer);

        [DllImport("credui.dll", EntryPoint = "CredUIPromptForWindowsCredentialsW", CharSet = CharSet.Unicode)]
        private static extern int CredUIPromptForWindowsCredentials(ref CREDUI_INFO uiInfo, int authError, ref uint authPackage, IntPtr inAuthBuffer, uint inAuthBufferSize, out IntPtr outAuthBuffer, out uint outAuthBufferSize, ref bool save, int flags);

        [DllImport("credui.dll", EntryPoint = "CredPackAuthenticationBufferW", CharSet = CharSet.Unicode)]
        private static extern bool CredPackAuthenticationBuffer(int flags, string userName, string password, IntPtr packedCredentials, ref int packedCredentialsSize);

        [DllImport("credui.dll", EntryPoint = "CredUnPackAuthenticationBufferW", CharSet = CharSet.Unicode)]
        private static extern bool CredUnPackAuthenticationBuffer(int flags, IntPtr authBuffer, uint authBufferSize, StringBuilder userName, ref int maxUserName, StringBuilder domainName, ref int maxDomainName, StringBuilder password, ref int maxPassword);

        /// <summary>
        /// Shows the credential prompt, pre-filled with userName; null when the user cancels.
        /// </summary>
        public static NetworkCredential GetCredentialsFromUserVista(string caption, string message, string userName, IntPtr hwndParent = default(IntPtr))
        {
            var info = new CREDUI_INFO { hwndParent = hwndParent, pszCaptionText = caption, pszMessageText = message };
            // cbSize is set only after the initializer, because Marshal.SizeOf needs the struct
            // value.
            info.cbSize = Marshal.SizeOf(info);
            uint authPackage = 0;
            bool save = false;
            IntPtr inBuffer = IntPtr.Zero;
            int inSize = 0;
            if (!string.IsNullOrEmpty(userName))
            {
                // This is a two-call pattern: the first call with a null buffer reports the needed
                // size in inSize, and the second packs into the buffer allocated from that size.
                // The empty password means only the user name is pre-filled.
                CredPackAuthenticationBuffer(0, userName, "", IntPtr.Zero, ref inSize);
                inBuffer = Marshal.AllocCoTaskMem(inSize);
                CredPackAuthenticationBuffer(0, userName, "", inBuffer, ref inSize);
            }
            try
            {
                // Zero means the user confirmed. Any other result, such as a cancel, returns null
                // with no credential.
                int result = CredUIPromptForWindowsCredentials(ref info, 0, ref authPackage, inBuffer, (uint)inSize, out IntPtr outBuffer, out uint outSize, ref save, CREDUIWIN_GENERIC);
                if (result != 0)
                {
                    _log.Debug("credential prompt ended with {0}", result);
                    return null;
                }
                var user = new StringBuilder(512);
                var domain = new StringBuilder(512);
                var password = new StringBuilder(512);
                // Each builder's capacity of 512 characters is passed as its maximum length, and
                // the API writes the actual lengths back.
                int maxUser = user.Capacity, maxDomain = domain.Capacity, maxPassword = password.Capacity;
                bool unpacked = CredUnPackAuthenticationBuffer(0, outBuffer, outSize, user, ref maxUser, domain, ref maxDomain, password, ref maxPassword);
                // The prompt allocated outBuffer with COM task memory, so it is freed here once
                // unpacked and before the result is built.
                Marshal.FreeCoTaskMem(outBuffer);
                // The domain is empty when the user typed a name without one.
                return unpacked ? new NetworkCredential(user.ToString(), password.ToString(), domain.ToString()) : null;
            }
            finally
            {
                if (inBuffer != IntPtr.Zero)
                    Marshal.FreeCoTaskMem(inBuffer);
            }
        }

        /// <summary>
        /// The stored credential of target, or null when there is none.
        /// </summary>
        public static NetworkCredential GetCredentialsFromStore(string target)
        {
            // A missing credential and a read error both return null, because CredRead fails in
            // both cases.
            if (!CredRead(target, CRED_TYPE_GENERIC, 0, out IntPtr pointer))
                return null;
            try
            {
                var credential = (CREDENTIAL)Marshal.PtrToStructure(pointer, typeof(CREDENTIAL));
                // For an empty password CredentialBlobSize is 0, the copy is skipped and the
                // password decodes to "".
                var blob = new byte[credential.CredentialBlobSize];
                if (blob.Length > 0)
                    Marshal.Copy(credential.CredentialBlob, blob, 0, blob.Length);
                // This decodes UTF-16 to match SaveCredentialsToStore. For example, "abc" is
                // stored as 6 bytes and reads back as "abc".
                return new NetworkCredential(credential.UserName, Encoding.Unicode.GetString(blob));
            }
            finally
            {
                // The struct has already been copied to managed memory, so the native buffer from
                // CredRead can be released here.
                CredFree(pointer);
            }
        }

        public static void SaveCredentialsToStore(NetworkCredential credentials, string target)
        {
            // A null password is stored as an empty blob.
            byte[] blob = Encoding.Unicode.GetBytes(credentials.Password ?? "");
            // Max(...,1) keeps the allocation valid for an empty password, while
            // CredentialBlobSize stays 0.
            IntPtr blobPointer = Marshal.AllocHGlobal(Math.Max(blob.Length, 1));
            try
            {
                Marshal.Copy(blob, 0, blobPointer, blob.Length);
                var credential = new CREDENTIAL
                {
                    Type = CRED_TYPE_GENERIC,
                    TargetName = target,
                    UserName = credentials.UserName,
                    CredentialBlob = blobPointer,
                    CredentialBlobSize = blob.Length,
                    Persist = CRED_PERSIST_LOCAL_MACHINE
                };
                // Writing an existing target replaces its credential. A failure is logged with the
                // Win32 error code and is not thrown.
                if (!CredWrite(ref credential, 0))
                    _log.Error("Could not store credentials for {0}: {1}", target, Marshal.GetLastWin32Error());
            }
            finally
            {
                // The unmanaged copy of the password is freed in every case once CredWrite has
                // returned.
                Marshal.FreeHGlobal(blobPointer);
            }
        }

        public static void DeleteCredentialsFromStore(string target)
        {
            // The result is ignored, so deleting a target that does not exist is silent.
            CredDelete(target, CRED_TYPE_GENERIC, 0);
        }
    }
}
