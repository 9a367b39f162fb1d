/*
 * Builds and hands out the services that the credential provider objects need, acting as a
 * hand-written service locator. The static constructor sets the app constants, configures logging,
 * purges old logs, installs a delegate that maps a domain to its naming context, and starts a
 * background cache invalidation. Shared services are private static properties that are built
 * lazily under one lock, and each getter pulls its own dependencies from other getters, so the
 * first read of one service can build a long chain of others. Resolve methods return either these
 * shared instances or fresh per-call objects, and the per-call objects are recorded in a
 * synchronized list. Unload nulls each property through reflection so that its setter disposes the
 * instance, then disposes the recorded per-call objects.
 */
using ZenveLin.Abstract;
using ZenveLin.Concrete;
using ZenveLin.Interop;
using GarsaviaSharedCode;
using GarsaviaSharedCode.Abstract;
using GarsaviaSharedCode.Abstract.ActiveDirectory;
using GarsaviaSharedCode.Abstract.ActiveDirectory.Services;
using GarsaviaSharedCode.Abstract.Crypto;
using GarsaviaSharedCode.Abstract.DataStorage;
using GarsaviaSharedCode.Abstract.DataStorage.ActiveDirectory.Management;
using GarsaviaSharedCode.Abstract.DataStorage.ActiveDirectory.Settings;
using GarsaviaSharedCode.Abstract.DataStorage.Local;
using GarsaviaSharedCode.Abstract.DataStorage.Local.Blob;
using GarsaviaSharedCode.Abstract.DataStorage.Local.Settings;
using GarsaviaSharedCode.Abstract.DotNetFramework;
using GarsaviaSharedCode.Abstract.EntitySearch;
using GarsaviaSharedCode.Abstract.Ldap;
using GarsaviaSharedCode.Abstract.PolicyEnforcement;
using GarsaviaSharedCode.Abstract.WebComms;
using GarsaviaSharedCode.Concrete;
using GarsaviaSharedCode.Concrete.ActiveDirectory;
using GarsaviaSharedCode.Concrete.ActiveDirectory.Services;
using GarsaviaSharedCode.Concrete.Crypto;
using GarsaviaSharedCode.Concrete.DataStorage;
using GarsaviaSharedCode.Concrete.DataStorage.ActiveDirectory.Management;
using GarsaviaSharedCode.Concrete.DataStorage.ActiveDirectory.Settings;
using GarsaviaSharedCode.Concrete.DataStorage.Local;
using GarsaviaSharedCode.Concrete.DataStorage.Local.Blob;
using GarsaviaSharedCode.Concrete.DataStorage.Local.Settings;
using GarsaviaSharedCode.Concrete.EntitySearch;
using GarsaviaSharedCode.Concrete.Ldap;
using GarsaviaSharedCode.Concrete.Logging;
using GarsaviaSharedCode.Concrete.PolicyEnforcement;
using GarsaviaSharedCode.Concrete.Wrappers.DotNetFramework;
using GarsaviaSharedCode.Concrete.WebComms;
using GarsaviaSharedCode.Models;
using GarsaviaSharedCode.Models.ActiveDirectory;
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using NLogConfigurationBuilder = GarsaviaSharedCode.Concrete.Logging.NLogConfigurationBuilder;
using TaskFactory = GarsaviaSharedCode.Concrete.Wrappers.DotNetFramework.TaskFactory;

namespace ZenveLin
{
    /// <summary>
    /// ComVisible(false) keeps this class out of what COM clients can see, even when the assembly
    /// around it is COM visible.
    /// </summary>
    [ComVisible(false)]
    public static class MiniResolver
    {
        /// <summary>
        /// Writes straight to the Windows application event log through a shared utility, so it
        /// works before the logger service exists and after Unload has released it. The constructor
        /// and Unload use it to trace their own progress.
        /// </summary>
        public static void WriteToEventLog(string message)
        {
            Utilities.WriteClientEventToWinAppLog(message);
        }

        /// <summary>
        /// Runs once, on the first access to any member of the class. The Constants values are set
        /// before any service is built, so anything that reads the app name, registry root or data
        /// folder during construction sees these values. The setup body runs inside a timed action,
        /// so its elapsed time can be written to the event log afterwards.
        /// </summary>
        static MiniResolver()
        {
            Constants.CurrentAppTitle = "Garsavia for Active Directory Client";
            Constants.CurrentAppName = "GarsaviaForADClient";
            Constants.LocalStorage.CurrentRegistryRoot = "SOFTWARE\\Garsavia\\Garsavia for Active Directory Client\\";
            // The app data folder takes the value of the CommonDataFolder constant, so every later
            // read of CurrentAppDataFolder gets that location.
            Constants.LocalStorage.CurrentAppDataFolder = Constants.LocalStorage.CommonDataFolder;
            var timer = new StopwatchWrapper();
            timer.ExecuteTimed(() =>
            {
                // Errors from any setup step are caught inside the timed action. They are reported
                // to the event log and the fatal logger, and the elapsed-time entry is still
                // written afterwards.
                try
                {
                    // This entry is written before logging is configured, because the logger
                    // service has not been built yet at this point.
                    WriteToEventLog("MiniResolver ctor");
                    // initialize logging
                    InitializeLogging();
                    // make sure we don't save too many log files if the program has crashed or more than 30 previous days are left around for whatever reason
                    LogArchiver.ArchivePreviousAndPurgeOverflow(30);
                    // set domain name to naming context delegate
                    AdContainerId.DomainNameToDefaultNamingContextFunc =
                        (domainName) =>
                        {
                            // Resolves a domain name to its default naming context. A blank name,
                            // or one that equals the joined domain name ignoring case under the
                            // current culture, is treated as the local computer's domain and read
                            // from the directory's domain attributes. The joined-domain lookup
                            // runs only when the name is not blank, because of the short-circuit.
                            // Any other name goes to the domain name converter. The getters are
                            // lazy, so the first call also builds the WMI, data access or
                            // converter services it touches.
                            if (string.IsNullOrWhiteSpace(domainName) || string.Equals(domainName, WmiQueryProvider.GetJoinedDomainName(),
                                    StringComparison.CurrentCultureIgnoreCase))
                            {
                                // local computer
                                var domainAttributes = AdDataAccessProvider.GetDomainAttributes();
                                return domainAttributes.DefaultNamingContext;
                            }

                            return DomainNameConverter.GetNamingContextFromDomainName(domainName);
                        };

                    // initialize settings change manager
                    InitializeSettingsChangeObserverAsync();
                }
                catch (Exception ex)
                {
                    // The full exception text, stack trace included, goes to the event log first,
                    // since the logger service may be the part that failed.
                    WriteToEventLog(ex.ToString());
                    // something went really wrong, nobody was able to log properly, log our own
                    FatalErrorLogger.Fatal(Constants.CurrentAppTitle, Constants.CurrentAppName, ex);
                }
            });
            // Written after the timed action returns, whether setup succeeded or its exception was
            // caught. The background settings task started inside may still be running, so its
            // time is not part of this figure.
            WriteToEventLog("MiniResolver ctor took: " + timer.GetElapsedText());
        }

