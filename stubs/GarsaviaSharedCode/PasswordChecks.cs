// Stand-in for the maker's password policy library and its SDK (GarsaviaClient): checks a new
// password against the rules of the user's policy here on the machine, and asks the API (with
// the licence key from the settings) about compromised passwords.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using GarsaviaSharedCode.Abstract.DataStorage;
using GarsaviaSharedCode.Abstract.DotNetFramework;
using GarsaviaSharedCode.Exceptions;
using GarsaviaSharedCode.Models;
using GarsaviaSharedCode.Models.DataStorage.ActiveDirectory.Settings;
using GarsaviaSharedCode.Models.DataStorage.Settings;
using GarsaviaSharedCode.Models.Events;
using GarsaviaSharedCode.Models.GarsaviaApi;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GarsaviaSharedCode.Models
{
    public class UserInfo
    {
        public string AccountName { get; set; }
        public string DisplayName { get; set; }
        public string Email { get; set; }
        public string Sid { get; set; }
        public string Password { get; set; }

        public string GetDisplayName() => string.IsNullOrWhiteSpace(DisplayName) ? AccountName : DisplayName;
    }

    public class WindowsPasswordPolicy
    {
        public int? MinimumPasswordLength { get; set; }
        public bool ComplexityRequirementsEnabled { get; set; }
        public int? PasswordHistoryLength { get; set; }
        public int? MinimumPasswordAge { get; set; }
    }
}

namespace GarsaviaSharedCode.Models.GarsaviaApi
{
    /// <summary>
    /// The API's match details; fields that a derived type does not declare are kept, so
    /// GetMatchAttributesAs can read them as that type.
    /// </summary>
    public class MatchAttributesBase
    {
        [JsonExtensionData]
        public IDictionary<string, JToken> AdditionalData { get; set; }
    }

    public class NonExactMatchAttributes : MatchAttributesBase
    {
        public string[] MatchedVariants { get; set; } = new string[0];
    }

    public class LocalDictionaryMatchAttributes : MatchAttributesBase
    {
        public string[] Terms { get; set; } = new string[0];
    }

    /// <summary>
    /// One broken rule.
    /// </summary>
    public class CheckPasswordResult
    {
        public CompromiseDetectionMethod DetectionMethod { get; set; }
        public bool RevealedInExposure { get; set; }
        public MatchAttributesBase MatchAttributes { get; set; }

        public static T GetMatchAttributesAs<T>(MatchAttributesBase attributes) where T : MatchAttributesBase
        {
            return attributes as T ?? JObject.FromObject(attributes).ToObject<T>();
        }
    }

    public class CheckPasswordOperationResult
    {
        public List<CheckPasswordResult> Results { get; set; } = new List<CheckPasswordResult>();
    }

    public class PasswordRejectionReasonDataItem
    {
        public PolicyEnforcement.PasswordRejectionReason RejectionReason { get; set; }
        public MatchAttributesBase Data { get; set; }
    }

    public class PasswordRejectionReasonResponse
    {
        public List<PasswordRejectionReasonDataItem> RejectionReasonItems { get; set; }
        public List<string> RejectionReasons { get; set; }
    }

    public class ClientTelemetryData
    {
    }
}

namespace GarsaviaSharedCode.Models.PolicyEnforcement
{
    public enum PasswordRejectionReason
    {
        CompromisedPassword,
        RootMatch,
        FuzzyMatch,
        Dictionary,
        SimilarToCurrentPassword,
        ContainsEmail,
        ContainsLoginName,
        ContainsFirstOrLastName,
        ContainsTooManyRepeatingChars,
        TooShort,
        TooLong,
        EmailPasswordCombination,
        MissingUppercase,
        MissingLowercase,
        MissingNumeric,
        MissingSpecial,
    }

    public class CheckPasswordOperationContext
    {
        /// <summary>
        /// The two flags of the maker's library change nothing in this stand-in.
        /// </summary>
        public CheckPasswordOperationContext(GarsaviaForAdCompositeSettings settings, GarsaviaPolicy policy, UserInfo user, string currentPassword, bool isSubmit, bool isAudit)
        {
            Settings = settings;
            Policy = policy;
            User = new UserInfo { AccountName = user.AccountName, DisplayName = user.DisplayName, Email = user.Email, Sid = user.Sid };
            CurrentPassword = currentPassword;
        }

