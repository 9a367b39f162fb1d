/*
 * Creates CredentialProvider as COM activation would and checks how it wraps another credential
 * provider. The static constructor registers COM factories for two CLSIDs, and both build
 * PasswordProvider objects. Tests cover the extra policy field, the wrapped credential's
 * password-match check, the registry choice of the wrapped CLSID, the fallback to the unwrapped
 * provider, failure injection, UnAdvise and the forwarding of SetUserArray. Each test starts from
 * a reset environment, and lastSystemProvider keeps the most recent provider built for
 * PasswordProvider.Clsid.
 */
using System;
using System.Runtime.InteropServices;
using GarsaviaSharedCode.Models;
using Windows;
using Xunit;
using ZenveLin.Abstract;
using ZenveLin.Interop;

namespace ZenveLin.Tests
{
    /// <summary>
    /// The credential provider as LogonUI's COM activation creates it, over the stand-in for
    /// Windows' password provider.
    /// </summary>
    public class CredentialProviderTests
    {
        /// <summary>
        /// COM's generic failure HRESULT, expected when an injected failure occurs.
        /// </summary>
        private const int E_FAIL = unchecked((int)0x80004005);
        /// <summary>
        /// Number of fields the wrapped provider reports on its own; wrapping adds one policy field
        /// at the end.
        /// </summary>
        private const uint InnerFieldCount = 9;

        /// <summary>
        /// Registered below so the registry tests can name a second provider that does resolve.
        /// </summary>
        private static readonly Guid OtherProvider = new Guid("0e1f2a3b-4c5d-6e7f-8091-a2b3c4d5e6f7");
        /// <summary>
        /// Set by the factory every time PasswordProvider.Clsid is activated, so it points at the
        /// instance the provider under test created most recently.
        /// </summary>
        private static PasswordProvider lastSystemProvider;

        static CredentialProviderTests()
        {
            TestEnvironment.Init();
            ComServer.Register(PasswordProvider.Clsid, () => lastSystemProvider = new PasswordProvider());
            ComServer.Register(OtherProvider, () => new PasswordProvider());
        }

        public CredentialProviderTests()
        {
            TestEnvironment.Reset();
        }

        /// <summary>
        /// Usage-scenario flags are 0. The provider is returned even when the expected result is a
        /// failure, so later calls on a failed provider can be checked.
        /// </summary>
        private static CredentialProvider Create(_CREDENTIAL_PROVIDER_USAGE_SCENARIO cpus, int expectedResult = 0)
        {
            var provider = new CredentialProvider();
            Assert.Equal(expectedResult, provider.SetUsageScenario(cpus, 0));
            return provider;
        }

        /// <summary>
        /// GetFieldDescriptorAt writes a pointer to the descriptor into a pointer-sized slot; the
        /// slot is read and then the descriptor is marshalled from that address.
        /// </summary>
        private static _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR Descriptor(ICredentialProvider provider, uint index)
        {
            var slot = Marshal.AllocHGlobal(IntPtr.Size);
            Assert.Equal(0, provider.GetFieldDescriptorAt(index, slot));
            return (_CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR)Marshal.PtrToStructure(Marshal.ReadIntPtr(slot), typeof(_CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR));
        }

        [Fact]
        public void WithSettings_WrapsWindowsPasswordProviderAndItsTile()
        {
            var provider = Create(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CHANGE_PASSWORD);

            Assert.Equal(0, provider.GetFieldDescriptorCount(out var count));
            // 9 inner fields plus the policy field gives 10.
            Assert.Equal(InnerFieldCount + 1, count);
            Assert.Equal("Garsavia", Descriptor(provider, 0).pszLabel);
            Assert.Equal(_CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_SMALL_TEXT, Descriptor(provider, 6).cpft);
            // The policy field sits at the last index, 9.
            Assert.Equal(KnownFieldGuids.GarsaviaPasswordPolicies, Descriptor(provider, count - 1).guidFieldType);
            // Wrapped fields keep the inner provider's labels at the indexes FieldIds names.
            Assert.Equal("User name", Descriptor(provider, FieldIds.SFI_USERNAME).pszLabel);

            Assert.Equal(0, provider.GetCredentialAt(0, out var credential));
            var wrapper = Assert.IsAssignableFrom<IGarsaviaCredentialProviderCredential>(credential);
            Assert.Equal(ComConstants.SystemPasswordCredentialProviderClsid, wrapper.InnerProviderGuid);
            Assert.Equal(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CHANGE_PASSWORD, wrapper.Scenario);

            credential.SetStringValue(FieldIds.SFI_USERNAME, "CORP\\bob");
            credential.GetStringValue(FieldIds.SFI_USERNAME, out var userName);
            Assert.Equal("CORP\\bob", userName);
            wrapper.GetFieldOptions(FieldIds.SFI_NEW_PASSWORD, out var options);
            Assert.Equal(CREDENTIAL_PROVIDER_CREDENTIAL_FIELD_OPTIONS.CPCFO_ENABLE_PASSWORD_REVEAL, options);
            // Confirm is still empty, so serializing must stop with the mismatch message and an
            // error icon instead of a credential.
            credential.SetStringValue(FieldIds.SFI_NEW_PASSWORD, "a");
            Assert.Equal(0, credential.GetSerialization(out var response, out _, out var text, out var icon));
            Assert.Equal(_CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_NO_CREDENTIAL_NOT_FINISHED, response);
            Assert.Equal("The passwords you typed do not match.", text);
            Assert.Equal(_CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR, icon);
            credential.SetStringValue(FieldIds.SFI_CONFIRM_PASSWORD, "a");
            credential.GetSerialization(out response, out var serialization, out _, out _);
            Assert.Equal(_CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_RETURN_CREDENTIAL_FINISHED, response);
            // The finished serialization names Windows' password provider, not this provider.
            Assert.Equal(ComConstants.SystemPasswordCredentialProviderClsid, serialization.clsidCredentialProvider);
        }

