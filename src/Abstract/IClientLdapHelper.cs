namespace ZenveLin.Abstract
{
    /// <summary>
    /// Timeouts are read from the registry on each call and clamped to between 5 and 120 seconds.
    /// </summary>
    public interface IClientLdapHelper
    {
        /// <summary>
        /// Read default timeout values from registry then update AD access provider default timeout time spans.
        /// </summary>
        void InitDefaultTimeoutsForClient();

        /// <summary>
        /// Perform LDAP ping (to domain controller where `null` is specified) using configured temporary timeout values.
        /// </summary>
        bool PerformClientLdapPing(string domainName = null);
    }
}
