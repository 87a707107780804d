/*
 * Shows a signed-in user's account center as a scrollable stack of cards and runs the account
 * actions offered from those cards. ReloadAsync gathers profile, license, wallet, trial and
 * unread-count data from the client into private fields. RenderPage then clears the stack and
 * rebuilds every card from those fields, so most profile and wallet actions finish by reloading on
 * success. License responses are cached per app id and hashed user id, and that cache is read back
 * only when the server is offline or the network fails. The purchase, restore and log-upload paths
 * use flags to ignore repeated clicks while one of them is running.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BelriLia.Sdk.Ui
{
    /// <summary>
    /// A dialog-style form. After it closes, callers can read Me, License, Wallet, LoadError and
    /// LoggedOut. LoggedOut together with DialogResult.OK means the session ended through logout or
    /// through account deletion.
    /// </summary>
    public class ElsaZaAccountCenterForm : SdkBaseForm
    {
        /// <summary>
        /// When this is set, WithPurchasePlatform trims it, upper-cases it and writes it into the
        /// checkout query as couponCode, replacing any couponCode already there. A null or blank
        /// value leaves the URL's own couponCode untouched.
        /// </summary>
        public string PurchaseCouponCode { get; set; }

        /// <summary>
        /// These values are compared against UserMeInfo.UserType. The code below falls back to 0
        /// when _me is null, so a missing profile matches none of them.
        /// </summary>
        private const int UserTypeAnonymous = 1;
        private const int UserTypeAccount = 2;
        private const int UserTypeDevice = 3;

        private readonly ElsaZaClient _client;
        private readonly SdkStack _stack;
        /// <summary>
        /// _loading starts as true, so the constructor's first RenderPage shows the loading card
        /// before any data arrives. The finally block in ReloadCoreAsync clears it.
        /// </summary>
        private bool _loading = true;
        private UserMeInfo _me;
        private LicenseSnapshot _license;
        private WalletSnapshot _wallet;
        private int _unreadNotices;
        private int _unreadMessages;
        private string _loadError;
        /// <summary>
        /// _trialStatus starts as TrialStatus.Empty and falls back to Empty after a failed trial
        /// call. _trialAvailable caches whether LaunchOffer returned an offer, and every trial
        /// button is built from that flag.
        /// </summary>
        private TrialStatus _trialStatus = TrialStatus.Empty;
        private bool _trialAvailable;
        /// <summary>
        /// This form owns the bitmap. LoadAvatarAsync disposes the old image before replacing it,
        /// and Dispose releases the last one.
        /// </summary>
        private Image _avatarImage;
        private SdkContextMenuStrip _avatarMenu;
        /// <summary>
        /// Set by LogoutAsync and by a successful DeleteAccountAsync, just before the form closes
        /// with DialogResult.OK.
        /// </summary>
        private bool _loggedOut;
        /// <summary>
        /// Re-entry guards. Each one is set when its action starts and cleared in a finally block,
        /// so a second click while the first run is still in progress returns at once.
        /// </summary>
        private bool _uploadingLogs;
        private bool _openingPurchase;
        private bool _restoringMicrosoft;
        /// <summary>
        /// Holds the running reload, so concurrent ReloadAsync calls share one chain of requests
        /// instead of starting overlapping ones that would race to write the same fields.
        /// </summary>
        private Task<bool> _reloadTask;

        /// <summary>
        /// Requires a non-null client. The page is rendered once in the loading state and the
        /// client's purchase-route prefetch is started. The first reload is handed to RunWhenReady
        /// instead of being awaited inside the constructor.
        /// </summary>
        public ElsaZaAccountCenterForm(ElsaZaClient client)
        {
            _client = client ?? throw new ArgumentNullException(nameof(client));
            SdkUi.ApplyFormStyle(this, AuthUiText.T("acct.title"), 520, 660);
            // ScrollHost returns the inner stack through the out parameter. Every card is added to
            // _stack, while the scroll host is the control that sits on the form.
            var scrollHost = SdkUi.ScrollHost(out _stack);
            Controls.Add(scrollHost);
            RenderPage();
            _client.PrefetchPurchaseRoute();
            RunWhenReady(async () => await ReloadAsync());
        }

        public UserMeInfo Me => _me;
        public LicenseSnapshot License => _license;
        public WalletSnapshot Wallet => _wallet;
        public string LoadError => _loadError;
        public bool LoggedOut => _loggedOut;

        protected override void RelayoutContent()
        {
            // Layout after a resize is delegated to the shared helper for this form and its stack.
            ElsaZaFormLayout.Relayout(this, _stack);
        }

        protected override void RebuildForDpi()
        {
            // Rebuilding the whole page recomputes every SdkTheme.Px size for the new DPI, because
            // those sizes are computed only while the cards are built.
            RenderPage();
        }

        /// <summary>
        /// Coalesces reloads. While a reload is still in flight, the same task is returned, so the
        /// retry button, the post-action reloads and the constructor's call all await one run. Once
        /// that run completes, the next call starts a fresh ReloadCoreAsync. The result is true
        /// when the run ended without a load error.
        /// </summary>
        public Task<bool> ReloadAsync()
        {
            if (_reloadTask != null && !_reloadTask.IsCompleted)
            {
                return _reloadTask;
            }
            _reloadTask = ReloadCoreAsync();
            return _reloadTask;
        }

        /// <summary>
        /// Loads everything the page shows, in this order: app config (when auth methods are
        /// unknown), profile, license, wallet, trial status, unread counts and avatar. After each
        /// await it stops if the form is no longer alive, so a closed form is never redrawn. Any
        /// exception becomes _loadError. The result is true only when _loadError is still null at
        /// the end.
        /// </summary>
        private async Task<bool> ReloadCoreAsync()
        {
            var account = _client.Account;
            // Both pre-checks set an error and re-render without any network call. They return
            // before the try block, so they clear _loading themselves.
            if (account == null)
            {
                _loading = false;
                _loadError = AuthUiText.T("err.sdk_not_initialized");
                RenderPage();
                return false;
            }
            if (!_client.IsLoggedIn)
            {
                _loading = false;
                _loadError = AuthUiText.T("err.invalid_user_token");
                RenderPage();
                return false;
            }
            // Showing the loading card first replaces any earlier error or content while the
            // requests are running.
            _loading = true;
            _loadError = null;
            RenderPage();

            try
            {
                // A config fetch failure is swallowed. In this form the auth methods only feed
                // HasBindableMethods, so the page can still load without them.
                try
                {
                    if (_client.AuthMethods == null)
                    {
                        await _client.FetchAppConfigAsync();
                    }
                }
                catch
                {
                }

                // When GetMeInfoAsync yields null, GetMeAsync is run through ExecuteAsync to
                // obtain an ApiResult whose formatted error explains the failure. Loading still
                // continues afterwards. When that text is non-blank, RenderPage shows the error
                // card instead of the loaded sections.
                _me = await account.GetMeInfoAsync();
                if (!IsAlive)
                {
                    return false;
                }
                if (_me == null)
                {
                    var meResult = await _client.ExecuteAsync(account.GetMeAsync);
                    if (!IsAlive)
                    {
                        return false;
                    }
                    _loadError = ApiErrorText.Format(meResult);
                }

                var result = await _client.ExecuteAsync(() => _client.VerifyLicenseWithUserAsync(account));
                if (!IsAlive)
                {
                    return false;
                }
                // From returns null for a null result. For a failed call it returns a snapshot
                // that carries only ErrorText.
                _license = LicenseSnapshot.From(result);
                // The cache key falls back to the device id when no app id is configured. For
                // example, a blank AppId with DeviceId "d1" reads and writes the cache under the
                // folder "d1".
                var cacheAppId = string.IsNullOrWhiteSpace(_client.Config.AppId) ? _client.DeviceId : _client.Config.AppId;
                // Only a successful body is cached. The cache is consulted only for ServerOffline
                // or NetworkError failures, so a real server rejection keeps showing its error
                // instead of stale data. A cached snapshot has FromCache set and no ErrorText.
                if (result?.Success == true && result.Response?.JsonBody != null)
                {
                    LicenseSnapshot.SaveCache(cacheAppId, account.UserId, result.Response.JsonBody);
                }
                else if (result != null && !result.Success && result.Error != null &&
                         (result.Error.Code == ApiErrorCode.ServerOffline || result.Error.Code == ApiErrorCode.NetworkError))
                {
                    var cached = LicenseSnapshot.LoadCache(cacheAppId, account.UserId);
                    if (cached != null)
                    {
                        _license = cached;
                    }
                }

                // The wallet is reset on every reload. It is fetched only when the license reports
                // a balance and membership is not valid, which is the same test BuildMenuCard uses
                // for the recharge and deduct entries.
                _wallet = null;
                if (_license != null && _license.BalanceCents != null && !_license.MembershipValid)
                {
                    var walletResult = await _client.ExecuteAsync(() => account.MyWalletAsync(1, 20, null));
                    if (!IsAlive)
                    {
                        return false;
                    }
                    _wallet = WalletSnapshot.From(walletResult);
                }

                var trialResult = await _client.ExecuteAsync(() => _client.GetTrialStatusAsync());
                if (!IsAlive)
                {
                    return false;
                }
                // A failed trial call falls back to Empty. LaunchOffer receives whether membership
                // is valid, and any non-null offer it returns enables the free-trial buttons.
                _trialStatus = trialResult != null && trialResult.Success
                    ? TrialStatus.Parse(trialResult.Response?.JsonBody)
                    : TrialStatus.Empty;
                _trialAvailable = _trialStatus.LaunchOffer(_license != null && _license.MembershipValid) != null;

                // The counts are reset before the call, so a failed summary shows no badge dots.
                // In a successful summary, a missing field also yields zero, because the fallback
                // is the value that was just reset.
                _unreadNotices = 0;
                _unreadMessages = 0;
                var noticeResult = await _client.ExecuteAsync(() => account.GetNoticeSummaryAsync());
                if (!IsAlive)
                {
                    return false;
                }
                var summary = noticeResult?.Response?.JsonBody;
                if (noticeResult != null && noticeResult.Success && summary != null)
                {
                    // The summary body is read as notices.unread and messages.unreadReplies. A
                    // section that is not a JSON object becomes null through the as cast, and its
                    // count falls back.
                    var notices = summary["notices"] as JObject;
                    var messages = summary["messages"] as JObject;
                    _unreadNotices = notices?.Value<int?>("unread") ?? _unreadNotices;
                    _unreadMessages = messages?.Value<int?>("unreadReplies") ?? _unreadMessages;
                }

                // Image decode failures are swallowed inside LoadAvatarAsync. Anything the
                // download itself throws reaches the outer catch and becomes the load error.
                await LoadAvatarAsync();
                if (!IsAlive)
                {
                    return false;
                }
            }
            catch (Exception exception)
            {
                // An exception that arrives after the form has closed is dropped instead of being
                // recorded.
                if (!IsAlive)
                {
                    return false;
                }
                _loadError = exception.Message;
            }
            finally
            {
                // This runs on every path out of the try block, including the early returns for a
                // dead form, but it re-renders only a live form.
                _loading = false;
                if (IsAlive)
                {
                    RenderPage();
                }
            }
            return _loadError == null;
        }

        /// <summary>
        /// Rebuilds the page from the cached fields without any network access. It is called from
        /// the constructor, reloads, DPI changes and several actions. It produces exactly one of
        /// three layouts: the loading card, the error card with a retry button, or the full
        /// profile, license, menu and logout stack.
        /// </summary>
        public void RenderPage()
        {
            // Async continuations can arrive after the form has closed, so a disposed or disposing
            // form is left alone.
            if (IsDisposed || Disposing)
            {
                return;
            }
            // The form style is reapplied on every render, so the title and size are recomputed
            // each time the page is built.
            SdkUi.ApplyFormStyle(this, AuthUiText.T("acct.title"), 520, 660);
            // ClearRows drops the previous rows, so every card below is freshly built and its
            // click handlers capture the current field values.
            _stack.ClearRows();

            if (_loading)
            {
                var card = SdkUi.Card(out var body);
                _stack.Row(card);
                body.Row(SdkUi.Text(AuthUiText.T("common.loading"), "secondary", SdkTheme.White));
                // The height is recalculated after each layout, so the stack matches its rows
                // inside the scroll host.
                _stack.RecalculateHeight();
                return;
            }

            if (!string.IsNullOrWhiteSpace(_loadError))
            {
                var card = SdkUi.Card(out var body);
                _stack.Row(card);
                body.Row(SdkUi.Text(_loadError, "danger", SdkTheme.White));
                // Retry goes through ReloadAsync, so repeated clicks join the reload that is
                // already running.
                body.Row(new SdkButton(AuthUiText.T("common.retry"), SdkButtonKind.Secondary, async (s, e) => await ReloadAsync()) { Width = SdkTheme.Px(100), AutoFitWidth = true });
                _stack.RecalculateHeight();
                return;
            }

            BuildProfileCard();
            // 免费使用的账户不展示授权卡。
            if (!IsFreeUse())
            {
                BuildMembershipCard();
            }
            BuildMenuCard();
            BuildLogout();
            _stack.RecalculateHeight();
        }

        /// <summary>
        /// True only when a license was loaded and its capabilities flag free use. A missing
        /// license counts as not free, so the license card, the binding hint and the redeem entry
        /// still appear.
        /// </summary>
        private bool IsFreeUse()
        {
            return _license != null && _license.FreeUse;
        }

        /// <summary>
        /// Picks the notices subtitle. Free-use and permanent licenses get the general text, a
        /// valid membership gets the normal subtitle, and everything else gets the refund subtitle,
        /// including the case where no license loaded.
        /// </summary>
        private static string NoticesSubtitleFor(LicenseSnapshot license)
        {
            if (license != null && (license.FreeUse || license.IsPermanent))
            {
                return AuthUiText.T("notices.subtitle.general");
            }
            return license != null && license.MembershipValid
                ? AuthUiText.T("notices.subtitle")
                : AuthUiText.T("notices.subtitle.refund");
        }

        /// <summary>
        /// Builds the top card. It holds the avatar with its menu, the nickname with an edit
        /// button, the user-type and password chips, and the user id and device line. Below those
        /// come the hints and, when binding is possible, the phone and email rows.
        /// </summary>
        private void BuildProfileCard()
        {
            var card = SdkUi.Card(out var body);
            _stack.Row(card);
            var avatar = new SdkAvatar
            {
                Letter = AuthUiText.AvatarLetter(_me?.Nickname, _me?.UserId),
                AvatarImage = _avatarImage,
                Margin = SdkTheme.Px(0, 0, 12, 0),
            };
            // The menu is rebuilt on every click, so the delete entry matches the avatar URL from
            // the latest reload.
            avatar.Click += (s, e) =>
            {
                ShowAvatarMenu(avatar);
            };
            // The width of 360 is only a starting value. sizeNameColumn replaces it once the width
            // of the row is known.
            var nameColumn = new SdkStack
            {
                Padding = new Padding(0),
                BackColor = SdkTheme.White,
                Margin = new Padding(0),
                Width = SdkTheme.Px(360),
            };
            nameColumn.Row(SdkUi.TitleActionRow(SdkUi.Text(string.IsNullOrWhiteSpace(_me?.Nickname) ? AuthUiText.T("acct.empty_nickname") : _me.Nickname, "title"), new SdkButton(AuthUiText.T("action.edit_nickname"), SdkButtonKind.Secondary, async (s, e) => await EditNicknameAsync()) { Width = SdkTheme.Px(110), Height = SdkTheme.Px(30), AutoFitWidth = true }));
            // Only account users get the brand-coloured type chip. Device-only users see just that
            // chip. Everyone else also gets a second chip that reads change-password when a
            // password exists and shows a warning when none is set.
            var typeChip = SdkUi.Chip(AuthUiText.UserTypeLabel(_me?.UserType ?? 0), (_me?.UserType ?? 0) == UserTypeAccount ? "brand" : "neutral");
            nameColumn.Row(IsDeviceOnly()
                ? SdkUi.AutoRow(typeChip)
                : SdkUi.AutoRow(typeChip, SdkUi.Chip(_client.Account?.HasPassword == true ? AuthUiText.T("action.change_password") : AuthUiText.T("password.not_set_title"), _client.Account?.HasPassword == true ? "neutral" : "warn")));
            nameColumn.Row(SdkUi.KeyValue("userId", _me?.UserId ?? "-"));
            // The device line shows the device name, or "-" when there is none, followed by the
            // DeviceTail of the device id in full-width brackets.
            nameColumn.Row(SdkUi.KeyValue(AuthUiText.T("label.device_name"), (_client.DeviceName ?? "-") + "（" + AuthUiText.DeviceTail(_client.DeviceId) + "）"));
            // The row height is the larger of the avatar size plus 4 scaled pixels and the
            // column's own height, so neither of them is clipped.
            var basicRow = SdkUi.HRow(Math.Max(SdkTheme.AvatarSize + SdkTheme.Px(4), nameColumn.Height), avatar, nameColumn);
            // Keeps the name column filling the space to the right of the avatar, never narrower
            // than 160 scaled pixels. For example, a 480 px row with a 48 px avatar and a 12 px
            // horizontal margin gives a width of 420.
            EventHandler sizeNameColumn = (s, e) =>
            {
                var nameWidth = Math.Max(SdkTheme.Px(160), basicRow.Width - avatar.Width - avatar.Margin.Horizontal);
                if (nameColumn.Width != nameWidth) nameColumn.Width = nameWidth;
            };
            basicRow.SizeChanged += sizeNameColumn;
            body.Row(basicRow);
            // Called once by hand after the row is added, because SizeChanged only fires on later
            // size changes.
            sizeNameColumn(basicRow, EventArgs.Empty);
            // The anonymous warning appears only when there is a method the user could bind to.
            if ((_me?.UserType ?? 0) == UserTypeAnonymous && HasBindableMethods())
            {
                body.Row(SdkUi.Text(AuthUiText.T("acct.anonymous_notice"), "warn", SdkTheme.White));
            }
            // The device-binding hint is hidden for free-use licenses, which also get no license
            // card.
            if (!IsFreeUse())
            {
                body.Row(SdkUi.Text(AuthUiText.T("device.binding_notice"), "hint", SdkTheme.White));
            }
            if (HasBindableMethods())
            {
                body.Row(SdkUi.Divider());
                body.Row(SdkUi.SectionTitle(AuthUiText.T("bind.hint")));
                body.Row(BuildIdentityRow("phone"));
                body.Row(BuildIdentityRow("email"));
            }
        }

        /// <summary>
        /// Builds one 34 px row for either phone or email. The row holds an icon and a label, then
        /// the masked id (falling back to the raw id, then "-") or an unbound note, then the
        /// actions. Unbound rows offer bind to account users and upgrade to everyone else, and both
        /// open the same bind flow. Bound rows offer set or change password, and account users may
        /// also unbind.
        /// </summary>
        private Control BuildIdentityRow(string provider)
        {
            var identity = FindIdentity(provider);
            var isPhone = provider == "phone";
            var label = AuthUiText.T(isPhone ? "label.phone" : "label.email");
            var value = identity == null
                ? SdkUi.Text(AuthUiText.T("bind.unbound"), "secondary", SdkTheme.White)
                : SdkUi.Text(identity.ProviderUserIdMasked ?? identity.ProviderUserId ?? "-", "body", SdkTheme.White);
            var actions = new List<Control>();
            if (identity == null)
            {
                actions.Add(new SdkButton(AuthUiText.T(_me?.UserType == UserTypeAccount ? (isPhone ? "action.bind_phone" : "action.bind_email") : "action.upgrade_account"), SdkButtonKind.Secondary, (s, e) => ElsaZaUi.ShowBind(_client, this, isPhone ? AuthMethod.Phone : AuthMethod.Email)) { Width = SdkTheme.Px(110), Height = SdkTheme.Px(28), AutoFitWidth = true });
            }
            else
            {
                actions.Add(new SdkButton(_client.Account?.HasPassword == true ? AuthUiText.T("action.change_password") : AuthUiText.T("action.set_password"), SdkButtonKind.Ghost, async (s, e) => await SetPasswordAsync(provider)) { Width = SdkTheme.Px(100), Height = SdkTheme.Px(28), AutoFitWidth = true });
                if (_me?.UserType == UserTypeAccount)
                {
                    actions.Add(new SdkButton(AuthUiText.T("action.unbind"), SdkButtonKind.Ghost, async (s, e) => await UnbindAsync(provider, identity)) { Width = SdkTheme.Px(76), Height = SdkTheme.Px(28) });
                }
            }

            var row = new List<Control> { new SdkIconTile(isPhone ? "phone" : "mail"), SdkUi.Text(label, "secondary", SdkTheme.White), value };
            row.AddRange(actions);
            return SdkUi.HRow(SdkTheme.Px(34), row.ToArray());
        }

        // 试用提示：当前生效的试用是点数包时才返回文案，否则为 null。
        private string ActiveTrialPointsText()
        {
            // When there is no expiry, the bare trial title is returned. When there is one, the
            // license.valid template is filled with that title and the formatted expiry.
            var fact = _trialStatus?.Active;
            if (fact == null || !fact.IsPoints)
            {
                return null;
            }
            return string.IsNullOrWhiteSpace(fact.ExpiresAt)
                ? AuthUiText.T("trial.prompt_title")
                : AuthUiText.T("license.valid", AuthUiText.T("trial.prompt_title"), AuthUiText.FormatDateTime(fact.ExpiresAt));
        }

        /// <summary>
        /// Chooses one of four layouts: no license, a balance account without membership, a credits
        /// account without membership, or the membership view used for everything else. The
        /// membership view also covers expired members who still hold balance or credits. The
        /// balance branch is tested first, so a license with both balance and credits and no
        /// membership shows the balance view.
        /// </summary>
        private void BuildMembershipCard()
        {
            var card = SdkUi.Card(out var body);
            _stack.Row(card);
            var license = _license;
            if (license == null)
            {
                body.Row(SdkUi.SectionTitle(AuthUiText.T("license.status_title"), AuthUiText.T("license.no_license")));
                body.Row(SdkUi.Text(AuthUiText.T("common.empty"), "secondary", SdkTheme.White));
                return;
            }

            // 有余额但无会员授权：独立展示「账户余额」并作为主操作入口。
            if (license.BalanceCents != null && !license.MembershipValid && !license.HasMembership)
            {
                body.Row(SdkUi.SectionTitle(AuthUiText.T("balance.title"), AuthUiText.T("balance.hint")));
                body.Row(SdkUi.Divider());
                // Wallet figures take precedence when the wallet has loaded. Otherwise the license
                // balance is shown, and the refundable amount falls back to 0, which disables the
                // refund button.
                var balance = _wallet?.BalanceCents ?? (license.BalanceCents ?? 0);
                body.Row(SdkUi.Text(AuthUiText.T("balance.value", AuthUiText.AmountText(balance)), "amount"));
                var refundable = _wallet?.RefundableCents ?? 0;
                body.Row(SdkUi.Text(AuthUiText.T("balance.refundable", AuthUiText.AmountText(refundable)), "secondary", SdkTheme.White));
                if (_wallet != null && _wallet.HasPendingRefund)
                {
                    body.Row(SdkUi.Text(AuthUiText.T("refund.pending"), "warn", SdkTheme.White));
                }
                var refundButton = new SdkButton(AuthUiText.T("action.refund"), SdkButtonKind.Secondary, async (s, e) => await RequestRefundAsync()) { Width = SdkTheme.Px(110), Height = SdkTheme.ButtonHeight, AutoFitWidth = true };
                // Refund is enabled only when the refundable amount is positive and no pending or
                // approved refund request exists.
                refundButton.Enabled = refundable > 0 && !(_wallet?.HasPendingRefund ?? false);
                var balanceActions = new List<SdkButton>();
                // The trial button goes first. Whichever button comes first is the primary one, so
                // recharge becomes secondary when a trial is offered. Refund comes last.
                if (_trialAvailable)
                {
                    balanceActions.Add(TrialActionButton(true));
                }
                balanceActions.Add(new SdkButton(AuthUiText.T("action.recharge"), _trialAvailable ? SdkButtonKind.Secondary : SdkButtonKind.Primary, (s, e) => OpenPurchasePage()) { Width = SdkTheme.Px(100), Height = SdkTheme.ButtonHeight, AutoFitWidth = true });
                balanceActions.Add(refundButton);
                AddActionRows(body, balanceActions.ToArray());
                if (license.ErrorText != null)
                {
                    body.Row(SdkUi.Text(license.ErrorText, "danger", SdkTheme.White));
                }
                return;
            }

            // The credits view applies when the license carries a credits block and no membership.
            // Missing balance or available values are shown as 0.
            if (license.IsCreditsMode && !license.MembershipValid && !license.HasMembership)
            {
                body.Row(SdkUi.SectionTitle(AuthUiText.T("credits.title"), AuthUiText.T("credits.hint")));
                body.Row(SdkUi.Divider());
                var creditsBalance = license.CreditsBalance ?? 0;
                var creditsAvailable = license.CreditsAvailable ?? 0;
                body.Row(SdkUi.Text(AuthUiText.T("credits.value", creditsBalance, creditsAvailable), "amount"));
                var trialPointsText = ActiveTrialPointsText();
                if (!string.IsNullOrEmpty(trialPointsText))
                {
                    body.Row(SdkUi.Text(trialPointsText, "secondary", SdkTheme.White));
                }
                var creditActions = new List<SdkButton>();
                if (_trialAvailable)
                {
                    creditActions.Add(TrialActionButton(true));
                }
                creditActions.Add(new SdkButton(AuthUiText.T("action.buy_now"), _trialAvailable ? SdkButtonKind.Secondary : SdkButtonKind.Primary, (s, e) => OpenPurchasePage()) { Width = SdkTheme.Px(100), Height = SdkTheme.ButtonHeight, AutoFitWidth = true });
                AddActionRows(body, creditActions.ToArray());
                if (license.ErrorText != null)
                {
                    body.Row(SdkUi.Text(license.ErrorText, "danger", SdkTheme.White));
                }
                return;
            }

            // Membership view. The section hint is shown only when membership is not currently
            // valid.
            body.Row(SdkUi.SectionTitle(AuthUiText.T("license.status_title"), license.MembershipValid ? null : AuthUiText.T("license.hint")));
            body.Row(SdkUi.Divider());
            // Permanent licenses use the permanent format, valid or expired memberships show the
            // plan label, and anything else reads as not opened. IsPermanent needs a valid
            // membership, so an expired member is never treated as permanent.
            var planText = license.IsPermanent
                ? AuthUiText.T("license.permanent_fmt", AuthUiText.PlanLabel(license.Plan))
                : (license.MembershipValid || license.HasMembership) ? AuthUiText.PlanLabel(license.Plan) : AuthUiText.T("license.not_opened");
            // A valid membership gets a success chip and an expired membership gets a warning
            // chip. A license with no membership gets no chip and a plain title line.
            var statusChip = license.MembershipValid ? SdkUi.Chip(AuthUiText.T("license.valid"), "success")
                : license.HasMembership ? SdkUi.Chip(AuthUiText.T("license.chip_expired"), "warn")
                : null;
            if (statusChip != null)
            {
                var planLabel = SdkUi.Text(planText, "title");
                var planRow = SdkUi.WrapRow(new Control[] { statusChip, planLabel });
                // Caps the plan label at the width left beside the chip, with a minimum of 80
                // scaled pixels, so long plan names wrap. The zero height leaves the height
                // unlimited.
                EventHandler sizePlanLabel = (s, e) =>
                {
                    var planWidth = planRow.ClientSize.Width - statusChip.Width - statusChip.Margin.Horizontal - planLabel.Margin.Horizontal;
                    var maximumSize = new Size(Math.Max(SdkTheme.Px(80), planWidth), 0);
                    if (planLabel.MaximumSize != maximumSize) planLabel.MaximumSize = maximumSize;
                };
                planRow.SizeChanged += sizePlanLabel;
                // Applied once now, because SizeChanged only fires on later resizes.
                sizePlanLabel(planRow, EventArgs.Empty);
                body.Row(planRow);
            }
            else
            {
                body.Row(SdkUi.Text(planText, "title"));
            }
            if (license.MembershipValid || license.HasMembership)
            {
                // Expiry is shown for non-permanent memberships. An empty ExpireAt here can only
                // mean an expired membership with no expiry, because a valid one without expiry
                // would be permanent. That case reads as lifetime.
                if (!license.IsPermanent)
                {
                    var expireText = string.IsNullOrWhiteSpace(license.ExpireAt) ? AuthUiText.T("license.lifetime") : AuthUiText.T("license.expire_at", AuthUiText.FormatDateTime(license.ExpireAt));
                    body.Row(SdkUi.Text(expireText, "secondary", SdkTheme.White));
                }
            }
            // Records whether an expired member was shown leftover credits or balance. When either
            // was shown, the trial-points line below is suppressed.
            var amountDetailShown = false;
            if (license.HasMembership && !license.MembershipValid)
            {
                if (license.CreditsAvailable != null && license.CreditsAvailable > 0)
                {
                    body.Row(SdkUi.Text(AuthUiText.T("credits.value", license.CreditsBalance ?? 0, license.CreditsAvailable.Value), "amount"));
                    amountDetailShown = true;
                }
                if (license.BalanceCents != null && license.BalanceCents > 0)
                {
                    body.Row(SdkUi.Text(AuthUiText.T("balance.value", AuthUiText.AmountText(license.BalanceCents.Value)), "amount"));
                    amountDetailShown = true;
                }
            }
            var trialFact = _trialStatus?.Active;
            // An active day-based trial adds a warning-styled trial title, unless the license is
            // permanent.
            if (trialFact != null && trialFact.IsDays && !license.IsPermanent)
            {
                body.Row(SdkUi.Text(AuthUiText.T("trial.prompt_title"), "warn", SdkTheme.White));
            }
            // The trial-points line is skipped for a valid membership, or when amounts were
            // already shown above.
            var trialPointsRemainingText = license.MembershipValid || amountDetailShown ? null : ActiveTrialPointsText();
            if (!string.IsNullOrEmpty(trialPointsRemainingText))
            {
                body.Row(SdkUi.Text(trialPointsRemainingText, "secondary", SdkTheme.White));
            }
            if (license.ErrorText != null)
            {
                body.Row(SdkUi.Text(license.ErrorText, "danger", SdkTheme.White));
            }

            var actions = new List<SdkButton>();
            if (_trialAvailable)
            {
                actions.Add(TrialActionButton(true));
            }
            // Permanent licenses get no buy or restore buttons. Without a trial as well,
            // AddActionRows receives an empty array and adds no rows.
            if (!license.IsPermanent)
            {
                actions.Add(new SdkButton(AuthUiText.T("action.buy_now"), _trialAvailable ? SdkButtonKind.Secondary : SdkButtonKind.Primary, (s, e) => OpenPurchasePage()) { Width = SdkTheme.Px(100), Height = SdkTheme.ButtonHeight, AutoFitWidth = true });
                actions.Add(new SdkButton(AuthUiText.T("action.restore"), SdkButtonKind.Secondary, async (s, e) => await RestorePurchaseAsync()) { Width = SdkTheme.Px(110), Height = SdkTheme.ButtonHeight, AutoFitWidth = true });
            }
            AddActionRows(body, actions.ToArray());
        }

        /// <summary>
        /// Builds the menu card. Redeem is hidden for free-use and permanent licenses. Messages and
        /// notices show a dot when their unread count is above zero. The two log entries come last.
        /// </summary>
        private void BuildMenuCard()
        {
            var card = SdkUi.Card(out var body);
            _stack.Row(card);
            // 仅设备登录时不展示设备与订单记录入口。
            if (!IsDeviceOnly())
            {
                body.Row(SdkUi.MenuRow("devices", AuthUiText.T("action.login_devices"), AuthUiText.T("devices.subtitle"), (s, e) => OpenRecords("devices")));
                // This is the same test that triggers the wallet fetch in ReloadCoreAsync, so
                // these entries appear exactly when wallet data was requested.
                if (_license != null && _license.BalanceCents != null && !_license.MembershipValid)
                {
                    // 余额账户：拆分为充值记录 / 扣除记录两入口。
                    body.Row(SdkUi.MenuRow("receipt", AuthUiText.T("action.recharge_records"), AuthUiText.T("orders.recharge_subtitle"), (s, e) => OpenRecords("recharge")));
                    body.Row(SdkUi.MenuRow("deduct", AuthUiText.T("action.deduct_records"), AuthUiText.T("deducts.subtitle"), (s, e) => OpenRecords("deducts")));
                }
                else
                {
                    body.Row(SdkUi.MenuRow("receipt", AuthUiText.T("action.my_orders"), AuthUiText.T("orders.subtitle"), (s, e) => OpenRecords("orders")));
                }
            }
            // When no license has loaded, redeem is still offered.
            if (!IsFreeUse() && (_license == null || !_license.IsPermanent))
            {
                body.Row(SdkUi.MenuRow("star_outline", AuthUiText.T("action.redeem_code"), AuthUiText.T("redeem.subtitle"), (s, e) => OpenRedeemCode()));
            }
            body.Row(SdkUi.MenuRow("message", AuthUiText.T("action.my_messages"), null, async (s, e) => await OpenMessagesAsync(), hasDot: _unreadMessages > 0));
            body.Row(SdkUi.MenuRow("notice", AuthUiText.T("action.notices"), NoticesSubtitleFor(_license), (s, e) => OpenNotices(), hasDot: _unreadNotices > 0));
            body.Row(SdkUi.MenuRow("contact", AuthUiText.T("action.contact_developer"), null, (s, e) => OpenContactDeveloper()));
            body.Row(SdkUi.MenuRow("report", AuthUiText.T("action.report_problem"), null, async (s, e) => await OpenProblemReportAsync()));
            body.Row(SdkUi.MenuRow("privacy", AuthUiText.T("action.privacy_policy"), null, async (s, e) => await OpenLegalPageAsync(true)));
            body.Row(SdkUi.MenuRow("agreement", AuthUiText.T("action.user_agreement"), null, async (s, e) => await OpenLegalPageAsync(false)));
            // The upload row shows the client's log directory as its subtitle.
            body.Row(SdkUi.MenuRow("upload", AuthUiText.T("action.upload_logs"), _client.LogDirectory, async (s, e) => await UploadLogsAsync(), null, false, false));
            body.Row(SdkUi.MenuRow("clear", AuthUiText.T("action.clear_logs"), null, (s, e) => ClearLogs(), null, false, false));
        }

        /// <summary>
        /// Device users with nothing to bind get no logout row at all. Anonymous users get logout
        /// but no delete-account link, and everyone else gets both.
        /// </summary>
        private void BuildLogout()
        {
            if ((_me?.UserType ?? 0) == UserTypeDevice && !HasBindableMethods())
            {
                return;
            }
            var logoutRow = SdkUi.HRow(SdkTheme.Px(44));
            logoutRow.BackColor = SdkTheme.PageBg;
            var logout = new SdkButton(AuthUiText.T("action.logout"), SdkButtonKind.Danger, async (s, e) => await LogoutAsync()) { Width = SdkTheme.Px(200) };
            logoutRow.Controls.Add(logout);
            _stack.Row(logoutRow);
            if ((_me?.UserType ?? 0) == UserTypeAnonymous)
            {
                return;
            }
            var deleteRow = SdkUi.HRow(SdkTheme.Px(40));
            deleteRow.BackColor = SdkTheme.PageBg;
            deleteRow.Controls.Add(SdkUi.LinkButton(AuthUiText.T("action.delete_account"), async (s, e) => await DeleteAccountAsync()));
            _stack.Row(deleteRow);
        }

        /// <summary>
        /// A null from the input dialog exits quietly, and an invalid nickname shows a warning
        /// without sending anything. The trimmed value is sent, and a success reloads the page so
        /// the header shows the saved nickname.
        /// </summary>
        private async Task EditNicknameAsync()
        {
            var auth = _client.Account;
            if (auth == null)
            {
                return;
            }
            var nickname = SdkDialog.Input(this, AuthUiText.T("action.edit_nickname"), AuthUiText.T("hint.nickname"), _me?.Nickname, false, AuthUiText.T("hint.nickname"));
            if (nickname == null)
            {
                return;
            }
            if (!AuthInputValidator.IsNickname(nickname))
            {
                SdkUi.Toast(this, AuthUiText.T("err.nickname_required"), "warn");
                return;
            }
            var result = await _client.ExecuteAsync(() => auth.UpdateProfileAsync(nickname.Trim()));
            if (result.Success)
            {
                SdkUi.Toast(this, AuthUiText.T("toast.nickname_ok"), "success");
                await ReloadAsync();
            }
            else
            {
                SdkUi.Toast(this, ApiErrorText.Format(result), "error");
            }
        }

        /// <summary>
        /// Rebuilds the menu and shows it below the anchor's bottom-left corner, unless it is
        /// already visible. The menu is returned in either case.
        /// </summary>
        internal ContextMenuStrip ShowAvatarMenu(Control anchor)
        {
            var menu = BuildAvatarMenu();
            if (!menu.Visible)
            {
                menu.Show(anchor, new Point(0, anchor.Height));
            }
            return menu;
        }

        /// <summary>
        /// One menu instance is reused for the form's lifetime and freed in Dispose. Old items are
        /// disposed from last to first before new ones are added, because disposing a ToolStripItem
        /// also removes it from its owner's collection, and counting down keeps the indexes valid.
        /// </summary>
        internal ContextMenuStrip BuildAvatarMenu()
        {
            if (_avatarMenu == null)
            {
                _avatarMenu = new SdkContextMenuStrip();
            }
            for (var i = _avatarMenu.Items.Count - 1; i >= 0; i--)
            {
                _avatarMenu.Items[i].Dispose();
            }
            _avatarMenu.AddItem(AuthUiText.T("avatar.choose"), false).Click += async (s, e) => await ChooseAvatarAsync();
            // Delete is listed only when the loaded profile has an avatar URL.
            if (!string.IsNullOrWhiteSpace(_me?.AvatarUrl))
            {
                _avatarMenu.AddItem(AuthUiText.T("avatar.delete"), true).Click += async (s, e) => await DeleteAvatarAsync();
            }
            return _avatarMenu;
        }

        /// <summary>
        /// After confirmation, the avatar is deleted on the server and the page reloads on success.
        /// LoadAvatarAsync then disposes the cached image because the profile no longer has a URL.
        /// </summary>
        private async Task DeleteAvatarAsync()
        {
            var auth = _client.Account;
            if (auth == null)
            {
                return;
            }
            if (!SdkDialog.Confirm(this, AuthUiText.T("avatar.delete"), AuthUiText.T("avatar.delete_confirm"), danger: true))
            {
                return;
            }
            var result = await _client.ExecuteAsync(auth.DeleteAvatarAsync);
            if (result.Success)
            {
                SdkUi.Toast(this, AuthUiText.T("toast.avatar_deleted"), "success");
                await ReloadAsync();
            }
            else
            {
                SdkUi.Toast(this, ApiErrorText.Format(result), "error");
            }
        }

        /// <summary>
        /// The picker reports problems through an error key. avatar.too_large is shown as a warning
        /// and any other key as an error. An empty data URL with no error key is a cancelled pick
        /// and does nothing. Otherwise the data URL is uploaded as it is.
        /// </summary>
        private async Task ChooseAvatarAsync()
        {
            var auth = _client.Account;
            if (auth == null)
            {
                return;
            }
            string errorKey;
            var dataUrl = AvatarImagePicker.ChooseDataUrl(this, out errorKey);
            if (errorKey != null)
            {
                SdkUi.Toast(this, AuthUiText.T(errorKey), errorKey == "avatar.too_large" ? "warn" : "error");
                return;
            }
            if (string.IsNullOrEmpty(dataUrl))
            {
                return;
            }
            var result = await _client.ExecuteAsync(() => auth.UploadAvatarAsync(dataUrl));
            if (result.Success)
            {
                SdkUi.Toast(this, AuthUiText.T("toast.avatar_saved"), "success");
                await ReloadAsync();
            }
            else
            {
                SdkUi.Toast(this, ApiErrorText.Format(result), "error");
            }
        }

        /// <summary>
        /// Checks that the identity exists, confirms, and sends a code to that channel. It then
        /// asks for the code, the new password and the confirmation, validating each locally before
        /// one SetPasswordAsync call with the trimmed code. Any cancel or validation failure after
        /// the code was sent simply stops.
        /// </summary>
        private async Task SetPasswordAsync(string provider)
        {
            var auth = _client.Account;
            if (auth == null)
            {
                return;
            }
            if (FindIdentity(provider) == null)
            {
                SdkUi.Toast(this, AuthUiText.T("set_password.no_identity"), "warn");
                return;
            }
            if (!SdkDialog.Confirm(this, AuthUiText.T("set_password.title"), AuthUiText.T("set_password.notice")))
            {
                return;
            }
            var sent = await _client.ExecuteAsync(() => auth.SendSetPasswordCodeAsync(provider));
            if (!sent.Success)
            {
                SdkUi.Toast(this, ApiErrorText.Format(sent), "error");
                return;
            }
            SdkUi.Toast(this, AuthUiText.T("hint.code_sent"), "success");
            var code = SdkDialog.Input(this, AuthUiText.T("label.code"), AuthUiText.T("set_password.channel", AuthUiText.T(provider == "phone" ? "label.phone" : "label.email")), null, false, AuthUiText.T("hint.code"));
            // A blank code is treated the same as cancel.
            if (string.IsNullOrWhiteSpace(code))
            {
                return;
            }
            var password = SdkDialog.Input(this, AuthUiText.T("label.new_password"), AuthUiText.T("hint.new_password"), null, true, AuthUiText.T("hint.new_password"));
            // Passwords are not trimmed. A null from the dialog cancels, and the validator decides
            // about empty strings.
            if (password == null)
            {
                return;
            }
            var pwdError = AuthInputValidator.PasswordErrorKey(password);
            if (pwdError != null)
            {
                SdkUi.Toast(this, AuthUiText.T(pwdError), "warn");
                return;
            }
            var confirm = SdkDialog.Input(this, AuthUiText.T("label.confirm_password"), AuthUiText.T("hint.password"), null, true, AuthUiText.T("hint.password"));
            if (confirm == null)
            {
                return;
            }
            var confirmError = AuthInputValidator.PasswordConfirmErrorKey(password, confirm);
            if (confirmError != null)
            {
                SdkUi.Toast(this, AuthUiText.T(confirmError), "warn");
                return;
            }
            var result = await _client.ExecuteAsync(() => auth.SetPasswordAsync(password, provider, code.Trim()));
            if (result.Success)
            {
                SdkUi.Toast(this, AuthUiText.T("toast.password_set_ok"), "success");
                await ReloadAsync();
            }
            else
            {
                SdkUi.Toast(this, ApiErrorText.Format(result), "error");
            }
        }

        /// <summary>
        /// Confirms with the masked id, then requests a code for the raw provider id. The unbind
        /// call itself sends only the provider name and the trimmed code.
        /// </summary>
        private async Task UnbindAsync(string provider, UserIdentityInfo identity)
        {
            var auth = _client.Account;
            if (auth == null || identity == null)
            {
                return;
            }
            var label = AuthUiText.T(provider == "phone" ? "label.phone" : "label.email");
            var masked = identity.ProviderUserIdMasked ?? identity.ProviderUserId ?? "-";
            if (!SdkDialog.Confirm(this, AuthUiText.T("unbind.title"), AuthUiText.T("unbind.confirm", label, masked), danger: true))
            {
                return;
            }
            var accountValue = identity.ProviderUserId;
            var sent = await _client.ExecuteAsync(() => auth.SendUnbindCodeAsync(accountValue, null, null));
            if (!sent.Success)
            {
                SdkUi.Toast(this, ApiErrorText.Format(sent), "error");
                return;
            }
            SdkUi.Toast(this, AuthUiText.T("hint.code_sent"), "success");
            var code = SdkDialog.Input(this, AuthUiText.T("unbind.title"), AuthUiText.T("hint.code"), null, false, AuthUiText.T("hint.code"));
            if (string.IsNullOrWhiteSpace(code))
            {
                return;
            }
            var result = await _client.ExecuteAsync(() => auth.UnbindAsync(provider, code.Trim()));
            if (result.Success)
            {
                SdkUi.Toast(this, AuthUiText.T("toast.unbind_ok"), "success");
                await ReloadAsync();
            }
            else
            {
                SdkUi.Toast(this, ApiErrorText.Format(result), "error");
            }
        }

        /// <summary>
        /// Returns null when neither identity exists. DeleteAccountAsync then tells the user that a
        /// bound identity is needed.
        /// </summary>
        private string BoundDeleteProvider()
        {
            // 优先用手机绑定做注销确认，否则邮箱。
            if (FindIdentity("phone") != null)
            {
                return "phone";
            }
            if (FindIdentity("email") != null)
            {
                return "email";
            }
            return null;
        }

        /// <summary>
        /// Deletion is blocked while the last wallet load reports a refundable amount; when no
        /// wallet has loaded, that amount counts as zero. It needs a bound phone or email, then
        /// confirms, sends a code and deletes with the trimmed code. On success the form marks
        /// itself logged out and closes with OK instead of reloading.
        /// </summary>
        private async Task DeleteAccountAsync()
        {
            var auth = _client.Account;
            if (auth == null)
            {
                return;
            }
            var refundable = _wallet?.RefundableCents ?? 0;
            if (refundable > 0)
            {
                SdkDialog.Show(this, AuthUiText.T("action.delete_account"), AuthUiText.T("delete.blocked_refundable_fmt", AuthUiText.AmountText(refundable)));
                return;
            }
            var provider = BoundDeleteProvider();
            var identity = FindIdentity(provider);
            if (provider == null || identity == null)
            {
                SdkDialog.Show(this, AuthUiText.T("action.delete_account"), AuthUiText.T("delete.need_identity"));
                return;
            }
            var masked = identity.ProviderUserIdMasked ?? identity.ProviderUserId ?? "-";
            if (!SdkDialog.Confirm(this, AuthUiText.T("action.delete_account"), AuthUiText.T("delete.notice") + Environment.NewLine + Environment.NewLine + AuthUiText.T("delete.channel_fmt", masked), danger: true))
            {
                return;
            }
            var sent = await _client.ExecuteAsync(() => auth.SendDeleteAccountCodeAsync(provider));
            if (!sent.Success)
            {
                SdkUi.Toast(this, ApiErrorText.Format(sent), "error");
                return;
            }
            SdkUi.Toast(this, AuthUiText.T("hint.code_sent"), "success");
            var code = SdkDialog.Input(this, AuthUiText.T("action.delete_account"), AuthUiText.T("delete.channel_fmt", masked), null, false, AuthUiText.T("hint.code"));
            if (string.IsNullOrWhiteSpace(code))
            {
                return;
            }
            var result = await _client.ExecuteAsync(() => auth.DeleteAccountAsync(provider, code.Trim()));
            if (result.Success)
            {
                SdkUi.Toast(this, AuthUiText.T("delete.success"), "success");
                _loggedOut = true;
                DialogResult = DialogResult.OK;
                Close();
            }
            else
            {
                SdkUi.Toast(this, ApiErrorText.Format(result), "error");
            }
        }

        /// <summary>
        /// Routes for the microsoft market use the store restore flow. Any other route re-verifies
        /// the license and replaces _license with the result, even when that result is a failure
        /// snapshot, then re-renders. Success requires both a successful call and the top-level
        /// valid flag.
        /// </summary>
        private async Task RestorePurchaseAsync()
        {
            var auth = _client.Account;
            if (auth == null)
            {
                return;
            }
            var route = _client.ResolvePurchaseRoute();
            if (route != null && string.Equals(route.Market, "microsoft", StringComparison.Ordinal))
            {
                await RestoreMicrosoftPurchaseAsync(route);
                return;
            }
            var result = await _client.ExecuteAsync(() => _client.VerifyLicenseWithUserAsync(auth));
            var license = LicenseSnapshot.From(result);
            _license = license;
            if (result.Success && license != null && license.Valid)
            {
                SdkUi.Toast(this, AuthUiText.T("license.restore_done"), "success");
            }
            else
            {
                SdkUi.Toast(this, AuthUiText.T("license.restore_none"), "warn");
            }
            RenderPage();
        }

        /// <summary>
        /// Fetches the store products, keeps those whose grantKind is PERPETUAL and whose store id
        /// is recognised, and tries to restore them in list order. The first success is tracked,
        /// shows a restored dialog or an already-owned toast, reloads and stops. Not-found,
        /// not-active and product-mismatch errors move on to the next product. Any other error
        /// stops with a failure dialog.
        /// </summary>
        private async Task RestoreMicrosoftPurchaseAsync(PurchaseRoute route = null)
        {
            // Guards against concurrent restores. The finally block clears the flag on every exit,
            // including the early returns.
            if (_restoringMicrosoft)
            {
                return;
            }
            _restoringMicrosoft = true;
            try
            {
                var auth = _client.Account;
                if (auth == null)
                {
                    return;
                }
                var flow = new MicrosoftPurchaseFlow(_client, auth, this);
                List<JObject> products;
                try
                {
                    products = await flow.FetchProductsAsync();
                }
                catch (Exception exception)
                {
                    SdkUi.Toast(this, exception.Message, "error");
                    return;
                }
                // A null product list is treated as empty, which leads to the no-restore warning
                // without starting any tracking.
                var monetized = new List<JObject>();
                foreach (var product in products ?? new List<JObject>())
                {
                    if (product != null
                        && string.Equals((string)product["grantKind"], "PERPETUAL", StringComparison.Ordinal)
                        && MicrosoftPurchaseFlow.IsMicrosoftStoreId((string)product["storeProductId"]))
                    {
                        monetized.Add(product);
                    }
                }
                if (monetized.Count == 0)
                {
                    SdkUi.Toast(this, AuthUiText.T("license.restore_none"), "warn");
                    return;
                }
                // Tracking starts only once there is something to restore. A route that was passed
                // in is attached as it is; without one, only the market name is recorded.
                var tracker = _client.BeginPurchaseFlow("account_center");
                if (route != null)
                {
                    tracker.WithRoute(route);
                }
                else
                {
                    tracker.WithRouteMarket("microsoft");
                }
                tracker.WithSurface("native").StartAttempt();
                tracker.Track("purchase_entry", new JObject
                {
                    ["source"] = "account_center",
                    ["market"] = _client.Config.Market,
                    ["routeMarket"] = "microsoft",
                    ["action"] = "restore",
                });
                foreach (var product in monetized)
                {
                    // A missing lookupKey is passed as an empty string.
                    var lookupKey = (string)product["lookupKey"] ?? string.Empty;
                    var outcome = await flow.RestoreAsync(lookupKey);
                    if (outcome?.Ok == true)
                    {
                        tracker.WithProductKey(lookupKey);
                        tracker.Track("purchase_result", new JObject
                        {
                            ["result"] = "success",
                            ["stage"] = "verify",
                            ["surface"] = "native",
                            ["market"] = _client.Config.Market,
                            ["orderId"] = outcome.OrderId,
                        });
                        if (outcome.Restored)
                        {
                            SdkDialog.Show(
                                this,
                                AuthUiText.T("purchase.microsoft_restored_title"),
                                AuthUiText.T("purchase.microsoft_restored_body"),
                                "info");
                        }
                        else
                        {
                            SdkUi.Toast(this, AuthUiText.T("purchase.microsoft_already_owned_success"), "success");
                        }
                        await ReloadAsync();
                        return;
                    }
                    var code = outcome?.ErrorCode;
                    var stillRetryable = string.Equals(code, "MICROSOFT_ENTITLEMENT_NOT_FOUND", StringComparison.Ordinal)
                        || string.Equals(code, "MICROSOFT_ENTITLEMENT_NOT_ACTIVE", StringComparison.Ordinal)
                        || string.Equals(code, "MICROSOFT_PRODUCT_MISMATCH", StringComparison.Ordinal);
                    if (!stillRetryable)
                    {
                        // When the store returned no error code, STORE_VERIFY_FAILED is recorded
                        // instead.
                        tracker.Track("purchase_result", new JObject
                        {
                            ["result"] = "failed",
                            ["stage"] = "verify",
                            ["errorCode"] = code ?? "STORE_VERIFY_FAILED",
                            ["surface"] = "native",
                            ["market"] = _client.Config.Market,
                        });
                        // The server's message is preferred, and a blank one falls back to the
                        // generic failure text.
                        var message = outcome?.Message;
                        SdkDialog.Show(
                            this,
                            AuthUiText.T("purchase.microsoft_failed_title"),
                            string.IsNullOrWhiteSpace(message) ? AuthUiText.T("purchase.microsoft_failed_body") : message,
                            "info");
                        return;
                    }
                }
                // Reached only when every candidate failed with one of the retryable codes.
                tracker.Track("purchase_result", new JObject
                {
                    ["result"] = "failed",
                    ["stage"] = "verify",
                    ["errorCode"] = "STORE_RESTORE_NONE",
                    ["surface"] = "native",
                    ["market"] = _client.Config.Market,
                });
                SdkUi.Toast(this, AuthUiText.T("license.restore_none"), "warn");
            }
            finally
            {
                _restoringMicrosoft = false;
            }
        }

        /// <summary>
        /// After confirmation, requests a refund of the whole refundable amount from the last
        /// wallet load. Amounts are in cents and AmountText formats them. When the wallet is
        /// missing or the amount is zero, it only shows a warning.
        /// </summary>
        private async Task RequestRefundAsync()
        {
            var auth = _client.Account;
            if (auth == null)
            {
                return;
            }
            var refundable = _wallet?.RefundableCents ?? 0;
            if (refundable <= 0)
            {
                SdkUi.Toast(this, AuthUiText.T("refund.no_balance"), "warn");
                return;
            }
            if (!SdkDialog.Confirm(this, AuthUiText.T("refund.dialog_title"), AuthUiText.T("refund.dialog_message", AuthUiText.AmountText(refundable))))
            {
                return;
            }
            var result = await _client.ExecuteAsync(() => auth.RequestWalletRefundAsync(refundable));
            if (result.Success)
            {
                SdkUi.Toast(this, AuthUiText.T("refund.submitted"), "success");
                await ReloadAsync();
            }
            else
            {
                SdkUi.Toast(this, ApiErrorText.Format(result), "error");
            }
        }

        /// <summary>
        /// Shows the messages dialog modally. Afterwards only the unread counts are refreshed, not
        /// the whole page. Errors from the dialog or from the refresh become a toast.
        /// </summary>
        private async Task OpenMessagesAsync()
        {
            try
            {
                using (var form = new ElsaZaMessagesForm(_client))
                {
                    form.ShowDialog(this);
                }
                await RefreshUnreadAsync();
            }
            catch (Exception exception)
            {
                SdkUi.Toast(this, exception.Message, "error");
            }
        }

        /// <summary>
        /// A lighter version of the summary step in ReloadCoreAsync. It keeps the existing counts
        /// on failure instead of zeroing them and swallows any exception, and a missing field also
        /// keeps the old count.
        /// </summary>
        private async Task RefreshUnreadAsync()
        {
            var auth = _client.Account;
            if (auth == null || !_client.IsLoggedIn)
            {
                return;
            }
            try
            {
                var summaryResult = await _client.ExecuteAsync(() => auth.GetNoticeSummaryAsync());
                if (!IsAlive)
                {
                    return;
                }
                var summary = summaryResult?.Response?.JsonBody;
                if (summaryResult == null || !summaryResult.Success || summary == null)
                {
                    return;
                }
                var notices = summary["notices"] as JObject;
                var messages = summary["messages"] as JObject;
                _unreadNotices = notices?.Value<int?>("unread") ?? _unreadNotices;
                _unreadMessages = messages?.Value<int?>("unreadReplies") ?? _unreadMessages;
                RenderPage();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Shows a progress dialog whose cancel action cancels the token passed to the upload. The
        /// flag and the token source are released in the finally block, before the dialog is
        /// disposed. A server error of UPLOAD_CANCELLED shows an info toast, and any other result
        /// goes to ShowUploadLogResult.
        /// </summary>
        private async Task UploadLogsAsync()
        {
            if (_uploadingLogs)
            {
                return;
            }

            _uploadingLogs = true;
            var cancelSource = new System.Threading.CancellationTokenSource();
            ApiResult result;
            using (var progressDialog = SdkDialog.ShowProgress(
                this,
                AuthUiText.T("upload.title"),
                AuthUiText.T("upload.compressing"),
                () => cancelSource.Cancel(),
                "upload.progress"))
            {
                // Progress<int> posts each report to the synchronization context it was created
                // on, which is the UI thread here, so the dialog can be updated directly.
                var progress = new Progress<int>(percent => progressDialog.Report(percent));

                try
                {
                    result = await _client.UploadLogsAsync("manual", progress, cancelSource.Token);
                }
                finally
                {
                    _uploadingLogs = false;
                    cancelSource.Dispose();
                }
            }

            if (result != null && !result.Success && string.Equals(result.Error?.ServerError, "UPLOAD_CANCELLED", StringComparison.Ordinal))
            {
                SdkUi.Toast(this, AuthUiText.T("err.upload_cancelled"), "info");
                return;
            }

            ShowUploadLogResult(result.Success, result);
        }

        /// <summary>
        /// After confirmation, clears the regular logs and then the crash logs. If the first step
        /// throws, the second is skipped and the error is shown instead of the success toast.
        /// </summary>
        private void ClearLogs()
        {
            if (!SdkDialog.Confirm(
                this,
                AuthUiText.T("action.clear_logs"),
                AuthUiText.T("clear_logs.confirm_message"),
                danger: true))
            {
                return;
            }

            try
            {
                _client.LogChannel.ClearLogs();
                _client.LogChannel.DeleteCrashLogs();
            }
            catch (Exception exception)
            {
                SdkUi.Toast(this, exception.Message, "error");
                return;
            }

            SdkUi.Toast(this, AuthUiText.T("clear_logs.done"), "success");
        }

        /// <summary>
        /// Builds a multi-line report. On success it lists the filename, the log id and a size
        /// above zero from the response body, skipping blank values. On failure it lists the server
        /// error code and the formatted reason when they are present. Each line is a translated
        /// label followed by its value.
        /// </summary>
        private void ShowUploadLogResult(bool success, ApiResult result)
        {
            var body = result == null ? null : result.Response?.JsonBody;
            var lines = new List<string>();

            if (success)
            {
                lines.Add(AuthUiText.T("upload.success"));

                var filename = body != null ? body.Value<string>("filename") : null;
                if (!string.IsNullOrWhiteSpace(filename))
                {
                    lines.Add(AuthUiText.T("upload.label_file") + filename);
                }

                var logId = body != null ? body.Value<string>("logId") : null;
                if (!string.IsNullOrWhiteSpace(logId))
                {
                    lines.Add(AuthUiText.T("upload.label_log_id") + logId);
                }

                var size = body != null ? body.Value<long?>("size") : null;
                if (size != null && size.Value > 0)
                {
                    lines.Add(AuthUiText.T("upload.label_size") + FormatFileSize(size.Value));
                }

                SdkDialog.Show(this, AuthUiText.T("upload.success_title"), string.Join(Environment.NewLine, lines));
                return;
            }

            lines.Add(AuthUiText.T("upload.failed"));

            var serverError = ApiErrorText.ServerErrorOf(result);
            if (!string.IsNullOrWhiteSpace(serverError))
            {
                lines.Add(AuthUiText.T("upload.label_error_code") + serverError);
            }

            var errorLabel = ApiErrorText.Format(result);
            if (!string.IsNullOrWhiteSpace(errorLabel))
            {
                lines.Add(AuthUiText.T("upload.label_reason") + errorLabel);
            }

            SdkDialog.Show(this, AuthUiText.T("upload.failed_title"), string.Join(Environment.NewLine, lines), "danger");
        }

        /// <summary>
        /// Uses binary units with one decimal place and invariant formatting. For example, 512
        /// gives "512 B", 1536 gives "1.5 KB" and 5,242,880 gives "5.0 MB". Anything from 1 GiB up
        /// is shown in GB, and the 1024*1024*1024 threshold still fits in an int.
        /// </summary>
        private static string FormatFileSize(long bytes)
        {
            if (bytes < 1024)
            {
                return bytes + " B";
            }
            if (bytes < 1024 * 1024)
            {
                return (bytes / 1024.0).ToString("F1", System.Globalization.CultureInfo.InvariantCulture) + " KB";
            }
            if (bytes < 1024 * 1024 * 1024)
            {
                return (bytes / (1024.0 * 1024.0)).ToString("F1", System.Globalization.CultureInfo.InvariantCulture) + " MB";
            }
            return (bytes / (1024.0 * 1024.0 * 1024.0)).ToString("F1", System.Globalization.CultureInfo.InvariantCulture) + " GB";
        }

        /// <summary>
        /// Prompts for a code and redeems the trimmed code behind a busy dialog. An exception is
        /// logged and then treated like a missing response, which shows a network error. A
        /// non-success status shows the mapped server error text, then the server message, then a
        /// generic failure. On success the toast names the product when product.name is present,
        /// and the page reloads.
        /// </summary>
        private async void OpenRedeemCode()
        {
            var code = SdkDialog.Input(
                this,
                AuthUiText.T("action.redeem_code"),
                AuthUiText.T("redeem.hint"),
                null,
                false,
                AuthUiText.T("redeem.placeholder"));
            if (string.IsNullOrWhiteSpace(code))
            {
                return;
            }

            ApiResponse response = null;
            using (SdkDialog.ShowBusy(this, AuthUiText.T("action.redeem_code"), AuthUiText.T("redeem.in_progress")))
            {
                try
                {
                    response = await _client.RedeemCouponAsync(code.Trim());
                }
                catch (Exception exception)
                {
                    // 记录一次失败，便于排查。
                    try
                    {
                        // A failure while logging is swallowed, so the missing response still
                        // leads to the network-error toast.
                        _client.LogChannel.AddLog("auth", "兑换码核销异常：" + exception.Message);
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            if (response == null)
            {
                SdkUi.Toast(this, AuthUiText.T("err.network_error"), "error");
                return;
            }
            if (!response.IsSuccessStatusCode)
            {
                var serverError = response.JsonBody?["error"]?.ToString();
                var message = ErrorText.ServerErrorText(serverError) ?? response.JsonBody?["message"]?.ToString();
                SdkUi.Toast(this, string.IsNullOrWhiteSpace(message) ? AuthUiText.T("redeem.failed") : message, "error");
                return;
            }

            var productName = response.JsonBody?["product"]?["name"]?.ToString() ?? string.Empty;
            SdkUi.Toast(
                this,
                string.IsNullOrWhiteSpace(productName)
                    ? AuthUiText.T("redeem.ok_generic")
                    : AuthUiText.T("redeem.ok", productName),
                "success");
            await ReloadCoreAsync();
        }

        private void OpenFreeTrial()
        {
            ElsaZaTrialPrompt.ShowIfAvailable(_client, this, true);
        }

        /// <summary>
        /// Builds the free-trial button. Every caller in this form passes true, so the button is
        /// always primary.
        /// </summary>
        private SdkButton TrialActionButton(bool primary)
        {
            return new SdkButton(
                AuthUiText.T("action.free_trial"),
                primary ? SdkButtonKind.Primary : SdkButtonKind.Secondary,
                (s, e) => OpenFreeTrial())
            { Width = SdkTheme.Px(100), Height = SdkTheme.ButtonHeight, AutoFitWidth = true };
        }

        // 按钮每两个排成一行。
        private void AddActionRows(SdkStack body, params SdkButton[] actions)
        {
            // Puts buttons in rows of 38 scaled pixels. Five buttons give rows of 2, 2 and 1, and
            // an empty array adds no rows.
            for (var i = 0; i < actions.Length; i += 2)
            {
                var count = Math.Min(2, actions.Length - i);
                var rowButtons = new SdkButton[count];
                Array.Copy(actions, i, rowButtons, 0, count);
                body.Row(SdkUi.HRow(SdkTheme.Px(38), rowButtons));
            }
        }

        /// <summary>
        /// A click handler that starts the async purchase flow without awaiting it.
        /// _openingPurchase blocks further clicks until the finally block in OpenPurchasePageAsync
        /// clears it.
        /// </summary>
        private void OpenPurchasePage()
        {
            if (_openingPurchase)
            {
                return;
            }
            _openingPurchase = true;
            OpenPurchasePageAsync();
        }

        /// <summary>
        /// Resolves the purchase route and shows a toast when there is no route or it cannot be
        /// executed. The microsoft market uses the in-app store checkout. Every other market opens
        /// a web checkout built from the license's purchase URL or a client-built one, plus a
        /// session token and tracking parameters. Exceptions are tracked as PURCHASE_OPEN_FAILED on
        /// the current tracker, when one exists.
        /// </summary>
        private async Task OpenPurchasePageAsync()
        {
            try
            {
                var route = _client.ResolvePurchaseRoute();
                if (route == null || !route.Executable)
                {
                    SdkUi.Toast(this, AuthUiText.T("acct.no_purchase_channel"), "error");
                    return;
                }
                if (string.Equals(route.Market, "microsoft", StringComparison.Ordinal))
                {
                    await RunMicrosoftPurchaseAsync(route);
                    return;
                }
                var url = _license?.PurchaseUrl;
                if (string.IsNullOrWhiteSpace(url))
                {
                    url = _client.BuildPurchaseUrl();
                }
                // A session token already present in the URL is reused, and a buy session is
                // requested only when none is there. A missing account or a failed session leaves
                // the token blank and aborts with a toast.
                var sessionToken = QueryParam(url, "sessionToken");
                if (string.IsNullOrWhiteSpace(sessionToken))
                {
                    var auth = _client.Account;
                    var session = auth != null ? await auth.CreateBuySessionAsync() : null;
                    if (session != null && session.IsSuccessStatusCode && session.JsonBody != null)
                    {
                        sessionToken = (string)session.JsonBody["sessionToken"];
                    }
                }
                if (string.IsNullOrWhiteSpace(sessionToken))
                {
                    SdkUi.Toast(this, AuthUiText.T("purchase.session_failed"), "error");
                    return;
                }
                // The tracker starts before the final URL is built, because its flow id and
                // attempt number go into the query.
                var tracker = _client.BeginPurchaseFlow("account_center");
                tracker.WithRoute(route).WithSurface("browser").StartAttempt();
                url = WithPurchasePlatform(url, sessionToken, tracker.FlowId, tracker.Attempt);
                tracker.Track("purchase_entry", new JObject
                {
                    ["source"] = "account_center",
                    ["market"] = _client.Config.Market,
                    ["routeMarket"] = route.Market ?? string.Empty,
                });
                tracker.Track("purchase_checkout_opened", new JObject
                {
                    ["surface"] = "browser",
                    ["hasSessionToken"] = true,
                    ["market"] = _client.Config.Market,
                });
                // With UseShellExecute set to true, the shell opens the URL in the default handler
                // instead of treating it as an executable path.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception exception)
            {
                var tracker = _client.CurrentPurchaseTracker();
                tracker?.Track("purchase_result", new JObject
                {
                    ["result"] = "failed",
                    ["stage"] = "checkout",
                    ["errorCode"] = "PURCHASE_OPEN_FAILED",
                    ["surface"] = "browser",
                    ["market"] = _client.Config.Market,
                });
                SdkUi.Toast(this, exception.Message, "error");
            }
            finally
            {
                _openingPurchase = false;
            }
        }

        /// <summary>
        /// Runs the store checkout with this form as owner, the source tag account_center and the
        /// route passed in. The checkout can open the contact form, and a successful outcome
        /// reloads the page.
        /// </summary>
        private async Task RunMicrosoftPurchaseAsync(PurchaseRoute route = null)
        {
            var auth = _client.Account;
            if (auth == null)
            {
                SdkUi.Toast(this, AuthUiText.T("err.unauthorized"), "error");
                return;
            }
            var checkout = new MicrosoftCheckout(_client, auth, this, "account_center")
            {
                ContactDeveloper = OpenContactDeveloper,
                Route = route,
            };
            var outcome = await checkout.RunAsync();
            // 购买成功后回刷授权状态。
            if (outcome != null && outcome.Ok)
            {
                await ReloadAsync();
            }
        }

        // 从链接的查询串中读取指定参数。
        private static string QueryParam(string url, string key)
        {
            // Returns an empty string, not null, when the URL is blank, has no query or lacks the
            // key. The fragment is cut off first, the key match ignores case, and the first match
            // wins. '+' becomes a space before percent-decoding, so "?SessionToken=a%2Bb+c" read
            // for sessionToken gives "a+b c".
            if (string.IsNullOrWhiteSpace(url))
            {
                return string.Empty;
            }
            var queryIndex = url.IndexOf('?');
            if (queryIndex < 0)
            {
                return string.Empty;
            }
            var rest = url.Substring(queryIndex + 1);
            var fragmentIndex = rest.IndexOf('#');
            if (fragmentIndex >= 0)
            {
                rest = rest.Substring(0, fragmentIndex);
            }
            foreach (var pair in rest.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Splitting with a limit of 2 keeps any later '=' inside the value, and pairs with
                // no '=' are skipped.
                var kv = pair.Split(new[] { '=' }, 2);
                if (kv.Length == 2 && string.Equals(kv[0], key, StringComparison.OrdinalIgnoreCase))
                {
                    return Uri.UnescapeDataString(kv[1].Replace("+", " "));
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Rewrites the checkout query while keeping the path and the fragment. Existing clientOs,
        /// lang, sessionToken, purchaseFlowId and purchaseAttempt parameters are dropped and added
        /// again from current values. couponCode and appName are replaced only when a new value
        /// exists. New parameters go at the end, so "/buy?lang=en&amp;a=1#top" keeps a=1 first and
        /// #top last.
        /// </summary>
        private string WithPurchasePlatform(
            string url,
            string sessionToken = null,
            string purchaseFlowId = null,
            int purchaseAttempt = 0)
        {
            // A blank URL is returned unchanged instead of being turned into a bare query.
            if (string.IsNullOrWhiteSpace(url))
            {
                return url;
            }

            // The fragment is split off first, so a '?' inside it is not taken as the start of the
            // query.
            var hashIndex = url.IndexOf('#');
            var hash = hashIndex >= 0 ? url.Substring(hashIndex) : string.Empty;
            var baseUrl = hashIndex >= 0 ? url.Substring(0, hashIndex) : url;
            var queryIndex = baseUrl.IndexOf('?');
            var path = queryIndex >= 0 ? baseUrl.Substring(0, queryIndex) : baseUrl;
            var query = queryIndex >= 0 ? baseUrl.Substring(queryIndex + 1) : string.Empty;

            var coupon = (PurchaseCouponCode ?? string.Empty).Trim().ToUpperInvariant();
            var appName = ElsaZaClient.NormalizeAppDisplayName(_client.Config.AppDisplayName);
            var lang = AuthUiText.NormalizeLanguage(AuthUiText.Language);

            var parts = new List<string>();
            foreach (var item in query.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Only the name before '=' is compared, so a parameter without a value is filtered
                // the same way as one with a value.
                var name = item.Split('=')[0];
                if (!string.Equals(name, "clientOs", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(name, "lang", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(name, "sessionToken", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(name, "purchaseFlowId", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(name, "purchaseAttempt", StringComparison.OrdinalIgnoreCase)
                    && !(!string.IsNullOrEmpty(coupon) && string.Equals(name, "couponCode", StringComparison.OrdinalIgnoreCase))
                    && !(!string.IsNullOrEmpty(appName) && string.Equals(name, "appName", StringComparison.OrdinalIgnoreCase)))
                {
                    parts.Add(item);
                }
            }
            parts.Add("clientOs=" + Uri.EscapeDataString(ElsaZaClient.ClientOsName));
            parts.Add("lang=" + Uri.EscapeDataString(ErrorText.ToWebLanguage(lang)));
            if (!string.IsNullOrEmpty(sessionToken))
            {
                parts.Add("sessionToken=" + Uri.EscapeDataString(sessionToken));
            }
            if (!string.IsNullOrEmpty(purchaseFlowId))
            {
                // 携带购买归因标识。
                parts.Add("purchaseFlowId=" + Uri.EscapeDataString(purchaseFlowId));
                // The attempt number is added only together with a flow id, and only when it is
                // above zero.
                if (purchaseAttempt > 0)
                {
                    parts.Add("purchaseAttempt=" + purchaseAttempt);
                }
            }
            if (!string.IsNullOrEmpty(coupon))
            {
                parts.Add("couponCode=" + Uri.EscapeDataString(coupon));
            }
            if (!string.IsNullOrEmpty(appName))
            {
                parts.Add("appName=" + Uri.EscapeDataString(appName));
            }
            return path + "?" + string.Join("&", parts) + hash;
        }

        /// <summary>
        /// After confirmation, the form closes with OK and LoggedOut set even when the server
        /// logout fails. The failure only appears as a warning toast.
        /// </summary>
        private async Task LogoutAsync()
        {
            if (!SdkDialog.Confirm(this, AuthUiText.T("action.logout"), AuthUiText.T("action.logout") + "？", danger: true))
            {
                return;
            }
            var result = await _client.LogoutAsync();
            _loggedOut = true;
            if (!result.Success)
            {
                SdkUi.Toast(this, ApiErrorText.Format(result), "warn");
            }
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Opens the records dialog modally for the kind chosen in the menu: devices, orders,
        /// recharge or deducts.
        /// </summary>
        private void OpenRecords(string kind)
        {
            using (var form = new ElsaZaRecordsForm(_client, kind))
            {
                form.ShowDialog(this);
            }
        }

        /// <summary>
        /// Pre-fills the contact form with PreferredContact. An OK result from the form shows the
        /// sent toast.
        /// </summary>
        private void OpenContactDeveloper()
        {
            using (var form = new ElsaZaContactForm(_client, PreferredContact()))
            {
                if (form.ShowDialog(this) == DialogResult.OK)
                {
                    SdkUi.Toast(this, AuthUiText.T("contact.sent"), "success");
                }
            }
        }

        private async Task OpenProblemReportAsync()
        {
            // The client is asked whether an email is bound, and the negated answer is passed as
            // showEmailHint. The report form opens modally with fixed source tags and no
            // attachments.
            var showEmailHint = !await _client.HasBoundEmailAsync();
            using (var form = new ProblemReportForm(_client, "user_report", "manual_report", string.Empty, null, null, null, showEmailHint))
            {
                form.ShowDialog(this);
            }
        }

        /// <summary>
        /// Uses the raw provider ids, not the masked ones. A blank email id falls through to the
        /// phone, and with neither the result is empty.
        /// </summary>
        private string PreferredContact()
        {
            var email = FindIdentity("email");
            if (!string.IsNullOrWhiteSpace(email?.ProviderUserId))
            {
                return email.ProviderUserId;
            }
            return FindIdentity("phone")?.ProviderUserId ?? string.Empty;
        }

        /// <summary>
        /// Loads the app config first when the legal settings are not yet loaded, ignoring
        /// failures. A blank resolved URL then opens nothing, because OpenWebPage returns early.
        /// </summary>
        private async Task OpenLegalPageAsync(bool privacy)
        {
            if (!_client.IsLegalConfigLoaded)
            {
                try
                {
                    await _client.FetchAppConfigAsync();
                }
                catch
                {
                }
            }
            var url = privacy ? _client.ResolvePrivacyPolicyUrl() : _client.ResolveUserAgreementUrl();
            OpenWebPage(url, AuthUiText.T(privacy ? "action.privacy_policy" : "action.user_agreement"));
        }

        private void OpenWebPage(string url, string title)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return;
            }
            using (var form = new ElsaZaWebForm(url, title))
            {
                form.ShowDialog(this);
            }
        }

        private void OpenNotices()
        {
            using (var form = new ElsaZaNoticesForm(_client, NoticesSubtitleFor(_license)))
            {
                form.ShowDialog(this);
            }
        }

        /// <summary>
        /// False until the app config has supplied auth methods. While false, the binding section
        /// and the anonymous notice are hidden, and device users are treated as device-only.
        /// </summary>
        private bool HasBindableMethods()
        {
            var methods = _client.AuthMethods;
            return methods != null && methods.BindableMethods().Count > 0;
        }

        /// <summary>
        /// A device user counts as device-only only while no bindable method exists. Once binding
        /// becomes possible, they see the password chip, the records menu and logout.
        /// </summary>
        private bool IsDeviceOnly()
        {
            return _me?.UserType == UserTypeDevice && !HasBindableMethods();
        }

        /// <summary>
        /// Returns the first identity whose provider matches, ignoring case. It returns null when
        /// there is no profile, no identity list or no match.
        /// </summary>
        private UserIdentityInfo FindIdentity(string provider)
        {
            if (_me?.Identities == null)
            {
                return null;
            }
            foreach (var identity in _me.Identities)
            {
                if (string.Equals(identity.Provider, provider, StringComparison.OrdinalIgnoreCase))
                {
                    return identity;
                }
            }
            return null;
        }

        /// <summary>
        /// A missing URL disposes and clears the current image. An empty or null download keeps the
        /// previous image, and a decodable download replaces it. The picture is copied into a new
        /// Bitmap while the stream is open, because an image from Image.FromStream needs its stream
        /// kept alive, and the copy does not.
        /// </summary>
        private async Task LoadAvatarAsync()
        {
            var avatarUrl = _me?.AvatarUrl;
            if (string.IsNullOrWhiteSpace(avatarUrl))
            {
                _avatarImage?.Dispose();
                _avatarImage = null;
                return;
            }
            var bytes = await _client.DownloadBytesAsync(avatarUrl);
            if (bytes == null || bytes.Length == 0)
            {
                return;
            }
            try
            {
                using (var stream = new MemoryStream(bytes))
                using (var source = Image.FromStream(stream))
                {
                    _avatarImage?.Dispose();
                    _avatarImage = new Bitmap(source);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Neither the reused avatar menu nor the cached image is in the form's Controls
        /// collection, so both are freed here explicitly.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _avatarMenu?.Dispose();
                _avatarImage?.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// A read-only view of a license-verify response, built only through From, FromJson or
        /// LoadCache. It reads two response shapes: one where a membership object holds the fields,
        /// and a flat one where plan, expiry and billing mode sit at the top level.
        /// </summary>
        public sealed class LicenseSnapshot
        {
            public bool Valid { get; private set; }
            public bool MembershipValid { get; private set; }
            public bool HasMembership { get; private set; }
            public bool FreeUse { get; private set; }
            public string Plan { get; private set; }
            public string BillingMode { get; private set; }
            public int? BalanceCents { get; private set; }
            public int? CreditsBalance { get; private set; }
            public int? CreditsAvailable { get; private set; }
            public int? RemainingDays { get; private set; }
            public string ExpireAt { get; private set; }
            public string ActivatedAt { get; private set; }
            public string PurchaseUrl { get; private set; }
            public string ErrorText { get; private set; }
            public bool FromCache { get; private set; }
            /// <summary>
            /// The comparison ignores case, so the "balance" value that FromJson sets for
            /// wallet-only responses counts as balance mode.
            /// </summary>
            public bool IsBalanceMode => string.Equals(BillingMode, "BALANCE", StringComparison.OrdinalIgnoreCase);
            public bool IsPermanent => MembershipValid && string.IsNullOrEmpty(ExpireAt);
            public bool IsCreditsMode => CreditsBalance != null;

            /// <summary>
            /// A null result gives null. A failed result gives a snapshot with only ErrorText set,
            /// so every flag is false and the card shows the error under the membership view.
            /// </summary>
            internal static LicenseSnapshot From(ApiResult result)
            {
                if (result == null)
                {
                    return null;
                }
                if (!result.Success)
                {
                    return new LicenseSnapshot { ErrorText = ApiErrorText.Format(result) };
                }
                return FromJson(result.Response?.JsonBody, false);
            }

            internal static LicenseSnapshot FromJson(JObject json, bool fromCache)
            {
                if (json == null)
                {
                    return null;
                }
                var membership = json["membership"];
                var wallet = json["wallet"];
                // True only when membership is a JSON object. A null or non-object membership
                // switches every field to the flat shape.
                var membershipLegacy = membership != null && membership.Type == JTokenType.Object;
                var membershipValid = membershipLegacy && membership.Value<bool?>("valid") == true;
                // A membership counts as present when it has an activation or expiry time, is
                // valid, or is flagged permanent. An empty membership object therefore means no
                // membership.
                var membershipPresent = membershipLegacy && (!string.IsNullOrWhiteSpace(membership.Value<string>("activated_at"))
                    || !string.IsNullOrWhiteSpace(membership.Value<string>("expire_at")) || membershipValid || membership.Value<bool?>("permanent") == true);
                var walletPresent = wallet != null && wallet.Type == JTokenType.Object;
                var creditsJson = json["credits"];
                var creditsPresent = creditsJson != null && creditsJson.Type == JTokenType.Object;
                var capabilities = json["capabilities"];
                var capabilitiesPresent = capabilities != null && capabilities.Type == JTokenType.Object;
                // Billing mode is "balance" for a wallet with neither a membership object nor
                // credits, "package" for a membership object, and the server's billing_mode
                // otherwise. Balance cents come from the wallet object when there is one, and from
                // the top level otherwise. For example, {"wallet":{"balance_cents":500}} gives
                // balance mode, BalanceCents 500 and no membership.
                var snapshot = new LicenseSnapshot
                {
                    Valid = json.Value<bool?>("valid") == true,
                    MembershipValid = membershipValid,
                    HasMembership = membershipPresent,
                    FreeUse = capabilitiesPresent && capabilities.Value<bool?>("free") == true,
                    Plan = membershipLegacy ? membership.Value<string>("resource_key") : json.Value<string>("plan"),
                    BillingMode = walletPresent && !membershipLegacy && !creditsPresent ? "balance" : (membershipLegacy ? "package" : json.Value<string>("billing_mode")),
                    BalanceCents = (walletPresent ? wallet : json).Value<int?>("balance_cents"),
                    CreditsBalance = creditsPresent ? creditsJson.Value<int?>("balance") : null,
                    CreditsAvailable = creditsPresent ? creditsJson.Value<int?>("available") : null,
                    RemainingDays = (membershipLegacy ? membership : json).Value<int?>("remaining_days"),
                    ExpireAt = (membershipLegacy ? membership : json).Value<string>("expire_at"),
                    ActivatedAt = (membershipLegacy ? membership : json).Value<string>("activated_at"),
                    PurchaseUrl = json.Value<string>("purchase_url"),
                    FromCache = fromCache,
                };
                return snapshot;
            }

            /// <summary>
            /// Writes the raw response body, compact and as UTF-8 without a byte-order mark, and
            /// creates the folder when needed. A blank user id or a null body writes nothing, and
            /// IO failures are ignored, so caching cannot break a reload.
            /// </summary>
            internal static void SaveCache(string appId, string userId, JObject json)
            {
                if (json == null || string.IsNullOrWhiteSpace(userId))
                {
                    return;
                }
                try
                {
                    var path = CachePath(appId, userId);
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.WriteAllText(path, json.ToString(Formatting.None), new UTF8Encoding(false));
                }
                catch
                {
                }
            }

            /// <summary>
            /// Parses the cached body through FromJson with FromCache set. A missing file, an
            /// unreadable file or bad JSON all give null, which leaves the failed live snapshot in
            /// place.
            /// </summary>
            internal static LicenseSnapshot LoadCache(string appId, string userId)
            {
                if (string.IsNullOrWhiteSpace(userId))
                {
                    return null;
                }
                try
                {
                    var path = CachePath(appId, userId);
                    if (!File.Exists(path))
                    {
                        return null;
                    }
                    return FromJson(JObject.Parse(File.ReadAllText(path, Encoding.UTF8)), true);
                }
                catch
                {
                    return null;
                }
            }

            /// <summary>
            /// Files live under AppData, then ElsaZa-Core, then the app id or "unknown". The user
            /// id goes into the name only as a lowercase 64-hex SHA-256, so it never appears in the
            /// path.
            /// </summary>
            private static string CachePath(string appId, string userId)
            {
                var root = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                var safeAppId = string.IsNullOrWhiteSpace(appId) ? "unknown" : appId.Trim();
                string hash;
                using (var sha = SHA256.Create())
                {
                    // BitConverter produces dash-separated upper-case hex, so the dashes are
                    // removed and the text is lower-cased to get the 64-character form.
                    hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(userId ?? string.Empty))).Replace("-", string.Empty).ToLowerInvariant();
                }
                return Path.Combine(root, "ElsaZa-Core", safeAppId, "license-cache-" + hash + ".json");
            }
        }

        /// <summary>
        /// Wallet figures from the wallet call. Missing numbers become 0, and a failed call or a
        /// missing body gives null, which the page treats as having no wallet.
        /// </summary>
        public sealed class WalletSnapshot
        {
            public int BalanceCents { get; private set; }
            public int RefundableCents { get; private set; }
            public bool HasPendingRefund { get; private set; }
            public int Total { get; private set; }

            internal static WalletSnapshot From(ApiResult result)
            {
                if (result == null || !result.Success)
                {
                    return null;
                }
                var json = result.Response?.JsonBody;
                if (json == null)
                {
                    return null;
                }
                var snapshot = new WalletSnapshot
                {
                    BalanceCents = json.Value<int?>("balanceCents") ?? 0,
                    RefundableCents = json.Value<int?>("refundableCents") ?? 0,
                    Total = json.Value<int?>("total") ?? 0,
                };
                // A refund request whose status is PENDING or APPROVED, in any case, marks a
                // refund as pending, and the scan stops at the first such request. A missing or
                // non-array refundRequests leaves the flag false.
                var refunds = json["refundRequests"] as JArray;
                if (refunds != null)
                {
                    foreach (var refund in refunds)
                    {
                        var status = refund?.Value<string>("status");
                        if (string.Equals(status, "PENDING", StringComparison.OrdinalIgnoreCase) || string.Equals(status, "APPROVED", StringComparison.OrdinalIgnoreCase))
                        {
                            snapshot.HasPendingRefund = true;
                            break;
                        }
                    }
                }
                return snapshot;
            }
        }
    }
}
