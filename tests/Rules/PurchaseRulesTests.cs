/*
 * Checks what the purchase and records code decides from server JSON without opening a form: which
 * Microsoft Store ids count as valid and which product is picked, how order and deduction rows
 * parse when fields are missing, how order statuses map to style kinds and labels, and which error
 * text a user sees for each kind of failed ApiResult. Inputs are written inline as relaxed JSON
 * with unquoted keys and single quotes.
 */
using System.Collections.Generic;
using BelriLia.Sdk.Ui;
using Newtonsoft.Json.Linq;
using Xunit;
using OrderRow = BelriLia.Sdk.Ui.ElsaZaRecordsForm.OrderRow;
using DeductRow = BelriLia.Sdk.Ui.ElsaZaRecordsForm.DeductRow;

namespace BelriLia.Sdk.Ui.Tests
{
    /// <summary>What the purchase and records code decides from server data, and the error texts users see.</summary>
    public class PurchaseRulesTests
    {
        // Record bodies are parsed with the core's Json.Parse, as HttpTransport does, so dates stay text.
        [Fact]
        public void StoreIdsAndTheProductPick()
        {
            // The id is trimmed before the check, must be upper case and twelve characters long as
            // this one is; lower case, shorter or null ids all fail.
            Assert.True(MicrosoftPurchaseFlow.IsMicrosoftStoreId(" 9NBLGGH4R32N "));
            Assert.False(MicrosoftPurchaseFlow.IsMicrosoftStoreId("9nblggh4r32n"));
            Assert.False(MicrosoftPurchaseFlow.IsMicrosoftStoreId("9NBLGGH4R32"));
            Assert.False(MicrosoftPurchaseFlow.IsMicrosoftStoreId(null));

            JObject payInfo = JObject.Parse(@"{ products: [
                { lookupKey: 'none', isRecommended: true },
                { lookupKey: 'first', storeProductId: '9PDEMO0MONTH' },
                { lookupKey: 'text', storeProductId: '9PDEMO0TEXT1', isRecommended: 'true' },
                { lookupKey: 'best', storeProductId: '9PDEMO0LIFE1', isRecommended: true } ] }");
            // Entries without storeProductId, or with the flag given as the string 'true', are
            // passed over; the entry with a store id whose isRecommended is boolean true wins.
            Assert.Equal("best", (string)MicrosoftPurchaseFlow.PickMicrosoftProduct(payInfo)["lookupKey"]);
            ((JArray)payInfo["products"]).RemoveAt(3);
            // With no recommended store product left, the first entry that has a store id is
            // picked.
            Assert.Equal("first", (string)MicrosoftPurchaseFlow.PickMicrosoftProduct(payInfo)["lookupKey"]);
            // No product with a store id, or no products array at all, gives null.
            Assert.Null(MicrosoftPurchaseFlow.PickMicrosoftProduct(JObject.Parse("{ products: [ { lookupKey: 'none' } ] }")));
            Assert.Null(MicrosoftPurchaseFlow.PickMicrosoftProduct(new JObject()));
        }