        /// <summary>
        /// Every caller gets the same logger instance until Unload clears it; a read after that
        /// would build a new one through the getter.
        /// </summary>
        public static ILoggerService ResolveILoggerService()
        {
            return LoggerService;
        }

        /// <summary>
        /// Builds a new filter on each call and records it in MiscDependencies so that Unload can
        /// dispose it. Its dependencies are the shared singletons, each built on first use.
        /// </summary>
        public static IGarsaviaCredentialProviderFilter ResolveIGarsaviaCredentialProviderFilter()
        {
            var dependency = new GarsaviaCredentialProviderFilter(ReadOnlySharedSettingsProvider, CredentialProviderInfoCollector, RegistryOperations, ClientLdapHelper, LoggerService);
            MiscDependencies.Add(dependency);
            return dependency;
        }

        /// <summary>
        /// Each call builds its own credential factory and provider, and both are tracked for
        /// disposal. The factory gets a method reference, so every credential it produces gets a
        /// fresh dependency graph from GetGarsaviaCredentialProviderCredential.
        /// </summary>
        public static IGarsaviaCredentialProvider ResolveIGarsaviaCredentialProvider(ICredentialProvider wrappedProvider,
            Guid wrappedProviderGuid)
        {
            var credentialFactory = new GarsaviaCredentialProviderCredentialFactory(GetGarsaviaCredentialProviderCredential);
            MiscDependencies.Add(credentialFactory);

            var dependency = new GarsaviaCredentialProvider(credentialFactory, LoggerService, wrappedProvider, wrappedProviderGuid,
                CredentialProviderTestingHelper);
            MiscDependencies.Add(dependency);
            return dependency;
        }

        /// <summary>
        /// Returns the shared factory, which is built on the first call with the registry
        /// operations and the logger.
        /// </summary>
        public static IWrappedCredentialProviderFactory ResolveIWrappedCredentialProviderFactory()
        {
            return WrappedCredentialProviderFactory;
        }

        /// <summary>
        /// Returns the shared testing helper; the same instance also goes into every credential
        /// provider, credential and LDAP helper built here.
        /// </summary>
        public static ICredentialProviderTestingHelper ResolveICredentialProviderTestingHelper()
        {
            return CredentialProviderTestingHelper;
        }
        /// <summary>
        /// Returns the shared LDAP helper; the filter and every credential get this same instance.
        /// </summary>
        public static IClientLdapHelper ResolveIClientLdapHelper()
        {
            return ClientLdapHelper;
        }

        /// <summary>
        /// The first call builds the reporter along with its own API client, whose rest client and
        /// helper objects are recorded for disposal; later calls reuse that reporter.
        /// </summary>
        public static IClientTelemetryReporter ResolveIClientTelemetryReporter()
        {
            return ClientTelemetryReporter;
        }

        /// <summary>
        /// Tears down everything the resolver has built, in two stages: first the shared singletons
        /// through their setters, then the recorded per-call objects. An exception stops the rest
        /// of the teardown, is written to the event log and the fatal logger, and is not rethrown.
        /// The finally block writes its entry in every case.
        /// </summary>
        public static void Unload()
        {
            try
            {
                WriteToEventLog("Before Unload");
                // The flag guards only this method. Getters do not check it, so reading a property
                // after Unload builds a fresh instance, and a second Unload call writes only the
                // before and after entries.
                if (!finalized)
                {
                    finalized = true;

                    // release all fields, thereby releasing all references
                    var resolverType = typeof(MiniResolver);
                    // Reflection returns every private static property of the class, and here
                    // those are exactly the singleton properties. Setting one to null runs its
                    // setter, which ignores the value, disposes the current instance through
                    // Cleanup and clears its field. Reflection gives no defined order, so a
                    // singleton may be disposed before the ones that use it.
                    var singletonProperties = resolverType.GetProperties(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.SetProperty).ToArray();
                    foreach (var property in singletonProperties)
                    {
                        // A null target is how a static property is set through reflection.
                        property.SetValue(null, null);
                    }
                    WriteToEventLog($"After dispose and null {singletonProperties.Length} props");


                    // Per-call objects, such as credentials, filters and API clients, are not held
                    // by any property. They are disposed here, after the singletons. The copy lets
                    // other threads go on adding theirs.
                    foreach (var dep in MiscDependencies.ToArray())
                    {
                        if (dep != null)
                        {
                            // Each dispose is wrapped, so an object that throws is logged and the
                            // loop moves on to the next one.
                            TryDispose(dep);
                        }
                    }

                    // The count is read before Clear, so it includes any object that another
                    // thread added while the loop ran.
                    WriteToEventLog($"After dispose misc {MiscDependencies.Count} props");
                    // Clearing drops the list's references so that the disposed objects can be
                    // collected.
                    MiscDependencies.Clear();
                }
            }
            catch (Exception ex)
            {
                WriteToEventLog(ex.ToString());
                // something went really wrong, nobody was able to log properly, log our own
                FatalErrorLogger.Fatal(Constants.CurrentAppTitle, Constants.CurrentAppName, ex);
            }
            finally
            {
                WriteToEventLog("After Unload");
            }
        }


        /// <summary>
        /// Configures the logger in one builder chain: a text debug log, the Windows event log and
        /// a JSON audit log. Reading LoggerService here is the first singleton read of the static
        /// constructor, so it builds the logger together with its configuration builder, file and
        /// registry operations, machine settings and security notifier.
        /// </summary>
        private static void InitializeLogging()
        {
            LoggerService.Configure(builder =>
            {
                builder.ConfigureTextDebugLog().ConfigureWindowsEventLog()
                    // if this is called, JSON auditing is enabled regardless of whether the client telemetry is enabled
                    .ConfigureJsonAuditLog();
            });
        }

