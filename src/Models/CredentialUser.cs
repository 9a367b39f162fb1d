/*
 * A plain data holder for one user shown by the provider, with SID, display and qualified names,
 * logon status and a local-user flag.
 */
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace ZenveLin.Models
{
    [ComVisible(false)]
    public class CredentialUser
    {
        public SecurityIdentifier Sid { get; set; }
        public string DisplayName { get; set; }
        public string UserName { get; set; }
        public string QualifiedUserName { get; set; }
        public string LogonStatus { get; set; }
        public bool IsLocalUser { get; set; }
    }
}
