/*
 * Validates login and registration input with precompiled regexes and length checks. The bool
 * methods say whether a value is acceptable. The ErrorKey methods return a localization key for an
 * inline error, or null when the input passes. IsAccount accepts either a phone number or an
 * email, and IsPassword defers to PasswordErrorKey so both apply the same password rules.
 */
using System.Text.RegularExpressions;

namespace BelriLia.Sdk.Ui
{
    /// <summary>登录注册页输入校验: 返回非 null 表示就地错误(非弹窗)。</summary>
    public static class AuthInputValidator
    {
        /// <summary>
        /// Optional "+86", then 1, a digit from 3 to 9 and nine more digits. For example,
        /// "+8613812345678" passes, while "12812345678" fails on its second digit.
        /// </summary>
        private static readonly Regex PhoneRegex = new Regex("^(?:\\+86)?1[3-9]\\d{9}$", RegexOptions.Compiled);
        private static readonly Regex EmailRegex = new Regex("^[^\\s@]+@[^\\s@]+\\.[^\\s@]{2,}$", RegexOptions.Compiled);
        private static readonly Regex CodeRegex = new Regex("^\\d{6}$", RegexOptions.Compiled);

        public static bool IsPhone(string phone)
        {
            if (phone == null) { return false; }
            // Spaces and hyphens are removed before matching, so "138 1234-5678" is accepted.
            string normalized = Regex.Replace(phone.Trim(), @"[\s-]", string.Empty);
            return PhoneRegex.IsMatch(normalized);
        }

        public static bool IsEmail(string email)
        {
            // Only the ends are trimmed, so whitespace inside the address makes it fail.
            return email != null && EmailRegex.IsMatch(email.Trim());
        }

        public static bool IsAccount(string account)
        {
            return IsPhone(account) || IsEmail(account);
        }

        public static bool IsVerificationCode(string code)
        {
            return code != null && CodeRegex.IsMatch(code.Trim());
        }

        public static bool IsPassword(string password)
        {
            return PasswordErrorKey(password) == null;
        }

        public static bool IsNickname(string nickname)
        {
            // Null counts as empty and whitespace-only input trims to zero length, so both fail.
            // The limit is 1 to 32 UTF-16 chars after trimming.
            string t = (nickname ?? string.Empty).Trim();
            return t.Length >= 1 && t.Length <= 32;
        }

        public static bool IsDeviceName(string name)
        {
            string t = (name ?? string.Empty).Trim();
            return t.Length >= 1 && t.Length <= 64;
        }

        public static string AccountErrorKey(string account)
        {
            // Blank or whitespace-only input gets the "required" key rather than the "invalid"
            // one.
            if (string.IsNullOrWhiteSpace(account)) { return "err.account_required"; }
            if (!IsAccount(account)) { return "err.invalid_account"; }
            return null;
        }

        /// <summary>
        /// Chooses required and format messages that match the enabled login methods. When both are
        /// off, any non-blank input passes.
        /// </summary>
        public static string AccountErrorKeyFor(string account, bool phoneEnabled, bool emailEnabled)
        {
            if (string.IsNullOrWhiteSpace(account))
            {
                if (phoneEnabled && !emailEnabled) { return "err.phone_required"; }
                if (emailEnabled && !phoneEnabled) { return "err.email_required"; }
                return "err.account_required";
            }
            if (phoneEnabled && emailEnabled)
            {
                return IsAccount(account) ? null : "err.invalid_account";
            }
            if (phoneEnabled)
            {
                return IsPhone(account) ? null : "err.invalid_phone";
            }
            if (emailEnabled)
            {
                return IsEmail(account) ? null : "err.invalid_email";
            }
            return null;
        }

        public static string CodeErrorKey(string code)
        {
            if (string.IsNullOrWhiteSpace(code)) { return "err.code_required"; }
            if (!IsVerificationCode(code)) { return "err.code_format"; }
            return null;
        }

        public static string PasswordErrorKey(string password)
        {
            // Length is counted on the raw, untrimmed string. For example, "abc   " is 6 chars and
            // passes.
            if (string.IsNullOrEmpty(password)) { return "err.password_required"; }
            if (password.Length < 6) { return "err.password_min_6"; }
            if (password.Length > 64) { return "err.password_max_64"; }
            return null;
        }

        public static string PasswordConfirmErrorKey(string password, string confirm)
        {
            // The password rules are checked first, so a mismatch is reported only for an
            // otherwise valid password. The comparison is ordinal: case-sensitive and untrimmed.
            string err = PasswordErrorKey(password);
            if (err != null) { return err; }
            if (!string.Equals(password, confirm, System.StringComparison.Ordinal)) { return "err.password_mismatch"; }
            return null;
        }
    }
}