        /// <summary>
        /// Starts the cache invalidation on a thread pool task and returns at once, so the static
        /// constructor does not wait for directory access. The task is neither awaited nor stored,
        /// so nothing observes its outcome; the catch blocks below are the only handling an error
        /// gets.
        /// </summary>
        private static void InitializeSettingsChangeObserverAsync()
        {
            Task.Run(() =>
            {
                // NOTE: we must not allow an exception to leak at all from here
                try
                {
                    // Reading the property builds the invalidator and, through it, the change
                    // notifier, domain controller finder, data access provider and persistent
                    // cache, all on this background thread. Other threads that read any singleton
                    // meanwhile wait on syncObj while this graph is built.
                    var localCacheInvalidator = DataCacheItemInvalidator;
                    localCacheInvalidator.Initialize();
                    // The settings container's distinguished name comes from AdContainerId with
                    // the arguments null and 5, and its string form is the key that is invalidated
                    // next.
                    var settingsDistinguishedName = AdContainerId
                        .GarsaviaGlobalSettingsVersion(null, 5).DistinguishedName;
                    // this ensures the next retrieval will not be cached
                    localCacheInvalidator.InvalidateCachedContainerItem(settingsDistinguishedName.ToString());
                }
                catch (Exception ex)
                {
                    // If logging the warning also throws, both the original exception and the
                    // logging exception go to the fatal logger, so neither one escapes the task.
                    try
                    {
                        LoggerService.Warn(LogEventCategory.General, LogEventFunctionalArea.Settings,
                            "Unable to invalidate cached settings: " + ex.Message);
                    }
                    catch (Exception e)
                    {
                        FatalErrorLogger.Fatal(Constants.CurrentAppTitle, Constants.CurrentAppName, ex);
                        FatalErrorLogger.Fatal(Constants.CurrentAppTitle, Constants.CurrentAppName, e);
                    }
                }
            });
        }

        #region Singleton instances
        /// <summary>
        /// One lock is shared by every singleton getter. A C# lock can be re-entered by the thread
        /// that holds it, so a getter can call other getters while holding it. The whole graph for
        /// a first read is therefore built under this single lock, and concurrent first reads of
        /// different services wait for each other.
        /// </summary>
        private static readonly object syncObj = new object();
        /// <summary>
        /// Set by the first Unload call; nothing else reads it.
        /// </summary>
        private static bool finalized;

        /// <summary>
        /// Each backing field holds one lazily built singleton. It is null until its property
        /// getter first runs, and that property's setter resets it to null; the fields are touched
        /// only inside their properties.
        /// </summary>
        private static IWmiQueryProvider instance_WmiQueryProvider;
        private static IClientTelemetryReporter instance_ClientTelemetryReporter;
        private static ICredentialProviderTestingHelper instance_CredentialProviderTestingHelper;
        private static ICredentialProviderInfoCollector instance_CredentialProviderInfoCollector;
        private static IDataCacheItemInvalidator instance_DataCacheItemInvalidator;
        private static IDateTimeProvider instance_DateTimeProvider;
        private static ILogArchiver instance_LogArchiver;
        private static INLogConfigurationBuilder instance_NLogConfigurationBuilder;
        private static ILoggerService instance_LoggerService;
        private static IDomainNameConverter instance_DomainNameConverter;
        private static IUniqueIdGenerator instance_UniqueIdGenerator;
        private static IFileOperations instance_FileOperations;
        private static IDataCache instance_DataCache;
        private static IDataCachingPolicy instance_DataCachingPolicy;
        private static IAdBlobJoiner instance_AdBlobJoiner;
        private static IAsymmetricEncryptionProvider instance_AsymmetricEncryptionProvider;
        private static IAdBlobReader instance_AdBlobReader;
        private static IAdBlobSplitter instance_AdBlobSplitter;
        private static IAdTemporaryStorageProvider instance_AdTemporaryStorageProvider;
        private static IAdBlobWriter instance_AdBlobWriter;
        private static IAdObjectSecurity instance_AdObjectSecurity;
        private static IAdServerVersionChecker instance_AdServerVersionChecker;
        private static IDomainControllerQueryProvider instance_DomainControllerQueryProvider;
        private static IDomainControllerFinder instance_DomainControllerFinder;
        private static IDns instance_Dns;
        private static IAdObjectChangeNotifier instance_AdObjectChangeNotifier;
        private static IPrincipalIdentifier instance_PrincipalIdentifier;
        private static IWrappedCredentialProviderFactory instance_WrappedCredentialProviderFactory;
        private static IDataHasher instance_DataHasher;
        private static IWebRequestCache instance_WebRequestCache;
        private static IWebProxyFactory instance_WebProxyFactory;
        private static ILdapSearchStatsAsn1Parser instance_LdapSearchStatsAsn1Parser;
        private static ILdapApiProvider instance_LdapApiProvider;
        private static ITaskTracker instance_TaskTracker;
        private static ITaskFactory instance_TaskFactory;
        private static IAdDataAccessSessionManager instance_AdDataAccessSessionManager;
        private static IGarsaviaApplicationDataSecurer instance_GarsaviaApplicationDataSecurer;
        private static IAdDataAccessProvider instance_AdDataAccessProvider;
        private static IDpapi instance_DpapiWrapper;
        private static IDataProtectionProvider instance_DataProtectionProvider;
        private static IRegistryOperations instance_RegistryOperations;
        private static IMachinePersistentSettings instance_MachinePersistentSettings;
        private static IUserEffectivePolicyIdentifier instance_UserEffectivePolicyIdentifier;
        private static IReadOnlySharedSettingsProvider instance_ReadOnlySharedSettingsProvider;
        private static IReadonlyCompositeSettingsProvider instance_ReadonlyCompositeSettingsProvider;
        private static ISymmetricEncryptionProvider instance_SymmetricEncryptionProvider;
        private static IClientLdapHelper instance_ClientLdapHelper;
        private static ISecurityProblemNotifier instance_SecurityProblemNotifier;
        private static IResilientActionExecutor instance_ResilientActionExecutor;

        /// <summary>
        /// Each singleton property follows this pattern. The getter checks and creates under
        /// syncObj, then returns the field after the lock. The setter ignores the value it is given
        /// and disposes the instance, so assigning any value, null included, tears the instance
        /// down. Constructor arguments are other properties read while the lock is held, so
        /// dependencies are built first, depth first.
        /// </summary>
        private static IWmiQueryProvider WmiQueryProvider
        {
            get
            {
                lock (syncObj)
                    if (instance_WmiQueryProvider == null)
                        instance_WmiQueryProvider = new WmiQueryProvider();
                return instance_WmiQueryProvider;
            }
            set => Cleanup(ref instance_WmiQueryProvider);
        }

