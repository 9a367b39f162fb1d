/*
 * Checks the password rules that a wrapped credential shows in its policy field during a password
 * change. Tile builds a credential through CredentialProvider, optionally advises a
 * PolicyTextRecorder and selects it, and PolicyText reads the field back. Tests follow the ⏳, ❌
 * and ✅ marks as a new password is typed. They also cover loading a user's rules, when the field
 * is shown, and breach checks through an injected IGarsaviaSdk. EnforcedPasswordPolicyList is also
 * driven directly with contexts from Context. PolicyTextRecorder acts as LogonUI and keeps every
 * text and state the tile pushes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using GarsaviaClientSharedCode.Abstract;
using GarsaviaClientSharedCode.Models;
using GarsaviaSharedCode.Abstract;
using GarsaviaSharedCode.Abstract.DataStorage;
using GarsaviaSharedCode.Concrete.PolicyEnforcement;
using GarsaviaSharedCode.Models;
using GarsaviaSharedCode.Models.DataStorage.ActiveDirectory.Settings;
using GarsaviaSharedCode.Models.GarsaviaApi;
using Xunit;
using ZenveLin.Abstract;
using ZenveLin.Concrete;
using ZenveLin.Interop;
using ZenveLin.Models.ClientFeedback;

namespace ZenveLin.Tests
{
    /// <summary>
    /// The password rules that a credential shows while a password is changed.
    /// </summary>
    public class PasswordChangeTests
    {
        public PasswordChangeTests()
        {
            TestEnvironment.Init();
            TestEnvironment.Reset();
        }

        /// <summary>
        /// The order matters: the scenario is set and the field count requested before
        /// GetCredentialAt, and the recorder is advised before SetSelected so it sees what
        /// selection pushes. The cast assumes settings are present, so the credential is wrapped.
        /// </summary>
        private static GarsaviaCredentialProviderCredential Tile(_CREDENTIAL_PROVIDER_USAGE_SCENARIO cpus, PolicyTextRecorder recorder = null)
        {
            var provider = new CredentialProvider();
            provider.SetUsageScenario(cpus, 0);
            provider.GetFieldDescriptorCount(out _);
            provider.GetCredentialAt(0, out var credential);
            if (recorder != null) credential.Advise(recorder);
            credential.SetSelected(out _);
            return (GarsaviaCredentialProviderCredential)credential;
        }

        /// <summary>
        /// Reads the field's current text directly, independent of any recorder.
        /// </summary>
        private static string PolicyText(ICredentialProviderCredential credential)
        {
            credential.GetStringValue(FieldIds.SFI_PASSWORD_POLICIES, out var text);
            return text;
        }

        [Fact]
        public void LiveCheck_MarksBobsWindowsRulesAsTheNewPasswordIsTyped()
        {
            var recorder = new PolicyTextRecorder();
            var tile = Tile(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CHANGE_PASSWORD, recorder);
            tile.SetStringValue(FieldIds.SFI_USERNAME, "CORP\\bob");

            tile.SetStringValue(FieldIds.SFI_NEW_PASSWORD, "Ab1");

            // "Ab1" has 3 characters, short of bob's 8. The length rule first shows ⏳ while the
            // check runs, and the last text pushed shows ❌ for it and ✅ for the uppercase rule.
            Assert.Contains(recorder.Texts, t => t.Contains("⏳ contain at least 8 characters"));
            Assert.Contains("❌ contain at least 8 characters", recorder.Texts.Last(), StringComparison.Ordinal);
            Assert.Contains("✅ an uppercase character", recorder.Texts.Last(), StringComparison.Ordinal);
            Assert.Equal(_CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE, recorder.State);

            // "Good#Pass1" has 10 characters, enough for the minimum of 8, and no rule fails.
            tile.SetStringValue(FieldIds.SFI_NEW_PASSWORD, "Good#Pass1");
            Assert.DoesNotContain("❌", PolicyText(tile), StringComparison.Ordinal);
            Assert.Contains("✅ contain at least 8 characters", PolicyText(tile), StringComparison.Ordinal);

            // Clearing the password removes every ✅, so a pass is shown only while a password is
            // present.
            tile.SetStringValue(FieldIds.SFI_NEW_PASSWORD, "");
            Assert.DoesNotContain("✅", PolicyText(tile), StringComparison.Ordinal);
        }

        [Fact]
        public void RequestUpdateUserContextData_LoadsKnownUsersOnly()
        {
            var tile = Tile(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CHANGE_PASSWORD);

            // Trace: whitespace is Cancelled; the first bob is loaded; the same user with
            // different casing is AlreadyUpdated; alice is loaded and brings her 12-character
            // rule.
            Assert.Equal(RequestUpdateUserContextDataResult.Cancelled, tile.RequestUpdateUserContextData(" "));
            Assert.Equal(RequestUpdateUserContextDataResult.UpdateRequested, tile.RequestUpdateUserContextData("bob@corp.example"));
            Assert.Equal(RequestUpdateUserContextDataResult.AlreadyUpdated, tile.RequestUpdateUserContextData("BOB@corp.example"));
            Assert.Equal(RequestUpdateUserContextDataResult.UpdateRequested, tile.RequestUpdateUserContextData("alice"));
            Assert.Contains("contain at least 12 characters", PolicyText(tile));

            // An unknown user fails, blanks the policy text and logs the name.
            Assert.Equal(RequestUpdateUserContextDataResult.Failure, tile.RequestUpdateUserContextData("CORP\\nobody"));
            Assert.Equal("", PolicyText(tile));
            Assert.Contains("The user CORP\\nobody is unknown", TestEnvironment.ReadLog("GarsaviaForADClient.log"));
            Assert.Equal(RequestUpdateUserContextDataResult.Failure, tile.RequestUpdateUserContextData("ELSEWHERE\\bob"));
            // After the failed requests, bob is loaded again instead of being reported as already
            // updated.
            Assert.Equal(RequestUpdateUserContextDataResult.UpdateRequested, tile.RequestUpdateUserContextData("CORP\\bob"));
            // Deselecting the tile clears the text too.
            tile.SetDeselected();
            Assert.Equal("", PolicyText(tile));
        }

        [Theory]
        [InlineData(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CHANGE_PASSWORD, "CORP\\bob", _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE)]
        [InlineData(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CHANGE_PASSWORD, "CORP\\nobody", _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN)]
        [InlineData(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON, "CORP\\bob", _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN)]
        public void PolicyField_ShowsOnlyWhileChangingAPasswordWithRules(_CREDENTIAL_PROVIDER_USAGE_SCENARIO cpus, string userName, _CREDENTIAL_PROVIDER_FIELD_STATE expected)
        {
            // Trace: bob changing a password shows the field; an unknown user hides it; logon
            // hides it even for bob.
            var tile = Tile(cpus);
            tile.SetStringValue(FieldIds.SFI_USERNAME, userName);

            Assert.Equal(0, tile.GetFieldState(FieldIds.SFI_PASSWORD_POLICIES, out var state, out _));
            Assert.Equal(expected, state);
        }

        /// <summary>
        /// Behind the licence: the password API is the test's own.
        /// </summary>
        [Theory]
        [InlineData(true, "❌ not be a compromised password", "✅ not be a common password")]
        [InlineData(false, "✅ not be a compromised password", "❌ not be a common password")]
        public void LiveCheck_MarksCompromisedAndCommonPasswordsUnderTheirOwnRules(bool revealedInExposure, string compromisedLine, string commonLine)
        {
            // The tile is built by hand so that a PasswordChangePreChecker over
            // CompromisedPasswordApi replaces the one the container would provide. The inner
            // credential is still taken from the provider activated through its CLSID.
            var container = ContainerRegistration.RegisterServices();
            var logger = container.Resolve<ILoggerService>();
            var system = (ICredentialProvider)Activator.CreateInstance(Type.GetTypeFromCLSID(ComConstants.SystemPasswordCredentialProviderClsid));
            system.SetUsageScenario(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CHANGE_PASSWORD, 0);
            system.GetCredentialAt(0, out var inner);
            var sdk = new CompromisedPasswordApi(revealedInExposure);
            var tile = new GarsaviaCredentialProviderCredential((ICredentialProviderCredential2)inner, logger,
                new PasswordChangePreChecker(logger, new ActiveDirectoryPasswordChecker(sdk), container.Resolve<IReadonlyCompositeSettingsProvider>()),
                new EnforcedPasswordPolicyList(),
                container.Resolve<IUserPasswordChangeContextDataProvider>(),
                container.Resolve<IClientLdapHelper>(),
                container.Resolve<IPrincipalIdentifier>(),
                container.Resolve<IStatusReporter>())
            { Scenario = _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CHANGE_PASSWORD };

            // alice's rules require 12 characters; the user name and old password are set before
            // the new password is typed.
            tile.SetStringValue(FieldIds.SFI_USERNAME, "CORP\\alice");
            tile.SetStringValue(FieldIds.SFI_PASSWORD, "Old#Pass1");
            // "Tr0ub4dor&3xyz" has 14 characters, which passes the length rule, and is the exact
            // text the API must receive.
            tile.SetStringValue(FieldIds.SFI_NEW_PASSWORD, "Tr0ub4dor&3xyz");

            Assert.Equal("Tr0ub4dor&3xyz", sdk.CheckedPassword);
            // With RevealedInExposure true the API hit fails the compromised rule and leaves the
            // common rule passed; with false it is the other way round.
            Assert.Contains(compromisedLine, PolicyText(tile), StringComparison.Ordinal);
            Assert.Contains(commonLine, PolicyText(tile), StringComparison.Ordinal);
            Assert.Contains("✅ contain at least 12 characters", PolicyText(tile), StringComparison.Ordinal);
        }

        [Fact]
        public void PolicyList_MinimumLengthTieKeepsTheWindowsCheck()
        {
            var list = new EnforcedPasswordPolicyList();
            // Windows and the policy both ask for 12 characters, and only one length rule is
            // expected.
            list.Populate(Context(windowsMinimum: 12, garsaviaMinimum: 12));

            // "short" has 5 characters and no API results, so the single length rule fails.
            list.Evaluate("short", new CheckPasswordResult[0]);

            Assert.Single(list, x => x.DetectionMethod == CompromiseDetectionMethod.MinimumPasswordLength);
            Assert.Contains("❌ contain at least 12 characters", list.RenderPolicyText(), StringComparison.Ordinal);
        }

        [Fact]
        public void PolicyList_RendersTheComplexitySubListAndTheSubmitOnlyGroup()
        {
            var list = new EnforcedPasswordPolicyList();
            list.Populate(Context(windowsMinimum: 8, garsaviaMinimum: 0));

            // Starting a check turns every live rule to ⏳, which the expected text below relies
            // on.
            list.NotifyBeginCheck();

            var nl = Environment.NewLine;
            Assert.Contains($"{nl}{nl}contain at least 3 of the following:{nl}⏳ an uppercase character{nl}⏳ a lowercase character", list.RenderPolicyText(), StringComparison.Ordinal);
            // History length 24 and minimum age 1 come from Context's Windows policy and are
            // listed only as checked on submit.
            Assert.EndsWith($"{nl}{nl}The following requirements will not be checked until you submit your new password:{nl}• not match one of your last 24 passwords{nl}• not have been changed in the last 1 day(s)", list.RenderPolicyText(), StringComparison.Ordinal);
        }

        [Fact]
        public void PolicyList_FuzzyMatchingSaysSimilar()
        {
            var context = Context(windowsMinimum: 8, garsaviaMinimum: 0);
            // Fuzzy matching changes each blocking rule's wording to "similar"; turning complexity
            // off removes its sub-list from the text.
            context.GarsaviaPolicy.PasswordPolicy.FuzzyPasswordMatching = true;
            context.WindowsPolicy.ComplexityRequirementsEnabled = false;
            var list = new EnforcedPasswordPolicyList();

            list.Populate(context);

            var text = list.RenderPolicyText();
            Assert.Contains("• not be similar to a compromised password", text, StringComparison.Ordinal);
            Assert.Contains("• not be similar to a common password", text, StringComparison.Ordinal);
            Assert.Contains("• not be similar to your login name", text, StringComparison.Ordinal);
            Assert.Contains("• not be similar to your email address", text, StringComparison.Ordinal);
        }

        /// <summary>
        /// The policy's length rule is enabled only for a minimum above 0. User-name and email
        /// blocking are always on, and the Windows side always has complexity, history 24 and
        /// minimum age 1.
        /// </summary>
        private static UserPasswordChangeContextData Context(int windowsMinimum, int garsaviaMinimum)
        {
            var policy = new GarsaviaPolicy { DisplayName = "Test" };
            policy.PasswordPolicy.EnforceOnPasswordChange = true;
            policy.PasswordPolicy.UserAttributeBlockingPolicy.BlockUserName = true;
            policy.PasswordPolicy.UserAttributeBlockingPolicy.BlockUserEmail = true;
            policy.PasswordPolicy.MinimumPasswordLengthPolicy.Enabled = garsaviaMinimum > 0;
            policy.PasswordPolicy.MinimumPasswordLengthPolicy.MinimumLength = garsaviaMinimum;
            return new UserPasswordChangeContextData
            {
                DomainName = "CORP",
                Username = "bob",
                GarsaviaPolicy = policy,
                WindowsPolicy = new WindowsPasswordPolicy { MinimumPasswordLength = windowsMinimum, ComplexityRequirementsEnabled = true, PasswordHistoryLength = 24, MinimumPasswordAge = 1 },
                UserInfo = new UserInfo { AccountName = "bob", DisplayName = "Bob Sample", Email = "bob@corp.example" },
                Settings = new GarsaviaForAdSharedSettingsV5()
            };
        }

        /// <summary>
        /// The password API, answering that every password it is asked about is known.
        /// </summary>
        private class CompromisedPasswordApi : IGarsaviaSdk
        {
            /// <summary>
            /// Decides whether the single result reports the password as revealed in an exposure.
            /// </summary>
            private readonly bool revealedInExposure;

            public CompromisedPasswordApi(bool revealedInExposure)
            {
                this.revealedInExposure = revealedInExposure;
            }

            public string CheckedPassword { get; private set; }

            /// <summary>
            /// Records the password it was asked about and always returns exactly one PasswordApi
            /// result, whichever password is checked.
            /// </summary>
            public IReadOnlyList<CheckPasswordResult> CheckPassword(string password)
            {
                CheckedPassword = password;
                return new[] { new CheckPasswordResult { DetectionMethod = CompromiseDetectionMethod.PasswordApi, RevealedInExposure = revealedInExposure } };
            }

            /// <summary>
            /// Email checks find nothing, so only CheckPassword's result can mark a rule.
            /// </summary>
            public IReadOnlyList<CheckPasswordResult> CheckEmailPassword(string email, string password) => new CheckPasswordResult[0];
        }
    }

    /// <summary>
    /// LogonUI's side of a tile: keeps the policy field's text and state as the tile pushes them.
    /// </summary>
    public class PolicyTextRecorder : ICredentialProviderCredentialEvents
    {
        /// <summary>
        /// Every policy-field text in the order pushed, so the last entry is the latest one.
        /// </summary>
        public List<string> Texts { get; } = new List<string>();
        public _CREDENTIAL_PROVIDER_FIELD_STATE State { get; private set; }

        public int SetFieldString(ICredentialProviderCredential pcpc, uint dwFieldID, string psz)
        {
            // Texts for other fields are ignored, and every call returns 0.
            if (dwFieldID == FieldIds.SFI_PASSWORD_POLICIES) Texts.Add(psz);
            return 0;
        }

        public int SetFieldState(ICredentialProviderCredential pcpc, uint dwFieldID, _CREDENTIAL_PROVIDER_FIELD_STATE cpfs)
        {
            if (dwFieldID == FieldIds.SFI_PASSWORD_POLICIES) State = cpfs;
            return 0;
        }

        /// <summary>
        /// The remaining events return 0 and record nothing.
        /// </summary>
        public int SetFieldInteractiveState(ICredentialProviderCredential pcpc, uint dwFieldID, _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE cpfis) => 0;
        public int SetFieldCheckbox(ICredentialProviderCredential pcpc, uint dwFieldID, int bChecked, string pszLabel) => 0;
        public int SetFieldBitmap(ICredentialProviderCredential pcpc, uint dwFieldID, IntPtr hbmp) => 0;
        public int SetFieldComboBoxSelectedItem(ICredentialProviderCredential pcpc, uint dwFieldID, uint dwSelectedItem) => 0;
        public int DeleteFieldComboBoxItem(ICredentialProviderCredential pcpc, uint dwFieldID, uint dwItem) => 0;
        public int AppendFieldComboBoxItem(ICredentialProviderCredential pcpc, uint dwFieldID, string pszItem) => 0;
        public int SetFieldSubmitButton(ICredentialProviderCredential pcpc, uint dwFieldID, uint dwAdjacentTo) => 0;
        public int OnCreatingWindow(IntPtr phwndOwner) => 0;
    }
}
