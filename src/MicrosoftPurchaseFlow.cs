/*
 * Runs a Microsoft Store purchase or restore against the SDK backend. It checks the environment
 * and resolves a lookup key to a 12-character store product id, either from the app's pay info or
 * by picking a recommended product. It then creates a pending server order, opens the store
 * purchase dialog on the UI thread and waits for it off that thread. Verification fetches a
 * service ticket, asks the store for a collections key and posts it to the server, with retries.
 * RunAsync and RestoreAsync report failures as outcomes carrying a code and a localized message,
 * and StageChanged announces opening_store, verifying, waiting_store and refreshing.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using BelriLia.Sdk;
using BelriLia.Sdk.Ui;

namespace BelriLia.Sdk.Ui
{
    public sealed class MicrosoftPurchaseFlow
    {
        /// <summary>
        /// Between verify attempts: with three delays, up to four attempts run, about 2, 7 and 17
        /// seconds after the first, plus the time the calls themselves take.
        /// </summary>
        private static readonly int[] VerifyRetryDelaysMs = { 2000, 5000, 10000 };
        /// <summary>
        /// Matched case-insensitively; VerifyWithRetryAsync also retries MICROSOFT_VERIFY_FAILED
        /// and STORE_VERIFY_FAILED.
        /// </summary>
        private static readonly HashSet<string> RetryableVerifyErrors = new HashSet<string>(
            StringComparer.OrdinalIgnoreCase)
        {
            "MICROSOFT_ENTITLEMENT_NOT_FOUND",
            "MICROSOFT_ENTITLEMENT_NOT_ACTIVE",
        };
        /// <summary>
        /// 600000 ms is ten minutes; it is passed to MicrosoftStore.Wait for both the purchase
        /// operation and the collections-key operation.
        /// </summary>
        private const int PurchaseTimeoutMs = 600000;

        private readonly ElsaZaClient _client;
        private readonly AuthClient _auth;
        /// <summary>
        /// May be null; the purchase dialog then gets IntPtr.Zero as its window, and OnUiThread
        /// runs work on the calling thread.
        /// </summary>
        private readonly IWin32Window _owner;

        public MicrosoftPurchaseFlow(ElsaZaClient client, AuthClient auth, IWin32Window owner)
        {
            if (client == null) throw new ArgumentNullException("client");
            if (auth == null) throw new ArgumentNullException("auth");
            _client = client;
            _auth = auth;
            _owner = owner;
        }

        /// <summary>
        /// Handlers run on whichever thread calls Stage, which after the ConfigureAwait(false)
        /// awaits need not be the UI thread, so UI handlers must marshal themselves.
        /// </summary>
        public event Action<string> StageChanged;

        private void Stage(string stage)
        {
            // Copying to a local keeps an unsubscribe between the null check and the call from
            // causing a null invocation.
            var handler = StageChanged;
            if (handler != null) handler(stage);
        }

        /// <summary>
        /// Marshals only when the owner is a Control whose handle exists and InvokeRequired is
        /// true; Invoke blocks until the delegate finishes and its result is cast back to T, and in
        /// all other cases the delegate runs inline.
        /// </summary>
        private T OnUiThread<T>(Func<T> action)
        {
            var control = _owner as Control;
            if (control != null && control.IsHandleCreated && control.InvokeRequired)
            {
                return (T)control.Invoke(action);
            }
            return action();
        }

        public async Task<MicrosoftPurchaseOutcome> RunAsync(
            string lookupKey = null,
            System.Threading.CancellationToken cancellation = default(System.Threading.CancellationToken))
        {
            var envError = UnavailableCode();
            if (envError != null)
            {
                return Fail(envError, ErrorText.StoreUnavailableText(envError));
            }

            try
            {
                // A null or whitespace key takes the picker path instead of an exact lookup.
                var productKey = (lookupKey ?? string.Empty).Trim();
                string storeProductId;
                if (!string.IsNullOrEmpty(productKey))
                {
                    var resolved = await ResolveProductAsync(productKey).ConfigureAwait(false);
                    if (resolved != null && !resolved.Ok) return resolved;
                    // A null resolution leaves the store id null, which the validity check below
                    // rejects.
                    storeProductId = resolved == null ? null : resolved.StoreProductId;
                }
                else
                {
                    var picked = await PickProductAsync().ConfigureAwait(false);
                    if (!picked.Ok) return picked;
                    productKey = picked.LookupKey;
                    storeProductId = picked.StoreProductId;
                }

                // Checked before any order is created; CreatePendingOrderAsync checks the id
                // again, together with the one the server returns.
                if (!IsMicrosoftStoreId(storeProductId))
                {
                    return Fail("STORE_PRODUCT_ID_INVALID", ErrorText.T("err.microsoft_store_product_id_invalid"));
                }

                var pendingOrder = await CreatePendingOrderAsync(productKey, storeProductId, cancellation)
                    .ConfigureAwait(false);
                if (pendingOrder == null || !pendingOrder.Ok) return pendingOrder;
                var orderId = pendingOrder.OrderId;
                // The dialog is opened for the product id from the server's order response, not
                // for the one resolved locally.
                var orderStoreProductId = pendingOrder.StoreProductId;

                Stage("opening_store");

                StoreAsyncOperation purchaseOperation;
                try
                {
                    // The owner's handle is read inside the marshalled call, on the UI thread.
                    purchaseOperation = OnUiThread(() => MicrosoftStore.RequestPurchase(
                        orderStoreProductId, _owner == null ? IntPtr.Zero : _owner.Handle));
                }
                catch (StoreUnavailableException e)
                {
                    return Fail(e.Code, ErrorText.StoreUnavailableText(e.Code));
                }
                catch (StoreOperationException e)
                {
                    return Fail(e.Code, e.Message);
                }

                object operationResult;
                try
                {
                    // The token only stops Task.Run from starting the wait; once
                    // MicrosoftStore.Wait is running, a cancel does not interrupt it.
                    operationResult = await Task.Run(() =>
                        MicrosoftStore.Wait(purchaseOperation, PurchaseTimeoutMs, 100), cancellation)
                        .ConfigureAwait(false);
                }
                catch (StoreOperationException e)
                {
                    // A store-side cancel gets the cancelled text; every other store operation
                    // error gets the generic purchase-failed text, and both keep the store's code.
                    if (e.Code == "STORE_OPERATION_CANCELED")
                    {
                        return Fail(e.Code, ErrorText.T("err.microsoft_store_cancelled"));
                    }
                    return Fail(e.Code, ErrorText.T("err.microsoft_store_purchase_failed"));
                }
                var purchaseStatus = MicrosoftStore.PurchaseStatus(operationResult);
                // A cancel during the dialog stops here only when nothing was bought; a completed
                // purchase is still verified, so its entitlement is not lost.
                if (purchaseStatus != "SUCCEEDED" && purchaseStatus != "ALREADY_PURCHASED")
                    cancellation.ThrowIfCancellationRequested();
                // The user closing the dialog without buying is reported as a cancel, with the raw
                // store status kept.
                if (purchaseStatus == "NOT_PURCHASED")
                {
                    return Fail("STORE_PURCHASE_CANCELLED",
                        ErrorText.T("err.microsoft_store_cancelled"), purchaseStatus);
                }
                // Any other status counts as a failure, and the store's extended error text, when
                // present, is appended to the message.
                if (purchaseStatus != "SUCCEEDED" && purchaseStatus != "ALREADY_PURCHASED")
                {
                    var extended = MicrosoftStore.ExtendedErrorMessage(operationResult);
                    var failMessage = ErrorText.T("err.microsoft_store_purchase_failed");
                    if (!string.IsNullOrWhiteSpace(extended))
                        failMessage = failMessage + "：" + extended;
                    return Fail("STORE_PURCHASE_FAILED", failMessage, purchaseStatus);
                }

                Stage("verifying");

                // A cancel that came during the dialog does not stop the verify of what was paid.
                var verified = await VerifyWithRetryAsync(orderId, purchaseStatus, cancellation.IsCancellationRequested
                        ? System.Threading.CancellationToken.None : cancellation)
                    .ConfigureAwait(false);
                return verified;
            }
            catch (OperationCanceledException)
            {
                // Also catches the TaskCanceledException that Task.Delay throws during verify
                // retries, so every cancel becomes the same cancelled outcome.
                return Fail("STORE_PURCHASE_CANCELLED", ErrorText.T("err.microsoft_store_cancelled"));
            }
            catch (Exception ex)
            {
                // Any other exception becomes a failure carrying that exception's own message.
                return Fail("STORE_PURCHASE_FAILED", ex.Message);
            }
        }

        /// <summary>
        /// Restores without opening a store dialog: a lookup key is required, a fresh pending order
        /// is created for it, and the store entitlement is verified against that order with a null
        /// store status.
        /// </summary>
        public async Task<MicrosoftPurchaseOutcome> RestoreAsync(
            string lookupKey,
            System.Threading.CancellationToken cancellation = default(System.Threading.CancellationToken))
        {
            var envError = UnavailableCode();
            if (envError != null)
            {
                return Fail(envError, ErrorText.StoreUnavailableText(envError));
            }

            try
            {
                var productKey = (lookupKey ?? string.Empty).Trim();
                if (string.IsNullOrEmpty(productKey))
                {
                    return Fail("STORE_NOT_CONFIGURED", ErrorText.T("err.microsoft_store_not_configured"));
                }
                var resolvedRestore = await ResolveProductAsync(productKey).ConfigureAwait(false);
                if (resolvedRestore != null && !resolvedRestore.Ok) return resolvedRestore;
                var restorePid = resolvedRestore == null ? null : resolvedRestore.StoreProductId;

                var pending = await CreatePendingOrderAsync(productKey, restorePid, cancellation)
                    .ConfigureAwait(false);
                if (pending == null || !pending.Ok) return pending;

                Stage("verifying");
                return await VerifyWithRetryAsync(pending.OrderId, null, cancellation).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return Fail("STORE_PURCHASE_CANCELLED", ErrorText.T("err.microsoft_store_cancelled"));
            }
            catch (Exception ex)
            {
                return Fail("STORE_PURCHASE_FAILED", ex.Message);
            }
        }

        /// <summary>
        /// Cancellation is checked only before the request, since the order call itself takes no
        /// token; the local id is validated first and the server's id after the response.
        /// </summary>
        private async Task<MicrosoftPurchaseOutcome> CreatePendingOrderAsync(
            string productKey,
            string storeProductId,
            System.Threading.CancellationToken cancellation)
        {
            cancellation.ThrowIfCancellationRequested();
            if (!IsMicrosoftStoreId(storeProductId))
            {
                return Fail("STORE_PRODUCT_ID_INVALID", ErrorText.T("err.microsoft_store_product_id_invalid"));
            }

            var orderResp = await _client.CreateMicrosoftOrderAsync(
                _auth, productKey, null).ConfigureAwait(false);
            if (orderResp == null || !orderResp.IsSuccessStatusCode)
            {
                return FromErrorResponse("STORE_ORDER_FAILED", orderResp);
            }

            var body = orderResp.JsonBody;
            var orderId = body == null ? null : (string)body["orderId"];
            // Expects a body with a string orderId and a payParams object holding productId; a
            // missing field in either gives STORE_ORDER_INVALID.
            var payParams = body == null ? null : body["payParams"] as JObject;
            var pid = payParams == null ? null : (string)payParams["productId"];
            if (string.IsNullOrEmpty(orderId) || string.IsNullOrEmpty(pid))
            {
                return Fail("STORE_ORDER_INVALID", ErrorText.T("err.microsoft_product_mismatch"));
            }
            if (!IsMicrosoftStoreId(pid))
            {
                return Fail("STORE_PRODUCT_ID_INVALID", ErrorText.T("err.microsoft_store_product_id_invalid"));
            }

            // The returned StoreProductId is the server's id, which RunAsync uses to open the
            // dialog.
            return new MicrosoftPurchaseOutcome
            {
                Ok = true,
                LookupKey = productKey,
                StoreProductId = pid,
                OrderId = orderId
            };
        }

        /// <summary>
        /// Tries VerifyOnceAsync up to four times, waiting between attempts only for the retryable
        /// codes; a non-retryable code stops at once, and the final failure carries the last code
        /// and message seen, the store status and the order id.
        /// </summary>
        private async Task<MicrosoftPurchaseOutcome> VerifyWithRetryAsync(
            string orderId,
            string storeStatus,
            System.Threading.CancellationToken cancellation)
        {
            string lastCode = "STORE_VERIFY_FAILED";
            string lastMessage = ErrorText.T("err.microsoft_store_purchase_failed");
            for (var attempt = 0; attempt <= VerifyRetryDelaysMs.Length; attempt++)
            {
                cancellation.ThrowIfCancellationRequested();
                var result = await VerifyOnceAsync(orderId).ConfigureAwait(false);
                if (result.Ok)
                {
                    result.StoreStatus = storeStatus;
                    result.OrderId = orderId;
                    Stage("refreshing");
                    return result;
                }
                // A null code keeps the previous one, and an empty message keeps the previous
                // message, so the final failure reports the latest details available.
                lastCode = result.ErrorCode ?? lastCode;
                lastMessage = string.IsNullOrEmpty(result.Message) ? lastMessage : result.Message;
                var retryable = RetryableVerifyErrors.Contains(lastCode)
                    || string.Equals(lastCode, "MICROSOFT_VERIFY_FAILED", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(lastCode, "STORE_VERIFY_FAILED", StringComparison.OrdinalIgnoreCase);
                // The break after the last attempt means no delay follows the final failure.
                if (!retryable || attempt >= VerifyRetryDelaysMs.Length) break;
                Stage("waiting_store");
                await Task.Delay(VerifyRetryDelaysMs[attempt], cancellation).ConfigureAwait(false);
            }
            var failed = Fail(lastCode, lastMessage, storeStatus);
            failed.OrderId = orderId;
            return failed;
        }

        /// <summary>
        /// Verifies one order in three steps: it fetches a service ticket from the server, has the
        /// store produce a collections key for that ticket and the user id, then posts that key to
        /// the server.
        /// </summary>
        private async Task<MicrosoftPurchaseOutcome> VerifyOnceAsync(string orderId)
        {
            var ticketResp = await _client.GetMicrosoftKeyTicketAsync(_auth, orderId).ConfigureAwait(false);
            if (ticketResp == null || !ticketResp.IsSuccessStatusCode)
            {
                return FromErrorResponse("STORE_TICKET_FAILED", ticketResp);
            }
            var ticketBody = ticketResp.JsonBody;
            var ticket = ticketBody == null ? null : (string)ticketBody["serviceTicket"];
            if (string.IsNullOrEmpty(ticket))
            {
                return Fail("STORE_TICKET_FAILED", ErrorText.T("err.microsoft_token_failed"));
            }

            string jwt;
            try
            {
                // The store operation is started on the UI thread and waited for on a pool thread;
                // the result is cast to string, kept in jwt and sent to the server.
                var operation = OnUiThread(() => MicrosoftStore.GetCollectionsKey(ticket, _auth.UserId));
                var result = await Task.Run(() => MicrosoftStore.Wait(operation, PurchaseTimeoutMs, 100))
                    .ConfigureAwait(false);
                jwt = (string)result;
            }
            catch (StoreUnavailableException e)
            {
                return Fail(e.Code, ErrorText.StoreUnavailableText(e.Code));
            }
            catch (StoreOperationException e)
            {
                return Fail(e.Code, ErrorText.T("err.microsoft_verify_failed"));
            }
            if (string.IsNullOrEmpty(jwt))
            {
                return Fail("STORE_KEY_EMPTY", ErrorText.T("err.microsoft_verify_failed"));
            }

            var verifyResp = await _client.VerifyMicrosoftPurchaseAsync(
                _auth, orderId, jwt, null, _client.DeviceId).ConfigureAwait(false);
            if (verifyResp == null)
            {
                return Fail("STORE_VERIFY_FAILED", ErrorText.T("err.microsoft_store_purchase_failed"));
            }
            if (!verifyResp.IsSuccessStatusCode)
            {
                return FromErrorResponse("STORE_VERIFY_FAILED", verifyResp);
            }
            var vb = verifyResp.JsonBody;
            // Restored is true only when the body holds a JSON boolean true; a missing field or a
            // string "true" gives false.
            var restored = vb != null && vb["restored"] != null
                && vb["restored"].Type == JTokenType.Boolean && (bool)vb["restored"];
            return new MicrosoftPurchaseOutcome
            {
                Ok = true,
                Restored = restored,
                OrderId = orderId
            };
        }

        /// <summary>
        /// A null product list means the pay info could not be read, while a list with no usable
        /// product means nothing is configured; the two are reported with different codes.
        /// </summary>
        private async Task<MicrosoftPurchaseOutcome> PickProductAsync()
        {
            var candidates = await FetchProductsAsync().ConfigureAwait(false);
            if (candidates == null)
            {
                return Fail("STORE_PAYINFO_FAILED", ErrorText.T("err.microsoft_store_not_configured"));
            }

            var target = PickMicrosoftProductFromList(candidates);
            if (target == null)
            {
                return Fail("STORE_NOT_CONFIGURED", ErrorText.T("err.microsoft_store_not_configured"));
            }

            return new MicrosoftPurchaseOutcome
            {
                Ok = true,
                LookupKey = (string)target["lookupKey"],
                StoreProductId = (string)target["storeProductId"]
            };
        }

        /// <summary>
        /// Fetch microsoft products with a non-empty storeProductId. Returns null when the pay info
        /// holds no product list.
        /// </summary>
        public async Task<List<JObject>> FetchProductsAsync(
            System.Threading.CancellationToken cancellation = default(System.Threading.CancellationToken))
        {
            // A failed response is treated like a body without a products array and gives null; an
            // array with no usable entries gives an empty list.
            cancellation.ThrowIfCancellationRequested();
            var payResp = await _client.GetAppPayInfoAsync(_auth.AppId, "microsoft")
                .ConfigureAwait(false);
            var payInfo = payResp == null || !payResp.IsSuccessStatusCode ? null : payResp.JsonBody;
            var products = payInfo == null ? null : payInfo["products"] as JArray;
            if (products == null)
            {
                return null;
            }

            var candidates = new List<JObject>();
            foreach (var raw in products)
            {
                var p = raw as JObject;
                if (p == null) continue;
                if (string.IsNullOrWhiteSpace((string)p["storeProductId"])) continue;
                candidates.Add(p);
            }
            return candidates;
        }

        private async Task<MicrosoftPurchaseOutcome> ResolveProductAsync(string lookupKey)
        {
            // Finds the first product whose lookupKey equals the key exactly, case included; a
            // match with a blank store id is skipped, so a later entry with the same key can still
            // match.
            var payResp = await _client.GetAppPayInfoAsync(_auth.AppId, "microsoft").ConfigureAwait(false);
            var payInfo = payResp == null ? null : payResp.JsonBody;
            var products = payInfo == null ? null : payInfo["products"] as JArray;
            if (products == null)
            {
                return Fail("STORE_PAYINFO_FAILED", ErrorText.T("err.microsoft_store_not_configured"));
            }
            foreach (var raw in products)
            {
                var p = raw as JObject;
                if (p == null) continue;
                if (!string.Equals((string)p["lookupKey"], lookupKey, StringComparison.Ordinal)) continue;
                var pid = (string)p["storeProductId"];
                if (string.IsNullOrWhiteSpace(pid)) continue;
                return new MicrosoftPurchaseOutcome { Ok = true, LookupKey = lookupKey, StoreProductId = pid };
            }
            return Fail("STORE_NOT_CONFIGURED", ErrorText.T("err.microsoft_store_not_configured"));
        }

        /// <summary>
        /// Prefer the isRecommended product when it has a valid storeProductId; otherwise pick the
        /// first product with a non-empty storeProductId.
        /// </summary>
        public static JObject PickMicrosoftProduct(JObject payInfo)
        {
            // Filters to products with a store id, then applies the same choice that
            // PickMicrosoftProductFromList makes.
            var products = payInfo == null ? null : payInfo["products"] as JArray;
            if (products == null) return null;
            var candidates = new List<JObject>();
            foreach (var raw in products)
            {
                var p = raw as JObject;
                if (p == null) continue;
                if (string.IsNullOrWhiteSpace((string)p["storeProductId"])) continue;
                candidates.Add(p);
            }
            return PickMicrosoftProductFromList(candidates);
        }

        /// <summary>
        /// Remembers the first valid product as the fallback and returns the first one whose
        /// isRecommended is a JSON boolean true; for [A, B recommended, C recommended] it returns
        /// B, for [A, B] it returns A, and with no valid product it returns null.
        /// </summary>
        public static JObject PickMicrosoftProductFromList(IEnumerable<JObject> candidates)
        {
            if (candidates == null) return null;

            JObject fallback = null;
            foreach (var p in candidates)
            {
                if (p == null || string.IsNullOrWhiteSpace((string)p["storeProductId"])) continue;
                if (fallback == null) fallback = p;
                if (p["isRecommended"] != null && p["isRecommended"].Type == JTokenType.Boolean
                    && (bool)p["isRecommended"])
                {
                    return p;
                }
            }
            return fallback;
        }

        /// <summary>
        /// Trims the value, then requires exactly 12 characters, each an uppercase ASCII letter or
        /// a digit; "9ABCDEFGHIJK" passes, and the same text in lowercase fails.
        /// </summary>
        public static bool IsMicrosoftStoreId(string value)
        {
            var s = (value ?? string.Empty).Trim();
            if (s.Length != 12) return false;
            foreach (var c in s)
            {
                if (!((c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9'))) return false;
            }
            return true;
        }

        /// <summary>
        /// Checks run in a fixed order and the first failing one is reported, so an unpackaged
        /// process on Windows gives STORE_NO_PACKAGE_IDENTITY whatever its elevation; running
        /// elevated counts as unavailable.
        /// </summary>
        private static string UnavailableCode()
        {
            var env = MicrosoftStore.DescribeEnvironment();
            if (!(bool)env["windows"]) return "STORE_UNSUPPORTED_OS";
            if (!(bool)env["packaged"]) return "STORE_NO_PACKAGE_IDENTITY";
            if ((bool)env["elevated"]) return "STORE_ELEVATED";
            if (!(bool)env["storeAvailable"]) return "STORE_DEPENDENCY_MISSING";
            return null;
        }

        private static MicrosoftPurchaseOutcome Fail(string code, string message, string storeStatus = null)
        {
            return new MicrosoftPurchaseOutcome
            {
                Ok = false,
                ErrorCode = code,
                Message = message,
                StoreStatus = storeStatus
            };
        }

        /// <summary>
        /// The code comes from body.error, else the fallback; the message is the localized text for
        /// that code, else body.message, else the generic purchase-failed text; for example,
        /// {"error":"X"} with no localized text and no message gives code X with the generic text.
        /// </summary>
        private static MicrosoftPurchaseOutcome FromErrorResponse(string fallbackCode, ApiResponse response)
        {
            if (response == null)
            {
                return Fail(fallbackCode, ErrorText.T("err.microsoft_store_purchase_failed"));
            }
            var body = response.JsonBody;
            var error = body == null ? null : (string)body["error"];
            if (string.IsNullOrWhiteSpace(error)) error = fallbackCode;
            var message = ErrorText.ServerErrorText(error);
            if (string.IsNullOrWhiteSpace(message))
            {
                var serverMessage = body == null ? null : (string)body["message"];
                message = string.IsNullOrWhiteSpace(serverMessage)
                    ? ErrorText.T("err.microsoft_store_purchase_failed")
                    : serverMessage;
            }
            return Fail(error, message);
        }
    }
}