        /// <summary>
        /// The reporter gets its own API client from the API client generator below, with that
        /// client's parts recorded in MiscDependencies. It gets the external process runner as a
        /// method reference rather than an instance.
        /// </summary>
        private static IClientTelemetryReporter ClientTelemetryReporter
        {
            get
            {
                lock (syncObj)
                    if (instance_ClientTelemetryReporter == null)
                        instance_ClientTelemetryReporter = new ClientTelemetryReporter(LoggerService, ReadOnlySharedSettingsProvider, GetGarsaviaClientApiClient(), DnsWrapper, DateTimeProvider, RegistryOperations, GetExternalProcessRunner, WmiQueryProvider);
                return instance_ClientTelemetryReporter;
            }
            set => Cleanup(ref instance_ClientTelemetryReporter);
        }

        private static ICredentialProviderTestingHelper CredentialProviderTestingHelper
        {
            get
            {
                lock (syncObj)
                    if (instance_CredentialProviderTestingHelper == null)
                        instance_CredentialProviderTestingHelper = new CredentialProviderTestingHelper(RegistryOperations, LoggerService);
                return instance_CredentialProviderTestingHelper;
            }
            set => Cleanup(ref instance_CredentialProviderTestingHelper);
        }

        /// <summary>
        /// Built only for the credential provider filter, which receives this instance along with
        /// registry and file operations.
        /// </summary>
        private static ICredentialProviderInfoCollector CredentialProviderInfoCollector
        {
            get
            {
                lock (syncObj)
                    if (instance_CredentialProviderInfoCollector == null)
                        instance_CredentialProviderInfoCollector = new CredentialProviderInfoCollector(RegistryOperations, FileOperations, LoggerService);
                return instance_CredentialProviderInfoCollector;
            }
            set => Cleanup(ref instance_CredentialProviderInfoCollector);
        }

        /// <summary>
        /// Built on the background settings task during start-up, so its dependency graph is
        /// usually first created on that thread.
        /// </summary>
        private static IDataCacheItemInvalidator DataCacheItemInvalidator
        {
            get
            {
                lock (syncObj)
                    if (instance_DataCacheItemInvalidator == null)
                    {
                        instance_DataCacheItemInvalidator = new DataCacheItemInvalidator(AdObjectChangeNotifier, AdDataAccessProvider, DataCache, LoggerService);
                        // SuppressFinalize tells the runtime not to run any finalizer this object
                        // has, so its cleanup comes from the setter's Cleanup call at Unload.
                        GC.SuppressFinalize(instance_DataCacheItemInvalidator);
                    }
                return instance_DataCacheItemInvalidator;
            }
            set => Cleanup(ref instance_DataCacheItemInvalidator);
        }

        private static IDateTimeProvider DateTimeProvider
        {
            get
            {
                lock (syncObj)
                    if (instance_DateTimeProvider == null)
                        instance_DateTimeProvider = new DateTimeProvider();
                return instance_DateTimeProvider;
            }
            set => Cleanup(ref instance_DateTimeProvider);
        }

        /// <summary>
        /// First read by the static constructor's purge call, after logging has been configured, so
        /// the archiver receives the already built logger.
        /// </summary>
        private static ILogArchiver LogArchiver
        {
            get
            {
                lock (syncObj)
                    if (instance_LogArchiver == null)
                        instance_LogArchiver = new LogArchiver(FileOperations, LoggerService);
                return instance_LogArchiver;
            }
            set => Cleanup(ref instance_LogArchiver);
        }

        /// <summary>
        /// Built inside the first LoggerService read. It gets GetIFileSystemWatcher as a method
        /// reference, so it can make watchers itself, and a WaitService that is created inline and
        /// is not stored in any field here.
        /// </summary>
        private static INLogConfigurationBuilder NLogConfigurationBuilder
        {
            get
            {
                lock (syncObj)
                    if (instance_NLogConfigurationBuilder == null)
                        instance_NLogConfigurationBuilder = new NLogConfigurationBuilder(FileOperations, MachinePersistentSettings, GetIFileSystemWatcher, new WaitService());
                return instance_NLogConfigurationBuilder;
            }
            set => Cleanup(ref instance_NLogConfigurationBuilder);
        }

        private static ILoggerService LoggerService
        {
            get
            {
                lock (syncObj)
                {
                    // The notifier's getter hands it this logger and so comes back here; made
                    // first, it lets that inner call build the only logger, builder and file
                    // operations.
                    var securityProblemNotifier = SecurityProblemNotifier;
                    // On the very first call, the inner call reached through the notifier has
                    // already set this field, so this branch is skipped. The branch builds the
                    // logger only when the notifier existed before the logger did.
                    if (instance_LoggerService == null)
                        instance_LoggerService = new LoggerService(NLogConfigurationBuilder);
                }
                // The field is read after the lock is released; it was assigned inside the lock,
                // either just now or by an earlier call.
                return instance_LoggerService;
            }
            set => Cleanup(ref instance_LoggerService);
        }

        private static IDomainNameConverter DomainNameConverter
        {
            get
            {
                lock (syncObj)
                    if (instance_DomainNameConverter == null)
                        instance_DomainNameConverter = new DomainNameConverter(LoggerService, DataCache, DataCachingPolicy);
                return instance_DomainNameConverter;
            }
            set => Cleanup(ref instance_DomainNameConverter);
        }

        private static IUniqueIdGenerator UniqueIdGenerator
        {
            get
            {
                lock (syncObj)
                    if (instance_UniqueIdGenerator == null)
                        instance_UniqueIdGenerator = new UniqueIdGenerator();
                return instance_UniqueIdGenerator;
            }
            set => Cleanup(ref instance_UniqueIdGenerator);
        }

        /// <summary>
        /// The logging, caching, log archiving, app data securing, info collector, composite
        /// settings and local blob storage services all receive this one instance.
        /// </summary>
        private static IFileOperations FileOperations
        {
            get
            {
                lock (syncObj)
                    if (instance_FileOperations == null)
                        instance_FileOperations = new FileOperations(SecurityProblemNotifier);
                return instance_FileOperations;
            }
            set => Cleanup(ref instance_FileOperations);
        }

