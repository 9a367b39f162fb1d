using System;
using System.Runtime.InteropServices;

namespace ZenveLin.Interop
{
    [ComVisible(false)]
    public static class ComConstants
    {
        public const int S_OK = 0;
        public const int E_NOTIMPL = unchecked((int)0x80004001);

        /// <summary>
        /// The CLSID of CredentialProvider, under which LogonUI knows this provider.
        /// </summary>
        public static readonly Guid GarsaviaCredentialProviderClsid = new Guid("C6522CF0-8F6E-4E5A-BC65-9D3B7E8390C2");

        /// <summary>
        /// Windows' built-in password credential provider.
        /// </summary>
        public static readonly Guid SystemPasswordCredentialProviderClsid = new Guid("60b78e88-ead8-445c-9cfd-0b87f74ea6cd");
    }
}
