/*
 * Builds one shared Autofac container for the client, runs its startup steps, and later tears it
 * down, with all static state guarded by one lock. RegisterServices creates the container on the
 * first call and returns the cached one on later calls. Right after the build it removes an old
 * cache file, configures logging, sets LDAP timeouts, archives logs and subscribes to settings
 * reloads, in that order. DisposeContainer first raises OnDisposingContainer, then unsubscribes,
 * disposes logging, disposes the holder proxy and the container, and finally clears the field so a
 * later RegisterServices builds a fresh container.
 */
using Autofac;
using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using GarsaviaClientSharedCode;
using GarsaviaClientSharedCode.Abstract;
using GarsaviaSharedCode.Abstract;
using GarsaviaSharedCode;
using GarsaviaSharedCode.Concrete.DataStorage.Local;
using GarsaviaSharedCode.Abstract.DataStorage.Local;
using GarsaviaSharedCode.Concrete;
using GarsaviaSharedCode.Models;
using ZenveLin.Abstract;
using ZenveLin.Concrete;
using GarsaviaSharedCode.Abstract.DataStorage;
using GarsaviaSharedCode.Concrete.DataStorage;
using GarsaviaSharedCode.Abstract.DotNetFramework;

namespace ZenveLin
{
    [ComVisible(false)]
    public static class ContainerRegistration
    {
        /// <summary>
        /// Locked by InitGlobalNames, RegisterServices and DisposeContainer, so a caller waits
        /// while another thread is building or tearing down; HandleSettingsReloaded does not take
        /// it.
        /// </summary>
        private static readonly object syncObj = new object();

        /// <summary>
        /// Null until RegisterServices builds it; the finally block in DisposeContainer sets it
        /// back to null.
        /// </summary>
        private static IContainer container;

        /// <summary>
        /// These three logging services are resolved in InitializeLogging and kept here so
        /// DisposeLogging can dispose them explicitly before the container.
        /// </summary>
        private static ILoggerConfigurationBuilder loggerConfigurationBuilder;

        private static ILogVerbosityManager loggerVerbosityManager;

        private static ILoggerService logger;

        /// <summary>
        /// Set together in WatchForCacheChanges and read by HandleSettingsReloaded whenever the
        /// repository raises SettingsReloaded.
        /// </summary>
        private static IGarsaviaCredentialProviderStateService stateProvider;

        private static IGlobalSettingsRepository globalRepository;

        /// <summary>
        /// Raised with a null sender before any teardown, while the logger and container still
        /// work; an exception from a handler is logged as fatal and disposal continues.
        /// </summary>
        public static event EventHandler OnDisposingContainer;

        /// <summary>
        /// Sets the shared title, name, registry root and data folder; FatalErrorLogger in
        /// DisposeContainer reads CurrentAppTitle and CurrentAppName.
        /// </summary>
        public static void InitGlobalNames()
        {
            lock (syncObj)
            {
                Constants.CurrentAppTitle = "Garsavia for Active Directory Client";
                Constants.CurrentAppName = "GarsaviaForADClient";
                Constants.LocalStorage.CurrentRegistryRoot = "SOFTWARE\\Garsavia\\Garsavia for Active Directory Client\\";
                Constants.LocalStorage.CurrentAppDataFolder = Constants.LocalStorage.CommonDataFolder;
            }
        }

