/*
 * Draws small thin-line icons from a fixed table of SVG-style path strings written in a 24-unit
 * square. Each icon is scaled uniformly to the largest square that fits the caller's rectangle and
 * centred in it. For each part of an icon, Draw has PathBuilder tokenize the path string and
 * replay its commands as GraphicsPath lines and cubic Béziers, already converted to device
 * coordinates. Draw then fills and strokes each path with the part's own colours, or with one
 * override colour. The Graphics state is saved before drawing and restored afterwards, so the
 * anti-alias setting does not stay on the caller's Graphics.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;

namespace BelriLia.Sdk.Ui
{
    /// <summary>
    /// SDK UI 图标：把 24x24 的 path 子集按目标矩形缩放画成细线条图标。
    /// 未注册的 name 不绘制，可先用 Has 判断，由调用方兜底。
    /// </summary>
    internal static class SdkIcons
    {
        /// <summary>
        /// Side length of the square that all path data is written in; Draw divides the target side
        /// by it to get the scale.
        /// </summary>
        public const float Viewport = 24f;

        /// <summary>
        /// One layer of an icon: path data plus optional stroke and fill. A part built by Fill
        /// keeps StrokeWidth 0, so it is never outlined, even when Draw gets an override colour.
        /// </summary>
        public sealed class Part { public string Data; public Color? Stroke; public float StrokeWidth; public Color? Fill; public bool CapRound; public bool JoinRound; }

        /// <summary>
        /// Builds a stroke-only part with round caps; joinRound picks round joins instead of miter
        /// joins at corners.
        /// </summary>
        private static Part Stroke(string data, string color, float width, bool joinRound = false)
        {
            return new Part { Data = data, Stroke = SdkTheme.Hex(color), StrokeWidth = width, CapRound = true, JoinRound = joinRound };
        }

        /// <summary>
        /// Builds a fill-only part; Stroke stays null and StrokeWidth stays 0.
        /// </summary>
        private static Part Fill(string data, string color)
        {
            return new Part { Data = data, Fill = SdkTheme.Hex(color), CapRound = true, JoinRound = true };
        }

        /// <summary>
        /// Maps each icon name, matched case-sensitively, to its parts. Draw paints the parts in
        /// array order, so a later part covers an earlier one where they overlap.
        /// </summary>
        private static readonly Dictionary<string, Part[]> Registry = new Dictionary<string, Part[]>(StringComparer.Ordinal)
        {
            { "devices", new[] {
                Stroke("M9.8,2.6h4.4a2.8,2.8 0 0,1 2.8,2.8v13.2a2.8,2.8 0 0,1 -2.8,2.8h-4.4a2.8,2.8 0 0,1 -2.8,-2.8V5.4a2.8,2.8 0 0,1 2.8,-2.8z", "#5A7CA6", 1.9f, true),
                Stroke("M9.9,12.3l1.5,1.5l2.9,-3.1", "#5A7CA6", 1.9f, true) } },
            { "receipt", new[] {
                Stroke("M6.4,2.9h11.2v18.2l-2.8,-1.5l-2.8,1.5l-2.8,-1.5l-2.8,1.5z", "#5A7CA6", 1.9f, true),
                Stroke("M9.3,8.7h5.4M9.3,12.5h5.4", "#5A7CA6", 1.7f, false) } },
            { "deduct", new[] {
                Stroke("M5.6,6.6 L18.4,6.6 A2.2,2.2 0 0 1 20.6,8.8 L20.6,15.2 A2.2,2.2 0 0 1 18.4,17.4 L5.6,17.4 A2.2,2.2 0 0 1 3.4,15.2 L3.4,8.8 A2.2,2.2 0 0 1 5.6,6.6 z", "#5A7CA6", 1.9f, true),
                Stroke("M8.2,12 L15.8,12", "#5A7CA6", 1.9f, false) } },
            { "message", new[] {
                Stroke("M6,5.2h12a2.6,2.6 0 0,1 2.6,2.6v5.6A2.6,2.6 0 0,1 18,16h-5.2l-4.4,3.3V16H6a2.6,2.6 0 0,1 -2.6,-2.6V7.8A2.6,2.6 0 0,1 6,5.2z", "#5A7CA6", 1.9f, true) } },
            { "notice", new[] {
                Stroke("M12,3.6a5.2,5.2 0 0,1 5.2,5.2v3.1l1.5,2.6a0.9,0.9 0 0,1 -0.8,1.4H6.1a0.9,0.9 0 0,1 -0.8,-1.4l1.5,-2.6V8.8A5.2,5.2 0 0,1 12,3.6z", "#5A7CA6", 1.9f, true),
                Stroke("M10.1,18.6a1.9,1.9 0 0,0 3.8,0", "#5A7CA6", 1.9f, true) } },
            { "privacy", new[] {
                Stroke("M12,3.2 L19,6.2 V11.2 C19,15.6 16.1,19 12,20.8 C7.9,19 5,15.6 5,11.2 V6.2 Z", "#5A7CA6", 1.9f, true),
                Stroke("M8.6,12.1 L11,14.5 L15.6,9.9", "#5A7CA6", 1.9f, true) } },
            { "agreement", new[] {
                Stroke("M6.5,2.9 H14.8 L18.5,6.6 V21.1 H6.5 Z", "#5A7CA6", 1.9f, true),
                Stroke("M14.8,2.9 V6.6 H18.5", "#5A7CA6", 1.9f, true),
                Stroke("M9.2,10.3 H15.6 M9.2,13.6 H15.6 M9.2,16.9 H13.2", "#5A7CA6", 1.7f, false) } },
            { "upload", new[] {
                Stroke("M12,16.4V6", "#5A7CA6", 2.0f, false),
                Stroke("M7.9,10L12,5.9l4.1,4.1", "#5A7CA6", 2.0f, true),
                Stroke("M4.8,18.6h14.4", "#5A7CA6", 2.0f, false) } },
            { "report", new[] {
                Stroke("M12,3.2 L21.2,19.6 A1.2,1.2 0 0 1 20.2,21.4 L3.8,21.4 A1.2,1.2 0 0 1 2.8,19.6 Z", "#5A7CA6", 1.9f, true),
                Stroke("M12,9.2 V14.6", "#5A7CA6", 1.9f, false),
                Stroke("M12,17.6 H12.01", "#5A7CA6", 1.9f, false) } },
            { "clear", new[] {
                Stroke("M5.4,7.2h13.2", "#5A7CA6", 2.0f, false),
                Stroke("M9.4,7.2V5.6c0,-0.7 0.6,-1.2 1.2,-1.2h2.8c0.7,0 1.2,0.6 1.2,1.2v1.6", "#5A7CA6", 1.8f, true),
                Stroke("M7.2,7.2l0.9,10.4c0.1,0.9 0.8,1.6 1.7,1.6h4.4c0.9,0 1.6,-0.7 1.7,-1.6l0.9,-10.4", "#5A7CA6", 1.8f, true),
                Stroke("M10.6,10.6v5.4M13.4,10.6v5.4", "#5A7CA6", 1.6f, false) } },
            { "star", new[] { Fill("M12,2.8l2.7,5.6l6.1,0.9l-4.4,4.3l1,6.1l-5.4,-2.9l-5.4,2.9l1,-6.1L3.2,9.3l6.1,-0.9z", "#1E78F2") } },
            { "star_outline", new[] { Stroke("M12,2.8l2.7,5.6l6.1,0.9l-4.4,4.3l1,6.1l-5.4,-2.9l-5.4,2.9l1,-6.1L3.2,9.3l6.1,-0.9z", "#5A7CA6", 1.9f, true) } },
            { "phone", new[] {
                Stroke("M9.8,2.6h4.4a2.8,2.8 0 0,1 2.8,2.8v13.2a2.8,2.8 0 0,1 -2.8,2.8h-4.4a2.8,2.8 0 0,1 -2.8,-2.8V5.4a2.8,2.8 0 0,1 2.8,-2.8z", "#1E78F2", 1.9f, true),
                Stroke("M10.4,18.5h3.2", "#1E78F2", 1.9f, false) } },
            { "contact", new[] {
                Stroke("M20.6,3.4 L3.4,10.6 L10.2,13.4 L13,20.2 Z", "#5A7CA6", 1.9f, true),
                Stroke("M10.2,13.4 L20.6,3.4", "#5A7CA6", 1.9f, true) } },
            { "mail", new[] {
                Stroke("M5.8,5.6h12.4a2.4,2.4 0 0,1 2.4,2.4v8a2.4,2.4 0 0,1 -2.4,2.4H5.8a2.4,2.4 0 0,1 -2.4,-2.4v-8a2.4,2.4 0 0,1 2.4,-2.4z", "#1E78F2", 1.9f, true),
                Stroke("M4.8,7.4L12,12.9l7.2,-5.5", "#1E78F2", 1.9f, true) } },
        };

        /// <summary>
        /// True only for a non-empty name that is registered with exactly this case; these are the
        /// same names Draw would render.
        /// </summary>
        public static bool Has(string name)
        {
            return !string.IsNullOrEmpty(name) && Registry.ContainsKey(name);
        }

        /// <summary>
        /// Returns the dictionary's key view of the registry, not a copy.
        /// </summary>
        public static ICollection<string> Names { get { return Registry.Keys; } }

        /// <summary>
        /// Renders the named icon centred in rect; a non-null color replaces the colours of every
        /// part.
        /// </summary>
        public static void Draw(Graphics graphics, string name, RectangleF rect, Color? color = null)
        {
            if (graphics == null || string.IsNullOrEmpty(name))
                return;
            Part[] parts;
            if (!Registry.TryGetValue(name, out parts))
                return;
            // Example: rect at (10,20) sized 100x40 gives side 40, scale 40/24 ≈ 1.667, offsetX 10
            // + (100-40)/2 = 40 and offsetY 20.
            var side = Math.Min(rect.Width, rect.Height);
            // A zero or negative width or height draws nothing.
            if (side <= 0f)
                return;
            var scale = side / Viewport;
            var offsetX = rect.X + (rect.Width - side) / 2f;
            var offsetY = rect.Y + (rect.Height - side) / 2f;
            // Saved here and restored after the loop, so the SmoothingMode change applies only to
            // this icon.
            var state = graphics.Save();
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            foreach (var part in parts)
            {
                // The path already carries the scale and offsets, so no transform is set on the
                // Graphics.
                using (var path = BuildPath(part.Data, scale, offsetX, offsetY))
                {
                    // Winding (nonzero) filling keeps overlapping or self-crossing subpaths of a
                    // filled part from leaving holes, as the alternate rule would.
                    path.FillMode = FillMode.Winding;
                    // An override color replaces both fill and stroke. A part with only a stroke
                    // stays unfilled, so outline icons keep their inner strokes.
                    var fillColor = part.Fill.HasValue ? color ?? part.Fill : null;
                    // A fully transparent fill colour is skipped rather than painted.
                    if (fillColor.HasValue && fillColor.Value.A > 0)
                    {
                        using (var brush = new SolidBrush(fillColor.Value))
                            graphics.FillPath(brush, path);
                    }
                    // An override colour strokes every part whose StrokeWidth is above 0, so
                    // fill-only parts stay without an outline.
                    var strokeColor = color ?? part.Stroke;
                    if (strokeColor.HasValue && part.StrokeWidth > 0f)
                    {
                        // Line width scales with the icon: at scale 2, a width of 1.9 becomes a
                        // 3.8 px pen.
                        using (var pen = new Pen(strokeColor.Value, part.StrokeWidth * scale))
                        {
                            pen.StartCap = pen.EndCap = part.CapRound ? LineCap.Round : LineCap.Flat;
                            pen.LineJoin = part.JoinRound ? LineJoin.Round : LineJoin.Miter;
                            graphics.DrawPath(pen, path);
                        }
                    }
                }
            }
            graphics.Restore(state);
        }

        /// <summary>
        /// Turns one path string into a new GraphicsPath in device coordinates; Draw owns the
        /// result and disposes it.
        /// </summary>
        private static GraphicsPath BuildPath(string data, float scale, float offsetX, float offsetY)
        {
            var builder = new PathBuilder(scale, offsetX, offsetY);
            builder.Run(data);
            return builder.Path;
        }

        /// <summary>
        /// One lexed item: a command letter when IsCommand is set, otherwise a number.
        /// </summary>
        private struct Token { public bool IsCommand; public char Command; public float Number; }

        /// <summary>
        /// Replays one path string into Path, keeping the current point, the start of the current
        /// subpath, the last control points used by smooth curves, and whether a figure is open.
        /// Path accumulates, so use one instance per string.
        /// </summary>
        private sealed class PathBuilder
        {
            /// <summary>
            /// Letters read as commands; a character that is neither one of these nor part of a
            /// number is skipped by Tokenize.
            /// </summary>
            private const string Commands = "MmLlHhVvCcSsQqTtAaZz";
            private readonly float _scale;
            private readonly float _offsetX;
            private readonly float _offsetY;
            private List<Token> _tokens;
            private int _index;
            /// <summary>
            /// Current point in unscaled icon units; Px and Py map it to device space only when a
            /// segment is added.
            /// </summary>
            private float _x;
            private float _y;
            /// <summary>
            /// Start of the current subpath; Z draws back to it and moves the current point there.
            /// </summary>
            private float _startX;
            private float _startY;
            /// <summary>
            /// Second control point of the last C or S, reflected by a following S; cleared by any
            /// other command.
            /// </summary>
            private float? _cubicCx;
            private float? _cubicCy;
            /// <summary>
            /// Control point of the last Q or T, reflected by a following T; cleared by any other
            /// command.
            /// </summary>
            private float? _quadCx;
            private float? _quadCy;
            /// <summary>
            /// True while Path has a started figure that Z has not closed; drawing commands start a
            /// figure on demand.
            /// </summary>
            private bool _figureOpen;
            /// <summary>
            /// Last command letter, kept for implicit repeats; '\0' means none has been read yet.
            /// </summary>
            private char _command;
            public readonly GraphicsPath Path = new GraphicsPath();

            public PathBuilder(float scale, float offsetX, float offsetY)
            {
                _scale = scale;
                _offsetX = offsetX;
                _offsetY = offsetY;
            }

            /// <summary>
            /// Reads the tokens and dispatches each argument group to a handler, which reads its
            /// numbers and advances _index past them.
            /// </summary>
            public void Run(string data)
            {
                _tokens = Tokenize(data);
                _index = 0;
                _command = '\0';
                while (_index < _tokens.Count)
                {
                    var token = _tokens[_index];
                    // A command letter sets _command and falls through to run it with the numbers
                    // that follow; a bare number reruns the last command with the next argument
                    // group. For example, in "l1.5,1.5l2.9,-3.1" each l runs once, and "L1,1 2,2"
                    // runs L twice.
                    if (token.IsCommand)
                    {
                        _command = token.Command;
                        _index++;
                        // 用 'Z'/'z' 终止的命令可以省略参数，不能读取后续 token。
                        if (_command == 'Z' || _command == 'z')
                        {
                            CloseFigure();
                            continue;
                        }
                    }
                    else
                    {
                        // 没有命令或前一条命令已终止时出现孤立数字，停止解析。
                        if (_command == '\0' || _command == 'Z' || _command == 'z')
                        {
                            break;
                        }
                        // 命令后复用多组参数时的隐式重复；`M` 后续一对坐标（隐式）按线处理。
                        if (_command == 'M') { _command = 'L'; }
                        else if (_command == 'm') { _command = 'l'; }
                    }
                    // 只支持 M/L/H/V/C/S/Q/T/A，其它 SVG 命令无法绘制。
                    var relative = char.IsLower(_command);
                    // Whether the command is relative is decided from the original letter's case,
                    // before it is upper-cased for the switch. Data with too few numbers for a
                    // command makes Read throw ArgumentOutOfRangeException.
                    switch (char.ToUpperInvariant(_command))
                    {
                        case 'M': MoveTo(relative); break;
                        case 'L': LineTo(relative); break;
                        case 'H': HorizontalTo(relative); break;
                        case 'V': VerticalTo(relative); break;
                        case 'C': CubicTo(relative); break;
                        case 'S': SmoothCubicTo(relative); break;
                        case 'Q': QuadTo(relative); break;
                        case 'T': SmoothQuadTo(relative); break;
                        case 'A': ArcTo(relative); break;
                    }
                }
                // An open figure at the end of the data is left open, as SVG leaves it: StartFigure,
                // unlike CloseFigure, adds no line back to its start.
                if (_figureOpen)
                {
                    Path.StartFigure();
                }
            }

            /// <summary>
            /// Splits data into command letters and numbers. Whitespace and commas separate tokens.
            /// A number is an optional sign, digits, an optional fraction and an optional exponent,
            /// so a new sign or a second dot ends the number before it: "1.5-2" gives 1.5 and -2,
            /// and ".5.5" gives .5 and .5. A sign, dot or exponent with no digits still reaches
            /// float.Parse, which throws FormatException.
            /// </summary>
            private static List<Token> Tokenize(string data)
            {
                var tokens = new List<Token>();
                int i = 0, n = data.Length;
                while (i < n)
                {
                    char c = data[i];
                    if (char.IsWhiteSpace(c) || c == ',')
                    {
                        i++;
                        continue;
                    }
                    if (Commands.IndexOf(c) >= 0)
                    {
                        tokens.Add(new Token { IsCommand = true, Command = c });
                        i++;
                        continue;
                    }
                    int start = i;
                    if (c == '+' || c == '-') { i++; }
                    while (i < n && char.IsDigit(data[i])) { i++; }
                    if (i < n && data[i] == '.')
                    {
                        i++;
                        while (i < n && char.IsDigit(data[i])) { i++; }
                    }
                    if (i < n && (data[i] == 'e' || data[i] == 'E'))
                    {
                        i++;
                        if (i < n && (data[i] == '+' || data[i] == '-')) { i++; }
                        while (i < n && char.IsDigit(data[i])) { i++; }
                    }
                    // Nothing here can start a number, so one character is skipped.
                    if (i == start) { i++; continue; }
                    // The invariant culture makes '.' the decimal separator whatever the thread's
                    // culture.
                    tokens.Add(new Token { IsCommand = false, Number = float.Parse(data.Substring(start, i - start), CultureInfo.InvariantCulture) });
                }
                return tokens;
            }

            /// <summary>
            /// Reads the number that is offset places past _index; each handler reads all its
            /// arguments before it moves _index.
            /// </summary>
            private float Read(int offset)
            {
                return _tokens[_index + offset].Number;
            }

            /// <summary>
            /// Maps icon units to device units: with scale 2 and offset 10, the value 12 becomes
            /// 34.
            /// </summary>
            private float Px(float value) { return _offsetX + value * _scale; }
            private float Py(float value) { return _offsetY + value * _scale; }

            private void StartFigure()
            {
                Path.StartFigure();
                _figureOpen = true;
            }

            /// <summary>
            /// Draws the closing line and seals the figure when one is open. In every case the
            /// current point returns to the subpath start and the control points are cleared, so an
            /// S or T after Z has nothing to reflect.
            /// </summary>
            private void CloseFigure()
            {
                if (_figureOpen)
                {
                    Path.AddLine(Px(_x), Py(_y), Px(_startX), Py(_startY));
                    Path.CloseFigure();
                    _figureOpen = false;
                }
                _x = _startX;
                _y = _startY;
                ResetControls();
            }

            private void ResetControls()
            {
                _cubicCx = _cubicCy = _quadCx = _quadCy = null;
            }

            /// <summary>
            /// Sets both the current point and the subpath start, and begins a new figure; any
            /// figure left open before it stays open.
            /// </summary>
            private void MoveTo(bool relative)
            {
                var x = Read(0);
                var y = Read(1);
                _index += 2;
                _x = relative ? _x + x : x;
                _y = relative ? _y + y : y;
                _startX = _x;
                _startY = _y;
                StartFigure();
                ResetControls();
            }

            /// <summary>
            /// If a Z closed the last figure, a new one is started, so drawing continues from the
            /// subpath start.
            /// </summary>
            private void LineTo(bool relative)
            {
                var x = Read(0);
                var y = Read(1);
                _index += 2;
                var previousX = _x;
                var previousY = _y;
                _x = relative ? _x + x : x;
                _y = relative ? _y + y : y;
                if (!_figureOpen) { StartFigure(); }
                Path.AddLine(Px(previousX), Py(previousY), Px(_x), Py(_y));
                ResetControls();
            }

            /// <summary>
            /// Changes only x; y stays at the current point.
            /// </summary>
            private void HorizontalTo(bool relative)
            {
                var x = Read(0);
                _index += 1;
                var previousX = _x;
                var previousY = _y;
                _x = relative ? _x + x : x;
                if (!_figureOpen) { StartFigure(); }
                Path.AddLine(Px(previousX), Py(previousY), Px(_x), Py(_y));
                ResetControls();
            }

            /// <summary>
            /// Changes only y; x stays at the current point.
            /// </summary>
            private void VerticalTo(bool relative)
            {
                var y = Read(0);
                _index += 1;
                var previousX = _x;
                var previousY = _y;
                _y = relative ? _y + y : y;
                if (!_figureOpen) { StartFigure(); }
                Path.AddLine(Px(previousX), Py(previousY), Px(_x), Py(_y));
                ResetControls();
            }

            /// <summary>
            /// In relative form, all three points are offset from the point where the command
            /// starts, not from each other.
            /// </summary>
            private void CubicTo(bool relative)
            {
                var x1 = Read(0);
                var y1 = Read(1);
                var x2 = Read(2);
                var y2 = Read(3);
                var x = Read(4);
                var y = Read(5);
                _index += 6;
                if (relative)
                {
                    x1 += _x; y1 += _y; x2 += _x; y2 += _y; x += _x; y += _y;
                }
                if (!_figureOpen) { StartFigure(); }
                Path.AddBezier(Px(_x), Py(_y), Px(x1), Py(y1), Px(x2), Py(y2), Px(x), Py(y));
                _cubicCx = x2;
                _cubicCy = y2;
                _quadCx = _quadCy = null;
                _x = x;
                _y = y;
            }

            /// <summary>
            /// The first control point mirrors the previous second control point through the
            /// current point. For example, current (10,10) and previous (8,6) give (12,14). Without
            /// a preceding C or S, the current point itself is used.
            /// </summary>
            private void SmoothCubicTo(bool relative)
            {
                var x2 = Read(0);
                var y2 = Read(1);
                var x = Read(2);
                var y = Read(3);
                _index += 4;
                if (relative)
                {
                    x2 += _x; y2 += _y; x += _x; y += _y;
                }
                var x1 = _cubicCx != null ? 2f * _x - _cubicCx.Value : _x;
                var y1 = _cubicCy != null ? 2f * _y - _cubicCy.Value : _y;
                if (!_figureOpen) { StartFigure(); }
                Path.AddBezier(Px(_x), Py(_y), Px(x1), Py(y1), Px(x2), Py(y2), Px(x), Py(y));
                _cubicCx = x2;
                _cubicCy = y2;
                _quadCx = _quadCy = null;
                _x = x;
                _y = y;
            }

            /// <summary>
            /// GraphicsPath has no quadratic segment, so the curve is added as the equivalent
            /// cubic.
            /// </summary>
            private void QuadTo(bool relative)
            {
                var cx = Read(0);
                var cy = Read(1);
                var x = Read(2);
                var y = Read(3);
                _index += 4;
                if (relative)
                {
                    cx += _x; cy += _y; x += _x; y += _y;
                }
                if (!_figureOpen) { StartFigure(); }
                AddQuadCubic(cx, cy, x, y);
                _quadCx = cx;
                _quadCy = cy;
                _cubicCx = _cubicCy = null;
                _x = x;
                _y = y;
            }

            /// <summary>
            /// Mirrors the previous Q or T control point through the current point; without one,
            /// the control point is the current point, which gives a straight segment.
            /// </summary>
            private void SmoothQuadTo(bool relative)
            {
                var x = Read(0);
                var y = Read(1);
                _index += 2;
                if (relative)
                {
                    x += _x; y += _y;
                }
                var cx = _quadCx != null ? 2f * _x - _quadCx.Value : _x;
                var cy = _quadCy != null ? 2f * _y - _quadCy.Value : _y;
                if (!_figureOpen) { StartFigure(); }
                AddQuadCubic(cx, cy, x, y);
                _quadCx = cx;
                _quadCy = cy;
                _cubicCx = _cubicCy = null;
                _x = x;
                _y = y;
            }

            /// <summary>
            /// Any nonzero flag value counts as true. Controls are reset afterwards because an arc
            /// leaves nothing for S or T to reflect.
            /// </summary>
            private void ArcTo(bool relative)
            {
                var rx = Read(0);
                var ry = Read(1);
                var rotation = Read(2);
                var largeArc = Read(3) != 0f;
                var sweep = Read(4) != 0f;
                var x = Read(5);
                var y = Read(6);
                _index += 7;
                if (relative)
                {
                    x += _x; y += _y;
                }
                if (!_figureOpen) { StartFigure(); }
                AddArcCubics(rx, ry, rotation, largeArc, sweep, x, y);
                ResetControls();
                _x = x;
                _y = y;
            }

            /// <summary>
            /// Degree elevation: each cubic control lies 2/3 of the way from an endpoint toward the
            /// quadratic control. From (0,0) with control (3,3) to (6,0), the controls are (2,2)
            /// and (4,2).
            /// </summary>
            private void AddQuadCubic(float cx, float cy, float x1, float y1)
            {
                var cp1x = _x + 2f / 3f * (cx - _x);
                var cp1y = _y + 2f / 3f * (cy - _y);
                var cp2x = x1 + 2f / 3f * (cx - x1);
                var cp2y = y1 + 2f / 3f * (cy - y1);
                Path.AddBezier(Px(_x), Py(_y), Px(cp1x), Py(cp1y), Px(cp2x), Py(cp2y), Px(x1), Py(y1));
            }

            /// <summary>
            /// Finds the ellipse centre and angles from the endpoints, then splits the sweep into
            /// pieces of at most 90° and approximates each piece with one cubic.
            /// </summary>
            private void AddArcCubics(float rx, float ry, float rotationDegrees, bool largeArc, bool sweep, float x1, float y1)
            {
                var x0 = _x;
                var y0 = _y;
                rx = Math.Abs(rx);
                ry = Math.Abs(ry);
                // A zero radius, or an end point equal to the start, gives a straight line
                // instead, which has zero length in the second case.
                if (rx == 0f || ry == 0f || (x0 == x1 && y0 == y1))
                {
                    Path.AddLine(Px(x0), Py(y0), Px(x1), Py(y1));
                    return;
                }
                // W3C SVG 实现者注释附录 F.6（端点参数化转中心参数化）。
                var phi = (rotationDegrees % 360.0) * Math.PI / 180.0;
                // phi is the ellipse rotation in radians, reduced modulo 360° first.
                var cos = Math.Cos(phi);
                var sin = Math.Sin(phi);
                var dx = (x0 - x1) / 2.0;
                var dy = (y0 - y1) / 2.0;
                // The half-difference of the endpoints, rotated into the ellipse's own axes.
                var x1p = cos * dx + sin * dy;
                var y1p = -sin * dx + cos * dy;
                // lambda above 1 means the radii cannot reach the end point, so both are scaled by
                // sqrt(lambda) until they just fit. Example: rx = ry = 1 with endpoints 4 apart
                // gives lambda 4, and both radii become 2.
                var lambda = (x1p * x1p) / ((double)rx * rx) + (y1p * y1p) / ((double)ry * ry);
                if (lambda > 1.0)
                {
                    var k = Math.Sqrt(lambda);
                    rx = (float)(rx * k);
                    ry = (float)(ry * k);
                }
                var numerator = (double)rx * rx * ry * ry - (double)rx * rx * y1p * y1p - (double)ry * ry * x1p * x1p;
                var denominator = (double)rx * rx * y1p * y1p + (double)ry * ry * x1p * x1p;
                // Max(0, ...) absorbs small negative rounding after scaling, where the centre
                // falls on the chord midpoint.
                var factor = denominator > 0.0 ? Math.Sqrt(Math.Max(0.0, numerator / denominator)) : 0.0;
                // The sign chooses which of the two possible centres matches the combination of
                // flags.
                if (largeArc == sweep)
                {
                    factor = -factor;
                }
                var cxp = factor * rx * y1p / ry;
                var cyp = -factor * ry * x1p / rx;
                var cx = cos * cxp - sin * cyp + (x0 + x1) / 2.0;
                var cy = sin * cxp + cos * cyp + (y0 + y1) / 2.0;
                // theta1 is the start angle and delta is the swept angle, both measured on the
                // unit-circle form of the ellipse.
                var theta1 = Angle(1.0, 0.0, (x1p - cxp) / rx, (y1p - cyp) / ry);
                var delta = Angle((x1p - cxp) / rx, (y1p - cyp) / ry, (-x1p - cxp) / rx, (-y1p - cyp) / ry);
                // Forces the direction of delta to follow the sweep flag: negative when sweep is
                // false, positive when it is true.
                if (!sweep && delta > 0.0)
                {
                    delta -= 2.0 * Math.PI;
                }
                else if (sweep && delta < 0.0)
                {
                    delta += 2.0 * Math.PI;
                }
                // One segment per started 90°: a sweep of 3π/2 gives 3 segments, and a sweep of 0
                // still gives 1.
                int segments = Math.Max(1, (int)Math.Ceiling(Math.Abs(delta) / (Math.PI / 2.0)));
                var step = delta / segments;
                // Tangent scale for a cubic that approximates a circular arc of this step; for a
                // 90° step it is about 0.5523.
                var handle = 4.0 / 3.0 * Math.Tan(step / 4.0);
                // The first segment starts at the real current point rather than a recomputed one,
                // so it joins the previous segment exactly.
                double px = x0;
                double py = y0;
                var theta = theta1;
                for (int segment = 0; segment < segments; segment++)
                {
                    var theta2 = theta + step;
                    var ct1 = Math.Cos(theta);
                    var st1 = Math.Sin(theta);
                    var ct2 = Math.Cos(theta2);
                    var st2 = Math.Sin(theta2);
                    // ex/ey is the segment's end on the rotated ellipse; dx1/dy1 and dx2/dy2 are
                    // the tangents at its two ends.
                    var ex = cos * rx * ct2 - sin * ry * st2 + cx;
                    var ey = sin * rx * ct2 + cos * ry * st2 + cy;
                    var dx1 = -cos * rx * st1 - sin * ry * ct1;
                    var dy1 = -sin * rx * st1 + cos * ry * ct1;
                    var dx2 = -cos * rx * st2 - sin * ry * ct2;
                    var dy2 = -sin * rx * st2 + cos * ry * ct2;
                    var cp1x = px + handle * dx1;
                    var cp1y = py + handle * dy1;
                    var cp2x = ex - handle * dx2;
                    var cp2y = ey - handle * dy2;
                    Path.AddBezier(Px((float)px), Py((float)py), Px((float)cp1x), Py((float)cp1y), Px((float)cp2x), Py((float)cp2y), Px((float)ex), Py((float)ey));
                    px = ex;
                    py = ey;
                    theta = theta2;
                }
            }

            /// <summary>
            /// Signed angle from u to v in radians, from -π to π, with the sign taken from the
            /// cross product. A zero-length vector gives 0, and clamping keeps rounding inside the
            /// domain of Acos.
            /// </summary>
            private static double Angle(double ux, double uy, double vx, double vy)
            {
                var dot = ux * vx + uy * vy;
                var length = Math.Sqrt(ux * ux + uy * uy) * Math.Sqrt(vx * vx + vy * vy);
                if (length == 0.0)
                {
                    return 0.0;
                }
                var value = Math.Max(-1.0, Math.Min(1.0, dot / length));
                var sign = ux * vy - uy * vx < 0.0 ? -1.0 : 1.0;
                return sign * Math.Acos(value);
            }
        }
    }
}
