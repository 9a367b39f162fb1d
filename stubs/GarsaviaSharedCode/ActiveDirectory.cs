// Stand-in for the maker's Active Directory and LDAP library: answers from the directory
// stand-in (stubs/Windows, directory.json) instead of LDAP, and stands in for Windows' LDAP trace
// session with log entries.
using System;
using System.Diagnostics;
using System.Threading;
using GarsaviaSharedCode.Abstract.DotNetFramework;
using GarsaviaSharedCode.Models;
using GarsaviaSharedCode.Models.Ldap;

namespace GarsaviaSharedCode.Abstract.ActiveDirectory
{
    public class DomainAttributes
    {
        public string DomainDnsName { get; set; }
    }

    public interface IAdDataAccessProvider
    {
        TimeSpan DefaultConnectTimeout { get; set; }
        TimeSpan DefaultSearchTimeout { get; set; }

        /// <summary>
        /// True when a domain controller of the domain (null: this machine's) answers in time.
        /// </summary>
        bool PerformLdapPing(string domainName, TimeSpan connectTimeout, TimeSpan searchTimeout);

        /// <summary>
        /// This machine's domain.
        /// </summary>
        DomainAttributes GetDomainAttributes();
    }

    public interface IDomainNameConverter
    {
        /// <summary>
        /// A name that the directory does not know as a domain, such as this machine's, comes back
        /// as it is.
        /// </summary>
        string GetDnsNameFromDomainName(string netBiosName);
    }
}

namespace GarsaviaSharedCode.Abstract
{
    public interface IPrincipalIdentifier
    {
        /// <summary>
        /// "DOMAIN\user" and "user@domain" give {domain, user}; a bare name gives {name}.
        /// </summary>
        string[] SplitFqun(string fqun);

        /// <summary>
        /// "NETBIOS\account" of the user with that SID, or null.
        /// </summary>
        string GetFqunFromSid(string sid);
    }

    public interface IGarsaviaLicenseManager
    {
        void SynchronizeAccountStatus();
    }
}

namespace GarsaviaSharedCode.Abstract.Ldap
{
    public interface ILdapTracer
    {
        LdapTraceConfig LoadTraceConfig();
        void Start(uint traceFlags, TimeSpan sessionTimeout);
        void Stop();
    }
}

namespace GarsaviaSharedCode.Concrete.ActiveDirectory
{
    using GarsaviaSharedCode.Abstract;
    using GarsaviaSharedCode.Abstract.ActiveDirectory;
    using GarsaviaSharedCode.Abstract.Ldap;

    public class AdDataAccessProvider : IAdDataAccessProvider
    {
        private readonly ILoggerService logger;

        public AdDataAccessProvider(ILoggerService logger)
        {
            this.logger = logger;
        }

        public TimeSpan DefaultConnectTimeout { get; set; } = TimeSpan.FromSeconds(10);
        public TimeSpan DefaultSearchTimeout { get; set; } = TimeSpan.FromSeconds(30);

        public bool PerformLdapPing(string domainName, TimeSpan connectTimeout, TimeSpan searchTimeout)
        {
            var stopwatch = Stopwatch.StartNew();
            var domain = Windows.ActiveDirectory.FindDomain(Windows.ActiveDirectory.Load(), domainName);
            stopwatch.Stop();

            if (domain == null)
            {
                logger.Warn(LogEventCategory.LdapLookups, LogEventFunctionalArea.None, $"LDAP Ping: no domain controller found for domain {domainName ?? "(this machine's)"}");
                return false;
            }

            if (stopwatch.Elapsed > connectTimeout + searchTimeout)
            {
                logger.Warn(LogEventCategory.LdapLookups, LogEventFunctionalArea.None, $"LDAP Ping: {domain.DnsName} timed out after {stopwatch.Elapsed}");
                return false;
            }

            logger.Debug(LogEventCategory.LdapLookups, LogEventFunctionalArea.None, $"LDAP Ping: {domain.DnsName} answered");
            return true;
        }

        public DomainAttributes GetDomainAttributes()
        {
            var domain = Windows.ActiveDirectory.FindDomain(Windows.ActiveDirectory.Load(), null)
                         ?? throw new InvalidOperationException("This machine is not joined to a domain.");
            return new DomainAttributes { DomainDnsName = domain.DnsName };
        }
    }

    public class DomainNameConverter : IDomainNameConverter
    {
        public string GetDnsNameFromDomainName(string netBiosName)
        {
            return Windows.ActiveDirectory.FindDomain(Windows.ActiveDirectory.Load(), netBiosName ?? string.Empty)?.DnsName ?? netBiosName;
        }
    }

    public class PrincipalIdentifier : IPrincipalIdentifier
    {
        public string[] SplitFqun(string fqun) => Windows.ActiveDirectory.SplitName(fqun);

        public string GetFqunFromSid(string sid)
        {
            var domain = Windows.ActiveDirectory.FindDomainOfSid(Windows.ActiveDirectory.Load(), sid, out var user);
            return domain == null ? null : $"{domain.NetBiosName}\\{user.AccountName}";
        }
    }

    /// <summary>
    /// Stand-in for the licence server: it is never reached, so the account stays unconfirmed.
    /// </summary>
    public class GarsaviaLicenseManager : IGarsaviaLicenseManager
    {
        private readonly ILoggerService logger;

        public GarsaviaLicenseManager(ILoggerService logger)
        {
            this.logger = logger;
        }

        public bool AccountStatusConfirmed { get; private set; }

        public void SynchronizeAccountStatus()
        {
            AccountStatusConfirmed = false;
            logger.Warn(LogEventCategory.ApiCommunications, LogEventFunctionalArea.Account, "The licence server could not be reached; the account status is unconfirmed.");
        }
    }

    /// <summary>
    /// Stand-in for Windows' LDAP trace session: logs its start and stop, and stops itself after
    /// the session timeout.
    /// </summary>
    public class LdapTracer : ILdapTracer, IDisposable
    {
        private readonly IRegistryOperations registryOperations;
        private readonly ILoggerService logger;
        private Timer sessionTimer;

        public LdapTracer(IRegistryOperations registryOperations, ILoggerService logger)
        {
            this.registryOperations = registryOperations;
            this.logger = logger;
        }

        public LdapTraceConfig LoadTraceConfig()
        {
            var root = Constants.LocalStorage.CurrentRegistryRoot;
            return new LdapTraceConfig
            {
                Enabled = registryOperations.ReadDWordFromHKLM(root, "LdapTraceEnabled", 0) != 0,
                TraceFlags = registryOperations.ReadDWordFromHKLM(root, "LdapTraceFlags", 0),
                SessionTimeoutMins = registryOperations.ReadDWordFromHKLM(root, "LdapTraceSessionTimeoutMins", 30)
            };
        }

        public void Start(uint traceFlags, TimeSpan sessionTimeout)
        {
            Stop();
            logger.Info(LogEventCategory.LdapLookups, LogEventFunctionalArea.None, $"LDAP trace session started (flags 0x{traceFlags:X}, {sessionTimeout.TotalMinutes} min)");
            sessionTimer = new Timer(_ => Stop(), null, sessionTimeout, Timeout.InfiniteTimeSpan);
        }

        public void Stop()
        {
            var timer = Interlocked.Exchange(ref sessionTimer, null);
            if (timer != null)
            {
                timer.Dispose();
                logger.Info(LogEventCategory.LdapLookups, LogEventFunctionalArea.None, "LDAP trace session stopped");
            }
        }

        public void Dispose() => Stop();
    }
}
