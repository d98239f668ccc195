/*
 * Checks the main form's translations and returns a plain-text report. It switches Lang to English
 * in memory, reapplies the UI, and walks the control tree for text that still contains Chinese. It
 * then switches back and counts again for comparison. A third pass re-enters English to find
 * fixed-size labels, check boxes and radio buttons whose wrapped text is taller than their client
 * area. If the form exposes a language combo, a fourth pass selects items 1 and 0 and records the
 * probe tab text.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Data.SQLite;
using System.Security.Cryptography;
using System.Media;
using System.IO.Compression;

namespace BtPrintDemo
{
    internal static class LangCheck
    {
        // 切到英文后枚举界面上仍含中文的文字，再切回原语言
        public static string Run(MainForm f)
        {
            StringBuilder sb = new StringBuilder();
            // Captured before any switching so that each round can restore this language rather
            // than whatever is current at that point.
            string orig = Lang.Current;

            // A skipped control hides its whole subtree, because Collect returns before recursing
            // into children.
            HashSet<Control> skip = new HashSet<Control>();
            foreach (Control c in f.LangCheckSkipControls()) skip.Add(c);

            // 第一轮：切到英文，收集仍含中文的文字
            Lang.SetInMemory("en");
            f.ApplyLanguage();
            List<string> en = new List<string>();
            Collect(f, "Form", en, skip);

            sb.AppendLine("语言自检（本机原语言 = " + orig + "）");
            sb.AppendLine("切到 EN 后，仍含中文的界面文字共 " + en.Count + " 处：");
            // Entries are numbered from 1 and zero-padded to three digits, so the first prints as
            // "001".
            for (int i = 0; i < en.Count; i++) sb.AppendLine("  " + (i + 1).ToString("000") + "  " + en[i]);

            // 第二轮：切回原语言，再数一遍含中文的文字
            Lang.SetInMemory(orig);
            f.ApplyLanguage();
            List<string> back = new List<string>();
            Collect(f, "Form", back, skip);
            sb.AppendLine();
            sb.AppendLine("切回 " + orig + " 后，含中文的界面文字共 " + back.Count + " 处（应远多于上面）。");

            // 第三轮：被裁剪的控件（文字比框高，看不全）
            List<string> clipped = new List<string>();
            // Clipping is measured with the English texts applied, and the original language is
            // restored before the report continues.
            Lang.SetInMemory("en");
            f.ApplyLanguage();
            CollectClipped(f, "Form", clipped);
            Lang.SetInMemory(orig);
            f.ApplyLanguage();
            sb.AppendLine();
            sb.AppendLine("英文下被裁剪（文字比框高）的控件 " + clipped.Count + " 个：");
            for (int i = 0; i < clipped.Count; i++) sb.AppendLine("  " + (i + 1).ToString("000") + "  " + clipped[i]);

            // 第四轮：顶栏语言下拉框自检。真切到每一项，看「菜品管理」页签是否随界面语言变。
            if (f.LangCombo != null)
            {
                string before = Lang.Current;
                sb.AppendLine();
                sb.AppendLine("顶栏语言下拉框自检：");
                // Setting SelectedIndex goes through the combo's own change handling rather than
                // calling Lang directly; the report labels index 1 as English and index 0 as
                // Chinese.
                f.LangCombo.SelectedIndex = 1;
                sb.AppendLine("  选 English → Lang=" + Lang.Current + "，「菜品管理」页签 = " + f.LangComboProbe);
                f.LangCombo.SelectedIndex = 0;
                sb.AppendLine("  选 中文    → Lang=" + Lang.Current + "，「菜品管理」页签 = " + f.LangComboProbe);
                // If selecting index 0 left a different language than before this round, Lang.Set
                // restores it, unlike the earlier rounds, which use SetInMemory.
                if (Lang.Current != before) Lang.Set(before);
            }

            sb.AppendLine();
            // The verdict depends only on the first-round English count; clipped controls and the
            // combo round do not change it.
            sb.AppendLine(en.Count == 0 ? "结论：英文切换覆盖完整 OK" : "结论：还有 " + en.Count + " 处没翻，需要补词条");
            return sb.ToString();
        }

        /// <summary>
        /// A single ideograph anywhere in the text counts as a hit; Hangul or kana alone do not
        /// fall in this range.
        /// </summary>
        private static readonly Regex Cjk = new Regex("[一-鿿]");

        // 语言下拉框里那些语言名本来就是原生文字，不算"没翻完"——查下拉项时要跳过这几项
        private static void Collect(Control c, string path, List<string> outp, HashSet<Control> skip)
        {
            // Builds a breadcrumb such as "Form>MainForm>Panel>Label" that locates each hit in the
            // report.
            string here = path + ">" + c.GetType().Name;
            if (skip.Contains(c)) return;

            if (c is Label || c is ButtonBase || c is RoundButton || c is GroupBox || c is TabPage || c is LinkLabel)
            {
                // Texts that start with digits, a dot and whitespace, such as "1. 宫保鸡丁", are
                // ignored even if they contain Chinese.
                if (!string.IsNullOrEmpty(c.Text) && Cjk.IsMatch(c.Text) && !Regex.IsMatch(c.Text, @"^\d+\.\s"))
                    outp.Add(here + " .Text = " + One(c.Text));
            }

            DataGridView dg = c as DataGridView;
            if (dg != null)
            {
                foreach (DataGridViewColumn col in dg.Columns)
                    if (!string.IsNullOrEmpty(col.HeaderText) && Cjk.IsMatch(col.HeaderText))
                        outp.Add(here + " 列[" + col.Name + "].HeaderText = " + One(col.HeaderText));

                // 按钮上的文字在单元格的 Value 里，逐行扫按钮单元格的 Value。
                foreach (DataGridViewRow row in dg.Rows)
                {
                    // The new-row placeholder is skipped because it holds no real button values.
                    if (row.IsNewRow) continue;
                    foreach (DataGridViewCell cell in row.Cells)
                    {
                        if (!(cell is DataGridViewButtonCell)) continue;
                        string bv = Convert.ToString(cell.Value);
                        if (!string.IsNullOrEmpty(bv) && Cjk.IsMatch(bv))
                            outp.Add(here + " 按钮列[" + dg.Columns[cell.ColumnIndex].Name + "] = " + One(bv));
                    }
                }
            }

            ToolStrip ts = c as ToolStrip;
            if (ts != null)
            {
                foreach (ToolStripItem it in ts.Items)
                    if (!string.IsNullOrEmpty(it.Text) && Cjk.IsMatch(it.Text))
                        outp.Add(here + " ToolStrip." + it.GetType().Name + " = " + One(it.Text));
            }

            ComboBox cb = c as ComboBox;
            if (cb != null)
            {
                foreach (object it in cb.Items)
                {
                    string ss = Convert.ToString(it);
                    // Native language names are skipped; the remaining items go through Loc.Disp,
                    // and the displayed string, not the raw item, is tested.
                    if (ss == "中文" || ss == "English" || ss == "日本語" || ss == "한국어" ||
                        ss == "العربية" || ss == "Español" || ss == "Français" || ss == "Deutsch") continue;
                    string dsp = Loc.Disp(ss);
                    if (!string.IsNullOrEmpty(dsp) && Cjk.IsMatch(dsp)) outp.Add(here + " 下拉项 = " + One(dsp));
                }
            }

            // Recursion means one call on the form covers every nested control.
            foreach (Control ch in c.Controls) Collect(ch, here, outp, skip);
        }

        private static void CollectClipped(Control c, string path, List<string> outp)
        {
            string here = path + ">" + c.GetType().Name;
            // AutoSize controls are excluded because they grow to fit their text. Zero-size or
            // empty-text controls cannot be measured meaningfully.
            if ((c is Label || c is CheckBox || c is RadioButton) && !c.AutoSize && c.Width > 0 && c.Height > 0 && !string.IsNullOrEmpty(c.Text))
            {
                // The width is fixed to the client width and the height is unbounded, so the
                // measured height reflects word wrapping.
                Size need = TextRenderer.MeasureText(c.Text, c.Font, new Size(c.ClientSize.Width, int.MaxValue), TextFormatFlags.WordBreak);
                // The 2-pixel slack means a measured height of 22 against a client height of 20 is
                // not reported, while 23 is.
                if (need.Height > c.ClientSize.Height + 2) outp.Add(here + " 需要高 " + need.Height + "，实际 " + c.ClientSize.Height + " :: " + One(c.Text));
            }
            foreach (Control ch in c.Controls) CollectClipped(ch, here, outp);
        }

        /// <summary>
        /// Line breaks become spaces and text is cut to 60 characters plus an ellipsis, so each
        /// report entry stays on one line.
        /// </summary>
        private static string One(string s) { s = s.Replace("\r", " ").Replace("\n", " "); return s.Length > 60 ? s.Substring(0, 60) + "…" : s; }
    }

    /// <summary>
    /// The explicit values 0, 1 and 2 keep the numbers stable even if the members are reordered.
    /// </summary>
    public enum Align
    {
        Left = 0,
        Center = 1,
        Right = 2
    }

}
