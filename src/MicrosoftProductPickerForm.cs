/*
 * Modal dialog that lists Store products as option cards and reports which one the user chose. The
 * constructor filters the product list, builds one MicrosoftProductOptionCard per product inside a
 * scrolling body, preselects one, and adds Continue and Cancel buttons. Card clicks go through
 * SelectOption, which leaves only the clicked card selected, and ConfirmSelection copies the
 * selected card's LookupKey into SelectedLookupKey before closing with OK. LayoutDialog sizes the
 * window to its content, and the base form's relayout and DPI hooks both call it.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace BelriLia.Sdk.Ui
{
    /// <summary>Microsoft Store 商品选择对话框。由编排器
    /// （<see cref="MicrosoftCheckout"/>）在购买前弹出；每个商品一张 <see cref="MicrosoftProductOptionCard"/>，
    /// 默认选中推荐项。视觉走 SdkTheme 令牌：对话框 PageBg、取消 Secondary / 继续 Primary。</summary>
    public sealed class MicrosoftProductPickerForm : SdkBaseForm
    {
        private SdkStack _body;

        /// <summary>所选 StoreLookupKey；对话框 OK 后有效，为空表示未选。</summary>
        public string SelectedLookupKey { get; private set; }

        private readonly List<JObject> _products = new List<JObject>();
        private readonly List<MicrosoftProductOptionCard> _options = new List<MicrosoftProductOptionCard>();

        public MicrosoftProductPickerForm(IEnumerable<JObject> products)
        {
            if (products != null)
            {
                foreach (var item in products)
                    if (item != null && !string.IsNullOrWhiteSpace((string)item["storeProductId"])) _products.Add(item);
            }

            SdkUi.ApplyFormStyle(this, AuthUiText.T("purchase.microsoft_choose_title"), 460, 220);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ShowInTaskbar = false;
            MaximizeBox = false;
            MinimizeBox = false;

            // 正文走滚动壳（客户区最高 560 内纵向滚动）；头行由正文首行撑起
            var scroll = SdkUi.ScrollHost(out _body);
            Controls.Add(scroll);
            scroll.BringToFront();
            var hint = SdkUi.Text(AuthUiText.T("purchase.microsoft_choose_hint"), "secondary", SdkTheme.PageBg);
            hint.MaximumSize = new Size(SdkTheme.Px(400), 0);
            hint.AutoSize = true;
            hint.Margin = SdkTheme.Px(0, 0, 0, 12);
            _body.Row(hint);

            // When several products are recommended, the last one wins because the loop keeps
            // overwriting; with none, the first card is preselected.
            int defaultIndex = 0;
            for (int i = 0; i < _products.Count; i++)
            {
                var product = _products[i];
                if (MicrosoftProductText.IsRecommended(product)) defaultIndex = i;
                var option = new MicrosoftProductOptionCard(product) { Margin = SdkTheme.Px(0, 0, 0, 10) };
                option.SelectRequested += (sender, args) => SelectOption((MicrosoftProductOptionCard)sender);
                _options.Add(option);
                _body.Row(option);
            }
            // Cards and products share indexes, so defaultIndex picks the recommended product's
            // card; with no products nothing is selected and Continue ends as a cancel.
            if (_options.Count > 0) _options[defaultIndex].Selected = true;

            var actions = SdkUi.HRow(SdkTheme.Px(40));
            // Right-to-left flow puts the first-added Continue button at the right edge and Cancel
            // to its left.
            actions.FlowDirection = FlowDirection.RightToLeft;
            actions.BackColor = SdkTheme.PageBg;
            actions.Margin = SdkTheme.Px(0, 6, 0, 0);
            _body.Row(actions);
            var submit = new SdkButton(AuthUiText.T("purchase.microsoft_choose_confirm"), SdkButtonKind.Primary, null) { Width = SdkTheme.Px(120), AutoFitWidth = true };
            submit.Click += (sender, args) => ConfirmSelection();
            actions.Controls.Add(submit);
            AcceptButton = submit;

            // DialogResult.Cancel on the button closes the modal dialog without running
            // ConfirmSelection.
            var cancel = new SdkButton(AuthUiText.T("common.cancel"), SdkButtonKind.Secondary, null) { Width = SdkTheme.Px(96), DialogResult = DialogResult.Cancel };
            actions.Controls.Add(cancel);
            CancelButton = cancel;
            LayoutDialog();
        }

        private void SelectOption(MicrosoftProductOptionCard option)
        {
            foreach (var item in _options)
                item.Selected = ReferenceEquals(item, option);
        }

        private void ConfirmSelection()
        {
            // Takes the first selected card; the key comes from the card's LookupKey, not straight
            // from the product JSON.
            for (int i = 0; i < _options.Count; i++)
            {
                if (_options[i].Selected) { SelectedLookupKey = _options[i].LookupKey; break; }
            }
            if (string.IsNullOrEmpty(SelectedLookupKey))
            {
                // Setting DialogResult on a modal form closes it, so a missing key ends the dialog
                // as cancelled.
                DialogResult = DialogResult.Cancel;
                return;
            }
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>策略布局内容：正文纵向滚动壳铺满头下方。</summary>
        protected override void RelayoutContent()
        {
            LayoutDialog();
        }

        /// <summary>监视器 DPI 变化后的内容重推。</summary>
        protected override void RebuildForDpi()
        {
            LayoutDialog();
        }

        private void LayoutDialog()
        {
            // Calls made before _body exists or after disposal do nothing.
            if (IsDisposed || Disposing || _body == null) return;
            ElsaZaFormLayout.Relayout(this, _body);
            // Example: a 300 px body plus 8 px padding gives 308; anything over 560 (DPI-scaled)
            // is capped there, and the scroll host scrolls the rest.
            int contentHeight = _body.Height + SdkTheme.Px(8);
            if (contentHeight > SdkTheme.Px(560)) contentHeight = SdkTheme.Px(560);
            if (ClientSize.Height != contentHeight)
            {
                // Changing the height changes the client area, so layout runs a second time to fit
                // the body to the new size.
                ClientSize = new Size(ClientSize.Width, contentHeight);
                ElsaZaFormLayout.Relayout(this, _body);
            }
        }
    }
}
