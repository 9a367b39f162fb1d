/*
 * Locates the credential provider to wrap, and creates either that provider or the system password
 * provider.
 */
using ZenveLin.Interop;
using System;
using System.Runtime.InteropServices;

namespace ZenveLin.Abstract
{
    [ComVisible(false)]
    public interface IWrappedCredentialProviderFactory
    {
        Guid? GetWrappedProviderGuid();

        ICredentialProvider CreateSystemProvider();
        ICredentialProvider CreateWrappedProvider(Guid providerGuid);
    }
}
