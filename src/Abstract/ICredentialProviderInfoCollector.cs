/*
 * Declares the lookup that lists registered credential providers and marks each one against an
 * allow list supplied by the caller.
 */
using System;
using System.Collections.Generic;
using ZenveLin.Models;

namespace ZenveLin.Abstract
{
    public interface ICredentialProviderInfoCollector
    {
        IReadOnlyList<CredentialProviderInfo> FindRegisteredCredentialProviders(uint providerCount, Guid[] providerClassIds, bool[] allowed);
    }
}
