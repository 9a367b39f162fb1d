/*
 * Calls CredentialProviderFilter's Filter and UpdateRemoteCredential the way LogonUI does and
 * checks the results. Filter's allowed flags are checked for each scenario, settings file and
 * registry override. Each test builds provider and allowed arrays in native memory through
 * NativeProviderList, lets the filter rewrite the allowed flags and reads them back. The
 * constructor resets the environment, so every test starts from the default settings file with no
 * registry values. UpdateRemoteCredential is checked for copying a serialization and retargeting
 * it at this provider, or echoing it back with E_NOTIMPL.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using ZenveLin.Interop;
using Xunit;

namespace ZenveLin.Tests
{
    /// <summary>
    /// The filter's jobs, called as LogonUI calls CredentialProviderFilter.
    /// </summary>
    public class CredentialProviderFilterTests
    {
        /// <summary>
        /// COM's "not implemented" HRESULT, which UpdateRemoteCredential returns when it hands the
        /// input back unchanged.
        /// </summary>
        private const int E_NOTIMPL = unchecked((int)0x80004001);

        private static readonly Guid Own = ComConstants.GarsaviaCredentialProviderClsid;
        private static readonly Guid SystemPassword = ComConstants.SystemPasswordCredentialProviderClsid;
        /// <summary>
        /// The default settings whitelist contains this GUID's text, which is why it survives
        /// filtering at logon and why the settings-edit test rewrites it.
        /// </summary>
        private static readonly Guid SmartCard = new Guid("8FD7E19C-3BF7-489B-A72C-846AB3678C96");
        /// <summary>
        /// Appears on no whitelist, so the filter is expected to leave it refused.
        /// </summary>
        private static readonly Guid Other = new Guid("11111111-2222-3333-4444-555555555555");

        public CredentialProviderFilterTests()
        {
            TestEnvironment.Reset();
        }

        /// <summary>
        /// Passing a filter lets one instance serve several calls; otherwise each call gets a fresh
        /// filter that reads the current settings. The HRESULT must be 0, and the returned array
        /// holds the allowed flags after the filter has written them.
        /// </summary>
        private static bool[] Filter(_CREDENTIAL_PROVIDER_USAGE_SCENARIO cpus, Guid[] providers, bool[] allowed, CredentialProviderFilter filter = null)
        {
            using (var list = new NativeProviderList(providers, allowed))
            {
                Assert.Equal(0, (filter ?? new CredentialProviderFilter()).Filter(cpus, 0, list.Providers, list.Allowed, list.Count));
                return list.ReadAllowed();
            }
        }

        [Fact]
        public void Logon_AllowsOwnTileAndWhitelistOnly_KeepingCallersRefusals()
        {
            // Trace: Own goes from false to true, SystemPassword from true to false, SmartCard
            // stays true as whitelisted, and Other stays false because the caller already refused
            // it.
            var allowed = Filter(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON,
                new[] { Own, SystemPassword, SmartCard, Other }, new[] { false, true, true, false });

            Assert.Equal(new[] { true, false, true, false }, allowed);
        }

        [Fact]
        public void RegistryOverrideWhitelist_ReplacesTheSettingsWhitelist()
        {
            // The override lists Other plus an entry that is not a GUID; Filter must still return
            // 0.
            TestEnvironment.SetRegistryValue("WhitelistedCredentialProvidersOverride", $"{Other}, not-a-guid");

            // Trace: Own stays on, SmartCard is switched off because the override replaces the
            // settings whitelist, and Other is switched on as the only valid override entry.
            var allowed = Filter(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON,
                new[] { Own, SmartCard, Other }, new[] { true, true, true });

            Assert.Equal(new[] { true, false, true }, allowed);
        }

        [Theory]
        [InlineData(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI, true)]
        [InlineData(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON, false)]
        public void UnsupportedScenarioOrDisabledClient_TurnsOwnTileOffAndLeavesOthers(_CREDENTIAL_PROVIDER_USAGE_SCENARIO cpus, bool clientEnabled)
        {
            // Relies on the default settings containing this exact "Enabled" text; a replacement
            // that matches nothing leaves the client enabled.
            TestEnvironment.EditSettings(s => s.Replace("\"Enabled\": true, \"CredentialProviderWhitelist\"", $"\"Enabled\": {clientEnabled.ToString().ToLower()}, \"CredentialProviderWhitelist\""));

            // Both cases give the same result: Own goes from true to false, SystemPassword keeps
            // its true and Other keeps its false.
            var allowed = Filter(cpus, new[] { Own, SystemPassword, Other }, new[] { true, true, false });

            Assert.Equal(new[] { false, true, false }, allowed);
        }

        [Fact]
        public void NoSettings_LeavesTheArrayAsGiven()
        {
            // Without a settings file even Own's false is kept, and nothing is switched on or off.
            TestEnvironment.Reset(withSettings: false);

            var allowed = Filter(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON,
                new[] { Own, SystemPassword, Other }, new[] { false, true, true });

            Assert.Equal(new[] { false, true, true }, allowed);
        }

        [Fact]
        public void SettingsEditedWhileTheFilterLives_NextFilterFollowsThem()
        {
            // One filter instance is kept for every call in this test, so the later result must
            // come from the filter noticing the edit rather than from a new construction.
            var filter = new CredentialProviderFilter();
            var providers = new[] { Own, SystemPassword };
            Assert.Equal(new[] { true, false }, Filter(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON, providers, new[] { true, true }, filter));

            // Putting SystemPassword's GUID where SmartCard's was whitelists SystemPassword.
            TestEnvironment.EditSettings(s => s.Replace("8FD7E19C-3BF7-489B-A72C-846AB3678C96", SystemPassword.ToString()));

            // The settings watcher resets the state on its own thread.
            var deadline = DateTime.UtcNow.AddSeconds(10);
            bool[] allowed;
            // Polls every 100 ms for up to 10 s until index 1 (SystemPassword) is allowed; after
            // the deadline the last result goes to the assertion.
            while (!(allowed = Filter(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON, providers, new[] { true, true }, filter))[1] && DateTime.UtcNow < deadline)
            {
                Thread.Sleep(100);
            }

            Assert.Equal(new[] { true, true }, allowed);
        }

        [Fact]
        public void Filter_DumpsTheProviderListButRefusesTheUnsignedClientUtility()
        {
            // Counts temp files named "tmp*" beforehand; the filter's dump of the provider list is
            // expected to add at least one.
            var tempFilesBefore = Directory.GetFiles(Path.GetTempPath(), "tmp*").Length;

            Filter(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON, new[] { Own, Other }, new[] { true, true });

            Assert.True(Directory.GetFiles(Path.GetTempPath(), "tmp*").Length > tempFilesBefore);
            // The event log is expected to record both the failed launch of the client utility and
            // the failed signature check.
            var eventLog = TestEnvironment.ReadLog("WindowsApplicationEventLog.log");
            Assert.Contains("Failed to invoke GarsaviaClientUtility.exe", eventLog);
            Assert.Contains("Cannot verify authenticity of binary", eventLog);
        }

        [Fact]
        public void UpdateRemoteCredential_RetargetsACopyAtThisProvider()
        {
            // Five known bytes in COM task memory let the test check that the output holds an
            // identical copy.
            var bytes = new byte[] { 1, 2, 3, 4, 5 };
            var input = new _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION
            {
                ulAuthenticationPackage = 7,
                clsidCredentialProvider = SystemPassword,
                cbSerialization = (uint)bytes.Length,
                rgbSerialization = Marshal.AllocCoTaskMem(bytes.Length)
            };
            Marshal.Copy(bytes, 0, input.rgbSerialization, bytes.Length);

            // Success returns 0 and fills a separate output structure.
            Assert.Equal(0, new CredentialProviderFilter().UpdateRemoteCredential(ref input, out var output));

            Assert.Equal(Own, output.clsidCredentialProvider);
            Assert.Equal(7u, output.ulAuthenticationPackage);
            // A different pointer shows that the bytes were copied into a new buffer rather than
            // shared.
            Assert.NotEqual(input.rgbSerialization, output.rgbSerialization);
            var copy = new byte[output.cbSerialization];
            Marshal.Copy(output.rgbSerialization, copy, 0, copy.Length);
            Assert.Equal(bytes, copy);
        }

        [Theory]
        [InlineData(true, true)]
        [InlineData(false, false)]
        public void UpdateRemoteCredential_EmptyInputOrDisabledClient_EchoesTheInput(bool clientEnabled, bool empty)
        {
            // The two cases are an enabled client with an empty serialization and a disabled
            // client with a 4-byte buffer; either one must produce E_NOTIMPL.
            TestEnvironment.EditSettings(s => s.Replace("\"Enabled\": true, \"CredentialProviderWhitelist\"", $"\"Enabled\": {clientEnabled.ToString().ToLower()}, \"CredentialProviderWhitelist\""));
            var input = new _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION
            {
                clsidCredentialProvider = SystemPassword,
                cbSerialization = empty ? 0u : 4u,
                rgbSerialization = empty ? IntPtr.Zero : Marshal.AllocCoTaskMem(4)
            };

            Assert.Equal(E_NOTIMPL, new CredentialProviderFilter().UpdateRemoteCredential(ref input, out var output));

            // Echoing means the output carries the input's CLSID and buffer pointer unchanged.
            Assert.Equal(input.clsidCredentialProvider, output.clsidCredentialProvider);
            Assert.Equal(input.rgbSerialization, output.rgbSerialization);
        }
    }
}
