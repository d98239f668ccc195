using System.Drawing;

namespace BtPrintDemo
{
    /// <summary>自助点餐机配色（红色主题，浅灰底）。</summary>
    public static class Palette
    {
        public static readonly Color Page = Color.FromArgb(245, 246, 248);
        public static readonly Color Red = Color.FromArgb(226, 1, 3);
        public static readonly Color RedSoft = Color.FromArgb(255, 238, 238);
        public static readonly Color Text = Color.FromArgb(26, 26, 26);
        public static readonly Color TextSub = Color.FromArgb(90, 96, 106);
        public static readonly Color Line = Color.FromArgb(224, 227, 232);
        public static readonly Color Sidebar = Color.FromArgb(244, 245, 247);
        public static readonly Color Panel = Color.White;

        /// <summary>没有图片的菜品卡底色，按菜品顺序轮流使用。</summary>
        public static readonly Color[] Tints =
        {
            Color.FromArgb(255, 236, 224),
            Color.FromArgb(255, 245, 214),
            Color.FromArgb(226, 244, 232),
            Color.FromArgb(226, 238, 252),
            Color.FromArgb(240, 232, 252)
        };
    }
}
