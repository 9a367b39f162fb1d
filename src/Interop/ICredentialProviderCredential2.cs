/*
 * Imports the inner credential's COM interface so the wrapper can forward calls to it. Every
 * method is PreserveSig with an HRESULT return, so failures come back as int values for the
 * wrapper to pass through instead of being thrown as exceptions.
 */
using System;
using System.Runtime.InteropServices;
namespace ZenveLin.Interop
{
    /// <summary>
    /// Redeclares every ICredentialProviderCredential method, in the same order, before its own:
    /// the runtime lays out the vtable from this declaration alone.
    /// </summary>
    [ComImport, Guid("FD672C54-40EA-4D6E-9B49-CFB1A7507BD7"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), ComVisible(true)]
    public interface ICredentialProviderCredential2 : ICredentialProviderCredential
    {
        /// <summary>
        /// The new modifier hides the inherited member; slots follow declaration order, so these
        /// must stay in ICredentialProviderCredential's order, starting with Advise.
        /// </summary>
        [return: MarshalAs(UnmanagedType.Error)]
        [PreserveSig]
        new int Advise([In, MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredentialEvents pcpce);

        [return: MarshalAs(UnmanagedType.Error)]
        [PreserveSig]
        new int UnAdvise();

        [return: MarshalAs(UnmanagedType.Error)]
        [PreserveSig]
        new int SetSelected(out int pbAutoLogon);

        [return: MarshalAs(UnmanagedType.Error)]
        [PreserveSig]
        new int SetDeselected();

        [return: MarshalAs(UnmanagedType.Error)]
        [PreserveSig]
        new int GetFieldState([In] uint dwFieldID, out _CREDENTIAL_PROVIDER_FIELD_STATE pcpfs, out _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE pcpfis);

        /// <summary>
        /// Strings cross as LPWStr, and the returned wide-character buffer is converted to a
        /// managed string by the marshaller.
        /// </summary>
        [return: MarshalAs(UnmanagedType.Error)]
        [PreserveSig]
        new int GetStringValue([In] uint dwFieldID, [MarshalAs(UnmanagedType.LPWStr)] out string ppsz);

        [return: MarshalAs(UnmanagedType.Error)]
        [PreserveSig]
        new int GetBitmapValue([In] uint dwFieldID, out IntPtr phbmp);

        [return: MarshalAs(UnmanagedType.Error)]
        [PreserveSig]
        new int GetCheckboxValue([In] uint dwFieldID, out int pbChecked, [MarshalAs(UnmanagedType.LPWStr)] out string ppszLabel);

        [return: MarshalAs(UnmanagedType.Error)]
        [PreserveSig]
        new int GetSubmitButtonValue([In] uint dwFieldID, out uint pdwAdjacentTo);

        [return: MarshalAs(UnmanagedType.Error)]
        [PreserveSig]
        new int GetComboBoxValueCount([In] uint dwFieldID, out uint pcItems, out uint pdwSelectedItem);

        [return: MarshalAs(UnmanagedType.Error)]
        [PreserveSig]
        new int GetComboBoxValueAt([In] uint dwFieldID, uint dwItem, [MarshalAs(UnmanagedType.LPWStr)] out string ppszItem);

        [return: MarshalAs(UnmanagedType.Error)]
        [PreserveSig]
        new int SetStringValue([In] uint dwFieldID, [In, MarshalAs(UnmanagedType.LPWStr)] string psz);

        [return: MarshalAs(UnmanagedType.Error)]
        [PreserveSig]
        new int SetCheckboxValue([In] uint dwFieldID, [In] int bChecked);

        [return: MarshalAs(UnmanagedType.Error)]
        [PreserveSig]
        new int SetComboBoxSelectedValue([In] uint dwFieldID, [In] uint dwSelectedItem);

        [return: MarshalAs(UnmanagedType.Error)]
        [PreserveSig]
        new int CommandLinkClicked([In] uint dwFieldID);

        /// <summary>
        /// The serialization struct comes back by value, and the wrapper returns it to LogonUI
        /// unchanged.
        /// </summary>
        [return: MarshalAs(UnmanagedType.Error)]
        [PreserveSig]
        new int GetSerialization(
            out _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE pcpgsr,
            out _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcs,
            [MarshalAs(UnmanagedType.LPWStr)] out string ppszOptionalStatusText,
            out _CREDENTIAL_PROVIDER_STATUS_ICON pcpsiOptionalStatusIcon
        );

        /// <summary>
        /// The wrapper reads this text and icon and may replace both before answering LogonUI.
        /// </summary>
        [return: MarshalAs(UnmanagedType.Error)]
        [PreserveSig]
        new int ReportResult(
            [In] int ntsStatus,
            [In] int ntsSubstatus,
            [MarshalAs(UnmanagedType.LPWStr)] out string ppszOptionalStatusText,
            out _CREDENTIAL_PROVIDER_STATUS_ICON pcpsiOptionalStatusIcon
        );

        /// <summary>
        /// The one method this interface adds, placed after all redeclared ones; the wrapper calls
        /// it in ReportResult to give the status reporter the SID.
        /// </summary>
        [return: MarshalAs(UnmanagedType.Error)]
        [PreserveSig]
        int GetUserSid([MarshalAs(UnmanagedType.LPWStr)] out string sid);
    }
}
