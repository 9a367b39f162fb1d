/*
 * Managed declaration of the Windows credential provider filter COM interface. Both methods return
 * the HRESULT as an int, and the provider CLSID array and the allow flags travel as raw pointers
 * that the caller marshals by hand.
 */
using ZenveLin.Interop;
using System;
using System.Runtime.InteropServices;
using System.Security;


namespace ZenveLin.Abstract.COM
{

    [ComImport, Guid("A5DA53F9-D475-4080-A120-910C4A739880"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), SuppressUnmanagedCodeSecurity, ComVisible(true)]
    public interface ICredentialProviderFilterCorrected
    {
        [return: MarshalAs(UnmanagedType.Error)]
        [PreserveSig]
        int Filter([In] _CREDENTIAL_PROVIDER_USAGE_SCENARIO cpus, [In] uint dwFlags, [In] IntPtr /* *Guid[] */ rgclsidProviders, [In, Out] IntPtr /* bool[] */ rgbAllow, [In] uint cProviders);

        [return: MarshalAs(UnmanagedType.Error)]
        [PreserveSig]
        int UpdateRemoteCredential(
            [In] ref _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcsIn,
            out _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcsOut);
    }

}
