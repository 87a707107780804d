/*
 * Turns raw server values (plan codes, grant kinds, order statuses, numeric user types, amounts in
 * cents, ISO timestamps, device ids, nicknames) into short display strings for the UI views.
 * Bilingual phrases live in a static table, and the active language is held by ErrorText and read
 * through Language, so both helpers share one setting. T looks up a key here first, falls back to
 * ErrorText.T for keys this table lacks, and formats placeholders with the invariant culture. The
 * label methods normalize whitespace and case, map known codes through T, echo unknown codes
 * unchanged, and show "-" for blank input.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace BelriLia.Sdk.Ui
{
    /// <summary>
    /// Text + display helpers used by the Ui views:
    ///  * zh-CN / en-US bilingual phrases (AuthUiText.T)
    ///  * timestamp formatting (ISO -> local DateTime string)
    ///  * plan / grant_kind / order_status / user_type to friendly labels
    ///  * device_id tail, avatar letter
    /// </summary>
    public static partial class AuthUiText
    {
        /// <summary>
        /// Each value holds the Chinese text first and the English text second, and ErrorText.Pick
        /// chooses one for the current language. Because T checks this table before ErrorText, a
        /// key added here hides any ErrorText entry with the same name. Lookups use the default
        /// case-sensitive comparer.
        /// </summary>
        private static readonly Dictionary<string, string[]> Texts = new Dictionary<string, string[]>
        {
            { "plan.monthly",      new[] { "月度会员", "Monthly Plan" } },
            { "plan.quarterly",    new[] { "季度会员", "Quarterly Plan" } },
            { "plan.yearly",       new[] { "年度会员", "Yearly Plan" } },
            { "plan.lifetime",     new[] { "永久会员", "Lifetime Plan" } },
            { "plan.daily",        new[] { "单日使用", "Daily" } },
            { "plan.weekly",       new[] { "单周畅享", "Weekly" } },
            { "plan.credits",      new[] { "次数卡", "Credits" } },
            { "plan.recharge",     new[] { "充值 ¥1 = 100 次", "Recharge" } },
            { "plan.recharge_custom", new[] { "自选充值金额", "Custom Recharge" } },
            { "plan.per_use",      new[] { "按次付费", "Per Use" } },
            { "plan.default",      new[] { "免费体验", "Free Trial" } },

            { "grantkind.time",       new[] { "按时长", "Time-based" } },
            { "grantkind.perpetual",  new[] { "永久激活", "Perpetual" } },
            { "grantkind.balance",    new[] { "余额消费", "Balance" } },
            { "grantkind.credits",    new[] { "次数消耗", "Credits" } },
            { "grantkind.per_use",    new[] { "一次性通行", "Per Use" } },

            { "order.status.paid",      new[] { "已支付", "Paid" } },
            { "order.status.pending",   new[] { "待支付", "Pending" } },
            { "order.status.cancelled", new[] { "已取消", "Cancelled" } },
            { "order.status.refunded",  new[] { "已退款", "Refunded" } },
            { "order.status.refunding", new[] { "退款中", "Refunding" } },
            { "order.status.expired",   new[] { "已过期", "Expired" } },

            { "account.type_anonymous", new[] { "游客账号", "Guest" } },
            { "account.type_formal",    new[] { "正式账号", "Account" } },
            { "account.type_device",    new[] { "设备账号", "Device" } },
            { "account.type_unknown",   new[] { "未知账号", "Unknown" } }
        };

        // Delegate language state to ErrorText so AuthUiText.T() and ErrorText.T()
        // always agree.
        public static string Language
        {
            get { return ErrorText.Language; }
            set { ErrorText.Language = value; }
        }

        public static string ResolveSystemLanguage()
        {
            return ErrorText.ResolveSystemLanguage();
        }

        public static string NormalizeLanguage(string language)
        {
            return ErrorText.NormalizeLanguage(language);
        }

        public static string T(string key, params object[] args)
        {
            // A null or empty key returns an empty string without consulting ErrorText.
            if (string.IsNullOrEmpty(key)) { return string.Empty; }
            string[] pair;
            if (!Texts.TryGetValue(key, out pair))
            {
                // Indirect via ErrorText so server error codes also work.
                return ErrorText.T(key, args);
            }
            string template = ErrorText.Pick(pair, Language);
            // Formatting runs only when arguments are passed, so a template with no arguments is
            // returned exactly as stored. The invariant culture keeps number formatting
            // independent of the machine locale; for example, a "{0}" placeholder with argument 3
            // becomes "3".
            if (args != null && args.Length > 0) { return string.Format(CultureInfo.InvariantCulture, template, args); }
            return template;
        }

        public static string FormatDateTime(string iso)
        {
            // Passes a fixed 24-hour pattern with seconds, so every view shows timestamps in the
            // same layout.
            return TimeUtils.FormatDateTime(iso, "yyyy-MM-dd HH:mm:ss");
        }

        public static string FormatDate(string iso)
        {
            return TimeUtils.FormatDate(iso);
        }

        public static string AmountText(int cents)
        {
            // Dividing by 100.0 keeps the fraction, and the invariant culture always uses a dot
            // separator: 1999 gives "19.99", 5 gives "0.05" and -250 gives "-2.50".
            return (cents / 100.0).ToString("0.00", CultureInfo.InvariantCulture);
        }

        public static string CashText(int cents)
        {
            // Adds the yuan sign to the two-decimal amount, so 100 cents shows as "¥1.00".
            return "¥" + AmountText(cents);
        }

        public static string PlanLabel(string plan)
        {
            if (string.IsNullOrWhiteSpace(plan)) { return "-"; }
            // The code is trimmed and lowercased before matching, so " VIP_Monthly " finds the
            // monthly label. Each plain name and its vip_ prefixed form share one label. An
            // unmatched code is returned as originally given, untrimmed and with its case intact.
            switch (plan.Trim().ToLowerInvariant())
            {
                case "monthly":
                case "vip_monthly":      return T("plan.monthly");
                case "quarterly":
                case "vip_quarterly":    return T("plan.quarterly");
                case "yearly":
                case "vip_yearly":       return T("plan.yearly");
                case "lifetime":
                case "vip_lifetime":     return T("plan.lifetime");
                case "vip_daily":
                case "daily":            return T("plan.daily");
                case "weekly":
                case "vip_weekly":       return T("plan.weekly");
                case "credits_10":       return T("plan.credits");
                case "recharge_100":     return T("plan.recharge");
                case "recharge_custom":  return T("plan.recharge_custom");
                case "per_use":          return T("plan.per_use");
                case "default":          return T("plan.default");
                default:                 return plan;
            }
        }

        public static string GrantKindLabel(string grantKind)
        {
            if (string.IsNullOrWhiteSpace(grantKind)) { return "-"; }
            // Matching is on the trimmed, uppercased value, so " time " resolves to the time-based
            // label. Unknown kinds are returned in their original form.
            switch (grantKind.Trim().ToUpperInvariant())
            {
                case "TIME":        return T("grantkind.time");
                case "PERPETUAL":   return T("grantkind.perpetual");
                case "BALANCE":     return T("grantkind.balance");
                case "CREDITS":     return T("grantkind.credits");
                case "PER_USE":     return T("grantkind.per_use");
                default:            return grantKind;
            }
        }

        public static string OrderStatusLabel(string status)
        {
            if (string.IsNullOrWhiteSpace(status)) { return "-"; }
            // Uses the same trim-and-uppercase normalization as GrantKindLabel, so "paid" and
            // "PAID" both give the paid label.
            switch (status.Trim().ToUpperInvariant())
            {
                case "PAID":       return T("order.status.paid");
                case "PENDING":    return T("order.status.pending");
                case "CANCELLED":  return T("order.status.cancelled");
                case "REFUNDED":   return T("order.status.refunded");
                case "REFUNDING":  return T("order.status.refunding");
                case "EXPIRED":    return T("order.status.expired");
                default:           return status;
            }
        }

        /// <summary>Map order status to UI color intent: success / warn / danger / neutral.</summary>
        public static string OrderStatusKind(string status)
        {
            // A null status becomes empty and falls through to "neutral". REFUNDED and REFUNDING
            // are also neutral here even though OrderStatusLabel gives them their own labels.
            string s = (status ?? string.Empty).Trim().ToUpperInvariant();
            if (s == "PAID")     { return "success"; }
            if (s == "PENDING")  { return "warn"; }
            if (s == "CANCELLED" || s == "EXPIRED") { return "danger"; }
            return "neutral";
        }

        public static string UserTypeLabel(int userType)
        {
            // Only 1, 2 and 3 are recognized. Any other value, including 0 or a negative number,
            // shows the unknown-account label.
            switch (userType)
            {
                case 1: return T("account.type_anonymous");
                case 2: return T("account.type_formal");
                case 3: return T("account.type_device");
                default: return T("account.type_unknown");
            }
        }

        public static string DeviceTail(string deviceId)
        {
            if (string.IsNullOrEmpty(deviceId)) { return "-"; }
            // Shows only the last four characters, so "abcdef12" becomes "ef12". An id of four or
            // fewer characters is shown whole.
            return deviceId.Length > 4 ? deviceId.Substring(deviceId.Length - 4) : deviceId;
        }

        public static string AvatarLetter(string nickname, string userId)
        {
            // A nickname that is not blank wins and is trimmed first, so "  alice" yields "A".
            // Otherwise userId is used untrimmed, with null treated as empty.
            string seed = !string.IsNullOrWhiteSpace(nickname) ? nickname.Trim() : (userId ?? string.Empty);
            // When both inputs yield an empty seed, the result is "?".
            return seed.Length > 0 ? seed.Substring(0, 1).ToUpperInvariant() : "?";
        }

        /// <summary>
        /// Render a server-side error code in the user's preferred language.
        /// Delegates to ErrorText so there's one source of truth.
        /// </summary>
        public static string ServerErrorText(string serverError)
        {
            return ErrorText.ServerErrorText(serverError);
        }
    }
}
