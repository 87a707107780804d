/*
 * Turns one JSON product object into a clickable radio-style option card, and provides static
 * helpers that build the card's text and a plain result object for a store purchase. The
 * constructor reads every displayed value from the JSON once, through the text helpers, and keeps
 * it in read-only properties. Painting then lays out the letter tile, radio dot, price and name
 * block from those stored values. The card never selects itself: a click, Space or Enter raises
 * SelectRequested, and the owner must set Selected, which repaints. Whether the recommended badge
 * sits beside the name is decided on each paint and exposed through BadgeInline.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace BelriLia.Sdk.Ui
{
    /// <summary>
    /// 商品购买选项卡：软圆角字母色块 + 名称/权限/价格 + 单选圆点，整卡可点。
    /// 推荐徽标跟在名称后（横排够放就与名称同排，放不下才换到副行）。
    /// </summary>
    public sealed class MicrosoftProductOptionCard : Control
    {
        /// <summary>
        /// Design sizes are unscaled units; each one goes through SdkTheme.Px where it is used, so
        /// the whole layout scales together.
        /// </summary>
        private const int DesignHeight = 76;
        private const int DesignTile = 42;
        private const int DesignPadX = 14;
        private const int DesignGap = 13;
        private const int DesignRadio = 17;
        private const int DesignTileRadius = 10;
        private static readonly Color IdleRing = SdkTheme.Hex("#A7B4C4");

        /// <summary>
        /// Changed only through the Selected setter, which repaints when the value really changes.
        /// </summary>
        private bool _selected;
        private bool _hover;

        /// <summary>
        /// Raised by Choose; the card does not set Selected itself, so a handler has to do that
        /// before the selection shows.
        /// </summary>
        public event EventHandler SelectRequested;

        public MicrosoftProductOptionCard(JObject product)
        {
            // UserPaint with AllPaintingInWmPaint and double buffering means OnPaint draws
            // everything; ResizeRedraw is needed because every position depends on Width and
            // Height; Selectable lets the card take keyboard focus.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                     | ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.UserPaint, true);
            // The product must not be null, because it is indexed here before any helper's null
            // check runs; a missing lookupKey becomes an empty string rather than null.
            LookupKey = ((string)product["lookupKey"] ?? string.Empty).Trim();
            ProductTitle = MicrosoftProductText.DisplayName(product);
            MetaText = MicrosoftProductText.DescribeGrant(product);
            PriceText = MicrosoftProductText.FormatMarketPrice(product);
            Recommended = MicrosoftProductText.IsRecommended(product);
            // An empty BadgeText is what tells DrawTexts to skip the badge entirely.
            BadgeText = Recommended ? AuthUiText.T("purchase.recommended") : string.Empty;
            TileLetter = FirstLetter(ProductTitle);
            // Only the height is fixed here; the width is left to the parent layout.
            Height = SdkTheme.Px(DesignHeight);
            TabStop = true;
            Cursor = Cursors.Hand;
            BackColor = SdkTheme.PageBg;
            AccessibleRole = AccessibleRole.RadioButton;
            // Screen readers hear the title, followed by the price when there is one.
            AccessibleName = string.IsNullOrEmpty(PriceText) ? ProductTitle : ProductTitle + " " + PriceText;
        }

        public string LookupKey { get; private set; }
        public string ProductTitle { get; private set; }
        public string MetaText { get; private set; }
        public string PriceText { get; private set; }
        public bool Recommended { get; private set; }
        public string BadgeText { get; private set; }
        public string TileLetter { get; private set; }

        /// <summary>
        /// Reflects the layout from the most recent paint only; before the first paint it reads
        /// true from the field initializer, even when there is no badge.
        /// </summary>
        public bool BadgeInline
        {
            get { return _badgeInline; }
        }

        public bool Selected
        {
            get { return _selected; }
            set
            {
                // Skipping equal values avoids a needless repaint when the owner assigns the same
                // state again.
                if (_selected == value)
                {
                    return;
                }
                _selected = value;
                Invalidate();
            }
        }

        /// <summary>
        /// Only raises SelectRequested, and does nothing when no handler is attached.
        /// </summary>
        public void Choose()
        {
            EventHandler handler = SelectRequested;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            Choose();
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            _hover = true;
            Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            _hover = false;
            Invalidate();
        }

        /// <summary>
        /// Claiming Space and Return as input keys makes them reach OnKeyDown instead of being
        /// handled by the form as dialog keys.
        /// </summary>
        protected override bool IsInputKey(Keys keyData)
        {
            if (keyData == Keys.Space || keyData == Keys.Return)
            {
                return true;
            }
            return base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // The key is marked handled and returns before the base call, so no other handling
            // runs for it.
            if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Return)
            {
                Choose();
                e.Handled = true;
                return;
            }
            base.OnKeyDown(e);
        }

        /// <summary>
        /// The focus ring depends on Focused at paint time, so gaining or losing focus must trigger
        /// a repaint.
        /// </summary>
        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            Invalidate();
        }

        protected override void OnLostFocus(EventArgs e)
        {
            base.OnLostFocus(e);
            Invalidate();
        }

        protected override void OnPaintBackground(PaintEventArgs pevent)
        {
            // 全部在 OnPaint 里自绘，避免闪烁。
        }

        /// <summary>
        /// The background override is empty, so the first fill here must cover the whole client
        /// rectangle, or stale pixels would show outside the rounded corners.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics graphics = e.Graphics;
            // The backdrop is filled without antialiasing so the square area is fully covered;
            // antialiasing is turned on afterwards only for the curved shapes.
            graphics.SmoothingMode = SmoothingMode.None;
            using (SolidBrush backdrop = new SolidBrush(SdkPaint.Backdrop(this)))
            {
                graphics.FillRectangle(backdrop, ClientRectangle);
            }
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.PixelOffsetMode = PixelOffsetMode.Half;

            // Clamping to 1 keeps the rectangle non-empty even when the control has zero size.
            Rectangle body = new Rectangle(0, 0, Math.Max(1, Width), Math.Max(1, Height));
            int cardRadius = SdkTheme.RadiusCard;
            // Selection wins over hover, and hover wins over the plain white surface.
            Color surface = _selected ? SdkTheme.BrandTint : (_hover ? SdkTheme.ButtonHover : SdkTheme.White);
            Color border = _selected ? SdkTheme.Brand : SdkTheme.CardBorder;
            // The border is drawn as a filled shape with the surface filled 1 px inside it, with
            // the radius reduced by 1 (for example 12 becomes 11), which leaves a 1 px ring
            // without stroking a pen.
            SdkPaint.FillRounded(graphics, body, cardRadius, border);
            SdkPaint.FillRounded(graphics, Inset(body, 1), Math.Max(0, cardRadius - 1), surface);

            // The tile is centered vertically; with height 76 and tile 42 at scale 1, its top is
            // (76 - 42) / 2 = 17.
            Rectangle tileRect = new Rectangle(SdkTheme.Px(DesignPadX),
                                               (Height - SdkTheme.Px(DesignTile)) / 2,
                                               SdkTheme.Px(DesignTile),
                                               SdkTheme.Px(DesignTile));
            DrawTile(graphics, tileRect);

            int radioSize = SdkTheme.Px(DesignRadio);
            // The radio mirrors the tile's left padding on the right; at scale 1 and width 400, x
            // = 400 - 14 - 17 = 369.
            Rectangle radioRect = new Rectangle(Width - SdkTheme.Px(DesignPadX) - radioSize,
                                                (Height - radioSize) / 2, radioSize, radioSize);
            DrawRadio(graphics, radioRect);

            int priceWidth = string.IsNullOrEmpty(PriceText)
                ? 0 : TextRenderer.MeasureText(PriceText, _priceFont).Width;
            // priceLeft is the right edge of the price text, 12 scaled units left of the radio;
            // the price is right-aligned so that it ends there.
            int priceLeft = radioRect.Left - SdkTheme.Px(12);
            if (priceWidth > 0)
            {
                Rectangle priceRect = new Rectangle(priceLeft - priceWidth, 0, priceWidth, Height);
                TextRenderer.DrawText(graphics, PriceText, _priceFont, priceRect,
                                      _selected ? SdkTheme.BrandInk : SdkTheme.Ink,
                                      TextFormatFlags.Right | TextFormatFlags.VerticalCenter
                                      | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
            }

            int textLeft = tileRect.Right + SdkTheme.Px(DesignGap);
            // 文字区与价格之间留出 8 的空当。
            int textRight = priceWidth > 0 ? (priceLeft - priceWidth) - SdkTheme.Px(8) : priceLeft;
            DrawTexts(graphics, textLeft, textRight);

            // The focus ring is drawn last, so it sits on top of the card border.
            if (Focused)
            {
                using (GraphicsPath rim = SdkPaint.Rounded(body, cardRadius))
                using (Pen focusPen = new Pen(SdkTheme.BrandTintBorder, Math.Max(1f, SdkTheme.PxF(1.5f))))
                {
                    graphics.DrawPath(focusPen, rim);
                }
            }
        }

        /// <summary>
        /// A selected tile shows a tinted 1 px rim around a white face; an unselected tile is a
        /// solid tint. The letter keeps the same ink in both cases.
        /// </summary>
        private void DrawTile(Graphics graphics, Rectangle tileRect)
        {
            int radius = SdkTheme.Px(DesignTileRadius);
            if (_selected)
            {
                SdkPaint.FillRounded(graphics, tileRect, radius, SdkTheme.BrandTintBorder);
                SdkPaint.FillRounded(graphics, Inset(tileRect, 1), Math.Max(0, radius - 1), SdkTheme.White);
            }
            else
            {
                SdkPaint.FillRounded(graphics, tileRect, radius, SdkTheme.BrandTint);
            }
            TextRenderer.DrawText(graphics, TileLetter, _tileFont, tileRect, SdkTheme.BrandInk,
                                  TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter
                                  | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
        }

        /// <summary>
        /// Always draws a white disc with a ring, using the brand color when selected; only a
        /// selected card also gets a filled center dot.
        /// </summary>
        private void DrawRadio(Graphics graphics, Rectangle radioRect)
        {
            using (GraphicsPath dot = new GraphicsPath())
            {
                dot.AddEllipse(radioRect);
                using (SolidBrush fill = new SolidBrush(SdkTheme.White))
                {
                    graphics.FillPath(fill, dot);
                }
                using (Pen ring = new Pen(_selected ? SdkTheme.Brand : IdleRing, Math.Max(1f, SdkTheme.PxF(1.5f))))
                {
                    graphics.DrawPath(ring, dot);
                }
            }
            if (!_selected)
            {
                return;
            }
            int dotSize = SdkTheme.Px(8);
            // Integer centering; a radio of 17 with a dot of 8 puts the dot at offset (17 - 8) / 2
            // = 4.
            Rectangle inner = new Rectangle(radioRect.X + (radioRect.Width - dotSize) / 2,
                                            radioRect.Y + (radioRect.Height - dotSize) / 2,
                                            dotSize, dotSize);
            using (GraphicsPath fill = new GraphicsPath())
            using (SolidBrush brush = new SolidBrush(SdkTheme.Brand))
            {
                fill.AddEllipse(inner);
                graphics.FillPath(brush, fill);
            }
        }

        /// <summary>
        /// Lays out the title, meta text and badge between textLeft and textRight as one vertically
        /// centered block, and records the inline decision in _badgeInline.
        /// </summary>
        private void DrawTexts(Graphics graphics, int textLeft, int textRight)
        {
            // 名称 + meta 的整体区块在按钮内上下居中；有徽标时它与名称同排。
            int availableWidth = Math.Max(SdkTheme.Px(40), textRight - textLeft);
            // availableWidth is floored at 40 scaled units, so in a very narrow card the text can
            // run past textRight.
            int titleHeight = TextRenderer.MeasureText(ProductTitle, _nameFont).Height;
            int titleWidth = TextRenderer.MeasureText(ProductTitle, _nameFont).Width;
            int metaHeight = string.IsNullOrEmpty(MetaText)
                ? 0 : TextRenderer.MeasureText(MetaText, _metaFont).Height;

            int badgeWidth = 0;
            int badgeHeight = 0;
            if (!string.IsNullOrEmpty(BadgeText))
            {
                Size measured = TextRenderer.MeasureText(BadgeText, _badgeFont);
                // DesignPadX is added as the badge's total horizontal padding, which gives 7 on
                // each side once the text is centered; the height is at least 18.
                badgeWidth = measured.Width + SdkTheme.Px(DesignPadX);
                badgeHeight = Math.Max(SdkTheme.Px(18), measured.Height + SdkTheme.Px(2));
            }

            // 横排放得下就与名称同排；放不下才单独占副行。
            bool badgeInline = badgeWidth > 0 && availableWidth - (badgeWidth + SdkTheme.Px(7)) >= titleWidth;
            // Example: with availableWidth 200, a badge width of 50 and the gap of 7, the badge
            // stays inline only if the title measures 143 or less.
            _badgeInline = badgeInline;
            // The subtitle row takes the meta height, or the badge height when the badge wraps,
            // whichever is larger; it is zero when neither is present.
            int subtitleHeight = Math.Max(metaHeight, (badgeWidth > 0 && !badgeInline) ? badgeHeight : 0);
            // Example: title 19 and subtitle 16 give a block of 19 + 3 + 16 = 38, which in a
            // height of 76 starts at (76 - 38) / 2 = 19.
            int blockHeight = titleHeight + (subtitleHeight > 0 ? SdkTheme.Px(3) + subtitleHeight : 0);
            int blockTop = Math.Max(0, (Height - blockHeight) / 2);

            // An inline badge takes its width plus the gap away from the name, which then gets cut
            // with an ellipsis; the name width never drops below 20.
            int nameWidth = Math.Max(SdkTheme.Px(20), availableWidth - (badgeInline ? badgeWidth + SdkTheme.Px(7) : 0));
            Rectangle titleRect = new Rectangle(textLeft, blockTop, nameWidth, titleHeight);
            TextRenderer.DrawText(graphics, ProductTitle, _nameFont, titleRect, SdkTheme.Ink,
                                  TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);

            if (badgeInline)
            {
                // The badge follows the width the title actually draws at, not nameWidth, so it
                // sits close to a short title; it is centered on the title line.
                int drawnTitleWidth = Math.Min(nameWidth, titleWidth);
                Rectangle inlineBadge = new Rectangle(textLeft + drawnTitleWidth + SdkTheme.Px(7),
                                                      blockTop + Math.Max(0, (titleHeight - badgeHeight) / 2),
                                                      badgeWidth, badgeHeight);
                DrawBadge(graphics, inlineBadge);
            }

            // With no meta text and no wrapped badge, the title line is the whole block.
            if (subtitleHeight <= 0)
            {
                return;
            }
            int subtitleTop = blockTop + titleHeight + SdkTheme.Px(3);
            int metaDrawnWidth = 0;
            if (metaHeight > 0)
            {
                // The meta width is clipped to availableWidth so that a wrapped badge can be
                // placed just after the visible meta text.
                metaDrawnWidth = Math.Min(availableWidth,
                                          TextRenderer.MeasureText(MetaText, _metaFont).Width);
                Rectangle metaRect = new Rectangle(textLeft,
                                                   subtitleTop + Math.Max(0, (subtitleHeight - metaHeight) / 2),
                                                   availableWidth, metaHeight);
                TextRenderer.DrawText(graphics, MetaText, _metaFont, metaRect, SdkTheme.Muted,
                                      TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine
                                      | TextFormatFlags.NoPrefix);
            }
            // An inline badge has already been drawn, and an empty badge needs nothing.
            if (badgeInline || badgeWidth <= 0)
            {
                return;
            }
            // A wrapped badge follows the meta text after a gap of 7; if it would pass textRight
            // it is pulled left to end there, but never before textLeft, and then it sits over the
            // meta text.
            int subBadgeLeft = textLeft + (metaDrawnWidth > 0 ? metaDrawnWidth + SdkTheme.Px(7) : 0);
            if (subBadgeLeft + badgeWidth > textRight)
            {
                subBadgeLeft = Math.Max(textLeft, textRight - badgeWidth);
            }
            Rectangle badgeRect = new Rectangle(subBadgeLeft,
                                                subtitleTop + Math.Max(0, (subtitleHeight - badgeHeight) / 2),
                                                badgeWidth, badgeHeight);
            DrawBadge(graphics, badgeRect);
        }

        /// <summary>
        /// Draws a pill with a radius of half its height. A selected card gets solid brand color
        /// with white text; otherwise the pill is a tint with a 1 px tinted-border ring.
        /// </summary>
        private void DrawBadge(Graphics graphics, Rectangle badgeRect)
        {
            int badgeRadius = Math.Max(1, badgeRect.Height / 2);
            if (_selected)
            {
                SdkPaint.FillRounded(graphics, badgeRect, badgeRadius, SdkTheme.Brand);
            }
            else
            {
                SdkPaint.FillRounded(graphics, badgeRect, badgeRadius, SdkTheme.BrandTintBorder);
                SdkPaint.FillRounded(graphics, Inset(badgeRect, 1), Math.Max(0, badgeRadius - 1), SdkTheme.BrandTint);
            }
            TextRenderer.DrawText(graphics, BadgeText, _badgeFont, badgeRect,
                                  _selected ? SdkTheme.White : SdkTheme.BrandInk,
                                  TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter
                                  | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
        }

        /// <summary>
        /// Shrinks each side by the thickness; width and height never fall below 1, so the fills
        /// always receive a valid rectangle.
        /// </summary>
        private static Rectangle Inset(Rectangle rect, int thickness)
        {
            return new Rectangle(rect.X + thickness, rect.Y + thickness,
                                 Math.Max(1, rect.Width - thickness * 2), Math.Max(1, rect.Height - thickness * 2));
        }

        /// <summary>
        /// Returns the leading character together with any combining marks, and with any
        /// zero-width-joiner sequences that follow it; a blank title gives "?".
        /// </summary>
        private static string FirstLetter(string text)
        {
            string trimmed = (text ?? string.Empty).Trim();
            if (trimmed.Length == 0)
            {
                return "?";
            }
            // A leading high surrogate with a character after it is taken as a pair, so a
            // supplementary character is never split.
            int length = char.IsHighSurrogate(trimmed[0]) && trimmed.Length > 1 ? 2 : 1;
            // 色块取首字（组合符号与零宽连接序列视作整体，不拆成代理对或零宽连接符）。
            while (length < trimmed.Length)
            {
                int step = char.IsHighSurrogate(trimmed[length]) && length + 1 < trimmed.Length ? 2 : 1;
                // The string-and-index overload reads a surrogate pair as one code point, so
                // supplementary combining marks are also recognized.
                UnicodeCategory category = CharUnicodeInfo.GetUnicodeCategory(trimmed, length);
                if (category == UnicodeCategory.NonSpacingMark
                    || category == UnicodeCategory.SpacingCombiningMark
                    || category == UnicodeCategory.EnclosingMark)
                {
                    length += step;
                    continue;
                }
                // A joiner is taken only when something follows it; the joiner and the next
                // character, or its surrogate pair, are added together. A trailing joiner ends the
                // loop instead.
                if (trimmed[length] == '\u200D' && length + 1 < trimmed.Length)
                {
                    length += 1;
                    length += char.IsHighSurrogate(trimmed[length]) && length + 1 < trimmed.Length ? 2 : 1;
                    continue;
                }
                break;
            }
            return trimmed.Substring(0, length);
        }

        /// <summary>
        /// The five fonts are created per card in field initializers, so the card owns them and
        /// releases them here.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _nameFont.Dispose();
                _metaFont.Dispose();
                _priceFont.Dispose();
                _badgeFont.Dispose();
                _tileFont.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sizes are passed to SdkTheme.Font together with a bold flag.
        /// </summary>
        private readonly Font _nameFont = SdkTheme.Font(10.5f, true);
        private readonly Font _metaFont = SdkTheme.Font(9f, false);
        private readonly Font _priceFont = SdkTheme.Font(13.5f, true);
        private readonly Font _badgeFont = SdkTheme.Font(7.5f, true);
        private readonly Font _tileFont = SdkTheme.Font(12f, true);
        private bool _badgeInline = true;
    }

    /// <summary>商品展示文本。</summary>
    public static class MicrosoftProductText
    {
        /// <summary>
        /// True only for a JSON boolean true; a string "true" or the number 1 gives false.
        /// </summary>
        public static bool IsRecommended(JObject product)
        {
            if (product == null)
            {
                return false;
            }
            JToken token = product["isRecommended"];
            return token != null && token.Type == JTokenType.Boolean && (bool)token;
        }

        /// <summary>
        /// Tries, in order, names under the exact UI language, its two-letter lowercase form, then
        /// "en", then "name", then lookupKey, trimming each; "zh-CN" tries "zh-CN", "zh", "en". It
        /// gives an empty string when none of them is present.
        /// </summary>
        public static string DisplayName(JObject product)
        {
            if (product == null)
            {
                return string.Empty;
            }
            // "names" is used only when it is a JSON object; any other type is skipped.
            JObject names = product["names"] as JObject;
            if (names != null)
            {
                string normalized = NormalizeLanguage(AuthUiText.Language);
                // A null language is skipped as a key, while its normalized form becomes "zh"; a
                // repeated key such as "en" just repeats the same lookup.
                string[] keys = new string[] { AuthUiText.Language, normalized, "en" };
                foreach (string key in keys)
                {
                    if (string.IsNullOrEmpty(key))
                    {
                        continue;
                    }
                    string candidate = (string)names[key];
                    if (!string.IsNullOrWhiteSpace(candidate))
                    {
                        return candidate.Trim();
                    }
                }
            }
            string fallback = (string)product["name"];
            if (!string.IsNullOrWhiteSpace(fallback))
            {
                return fallback.Trim();
            }
            return ((string)product["lookupKey"] ?? string.Empty).Trim();
        }

        /// <summary>
        /// grantKind is matched case-sensitively against four values; any other value, or a missing
        /// one, gives an empty string.
        /// </summary>
        public static string DescribeGrant(JObject product)
        {
            if (product == null)
            {
                return string.Empty;
            }
            string kind = (string)product["grantKind"] ?? string.Empty;
            if (string.Equals(kind, "PERPETUAL", StringComparison.Ordinal))
            {
                return AuthUiText.T("purchase.perpetual");
            }
            if (string.Equals(kind, "TIME", StringComparison.Ordinal))
            {
                JToken valueToken = product["durationValue"];
                string unit = (string)product["durationUnit"] ?? string.Empty;
                // The detailed label needs a positive JSON integer and a known unit, matched
                // case-insensitively through UnitKeys; durationValue 3 with unit "month" formats
                // purchase.duration_label with 3 and the month text. Anything else gives the
                // generic time label.
                if (valueToken != null && valueToken.Type == JTokenType.Integer && (int)valueToken > 0 && UnitKeys.ContainsKey(unit))
                {
                    return AuthUiText.T("purchase.duration_label", (int)valueToken, AuthUiText.T(UnitKeys[unit]));
                }
                return AuthUiText.T("purchase.time_label");
            }
            if (string.Equals(kind, "BALANCE", StringComparison.Ordinal))
            {
                return AuthUiText.T("purchase.balance_label");
            }
            if (string.Equals(kind, "CREDITS", StringComparison.Ordinal))
            {
                JToken amountToken = product["creditAmount"];
                // As with TIME, only a positive JSON integer gets the counted label; otherwise the
                // plain label is used.
                if (amountToken != null && amountToken.Type == JTokenType.Integer && (int)amountToken > 0)
                {
                    return AuthUiText.T("purchase.credits_label", (int)amountToken);
                }
                return AuthUiText.T("purchase.credits_label_plain");
            }
            return string.Empty;
        }

        /// <summary>展示价仅作参考展示；后端返回的最小货币单位整数按币种指数换算。</summary>
        public static string FormatMarketPrice(JObject product)
        {
            if (product == null)
            {
                return string.Empty;
            }
            JToken minorToken = product["marketPriceMinor"];
            string currency = ((string)product["marketCurrency"] ?? string.Empty).Trim().ToUpperInvariant();
            // A price needs a positive JSON integer minor amount and a non-blank currency, which
            // is trimmed and uppercased; otherwise the result is empty, and the card then shows no
            // price.
            if (minorToken == null || minorToken.Type != JTokenType.Integer || (int)minorToken <= 0 || currency.Length == 0)
            {
                return string.Empty;
            }
            // The exponent defaults to 2, and only integers from 0 to 4 replace it.
            int exponent = 2;
            JToken exponentToken = product["marketCurrencyExponent"];
            if (exponentToken != null && exponentToken.Type == JTokenType.Integer)
            {
                int value = (int)exponentToken;
                if (value >= 0 && value <= 4)
                {
                    exponent = value;
                }
            }
            // Example: 12345 minor units with exponent 2 give "USD 123.45"; with exponent 0 they
            // give "JPY 12345". The invariant culture always uses "." and no digit grouping.
            double amount = (int)minorToken / Math.Pow(10, exponent);
            return currency + " " + amount.ToString("F" + exponent.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Joins the grant text and the price with " · ", leaving out blank parts; a null product
        /// gives an empty string.
        /// </summary>
        public static string MetaLine(JObject product)
        {
            System.Collections.Generic.List<string> parts = new System.Collections.Generic.List<string>();
            string grant = DescribeGrant(product);
            if (!string.IsNullOrWhiteSpace(grant))
            {
                parts.Add(grant);
            }
            string price = FormatMarketPrice(product);
            if (!string.IsNullOrWhiteSpace(price))
            {
                parts.Add(price);
            }
            return string.Join(" · ", parts.ToArray());
        }

        /// <summary>
        /// A blank language gives "zh"; otherwise the first two characters are lowercased, so
        /// "zh-CN" gives "zh" and "EN" gives "en".
        /// </summary>
        private static string NormalizeLanguage(string language)
        {
            if (string.IsNullOrWhiteSpace(language))
            {
                return "zh";
            }
            if (language.Length < 2)
            {
                return language.ToLowerInvariant();
            }
            return language.Substring(0, 2).ToLowerInvariant();
        }

        /// <summary>
        /// The case-insensitive comparer lets "month" or "Month" match the same localization key.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, string> UnitKeys =
            new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "DAY", "purchase.unit_day" },
                { "WEEK", "purchase.unit_week" },
                { "MONTH", "purchase.unit_month" },
                { "YEAR", "purchase.unit_year" }
            };
    }

    /// <summary>门店购买流程的结果。</summary>
    public sealed class MicrosoftPurchaseOutcome
    {
        /// <summary>
        /// Plain settable properties with no checks; the string properties start as null and the
        /// flags start as false.
        /// </summary>
        public bool Ok { get; set; }
        public bool Restored { get; set; }
        public string ErrorCode { get; set; }
        public string Message { get; set; }
        public string OrderId { get; set; }
        public string StoreStatus { get; set; }
        public string LookupKey { get; set; }
        public string StoreProductId { get; set; }
    }
}
