/*
 * Exposes a COM credential provider that passes each ICredentialProvider call to an inner
 * provider, which is built around a wrapped provider, and falls back to a system password provider
 * when setup or a call fails. The constructor registers services and runs DoInitialize. Every
 * public method first calls EnsureInitialized, which rebuilds everything after UnAdvise has torn
 * it down. GetEffectiveProvider then picks the inner or the system provider from the failedOver
 * flag. On an exception, HandleFailOver sets that flag once and calls the same public method
 * again, so the retry reaches the system provider. Methods with ref or out parameters retry
 * through RefWrapper overloads whose values are copied back.
 */
using Autofac;
using ZenveLin.Abstract;
using ZenveLin.Interop;
using ZenveLin.Models;
using GarsaviaClientSharedCode.Abstract;
using GarsaviaSharedCode;
using GarsaviaSharedCode.Abstract;
using GarsaviaSharedCode.Abstract.Ldap;
using GarsaviaSharedCode.Concrete.Wrappers.DotNetFramework;
using GarsaviaSharedCode.Models;
using GarsaviaSharedCode.Models.Ldap;
using System;
using System.Runtime.InteropServices;
using Constants = GarsaviaSharedCode.Constants;

namespace ZenveLin
{
	[ComVisible(true)]
	[Guid("C6522CF0-8F6E-4E5A-BC65-9D3B7E8390C2")]
	[ClassInterface(ClassInterfaceType.None)]
	[ProgId("GarsaviaClient.PasswordCredentialProvider")]
	public class CredentialProvider : ICredentialProvider, ICredentialProviderSetUserArray
	{
		/// <summary>
		/// E_FAIL, returned when neither the effective provider nor a failover retry can answer the
		/// call.
		/// </summary>
		private const int HResultFailure = unchecked((int)0x80004005);

		/// <summary>
		/// E_NOTIMPL, returned by SetUserArray when the effective provider lacks
		/// ICredentialProviderSetUserArray.
		/// </summary>
		private const int HResultNotImplemented = unchecked((int)0x80004001);

		/// <summary>
		/// Serializes the disposed check and the rebuild in EnsureInitialized.
		/// </summary>
		private readonly object syncObject;

		/// <summary>
		/// Replaced by a fresh registration each time EnsureInitialized rebuilds after disposal.
		/// </summary>
		private IContainer container;

		/// <summary>
		/// Receives calls while failedOver is false; built in DoInitialize around wrappedProvider.
		/// </summary>
		private IGarsaviaCredentialProvider innerProvider;

		private ICredentialProvider wrappedProvider;

		/// <summary>
		/// IUnknown pointer holding its own COM reference from GetIUnknownForObject, released in
		/// DisposeAllResources.
		/// </summary>
		private IntPtr wrappedProviderPtr;

		/// <summary>
		/// Target of every call once failedOver is set; also wrapped itself when no other provider
		/// is configured or can be created.
		/// </summary>
		private ICredentialProvider systemProvider;

		private IntPtr systemProviderPtr;

		private ILoggerService logger;

		private ILdapTracer ldapTracer;
		private LdapTraceConfig ldapTraceConfig;

		private ICredentialProviderTestingHelper testingHelper;

		private IGlobalSettingsRepository settingsRepository;

		private IGarsaviaLicenseManager licenseManager;

		/// <summary>
		/// Set by HandleFailOver or when no settings are cached, and cleared only when
		/// EnsureInitialized rebuilds after disposal.
		/// </summary>
		private bool failedOver;

		private ICredentialProviderEvents events;

		private IntPtr eventsPtr;

		/// <summary>
		/// Set in the finally of DisposeAllResources even if cleanup threw, so the next call always
		/// reinitializes.
		/// </summary>
		private bool disposed;

		/// <summary>
		/// True only when DoInitialize created the inner provider.
		/// </summary>
		private bool initialized;

		public CredentialProvider()
		{
			this.syncObject = new object();

			ContainerRegistration.InitGlobalNames();

			Utilities.WriteClientEventToWinAppLog("CredentialProvider.ctor");

			// Exceptions are logged and swallowed so COM activation still yields an object; later
			// calls return E_FAIL unless a system provider exists to fail over to.
			try
			{
				this.container = ContainerRegistration.RegisterServices();

				this.DoInitialize();
			}
			catch (Exception ex)
			{
				FatalErrorLogger.Fatal(Constants.CurrentAppTitle, Constants.CurrentAppName, ex);
                Utilities.WriteClientEventToWinAppLog(ex.ToString());

				if (this.ldapTracer != null && this.ldapTraceConfig?.Enabled == true)
				{
					this.ldapTracer.Stop();
				}
			}
		}

