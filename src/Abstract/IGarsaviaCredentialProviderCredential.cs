/*
 * Extends the Windows credential interfaces with what a wrapping credential needs: the wrapped
 * provider's GUID, the usage scenario, the fields found keyed by field ID, and an event raised
 * when the policy text changes.
 */
using ZenveLin.Interop;
using ZenveLin.Models;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace ZenveLin.Abstract
{
    [ComVisible(false)]
    public interface IGarsaviaCredentialProviderCredential : ICredentialProviderCredential2, ICredentialProviderCredentialWithFieldOptions
    {
        event EventHandler PoliciesTextUpdated;
        Guid InnerProviderGuid { get; set; }
        _CREDENTIAL_PROVIDER_USAGE_SCENARIO Scenario { get; set; }
        IDictionary<uint, FieldInfoData> FieldsFound { get; set; }
    }
}
