/*
 * Checks the work that constructing CredentialProviderFilter does on its own. It deletes the cache
 * file, moves the previous utility log into an Archive subfolder and applies registry overrides.
 * The registry asks for a 1 s connect timeout and a 500 s search timeout, but the resolved
 * provider is expected to report 5 s and 120 s. The trace flag is expected to write a
 * session-start line to the client log.
 */
using System;
using System.IO;
using System.Linq;
using Autofac;
using GarsaviaSharedCode.Abstract.ActiveDirectory;
using Xunit;

namespace ZenveLin.Tests
{
    public class ContainerStartupTests
    {
        [Fact]
        public void FilterStart_CleansUpArchivesLogsAndAppliesRegistrySettings()
        {
            TestEnvironment.Reset();
            var obsoleteCache = Path.Combine(TestEnvironment.DataFolder, "cache.json");
            File.WriteAllText(obsoleteCache, "{}");
            Directory.CreateDirectory(TestEnvironment.LogFolder);
            File.WriteAllText(Path.Combine(TestEnvironment.LogFolder, "GarsaviaForADClientUtility.log"), "previous run");
            TestEnvironment.SetRegistryValue("LdapConnectTimeoutSecs", 1);
            TestEnvironment.SetRegistryValue("LdapSearchTimeoutSecs", 500);
            TestEnvironment.SetRegistryValue("LdapTraceEnabled", 1);

            // Nothing is called on the new object; the constructor alone is expected to do all the
            // work checked below.
            new CredentialProviderFilter();

            Assert.False(File.Exists(obsoleteCache));
            Assert.False(File.Exists(Path.Combine(TestEnvironment.LogFolder, "GarsaviaForADClientUtility.log")));
            Assert.Contains(Directory.GetFiles(Path.Combine(TestEnvironment.LogFolder, "Archive")), f => Path.GetFileName(f).StartsWith("GarsaviaForADClientUtility."));
            // The container is resolved after construction, so these timeouts must already reflect
            // the registry values written above.
            var adDataAccessProvider = ContainerRegistration.RegisterServices().Resolve<IAdDataAccessProvider>();
            Assert.Equal(TimeSpan.FromSeconds(5), adDataAccessProvider.DefaultConnectTimeout);
            Assert.Equal(TimeSpan.FromSeconds(120), adDataAccessProvider.DefaultSearchTimeout);
            Assert.Contains("LDAP trace session started", TestEnvironment.ReadLog("GarsaviaForADClient.log"));
        }
    }
}
