/*
 * Provides three WinForms pieces. A records form loads one of four lists (all orders, orders
 * filtered to recharges, wallet consume transactions, or login devices) and rebuilds its card
 * stack from that state. A static helper may offer a trial to a logged-in non-member and claim it.
 * A WebView2 form loads one URL behind a status bar with a timeout and a retry button. In the
 * records form, LoadCoreAsync writes `_loading`, `_error` and the lists, and RenderPage only reads
 * them, so each state change is followed by a RenderPage call. The web form starts navigating from
 * OnShown, and a navigation-complete event or the timer decides between hiding the status bar and
 * showing the failure text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace BelriLia.Sdk.Ui
{
    /// <summary>订单 / 流水记录表单。type: orders=我的订单, recharge=充值记录, deducts=充值卡扣点流水, devices=登录设备。</summary>
    public class ElsaZaRecordsForm : SdkBaseForm
    {
        #region 允许调用的方法

        /// <summary>行数量。</summary>
        public int RowCount
        {
            // Both "orders" and "recharge" count `_orders`, because the recharge view stores its
            // filtered rows in that same list. NormalizeKind keeps Kind to the four known values,
            // so the default branch covers only those two.
            get { switch (this.Kind) { case "devices": return this._devices.Count; case "deducts": return this._deducts.Count; default: return this._orders.Count; } }
        }

        /// <summary>最近一次加载错误说明。</summary>
        public string LoadError { get { return this._error; } }

        #endregion

        #region 前置

        private readonly ElsaZaClient _client;
        private readonly SdkStack _stack;
        private string _error;
        /// <summary>
        /// Holds the most recent load so that overlapping callers can await one request instead of
        /// starting several. Those callers are the refresh button, the constructor, and rename or
        /// remove.
        /// </summary>
        private Task<bool> _loadTask;
        /// <summary>
        /// Each list is replaced as a whole on a successful load. A failed load leaves the old
        /// contents in place, but RenderPage checks `_error` before it reads any list.
        /// </summary>
        private List<UserDeviceInfo> _devices = new List<UserDeviceInfo>();
        private List<OrderRow> _orders = new List<OrderRow>();
        private List<DeductRow> _deducts = new List<DeductRow>();
        /// <summary>
        /// Starts as true so that the RenderPage call in the constructor draws the loading card
        /// before any request has run.
        /// </summary>
        private bool _loading = true;

        #endregion

        #region 初始化

        /// <summary>构造。kind 取值 orders / recharge / deducts / devices。</summary>
        public ElsaZaRecordsForm(ElsaZaClient client, string kind)
        {
            this._client = client ?? throw new ArgumentNullException("client");
            // Kind must be set before the next line, because TitleText switches on it.
            this.Kind = NormalizeKind(kind);
            SdkUi.ApplyFormStyle(this, this.TitleText, 560, 560);
            // ScrollHost hands out `_stack`, which RenderPage and RelayoutContent both use. It
            // therefore has to be assigned before the first RenderPage call.
            Panel host = SdkUi.ScrollHost(out this._stack);
            this.Controls.Add(host);
            this.RenderPage();
            // A constructor cannot await, so the first load is handed to RunWhenReady as an async
            // delegate.
            this.RunWhenReady(async delegate { await this.LoadAsync(); });
        }

        public string Kind { get; private set; }

        public string TitleText
        {
            get
            {
                switch (this.Kind)
                {
                    case "devices": return AuthUiText.T("action.login_devices");
                    case "recharge": return AuthUiText.T("action.recharge_records");
                    case "deducts": return AuthUiText.T("action.deduct_records");
                    default: return AuthUiText.T("action.my_orders");
                }
            }
        }

        #endregion

        #region 方法

        protected override void RelayoutContent() { ElsaZaFormLayout.Relayout(this, this._stack); }

        /// <summary>
        /// Rebuilds the controls from the stored lists and flags without issuing a new request.
        /// </summary>
        protected override void RebuildForDpi() { this.RenderPage(); }

        private static string NormalizeKind(string kind)
        {
            // For example, " Devices " becomes "devices", null becomes "" and then "orders", and
            // "refund" also falls back to "orders".
            string key = (kind ?? string.Empty).Trim().ToLowerInvariant();
            return key == "devices" || key == "orders" || key == "recharge" || key == "deducts" ? key : "orders";
        }

        /// <summary>加载当前类型。多次调用共用同一次请求。</summary>
        public Task<bool> LoadAsync()
        {
            // A load still in flight is shared: two Refresh clicks during one request both await
            // the same Task<bool>. A completed task, whether it succeeded or failed, is replaced,
            // so the next call sends a fresh request.
            if (this._loadTask != null && !this._loadTask.IsCompleted) return this._loadTask;
            this._loadTask = this.LoadCoreAsync();
            return this._loadTask;
        }

        private async Task<bool> LoadCoreAsync()
        {
            AuthClient account = this._client.Account;
            // With no account, the form leaves the loading state and shows the error card without
            // sending any request. The method returns false outside the try block.
            if (account == null) { this._loading = false; this._error = AuthUiText.T("err.sdk_not_initialized"); this.RenderPage(); return false; }
            // Clears the previous error and draws the loading card before the first await, so the
            // user sees progress at once.
            this._loading = true; this._error = null; this.RenderPage();
            try
            {
                if (this.Kind == "devices")
                {
                    UserMeInfo me = await account.GetMeInfoAsync();
                    // The form may have closed during the await. In that case the method returns
                    // before it touches the lists, and the finally block skips rendering for a
                    // form that is no longer alive.
                    if (!this.IsAlive) return false;
                    // A null result is reported as a network error. A null device list becomes an
                    // empty list, so the empty-state card appears instead of an error.
                    if (me == null) { this._error = AuthUiText.T("err.network_error"); }
                    else { this._devices = me.Devices ?? new List<UserDeviceInfo>(); }
                    return this._error == null;
                }
                if (this.Kind == "deducts")
                {
                    // Requests page 1 with up to 50 entries filtered to "CONSUME", so only that
                    // first page is ever shown.
                    ApiResult wallet = await this._client.ExecuteAsync(() => account.MyWalletAsync(1, 50, "CONSUME"));
                    if (!this.IsAlive) return false;
                    // The early return still runs the finally block, which clears `_loading` and
                    // renders the error card.
                    if (!wallet.Success) { this._error = ApiErrorText.Format(wallet); return false; }
                    this._deducts = DeductRow.ParseAll(wallet.Response?.JsonBody);
                    return true;
                }
                // The orders and recharge kinds share this request. The recharge filter runs on
                // the client, so if 3 of the first 50 orders have kind RECHARGE, the recharge view
                // shows 3 rows.
                ApiResult result = await this._client.ExecuteAsync(() => account.MyOrdersAsync(1, 50));
                if (!this.IsAlive) return false;
                if (!result.Success) { this._error = ApiErrorText.Format(result); return false; }
                List<OrderRow> allOrders = OrderRow.ParseAll(result.Response?.JsonBody);
                this._orders = this.Kind == "recharge"
                    ? allOrders.FindAll(delegate(OrderRow row) { return string.Equals(row.ItemKind, "RECHARGE", StringComparison.OrdinalIgnoreCase); })
                    : allOrders;
            }
            catch (Exception ex) { if (!this.IsAlive) return false; this._error = ex.Message; }
            finally { this._loading = false; if (this.IsAlive) this.RenderPage(); }
            // Reached after the orders branch or after the catch block. An exception message
            // stored in `_error` makes this return false.
            return this._error == null;
        }

        /// <summary>按当前类型与加载状态渲染本表单全部界面。</summary>
        public void RenderPage()
        {
            // RenderPage is called after awaits and from DPI changes, so a form that is already
            // being torn down must not rebuild its controls.
            if (this.IsDisposed || this.Disposing) return;
            this.Text = this.TitleText;
            SdkUi.ApplyFormStyle(this, this.TitleText, 560, 560);
            // Every render clears all rows and builds the page again from the current state,
            // including new button handlers.
            this._stack.ClearRows();
            SdkCard head; SdkStack headStack;
            head = SdkUi.Card(out headStack);
            head.Margin = new Padding(0, 0, 0, SdkTheme.SpaceCardGap);
            this._stack.Row(head);
            headStack.Row(SdkUi.SectionTitle(this.TitleText, this.SubtitleText));
            // The refresh button goes through LoadAsync, so clicking it during a load joins the
            // request already running.
            headStack.Row(SdkUi.HRow(
                SdkTheme.Px(36),
                new SdkButton(AuthUiText.T("common.refresh"), SdkButtonKind.Secondary, async delegate { await this.LoadAsync(); }) { Width = SdkTheme.Px(90), Height = SdkTheme.Px(30), AutoFitWidth = true },
                new SdkButton(AuthUiText.T("common.close"), SdkButtonKind.Ghost, delegate { this.Close(); }) { Width = SdkTheme.Px(80), Height = SdkTheme.Px(30) }));
            // The checks run in a fixed order: loading, then error, then empty, then data rows.
            // Each early branch recalculates the stack height before it returns.
            if (this._loading)
            {
                SdkCard loadingCard; SdkStack loadingStack;
                loadingCard = SdkUi.Card(out loadingStack);
                this._stack.Row(loadingCard);
                loadingStack.Row(SdkUi.Text(AuthUiText.T("common.loading"), "secondary", SdkTheme.White));
                this._stack.RecalculateHeight();
                return;
            }
            // An error takes priority over any rows left in the lists from an earlier successful
            // load.
            if (!String.IsNullOrWhiteSpace(this._error))
            {
                SdkCard errorCard; SdkStack errorStack;
                errorCard = SdkUi.Card(out errorStack);
                this._stack.Row(errorCard);
                errorStack.Row(SdkUi.Text(this._error, "danger", SdkTheme.White));
                this._stack.RecalculateHeight();
                return;
            }
            if (this.RowCount == 0)
            {
                SdkCard emptyCard; SdkStack emptyStack;
                emptyCard = SdkUi.Card(out emptyStack);
                this._stack.Row(emptyCard);
                emptyStack.Row(SdkUi.Text(this.EmptyText, "secondary", SdkTheme.White));
                this._stack.RecalculateHeight();
                return;
            }
            // "recharge" falls through to the default branch and renders the already filtered
            // `_orders`.
            switch (this.Kind)
            {
                case "devices":
                    foreach (UserDeviceInfo device in _devices) { this._stack.Row(this.BuildDeviceRow(device)); }
                    break;
                case "deducts":
                    foreach (DeductRow item in _deducts) { this._stack.Row(this.BuildDeductRow(item)); }
                    break;
                default:
                    foreach (OrderRow order in this._orders) { this._stack.Row(this.BuildOrderRow(order)); }
                    break;
            }
            this._stack.RecalculateHeight();
        }

        private string SubtitleText
        {
            get
            {
                switch (this.Kind)
                {
                    case "devices": return AuthUiText.T("devices.subtitle");
                    case "recharge": return AuthUiText.T("orders.recharge_subtitle");
                    case "deducts": return AuthUiText.T("deducts.subtitle");
                    default: return AuthUiText.T("orders.subtitle");
                }
            }
        }

        private string EmptyText
        {
            get
            {
                switch (this.Kind)
                {
                    case "devices": return AuthUiText.T("devices.empty");
                    case "deducts": return AuthUiText.T("deducts.empty");
                    default: return AuthUiText.T("orders.empty");
                }
            }
        }

        private Control BuildDeviceRow(UserDeviceInfo device)
        {
            SdkCard card; SdkStack stack;
            card = SdkUi.Card(out stack);
            // A blank device name is replaced by a localized placeholder.
            string title = String.IsNullOrWhiteSpace(device.DeviceName) ? AuthUiText.T("device.unknown_name") : device.DeviceName;
            // The "current" chip is passed only for the current device; otherwise the third
            // argument is null.
            stack.Row(SdkUi.HRow(SdkTheme.Px(30), SdkUi.Text(title, "title"), device.IsCurrent ? SdkUi.Chip(AuthUiText.T("device.current"), "brand") : null));
            // The current device gets no rename or delete buttons, so those actions only ever
            // target other devices.
            if (!device.IsCurrent)
            {
                // The handlers capture this row's device object. A reload replaces that object,
                // because the rows are rebuilt from the new list.
                stack.Row(SdkUi.HRow(
                    SdkTheme.Px(34),
                    new SdkButton(AuthUiText.T("action.rename_device"), SdkButtonKind.Ghost, async delegate { await this.RenameDeviceAsync(device); }) { AutoFitWidth = true, Height = SdkTheme.Px(28) },
                    new SdkButton(AuthUiText.T("action.delete_device"), SdkButtonKind.Ghost, async delegate { await this.RemoveDeviceAsync(device); }) { AutoFitWidth = true, Height = SdkTheme.Px(28) }));
            }
            stack.Row(SdkUi.Text(AuthUiText.T("device.tail", AuthUiText.DeviceTail(device.DeviceId)), "secondary", SdkTheme.White));
            stack.Row(SdkUi.Text(AuthUiText.T("device.created_at", AuthUiText.FormatDateTime(device.CreatedAt)), "hint", SdkTheme.White));
            stack.Row(SdkUi.Text(AuthUiText.T("device.last_active", AuthUiText.FormatDateTime(device.LastActiveAt)), "hint", SdkTheme.White));
            return card;
        }

        private Control BuildOrderRow(OrderRow order)
        {
            SdkCard card; SdkStack stack;
            card = SdkUi.Card(out stack);
            // The ItemKind comparison ignores case and matches the filter in LoadCoreAsync, so
            // recharge rows always get the fixed recharge title.
            bool isRecharge = String.Equals(order.ItemKind, "RECHARGE", StringComparison.OrdinalIgnoreCase);
            string title = isRecharge ? AuthUiText.T("order.kind_recharge") : OrderTitle(order);
            // The title row combines the title, a status chip whose label and style both come from
            // Status, and the amount formatted from AmountCents.
            stack.Row(SdkUi.HRow(SdkTheme.Px(30), SdkUi.Text(title, "title"), SdkUi.Chip(AuthUiText.OrderStatusLabel(order.Status), AuthUiText.OrderStatusKind(order.Status)), SdkUi.Text(AuthUiText.CashText(order.AmountCents), "amount")));
            stack.Row(SdkUi.Text(AuthUiText.T("order.no", order.OrderId), "secondary", SdkTheme.White));
            stack.Row(SdkUi.Text(AuthUiText.T("order.created_at", AuthUiText.FormatDateTime(order.CreatedAt)), "hint", SdkTheme.White));
            // The paid time row is added only when PaidAt is not blank.
            if (!String.IsNullOrWhiteSpace(order.PaidAt))
            {
                stack.Row(SdkUi.Text(AuthUiText.T("order.paid_at", AuthUiText.FormatDateTime(order.PaidAt)), "hint", SdkTheme.White));
            }
            return card;
        }

        /// <summary>订单标题：优先套餐名，其次权益类型。</summary>
        private static string OrderTitle(OrderRow order)
        {
            string product = order.ProductKey;
            if (!String.IsNullOrWhiteSpace(product))
            {
                string label = AuthUiText.PlanLabel(product);
                // A PlanLabel result equal to the raw key counts as no known label. For example,
                // if plan "pro" maps to "Pro", the method returns "Pro". If it comes back as
                // "pro", the method tries GrantKind, then falls back to "pro"; with no plan and no
                // grant kind it returns "-".
                if (!String.Equals(label, product, StringComparison.Ordinal)) return label;
            }
            if (!String.IsNullOrWhiteSpace(order.GrantKind)) return AuthUiText.GrantKindLabel(order.GrantKind);
            return String.IsNullOrWhiteSpace(product) ? "-" : product;
        }

        private Control BuildDeductRow(DeductRow item)
        {
            SdkCard card; SdkStack stack;
            card = SdkUi.Card(out stack);
            string title = String.IsNullOrWhiteSpace(item.Description) ? AuthUiText.T("deduct.default_title") : item.Description;
            // The amount is shown as its magnitude whatever its sign: -500 and 500 both pass 500
            // to AmountText.
            stack.Row(SdkUi.HRow(SdkTheme.Px(30), SdkUi.Text(title, "title"), SdkUi.Text(AuthUiText.T("deduct.amount", AuthUiText.AmountText(Math.Abs(item.AmountCents))), "amount")));
            stack.Row(SdkUi.Text(AuthUiText.T("deduct.time", AuthUiText.FormatDateTime(item.CreatedAt)), "secondary", SdkTheme.White));
            // A missing RefId is shown as "-".
            stack.Row(SdkUi.Text(AuthUiText.T("deduct.item", item.RefId ?? "-"), "hint", SdkTheme.White));
            // The balance line appears only when the response included balanceAfterCents.
            if (item.BalanceAfterCents.HasValue)
            {
                stack.Row(SdkUi.Text(AuthUiText.T("deduct.balance_after", AuthUiText.AmountText(item.BalanceAfterCents.Value)), "hint", SdkTheme.White));
            }
            return card;
        }

        private async Task RenameDeviceAsync(UserDeviceInfo device)
        {
            AuthClient account = this._client.Account;
            // With no account the action does nothing and shows no message.
            if (account == null) return;
            string newName = SdkDialog.Input(this, AuthUiText.T("device.rename_title"), AuthUiText.T("hint.device_name"), device.DeviceName, false, AuthUiText.T("hint.device_name"));
            // A null result from the input dialog ends the action without a request or a toast.
            if (newName == null) return;
            // The name is validated before any request, and only the trimmed name is sent.
            if (!AuthInputValidator.IsDeviceName(newName)) { SdkUi.Toast(this, AuthUiText.T("err.device_name_required"), "warn"); return; }
            ApiResult result = await this._client.ExecuteAsync(() => account.RenameDeviceAsync(device.DeviceId, newName.Trim()));
            // After a successful rename, the list is reloaded through LoadAsync so the new name
            // appears. On failure the list stays as it is and an error toast is shown.
            if (result.Success) { SdkUi.Toast(this, AuthUiText.T("device.rename_ok"), "success"); await this.LoadAsync(); return; }
            SdkUi.Toast(this, ApiErrorText.Format(result), "error");
        }

        private async Task RemoveDeviceAsync(UserDeviceInfo device)
        {
            AuthClient account = this._client.Account;
            if (account == null) return;
            // The request is sent only when the confirmation dialog returns true.
            if (!SdkDialog.Confirm(this, AuthUiText.T("device.delete_title"), AuthUiText.T("device.delete_confirm"), true, null, null)) return;
            ApiResult result = await this._client.ExecuteAsync(() => account.RemoveDeviceAsync(device.DeviceId, null));
            if (result.Success) { SdkUi.Toast(this, AuthUiText.T("device.delete_ok"), "success"); await this.LoadAsync(); return; }
            SdkUi.Toast(this, ApiErrorText.Format(result), "error");
        }

        #endregion

        #region 子类

        /// <summary>
        /// The properties have private setters, so rows are filled only by ParseAll and do not
        /// change after that.
        /// </summary>
        internal sealed class OrderRow
        {
            internal string OrderId { get; private set; }
            internal string ItemKind { get; private set; }
            internal string ProductKey { get; private set; }
            internal string GrantKind { get; private set; }
            internal int AmountCents { get; private set; }
            internal string Status { get; private set; }
            internal string CreatedAt { get; private set; }
            internal string PaidAt { get; private set; }

            internal static List<OrderRow> ParseAll(Newtonsoft.Json.Linq.JObject json)
            {
                List<OrderRow> list = new List<OrderRow>();
                // A null body, or a missing or non-array "items" value, yields an empty list,
                // which the form then shows as the empty state.
                Newtonsoft.Json.Linq.JArray items = json?["items"] as Newtonsoft.Json.Linq.JArray;
                if (items == null) return list;
                foreach (Newtonsoft.Json.Linq.JToken token in items)
                {
                    // Null entries are skipped instead of producing rows.
                    if (token == null) continue;
                    // JSON "kind" maps to ItemKind and "plan" to ProductKey. A missing amountCents
                    // becomes 0, and missing strings stay null.
                    list.Add(new OrderRow
                    {
                        OrderId = token.Value<string>("orderId"),
                        ItemKind = token.Value<string>("kind"),
                        ProductKey = token.Value<string>("plan"),
                        GrantKind = token.Value<string>("grantKind"),
                        AmountCents = token.Value<int?>("amountCents") ?? 0,
                        Status = token.Value<string>("status"),
                        CreatedAt = token.Value<string>("createdAt"),
                        PaidAt = token.Value<string>("paidAt")
                    });
                }
                return list;
            }
        }

        internal sealed class DeductRow
        {
            internal string RefId { get; private set; }
            internal string Description { get; private set; }
            internal int AmountCents { get; private set; }
            internal int? BalanceAfterCents { get; private set; }
            internal string CreatedAt { get; private set; }

            internal static List<DeductRow> ParseAll(Newtonsoft.Json.Linq.JObject json)
            {
                List<DeductRow> list = new List<DeductRow>();
                // Reads the "transactions" array, with the same empty-list result as OrderRow when
                // the body or the array is absent.
                Newtonsoft.Json.Linq.JArray items = json?["transactions"] as Newtonsoft.Json.Linq.JArray;
                if (items == null) return list;
                foreach (Newtonsoft.Json.Linq.JToken token in items)
                {
                    if (token == null) continue;
                    list.Add(new DeductRow
                    {
                        RefId = token.Value<string>("refId"),
                        Description = token.Value<string>("description"),
                        AmountCents = token.Value<int?>("amountCents") ?? 0,
                        BalanceAfterCents = token.Value<int?>("balanceAfterCents"),
                        CreatedAt = token.Value<string>("createdAt")
                    });
                }
                return list;
            }
        }

        #endregion
    }

    /// <summary>试用/赠送选择提示。静默失败，不影响主流程。</summary>
    internal static class ElsaZaTrialPrompt
    {
        /// <summary>有赠送可领取且非会员时询问领取。ignoreAsked=true 时无视已询问标记（入口主动呼出）。</summary>
        internal static async void ShowIfAvailable(ElsaZaClient client, IWin32Window owner, bool ignoreAsked = false)
        {
            // The method is async void, so the caller cannot observe its exceptions. The whole
            // body is therefore wrapped and every failure is swallowed below.
            try
            {
                if (client == null || owner == null) return;
                AuthClient account = client.Account;
                if (account == null || !account.IsLoggedIn) return;
                string userId = account.UserId;
                string appId = client.Config.AppId;
                if (String.IsNullOrWhiteSpace(userId)) return;
                // The "asked" flag is stored per app id and user id. ignoreAsked skips this check
                // but not the membership or offer checks that follow.
                if (!ignoreAsked && TrialPromptStore.WasAsked(appId, userId)) return;
                // A failed membership check counts as "not a member", so the prompt can still
                // appear.
                if (await IsMemberAsync(client, account).ConfigureAwait(false)) return;
                // With no offer available, the method returns without showing a dialog or marking
                // the user as asked.
                TrialOffer offer = TrialStatus.FromResponse(await client.GetTrialStatusAsync().ConfigureAwait(false)).LaunchOffer(false);
                if (offer == null) return;
                // Chooses between the days message and the points message according to the offer
                // type.
                string description = offer.IsDays ? AuthUiText.T("trial.prompt_message", offer.Days) : AuthUiText.T("trial.points_message", offer.Points);
                bool confirmed = SdkDialog.Confirm(
                    owner,
                    AuthUiText.T("trial.prompt_title"),
                    description,
                    false,
                    AuthUiText.T("trial.start"),
                    AuthUiText.T("trial.later"));
                // Declining marks the user as asked, so automatic checks stop prompting until
                // ignoreAsked is passed.
                if (!confirmed)
                {
                    TrialPromptStore.MarkAsked(appId, userId);
                    return;
                }
                ApiResponse result = await client.ClaimTrialAsync(offer.LookupKey).ConfigureAwait(false);
                if (result == null || !result.IsSuccessStatusCode)
                {
                    // 异常时保留下一次机会。
                    string failMessage = ErrorText.ServerErrorText(result?.JsonBody?["error"]?.ToString()) ?? result?.JsonBody?["message"]?.ToString();
                    SdkDialog.Show(owner, AuthUiText.T("trial.prompt_title"), String.IsNullOrWhiteSpace(failMessage) ? AuthUiText.T("trial.failed") : failMessage, "error");
                    return;
                }
                // The user is marked as asked only after a successful claim, not when the claim
                // fails.
                TrialPromptStore.MarkAsked(appId, userId);
                // When expireAt is absent, a generic started message replaces the dated one.
                string expireAt = result.JsonBody?["expireAt"]?.ToString();
                SdkDialog.Show(owner, AuthUiText.T("trial.prompt_title"), String.IsNullOrWhiteSpace(expireAt) ? AuthUiText.T("trial.started_generic") : AuthUiText.T("trial.started", AuthUiText.FormatDateTime(expireAt)), "success");
                // Verifies the license again so that the new trial takes effect. A failure here is
                // ignored because the claim has already succeeded.
                try { await client.VerifyLicenseWithUserAsync(account).ConfigureAwait(false); } catch (Exception) { }
            }
            catch (Exception)
            {
                // 试用是可选功能，任何接口或界面异常都不能阻断主流程；下一次检查仍会重试。
            }
        }

        private static async Task<bool> IsMemberAsync(ElsaZaClient client, AuthClient account)
        {
            try
            {
                ApiResponse response = await client.VerifyLicenseWithUserAsync(account).ConfigureAwait(false);
                Newtonsoft.Json.Linq.JToken membership = response?.JsonBody?["membership"];
                // The user counts as a member only when a "membership" object exists and its
                // "valid" field is true. A missing or null "valid" counts as false.
                return membership != null && (membership.Value<bool?>("valid") ?? false);
            }
            catch (Exception)
            {
                // 会员态读取失败按非会员处理，可选提示下一次仍会正常出现。
                return false;
            }
        }
    }

    /// <summary>WebView2 支付表单。</summary>
    public sealed class ElsaZaWebForm : SdkBaseForm
    {
        private readonly string _url;
        private readonly WebView2 _browser;
        private readonly Panel _statusPanel;
        private readonly Label _statusLabel;
        private readonly SdkButton _retryButton;
        private readonly System.Windows.Forms.Timer _timeout;
        /// <summary>
        /// Set in Dispose and checked after each await, so that work resuming on a closed form
        /// stops early.
        /// </summary>
        private bool _disposed;

        public ElsaZaWebForm(string url, string title)
        {
            // A null URL becomes empty, and LoadPage then turns it into a failure message instead
            // of a navigation.
            this._url = (url ?? String.Empty).Trim();
            SdkUi.ApplyFormStyle(this, title, 760, 780);
            SdkTheme.RefreshDpiFromSystem();
            // The browser keeps its data under LocalApplicationData\BelriLia\WebView2.
            // CreationProperties must be in place before EnsureCoreWebView2Async creates the core.
            this._browser = new WebView2
            {
                Dock = DockStyle.Fill,
                DefaultBackgroundColor = SdkTheme.White,
                CreationProperties = new CoreWebView2CreationProperties
                {
                    UserDataFolder = System.IO.Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "BelriLia", "WebView2")
                }
            };
            // These events are attached on the WinForms control, so they can be wired before the
            // core exists. NewWindowRequested has to wait for the core.
            this._browser.NavigationStarting += this.OnNavigationStarting;
            this._browser.NavigationCompleted += this.OnNavigationCompleted;

            // Hidden until LoadPage shows it. The panel carries the loading text, the failure text
            // and the Retry button.
            this._statusPanel = new Panel { Dock = DockStyle.Top, Height = SdkTheme.Px(44), BackColor = SdkTheme.PageBg, Visible = false };
            this._statusLabel = new Label { Text = AuthUiText.T("web.loading"), Font = SdkTheme.CaptionFont(), ForeColor = SdkTheme.Muted, BackColor = SdkTheme.PageBg, AutoEllipsis = true, Location = new Point(SdkTheme.SpacePageH, SdkTheme.Px(14)), Width = SdkTheme.Px(560), Height = SdkTheme.Px(20) };
            this._retryButton = new SdkButton(AuthUiText.T("web.retry"), SdkButtonKind.Ghost, delegate { this.LoadPage(); }) { Width = SdkTheme.Px(76), Height = SdkTheme.Px(30), Visible = false };
            this._statusPanel.Controls.Add(this._statusLabel);
            this._statusPanel.Controls.Add(this._retryButton);
            this._statusPanel.Resize += delegate
            {
                // In right-to-left layout the button sits at the left edge; otherwise it sits
                // SpacePageH from the right edge. In both cases it is centred vertically in the
                // panel.
                this._retryButton.Location = new Point(SdkUi.IsRtl ? SdkTheme.SpacePageH : this._statusPanel.Width - this._retryButton.Width - SdkTheme.SpacePageH, (this._statusPanel.Height - this._retryButton.Height) / 2);
                this._statusLabel.Location = new Point(SdkUi.IsRtl ? Math.Max(0, this._statusPanel.Width - this._statusLabel.Width - SdkTheme.SpacePageH) : SdkTheme.SpacePageH, SdkTheme.Px(14));
            };
            this.Controls.Add(this._browser);
            this.Controls.Add(this._statusPanel);
            // One-shot 20-second watchdog: each Tick stops the timer before it reports a failure.
            this._timeout = new System.Windows.Forms.Timer { Interval = 20000 };
            this._timeout.Tick += delegate { this._timeout.Stop(); this.ShowFailure(); };
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Navigation starts only once the window is shown. The Retry button later calls the
            // same LoadPage.
            this.LoadPage();
        }

        protected override void RelayoutContent()
        {
            base.RelayoutContent();
            // The label is 120 scaled pixels narrower than the panel, but never narrower than 120.
            // For example, a 700-pixel panel at 100% gives a 580-pixel label.
            if (this._statusPanel != null) this._statusLabel.Width = Math.Max(SdkTheme.Px(120), this._statusPanel.Width - SdkTheme.Px(120));
        }

        /// <summary>
        /// async void because it serves as the Shown and Retry callback. Its own exceptions are
        /// caught below.
        /// </summary>
        private async void LoadPage()
        {
            if (this._disposed) return;
            // A blank or non-absolute URL fails at once without creating the browser, and Retry
            // repeats the same check.
            if (String.IsNullOrWhiteSpace(this._url) || !Uri.IsWellFormedUriString(this._url, UriKind.Absolute))
            {
                this.ShowFailure();
                return;
            }
            this._statusLabel.Text = AuthUiText.T("web.loading");
            this._statusLabel.ForeColor = SdkTheme.Muted;
            this._retryButton.Visible = false;
            this._statusPanel.Visible = true;
            // Stops any earlier watchdog so it cannot fire while the browser is starting up. The
            // timer restarts only once the core is ready, so start-up time is not counted in the
            // 20 seconds.
            this._timeout.Stop();
            try
            {
                await this.EnsureBrowserAsync();
                if (this._disposed) return;
                this._timeout.Start();
                this._browser.CoreWebView2.Navigate(this._url);
            }
            catch (Exception ex)
            {
                // 失败时回到可操作提示，而不是停在加载状态。
                if (this._disposed) return;
                this.ShowFailure(ex.Message);
            }
        }

        private async Task EnsureBrowserAsync()
        {
            // Returns immediately once the core exists, so the settings and the popup handler are
            // applied only once.
            if (this._browser.CoreWebView2 != null) return;
            await this._browser.EnsureCoreWebView2Async(null);
            // If the form was disposed during start-up, or the core is still missing, the settings
            // are skipped.
            if (this._disposed || this._browser.CoreWebView2 == null) return;
            CoreWebView2Settings settings = this._browser.CoreWebView2.Settings;
            // Turns off the context menu, dev tools, status bar, zoom, password and form autofill,
            // and browser shortcut keys.
            settings.AreDefaultContextMenusEnabled = false;
            settings.AreDevToolsEnabled = false;
            settings.IsStatusBarEnabled = false;
            settings.IsZoomControlEnabled = false;
            settings.IsPasswordAutosaveEnabled = false;
            settings.IsGeneralAutofillEnabled = false;
            settings.AreBrowserAcceleratorKeysEnabled = false;
            // The core exists only after start-up, so this handler is attached here and detached
            // in Dispose.
            this._browser.CoreWebView2.NewWindowRequested += this.OnNewWindowRequested;
        }

        private void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            // A URI that does not parse as absolute is cancelled.
            if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out Uri uri)) { e.Cancel = true; return; }
            // Only http, https and about navigations proceed; a "mailto:" or "file:" link, for
            // example, is cancelled.
            if (!String.Equals(uri.Scheme, "http", StringComparison.OrdinalIgnoreCase)
                && !String.Equals(uri.Scheme, "https", StringComparison.OrdinalIgnoreCase)
                && !String.Equals(uri.Scheme, "about", StringComparison.OrdinalIgnoreCase))
            {
                e.Cancel = true;
            }
        }

        private void OnNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            // 弹出窗口请求一律拦截，不在 WebView 内创建新窗口。
            e.Handled = true;
        }

        private void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // Any completion ends the watchdog, whether the navigation succeeded or failed.
            this._timeout.Stop();
            if (!e.IsSuccess) { this.ShowFailure(); return; }
            // A successful navigation hides the whole status bar, including the loading text.
            this._statusPanel.Visible = false;
        }

        private void ShowFailure(string message = null)
        {
            this._timeout.Stop();
            this._statusPanel.Visible = true;
            // The caller's message is used when one is given, for example an exception message
            // from LoadPage; otherwise the generic failure text is shown.
            this._statusLabel.Text = String.IsNullOrWhiteSpace(message) ? AuthUiText.T("web.load_failed") : message;
            this._statusLabel.ForeColor = SdkTheme.Danger;
            this._retryButton.Visible = true;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Set first so that pending continuations in LoadPage and EnsureBrowserAsync see
                // the form as closed.
                this._disposed = true;
                this._timeout?.Dispose();
                if (this._browser != null)
                {
                    this._browser.NavigationStarting -= this.OnNavigationStarting;
                    this._browser.NavigationCompleted -= this.OnNavigationCompleted;
                    // The handlers are detached before the browser is disposed. The core handler
                    // exists only if start-up finished.
                    if (this._browser.CoreWebView2 != null) this._browser.CoreWebView2.NewWindowRequested -= this.OnNewWindowRequested;
                    this._browser.Dispose();
                }
            }
            base.Dispose(disposing);
        }
    }
}
