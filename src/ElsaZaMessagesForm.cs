/*
 * Shows a message thread and lets the user post text and images into it. On startup a session
 * token is requested, and every later load, send and image fetch uses that token. Thread JSON is
 * parsed into message rows, each with its replies. These are flattened into a newest-first
 * timeline and drawn as bubbles and thumbnail rows in a scroll host. A timer polls silently and
 * redraws only when the thread's signature changes. The _loading and _sending flags keep loads and
 * sends from overlapping, and background work returns to the UI thread through RunOnUi.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace BelriLia.Sdk.Ui;

public sealed class ElsaZaMessagesForm : SdkBaseForm
{
    /// <summary>
    /// Twelve seconds between silent polls of the thread.
    /// </summary>
    internal const int PollIntervalMs = 12000;
    /// <summary>
    /// The bubble width limits are unscaled and pass through SdkTheme.Px. LayoutBubble aims for 72%
    /// of the row, then clamps. At scale 1, a 300 px row gives 216, which is kept. A 600 px row
    /// gives 432, which is capped to 380.
    /// </summary>
    private const int BubbleMaxWidth = 380;
    private const int BubbleMinWidth = 160;
    /// <summary>
    /// Side of each chat thumbnail, also used as the width of the header and composer buttons.
    /// </summary>
    private const int ChatImageSide = 96;
    /// <summary>
    /// Side of each pending-attachment thumbnail, also used as the attach row height and the
    /// header's initial height.
    /// </summary>
    private const int AttachSide = 56;
    private const int InputMinHeight = 64;
    private readonly ElsaZaClient _client;
    private readonly Panel _body;
    private readonly Panel _host;
    private readonly SdkStack _stack;
    private readonly Panel _header;
    private readonly SdkStack _titleStack;
    private readonly SdkButton _refreshButton;
    private readonly Label _serviceLabel;
    private readonly SdkStack _composer;
    private readonly SdkTextArea _input;
    private readonly FlowLayoutPanel _attachRow;
    private readonly SdkButton _imageButton;
    private readonly SdkButton _sendButton;
    private readonly Label _counter;
    private readonly System.Windows.Forms.Timer _pollTimer;
    /// <summary>
    /// Stays null until StartAsync gets a token. While it is blank, LoadAsync does nothing and
    /// SendAsync refuses to send.
    /// </summary>
    private string _sessionToken;
    /// <summary>
    /// Signature of the last rendered thread, compared by silent polls to skip redraws that would
    /// change nothing.
    /// </summary>
    private string _signature;
    /// <summary>
    /// When non-empty, RenderRows shows only this text in place of the thread. LoadError exposes
    /// it.
    /// </summary>
    private string _viewError;
    /// <summary>
    /// Set for the whole of LoadAsync, so a poll tick and a manual refresh cannot run at the same
    /// time.
    /// </summary>
    private bool _loading;
    private bool _sending;
    /// <summary>
    /// Guards RelayoutContent against re-entry when its own size changes fire resize handlers.
    /// </summary>
    private bool _relayouting;
    private readonly List<MessageRow> _messages = new();
    private readonly List<MessageImageUpload> _pending = new();
    /// <summary>
    /// Starts true so the first rendered thread scrolls to its start, where the newest item sits.
    /// </summary>
    private bool _scrollToTopPending = true;

    public ElsaZaMessagesForm(ElsaZaClient client)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        SdkUi.ApplyFormStyle(this, AuthUiText.T("message.title"), 760, 620);
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = true;
        MinimumSize = new Size(SdkTheme.Px(600), SdkTheme.Px(480));
        _body = new SdkRoundedPanel { Padding = new Padding(SdkTheme.Px(4)) };
        Controls.Add(_body);
        _host = SdkUi.ScrollHost(out _stack);
        _host.BackColor = SdkTheme.White;
        _stack.BackColor = SdkTheme.White;
        _body.Controls.Add(_host);
        _header = BuildHeaderPanel(out _titleStack, out _refreshButton);
        Controls.Add(_header);
        _serviceLabel = new Label
        {
            Text = AuthUiText.T("message.service_failed"),
            AutoSize = true,
            ForeColor = SdkTheme.Warn,
            BackColor = SdkTheme.PageBg,
            Font = SdkTheme.CaptionFont(),
            Visible = false
        };
        Controls.Add(_serviceLabel);
        _composer = BuildComposer(out _input, out _attachRow, out _imageButton, out _sendButton, out _counter);
        Controls.Add(_composer);
        _pollTimer = new System.Windows.Forms.Timer { Interval = PollIntervalMs };
        // The handler is an async lambda. A tick that arrives while a load is still running is
        // dropped by LoadAsync's _loading check.
        _pollTimer.Tick += async (s, e) =>
        {
            if (!Visible || IsDisposed) return;
            await LoadAsync(silent: true);
        };
        // Polling runs only between Shown and FormClosed.
        Shown += (s, e) => _pollTimer.Start();
        FormClosed += (s, e) => _pollTimer.Stop();
        RunWhenReady(StartAsync);
    }

    public string LoadError => _viewError;
    public int MessageCount => _messages.Count;

    /// <summary>
    /// Prepares each path on its own, so one bad file only shows a toast and the rest are still
    /// added. The limit is checked before every file. The attach row is rebuilt once, after the
    /// loop.
    /// </summary>
    public void AddImages(IEnumerable<string> paths)
    {
        if (paths == null) return;
        foreach (var p in paths)
        {
            if (_pending.Count >= MessageRules.MaxImages)
            {
                SdkUi.Toast(this, AuthUiText.T("message.image_limit"), "warn");
                break;
            }
            try
            {
                var prepared = MessageImagePrep.Prepare(p);
                // Normalizes a one-item batch and keeps its first result only if normalization
                // produced anything.
                var normalized = MessageRules.BuildUploads(new[] { prepared });
                if (normalized.Count > 0) _pending.Add(normalized[0]);
            }
            catch (MessageUploadException ex)
            {
                SdkUi.Toast(this, AuthUiText.T(ex.Key), "warn");
            }
        }
        RefreshAttachRow();
    }

    protected override void RelayoutContent()
    {
        // The null checks let this return harmlessly if it runs before the constructor has created
        // these controls.
        if (_relayouting || _header == null || _composer == null || _body == null) return;
        _relayouting = true;
        try
        {
            var margin = SdkTheme.SpacePageH;
            var spacing = SdkTheme.Px(8);
            // Content width is the client width minus the page margins on both sides, with a floor
            // of 240 px.
            var width = Math.Max(SdkTheme.Px(240), ClientSize.Width - margin * 2);
            _header.Location = new Point(margin, margin);
            _header.Width = width;
            var top = _header.Bottom + SdkTheme.Px(4);
            // The warning label takes space only while visible, so StartAsync relayouts after
            // toggling it.
            if (_serviceLabel.Visible)
            {
                _serviceLabel.MaximumSize = new Size(width, 0);
                _serviceLabel.Location = new Point(margin, top);
                top += _serviceLabel.Height + SdkTheme.Px(4);
            }
            _composer.Width = width;
            _composer.RecalculateHeight();
            // Pins the composer to the bottom but keeps it at least 120 px below the header area.
            // With top 70, margin 16, composer 150 and client height 620, composerTop = max(190,
            // 454) = 454, and the body gets 454 - 8 - 70 = 376 px.
            var composerTop = Math.Max(top + SdkTheme.Px(120), ClientSize.Height - margin - _composer.Height);
            _composer.Location = new Point(margin, composerTop);
            _body.Location = new Point(margin, top);
            _body.Size = new Size(width, Math.Max(SdkTheme.Px(80), composerTop - spacing - top));
        }
        finally { _relayouting = false; }
    }

    /// <summary>
    /// Builds a header with the title stack on the start side and the close and refresh buttons on
    /// the end side. SdkUi.IsRtl mirrors the order of the two buttons.
    /// </summary>
    private Panel BuildHeaderPanel(out SdkStack titleStack, out SdkButton refreshButton)
    {
        var panel = new Panel { BackColor = SdkTheme.PageBg };
        var title = new SdkStack { BackColor = SdkTheme.PageBg, Padding = new Padding(0) };
        title.Row(SdkUi.Text(AuthUiText.T("message.title"), "title", SdkTheme.PageBg));
        title.Row(SdkUi.Text(AuthUiText.T("message.subtitle"), "secondary", SdkTheme.PageBg));
        var refresh = new SdkButton(AuthUiText.T("common.refresh"), SdkButtonKind.Secondary, async (s, e) =>
        {
            await LoadAsync(silent: false);
        }) { Width = SdkTheme.Px(ChatImageSide) };
        var close = new SdkButton(AuthUiText.T("common.close"), SdkButtonKind.Secondary, (s, e) => Close()) { Width = SdkTheme.Px(ChatImageSide) };
        panel.Controls.Add(title);
        panel.Controls.Add(refresh);
        panel.Controls.Add(close);
        panel.Resize += (s, e) =>
        {
            var spacing = SdkTheme.Px(8);
            var actionWidth = refresh.Width + close.Width + spacing;
            title.Width = Math.Max(SdkTheme.Px(120), panel.Width - actionWidth - spacing);
            title.Location = new Point(SdkUi.StartX(panel.Width, title.Width + actionWidth + spacing), 0);
            // Centers the buttons vertically against the title stack's height.
            var actionY = Math.Max(0, (title.Height - close.Height) / 2);
            close.Location = new Point(SdkUi.EndX(panel.Width, close.Width), actionY);
            refresh.Location = new Point(
                SdkUi.IsRtl ? close.Right + spacing : close.Left - refresh.Width - spacing,
                Math.Max(0, (title.Height - refresh.Height) / 2));
            var height = Math.Max(title.Height, close.Height);
            // Height follows the taller of title and buttons. The inequality check avoids setting
            // Height when it would not change.
            if (panel.Height != height) panel.Height = height;
        };
        // Initial height, so the first Resize fires and lays out the children.
        panel.Height = SdkTheme.Px(AttachSide);
        titleStack = title;
        refreshButton = refresh;
        return panel;
    }

    /// <summary>
    /// Stacks a hint, the text area, a hidden attach row and an action bar. The built controls go
    /// out through out parameters so the constructor can assign its readonly fields.
    /// </summary>
    private SdkStack BuildComposer(out SdkTextArea input, out FlowLayoutPanel attachRow, out SdkButton imageButton, out SdkButton sendButton, out Label counter)
    {
        var composer = new SdkStack { BackColor = SdkTheme.PageBg, Padding = new Padding(0) };
        composer.Row(SdkUi.Text(AuthUiText.T("message.hint"), "hint", SdkTheme.PageBg));
        var text = new SdkTextArea { Height = SdkTheme.Px(InputMinHeight) };
        // Caps typing at the same maximum that the counter shows as its denominator.
        text.InnerTextBox.MaxLength = MessageRules.MaxContentLength;
        text.InnerTextBox.TextChanged += (s, e) => UpdateCounter();
        composer.Row(text);
        // The row stays hidden until RefreshAttachRow finds pending images. WrapContents is false,
        // so thumbnails stay on one line.
        var flow = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            AutoSize = false,
            Height = SdkTheme.Px(AttachSide),
            BackColor = SdkTheme.PageBg,
            Visible = false,
            Margin = SdkTheme.Px(0, 4, 0, 0)
        };
        composer.Row(flow);
        var image = new SdkButton(AuthUiText.T("message.image"), SdkButtonKind.Secondary, (s, e) => ChooseImages()) { Width = SdkTheme.Px(ChatImageSide) };
        var send = new SdkButton(AuthUiText.T("message.send"), SdkButtonKind.Primary, async (s, e) => await SendAsync()) { Width = SdkTheme.Px(ChatImageSide) };
        // While the composer is being built, _input is still unset, so the counter starts as 0
        // over the maximum.
        var count = SdkUi.Text(CounterText(), "hint", SdkTheme.PageBg);
        var actions = new Panel { Height = SdkTheme.ButtonHeight, BackColor = SdkTheme.PageBg };
        actions.Controls.Add(image);
        actions.Controls.Add(count);
        actions.Controls.Add(send);
        actions.Resize += (s, e) =>
        {
            var spacing = SdkTheme.Px(8);
            // Positions the image button and counter as one group from the start edge, while send
            // sits alone at the end edge.
            var start = SdkUi.StartX(actions.Width, image.Width + count.Width + spacing * 2);
            image.Location = new Point(start, Math.Max(0, (actions.Height - image.Height) / 2));
            count.Location = new Point(
                SdkUi.IsRtl ? Math.Max(0, image.Left - count.Width - spacing) : image.Right + spacing,
                Math.Max(0, (actions.Height - count.Height) / 2));
            send.Location = new Point(SdkUi.EndX(actions.Width, send.Width), Math.Max(0, (actions.Height - send.Height) / 2));
        };
        composer.Row(actions);
        input = text;
        attachRow = flow;
        imageButton = image;
        sendButton = send;
        counter = count;
        UpdateCounter();
        return composer;
    }

    /// <summary>
    /// Renders the empty state first, then asks for a message session. A missing or blank
    /// sessionToken counts as failure. In that case sending is disabled, the warning label and view
    /// error are shown, and no load is attempted. On success the first load runs non-silently.
    /// </summary>
    private async System.Threading.Tasks.Task StartAsync()
    {
        _viewError = null;
        RenderRows();
        var result = await _client.ExecuteAsync(() => _client.CreateMessageSessionAsync());
        // The form may have closed during the await. Touching controls after that point is
        // skipped.
        if (!IsAlive) return;
        var token = result?.Success == true ? result.Response?.JsonBody?.Value<string>("sessionToken") : null;
        if (string.IsNullOrWhiteSpace(token))
        {
            _sessionToken = null;
            _serviceLabel.Visible = true;
            _sendButton.Enabled = false;
            _viewError = AuthUiText.T("message.service_failed");
            RelayoutContent();
            RenderRows();
            SdkUi.Toast(this, AuthUiText.T("message.service_failed"), "warn");
            return;
        }
        _sessionToken = token;
        _serviceLabel.Visible = false;
        _sendButton.Enabled = true;
        RelayoutContent();
        await LoadAsync(silent: false);
    }

    /// <summary>
    /// Fetches the thread for the current token. A non-silent load shows a loading row and, on
    /// failure, replaces the thread with an error. A silent poll leaves the current view untouched
    /// on failure.
    /// </summary>
    private async System.Threading.Tasks.Task LoadAsync(bool silent)
    {
        if (string.IsNullOrWhiteSpace(_sessionToken) || _loading) return;
        _loading = true;
        try
        {
            if (!silent)
            {
                _viewError = null;
                RenderLoading();
            }
            var result = await _client.ExecuteAsync(() => _client.GetMessageThreadAsync(_sessionToken));
            if (!IsAlive) return;
            var data = result?.Success == true ? result.Response?.JsonBody : null;
            if (data == null)
            {
                if (!silent)
                {
                    _viewError = ApiErrorText.Format(result);
                    // Clearing the signature makes the next successful poll differ from it, so the
                    // thread is redrawn even if unchanged.
                    _messages.Clear();
                    _signature = string.Empty;
                    RenderRows();
                }
                return;
            }
            var rows = ParseMessages(data["thread"]);
            var signature = BuildSignature(rows);
            // A silent poll skips redrawing only if nothing changed and no error is showing. A
            // visible error always gets replaced by fresh data.
            if (silent && signature == _signature && string.IsNullOrEmpty(_viewError)) return;
            _signature = signature;
            _viewError = null;
            _messages.Clear();
            _messages.AddRange(rows);
            // Only user-triggered loads jump back to the start, so background polls keep the
            // reader's scroll position.
            if (!silent) _scrollToTopPending = true;
            RenderRows();
            // Runs after every load that redraws. Rows still unread on the server are sent again
            // each time.
            MarkRepliesRead();
        }
        catch (Exception ex)
        {
            if (!IsAlive) return;
            if (!silent)
            {
                _viewError = ex.Message;
                RenderRows();
            }
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>
    /// Tolerates partial JSON. A non-object thread or a missing messages array gives an empty list.
    /// Messages without a messageId and images without an id are skipped. A reply counts as read
    /// when buyerReadAt exists and is not JSON null. Messages, and each message's replies, are
    /// returned in ascending time.
    /// </summary>
    private static List<MessageRow> ParseMessages(JToken thread)
    {
        var rows = new List<MessageRow>();
        if (thread is not JObject root) return rows;
        if (root["messages"] is not JArray messages) return rows;
        foreach (var item in messages.OfType<JObject>())
        {
            var messageId = item.Value<string>("messageId");
            if (string.IsNullOrWhiteSpace(messageId)) continue;
            var row = new MessageRow
            {
                MessageId = messageId,
                Content = item.Value<string>("content") ?? string.Empty,
                CreatedAt = item.Value<string>("createdAt")
            };
            if (item["images"] is JArray images)
            {
                foreach (var img in images.OfType<JObject>())
                {
                    var id = img.Value<string>("id");
                    if (!string.IsNullOrWhiteSpace(id)) row.ImageIds.Add(id);
                }
            }
            if (item["replies"] is JArray replies)
            {
                foreach (var reply in replies.OfType<JObject>())
                {
                    row.Replies.Add(new ReplyRow
                    {
                        Content = reply.Value<string>("content") ?? string.Empty,
                        CreatedAt = reply.Value<string>("createdAt"),
                        Read = reply["buyerReadAt"] != null && reply["buyerReadAt"].Type != JTokenType.Null
                    });
                }
            }
            rows.Add(row);
        }
        rows.Sort((left, right) => CompareCreatedAt(left.CreatedAt, right.CreatedAt));
        foreach (var row in rows)
            row.Replies.Sort((left, right) => CompareCreatedAt(left.CreatedAt, right.CreatedAt));
        return rows;
    }

    /// <summary>
    /// Blank timestamps sort before any others, and two blanks are equal. When both sides parse as
    /// DateTimeOffset they compare chronologically. Otherwise the raw strings are compared
    /// ordinally, ignoring case.
    /// </summary>
    private static int CompareCreatedAt(string left, string right)
    {
        if (string.IsNullOrWhiteSpace(left) && string.IsNullOrWhiteSpace(right)) return 0;
        if (string.IsNullOrWhiteSpace(left)) return -1;
        if (string.IsNullOrWhiteSpace(right)) return 1;
        var leftParsed = DateTimeOffset.TryParse(left, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var leftValue);
        var rightParsed = DateTimeOffset.TryParse(right, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var rightValue);
        if (leftParsed && rightParsed) return leftValue.CompareTo(rightValue);
        return string.Compare(left, right, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Encodes each message id with its image and reply counts. Messages "a" with 1 image and 2
    /// replies and "b" with none give "a#1#2;b#0#0;". A change that keeps every id and count yields
    /// the same signature.
    /// </summary>
    private static string BuildSignature(List<MessageRow> rows)
    {
        var builder = new StringBuilder();
        foreach (var row in rows)
            builder.Append(row.MessageId).Append('#').Append(row.ImageIds.Count).Append('#').Append(row.Replies.Count).Append(';');
        return builder.ToString();
    }

    /// <summary>
    /// Copies the token first, so the background calls use the session that was current at render
    /// time. Each message with an unread reply gets its own fire-and-forget call, and any failure
    /// is ignored.
    /// </summary>
    private void MarkRepliesRead()
    {
        var token = _sessionToken;
        if (string.IsNullOrWhiteSpace(token)) return;
        foreach (var row in _messages)
        {
            if (!row.HasUnreadReply || string.IsNullOrWhiteSpace(row.MessageId)) continue;
            var messageId = row.MessageId;
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                try { await _client.MarkMessageReadAsync(token, messageId); }
                catch (Exception) { /* best-effort */ }
            });
        }
    }

    private void RenderLoading()
    {
        _stack.ClearRows();
        _stack.Row(CenteredLabel(AuthUiText.T("common.loading"), "secondary", SdkTheme.White));
        _stack.RecalculateHeight();
    }

    /// <summary>
    /// An error takes precedence over the thread, and an empty thread shows a placeholder.
    /// Otherwise each timeline item becomes a bubble, followed by a thumbnail row when it has
    /// images.
    /// </summary>
    private void RenderRows()
    {
        _stack.ClearRows();
        if (!string.IsNullOrEmpty(_viewError))
        {
            _stack.Row(CenteredLabel(_viewError, "danger", SdkTheme.White));
            _stack.RecalculateHeight();
            return;
        }
        if (_messages.Count == 0)
        {
            _stack.Row(CenteredLabel(AuthUiText.T("message.empty"), "secondary", SdkTheme.White));
            _stack.RecalculateHeight();
            return;
        }
        foreach (var item in BuildTimeline())
        {
            _stack.Row(BuildBubble(item.Mine ? AuthUiText.T("message.you") : AuthUiText.T("message.admin"), item.CreatedAt, item.Content, item.Mine));
            if (item.ImageIds != null && item.ImageIds.Count > 0)
                _stack.Row(BuildImageRow(item.ImageIds));
        }
        _stack.RecalculateHeight();
        if (_scrollToTopPending)
        {
            _scrollToTopPending = false;
            SdkUi.ScrollToStart(_host);
        }
    }

    /// <summary>
    /// Flattens messages and their replies into one list. Each message is "Mine", and replies are
    /// not. Index records the order of insertion.
    /// </summary>
    private List<TimelineItem> BuildTimeline()
    {
        var items = new List<TimelineItem>();
        var index = 0;
        foreach (var row in _messages)
        {
            items.Add(new TimelineItem
            {
                CreatedAt = row.CreatedAt,
                Content = row.Content,
                Mine = true,
                ImageIds = row.ImageIds,
                Index = index++
            });
            foreach (var reply in row.Replies)
            {
                items.Add(new TimelineItem
                {
                    CreatedAt = reply.CreatedAt,
                    Content = reply.Content,
                    Mine = false,
                    Index = index++
                });
            }
        }
        // Arguments are swapped so the newest item comes first, and blank times end up last. At
        // equal times, the user's own message goes before a reply, then insertion order decides.
        items.Sort((left, right) =>
        {
            var byTime = CompareCreatedAt(right.CreatedAt, left.CreatedAt);
            if (byTime != 0) return byTime;
            if (left.Mine != right.Mine) return left.Mine ? -1 : 1;
            return left.Index.CompareTo(right.Index);
        });
        return items;
    }

    private static Label CenteredLabel(string text, string kind, Color back)
    {
        var label = SdkUi.Text(text, kind, back);
        label.AutoSize = false;
        label.TextAlign = ContentAlignment.MiddleCenter;
        label.Height = SdkTheme.Px(80);
        return label;
    }

    /// <summary>
    /// The header line joins the sender with the formatted time when there is one. The bubble
    /// starts at maximum width so UpdateHeight has a size to work with before the row is laid out.
    /// </summary>
    private Control BuildBubble(string sender, string createdAt, string content, bool mine)
    {
        var fill = mine ? SdkTheme.BrandTint : SdkTheme.White;
        var row = new Panel { BackColor = SdkTheme.White };
        var bubble = new SdkCard
        {
            FillColor = fill,
            BorderColor = mine ? SdkTheme.BrandTintBorder : SdkTheme.CardBorder,
            Margin = new Padding(0)
        };
        bubble.Content.BackColor = fill;
        var meta = sender ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(createdAt))
            meta += " · " + AuthUiText.FormatDateTime(createdAt);
        bubble.Content.Row(SdkUi.Text(meta, "hint", fill));
        bubble.Content.Row(SdkUi.Text(content ?? string.Empty, "body", fill));
        bubble.Width = SdkTheme.Px(BubbleMaxWidth);
        bubble.UpdateHeight();
        row.Controls.Add(bubble);
        row.Height = bubble.Height + SdkTheme.Px(12);
        // The bubble is laid out now and again on every row resize, so its width tracks the scroll
        // host.
        row.Resize += (s, e) => LayoutBubble(row, bubble, mine);
        LayoutBubble(row, bubble, mine);
        return row;
    }

    /// <summary>
    /// Resizes the bubble within its width limits and grows the row to the bubble plus 12 px. Own
    /// messages go to the end edge and replies to the start edge.
    /// </summary>
    private static void LayoutBubble(Panel row, SdkCard bubble, bool mine)
    {
        var preferredWidth = Math.Max(SdkTheme.Px(BubbleMinWidth), (int)(row.Width * 0.72));
        var width = Math.Min(SdkTheme.Px(BubbleMaxWidth), preferredWidth);
        if (bubble.Width != width) bubble.Width = width;
        bubble.UpdateHeight();
        var height = bubble.Height + SdkTheme.Px(12);
        if (row.Height != height) row.Height = height;
        bubble.Location = new Point(
            mine ? SdkUi.EndX(row.Width, bubble.Width) : SdkUi.StartX(row.Width, bubble.Width),
            SdkTheme.Px(6));
    }

    /// <summary>
    /// Thumbnails are placed first and get their images later in the background. The flow sizes
    /// itself to its boxes and is aligned to the end edge.
    /// </summary>
    private Control BuildImageRow(List<string> imageIds)
    {
        var side = SdkTheme.Px(ChatImageSide);
        var row = new Panel { BackColor = SdkTheme.White };
        var flow = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            BackColor = SdkTheme.White,
            Margin = new Padding(0)
        };
        foreach (var id in imageIds)
        {
            var box = new PictureBox
            {
                Size = new Size(side, side),
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = SdkTheme.FieldFill,
                Margin = SdkTheme.Px(0, 0, 6, 0)
            };
            flow.Controls.Add(box);
            LoadChatImage(id, box);
        }
        row.Controls.Add(flow);
        row.Height = side + SdkTheme.Px(6);
        // Realigns both when the row resizes and when the flow grows, so the flow stays flush with
        // the end edge.
        row.Resize += (s, e) => flow.Location = new Point(SdkUi.EndX(row.Width, flow.Width), 0);
        flow.SizeChanged += (s, e) => flow.Location = new Point(SdkUi.EndX(row.Width, flow.Width), 0);
        return row;
    }

    /// <summary>
    /// Fetches and decodes the image off the UI thread, using the token captured when the call was
    /// made. A failed fetch, empty bytes or failed decode leaves the placeholder fill. The image is
    /// assigned on the UI thread, or disposed if the box or form is already gone.
    /// </summary>
    private void LoadChatImage(string imageId, PictureBox target)
    {
        var token = _sessionToken;
        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            byte[] data = null;
            try { data = await _client.GetMessageImageBytesAsync(token, imageId); }
            catch (Exception) { return; }
            if (data == null || data.Length == 0) return;
            var image = MessageImagePrep.Decode(data);
            if (image == null) return;
            RunOnUi(() =>
            {
                if (target.IsDisposed || IsDisposed) { image.Dispose(); return; }
                target.Image = image;
            });
        });
    }

    private void ChooseImages()
    {
        // Only as many files as free slots are taken. With 2 slots left and 5 files picked, the
        // first 2 are kept and a limit toast is shown.
        var remaining = MessageRules.MaxImages - _pending.Count;
        if (remaining <= 0)
        {
            SdkUi.Toast(this, AuthUiText.T("message.image_limit"), "warn");
            return;
        }
        using var dialog = new OpenFileDialog
        {
            Multiselect = true,
            Filter = "Images (*.jpg;*.jpeg;*.png;*.webp)|*.jpg;*.jpeg;*.png;*.webp|All files (*.*)|*.*"
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        var selected = dialog.FileNames.Take(remaining).ToArray();
        if (dialog.FileNames.Length > remaining)
            SdkUi.Toast(this, AuthUiText.T("message.image_limit"), "warn");
        AddImages(selected);
    }

    /// <summary>
    /// Rebuilds the attach row from _pending, disposing the old thumbnails and their images. A full
    /// rebuild keeps the index captured by each remove button equal to its list position after any
    /// removal. The composer height is recalculated before relayout because the row's visibility
    /// may have changed.
    /// </summary>
    private void RefreshAttachRow()
    {
        foreach (Control c in _attachRow.Controls.Cast<Control>().ToList())
        {
            foreach (var inner in c.Controls.Cast<Control>())
            {
                if (inner is PictureBox pb && pb.Image != null) pb.Image.Dispose();
            }
            c.Dispose();
        }
        _attachRow.Controls.Clear();
        for (var i = 0; i < _pending.Count; i++)
            _attachRow.Controls.Add(BuildAttachThumb(i, _pending[i]));
        _attachRow.Visible = _pending.Count > 0;
        _composer.RecalculateHeight();
        RelayoutContent();
    }

    private Control BuildAttachThumb(int index, MessageImageUpload upload)
    {
        var side = SdkTheme.Px(AttachSide);
        var holder = new Panel
        {
            Size = new Size(side, side),
            BackColor = SdkTheme.FieldFill,
            Margin = SdkTheme.Px(0, 0, 8, 0)
        };
        var img = MessageImagePrep.Decode(upload.Data);
        var pic = new PictureBox
        {
            Dock = DockStyle.Fill,
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = SdkTheme.FieldFill,
            Image = img
        };
        holder.Controls.Add(pic);
        // The remove button captures its thumbnail's index. RefreshAttachRow rebuilds every
        // thumbnail after a change, so the index stays valid.
        var remove = new SdkButton("✕", SdkButtonKind.Ghost, (s, e) => RemoveImage(index))
        {
            Size = new Size(SdkTheme.Px(20), SdkTheme.Px(20)),
            Font = SdkTheme.Font(8f, true)
        };
        holder.Controls.Add(remove);
        remove.Location = new Point(SdkUi.EndX(holder.Width, remove.Width), 0);
        // Raises the button above the docked picture that fills the holder.
        remove.BringToFront();
        return holder;
    }

    private void RemoveImage(int index)
    {
        // Ignores an index that is already out of range.
        if (index < 0 || index >= _pending.Count) return;
        _pending.RemoveAt(index);
        RefreshAttachRow();
    }

    /// <summary>
    /// Validates the content before checking the session, so content errors are reported even
    /// without a token. The pending list is copied, so the images being sent stay fixed during the
    /// await. On success the input and attachments are cleared and a non-silent reload follows. On
    /// failure both are kept so the user can retry, and a null result is reported as a network
    /// error.
    /// </summary>
    private async System.Threading.Tasks.Task SendAsync()
    {
        if (_sending) return;
        string content;
        try { content = MessageRules.PrepareContent(_input.Text); }
        catch (MessageUploadException ex)
        {
            SdkUi.Toast(this, AuthUiText.T(ex.Key), "warn");
            return;
        }
        if (string.IsNullOrWhiteSpace(_sessionToken))
        {
            SdkUi.Toast(this, AuthUiText.T("message.service_failed"), "warn");
            return;
        }
        _sending = true;
        _sendButton.Enabled = false;
        SdkUi.Toast(this, AuthUiText.T("message.sending"), "info");
        try
        {
            var images = _pending.ToList();
            var result = await _client.ExecuteAsync(() => _client.SendMessageAsync(_sessionToken, content, images));
            if (!IsAlive) return;
            if (result?.Success == true)
            {
                _input.Text = string.Empty;
                _pending.Clear();
                RefreshAttachRow();
                UpdateCounter();
                SdkUi.Toast(this, AuthUiText.T("message.sent"), "success");
                await LoadAsync(silent: false);
            }
            else
            {
                SdkUi.Toast(this, result == null ? AuthUiText.T("err.network_error") : ApiErrorText.Format(result), "error");
            }
        }
        catch (MessageUploadException ex)
        {
            SdkUi.Toast(this, AuthUiText.T(ex.Key), "warn");
        }
        finally
        {
            _sending = false;
            // The button is re-enabled only while the form is still alive.
            if (IsAlive) _sendButton.Enabled = true;
        }
    }

    /// <summary>
    /// Shows the current length over the maximum, and reads 0 while _input is unset.
    /// </summary>
    private string CounterText()
        => (_input?.Text.Length ?? 0) + "/" + MessageRules.MaxContentLength;

    private void UpdateCounter()
    {
        if (_counter == null) return;
        _counter.Text = CounterText();
    }

    private sealed class MessageRow
    {
        public string MessageId;
        public string Content;
        public string CreatedAt;
        public readonly List<string> ImageIds = new();
        public readonly List<ReplyRow> Replies = new();
        /// <summary>
        /// True if at least one reply lacks a buyerReadAt value.
        /// </summary>
        public bool HasUnreadReply => Replies.Any(r => !r.Read);
    }

    private sealed class ReplyRow
    {
        public string Content;
        public string CreatedAt;
        public bool Read;
    }

    /// <summary>
    /// One entry in the drawn timeline. Index is the tiebreaker for items with equal time and side.
    /// ImageIds is set only for the user's own messages.
    /// </summary>
    private sealed class TimelineItem
    {
        public string CreatedAt;
        public string Content;
        public bool Mine;
        public List<string> ImageIds;
        public int Index;
    }
}
