/*
 * Builds the main form invisibly off-screen, drives it through a fixed sequence of pages using its
 * Prepare*ForCheck hooks, and writes each page's visible control tree with bounds to a text file.
 * Run owns the form from construction until Close. After each page switch, Run pumps messages
 * before Walk reads layout. Walk recurses depth-first, flagging children that extend past their
 * parent's client area and pairs of siblings that overlap.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Collections.Generic;

namespace BtPrintDemo
{
    /// <summary>
    /// 内部布局核对工具：生成 MainForm 后按每个容器打印边界盒 + 直接子控件位置，
    /// 用来回查“控件层级 / 边距 / 被截断 / 重叠”。
    /// </summary>
    public static class LayoutCheck
    {
        public static void Run(string path)
        {
            MainForm f = new MainForm(1.0f, false);
            f.AutoStartWeb = false;                 // 不自动启动 Web 服务
            f.ShowInTaskbar = false;
            f.StartPosition = FormStartPosition.Manual;
            // Moving the form far off-screen and setting Opacity 0 lets Show create handles and
            // run layout without the form becoming visible.
            f.Location = new Point(-4000, -4000);
            f.Opacity = 0;
            f.Show();
            // Pumps pending messages so deferred layout and handle creation finish before any
            // bounds are read.
            Application.DoEvents();
            f.PerformLayout();

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Form ClientSize = " + f.ClientSize.Width + "x" + f.ClientSize.Height);
            sb.AppendLine();
            sb.AppendLine("======== 1) 点餐主界面 ========");
            Walk(f.RootPage, sb, 0);
            sb.AppendLine();

            // 逐页触发构建（调用 Prepare*ForCheck）
            sb.AppendLine("======== 2) 结算页 ========");
            // Each Prepare call is followed by DoEvents so the rebuilt page is laid out before it
            // is walked. The same AdminPage container is walked again for each tab index passed.
            f.PrepareCheckoutForCheck(); Application.DoEvents();
            Walk(f.CheckoutPage, sb, 0); sb.AppendLine();

            sb.AppendLine("======== 3) 后台 - 设备设置 ========");
            f.PrepareAdminForCheck(3); Application.DoEvents();
            Walk(f.AdminPage, sb, 0); sb.AppendLine();

            sb.AppendLine("======== 4) 后台登录页 ========");
            f.PrepareLoginForCheck(); Application.DoEvents();
            Walk(f.LoginPage, sb, 0); sb.AppendLine();

            sb.AppendLine("======== 5) 后台 - 大类管理 ========");
            f.PrepareAdminForCheck(0); Application.DoEvents();
            Walk(f.AdminPage, sb, 0); sb.AppendLine();

            sb.AppendLine("======== 6) 后台 - 菜品管理 ========");
            f.PrepareAdminForCheck(1); Application.DoEvents();
            Walk(f.AdminPage, sb, 0); sb.AppendLine();

            sb.AppendLine("======== 7) 后台 - 营业统计 ========");
            f.PrepareAdminForCheck(5); Application.DoEvents();
            Walk(f.AdminPage, sb, 0); sb.AppendLine();

            sb.AppendLine("======== 8) 后台 - 网络后台（含二维码）========");
            f.PrepareAdminForCheck(4); Application.DoEvents();
            Walk(f.AdminPage, sb, 0); sb.AppendLine();

            sb.AppendLine("======== 9) 后台 - 支付设置 ========");
            f.PrepareAdminForCheck(6); Application.DoEvents();
            Walk(f.AdminPage, sb, 0); sb.AppendLine();

            sb.AppendLine("======== 10) 后台 - 广告设置 ========");
            f.PrepareAdminForCheck(9); Application.DoEvents();
            Walk(f.AdminPage, sb, 0); sb.AppendLine();

            // 侧栏滚动压力
            sb.AppendLine("======== 11) 侧栏滚动压力（17 个大类）========");
            f.PrepareSidebarStress(); Application.DoEvents();
            Walk(f.RootPage, sb, 0);

            // UTF8Encoding(true) writes a byte-order mark, so editors that guess the encoding read
            // the Chinese headings correctly.
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
            f.Close();
        }

        static void Walk(Control parent, StringBuilder sb, int depth)
        {
            // Only visible children are collected. Hidden controls are not printed, their subtrees
            // are not walked, and they take no part in the overlap check.
            List<Control> kids = new List<Control>();
            foreach (Control c in parent.Controls)
            {
                if (!c.Visible) continue;
                kids.Add(c);
            }
            string ind = new string(' ', depth * 2);
            foreach (Control c in kids)
            {
                Rectangle r = c.Bounds;
                string flag = "";
                // 溢出判断：左 / 上 / 下 / 右
                bool scrollable = false;
                // Children of an AutoScroll panel may legitimately extend past its right or bottom
                // edge, so only left and top overflow are checked there.
                Panel pp = parent as Panel; if (pp != null && pp.AutoScroll) scrollable = true;
                if (!scrollable)
                {
                    // The one-pixel tolerance ignores rounding. With a parent width of 300, a
                    // child whose Right is 301 is not flagged, but one at 302 is.
                    if (r.Right > parent.ClientSize.Width + 1) flag += "  <<OVERFLOW-R";
                    if (r.Bottom > parent.ClientSize.Height + 1) flag += "  <<OVERFLOW-B";
                }
                if (r.Left < -1) flag += "  <<OVERFLOW-L";
                if (r.Top < -1) flag += "  <<OVERFLOW-T";

                string typeName = c.GetType().Name;
                string txt = "";
                if (!string.IsNullOrEmpty(c.Text))
                {
                    txt = c.Text.Replace("\r", " ").Replace("\n", " ");
                    // Text is flattened to a single line and cut to 20 characters plus "..", which
                    // keeps each control on one output line.
                    if (txt.Length > 20) txt = txt.Substring(0, 20) + "..";
                    typeName += " \"" + txt + "\"";
                }
                sb.AppendLine(ind + typeName + "  (" + r.X + "," + r.Y + "  " + r.Width + "x" + r.Height + ")   [父 " + parent.ClientSize.Width + "x" + parent.ClientSize.Height + "]" + flag);
                // Recursing right after each child's line places its descendants directly beneath
                // it, indented by two spaces per level.
                Walk(c, sb, depth + 1);
            }
            // 兄弟间重叠检查（跳过面积<4 的碰触）
            for (int i = 0; i < kids.Count; i++)
            {
                for (int j = i + 1; j < kids.Count; j++)
                {
                    Rectangle a = kids[i].Bounds, b = kids[j].Bounds;
                    if (!a.IntersectsWith(b)) continue;
                    Rectangle inter = Rectangle.Intersect(a, b);
                    // Intersections thinner than 4 pixels in either dimension count as touching.
                    // For example, a 10x3 overlap is skipped, while a 4x4 overlap is reported.
                    // Because j starts at i+1, each pair is tested only once.
                    if (inter.Width < 4 || inter.Height < 4) continue;
                    sb.AppendLine(ind + "!! 重叠 " + kids[i].GetType().Name + " <-> " + kids[j].GetType().Name + "  重叠区 " + inter.Width + "x" + inter.Height);
                }
            }
        }
    }
}
