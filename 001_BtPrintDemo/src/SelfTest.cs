using System;
using System.IO;
using System.Text;

namespace BtPrintDemo
{
    /// <summary>
    /// 一键自检（--selftest）：依次跑二维码、商品图片、结账出票流程三项自检，
    /// 结果写到 out\selftest.log。某项抛异常只记下来，不影响其余项。
    /// </summary>
    public static class SelfTest
    {
        public static void Run()
        {
            Store.EnsureInitialData();
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("自检  " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            Section(sb, "二维码自检", delegate { return QrTest.Run(); });
            Section(sb, "商品图片自检", delegate { return ImageTest.Run(); });
            Section(sb, "结账流程自检", delegate
            {
                MainForm f = new MainForm(1f, false);
                f.AutoStartWeb = false;
                try { return f.RunFlowTest(); }
                finally { f.Dispose(); }
            });
            string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "out");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "selftest.log"), sb.ToString(), new UTF8Encoding(true));
        }

        static void Section(StringBuilder sb, string title, Func<string> check)
        {
            sb.AppendLine();
            sb.AppendLine("======== " + title + " ========");
            try { sb.AppendLine(check()); }
            catch (Exception ex) { sb.AppendLine("!! 失败：" + ex.GetType().Name + ": " + ex.Message); }
        }
    }
}
