using System.Collections.Generic;
using System.Drawing;

namespace BtPrintDemo
{
    /// <summary>
    /// 一道菜。Stock：-1 不限量（默认），0 售罄，&gt;0 剩余份数。
    /// Tastes 为逗号分隔的口味（可用全角逗号），空 = 不弹口味窗。
    /// </summary>
    public sealed class Dish
    {
        public string Name = "";
        public string Category = "";
        public string Desc = "";
        public string ImagePath = "";
        public string Tastes = "";
        public decimal Price;
        public decimal Cost;
        public int Stock = -1;
        public int Sold;
        public bool ShowWhenSoldOut;
        public bool Hot;
        /// <summary>按销量自动打上的爆款标记（Store.ApplyHotTags），不存盘。</summary>
        public bool AutoHot;
        public Color Tint;

        public bool IsHot { get { return Hot || AutoHot; } }

        // 常用口味的中英对照；不在表里的口味原样保留
        static readonly string[,] TasteWords =
        {
            { "清淡", "Not spicy" }, { "微辣", "Mild" }, { "中辣", "Medium" }, { "特辣", "Extra hot" }
        };

        /// <summary>口味选项，按当前界面语言显示；没有口味时为空数组。</summary>
        public string[] LocalizedTasteList()
        {
            List<string> list = new List<string>();
            foreach (string t in Split(Tastes))
            {
                string zh = Word(t, false);
                list.Add(Lang.Tr(zh, Word(zh, true)));
            }
            return list.ToArray();
        }

        public string LocalizedTastesText { get { return LocalizeTastesText(Tastes, Lang.IsEn); } }

        public static string DefaultSpiceTastes(bool english)
        {
            return english ? "Not spicy,Mild,Medium,Extra hot" : "清淡,微辣,中辣,特辣";
        }

        /// <summary>把口味文字里认识的词换成中文或英文，例如 "微辣，特辣" → "Mild,Extra hot"。</summary>
        public static string LocalizeTastesText(string text, bool english)
        {
            List<string> list = new List<string>();
            foreach (string t in Split(text)) list.Add(Word(t, english));
            return string.Join(",", list.ToArray());
        }

        static string Word(string t, bool english)
        {
            for (int i = 0; i < TasteWords.GetLength(0); i++)
                if (t == TasteWords[i, 0] || string.Equals(t, TasteWords[i, 1], System.StringComparison.OrdinalIgnoreCase))
                    return TasteWords[i, english ? 1 : 0];
            return t;
        }

        static List<string> Split(string s)
        {
            List<string> list = new List<string>();
            if (string.IsNullOrEmpty(s)) return list;
            foreach (string part in s.Replace("，", ",").Split(','))
            {
                string t = part.Trim();
                if (t.Length > 0 && !list.Contains(t)) list.Add(t);
            }
            return list;
        }
    }
}
