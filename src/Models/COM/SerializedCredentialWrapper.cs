/*
 * Holds a serialized credential with its signature, size and original provider GUID, laid out
 * sequentially for native interop.
 */
using System;
using System.Runtime.InteropServices;

namespace ZenveLin.Models.COM
{
    [StructLayout(LayoutKind.Sequential)]
    public struct SerializedCredentialWrapper
    {
        public int Signature;
        public int Size;
        public Guid OriginalCredentialProviderGuid;
        public int SerializedCredentialLength;
        public IntPtr SerializedCredential;
    }
}