        public GarsaviaForAdCompositeSettings Settings { get; }
        public GarsaviaPolicy Policy { get; }

        /// <summary>
        /// The user, whose Password is the new password to check.
        /// </summary>
        public UserInfo User { get; }
        public string CurrentPassword { get; }

        public event EventHandler<CheckPasswordItemCompletedEventArgs> CheckPasswordItemCompleted;

        public void OnCheckPasswordItemCompleted(CompromiseDetectionMethod detectionMethod, IReadOnlyList<CheckPasswordResult> results)
        {
            CheckPasswordItemCompleted?.Invoke(this, new CheckPasswordItemCompletedEventArgs(detectionMethod, results));
        }
    }
}

namespace GarsaviaSharedCode.Models.Events
{
    public class CheckPasswordItemCompletedEventArgs : EventArgs
    {
        public CheckPasswordItemCompletedEventArgs(CompromiseDetectionMethod detectionMethod, IReadOnlyList<CheckPasswordResult> results)
        {
            DetectionMethod = detectionMethod;
            Results = results;
        }

        public CompromiseDetectionMethod DetectionMethod { get; }
        public IReadOnlyList<CheckPasswordResult> Results { get; }
    }
}

namespace GarsaviaSharedCode.Abstract
{
    public interface IGarsaviaSdk
    {
        IReadOnlyList<CheckPasswordResult> CheckPassword(string password);
        IReadOnlyList<CheckPasswordResult> CheckEmailPassword(string email, string password);
    }

    /// <summary>
    /// Each check needs the API key from the settings and makes a new SDK client with it.
    /// </summary>
    public abstract class GarsaviaSdkWrapperBase : IGarsaviaSdk
    {
        private readonly ILoggerService logger;
        private readonly IReadonlyCompositeSettingsProvider settingsProvider;
        private readonly ITestingModeAdjustedValueProvider testingModeAdjustedValueProvider;
        private readonly IWebProxyFactory proxyFactory;

        protected GarsaviaSdkWrapperBase(ILoggerService logger, IReadonlyCompositeSettingsProvider settingsProvider,
            ITestingModeAdjustedValueProvider testingModeAdjustedValueProvider, IWebProxyFactory proxyFactory)
        {
            this.logger = logger;
            this.settingsProvider = settingsProvider;
            this.testingModeAdjustedValueProvider = testingModeAdjustedValueProvider;
            this.proxyFactory = proxyFactory;
        }

        public IReadOnlyList<CheckPasswordResult> CheckPassword(string password)
        {
            var response = CreateSdk().CheckPassword(password);
            return response.Compromised
                ? new[] { new CheckPasswordResult { DetectionMethod = CompromiseDetectionMethod.PasswordApi, RevealedInExposure = response.Exposed } }
                : new CheckPasswordResult[0];
        }

        public IReadOnlyList<CheckPasswordResult> CheckEmailPassword(string email, string password)
        {
            var response = CreateSdk().CheckEmailPassword(email, password);
            return response.Compromised
                ? new[] { new CheckPasswordResult { DetectionMethod = CompromiseDetectionMethod.AccountCredential, RevealedInExposure = response.Exposed } }
                : new CheckPasswordResult[0];
        }

        protected virtual void Proxify(GarsaviaForAdCompositeSettings settings, GarsaviaClient.Garsavia sdk)
        {
        }

        protected void Proxify(ProxySettings proxySettings, GarsaviaClient.Garsavia sdk)
        {
            sdk.Proxy = proxyFactory.Create(proxySettings);
        }