        public static IContainer RegisterServices()
        {
            lock (syncObj)
            {
                // Later calls return the cached instance and rerun none of the startup steps
                // below.
                if (container != null)
                {
                    return container;
                }

                // Written straight to the Windows application log because the logger is not
                // configured until after the build.
                Utilities.WriteClientEventToWinAppLog("ContainerRegistration.RegisterServices Build container", null);

                var builder = new ContainerBuilder();
                // These modules must supply the services resolved below without an explicit
                // registration here: the logging services, ILogArchiver, IFileOperations and
                // IGlobalSettingsRepository.
                builder.RegisterModule<SharedCodeContainerModule>();
                builder.RegisterModule<ExternallyOwnedLoggerModule>();
                builder.RegisterModule<GarsaviaClientSharedCodeModule>();

                builder.RegisterType<DataCache>()
                    .As<IDataCache>()
                    .SingleInstance();

                builder.RegisterType<DataCachingPolicy>()
                    .As<IDataCachingPolicy>()
                    .SingleInstance();

                builder.RegisterType<ClientGarsaviaSdkWrapper>()
                    .As<IGarsaviaSdk>()
                    .SingleInstance();

                // ExternallyOwned means Autofac hands out a new instance on each resolve and never
                // disposes it, so whoever resolves it must dispose it.
                builder.RegisterType<GarsaviaCredentialProviderFilter>()
                    .As<IGarsaviaCredentialProviderFilter>()
                    .InstancePerDependency()
                    .ExternallyOwned();

                builder.RegisterType<GarsaviaCredentialProvider>()
                    .As<IGarsaviaCredentialProvider>()
                    .InstancePerDependency()
                    .ExternallyOwned();

                builder.RegisterType<WrappedCredentialProviderFactory>()
                    .As<IWrappedCredentialProviderFactory>()
                    .SingleInstance();

                builder.RegisterType<CredentialProviderTestingHelper>()
                    .As<ICredentialProviderTestingHelper>()
                    .SingleInstance();

                builder.RegisterType<PasswordChangePreChecker>()
                    .As<IPasswordChangePreChecker>()
                    .SingleInstance();

                builder.RegisterType<EnforcedPasswordPolicyList>()
                    .As<IEnforcedPasswordPolicyList>()
                    .SingleInstance();

                // This one is per dependency but not externally owned, so Autofac keeps track of
                // the disposable instances it creates.
                builder.RegisterType<GarsaviaCredentialProviderCredential>()
                    .As<IGarsaviaCredentialProviderCredential>()
                    .InstancePerDependency();

                builder.RegisterType<GarsaviaCredentialProviderCredentialFactory>()
                    .As<IGarsaviaCredentialProviderCredentialFactory>()
                    .SingleInstance();

                builder.RegisterType<StatusReporter>()
                    .As<IStatusReporter>()
                    .SingleInstance();

                builder.RegisterType<ClientUtilityInvoker>()
                    .As<IClientUtilityInvoker>()
                    .SingleInstance();

                builder.RegisterType<ClientLdapHelper>()
                    .As<IClientLdapHelper>()
                    .SingleInstance();

                builder.RegisterType<GarsaviaClientApiClient>()
                    .As<IGarsaviaClientApiClient>()
                    .SingleInstance();

                builder.RegisterType<GarsaviaCredentialProviderStateService>()
                    .As<IGarsaviaCredentialProviderStateService>()
                    .SingleInstance();

                // The build callback runs inside Build, so ContainerHolder.Container already wraps
                // the new container before any startup step below runs.
                builder.RegisterBuildCallback(c =>
                {
                    ContainerHolder.Container = new AutofacContainerProxy(c);
                });

                container = builder.Build();

                // Only TryRemoveObsoleteCacheFile and ArchiveLogFiles catch their own errors; an
                // exception from logging setup, LDAP timeouts or the cache watcher propagates to
                // the caller.
                TryRemoveObsoleteCacheFile();
                InitializeLogging();
                InitializeLdapTimeouts();
                ArchiveLogFiles();
                WatchForCacheChanges();

                return container;
            }
        }

        /// <summary>
        /// On .NET Framework this lets the catch blocks below also see corrupted-state exceptions
        /// such as access violations.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public static void DisposeContainer()
        {
            lock (syncObj)
            {
                // Does nothing if the container was never built or has already been disposed.
                if (container != null)
                {
                    Utilities.WriteClientEventToWinAppLog("ContainerRegistration.DisposeContainer Dispose container resources", null);

                    try
                    {
                        OnDisposingContainer?.Invoke(null, EventArgs.Empty);
                    }
                    catch(Exception ex)
                    {
                        FatalErrorLogger.Fatal(Constants.CurrentAppTitle, Constants.CurrentAppName, ex);
                    }

                    // The outer finally clears the container field even if the fatal logging in
                    // the inner catch throws.
                    try
                    {
                        try
                        {
                            // Unsubscribed before stateProvider is cleared, so a later reload
                            // cannot call HandleSettingsReloaded with a null state service. It
                            // is null when startup failed before the cache watcher was set up.
                            if (globalRepository != null)
                                globalRepository.SettingsReloaded -= HandleSettingsReloaded;
                            globalRepository = null;
                            stateProvider = null;

                            Utilities.WriteClientEventToWinAppLog("ContainerRegistration.DisposeContainer Before dispose logger", null);
                            // Logging is disposed before the container, and any exception here
                            // skips the remaining disposals and goes to the catch below.
                            DisposeLogging();

                            Utilities.WriteClientEventToWinAppLog("ContainerRegistration.DisposeContainer Before dispose container", null);
                            // The holder's proxy is disposed and cleared first, then the container
                            // it wraps.
                            ContainerHolder.Container.Dispose();
                            ContainerHolder.Container = null;

                            container.Dispose();
                        }
                        catch (Exception ex)
                        {
                            // Goes to the Windows event log as well, because the logger may
                            // already be disposed at this point.
                            Utilities.WriteClientEventToWinAppLog($"ContainerRegistration.DisposeContainer Dispose container instance FATAL:\r\n{ex}", null);
                            FatalErrorLogger.Fatal(Constants.CurrentAppTitle, Constants.CurrentAppName, ex);
                        }
                    }
                    finally
                    {
                        container = null;
                    }
                }        
            }
        }

