/*
 * Shows one line of ad text that scrolls right to left: a Label moves inside a Panel on a UI timer
 * and wraps back to the right edge once it has fully left the panel. Content comes from SetAd, or
 * from LoadAsync, which shows the client's cached ad at once, refreshes it on a background task
 * and hands the result back to the UI thread. When a client is set, a click and the first display
 * of each distinct text and URL pair raise ad events. Only absolute http or https links are
 * opened.
 */
using BelriLia.Sdk;
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace BelriLia.Sdk.Ui
{
    /// <summary>
    /// 文本跑马灯广告条：通过 SetAd 设置内容，或传入 ElsaZaClient 时
    /// 自行拉取一次广告配置。文本为空时隐藏文字并停止滚动。
    /// </summary>
    public class SdkMarqueeBanner : UserControl
    {
        /// <summary>
        /// Clips the label, whose Left runs from the viewport width to below zero while scrolling.
        /// </summary>
        private readonly Panel _viewport;
        private readonly Label _label;
        private readonly System.Windows.Forms.Timer _timer;
        private ElsaZaClient _client;
        private TextMarqueeAd _ad;
        /// <summary>
        /// Text and URL of the ad last reported as shown, so applying the same ad again raises no
        /// second impression.
        /// </summary>
        private string _impressionFor;

        public string Placement { get; private set; }

        /// <summary>当前滚动文本；未设置时返回空串。</summary>
        public string CurrentText { get { return _ad == null || _ad.Text == null ? string.Empty : _ad.Text; } }

        /// <summary>可点击时的链接；无链接返回空串。</summary>
        public string CurrentUrl { get { return _ad == null || _ad.Url == null ? string.Empty : _ad.Url; } }

        /// <summary>当前文字标签的左偏移。</summary>
        public int LabelLeft { get { return _label.Left; } }

        public SdkMarqueeBanner(string placement = "default")
        {
            // A blank placement becomes "default"; any other value is trimmed.
            Placement = string.IsNullOrWhiteSpace(placement) ? "default" : placement.Trim();
            Height = SdkTheme.Px(28);
            BackColor = SdkTheme.BrandWash;
            DoubleBuffered = true;

            _timer = new System.Windows.Forms.Timer { Interval = 24 };
            _timer.Tick += OnTick;

            _viewport = new Panel { Dock = DockStyle.Fill, AutoScroll = false, BackColor = SdkTheme.BrandWash };
            _label = new Label
            {
                AutoSize = true,
                Text = string.Empty,
                ForeColor = SdkTheme.BrandInk,
                BackColor = SdkTheme.BrandWash,
                Font = SdkTheme.BodyFont(),
                Visible = false
            };
            _viewport.Controls.Add(_label);
            Controls.Add(_viewport);

            _label.Click += OnAdClick;
            _viewport.Click += OnAdClick;
            // Re-centres the label vertically whenever the viewport is resized.
            _viewport.Resize += (s, e) => LayoutLabel();
        }

        /// <summary>
        /// A null ad clears the banner: CurrentText becomes empty, the label is hidden and
        /// scrolling stops.
        /// </summary>
        public void SetAd(TextMarqueeAd ad)
        {
            _ad = ad;
            ApplyAd();
        }

        /// <summary>传入客户端时自行拉取广告配置；异常静默。</summary>
        public void LoadAsync(ElsaZaClient client)
        {
            // Must run on the UI thread, because the first SetAd touches controls directly. If
            // FetchAdsAsync throws, the cached ad stays on screen; otherwise the refreshed ad is
            // marshalled through RunOnUi.
            if (client == null)
                return;
            _client = client;
            SetAd(client.GetTextMarqueeAd());
            System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    await client.FetchAdsAsync();
                }
                catch
                {
                    return;
                }
                TextMarqueeAd latest = client.GetTextMarqueeAd();
                RunOnUi(() => SetAd(latest));
            });
        }

        /// <summary>
        /// When the timer is already running, the label keeps its position, so changing the text
        /// does not restart the scroll.
        /// </summary>
        private void ApplyAd()
        {
            string text = CurrentText;
            _label.Text = text;
            bool hasText = !string.IsNullOrWhiteSpace(text);
            _label.Visible = hasText;
            if (!hasText)
            {
                _timer.Stop();
                _label.Left = 0;
                return;
            }
            LayoutLabel();
            if (!_timer.Enabled)
            {
                // A new scroll starts just past the right edge.
                _label.Left = _viewport.ClientSize.Width;
                _timer.Start();
            }
            MaybeReportImpression();
        }

        /// <summary>
        /// Left is pinned to 0 only while not scrolling, so a resize during scrolling does not make
        /// the label jump.
        /// </summary>
        private void LayoutLabel()
        {
            if (_label == null || _viewport == null)
                return;
            _label.Top = Math.Max(0, (_viewport.ClientSize.Height - _label.Height) / 2);
            if (_timer == null || !_timer.Enabled)
                _label.Left = 0;
        }

        private void OnTick(object sender, EventArgs e)
        {
            if (_label == null || _label.IsDisposed || _viewport == null)
                return;
            // Moves 2 scaled pixels per tick; once the label's right edge is past the left side,
            // it re-enters from the right.
            _label.Left -= SdkTheme.Px(2);
            if (_label.Right < 0)
                _label.Left = _viewport.ClientSize.Width;
        }

        /// <summary>
        /// The click event is raised before the URL is validated, and any reporting error is
        /// swallowed so the link can still open.
        /// </summary>
        private void OnAdClick(object sender, EventArgs e)
        {
            TextMarqueeAd ad = _ad;
            if (ad == null || string.IsNullOrWhiteSpace(ad.Url))
                return;
            try
            {
                if (_client != null)
                    _client.TriggerEvent("ad_click", BuildAdProperties());
            }
            catch (Exception)
            {
            }
            Uri link;
            // Relative URLs and schemes other than http and https are ignored.
            if (!Uri.TryCreate(ad.Url.Trim(), UriKind.Absolute, out link)
                || (link.Scheme != Uri.UriSchemeHttp && link.Scheme != Uri.UriSchemeHttps))
                return;
            try
            {
                // Shell execution hands the URL to the system's default handler.
                Process.Start(new ProcessStartInfo(link.AbsoluteUri) { UseShellExecute = true });
            }
            catch (Exception)
            {
            }
        }

        private void MaybeReportImpression()
        {
            TextMarqueeAd ad = _ad;
            if (_client == null || ad == null || string.IsNullOrWhiteSpace(ad.Text))
                return;
            // The NUL separator keeps pairs such as "ab"+"c" and "a"+"bc" from producing the same
            // key.
            string key = ad.Text + "\0" + (ad.Url ?? string.Empty);
            if (string.Equals(key, _impressionFor, StringComparison.Ordinal))
                return;
            _impressionFor = key;
            try
            {
                _client.TriggerEvent("ad_impression", BuildAdProperties());
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Market falls back to "standard"; appVersion is added only when it is not blank.
        /// </summary>
        private Newtonsoft.Json.Linq.JObject BuildAdProperties()
        {
            ElsaZaConfig config = _client == null ? null : _client.Config;
            var props = new Newtonsoft.Json.Linq.JObject
            {
                ["adType"] = "text_marquee",
                ["clientOs"] = ElsaZaClient.ClientOsName,
                ["market"] = config != null && !string.IsNullOrWhiteSpace(config.Market)
                    ? config.Market
                    : "standard",
                ["placement"] = Placement,
                ["osVersion"] = Environment.OSVersion.VersionString
            };
            string appVersion = config == null ? null : config.AppVersion;
            if (!string.IsNullOrWhiteSpace(appVersion))
                props["appVersion"] = appVersion;
            return props;
        }

        /// <summary>
        /// Does nothing once the control is disposed or disposing; an InvalidOperationException
        /// from BeginInvoke, for example after the handle is gone, is swallowed.
        /// </summary>
        private void RunOnUi(Action action)
        {
            if (action == null || IsDisposed || Disposing)
                return;
            try
            {
                // Before the handle exists, the action waits for it and then runs on the UI
                // thread.
                if (!IsHandleCreated)
                    HandleCreated += (s, e) => action();
                else if (InvokeRequired)
                    BeginInvoke(action);
                else
                    action();
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>
        /// Stops and disposes the timer so no tick runs after the control is disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && _timer != null)
            {
                _timer.Stop();
                _timer.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
