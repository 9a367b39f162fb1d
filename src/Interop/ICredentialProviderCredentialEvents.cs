/*
 * Declares the callback sink that LogonUI hands to a credential in Advise. The wrapper keeps it
 * and calls SetFieldString, then SetFieldState, on its policy field; the LogonUi example
 * implements it to print those two notifications. Each method returns an HRESULT as an int through
 * PreserveSig.
 */
using System;
using System.Runtime.InteropServices;
namespace ZenveLin.Interop
{
    /// <summary>
    /// Given to a credential by Advise; the credential calls it to update its fields on the tile.
    /// </summary>
    [ComImport, Guid("FA6FA76B-66B7-4B11-95F1-86171118E816"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), ComVisible(true)]
    public interface ICredentialProviderCredentialEvents
    {
        /// <summary>
        /// pcpc names the credential whose field changes; the wrapper passes itself here.
        /// </summary>
        [return: MarshalAs(UnmanagedType.Error)]
        [PreserveSig]
        int SetFieldState([In, MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredential pcpc, [In] uint dwFieldID, [In] _CREDENTIAL_PROVIDER_FIELD_STATE cpfs);

        /// <summary>
        /// Method order is the slot order, so these declarations must not be reordered.
        /// </summary>
        [return: MarshalAs(UnmanagedType.Error)]
        [PreserveSig]
        int SetFieldInteractiveState([In, MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredential pcpc, [In] uint dwFieldID, [In] _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE cpfis);

        /// <summary>
        /// The wrapper sends the whole rendered policy text in one call, and the example prints it
        /// on lines of its own.
        /// </summary>
        [return: MarshalAs(UnmanagedType.Error)]
        [PreserveSig]
        int SetFieldString([In, MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredential pcpc, [In] uint dwFieldID, [In, MarshalAs(UnmanagedType.LPWStr)] string psz);

        [return: MarshalAs(UnmanagedType.Error)]
        [PreserveSig]
        int SetFieldCheckbox([In, MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredential pcpc, [In] uint dwFieldID, [In] int bChecked, [In, MarshalAs(UnmanagedType.LPWStr)] string pszLabel);

        [return: MarshalAs(UnmanagedType.Error)]
        [PreserveSig]
        int SetFieldBitmap([In, MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredential pcpc, [In] uint dwFieldID, [In] IntPtr hbmp);

        [return: MarshalAs(UnmanagedType.Error)]
        [PreserveSig]
        int SetFieldComboBoxSelectedItem([In, MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredential pcpc, [In] uint dwFieldID, [In] uint dwSelectedItem);

        [return: MarshalAs(UnmanagedType.Error)]
        [PreserveSig]
        int DeleteFieldComboBoxItem([In, MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredential pcpc, [In] uint dwFieldID, [In] uint dwItem);

        [return: MarshalAs(UnmanagedType.Error)]
        [PreserveSig]
        int AppendFieldComboBoxItem([In, MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredential pcpc, [In] uint dwFieldID, [In, MarshalAs(UnmanagedType.LPWStr)] string pszItem);

        /// <summary>
        /// dwAdjacentTo is the id of the field the submit button is placed next to.
        /// </summary>
        [return: MarshalAs(UnmanagedType.Error)]
        [PreserveSig]
        int SetFieldSubmitButton([In, MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredential pcpc, [In] uint dwFieldID, [In] uint dwAdjacentTo);

        /// <summary>
        /// phwndOwner points at the HWND that receives the owner window.
        /// </summary>
        [return: MarshalAs(UnmanagedType.Error)]
        [PreserveSig]
        int OnCreatingWindow([In] IntPtr phwndOwner);
    }
}
