// Stands in for the Microsoft Store (Windows.Services.Store), which this machine lacks: a packaged Windows
// environment with the Store available, where a purchase completes as NOT_PURCHASED.
using System;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace BelriLia.Sdk
{
    /// <summary>Store bridge stand-in: environment facts, purchase requests and collections keys.</summary>
    public static class MicrosoftStore
    {
        private const string NotPurchased = "NOT_PURCHASED";

        /// <summary>Test hook: the status the next RequestPurchase completes with; reset to NOT_PURCHASED once used.</summary>
        public static string NextPurchaseStatus { get; internal set; } = NotPurchased;

        public static bool IsWindows
        {
            get { return true; }
        }

        public static bool IsStoreAvailable()
        {
            return true;
        }

        public static bool IsPackaged()
        {
            return true;
        }

        /// <summary>The environment facts as windows / packaged / elevated / storeAvailable.</summary>
        public static JObject DescribeEnvironment()
        {
            return new JObject
            {
                ["windows"] = IsWindows,
                ["packaged"] = IsPackaged(),
                ["elevated"] = false,
                ["storeAvailable"] = IsStoreAvailable()
            };
        }

        /// <summary>Starts a purchase; it completes with NOT_PURCHASED unless a test set NextPurchaseStatus.</summary>
        public static StoreAsyncOperation RequestPurchase(string storeProductId, IntPtr ownerHandle)
        {
            string status = NextPurchaseStatus;
            NextPurchaseStatus = NotPurchased;
            return StoreAsyncOperation.Completed(new JObject { ["status"] = status, ["extendedError"] = null });
        }

        /// <summary>Issues the collections key for a service ticket and user: "mskey." + hex SHA256 of "ticket|userId".</summary>
        public static StoreAsyncOperation GetCollectionsKey(string serviceTicket, string publisherUserId)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(serviceTicket + "|" + publisherUserId));
                return StoreAsyncOperation.Completed("mskey." + BitConverter.ToString(hash).Replace("-", string.Empty).ToLowerInvariant());
            }
        }

        /// <summary>Blocks until the operation completes and returns its result; STORE_OPERATION_TIMEOUT after timeoutMs.</summary>
        public static object Wait(StoreAsyncOperation operation, int timeoutMs, int pollIntervalMs)
        {
            if (!operation.Task.Wait(timeoutMs))
            {
                throw new StoreOperationException("STORE_OPERATION_TIMEOUT", "The Microsoft Store did not answer in time.");
            }
            return operation.Task.Result;
        }

        /// <summary>The status of a purchase result, e.g. NOT_PURCHASED, SUCCEEDED, ALREADY_PURCHASED.</summary>
        public static string PurchaseStatus(object operationResult)
        {
            return (operationResult as JObject)?.Value<string>("status");
        }

        /// <summary>The Store's detail on a failed purchase, or null.</summary>
        public static string ExtendedErrorMessage(object operationResult)
        {
            return (operationResult as JObject)?.Value<string>("extendedError");
        }
    }
}
