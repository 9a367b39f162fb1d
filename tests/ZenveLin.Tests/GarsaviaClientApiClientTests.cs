/*
 * Checks how GarsaviaClientApiClient turns canned REST responses into results and exceptions. The
 * client is built from CannedRestClient plus settings, testing-mode and logger services resolved
 * from a freshly reset container. Each test puts a response into the canned client and calls the
 * API client. The canned client records the URL and can run the client's configure callback.
 * Covered are rejection reasons, 404, Unauthorized messages and a missing API key.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Net.Http;
using Autofac;
using GarsaviaSharedCode.Abstract;
using GarsaviaSharedCode.Abstract.DataStorage;
using GarsaviaSharedCode.Abstract.WebComms;
using GarsaviaSharedCode.Exceptions;
using GarsaviaSharedCode.Models.GarsaviaApi;
using GarsaviaSharedCode.Models.PolicyEnforcement;
using Xunit;
using ZenveLin.Concrete;

namespace ZenveLin.Tests
{
    /// <summary>
    /// The API client over the test's own REST client, which answers without asking a server.
    /// </summary>
    public class GarsaviaClientApiClientTests
    {
        /// <summary>
        /// Shared with the client built in the constructor, so tests set responses and read the
        /// requested URL here.
        /// </summary>
        private readonly CannedRestClient restClient = new CannedRestClient();
        private readonly GarsaviaClientApiClient client;

        public GarsaviaClientApiClientTests()
        {
            TestEnvironment.Init();
            TestEnvironment.Reset();
            var container = ContainerRegistration.RegisterServices();
            client = new GarsaviaClientApiClient(restClient, container.Resolve<IReadonlyCompositeSettingsProvider>(),
                container.Resolve<ITestingModeAdjustedValueProvider>(), container.Resolve<ILoggerService>());
        }

        private void Answer(PasswordRejectionReasonResponse data, HttpStatusCode statusCode = HttpStatusCode.OK)
        {
            // Success is true only for 200 OK.
            restClient.Response = new HttpResponse<PasswordRejectionReasonResponse> { Success = statusCode == HttpStatusCode.OK, StatusCode = statusCode, Data = data };
        }

        [Fact]
        public void RejectionReasons_ItemsArePreferredToNames()
        {
            // The response carries both an item and a name; only the item's reason is expected
            // back.
            Answer(new PasswordRejectionReasonResponse
            {
                RejectionReasonItems = new List<PasswordRejectionReasonDataItem> { new PasswordRejectionReasonDataItem { RejectionReason = PasswordRejectionReason.TooShort } },
                RejectionReasons = new List<string> { "MissingUppercase" }
            });

            var reasons = client.GetPasswordRejectionReasonForClient("corp.example", "alice");

            Assert.Equal(PasswordRejectionReason.TooShort, Assert.Single(reasons.Keys));
            // Domain and user name go into the query string in upper case.
            Assert.Contains("?domain=CORP.EXAMPLE&username=ALICE", restClient.Url);
        }

        [Fact]
        public void RejectionReasons_AnUnknownNameFailsTheCall()
        {
            // One unknown name is enough to fail the whole call.
            Answer(new PasswordRejectionReasonResponse { RejectionReasons = new List<string> { "toolong", "NoSuchReason" } });

            Assert.Throws<InvalidEnumArgumentException>(() => client.GetPasswordRejectionReasonForClient("corp.example", "alice"));
        }

        [Fact]
        public void RejectionReasons_NotFoundMeansNone()
        {
            // A 404 with no data gives an empty result rather than an exception.
            Answer(null, HttpStatusCode.NotFound);

            Assert.Empty(client.GetPasswordRejectionReasonForClient("corp.example", "alice"));
        }

        [Theory]
        [InlineData(true, false, "Account is inactive.")]
        [InlineData(false, true, "Product Key is inactive.")]
        [InlineData(false, false, "Product Key is invalid.")]
        public void Telemetry_UnauthorizedSaysWhy(bool inactiveAccount, bool inactiveKey, string message)
        {
            // The response is typed with object, so SendTelemetry must ask for
            // HttpResponse<object>, otherwise the cast in SendRequest throws first.
            restClient.Response = new HttpResponse<object> { StatusCode = HttpStatusCode.Unauthorized, IsInactiveAccount = inactiveAccount, IsInactiveKey = inactiveKey };

            // Trace: the third case has neither flag set, which gives "Product Key is invalid."
            Assert.Equal(message, Assert.Throws<Exception>(() => client.SendTelemetry(new ClientTelemetryData())).Message);
        }

        [Fact]
        public void WithoutAnApiKey_NoRequestIsConfigured()
        {
            // The configure callback is run with a null web client, so the missing key must be
            // detected before the client is used.
            restClient.Configure = true;

            Assert.Throws<MissingApiKeyException>(() => client.GetPasswordRejectionReasonForClient("corp.example", "alice"));
        }

        private class CannedRestClient : IJsonRestClient
        {
            public object Response { get; set; }
            public bool Configure { get; set; }
            public string Url { get; private set; }

            public HttpResponse<T> SendRequest<T>(string url, Action<IWebClient> configure, TimeSpan cacheDuration)
            {
                // The GET overload passes no body and delegates, so every request is recorded in
                // one place.
                return SendRequest<T>(url, HttpMethod.Get, null, configure, cacheDuration);
            }

            public HttpResponse<T> SendRequest<T>(string url, HttpMethod method, object body, Action<IWebClient> configure, TimeSpan cacheDuration)
            {
                Url = url;
                if (Configure) configure(null);
                // The cast is unchecked: a Response whose type argument differs from T throws, and
                // a null Response returns null.
                return (HttpResponse<T>)Response;
            }
        }
    }
}