        private GarsaviaClient.Garsavia CreateSdk()
        {
            var settings = settingsProvider.Load();
            if (string.IsNullOrWhiteSpace(settings?.SharedSettings?.ApiKey))
            {
                logger.Warn(LogEventCategory.ApiCommunications, LogEventFunctionalArea.Policy, "No API key in the settings: the password API cannot be asked.");
                throw new MissingApiKeyException("Missing API key in configuration.");
            }

            var sdk = new GarsaviaClient.Garsavia(settings.SharedSettings.ApiKey, testingModeAdjustedValueProvider.GetEndpointUrlForAdApi());
            Proxify(settings, sdk);
            return sdk;
        }
    }
}

namespace GarsaviaSharedCode.Abstract.PolicyEnforcement
{
    using GarsaviaSharedCode.Models.PolicyEnforcement;

    public interface IActiveDirectoryPasswordChecker
    {
        CheckPasswordOperationResult CheckPasswordOperation(CheckPasswordOperationContext context);
    }
}

namespace GarsaviaSharedCode.Concrete.PolicyEnforcement
{
    using GarsaviaSharedCode.Abstract;
    using GarsaviaSharedCode.Abstract.PolicyEnforcement;
    using GarsaviaSharedCode.Models.PolicyEnforcement;

    /// <summary>
    /// Checks each rule that the policy enables: the local ones first, then the API's. Each
    /// rule's broken results are reported through the context as soon as it is checked.
    /// </summary>
    public class ActiveDirectoryPasswordChecker : IActiveDirectoryPasswordChecker
    {
        private readonly IGarsaviaSdk sdk;

        public ActiveDirectoryPasswordChecker(IGarsaviaSdk sdk)
        {
            this.sdk = sdk;
        }

        public CheckPasswordOperationResult CheckPasswordOperation(CheckPasswordOperationContext context)
        {
            var policy = context.Policy.PasswordPolicy;
            var user = context.User;
            var password = user.Password ?? string.Empty;
            var dictionary = context.Settings?.SharedSettings?.CustomPasswordDictionary;
            var result = new CheckPasswordOperationResult();

            void Check(CompromiseDetectionMethod method, bool enabled, Func<IReadOnlyList<CheckPasswordResult>> check)
            {
                if (enabled)
                {
                    var found = check();
                    result.Results.AddRange(found);
                    context.OnCheckPasswordItemCompleted(method, found);
                }
            }

            void CheckRule(CompromiseDetectionMethod method, bool enabled, Func<bool> broken, Func<MatchAttributesBase> attributes = null)
            {
                Check(method, enabled, () => broken()
                    ? new[] { new CheckPasswordResult { DetectionMethod = method, MatchAttributes = attributes?.Invoke() } }
                    : new CheckPasswordResult[0]);
            }

            var matchedTerms = (dictionary?.Terms ?? new string[0]).Where(t => Contains(password, t)).ToArray();

            CheckRule(CompromiseDetectionMethod.AccountUsernameSimilarity, policy.UserAttributeBlockingPolicy.BlockUserName, () => ContainsWord(password, user.AccountName));
            CheckRule(CompromiseDetectionMethod.AccountDisplayNameSimilarity, policy.UserAttributeBlockingPolicy.BlockUserDisplayName,
                () => (user.DisplayName ?? string.Empty).Split(' ', ',', '.', '-', '_', '#', '\t').Any(part => ContainsWord(password, part)));
            CheckRule(CompromiseDetectionMethod.EmailAddressSimilarity, policy.UserAttributeBlockingPolicy.BlockUserEmail,
                () => ContainsWord(password, user.Email?.Split('@')[0]));
            CheckRule(CompromiseDetectionMethod.PreviousPassword, policy.PasswordSimilarityBlockingPolicy.Enabled && !string.IsNullOrEmpty(context.CurrentPassword),
                () => SimilarLetters(password, context.CurrentPassword));
            CheckRule(CompromiseDetectionMethod.CustomPasswordDictionary, dictionary?.Enabled == true, () => matchedTerms.Any(),
                () => new LocalDictionaryMatchAttributes { Terms = matchedTerms });
            CheckRule(CompromiseDetectionMethod.RepeatedCharacters, policy.RepeatingCharacterBlockingPolicy.Enabled,
                () => LongestRun(password) >= policy.RepeatingCharacterBlockingPolicy.MaxRepeatCharacters);
            CheckRule(CompromiseDetectionMethod.RequireAtLeastOneUppercase, policy.PasswordComplexityPolicy.RequireOneUppercaseChar, () => !password.Any(char.IsUpper));
            CheckRule(CompromiseDetectionMethod.RequireAtLeastOneLowercase, policy.PasswordComplexityPolicy.RequireOneLowercaseChar, () => !password.Any(char.IsLower));
            CheckRule(CompromiseDetectionMethod.RequireAtLeastOneNumeric, policy.PasswordComplexityPolicy.RequireOneNumber, () => !password.Any(char.IsDigit));
            CheckRule(CompromiseDetectionMethod.RequireAtLeastOneSymbol, policy.PasswordComplexityPolicy.RequireOneSymbol, () => password.All(char.IsLetterOrDigit));
            CheckRule(CompromiseDetectionMethod.MinimumPasswordLength, policy.MinimumPasswordLengthPolicy.Enabled, () => password.Length < policy.MinimumPasswordLengthPolicy.MinimumLength);
            CheckRule(CompromiseDetectionMethod.MaximumPasswordLength, policy.MaximumPasswordLengthPolicy.Enabled, () => password.Length > policy.MaximumPasswordLengthPolicy.MaximumLength);

            // Behind the licence: the SDK wrapper refuses without an API key.
            Check(CompromiseDetectionMethod.PasswordApi, true, () => sdk.CheckPassword(password));
            Check(CompromiseDetectionMethod.AccountCredential, context.Policy.CredentialMonitoring.MonitoringEnabled && !string.IsNullOrEmpty(user.Email),
                () => sdk.CheckEmailPassword(user.Email, password));

            return result;
        }

