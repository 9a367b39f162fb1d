/*
 * Holds the Garsavia provider's enabled state, its allowed credential provider GUIDs and optional
 * alternate and override provider GUIDs.
 */
using System;
using System.Linq;

namespace ZenveLin.Models
{
    public class GarsaviaProviderState
    {
        public bool GarsaviaProviderEnabled { get; set; }
        public Guid[] WhitelistedCredentialProviderGuids { get; set; } = new Guid[0];

        public Guid[] OverrideWhitelistedCredentialProviderGuids { get; set; } = new Guid[0];

        /// <summary>
        /// A non-empty override list wins entirely; when the override list is empty, the base
        /// whitelist is used. Both lists start as empty arrays.
        /// </summary>
        public Guid[] EffectiveCredentialProviderWhitelist =>
            OverrideWhitelistedCredentialProviderGuids.Any() ?
                OverrideWhitelistedCredentialProviderGuids :
                WhitelistedCredentialProviderGuids;

        public Guid? AlternateCredentialProviderGuid { get; set; }
        public Guid? OverrideCredentialProviderGuid { get; set; }
    }
}
