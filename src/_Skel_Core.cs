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
public enum ApiErrorCode { ServerError, NetworkError, ServerOffline }
public class ElsaZaClient
{
    public static string ClientOsName { get; set; }
    public static string NormalizeAppDisplayName(string displayName) { throw new System.NotImplementedException(); }
    public AuthClient Account { get; set; }
    public AuthMethodConfig AuthMethods { get; set; }
    public ElsaZaConfig Config { get; set; }
    public string DeviceId { get; set; }
    public string DeviceName { get; set; }
    public bool IsLoggedIn { get; set; }
    public bool IsLegalConfigLoaded { get; set; }
    public LogChannel LogChannel { get; set; }
    public string LogDirectory { get; set; }
    public Task<ApiResult> ExecuteAsync(Func<Task<ApiResponse>> call) { throw new System.NotImplementedException(); }
    public Task<BootstrapResult> BootstrapSessionAsync() { throw new System.NotImplementedException(); }
    public Task<ApiResponse> EnsureSessionAsync() { throw new System.NotImplementedException(); }
    public bool ShouldAutoLogin() { throw new System.NotImplementedException(); }
    public bool IsDeviceOwnedByFormal() { throw new System.NotImplementedException(); }
    public Task FetchAppConfigAsync() { throw new System.NotImplementedException(); }
    public Task FetchAdsAsync() { throw new System.NotImplementedException(); }
    public TextMarqueeAd GetTextMarqueeAd() { throw new System.NotImplementedException(); }
    public void TriggerEvent(string eventName, JObject properties) { throw new System.NotImplementedException(); }
    public Task<ApiResult> LogoutAsync() { throw new System.NotImplementedException(); }
    public Task<bool> HasBoundEmailAsync() { throw new System.NotImplementedException(); }
    public string ResolvePrivacyPolicyUrl() { throw new System.NotImplementedException(); }
    public string ResolveUserAgreementUrl() { throw new System.NotImplementedException(); }
    public Task<byte[]> DownloadBytesAsync(string url) { throw new System.NotImplementedException(); }
    public Task<ApiResponse> VerifyLicenseWithUserAsync(AuthClient account) { throw new System.NotImplementedException(); }
    public Task<ApiResponse> GetTrialStatusAsync() { throw new System.NotImplementedException(); }
    public Task<ApiResponse> ClaimTrialAsync(string lookupKey) { throw new System.NotImplementedException(); }
    public Task<ApiResponse> RedeemCouponAsync(string code) { throw new System.NotImplementedException(); }
    public void PrefetchPurchaseRoute() { throw new System.NotImplementedException(); }
    public PurchaseRoute ResolvePurchaseRoute() { throw new System.NotImplementedException(); }
    public string BuildPurchaseUrl() { throw new System.NotImplementedException(); }
    public PurchaseTracker BeginPurchaseFlow(string source, string flowId = null) { throw new System.NotImplementedException(); }
    public PurchaseTracker CurrentPurchaseTracker() { throw new System.NotImplementedException(); }
    public Task<ApiResponse> GetAppPayInfoAsync(string appId, string market) { throw new System.NotImplementedException(); }
    public Task<ApiResponse> CreateMicrosoftOrderAsync(AuthClient auth, string lookupKey, string couponCode) { throw new System.NotImplementedException(); }
    public Task<ApiResponse> GetMicrosoftKeyTicketAsync(AuthClient auth, string orderId) { throw new System.NotImplementedException(); }
    public Task<ApiResponse> VerifyMicrosoftPurchaseAsync(AuthClient auth, string orderId, string collectionsKey, string receipt, string deviceId) { throw new System.NotImplementedException(); }
    public Task<ApiResponse> CreateMessageSessionAsync() { throw new System.NotImplementedException(); }
    public Task<ApiResponse> GetMessageThreadAsync(string sessionToken) { throw new System.NotImplementedException(); }
    public Task<ApiResponse> SendMessageAsync(string sessionToken, string content, IEnumerable<MessageImageUpload> images) { throw new System.NotImplementedException(); }
    public Task<ApiResponse> MarkMessageReadAsync(string sessionToken, string messageId) { throw new System.NotImplementedException(); }
    public Task<byte[]> GetMessageImageBytesAsync(string sessionToken, string imageId) { throw new System.NotImplementedException(); }
    public Task<ApiResponse> ContactDeveloperAsync(string contact, string content) { throw new System.NotImplementedException(); }
    public Task<ApiResult> ReportProblemAsync(string module, string code, string description, JObject context, string filePath, string email, string originalFilename, IProgress<int> progress, CancellationToken cancellationToken) { throw new System.NotImplementedException(); }
    public Task<ApiResult> UploadLogsAsync(string reason, IProgress<int> progress, CancellationToken cancellationToken) { throw new System.NotImplementedException(); }
}
public class AuthClient
{
    public string AppId { get; set; }
    public string UserId { get; set; }
    public int UserType { get; set; }
    public string Provider { get; set; }
    public bool IsLoggedIn { get; set; }
    public bool IsAnonymous { get; set; }
    public bool HasPassword { get; set; }
    public Task NotifySessionResumeOnceAsync() { throw new System.NotImplementedException(); }
    public Task<ApiResponse> GetCaptchaAsync() { throw new System.NotImplementedException(); }
    public Task<ApiResponse> SendCodeAsync(string account, string purpose, string captchaId, string captcha) { throw new System.NotImplementedException(); }
    public Task<ApiResponse> LoginAsync(string method, string account, string password, string code, string captchaId, string captcha, string deviceId, string deviceName) { throw new System.NotImplementedException(); }
    public Task<ApiResponse> RegisterAsync(string account, string code, string password, string deviceId, string deviceName) { throw new System.NotImplementedException(); }
    public Task<ApiResponse> ResetPasswordAsync(string account, string code, string newPassword) { throw new System.NotImplementedException(); }
    public Task<ApiResponse> AnonymousAsync() { throw new System.NotImplementedException(); }
    public Task<ApiResponse> UpgradeAsync(string account, string code, string password, string deviceId, string deviceName) { throw new System.NotImplementedException(); }
    public Task<ApiResponse> BindAsync(string account, string code, string password) { throw new System.NotImplementedException(); }
    public Task<ApiResponse> SendMergeCodeAsync(string account) { throw new System.NotImplementedException(); }
    public Task<ApiResponse> MergeWithCodeAsync(string account, string code) { throw new System.NotImplementedException(); }
    public Task<ApiResponse> SendUnbindCodeAsync(string account, string captchaId, string captcha) { throw new System.NotImplementedException(); }
    public Task<ApiResponse> UnbindAsync(string provider, string code) { throw new System.NotImplementedException(); }
    public Task<ApiResponse> GetMeAsync() { throw new System.NotImplementedException(); }
    public Task<UserMeInfo> GetMeInfoAsync() { throw new System.NotImplementedException(); }
    public Task<ApiResponse> UpdateProfileAsync(string nickname) { throw new System.NotImplementedException(); }
    public Task<ApiResponse> UploadAvatarAsync(string dataUrl) { throw new System.NotImplementedException(); }
    public Task<ApiResponse> DeleteAvatarAsync() { throw new System.NotImplementedException(); }
    public Task<ApiResponse> SendSetPasswordCodeAsync(string provider) { throw new System.NotImplementedException(); }
    public Task<ApiResponse> SetPasswordAsync(string password, string provider, string code) { throw new System.NotImplementedException(); }
    public Task<ApiResponse> SendDeleteAccountCodeAsync(string provider) { throw new System.NotImplementedException(); }
    public Task<ApiResponse> DeleteAccountAsync(string provider, string code) { throw new System.NotImplementedException(); }
    public Task<ApiResponse> RenameDeviceAsync(string deviceId, string name) { throw new System.NotImplementedException(); }
    public Task<ApiResponse> RemoveDeviceAsync(string deviceId, string code) { throw new System.NotImplementedException(); }
    public Task<ApiResponse> MyWalletAsync(int page, int pageSize, string transactionType) { throw new System.NotImplementedException(); }
    public Task<ApiResponse> MyOrdersAsync(int page, int pageSize) { throw new System.NotImplementedException(); }
    public Task<ApiResponse> RequestWalletRefundAsync(int amountCents) { throw new System.NotImplementedException(); }
    public Task<ApiResponse> CreateBuySessionAsync() { throw new System.NotImplementedException(); }
    public Task<ApiResponse> GetNoticeSummaryAsync() { throw new System.NotImplementedException(); }
    public Task<ApiResponse> GetUserNoticesAsync(int page, int pageSize) { throw new System.NotImplementedException(); }
    public Task<ApiResponse> MarkUserNoticesReadAsync(string[] noticeIds = null) { throw new System.NotImplementedException(); }
}
public class ApiResponse
{
    public bool IsSuccessStatusCode { get; set; }
    public JObject JsonBody { get; set; }
}
public class ApiResult
{
    public bool Success { get; set; }
    public ApiResponse Response { get; set; }
    public ApiError Error { get; set; }
}
public class ApiError
{
    public ApiErrorCode Code { get; set; }
    public string ServerError { get; set; }
    public string Message { get; set; }
}
public class ElsaZaConfig
{
    public string AppId { get; set; }
    public string AppDisplayName { get; set; }
    public string AppVersion { get; set; }
    public string Market { get; set; }
}
public class BootstrapResult
{
    public bool Authenticated { get; set; }
}
public class LogChannel
{
    public void AddLog(string category, string message) { throw new System.NotImplementedException(); }
    public void ClearLogs() { throw new System.NotImplementedException(); }
    public void DeleteCrashLogs() { throw new System.NotImplementedException(); }
}
public enum AuthMethod { Phone, Email }
public class AuthMethodConfig
{
    public bool HasPhone() { throw new System.NotImplementedException(); }
    public bool HasEmail() { throw new System.NotImplementedException(); }
    public bool HasAnonymous() { throw new System.NotImplementedException(); }
    public IReadOnlyList<AuthMethod> BindableMethods() { throw new System.NotImplementedException(); }
}
public class UserMeInfo
{
    public string UserId { get; set; }
    public string Nickname { get; set; }
    public string AvatarUrl { get; set; }
    public int UserType { get; set; }
    public List<UserIdentityInfo> Identities { get; set; }
    public List<UserDeviceInfo> Devices { get; set; }
}
public class UserIdentityInfo
{
    public string Provider { get; set; }
    public string ProviderUserId { get; set; }
    public string ProviderUserIdMasked { get; set; }
}
public class UserDeviceInfo
{
    public string DeviceId { get; set; }
    public string DeviceName { get; set; }
    public bool IsCurrent { get; set; }
    public string CreatedAt { get; set; }
    public string LastActiveAt { get; set; }
}
public class TrialStatus
{
    public static TrialStatus Empty { get; set; }
    public static TrialStatus Parse(JObject json) { throw new System.NotImplementedException(); }
    public static TrialStatus FromResponse(ApiResponse response) { throw new System.NotImplementedException(); }
    public TrialFact Active { get; set; }
    public TrialOffer LaunchOffer(bool isMember) { throw new System.NotImplementedException(); }
}
public class TrialFact
{
    public bool IsDays { get; set; }
    public bool IsPoints { get; set; }
    public string ExpiresAt { get; set; }
}
public class TrialOffer
{
    public bool IsDays { get; set; }
    public int Days { get; set; }
    public int Points { get; set; }
    public string LookupKey { get; set; }
}
public class PurchaseRoute
{
    public string Market { get; set; }
    public bool Executable { get; set; }
}
public class PurchaseTracker
{
    public string FlowId { get; set; }
    public int Attempt { get; set; }
    public PurchaseTracker WithRoute(PurchaseRoute route) { throw new System.NotImplementedException(); }
    public PurchaseTracker WithRouteMarket(string market) { throw new System.NotImplementedException(); }
    public PurchaseTracker WithSurface(string surface) { throw new System.NotImplementedException(); }
    public PurchaseTracker WithProductKey(string productKey) { throw new System.NotImplementedException(); }
    public void StartAttempt() { throw new System.NotImplementedException(); }
    public void Track(string eventName, JObject properties) { throw new System.NotImplementedException(); }
}
public class TextMarqueeAd
{
    public string Text { get; set; }
    public string Url { get; set; }
}
public static class MessageRules
{
    public static string SniffImageMime(byte[] bytes) { throw new System.NotImplementedException(); }
    public static List<MessageImageUpload> BuildUploads(IEnumerable<MessageImageUpload> uploads) { throw new System.NotImplementedException(); }
    public static string PrepareContent(string text) { throw new System.NotImplementedException(); }
}
public class MessageImageUpload
{
    public MessageImageUpload(string fileName, string mimeType, byte[] data) { }
    public byte[] Data { get; set; }
}
public class MessageUploadException : System.Exception
{
    public MessageUploadException(string key, Exception innerException) { }
    public string Key { get; set; }
}
}
namespace BelriLia.Sdk.Ui
{
public abstract class ElsaZaLoginCallback
{
    public virtual void OnLoginSuccess(string userId, bool isAnonymous) { throw new System.NotImplementedException(); }
    public virtual void OnLoginCancelled() { throw new System.NotImplementedException(); }
    public virtual void OnLoginError(string errorCode, string message) { throw new System.NotImplementedException(); }
}
public abstract class ElsaZaUpgradeCallback
{
    public virtual void OnUpgradeSuccess(string userId) { throw new System.NotImplementedException(); }
    public virtual void OnUpgradeCancelled() { throw new System.NotImplementedException(); }
    public virtual void OnUpgradeError(string errorCode, string message) { throw new System.NotImplementedException(); }
}
}
namespace BelriLia.Client.Core
{
internal class HttpTransport { }
}
