// Stand-in for the maker's native helpers: the GUID layout, the netapi32 password change call
// and the Authenticode check (WinVerifyTrust).
using System;
using System.Runtime.InteropServices;

namespace GarsaviaSharedCode.PInvoke
{
    /// <summary>
    /// The native GUID layout, 16 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct GuidStruct
    {
        public uint Data1;
        public ushort Data2;
        public ushort Data3;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] Data4;

        public Guid ToGuid() => new Guid(Data1, Data2, Data3, Data4[0], Data4[1], Data4[2], Data4[3], Data4[4], Data4[5], Data4[6], Data4[7]);
    }
}

namespace GarsaviaSharedCode.PInvoke.NetApi32
{
    public static class NetApi32Externals
    {
        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        public static extern uint NetUserChangePassword(string domainname, string username, string oldpassword, string newpassword);
    }
}

namespace GarsaviaSharedCode.InternalLibraries.DigitalSignatures
{
    /// <summary>
    /// Stand-in for WinVerifyTrust: this machine has no Authenticode trust provider, so no file
    /// is ever verified.
    /// </summary>
    public static class Authenticode
    {
        private const uint TRUST_E_PROVIDER_UNKNOWN = 0x800B0001;

        public class CheckSignatureResult
        {
            public bool Success { get; set; }
            public string ErrorMessage { get; set; }
            public uint Result { get; set; }
        }

        public static CheckSignatureResult CheckSignature(string file)
        {
            return new CheckSignatureResult
            {
                Success = false,
                Result = TRUST_E_PROVIDER_UNKNOWN,
                ErrorMessage = $"No Authenticode trust provider can verify {file}"
            };
        }
    }
}
