/*
 * Exercises StatusReporter.ReportStatus against a recording fake of the client API and checks the
 * text and icon it returns after a password change fails. Each test fills the fake's reason
 * dictionary, calls Report, and then checks which domain and user the reporter asked about and the
 * message it built. The constructor resets the shared test environment before building the
 * reporter.
 */
using System;
using System.Collections.Generic;
using Autofac;
using GarsaviaSharedCode.Abstract;
using GarsaviaSharedCode.Concrete.ActiveDirectory;
using GarsaviaSharedCode.Models.GarsaviaApi;
using GarsaviaSharedCode.Models.PolicyEnforcement;
using Xunit;
using ZenveLin.Abstract;
using ZenveLin.Concrete;
using ZenveLin.Models;

namespace ZenveLin.Tests
{
    /// <summary>
    /// Behind the licence: the rejection-reason API is the test's own.
    /// </summary>
    public class StatusReporterTests
    {
        /// <summary>
        /// Report uses this status by default; the theory below passes other statuses to show they
        /// are not explained.
        /// </summary>
        private const int StatusPasswordRestriction = unchecked((int)0xC000006C);
        private const string StockText = "Unable to update the password.";
        private static readonly string Nl = Environment.NewLine;

        private readonly RejectionReasonApi api = new RejectionReasonApi();
        private readonly StatusReporter reporter;

        public StatusReporterTests()
        {
            // Init forces TestEnvironment's static setup, and Reset disposes the shared container,
            // so the logger comes from a fresh container.
            TestEnvironment.Init();
            TestEnvironment.Reset();
            var logger = ContainerRegistration.RegisterServices().Resolve<ILoggerService>();
            reporter = new StatusReporter(logger, api, new AdDataAccessProvider(logger), new PrincipalIdentifier(), new DomainNameConverter());
        }

        private ReportStatusResult Report(string userName, int status = StatusPasswordRestriction, string userSid = null)
        {
            // The icon always goes in as Warning with the stock text, so any Error icon or new
            // text in a result comes from the reporter.
            return reporter.ReportStatus(status, 0, userSid, userName, 0, StatusIconKind.Warning, StockText);
        }

        [Fact]
        public void Rejection_ListsEachReasonAsABullet()
        {
            // The expected text shows that a null attribute value still gets its bullet.
            api.Reasons[PasswordRejectionReason.TooShort] = null;
            api.Reasons[PasswordRejectionReason.MissingSpecial] = null;

            var result = Report("CORP\\alice");

            // The CORP prefix of the user name is expected to reach the API as corp.example.
            Assert.Equal(("corp.example", "alice"), api.AskedFor);
            Assert.Equal($"Your new password was rejected because it{Nl}{Nl}• Is too short{Nl}• Missing at least one special character", result.Text);
            Assert.Equal(StatusIconKind.Error, result.IconKind);
        }

        [Fact]
        public void Rejection_MergesRootAndFuzzyMatchesAndListsDictionaryTerms()
        {
            // Root and fuzzy variants a, B, b, c are expected as one bullet reading a, B, c: b is
            // dropped as a case-insensitive repeat of B, and first-seen order is kept.
            api.Reasons[PasswordRejectionReason.RootMatch] = new NonExactMatchAttributes { MatchedVariants = new[] { "a", "B" } };
            api.Reasons[PasswordRejectionReason.FuzzyMatch] = new NonExactMatchAttributes { MatchedVariants = new[] { "b", "c" } };
            // The terms winter, Winter and a blank one are expected to reduce to winter, dropping
            // the case variant and the whitespace term.
            api.Reasons[PasswordRejectionReason.Dictionary] = new LocalDictionaryMatchAttributes { Terms = new[] { "winter", "Winter", " " } };

            var result = Report("alice");

            Assert.Equal(
                $"Your new password was rejected because it{Nl}{Nl}• Is too similar to one or more known, compromised passwords: a, B, c{Nl}• Contains one or more terms your administrators have blocked: winter",
                result.Text);
        }

        [Fact]
        public void Rejection_FindsTheUserThroughTheSid()
        {
            api.Reasons[PasswordRejectionReason.TooShort] = null;

            // With no user name the account is resolved from the SID, and the expected pair keeps
            // CORP unconverted, unlike the name path.
            Report(null, userSid: "S-1-5-21-1004336348-1177238915-682003330-1104");

            Assert.Equal(("CORP", "alice"), api.AskedFor);
        }

        [Theory]
        [InlineData(null, unchecked((int)0xC0000224))]
        [InlineData(null, unchecked((int)0xC000006E))]
        [InlineData("{machine}\\bob", StatusPasswordRestriction)]
        public void IgnoredStatusOrLocalAccount_KeepsTheStockText(string userName, int status)
        {
            api.Reasons[PasswordRejectionReason.TooShort] = null;

            // A null name in the data means CORP\alice; the machine-name prefix makes bob a local
            // account.
            var result = Report(userName?.Replace("{machine}", Environment.MachineName) ?? "CORP\\alice", status);

            // AskedFor staying null shows the API was never called.
            Assert.Null(api.AskedFor);
            Assert.Equal(StockText, result.Text);
            Assert.Equal(StatusIconKind.Warning, result.IconKind);
        }

        private class RejectionReasonApi : IGarsaviaClientApiClient
        {
            public Dictionary<PasswordRejectionReason, MatchAttributesBase> Reasons { get; } = new Dictionary<PasswordRejectionReason, MatchAttributesBase>();
            /// <summary>
            /// Holds the last domain and user passed in, and stays null until the first call.
            /// </summary>
            public (string, string)? AskedFor { get; private set; }

            public IReadOnlyDictionary<PasswordRejectionReason, MatchAttributesBase> GetPasswordRejectionReasonForClient(string domain, string username)
            {
                AskedFor = (domain, username);
                return Reasons;
            }

            /// <summary>
            /// Throws, so any telemetry sent during ReportStatus would fail the test.
            /// </summary>
            public void SendTelemetry(ClientTelemetryData clientTelemetryData) => throw new NotSupportedException();
        }
    }
}
