/*
 * Renders one screen of the application off screen, saves it as a PNG and returns a one-line
 * status with the page key, pixel size and output path. The lowercased page key selects one of
 * three routes: the payment-method dialog (optionally in English), the license-request dialog, or
 * the main form prepared for a named state, where unknown keys fall back to demo items. Each route
 * moves the form far off screen, shows it, pumps messages and lays it out before DrawToBitmap,
 * then calls DrawChildren for runtimes that skip child controls. The form is closed and disposed
 * before the status is returned.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace BtPrintDemo
{
    public static class OffscreenShot
    {
        /// <summary>
        /// 离屏渲染软件界面并保存为 PNG。
        /// </summary>
        public static string Run(string page, string outPath)
        {
            // A null page becomes an empty string, which matches no key and ends in the main-form
            // route with demo items.
            string p = page == null ? "" : page.ToLowerInvariant();
            bool payPage = p == "paymethod" || p == "paymethod-en";

            // 弹窗页之一：顾客付款方式选择框
            if (payPage)
            {
                // The current language is saved so that the finally block restores it whether
                // rendering succeeds or throws.
                string saved = Lang.Current;
                if (p == "paymethod-en") Lang.SetInMemory("en");
                try
                {
                    // These are fixed sample options and a fixed amount, so every capture of this
                    // dialog shows the same content.
                    var opts = new List<PaymentMethodOption>
                    {
                        new PaymentMethodOption { Id = "wx", Name = Lang.Tr("微信支付", "WeChat Pay"),
                            Group = "cn", Accent = Color.FromArgb(7, 193, 96), QrEnabled = true, CodeEnabled = true },
                        new PaymentMethodOption { Id = "ali", Name = Lang.Tr("支付宝", "Alipay"),
                            Group = "cn", Accent = Color.FromArgb(22, 119, 255), QrEnabled = true, CodeEnabled = true },
                        new PaymentMethodOption { Id = "pc:stripe", Name = "Stripe",
                            Group = "intl", Accent = Color.FromArgb(99, 91, 255), QrEnabled = true, CodeEnabled = false }
                    };
                    using (var dlg = new PaymentMethodDialog(opts, 116.00m))
                    {
                        // Location is honoured only with a Manual start position. -6000,-6000 puts
                        // the window outside any screen while it is shown.
                        dlg.StartPosition = FormStartPosition.Manual;
                        dlg.Location = new Point(-6000, -6000);
                        dlg.ShowInTaskbar = false;
                        dlg.Show();
                        // Message pumping before and after PerformLayout lets pending create,
                        // layout and paint messages run, so ClientSize and child positions are
                        // final when they are read and captured.
                        Application.DoEvents();
                        dlg.PerformLayout();
                        Application.DoEvents();

                        int w2 = dlg.ClientSize.Width, h2 = dlg.ClientSize.Height;
                        using (var bmp2 = new Bitmap(w2, h2))
                        {
                            dlg.DrawToBitmap(bmp2, new Rectangle(0, 0, w2, h2));
                            DrawChildren(dlg, bmp2);
                            bmp2.Save(outPath, ImageFormat.Png);
                        }
                        dlg.Close();
                        // The status has the form "OK paymethod-en WxH -> path", using the
                        // lowercased key.
                        return "OK " + p + " " + w2 + "x" + h2 + " -> " + outPath;
                    }
                }
                finally { Lang.SetInMemory(saved); }
            }

            // 弹窗页之二：许可证申请
            if (p == "licrequest")
            {
                using (var dlg = new LicenseRequestDialog())
                {
                    dlg.StartPosition = FormStartPosition.Manual;
                    dlg.Location = new Point(-6000, -6000);
                    dlg.ShowInTaskbar = false;
                    dlg.Show();
                    Application.DoEvents();
                    dlg.PerformLayout();
                    Application.DoEvents();

                    int w = dlg.ClientSize.Width, h = dlg.ClientSize.Height;
                    using (var bmp2 = new Bitmap(w, h))
                    {
                        dlg.DrawToBitmap(bmp2, new Rectangle(0, 0, w, h));
                        DrawChildren(dlg, bmp2);
                        bmp2.Save(outPath, ImageFormat.Png);
                    }
                    dlg.Close();
                    return "OK licrequest " + w + "x" + h + " -> " + outPath;
                }
            }

            using (var f = new MainForm(1.0f, false))
            {
                f.AutoStartWeb = false;            // 截图时不启动服务器
                f.ShowInTaskbar = false;
                f.StartPosition = FormStartPosition.Manual;
                f.Location = new Point(-6000, -6000);   // 放到屏幕外侧，避免短暂闪现
                f.Show();
                Application.DoEvents();
                // "admin1" to "admin11" map to indexes 0 to 10. For example, "admin3" calls
                // PrepareAdminForCheck(2). Any other unmatched key, including an empty one, adds
                // demo items.
                if (p == "checkout") f.PrepareCheckoutForCheck();
                else if (p == "login") f.PrepareLoginForCheck();
                else if (p == "admin1") f.PrepareAdminForCheck(0);
                else if (p == "admin2") f.PrepareAdminForCheck(1);
                else if (p == "admin3") f.PrepareAdminForCheck(2);
                else if (p == "admin4") f.PrepareAdminForCheck(3);
                else if (p == "admin5") f.PrepareAdminForCheck(4);
                else if (p == "admin6") f.PrepareAdminForCheck(5);
                else if (p == "admin7") f.PrepareAdminForCheck(6);
                else if (p == "admin8") f.PrepareAdminForCheck(7);
                else if (p == "admin9") f.PrepareAdminForCheck(8);
                else if (p == "admin10") f.PrepareAdminForCheck(9);
                else if (p == "admin11") f.PrepareAdminForCheck(10);
                else if (p == "ad") f.PrepareAdForCheck();
                else f.AddDemoItems();
                // This second round of pumping and layout processes the changes made by the
                // Prepare call before the size is read.
                Application.DoEvents();
                f.PerformLayout();
                Application.DoEvents();
                int w = f.ClientSize.Width, h = f.ClientSize.Height;
                using (var bmp = new Bitmap(w, h))
                {
                    f.DrawToBitmap(bmp, new Rectangle(0, 0, w, h));
                    DrawChildren(f, bmp);
                    bmp.Save(outPath, ImageFormat.Png);
                }
                f.Close();
                return "OK " + p + " " + w + "x" + h + " -> " + outPath;
            }
        }

        /// <summary>
        /// Under Mono DrawToBitmap paints the control alone, without its children; there the
        /// visible children are painted over it, back to front, each clipped to its parent.
        /// </summary>
        static void DrawChildren(Control parent, Bitmap bmp)
        {
            // The Mono.Runtime type resolves only under Mono, so on other runtimes the base
            // DrawToBitmap result is kept unchanged.
            if (Type.GetType("Mono.Runtime") == null) return;
            using (Graphics g = Graphics.FromImage(bmp)) DrawChildren(parent, g);
        }

        /// <summary>
        /// WinForms keeps the topmost control at index 0, so walking from the last index to the
        /// first paints back to front. Hidden or zero-sized children are skipped together with
        /// their whole subtree.
        /// </summary>
        static void DrawChildren(Control parent, Graphics g)
        {
            for (int i = parent.Controls.Count - 1; i >= 0; i--)
            {
                Control c = parent.Controls[i];
                if (!c.Visible || c.Width <= 0 || c.Height <= 0) continue;
                // Saving and restoring the graphics state around the translate and clip makes each
                // sibling start again from the parent's coordinates.
                var state = g.Save();
                g.TranslateTransform(c.Left, c.Top);
                g.IntersectClip(new Rectangle(0, 0, c.Width, c.Height));
                using (var b = new Bitmap(c.Width, c.Height))
                {
                    c.DrawToBitmap(b, new Rectangle(0, 0, c.Width, c.Height));
                    g.DrawImage(b, 0, 0);
                }
                // The recursion runs while the transform is still shifted to c, so a grandchild's
                // Left and Top, which are relative to c, add up to its absolute position.
                DrawChildren(c, g);
                g.Restore(state);
            }
        }
    }
}