		/// <summary>
		/// Only logs; COM references are released by DisposeAllResources, not here.
		/// </summary>
		~CredentialProvider()
		{
            Utilities.WriteClientEventToWinAppLog(nameof(CredentialProvider) + ".~" + nameof(CredentialProvider));
		}

		public int SetUsageScenario(_CREDENTIAL_PROVIDER_USAGE_SCENARIO cpus, uint dwFlags)
		{
			// Example: DoInitialize created the system provider but not the inner one.
			// HandleFailOver sets failedOver and re-enters, and EnsureInitialized now returns true
			// because failedOver is set and systemProvider is not null, so the retry calls the
			// system provider.
			if (!this.EnsureInitialized())
				return this.systemProvider != null ? HandleFailOver(() => this.SetUsageScenario(cpus, dwFlags)) : HResultFailure;

			try
			{
				return GetEffectiveProvider().SetUsageScenario(cpus, dwFlags);
			}
			catch (Exception e)
			{
                return HandleFailOver(e, () => this.SetUsageScenario(cpus, dwFlags));
			}
		}

		public int SetSerialization(ref _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcs)
		{
			// this method requires a ref parameter - allow for failover with wrapped
			var wrappedArgs = new RefWrapper<_CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION>(pcpcs);

			if (!this.EnsureInitialized())
				return this.systemProvider != null ? HandleFailOver(() => this.SetSerialization(wrappedArgs)) : HResultFailure;

			try
			{
				// The provider gets a local copy, so any change it makes to the structure is not
				// written back to pcpcs.
				var serialization = pcpcs;
				return GetEffectiveProvider().SetSerialization(ref serialization);
			}
			catch (Exception e)
			{
                return HandleFailOver(e, () => this.SetSerialization(wrappedArgs));
			}
		}

		public int Advise(ICredentialProviderEvents pcpe, ulong upAdviseContext)
		{
			if (!this.EnsureInitialized())
				return this.systemProvider != null ? HandleFailOver(() => this.Advise(pcpe, upAdviseContext)) : HResultFailure;

			try
			{
				// A null pcpe is still passed on, but replaces neither the stored events object
				// nor its pointer.
				if (pcpe != null)
				{
					// GetIUnknownForObject adds a COM reference. UnAdvise releases it and clears
					// both fields; one left by an earlier Advise is released here first.
					if (this.eventsPtr != IntPtr.Zero)
						Marshal.Release(this.eventsPtr);

					this.events = pcpe;

					this.eventsPtr = Marshal.GetIUnknownForObject(pcpe);
				}

				return GetEffectiveProvider().Advise(pcpe, upAdviseContext);
			}
			catch (Exception e)
			{
                return HandleFailOver(e, () => this.Advise(pcpe, upAdviseContext));
			}
		}

		public int UnAdvise()
		{
			if(!this.EnsureInitialized())
                return this.systemProvider != null ? HandleFailOver(this.UnAdvise) : HResultFailure;

			try
			{
				// The provider is told first. The events reference is released next, and then
				// everything is torn down, so the next call rebuilds from a new container.
				var result = GetEffectiveProvider().UnAdvise();

				if(this.events != null && this.eventsPtr != IntPtr.Zero)
				{
					Marshal.Release(eventsPtr);

					this.eventsPtr = IntPtr.Zero;
					this.events = null;
				}

				this.DisposeAllResources();

				// Testing showed that credential provider isn't being disposed until the CredUI is being disposed
				// Forcing GC to clear all references to make sure most resources are released before the credui process is to clear to do cleanup
				Utilities.ForceGarbageCollectionAndWait();

				return result;
			}
			catch(Exception e)
			{
				return HandleFailOver(e, this.UnAdvise);
			}
		}

