using System.Collections.Generic;
using System.Drawing;

namespace CashierTerminal {
internal static class CashierTheme {
    public static readonly Color Page = Color.FromArgb(245, 246, 248);
    public static readonly Color Card = Color.White;
    public static readonly Color Line = Color.FromArgb(229, 231, 235);
    public static readonly Color Text = Color.FromArgb(31, 41, 55);
    public static readonly Color Sub = Color.FromArgb(107, 114, 128);
    public static readonly Color Red = Color.FromArgb(226, 1, 3);
    public static readonly Color RedDark = Color.FromArgb(190, 0, 2);
    public static readonly Color Green = Color.FromArgb(22, 163, 74);
    public static readonly Color Amber = Color.FromArgb(245, 158, 11);
    public static readonly Color Blue = Color.FromArgb(22, 119, 255);
    /// <summary>
    /// Sizes are in pixels. Fonts are cached per size and style, because tiles ask for them on
    /// every paint; cached fonts are never disposed.
    /// </summary>
    private static readonly Dictionary<string, Font> Fonts = new Dictionary<string, Font>();
    public static Font Font(float px) { return Font(px, FontStyle.Regular); }
    public static Font Font(float px, FontStyle style) {
        string key = px + "|" + (int)style;
        Font f;
        lock (Fonts) if (!Fonts.TryGetValue(key, out f)) Fonts[key] = f = new Font("Microsoft YaHei UI", px, style, GraphicsUnit.Pixel);
        return f;
    }
}
}
