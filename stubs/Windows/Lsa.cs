// Stand-in for Windows' LSA (LsaLogonUser) and the domain's password change: reads the password
// provider stand-in's own serialization, checks the password against directory.json and, for a
// password change, the domain's Windows password policy; a changed password is written back.
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace Windows
{
    public static class Lsa
    {
        public const int STATUS_SUCCESS = 0;
        public const int STATUS_PASSWORD_RESTRICTION = unchecked((int)0xC000006C);
        public const int STATUS_LOGON_FAILURE = unchecked((int)0xC000006D);
        public const int STATUS_NO_SUCH_PACKAGE = unchecked((int)0xC00000FE);

        /// <summary>
        /// The serialization is PasswordProvider's: scenario, user name, password and new
        /// password, each a UTF-16 string ended by a NUL.
        /// </summary>
        public static int LogonUser(uint authenticationPackage, IntPtr serialization, uint size)
        {
            if (authenticationPackage != PasswordProvider.AuthenticationPackage)
            {
                return STATUS_NO_SUCH_PACKAGE;
            }

            var bytes = new byte[size];
            Marshal.Copy(serialization, bytes, 0, bytes.Length);
            var parts = Encoding.Unicode.GetString(bytes).Split('\0');
            int.TryParse(parts[0], out var scenario);
            var userName = parts.ElementAtOrDefault(1) ?? string.Empty;

            var directory = ActiveDirectory.Load();
            var names = ActiveDirectory.SplitName(userName);
            var domain = ActiveDirectory.FindDomain(directory, names.Length == 2 ? names[0] : null);
            var user = ActiveDirectory.FindUser(domain, names.Last());

            if (user == null || user.Password != parts.ElementAtOrDefault(2))
            {
                return STATUS_LOGON_FAILURE;
            }

            if (scenario != PasswordProvider.CPUS_CHANGE_PASSWORD)
            {
                return STATUS_SUCCESS;
            }

            var newPassword = parts.ElementAtOrDefault(3) ?? string.Empty;
            if (!MeetsPolicy(domain.PasswordPolicy, user, newPassword))
            {
                return STATUS_PASSWORD_RESTRICTION;
            }

            user.PasswordHistory.Insert(0, user.Password);
            user.PasswordHistory = user.PasswordHistory.Take(Math.Max(domain.PasswordPolicy.PasswordHistoryLength - 1, 0)).ToList();
            user.Password = newPassword;
            ActiveDirectory.Save(directory);
            return STATUS_SUCCESS;
        }

        /// <summary>
        /// Length, complexity (three of upper case, lower case, digit and symbol, and not the
        /// account name) and history, whose length counts the current password.
        /// </summary>
        private static bool MeetsPolicy(DomainPasswordPolicy policy, DirectoryUser user, string newPassword)
        {
            if (newPassword.Length < policy.MinimumPasswordLength)
            {
                return false;
            }

            if (policy.ComplexityRequirementsEnabled)
            {
                var categories = new Func<char, bool>[] { char.IsUpper, char.IsLower, char.IsDigit, c => !char.IsLetterOrDigit(c) };
                if (categories.Count(newPassword.Any) < 3 ||
                    (user.AccountName.Length >= 3 && newPassword.IndexOf(user.AccountName, StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    return false;
                }
            }

            return !new[] { user.Password }.Concat(user.PasswordHistory).Take(policy.PasswordHistoryLength).Contains(newPassword);
        }
    }
}
