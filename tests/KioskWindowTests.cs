using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using BtPrintDemo;
using Xunit;

namespace Tests
{
    /// <summary>
    /// K31-K38: the kiosk window of a normal start, driven with xdotool on the Xvfb display the
    /// tests run in (at 1280x2000 the kiosk picks scale 1, so design pixels are window pixels).
    /// Results are read from the window (Mono names each control's X window after its text), the
    /// kiosk's web API on 127.0.0.1:8080, out/ and data/orderkiosk.db.
    /// </summary>
    public class KioskWindowTests
    {
        // Design positions (scale 1) inside the kiosk window.
        const int Card1X = 462, Card2X = 740, CardY = 443;      // "+" of the first two dish cards
        const int Cat2X = 110, Cat2Y = 297;                     // second sidebar category (家常菜)
        const int TabScrollRightX = 998, TabScrollY = 263;      // admin tab strip scroll bar

        /// <summary>K31: fresh install: window with trial licence, web service and discovery answer.</summary>
        [Fact]
        public void K31_StartOpensWindowWithTrialWebAndDiscovery()
        {
            using (var k = new Kiosk(""))
            {
                Assert.Contains("\"name\":\"order-kiosk-server\"", Http("GET", "/api/health"));
                using (var udp = new UdpClient(0))
                {
                    udp.Client.ReceiveTimeout = 5000;
                    byte[] q = Encoding.UTF8.GetBytes("ORDER_KIOSK_DISCOVER");
                    udp.Send(q, q.Length, new IPEndPoint(IPAddress.Loopback, 19091));
                    IPEndPoint from = null;
                    string reply = Encoding.UTF8.GetString(udp.Receive(ref from));
                    Assert.Contains("\"type\":\"order-kiosk-server\"", reply);
                    Assert.Contains("\"port\":8080", reply);
                }
                string state = Http("GET", "/api/state", null, AdminToken());
                Assert.Contains("\"blocked\":false", state);
                Assert.Contains("\"trial\":true", state);
                Assert.Empty(Find("⚠ 授权文件缺失或异常 · 当前禁止下单"));
            }
        }

        /// <summary>K32: categories, dish grid, taste dialog, cart bar, stock limit and sold out.</summary>
        [Fact]
        public void K32_OrderingFollowsTastesStockAndSoldOut()
        {
            using (var k = new Kiosk(""))
            {
                string t = AdminToken();
                Assert.Contains("\"ok\":true", Http("POST", "/api/inventory/save",
                    "{\"dishes\":[{\"name\":\"宫保鸡丁\",\"stock\":1},{\"name\":\"鱼香肉丝\",\"stock\":0,\"showWhenSoldOut\":true}]}", t));
                ClickIn(k.Form, Card1X, CardY);
                Click("微辣");                                        // taste dialog of 宫保鸡丁
                WaitFor("已选 1 件"); WaitFor("¥38.00");
                ClickIn(k.Form, Card1X, CardY);
                WaitFor("库存不足：宫保鸡丁 仅剩 1 份");
                ClickIn(k.Form, Card2X, CardY);
                WaitFor("该菜品已售罄");
                ClickIn(k.Form, Cat2X, Cat2Y);                        // 家常菜: 番茄炒蛋, no tastes
                ClickIn(k.Form, Card1X, CardY);
                WaitFor("已选 2 件"); WaitFor("¥64.00");
            }
        }

