/*
 * Drives a CredentialProvider through selecting a tile, filling its fields and requesting a
 * serialization. It then passes that serialization to Lsa.LogonUser and feeds the returned status
 * back through ReportResult. Each test checks the response, status, text and icon for one
 * change-password or logon case. The constructor's Reset restores directory.json, so a password
 * changed in one test does not carry into the next.
 */
using System.IO;
using Windows;
using Xunit;
using ZenveLin.Interop;

namespace ZenveLin.Tests
{
    /// <summary>
    /// Submitting a tile: its serialization goes to the LSA stand-in, whose status the tile then
    /// explains.
    /// </summary>
    public class SubmitTests
    {
        public SubmitTests()
        {
            TestEnvironment.Init();
            TestEnvironment.Reset();
        }

        private static (_CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE Response, int Status, string Text, _CREDENTIAL_PROVIDER_STATUS_ICON Icon) Submit(
            _CREDENTIAL_PROVIDER_USAGE_SCENARIO cpus, string password, string newPassword = null, string confirmPassword = null)
        {
            // Each submission gets a new provider, so the follow-up logons start with no tile
            // state left from the change.
            var provider = new CredentialProvider();
            provider.SetUsageScenario(cpus, 0);
            // The fields are enumerated before the credential is fetched, following the host's
            // call order.
            provider.GetFieldDescriptorCount(out _);
            provider.GetCredentialAt(0, out var credential);
            credential.SetSelected(out _);
            credential.SetStringValue(FieldIds.SFI_USERNAME, "CORP\\alice");
            credential.SetStringValue(FieldIds.SFI_PASSWORD, password);
            if (newPassword != null)
            {
                credential.SetStringValue(FieldIds.SFI_NEW_PASSWORD, newPassword);
                // Confirm defaults to the new password, so only an explicit argument makes the two
                // differ.
                credential.SetStringValue(FieldIds.SFI_CONFIRM_PASSWORD, confirmPassword ?? newPassword);
            }

            credential.GetSerialization(out var response, out var serialization, out var text, out var icon);
            if (response != _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_RETURN_CREDENTIAL_FINISHED)
            {
                // A status of -1 marks that GetSerialization did not finish and LogonUser was
                // never called.
                return (response, -1, text, icon);
            }

            var status = Lsa.LogonUser(serialization.ulAuthenticationPackage, serialization.rgbSerialization, serialization.cbSerialization);
            // ReportResult turns the LSA status into the tile's message and icon.
            credential.ReportResult(status, 0, out text, out icon);
            return (response, status, text, icon);
        }

        [Fact]
        public void WrongOldPassword_IsALogonFailure()
        {
            var result = Submit(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CHANGE_PASSWORD, "wrong", "Good#Pass22");

            Assert.Equal(Lsa.STATUS_LOGON_FAILURE, result.Status);
            Assert.Equal("The user name or password is incorrect.", result.Text);
            Assert.Equal(_CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR, result.Icon);
        }

        [Fact]
        public void NewPasswordTooShort_KeepsWindowsRestrictionTextBehindTheLicence()
        {
            var result = Submit(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CHANGE_PASSWORD, "Old#Pass1", "Ab1");

            Assert.Equal(Lsa.STATUS_PASSWORD_RESTRICTION, result.Status);
            Assert.StartsWith("Unable to update the password.", result.Text);
            Assert.Equal(_CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR, result.Icon);
            // Without an API key the reason lookup fails and is logged, so the reply still starts
            // with the Windows text.
            Assert.Contains("MissingApiKeyException", TestEnvironment.ReadLog("GarsaviaForADClient.log"));
        }

        [Fact]
        public void NewAndConfirmDiffer_DoesNotFinish()
        {
            var result = Submit(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CHANGE_PASSWORD, "Old#Pass1", "Good#Pass22", "Good#Pass23");

            // A mismatch is caught before serialization, so LSA is never reached.
            Assert.Equal(_CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_NO_CREDENTIAL_NOT_FINISHED, result.Response);
            Assert.Equal("The passwords you typed do not match.", result.Text);
        }

        [Fact]
        public void GoodNewPassword_IsChangedAndSignsIn()
        {
            var result = Submit(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CHANGE_PASSWORD, "Old#Pass1", "Good#Pass22");

            Assert.Equal(Lsa.STATUS_SUCCESS, result.Status);
            Assert.Equal("Your password has been changed.", result.Text);
            Assert.Equal(_CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_SUCCESS, result.Icon);
            // The new password is written to directory.json in the data folder.
            Assert.Contains("\"Password\": \"Good#Pass22\"", File.ReadAllText(Path.Combine(TestEnvironment.DataFolder, "directory.json")));
            // New providers then sign in with the new password and reject the old one.
            Assert.Equal(Lsa.STATUS_SUCCESS, Submit(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON, "Good#Pass22").Status);
            Assert.Equal(Lsa.STATUS_LOGON_FAILURE, Submit(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON, "Old#Pass1").Status);
        }
    }
}