        private static bool Contains(string password, string term) =>
            !string.IsNullOrWhiteSpace(term) && password.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>
        /// Words shorter than three characters are not matched.
        /// </summary>
        private static bool ContainsWord(string password, string word) => word?.Length >= 3 && Contains(password, word);

        /// <summary>
        /// The same letters in the same order, ignoring case, digits and symbols: "Old#Pass2" is
        /// similar to "Old#Pass1".
        /// </summary>
        private static bool SimilarLetters(string password, string currentPassword)
        {
            string Letters(string s) => new string(s.Where(char.IsLetter).Select(char.ToLowerInvariant).ToArray());
            var letters = Letters(password);
            return letters.Length > 0 && letters == Letters(currentPassword);
        }

        private static int LongestRun(string password)
        {
            int longest = 0, run = 0;
            for (var i = 0; i < password.Length; i++)
            {
                run = i > 0 && password[i] == password[i - 1] ? run + 1 : 1;
                longest = Math.Max(longest, run);
            }

            return longest;
        }
    }
}

namespace GarsaviaClient
{
    public class PasswordCheckResponse
    {
        public bool Compromised { get; set; }
        public bool Exposed { get; set; }
    }

    /// <summary>
    /// The SDK of the password API: sends SHA-1 hashes, never passwords, over HTTPS.
    /// </summary>
    public class Garsavia
    {
        private readonly string apiKey;
        private readonly string endpoint;

        public Garsavia(string apiKey, string endpoint)
        {
            this.apiKey = apiKey;
            this.endpoint = endpoint;
        }

        public IWebProxy Proxy { get; set; }

        public PasswordCheckResponse CheckPassword(string password) =>
            Post("password-check", new { PasswordHash = Sha1(password) });

        public PasswordCheckResponse CheckEmailPassword(string email, string password) =>
            Post("email-password-check", new { Email = email, PasswordHash = Sha1(password) });

        private PasswordCheckResponse Post(string path, object body)
        {
            using (var client = new WebClient { Proxy = Proxy })
            {
                client.Headers["Authorization"] = "basic " + apiKey;
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                var response = client.UploadString($"https://{endpoint}/{path}", JsonConvert.SerializeObject(body));
                return JsonConvert.DeserializeObject<PasswordCheckResponse>(response);
            }
        }

        private static string Sha1(string text)
        {
            using (var sha1 = SHA1.Create())
            {
                return string.Concat(sha1.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("X2")));
            }
        }
    }
}