        /// <summary>
        /// K33: cancel keeps the cart; simulate mode pays, records A001 and writes out/customer.bin;
        /// the demo channel (paid by its webhook) records A002, decrements stock and sends the
        /// receipt to the network printer stand-in (mode 3).
        /// </summary>
        [Fact]
        public void K33_CheckoutPaysRecordsAndPrints()
        {
            Assert.Equal("wx", InKiosk(KioskRules.PaymentChoice));
            int port = TestUtil.FreePort();
            string jobs = Path.Combine(Path.GetTempPath(), "kioskprn_" + Guid.NewGuid().ToString("N"));
            var printer = TestUtil.StartStub("printer_server.py", "\"" + jobs + "\" " + port);
            try
            {
                TestUtil.WaitPort(port);
                using (var k = new Kiosk(""))
                {
                    ClickIn(k.Form, Card1X, CardY);
                    Click("微辣");
                    Click("去结算");
                    Click("提交订单");
                    Click("取消订单");
                    WaitFor("已选 1 件");
                    Click("提交订单");
                    Click("模拟支付成功（未配置商户时可用）");
                    WaitFor("支付成功 ¥38.00，正在打印小票…");
                    WaitUntil(() => File.Exists(Path.Combine(k.Dir, "out", "customer.bin")) && Orders(k).Count == 1);
                    Assert.Equal("A001|扫码支付（模拟）|38.00", Orders(k)[0]);

                    string t = AdminToken();
                    string cashier = Regex.Match(Http("POST", "/api/cashier/login", "{\"username\":\"admin\",\"password\":\"123456\"}"), "\"token\":\"([^\"]+)\"").Groups[1].Value;
                    Assert.Contains("\"ok\":true", Http("POST", "/api/cashier/printer/save", "{\"dev\":{\"kMode\":0,\"cMode\":3,\"cTarget\":\"127.0.0.1:" + port + "\"}}", cashier));
                    Assert.Contains("\"ok\":true", Http("POST", "/api/pay/save", "{\"providers\":{\"demo\":{\"enabled\":\"1\"}}}", t));
                    Assert.Contains("\"ok\":true", Http("POST", "/api/inventory/save", "{\"dishes\":[{\"name\":\"鱼香肉丝\",\"stock\":2}]}", t));
                    ClickIn(k.Form, Card2X, CardY);                   // 鱼香肉丝, no tastes
                    Click("去结算");
                    Click("提交订单");
                    WaitFor("请使用 演示渠道 扫码支付");
                    string no = Regex.Match(Http("GET", "/api/pay/orders", null, t), "\"orderNo\":\"([^\"]+)\"").Groups[1].Value;
                    Assert.Contains("\"ok\":true", Http("POST", "/api/pay/webhook/demo", "{\"event\":\"paid\",\"order_no\":\"" + no + "\",\"id\":\"demo_" + no + "\"}"));
                    WaitUntil(() => Orders(k).Count == 2 && Job(jobs) != null);
                    Assert.Equal("A002|演示渠道|32.00", Orders(k)[1]);
                    Assert.Contains("A002", Encoding.ASCII.GetString(File.ReadAllBytes(Job(jobs))));
                    Assert.Matches("\"name\":\"鱼香肉丝\"[^}]*\"stock\":1", Http("GET", "/api/inventory/state", null, t));
                }
            }
            finally
            {
                try { printer.Kill(); } catch { }
                try { Directory.Delete(jobs, true); } catch { }
            }
        }

        /// <summary>K34: after the idle time the ad overlay cycles the ad images; a tap hides it.</summary>
        [Fact]
        public void K34_IdleAdsShowAndATapHidesThem()
        {
            using (var k = new Kiosk(""))
            {
                string t = AdminToken();
                var imgs = new List<object>();
                foreach (var color in new[] { System.Drawing.Color.Orange, System.Drawing.Color.Green })
                    using (var bmp = new System.Drawing.Bitmap(60, 80))
                    using (var ms = new MemoryStream())
                    {
                        using (var g = System.Drawing.Graphics.FromImage(bmp)) g.Clear(color);
                        bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                        string up = Http("POST", "/api/upload", "{\"name\":\"ad.png\",\"data\":\"data:image/png;base64," + Convert.ToBase64String(ms.ToArray()) + "\"}", t);
                        imgs.Add(Regex.Match(up, "\"path\":\"([^\"]+)\"").Groups[1].Value);
                    }
                // The phone admin's save: the state's menu sent back with the ad settings.
                var state = WebServer.Parse(Http("GET", "/api/state", null, t));
                var save = new Dictionary<string, object>();
                save["categories"] = state["categories"];
                save["dishes"] = state["dishes"];
                save["ads"] = new Dictionary<string, object> { { "enabled", true }, { "idle", 10 }, { "interval", 2 }, { "images", imgs } };
                Assert.Contains("\"ok\":true", Http("POST", "/api/save", Encoding.UTF8.GetString(WebServer.Json(save)), t));
                WaitFor("轻触屏幕，开始点餐", 20000);
                WaitFor("1 / 2");
                WaitFor("2 / 2");
                ClickIn(k.Form, 540, 900);
                WaitUntil(() => Find("轻触屏幕，开始点餐").Count == 0);
                WaitFor("去结算");
            }
        }

