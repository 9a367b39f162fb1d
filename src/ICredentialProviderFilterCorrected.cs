/*
 * Declares a COM filter interface with raw IntPtr parameters for the provider CLSID array and the
 * allow array. Callers read and write these through helpers such as MarshalUtils. PreserveSig
 * returns each HRESULT as an int instead of throwing, and the order of the methods fixes their
 * vtable slots, so it must not change.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using ZenveLin.Interop;

namespace ZenveLin
{
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [SuppressUnmanagedCodeSecurity]
    [Guid("A5DA53F9-D475-4080-A120-910C4A739880")]
    public interface ICredentialProviderFilterCorrected
    {
        /// <summary>
        /// rgclsidProviders and rgbAllow each point to cProviders entries, and rgbAllow is written
        /// back in place.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
        [return: MarshalAs(UnmanagedType.Error)]
        int Filter(
            [In] _CREDENTIAL_PROVIDER_USAGE_SCENARIO cpus,
            [In] uint dwFlags,
            [In] IntPtr rgclsidProviders,
            [In, Out] IntPtr rgbAllow,
            [In] uint cProviders
        );

        [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
        [return: MarshalAs(UnmanagedType.Error)]
        int UpdateRemoteCredential(
            [In] ref _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcsIn,
            out _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcsOut
        );
    }
}
