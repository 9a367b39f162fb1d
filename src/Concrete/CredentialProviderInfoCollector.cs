/*
 * Builds a description of every credential provider registered under the Windows Credential
 * Providers key, combining data from HKLM, the COM class registration in HKCR and the file version
 * of the provider binary. The caller's parallel arrays of class ids and allowed flags are first
 * turned into a case-insensitive lookup. That lookup marks each registered provider as included
 * and allowed at filtering time. A read failure for one provider is logged, and that provider is
 * still returned with whatever fields were filled; a failure outside that loop returns an empty
 * list.
 */
using ZenveLin.Abstract;
using ZenveLin.Models;
using GarsaviaSharedCode.Abstract;
using GarsaviaSharedCode.Abstract.DotNetFramework;
using GarsaviaSharedCode.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZenveLin.Concrete
{
    public class CredentialProviderInfoCollector : ICredentialProviderInfoCollector
    {
        private const string KeyNameClassId = @"CLSID";
        private const string KeyNameInProcServer32 = @"InprocServer32";
        private const string ValueNameRegistrationDisabled = "Disabled";
        private const string ValueNameAssembly = "Assembly";
        private const string ValueNameCoClass = "Class";
        private const string ValueNameCodeBase = "CodeBase";
        private const string ValueNameRuntimeVersion = "RuntimeVersion";
        private const string ValueNameThreadingModel = "ThreadingModel";
        private static readonly int FileProtocolPrefixLength = FileProtocolPrefix.Length;
        private const string FileProtocolPrefix = "file:///";

        private readonly IRegistryOperations registryOperations;
        private readonly IFileOperations fileOperations;
        private readonly ILoggerService loggerService;
        public CredentialProviderInfoCollector(IRegistryOperations registryOperations, IFileOperations fileOperations, ILoggerService loggerService)
        {
            this.registryOperations = registryOperations;
            this.fileOperations = fileOperations;
            this.loggerService = loggerService;
        }

        /// <summary>
        /// Examine the registry and find info for all registered credential providers (regardless of enabled/disabled state).
        /// Each credential provider is registered as COM exposed class, with it's own GUID.  This method returns info for all GUIDs
        /// registered at the following location.
        /// 
        /// [HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\Credential Providers]
        /// </summary>
        public IReadOnlyList<CredentialProviderInfo> FindRegisteredCredentialProviders(uint providerCount, Guid[] providerClassIds, bool[] allowed)
        {
            try
            {
                // providerCount is taken as the length of both arrays; a larger count or a
                // duplicate GUID throws, and the outer catch turns that into an empty result.
                var allowedByClassId = new Dictionary<string, bool>(StringComparer.CurrentCultureIgnoreCase);
                for (var i = 0; i < providerCount; i++)
                {
                    allowedByClassId.Add(providerClassIds[i].ToString(), allowed[i]);
                }

                const string credentialProvidersRoot = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\Credential Providers";
                string[] providerIds = registryOperations.GetHKLMSubKeyNames(credentialProvidersRoot);
                List<CredentialProviderInfo> providerData = new List<CredentialProviderInfo>(providerIds.Length);

                for (int i = 0; i < providerIds.Length; i++)
                {
                    string comClassId = $@"{KeyNameClassId}\{providerIds[i]}";
                    string inProcKeyRoot = $@"{comClassId}\{KeyNameInProcServer32}";

                    CredentialProviderInfo result = new CredentialProviderInfo();
                    // Guid.ToString gives the hyphenated form without braces, so a subkey name
                    // written in braces is normalized to the same text used as keys in
                    // allowedByClassId.
                    if (Guid.TryParse(providerIds[i], out Guid guid))
                    {
                        var classId = guid.ToString();
                        result.ClassId = classId;
                        result.IncludedAtTimeOfFiltering = allowedByClassId.TryGetValue(classId, out bool wasAllowed);
                        // TryGetValue sets wasAllowed to the allowed flag for that GUID, or
                        // false when the GUID is absent.
                        result.AllowedAtTimeOfFiltering = result.IncludedAtTimeOfFiltering && wasAllowed;
                    }
                    else
                    {
                        // A subkey name that is not a GUID is kept as it is, and both of its
                        // filtering flags stay false.
                        result.ClassId = providerIds[i];
                    }
                    // Errors in this block apply to one provider only: fields read before the
                    // failure are kept and the entry is still added.
                    try
                    {
                        // Any nonzero Disabled value counts as disabled.
                        result.Disabled = registryOperations.ReadDWordFromHKLM(credentialProvidersRoot + @"\" + providerIds[i], ValueNameRegistrationDisabled) != 0;
                        result.ProgramId = registryOperations.ReadStringFromHKCR(comClassId);

                        // Read from the InprocServer32 key with no value name given; it is used
                        // below as the file to version when there is no file codebase.
                        result.InProcComServerFilename = registryOperations.ReadStringFromHKCR(inProcKeyRoot);

                        result.AssemblyId = registryOperations.ReadStringFromHKCR(inProcKeyRoot, ValueNameAssembly);
                        result.ClassName = registryOperations.ReadStringFromHKCR(inProcKeyRoot, ValueNameCoClass);
                        result.Codebase = registryOperations.ReadStringFromHKCR(inProcKeyRoot, ValueNameCodeBase);
                        result.RuntimeVersion = registryOperations.ReadStringFromHKCR(inProcKeyRoot, ValueNameRuntimeVersion);
                        result.ThreadingModel = registryOperations.ReadStringFromHKCR(inProcKeyRoot, ValueNameThreadingModel);

                        // For a .NET assembly, grab file version info from codebase path reference.
                        if (!string.IsNullOrWhiteSpace(result.Codebase) && result.Codebase.StartsWith(FileProtocolPrefix, StringComparison.CurrentCultureIgnoreCase))
                        {
                            result.Codebase = result.Codebase.Remove(0, FileProtocolPrefixLength);
                            if (fileOperations.FileExists(result.Codebase))
                            {
                                result.VersionInfoData = GetFileVersionAttributes(result.Codebase);
                            }
                        }
                        // Otherwise, for a native COM inproc server, grab file version info directly from executable.
                        else if (fileOperations.FileExists(result.InProcComServerFilename))
                        {
                            result.VersionInfoData = GetFileVersionAttributes(result.InProcComServerFilename);
                        }
                    }
                    catch (Exception e)
                    {
                        loggerService.Warn(LogEventCategory.Client, LogEventFunctionalArea.CredentialProviderRegistration, $"Failed to read information for COM CLSID {result.ClassId}: {e.Message}");
                    }

                    providerData.Add(result);
                }

                return providerData;
            }
            catch (Exception e)
            {
                loggerService.Error(LogEventCategory.Client, LogEventFunctionalArea.CredentialProviderRegistration, e, $"Failed to gather list of registered credential providers: {e.Message}");
                return new CredentialProviderInfo[0];
            }
        }

        private string[] GetFileVersionAttributes(string filename)
        {
            // Splits the version info text into lines on CRLF and drops empty lines; a null
            // version info gives an empty array.
            return fileOperations.GetExecutableVersionInfo(filename)?.ToString().Split(new[] {"\r\n"}, StringSplitOptions.RemoveEmptyEntries)
                   ?? new string[0];
        }
    }
}
