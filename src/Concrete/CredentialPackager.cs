using System;
using System.Runtime.InteropServices;
using System.Text;
using ZenveLin.Abstract;
using ZenveLin.Interop;
using ZenveLin.PInvoke;
using GarsaviaSharedCode.Abstract;

namespace ZenveLin.Concrete
{
    public class CredentialPackager : ICredentialPackager
    {
        /// <summary>
        /// Win32 error 122 is the signal that a size query worked; both packing paths compare
        /// Marshal.GetLastWin32Error against it.
        /// </summary>
        private const int ERROR_INSUFFICIENT_BUFFER = 122;
        /// <summary>
        /// Zero is the NTSTATUS success value; the LSA calls in RetrieveNegotiateAuthPackage return
        /// NTSTATUS.
        /// </summary>
        private const uint STATUS_SUCCESS = 0;

        private readonly ILoggerService loggerService;

        public CredentialPackager(ILoggerService loggerService)
        {
            this.loggerService = loggerService;
        }

        public _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION PackageCredentials(int flags, string username, string password)
        {
            loggerService.Trace($"Enter {GetType().Name}.PackageCredentials");
            var cpcs = new _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION();
            int outCredSize = 0;

            // The zero-byte allocation is deliberate, so the first pack call can only report the
            // size it needs.
            IntPtr inCredBuffer = Marshal.AllocCoTaskMem(outCredSize);

            // The initial buffer size is zero, so the first call reports the required size in outCredSize.
            var packSuccess = CredUIExternals.CredPackAuthenticationBuffer(flags, username, password, inCredBuffer, ref outCredSize);
            // Only the "too small" failure goes on to a second attempt; any other outcome of the
            // first call falls through to the free and throw at the end.
            if (!packSuccess && Marshal.GetLastWin32Error() == ERROR_INSUFFICIENT_BUFFER)
            {
                // Now outCredSize should contain the minimum buffer size required by the API.
                // Reallocate the buffer and pack again.
                Marshal.FreeCoTaskMem(inCredBuffer);
                inCredBuffer = Marshal.AllocCoTaskMem(outCredSize);

                // the input buffer is ready now. Call the Win32 API again.
                packSuccess = CredUIExternals.CredPackAuthenticationBuffer(flags, username, password, inCredBuffer, ref outCredSize);
                if (packSuccess)
                {
                    uint authPackage;
                    // The Negotiate package id becomes ulAuthenticationPackage, so LSA routes the
                    // blob to that package.
                    var result = RetrieveNegotiateAuthPackage(out authPackage);
                    if (result == STATUS_SUCCESS)
                    {
                        // Copy the credentials.
                        cpcs.ulAuthenticationPackage = authPackage;
                        // The buffer is not freed on this path: ownership passes to the caller
                        // along with the returned structure.
                        cpcs.rgbSerialization = inCredBuffer;
                        cpcs.cbSerialization = (uint)outCredSize;
                        cpcs.clsidCredentialProvider = ComConstants.GarsaviaCredentialProviderClsid;
                        return cpcs;
                    }
                }
            }
            // Every failure lands here: a failed second pack, a non-zero LSA status, or a first
            // call that did not report ERROR_INSUFFICIENT_BUFFER.
            Marshal.FreeCoTaskMem(inCredBuffer);
            throw new Exception("Failed to pack user credentials for LSA.");
        }