        /// <summary>
        /// The persistent cache receives GetIDataCacheItem as a factory, so it can create items for
        /// keys itself. Each item gets the shared logger and date-time provider.
        /// </summary>
        private static IDataCache DataCache
        {
            get
            {
                lock (syncObj)
                    if (instance_DataCache == null)
                        instance_DataCache = new PersistentDataCache(GetIDataCacheItem, LoggerService, FileOperations);
                return instance_DataCache;
            }
            set => Cleanup(ref instance_DataCache);
        }

        private static IDataCachingPolicy DataCachingPolicy
        {
            get
            {
                lock (syncObj)
                    if (instance_DataCachingPolicy == null)
                        instance_DataCachingPolicy = new DataCachingPolicy();
                return instance_DataCachingPolicy;
            }
            set => Cleanup(ref instance_DataCachingPolicy);
        }

        private static IAdBlobJoiner AdBlobJoiner
        {
            get
            {
                lock (syncObj)
                    if (instance_AdBlobJoiner == null)
                        instance_AdBlobJoiner = new AdBlobJoiner();
                return instance_AdBlobJoiner;
            }
            set => Cleanup(ref instance_AdBlobJoiner);
        }

        private static IAsymmetricEncryptionProvider AsymmetricEncryptionProvider
        {
            get
            {
                lock (syncObj)
                    if (instance_AsymmetricEncryptionProvider == null)
                        instance_AsymmetricEncryptionProvider = new AsymmetricEncryptionProvider();
                return instance_AsymmetricEncryptionProvider;
            }
            set => Cleanup(ref instance_AsymmetricEncryptionProvider);
        }

        /// <summary>
        /// The reader and the writer below share the same asymmetric encryption provider and data
        /// hasher instances.
        /// </summary>
        private static IAdBlobReader AdBlobReader
        {
            get
            {
                lock (syncObj)
                    if (instance_AdBlobReader == null)
                        instance_AdBlobReader = new AdBlobReader(AdDataAccessProvider, LoggerService, AdBlobJoiner, AsymmetricEncryptionProvider, DataHasher);
                return instance_AdBlobReader;
            }
            set => Cleanup(ref instance_AdBlobReader);
        }

        private static IAdBlobSplitter AdBlobSplitter
        {
            get
            {
                lock (syncObj)
                    if (instance_AdBlobSplitter == null)
                        instance_AdBlobSplitter = new AdBlobSplitter();
                return instance_AdBlobSplitter;
            }
            set => Cleanup(ref instance_AdBlobSplitter);
        }

        /// <summary>
        /// Each credential builds its own temporary storage provider of this type and does not use
        /// this shared one.
        /// </summary>
        private static IAdTemporaryStorageProvider AdTemporaryStorageProvider
        {
            get
            {
                lock (syncObj)
                    if (instance_AdTemporaryStorageProvider == null)
                        instance_AdTemporaryStorageProvider = new AdTemporaryStorageProvider(AdDataAccessProvider, UniqueIdGenerator, LoggerService);
                return instance_AdTemporaryStorageProvider;
            }
            set => Cleanup(ref instance_AdTemporaryStorageProvider);
        }

        /// <summary>
        /// Reading the writer first also builds the splitter and the shared temporary storage
        /// provider, which in turn builds the unique id generator.
        /// </summary>
        private static IAdBlobWriter AdBlobWriter
        {
            get
            {
                lock (syncObj)
                    if (instance_AdBlobWriter == null)
                        instance_AdBlobWriter = new AdBlobWriter(AsymmetricEncryptionProvider, AdDataAccessProvider, DateTimeProvider, AdBlobSplitter, DataHasher, AdTemporaryStorageProvider);
                return instance_AdBlobWriter;
            }
            set => Cleanup(ref instance_AdBlobWriter);
        }

        private static IAdObjectSecurity AdObjectSecurity
        {
            get
            {
                lock (syncObj)
                    if (instance_AdObjectSecurity == null)
                        instance_AdObjectSecurity = new AdObjectSecurity(LoggerService);
                return instance_AdObjectSecurity;
            }
            set => Cleanup(ref instance_AdObjectSecurity);
        }

        private static IAdServerVersionChecker AdServerVersionChecker
        {
            get
            {
                lock (syncObj)
                    if (instance_AdServerVersionChecker == null)
                        instance_AdServerVersionChecker = new AdServerVersionChecker(AdDataAccessProvider, LoggerService, DataCache, DataCachingPolicy);
                return instance_AdServerVersionChecker;
            }
            set => Cleanup(ref instance_AdServerVersionChecker);
        }

        /// <summary>
        /// Used both by the domain controller finder and, through it, by every data access session.
        /// </summary>
        private static IDomainControllerQueryProvider DomainControllerQueryProvider
        {
            get
            {
                lock (syncObj)
                    if (instance_DomainControllerQueryProvider == null)
                        instance_DomainControllerQueryProvider = new DomainControllerQueryProvider(DataCache, DataCachingPolicy, ResilientActionExecutor);
                return instance_DomainControllerQueryProvider;
            }
            set => Cleanup(ref instance_DomainControllerQueryProvider);
        }

        /// <summary>
        /// The finder combines the query provider and the WMI provider with the cache, the caching
        /// policy and the machine settings.
        /// </summary>
        private static IDomainControllerFinder DomainControllerFinder
        {
            get
            {
                lock (syncObj)
                    if (instance_DomainControllerFinder == null)
                        instance_DomainControllerFinder = new DomainControllerFinder(DomainControllerQueryProvider, WmiQueryProvider, DataCache, DataCachingPolicy, LoggerService, MachinePersistentSettings);
                return instance_DomainControllerFinder;
            }
            set => Cleanup(ref instance_DomainControllerFinder);
        }

        private static IDns DnsWrapper
        {
            get
            {
                lock (syncObj)
                    if (instance_Dns == null)
                        instance_Dns = new DnsWrapper();
                return instance_Dns;
            }
            set => Cleanup(ref instance_Dns);
        }

        /// <summary>
        /// Built for the cache item invalidator. It uses the domain controller finder and the data
        /// access provider, so its first read builds both.
        /// </summary>
        private static IAdObjectChangeNotifier AdObjectChangeNotifier
        {
            get
            {
                lock (syncObj)
                    if (instance_AdObjectChangeNotifier == null)
                        instance_AdObjectChangeNotifier = new AdObjectChangeNotifier(DomainControllerFinder, LoggerService, AdDataAccessProvider);
                return instance_AdObjectChangeNotifier;
            }
            set => Cleanup(ref instance_AdObjectChangeNotifier);
        }