        /// <summary>
        /// K35: a second install on a machine that had one (its licence anchors stay) is not
        /// licensed: banner, checkout disabled; licence payment dialog (--page=licpay) and licence
        /// request dialog reach the refusing licence stand-in and say so.
        /// </summary>
        [Fact]
        public void K35_UnlicensedShowsBannerBlocksOrderingAndLicenceDialogsFail()
        {
            string first = TestUtil.CopyOutput("001_BtPrintDemo");
            try
            {
                Assert.Equal(0, TestUtil.Run(first, "self-ordering.exe", "--lictrialinit", 60000));
                string second = TestUtil.CopyOutput("001_BtPrintDemo");
                Process.Start("ln", "-s \"" + Path.Combine(first, ".machine") + "\" \"" + Path.Combine(second, ".machine") + "\"").WaitForExit();
                using (var k = new Kiosk("--page=licpay", second, false))
                {
                    WaitFor("连不上授权服务器，请检查设备网络");
                    Click("关闭");
                    k.WaitWeb();
                    WaitFor("⚠ 授权文件缺失或异常 · 当前禁止下单");
                    Assert.Contains("\"blocked\":true", Http("GET", "/api/state", null, AdminToken()));
                    ClickIn(k.Form, Card1X, CardY);                       // a dish goes in, checkout stays shut
                    Click("微辣");
                    WaitFor("已选 1 件");
                    Click("去结算");
                    Thread.Sleep(1000);
                    Assert.Empty(Find("提交订单"));
                    LogInOnScreen();
                    Click("稍后");
                    Click("网络后台");
                    Click("填写授权申请");
                    WaitFor("套餐读取失败", 15000, true);
                }
            }
            finally { try { Directory.Delete(first, true); } catch { } }
        }

        /// <summary>K36: five taps on the brand, confirm: the window closes and the kiosk ends.</summary>
        [Fact]
        public void K36_FiveBrandTapsAndConfirmClose()
        {
            using (var k = new Kiosk(""))
            {
                Click("XX 自助点餐", 5);
                Click("取消");
                Assert.False(k.P.WaitForExit(1000));
                Click("XX 自助点餐", 5);
                Click("确认关闭");
                Assert.True(k.P.WaitForExit(15000), "kiosk still running");
                Assert.Contains("管理员确认关闭软件", File.ReadAllText(Path.Combine(k.Dir, "out", "kiosk.log")));
            }
        }

        /// <summary>K37: three taps on the date, wrong password message, 123456, first-login prompt.</summary>
        [Fact]
        public void K37_AdminLoginWithWrongAndDefaultPassword()
        {
            using (var k = new Kiosk(""))
            {
                Click(DateTime.Now.ToString("yyyy-MM-dd"), 3, true);
                WaitFor("后台登录");
                Xdo("type 111111");
                Click("登 录");
                WaitFor("密码错误，请重试");
                Xdo("key ctrl+a type 123456");
                Click("登 录");
                WaitFor("修改默认密码");
                WaitFor("后台管理");
            }
        }

