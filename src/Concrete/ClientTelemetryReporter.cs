/*
 * Sends this machine's telemetry to the Garsavia API at most about once per 24 hours.
 * ReportIfNeeded checks the last-report time stored in the registry and whether initial setup is
 * complete in the shared settings. GetTelemetryData then builds the payload from the base class's
 * system info plus the registry client id, the host name and the logon server. The timestamp is
 * written only after a send that does not throw, so a failed attempt is retried on the next call,
 * and every failure is logged rather than rethrown.
 */
using System;
using ZenveLin.Abstract;
using GarsaviaSharedCode;
using GarsaviaSharedCode.Abstract;
using GarsaviaSharedCode.Abstract.DataStorage.ActiveDirectory.Settings;
using GarsaviaSharedCode.Abstract.DotNetFramework;
using GarsaviaSharedCode.Constants;
using GarsaviaSharedCode.Models.DataStorage.ActiveDirectory.Settings;
using GarsaviaSharedCode.Models;

namespace ZenveLin.Concrete
{
    public class ClientTelemetryReporter : TelemetryReporterBase, IClientTelemetryReporter
    {
        private readonly IGarsaviaClientApiClient garsaviaApiClient;
        private readonly IDateTimeProvider dateTimeProvider;

        public ClientTelemetryReporter(ILoggerService logger, IReadOnlySharedSettingsProvider settingsProvider,
            IGarsaviaClientApiClient garsaviaApiClient, IDns dns, IDateTimeProvider dateTimeProvider,
            IRegistryOperations registryOperations, Func<IExternalProcessRunner> processRunnerFactory,
            IWmiQueryProvider wmiQueryProvider)
            : base(logger, settingsProvider, dns, wmiQueryProvider, processRunnerFactory, registryOperations)
        {
            this.garsaviaApiClient = garsaviaApiClient;
            this.dateTimeProvider = dateTimeProvider;
        }

        public void ReportIfNeeded()
        {
            try
            {
                // With no stored value the default of DateTime.MinValue makes the elapsed time
                // huge, so the first call passes the 24-hour check.
                DateTime lastReportDateTime = registryOperations.ReadDateTimeFromHKLM(LocalStorage.CurrentRegistryRoot, "TelemetryLastReport", DateTime.MinValue);
                if ((dateTimeProvider.Now - lastReportDateTime).TotalHours >= 24)
                {
                    GarsaviaForAdSharedSettingsV5 settings = settingsProvider.Load();
                    // Missing settings, or setup not yet complete, skip the report without
                    // updating the timestamp.
                    if (settings?.InitialSetupComplete ?? false)
                    {
                        ClientTelemetryData telemetryData = GetTelemetryData();
                        garsaviaApiClient.SendTelemetry(telemetryData);
                        registryOperations.WriteDateTimeToHKLM(LocalStorage.CurrentRegistryRoot, "TelemetryLastReport", dateTimeProvider.Now);
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(LogEventCategory.Client, LogEventFunctionalArea.TelemetryProvider, e, "Something happened when gathering or sending client telemetry data.");
            }
        }

        private ClientTelemetryData GetTelemetryData()
        {
            string clientId = registryOperations.ReadStringFromHKLM(LocalStorage.CurrentRegistryRoot, "ClientId");
            // A missing client id aborts this report through the catch in ReportIfNeeded.
            if (string.IsNullOrWhiteSpace(clientId))
            {
                throw new ApplicationException("Client has no identifier. Garsavia for Active Directory Client must be reinstalled.");
            }

            // A fresh process runner is taken from the factory for this call.
            var systemInfo = Utilities.LoadSystemInfo(processRunnerFactory(), logger);

            ClientTelemetryData telemetryData = CreateTelemetryData<ClientTelemetryData>(systemInfo);
            telemetryData.ClientId = clientId;
            telemetryData.MachineName = dns.GetLocalHostName();
                
            telemetryData.LogonServer = GetSysInfoValue(systemInfo, "Logon Server");

            return telemetryData;
        }
    }
}
