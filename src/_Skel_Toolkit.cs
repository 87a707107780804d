using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
namespace BelriLia.Sdk.Ui
{
public class SdkBaseForm : System.Windows.Forms.Form
{
    protected bool IsAlive { get; set; }
    protected void RunWhenReady(Func<Task> action) { throw new System.NotImplementedException(); }
    protected void RunOnUi(Action action) { throw new System.NotImplementedException(); }
    protected virtual void RelayoutContent() { throw new System.NotImplementedException(); }
    protected virtual void RebuildForDpi() { throw new System.NotImplementedException(); }
}
public static class SdkTheme
{
    public static int Px(int value) { throw new System.NotImplementedException(); }
    public static Padding Px(int left, int top, int right, int bottom) { throw new System.NotImplementedException(); }
    public static float PxF(float value) { throw new System.NotImplementedException(); }
    public static void RefreshDpiFromSystem() { throw new System.NotImplementedException(); }
    public static Color Hex(string hex) { throw new System.NotImplementedException(); }
    public static Color Brand { get; set; }
    public static Color BrandDark { get; set; }
    public static Color BrandInk { get; set; }
    public static Color BrandTint { get; set; }
    public static Color BrandTintBorder { get; set; }
    public static Color BrandWash { get; set; }
    public static Color ButtonHover { get; set; }
    public static Color CardBorder { get; set; }
    public static Color Danger { get; set; }
    public static Color FieldFill { get; set; }
    public static Color Ink { get; set; }
    public static Color Muted { get; set; }
    public static Color PageBg { get; set; }
    public static Color Warn { get; set; }
    public static Color White { get; set; }
    public static Font Font(float size, bool bold) { throw new System.NotImplementedException(); }
    public static Font BodyFont() { throw new System.NotImplementedException(); }
    public static Font CaptionFont() { throw new System.NotImplementedException(); }
    public static int AvatarSize { get; set; }
    public static int ButtonHeight { get; set; }
    public static int ButtonHeightPill { get; set; }
    public static int FieldHeight { get; set; }
    public static int RadiusCard { get; set; }
    public static int SpaceCardGap { get; set; }
    public static int SpacePageH { get; set; }
}
public static class SdkPaint
{
    public static Color Backdrop(Control control) { throw new System.NotImplementedException(); }
    public static void FillRounded(Graphics graphics, Rectangle bounds, int radius, Color color) { throw new System.NotImplementedException(); }
    public static GraphicsPath Rounded(Rectangle bounds, int radius) { throw new System.NotImplementedException(); }
}
public static class SdkUi
{
    public static bool IsRtl { get; set; }
    public static void ApplyFormStyle(Form form, string title, int width, int height) { throw new System.NotImplementedException(); }
    public static void Toast(Control owner, string message, string kind) { throw new System.NotImplementedException(); }
    public static Panel ScrollHost(out SdkStack stack) { throw new System.NotImplementedException(); }
    public static void ScrollToStart(Control host) { throw new System.NotImplementedException(); }
    public static SdkCard Card(out SdkStack body) { throw new System.NotImplementedException(); }
    public static FlowLayoutPanel HRow(int height, params Control[] children) { throw new System.NotImplementedException(); }
    public static FlowLayoutPanel WrapRow(params Control[] children) { throw new System.NotImplementedException(); }
    public static FlowLayoutPanel AutoRow(params Control[] children) { throw new System.NotImplementedException(); }
    public static Control CenteredRow(params Control[] children) { throw new System.NotImplementedException(); }
    public static Control TitleActionRow(Control title, Control action) { throw new System.NotImplementedException(); }
    public static Label Text(string text, string kind, Color back = default(Color)) { throw new System.NotImplementedException(); }
    public static Control SectionTitle(string title, string subtitle = null) { throw new System.NotImplementedException(); }
    public static Control Divider() { throw new System.NotImplementedException(); }
    public static Control DividerTitle(string title) { throw new System.NotImplementedException(); }
    public static Control Chip(string text, string kind) { throw new System.NotImplementedException(); }
    public static Control KeyValue(string key, string value) { throw new System.NotImplementedException(); }
    public static Control Field(string label, Control field) { throw new System.NotImplementedException(); }
    public static SdkFieldBox FieldBox(string placeholder, bool password) { throw new System.NotImplementedException(); }
    public static SdkButton LinkButton(string text, EventHandler onClick) { throw new System.NotImplementedException(); }
    public static Control MethodChip(string text, EventHandler onClick) { throw new System.NotImplementedException(); }
    public static Control MenuRow(string icon, string title, string subtitle, EventHandler onClick, string trailing = null, bool hasDot = false, bool showChevron = true) { throw new System.NotImplementedException(); }
    public static int StartX(int containerWidth, int contentWidth) { throw new System.NotImplementedException(); }
    public static int EndX(int containerWidth, int contentWidth) { throw new System.NotImplementedException(); }
}
public enum SdkButtonKind { Primary, Secondary, Ghost, Danger }
public class SdkButton : System.Windows.Forms.Control, System.Windows.Forms.IButtonControl
{
    public SdkButton(string text, SdkButtonKind kind, EventHandler onClick) { }
    public bool AutoFitWidth { get; set; }
    public bool Selected { get; set; }
    public void ApplyColors() { throw new System.NotImplementedException(); }
    public DialogResult DialogResult { get; set; }
    public void NotifyDefault(bool value) { throw new System.NotImplementedException(); }
    public void PerformClick() { throw new System.NotImplementedException(); }
}
public class SdkStack : System.Windows.Forms.Panel
{
    public void Row(Control control) { throw new System.NotImplementedException(); }
    public void ClearRows() { throw new System.NotImplementedException(); }
    public void RecalculateHeight() { throw new System.NotImplementedException(); }
    public void StretchChildren() { throw new System.NotImplementedException(); }
    public void ApplyThemeScale() { throw new System.NotImplementedException(); }
    public int? BottomPaddingOverride { get; set; }
}
public class SdkCard : System.Windows.Forms.Panel
{
    public SdkStack Content { get; set; }
    public Color FillColor { get; set; }
    public Color BorderColor { get; set; }
    public void UpdateHeight() { throw new System.NotImplementedException(); }
}
public class SdkFieldBox : System.Windows.Forms.Control
{
    public SdkFieldBox(string placeholder, bool isPassword = false, int maxLength = 0) { }
    public string Value { get; set; }
    public Color FillColor { get; set; }
    public SdkButton InlineButton { get; set; }
    public void AttachInlineButton(string text, EventHandler onClick) { throw new System.NotImplementedException(); }
}
public class SdkTextArea : System.Windows.Forms.Control
{
    public override string Text { get; set; }
    public TextBox InnerTextBox { get; set; }
    public Color FillColor { get; set; }
}
public class SdkAvatar : System.Windows.Forms.Control
{
    public string Letter { get; set; }
    public Image AvatarImage { get; set; }
}
public class SdkIconTile : System.Windows.Forms.Control
{
    public SdkIconTile(string iconName) { }
}

public class SdkRoundedPanel : System.Windows.Forms.Panel
{
    
}
public class SdkContextMenuStrip : System.Windows.Forms.ContextMenuStrip
{
    public ToolStripMenuItem AddItem(string text, bool danger) { throw new System.NotImplementedException(); }
}
}
namespace BelriLia.Sdk.Ui.Cmp
{
public class SdkCheckBox : System.Windows.Forms.CheckBox
{
    
}
}
