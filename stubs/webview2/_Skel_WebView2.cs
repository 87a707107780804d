using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Microsoft.Web.WebView2.Core;
namespace Microsoft.Web.WebView2.Core
{
public class CoreWebView2
{
    public CoreWebView2Settings Settings { get; set; }
    public void Navigate(string uri) { throw new System.NotImplementedException(); }
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
}
public class CoreWebView2Environment
{
    
}
public class CoreWebView2CreationProperties
{
    public string UserDataFolder { get; set; }
}
public class CoreWebView2Settings
{
    public bool AreDefaultContextMenusEnabled { get; set; }
    public bool AreDevToolsEnabled { get; set; }
    public bool IsStatusBarEnabled { get; set; }
    public bool IsZoomControlEnabled { get; set; }
    public bool IsPasswordAutosaveEnabled { get; set; }
    public bool IsGeneralAutofillEnabled { get; set; }
    public bool AreBrowserAcceleratorKeysEnabled { get; set; }
}
public class CoreWebView2NavigationStartingEventArgs : System.EventArgs
{
    public string Uri { get; set; }
    public bool Cancel { get; set; }
}
public class CoreWebView2NavigationCompletedEventArgs : System.EventArgs
{
    public bool IsSuccess { get; set; }
}
public class CoreWebView2NewWindowRequestedEventArgs : System.EventArgs
{
    public bool Handled { get; set; }
}
}
namespace Microsoft.Web.WebView2.WinForms
{
public class WebView2 : System.Windows.Forms.Control
{
    public CoreWebView2 CoreWebView2 { get; set; }
    public CoreWebView2CreationProperties CreationProperties { get; set; }
    public Color DefaultBackgroundColor { get; set; }
    public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null) { throw new System.NotImplementedException(); }
    public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
}
}
