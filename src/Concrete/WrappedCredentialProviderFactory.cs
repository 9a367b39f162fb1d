/*
 * Reads the GUID of the provider to wrap from two HKLM values under the client key, with the
 * override value taking precedence, and creates COM credential providers by CLSID. Both public
 * create methods go through TryCreateCredentialProvider. It turns any failure, including an
 * attempt to wrap this program's own provider, into a critical log entry and a null result, so
 * callers must check for null.
 */
using ZenveLin.Abstract;
using ZenveLin.Interop;
using GarsaviaSharedCode.Abstract;
using GarsaviaSharedCode.Abstract.DotNetFramework;
using GarsaviaSharedCode.Models;
using System;
using System.Runtime.InteropServices;

namespace ZenveLin.Concrete
{
    [ComVisible(false)]
    public class WrappedCredentialProviderFactory : IWrappedCredentialProviderFactory
    {
        private const string RegistryClientPath = "SOFTWARE\\Garsavia\\Garsavia for Active Directory Client\\";
        private const string WrappedCredentialProviderOverrideValueName = "WrappedCredentialProviderOverride";
        private const string WrappedCredentialProviderValueName = "WrappedCredentialProvider";

        private readonly IRegistryOperations registryOperations;
        private readonly ILoggerService logger;

        public WrappedCredentialProviderFactory(IRegistryOperations registryOperations, ILoggerService logger)
        {
            this.registryOperations = registryOperations;
            this.logger = logger;
        }

        public Guid? GetWrappedProviderGuid()
        {
            // The override value is read first with an empty default. A parseable GUID there wins
            // outright, and the normal value is then never read.
            string wrappedProviderString = registryOperations.ReadStringFromHKLM(RegistryClientPath, WrappedCredentialProviderOverrideValueName, string.Empty);

            Guid wrappedProviderGuid;
            if (Guid.TryParse(wrappedProviderString, out wrappedProviderGuid))
            {
                return wrappedProviderGuid;
            }

            // A non-blank value that fails to parse is only logged before lookup falls through,
            // while a blank or missing value is skipped silently.
            if (!string.IsNullOrWhiteSpace(wrappedProviderString))
            {
                logger.Info(LogEventCategory.Fallback, LogEventFunctionalArea.Providers, $"An invalid GUID value is specified in HKLM\\{RegistryClientPath}\\{WrappedCredentialProviderOverrideValueName}");
            }

            wrappedProviderString = registryOperations.ReadStringFromHKLM(RegistryClientPath, WrappedCredentialProviderValueName, string.Empty);
            if (Guid.TryParse(wrappedProviderString, out wrappedProviderGuid))
            {
                return wrappedProviderGuid;
            }

            if (!string.IsNullOrWhiteSpace(wrappedProviderString))
            {
                logger.Info(LogEventCategory.Fallback, LogEventFunctionalArea.Providers, $"An invalid GUID value is specified in HKLM\\{RegistryClientPath}\\{WrappedCredentialProviderValueName}");
            }

            // Reached when neither value holds a valid GUID, for example when the override is
            // "abc" and the normal value is missing.
            return null;
        }

        public ICredentialProvider CreateSystemProvider()
        {
            // Uses the same guarded path as wrapped providers, so a failure here also yields null
            // rather than an exception.
            return TryCreateCredentialProvider(ComConstants.SystemPasswordCredentialProviderClsid);
        }

        public ICredentialProvider CreateWrappedProvider(Guid providerGuid)
        {
            return TryCreateCredentialProvider(providerGuid);
        }

        private ICredentialProvider TryCreateCredentialProvider(Guid providerGuid)
        {
            // Catches every exception from lookup or activation, including the self-wrap
            // InvalidOperationException, and logs it as critical.
            try
            {
                return CreateCredentialProvider(providerGuid);
            }
            catch (Exception ex)
            {
                logger.Critical(LogEventCategory.ProcessingError, LogEventFunctionalArea.Providers, ex, $"Failed to create credential provider {providerGuid.ToString()}: {ex.Message}");
                return null; // return nil if the provider cannot be created
            }
        }

        private ICredentialProvider CreateCredentialProvider(Guid guid)
        {
            // Refuses to wrap this program's own provider CLSID by comparing the string forms
            // without regard to case.
            if (string.Equals(guid.ToString(), ComConstants.GarsaviaCredentialProviderClsid.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("The ZenveLin cannot wrap itself.");
            }

            // GetTypeFromCLSID returns a type even for an unregistered CLSID, so a bad GUID fails
            // in CreateInstance instead.
            var providerClrType = Type.GetTypeFromCLSID(guid);
            // The as cast yields null when the object does not expose ICredentialProvider, and
            // that case is turned into an exception below.
            var provider = Activator.CreateInstance(providerClrType) as ICredentialProvider;
            if (provider == null)
            {
                throw new Exception(string.Format("Failed to create wrapped credential provider: ({0})", guid));
            }

            return provider;
        }
    }
}
