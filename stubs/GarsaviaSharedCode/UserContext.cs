// Stand-in for the maker's client library (GarsaviaClientSharedCode): what a password change
// needs to know about its user, from the directory stand-in and the settings.
using System;
using System.Linq;
using GarsaviaClientSharedCode.Abstract;
using GarsaviaClientSharedCode.Models;
using GarsaviaSharedCode.Models;
using GarsaviaSharedCode.Models.DataStorage.ActiveDirectory.Settings;

namespace GarsaviaClientSharedCode.Models
{
    public class UserPasswordChangeContextData
    {
        public string DomainName { get; set; }
        public string Username { get; set; }

        /// <summary>
        /// Null when no policy applies to the user.
        /// </summary>
        public GarsaviaPolicy GarsaviaPolicy { get; set; }
        public WindowsPasswordPolicy WindowsPolicy { get; set; }
        public UserInfo UserInfo { get; set; }
        public object Settings { get; set; }
    }

    /// <summary>
    /// The parameters of dump-credential-providers, written as JSON for the client utility.
    /// </summary>
    public class FindCredProvParams
    {
        public uint ProviderCount { get; set; }
        public Guid[] ProviderGuids { get; set; }
        public bool[] Allowed { get; set; }
    }
}

namespace GarsaviaClientSharedCode.Abstract
{
    public interface IUserPasswordChangeContextDataProvider
    {
        /// <summary>
        /// domainName null: this machine's domain. Throws for an unknown domain or user.
        /// </summary>
        UserPasswordChangeContextData Load(string domainName, string username);
    }
}

namespace GarsaviaClientSharedCode.Concrete
{
    public class UserPasswordChangeContextDataProvider : IUserPasswordChangeContextDataProvider
    {
        private readonly IGlobalSettingsRepository settingsRepository;

        public UserPasswordChangeContextDataProvider(IGlobalSettingsRepository settingsRepository)
        {
            this.settingsRepository = settingsRepository;
        }

        public UserPasswordChangeContextData Load(string domainName, string username)
        {
            var domain = Windows.ActiveDirectory.FindDomain(Windows.ActiveDirectory.Load(), domainName)
                         ?? throw new ArgumentException($"The domain {domainName} is unknown.");
            var user = Windows.ActiveDirectory.FindUser(domain, username)
                       ?? throw new ArgumentException($"The user {domain.NetBiosName}\\{username} is unknown.");
            var settings = settingsRepository.Settings;
            var qualifiedName = $"{domain.NetBiosName}\\{user.AccountName}";

            // The first policy that names the user, else the default one.
            var policy = settings?.Policies.FirstOrDefault(p => p.AppliesTo.Any(x => string.Equals(x, qualifiedName, StringComparison.OrdinalIgnoreCase)))
                         ?? settings?.Policies.FirstOrDefault(p => p.IsDefault);

            return new UserPasswordChangeContextData
            {
                DomainName = domain.NetBiosName,
                Username = user.AccountName,
                GarsaviaPolicy = policy,
                WindowsPolicy = new WindowsPasswordPolicy
                {
                    MinimumPasswordLength = domain.PasswordPolicy.MinimumPasswordLength,
                    ComplexityRequirementsEnabled = domain.PasswordPolicy.ComplexityRequirementsEnabled,
                    PasswordHistoryLength = domain.PasswordPolicy.PasswordHistoryLength,
                    MinimumPasswordAge = domain.PasswordPolicy.MinimumPasswordAge
                },
                UserInfo = new UserInfo { AccountName = user.AccountName, DisplayName = user.DisplayName, Email = user.Email, Sid = user.Sid },
                Settings = settings
            };
        }
    }
}