        private static IPrincipalIdentifier PrincipalIdentifier
        {
            get
            {
                lock (syncObj)
                    if (instance_PrincipalIdentifier == null)
                        instance_PrincipalIdentifier = new PrincipalIdentifier();
                return instance_PrincipalIdentifier;
            }
            set => Cleanup(ref instance_PrincipalIdentifier);
        }

        private static IWrappedCredentialProviderFactory WrappedCredentialProviderFactory
        {
            get
            {
                lock (syncObj)
                    if (instance_WrappedCredentialProviderFactory == null)
                        instance_WrappedCredentialProviderFactory = new WrappedCredentialProviderFactory(RegistryOperations, LoggerService);
                return instance_WrappedCredentialProviderFactory;
            }
            set => Cleanup(ref instance_WrappedCredentialProviderFactory);
        }

        private static IDataHasher DataHasher
        {
            get
            {
                lock (syncObj)
                    if (instance_DataHasher == null)
                        instance_DataHasher = new DataHasher();
                return instance_DataHasher;
            }
            set => Cleanup(ref instance_DataHasher);
        }

        private static IWebRequestCache WebRequestCache
        {
            get
            {
                lock (syncObj)
                    if (instance_WebRequestCache == null)
                        instance_WebRequestCache = new WebRequestCache(DataHasher, DateTimeProvider);
                return instance_WebRequestCache;
            }
            set => Cleanup(ref instance_WebRequestCache);
        }

        private static IWebProxyFactory WebProxyFactory
        {
            get
            {
                lock (syncObj)
                    if (instance_WebProxyFactory == null)
                        instance_WebProxyFactory = new WebProxyFactory();
                return instance_WebProxyFactory;
            }
            set => Cleanup(ref instance_WebProxyFactory);
        }

        /// <summary>
        /// The parser is built only for the LDAP API provider.
        /// </summary>
        private static ILdapSearchStatsAsn1Parser LdapSearchStatParser
        {
            get
            {
                lock (syncObj)
                    if (instance_LdapSearchStatsAsn1Parser == null)
                        instance_LdapSearchStatsAsn1Parser = new LdapSearchStatsAsn1Parser(LoggerService);
                return instance_LdapSearchStatsAsn1Parser;
            }
            set => Cleanup(ref instance_LdapSearchStatsAsn1Parser);
        }

        private static ILdapApiProvider LdapApiProvider
        {
            get
            {
                lock (syncObj)
                    if (instance_LdapApiProvider == null)
                        instance_LdapApiProvider = new LdapApiProvider(LoggerService, LdapSearchStatParser);
                return instance_LdapApiProvider;
            }
            set => Cleanup(ref instance_LdapApiProvider);
        }

        private static ITaskTracker TaskTracker
        {
            get
            {
                lock (syncObj)
                    if (instance_TaskTracker == null)
                        instance_TaskTracker = new TaskTracker(LoggerService, DateTimeProvider);
                return instance_TaskTracker;
            }
            set => Cleanup(ref instance_TaskTracker);
        }

        /// <summary>
        /// Holds GetTaskAction as a method reference. Each task action the factory obtains through
        /// it is a new thread wrapper that is recorded in MiscDependencies.
        /// </summary>
        private static ITaskFactory TaskFactory
        {
            get
            {
                lock (syncObj)
                    if (instance_TaskFactory == null)
                        instance_TaskFactory = new TaskFactory(GetTaskAction);
                return instance_TaskFactory;
            }
            set => Cleanup(ref instance_TaskFactory);
        }

        /// <summary>
        /// Receives GetAdDataAccessSession and GetStopwatch as method references, so it can make
        /// sessions and stopwatches itself. Each session gets the shared LDAP provider, domain
        /// controller finder and symmetric encryption provider.
        /// </summary>
        private static IAdDataAccessSessionManager AdDataAccessSessionManager
        {
            get
            {
                lock (syncObj)
                    if (instance_AdDataAccessSessionManager == null)
                        instance_AdDataAccessSessionManager = new AdDataAccessSessionManager(GetAdDataAccessSession, UniqueIdGenerator, LoggerService, GetStopwatch, DateTimeProvider, MachinePersistentSettings, WmiQueryProvider);
                return instance_AdDataAccessSessionManager;
            }
            set => Cleanup(ref instance_AdDataAccessSessionManager);
        }

        /// <summary>
        /// The property name differs from its interface type. Unload still reaches it, because it
        /// collects properties by reflection rather than by name. The GroupPrincipalFactory is
        /// created inline and is not stored in a field here.
        /// </summary>
        private static IGarsaviaApplicationDataSecurer AdObjectSecurer
        {
            get
            {
                lock (syncObj)
                    if (instance_GarsaviaApplicationDataSecurer == null)
                        instance_GarsaviaApplicationDataSecurer = new GarsaviaApplicationDataSecurer(LoggerService, AdObjectSecurity, RegistryOperations, FileOperations, new GroupPrincipalFactory());
                return instance_GarsaviaApplicationDataSecurer;
            }
            set => Cleanup(ref instance_GarsaviaApplicationDataSecurer);
        }

        /// <summary>
        /// The largest graph here. A first read builds the LDAP provider and its parser, the cache,
        /// the caching policy, the session manager, the domain name converter, the task factory,
        /// object security, the app data securer, the resilient executor and the WMI provider, all
        /// under syncObj.
        /// </summary>
        private static IAdDataAccessProvider AdDataAccessProvider
        {
            get
            {
                lock (syncObj)
                    if (instance_AdDataAccessProvider == null)
                        instance_AdDataAccessProvider = new AdDataAccessProvider(LdapApiProvider, DataCache, DataCachingPolicy, AdDataAccessSessionManager, DomainNameConverter, TaskFactory, LoggerService, AdObjectSecurity, AdObjectSecurer, ResilientActionExecutor, WmiQueryProvider);
                return instance_AdDataAccessProvider;
            }
            set => Cleanup(ref instance_AdDataAccessProvider);
        }

        private static IDpapi DpapiWrapper
        {
            get
            {
                lock (syncObj)
                    if (instance_DpapiWrapper == null)
                        instance_DpapiWrapper = new DpapiWrapper();
                return instance_DpapiWrapper;
            }
            set => Cleanup(ref instance_DpapiWrapper);
        }

        /// <summary>
        /// Built from the DPAPI wrapper and the data hasher. Reached through the local blob storage
        /// of the machine settings.
        /// </summary>
        private static IDataProtectionProvider DataProtectionProvider
        {
            get
            {
                lock (syncObj)
                    if (instance_DataProtectionProvider == null)
                        instance_DataProtectionProvider = new DataProtectionProvider(DpapiWrapper, DataHasher);
                return instance_DataProtectionProvider;
            }
            set => Cleanup(ref instance_DataProtectionProvider);
        }

