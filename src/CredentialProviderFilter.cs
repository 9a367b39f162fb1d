/*
 * COM-visible credential provider filter exposed as ICredentialProviderFilter. The constructor
 * builds an Autofac container, and DoInitialize resolves the logger, LDAP tracer, testing helper
 * and settings repository from it. Each interface call first runs EnsureInitialized, which
 * rebuilds everything if ContainerRegistration disposed the container (signalled through
 * OnDisposingContainer into ReleaseAllResources), and proceeds only once settings exist. Filter
 * converts the native provider arrays, dumps them through the client utility and writes back the
 * allow flags, while UpdateRemoteCredential delegates to a resolved filter. Exceptions go to
 * FatalErrorLogger and become harmless return codes instead of reaching the caller.
 */
using GarsaviaSharedCode;
using GarsaviaSharedCode.Abstract;
using GarsaviaSharedCode.Abstract.Ldap;
using GarsaviaSharedCode.Concrete.Wrappers.DotNetFramework;
using System;
using System.Runtime.InteropServices;

namespace ZenveLin
{
    using Abstract.COM;
    using Autofac;

    // ICredentialProviderFilter
    [ComVisible(true)]
    [Guid("1CB0C0C4-7F7E-48A3-B08E-0C838B7370BD")]
    [ClassInterface(ClassInterfaceType.None)]
    [ProgId("GarsaviaClient.CredentialProviderFilter")]
    public class CredentialProviderFilter : ICredentialProviderFilterCorrected
    {
        /// <summary>
        /// HRESULT for not implemented; UpdateRemoteCredential returns it on every path other than
        /// a successful update.
        /// </summary>
        private const int E_NOTIMPL = unchecked((int)0x80004001);

        /// <summary>
        /// Set by ReleaseAllResources once references are dropped, and cleared again by
        /// EnsureInitialized when it rebuilds the container.
        /// </summary>
        private bool disposed;
        private IContainer container;
        private ILoggerService logger;
        private ILdapTracer ldapTracer;
        /// <summary>
        /// Kept so the constructor's failsafe can tell whether tracing was started.
        /// </summary>
        private GarsaviaSharedCode.Models.Ldap.LdapTraceConfig ldapTraceConfig;
        private Abstract.ICredentialProviderTestingHelper testingHelper;
        private GarsaviaClientSharedCode.Abstract.IGlobalSettingsRepository settingsRepository; // to check if customer has done setup since we were loaded into memory

        public CredentialProviderFilter()
        {
            ContainerRegistration.InitGlobalNames();

            // NOTE: container must be initialized in the constructor because client applications
            // may call methods before initializing the Credential Provider.

            Utilities.WriteClientEventToWinAppLog("CredentialProviderFilter.ctor");

            try
            {
                // Register why our container is getting disposed, BEFORE we actually get disposed
                ContainerRegistration.OnDisposingContainer += HandleContainerDisposed;

                // Create and populate the container
                this.container = ContainerRegistration.RegisterServices();

                // Failures are swallowed so COM construction still succeeds; fields that were not
                // resolved stay null, and EnsureInitialized's read of settingsRepository then
                // throws, is caught and returns false, turning every call into a no-op.
                DoInitialize();
            }
            catch (Exception ex)
            {
                FatalErrorLogger.Fatal(GarsaviaSharedCode.Constants.CurrentAppTitle, GarsaviaSharedCode.Constants.CurrentAppName, ex);

                // Failsafe
                if (ldapTracer != null && this.ldapTraceConfig?.Enabled == true)
                {
                    // Stopped only when the loaded config enabled tracing, which is the only case
                    // in which DoInitialize started it.
                    ldapTracer.Stop();
                }
            }
        }

        /// <summary>
        /// Runs on the finalizer thread; ReleaseAllResources only unsubscribes and drops
        /// references, and is a no-op if the container-disposed event already ran it.
        /// </summary>
        ~CredentialProviderFilter()
        {
            Utilities.WriteClientEventToWinAppLog("CredentialProviderFilter.~CredentialProviderFilter");

            this.ReleaseAllResources();
        }

        #region ICredentialProviderFilter Members

