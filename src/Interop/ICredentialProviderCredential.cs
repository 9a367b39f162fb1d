/*
 * Managed declaration of the Windows ICredentialProviderCredential COM interface for one
 * credential tile. It covers event advising, selection, per-field getters and setters by field ID,
 * command links, producing a serialization for logon, and handling the logon result. Every method
 * returns its HRESULT as an int, strings travel as LPWStr, and Win32 BOOL values are plain ints.
 */
using ZenveLin.Interop;
using System;
using System.Runtime.InteropServices;
namespace ZenveLin.Interop
{
    [ComImport, Guid("63913A93-40C1-481A-818D-4072FF8C70CC"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), ComVisible(true)]
    public interface ICredentialProviderCredential
    {
        [return: MarshalAs(UnmanagedType.Error)]
        [PreserveSig]
        int Advise([In, MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredentialEvents pcpce);

        [return: MarshalAs(UnmanagedType.Error)]
        [PreserveSig]
        int UnAdvise();

        [return: MarshalAs(UnmanagedType.Error)]
        [PreserveSig]
        int SetSelected(out int pbAutoLogon);

        [return: MarshalAs(UnmanagedType.Error)]
        [PreserveSig]
        int SetDeselected();

        [return: MarshalAs(UnmanagedType.Error)]
        [PreserveSig]
        int GetFieldState([In] uint dwFieldID, out _CREDENTIAL_PROVIDER_FIELD_STATE pcpfs, out _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE pcpfis);

        [return: MarshalAs(UnmanagedType.Error)]
        [PreserveSig]
        int GetStringValue([In] uint dwFieldID, [MarshalAs(UnmanagedType.LPWStr)] out string ppsz);

        [return: MarshalAs(UnmanagedType.Error)]
        [PreserveSig]
        int GetBitmapValue([In] uint dwFieldID, out IntPtr phbmp);

        [return: MarshalAs(UnmanagedType.Error)]
        [PreserveSig]
        int GetCheckboxValue([In] uint dwFieldID, out int pbChecked, [MarshalAs(UnmanagedType.LPWStr)] out string ppszLabel);

        [return: MarshalAs(UnmanagedType.Error)]
        [PreserveSig]
        int GetSubmitButtonValue([In] uint dwFieldID, out uint pdwAdjacentTo);

        [return: MarshalAs(UnmanagedType.Error)]
        [PreserveSig]
        int GetComboBoxValueCount([In] uint dwFieldID, out uint pcItems, out uint pdwSelectedItem);

        [return: MarshalAs(UnmanagedType.Error)]
        [PreserveSig]
        int GetComboBoxValueAt([In] uint dwFieldID, uint dwItem, [MarshalAs(UnmanagedType.LPWStr)] out string ppszItem);

        [return: MarshalAs(UnmanagedType.Error)]
        [PreserveSig]
        int SetStringValue([In] uint dwFieldID, [In, MarshalAs(UnmanagedType.LPWStr)] string psz);

        [return: MarshalAs(UnmanagedType.Error)]
        [PreserveSig]
        int SetCheckboxValue([In] uint dwFieldID, [In] int bChecked);

        [return: MarshalAs(UnmanagedType.Error)]
        [PreserveSig]
        int SetComboBoxSelectedValue([In] uint dwFieldID, [In] uint dwSelectedItem);

        [return: MarshalAs(UnmanagedType.Error)]
        [PreserveSig]
        int CommandLinkClicked([In] uint dwFieldID);

        [return: MarshalAs(UnmanagedType.Error)]
        [PreserveSig]
        int GetSerialization(
            out _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE pcpgsr,
            out _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcs,
            [MarshalAs(UnmanagedType.LPWStr)] out string ppszOptionalStatusText,
            out _CREDENTIAL_PROVIDER_STATUS_ICON pcpsiOptionalStatusIcon
        );

        [return: MarshalAs(UnmanagedType.Error)]
        [PreserveSig]
        int ReportResult(
            [In] int ntsStatus,
            [In] int ntsSubstatus,
            [MarshalAs(UnmanagedType.LPWStr)] out string ppszOptionalStatusText,
            out _CREDENTIAL_PROVIDER_STATUS_ICON pcpsiOptionalStatusIcon
        );
    }
}