        /// <summary>
        /// K38: each admin tab 0..11 opens its page; the devices tab prints a test receipt to out/
        /// and, in network mode saved with "保存到本机", to the printer stand-in; the language combo
        /// switches to English and "更新终端机语言" restarts the kiosk in English with the saved printer.
        /// </summary>
        [Fact]
        public void K38_AdminTabsSaveAndTerminalLanguage()
        {
            int port = TestUtil.FreePort();
            string jobs = Path.Combine(Path.GetTempPath(), "kioskprn_" + Guid.NewGuid().ToString("N"));
            var printer = TestUtil.StartStub("printer_server.py", "\"" + jobs + "\" " + port);
            try
            {
                TestUtil.WaitPort(port);
                using (var k = new Kiosk("--page=admin1"))
                {
                    string[] tabs = { "大类管理", "菜品管理", "库存管理", "设备设置", "网络后台", "营业统计", "支付设置", "门店信息", "小票设置", "广告设置", "备份恢复", "微信点餐" };
                    string[] marks = { "保存密码", "批量修改选中", "保存库存", "两张一起测试", "填写授权申请", "刷新数据", "PFX 密码", "保存门店信息", "保存小票设置", "启用空闲广告", "从备份文件恢复", "从云端后台复制" };
                    for (int i = tabs.Length - 1; i >= 0; i--)
                    {
                        if (i == 6) for (int n = 0; n < 3; n++) ClickIn(k.Form, 40, TabScrollY);
                        if (i == 11) for (int n = 0; n < 3; n++) ClickIn(k.Form, TabScrollRightX, TabScrollY);
                        Click(tabs[i]);
                        WaitFor(marks[i]);
                    }
                    Click("设备设置");
                    Click("测试顾客小票");
                    WaitFor("测试打印");
                    Xdo("key Return");
                    WaitUntil(() => Find("测试打印").Count == 0);
                    Assert.NotEmpty(Directory.GetFiles(Path.Combine(k.Dir, "out"), "*.bin"));
                    // Customer printer: connection "网络打印机" (4th entry), target typed in.
                    string mode = WaitFor("USB 虚拟串口").Last();
                    var g = Size(mode);
                    ClickIn(mode, g.Item1 / 2, g.Item2 / 2);
                    Thread.Sleep(700);
                    ClickIn(mode, g.Item1 / 2, g.Item2 + 196);
                    Thread.Sleep(700);
                    ClickIn(k.Form, 722, 707);
                    Xdo("key ctrl+a type 127.0.0.1:" + port);
                    Click("保存到本机");
                    Click("测试顾客小票");
                    WaitFor("测试打印");
                    Xdo("key Return");
                    WaitUntil(() => Job(jobs) != null, 10000, "job at the printer stand-in");
                    // Language: second entry of the combo, then the terminal update (a restart).
                    string lang = WaitFor("中文").Last();
                    g = Size(lang);
                    ClickIn(lang, g.Item1 / 2, g.Item2 / 2);
                    Thread.Sleep(700);
                    ClickIn(lang, g.Item1 / 2, g.Item2 + 55);
                    Click("Update Terminal Language");
                    WaitUntil(() => k.RestartedPid() > 0, 30000);
                    WaitFor("Checkout", 30000);
                    string state = Http("GET", "/api/state", null, AdminToken());
                    Assert.Contains("\"cTarget\":\"127.0.0.1:" + port + "\"", state);
                    Assert.Contains("\"cMode\":3", state);
                }
            }
            finally
            {
                try { printer.Kill(); } catch { }
                try { Directory.Delete(jobs, true); } catch { }
            }
        }

        // ---------- rules (run in an AppDomain based in a copy of the kiosk, so data/ lands there) ----------

        /// <summary>Orders take stock (never below 0, all or nothing); pickup numbers run per day.</summary>
        [Fact]
        public void StockAndPickupNumbers()
        {
            Assert.Equal("A001 True 1 False|库存不足：宫保鸡丁 仅剩 1 份 False 1 True A008", InKiosk(KioskRules.StockAndPickup));
        }

        static string InKiosk(CrossAppDomainDelegate body)
        {
            string dir = TestUtil.CopyOutput("001_BtPrintDemo");
            TestUtil.CopyFile(typeof(KioskRules).Assembly.Location, Path.Combine(dir, "Tests.dll"));
            AppDomain d = AppDomain.CreateDomain("kiosk-rules", null, new AppDomainSetup { ApplicationBase = dir });
            try { d.DoCallBack(body); return (string)d.GetData("result"); }
            finally { AppDomain.Unload(d); try { Directory.Delete(dir, true); } catch { } }
        }

        // ---------- window, web and DB helpers ----------

        sealed class Kiosk : IDisposable
        {
            public readonly string Dir;
            public readonly Process P;
            public readonly string Form;

            /// <summary>Starts the kiosk and waits for its window and (unless web is false) its web service.</summary>
            public Kiosk(string args, string dir = null, bool web = true)
            {
                Dir = dir ?? TestUtil.CopyOutput("001_BtPrintDemo");
                P = TestUtil.Start(Dir, "self-ordering.exe", args);
                Form = WaitFor("自助点餐机", 40000, true).Last();
                if (web) WaitWeb();
            }

            public void WaitWeb() { WaitUntil(() => Health().Contains("\"pid\":" + P.Id + ","), 20000, "web service"); }

            static string Health() { try { return Http("GET", "/api/health"); } catch { return ""; } }

