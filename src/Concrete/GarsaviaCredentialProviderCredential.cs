using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using ZenveLin.Abstract;
using ZenveLin.Interop;
using ZenveLin.Models;
using GarsaviaSharedCode.Abstract;
using GarsaviaSharedCode.Models;

namespace ZenveLin.Concrete
{
    /// <summary>
    /// Wraps a credential (tile) of the inner provider; every call is handed on to it.
    /// </summary>
    [ComVisible(false)]
    public class GarsaviaCredentialProviderCredential : IGarsaviaCredentialProviderCredential
    {
        private readonly ICredentialProviderCredential2 innerCredential;
        private readonly ILoggerService loggerService;

        public GarsaviaCredentialProviderCredential(ICredentialProviderCredential2 innerCredential, ILoggerService loggerService)
        {
            this.innerCredential = innerCredential;
            this.loggerService = loggerService;
        }

        public event EventHandler PoliciesTextUpdated;

        public Guid InnerProviderGuid { get; set; }
        public _CREDENTIAL_PROVIDER_USAGE_SCENARIO Scenario { get; set; }
        public IDictionary<uint, FieldInfoData> FieldsFound { get; set; }

        public int Advise(ICredentialProviderCredentialEvents pcpce) => innerCredential.Advise(pcpce);

        public int UnAdvise() => innerCredential.UnAdvise();

        public int SetSelected(out int pbAutoLogon) => innerCredential.SetSelected(out pbAutoLogon);

        public int SetDeselected() => innerCredential.SetDeselected();

        public int GetFieldState(uint dwFieldID, out _CREDENTIAL_PROVIDER_FIELD_STATE pcpfs, out _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE pcpfis)
            => innerCredential.GetFieldState(dwFieldID, out pcpfs, out pcpfis);

        public int GetStringValue(uint dwFieldID, out string ppsz) => innerCredential.GetStringValue(dwFieldID, out ppsz);

        public int GetBitmapValue(uint dwFieldID, out IntPtr phbmp) => innerCredential.GetBitmapValue(dwFieldID, out phbmp);

        public int GetCheckboxValue(uint dwFieldID, out int pbChecked, out string ppszLabel) => innerCredential.GetCheckboxValue(dwFieldID, out pbChecked, out ppszLabel);

        public int GetSubmitButtonValue(uint dwFieldID, out uint pdwAdjacentTo) => innerCredential.GetSubmitButtonValue(dwFieldID, out pdwAdjacentTo);

        public int GetComboBoxValueCount(uint dwFieldID, out uint pcItems, out uint pdwSelectedItem) => innerCredential.GetComboBoxValueCount(dwFieldID, out pcItems, out pdwSelectedItem);

        public int GetComboBoxValueAt(uint dwFieldID, uint dwItem, out string ppszItem) => innerCredential.GetComboBoxValueAt(dwFieldID, dwItem, out ppszItem);

        public int SetStringValue(uint dwFieldID, string psz) => innerCredential.SetStringValue(dwFieldID, psz);

        public int SetCheckboxValue(uint dwFieldID, int bChecked) => innerCredential.SetCheckboxValue(dwFieldID, bChecked);

        public int SetComboBoxSelectedValue(uint dwFieldID, uint dwSelectedItem) => innerCredential.SetComboBoxSelectedValue(dwFieldID, dwSelectedItem);

        public int CommandLinkClicked(uint dwFieldID) => innerCredential.CommandLinkClicked(dwFieldID);

        public int GetSerialization(out _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE pcpgsr, out _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcs, out string ppszOptionalStatusText, out _CREDENTIAL_PROVIDER_STATUS_ICON pcpsiOptionalStatusIcon)
            => innerCredential.GetSerialization(out pcpgsr, out pcpcs, out ppszOptionalStatusText, out pcpsiOptionalStatusIcon);

        public int ReportResult(int ntsStatus, int ntsSubstatus, out string ppszOptionalStatusText, out _CREDENTIAL_PROVIDER_STATUS_ICON pcpsiOptionalStatusIcon)
            => innerCredential.ReportResult(ntsStatus, ntsSubstatus, out ppszOptionalStatusText, out pcpsiOptionalStatusIcon);

        public int GetUserSid(out string sid) => innerCredential.GetUserSid(out sid);

        /// <summary>
        /// Inner credentials without field options get none, with E_NOTIMPL as Windows' own do.
        /// </summary>
        public int GetFieldOptions(uint dwFieldID, out CREDENTIAL_PROVIDER_CREDENTIAL_FIELD_OPTIONS pcpcfo)
        {
            if (innerCredential is ICredentialProviderCredentialWithFieldOptions withFieldOptions)
            {
                return withFieldOptions.GetFieldOptions(dwFieldID, out pcpcfo);
            }

            loggerService.Debug(LogEventCategory.Unknown, LogEventFunctionalArea.ProcessFlow, $"Inner credential has no field options for field {dwFieldID}");
            pcpcfo = CREDENTIAL_PROVIDER_CREDENTIAL_FIELD_OPTIONS.CPCFO_NONE;
            return ComConstants.E_NOTIMPL;
        }
    }
}