		public int GetFieldDescriptorCount(out uint pdwCount)
		{
			// Out parameters must be assigned before any return; the wrapper starts from these
			// defaults.
			pdwCount = default(uint);

			// this method requires an out parameter - allow for failover with wrapped
			var wrappedArgs = new RefWrapper<uint>(pdwCount);

			int result;
			if (!this.EnsureInitialized())
			{
				result = this.systemProvider != null ? HandleFailOver(() => this.GetFieldDescriptorCount(wrappedArgs)) : HResultFailure;
				// The retry wrote into the wrapper's field, so its value becomes the caller's out
				// result.
				pdwCount = wrappedArgs.Value;
				return result;
			}

			try
			{
				return GetEffectiveProvider().GetFieldDescriptorCount(out pdwCount);
			}
			catch(Exception e)
			{
				result = HandleFailOver(e, () => this.GetFieldDescriptorCount(wrappedArgs));
				pdwCount = wrappedArgs.Value;
				return result;
			}
		}

		public int GetFieldDescriptorAt(uint dwIndex, [Out] IntPtr ppcpfd)
		{
			if (!this.EnsureInitialized())
				return this.systemProvider != null ? HandleFailOver(() => this.GetFieldDescriptorAt(dwIndex, ppcpfd)) : HResultFailure;

			try
			{
                return GetEffectiveProvider().GetFieldDescriptorAt(dwIndex, ppcpfd);
			}
			catch(Exception e)
			{
                return HandleFailOver(e, () => this.GetFieldDescriptorAt(dwIndex, ppcpfd));
			}
		}

		public int GetCredentialCount(out uint pdwCount, out uint pdwDefault, out int pbAutoLogonWithDefault)
		{
			pdwCount = default(uint);
			pdwDefault = default(uint);
			pbAutoLogonWithDefault = default(int);

			// this method requires an 3 out parameter - allow for failover with wrapped
			var wrappedArgs = new RefWrapper<uint, uint, int>(pdwCount, pdwDefault, pbAutoLogonWithDefault);

			int result;
			if (!this.EnsureInitialized())
			{
				// The failover retry fills the wrapper's three fields, which are then copied into
				// the three out parameters together.
				result = this.systemProvider != null ? HandleFailOver(() => this.GetCredentialCount(wrappedArgs)) : HResultFailure;
				(pdwCount, pdwDefault, pbAutoLogonWithDefault) = (wrappedArgs.Value0, wrappedArgs.Value1, wrappedArgs.Value2);
				return result;
			}

			try
			{
				return GetEffectiveProvider().GetCredentialCount(out pdwCount, out pdwDefault, out pbAutoLogonWithDefault);
			}
			catch(Exception e)
			{
                result = HandleFailOver(e, () => this.GetCredentialCount(wrappedArgs));
				(pdwCount, pdwDefault, pbAutoLogonWithDefault) = (wrappedArgs.Value0, wrappedArgs.Value1, wrappedArgs.Value2);
				return result;
			}
		}

		public int GetCredentialAt(uint dwIndex, out ICredentialProviderCredential ppcpc)
		{
			ppcpc = null;

			// this method requires an out parameter - allow for failover with wrapped
			var wrappedArgs = new RefWrapper<uint, ICredentialProviderCredential>(dwIndex, ppcpc);

			int result;
			if (!this.EnsureInitialized())
			{
				result = this.systemProvider != null ? HandleFailOver(() => this.GetCredentialAt(wrappedArgs)) : HResultFailure;
				ppcpc = wrappedArgs.Value1;
				return result;
			}

			try
			{
				// Test hooks run only for index 0. A configured scenario throws here, which
				// exercises the catch and failover path.
				if (dwIndex == 0)
				{
					this.testingHelper.ExecuteTestThrowIfScenarioConfigured(TestScenario.CredProv_FailOnGetCredentialAt_0);
					this.testingHelper.ExecuteTestThrowIfScenarioConfigured(TestScenario.CredProv_FailOnGetCredentialAt_0_Catastrophically);
				}

				return GetEffectiveProvider().GetCredentialAt(dwIndex, out ppcpc);
			}
			catch(Exception e)
			{
                result = HandleFailOver(e, () => this.GetCredentialAt(wrappedArgs));
				ppcpc = wrappedArgs.Value1;
				return result;
			}
		}

