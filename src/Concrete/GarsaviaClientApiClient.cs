/*
 * Calls the Garsavia AD web API for the client through a JSON REST client. Each request is
 * authenticated and configured by ConfigureApiCallForClient, which reloads the composite settings
 * to set the API key header, the timeout and the proxy. URLs are built from an endpoint root
 * supplied by the testing-mode value provider. Password rejection lookups turn the response into a
 * map from reason to data and treat 404 as no reasons. Telemetry posting maps a failure status to
 * an exception with a specific message.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.Http;
using ZenveLin.Abstract;
using GarsaviaSharedCode;
using GarsaviaSharedCode.Abstract;
using GarsaviaSharedCode.Abstract.DataStorage;
using GarsaviaSharedCode.Abstract.DotNetFramework;
using GarsaviaSharedCode.Abstract.WebComms;
using GarsaviaSharedCode.Exceptions;
using GarsaviaSharedCode.Models;
using GarsaviaSharedCode.Models.DataStorage.ActiveDirectory.Settings;
using GarsaviaSharedCode.Models.DataStorage.Settings;
using GarsaviaSharedCode.Models.GarsaviaApi;
using GarsaviaSharedCode.Models.PolicyEnforcement;
using Newtonsoft.Json;

namespace ZenveLin.Concrete
{
    public class GarsaviaClientApiClient : IGarsaviaClientApiClient
    {
        private readonly IJsonRestClient restClient;
        private readonly ITestingModeAdjustedValueProvider testingModeAdjustedValueProvider;
        private readonly IReadonlyCompositeSettingsProvider readonlyCompositeSettingsProvider;
        private readonly ILoggerService logger;

        public GarsaviaClientApiClient(IJsonRestClient restClient, IReadonlyCompositeSettingsProvider readonlyCompositeSettingsProvider,
            ITestingModeAdjustedValueProvider testingModeAdjustedValueProvider, ILoggerService logger)
        {
            this.restClient = restClient;
            this.readonlyCompositeSettingsProvider = readonlyCompositeSettingsProvider;
            this.testingModeAdjustedValueProvider = testingModeAdjustedValueProvider;
            this.logger = logger;
        }

        public IReadOnlyDictionary<PasswordRejectionReason, MatchAttributesBase> GetPasswordRejectionReasonForClient(string domain, string username)
        {
            var url = GetAdPasswordRejectionReasonUrl(domain.ToUpper(), username.ToUpper());
            HttpResponse<PasswordRejectionReasonResponse> response = restClient.SendRequest<PasswordRejectionReasonResponse>(url, ConfigureApiCallForClient,
                TimeSpan.Zero);

            if (response.Success)
            {
                logger.Debug(LogEventCategory.ApiCommunications, LogEventFunctionalArea.TraceData, "Rejection reason data payload:\r\n" +
                                                                                                   JsonConvert.SerializeObject(response.Data, Formatting.Indented));
                var returnData = new Dictionary<PasswordRejectionReason, MatchAttributesBase>();
                // Structured items take precedence: when any are present, the map is built from
                // them alone and returned, and the plain RejectionReasons list is ignored.
                if (response.Data.RejectionReasonItems?.Any() == true)
                {
                    foreach (PasswordRejectionReasonDataItem rejectionReasonDataItem in response.Data.RejectionReasonItems)
                    {
                        // Dictionary.Add throws on a reason that appears twice, which fails the
                        // whole call.
                        returnData.Add(rejectionReasonDataItem.RejectionReason, rejectionReasonDataItem.Data);
                    }

                    return returnData;
                }

                // Fallback for responses that carry only reason names: each name is parsed
                // ignoring case and stored with null data.
                if (response.Data.RejectionReasons?.Any() == true)
                {
                    foreach (var rejectionReason in response.Data.RejectionReasons)
                    {
                        if (Enum.TryParse(rejectionReason, true, out PasswordRejectionReason reason))
                        {
                            returnData.Add(reason, null);
                        }
                        else
                        {
                            // One unrecognized name aborts the call instead of being skipped.
                            throw new InvalidEnumArgumentException($"{rejectionReason} is not a valid value for the enum {nameof(PasswordRejectionReason)}");
                        }
                    }
                }

                // Returns an empty map when neither list has entries.
                return returnData;
            }

            // A 404 is treated as no rejection data rather than as an error.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                return new Dictionary<PasswordRejectionReason, MatchAttributesBase>();
            }

            // Any other failure status surfaces as an exception carrying the response message.
            throw new Exception("Error calling Garsavia API: " + response.Message);
        }

        public void SendTelemetry(ClientTelemetryData clientTelemetryData)
        {
            var response = restClient.SendRequest<object>(GetAdClientTelemetryUrl(), HttpMethod.Post, clientTelemetryData,
                ConfigureApiCallForClient, TimeSpan.Zero);

            if (!response.Success)
            {
                // The full telemetry payload is logged before the exception is chosen.
                logger.Error(LogEventCategory.Client, LogEventFunctionalArea.TraceData, "Unable to send telemetry. " +
                                                                                                JsonConvert.SerializeObject(clientTelemetryData,
                                                                                                    JsonHelpers.GetSerializerSettings(Formatting.Indented)));

                // For a 401, the response flags pick the message, with inactive account checked
                // before inactive key; otherwise the key is reported as invalid.
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    if (response.IsInactiveAccount)
                    {
                        throw new Exception("Account is inactive.");
                    }

                    if (response.IsInactiveKey)
                    {
                        throw new Exception("Product Key is inactive.");
                    }

                    throw new Exception("Product Key is invalid.");
                }

                throw new Exception("Error calling Garsavia API: " + response.Message);
            }
        }

        /// <summary>
        /// Passed to SendRequest as the configuration callback, and it reloads settings each time
        /// it runs, so a changed key or timeout is picked up. A blank or missing API key throws
        /// MissingApiKeyException before any header is set.
        /// </summary>
        private void ConfigureApiCallForClient(IWebClient client)
        {
            GarsaviaForAdCompositeSettings compositeSettings = readonlyCompositeSettingsProvider.Load();
            GarsaviaForAdSharedSettingsV5 settings = compositeSettings?.SharedSettings;

            if (string.IsNullOrWhiteSpace(settings?.ApiKey))
            {
                throw new MissingApiKeyException("Missing API key in configuration.");
            }

            client.Headers["Authorization"] = "basic " + settings.ApiKey;
            // NetworkTimeout from the shared settings is used as a value in milliseconds.
            client.TimeoutMs = settings.General.NetworkTimeout;

            IRestClientSettings restClientSettings = readonlyCompositeSettingsProvider.LoadRestSettings(compositeSettings);

            // Proxy settings come from the REST settings derived from the same composite settings
            // object.
            client.Proxify(restClientSettings.ToProxySettings());
        }

        private string GetAdClientTelemetryUrl()
        {
            return $"https://{GetApiRootForAdApi()}/client-telemetry";
        }

        private string GetAdPasswordRejectionReasonUrl(string domain, string username)
        {
            return $"{GetAdPasswordRejectionReasonUrl(GetApiRootForAdApi())}?domain={Uri.EscapeDataString(domain)}&username={Uri.EscapeDataString(username)}";
        }

        /// <summary>
        /// Overload that takes the endpoint root and builds the base path without a query string.
        /// </summary>
        private string GetAdPasswordRejectionReasonUrl(string root)
        {
            return $"https://{root}/password-rejection-reason";
        }

        private string GetApiRootForAdApi()
        {
            return testingModeAdjustedValueProvider.GetEndpointUrlForAdApi();
        }
    }
}
