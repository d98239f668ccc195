/*
 * Parses the command line and either runs one maintenance or self-check mode or starts the kiosk
 * UI. A first argument that starts with "--" skips the single-instance check; that includes UI
 * flags such as --fullscreen. The license, database, backup, cloud and test switches mostly do
 * their work, write a UTF-8 log to out/ or Store.DataDir, set an exit code and return without a
 * message loop. Any other argument list falls through to the last branch. That branch works out
 * the scale and window mode, builds MainForm, hooks up KioskMode and runs it. The single-instance
 * check names a mutex after a hash of the executable path, so separate install folders can run
 * side by side.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Management;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;

namespace BtPrintDemo
{
    static class Program
    {
        /// <summary>
        /// Holds the mutex in a static field so its handle stays open for the whole process. If
        /// only a local held it, it could be collected, and the name would be freed for a second
        /// launch.
        /// </summary>
        static System.Threading.Mutex _singleInstanceMutex;
        /// <summary>
        /// ShowWindowAsync posts the show command to another process's window and returns without
        /// waiting for that window to handle it.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);
        /// <summary>
        /// Used right after the restore so the already-running window comes to the front.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// Windows Forms and the dialogs used by several branches need a single-threaded apartment
        /// on the main thread.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // 带 -- 参数的自检模式不做单实例检查。
            if ((args.Length == 0 || !args[0].StartsWith("--", StringComparison.Ordinal)) && !EnsureSingleInstance())
                return;
            // The switches write their logs to out/ beside the exe; a fresh install has none yet.
            Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "out"));
            // Optional args[1] is the log path and optional args[2] is the trial length in days.
            // Exit code 2 means the license ended up blocked.
            if (args.Length > 0 && args[0] == "--lictrialinit")
            {
                Store.EnsureInitialData();
                int days = 60;
                // A failed parse still sets days to 0, so a setting such as "abc" falls back to 60
                // on the next line instead of staying 0.
                int.TryParse(Store.Get("LIC_GRACE_DAYS", "60"), out days);
                if (days <= 0) days = 60;
                if (args.Length > 2)
                {
                    int arg;
                    // The command-line value overrides the config only when it is a positive
                    // integer; "0" or "-5" keep the config or default value.
                    if (int.TryParse(args[2], out arg) && arg > 0) days = arg;
                }
                string trialError;
                // Creates the trial first, then re-inspects, so the diagnostics describe the state
                // after any trial was written.
                bool created = LicenseGuard.EnsureInitialTrial(MachineInfo.Code(), days, out trialError);
                LicenseGuard.Inspect(MachineInfo.Code());
                string file = args.Length > 1 ? args[1] : Path.Combine(Store.DataDir, "license-trial-init.log");
                File.WriteAllText(file, LicenseDiagnostics(created, trialError), new UTF8Encoding(true));
                // Lets a calling script tell a blocked state (2) from a usable one (0) without
                // reading the log.
                Environment.ExitCode = LicenseGuard.Blocked ? 2 : 0;
            }
            else if (args.Length > 0 && args[0] == "--licverify")
            {
                LicenseGuard.Inspect(MachineInfo.Code());
                string file = args.Length > 1 ? args[1] : Path.Combine(Store.DataDir, "license-verify.log");
                File.WriteAllText(file, LicenseDiagnostics(false, ""), new UTF8Encoding(true));
                Environment.ExitCode = LicenseGuard.Blocked ? 2 : 0;
            }
            else if (args.Length > 0 && args[0] == "--dbaddtest")
            {
                Store.EnsureInitialData();
                var items = new List<ReceiptItem>();
                var item = new ReceiptItem();
                item.Name = "数据库测试菜";
                item.Price = 1.23m;
                item.Qty = 2;
                item.Taste = "微辣";
                items.Add(item);
                // The order number has second resolution, so two runs within the same second build
                // the same number.
                string no = "DBTEST" + DateTime.Now.ToString("yyyyMMddHHmmss");
                // The result of Record and the order count read back afterwards both go into the
                // log, which shows whether the row reached storage.
                bool ok = Stats.Record(no, DateTime.Now, "DB01", "数据库测试", items, null);
                int count = Stats.Load().Count;
                string file = args.Length > 1 ? args[1] : Path.Combine(Store.DataDir, "dbaddtest.log");
                File.WriteAllText(file, "saved=" + ok + "\r\norders=" + count + "\r\nno=" + no + "\r\n", new UTF8Encoding(true));
            }
            else if (args.Length > 0 && args[0] == "--dbtest")
            {
                Store.EnsureInitialData();
                var menu = new List<Dish>();
                var cats = new List<string>();
                // LoadMenu fills the two lists passed in; their counts are what the log reports.
                LocalDb.LoadMenu(menu, cats);
                int orders = LocalDb.LoadOrders().Count;
                string file = args.Length > 1 ? args[1] : Path.Combine(Store.DataDir, "dbtest.log");
                File.WriteAllText(file, "db=" + LocalDb.DbFile + "\r\ncategories=" + cats.Count + "\r\ndishes=" + menu.Count + "\r\norders=" + orders + "\r\n", new UTF8Encoding(true));
            }
            else if (args.Length > 0 && args[0] == "--backuptest")
            {
                Store.EnsureInitialData();
                int autoDays = BackupService.AutoDays();
                // Creates nine dummy archives dated today back to eight days ago. Each timestamp
                // is 01:00 of its day, so date-based retention has files of every age to act on.
                for (int i = 0; i < 9; i++)
                {
                    string path = Path.Combine(BackupService.BackupDir, "auto-backup-" + DateTime.Today.AddDays(-i).ToString("yyyyMMdd") + "-010101.zip");
                    File.WriteAllText(path, "test");
                    File.SetLastWriteTime(path, DateTime.Today.AddDays(-i).AddHours(1));
                }
                // Sets the last automatic backup to two days ago just before AutoBackupIfDue runs,
                // so the log shows what that call does with this state.
                Store.Set("BACKUP_LAST_AUTO", DateTime.Now.AddDays(-2).ToString("yyyy-MM-dd HH:mm:ss"));
                BackupService.AutoBackupIfDue();
                string[] files = Directory.GetFiles(BackupService.BackupDir, "auto-backup-*.zip");
                // The three header lines take indexes 0–2, so file i is written at index i + 3.
                string[] lines = new string[files.Length + 3];
                lines[0] = "autoDays=" + autoDays;
                lines[1] = "fileCount=" + files.Length;
                lines[2] = "retentionDays=" + BackupService.State()["retentionDays"];
                // File names embed yyyyMMdd, so sorting by name lists the archives oldest first.
                Array.Sort(files);
                for (int i = 0; i < files.Length; i++) lines[i + 3] = Path.GetFileName(files[i]) + "|" + File.GetLastWriteTime(files[i]).ToString("yyyy-MM-dd HH:mm:ss");
                string file = args.Length > 1 ? args[1] : Path.Combine(Store.DataDir, "backuptest.log");
                File.WriteAllLines(file, lines, new UTF8Encoding(true));
            }
            else if (args.Length > 0 && args[0] == "--calltest")
            {
                Store.EnsureInitialData();
                // This order number carries milliseconds, so repeated runs do not collide the way
                // the second-resolution DBTEST number can.
                var no = "CALLTEST" + DateTime.Now.ToString("yyyyMMddHHmmssfff");
                var items = new List<ReceiptItem>();
                var item = new ReceiptItem();
                item.Name = "叫号测试菜";
                item.Price = 1;
                item.Qty = 1;
                items.Add(item);
                Stats.Record(no, DateTime.Now, "TEST", "测试", items, "A999");
                QueueService.UpdateStatus(no, "请取餐");
                // Each call re-reads all orders and records this test order's CalledAt as
                // "elapsedSeconds s=timestamp". It records an empty value when the order is not
                // found.
                Action<List<string>, DateTime> check = delegate(List<string> rows, DateTime start)
                {
                    string calledAt = "";
                    foreach (OrderRec r in LocalDb.LoadOrders())
                    {
                        if (r.No == no) { calledAt = r.CalledAt.ToString("yyyy-MM-dd HH:mm:ss.fff"); break; }
                    }
                    rows.Add(((int)(DateTime.Now - start).TotalSeconds) + "s=" + calledAt);
                };
                var rowsList = new List<string>();
                DateTime begin = DateTime.Now;
                check(rowsList, begin);
                // The two sleeps take samples at about 0, 16 and 46 seconds, so the whole run
                // blocks for roughly 46 seconds.
                Thread.Sleep(16000);
                check(rowsList, begin);
                Thread.Sleep(30000);
                check(rowsList, begin);
                string file = args.Length > 1 ? args[1] : Path.Combine(Store.DataDir, "calltest.log");
                File.WriteAllLines(file, rowsList, new UTF8Encoding(true));
            }
            else if (args.Length > 1 && args[0] == "--encryptconfig")
            {
                Environment.ExitCode = Store.EncryptConfigFile(args[1]) ? 0 : 1;
            }
            else if (args.Length > 0 && args[0] == "--preparepackage")
            {
                // Writes package defaults into the saved config: the default password, no password
                // prompt yet, first-run cleared, a 60-day grace period and activation reset. It
                // removes LIC_MODE and MACHINE_CODE entirely rather than blanking them. Exit code
                // 1 means the save failed.
                Store.EnsureInitialData();
                var cfg = Store.LoadConfig();
                cfg["PASSWORD"] = Store.DefaultPassword;
                cfg["PASSWORD_PROMPTED"] = "0";
                cfg["FIRST_RUN"] = "";
                cfg["LIC_GRACE_DAYS"] = "60";
                cfg.Remove("LIC_MODE");
                cfg["ACTIVATED"] = "0";
                cfg["ACTIVATED_DAYS"] = "365";
                cfg["ACTIVATED_AT"] = "";
                cfg["ACTIVATED_EXPIRE"] = "";
                cfg.Remove("MACHINE_CODE");
                Environment.ExitCode = Store.SaveConfig(cfg) ? 0 : 1;
            }
            else if (args.Length >= 5 && args[0] == "--cloudset")
            {
                Store.EnsureInitialData();
                // Needs at least five arguments; otherwise the UI branch handles the command line.
                // A non-null error string from SaveSettings sets exit code 1.
                string err = CloudOrderService.SaveSettings(args[1], args[2], args[3], true, args[4]);
                if (err != null) Environment.ExitCode = 1;
            }
            else if (args.Length > 0 && args[0] == "--cloudpublish")
            {
                Store.EnsureInitialData();
                var menu = new List<Dish>();
                var cats = new List<string>();
                // The lists start with the built-in MenuData contents before Store.LoadMenu
                // receives the same lists, and that combined result is what gets published.
                menu.AddRange(MenuData.All());
                cats.AddRange(MenuData.Categories);
                Store.LoadMenu(menu, cats);
                int count;
                CloudOrderService.PublishMenu(menu, cats, ShopInfo.Load(), out count);
                string file = Path.Combine(Store.DataDir, "cloud-publish.log");
                File.WriteAllText(file, "OK dishes=" + count + "\r\nbase=" + CloudOrderService.BaseUrl + "\r\ndevice=" + CloudOrderService.DeviceId + "\r\n", new UTF8Encoding(true));
            }
            else if (args.Length > 0 && args[0] == "--seedstats")
            {
                // Defaults are 14 days and 6 orders per day; args[1] and args[2] override them.
                int days = 14, perDay = 6;
                if (args.Length > 1) int.TryParse(args[1], out days);
                if (args.Length > 2) int.TryParse(args[2], out perDay);
                var menu = new List<Dish>();
                var cats = new List<string>();
                menu.AddRange(MenuData.All());
                cats.AddRange(MenuData.Categories);
                // Loads the same menu as the cloud publish, so the seeded demo orders refer to
                // dishes from that list.
                Store.LoadMenu(menu, cats);
                int n = Stats.SeedDemo(menu, days, perDay);
                MessageBox.Show("已生成 " + n + " 笔演示订单（近 " + days + " 天）。\r\n\r\n" + Path.Combine(Store.DataDir, "orders.txt"),
                    "演示数据", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else if (args.Length > 0 && args[0] == "--clearstats")
            {
                Stats.ClearAll();
                MessageBox.Show("营业数据已清空。", "完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else if (args.Length > 0 && args[0] == "--speaktest")
            {
                // 自检语音播报（中英文各播一次），结果写文件便于排查。
                StringBuilder sb = new StringBuilder();
                // An empty VoiceName means no Chinese engine was found. The log then says only a
                // prompt tone will play.
                string cn = Speech.VoiceName;
                sb.AppendLine("中文语音引擎: " + (cn.Length > 0 ? cn : "（未检测到，将只播提示音）"));
                string zh = "支付成功，请取走小票";
                sb.AppendLine("播报内容  : " + zh);
                bool okZh = Speech.Speak(zh, "zh");
                sb.AppendLine("中文播报结果: " + (okZh ? "成功（已交给语音引擎朗读）" : "未播报（无中文引擎，改为提示音）"));

                string en = Speech.EnglishVoiceName;
                sb.AppendLine("英文语音引擎: " + (en.Length > 0 ? en : "（未检测到明确英文引擎，尝试使用系统默认）"));
                string zhEn = "Payment successful. Please take your receipt.";
                bool okEn = Speech.Speak(zhEn, "en");
                sb.AppendLine("英文播报内容: " + zhEn);
                sb.AppendLine("英文播报结果: " + (okEn ? "成功（已交给语音引擎朗读）" : "未播报"));
                sb.AppendLine();
                // Three outcomes: both languages played, only Chinese played, or Chinese failed.
                // The last message is used whenever okZh is false, whatever okEn was.
                sb.AppendLine(okZh && okEn ? "结论：中英文语音播报可用 OK" :
                    (okZh ? "结论：中文播报可用，英文播报不可用" : "结论：中文播报不可用"));
                File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "out", "speaktest.log"), sb.ToString(), new UTF8Encoding(true));
            }
            else if (args.Length > 0 && args[0] == "--tastedemo")
            {
                // 直接弹选味道窗，结果写入日志。
                string logf = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "out", "tastedemo.log");
                // Any exception thrown while the dialog runs is caught and written to the log in
                // full, so the log reports either a normal exit or the failure.
                try
                {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    Application.Run(new TasteDialog("宫保鸡丁", "¥38.00", new string[] { "清淡", "微辣", "中辣", "特辣" }));
                    File.WriteAllText(logf, "OK 正常退出", new UTF8Encoding(true));
                }
                catch (Exception dex)
                {
                    File.WriteAllText(logf, "异常:\r\n" + dex.ToString(), new UTF8Encoding(true));
                }
            }
            else if (args.Length > 0 && args[0] == "--toastdemo")
            {
                // 演示支付成功提示。
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // Scale 1 and not full screen; web auto-start is turned off before the form is
                // shown.
                var f3 = new MainForm(1f, false);
                f3.AutoStartWeb = false;
                f3.AddDemoItems();
                // The toast is raised from Shown so the form is already visible when the message
                // appears.
                f3.Shown += delegate { f3.ShowToast("支付成功 · 小票已打印，请取走小票并凭票取餐", Color.FromArgb(32, 140, 70)); };
                Application.Run(f3);
            }
            else if (args.Length > 0 && args[0] == "--paydemo")
            {
                // 单独弹出支付弹窗。
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // Opens the payment dialog with the saved pay settings, a sample order number, an
                // amount of 116.00 and a channel label.
                Application.Run(new PayDialog(PayConfig.Load(), "20261007-213500", 116.00m, "自助点餐"));
            }
            else if (args.Length > 0 && args[0] == "--paytest")
            {
                string r = PayTest.Run();
                File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "out", "paytest.log"), r, new UTF8Encoding(true));
            }
            else if (args.Length > 0 && args[0] == "--paymethodtest")
            {
                string r = PaymentMethodTest.Run();
                File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "out", "paymethodtest.log"), r, new UTF8Encoding(true));
            }
            else if (args.Length > 0 && args[0] == "--qrtest")
            {
                string r = QrTest.Run();
                File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "out", "qrtest.log"), r, new UTF8Encoding(true));
            }
            else if (args.Length > 0 && args[0] == "--offscreen")
            {
                // The mode is lower-cased, so "Admin3" and "admin3" behave the same. Any
                // unrecognised mode falls back to demo items.
                string mode = args.Length > 1 ? args[1].ToLowerInvariant() : "";
                var f = new MainForm(1f, false);
                f.AutoStartWeb = false;                     // 自检不启动本机网页
                f.StartPosition = FormStartPosition.Manual;
                // Places the window far off every screen and out of the taskbar, so the check runs
                // without showing anything to the user.
                f.Location = new Point(-6000, -6000);
                f.ShowInTaskbar = false;
                // admin1 to admin11 pass a zero-based index one less than the number in the name:
                // admin1 → 0 and admin11 → 10.
                if (mode == "checkout") f.PrepareCheckoutForCheck();
                else if (mode == "login") f.PrepareLoginForCheck();
                else if (mode == "admin1") f.PrepareAdminForCheck(0);
                else if (mode == "admin2") f.PrepareAdminForCheck(1);
                else if (mode == "admin3") f.PrepareAdminForCheck(2);
                else if (mode == "admin4") f.PrepareAdminForCheck(3);
                else if (mode == "admin5") f.PrepareAdminForCheck(4);
                else if (mode == "admin6") f.PrepareAdminForCheck(5);
                else if (mode == "admin7") f.PrepareAdminForCheck(6);
                else if (mode == "admin8") f.PrepareAdminForCheck(7);
                else if (mode == "admin9") f.PrepareAdminForCheck(8);
                else if (mode == "admin10") f.PrepareAdminForCheck(9);
                else if (mode == "admin11") f.PrepareAdminForCheck(10);
                else if (mode == "ad") f.PrepareAdForCheck();
                else if (mode == "adidle") f.PrepareAdIdleForCheck();
                else f.AddDemoItems();
                Application.Run(f);
            }
            else if (args.Length > 0 && args[0] == "--shot")
            {
                // Unlike --offscreen, the mode string is passed through without changing case. The
                // image path defaults to out/shot.png.
                string mode = args.Length > 1 ? args[1] : "";
                string file = args.Length > 2 ? args[2] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "out", "shot.png");
                OffscreenShot.Run(mode, file);
            }
            else if (args.Length > 0 && args[0] == "--resetpw")
            {
                // Saves the default password and shows where config.txt lives so an operator can
                // check it.
                Store.SavePassword(Store.DefaultPassword);
                MessageBox.Show("后台密码已重置为：123456\r\n\r\n" + Path.Combine(Store.DataDir, "config.txt"), "重置完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else if (args.Length > 0 && args[0] == "--imgtest")
            {
                // 商品图片自检，结果输出到 ./out。
                string r = ImageTest.Run();
                File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "out", "imgtest.log"), r, new UTF8Encoding(true));
            }
            else if (args.Length > 0 && args[0] == "--selftest")
            {
                SelfTest.Run();
            }
            else if (args.Length > 0 && args[0] == "--flowtest")
            {
                // 结账流程自检，结果输出到 ./out。
                var f = new MainForm(1f, false);
                // The form is constructed but never run with Application.Run. RunFlowTest is
                // called on it directly and the form is closed afterwards.
                string r = f.RunFlowTest();
                string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "out", "flowtest.log");
                File.WriteAllText(file, r, new UTF8Encoding(true));
                f.Close();
            }
            else if (args.Length > 0 && args[0] == "--admintest")
            {
                var f = new MainForm(1f, false);
                string r = f.RunAdminTest();
                File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "out", "admintest.log"), r, new UTF8Encoding(true));
                f.Close();
            }
            else if (args.Length > 0 && args[0] == "--licdlg")
            {
                // 单独弹出授权付费窗口。
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // The LIC_SERVER environment variable, when set, replaces the built-in license
                // server address for this dialog.
                Lic.Server = Environment.GetEnvironmentVariable("LIC_SERVER") ?? "http://203.0.113.10:8090";
                Application.Run(new LicPayDialog(1f));
            }
            else if (args.Length > 0 && args[0] == "--machinetest")
            {
                StringBuilder sb = new StringBuilder();
                var m = MachineInfo.Collect();
                // Keys are padded to 12 characters so the " = " separators line up in the log.
                foreach (var kv in m) sb.AppendLine(kv.Key.PadRight(12) + " = " + Convert.ToString(kv.Value));
                File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "out", "machine.log"), sb.ToString(), new UTF8Encoding(true));
            }
            else if (args.Length > 0 && args[0] == "--langcheck")
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                var f = new MainForm(1f, false);
                f.AutoStartWeb = false;
                // Admin view 0 is prepared before LangCheck inspects the form.
                f.PrepareAdminForCheck(0);
                string r = LangCheck.Run(f);
                File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "out", "langcheck.log"), r, new UTF8Encoding(true));
                f.Close();
            }
            else if (args.Length > 0 && args[0] == "--layoutcheck")
            {
                LayoutCheck.Run(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "out", "layout.txt"));
            }
            else
            {
                // windowed stays true unless --normal is given. fullscreen takes precedence in the
                // checks further down.
                bool fullscreen = false;
                bool windowed = true;
                bool demo = false;
                bool checkoutPage = false;     // 启动直接进"去结账"页（自检用）
                string page = "";              // 启动后直接打开某界面（供验收）：login/licpay/admin1/ad …
                float scale = 0f;              // 0 = 自动适配屏幕

                for (int i = 0; i < args.Length; i++)
                {
                    string a = args[i];
                    if (a.StartsWith("--scale=", StringComparison.OrdinalIgnoreCase))
                    {
                        float v;
                        // Skips the eight characters of "--scale=" and parses with the invariant
                        // culture, so "0.8" works on any locale. Zero, negative or unparsable
                        // values leave scale at 0.
                        if (float.TryParse(a.Substring(8), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v) && v > 0) scale = v;
                    }
                    else if (a.Equals("--fullscreen", StringComparison.OrdinalIgnoreCase)) fullscreen = true;
                    else if (a.Equals("--normal", StringComparison.OrdinalIgnoreCase)) windowed = false;
                    else if (a.Equals("--demo", StringComparison.OrdinalIgnoreCase)) demo = true;
                    else if (a.Equals("--checkout", StringComparison.OrdinalIgnoreCase)) checkoutPage = true;
                    else if (a.StartsWith("--page=", StringComparison.OrdinalIgnoreCase)) page = a.Substring(7).ToLowerInvariant();
                }

                // A bare launch always auto-scales and stays windowed. With arguments,
                // auto-scaling is used only when no valid --scale= was given.
                if (args.Length == 0) { scale = AutoScale(); fullscreen = false; }
                else if (scale <= 0) scale = AutoScale();

                // Logs the raw arguments and the scale finally chosen, so a wrong display size can
                // be traced to its inputs.
                MainForm.Diag("args=[" + string.Join(",", args) + "]  最终 scale=" + scale);

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                MainForm formRef = new MainForm(scale, fullscreen);
                // With --normal and no --fullscreen, neither block runs, and KioskMode never
                // touches the window.
                if (!fullscreen && windowed)
                {
                    // 窗口模式：显示后挂上 KioskMode，关闭时释放。
                    formRef.Shown += delegate { KioskMode.AttachMaximizedWindow(formRef); };
                    formRef.FormClosed += delegate { KioskMode.ReleaseWindow(formRef); };
                }
                if (fullscreen)
                {
                    // 全屏模式：显示后应用 KioskMode，关闭时释放。
                    formRef.Shown += delegate { KioskMode.ApplyFullScreen(formRef); };
                    formRef.FormClosed += delegate { KioskMode.ReleaseWindow(formRef); };
                }
                // --checkout wins over --demo. A --page= view is applied afterwards on top of
                // either one.
                if (checkoutPage) formRef.PrepareCheckoutForCheck();
                else if (demo) formRef.AddDemoItems();
                // Accepts the same admin1–admin11, ad and adidle names as --offscreen, plus
                // licpay. An unknown page name is ignored.
                if (page == "login") formRef.PrepareLoginForCheck();
                else if (page == "licpay") formRef.ShowLicPayForCheck();
                else if (page == "admin1") formRef.PrepareAdminForCheck(0);
                else if (page == "admin2") formRef.PrepareAdminForCheck(1);
                else if (page == "admin3") formRef.PrepareAdminForCheck(2);
                else if (page == "admin4") formRef.PrepareAdminForCheck(3);
                else if (page == "admin5") formRef.PrepareAdminForCheck(4);
                else if (page == "admin6") formRef.PrepareAdminForCheck(5);
                else if (page == "admin7") formRef.PrepareAdminForCheck(6);
                else if (page == "admin8") formRef.PrepareAdminForCheck(7);
                else if (page == "admin9") formRef.PrepareAdminForCheck(8);
                else if (page == "admin10") formRef.PrepareAdminForCheck(9);
                else if (page == "admin11") formRef.PrepareAdminForCheck(10);
                else if (page == "ad") formRef.PrepareAdForCheck();
                else if (page == "adidle") formRef.PrepareAdIdleForCheck();
                Application.Run(formRef);
            }
        }

        /// <summary>
        /// Builds the key=value report shared by the two license switches from LicenseGuard state
        /// and the current token.
        /// </summary>
        static string LicenseDiagnostics(bool trialCreated, string trialError)
        {
            LicenseToken t = LicenseGuard.Token;
            // days stays -1 when there is no token, the license is lifetime, or the expiry is
            // missing or unparsable. Otherwise it is the number of whole calendar days left. For
            // example, an expiry three days from today gives 3.
            int days = -1;
            DateTime ex;
            if (t != null && !t.Lifetime && !string.IsNullOrEmpty(t.Expire) && DateTime.TryParse(t.Expire, out ex))
                days = (int)Math.Ceiling((ex.Date - DateTime.Now.Date).TotalDays);
            // The warning flag is set only for a valid, unblocked, time-limited license with 0 to
            // 7 days left. It is false on the expiry day's successors (negative days) and false
            // for lifetime licenses.
            bool warning = LicenseGuard.Valid && !LicenseGuard.Blocked && t != null && !t.Lifetime && days >= 0 && days <= 7;
            return "file=" + LicenseGuard.FilePresent + "\r\n" +
                   "anchor=" + LicenseGuard.AnchorPresent + "\r\n" +
                   "valid=" + LicenseGuard.Valid + "\r\n" +
                   "blocked=" + LicenseGuard.Blocked + "\r\n" +
                   "tampered=" + LicenseGuard.Tampered + "\r\n" +
                   "machineCode=" + MachineInfo.Code() + "\r\n" +
                   "legacyCode=" + MachineInfo.LegacyCode() + "\r\n" +
                   "licenseMachineCode=" + (t == null ? "" : (t.MachineCode ?? "")) + "\r\n" +
                   "machineCodeMigrated=" + LicenseGuard.MachineCodeMigrated + "\r\n" +
                   "trialCreated=" + trialCreated + "\r\n" +
                   "trialError=" + (trialError ?? "") + "\r\n" +
                   "trial=" + (t != null && t.Trial) + "\r\n" +
                   "licensed=" + (t != null && t.Licensed) + "\r\n" +
                   "lifetime=" + (t != null && t.Lifetime) + "\r\n" +
                   "licenseType=" + (t == null ? "" : (t.LicenseType ?? "")) + "\r\n" +
                   "expire=" + (t == null ? "" : (t.Expire ?? "")) + "\r\n" +
                   "days=" + days + "\r\n" +
                   "warningLast7Days=" + warning + "\r\n" +
                   "error=" + (LicenseGuard.Error ?? "") + "\r\n";
        }

        // 按【主屏可用工作区】而不是原始高度判断：分辨率正常 + 仅隐藏任务栏，大小必须
        // 保持不变；只有分辨率本身过低时才同步缩小应用与字体，避免内容被竖向裁切。
        static float AutoScale()
        {
            // Any failure reading the screen, for example when no display is available, yields the
            // full scale of 1.0.
            try
            {
                Rectangle wa = Screen.PrimaryScreen.WorkingArea;
                // A portrait work area of at least 1080×1920 runs at full size. Below that, the
                // height alone drives the scale.
                if (wa.Height >= 1920 && wa.Width >= 1080) return 1.0f;
                // Reserves 80 px before scaling to the 1920 design height. A work area 1040 px
                // high gives (1040 − 80) / 1920 = 0.5.
                float s = (wa.Height - 80f) / 1920f;
                if (s > 1f) s = 1f;
                if (s < 0.35f) s = 0.35f;
                // Rounds down to a multiple of 0.05. For a 1000 px work area, 920 / 1920 ≈ 0.479,
                // then floor(9.58) / 20 = 0.45. Heights that small or smaller stop at the 0.35
                // floor.
                return (float)(Math.Floor(s * 20) / 20);
            }
            catch { return 1.0f; }
        }

        // 同一 EXE（同一安装目录）只允许一个实例；通过互斥量串行化“检查 + 启动”，
        // 第二次双击只把已运行窗口置顶，不再弹出第二份真实 UI。
        static bool EnsureSingleInstance()
        {
            // Lower-casing the full path makes launches with different path casing share one
            // mutex.
            string exe = Path.GetFullPath(Application.ExecutablePath).ToLowerInvariant();
            string id = StableId(exe);
            // The Local\ prefix limits the mutex to the current session, so another logged-on
            // session gets its own.
            string mutexName = @"Local\SelfOrdering_" + id;
            bool created;
            // Asks for ownership at creation. created comes back false when another process
            // already made this name, and then this launch only tries to raise that process's
            // window.
            _singleInstanceMutex = new System.Threading.Mutex(true, mutexName, out created);
            if (created) return true;
            ActivateExistingWindow(exe);
            return false;
        }

        /// <summary>
        /// Folds the path into a 32-bit FNV-1a hash and prints it as eight hex digits. The same
        /// path always gives the same mutex name, on every run and machine.
        /// </summary>
        static string StableId(string text)
        {
            // The multiply overflows on almost every character. unchecked makes it wrap modulo
            // 2^32 rather than throw.
            unchecked
            {
                uint hash = 2166136261;
                foreach (char c in text) { hash ^= c; hash *= 16777619; }
                return hash.ToString("X8");
            }
        }

        /// <summary>
        /// Retries up to 20 times with 150 ms pauses, about 3 seconds in all. The first instance
        /// may still be starting and have no main window handle yet.
        /// </summary>
        static void ActivateExistingWindow(string exe)
        {
            string name = Path.GetFileNameWithoutExtension(exe);
            int me = System.Diagnostics.Process.GetCurrentProcess().Id;
            for (int attempt = 0; attempt < 20; attempt++)
            {
                // Matches processes by file name first. The full-path comparison below then
                // excludes copies run from another folder.
                var processes = System.Diagnostics.Process.GetProcessesByName(name);
                foreach (var p in processes)
                {
                    try
                    {
                        // This process has the same name and path, so it would otherwise match
                        // itself.
                        if (p.Id == me) continue;
                        // Reading MainModule can throw for processes this one cannot inspect. The
                        // catch skips those and moves on to the next process.
                        if (!string.Equals(Path.GetFullPath(p.MainModule.FileName), exe, StringComparison.OrdinalIgnoreCase))
                            continue;
                        // Process caches MainWindowHandle. Refresh makes a window created since
                        // the last pass visible on this attempt.
                        p.Refresh();
                        IntPtr h = p.MainWindowHandle;
                        if (h != IntPtr.Zero)
                        {
                            ShowWindowAsync(h, 9); // SW_RESTORE
                            SetForegroundWindow(h);
                            return;
                        }
                    }
                    catch { }
                    finally { try { p.Dispose(); } catch { } }
                }
                // Runs only when no matching window was found on this pass; a successful
                // activation returns before this.
                Thread.Sleep(150);
            }
        }
    }
}
