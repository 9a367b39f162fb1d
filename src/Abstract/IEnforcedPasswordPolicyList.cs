/*
 * A read-only list of enforced password policy items. It is filled from a user's password-change
 * context and cleared with Reset. It is told when a check starts or is cancelled, updated with the
 * check results for a candidate password, and rendered as policy text.
 */
using ZenveLin.Models.ClientFeedback;
using GarsaviaClientSharedCode.Models;
using GarsaviaSharedCode.Models;
using GarsaviaSharedCode.Models.GarsaviaApi;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace ZenveLin.Abstract
{
    [ComVisible(false)]
    public interface IEnforcedPasswordPolicyList : IReadOnlyList<EnforcedPasswordPolicyItem>
    {
        void Populate(UserPasswordChangeContextData initData);
        void Reset();
        void NotifyBeginCheck();
        void NotifyCheckCancelled();
        void Evaluate(string newPassword, IReadOnlyList<CheckPasswordResult> checkResults);
        /// <summary>
        /// This overload also says which compromise detection method produced the results.
        /// </summary>
        void Evaluate(string newPassword, CompromiseDetectionMethod detectionMethod, IReadOnlyList<CheckPasswordResult> checkResults);
        string RenderPolicyText();
    }
}