        [Fact]
        public void OrderAndDeductionRecordsParse()
        {
            List<OrderRow> orders = OrderRow.ParseAll(Json.Parse(@"{ items: [
                { orderId: 'o1', kind: 'RECHARGE', plan: 'recharge_100', grantKind: 'BALANCE', amountCents: 10000,
                  status: 'PAID', createdAt: '2024-05-01T10:00:00Z', paidAt: '2024-05-01T10:01:00Z' },
                { orderId: 'o2', status: 'pending' },
                { orderId: 'o3', status: 'EXPIRED' },
                { orderId: 'o4', status: 'REFUNDED' },
                { orderId: 'o5' } ] }"));
            // Rows with most fields missing are kept, not dropped.
            Assert.Equal(5, orders.Count);
            OrderRow paid = orders[0];
            Assert.Equal(new[] { "o1", "RECHARGE", "recharge_100", "BALANCE", "PAID", "2024-05-01T10:00:00Z", "2024-05-01T10:01:00Z" },
                new[] { paid.OrderId, paid.ItemKind, paid.ProductKey, paid.GrantKind, paid.Status, paid.CreatedAt, paid.PaidAt });
            Assert.Equal(10000, paid.AmountCents);
            // A missing amount reads as 0 and a missing paidAt as null.
            Assert.Equal(0, orders[1].AmountCents);
            Assert.Null(orders[1].PaidAt);
            // PAID maps to success, lower-case pending to warn, EXPIRED to danger, and REFUNDED or
            // a missing status to neutral.
            Assert.Equal(new[] { "success", "warn", "danger", "neutral", "neutral" }, orders.ConvertAll(o => AuthUiText.OrderStatusKind(o.Status)));
            Assert.Equal(AuthUiText.T("order.status.pending"), AuthUiText.OrderStatusLabel(orders[1].Status));
            // A missing status is labelled with a dash.
            Assert.Equal("-", AuthUiText.OrderStatusLabel(orders[4].Status));
            // An items value that is not an array, or a null body, gives an empty list.
            Assert.Empty(OrderRow.ParseAll(Json.Parse("{ items: {} }")));
            Assert.Empty(OrderRow.ParseAll(null));

            // Deductions are read from transactions and not from items, which is why the empty
            // items entry adds no row.
            List<DeductRow> deducts = DeductRow.ParseAll(Json.Parse(@"{ items: [ {} ], transactions: [
                { refId: 'r1', description: 'Export', amountCents: -300, balanceAfterCents: 700, createdAt: '2024-05-02T08:00:00Z' },
                { refId: 'r2' } ] }"));
            Assert.Equal(2, deducts.Count);
            Assert.Equal(new object[] { "r1", "Export", -300, 700, "2024-05-02T08:00:00Z" },
                new object[] { deducts[0].RefId, deducts[0].Description, deducts[0].AmountCents, deducts[0].BalanceAfterCents, deducts[0].CreatedAt });
            Assert.Equal(0, deducts[1].AmountCents);
            // A missing balanceAfterCents stays null while a missing amount becomes 0.
            Assert.Null(deducts[1].BalanceAfterCents);
            Assert.Empty(DeductRow.ParseAll(Json.Parse("{ items: [ {} ] }")));
        }

        [Fact]
        public void ErrorTextsForNetworkKnownAndUnknownFailures()
        {
            string network = AuthUiText.T("err.network_error");
            // A null result, a result without a response and a server-offline error all show the
            // same network text.
            Assert.Equal(network, ApiErrorText.Format(null));
            Assert.Equal(network, ApiErrorText.Format(ApiResult.From(null)));
            Assert.Equal(network, ApiErrorText.Format(ApiResult.Fail(new ApiError(ApiErrorCode.ServerOffline, null, "refused"))));
            Assert.Null(ApiErrorText.ServerErrorOf(ApiResult.From(null)));

            ApiResult ok = ApiResult.From(new ApiResponse(200, new JObject(), null));
            // A success formats to the empty string and carries no server error code.
            Assert.Equal("", ApiErrorText.Format(ok));
            Assert.Null(ApiErrorText.ServerErrorOf(ok));

            ApiResult known = ApiResult.From(new ApiResponse(400, JObject.Parse("{ error: 'INVALID_CODE', message: 'Code 123456 is wrong.' }"), null));
            Assert.Equal("INVALID_CODE", ApiErrorText.ServerErrorOf(known));
            // A known server code maps to its own localized text, and the server's message is
            // ignored.
            Assert.Equal(AuthUiText.T("err.invalid_code"), ApiErrorText.Format(known));

            ApiResult unknown = ApiResult.From(new ApiResponse(409, JObject.Parse("{ error: 'SEAT_LIMIT', message: 'All 3 seats are taken.' }"), null));
            Assert.Equal("SEAT_LIMIT", ApiErrorText.ServerErrorOf(unknown));
            // An unrecognised code falls back to the server's message, shown word for word.
            Assert.Equal("All 3 seats are taken.", ApiErrorText.Format(unknown));

            ApiResult blank = ApiResult.Fail(new ApiError(ApiErrorCode.ServerError, " ", null));
            // A blank second argument yields no server error code, and Format falls back to the
            // generic request-failed text.
            Assert.Null(ApiErrorText.ServerErrorOf(blank));
            Assert.Equal(AuthUiText.T("err.request_failed"), ApiErrorText.Format(blank));
        }
    }
}
