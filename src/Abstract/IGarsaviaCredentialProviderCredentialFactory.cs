/*
 * A factory contract that wraps another provider's ICredentialProviderCredential2 in a credential
 * of this program's own wrapping type.
 */
using ZenveLin.Interop;
using System.Runtime.InteropServices;

namespace ZenveLin.Abstract
{
    [ComVisible(false)]
    public interface IGarsaviaCredentialProviderCredentialFactory
    {
        IGarsaviaCredentialProviderCredential Create(ICredentialProviderCredential2 innerCredential);
    }
}