        [Theory]
        [InlineData(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI)]
        [InlineData(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_INVALID)]
        public void UnsupportedScenario_IsNotImplemented(_CREDENTIAL_PROVIDER_USAGE_SCENARIO cpus)
        {
            Create(cpus, ComConstants.E_NOTIMPL);
        }

        /// <summary>
        /// The override value comes first; a CLSID that is not registered, or this provider's own,
        /// leaves Windows' password provider wrapped.
        /// </summary>
        [Theory]
        [InlineData(null, "0e1f2a3b-4c5d-6e7f-8091-a2b3c4d5e6f7", "0e1f2a3b-4c5d-6e7f-8091-a2b3c4d5e6f7")]
        [InlineData("0e1f2a3b-4c5d-6e7f-8091-a2b3c4d5e6f7", "99999999-9999-9999-9999-999999999999", "0e1f2a3b-4c5d-6e7f-8091-a2b3c4d5e6f7")]
        [InlineData("99999999-9999-9999-9999-999999999999", "0e1f2a3b-4c5d-6e7f-8091-a2b3c4d5e6f7", "60b78e88-ead8-445c-9cfd-0b87f74ea6cd")]
        [InlineData("C6522CF0-8F6E-4E5A-BC65-9D3B7E8390C2", null, "60b78e88-ead8-445c-9cfd-0b87f74ea6cd")]
        public void RegistryNamesTheWrappedProvider(string overrideValue, string value, string expectedWrapped)
        {
            // Only non-null values are written, so null stands for a registry value that is
            // absent.
            if (overrideValue != null) TestEnvironment.SetRegistryValue("WrappedCredentialProviderOverride", overrideValue);
            if (value != null) TestEnvironment.SetRegistryValue("WrappedCredentialProvider", value);

            // Every case expects a wrapped credential, because the cast below would fail on an
            // unwrapped one.
            Create(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON).GetCredentialAt(0, out var credential);

            // In the third case an unregistered override does not fall back to the plain value,
            // even though that value is registered.
            Assert.Equal(new Guid(expectedWrapped), ((IGarsaviaCredentialProviderCredential)credential).InnerProviderGuid);
        }

        [Fact]
        public void NoSettings_EveryCallGoesToWindowsPasswordProviderUnwrapped()
        {
            TestEnvironment.Reset(withSettings: false);
            var provider = Create(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON);

            provider.GetFieldDescriptorCount(out var count);
            Assert.Equal(0, provider.GetCredentialAt(0, out var credential));

            // Without settings the count is the inner 9 with no policy field, and the credential
            // is the inner COM object itself.
            Assert.Equal(InnerFieldCount, count);
            Assert.False(credential is IGarsaviaCredentialProviderCredential);
            Assert.True(Marshal.IsComObject(credential));
        }

        [Fact]
        public void FailureInGetCredentialAt_FailsOverToWindowsPasswordProvider()
        {
            // The injected failure hits GetCredentialAt for index 0.
            TestEnvironment.SetRegistryValue("ErrorTestScenarioId", (int)TestScenario.CredProv_FailOnGetCredentialAt_0);
            var provider = Create(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON);

            Assert.Equal(E_FAIL, provider.GetCredentialAt(0, out _));

            // After the failure the provider reports the inner count, which shows that it has
            // switched to the unwrapped provider.
            provider.GetFieldDescriptorCount(out var count);
            Assert.Equal(InnerFieldCount, count);
        }

        [Fact]
        public void InitializationFailingBeforeWindowsProviderIsCreated_FailsEveryCall()
        {
            // A failure injected before the wrapped provider exists makes SetUsageScenario fail,
            // and every later call fails as well.
            TestEnvironment.SetRegistryValue("ErrorTestScenarioId", (int)TestScenario.CredProv_FailDirectCtorInit_Stage3);
            var provider = Create(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON, E_FAIL);

            Assert.Equal(E_FAIL, provider.GetFieldDescriptorCount(out _));
            Assert.Equal(E_FAIL, provider.GetCredentialAt(0, out _));
        }

        [Fact]
        public void UnAdvise_DisposesTheContainerAndTheNextCallRebuildsIt()
        {
            var provider = Create(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON);
            // Taken before UnAdvise so it can be compared with the container built afterwards.
            var container = ContainerRegistration.RegisterServices();

            Assert.Equal(0, provider.UnAdvise());
            Assert.Equal(0, provider.SetUsageScenario(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON, 0));

            // A different instance shows that UnAdvise dropped the old container and the next call
            // built a new one.
            Assert.NotSame(container, ContainerRegistration.RegisterServices());
            provider.GetCredentialAt(0, out var credential);
            Assert.True(credential is IGarsaviaCredentialProviderCredential);
        }

        [Fact]
        public void SetUserArray_ReachesWindowsPasswordProvider()
        {
            var provider = Create(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON);

            // The assertion reads lastSystemProvider, so the array must have reached the instance
            // this provider created.
            Assert.Equal(0, provider.SetUserArray(new UserArray()));

            Assert.NotEqual(IntPtr.Zero, lastSystemProvider.UserArray);
        }

        /// <summary>
        /// Only the array's arrival at the wrapped provider is checked, so the class needs no
        /// members of its own.
        /// </summary>
        private class UserArray : ICredentialProviderUserArray
        {
        }
    }
}
