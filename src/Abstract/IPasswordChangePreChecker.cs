/*
 * Checks a proposed new password before a change is submitted. Initialize takes the user's change
 * context and Reset clears it. ValidatePassword then runs the checks, and its callback receives
 * the results grouped by compromise detection method.
 */
using GarsaviaClientSharedCode.Models;
using GarsaviaSharedCode.Models;
using GarsaviaSharedCode.Models.GarsaviaApi;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace ZenveLin.Abstract
{
    [ComVisible(false)]
    public interface IPasswordChangePreChecker
    {
        void Initialize(UserPasswordChangeContextData data);
        void Reset();

        CheckPasswordOperationResult ValidatePassword(string currentPassword, string newPassword, Action<CompromiseDetectionMethod, IReadOnlyList<CheckPasswordResult>> detectionMethodChecksCompleted);
    }
}
