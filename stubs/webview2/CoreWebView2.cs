// Stands in for the WebView2 control's core (Microsoft.Web.WebView2.Core), which needs Windows' WebView2 runtime.
using System;

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>The core of the stand-in control: navigation and settings.</summary>
    public class CoreWebView2
    {
        private readonly WinForms.WebView2 _view;

        internal CoreWebView2(WinForms.WebView2 view)
        {
            this._view = view;
        }

        /// <summary>Kept as set; the text view has nothing they switch.</summary>
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

        /// <summary>Raised by a page asking for a new window; the text view never asks.</summary>
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;

        /// <summary>Loads uri into the control (see WebView2.Navigate).</summary>
        public void Navigate(string uri)
        {
            this._view.Navigate(uri);
        }
    }

    /// <summary>Browser environment; the stand-in needs none.</summary>
    public class CoreWebView2Environment
    {
    }

    /// <summary>Creation options of the control.</summary>
    public class CoreWebView2CreationProperties
    {
        public string UserDataFolder { get; set; }
    }

    /// <summary>Browser settings, kept as set.</summary>
    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
    }
}