        /// <summary>
        /// Takes the security problem notifier, like FileOperations. Both are first read during the
        /// logger's start-up chain.
        /// </summary>
        private static IRegistryOperations RegistryOperations
        {
            get
            {
                lock (syncObj)
                    if (instance_RegistryOperations == null)
                        instance_RegistryOperations = new RegistryOperations(SecurityProblemNotifier);
                return instance_RegistryOperations;
            }
            set => Cleanup(ref instance_RegistryOperations);
        }

        /// <summary>
        /// The LocalBlobStorage is created inline and is not kept in a field here. It uses the same
        /// registry operations and file operations instances as the rest of the resolver, plus the
        /// data protection provider.
        /// </summary>
        private static IMachinePersistentSettings MachinePersistentSettings
        {
            get
            {
                lock (syncObj)
                    if (instance_MachinePersistentSettings == null)
                        instance_MachinePersistentSettings = new MachinePersistentSettings(RegistryOperations, new LocalBlobStorage(RegistryOperations, FileOperations, DataProtectionProvider));
                return instance_MachinePersistentSettings;
            }
            set => Cleanup(ref instance_MachinePersistentSettings);
        }

        /// <summary>
        /// Used by every credential's status reporter. It gets GetStopwatch as a method reference,
        /// so it can make its own stopwatches.
        /// </summary>
        private static IUserEffectivePolicyIdentifier UserEffectivePolicyIdentifier
        {
            get
            {
                lock (syncObj)
                    if (instance_UserEffectivePolicyIdentifier == null)
                        instance_UserEffectivePolicyIdentifier = new UserEffectivePolicyIdentifier(AdDataAccessProvider, LoggerService, GetStopwatch);
                return instance_UserEffectivePolicyIdentifier;
            }
            set => Cleanup(ref instance_UserEffectivePolicyIdentifier);
        }

        private static IReadOnlySharedSettingsProvider ReadOnlySharedSettingsProvider
        {
            get
            {
                lock (syncObj)
                    if (instance_ReadOnlySharedSettingsProvider == null)
                        instance_ReadOnlySharedSettingsProvider = new ReadOnlySharedSettingsProvider(AdDataAccessProvider, DataCachingPolicy);
                return instance_ReadOnlySharedSettingsProvider;
            }
            set => Cleanup(ref instance_ReadOnlySharedSettingsProvider);
        }

        /// <summary>
        /// Combines the shared settings, the machine settings and the file operations. Each API
        /// client built below receives this one instance.
        /// </summary>
        private static IReadonlyCompositeSettingsProvider ReadonlyCompositeSettingsProvider
        {
            get
            {
                lock (syncObj)
                    if (instance_ReadonlyCompositeSettingsProvider == null)
                        instance_ReadonlyCompositeSettingsProvider = new ReadonlyCompositeSettingsProvider(ReadOnlySharedSettingsProvider, MachinePersistentSettings, FileOperations);
                return instance_ReadonlyCompositeSettingsProvider;
            }
            set => Cleanup(ref instance_ReadonlyCompositeSettingsProvider);
        }

        private static ISymmetricEncryptionProvider SymmetricEncryptionProvider
        {
            get
            {
                lock (syncObj)
                    if (instance_SymmetricEncryptionProvider == null)
                        instance_SymmetricEncryptionProvider = new SymmetricEncryptionProvider();
                return instance_SymmetricEncryptionProvider;
            }
            set => Cleanup(ref instance_SymmetricEncryptionProvider);
        }

        private static IClientLdapHelper ClientLdapHelper
        {
            get
            {
                lock (syncObj)
                    if (instance_ClientLdapHelper == null)
                        instance_ClientLdapHelper = new ClientLdapHelper(RegistryOperations, AdDataAccessProvider, CredentialProviderTestingHelper, LoggerService);
                return instance_ClientLdapHelper;
            }
            set => Cleanup(ref instance_ClientLdapHelper);
        }

        /// <summary>
        /// Reached first from the LoggerService getter. It takes its logger through a property
        /// rather than its constructor, which lets the two refer to each other.
        /// </summary>
        private static ISecurityProblemNotifier SecurityProblemNotifier
        {
            get
            {
                lock (syncObj)
                    if (instance_SecurityProblemNotifier == null)
                    {
                        // The field is assigned before Logger is set. The Logger assignment reads
                        // LoggerService, whose getter reads this property again. With the field
                        // already stored, that inner read returns it instead of building a second
                        // notifier and recursing without end.
                        instance_SecurityProblemNotifier = new SecurityProblemNotifier();
                        instance_SecurityProblemNotifier.Logger = LoggerService;
                    }
                return instance_SecurityProblemNotifier;
            }
            set => Cleanup(ref instance_SecurityProblemNotifier);
        }

        /// <summary>
        /// The domain controller query provider, the data access provider and each data access
        /// session receive this one shared instance.
        /// </summary>
        private static IResilientActionExecutor ResilientActionExecutor
        {
            get
            {
                lock (syncObj)
                    if (instance_ResilientActionExecutor == null)
                        instance_ResilientActionExecutor = new ResilientActionExecutor(LoggerService, SecurityProblemNotifier);
                return instance_ResilientActionExecutor;
            }
            set => Cleanup(ref instance_ResilientActionExecutor);
        }
        #endregion

        #region Convenience generator methods
        /// <summary>
        /// Builds a new API client stack on each call: a JSON rest client that makes web clients
        /// through GetWebClient and shares the web request cache, a testing-mode value provider,
        /// and the client that combines them with the composite settings. All three are recorded so
        /// that Unload disposes them. The telemetry reporter's first build and every credential's
        /// status reporter each call this.
        /// </summary>
        private static IGarsaviaClientApiClient GetGarsaviaClientApiClient()
        {
            var restClient = new JsonRestClient(GetWebClient, LoggerService, WebRequestCache);
            MiscDependencies.Add(restClient);
            var testingModeAdjustedValueProvider = new TestingModeAdjustedValueProvider(ReadOnlySharedSettingsProvider, MachinePersistentSettings, LoggerService);
            MiscDependencies.Add(testingModeAdjustedValueProvider);
            var dependency = new GarsaviaClientApiClient(restClient, ReadonlyCompositeSettingsProvider, testingModeAdjustedValueProvider, LoggerService);
            MiscDependencies.Add(dependency);
            return dependency;
        }

