/*
 * Holds a receipt as an ordered list of printer-neutral blocks (text, QR, paper feed) and renders
 * it either as ESC/POS bytes for a thermal printer or as a plain-text preview. TextWidth measures
 * strings in display columns, counting characters in its listed ranges as two, and ReceiptBuilder
 * uses it for column layout too. Callers set CharsPerLine, append blocks with AddText, AddQr or
 * AddFeed, then call ToEscPos or ToPreview. Neither output method changes the blocks, so both can
 * be produced from the same document.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace BtPrintDemo
{
    /// <summary>
    /// 小票里“一行/一段”要表达的语义。
    /// 这一层只描述意图（这里要打一段加粗的标题、这里要放一张二维码），
    /// 翻译成具体的打印机指令是 ToEscPos() 的事，不让构建逻辑绑死在某一种打印机上。
    /// </summary>
    public enum BlockKind { Text, Qr, Feed }

    /// <summary>
    /// One entry in ReceiptDoc's block list; which fields matter depends on Kind.
    /// </summary>
    public sealed class Block
    {
        public BlockKind Kind;
        /// <summary>
        /// Sent unchanged as the parameter byte of ESC a, and used by Format to choose centre,
        /// right or left in the preview.
        /// </summary>
        public Align Align;
        public bool Bold;
        /// <summary>0 = 普通, 1 = 横向加宽一倍, 2 及以上 = 横纵各加宽一倍。</summary>
        public int Size;
        /// <summary>本段的正文（纯文本，已经排好版）；Qr 时为二维码内容。</summary>
        public string Content = string.Empty;
        /// <summary>走纸行数。只有 Feed 用得到。</summary>
        public int Feed = 1;
    }

    /// <summary>
    /// 小票宽度按字符实际占用的列数计算，而不是按字符个数。
    /// 中文等宽字符占 2 列，用 .Length 算宽度时只要混了中文，整张表就会错位。
    /// </summary>
    public static class TextWidth
    {
        /// <summary>
        /// 是否是占 2 个字符格的“宽字符”（East Asian Wide / Full）。
        /// 覆盖范围只取常见菜名会用到的区段（CJK 统一汉字、全角 ASCII、部分全角标点），
        /// 刻意不引入完整的 EastAsianWidth 表，避免再多带一张数据表。
        /// </summary>
        public static bool IsWide(char c)
        {
            // Works on single UTF-16 code units; a character outside the basic plane is two
            // surrogate units, both outside every range here, so it counts as 1 + 1 = 2 columns.
            return (c >= 0x1100 && c <= 0x115F)    // 朝鲜文
                || (c >= 0x2E80 && c <= 0xA4CF)    // CJK 部首/汉字/兼容 (含大部分 CJK 符号与标点)
                || (c >= 0xAC00 && c <= 0xD7A3)    // 谚文音节
                || (c >= 0xF900 && c <= 0xFAFF)    // CJK 兼容
                || (c >= 0xFE30 && c <= 0xFE4F)    // CJK 兼容形式
                || (c >= 0xFF00 && c <= 0xFF60)    // 全角 ASCII
                || (c >= 0xFFE0 && c <= 0xFFE6);   // 全角符号
        }

        /// <summary>一段字符串按终端/打印机的实际显示宽度算出来有多少列。</summary>
        public static int Of(string s)
        {
            // Null and empty both measure 0, so the padding helpers can treat null as empty.
            if (string.IsNullOrEmpty(s)) return 0;
            int w = 0;
            for (int i = 0; i < s.Length; i++) w += IsWide(s[i]) ? 2 : 1;
            return w;
        }

        public static string PadRight(string s, int width)
        {
            if (s == null) s = string.Empty;
            int w = Of(s);
            // Never truncates: text already at or over the width comes back unchanged.
            return w >= width ? s : s + new string(' ', width - w);
        }

        public static string PadLeft(string s, int width)
        {
            if (s == null) s = string.Empty;
            int w = Of(s);
            return w >= width ? s : new string(' ', width - w) + s;
        }

        public static string Center(string s, int width)
        {
            if (s == null) s = string.Empty;
            int w = Of(s);
            if (w >= width) return s;
            // Pads on the left only, e.g. "abc" at width 32 gets 14 leading spaces and no trailing
            // ones; when the leftover is odd, the extra column stays on the right.
            return new string(' ', (width - w) / 2) + s;
        }
    }

    /// <summary>
    /// 小票的“中间表示”。
    /// 构建层只填这个，不直接往 MemoryStream 里写字节——打印机方言各不相同，
    /// 硬编码成字节流会把布局逻辑和打印机绑死在一起。
    /// 需要新增一种打印机方言时，只改 ToEscPos() 这样的翻译层，其余不动。
    /// </summary>
    public sealed class ReceiptDoc
    {
        /// <summary>每行字符数。默认 32（58mm 热敏纸）；80mm 纸传 48。</summary>
        public int CharsPerLine = 32;

        /// <summary>
        /// List order is print order; both renderers walk it from start to end.
        /// </summary>
        private readonly List<Block> _blocks = new List<Block>();
        /// <summary>
        /// Returns the list itself rather than a copy, so callers see and can change the live
        /// blocks.
        /// </summary>
        public IList<Block> Blocks { get { return _blocks; } }

        public void AddText(string text, Align align, bool bold, int size)
        {
            // Null text is stored as empty, so neither renderer ever gets null content.
            _blocks.Add(new Block { Kind = BlockKind.Text, Content = text ?? string.Empty, Align = align, Bold = bold, Size = size });
        }

        public void AddText(string text, Align align) { AddText(text, align, false, 0); }
        public void AddText(string text) { AddText(text, Align.Left, false, 0); }

        public void AddQr(string data)
        {
            _blocks.Add(new Block { Kind = BlockKind.Qr, Content = data ?? string.Empty });
        }

        public void AddFeed(int lines)
        {
            // Negative counts become 0; ToEscPos sends the count as one byte, so only 0–255 are
            // meaningful.
            _blocks.Add(new Block { Kind = BlockKind.Feed, Feed = lines < 0 ? 0 : lines });
        }

        /// <summary>一整行分隔线，长度跟纸宽走。</summary>
        public string Rule(char c)
        {
            // Uses CharsPerLine at call time, so it must be set before dividers are added.
            return new string(c, CharsPerLine);
        }

        // ------------------------------------------------------------------
        //  输出 1：ESC/POS 字节流（热敏小票机）
        // ------------------------------------------------------------------
        public byte[] ToEscPos()
        {
            MemoryStream ms = new MemoryStream();
            // Text blocks and QR data are both encoded as GB18030, so the QR payload bytes are
            // GB18030 too.
            Encoding enc = Encoding.GetEncoding("GB18030");

            Raw(ms, 0x1B, 0x40);                        // ESC @ 初始化，清掉上一张票残留的模式

            foreach (Block b in _blocks)
            {
                switch (b.Kind)
                {
                    case BlockKind.Text:
                        // Alignment, bold and size are re-sent before every text block, so each
                        // block's style doesn't depend on the block before it.
                        Raw(ms, 0x1B, 0x61, (byte)b.Align);   // ESC a n   对齐
                        Raw(ms, 0x1B, 0x45, (byte)(b.Bold ? 1 : 0)); // ESC E     加粗
                        Raw(ms, 0x1D, 0x21, SizeByte(b.Size));       // GS !      倍宽/倍高
                        // The trailing newline both prints and ends the line.
                        WriteBytes(ms, enc.GetBytes(b.Content + "\n"));
                        break;
                    case BlockKind.Qr:
                        // A QR block sets only alignment; the next text block resets bold and size
                        // anyway.
                        Raw(ms, 0x1B, 0x61, 0x01);            // 二维码居中打印
                        WriteQr(ms, b.Content, enc);
                        break;
                    case BlockKind.Feed:
                        Raw(ms, 0x1B, 0x64, (byte)b.Feed);    // ESC d n   走纸 n 行
                        break;
                }
            }

            Raw(ms, 0x1B, 0x45, 0x00);                  // 关加粗
            Raw(ms, 0x1D, 0x21, 0x00);                  // 恢复标准字号
            Raw(ms, 0x1B, 0x61, 0x00);                  // 对齐复位到左
            Raw(ms, 0x1B, 0x64, 4);                     // 切纸前多走几行，避免把最后一行字印在切纸线上
            Raw(ms, 0x1D, 0x56, 0x42, 0x00);            // GS V B 0  部分切纸 + 走纸
            return ms.ToArray();
        }

        // ------------------------------------------------------------------
        //  输出 2：纯文本预览（演示 / 调试用，方便不接打印机就看到排版结果）
        // ------------------------------------------------------------------
        public string ToPreview()
        {
            // Gives the same block order as ToEscPos, with styling shown only through alignment
            // and spaced-out large text.
            StringBuilder sb = new StringBuilder();
            foreach (Block b in _blocks)
            {
                switch (b.Kind)
                {
                    case BlockKind.Text:
                        sb.AppendLine(Format(b));
                        break;
                    case BlockKind.Qr:
                        // The QR is shown as its content text, centred, followed by a blank line
                        // in place of the code's height.
                        sb.AppendLine(TextWidth.Center("[二维码] " + b.Content, CharsPerLine));
                        sb.AppendLine();
                        break;
                    case BlockKind.Feed:
                        for (int i = 0; i < b.Feed; i++) sb.AppendLine();
                        break;
                }
            }
            sb.AppendLine(TextWidth.Center("-------- 切纸 --------", CharsPerLine));
            return sb.ToString();
        }

        private string Format(Block b)
        {
            // Only size 2 and up is spaced out; size 1, which prints double width on paper, looks
            // normal in the preview.
            string s = b.Size >= 2 ? ExpandDouble(b.Content) : b.Content;
            if (s == null) s = string.Empty;
            switch (b.Align)
            {
                case Align.Center: return TextWidth.Center(s, CharsPerLine);
                // Right alignment pads on the left to the full line width.
                case Align.Right: return TextWidth.PadLeft(s, CharsPerLine);
                default: return s;
            }
        }

        private static string ExpandDouble(string s)
        {
            // 纯文本预览里把倍宽字符用空格隔开显示出来，能一眼看出哪些行是大字
            if (string.IsNullOrEmpty(s)) return s;
            // Inserts a space between characters but not after the last, e.g. "A12" becomes "A 1
            // 2".
            StringBuilder sb = new StringBuilder(s.Length * 2);
            for (int i = 0; i < s.Length; i++)
            {
                sb.Append(s[i]);
                if (i < s.Length - 1) sb.Append(' ');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Sizes above 2 map to the same byte as 2; negative sizes count as normal.
        /// </summary>
        private static byte SizeByte(int size)
        {
            if (size <= 0) return 0x00;      // 普通
            if (size == 1) return 0x10;      // 仅加宽 (0001 0000)
            return 0x11;                     // 加宽 + 加高 (0001 0001)
        }

        /// <summary>
        /// ESC/POS 标准二维码指令。必须整段发完才能打印，且前面要设好模块大小和纠错等级，
        /// 否则出来的码扫不出来。
        /// </summary>
        private static void WriteQr(MemoryStream ms, string data, Encoding enc)
        {
            // Null data becomes an empty payload.
            byte[] d = enc.GetBytes(data ?? string.Empty);
            // The 3 extra bytes are the 0x31 0x50 0x30 that follow the length field. Example: a
            // 20-byte payload gives 23 → p1 = 23, p2 = 0; a 300-byte payload gives 303 = 0x12F →
            // p1 = 0x2F, p2 = 0x01.
            int len = d.Length + 3;
            byte p1 = (byte)(len & 0xFF);
            byte p2 = (byte)((len >> 8) & 0xFF);

            Raw(ms, 0x1D, 0x28, 0x6B, 0x04, 0x00, 0x31, 0x41, 0x32, 0x00);      // 模型 2
            Raw(ms, 0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x43, 0x06);            // 模块大小 6（58mm 纸够大，扫得稳）
            Raw(ms, 0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x45, 0x31);            // 纠错等级 M
            Raw(ms, 0x1D, 0x28, 0x6B, p1, p2, 0x31, 0x50, 0x30);                // 写数据
            // The raw payload must come straight after the store-data header whose length counts
            // it.
            WriteBytes(ms, d);
            Raw(ms, 0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x51, 0x30);            // 打印
        }

        /// <summary>
        /// Raw and WriteBytes write the same way; params only lets byte literals be listed inline.
        /// </summary>
        private static void Raw(MemoryStream ms, params byte[] data) { ms.Write(data, 0, data.Length); }
        private static void WriteBytes(MemoryStream ms, byte[] data) { ms.Write(data, 0, data.Length); }
    }
}