        /// <summary>
        /// Updates rgbAllow in place: on success the filtered flags are written back, but when
        /// setup has not been done, or anything throws before write-back, S_OK is returned with the
        /// native array as received, so every provider keeps its incoming allow state.
        /// </summary>
        public int Filter(
            [In] Interop._CREDENTIAL_PROVIDER_USAGE_SCENARIO cpus,
            [In] uint dwFlags,
            [In] IntPtr rgclsidProviders, // An array of GUIDs of the credential providers being enumerated.
            [In, Out] IntPtr rgbAllow, // A Boolean array with one element for each of the provider GUIDs contained in the rgclsidProviders parameter.
            [In] uint cProviders) // The number of GUIDs specified in the rgclsidProviders array.
        {
            if (!this.EnsureInitialized())
            {
                return Constants.S_OK;
            }

            try
            {
                // A fresh filter is resolved for each call and disposed when the using block ends.
                using (var filter = this.container.Resolve<Abstract.IGarsaviaCredentialProviderFilter>())
                {
                    // Throws only when the registry test scenario id is 2; the catch below turns
                    // that into a logged S_OK.
                    this.testingHelper.ExecuteTestThrowIfScenarioConfigured(2);

                    // convert array pointers to arrays
                    var providerClassIds = MarshalUtils.PtrToGuidArray(rgclsidProviders, cProviders);
                    // Each flag is read as a 4-byte integer, nonzero meaning allowed, matching the
                    // native BOOL array.
                    var allowed = MarshalUtils.PtrToBoolArray(rgbAllow, cProviders);

                    // Runs before filtering, so the dump records the flags as received; its own
                    // errors are swallowed.
                    this.TryDumpRegisteredCredentialProviders(cProviders, providerClassIds, allowed);

                    // apply filter
                    if (filter.Filter(cpus, dwFlags, cProviders, providerClassIds, allowed))
                    {
                        // write the filtered array back to "pointer"
                        MarshalUtils.BoolArrayToPtr(rgbAllow, allowed);
                    }

                    // Reached whether or not the filter reported a change; when it returned false
                    // the native array was not written.
                    return Constants.S_OK;
                }
            }
            catch (Exception ex)
            {
                FatalErrorLogger.Fatal(GarsaviaSharedCode.Constants.CurrentAppTitle, GarsaviaSharedCode.Constants.CurrentAppName, ex);

                return Constants.S_OK;
            }
        }

        #endregion

        #region ICredentialProviderFilterCorrected Members

        /// <summary>
        /// On success the inner filter's output is returned with S_OK. Any other inner result
        /// becomes E_NOTIMPL, leaving pcpcsOut as the inner filter set it, while the
        /// not-initialized and exception paths copy the input to the output.
        /// </summary>
        public int UpdateRemoteCredential(
            ref Interop._CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcsIn,
            out Interop._CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcsOut)
        {
            if (!this.EnsureInitialized())
            {
                pcpcsOut = pcpcsIn;
                return E_NOTIMPL;
            }

            try
            {
                using (var filter = this.container.Resolve<Abstract.IGarsaviaCredentialProviderFilter>())
                {
                    var returnValue = filter.UpdateRemoteCredential(ref pcpcsIn, out pcpcsOut);
                    return returnValue == Constants.S_OK ? Constants.S_OK : E_NOTIMPL;
                }
            }
            catch (Exception ex)
            {
                FatalErrorLogger.Fatal(GarsaviaSharedCode.Constants.CurrentAppTitle, GarsaviaSharedCode.Constants.CurrentAppName, ex);

                // set output param to the same thing that we received on input
                pcpcsOut = pcpcsIn;

                return E_NOTIMPL;
            }
        }

        #endregion
        #region Helper Methods

        /// <summary>
        /// Delegates to ReleaseAllResources so the disposed container is not used again; the next
        /// EnsureInitialized sees disposed and rebuilds.
        /// </summary>
        private void HandleContainerDisposed(object sender, EventArgs args)
        {
            this.ReleaseAllResources();
        }

        // NOTE: do not call container.Resolve() from within this method, as that
        // is what triggered this method and now container is being disposed.
        private void ReleaseAllResources()
        {
            // Keeps the method idempotent, since both the container event and the finalizer can
            // call it.
            if (this.disposed)
            {
                return;
            }

            Utilities.WriteClientEventToWinAppLog("ENTER CredentialProviderFilter.ReleaseAllResources");

            try
            {
                // Unregister the container-disposed event handler
                ContainerRegistration.OnDisposingContainer -= this.HandleContainerDisposed;

                // Note: Container.Dispose() will handle disposing of any instances that were registered.
                this.container = null;
                // settingsRepository and ldapTraceConfig are not cleared here; they are replaced
                // when EnsureInitialized calls DoInitialize.
                this.testingHelper = null;
                this.ldapTracer = null;
                this.logger = null;

                // Set last, inside the try, so if unsubscribing throws the flag stays false and a
                // later call runs the release again.
                this.disposed = true;
            }
            catch (Exception ex)
            {
                FatalErrorLogger.Fatal(GarsaviaSharedCode.Constants.CurrentAppTitle, GarsaviaSharedCode.Constants.CurrentAppName, ex);
            }

            Utilities.WriteClientEventToWinAppLog("EXIT CredentialProviderFilter.ReleaseAllResources");
        }

