using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BelriLia.Sdk
{
    /// <summary>Kind of a failed call: the server answered with an error, or it could not be reached.</summary>
    public enum ApiErrorCode
    {
        ServerError,
        NetworkError,
        ServerOffline,
    }

    /// <summary>One HTTP reply: its status and its JSON object body (empty when the body is not an object).</summary>
    public class ApiResponse
    {
        internal ApiResponse(int statusCode, JObject body, ApiError transportError)
        {
            StatusCode = statusCode;
            JsonBody = body ?? new JObject();
            TransportError = transportError;
        }

        public bool IsSuccessStatusCode => TransportError == null && StatusCode >= 200 && StatusCode < 300;

        public JObject JsonBody { get; }

        internal int StatusCode { get; }

        /// <summary>Set when no reply arrived (network failure, refused connection, cancellation).</summary>
        internal ApiError TransportError { get; }
    }

    /// <summary>Outcome of <see cref="ElsaZaClient.ExecuteAsync"/>: success, or the error with the reply kept.</summary>
    public class ApiResult
    {
        private ApiResult(ApiResponse response, ApiError error)
        {
            Response = response;
            Error = error;
        }

        public bool Success => Error == null;

        public ApiResponse Response { get; }

        public ApiError Error { get; }

        internal static ApiResult From(ApiResponse response)
        {
            if (response == null) { return Fail(new ApiError(ApiErrorCode.NetworkError, null, "No response")); }
            if (response.TransportError != null) { return new ApiResult(response, response.TransportError); }
            if (response.IsSuccessStatusCode) { return new ApiResult(response, null); }
            var body = response.JsonBody;
            return new ApiResult(response, new ApiError(ApiErrorCode.ServerError, Json.Get<string>(body, "error"),
                Json.Get<string>(body, "message") ?? "HTTP " + response.StatusCode));
        }

        internal static ApiResult Fail(ApiError error) => new ApiResult(null, error);
    }

    /// <summary>Why a call failed: the kind, the server's error code (or UPLOAD_CANCELLED) and a message.</summary>
    public class ApiError
    {
        internal ApiError(ApiErrorCode code, string serverError, string message)
        {
            Code = code;
            ServerError = serverError;
            Message = message;
        }

        public ApiErrorCode Code { get; }

        public string ServerError { get; }

        public string Message { get; }
    }

    /// <summary>JSON helpers shared by the client: lenient reads, bodies without null members, ISO dates kept as text.</summary>
    internal static class Json
    {
        internal static T Get<T>(JToken token, string key)
        {
            try
            {
                var value = (token as JObject)?[key] as JValue;
                if (value == null || value.Type == JTokenType.Null) { return default(T); }
                // A date parsed by another reader is handed back as UTC ISO text, as the server sent it.
                if (value.Value is DateTime date && typeof(T) == typeof(string)) { return (T)(object)date.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ"); }
                return value.ToObject<T>();
            }
            catch (Exception)
            {
                return default(T);
            }
        }

        /// <summary>Builds an object from key/value pairs, leaving out null values.</summary>
        internal static JObject Obj(params object[] pairs)
        {
            var result = new JObject();
            for (var i = 0; i + 1 < pairs.Length; i += 2)
            {
                if (pairs[i + 1] != null) { result[(string)pairs[i]] = JToken.FromObject(pairs[i + 1]); }
            }
            return result;
        }

        /// <summary>Parses text into an object, or null when it is not a JSON object.</summary>
        internal static JObject Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) { return null; }
            try
            {
                using (var reader = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None })
                {
                    return JToken.ReadFrom(reader) as JObject;
                }
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }
}
