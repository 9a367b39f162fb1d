/*
 * Runs the Active Directory password checks for one user's password change. Initialize stores that
 * user's context and clears cached settings; ValidatePassword uses the context plus domain
 * settings loaded on first use to check a new password, reporting each finished detection method
 * through a callback; Reset drops both so the instance can serve another user.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using ZenveLin.Abstract;
using GarsaviaClientSharedCode.Models;
using GarsaviaSharedCode;
using GarsaviaSharedCode.Abstract;
using GarsaviaSharedCode.Abstract.DataStorage;
using GarsaviaSharedCode.Abstract.PolicyEnforcement;
using GarsaviaSharedCode.Models;
using GarsaviaSharedCode.Models.DataStorage.Settings;
using GarsaviaSharedCode.Models.GarsaviaApi;
using GarsaviaSharedCode.Models.Events;
using GarsaviaSharedCode.Models.PolicyEnforcement;

namespace ZenveLin.Concrete
{
    [ComVisible(false)]
    public class PasswordChangePreChecker : IPasswordChangePreChecker
    {
        private readonly ILoggerService loggerService;
        private readonly IActiveDirectoryPasswordChecker passwordChecker;
        private readonly IReadonlyCompositeSettingsProvider settingsProvider;

        /// <summary>
        /// Set by Initialize and cleared by Reset; while null, ValidatePassword performs no check
        /// and returns null.
        /// </summary>
        private UserPasswordChangeContextData initData;
        /// <summary>
        /// Loaded for the user's domain on the first validation after Initialize, then reused until
        /// Initialize or Reset clears it.
        /// </summary>
        private GarsaviaForAdCompositeSettings settings;

        public PasswordChangePreChecker(
            ILoggerService loggerService,
            IActiveDirectoryPasswordChecker passwordChecker,
            IReadonlyCompositeSettingsProvider settingsProvider)
        {
            this.loggerService = loggerService;
            this.passwordChecker = passwordChecker;
            this.settingsProvider = settingsProvider;
        }

        /// <summary>
        /// data must not be null, since its domain and username are read for logging; a missing
        /// policy is only logged here and becomes an empty result in ValidatePassword.
        /// </summary>
        public void Initialize(UserPasswordChangeContextData data)
        {
            this.initData = data;
            this.settings = null;

            this.loggerService.Info(LogEventCategory.PasswordChange, LogEventFunctionalArea.PasswordChange, $"Initialize for: {this.initData.DomainName}\\{this.initData.Username}");

            if (data.GarsaviaPolicy == null)
            {
                this.loggerService.Warn(LogEventCategory.PasswordChange, LogEventFunctionalArea.PasswordChange, $"User {this.initData.DomainName}\\{this.initData.Username} is not associated with a policy.");
            }

            this.loggerService.Info(LogEventCategory.PasswordChange, LogEventFunctionalArea.PasswordChange, $"User: {this.initData.DomainName}\\{this.initData.Username} is associated with Policy: {this.initData.GarsaviaPolicy?.DisplayName ?? "NULL"}");
        }

        public void Reset()
        {
            this.initData = null;
            this.settings = null;
        }

        /// <summary>
        /// Returns null when not initialized or when newPassword is null, empty or whitespace, an
        /// empty result when the user has no policy, and otherwise the checker's result.
        /// currentPassword goes into the context as given, while newPassword is set as the user's
        /// password before the checker runs.
        /// </summary>
        public CheckPasswordOperationResult ValidatePassword(string currentPassword, string newPassword, Action<CompromiseDetectionMethod, IReadOnlyList<CheckPasswordResult>> detectionMethodChecksCompleted)
        {
            CheckPasswordOperationResult result = null;
            if (this.initData != null)
            {
                if (this.initData?.GarsaviaPolicy != null)
                {
                    //Only check if password is not blank and not null
                    if (!string.IsNullOrWhiteSpace(newPassword))
                    {
                        if (this.settings == null)
                            this.settings = this.settingsProvider.Load(this.initData.DomainName);

                        var context = new CheckPasswordOperationContext(this.settings, this.initData.GarsaviaPolicy, this.initData.UserInfo, currentPassword, false, false);
                        // Forwards each completed detection method and its results to the caller
                        // as they finish; a null callback is skipped.
                        context.CheckPasswordItemCompleted += (sender, args) =>
                        {
                            detectionMethodChecksCompleted?.Invoke(args.DetectionMethod, args.Results);
                        };
                        context.User.Password = newPassword;

                        result = this.passwordChecker.CheckPasswordOperation(context);
                    }
                    else
                    {
                        this.loggerService.Warn(LogEventCategory.Client, LogEventFunctionalArea.Policy, "New password is NULL or empty. Skipping checks");
                    }
                }
                else
                {
                    this.loggerService.Warn(LogEventCategory.Client, LogEventFunctionalArea.Policy, $"User {this.initData.DomainName}\\{this.initData.Username} is not associated with a policy.");
                    return new CheckPasswordOperationResult();
                }
            }

            return result;
        }
    }
}
