/*
 * Turns the logon status codes and the inner provider's result, icon and text into a
 * ReportStatusResult, given the user SID and the entered username.
 */
using ZenveLin.Models;
using System.Runtime.InteropServices;

namespace ZenveLin.Abstract
{
    [ComVisible(false)]
    public interface IStatusReporter
    {
        ReportStatusResult ReportStatus(int ntsStatus, int ntsSubstatus, string userSid, string specifiedUsername, int innerProviderResult, StatusIconKind innerProviderIconKind, string innerProviderStatusText);
    }
}
