// Stand-in for Windows' built-in password credential provider (CLSID
// 60b78e88-ead8-445c-9cfd-0b87f74ea6cd) with its one "other user" tile. It declares its own
// copies of the credential provider COM interfaces (same IIDs and vtable order) with IntPtr for
// strings, interface pointers and out values, because Mono cannot expose the declarations in src
// to native callers. Strings and descriptors it hands out are allocated with CoTaskMem.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace Windows
{
    [ComImport, Guid("D27C3481-5A1C-45B2-8AAA-C20EBBE8229E"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICredentialProviderCopy
    {
        [PreserveSig] int SetUsageScenario(int cpus, uint dwFlags);
        [PreserveSig] int SetSerialization(IntPtr pcpcs);
        [PreserveSig] int Advise(IntPtr pcpe, ulong upAdviseContext);
        [PreserveSig] int UnAdvise();
        [PreserveSig] int GetFieldDescriptorCount(IntPtr pdwCount);
        [PreserveSig] int GetFieldDescriptorAt(uint dwIndex, IntPtr ppcpfd);
        [PreserveSig] int GetCredentialCount(IntPtr pdwCount, IntPtr pdwDefault, IntPtr pbAutoLogonWithDefault);
        [PreserveSig] int GetCredentialAt(uint dwIndex, IntPtr ppcpc);
    }

    [ComImport, Guid("095C1484-1C0C-4388-9C6D-500E61BF84BD"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICredentialProviderSetUserArrayCopy
    {
        [PreserveSig] int SetUserArray(IntPtr users);
    }

    [ComImport, Guid("63913A93-40C1-481A-818D-4072FF8C70CC"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICredentialProviderCredentialCopy
    {
        [PreserveSig] int Advise(IntPtr pcpce);
        [PreserveSig] int UnAdvise();
        [PreserveSig] int SetSelected(IntPtr pbAutoLogon);
        [PreserveSig] int SetDeselected();
        [PreserveSig] int GetFieldState(uint dwFieldID, IntPtr pcpfs, IntPtr pcpfis);
        [PreserveSig] int GetStringValue(uint dwFieldID, IntPtr ppsz);
        [PreserveSig] int GetBitmapValue(uint dwFieldID, IntPtr phbmp);
        [PreserveSig] int GetCheckboxValue(uint dwFieldID, IntPtr pbChecked, IntPtr ppszLabel);
        [PreserveSig] int GetSubmitButtonValue(uint dwFieldID, IntPtr pdwAdjacentTo);
        [PreserveSig] int GetComboBoxValueCount(uint dwFieldID, IntPtr pcItems, IntPtr pdwSelectedItem);
        [PreserveSig] int GetComboBoxValueAt(uint dwFieldID, uint dwItem, IntPtr ppszItem);
        [PreserveSig] int SetStringValue(uint dwFieldID, IntPtr psz);
        [PreserveSig] int SetCheckboxValue(uint dwFieldID, int bChecked);
        [PreserveSig] int SetComboBoxSelectedValue(uint dwFieldID, uint dwSelectedItem);
        [PreserveSig] int CommandLinkClicked(uint dwFieldID);
        [PreserveSig] int GetSerialization(IntPtr pcpgsr, IntPtr pcpcs, IntPtr ppszOptionalStatusText, IntPtr pcpsiOptionalStatusIcon);
        [PreserveSig] int ReportResult(int ntsStatus, int ntsSubstatus, IntPtr ppszOptionalStatusText, IntPtr pcpsiOptionalStatusIcon);
    }

    /// <summary>
    /// Redeclares the base's methods in order before its own, as the runtime needs.
    /// </summary>
    [ComImport, Guid("FD672C54-40EA-4D6E-9B49-CFB1A7507BD7"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICredentialProviderCredential2Copy : ICredentialProviderCredentialCopy
    {
        [PreserveSig] new int Advise(IntPtr pcpce);
        [PreserveSig] new int UnAdvise();
        [PreserveSig] new int SetSelected(IntPtr pbAutoLogon);
        [PreserveSig] new int SetDeselected();
        [PreserveSig] new int GetFieldState(uint dwFieldID, IntPtr pcpfs, IntPtr pcpfis);
        [PreserveSig] new int GetStringValue(uint dwFieldID, IntPtr ppsz);
        [PreserveSig] new int GetBitmapValue(uint dwFieldID, IntPtr phbmp);
        [PreserveSig] new int GetCheckboxValue(uint dwFieldID, IntPtr pbChecked, IntPtr ppszLabel);
        [PreserveSig] new int GetSubmitButtonValue(uint dwFieldID, IntPtr pdwAdjacentTo);
        [PreserveSig] new int GetComboBoxValueCount(uint dwFieldID, IntPtr pcItems, IntPtr pdwSelectedItem);
        [PreserveSig] new int GetComboBoxValueAt(uint dwFieldID, uint dwItem, IntPtr ppszItem);
        [PreserveSig] new int SetStringValue(uint dwFieldID, IntPtr psz);
        [PreserveSig] new int SetCheckboxValue(uint dwFieldID, int bChecked);
        [PreserveSig] new int SetComboBoxSelectedValue(uint dwFieldID, uint dwSelectedItem);
        [PreserveSig] new int CommandLinkClicked(uint dwFieldID);
        [PreserveSig] new int GetSerialization(IntPtr pcpgsr, IntPtr pcpcs, IntPtr ppszOptionalStatusText, IntPtr pcpsiOptionalStatusIcon);
        [PreserveSig] new int ReportResult(int ntsStatus, int ntsSubstatus, IntPtr ppszOptionalStatusText, IntPtr pcpsiOptionalStatusIcon);
        [PreserveSig] int GetUserSid(IntPtr sid);
    }

    [ComImport, Guid("DBC6FB30-C843-49E3-A645-573E6F39446A"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICredentialProviderCredentialWithFieldOptionsCopy
    {
        [PreserveSig] int GetFieldOptions(uint dwFieldID, IntPtr pcpcfo);
    }

    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public class PasswordProvider : ICredentialProviderCopy, ICredentialProviderSetUserArrayCopy
    {
        public static readonly Guid Clsid = new Guid("60b78e88-ead8-445c-9cfd-0b87f74ea6cd");

        public const int S_OK = 0;
        public const int S_FALSE = 1;
        public const int E_INVALIDARG = unchecked((int)0x80070057);
        public const int E_NOTIMPL = unchecked((int)0x80004001);

        // Usage scenarios, field types and the status icon, as the SDK numbers them.
        public const int CPUS_LOGON = 1, CPUS_UNLOCK_WORKSTATION = 2, CPUS_CHANGE_PASSWORD = 3, CPUS_CREDUI = 4;
        private const int CPFT_LARGE_TEXT = 1, CPFT_SMALL_TEXT = 2, CPFT_EDIT_TEXT = 4, CPFT_PASSWORD_TEXT = 5, CPFT_TILE_IMAGE = 6, CPFT_SUBMIT_BUTTON = 9;

        /// <summary>
        /// The authentication package that Lsa answers for.
        /// </summary>
        public const uint AuthenticationPackage = 2;

        /// <summary>
        /// Field ids as in src/FieldIds.cs: id, type, label, field type GUID.
        /// </summary>
        internal static readonly (uint Id, int Type, string Label, Guid Guid)[] Fields =
        {
            (0, CPFT_TILE_IMAGE, "Image", new Guid("2d837775-f6cd-464e-a745-482fd0b47493")),
            (1, CPFT_EDIT_TEXT, "User name", new Guid("da15bbe8-954d-4fd3-b0f4-1fb5b90b174b")),
            (2, CPFT_PASSWORD_TEXT, "Password", new Guid("60624cfa-a477-47b1-8a8e-3a4a19981827")),
            (3, CPFT_PASSWORD_TEXT, "New password", Guid.Empty),
            (4, CPFT_PASSWORD_TEXT, "Confirm password", Guid.Empty),
            (5, CPFT_SUBMIT_BUTTON, "Submit", Guid.Empty),
            (6, CPFT_LARGE_TEXT, "Password", new Guid("286BBFF3-BAD4-438F-B007-79B7267C3D48")),
            (7, CPFT_SMALL_TEXT, "Message", Guid.Empty),
            (8, CPFT_SMALL_TEXT, "Logon domain", Guid.Empty),
        };

        private PasswordCredential credential;
        private IntPtr events;
        private IntPtr userArray;

        /// <summary>
        /// Makes the provider creatable through COM activation; also loads the ole32 stand-in.
        /// </summary>
        public static void Register() => ComServer.Register(Clsid, () => new PasswordProvider());

        public int SetUsageScenario(int cpus, uint dwFlags)
        {
            switch (cpus)
            {
                case CPUS_LOGON:
                case CPUS_UNLOCK_WORKSTATION:
                case CPUS_CHANGE_PASSWORD:
                case CPUS_CREDUI:
                    credential = new PasswordCredential(cpus);
                    return S_OK;
                default:
                    return E_NOTIMPL;
            }
        }

        /// <summary>
        /// An incoming serialization is refused here, while Windows' password provider accepts one.
        /// </summary>
        public int SetSerialization(IntPtr pcpcs) => E_NOTIMPL;

        public int Advise(IntPtr pcpe, ulong upAdviseContext) => Keep(ref events, pcpe);

        public int UnAdvise() => Keep(ref events, IntPtr.Zero);

        public int GetFieldDescriptorCount(IntPtr pdwCount)
        {
            Marshal.WriteInt32(pdwCount, Fields.Length);
            return S_OK;
        }

        public int GetFieldDescriptorAt(uint dwIndex, IntPtr ppcpfd)
        {
            if (dwIndex >= Fields.Length || ppcpfd == IntPtr.Zero)
            {
                return E_INVALIDARG;
            }

            // CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR: DWORD, enum, LPWSTR, GUID.
            var field = Fields[dwIndex];
            var descriptor = Marshal.AllocCoTaskMem(16 + 16);
            Marshal.WriteInt32(descriptor, 0, (int)field.Id);
            Marshal.WriteInt32(descriptor, 4, field.Type);
            Marshal.WriteIntPtr(descriptor, 8, Marshal.StringToCoTaskMemUni(field.Label));
            Marshal.Copy(field.Guid.ToByteArray(), 0, IntPtr.Add(descriptor, 16), 16);
            Marshal.WriteIntPtr(ppcpfd, descriptor);
            return S_OK;
        }

        /// <summary>
        /// One credential, no default (CREDENTIAL_PROVIDER_NO_DEFAULT), no automatic logon.
        /// </summary>
        public int GetCredentialCount(IntPtr pdwCount, IntPtr pdwDefault, IntPtr pbAutoLogonWithDefault)
        {
            // Only the single "other user" tile is offered, while Windows' provider also gives one
            // credential for each user in the array passed to SetUserArray.
            Marshal.WriteInt32(pdwCount, credential == null ? 0 : 1);
            Marshal.WriteInt32(pdwDefault, -1);
            Marshal.WriteInt32(pbAutoLogonWithDefault, 0);
            return S_OK;
        }

        public int GetCredentialAt(uint dwIndex, IntPtr ppcpc)
        {
            if (dwIndex != 0 || credential == null)
            {
                return E_INVALIDARG;
            }

            Marshal.WriteIntPtr(ppcpc, ComServer.Wrap(Marshal.GetComInterfaceForObject(credential, typeof(ICredentialProviderCredentialCopy))));
            return S_OK;
        }

        /// <summary>
        /// The array is only kept for UserArray and no credential is built from it, unlike Windows'
        /// provider, which shows a tile for each user in it.
        /// </summary>
        public int SetUserArray(IntPtr users) => Keep(ref userArray, users);

        /// <summary>
        /// The user array LogonUI handed over, or zero.
        /// </summary>
        public IntPtr UserArray => userArray;

        /// <summary>
        /// Keeps a reference to pointer (zero: none) in slot, releasing the one kept before.
        /// </summary>
        internal static int Keep(ref IntPtr slot, IntPtr pointer)
        {
            if (slot != IntPtr.Zero)
            {
                Marshal.Release(slot);
            }

            slot = pointer;
            if (slot != IntPtr.Zero)
            {
                Marshal.AddRef(slot);
            }

            return S_OK;
        }
    }

    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public class PasswordCredential : ICredentialProviderCredential2Copy, ICredentialProviderCredentialWithFieldOptionsCopy
    {
        private const int CPFS_HIDDEN = 0, CPFS_DISPLAY_IN_SELECTED_TILE = 1, CPFS_DISPLAY_IN_BOTH = 3;
        private const int CPGSR_NO_CREDENTIAL_NOT_FINISHED = 0, CPGSR_RETURN_CREDENTIAL_FINISHED = 2;
        private const int CPSI_NONE = 0, CPSI_ERROR = 1, CPSI_SUCCESS = 3;
        private const int CPCFO_NONE = 0, CPCFO_ENABLE_PASSWORD_REVEAL = 1;

        private readonly int scenario;
        private readonly Dictionary<uint, string> values = new Dictionary<uint, string>();
        private IntPtr events;

        public PasswordCredential(int scenario)
        {
            this.scenario = scenario;
            values[6] = "Password";
            var domain = ActiveDirectory.FindDomain(ActiveDirectory.Load(), null);
            values[8] = "Sign in to: " + domain?.NetBiosName;
        }

        private bool ChangingPassword => scenario == PasswordProvider.CPUS_CHANGE_PASSWORD;

        public int Advise(IntPtr pcpce) => PasswordProvider.Keep(ref events, pcpce);

        public int UnAdvise() => PasswordProvider.Keep(ref events, IntPtr.Zero);

        public int SetSelected(IntPtr pbAutoLogon)
        {
            Marshal.WriteInt32(pbAutoLogon, 0);
            return PasswordProvider.S_OK;
        }

        public int SetDeselected() => PasswordProvider.S_OK;

        /// <summary>
        /// Logon and unlock show image, user name, password, submit, label and domain; a password
        /// change shows fields 0 to 6.
        /// </summary>
        public int GetFieldState(uint dwFieldID, IntPtr pcpfs, IntPtr pcpfis)
        {
            if (dwFieldID >= PasswordProvider.Fields.Length)
            {
                return PasswordProvider.E_INVALIDARG;
            }

            var shown = ChangingPassword ? dwFieldID <= 6 : dwFieldID != 3 && dwFieldID != 4 && dwFieldID != 7;
            var state = !shown ? CPFS_HIDDEN : dwFieldID == 0 || dwFieldID == 6 ? CPFS_DISPLAY_IN_BOTH : CPFS_DISPLAY_IN_SELECTED_TILE;
            Marshal.WriteInt32(pcpfs, state);
            Marshal.WriteInt32(pcpfis, 0);
            return PasswordProvider.S_OK;
        }

        public int GetStringValue(uint dwFieldID, IntPtr ppsz)
        {
            if (dwFieldID >= PasswordProvider.Fields.Length)
            {
                return PasswordProvider.E_INVALIDARG;
            }

            Marshal.WriteIntPtr(ppsz, Marshal.StringToCoTaskMemUni(Value(dwFieldID)));
            return PasswordProvider.S_OK;
        }

        /// <summary>
        /// This machine has no bitmaps.
        /// </summary>
        public int GetBitmapValue(uint dwFieldID, IntPtr phbmp) => PasswordProvider.E_NOTIMPL;

        public int GetCheckboxValue(uint dwFieldID, IntPtr pbChecked, IntPtr ppszLabel) => PasswordProvider.E_NOTIMPL;

        public int GetSubmitButtonValue(uint dwFieldID, IntPtr pdwAdjacentTo)
        {
            if (dwFieldID != 5)
            {
                return PasswordProvider.E_INVALIDARG;
            }

            Marshal.WriteInt32(pdwAdjacentTo, ChangingPassword ? 4 : 2);
            return PasswordProvider.S_OK;
        }

        public int GetComboBoxValueCount(uint dwFieldID, IntPtr pcItems, IntPtr pdwSelectedItem) => PasswordProvider.E_NOTIMPL;

        public int GetComboBoxValueAt(uint dwFieldID, uint dwItem, IntPtr ppszItem) => PasswordProvider.E_NOTIMPL;

        public int SetStringValue(uint dwFieldID, IntPtr psz)
        {
            if (dwFieldID >= PasswordProvider.Fields.Length)
            {
                return PasswordProvider.E_INVALIDARG;
            }

            values[dwFieldID] = Marshal.PtrToStringUni(psz) ?? string.Empty;
            return PasswordProvider.S_OK;
        }

        public int SetCheckboxValue(uint dwFieldID, int bChecked) => PasswordProvider.E_NOTIMPL;

        public int SetComboBoxSelectedValue(uint dwFieldID, uint dwSelectedItem) => PasswordProvider.E_NOTIMPL;

        public int CommandLinkClicked(uint dwFieldID) => PasswordProvider.E_NOTIMPL;

        /// <summary>
        /// The serialization is this stand-in's own: scenario, user name, password and new
        /// password as UTF-16 strings, each ended by a NUL; Lsa reads it.
        /// </summary>
        public int GetSerialization(IntPtr pcpgsr, IntPtr pcpcs, IntPtr ppszOptionalStatusText, IntPtr pcpsiOptionalStatusIcon)
        {
            Marshal.WriteIntPtr(ppszOptionalStatusText, IntPtr.Zero);
            Marshal.WriteInt32(pcpsiOptionalStatusIcon, CPSI_NONE);

            if (ChangingPassword && Value(3) != Value(4))
            {
                Marshal.WriteInt32(pcpgsr, CPGSR_NO_CREDENTIAL_NOT_FINISHED);
                Marshal.WriteIntPtr(ppszOptionalStatusText, Marshal.StringToCoTaskMemUni("The passwords you typed do not match."));
                Marshal.WriteInt32(pcpsiOptionalStatusIcon, CPSI_ERROR);
                return PasswordProvider.S_OK;
            }

            // Windows' provider packs logon and unlock credentials as a
            // KERB_INTERACTIVE_UNLOCK_LOGON instead, with its strings given as offsets into the
            // buffer.
            var bytes = Encoding.Unicode.GetBytes($"{scenario}\0{Value(1)}\0{Value(2)}\0{(ChangingPassword ? Value(3) : string.Empty)}\0");
            var buffer = Marshal.AllocCoTaskMem(bytes.Length);
            Marshal.Copy(bytes, 0, buffer, bytes.Length);

            // CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION: ULONG, GUID, ULONG, pointer.
            Marshal.WriteInt32(pcpcs, 0, (int)PasswordProvider.AuthenticationPackage);
            Marshal.Copy(PasswordProvider.Clsid.ToByteArray(), 0, IntPtr.Add(pcpcs, 4), 16);
            Marshal.WriteInt32(pcpcs, 20, bytes.Length);
            Marshal.WriteIntPtr(pcpcs, 24, buffer);
            Marshal.WriteInt32(pcpgsr, CPGSR_RETURN_CREDENTIAL_FINISHED);
            return PasswordProvider.S_OK;
        }

        /// <summary>
        /// Windows' wording for the outcomes it explains; nothing for other successes.
        /// </summary>
        public int ReportResult(int ntsStatus, int ntsSubstatus, IntPtr ppszOptionalStatusText, IntPtr pcpsiOptionalStatusIcon)
        {
            string text = null;
            var icon = CPSI_ERROR;
            switch ((uint)ntsStatus)
            {
                case 0:
                    text = ChangingPassword ? "Your password has been changed." : null;
                    icon = ChangingPassword ? CPSI_SUCCESS : CPSI_NONE;
                    break;
                case 0xC000006D: // STATUS_LOGON_FAILURE
                    text = "The user name or password is incorrect.";
                    break;
                case 0xC000006C: // STATUS_PASSWORD_RESTRICTION
                    text = "Unable to update the password. The value provided for the new password does not meet the length, complexity, or history requirements of the domain.";
                    break;
                case 0xC0000224: // STATUS_PASSWORD_MUST_CHANGE
                    text = "The user's password must be changed before signing in.";
                    break;
                case 0xC000006E: // STATUS_ACCOUNT_RESTRICTION
                    text = "Account restrictions are preventing this user from signing in.";
                    break;
                default:
                    icon = CPSI_NONE;
                    break;
            }

            Marshal.WriteIntPtr(ppszOptionalStatusText, text == null ? IntPtr.Zero : Marshal.StringToCoTaskMemUni(text));
            Marshal.WriteInt32(pcpsiOptionalStatusIcon, icon);
            return PasswordProvider.S_OK;
        }

        /// <summary>
        /// The "other user" tile has no user yet: S_FALSE and no SID.
        /// </summary>
        public int GetUserSid(IntPtr sid)
        {
            Marshal.WriteIntPtr(sid, IntPtr.Zero);
            return PasswordProvider.S_FALSE;
        }

        /// <summary>
        /// Password reveal on the password fields 2 to 4.
        /// </summary>
        public int GetFieldOptions(uint dwFieldID, IntPtr pcpcfo)
        {
            Marshal.WriteInt32(pcpcfo, dwFieldID >= 2 && dwFieldID <= 4 ? CPCFO_ENABLE_PASSWORD_REVEAL : CPCFO_NONE);
            return PasswordProvider.S_OK;
        }

        private string Value(uint fieldId) => values.TryGetValue(fieldId, out var value) ? value : string.Empty;
    }
}