        /// <summary>
        /// Archives the default log set (null name) and the utility's log set, passing 30 to both;
        /// a failure is only written to the event log and does not stop startup.
        /// </summary>
        private static void ArchiveLogFiles()
        {
            try
            {
                var logArchiver = container.Resolve<ILogArchiver>();
                logArchiver.ArchivePreviousAndPurgeOverflow(null, 30);
                logArchiver.ArchivePreviousAndPurgeOverflow("GarsaviaForADClientUtility", 30);
            }
            catch(Exception ex)
            {
                Utilities.WriteClientEventToWinAppLog($"ContainerRegistration.ArchiveLogFiles Failed to archive old log files.\r\n{ex}", null);
            }
        }

        private static void InitializeLdapTimeouts()
        {
            // The helper is registered as a single instance, so these defaults apply to the one
            // instance every consumer gets.
            var dataHelper = container.Resolve<IClientLdapHelper>();
            dataHelper.InitDefaultTimeoutsForClient();
        }

        private static void InitializeLogging()
        {
            // The same singleton instances are stored so DisposeLogging can release them in a set
            // order.
            loggerConfigurationBuilder = container.Resolve<ILoggerConfigurationBuilder>();
            loggerVerbosityManager = container.Resolve<ILogVerbosityManager>();
            logger = container.Resolve<ILoggerService>();

            // Logging is async, can share log files between processes, and writes a text debug
            // log, the Windows event log and a JSON audit log.
            logger.Configure(builder =>
            {
                builder
                    .UseAsyncLogging()
                    .UseMultiProcessLogFiles()
                    .ConfigureTextDebugLog()
                    .ConfigureWindowsEventLog()
                    .ConfigureJsonAuditLog();
            });
        }

        private static void WatchForCacheChanges()
        {
            // The state service is resolved before the handler is attached, so stateProvider is
            // not null when SettingsReloaded is first raised.
            stateProvider = container.Resolve<IGarsaviaCredentialProviderStateService>();
            globalRepository = container.Resolve<IGlobalSettingsRepository>();
            globalRepository.WatchForCacheFileChanges();

            // A reload raised between starting the file watch and this line reaches no handler.
            globalRepository.SettingsReloaded += HandleSettingsReloaded;
        }

        private static void TryRemoveObsoleteCacheFile()
        {
            try
            {
                // V3.4 removes the unencrypted cache file to avoid the complexity of a version handling.
                // This is just to make sure it gets cleaned up on existing installs next time the service gets restarted.
                var filename = PersistentDataCache.GetCacheFilename();
                // Deletes the file only when it exists, and any error is logged without stopping
                // startup.
                var fileOperations = container.Resolve<IFileOperations>();
                if(fileOperations.FileExists(filename))
                {
                    fileOperations.DeleteFile(filename);
                }
            }
            catch (Exception ex)
            {
                Utilities.WriteClientEventToWinAppLog($"ContainerRegistration.TryRemoveOldCacheFile Failed to remove the obsolete cache file.\r\n{ex}", null);
            }
        }

        /// <summary>
        /// Disposes the verbosity manager, then the logger service, then the configuration builder,
        /// clearing each field after its Dispose call returns.
        /// </summary>
        private static void DisposeLogging()
        {
            Utilities.WriteClientEventToWinAppLog("ContainerRegistration.DisposeLogging Before dispose ILogVerbosityManager", null);
            loggerVerbosityManager.Dispose();
            loggerVerbosityManager = null;

            Utilities.WriteClientEventToWinAppLog("ContainerRegistration.DisposeLogging Before dispose ILoggerService", null);
            logger.Dispose();
            logger = null;

            Utilities.WriteClientEventToWinAppLog("ContainerRegistration.DisposeLogging Before dispose ILoggerConfigurationBuilder", null);
            loggerConfigurationBuilder.Dispose();
            loggerConfigurationBuilder = null;
        }

        private static void HandleSettingsReloaded(object sender, EventArgs args)
        {
            // Resets the cached state and then calls GetGarsaviaProviderState right away to reload
            // it; the result is discarded.
            stateProvider.Reset();
            stateProvider.GetGarsaviaProviderState();
        }
    }
}