            /// <summary>Pid of the kiosk that Application.Restart started in place of P, else 0.</summary>
            public int RestartedPid()
            {
                var m = Regex.Match(Health(), "\"pid\":(\\d+)");
                int pid = m.Success ? int.Parse(m.Groups[1].Value) : 0;
                return pid == P.Id ? 0 : pid;
            }

            public void Dispose()
            {
                int again = RestartedPid();
                if (again > 0) try { Process.GetProcessById(again).Kill(); } catch { }
                try { P.Kill(); } catch { }
                P.WaitForExit(10000);
                Thread.Sleep(500);
                try { Directory.Delete(Dir, true); } catch { }
            }
        }

        /// <summary>Orders in data/orderkiosk.db as "pickup|pay|total", oldest first.</summary>
        static List<string> Orders(Kiosk k)
        {
            var list = new List<string>();
            using (var c = new System.Data.SQLite.SQLiteConnection("Data Source=" + Path.Combine(k.Dir, "data", "orderkiosk.db")))
            {
                c.Open();
                using (var cmd = new System.Data.SQLite.SQLiteCommand("SELECT pickup_no, pay_method, total FROM orders ORDER BY id", c))
                using (var r = cmd.ExecuteReader())
                    while (r.Read()) list.Add(r.GetString(0) + "|" + r.GetString(1) + "|" + r.GetString(2));
            }
            return list;
        }

        /// <summary>The first non-empty job the printer stand-in wrote (WaitPort leaves an empty one).</summary>
        static string Job(string folder)
        {
            return Directory.GetFiles(folder, "job-*.bin").OrderBy(f => f).FirstOrDefault(f => new FileInfo(f).Length > 0);
        }

        static string Http(string method, string path, string body = null, string token = null)
        {
            var req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:8080" + path);
            req.Method = method;
            req.Timeout = 20000;
            if (token != null) req.Headers["X-Token"] = token;
            if (body != null)
            {
                byte[] b = Encoding.UTF8.GetBytes(body);
                req.ContentType = "application/json; charset=utf-8";
                using (var s = req.GetRequestStream()) s.Write(b, 0, b.Length);
            }
            try
            {
                using (var resp = req.GetResponse())
                using (var rd = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) return rd.ReadToEnd();
            }
            catch (WebException e) when (e.Response != null)
            {
                using (var rd = new StreamReader(e.Response.GetResponseStream(), Encoding.UTF8)) return rd.ReadToEnd();
            }
        }

        static string AdminToken()
        {
            return Regex.Match(Http("POST", "/api/login", "{\"password\":\"123456\"}"), "\"token\":\"([^\"]+)\"").Groups[1].Value;
        }

        /// <summary>Admin login in the window: three taps on the clock, 123456.</summary>
        static void LogInOnScreen()
        {
            Click(DateTime.Now.ToString("yyyy-MM-dd"), 3, true);
            WaitFor("后台登录");
            Xdo("type 123456");
            Click("登 录");
            WaitFor("后台管理");
        }

        static string Xdo(string args)
        {
            var psi = new ProcessStartInfo("xdotool", args);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            // xdotool matches names read as Latin-1 (Mono writes UTF-8 bytes into WM_NAME): see Rx.
            psi.EnvironmentVariables["LC_ALL"] = "C.UTF-8";
            using (var p = Process.Start(psi))
            {
                string o = p.StandardOutput.ReadToEnd();
                p.WaitForExit(15000);
                return o;
            }
        }

        /// <summary>Anchored regex for a window name, its UTF-8 bytes as the characters xdotool sees.</summary>
        static string Rx(string text, bool prefix)
        {
            var sb = new StringBuilder("^");
            foreach (char ch in text) sb.Append(".[]()*+?{}|^$\\\"".IndexOf(ch) >= 0 ? "\\" + ch : ch.ToString());
            if (!prefix) sb.Append('$');
            return new string(Encoding.UTF8.GetBytes(sb.ToString()).Select(b => (char)b).ToArray());
        }

