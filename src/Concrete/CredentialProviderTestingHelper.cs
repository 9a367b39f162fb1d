/*
 * Throws on demand for testing. ExecuteTestThrowIfScenarioConfigured reads the ErrorTestScenarioId
 * DWORD under the current registry root in HKLM and throws an ApplicationException when that value
 * equals the caller's scenario id. ReadDWordFromHKLM falls back to the default on a missing key, a
 * missing value or any read error, logging each step.
 */
using ZenveLin.Abstract;
using GarsaviaSharedCode.Abstract.DotNetFramework;
using GarsaviaSharedCode.Abstract;
using GarsaviaSharedCode.Models;
using Microsoft.Win32;
using System;
using System.Runtime.InteropServices;
using GarsaviaSharedCode;

namespace ZenveLin.Concrete
{
    [ComVisible(false)]
    public class CredentialProviderTestingHelper : ICredentialProviderTestingHelper
    {
        private readonly IRegistryOperations registryOperations;
        private readonly ILoggerService loggerService;

        public CredentialProviderTestingHelper(IRegistryOperations registryOperations, ILoggerService loggerService)
        {
            this.registryOperations = registryOperations;
            this.loggerService = loggerService;
        }

        /// <summary>
        /// A missing key or value yields 0, and the filter passes ids 1 and 2, so nothing is thrown
        /// unless the registry value is set to one of those.
        /// </summary>
        public void ExecuteTestThrowIfScenarioConfigured(uint scenarioId)
        {
            var scenarioIdToFail = this.ReadDWordFromHKLM(GarsaviaSharedCode.Constants.LocalStorage.CurrentRegistryRoot, "ErrorTestScenarioId", 0); // zero means no testing mode enabled
            if (scenarioIdToFail == scenarioId)
            {
                throw new ApplicationException($"Test exception thrown for scenario ID {scenarioId}");
            }
        }

        private uint ReadDWordFromHKLM(string keyName, string valueName, uint defaultValue)
        {
            try
            {
                var key = Registry.LocalMachine.OpenSubKey(keyName);
                if (key != null)
                {
                    this.loggerService.Info(LogEventCategory.Debug, LogEventFunctionalArea.ClientUtility, $"Reg Key {keyName} found");

                    try
                    {
                        var valueObj = key.GetValue(valueName);
                        if (valueObj != null)
                        {
                            this.loggerService.Info(LogEventCategory.Debug, LogEventFunctionalArea.ClientUtility, $"Reg Value {valueName} not null: {valueObj}");

                            // GetValue returns a REG_DWORD as a signed int, so a value above
                            // int.MaxValue arrives negative and Convert.ToUInt32 throws
                            // OverflowException, which the outer catch turns into the default; a
                            // numeric string value is also accepted.
                            var value = Convert.ToUInt32(valueObj);
                            this.loggerService.Info(LogEventCategory.Debug, LogEventFunctionalArea.ClientUtility, $"Reg Value {valueName} as uint: {value}");

                            return value;
                        }
                    }
                    finally
                    {
                        // Runs on the early return and on failure alike, so an opened key is
                        // closed on every path.
                        key.Close();
                    }
                }
                else
                {
                    this.loggerService.Info(LogEventCategory.Debug, LogEventFunctionalArea.ClientUtility, $"Reg Key {keyName} NOT found");
                }
            }
            catch (Exception ex)
            {
                this.loggerService.Error(LogEventCategory.Debug, LogEventFunctionalArea.ClientUtility, ex, $"Error reading from registry HKLM Hive - Key: {keyName} Value: {valueName} - Details: {ex.Message}");
            }

            return defaultValue;
        }
    }
}
