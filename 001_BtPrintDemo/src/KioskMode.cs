using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace BtPrintDemo
{
    /// <summary>
    /// 点餐机窗口模式：普通启动时最大化，--fullscreen 时无边框、置顶、铺满整个屏幕；
    /// 关闭时 ReleaseWindow 还原窗口原来的样子。事件记到 out\kiosk.log。
    /// </summary>
    public static class KioskMode
    {
        sealed class Saved
        {
            public FormBorderStyle Border;
            public FormWindowState State;
            public bool TopMost;
            public Rectangle Bounds;
        }

        static readonly Dictionary<Form, Saved> _saved = new Dictionary<Form, Saved>();

        public static void Log(string msg)
        {
            try
            {
                string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "out");
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "kiosk.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + msg + "\r\n", new UTF8Encoding(true));
            }
            catch { }
        }

        /// <summary>窗口模式：保留标题栏，最大化到工作区。</summary>
        public static void AttachMaximizedWindow(Form f)
        {
            Remember(f);
            f.WindowState = FormWindowState.Maximized;
            Log("窗口模式：最大化");
        }

        /// <summary>全屏模式：无边框、置顶、覆盖整个屏幕（含任务栏）。</summary>
        public static void ApplyFullScreen(Form f)
        {
            Remember(f);
            // 先回到 Normal 再无边框最大化，Windows 才会让窗口盖住任务栏
            f.WindowState = FormWindowState.Normal;
            f.FormBorderStyle = FormBorderStyle.None;
            f.Bounds = Screen.FromControl(f).Bounds;
            f.WindowState = FormWindowState.Maximized;
            f.TopMost = true;
            Log("全屏模式：" + f.Bounds.Width + "x" + f.Bounds.Height);
        }

        /// <summary>还原 Attach/Apply 之前的窗口状态；重复调用无副作用。</summary>
        public static void ReleaseWindow(Form f)
        {
            Saved s;
            lock (_saved)
            {
                if (!_saved.TryGetValue(f, out s)) return;
                _saved.Remove(f);
            }
            try
            {
                f.TopMost = s.TopMost;
                f.WindowState = FormWindowState.Normal;
                f.FormBorderStyle = s.Border;
                f.Bounds = s.Bounds;
                f.WindowState = s.State;
            }
            catch { }
            Log("窗口已还原");
        }

        static void Remember(Form f)
        {
            lock (_saved)
            {
                if (_saved.ContainsKey(f)) return;
                _saved[f] = new Saved { Border = f.FormBorderStyle, State = f.WindowState, TopMost = f.TopMost, Bounds = f.WindowState == FormWindowState.Normal ? f.Bounds : f.RestoreBounds };
            }
        }
    }
}
