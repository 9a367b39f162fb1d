/*
 * Models one password policy line on the credential tile. A caller marks a check started, then
 * either evaluates it against the new password and check results or cancels it. RenderPolicyText
 * turns the resulting state into text with a bullet, wait, good or bad marker.
 */
using GarsaviaSharedCode.Models;
using GarsaviaSharedCode.Models.GarsaviaApi;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace ZenveLin.Models.ClientFeedback
{
    [ComVisible(false)]
    public class EnforcedPasswordPolicyItem
    {
        public const string EmojiBullet = "•";
        public const string EmojiWait = "⏳";
        public const string EmojiPasswordGood = "✅";
        public const string EmojiPasswordBad = "❌";
        public const string Symbol = "[[SYM]]";

        /// <summary>
        /// Receives the password, check results and detection method and returns true when the
        /// policy is violated; when null, the item is never rated.
        /// </summary>
        private readonly System.Func<string, IReadOnlyList<CheckPasswordResult>, CompromiseDetectionMethod, bool> evaluatorFunc;

        public EnforcedPasswordPolicyItem(
            string policyDisplayText,
            CompromiseDetectionMethod detectionMethod,
            bool checkedOnSubmitOnly,
            System.Func<string, IReadOnlyList<CheckPasswordResult>, CompromiseDetectionMethod, bool> evaluatorFunc)
        {
            this.PolicyDisplayText = policyDisplayText;
            this.DetectionMethod = detectionMethod;
            this.CheckedOnSubmitOnly = checkedOnSubmitOnly;
            this.evaluatorFunc = evaluatorFunc;
        }

        public string PolicyDisplayText { get; }
        public CompromiseDetectionMethod DetectionMethod { get; }
        public bool? IsMet { get; private set; }

        /// <summary>
        /// Whether this check is only done on submit.
        /// Affects whether the check is kicked off while user is interacting with the credential tile.
        /// </summary>
        public bool CheckedOnSubmitOnly { get; }

        /// <summary>
        /// Whether this check is off in the background.
        /// </summary>
        public bool CheckActive { get; private set; }

        public void CheckStarted()
        {
            this.IsMet = null;
            this.CheckActive = true;
        }

        public void CheckCancelled()
        {
            this.IsMet = null;
            this.CheckActive = false;
        }

        public void Evaluate(string newPassword, IReadOnlyList<CheckPasswordResult> checkResults)
        {
            // Examples: a null or empty password gives null, so IsMet is null; a null evaluator
            // also gives null; an evaluator result of false makes IsMet true, and true makes it
            // false.
            this.IsMet = !(string.IsNullOrEmpty(newPassword) ? null : this.evaluatorFunc?.Invoke(newPassword, checkResults, this.DetectionMethod)); // we show not met icon if evaluator returns true
            this.CheckActive = false;
        }

        public string RenderPolicyText()
        {
            string bullet;
            if (this.CheckActive)
            {
                // An active item without an evaluator shows the plain bullet, since Evaluate can
                // never rate it.
                bullet = this.evaluatorFunc == null ? EmojiBullet : EmojiWait;
            }
            else
            {
                // When inactive, no result shows the plain bullet; otherwise the good or bad mark
                // is shown.
                bullet = !this.IsMet.HasValue ? EmojiBullet : this.IsMet.Value ? EmojiPasswordGood : EmojiPasswordBad;
            }

            // Every [[SYM]] placeholder is replaced by the marker and a space; without a
            // placeholder the marker is prefixed, e.g. At least 8 characters renders as • At least
            // 8 characters.
            if (this.PolicyDisplayText.Contains(Symbol))
            {
                return this.PolicyDisplayText.Replace(Symbol, bullet + " ");
            }
            else
            {
                return bullet + " " + this.PolicyDisplayText;
            }
        }
    }
}
