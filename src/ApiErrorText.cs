namespace BelriLia.Sdk
{
    /// <summary>Turns a failed ApiResult into the text the user sees.</summary>
    public static class ApiErrorText
    {
        /// <summary>
        /// Empty for a success; a network text for a missing result or a transport failure; the
        /// local text of a known server code; else the server's message or a generic failure text.
        /// </summary>
        public static string Format(ApiResult result)
        {
            if (result == null) { return ErrorText.T("err.network_error"); }
            if (result.Success) { return string.Empty; }
            ApiError error = result.Error;
            if (error != null && (error.Code == ApiErrorCode.NetworkError || error.Code == ApiErrorCode.ServerOffline))
            {
                return ErrorText.T("err.network_error");
            }
            string text = ErrorText.ServerErrorText(ServerErrorOf(result));
            if (text != null) { return text; }
            return string.IsNullOrWhiteSpace(error?.Message) ? ErrorText.T("err.request_failed") : error.Message;
        }

        /// <summary>The server's error code, or null when there is none.</summary>
        public static string ServerErrorOf(ApiResult result)
        {
            string code = result?.Error?.ServerError;
            return string.IsNullOrWhiteSpace(code) ? null : code;
        }
    }
}
