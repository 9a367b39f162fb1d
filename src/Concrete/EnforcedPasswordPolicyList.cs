/*
 * Turns a user's Garsavia and Windows password policy data into an ordered list of rule items that
 * a password-change screen can check and show. Populate clears the list, stores the context data
 * and adds items, each pairing user-facing text with a detection method, a submit-only flag and an
 * evaluator delegate. The Notify and Evaluate methods pass on to every item that is not
 * submit-only, optionally narrowed to one detection method. The evaluators read the stored
 * context, so Populate must run before any check, and Reset drops both the data and the items.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using ZenveLin.Abstract;
using ZenveLin.Models.ClientFeedback;
using GarsaviaClientSharedCode.Models;
using GarsaviaSharedCode.Models;
using GarsaviaSharedCode.Models.DataStorage.ActiveDirectory.Settings;
using GarsaviaSharedCode.Models.GarsaviaApi;

namespace ZenveLin.Concrete
{
	/// <summary>
	/// Holds two pieces of state between Populate and Reset: the item list, and the context data
	/// the evaluator delegates read when items are checked.
	/// </summary>
	[ComVisible(false)]
	public class EnforcedPasswordPolicyList : IEnforcedPasswordPolicyList
	{
		#region PublicMembers

		/// <summary>
		/// Indexes straight into the backing list, so an index outside 0 to Count minus one throws
		/// as a List does.
		/// </summary>
		public EnforcedPasswordPolicyItem this[int index] => items[index];

		public int Count => items.Count;

		/// <summary>
		/// Order matters. Garsavia rules come first, then the single minimum-length rule, then
		/// Windows rules, and rendered text follows this order. Clearing first stops repeated calls
		/// from stacking duplicate rules.
		/// </summary>
		public void Populate(UserPasswordChangeContextData initData)
		{
			// Kept in a field rather than passed along because WindowsComplexityEvaluator reads
			// the user's names and the Windows minimum length from it each time an item is
			// evaluated.
			data = initData;

			items.Clear();

			// The null-conditional keeps a missing GarsaviaPolicy from throwing.
			// AddGarsaviaPolicies dereferences it without a check, so it must only run inside this
			// branch.
			if (data.GarsaviaPolicy?.PasswordPolicy.EnforceOnPasswordChange == true)
			{
				AddGarsaviaPolicies();
			}

			// This step runs even when the Garsavia rules are not enforced, so a Windows-only
			// minimum length still appears.
			AddMostRestrictiveMinLengthPolicyFromGarsaviaOrWindows();
			AddWindowsPolicies();
		}

		public void Reset()
		{
			data = null;
			items.Clear();
		}

		/// <summary>
		/// Submit-only items are never told a check started, which matches Evaluate never
		/// evaluating them.
		/// </summary>
		public void NotifyBeginCheck()
		{
			foreach (var item in this.Where(x => !x.CheckedOnSubmitOnly))
			{
				item.CheckStarted();
			}
		}

		public void NotifyCheckCancelled()
		{
			foreach (var item in this.Where(x => !x.CheckedOnSubmitOnly))
			{
				item.CheckCancelled();
			}
		}

		public void Evaluate(string newPassword, IReadOnlyList<CheckPasswordResult> checkResults)
		{
			foreach (var item in this.Where(x => !x.CheckedOnSubmitOnly))
			{
				item.Evaluate(newPassword, checkResults);
			}
		}

		/// <summary>
		/// Lets a caller refresh only the items tied to one detection method when its results
		/// arrive. Several items can share a method: both PasswordApi items, or a Garsavia and a
		/// Windows uppercase rule, all update together.
		/// </summary>
		public void Evaluate(string newPassword, CompromiseDetectionMethod detectionMethod, IReadOnlyList<CheckPasswordResult> checkResults)
		{
			foreach (var item in this.Where(x => !x.CheckedOnSubmitOnly && x.DetectionMethod == detectionMethod))
			{
				item.Evaluate(newPassword, checkResults);
			}
		}

		/// <summary>
		/// Builds two blocks joined by newlines. For two live items and one submit-only item, the
		/// output is the "must" header, the two rule lines, a blank line, the submit-only header
		/// and that one line. An empty list gives an empty string. With only submit-only items, no
		/// "must" header is added and the text starts with a newline.
		/// </summary>
		public string RenderPolicyText()
		{
			var lines = new List<string>();

			foreach (var item in this.Where(x => !x.CheckedOnSubmitOnly))
			{
				lines.Add(item.RenderPolicyText());
			}

			if (lines.Any())
			{
				lines.Insert(0, "Your new password must:");
			}

			var submitOnlyLines = new List<string>();

			foreach (var item in this.Where(x => x.CheckedOnSubmitOnly))
			{
				submitOnlyLines.Add(item.RenderPolicyText());
			}

			if (submitOnlyLines.Any())
			{
				// The leading newline combines with the join separator to leave a blank line
				// before the submit-only block.
				submitOnlyLines.Insert(0, $"{Environment.NewLine}The following requirements will not be checked until you submit your new password:");
				lines.AddRange(submitOnlyLines);
			}

			return string.Join(Environment.NewLine, lines);
		}

		public IEnumerator<EnforcedPasswordPolicyItem> GetEnumerator()
		{
			return items.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		#endregion PublicMembers



		#region PrivateMembers

		/// <summary>
		/// Readonly so the same list instance is cleared and refilled by Populate and Reset rather
		/// than replaced.
		/// </summary>
		private readonly List<EnforcedPasswordPolicyItem> items = new List<EnforcedPasswordPolicyItem>();

		/// <summary>
		/// Null before the first Populate and after Reset.
		/// </summary>
		private UserPasswordChangeContextData data;

		private void AddGarsaviaPolicies()
		{
			// The fuzzy or root detection setting only changes the wording, from "be" to "be
			// similar to". Both versions use the same method and evaluator.
			if (data.GarsaviaPolicy.PasswordPolicy.FuzzyPasswordMatching || data.GarsaviaPolicy.PasswordPolicy.RootPasswordDetection)
			{
				items.Add(new EnforcedPasswordPolicyItem("not be similar to a compromised password", CompromiseDetectionMethod.PasswordApi, false, CompromiseDetectionMethodPasswordApiExposedEvaluator));
			}
			else
			{
				items.Add(new EnforcedPasswordPolicyItem("not be a compromised password", CompromiseDetectionMethod.PasswordApi, false, CompromiseDetectionMethodPasswordApiExposedEvaluator));
			}

			// The exposed item is always added in this method, and the common-password item only
			// when the policy is not limited to exposed passwords. Both use PasswordApi, and their
			// evaluators tell them apart by the RevealedInExposure flag on each result.
			if (!data.GarsaviaPolicy.PasswordPolicy.ExposedPasswordsOnly)
			{
				if (data.GarsaviaPolicy.PasswordPolicy.FuzzyPasswordMatching || data.GarsaviaPolicy.PasswordPolicy.RootPasswordDetection)
				{
					items.Add(new EnforcedPasswordPolicyItem("not be similar to a common password", CompromiseDetectionMethod.PasswordApi, false, CompromiseDetectionMethodPasswordApiNonExposedEvaluator));
				}
				else
				{
					items.Add(new EnforcedPasswordPolicyItem("not be a common password", CompromiseDetectionMethod.PasswordApi, false, CompromiseDetectionMethodPasswordApiNonExposedEvaluator));
				}
			}

			if (data.GarsaviaPolicy.CredentialMonitoring.MonitoringEnabled)
			{
				items.Add(new EnforcedPasswordPolicyItem("not be a compromised password in combination with your email address", CompromiseDetectionMethod.AccountCredential, false, CompromiseDetectionMethodSimpleEvaluator));
			}

			// When Windows complexity is on, AddWindowsPolicies adds its own login-name and
			// display-name items, so the Garsavia versions are skipped here to avoid showing the
			// rule twice. The email rule below is not affected.
			if (!data.WindowsPolicy.ComplexityRequirementsEnabled)
			{
				if (data.GarsaviaPolicy.PasswordPolicy.UserAttributeBlockingPolicy.BlockUserName)
				{
					if (data.GarsaviaPolicy.PasswordPolicy.FuzzyPasswordMatching || data.GarsaviaPolicy.PasswordPolicy.RootPasswordDetection)
					{
						items.Add(new EnforcedPasswordPolicyItem("not be similar to your login name", CompromiseDetectionMethod.AccountUsernameSimilarity, false, CompromiseDetectionMethodSimpleEvaluator));
					}
					else
					{
						items.Add(new EnforcedPasswordPolicyItem("not contain your login name", CompromiseDetectionMethod.AccountUsernameSimilarity, false, CompromiseDetectionMethodSimpleEvaluator));
					}
				}

				if (data.GarsaviaPolicy.PasswordPolicy.UserAttributeBlockingPolicy.BlockUserDisplayName)
				{
					if (data.GarsaviaPolicy.PasswordPolicy.FuzzyPasswordMatching || data.GarsaviaPolicy.PasswordPolicy.RootPasswordDetection)
					{
						items.Add(new EnforcedPasswordPolicyItem("not be similar to your name", CompromiseDetectionMethod.AccountDisplayNameSimilarity, false, CompromiseDetectionMethodSimpleEvaluator));
					}
					else
					{
						items.Add(new EnforcedPasswordPolicyItem("not contain your name", CompromiseDetectionMethod.AccountDisplayNameSimilarity, false, CompromiseDetectionMethodSimpleEvaluator));
					}
				}
			}

			if (data.GarsaviaPolicy.PasswordPolicy.UserAttributeBlockingPolicy.BlockUserEmail)
			{
				if (data.GarsaviaPolicy.PasswordPolicy.FuzzyPasswordMatching || data.GarsaviaPolicy.PasswordPolicy.RootPasswordDetection)
				{
					items.Add(new EnforcedPasswordPolicyItem("not be similar to your email address", CompromiseDetectionMethod.EmailAddressSimilarity, false, CompromiseDetectionMethodSimpleEvaluator));
				}
				else
				{
					items.Add(new EnforcedPasswordPolicyItem("not contain your email address", CompromiseDetectionMethod.EmailAddressSimilarity, false, CompromiseDetectionMethodSimpleEvaluator));
				}
			}

			if (data.GarsaviaPolicy.PasswordPolicy.PasswordSimilarityBlockingPolicy.Enabled)
			{
				items.Add(new EnforcedPasswordPolicyItem("not be too similar to your current password", CompromiseDetectionMethod.PreviousPassword, false, CompromiseDetectionMethodSimpleEvaluator));
			}

			// Settings must be a GarsaviaForAdSharedSettingsV5, or this cast throws
			// InvalidCastException.
			if(((GarsaviaForAdSharedSettingsV5)data.Settings).CustomPasswordDictionary.Enabled)
			{
				items.Add(new EnforcedPasswordPolicyItem("not contain a term restricted by your administrator", CompromiseDetectionMethod.CustomPasswordDictionary, false, CompromiseDetectionMethodSimpleEvaluator));
			}

			if (data.GarsaviaPolicy.PasswordPolicy.RepeatingCharacterBlockingPolicy.Enabled)
			{
				// The text shows MaxRepeatCharacters exactly as configured.
				items.Add(new EnforcedPasswordPolicyItem($"contain less than {data.GarsaviaPolicy.PasswordPolicy.RepeatingCharacterBlockingPolicy.MaxRepeatCharacters} repeating characters", CompromiseDetectionMethod.RepeatedCharacters, false, CompromiseDetectionMethodSimpleEvaluator));
			}

			if (data.GarsaviaPolicy.PasswordPolicy.PasswordComplexityPolicy.RequireOneUppercaseChar)
			{
				items.Add(new EnforcedPasswordPolicyItem($"contain at least one uppercase character", CompromiseDetectionMethod.RequireAtLeastOneUppercase, false, CompromiseDetectionMethodSimpleEvaluator));
			}

			if (data.GarsaviaPolicy.PasswordPolicy.PasswordComplexityPolicy.RequireOneLowercaseChar)
			{
				items.Add(new EnforcedPasswordPolicyItem($"contain at least one lowercase character", CompromiseDetectionMethod.RequireAtLeastOneLowercase, false, CompromiseDetectionMethodSimpleEvaluator));
			}

			if (data.GarsaviaPolicy.PasswordPolicy.PasswordComplexityPolicy.RequireOneNumber)
			{
				items.Add(new EnforcedPasswordPolicyItem($"contain a numeric character", CompromiseDetectionMethod.RequireAtLeastOneNumeric, false, CompromiseDetectionMethodSimpleEvaluator));
			}

			if (data.GarsaviaPolicy.PasswordPolicy.PasswordComplexityPolicy.RequireOneSymbol)
			{
				items.Add(new EnforcedPasswordPolicyItem($"contain a special character", CompromiseDetectionMethod.RequireAtLeastOneSymbol, false, CompromiseDetectionMethodSimpleEvaluator));
			}

			if(data.GarsaviaPolicy.PasswordPolicy.MaximumPasswordLengthPolicy.Enabled)
			{
				// The text adds one to the configured maximum so it can say "less than". For
				// example, a maximum of 64 renders "contain less than 65 characters".
				items.Add(new EnforcedPasswordPolicyItem($"contain less than {data.GarsaviaPolicy.PasswordPolicy.MaximumPasswordLengthPolicy.MaximumLength + 1} characters", CompromiseDetectionMethod.MaximumPasswordLength, false, CompromiseDetectionMethodSimpleEvaluator));
			}
		}

		private void AddWindowsPolicies()
		{
			// A null or zero value adds no item. These history and age items are submit-only with
			// no evaluator, so Evaluate and the Notify methods never touch them.
			if (data.WindowsPolicy.PasswordHistoryLength != null && data.WindowsPolicy.PasswordHistoryLength.Value > 0)
			{
				items.Add(new EnforcedPasswordPolicyItem($"not match one of your last {data.WindowsPolicy.PasswordHistoryLength.Value} passwords", CompromiseDetectionMethod.None, true, null));
			}

			if (data.WindowsPolicy.MinimumPasswordAge != null && data.WindowsPolicy.MinimumPasswordAge.Value > 0)
			{
				items.Add(new EnforcedPasswordPolicyItem($"not have been changed in the last {data.WindowsPolicy.MinimumPasswordAge.Value} day(s)", CompromiseDetectionMethod.None, true, null));
			}

			if (data.WindowsPolicy.ComplexityRequirementsEnabled)
			{
				// The Windows rules are added after the Garsavia and minimum-length items, so they
				// render last among the live rules.
				items.Add(new EnforcedPasswordPolicyItem($"not be similar to your name", CompromiseDetectionMethod.AccountDisplayNameSimilarity, false, WindowsComplexityEvaluator));
				items.Add(new EnforcedPasswordPolicyItem($"not contain your login name", CompromiseDetectionMethod.AccountUsernameSimilarity, false, WindowsComplexityEvaluator));
				// The "at least 3 of" header is carried inside the uppercase item's text, so the
				// next three items read as its sub-list. Keeping these four adds in this order
				// keeps the rendered grouping intact.
				items.Add(new EnforcedPasswordPolicyItem($"{Environment.NewLine}contain at least 3 of the following:{Environment.NewLine}[[SYM]]an uppercase character", CompromiseDetectionMethod.RequireAtLeastOneUppercase, false, WindowsComplexityEvaluator));
				items.Add(new EnforcedPasswordPolicyItem("a lowercase character", CompromiseDetectionMethod.RequireAtLeastOneLowercase, false, WindowsComplexityEvaluator));
				items.Add(new EnforcedPasswordPolicyItem("a numeric character", CompromiseDetectionMethod.RequireAtLeastOneNumeric, false, WindowsComplexityEvaluator));
				items.Add(new EnforcedPasswordPolicyItem("a special character", CompromiseDetectionMethod.RequireAtLeastOneSymbol, false, WindowsComplexityEvaluator));
			}
		}

		/// <summary>
		/// Returns true when the password breaks the rule: the character-class cases negate the
		/// "has" checks. It reads the stored data, so it depends on a prior Populate.
		/// </summary>
		private bool WindowsComplexityEvaluator(string newPassword, IReadOnlyList<CheckPasswordResult> checkResults, CompromiseDetectionMethod detectionMethod)
		{
			switch (detectionMethod)
			{
				case CompromiseDetectionMethod.AccountDisplayNameSimilarity:
					return WindowsPasswordComplexityPolicyUtils.SimilarToDisplayName(data.UserInfo.GetDisplayName(), newPassword);
				case CompromiseDetectionMethod.AccountUsernameSimilarity:
					return WindowsPasswordComplexityPolicyUtils.ContainsUsername(data.UserInfo.AccountName, newPassword);
				case CompromiseDetectionMethod.RequireAtLeastOneUppercase:
					return !WindowsPasswordComplexityPolicyUtils.HasUppercase(newPassword);
				case CompromiseDetectionMethod.RequireAtLeastOneLowercase:
					return !WindowsPasswordComplexityPolicyUtils.HasLowercase(newPassword);
				case CompromiseDetectionMethod.RequireAtLeastOneNumeric:
					return !WindowsPasswordComplexityPolicyUtils.HasBase10Digit(newPassword);
				case CompromiseDetectionMethod.RequireAtLeastOneSymbol:
					// One symbol rule is satisfied by a special character, a currency symbol or a
					// Unicode character. It reports a failure only when all three are absent.
					return !WindowsPasswordComplexityPolicyUtils.HasSpecialCharacter(newPassword)
						&& !WindowsPasswordComplexityPolicyUtils.HasCurrencySymbol(newPassword)
						&& !WindowsPasswordComplexityPolicyUtils.HasUnicodeCharacter(newPassword);
				// Reached only for the minimum-length item, and only when the Windows value was
				// set and Garsavia did not exceed it. For example, with a minimum of 10, a
				// 9-character password returns true.
				case CompromiseDetectionMethod.MinimumPasswordLength:
					return newPassword.Length < data.WindowsPolicy.MinimumPasswordLength;
				// Any other method is treated as not broken.
				default:
					return false;
			}
		}

		/// <summary>
		/// Adds a single minimum-length rule from whichever policy is stricter. Garsavia replaces
		/// Windows only when strictly greater, so a tie keeps the Windows evaluator. For example,
		/// Windows 8 and Garsavia 12 gives "at least 12" checked by the simple evaluator, while
		/// Windows 10 and Garsavia 10 gives "at least 10" checked locally against the Windows
		/// value.
		/// </summary>
		private void AddMostRestrictiveMinLengthPolicyFromGarsaviaOrWindows()
		{
			// If both policies enable a minimum length policy, this only enforces the stricter one.
			// If they both specify the same value, then the Windows policy wins
			var useWindowsComplexityEvaluator = false;
			// Zero means no minimum-length item is added. The Windows value only counts when it is
			// above zero.
			var enforceMinPasswordLength = 0;

			if (data.WindowsPolicy.MinimumPasswordLength != null && data.WindowsPolicy.MinimumPasswordLength.Value > 0)
			{
				enforceMinPasswordLength = data.WindowsPolicy.MinimumPasswordLength.Value;
				useWindowsComplexityEvaluator = true;
			}

			// GarsaviaPolicy is null-checked here because this step runs even when the Garsavia
			// rules were skipped.
			if (data.GarsaviaPolicy != null)
			{

				// The Garsavia length only competes when the policy is also enforced on password
				// change, matching the gate Populate uses for the other Garsavia rules.
				if (data.GarsaviaPolicy.PasswordPolicy.MinimumPasswordLengthPolicy.Enabled && data.GarsaviaPolicy.PasswordPolicy.EnforceOnPasswordChange)
				{
					if (data.GarsaviaPolicy.PasswordPolicy.MinimumPasswordLengthPolicy.MinimumLength > enforceMinPasswordLength)
					{
						enforceMinPasswordLength = data.GarsaviaPolicy.PasswordPolicy.MinimumPasswordLengthPolicy.MinimumLength;
						useWindowsComplexityEvaluator = false;
					}
				}
			}

			if (enforceMinPasswordLength > 0)
			{
				items.Add(new EnforcedPasswordPolicyItem($"contain at least {enforceMinPasswordLength} characters", CompromiseDetectionMethod.MinimumPasswordLength,
					false, useWindowsComplexityEvaluator ? WindowsComplexityEvaluator : CompromiseDetectionMethodSimpleEvaluator));
			}
		}

		/// <summary>
		/// Relies on earlier checks: the rule counts as broken as soon as any result carries the
		/// item's detection method. An empty results list means the rule passes.
		/// </summary>
		private bool CompromiseDetectionMethodSimpleEvaluator(string newPassword, IReadOnlyList<CheckPasswordResult> checkResults, CompromiseDetectionMethod detectionMethod)
		{
			return checkResults.FirstOrDefault(x => x.DetectionMethod == detectionMethod) != null;
		}

		private bool CompromiseDetectionMethodPasswordApiExposedEvaluator(string newPassword, IReadOnlyList<CheckPasswordResult> checkResults, CompromiseDetectionMethod detectionMethod)
		{
			return CompromiseDetectionMethodPasswordApiExposedEvaluatorInternal(newPassword, checkResults, detectionMethod, true);
		}

		private bool CompromiseDetectionMethodPasswordApiNonExposedEvaluator(string newPassword, IReadOnlyList<CheckPasswordResult> checkResults, CompromiseDetectionMethod detectionMethod)
		{
			return CompromiseDetectionMethodPasswordApiExposedEvaluatorInternal(newPassword, checkResults, detectionMethod, false);
		}

		/// <summary>
		/// Returns true on the first result for the method whose RevealedInExposure matches the
		/// flag. For example, a single PasswordApi result with RevealedInExposure false fails the
		/// common-password item but leaves the compromised-password item passing.
		/// </summary>
		private bool CompromiseDetectionMethodPasswordApiExposedEvaluatorInternal(string newPassword, IReadOnlyList<CheckPasswordResult> checkResults, CompromiseDetectionMethod detectionMethod, bool revealedInExposure)
		{
			var candidates = checkResults.Where(x => x.DetectionMethod == detectionMethod);

			foreach (var result in candidates)
			{
				if (result.RevealedInExposure == revealedInExposure)
				{
					return true;
				}
			}

			return false;
		}

		#endregion PrivateMembers
	}
}
