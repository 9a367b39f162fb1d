/*
 * Sets and uses LDAP timeouts read from the local machine registry, each clamped to between 5 and
 * 120 seconds. InitDefaultTimeoutsForClient pushes the longer connect and search defaults into the
 * shared AD access provider. PerformClientLdapPing reads its own shorter initial timeouts and
 * passes them straight to the ping, leaving those defaults unchanged. A failed ping and any
 * exception both end in a logged false return.
 */
using System;
using ZenveLin.Abstract;
using GarsaviaSharedCode;
using GarsaviaSharedCode.Abstract;
using GarsaviaSharedCode.Abstract.ActiveDirectory;
using GarsaviaSharedCode.Abstract.DotNetFramework;
using GarsaviaSharedCode.Models;

namespace ZenveLin.Concrete
{
    public class ClientLdapHelper : IClientLdapHelper
    {
        private readonly IRegistryOperations registryOperations;
        private readonly IAdDataAccessProvider adDataAccessProvider;
        private readonly ICredentialProviderTestingHelper testingHelper;
        private readonly ILoggerService loggerService;

        public ClientLdapHelper(IRegistryOperations registryOperations, IAdDataAccessProvider adDataAccessProvider,
            ICredentialProviderTestingHelper testingHelper, ILoggerService loggerService)
        {
            this.registryOperations = registryOperations;
            this.adDataAccessProvider = adDataAccessProvider;
            this.testingHelper = testingHelper;
            this.loggerService = loggerService;
        }

        public void InitDefaultTimeoutsForClient()
        {
            // If the registry has no value, connect falls back to 10 seconds and search to 30;
            // both pass through the same clamp.
            adDataAccessProvider.DefaultConnectTimeout = ReadLdapTimeout("LdapConnectTimeoutSecs", 10);
            adDataAccessProvider.DefaultSearchTimeout = ReadLdapTimeout("LdapSearchTimeoutSecs", 30);
        }

        public bool PerformClientLdapPing(string domainName = null)
        {
            TimeSpan initialLdapConnectTimeout = ReadLdapTimeout("InitialLdapConnectTimeoutSecs", 5);
                TimeSpan initialLdapSearchTimeout = ReadLdapTimeout("InitialLdapSearchTimeoutSecs", 5);

            try
            {
                // A false ping result returns false with a warning, while an exception from the
                // ping or from the test hook below is caught and also returns false.
                if (!adDataAccessProvider.PerformLdapPing(domainName, initialLdapConnectTimeout, initialLdapSearchTimeout))
                {
                    loggerService.Warn(LogEventCategory.LdapLookups, LogEventFunctionalArea.None,
                        "LDAP Ping was not successful. See log entries above this point for additional details.");
                    return false;
                }

                testingHelper.ExecuteTestThrowIfScenarioConfigured(TestScenario.ClientLdap_FailAfterPing);

                return true;
            }
            catch (Exception ex)
            {
                loggerService.Error(LogEventCategory.LdapLookups, LogEventFunctionalArea.None, ex, $"LDAP Ping Exception: {ex.Message}");
                return false;
            }
        }

        private TimeSpan ReadLdapTimeout(string regValueName, uint defaultValue)
        {
            // Example: a stored value of 2 becomes 5 seconds, 300 becomes 120 and 45 stays 45; a
            // missing value uses defaultValue, which is clamped the same way.
            uint value = registryOperations.ReadDWordFromHKLM(Constants.LocalStorage.CurrentRegistryRoot, regValueName, defaultValue);

            // Enforce min/max on timeout values.
            return TimeSpan.FromSeconds(Math.Min(Math.Max(value, 5), 120));
        }
    }
}
