// Stands in for the event arguments of the WebView2 control, which needs Windows' WebView2 runtime.
using System;

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>Arguments of NavigationStarting; setting Cancel stops the navigation.</summary>
    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri)
        {
            this.Uri = uri;
        }

        public string Uri { get; }

        public bool Cancel { get; set; }
    }

    /// <summary>Arguments of NavigationCompleted: IsSuccess is a 2xx HTTP status.</summary>
    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess)
        {
            this.IsSuccess = isSuccess;
        }

        public bool IsSuccess { get; }
    }

    /// <summary>Arguments of NewWindowRequested.</summary>
    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public bool Handled { get; set; }
    }
}
