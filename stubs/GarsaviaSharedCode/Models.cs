// Stand-in for the maker's shared models (GarsaviaSharedCode.Models): the log categories, the
// detection methods of the password checks, the error test scenarios and the LDAP trace settings.
namespace GarsaviaSharedCode.Models
{
    public enum LogEventCategory
    {
        Unknown,
        ApiCommunications,
        Client,
        Credentials,
        Debug,
        Exception,
        Fallback,
        LdapLookups,
        PasswordChange,
        ProcessingError,
        Register,
        Service,
    }

    public enum LogEventFunctionalArea
    {
        None,
        Unknown,
        Account,
        Client,
        ClientUtility,
        PasswordChange,
        Policy,
        ProcessFlow,
        Providers,
        ProxySpy,
        TraceData,
    }

    public enum CompromiseDetectionMethod
    {
        None,
        PasswordApi,
        AccountCredential,
        AccountUsernameSimilarity,
        AccountDisplayNameSimilarity,
        EmailAddressSimilarity,
        PreviousPassword,
        CustomPasswordDictionary,
        RepeatedCharacters,
        RequireAtLeastOneUppercase,
        RequireAtLeastOneLowercase,
        RequireAtLeastOneNumeric,
        RequireAtLeastOneSymbol,
        MinimumPasswordLength,
        MaximumPasswordLength,
    }

    /// <summary>
    /// Ids for the registry value ErrorTestScenarioId; 1, 2 and 8 are taken by literals in the
    /// credential provider.
    /// </summary>
    public static class TestScenario
    {
        public const uint CredProv_FailDirectCtorInit_Stage3 = 101;
        public const uint CredProv_FailOnGetCredentialAt_0 = 102;
        public const uint CredProv_FailOnGetCredentialAt_0_Catastrophically = 103;
        public const uint ClientLdap_FailAfterPing = 104;
    }
}

namespace GarsaviaSharedCode.Models.Ldap
{
    public class LdapTraceConfig
    {
        public bool Enabled { get; set; }
        public uint TraceFlags { get; set; }
        public uint SessionTimeoutMins { get; set; }
    }
}