		public int SetUserArray(ICredentialProviderUserArray users)
		{
			if (!this.EnsureInitialized())
				return this.systemProvider != null ? HandleFailOver(() => this.SetUserArray(users)) : HResultFailure;

			try
			{
				// A provider without ICredentialProviderSetUserArray gives E_NOTIMPL rather than
				// an exception, so this case does not fail over.
				return (GetEffectiveProvider() as ICredentialProviderSetUserArray)?.SetUserArray(users) ?? HResultNotImplemented;
			}
			catch(Exception e)
			{
				return HandleFailOver(e, () => this.SetUserArray(users));
			}
		}

		/// <summary>
		/// Runs at most once per initialization because of the disposed flag. Order: stop the
		/// tracer, dispose the inner provider, dispose the container, then release the COM
		/// pointers. The events object is left alone.
		/// </summary>
		private void DisposeAllResources()
		{
			if (disposed)
				// don't deal with disposal further until code reinitializes
				return;

            Utilities.WriteClientEventToWinAppLog($"ENTER {nameof(CredentialProvider)}.{nameof(DisposeAllResources)}");

			// NOTE - don't dispose events - it is disposed outside of the provider
			// the events object is used in handling some inner provider events like the request to show options flyout to admin

			try
			{
				if (this.ldapTraceConfig.Enabled)
				{
                    Utilities.WriteClientEventToWinAppLog($"{nameof(CredentialProvider)}.{nameof(DisposeAllResources)} - Before stop ldap tracer");

                    this.ldapTracer.Stop();
					this.ldapTracer = null;
				}

                Utilities.WriteClientEventToWinAppLog($"{nameof(CredentialProvider)}.{nameof(DisposeAllResources)} - Before dispose inner provider");

                // The inner provider came from a factory resolved from the container, so it is
                // disposed before the container.
                this.innerProvider?.Dispose();
				this.innerProvider = null;

                Utilities.WriteClientEventToWinAppLog($"{nameof(CredentialProvider)}.{nameof(DisposeAllResources)} - Before dispose container");

                ContainerRegistration.DisposeContainer();
				this.container = null;

                Utilities.WriteClientEventToWinAppLog($"{nameof(CredentialProvider)}.{nameof(DisposeAllResources)} - Before NULL fields");

                this.testingHelper = null;

                // GetIUnknownForObject added one reference per pointer. When wrappedProvider is
                // the system provider itself, each pointer still holds its own reference, so both
                // are released.
                if (this.wrappedProviderPtr != IntPtr.Zero)
					Marshal.Release(this.wrappedProviderPtr);
				this.wrappedProviderPtr = IntPtr.Zero;

				this.wrappedProvider = null;

				if (this.systemProviderPtr != IntPtr.Zero)
					Marshal.Release(this.systemProviderPtr);
				this.systemProviderPtr = IntPtr.Zero;

				this.systemProvider = null;

				this.logger = null;
			}
			catch (Exception ex)
			{
                FatalErrorLogger.Fatal(Constants.CurrentAppTitle, Constants.CurrentAppName, ex);
                Utilities.WriteClientEventToWinAppLog($"{ex}");
			}
			finally
			{
				this.disposed = true;
			}
            
            Utilities.WriteClientEventToWinAppLog($"EXIT {nameof(CredentialProvider)}.{nameof(DisposeAllResources)}");
		}

		/// <summary>
		/// Callers reach this only after EnsureInitialized returned true.
		/// </summary>
		private ICredentialProvider GetEffectiveProvider()
		{
			return !this.failedOver ? this.innerProvider : this.systemProvider;
		}

		private bool EnsureInitialized()
		{
			lock(this.syncObject)
			{
				if(this.disposed)
				{
					// Was disposed before - reinitialize and clear flag
					this.container = ContainerRegistration.RegisterServices();

					// Clear flags so everything can initialize
					this.disposed = false;
					// Cleared so the rebuilt inner provider is tried before the system provider
					// again.
					this.failedOver = false;

					DoInitialize();
				}

				// This is false when DoInitialize threw or could not create the inner provider.
				// Callers then take the failover path, whose retry passes here once the system
				// provider exists.
				return this.initialized || this.failedOver && this.systemProvider != null;
			}
		}

