/*
 * The disposable managed counterpart of the COM filter interface, which takes the provider GUIDs
 * and allow flags as arrays instead of raw pointers.
 */
using ZenveLin.Interop;
using System;
using System.Runtime.InteropServices;

namespace ZenveLin.Abstract
{
    [ComVisible(false)]
    public interface IGarsaviaCredentialProviderFilter : IDisposable
    {
        /// <summary>
        /// Returns a bool rather than an HRESULT, and allowed is indexed in step with
        /// providerClassIds.
        /// </summary>
        bool Filter(_CREDENTIAL_PROVIDER_USAGE_SCENARIO cpus, uint flags, uint providerCount, Guid[] providerClassIds, bool[] allowed);
        int UpdateRemoteCredential(
            ref _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcsIn,
            out _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcsOut);
    }
}
