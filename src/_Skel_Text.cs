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
public static class ApiErrorText
{
    public static string Format(ApiResult result) { throw new System.NotImplementedException(); }
    public static string ServerErrorOf(ApiResult result) { throw new System.NotImplementedException(); }
}
public static class ErrorText
{
    public static string Language { get; set; }
    public static string ResolveSystemLanguage() { throw new System.NotImplementedException(); }
    public static string NormalizeLanguage(string language) { throw new System.NotImplementedException(); }
    public static string ToWebLanguage(string language) { throw new System.NotImplementedException(); }
    public static string Pick(string[] pair, string language) { throw new System.NotImplementedException(); }
    public static string T(string key, params object[] args) { throw new System.NotImplementedException(); }
    public static string ServerErrorText(string serverError) { throw new System.NotImplementedException(); }
    public static string StoreUnavailableText(string code) { throw new System.NotImplementedException(); }
}
public static class TimeUtils
{
    public static string FormatDateTime(string iso, string format) { throw new System.NotImplementedException(); }
    public static string FormatDate(string iso) { throw new System.NotImplementedException(); }
}
public static class AuthMethods
{
    public static string AccountKind(AuthMethod method) { throw new System.NotImplementedException(); }
}
}