        /// <summary>
        /// Returns true only when dependencies are available and settingsRepository.HasSettings is
        /// true; a failed rebuild or a null repository yields false, so callers skip their work.
        /// </summary>
        private bool EnsureInitialized()
        {
            try
            {
                if (disposed)
                {
                    // We were disposed.  That means all dependencies were disposed with us.  Resurrect them.
                    ContainerRegistration.OnDisposingContainer += HandleContainerDisposed;
                    // The handler is attached before the new container is created, so that
                    // container's later disposal also releases this instance.
                    container = ContainerRegistration.RegisterServices();
                    disposed = false;
                    DoInitialize();
                }

                // return whether a customer has done setup since we were loaded into memory
                return this.settingsRepository.HasSettings;
            }
            catch (Exception ex)
            {
                FatalErrorLogger.Fatal(
                    GarsaviaSharedCode.Constants.CurrentAppTitle,
                    GarsaviaSharedCode.Constants.CurrentAppName, ex);

                return false; // abort operation
            }
        }

        /// <summary>
        /// Resolves each dependency from the current container in order; an exception stops the
        /// sequence there, so later fields keep their previous values (null on first use), and it
        /// is logged rather than thrown.
        /// </summary>
        private void DoInitialize()
        {
            // Performance logging
            var stopwatch = new StopwatchWrapper();
            stopwatch.Start();

            try
            {
                this.logger = container.Resolve<ILoggerService>();
                this.ldapTracer = container.Resolve<ILdapTracer>();

                // Attempt to start LDAP tracing if we are configured for that
                this.ldapTraceConfig = this.ldapTracer.LoadTraceConfig();
                // Tracing starts only when the stored config enables it, using its flags and a
                // session timeout converted from minutes, e.g. 30 becomes a 30-minute TimeSpan.
                if (this.ldapTraceConfig.Enabled) this.ldapTracer.Start(this.ldapTraceConfig.TraceFlags, TimeSpan.FromMinutes(this.ldapTraceConfig.SessionTimeoutMins));

                this.testingHelper = container.Resolve<Abstract.ICredentialProviderTestingHelper>();
                this.settingsRepository = container.Resolve<GarsaviaClientSharedCode.Abstract.IGlobalSettingsRepository>();

                logger.Info(GarsaviaSharedCode.Models.LogEventCategory.Debug, GarsaviaSharedCode.Models.LogEventFunctionalArea.ProxySpy, new string('-', 120));
                logger.Info(GarsaviaSharedCode.Models.LogEventCategory.Debug, GarsaviaSharedCode.Models.LogEventFunctionalArea.ProxySpy, "New credential provider filter initialization");
                logger.Info(GarsaviaSharedCode.Models.LogEventCategory.Debug, GarsaviaSharedCode.Models.LogEventFunctionalArea.ProxySpy, new string('-', 120));

                // Scenario 1 throws only after all fields are resolved, so the test exercises the
                // logging path without leaving the instance half-initialized.
                this.testingHelper.ExecuteTestThrowIfScenarioConfigured(1);
            }
            catch (Exception ex)
            {
                FatalErrorLogger.Fatal(GarsaviaSharedCode.Constants.CurrentAppTitle, GarsaviaSharedCode.Constants.CurrentAppName, ex);
            }
            finally
            {
                // stop & log performance stats
                stopwatch.Stop();

                // Null-conditional because logger may not have been resolved when the failure
                // happened.
                logger?.Info(GarsaviaSharedCode.Models.LogEventCategory.Debug, GarsaviaSharedCode.Models.LogEventFunctionalArea.ProxySpy, "CredentialProviderFilter initialization took: " + stopwatch.GetElapsedText());
            }
        }

        /// <summary>
        /// Serializes the count, GUIDs and allow flags to JSON in a new temporary file and asks the
        /// client utility to process it with the dump-credential-providers command; any failure is
        /// logged and swallowed so filtering continues.
        /// </summary>
        private void TryDumpRegisteredCredentialProviders(uint cProviders, Guid[] providerClassIds, bool[] allowed)
        {
            try
            {
                var parameters = new GarsaviaClientSharedCode.Models.FindCredProvParams
                {
                    ProviderCount = cProviders,
                    ProviderGuids = providerClassIds,
                    Allowed = allowed
                };

                var serializedParameters = Newtonsoft.Json.JsonConvert.SerializeObject(parameters);
                // GetTempFileName creates an empty, uniquely named file, which is filled before
                // its path is passed on.
                var tempFile = System.IO.Path.GetTempFileName();
                System.IO.File.WriteAllText(tempFile, serializedParameters);

                // The file is fully written before the utility is invoked, since only its path is
                // handed over.
                var utilityInvoker = this.container.Resolve<Abstract.IClientUtilityInvoker>();
                utilityInvoker.InvokeDisconnectedAsync("dump-credential-providers", tempFile);
            }
            catch (Exception ex)
            {
                Utilities.WriteClientEventToWinAppLog($"Failed to dump registered credential providers.\r\n\r\n{ex}");
                FatalErrorLogger.Fatal(
                    GarsaviaSharedCode.Constants.CurrentAppTitle, GarsaviaSharedCode.Constants.CurrentAppName, ex);
            }
        }

        #endregion
    }
}
