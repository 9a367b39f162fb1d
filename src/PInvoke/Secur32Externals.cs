/*
 * Imports the LSA calls that RetrieveNegotiateAuthPackage uses in order: connect, look up a
 * package id, then release the handle. Each returns an NTSTATUS, where 0 means success.
 */
using System;
using System.Runtime.InteropServices;

namespace ZenveLin.PInvoke
{
    public static class Secur32Externals
    {
        private const string LibraryName = "secur32.dll";

        /// <summary>
        /// The handle this returns must be released with LsaDeregisterLogonProcess.
        /// </summary>
        [DllImport(LibraryName, EntryPoint = "LsaConnectUntrusted")]
        public static extern uint LsaConnectUntrusted(out IntPtr lsaHandle);

        [DllImport(LibraryName, EntryPoint = "LsaLookupAuthenticationPackage")]
        public static extern uint LsaLookupAuthenticationPackage(
            [In] IntPtr lsaHandle,
            [In] ref LSA_STRING packageName,
            out uint authenticationPackage);

        [DllImport(LibraryName, EntryPoint = "LsaDeregisterLogonProcess")]
        public static extern uint LsaDeregisterLogonProcess([In] IntPtr lsaHandle);
    }
}
