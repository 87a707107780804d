// Stands in for the WebView2 control (Microsoft.Web.WebView2), which needs Windows' WebView2 runtime:
// it fetches a page over HTTP and shows its title and text.
using System;
using System.Drawing;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    /// <summary>Plain stand-in for the WebView2 control: shows the fetched page's title and text.</summary>
    public class WebView2 : Control
    {
        private static readonly HttpClient Http = new HttpClient();
        private readonly Label _title;
        private readonly TextBox _text;
        private int _navigation;

        public WebView2()
        {
            this._text = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.None };
            this._title = new Label { Dock = DockStyle.Top, Height = 28, Font = new Font(this.Font, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft };
            this.Controls.Add(this._text);
            this.Controls.Add(this._title);
        }

        /// <summary>Created by EnsureCoreWebView2Async; null before.</summary>
        public CoreWebView2 CoreWebView2 { get; private set; }

        public CoreWebView2CreationProperties CreationProperties { get; set; }

        public Color DefaultBackgroundColor
        {
            get { return this.BackColor; }
            set { this.BackColor = value; this._title.BackColor = value; this._text.BackColor = value; }
        }

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;

        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        /// <summary>Creates the core once; later calls keep it.</summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (this.CoreWebView2 == null) this.CoreWebView2 = new CoreWebView2(this);
            return Task.CompletedTask;
        }

        /// <summary>Raises NavigationStarting, fetches the page unless cancelled, then shows it and raises NavigationCompleted on the UI thread.</summary>
        internal async void Navigate(string uri)
        {
            CoreWebView2NavigationStartingEventArgs starting = new CoreWebView2NavigationStartingEventArgs(uri);
            this.NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel) return;
            int navigation = ++this._navigation;
            bool success = false;
            string html = string.Empty;
            try
            {
                using (HttpResponseMessage response = await Http.GetAsync(uri).ConfigureAwait(false))
                {
                    success = response.IsSuccessStatusCode;
                    html = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                }
            }
            catch (Exception)
            {
                success = false;
            }
            Action complete = delegate
            {
                // A newer navigation or a disposed control makes this result stale.
                if (navigation != this._navigation || this.IsDisposed) return;
                Match title = Regex.Match(html, @"<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                this._title.Text = title.Success ? WebUtility.HtmlDecode(title.Groups[1].Value).Trim() : string.Empty;
                this._text.Text = PageText(html);
                this.NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(success));
            };
            try
            {
                if (this.InvokeRequired) this.BeginInvoke(complete);
                else complete();
            }
            catch (InvalidOperationException)
            {
                // The control's window went away while the page was loading.
            }
        }

        /// <summary>The page's visible text: head, scripts and styles dropped, block ends as line breaks, tags stripped, entities decoded.</summary>
        private static string PageText(string html)
        {
            string text = Regex.Replace(html, @"<(head|script|style)\b.*?</\1\s*>", string.Empty, RegexOptions.IgnoreCase | RegexOptions.Singleline);
            text = Regex.Replace(text, @"<br\s*/?>|</(p|div|h[1-6]|li|tr|table|ul|ol|section|article|header|footer)\s*>", "\n", RegexOptions.IgnoreCase);
            text = WebUtility.HtmlDecode(Regex.Replace(text, @"<[^>]*>", string.Empty));
            text = Regex.Replace(text, @"[ \t\r\f\v]+", " ");
            text = Regex.Replace(text, @" ?\n[ \n]*", "\n").Trim();
            return text.Replace("\n", Environment.NewLine);
        }
    }
}
