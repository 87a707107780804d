/*
 * Loads the signed-in user's notices through the client's account, keeps them in a list sorted
 * newest first, and redraws the whole page from that list, a loading flag and an error text. The
 * constructor draws a first loading page and hands an initial load to RunWhenReady. Once the form
 * is shown, a 30-second timer starts silent reloads. LoadAsync gives back any load still running
 * instead of starting a second one. Marking one notice or all notices read triggers a silent
 * reload when it succeeds.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;

using Newtonsoft.Json.Linq;
using BelriLia.Client.Core;

namespace BelriLia.Sdk.Ui
{
    public class ElsaZaNoticesForm : SdkBaseForm
    {
        /// <summary>
        /// 30000 ms gives one silent poll every 30 seconds.
        /// </summary>
        private const int PollIntervalMs = 30000;

        private readonly ElsaZaClient _client;
        private readonly SdkStack _stack;
        private readonly List<NoticeRow> _rows = new List<NoticeRow>();
        private readonly Timer _pollTimer;
        private readonly string _subtitle;
        /// <summary>
        /// Starts true so the constructor's first RenderPage shows the loading card before any data
        /// arrives.
        /// </summary>
        private bool _loading = true;
        /// <summary>
        /// Any non-blank value makes RenderPage show only the error card in place of rows.
        /// </summary>
        private string _error;
        /// <summary>
        /// The most recently started load, which LoadAsync reuses while it is still incomplete.
        /// </summary>
        private Task<bool> _loadTask;

        public ElsaZaNoticesForm(ElsaZaClient client)
            : this(client, null)
        {
        }

        public ElsaZaNoticesForm(ElsaZaClient client, string subtitle)
        {
            _client = client ?? throw new ArgumentNullException("client");
            // A null, empty or whitespace subtitle falls back to the localized default.
            _subtitle = string.IsNullOrWhiteSpace(subtitle) ? AuthUiText.T("notices.subtitle") : subtitle;
            SdkUi.ApplyFormStyle(this, AuthUiText.T("action.notices"), 560, 560);
            Panel scroll = SdkUi.ScrollHost(out _stack);
            Controls.Add(scroll);
            // _pollTimer is still unset here and _loading is true, so this draws the loading card
            // only.
            RenderPage();
            _pollTimer = new Timer();
            _pollTimer.Interval = PollIntervalMs;
            // Because LoadAsync returns a load that is still running, a tick during a slow request
            // waits on it rather than stacking a second request.
            _pollTimer.Tick += async delegate { await LoadAsync(true); };
            // The timer runs only between Shown and FormClosed.
            Shown += delegate { _pollTimer.Start(); };
            FormClosed += delegate { _pollTimer.Stop(); };
            RunWhenReady(async delegate { await LoadAsync(); });
        }

        public string LoadError
        {
            get { return _error; }
        }

        public int RowCount
        {
            get { return _rows.Count; }
        }

        public IReadOnlyList<NoticeRow> Rows
        {
            get { return _rows; }
        }

        protected override void RelayoutContent()
        {
            ElsaZaFormLayout.Relayout(this, _stack);
        }

        protected override void RebuildForDpi()
        {
            RenderPage();
        }

        /// <summary>
        /// A caller arriving mid-load gets the running task whatever its silent flag is. For
        /// example, a Refresh click during a silent poll waits on that poll and shows no loading
        /// card.
        /// </summary>
        public Task<bool> LoadAsync(bool silent = false)
        {
            if (_loadTask != null && !_loadTask.IsCompleted)
            {
                return _loadTask;
            }
            _loadTask = LoadCoreAsync(silent);
            return _loadTask;
        }

        private async Task<bool> LoadCoreAsync(bool silent)
        {
            // The account is read once, so the request delegate uses the same instance that was
            // checked for null.
            AuthClient account = _client.Account;
            // A missing account ends loading with an error even for silent calls, because no
            // request can be made.
            if (account == null)
            {
                _loading = false;
                _error = AuthUiText.T("err.sdk_not_initialized");
                RenderPage();
                return false;
            }
            // Silent loads keep the current rows and error on screen instead of switching to the
            // loading card.
            if (!silent)
            {
                _loading = true;
                _error = null;
                RenderPage();
            }
            try
            {
                ApiResult result = await _client.ExecuteAsync(delegate { return account.GetUserNoticesAsync(1, 50); });
                // The form may have closed during the await. The finally block still runs but
                // skips rendering once IsAlive is false.
                if (!IsAlive)
                {
                    return false;
                }
                // A failed silent poll leaves the previous rows and error untouched, so one bad
                // poll does not empty the list.
                if (!result.Success)
                {
                    if (!silent)
                    {
                        _error = ApiErrorText.Format(result);
                        _rows.Clear();
                    }
                    return false;
                }

                // A missing body, a missing items key or a non-array value gives null, which
                // leaves the list empty and shows the empty card.
                JArray items = result.Response?.JsonBody?["items"] as JArray;
                _rows.Clear();
                if (items != null)
                {
                    foreach (JToken item in items)
                    {
                        // From returns null for entries without a noticeId, and those entries are
                        // skipped.
                        NoticeRow row = NoticeRow.From(item);
                        if (row != null)
                        {
                            _rows.Add(row);
                        }
                    }
                }
                // This compares CreatedAt as text, not as parsed times. Passing right before left
                // gives descending order, and blank timestamps, mapped to empty text, sort last.
                _rows.Sort(delegate(NoticeRow left, NoticeRow right)
                {
                    return right.CreatedAtSort.CompareTo(left.CreatedAtSort);
                });
                // A successful load, silent or not, clears any earlier error.
                _error = null;
                return true;
            }
            catch (Exception ex)
            {
                // Exceptions during silent polls are swallowed without changing the shown error.
                if (!silent)
                {
                    _error = ex.Message;
                }
                return false;
            }
            finally
            {
                // Both branches re-render a live form, so silent polls still refresh the rows.
                // Only non-silent loads clear the loading flag, since only they set it.
                if (!silent)
                {
                    _loading = false;
                    if (IsAlive)
                    {
                        RenderPage();
                    }
                }
                else if (IsAlive)
                {
                    RenderPage();
                }
            }
        }

        /// <summary>
        /// Returns false without any request for a null row, a row with no id or a row already
        /// read. On success a silent reload refreshes the unread markers.
        /// </summary>
        public async Task<bool> MarkReadAsync(NoticeRow row)
        {
            if (row == null || string.IsNullOrWhiteSpace(row.NoticeId) || row.Read)
            {
                return false;
            }
            AuthClient account = _client.Account;
            if (account == null)
            {
                return false;
            }
            ApiResult result = await _client.ExecuteAsync(delegate
            {
                return account.MarkUserNoticesReadAsync(new[] { row.NoticeId });
            });
            if (!result.Success)
            {
                SdkUi.Toast(this, ApiErrorText.Format(result), "error");
                return false;
            }
            await LoadAsync(true);
            return true;
        }

        /// <summary>
        /// Calls MarkUserNoticesReadAsync with no ids. A missing account returns without a toast. A
        /// silent reload follows only a success.
        /// </summary>
        private async Task MarkAllReadAsync()
        {
            AuthClient account = _client.Account;
            if (account == null)
            {
                return;
            }
            ApiResult result = await _client.ExecuteAsync(delegate
            {
                return account.MarkUserNoticesReadAsync();
            });
            if (result.Success)
            {
                SdkUi.Toast(this, AuthUiText.T("notices.marked"), "success");
                await LoadAsync(true);
            }
            else
            {
                SdkUi.Toast(this, ApiErrorText.Format(result), "error");
            }
        }

        /// <summary>
        /// Async continuations and DPI rebuilds can arrive after the form is closed, so a disposed
        /// form is left alone.
        /// </summary>
        public void RenderPage()
        {
            if (IsDisposed || Disposing)
            {
                return;
            }
            Text = AuthUiText.T("action.notices");
            SdkUi.ApplyFormStyle(this, AuthUiText.T("action.notices"), 560, 560);
            // Every render clears the stack and builds new cards and buttons, so no control
            // survives between renders.
            _stack.ClearRows();

            SdkStack top;
            SdkCard topCard = SdkUi.Card(out top);
            topCard.Margin = new Padding(0, 0, 0, SdkTheme.SpaceCardGap);
            _stack.Row(topCard);
            top.Row(SdkUi.SectionTitle(AuthUiText.T("action.notices"), _subtitle));
            top.Row(SdkUi.HRow(SdkTheme.Px(36),
                new SdkButton(AuthUiText.T("notices.mark_all"), SdkButtonKind.Secondary, async delegate
                {
                    await MarkAllReadAsync();
                }) { Width = SdkTheme.Px(110), Height = SdkTheme.Px(30), AutoFitWidth = true },
                new SdkButton(AuthUiText.T("common.refresh"), SdkButtonKind.Secondary, async delegate
                {
                    await LoadAsync();
                }) { Width = SdkTheme.Px(90), Height = SdkTheme.Px(30), AutoFitWidth = true },
                new SdkButton(AuthUiText.T("common.close"), SdkButtonKind.Ghost, delegate
                {
                    Close();
                }) { Width = SdkTheme.Px(80), Height = SdkTheme.Px(30), AutoFitWidth = true }));

            // The count line appears only when rows loaded with no error. The tap hint is added
            // only if at least one row is unread.
            if (!_loading && string.IsNullOrWhiteSpace(_error) && _rows.Count > 0)
            {
                int unread = 0;
                foreach (NoticeRow row in _rows)
                {
                    if (!row.Read)
                    {
                        unread++;
                    }
                }
                top.Row(SdkUi.Text(AuthUiText.T("notices.count", _rows.Count), "secondary", SdkTheme.White));
                if (unread > 0)
                {
                    top.Row(SdkUi.Text(AuthUiText.T("notices.tap_hint"), "hint", SdkTheme.White));
                }
            }

            // Loading, error and empty are checked in that order and each excludes the later ones.
            // Each state ends with RecalculateHeight before returning, so the scroll height
            // matches the single card.
            if (_loading)
            {
                SdkStack loading;
                SdkCard loadingCard = SdkUi.Card(out loading);
                _stack.Row(loadingCard);
                loading.Row(SdkUi.Text(AuthUiText.T("common.loading"), "secondary", SdkTheme.White));
                _stack.RecalculateHeight();
                return;
            }
            if (!string.IsNullOrWhiteSpace(_error))
            {
                SdkStack error;
                SdkCard errorCard = SdkUi.Card(out error);
                _stack.Row(errorCard);
                error.Row(SdkUi.Text(_error, "danger", SdkTheme.White));
                _stack.RecalculateHeight();
                return;
            }
            if (_rows.Count == 0)
            {
                SdkStack empty;
                SdkCard emptyCard = SdkUi.Card(out empty);
                _stack.Row(emptyCard);
                empty.Row(SdkUi.Text(AuthUiText.T("notices.empty"), "secondary", SdkTheme.White));
                _stack.RecalculateHeight();
                return;
            }

            foreach (NoticeRow row in _rows)
            {
                _stack.Row(BuildNoticeRow(row));
            }
            _stack.RecalculateHeight();
        }

        /// <summary>
        /// Unread rows get a red dot before the title. The content line is added only when it is
        /// non-blank.
        /// </summary>
        private Control BuildNoticeRow(NoticeRow row)
        {
            SdkStack body;
            SdkCard card = SdkUi.Card(out body);
            List<Control> headerCells = new List<Control>();
            if (!row.Read)
            {
                headerCells.Add(SdkUi.Text("●", "danger", SdkTheme.White));
            }
            headerCells.Add(SdkUi.Text(row.Title, "title"));
            headerCells.Add(SdkUi.Text(AuthUiText.FormatDateTime(row.CreatedAt), "hint"));
            body.Row(SdkUi.HRow(SdkTheme.Px(30), headerCells.ToArray()));
            if (!string.IsNullOrWhiteSpace(row.Content))
            {
                body.Row(SdkUi.Text(row.Content, "secondary", SdkTheme.White));
            }
            // The handler is attached to the card and all its children, so a click anywhere on the
            // card marks this row read.
            BindClick(card, async delegate
            {
                await MarkReadAsync(row);
            });
            return card;
        }

        /// <summary>
        /// Recurses only over the children present at call time. Controls added later get neither
        /// the handler nor the hand cursor.
        /// </summary>
        private static void BindClick(Control root, EventHandler handler)
        {
            if (root == null)
            {
                return;
            }
            root.Cursor = Cursors.Hand;
            root.Click += handler;
            foreach (Control child in root.Controls)
            {
                BindClick(child, handler);
            }
        }

        /// <summary>
        /// Properties can be set only inside the class, so rows are built through From and do not
        /// change afterwards.
        /// </summary>
        public sealed class NoticeRow
        {
            public string NoticeId { get; private set; }
            public string Type { get; private set; }
            public string Title { get; private set; }
            public string Content { get; private set; }
            public bool Read { get; private set; }
            public string CreatedAt { get; private set; }

            /// <summary>
            /// Maps whitespace-only timestamps to empty text so they compare equal and sort after
            /// every real timestamp.
            /// </summary>
            internal string CreatedAtSort
            {
                get { return string.IsNullOrWhiteSpace(CreatedAt) ? string.Empty : CreatedAt; }
            }

            /// <summary>
            /// Returns null for a missing item or a blank noticeId, and the caller skips such
            /// results.
            /// </summary>
            internal static NoticeRow From(JToken item)
            {
                if (item == null)
                {
                    return null;
                }
                string id = item.Value<string>("noticeId");
                if (string.IsNullOrWhiteSpace(id))
                {
                    return null;
                }
                // A missing title or content becomes empty text. Read is true only for an explicit
                // true, so a missing or null read counts as unread.
                return new NoticeRow
                {
                    NoticeId = id,
                    Type = item.Value<string>("type"),
                    Title = item.Value<string>("title") ?? string.Empty,
                    Content = item.Value<string>("content") ?? string.Empty,
                    Read = item.Value<bool?>("read") == true,
                    CreatedAt = item.Value<string>("createdAt")
                };
            }
        }
    }
}
