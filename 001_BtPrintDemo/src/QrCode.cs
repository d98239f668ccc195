using System;
using System.Drawing;
using QRCoder;

namespace BtPrintDemo
{
    /// <summary>
    /// 二维码：编码交给 QRCoder，矩阵解码（含纠错校验）交给 ZXing.Net，渲染成白底位图。
    /// 矩阵下标为 [行, 列]，true 为黑模块，不含静区。
    /// </summary>
    public static class QrCode
    {
        /// <summary>QRCoder's matrix carries a 4-module quiet zone on each side; it is cut off here.</summary>
        public static bool[,] Encode(string text)
        {
            using (var gen = new QRCodeGenerator())
            using (QRCodeData data = gen.CreateQrCode(text ?? "", QRCodeGenerator.ECCLevel.M))
            {
                int n = data.ModuleMatrix.Count - 8;
                var m = new bool[n, n];
                for (int r = 0; r < n; r++)
                    for (int c = 0; c < n; c++)
                        m[r, c] = data.ModuleMatrix[r + 4][c + 4];
                return m;
            }
        }

        /// <summary>
        /// True only when the symbol decodes and its error correction checks. mode tells the
        /// structure, e.g. "版本 2 / 纠错 M".
        /// </summary>
        public static bool TryDecode(bool[,] matrix, out string text, out string mode)
        {
            text = null; mode = "";
            try
            {
                int n = matrix.GetLength(0);
                var rows = new bool[n][];
                for (int r = 0; r < n; r++)
                {
                    rows[r] = new bool[n];
                    for (int c = 0; c < n; c++) rows[r][c] = matrix[r, c];
                }
                var res = new ZXing.QrCode.Internal.Decoder().decode(rows, null);
                if (res == null) return false;
                text = res.Text;
                mode = "版本 " + (n - 17) / 4 + " / 纠错 " + res.ECLevel + " / 已纠正 " + res.ErrorsCorrected;
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// A sizePx square (larger only if a module would be under one pixel), white, with the
        /// symbol centred at whole pixels per module and at least quietModules of white around it.
        /// </summary>
        public static Bitmap Render(string text, int sizePx, int quietModules)
        {
            bool[,] m = Encode(text);
            int n = m.GetLength(0);
            int total = n + 2 * Math.Max(0, quietModules);
            int scale = Math.Max(1, sizePx / total);
            int size = Math.Max(sizePx, total * scale);
            int offset = (size - n * scale) / 2;
            var bmp = new Bitmap(size, size);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                for (int r = 0; r < n; r++)
                    for (int c = 0; c < n; c++)
                        if (m[r, c]) g.FillRectangle(Brushes.Black, offset + c * scale, offset + r * scale, scale, scale);
            }
            return bmp;
        }
    }
}