        /// <summary>
        /// Called through the credential factory for each wrapped credential. Each object created
        /// here is recorded in MiscDependencies, so the list grows with every credential until
        /// Unload.
        /// </summary>
        private static IGarsaviaCredentialProviderCredential GetGarsaviaCredentialProviderCredential(ICredentialProviderCredential2 credential2)
        {
            // Creates and records a new logging reporter on every invocation, so each component
            // that invokes it gets a separate reporter.
            Func<IAdAccessIssueStatusReporter> getAdAccessIssueReporter = () =>
            {
                var dependency = new AdAccessIssueLoggingReporter(LoggerService, TaskFactory);
                MiscDependencies.Add(dependency);
                return dependency;
            };

            // Shared singletons, such as the data access provider, are passed in, while the
            // finders, temporary storage and providers built here belong to this one credential.
            var policyEntityFinder = new EntityFinder(LoggerService, AdDataAccessProvider, getAdAccessIssueReporter);
            MiscDependencies.Add(policyEntityFinder);
            var temporaryStorageProvider = new AdTemporaryStorageProvider(AdDataAccessProvider, UniqueIdGenerator, LoggerService);
            MiscDependencies.Add(temporaryStorageProvider);
            // The password-policy provider is given its own finder and temporary storage. A
            // separate finder, entityFinder, is created next.
            var passwordPolicyProvider = new DomainPasswordPolicyProvider(policyEntityFinder, temporaryStorageProvider, LoggerService, AdDataAccessProvider, DataCachingPolicy);
            MiscDependencies.Add(passwordPolicyProvider);
            var entityFinder = new EntityFinder(LoggerService, AdDataAccessProvider, getAdAccessIssueReporter);
            MiscDependencies.Add(entityFinder);
            // The status reporter uses the password-policy provider and gets its own API client
            // from GetGarsaviaClientApiClient.
            var statusReporter = new StatusReporter(LoggerService, GetGarsaviaClientApiClient(), AdDataAccessProvider, PrincipalIdentifier, passwordPolicyProvider, ReadOnlySharedSettingsProvider, DomainNameConverter, UserEffectivePolicyIdentifier, getAdAccessIssueReporter);
            MiscDependencies.Add(statusReporter);
            // The credential receives method references for cancellation token sources and
            // stopwatches, so it makes its own on demand. It also receives the shared testing
            // helper and LDAP helper.
            var dependency = new GarsaviaCredentialProviderCredential(credential2, LoggerService, statusReporter, GetICancellationTokenSource, GetStopwatch, CredentialProviderTestingHelper, ClientLdapHelper);
            MiscDependencies.Add(dependency);
            return dependency;
        }

        /// <summary>
        /// The factory given to the NLog configuration builder; each call returns a new watcher,
        /// which is not recorded in MiscDependencies.
        /// </summary>
        private static IFileSystemWatcher GetIFileSystemWatcher()
        {
            return new FileSystemWatcherWrapper();
        }
        /// <summary>
        /// The factory given to each JSON rest client. Each call makes a new web client with the
        /// shared proxy factory, registry operations and logger, and the web client is not recorded
        /// here.
        /// </summary>
        private static IWebClient GetWebClient()
        {
            return new WebClientWrapper(WebProxyFactory, RegistryOperations, LoggerService);
        }

        /// <summary>
        /// The factory given to the telemetry reporter; each call returns a new runner, which is
        /// not recorded in MiscDependencies.
        /// </summary>
        private static IExternalProcessRunner GetExternalProcessRunner()
        {
            return new ExternalProcessRunner();
        }

        /// <summary>
        /// The item factory for the persistent cache. The key passed in goes to the new item along
        /// with the shared logger and date-time provider.
        /// </summary>
        private static IDataCacheItem GetIDataCacheItem(string key)
        {
            return new DataCacheItem(LoggerService, DateTimeProvider, key);
        }

        /// <summary>
        /// The factory given to each credential; each call returns a new token source, which is not
        /// recorded in MiscDependencies.
        /// </summary>
        private static ICancellationTokenSource GetICancellationTokenSource()
        {
            return new CancellationTokenSourceWrapper();
        }

        /// <summary>
        /// Given as a method reference to the session manager, the user policy identifier, each
        /// credential and each data access session; every call returns a new stopwatch.
        /// </summary>
        private static IStopwatch GetStopwatch()
        {
            return new StopwatchWrapper();
        }

        /// <summary>
        /// The session factory for the session manager. Options and id come from the manager, and
        /// every session also gets the shared resilient executor and logger.
        /// </summary>
        private static IAdDataAccessSession GetAdDataAccessSession(AdDataAccessSessionOptions options, string id)
        {
            return new AdDataAccessSession(LdapApiProvider, DomainControllerFinder, SymmetricEncryptionProvider, GetStopwatch, LoggerService, ResilientActionExecutor, options, id);
        }

        /// <summary>
        /// Unlike the other factories in this region, it records each thread wrapper it creates, so
        /// Unload disposes them.
        /// </summary>
        private static ITaskAction GetTaskAction()
        {
            var dependency = new ThreadWrapper(LoggerService, TaskTracker);
            MiscDependencies.Add(dependency);
            return dependency;
        }
        #endregion
        #region Dispose helpers
        /// <summary>
        /// Objects that do not implement IDisposable are skipped by the as cast. A Dispose that
        /// throws is sent to the fatal logger and swallowed, so the loops in Unload keep going past
        /// it.
        /// </summary>
        private static void TryDispose(object dep)
        {
            if (dep == null) return;
            try
            {
                (dep as IDisposable)?.Dispose();
            }
            catch (Exception e)
            {
                FatalErrorLogger.Fatal(Constants.CurrentAppTitle, Constants.CurrentAppName, e);
            }
        }

        /// <summary>
        /// Takes the field by reference, so the setter's own backing field is nulled and the next
        /// getter read builds a new instance. The class constraint is what allows the null
        /// assignment.
        /// </summary>
        private static void Cleanup<T>(ref T dep) where T : class
        {
            TryDispose(dep);
            dep = null;
        }

        /// <summary>
        /// Holds the per-call objects from the resolve and generator methods until Unload disposes
        /// them. Synchronized wraps the list so each Add, ToArray and Clear runs under the list's
        /// own lock. Nothing removes entries before Unload, so the list grows with every filter,
        /// credential, API client and thread wrapper created.
        /// </summary>
        private static readonly ArrayList MiscDependencies = ArrayList.Synchronized(new ArrayList());
        #endregion
    }
}
