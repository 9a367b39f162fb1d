/*
 * Declares a factory that yields an ICredentialProvider instance for the system password provider.
 */
using ZenveLin.Interop;

namespace ZenveLin.Abstract
{
    public interface ISystemPasswordCredentialProviderFactory
    {
        ICredentialProvider Create();
    }
}
