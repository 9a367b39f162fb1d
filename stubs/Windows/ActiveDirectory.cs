// Stand-in for Active Directory: the domains, their Windows password policies and their users,
// read from directory.json in the data folder ($ProgramData/Garsavia). The first domain is this
// machine's domain.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace Windows
{
    public class DirectoryData
    {
        public List<DirectoryDomain> Domains { get; set; } = new List<DirectoryDomain>();
    }

    public class DirectoryDomain
    {
        public string DnsName { get; set; }
        public string NetBiosName { get; set; }
        public DomainPasswordPolicy PasswordPolicy { get; set; } = new DomainPasswordPolicy();
        public List<DirectoryUser> Users { get; set; } = new List<DirectoryUser>();
    }

    public class DomainPasswordPolicy
    {
        public int MinimumPasswordLength { get; set; }
        public bool ComplexityRequirementsEnabled { get; set; }
        public int PasswordHistoryLength { get; set; }
        /// <summary>
        /// Lsa's password change never checks this age, while Windows refuses a user's own change
        /// until the minimum password age has passed since the last one.
        /// </summary>
        public int MinimumPasswordAge { get; set; }
    }

    public class DirectoryUser
    {
        public string AccountName { get; set; }
        /// <summary>
        /// Lsa's complexity check tests the new password against the account name only, while
        /// Windows also rejects parts of the user's full name longer than two characters.
        /// </summary>
        public string DisplayName { get; set; }
        public string Email { get; set; }
        public string Sid { get; set; }
        public string Password { get; set; }
        public List<string> PasswordHistory { get; set; } = new List<string>();
    }

    public static class ActiveDirectory
    {
        public static string DataFolder => Path.Combine(
            Environment.GetEnvironmentVariable("ProgramData") ?? Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Garsavia");

        public static string FilePath => Path.Combine(DataFolder, "directory.json");

        /// <summary>
        /// An empty directory when the file is missing.
        /// </summary>
        public static DirectoryData Load()
        {
            return File.Exists(FilePath)
                ? JsonConvert.DeserializeObject<DirectoryData>(File.ReadAllText(FilePath)) ?? new DirectoryData()
                : new DirectoryData();
        }

        /// <summary>
        /// By DNS or NetBIOS name, any case; null names this machine's domain.
        /// </summary>
        public static DirectoryDomain FindDomain(DirectoryData directory, string name)
        {
            if (name == null)
            {
                return directory.Domains.FirstOrDefault();
            }

            return directory.Domains.FirstOrDefault(d =>
                string.Equals(d.DnsName, name, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(d.NetBiosName, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// "DOMAIN\\user" and "user@domain" give {domain, user}; a bare name gives {name}.
        /// </summary>
        public static string[] SplitName(string name)
        {
            var backslash = name.IndexOf('\\');
            if (backslash >= 0)
            {
                return new[] { name.Substring(0, backslash), name.Substring(backslash + 1) };
            }

            var at = name.LastIndexOf('@');
            return at >= 0 ? new[] { name.Substring(at + 1), name.Substring(0, at) } : new[] { name };
        }

        public static DirectoryUser FindUser(DirectoryDomain domain, string accountName)
        {
            return domain?.Users.FirstOrDefault(u => string.Equals(u.AccountName, accountName, StringComparison.OrdinalIgnoreCase));
        }

        public static void Save(DirectoryData directory)
        {
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(directory, Formatting.Indented));
        }

        public static DirectoryDomain FindDomainOfSid(DirectoryData directory, string sid, out DirectoryUser user)
        {
            foreach (var domain in directory.Domains)
            {
                user = domain.Users.FirstOrDefault(u => string.Equals(u.Sid, sid, StringComparison.OrdinalIgnoreCase));
                if (user != null)
                {
                    return domain;
                }
            }

            user = null;
            return null;
        }
    }
}
