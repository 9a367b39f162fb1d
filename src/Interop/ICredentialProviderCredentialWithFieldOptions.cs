/*
 * Declares the COM interface through which a caller asks a credential for one field's options;
 * PreserveSig makes GetFieldOptions return its HRESULT as an int instead of throwing.
 */
using System.Runtime.InteropServices;
namespace ZenveLin.Interop
{
    [ComImport, Guid("DBC6FB30-C843-49E3-A645-573E6F39446A"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), ComVisible(true)]
    public interface ICredentialProviderCredentialWithFieldOptions
    {
        [return: MarshalAs(UnmanagedType.Error)]
        [PreserveSig]
        int GetFieldOptions([In] uint dwFieldID, out CREDENTIAL_PROVIDER_CREDENTIAL_FIELD_OPTIONS pcpcfo);
    }
}