		/// <summary>
		/// Resolves services, syncs the license status, then builds the system, wrapped and inner
		/// providers in that order. An exception sets initialized to false, and fields assigned
		/// before the throw keep their values.
		/// </summary>
		private void DoInitialize()
		{
			var initializeStopwatch = new StopwatchWrapper();
			initializeStopwatch.Start();

			try
			{
				// Resolved first so the finally block can log timing; it uses a null check there
				// in case this resolve throws.
				this.logger = this.container.Resolve<ILoggerService>();

				this.ldapTracer = this.container.Resolve<ILdapTracer>();
				this.ldapTraceConfig = this.ldapTracer.LoadTraceConfig();

				// Tracing starts only when its config is enabled; DisposeAllResources checks the
				// same flag before stopping it.
				if (this.ldapTraceConfig.Enabled)
					this.ldapTracer.Start(this.ldapTraceConfig.TraceFlags, TimeSpan.FromMinutes(this.ldapTraceConfig.SessionTimeoutMins));

				this.testingHelper = this.container.Resolve<ICredentialProviderTestingHelper>();

				this.settingsRepository = this.container.Resolve<IGlobalSettingsRepository>();

				this.licenseManager = this.container.Resolve<IGarsaviaLicenseManager>();
				this.licenseManager.SynchronizeAccountStatus();

				var currentUsername = Utilities.GetCurrentProcessUsername(logger);

				logger.Info(LogEventCategory.Service, LogEventFunctionalArea.Client, new String('-', 120));
				this.logger.Info(LogEventCategory.Service, LogEventFunctionalArea.Client, "New credential provider initialization");
				this.logger.Info(LogEventCategory.Service, LogEventFunctionalArea.Client, $"Current Process User: {currentUsername}");
				logger.Info(LogEventCategory.Service, LogEventFunctionalArea.Client, new String('-', 120));

				// Without cached settings the call path fails over at once. The wrapped provider
				// GUID stays null, so the system provider gets wrapped. The inner provider is
				// still built and initialized is set, but GetEffectiveProvider returns the system
				// provider.
				if(!this.settingsRepository.HasSettings)
				{
					this.failedOver = true;

                    this.logger.Info(LogEventCategory.Service, LogEventFunctionalArea.Client, "No previous settings were cached. System default credential provider will be used.");
                }

				TryStartCacheSettingsAndTelemetryReport();

				this.testingHelper.ExecuteTestThrowIfScenarioConfigured(TestScenario.CredProv_FailDirectCtorInit_Stage3);

				var factory = this.container.Resolve<IWrappedCredentialProviderFactory>();
				// Example: with failedOver set the GUID is null, so the branch at 448 wraps the
				// system provider under its own CLSID.
				var wrappedProviderGuid = !this.failedOver ? factory.GetWrappedProviderGuid() : default(Guid?);

				// When this returns null, no wrapped provider is chosen, so the check at 471 fails
				// and initialized stays false.
				this.systemProvider = factory.CreateSystemProvider();

				// If the system provider was successfully created, store it's pointer so we can clear that pointer during cleanup
				if(this.systemProvider != null)
				{
					this.systemProviderPtr = Marshal.GetIUnknownForObject(this.systemProvider);

					logger.Info(LogEventCategory.Service, LogEventFunctionalArea.Client, $"Created default system password provider.");

					if (wrappedProviderGuid == null)
					{
						logger.Info(LogEventCategory.Service, LogEventFunctionalArea.Client, $"No valid wrapped credential provider GUID was specified, Wrapping default system password provider.");
						this.wrappedProvider = this.systemProvider;
						wrappedProviderGuid = ComConstants.SystemPasswordCredentialProviderClsid;
					}
					else
					{
						// A configured provider that cannot be created falls back to wrapping the
						// system provider instead of failing initialization.
						this.wrappedProvider = factory.CreateWrappedProvider(wrappedProviderGuid.Value);

						if (this.wrappedProvider == null)
						{
							logger.Info(LogEventCategory.Service, LogEventFunctionalArea.Client, $"Could not create specified provider ({wrappedProviderGuid.Value}). Wrapping default system password provider.");
							this.wrappedProvider = this.systemProvider;
							wrappedProviderGuid = ComConstants.SystemPasswordCredentialProviderClsid;
						}
						else
						{
							logger.Info(LogEventCategory.Service, LogEventFunctionalArea.Client, $"Created credential provider ({wrappedProviderGuid.Value}). Wrapping this provider instance.");
						}
					}
				}

				if(this.wrappedProvider != null && wrappedProviderGuid != null)
				{
					// A separate reference on the wrapped object, released in DisposeAllResources.
					this.wrappedProviderPtr = Marshal.GetIUnknownForObject(this.wrappedProvider);

					// Create the inner Garsavia provider to wrap the wrapped provider
					var innerProviderFactoryMethod = this.container.Resolve<Func<ICredentialProvider, Guid, IGarsaviaCredentialProvider>>();

					// The factory is resolved as a Func so the wrapped provider and its GUID can
					// be passed in at creation time.
					this.innerProvider = innerProviderFactoryMethod(this.wrappedProvider, wrappedProviderGuid.Value);

					logger.Info(LogEventCategory.Service, LogEventFunctionalArea.Client, $"Created Garsavia credential provider.");

					// Only mark initialized if inner provider was created successfully
					this.initialized = true;
				}
				else
				{
					logger.Critical(LogEventCategory.Service, LogEventFunctionalArea.Client, $"Failed to initialize Garsavia credential provider.");

					this.initialized = false;
				}
			}
			catch(Exception e)
			{
                FatalErrorLogger.Fatal(Constants.CurrentAppTitle, Constants.CurrentAppName, e);
				
				this.initialized = false;
			}
			finally
			{
				// Timing is logged whether initialization succeeded or threw.
				initializeStopwatch.Stop();

                this.logger?.Info(LogEventCategory.Service, LogEventFunctionalArea.Client, $"{nameof(CredentialProvider)} initialization took: " + initializeStopwatch.GetElapsedText());
            }
		}

