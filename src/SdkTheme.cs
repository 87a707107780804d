using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace BelriLia.Sdk.Ui
{
    /// <summary>
    /// Colours, fonts and DPI-scaled metrics of the SDK toolkit. Sizes are design pixels at 96 DPI
    /// and pass through <see cref="Px(int)"/>, so one global scale drives every form.
    /// </summary>
    public static class SdkTheme
    {
        private static readonly Dictionary<string, Font> SharedFonts = new Dictionary<string, Font>();
        private static string _family;

        /// <summary>The global DPI scale: 1 at 96 DPI, 1.5 at 144 DPI.</summary>
        internal static float Scale { get; private set; } = ReadSystemScale();

        public static Color White { get; } = Color.White;
        public static Color PageBg { get; } = Hex("#F4F6FA");
        public static Color Ink { get; } = Hex("#1F2937");
        public static Color Muted { get; } = Hex("#6B7280");
        public static Color Brand { get; } = Hex("#1E78F2");
        public static Color BrandInk { get; } = Hex("#1766D6");
        public static Color BrandDark { get; } = Hex("#0F4FA8");
        public static Color BrandTint { get; } = Hex("#EAF3FF");
        public static Color BrandTintBorder { get; } = Hex("#B9D5FB");
        public static Color BrandWash { get; } = Hex("#F1F7FF");
        public static Color CardBorder { get; } = Hex("#E1E6EE");
        public static Color FieldFill { get; } = Hex("#F5F7FA");
        public static Color ButtonHover { get; } = Hex("#EEF2F7");
        public static Color Danger { get; } = Hex("#D93A3A");
        public static Color Warn { get; } = Hex("#B86E00");

        public static int AvatarSize => Px(56);
        public static int ButtonHeight => Px(32);
        public static int ButtonHeightPill => Px(40);
        public static int FieldHeight => Px(36);
        public static int RadiusCard => Px(10);
        public static int SpaceCardGap => Px(12);
        public static int SpacePageH => Px(24);

        public static int Px(int value)
        {
            return (int)Math.Round(value * Scale);
        }

        public static Padding Px(int left, int top, int right, int bottom)
        {
            return new Padding(Px(left), Px(top), Px(right), Px(bottom));
        }

        public static float PxF(float value)
        {
            return value * Scale;
        }

        /// <summary>Re-reads the scale from the screen's DPI.</summary>
        public static void RefreshDpiFromSystem()
        {
            Scale = ReadSystemScale();
        }

        /// <summary>Sets the scale from a DPI value, as a monitor DPI change reports it.</summary>
        internal static void SetDpi(int dpi)
        {
            if (dpi > 0) Scale = dpi / 96f;
        }

        /// <summary>Parses "#RRGGBB" or "#AARRGGBB"; anything else gives black.</summary>
        public static Color Hex(string hex)
        {
            string s = (hex ?? string.Empty).TrimStart('#');
            uint v;
            if (!uint.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out v)) return Color.Black;
            if (s.Length == 6) v |= 0xFF000000;
            return Color.FromArgb(unchecked((int)v));
        }

        /// <summary>A new font (the caller owns and disposes it); size in points.</summary>
        public static Font Font(float size, bool bold)
        {
            return new Font(Family, size, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Point);
        }

        public static Font BodyFont()
        {
            return Shared(9.5f, false);
        }

        public static Font CaptionFont()
        {
            return Shared(8.5f, false);
        }

        /// <summary>A cached font for toolkit controls; never disposed.</summary>
        internal static Font Shared(float size, bool bold)
        {
            string key = size.ToString(CultureInfo.InvariantCulture) + (bold ? "b" : "r");
            Font font;
            if (!SharedFonts.TryGetValue(key, out font)) SharedFonts[key] = font = Font(size, bold);
            return font;
        }

        private static string Family
        {
            get
            {
                if (_family != null) return _family;
                string[] wanted = { "Microsoft YaHei UI", "Segoe UI", "Noto Sans CJK SC", "DejaVu Sans" };
                using (var installed = new InstalledFontCollection())
                {
                    var names = new HashSet<string>(installed.Families.Select(f => f.Name), StringComparer.OrdinalIgnoreCase);
                    _family = wanted.FirstOrDefault(names.Contains) ?? SystemFonts.MessageBoxFont.FontFamily.Name;
                }
                return _family;
            }
        }

        private static float ReadSystemScale()
        {
            try
            {
                using (var g = Graphics.FromHwnd(IntPtr.Zero)) return g.DpiX > 0 ? g.DpiX / 96f : 1f;
            }
            catch (Exception)
            {
                return 1f;
            }
        }
    }
}
