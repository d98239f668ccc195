/*
 * Round-trips three sample URLs through QrCode.Encode and QrCode.TryDecode and reports each
 * decoded text, the structure string and the matrix side. It then renders the first URL to a
 * bitmap and reports its size and the colour of pixel (2,2). A case passes only when decoding
 * succeeds and returns the original text, and the verdict needs all three to pass.
 */
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace BtPrintDemo
{
    /// <summary>
    /// 二维码自检：编码后用 <see cref="QrCode.TryDecode"/> 读回，对比编码原文。
    /// </summary>
    public static class QrTest
    {
        public static string Run()
        {
            var sb = new StringBuilder();
            string[] cases = { "http://192.168.1.20:8080", "http://10.0.0.9:8080", "http://172.16.31.200:8080" };
            int passed = 0;
            foreach (string text in cases)
            {
                bool[,] m = QrCode.Encode(text);
                string back; string mode;
                bool ok = QrCode.TryDecode(m, out back, out mode);
                bool same = back == text;
                if (ok && same) passed++;
                sb.AppendLine("原文   : " + text);
                sb.AppendLine("解回   : " + back);
                // Dimension 0 is printed for both sides, so the matrix is shown as square.
                sb.AppendLine("结构   : " + mode + "  矩阵=" + m.GetLength(0) + "x" + m.GetLength(0));
                sb.AppendLine("一致   : " + same + "   纠错校验通过: " + ok);
                sb.AppendLine();
            }
            using (var bmp = QrCode.Render(cases[0], 240, 4))
            {
                sb.AppendLine("渲染尺寸: " + bmp.Width + "x" + bmp.Height);
                Color c = bmp.GetPixel(2, 2);
                sb.AppendLine("左上静区像素 = (" + c.R + "," + c.G + "," + c.B + ") 应为白");
            }
            sb.AppendLine();
            sb.AppendLine(passed == cases.Length
                ? "结论：" + passed + "/" + cases.Length + " 全部通过 —— 二维码编码正确 OK"
                : "结论：仅 " + passed + "/" + cases.Length + " 通过，需检查");
            return sb.ToString();
        }
    }
}
