/*
 * Imports the two Advapi32 calls CredentialPackager uses to test and apply password protection.
 * SetLastError is set, so Marshal.GetLastWin32Error reports the failure reason after each call.
 */
using System;
using System.Runtime.InteropServices;

namespace ZenveLin.PInvoke
{
    [ComVisible(false)]
    public static class Advapi32Externals
    {
        const string LibraryName = "Advapi32.dll";

        #region CredIsProtectedW

        // https://docs.microsoft.com/en-us/windows/win32/api/wincred/nf-wincred-credisprotectedw
        [DllImport(LibraryName, EntryPoint = "CredIsProtectedW", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool CredIsProtected([MarshalAs(UnmanagedType.LPWStr)] string pszProtectedCredentials, out int pProtectionType);

        #endregion

        #region CredProtectW

        // https://docs.microsoft.com/en-us/windows/win32/api/wincred/nf-wincred-credprotectw
        [DllImport(LibraryName, EntryPoint = "CredProtectW", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool CredProtect([MarshalAs(UnmanagedType.Bool)] bool fAsSelf, [MarshalAs(UnmanagedType.LPWStr)] string pszCredentials, int cchCredentials, IntPtr pszProtectedCredentials, ref int pcchMaxChars, ref int pProtectionType);

        #endregion
    }
}