        /// <summary>
        /// Unlike PackageCredentials, this method builds the blob by hand: structure first, then
        /// domain, user name and password bytes packed right after it in one allocation.
        /// </summary>
        public _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION PackageCredentialsForUnlock(string username, string password)
        {
            loggerService.Trace($"Enter {GetType().Name}.PackageCredentialsForUnlock");
            var cpcs = new _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION();

            // crack the qualified username to get the domain name
            string domainName, unqualifiedUsername;
            if (CrackFqun(username, out domainName, out unqualifiedUsername))
            {
                // alloc Kerberos structure
                var kiul = new KERB_INTERACTIVE_UNLOCK_LOGON();
                kiul.Logon = new KERB_INTERACTIVE_LOGON();
                kiul.Logon.LogonDomainName = new UNICODE_STRING();
                kiul.Logon.UserName = new UNICODE_STRING();
                kiul.Logon.Password = new UNICODE_STRING();
                kiul.LogonId = new LUID();

                // The marshaled size of the structure is also the byte offset where the first
                // string (the domain) starts in the output block.
                var kiulLen = Marshal.SizeOf(kiul);

                // Starts as the plain password, so an already-protected password is packed exactly
                // as given.
                var protectedPassword = password;

                const int CRED_UNPROTECTED = 0;

                var protectedPasswordPtr = IntPtr.Zero;
                var protectedPasswordCharSize = 0;
                int protectionType;
                // Protection is attempted only when CredIsProtected succeeds and reports the
                // unprotected type; a failed CredIsProtected call counts as "already protected".
                if (Advapi32Externals.CredIsProtected(password, out protectionType) && protectionType == CRED_UNPROTECTED)
                {
                    loggerService.Info("Password requires protecting.");

                    // query for how big the buffer needs to be
                    protectionType = 0;
                    // A first call with a null pointer and zero capacity asks for the needed
                    // character count; Length + 1 includes the terminating null.
                    if (!Advapi32Externals.CredProtect(false, password, password.Length + 1, protectedPasswordPtr, ref protectedPasswordCharSize, ref protectionType)
                        && Marshal.GetLastWin32Error() == ERROR_INSUFFICIENT_BUFFER && protectedPasswordCharSize > 0)
                    {
                        protectionType = 0;
                        // The size comes back in characters; the buffer is UTF-16.
                        protectedPasswordPtr = Marshal.AllocCoTaskMem(protectedPasswordCharSize * 2);
                        if (Advapi32Externals.CredProtect(false, password, password.Length + 1, protectedPasswordPtr, ref protectedPasswordCharSize, ref protectionType))
                        {
                            // The protected text is copied into a managed string, then the native
                            // copy is zeroed and freed at once.
                            protectedPassword = Marshal.PtrToStringUni(protectedPasswordPtr) ?? string.Empty;
                            Marshal.ZeroFreeCoTaskMemUnicode(protectedPasswordPtr);
                            // This check only picks the log message; both branches go on to pack
                            // protectedPassword.
                            if (!string.IsNullOrWhiteSpace(protectedPassword) && !string.Equals(password, protectedPassword))
                            {
                                loggerService.Info($"Password was protected for packing. Type={protectionType}");
                            }
                            else
                            {
                                loggerService.Info("Password was NOT protected for packing.");
                            }
                        }
                        else
                        {
                            Marshal.FreeCoTaskMem(protectedPasswordPtr);
                            throw new Exception("Failed to protect password for packing (1).");
                        }
                    }
                    else
                    {
                        throw new Exception("Failed to protect password for packing (2).");
                    }
                }
                else
                {
                    loggerService.Info("Password is already protected.");
                }

                // populate Kerb Interactive Unlock Login with username and password
                kiul.LogonId.LowPart = 0;
                kiul.LogonId.HighPart = 0;
                kiul.Logon.MessageType = 7 /* KerbWorkstationUnlockLogon */;

                // point domain, username, password buffers in returned structure to suitable offsets within same buffer as returned structure
                kiul.Logon.LogonDomainName.Length = (ushort)(domainName.Length * 2);
                kiul.Logon.LogonDomainName.MaximumLength = (ushort)(kiul.Logon.LogonDomainName.Length + 2);
                // Buffer holds a byte offset from the start of the block, not an address; the copy
                // loops below use the same values as offsets.
                kiul.Logon.LogonDomainName.Buffer = new IntPtr(kiulLen);

                kiul.Logon.UserName.Length = (ushort)(unqualifiedUsername.Length * 2);
                kiul.Logon.UserName.MaximumLength = (ushort)(kiul.Logon.UserName.Length + 2);
                kiul.Logon.UserName.Buffer = IntPtr.Add(kiul.Logon.LogonDomainName.Buffer, kiul.Logon.LogonDomainName.MaximumLength);

                kiul.Logon.Password.Length = (ushort)(protectedPassword.Length * 2);
                kiul.Logon.Password.MaximumLength = (ushort)(kiul.Logon.Password.Length + 2);
                kiul.Logon.Password.Buffer = IntPtr.Add(kiul.Logon.UserName.Buffer, kiul.Logon.UserName.MaximumLength);

                // calc total size of return buffer (alloc structure + three string lengths in bytes + null terminators for each string)
                var outCredSize = kiulLen + kiul.Logon.LogonDomainName.MaximumLength + kiul.Logon.UserName.MaximumLength + kiul.Logon.Password.MaximumLength;

                // alloc return buffer
                var inCredBuffer = Marshal.AllocCoTaskMem(outCredSize);

                // build kerberos structure at start of return buffer
                Marshal.StructureToPtr(kiul, inCredBuffer, false);

                // Encoding.Unicode yields UTF-16LE, so the byte count equals the Length set above,
                // and each byte lands at its string's offset plus i.
                var domainBytesUni = Encoding.Unicode.GetBytes(domainName);
                for (var i = 0; i < domainBytesUni.Length; i++)
                {
                    Marshal.WriteByte(inCredBuffer, (int)kiul.Logon.LogonDomainName.Buffer + i, domainBytesUni[i]);
                }

                var usernameBytesUni = Encoding.Unicode.GetBytes(unqualifiedUsername);
                for (var i = 0; i < usernameBytesUni.Length; i++)
                {
                    Marshal.WriteByte(inCredBuffer, (int)kiul.Logon.UserName.Buffer + i, usernameBytesUni[i]);
                }
                var passwordBytesUni = Encoding.Unicode.GetBytes(protectedPassword);
                for (var i = 0; i < passwordBytesUni.Length; i++)
                {
                    Marshal.WriteByte(inCredBuffer, (int)kiul.Logon.Password.Buffer + i, passwordBytesUni[i]);
                }

                uint authPackage;
                // The block is fully written before the package lookup, so a lookup failure only
                // has to free it.
                var result = RetrieveNegotiateAuthPackage(out authPackage);
                if (result == STATUS_SUCCESS)
                {
                    // Copy the credentials.
                    cpcs.ulAuthenticationPackage = authPackage;
                    cpcs.rgbSerialization = inCredBuffer;
                    cpcs.cbSerialization = (uint)outCredSize;
                    cpcs.clsidCredentialProvider = ComConstants.GarsaviaCredentialProviderClsid;
                    return cpcs;
                }

                // Freed only on LSA failure; on success the caller owns it.
                Marshal.FreeCoTaskMem(inCredBuffer);
            }
            throw new Exception("Failed to pack user credentials for unlock by LSA.");
        }

