/*
 * Managed declaration of the Windows ICredentialProvider COM interface. Every method uses
 * PreserveSig, so callers receive the HRESULT as an int and must check it themselves. The logon UI
 * sets the scenario, may pass a serialization, advises an event sink, and then enumerates field
 * descriptors and credentials by index.
 */
using ZenveLin.Interop;
using System;
using System.Runtime.InteropServices;
namespace ZenveLin.Interop
{
    [ComImport, Guid("D27C3481-5A1C-45B2-8AAA-C20EBBE8229E"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), ComVisible(true)]
    public interface ICredentialProvider
    {
        [return: MarshalAs(UnmanagedType.Error)]
        [PreserveSig]
        int SetUsageScenario([In] _CREDENTIAL_PROVIDER_USAGE_SCENARIO cpus, [In] uint dwFlags);

        [return: MarshalAs(UnmanagedType.Error)]
        [PreserveSig]
        int SetSerialization([In] ref _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcs);

        [return: MarshalAs(UnmanagedType.Error)]
        [PreserveSig]
        int Advise([In, MarshalAs(UnmanagedType.Interface)] ICredentialProviderEvents pcpe, [In] ulong upAdviseContext);

        [return: MarshalAs(UnmanagedType.Error)]
        [PreserveSig]
        int UnAdvise();

        [return: MarshalAs(UnmanagedType.Error)]
        [PreserveSig]
        int GetFieldDescriptorCount(out uint pdwCount);

        [return: MarshalAs(UnmanagedType.Error)]
        [PreserveSig]
        int GetFieldDescriptorAt([In] uint dwIndex, [Out] IntPtr /* CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR** */ ppcpfd);

        [return: MarshalAs(UnmanagedType.Error)]
        [PreserveSig]
        int GetCredentialCount(out uint pdwCount, out uint pdwDefault, out int pbAutoLogonWithDefault);

        [return: MarshalAs(UnmanagedType.Error)]
        [PreserveSig]
        int GetCredentialAt([In] uint dwIndex, [Out, MarshalAs(UnmanagedType.Interface)] out ICredentialProviderCredential ppcpc);
    }
}
