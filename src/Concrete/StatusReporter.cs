/*
 * Builds the status text and icon shown after a failed password change. ReportStatus works out the
 * user's domain and name from the typed username or the SID, asks the Garsavia API why the new
 * password was rejected, and turns each reason into a bullet line, merging RootMatch and
 * FuzzyMatch first so their variants share one line. When the status is not handled, the user is
 * local, no reasons come back or anything throws, the inner provider's own text and icon are
 * returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using ZenveLin.Abstract;
using ZenveLin.Models;
using GarsaviaClientSharedCode;
using GarsaviaClientSharedCode.Abstract;
using GarsaviaSharedCode;
using GarsaviaSharedCode.Abstract;
using GarsaviaSharedCode.Abstract.ActiveDirectory;
using GarsaviaSharedCode.Models;
using GarsaviaSharedCode.Models.GarsaviaApi;
using GarsaviaSharedCode.Models.PolicyEnforcement;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Formatting = Newtonsoft.Json.Formatting;

namespace ZenveLin.Concrete
{
    [ComVisible(false)]
    public class StatusReporter : IStatusReporter
    {
        /// <summary>
        /// Together with zero, these statuses skip the rejection lookup and keep the inner
        /// provider's message.
        /// </summary>
        private const int StatusPasswordMustChange = unchecked((int)0xC0000224);
        private const int StatusAccountRestriction = unchecked((int)0xC000006E);

        private readonly ILoggerService loggerService;
        private readonly IGarsaviaClientApiClient apiClient;
        private readonly IAdDataAccessProvider adDataAccessProvider;
        private readonly IPrincipalIdentifier principalIdentifier;
        private readonly IDomainNameConverter domainNameConverter;

        public StatusReporter(
            ILoggerService loggerService,
            IGarsaviaClientApiClient apiClient,
            IAdDataAccessProvider adDataAccessProvider,
            IPrincipalIdentifier principalIdentifier,
            IDomainNameConverter domainNameConverter)
        {
            this.loggerService = loggerService;
            this.apiClient = apiClient;
            this.adDataAccessProvider = adDataAccessProvider;
            this.principalIdentifier = principalIdentifier;
            this.domainNameConverter = domainNameConverter;
        }

        /// <summary>
        /// Every path sets both IconKind and Text; the inner provider's values are the fallback,
        /// and only a non-empty reason list from the API replaces them, with the Error icon.
        /// </summary>
        public ReportStatusResult ReportStatus(int ntsStatus, int ntsSubstatus, string userSid, string specifiedUsername, int innerProviderResult, StatusIconKind innerProviderIconKind, string innerProviderStatusText)
        {
            var retVal = new ReportStatusResult();

            this.loggerService.Debug(LogEventCategory.Credentials, LogEventFunctionalArea.Policy, $"{GetType().Name}.ReportStatus IN: Status - 0x{ntsStatus:X}, SubStatus - 0x{ntsSubstatus:X} | \"{innerProviderStatusText}\" - {Enum.GetName(typeof(StatusIconKind), innerProviderIconKind)}");

            if (ntsStatus != 0 && ntsStatus != StatusPasswordMustChange && ntsStatus != StatusAccountRestriction)
            {
                try
                {
                    string domainName, username;
                    // A typed username takes precedence over the SID. A name that splits in two
                    // keeps its domain part, converted to a DNS name when it has no dot; a name
                    // that does not split in two is taken as a bare username in the current AD
                    // domain. With neither username nor SID the thrown exception is caught below
                    // and the stock message is used.
                    if (!string.IsNullOrWhiteSpace(specifiedUsername))
                    {
                        var parts = this.principalIdentifier.SplitFqun(specifiedUsername);
                        if (parts.Length == 2)
                        {
                            domainName = parts[0];
                            username = parts[1];

                            if (!domainName.Contains("."))
                            {
                                domainName = this.domainNameConverter.GetDnsNameFromDomainName(domainName);
                            }
                        }
                        else
                        {
                            domainName = this.adDataAccessProvider.GetDomainAttributes().DomainDnsName;
                            username = specifiedUsername;
                        }
                    }
                    else if (!string.IsNullOrWhiteSpace(userSid))
                    {
                        // The name resolved from the SID must split into exactly two parts;
                        // otherwise the indexing throws and the catch below falls back to stock
                        // text.
                        var fqun = this.principalIdentifier.GetFqunFromSid(userSid);
                        var parts = this.principalIdentifier.SplitFqun(fqun);
                        domainName = parts[0];
                        username = parts[1];
                    }
                    else
                        throw new Exception("Cannot identify user");

                    // A domain equal to the machine name means a local account, for which no
                    // rejection reason is requested.
                    if (string.Equals(domainName, Environment.MachineName, StringComparison.CurrentCultureIgnoreCase))
                    {
                        this.loggerService.Debug(LogEventCategory.Credentials, LogEventFunctionalArea.Policy, "Cannot provide reason for local user, reverting to stock message");
                        retVal.IconKind = innerProviderIconKind;
                        retVal.Text = innerProviderStatusText;
                    }
                    else
                    {
                        this.loggerService.Info(LogEventCategory.Credentials, LogEventFunctionalArea.Policy, $"Fetching rejection reasons for {domainName} - {username}");
                        var policyReason = this.apiClient.GetPasswordRejectionReasonForClient(domainName, username);
                        this.loggerService.Info(LogEventCategory.Credentials, LogEventFunctionalArea.Policy, $"Reason Data from DC:\r\n{JsonConvert.SerializeObject(policyReason, JsonHelpers.GetSerializerSettings(Formatting.Indented))}");
                        // An empty reason dictionary leaves nothing to explain, so the stock
                        // message is kept.
                        if (policyReason.Count > 0)
                        {
                            // Example, when the attributes resolve as non-exact matches:
                            // {RootMatch: ["abc"], FuzzyMatch: ["ABC", "def"], TooShort} merges to
                            // RootMatch ["abc", "def"] and TooShort, giving the heading, a blank
                            // line, then "• Is too similar to one or more known, compromised
                            // passwords: abc, def" and "• Is too short". Distinct also drops
                            // repeated bullet lines.
                            var countedRejectionReasons = this.MergeRootAndFuzzy(policyReason);
                            var reasonsList = string.Join(Environment.NewLine, countedRejectionReasons.Select(x => $"• {GetReasonText(x.Key, x.Value)}").Distinct());

                            var newText = $"Your new password was rejected because it{Environment.NewLine}{Environment.NewLine}{reasonsList}";
                            this.loggerService.Info(LogEventCategory.Credentials, LogEventFunctionalArea.Policy, newText);
                            retVal.IconKind = StatusIconKind.Error;
                            retVal.Text = newText;
                        }
                        else
                        {
                            this.loggerService.Debug(LogEventCategory.Credentials, LogEventFunctionalArea.Policy, "No rejection reason or policy found, reverting to stock message");
                            retVal.IconKind = innerProviderIconKind;
                            retVal.Text = innerProviderStatusText;
                        }
                    }
                }
                catch (Exception exc)
                {
                    // Any failure in name lookup, domain conversion or the API call is logged as
                    // critical and falls back to the inner provider's text and icon, so errors
                    // raised in the try block do not escape.
                    this.loggerService.Critical(LogEventCategory.Credentials, LogEventFunctionalArea.Policy, exc, $"Failed to build password change rejection text: {exc.Message}");
                    retVal.IconKind = innerProviderIconKind;
                    retVal.Text = innerProviderStatusText;
                }
            }
            else
            {
                this.loggerService.Debug(LogEventCategory.Credentials, LogEventFunctionalArea.Policy, "Status code ignored, using stock text.");
                retVal.IconKind = innerProviderIconKind;
                retVal.Text = innerProviderStatusText;
            }
            this.loggerService.Debug(LogEventCategory.Credentials, LogEventFunctionalArea.Policy, $"{GetType().Name}.ReportStatus OUT: \"{retVal.Text}\" - {Enum.GetName(typeof(StatusIconKind), retVal.IconKind)}");

            return retVal;
        }

        /// <summary>
        /// Merges only when both RootMatch and FuzzyMatch are present and both hold
        /// NonExactMatchAttributes: FuzzyMatch's variants are appended to RootMatch's,
        /// case-insensitive duplicates are removed keeping the first spelling, and the FuzzyMatch
        /// entry is dropped. Otherwise the input pairs are returned unchanged.
        /// </summary>
        private KeyValuePair<PasswordRejectionReason, MatchAttributesBase>[] MergeRootAndFuzzy(IReadOnlyDictionary<PasswordRejectionReason, MatchAttributesBase> reasons)
        {
            if (reasons.ContainsKey(PasswordRejectionReason.RootMatch) && reasons.ContainsKey(PasswordRejectionReason.FuzzyMatch))
            {
                // The copy lets FuzzyMatch be removed without touching the caller's dictionary,
                // but its values are the same objects, so the RootMatch attributes are changed in
                // place.
                var merged = reasons.ToDictionary(kp => kp.Key, kp => kp.Value);
                if ((merged[PasswordRejectionReason.RootMatch] is NonExactMatchAttributes rootMatch) && (merged[PasswordRejectionReason.FuzzyMatch] is NonExactMatchAttributes fuzzyMatch))
                {
                    var newAttribs = rootMatch.MatchedVariants.ToList();
                    newAttribs.AddRange(fuzzyMatch.MatchedVariants);

                    rootMatch.MatchedVariants = newAttribs.Distinct(StringComparer.InvariantCultureIgnoreCase).ToArray();

                    merged.Remove(PasswordRejectionReason.FuzzyMatch);

                    return merged.ToArray();
                }
            }

            return reasons.ToArray();
        }

        /// <summary>
        /// Maps a reason to one user-facing sentence; only the similarity and dictionary reasons
        /// append matched items after a colon, and only when there are any. Reasons not listed give
        /// an empty string.
        /// </summary>
        public static string GetReasonText(PasswordRejectionReason reason, MatchAttributesBase attribs)
        {
            string text;
            switch (reason)
            {
                case PasswordRejectionReason.CompromisedPassword:
                    return "Is known to be compromised";
                case PasswordRejectionReason.RootMatch:
                case PasswordRejectionReason.FuzzyMatch:
                    text = "Is too similar to one or more known, compromised passwords";
                    var variants = TryGetMatchedPasswordVariants(attribs);
                    return string.IsNullOrWhiteSpace(variants) ? text : $"{text}: {variants}";
                case PasswordRejectionReason.Dictionary:
                    text = "Contains one or more terms your administrators have blocked";
                    var terms = TryGetMatchedDictionaryTerms(attribs);
                    return string.IsNullOrWhiteSpace(terms) ? text : $"{text}: {terms}";
                case PasswordRejectionReason.SimilarToCurrentPassword:
                    return "Is too similar to your current password";
                case PasswordRejectionReason.ContainsEmail:
                    return "Contains your email address";
                case PasswordRejectionReason.ContainsLoginName:
                    return "Contains your Windows username";
                case PasswordRejectionReason.ContainsFirstOrLastName:
                    return "Contains your first or last name";
                case PasswordRejectionReason.ContainsTooManyRepeatingChars:
                    return "Contains too many repeating characters";
                case PasswordRejectionReason.TooShort:
                    return "Is too short";
                case PasswordRejectionReason.TooLong:
                    return "Is too long";
                case PasswordRejectionReason.EmailPasswordCombination:
                    return "Account Email and Password combination is known to be compromised";
                case PasswordRejectionReason.MissingUppercase:
                    return "Missing at least one uppercase character";
                case PasswordRejectionReason.MissingLowercase:
                    return "Missing at least one lowercase character";
                case PasswordRejectionReason.MissingNumeric:
                    return "Missing at least one numeric character";
                case PasswordRejectionReason.MissingSpecial:
                    return "Missing at least one special character";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Returns the matched variants comma-separated, with blank entries and case-insensitive
        /// duplicates dropped, e.g. ["abc", "", "ABC", "x1"] gives "abc, x1"; null attributes, or
        /// ones that do not resolve as NonExactMatchAttributes, give an empty string.
        /// </summary>
        private static string TryGetMatchedPasswordVariants(MatchAttributesBase attribs)
        {
            if (attribs != null)
            {
                var nonExactMatch = CheckPasswordResult.GetMatchAttributesAs<NonExactMatchAttributes>(attribs);
                if (nonExactMatch != null)
                {
                    return string.Join(", ", nonExactMatch.MatchedVariants.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.InvariantCultureIgnoreCase));
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Works like the variant helper but reads the Terms of LocalDictionaryMatchAttributes.
        /// </summary>
        private static string TryGetMatchedDictionaryTerms(MatchAttributesBase attribs)
        {
            if (attribs != null)
            {
                var matchedDataElementMatch = CheckPasswordResult.GetMatchAttributesAs<LocalDictionaryMatchAttributes>(attribs);
                if (matchedDataElementMatch != null)
                {
                    return string.Join(", ", matchedDataElementMatch.Terms.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.InvariantCultureIgnoreCase));
                }
            }

            return string.Empty;
        }
    }
}
