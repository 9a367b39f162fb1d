/*
 * Declares the contract for turning a user name and password into a serialized credential blob,
 * either the general form or the workstation-unlock form.
 */
using ZenveLin.Interop;

namespace ZenveLin.Abstract
{
    public interface ICredentialPackager
    {
        _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION PackageCredentials(int flags, string username, string password);
        _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION PackageCredentialsForUnlock(string username, string password);
    }
}
