/*
 * Declares the client's two calls to the Garsavia web API: fetching why a user's password was
 * rejected, and posting client telemetry data.
 */
using GarsaviaSharedCode.Models;
using GarsaviaSharedCode.Models.GarsaviaApi;
using GarsaviaSharedCode.Models.PolicyEnforcement;
using System.Collections.Generic;

namespace ZenveLin.Abstract
{
    public interface IGarsaviaClientApiClient
    {
        IReadOnlyDictionary<PasswordRejectionReason, MatchAttributesBase> GetPasswordRejectionReasonForClient(string domain, string username);

        void SendTelemetry(ClientTelemetryData clientTelemetryData);
    }
}
