/*
 * Wraps an inner tile's ICredentialProviderCredential2 and forwards its calls, answering only the
 * password-policy field itself. A user name arrives either at selection in the change-password
 * scenario or through SetStringValue. It is checked against a domain controller, and its password
 * context is loaded into the pre-checker and the policy list. Each new-password value is then
 * checked against them. Values LogonUI sets are kept in fieldData so the current password and user
 * name are at hand later. Every change to the policy list is pushed to LogonUI through the events
 * sink saved by Advise, and ReportResult lets the status reporter replace the inner outcome text
 * and icon.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using ZenveLin.Abstract;
using ZenveLin.Interop;
using ZenveLin.Models;
using ZenveLin.Models.ClientFeedback;
using GarsaviaClientSharedCode.Abstract;
using GarsaviaSharedCode.Abstract;
using GarsaviaSharedCode.Models;

namespace ZenveLin.Concrete
{
    /// <summary>
    /// Wraps a credential (tile) of the inner provider and hands every call on to it, except for
    /// its own field SFI_PASSWORD_POLICIES: while a password is changed, that field shows the
    /// user's password rules, each marked met or not as the new password is typed.
    /// </summary>
    [ComVisible(false)]
    public class GarsaviaCredentialProviderCredential : IGarsaviaCredentialProviderCredential
    {
        private readonly ICredentialProviderCredential2 innerCredential;
        private readonly ILoggerService loggerService;
        private readonly IPasswordChangePreChecker preChecker;
        private readonly IEnforcedPasswordPolicyList policyList;
        private readonly IUserPasswordChangeContextDataProvider contextDataProvider;
        private readonly IClientLdapHelper ldapHelper;
        private readonly IPrincipalIdentifier principalIdentifier;
        private readonly IStatusReporter statusReporter;
        /// <summary>
        /// Values LogonUI last set, keyed by field id and created on first access by GetFieldData;
        /// CheckNewPassword reads the current password here and ReportResult reads the user name.
        /// </summary>
        private readonly IDictionary<uint, CredentialFieldData> fieldData = new Dictionary<uint, CredentialFieldData>();
        /// <summary>
        /// Set by Advise and cleared by UnAdvise; UpdatePolicyText pushes field updates only while
        /// this is non-null.
        /// </summary>
        private ICredentialProviderCredentialEvents events;
        /// <summary>
        /// The name whose context is loaded, or null when none is; it gates the new-password check
        /// and lets a repeat of the same name skip reloading.
        /// </summary>
        private string loadedUserName;

        public GarsaviaCredentialProviderCredential(
            ICredentialProviderCredential2 innerCredential,
            ILoggerService loggerService,
            IPasswordChangePreChecker preChecker,
            IEnforcedPasswordPolicyList policyList,
            IUserPasswordChangeContextDataProvider contextDataProvider,
            IClientLdapHelper ldapHelper,
            IPrincipalIdentifier principalIdentifier,
            IStatusReporter statusReporter)
        {
            this.innerCredential = innerCredential;
            this.loggerService = loggerService;
            this.preChecker = preChecker;
            this.policyList = policyList;
            this.contextDataProvider = contextDataProvider;
            this.ldapHelper = ldapHelper;
            this.principalIdentifier = principalIdentifier;
            this.statusReporter = statusReporter;
        }

        /// <summary>
        /// Raised on every UpdatePolicyText, whether or not LogonUI is advised.
        /// </summary>
        public event EventHandler PoliciesTextUpdated;

        public Guid InnerProviderGuid { get; set; }
        /// <summary>
        /// Only CPUS_CHANGE_PASSWORD makes selection load the user and lets the policy field show.
        /// </summary>
        public _CREDENTIAL_PROVIDER_USAGE_SCENARIO Scenario { get; set; }
        public IDictionary<uint, FieldInfoData> FieldsFound { get; set; }

        public int Advise(ICredentialProviderCredentialEvents pcpce)
        {
            // Kept before forwarding so the wrapper can push its own field's updates through the
            // same sink it gives the inner credential.
            events = pcpce;
            return innerCredential.Advise(pcpce);
        }

        public int UnAdvise()
        {
            events = null;
            return innerCredential.UnAdvise();
        }

        public int SetSelected(out int pbAutoLogon)
        {
            // The inner result is returned as is. The user name is read from the inner credential,
            // not from fieldData, and a non-S_OK read leaves nothing loaded.
            var result = innerCredential.SetSelected(out pbAutoLogon);

            if (Scenario == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CHANGE_PASSWORD && innerCredential.GetStringValue(FieldIds.SFI_USERNAME, out var userName) == ComConstants.S_OK)
            {
                GetFieldData(FieldIds.SFI_USERNAME).Value = userName;
                RequestUpdateUserContextData(userName);
            }

            return result;
        }

        public int SetDeselected()
        {
            var result = innerCredential.SetDeselected();
            // Clearing loadedUserName here makes the next selection reload the context even for
            // the same name.
            ForgetUser();
            return result;
        }

        /// <summary>
        /// The policy field shows in the selected tile while a password is changed and there are
        /// rules to show.
        /// </summary>
        public int GetFieldState(uint dwFieldID, out _CREDENTIAL_PROVIDER_FIELD_STATE pcpfs, out _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE pcpfis)
        {
            if (dwFieldID != FieldIds.SFI_PASSWORD_POLICIES)
            {
                return innerCredential.GetFieldState(dwFieldID, out pcpfs, out pcpfis);
            }

            // Visible only in the change-password scenario and only with at least one rule, e.g. a
            // logon tile keeps it hidden whatever the list holds; it is never interactive.
            pcpfs = Scenario == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CHANGE_PASSWORD && policyList.Count > 0
                ? _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE
                : _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN;
            pcpfis = _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE.CPFIS_NONE;
            return ComConstants.S_OK;
        }

        public int GetStringValue(uint dwFieldID, out string ppsz)
        {
            if (dwFieldID != FieldIds.SFI_PASSWORD_POLICIES)
            {
                return innerCredential.GetStringValue(dwFieldID, out ppsz);
            }

            // Rendered fresh on each call, so it reflects the latest evaluation.
            ppsz = policyList.RenderPolicyText();
            return ComConstants.S_OK;
        }

        public int GetBitmapValue(uint dwFieldID, out IntPtr phbmp) => innerCredential.GetBitmapValue(dwFieldID, out phbmp);

        public int GetCheckboxValue(uint dwFieldID, out int pbChecked, out string ppszLabel) => innerCredential.GetCheckboxValue(dwFieldID, out pbChecked, out ppszLabel);

        public int GetSubmitButtonValue(uint dwFieldID, out uint pdwAdjacentTo) => innerCredential.GetSubmitButtonValue(dwFieldID, out pdwAdjacentTo);

        public int GetComboBoxValueCount(uint dwFieldID, out uint pcItems, out uint pdwSelectedItem) => innerCredential.GetComboBoxValueCount(dwFieldID, out pcItems, out pdwSelectedItem);

        public int GetComboBoxValueAt(uint dwFieldID, uint dwItem, out string ppszItem) => innerCredential.GetComboBoxValueAt(dwFieldID, dwItem, out ppszItem);

        public int SetStringValue(uint dwFieldID, string psz)
        {
            var result = innerCredential.SetStringValue(dwFieldID, psz);
            // The value is recorded whatever the inner result, so later reads see what LogonUI
            // typed.
            GetFieldData(dwFieldID).Value = psz;

            // A user name triggers a load in any scenario, while a new password is checked only
            // once a user's context is loaded.
            if (dwFieldID == FieldIds.SFI_USERNAME)
            {
                RequestUpdateUserContextData(psz);
            }
            else if (dwFieldID == FieldIds.SFI_NEW_PASSWORD && loadedUserName != null)
            {
                CheckNewPassword(psz);
            }

            return result;
        }

        public int SetCheckboxValue(uint dwFieldID, int bChecked) => innerCredential.SetCheckboxValue(dwFieldID, bChecked);

        public int SetComboBoxSelectedValue(uint dwFieldID, uint dwSelectedItem) => innerCredential.SetComboBoxSelectedValue(dwFieldID, dwSelectedItem);

        public int CommandLinkClicked(uint dwFieldID) => innerCredential.CommandLinkClicked(dwFieldID);

        public int GetSerialization(out _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE pcpgsr, out _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcs, out string ppszOptionalStatusText, out _CREDENTIAL_PROVIDER_STATUS_ICON pcpsiOptionalStatusIcon)
            => innerCredential.GetSerialization(out pcpgsr, out pcpcs, out ppszOptionalStatusText, out pcpsiOptionalStatusIcon);

        /// <summary>
        /// The inner credential's account of the outcome, which the status reporter may replace
        /// with the reasons a new password was rejected. The two icon enums differ in their
        /// values, so they are mapped by name.
        /// </summary>
        public int ReportResult(int ntsStatus, int ntsSubstatus, out string ppszOptionalStatusText, out _CREDENTIAL_PROVIDER_STATUS_ICON pcpsiOptionalStatusIcon)
        {
            var result = innerCredential.ReportResult(ntsStatus, ntsSubstatus, out var innerText, out var innerIcon);
            innerCredential.GetUserSid(out var userSid);
            // Maps the icon by name: CPSI_WARNING loses its five-character prefix, and "WARNING"
            // is matched to a StatusIconKind member ignoring case; Enum.Parse throws
            // ArgumentException if no member has that name.
            var innerIconKind = (StatusIconKind)Enum.Parse(typeof(StatusIconKind), innerIcon.ToString().Substring("CPSI_".Length), true);

            // The user name is the last value set on SFI_USERNAME, either by LogonUI or by
            // SetSelected in the change-password scenario.
            var status = statusReporter.ReportStatus(ntsStatus, ntsSubstatus, userSid, GetFieldData(FieldIds.SFI_USERNAME).ValueAs<string>(), result, innerIconKind, innerText);

            ppszOptionalStatusText = status.Text;
            pcpsiOptionalStatusIcon = (_CREDENTIAL_PROVIDER_STATUS_ICON)Enum.Parse(typeof(_CREDENTIAL_PROVIDER_STATUS_ICON), "CPSI_" + status.IconKind, true);
            // The inner HRESULT is returned even when the text and icon come from the status
            // reporter.
            return result;
        }

        public int GetUserSid(out string sid) => innerCredential.GetUserSid(out sid);

        /// <summary>
        /// Inner credentials without field options get none, with E_NOTIMPL as Windows' own do.
        /// </summary>
        public int GetFieldOptions(uint dwFieldID, out CREDENTIAL_PROVIDER_CREDENTIAL_FIELD_OPTIONS pcpcfo)
        {
            // The wrapper's own field has no options, so this answers S_OK without asking the
            // inner credential.
            if (dwFieldID == FieldIds.SFI_PASSWORD_POLICIES)
            {
                pcpcfo = CREDENTIAL_PROVIDER_CREDENTIAL_FIELD_OPTIONS.CPCFO_NONE;
                return ComConstants.S_OK;
            }

            if (innerCredential is ICredentialProviderCredentialWithFieldOptions withFieldOptions)
            {
                return withFieldOptions.GetFieldOptions(dwFieldID, out pcpcfo);
            }

            loggerService.Debug(LogEventCategory.Unknown, LogEventFunctionalArea.ProcessFlow, $"Inner credential has no field options for field {dwFieldID}");
            pcpcfo = CREDENTIAL_PROVIDER_CREDENTIAL_FIELD_OPTIONS.CPCFO_NONE;
            return ComConstants.E_NOTIMPL;
        }

        /// <summary>
        /// Loads the rules of the user named "DOMAIN\\user", "user@domain" or "user" (this
        /// machine's domain). A failure leaves no user loaded.
        /// </summary>
        public RequestUpdateUserContextDataResult RequestUpdateUserContextData(string userName)
        {
            if (string.IsNullOrWhiteSpace(userName))
            {
                // Returns before the try, so a blank name changes nothing and pushes no update.
                return RequestUpdateUserContextDataResult.Cancelled;
            }

            if (string.Equals(userName, loadedUserName, StringComparison.OrdinalIgnoreCase))
            {
                return RequestUpdateUserContextDataResult.AlreadyUpdated;
            }

            var parts = principalIdentifier.SplitFqun(userName);
            // A two-part split is read as domain then account; anything else uses its first part
            // as the account with a null domain.
            var domainName = parts.Length == 2 ? parts[0] : null;
            var accountName = parts.Length == 2 ? parts[1] : parts[0];

            try
            {
                if (!ldapHelper.PerformClientLdapPing(domainName))
                {
                    loggerService.Warn(LogEventCategory.PasswordChange, LogEventFunctionalArea.PasswordChange, $"No domain controller answered for {userName}; no password rules are shown.");
                    ForgetUser();
                    return RequestUpdateUserContextDataResult.Failure;
                }

                var data = contextDataProvider.Load(domainName, accountName);
                preChecker.Initialize(data);
                policyList.Populate(data);
                // The name is recorded only after loading, initializing and populating all
                // succeed, so an exception leaves no user loaded.
                loadedUserName = userName;
                return RequestUpdateUserContextDataResult.UpdateRequested;
            }
            catch (Exception ex)
            {
                loggerService.Error(LogEventCategory.PasswordChange, LogEventFunctionalArea.PasswordChange, ex, $"Failed to load the password change context of {userName}: {ex.Message}");
                ForgetUser();
                return RequestUpdateUserContextDataResult.Failure;
            }
            finally
            {
                // Runs on success and on both failure paths, so a failed load pushes the reset,
                // emptied text and hidden state.
                UpdatePolicyText();
            }
        }

        private void CheckNewPassword(string newPassword)
        {
            policyList.NotifyBeginCheck();
            // Pushed before validation starts so LogonUI shows the list's begin-check state while
            // the check runs.
            UpdatePolicyText();

            try
            {
                // The current password is whatever was last set on SFI_PASSWORD; a field never set
                // gets a fresh entry from GetFieldData.
                var currentPassword = GetFieldData(FieldIds.SFI_PASSWORD).ValueAs<string>();
                // Partial results per detection method are evaluated and pushed as they arrive,
                // before the final result.
                var result = preChecker.ValidatePassword(currentPassword, newPassword, (detectionMethod, results) =>
                {
                    policyList.Evaluate(newPassword, detectionMethod, results);
                    UpdatePolicyText();
                });

                // A null result is treated as a cancelled check, like an exception.
                if (result == null)
                {
                    policyList.NotifyCheckCancelled();
                }
                else
                {
                    policyList.Evaluate(newPassword, result.Results);
                }
            }
            catch (Exception ex)
            {
                loggerService.Error(LogEventCategory.PasswordChange, LogEventFunctionalArea.PasswordChange, ex, $"The password check was cancelled: {ex.Message}");
                // Failures are logged and end the check as cancelled instead of reaching LogonUI.
                policyList.NotifyCheckCancelled();
            }
            finally
            {
                UpdatePolicyText();
            }
        }

        private void ForgetUser()
        {
            // Resets the checker and the list and clears the name, so the next name given is
            // loaded anew.
            preChecker.Reset();
            policyList.Reset();
            loadedUserName = null;
        }

        /// <summary>
        /// Tells listeners, and LogonUI while it is advised, the policy field's text and state.
        /// </summary>
        private void UpdatePolicyText()
        {
            PoliciesTextUpdated?.Invoke(this, EventArgs.Empty);

            if (events != null)
            {
                // The state comes from the wrapper's own GetFieldState, so visibility follows the
                // same scenario and rule-count test; the text is sent before the state.
                GetFieldState(FieldIds.SFI_PASSWORD_POLICIES, out var state, out _);
                events.SetFieldString(this, FieldIds.SFI_PASSWORD_POLICIES, policyList.RenderPolicyText());
                events.SetFieldState(this, FieldIds.SFI_PASSWORD_POLICIES, state);
            }
        }

        private CredentialFieldData GetFieldData(uint fieldId)
        {
            // Creates an entry on demand, so reading an unset field yields one holding only its
            // Id.
            if (!fieldData.TryGetValue(fieldId, out var data))
            {
                fieldData[fieldId] = data = new CredentialFieldData { Id = fieldId };
            }

            return data;
        }
    }
}
