/*
 * Builds the provider's state once from the cached client settings and a registry whitelist
 * override, then hands the same instance to every caller until Reset drops it so the next call
 * rebuilds it. One lock covers both the lazy build and Reset.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using ZenveLin.Abstract;
using ZenveLin.Models;
using GarsaviaClientSharedCode.Abstract;
using GarsaviaSharedCode;
using GarsaviaSharedCode.Abstract.DotNetFramework;

namespace ZenveLin.Concrete
{
    /// <summary>
    /// Derives the provider's state from the cached settings and the registry override; the state
    /// is built once and kept until Reset, which the settings watcher calls on a reload.
    /// </summary>
    [ComVisible(false)]
    public class GarsaviaCredentialProviderStateService : IGarsaviaCredentialProviderStateService
    {
        private const string WhitelistOverrideValueName = "WhitelistedCredentialProvidersOverride";

        private readonly object syncObject = new object();
        private readonly IGlobalSettingsRepository settingsRepository;
        private readonly IRegistryOperations registryOperations;
        private GarsaviaProviderState state;

        public GarsaviaCredentialProviderStateService(IGlobalSettingsRepository settingsRepository, IRegistryOperations registryOperations)
        {
            this.settingsRepository = settingsRepository;
            this.registryOperations = registryOperations;
        }

        public GarsaviaProviderState GetGarsaviaProviderState()
        {
            lock (syncObject)
            {
                // Built under the lock, so concurrent first callers share one instance; after
                // Reset the next call reads the settings and registry again.
                return state ?? (state = LoadState());
            }
        }

        public void Reset()
        {
            lock (syncObject)
            {
                state = null;
            }
        }

        private GarsaviaProviderState LoadState()
        {
            var newState = new GarsaviaProviderState();

            // Without cached settings the provider stays disabled.
            var client = settingsRepository.HasSettings ? settingsRepository.Settings?.Client : null;
            if (client != null)
            {
                newState.GarsaviaProviderEnabled = client.Enabled;
                // A null whitelist becomes an empty array, so readers need no null check.
                newState.WhitelistedCredentialProviderGuids = client.CredentialProviderWhitelist ?? new Guid[0];
            }

            // Comma-separated GUIDs; entries that do not parse are skipped.
            var overrideValue = registryOperations.ReadStringFromHKLM(Constants.LocalStorage.CurrentRegistryRoot, WhitelistOverrideValueName) ?? string.Empty;
            // A missing value becomes an empty string, which splits into one empty entry that
            // fails to parse and gives an empty array; " A , junk,B" yields the two GUIDs A and B
            // in that order.
            newState.OverrideWhitelistedCredentialProviderGuids = overrideValue
                .Split(',')
                .Select(x => Guid.TryParse(x.Trim(), out var guid) ? guid : (Guid?)null)
                .Where(x => x.HasValue)
                .Select(x => x.Value)
                .ToArray();

            return newState;
        }
    }
}
