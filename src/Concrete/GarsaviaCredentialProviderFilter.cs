/*
 * Implements the Windows credential provider filter for the Garsavia client. Filter reads the
 * provider state once per call and, together with the usage scenario, switches the Garsavia
 * provider on or off and blocks every other allowed provider that is not on the effective
 * whitelist while Garsavia is active. UpdateRemoteCredential copies an incoming remote-logon
 * serialization into a new buffer stamped with the Garsavia CLSID, unless the input is empty or
 * Garsavia is disabled. Both methods use the services passed to the constructor, which Dispose
 * clears.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using ZenveLin.Abstract;
using ZenveLin.Interop;
using ZenveLin.Models;
using GarsaviaClientSharedCode.Abstract;
using GarsaviaClientSharedCode.Models;
using GarsaviaSharedCode;
using GarsaviaSharedCode.Abstract;
using GarsaviaSharedCode.Models;

namespace ZenveLin.Concrete
{
    [ComVisible(false)]
    public class GarsaviaCredentialProviderFilter : IGarsaviaCredentialProviderFilter, IDisposable
    {
        /// <summary>
        /// HRESULT returned when UpdateRemoteCredential hands the input back unchanged; S_OK means
        /// a rewritten copy was produced.
        /// </summary>
        private const int E_NOTIMPL = unchecked((int)0x80004001);
        private const int S_OK = 0;

        private IGarsaviaCredentialProviderStateService stateService;
        private ILoggerService loggerService;

        public GarsaviaCredentialProviderFilter(IGarsaviaCredentialProviderStateService stateService, ILoggerService loggerService)
        {
            this.stateService = stateService;
            this.loggerService = loggerService;
        }

        /// <summary>
        /// Only drops the service references; Filter and UpdateRemoteCredential use them without
        /// null checks, so neither may be called after Dispose.
        /// </summary>
        public void Dispose()
        {
            this.stateService = null;
            this.loggerService = null;
        }

        /// <summary>
        /// Edits allowed in place for the first providerCount entries, so both arrays must hold at
        /// least that many. Returns true when the Garsavia entry is present or another provider was
        /// turned off. Example: CPUS_LOGON with Garsavia enabled and providers [Garsavia, W
        /// (whitelisted, allowed), X (not whitelisted, allowed)] gives allowed [true, true, false]
        /// and returns true; under CPUS_CREDUI only the Garsavia entry changes, to false.
        /// </summary>
        public bool Filter(_CREDENTIAL_PROVIDER_USAGE_SCENARIO cpus, uint flags, uint providerCount, Guid[] providerClassIds, bool[] allowed)
        {
            loggerService.Trace(
                LogEventCategory.Register,
                LogEventFunctionalArea.Client,
                $"Enter {GetType().Name}.{nameof(IGarsaviaCredentialProviderFilter.Filter)} {nameof(cpus)}: {cpus}, {nameof(flags)}: {flags}, {nameof(providerCount)}: {providerCount}");

            //Handle unsupported scenarios
            bool scenarioSupported;
            switch (cpus)
            {
                case _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_INVALID:
                case _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI:
                    scenarioSupported = false;
                    this.loggerService.Info(LogEventCategory.Register, LogEventFunctionalArea.Client, "Scenario is not supported. Garsavia Client will be disabled.");
                    break;
                default:
                    scenarioSupported = true;
                    break;
            }

            bool updated = false;
            // Read once so every provider in this call is judged against the same enabled flag and
            // whitelist.
            GarsaviaProviderState curState = stateService.GetGarsaviaProviderState();

            for (int i = 0; i < providerCount; i++)
            {
                //Enable or disable Garsavia Client
                if (string.Equals(providerClassIds[i].ToString(), ComConstants.GarsaviaCredentialProviderClsid.ToString(), StringComparison.OrdinalIgnoreCase))
                {
                    // The Garsavia entry is overwritten whatever value the caller passed, and it
                    // always counts as an update.
                    if (!scenarioSupported || !curState.GarsaviaProviderEnabled)
                    {
                        allowed[i] = false;
                        this.loggerService.Info(
                            LogEventCategory.Register,
                            LogEventFunctionalArea.Client,
                            $"Disallowing Garsavia password provider ({ComConstants.GarsaviaCredentialProviderClsid})");
                    }
                    else
                    {
                        allowed[i] = true;
                        this.loggerService.Info(
                            LogEventCategory.Register,
                            LogEventFunctionalArea.Client,
                            $"Allowing Garsavia password provider ({ComConstants.GarsaviaCredentialProviderClsid})");
                    }

                    updated = true;
                }
                //Restrict to only whitelisted providers
                else if (scenarioSupported && curState.GarsaviaProviderEnabled && allowed[i] &&
                         !GuidCollectionContains(curState.EffectiveCredentialProviderWhitelist, providerClassIds[i]))
                {
                    // Reached only when Garsavia is active in a supported scenario and the
                    // provider was still allowed; providers the caller already disallowed keep
                    // that value and are not counted as updates.
                    this.loggerService.Info(
                        LogEventCategory.Register,
                        LogEventFunctionalArea.Client,
                        $"Disallowing credential provider ({providerClassIds[i]})");

                    allowed[i] = false;
                    updated = true;
                }
                else
                {
                    if (allowed[i])
                        this.loggerService.Info(
                            LogEventCategory.Register,
                            LogEventFunctionalArea.Client,
                            $"Allowing credential provider ({providerClassIds[i]})");
                }
            }

            return updated;
        }

        /// <summary>
        /// Compares GUIDs by their string forms ignoring case and stops at the first match; items
        /// must not be null.
        /// </summary>
        private bool GuidCollectionContains(Guid[] items, Guid itemToCheckFor)
        {
            var guidStr = itemToCheckFor.ToString();
            return items.Any(x => string.Equals(x.ToString(), guidStr, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// On each pass-through path pcpcsOut is a plain copy of pcpcsIn, so it still points at the
        /// caller's buffer, and E_NOTIMPL is returned.
        /// </summary>
        public int UpdateRemoteCredential(ref _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcsIn, out _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcsOut)
        {
            loggerService.Trace(LogEventCategory.Register, LogEventFunctionalArea.Client, $"Enter {GetType().Name}.{nameof(this.UpdateRemoteCredential)}");
            try
            {
                // An empty serialization has nothing to redirect, so it is handed back before the
                // provider state is read.
                if (pcpcsIn.cbSerialization == 0 || pcpcsIn.rgbSerialization == IntPtr.Zero)
                {
                    this.loggerService.Info(LogEventCategory.Register, LogEventFunctionalArea.Account, "Input credential is empty. Exiting.");
                    pcpcsOut = pcpcsIn;
                    return E_NOTIMPL;
                }

                var curState = this.stateService.GetGarsaviaProviderState();
                if (!curState.GarsaviaProviderEnabled)
                {
                    this.loggerService.Info(LogEventCategory.Register, LogEventFunctionalArea.Account, "Garsavia Client is disabled. Exiting.");
                    pcpcsOut = pcpcsIn;
                    return E_NOTIMPL;
                }

                // The authentication package and size are kept, while the CLSID is replaced with
                // Garsavia's so the serialized credential is routed to the Garsavia provider
                // instead of the one that produced it.
                pcpcsOut.ulAuthenticationPackage = pcpcsIn.ulAuthenticationPackage;
                pcpcsOut.clsidCredentialProvider = ComConstants.GarsaviaCredentialProviderClsid;
                pcpcsOut.cbSerialization = pcpcsIn.cbSerialization;
                // The new buffer comes from the COM task allocator and is not freed here; once
                // S_OK is returned it belongs to the caller of this filter method.
                pcpcsOut.rgbSerialization = Marshal.AllocCoTaskMem((int)pcpcsOut.cbSerialization);

                if (pcpcsOut.rgbSerialization != IntPtr.Zero)
                {
                    // Marshal.Copy has no pointer-to-pointer form, so the bytes pass through a
                    // managed array; cbSerialization bytes are read from the input buffer, which
                    // must be at least that long.
                    byte[] bytes = new byte[pcpcsOut.cbSerialization];
                    Marshal.Copy(pcpcsIn.rgbSerialization, bytes, 0, bytes.Length);
                    Marshal.Copy(bytes, 0, pcpcsOut.rgbSerialization, bytes.Length);
                    this.loggerService.Info(LogEventCategory.Register, LogEventFunctionalArea.Account, "Remote credentials updated.");
                    return S_OK;
                }

                this.loggerService.Info(LogEventCategory.Register, LogEventFunctionalArea.Account, "Remote credentials NOT updated.");
                pcpcsOut = pcpcsIn;
                return E_NOTIMPL;
            }
            finally
            {
                loggerService.Trace(LogEventCategory.Register, LogEventFunctionalArea.Client, $"Exit {GetType().Name}.{nameof(this.UpdateRemoteCredential)}");
            }
        }
    }
}