        static List<string> Find(string name, bool prefix = false)
        {
            return Xdo("search --onlyvisible --name \"" + Rx(name, prefix) + "\"")
                .Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        static List<string> WaitFor(string name, int ms = 10000, bool prefix = false)
        {
            List<string> w = null;
            WaitUntil(() => (w = Find(name, prefix)).Count > 0, ms, name);
            return w;
        }

        static void WaitUntil(Func<bool> ok, int ms = 15000, string what = "condition")
        {
            var sw = Stopwatch.StartNew();
            while (!ok())
            {
                if (sw.ElapsedMilliseconds > ms) throw new TimeoutException("not seen: " + what);
                Thread.Sleep(300);
            }
        }

        static Tuple<int, int> Size(string win)
        {
            string o = Xdo("getwindowgeometry --shell " + win);
            return Tuple.Create(int.Parse(Regex.Match(o, "WIDTH=(\\d+)").Groups[1].Value), int.Parse(Regex.Match(o, "HEIGHT=(\\d+)").Groups[1].Value));
        }

        static void ClickIn(string win, int x, int y)
        {
            Xdo("mousemove --window " + win + " " + x + " " + y + " click 1");
            Thread.Sleep(400);
        }

        /// <summary>Taps the centre of the (last) visible control named NAME, TIMES times.</summary>
        static void Click(string name, int times = 1, bool prefix = false)
        {
            string w = WaitFor(name, 10000, prefix).Last();
            var s = Size(w);
            for (int i = 0; i < times; i++) Xdo("mousemove --window " + w + " " + s.Item1 / 2 + " " + s.Item2 / 2 + " click 1");
            Thread.Sleep(500);
        }
    }

    /// <summary>Rule checks run inside the kiosk-based AppDomain; each leaves its result in "result".</summary>
    static class KioskRules
    {
        public static void StockAndPickup()
        {
            Store.EnsureInitialData();
            var r = new List<string>();
            r.Add(QueueService.NextPickupNo());
            LocalDb.UpdateStocks(new Dictionary<string, int> { { "宫保鸡丁", 3 } });
            Func<int, List<ReceiptItem>> items = n => new List<ReceiptItem> { new ReceiptItem { Name = "宫保鸡丁", Price = 38m, Qty = n }, new ReceiptItem { Name = "鱼香肉丝", Price = 32m, Qty = 5 } };
            r.Add(Stats.Record("R1", DateTime.Now, "T", "现金", items(2), "A007").ToString());
            r.Add(Stock("宫保鸡丁").ToString());
            string err;
            r.Add(LocalDb.CheckStock(items(2), out err) + "|" + err);
            r.Add(Stats.Record("R2", DateTime.Now, "T", "现金", items(2), "A099").ToString());
            r.Add(Stock("宫保鸡丁").ToString());
            // An order of yesterday does not count toward today's numbers.
            r.Add(Stats.Record("R3", DateTime.Now.AddDays(-1), "T", "现金", items(1), "A050").ToString());
            r.Add(QueueService.NextPickupNo());
            AppDomain.CurrentDomain.SetData("result", string.Join(" ", r));
        }

        /// <summary>The payment choice follows the radio tapped last, also one tapped before.</summary>
        public static void PaymentChoice()
        {
            var options = new List<PaymentMethodOption> { new PaymentMethodOption { Id = "wx", Name = "微信支付", Group = "cn" }, new PaymentMethodOption { Id = "ali", Name = "支付宝", Group = "cn" } };
            using (var d = new PaymentMethodDialog(options, 38m))
            {
                d.Show();
                var radios = All(d).OfType<System.Windows.Forms.RadioButton>().ToList();
                foreach (int i in new[] { 0, 1, 0 }) Tap(radios[i]);
                Tap(All(d).First(c => c is RoundButton && c.Text == "继续支付"));
                AppDomain.CurrentDomain.SetData("result", d.SelectedOption == null ? "" : d.SelectedOption.Id);
            }
        }

        static IEnumerable<System.Windows.Forms.Control> All(System.Windows.Forms.Control root)
        {
            return root.Controls.Cast<System.Windows.Forms.Control>().SelectMany(c => new[] { c }.Concat(All(c)));
        }

        static void Tap(System.Windows.Forms.Control c)
        {
            typeof(System.Windows.Forms.Control).GetMethod("OnClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(c, new object[] { EventArgs.Empty });
        }

        static int Stock(string name)
        {
            var menu = new List<Dish>();
            LocalDb.LoadMenu(menu, new List<string>());
            return menu.First(d => d.Name == name).Stock;
        }
    }
}