        /// <summary>
        /// Resolve or invoke failures are logged and swallowed, so initialization goes on whatever
        /// happens here.
        /// </summary>
        private void TryStartCacheSettingsAndTelemetryReport()
        {
            // If attempt to cache settings and send telemetry fails, it shouldn't stop the process - log the failure and move on
            try
            {
                var utilityInvoker = this.container.Resolve<IClientUtilityInvoker>();
                utilityInvoker.InvokeDisconnectedAsync("cache-settings-and-report-telemetry");
            }
            catch (Exception exception)
            {
                Utilities.WriteClientEventToWinAppLog($"Failed to cache latest settings and post telemetry.\r\n\r\n{exception}");
                FatalErrorLogger.Fatal(Constants.CurrentAppTitle, Constants.CurrentAppName, exception);
            }
        }

		/// <summary>
		/// Retry entry points. Each hands the wrapper's fields to the public method as its ref or
		/// out arguments, so the results land in the wrapper for the caller to copy back.
		/// </summary>
		private int SetSerialization(RefWrapper<_CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION> wrappedArgs) => this.SetSerialization(ref wrappedArgs.Value);

		private int GetFieldDescriptorCount(RefWrapper<uint> wrappedArgs) => this.GetFieldDescriptorCount(out wrappedArgs.Value);

		private int GetCredentialCount(RefWrapper<uint, uint, int> wrappedArgs) => this.GetCredentialCount(out wrappedArgs.Value0, out wrappedArgs.Value1, out wrappedArgs.Value2);

		private int GetCredentialAt(RefWrapper<uint, ICredentialProviderCredential> wrappedArgs) => this.GetCredentialAt(wrappedArgs.Value0, out wrappedArgs.Value1);

		/// <summary>
		/// Already failed over: returns failedOverResult without retrying. Otherwise the exception,
		/// if any, is logged, the provider is marked failed over and the same call is run again
		/// through the public entry point, which rechecks initialization and then reaches the
		/// system provider.
		/// </summary>
		private int HandleFailOver(Exception ex, Func<int> function, int failedOverResult = HResultFailure)
		{
			if(ex != null) 
				FatalErrorLogger.Fatal(Constants.CurrentAppTitle, Constants.CurrentAppName, ex);

			// Stops recursion. If the retried call throws again, failedOver is already true, so
			// this returns E_FAIL instead of looping.
			if (this.failedOver)
				return failedOverResult;

			// Set before invoking so the re-entered call sees it and GetEffectiveProvider returns
			// the system provider.
			this.failedOver = true;
			return function.Invoke();
		}

		private int HandleFailOver(Func<int> function, int failedOverResult = HResultFailure)
		{
            // Used when initialization failed without an exception; nothing is logged, and the
            // failover logic is the same.
            return HandleFailOver(null, function, failedOverResult);
		}
	}
}
