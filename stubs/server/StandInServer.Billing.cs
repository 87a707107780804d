// Stand-in for the ElsaZa server: licence, trial, redeem, wallet, orders, web checkout and Microsoft Store orders.
// The licence side always refuses; orders are created PENDING and only MarkOrderPaid pays one; only RecordDeduction deducts.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace BelriLia.StandIn
{
    public sealed partial class StandInServer
    {
        private readonly List<StandInOrder> _orders = new List<StandInOrder>();
        private readonly Dictionary<string, (string UserId, string OrderId)> _buySessions = new Dictionary<string, (string, string)>();

        /// <summary>How the app bills: "membership" (the default) or "balance", where verify reports a wallet and checkout recharges it; the data file's "billingMode".</summary>
        public string BillingMode { get; set; }

        /// <summary>The web checkout session tokens handed out, oldest first.</summary>
        public List<string> BuySessions() => Locked(() => _buySessions.Keys.ToList());

        private IEnumerable<JObject> Products(string market) => _data[market == "microsoft" ? "microsoftProducts" : "products"].Children<JObject>();

        private StandInOrder NewOrder(StandInUser user, string market, JObject product)
        {
            var grantKind = product.Value<string>("grantKind");
            var order = new StandInOrder
            {
                Id = NewId("ord"),
                UserId = user.Id,
                Market = market,
                Kind = grantKind == "BALANCE" ? "RECHARGE" : "PURCHASE",
                LookupKey = product.Value<string>("lookupKey"),
                StoreProductId = product.Value<string>("storeProductId"),
                Plan = product.Value<string>("plan"),
                GrantKind = grantKind,
                AmountCents = product.Value<int?>("amountCents") ?? product.Value<int?>("marketPriceMinor") ?? 0,
                Status = "PENDING",
                CreatedAt = Now()
            };
            _orders.Add(order);
            return order;
        }

        /// <summary>The wallet balance: the user's PAID recharge orders less the deductions and the refunds requested; all of it is refundable.</summary>
        private int BalanceCents(StandInUser user)
            => _orders.Where(o => o.UserId == user.Id && o.Kind == "RECHARGE" && o.Status == "PAID").Sum(o => o.AmountCents)
                - user.Deductions.Sum(d => d.AmountCents) - user.RefundsCents.Sum();

        private StandInOrder UserOrder(Req r)
        {
            return _orders.FirstOrDefault(o => o.Id == r.Arg("id") && o.UserId == r.User.Id && o.Market == "microsoft")
                ?? throw Fail(404, "ORDER_NOT_FOUND", "No such Microsoft Store order for this account.");
        }

        private Reply GetPurchaseRoute(Req r)
        {
            var market = string.Equals(r.Query["market"], "microsoft", StringComparison.OrdinalIgnoreCase)
                ? "microsoft" : _data.Value<string>("purchaseMarket") ?? "standard";
            return Ok(new { market, executable = true, purchaseUrl = market == "microsoft" ? null : BaseUrl + "/purchase" });
        }

        private Reply GetPayInfo(Req r) => Ok(new { products = Products((r.Query["market"] ?? "").ToLowerInvariant()) });

        private Reply PostLicenseVerify(Req r)
        {
            if (BillingMode == "balance")
            {
                return Ok(new { valid = false, billing_mode = "balance", user_id = r.User.Id, device_id = r.Field("deviceId") ?? r.DeviceId,
                    wallet = new { balance_cents = BalanceCents(r.User) }, capabilities = new { free = false }, purchase_url = BaseUrl + "/purchase" });
            }
            return Ok(new
            {
                valid = false,
                plan = (string)null,
                billing_mode = "membership",
                user_id = r.User.Id,
                device_id = r.Field("deviceId") ?? r.DeviceId,
                membership = new { valid = false, permanent = false, resource_key = (string)null, activated_at = (string)null, expire_at = (string)null, remaining_days = 0 },
                capabilities = new { free = false },
                purchase_url = BaseUrl + "/purchase"
            });
        }

        private Reply GetTrialStatus(Req r) => Ok(new { active = (object)null, offers = _data["trialOffers"] });

        private Reply PostTrialClaim(Req r)
            => throw Fail(403, "TRIAL_NOT_AVAILABLE", "The trial '" + r.Field("lookupKey") + "' cannot be claimed: this licence server grants no trials.");

        private Reply PostRedeem(Req r)
            => throw Fail(400, "REDEEM_CODE_INVALID", "The redeem code '" + r.Field("code") + "' is not valid.");

        private Reply GetWallet(Req r)
        {
            var balance = BillingMode == "balance" ? BalanceCents(r.User) : 0;
            return Ok(new { balanceCents = balance, refundableCents = balance, total = r.User.Deductions.Count,
                transactions = r.User.Deductions.AsEnumerable().Reverse().Select(d => new
                {
                    refId = d.RefId, description = d.Description, amountCents = d.AmountCents, balanceAfterCents = d.BalanceAfterCents, createdAt = d.CreatedAt
                }),
                refundRequests = r.User.RefundsCents.Select(c => new { status = "PENDING", amountCents = c }) });
        }

        private Reply GetOrders(Req r)
        {
            int page = r.Int("page", 1), size = r.Int("pageSize", 20);
            var mine = _orders.Where(o => o.UserId == r.User.Id).Reverse().ToList();
            return Ok(new
            {
                total = mine.Count,
                items = mine.Skip((page - 1) * size).Take(size).Select(o => new
                {
                    orderId = o.Id, kind = o.Kind, plan = o.Plan, grantKind = o.GrantKind, lookupKey = o.LookupKey, market = o.Market,
                    amountCents = o.AmountCents, status = o.Status, createdAt = o.CreatedAt, paidAt = o.PaidAt
                })
            });
        }

        /// <summary>Records a pending refund of the requested amount, which must be above 0 and within the refundable balance.</summary>
        private Reply PostRefund(Req r)
        {
            var amount = r.Json.Value<int?>("amountCents") ?? 0;
            Require(BillingMode == "balance" && amount > 0 && amount <= BalanceCents(r.User), 400, "NOTHING_TO_REFUND", "There is no refundable balance.");
            r.User.RefundsCents.Add(amount);
            return Ok(new { status = "PENDING", amountCents = amount });
        }

        private Reply PostBuySession(Req r)
        {
            var token = Token();
            _buySessions[token] = (r.User.Id, null);
            return Ok(new { sessionToken = token });
        }

        private Reply GetPurchasePage(Req r)
        {
            var token = r.Query["sessionToken"] ?? "";
            if (!_buySessions.TryGetValue(token, out var session) || !_users.TryGetValue(session.UserId, out var user))
            {
                return Html(401, "Checkout unavailable", "This checkout link has expired or is not valid. Start the purchase again from the app.");
            }
            var key = r.Query["lookupKey"];
            var product = Products("web").FirstOrDefault(p => key == null ? (p.Value<string>("grantKind") == "BALANCE") == (BillingMode == "balance") : p.Value<string>("lookupKey") == key);
            if (product == null) return Html(404, "Checkout unavailable", "There is no product '" + key + "'.");
            var order = _orders.FirstOrDefault(o => o.Id == session.OrderId) ?? NewOrder(user, "web", product);
            _buySessions[token] = (user.Id, order.Id);
            var paid = order.Status == "PAID";
            return Html(200, "Checkout: order " + order.Id + (paid ? " paid" : " unpaid"),
                "Order " + order.Id + " for " + product.Value<string>("name") + ", " + (order.AmountCents / 100m).ToString("0.00")
                + ". Status: " + order.Status + ". " + (paid ? "This order is paid." : "This order is unpaid: this server takes no payments."));
        }

        private Reply PostMicrosoftOrder(Req r)
        {
            var key = r.Field("lookupKey");
            var product = Products("microsoft").FirstOrDefault(p => p.Value<string>("lookupKey") == key)
                ?? throw Fail(404, "PRODUCT_NOT_FOUND", "No Microsoft Store product '" + key + "'.");
            var order = NewOrder(r.User, "microsoft", product);
            return Ok(new { orderId = order.Id, status = order.Status, payParams = new { productId = order.StoreProductId } });
        }

        private Reply PostMicrosoftTicket(Req r)
        {
            var order = UserOrder(r);
            order.ServiceTicket = Token();
            return Ok(new { serviceTicket = order.ServiceTicket });
        }

        private Reply PostMicrosoftVerify(Req r)
        {
            var order = UserOrder(r);
            Require(order.ServiceTicket != null && r.Field("collectionsKey") == "mskey." + Sha256Hex(order.ServiceTicket + "|" + order.UserId), 400, "INVALID_COLLECTIONS_KEY", "The collections key does not match this order's ticket and user.");
            if (order.Status != "PAID") throw Fail(404, "MICROSOFT_ENTITLEMENT_NOT_FOUND", "The Microsoft Store holds no purchase of this product for this order.");
            var restored = _orders.Take(_orders.IndexOf(order))
                .Any(o => o.UserId == order.UserId && o.StoreProductId == order.StoreProductId && o.Status == "PAID");
            return Ok(new { restored, orderId = order.Id, status = order.Status });
        }
    }
}
