/*
 * Checks that the UI texts and error texts share one language setting, that language codes are
 * normalized, that lookups fill arguments and fall back to the key, and that UTC time strings are
 * shown in local time.
 */
using System;
using System.Globalization;
using Xunit;

namespace BelriLia.Sdk.Ui.Tests
{
    /// <summary>Text tables, language switch, server error texts and time formatting.</summary>
    public class TextRulesTests
    {
        private static void WithLanguage(string language, Action check)
        {
            // Restored in finally, so the next test sees the earlier language even when the check
            // fails.
            string saved = ErrorText.Language;
            try
            {
                AuthUiText.Language = language;
                check();
            }
            finally
            {
                ErrorText.Language = saved;
            }
        }

        [Fact]
        public void LanguageSwitchChangesText()
        {
            WithLanguage("zh", () =>
            {
                Assert.Equal("zh-CN", ErrorText.Language);
                // Captured before the switch, so the English texts can be compared against them.
                string ok = AuthUiText.T("common.ok"), plan = AuthUiText.T("plan.monthly");
                ErrorText.Language = "en-US";
                Assert.Equal("en-US", AuthUiText.Language);
                Assert.NotEqual(ok, AuthUiText.T("common.ok"));
                Assert.NotEqual(plan, AuthUiText.T("plan.monthly"));
            });
            Assert.Equal("en-US", ErrorText.NormalizeLanguage(null));
            Assert.Equal("zh-CN", ErrorText.NormalizeLanguage("zh-Hans"));
        }

        [Fact]
        public void FormattingAndUnknownKeys()
        {
            WithLanguage("en-US", () =>
            {
                // A missing argument leaves the placeholder in place, and an unknown key comes
                // back as the key itself.
                Assert.Contains("A1", AuthUiText.T("order.no", "A1"));
                Assert.Contains("{0}", AuthUiText.T("order.no"));
                Assert.Equal("no.such_key", AuthUiText.T("no.such_key"));
                Assert.Equal("no.such_key", ErrorText.T("no.such_key", 1));
            });
        }

        [Fact]
        public void TimeUtilsFormatsLocalTime()
        {
            // Converted with ToLocalTime, so the expected text matches on any machine time zone.
            var expected = new DateTime(2024, 3, 5, 10, 20, 30, DateTimeKind.Utc).ToLocalTime();
            Assert.Equal(expected.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), TimeUtils.FormatDateTime("2024-03-05T10:20:30Z", "yyyy-MM-dd HH:mm:ss"));
            Assert.Equal(expected.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), TimeUtils.FormatDate("2024-03-05T10:20:30Z"));
            // Null gives an empty string, while blank or unparseable input comes back unchanged.
            Assert.Equal("", TimeUtils.FormatDate(null));
            Assert.Equal(" ", TimeUtils.FormatDate(" "));
            Assert.Equal("soon", TimeUtils.FormatDate("soon"));
        }
    }
}
