/*
 * Imports the CredUI call that packs a user name and password into an authentication buffer of a
 * size the caller supplies.
 */
using System;
using System.Runtime.InteropServices;

namespace ZenveLin.PInvoke
{
    [ComVisible(false)]
    public static class CredUIExternals
    {
        const string LibraryName = "credui.dll";

        #region CredPackAuthenticationBufferW

        // https://docs.microsoft.com/en-us/windows/win32/api/wincred/nf-wincred-credpackauthenticationbufferw
        [DllImport(LibraryName, EntryPoint = "CredPackAuthenticationBufferW", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool CredPackAuthenticationBuffer(int dwFlags, string pszUserName, string pszPassword, IntPtr pPackedCredentials, ref int pcbPackedCredentials);

        #endregion
    }
}