        /// <summary>
        /// Opens an untrusted LSA connection, looks up the id of the "Negotiate" package and closes
        /// the handle. It returns the raw NTSTATUS, and authPackage is 0 when the connection fails.
        /// </summary>
        private int RetrieveNegotiateAuthPackage(out uint authPackage)
        {
            IntPtr lsaHandle;
            var status = Secur32Externals.LsaConnectUntrusted(out lsaHandle);
            if (status == STATUS_SUCCESS)
            {
                // The using block frees the ANSI name buffer right after the lookup.
                using (var lsaString = new LsaStringWrapper("Negotiate"))
                {
                    status = Secur32Externals.LsaLookupAuthenticationPackage(lsaHandle, ref lsaString._string, out authPackage);
                }
                // The handle is released whether or not the lookup succeeded.
                Secur32Externals.LsaDeregisterLogonProcess(lsaHandle);
            }
            else
            {
                authPackage = 0;
            }

            return (int)status;
        }

        private bool CrackFqun(string fqun, out string domain, out string username)
        {
            if (!string.IsNullOrWhiteSpace(fqun))
            {
                var fqunParts = fqun.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
                if (fqunParts.Length == 2)
                {
                    domain = fqunParts[0];
                    username = fqunParts[1];
                    return true;
                }
            }

            domain = null;
            username = null;
            return false;
        }
    }
}
