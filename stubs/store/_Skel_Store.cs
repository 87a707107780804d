using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
namespace BelriLia.Sdk
{
public static class MicrosoftStore
{
    public static bool IsWindows { get; set; }
    public static bool IsStoreAvailable() { throw new System.NotImplementedException(); }
    public static bool IsPackaged() { throw new System.NotImplementedException(); }
    public static JObject DescribeEnvironment() { throw new System.NotImplementedException(); }
    public static StoreAsyncOperation RequestPurchase(string storeProductId, IntPtr ownerHandle) { throw new System.NotImplementedException(); }
    public static StoreAsyncOperation GetCollectionsKey(string serviceTicket, string publisherUserId) { throw new System.NotImplementedException(); }
    public static object Wait(StoreAsyncOperation operation, int timeoutMs, int pollIntervalMs) { throw new System.NotImplementedException(); }
    public static string PurchaseStatus(object operationResult) { throw new System.NotImplementedException(); }
    public static string ExtendedErrorMessage(object operationResult) { throw new System.NotImplementedException(); }
}
public class StoreAsyncOperation
{
    
}
public class StoreOperationException : System.Exception
{
    public string Code { get; set; }
}
public class StoreUnavailableException : System.Exception
{
    public string Code { get; set; }
}
}
