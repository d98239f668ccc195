using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using CashierTerminal;
using Xunit;

namespace Tests
{
    /// <summary>
    /// One kiosk (self-ordering.exe from a temporary copy, a fresh machine of its own) for a test
    /// class, on the fixed http://127.0.0.1:8080 and UDP 19091 the clients find it at.
    /// </summary>
    public sealed class ClientKiosk : IDisposable
    {
        public const string Url = "http://127.0.0.1:8080";
        public readonly string Dir;
        readonly Process _p;

        public ClientKiosk()
        {
            Dir = TestUtil.CopyOutput("001_BtPrintDemo");
            _p = TestUtil.Start(Dir, "self-ordering.exe", "");
            // /api/health names the kiosk's pid: wait for this kiosk, not one left by another run.
            Client.Until(() => Client.Int(Call("/api/health"), "pid") == _p.Id, 40000, "kiosk start: " + TestUtil.OutputOf(_p));
        }

        /// <summary>GET (no body) or POST of BODY as JSON; the answer's JSON, also on 401/404.</summary>
        public Dictionary<string, object> Call(string path, object body = null, string token = "")
        {
            var req = (HttpWebRequest)WebRequest.Create(Url + path);
            req.Timeout = 15000;
            req.Headers["X-Token"] = token;
            if (body != null)
            {
                byte[] data = BtPrintDemo.WebServer.Json(body);
                req.Method = "POST";
                req.ContentType = "application/json; charset=utf-8";
                using (var s = req.GetRequestStream()) s.Write(data, 0, data.Length);
            }
            WebResponse resp;
            try { resp = req.GetResponse(); }
            catch (WebException e) when (e.Response != null) { resp = e.Response; }
            using (resp) using (var rd = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) return BtPrintDemo.WebServer.Parse(rd.ReadToEnd());
        }

        public string AdminToken() { return Client.Str(Call("/api/login", new { password = "123456" }), "token"); }

        public void Dispose()
        {
            // A kiosk that restarted itself (language change) runs on as a child of this one.
            Client.KillUnder(Dir);
            try { _p.Kill(); } catch { }
            try { Directory.Delete(Dir, true); } catch { }
        }
    }

    /// <summary>
    /// The cashier terminal (003) and the customer display (004) against a running kiosk: jobs
    /// C1–C8 and D1–D5, with the rules the kiosk applies to the cashier (K40, K41, K44).
    /// The cashier's forms run in this process (under Xvfb); the display runs as its exe.
    /// </summary>
    public class ClientTests : IClassFixture<ClientKiosk>, IDisposable
    {
        const string Url = ClientKiosk.Url;
        readonly ClientKiosk K;
        readonly string _home;
        readonly string _oldDataHome;

        public ClientTests(ClientKiosk k)
        {
            K = k;
            // The cashier form keeps its restart token under LocalApplicationData: a folder of
            // this test's own, so a token from another run never restarts the test host.
            _oldDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            _home = Path.Combine(Path.GetTempPath(), "cashierhome_" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _home);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _oldDataHome);
            try { Directory.Delete(_home, true); } catch { }
        }

        [Fact]
        public void C1_LoginByScanOrTypedAddress_WrongPasswordShowsServerMessage()
        {
            using (var f = new LoginForm())
            {
                Client.Call(f, "ScanServer");
                Assert.Equal(Url, Client.Field<TextBox>(f, "_server").Text);
                Client.Field<TextBox>(f, "_user").Text = "admin";
                Client.Field<TextBox>(f, "_password").Text = "wrong1";
                Client.Call(f, "DoLogin");
                Assert.Equal("账号或密码错误", Client.Field<Label>(f, "_error").Text);
                Assert.Null(f.Api);
            }
            // A typed IP signs in as DoLogin does it (the form itself is left out here: on success
            // it writes cashier.ini beside the test's own exe).
            var api = new CashierApi(CashierApi.Normalize(" 127.0.0.1 "));
            Assert.True(CashierApi.Bool(api.Login("admin", "123456"), "ok"));
            var state = api.State();
            Assert.Equal("管理员", CashierApi.Str(state, "displayName"));
            Assert.NotEqual("", CashierApi.Str(state, "shopName"));
        }

        [Fact]
        public void C2_MenuWithPhotosAndCart()
        {
            string tok = K.AdminToken();
            string photo = GivePhoto(tok, 0);
            using (var f = Client.CashierForm())
            {
                var menu = Client.Field<List<DishItem>>(f, "_menu");
                var kioskDishes = CashierApi.List(Client.Api().Menu(), "dishes").ToList();
                Assert.Equal(kioskDishes.Count, menu.Count);
                Assert.Equal(menu.Count(d => d.Stock != 0 || d.ShowWhenSoldOut), Client.Field<FlowLayoutPanel>(f, "_dishPanel").Controls.Count);
                // The tile's photo is fetched from the kiosk into the shared photo cache.
                var cache = (IDictionary)typeof(DishTile).GetField("PhotoCache", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                string url = Url + "/" + photo;
                Client.Until(() => cache.Contains(url) && ((Lazy<Bitmap>)cache[url]).IsValueCreated, 15000, "photo " + url);
                // Scaled to fit 452x400: the 40x30 photo becomes 452x339.
                Assert.Equal(new Size(452, 339), ((Lazy<Bitmap>)cache[url]).Value.Size);

                DishItem a = menu[0], b = menu[1];
                Client.Call(f, "AddDish", a); Client.Call(f, "AddDish", a); Client.Call(f, "AddDish", b);
                Assert.Equal("¥" + (2 * a.Price + b.Price).ToString("0.00"), Client.Field<Label>(f, "_total").Text);
                Assert.Equal("2 项 · 3 件", Client.Field<Label>(f, "_cartCount").Text);
                var grid = Client.Field<DataGridView>(f, "_cartList");
                grid.CurrentCell = grid.Rows[0].Cells[0];
                Client.Call(f, "ChangeQty", -1);
                Assert.Equal("¥" + (a.Price + b.Price).ToString("0.00"), Client.Field<Label>(f, "_total").Text);
                grid.CurrentCell = grid.Rows[1].Cells[0];
                Client.Call(f, "ChangeQty", 0);
                Assert.Equal("1 项 · 1 件", Client.Field<Label>(f, "_cartCount").Text);
                Client.Click(f, "清空");
                Assert.Equal("¥0.00", Client.Field<Label>(f, "_total").Text);
            }
        }

        [Fact]
        public void C3_OrderForEachPayButtonAndUnpaid()
        {
            Client.Shift(true);
            var before = Client.OrderNos();
            using (var f = Client.CashierForm())
            {
                DishItem dish = Client.Field<List<DishItem>>(f, "_menu")[1];
                Assert.Contains("购物车为空", Client.Answering(f, () => Client.Click(f, "现金收款")).Single());
                Client.Call(f, "AddDish", dish);
                Client.Field<TextBox>(f, "_table").Text = " ";
                Assert.Contains("请输入桌号", Client.Answering(f, () => Client.Click(f, "现金收款")).Single());
                Client.Field<ComboBox>(f, "_orderType").SelectedIndex = 1;
                Assert.Contains("请输入外卖地址", Client.Answering(f, () => Client.Click(f, "现金收款")).Single());
                Client.Field<ComboBox>(f, "_orderType").SelectedIndex = 0;
                Client.Field<TextBox>(f, "_table").Text = "B7";
                var continueShown = new List<bool>();
                foreach (var button in new[] { "现金收款", "微信收款", "支付宝收款", "银行卡收款" })
                {
                    if (Client.Field<List<CartLine>>(f, "_cart").Count == 0) Client.Call(f, "AddDish", dish);
                    var shown = Client.Answering(f, () => Client.Click(f, button), handle: d =>
                    {
                        var go = Client.Controls(d).OfType<ButtonBase>().FirstOrDefault(x => x.Text == "继续收银");
                        if (go != null) continueShown.Add(go.Bottom <= go.Parent.ClientSize.Height);
                        return false;
                    });
                    Assert.StartsWith("收款成功|", shown.Single());
                    Assert.Contains("¥" + dish.Price.ToString("0.00"), shown.Single());
                }
                // The success dialog's 继续收银 button lies inside its body.
                Assert.Equal(new[] { true, true, true, true }, continueShown);
                Client.Call(f, "AddDish", dish);
                var unpaid = Client.Answering(f, () => Client.Click(f, "下单（暂不收款）"));
                // The message box, then the order list opened for settling.
                Assert.Contains("下单成功（未收款 / 未结账）", unpaid[0]);
                Assert.StartsWith("今日订单 / 退款|", unpaid[1]);
            }
            var made = Client.Orders().Where(o => !before.Contains(CashierApi.Str(o, "orderNo"))).Reverse().ToList();
            Assert.Equal(new[] { "现金", "微信支付", "支付宝", "银行卡", "未收款 / 未结账" }, made.Select(o => CashierApi.Str(o, "pay")));
            Assert.Equal(new[] { "paid", "paid", "paid", "paid", "unpaid" }, made.Select(o => CashierApi.Str(o, "paymentStatus")));
            Assert.All(made, o => Assert.Equal("B7", CashierApi.Str(o, "table")));
        }

        [Fact]
        public void C4_ShiftOpenWithFloatAndCloseWithCountedCash()
        {
            Client.Shift(false);
            using (var f = Client.CashierForm())
            {
                var open = Client.Answering(f, () => Client.Call(f, "ToggleShift"), "150.50");
                Assert.StartsWith("开班备用金|", open[0]);
                Assert.Contains("开班成功", open[1]);
                var shift = CashierApi.Obj(Client.Api().State()["shift"]);
                Assert.True(CashierApi.Bool(shift, "open"));
                Assert.Equal("已开班 · " + CashierApi.Str(shift, "openedAt"), Client.Field<Label>(f, "_shiftLabel").Text);
                var close = Client.Answering(f, () => Client.Call(f, "ToggleShift"), "150.50");
                Assert.StartsWith("交班现金|", close[0]);
                Assert.Contains("交班完成", close[1]);
                Assert.Equal("未开班", Client.Field<Label>(f, "_shiftLabel").Text);
            }
            Assert.False(CashierApi.Bool(CashierApi.Obj(Client.Api().State()["shift"]), "open"));
        }

        [Fact]
        public void C5_TodaysOrders_RefundWithReason_SettleUnpaid()
        {
            var api = Client.Shift(true);
            string paid = Client.Order(api, "鱼香肉丝", 1, false);
            string unpaid = Client.Order(api, "鱼香肉丝", 2, true);
            var gridTexts = new List<string>();
            using (var f = Client.CashierForm())
            {
                var shown = Client.Answering(f, () => Client.Call(f, "ShowOrders"), "菜凉了", dlg =>
                {
                    if (!dlg.Text.StartsWith("今日订单")) return false;
                    var g = Client.Controls(dlg).OfType<DataGridView>().Single();
                    Func<string> rows = () => string.Join(",", g.Rows.Cast<DataGridViewRow>().Select(r => r.Cells["orderNo"].Value + ":" + r.Cells["paymentStatus"].Value));
                    // Out of the timer's tick, so its next ticks answer the prompts these open.
                    dlg.BeginInvoke(new Action(delegate
                    {
                        gridTexts.Add(rows());
                        Client.Select(g, paid); Client.Click(dlg, "退款");
                        Client.Select(g, unpaid); Client.Click(dlg, "结账");
                        gridTexts.Add(rows());
                        dlg.Close();
                    }));
                    return true;
                });
                Assert.Contains(shown, s => s.Contains("退款已登记"));
                Assert.Contains(shown, s => s.StartsWith("选择收款方式|"));
                Assert.Contains(shown, s => s.Contains("结账成功"));
            }
            Assert.Contains(paid + ":paid", gridTexts[0]);
            Assert.Contains(unpaid + ":unpaid", gridTexts[0]);
            Assert.Contains(paid + ":refunded", gridTexts[1]);
            Assert.Contains(unpaid + ":paid", gridTexts[1]);
            var settled = Client.Orders().Single(o => CashierApi.Str(o, "orderNo") == unpaid);
            Assert.Equal("现金", CashierApi.Str(settled, "pay"));
            Assert.Equal("菜凉了", Client.RefundReason(K.Dir, paid));
        }

        [Fact]
        public void C6_PrinterSettings_TestConnectionAndTestReceiptsReachTheNetworkPrinter()
        {
            int port = TestUtil.FreePort();
            string jobs = Path.Combine(Path.GetTempPath(), "printjobs_" + Guid.NewGuid().ToString("N"));
            var printer = TestUtil.StartStub("printer_server.py", "\"" + jobs + "\" " + port);
            try
            {
                TestUtil.WaitPort(port);
                using (var f = new PrinterSettingsForm())
                {
                    var status = Client.Field<Label>(f, "_status");
                    Client.Field<ComboBox>(f, "_customerMode").SelectedIndex = 2;
                    Client.Field<ComboBox>(f, "_customerTarget").Text = "127.0.0.1:" + port;
                    Client.Call(f, "TestConnection", true);
                    Assert.Equal("顾客小票打印机连接正常", status.Text);
                    Client.Call(f, "TestCustomer");
                    Assert.Equal("顾客小票已发送到打印机", status.Text);
                    Client.Field<ComboBox>(f, "_kitchenMode").SelectedIndex = 2;
                    Client.Field<ComboBox>(f, "_kitchenTarget").Text = "127.0.0.1:" + port;
                    Client.Call(f, "TestKitchen");
                    Assert.Equal("后厨小票已发送到打印机", status.Text);
                    Client.Field<ComboBox>(f, "_kitchenTarget").Text = "127.0.0.1:" + TestUtil.FreePort();
                    Client.Call(f, "TestConnection", false);
                    Assert.StartsWith("连接失败：", status.Text);
                }
                // After WaitPort's probe: connection test, customer receipt, kitchen ticket.
                Client.Until(() => Directory.GetFiles(jobs, "job-*.bin").Length == 4, 5000, "print jobs");
                var gbk = Encoding.GetEncoding(936);
                Assert.Equal(0, new FileInfo(Path.Combine(jobs, "job-0002.bin")).Length);
                string receipt = gbk.GetString(File.ReadAllBytes(Path.Combine(jobs, "job-0003.bin")));
                Assert.Contains("前台收银测试", receipt);
                Assert.Contains("44.00", receipt);
                Assert.Contains("宫保鸡丁", gbk.GetString(File.ReadAllBytes(Path.Combine(jobs, "job-0004.bin"))));
            }
            finally
            {
                try { printer.Kill(); } catch { }
                try { Directory.Delete(jobs, true); } catch { }
            }
        }

        [Fact]
        public void C7_CashierFollowsKioskLanguage()
        {
            string tok = K.AdminToken();
            using (var f = Client.CashierForm())
            {
                var title = Client.Controls(f).OfType<Label>().First(l => l.Text == "当前订单");
                try
                {
                    K.Call("/api/lang", new { lang = "en", restart = false }, tok);
                    Client.Call(f, "RefreshState");
                    Assert.Equal("Current Order", title.Text);
                    Assert.Matches("^Shift (open · |closed)", Client.Field<Label>(f, "_shiftLabel").Text);
                }
                finally { K.Call("/api/lang", new { lang = "zh", restart = false }, tok); }
                Client.Call(f, "RefreshState");
                Assert.Equal("当前订单", title.Text);
            }
        }

        [Fact]
        public void C8_LayoutTestWritesTheLayoutReports()
        {
            int dishes = CashierApi.List(Client.Api().Menu(), "dishes").Select(CashierApi.Obj).Count(d => CashierApi.Int(d, "stock", -1) != 0 || CashierApi.Bool(d, "showWhenSoldOut"));
            string dir = TestUtil.CopyOutput("003_CashierTerminal");
            var p = TestUtil.Start(dir, "CashierTerminal.exe", "", new Dictionary<string, string> { { "CASHIER_LAYOUT_TEST", "1366x768printer" } });
            try
            {
                string layout = Path.Combine(dir, "cashier-1366-layout-test.txt"), printer = Path.Combine(dir, "cashier-1366-printer-test.txt");
                Client.Until(() => File.Exists(layout) && File.Exists(printer), 30000, "layout reports: " + TestUtil.OutputOf(p));
                Thread.Sleep(300);
                string l = File.ReadAllText(layout), pr = File.ReadAllText(printer);
                Assert.Contains("resolution=1366x768\r\n", l);
                Assert.Contains("compact1366=True\r\n", l);
                Assert.Contains("dishCardsTotal=" + dishes + "\r\n", l);
                Assert.Contains("saveVisible=True\r\n", pr);
                Assert.Contains("cancelVisible=True\r\n", pr);
            }
            finally { Client.KillUnder(dir); try { Directory.Delete(dir, true); } catch { } }
        }

        [Fact]
        public void D1_DiscoverTestFindsTheKiosk()
        {
            string dir = TestUtil.CopyOutput("004_BtPrintDemo");
            try
            {
                Assert.Equal(0, TestUtil.Run(dir, "CustomerDisplay.exe", "--discover-test found.log", 20000));
                Assert.Equal(Url, File.ReadAllText(Path.Combine(dir, "found.log")));
            }
            finally { try { Directory.Delete(dir, true); } catch { } }
        }

        /// <summary>
        /// D2–D4 and the queue feed (K41): the display started with --server registers by heartbeat,
        /// and a number set ready on the kiosk is called within seconds through the voice pack of
        /// the kiosk's language (MediaPlayer stand-in prints each clip).
        /// </summary>
        [Fact]
        public void D2_D4_DisplayRegistersAndCallsANewlyReadyNumber()
        {
            string tok = K.AdminToken();
            var api = Client.Shift(true);
            string no = Client.Order(api, "番茄炒蛋", 1, false);
            string pickup = CashierApi.Str(Client.Orders().Single(o => CashierApi.Str(o, "orderNo") == no), "pickupNo");
            K.Call("/api/lang", new { lang = "fr", restart = false }, tok);
            string dir = Client.DisplayCopy("fr");
            var p = TestUtil.Start(dir, "CustomerDisplay.exe", "--server " + Url);
            try
            {
                var q = K.Call("/api/queue");
                Assert.Equal("fr-FR", CashierApi.Str(q, "voiceLang"));
                Assert.Contains(CashierApi.List(q, "waiting").Select(CashierApi.Obj), o => CashierApi.Str(o, "orderNo") == no && CashierApi.Str(o, "status") == "等候中");
                string idFile = Path.Combine(dir, "display-client-id.txt");
                Client.Until(() => File.Exists(idFile), 10000, "client id");
                string id = File.ReadAllText(idFile).Trim();
                Client.Until(() => CashierApi.List(K.Call("/api/clients", new { }, tok), "clients").Select(CashierApi.Obj)
                    .Any(c => CashierApi.Str(c, "id") == id && CashierApi.Str(c, "type") == "customer-display" && CashierApi.Bool(c, "online")), 15000, "heartbeat");

                K.Call("/api/queue/status", new { orderNo = no, status = "请取餐" }, tok);
                Assert.Contains(CashierApi.List(K.Call("/api/queue"), "ready").Select(CashierApi.Obj), o => CashierApi.Str(o, "pickupNo") == pickup);
                string call = Client.Clips(dir, "fr", pickup);
                Client.Until(() => TestUtil.OutputOf(p).Replace("\r", "").Contains(call), 8000, "call of " + pickup + ": " + TestUtil.OutputOf(p));
            }
            finally
            {
                Client.KillUnder(dir);
                K.Call("/api/lang", new { lang = "zh", restart = false }, tok);
                K.Call("/api/queue/status", new { orderNo = no, status = "已取餐" }, tok);
            }
        }

        [Fact]
        public void D5_DisplayFollowsKioskSoundSetting()
        {
            string tok = K.AdminToken();
            var api = Client.Shift(true);
            string muted = Client.Order(api, "扬州炒饭", 1, false), heard = Client.Order(api, "扬州炒饭", 1, false);
            var orders = Client.Orders();
            Func<string, string> pickup = n => CashierApi.Str(orders.Single(o => CashierApi.Str(o, "orderNo") == n), "pickupNo");
            K.Call("/api/lang", new { lang = "fr", restart = false }, tok);
            K.Call("/api/queue/audio/save", new { displaySoundEnabled = false, displayVolume = 80 }, tok);
            string dir = Client.DisplayCopy("fr");
            var p = TestUtil.Start(dir, "CustomerDisplay.exe", "--server " + Url);
            try
            {
                Client.Until(() => File.Exists(Path.Combine(dir, "display-client-id.txt")), 10000, "display start");
                Thread.Sleep(5000);
                K.Call("/api/queue/status", new { orderNo = muted, status = "请取餐" }, tok);
                // Two polls (every 2 s) see it ready while the sound is off.
                Thread.Sleep(5000);
                K.Call("/api/queue/audio/save", new { displaySoundEnabled = true }, tok);
                K.Call("/api/queue/status", new { orderNo = heard, status = "请取餐" }, tok);
                string call = Client.Clips(dir, "fr", pickup(heard));
                Client.Until(() => TestUtil.OutputOf(p).Replace("\r", "").Contains(call), 8000, "call of " + pickup(heard));
                Assert.DoesNotContain(Client.Clips(dir, "fr", pickup(muted)), TestUtil.OutputOf(p).Replace("\r", ""));
            }
            finally
            {
                Client.KillUnder(dir);
                K.Call("/api/queue/audio/save", new { displaySoundEnabled = true, displayVolume = 100 }, tok);
                K.Call("/api/lang", new { lang = "zh", restart = false }, tok);
                K.Call("/api/queue/status", new { orderNo = muted, status = "已取餐" }, tok);
                K.Call("/api/queue/status", new { orderNo = heard, status = "已取餐" }, tok);
            }
        }

        [Fact]
        public void Kiosk_RefusesOrdersWithoutOpenShiftOrBeyondStock()
        {
            var api = Client.Shift(false);
            var r = api.CreateOrder("A1", "dine_in", "", "", "现金", Client.Items("酸梅汤", 1), Guid.NewGuid().ToString("N"), false, false, false);
            Assert.Equal("请先开班", CashierApi.Str(r, "msg"));
            Client.Shift(true);
            string tok = K.AdminToken();
            K.Call("/api/inventory/save", new { dishes = new[] { new { name = "酸梅汤", stock = 2, showWhenSoldOut = true } } }, tok);
            try
            {
                Assert.False(CashierApi.Bool(api.CreateOrder("A1", "dine_in", "", "", "现金", Client.Items("酸梅汤", 3), Guid.NewGuid().ToString("N"), false, false, false), "ok"));
                Assert.True(CashierApi.Bool(api.CreateOrder("A1", "dine_in", "", "", "现金", Client.Items("酸梅汤", 2), Guid.NewGuid().ToString("N"), false, false, false), "ok"));
                var dish = CashierApi.List(api.Menu(), "dishes").Select(CashierApi.Obj).Single(d => CashierApi.Str(d, "name") == "酸梅汤");
                Assert.Equal(0, CashierApi.Int(dish, "stock", -1));
                Assert.False(CashierApi.Bool(api.CreateOrder("A1", "dine_in", "", "", "现金", Client.Items("酸梅汤", 1), Guid.NewGuid().ToString("N"), false, false, false), "ok"));
            }
            finally { K.Call("/api/inventory/save", new { dishes = new[] { new { name = "酸梅汤", stock = -1, showWhenSoldOut = false } } }, tok); }
        }

        [Fact]
        public void Kiosk_RefundsUpToTheTotalOnce_AndSettlesOnlyUnpaidOrders()
        {
            var api = Client.Shift(true);
            string paid = Client.Order(api, "红烧牛肉面", 2, false), unpaid = Client.Order(api, "红烧牛肉面", 1, true);
            Assert.Equal("退款金额不能超过订单金额", CashierApi.Str(api.Refund(paid, 56.01m, "x"), "msg"));
            Assert.Equal("该订单尚未结账，不能退款；请直接取消订单", CashierApi.Str(api.Refund(unpaid, 28m, "x"), "msg"));
            Assert.True(CashierApi.Bool(api.Refund(paid, 56m, "x"), "ok"));
            Assert.Equal("该订单已经退款", CashierApi.Str(api.Refund(paid, 1m, "x"), "msg"));
            Assert.Equal("该订单已经退款，不能结账", CashierApi.Str(api.SettleOrder(paid, "现金", false), "msg"));
            var settled = api.SettleOrder(unpaid, "微信", false);
            Assert.True(CashierApi.Bool(settled, "ok"));
            Assert.Equal(28m, CashierApi.Dec(settled, "total"));
            Assert.Equal("红烧牛肉面", CashierApi.Str(CashierApi.Obj(CashierApi.List(settled, "items").Single()), "name"));
            Assert.Equal("该订单已经结账", CashierApi.Str(api.SettleOrder(unpaid, "现金", false), "msg"));
        }

        string GivePhoto(string tok, int index)
        {
            byte[] png;
            using (var bmp = new Bitmap(40, 30))
            using (var ms = new MemoryStream())
            {
                using (var g = Graphics.FromImage(bmp)) g.Clear(Color.OrangeRed);
                bmp.Save(ms, ImageFormat.Png);
                png = ms.ToArray();
            }
            string path = Client.Str(K.Call("/api/upload", new { name = "dish.png", data = "data:image/png;base64," + Convert.ToBase64String(png) }, tok), "path");
            var state = K.Call("/api/state", new { }, tok);
            var dishes = (ArrayList)state["dishes"];
            ((Dictionary<string, object>)dishes[index])["img"] = path;
            Assert.True(Client.Bool(K.Call("/api/save", new Dictionary<string, object> { { "categories", state["categories"] }, { "dishes", dishes } }, tok), "ok"));
            return path;
        }
    }

    /// <summary>With no kiosk running: discovery finds nothing (D1, C1's 扫描).</summary>
    public class ClientWithoutKioskTests
    {
        [Fact]
        public void DiscoveryFindsNothingWithoutAKiosk()
        {
            string dir = TestUtil.CopyOutput("004_BtPrintDemo");
            try
            {
                Assert.Equal(0, TestUtil.Run(dir, "CustomerDisplay.exe", "--discover-test", 20000));
                Assert.Equal("NOT_FOUND", File.ReadAllText(Path.Combine(dir, "discover-test.log")));
            }
            finally { try { Directory.Delete(dir, true); } catch { } }
            using (var f = new LoginForm())
            {
                Client.Call(f, "ScanServer");
                Assert.Equal("http://127.0.0.1:8080", Client.Field<TextBox>(f, "_server").Text);
                Assert.Equal("未发现终端服务器，请手动输入 IP", Client.Field<Label>(f, "_error").Text);
            }
        }
    }

    /// <summary>
    /// C7 and D5: a language change with restart on the kiosk gives a new restart token; the
    /// running cashier terminal and customer display each restart (Application.Restart runs the
    /// exe again) once they see it. The kiosk restarts too, so this class has a kiosk of its own.
    /// </summary>
    public class ClientRestartTests : IClassFixture<ClientKiosk>
    {
        readonly ClientKiosk K;
        public ClientRestartTests(ClientKiosk k) { K = k; }

        [Fact]
        public void RestartTokenRestartsCashierAndDisplay()
        {
            string cashier = TestUtil.CopyOutput("003_CashierTerminal"), display = TestUtil.CopyOutput("004_BtPrintDemo");
            // CASHIER_LAYOUT_TEST signs in to the local kiosk without the login form.
            var c = TestUtil.Start(cashier, "CashierTerminal.exe", "", new Dictionary<string, string> { { "CASHIER_LAYOUT_TEST", "1366x768" } });
            var d = TestUtil.Start(display, "CustomerDisplay.exe", "--server " + ClientKiosk.Url);
            try
            {
                string cTok = Path.Combine(cashier, ".machine", "home", ".local", "share", "SelfOrdering", "cashier-language-restart.token");
                string dTok = Path.Combine(display, ".machine", "home", ".local", "share", "SelfOrdering", "display-language-restart.token");
                // The first token each sees is only recorded.
                Client.Until(() => File.Exists(cTok) && File.Exists(dTok), 30000, "first tokens");
                Assert.False(c.HasExited || d.HasExited);
                string token = Client.Str(K.Call("/api/lang", new { lang = "en", restart = true }, K.AdminToken()), "restartToken");
                Client.Until(() => c.HasExited && d.HasExited, 60000, "restart");
                Assert.Equal(token, File.ReadAllText(cTok).Trim());
                Assert.Equal(token, File.ReadAllText(dTok).Trim());
                // Each runs again from its folder.
                Client.Until(() => Client.ProcessesUnder(cashier).Any() && Client.ProcessesUnder(display).Any(), 10000, "restarted processes");
            }
            finally
            {
                Client.KillUnder(cashier); Client.KillUnder(display);
                try { Directory.Delete(cashier, true); } catch { }
                try { Directory.Delete(display, true); } catch { }
            }
        }
    }

    /// <summary>Helpers of these tests: the cashier's forms driven in-process, waits, processes.</summary>
    internal static class Client
    {
        public static string Str(Dictionary<string, object> d, string key) { return CashierApi.Str(d, key); }
        public static bool Bool(Dictionary<string, object> d, string key) { return CashierApi.Bool(d, key); }
        public static int Int(Dictionary<string, object> d, string key) { return CashierApi.Int(d, key, 0); }

        public static void Until(Func<bool> cond, int ms, string what)
        {
            var sw = Stopwatch.StartNew();
            while (true)
            {
                try { if (cond()) return; } catch { }
                if (sw.ElapsedMilliseconds > ms) throw new TimeoutException(what);
                Application.DoEvents();
                Thread.Sleep(100);
            }
        }

        public static CashierApi Api()
        {
            var api = new CashierApi(ClientKiosk.Url);
            Assert.True(CashierApi.Bool(api.Login("admin", "123456"), "ok"));
            return api;
        }

        /// <summary>Opens or closes the cashier's shift as needed; returns the signed-in API.</summary>
        public static CashierApi Shift(bool open)
        {
            var api = Api();
            if (CashierApi.Bool(CashierApi.Obj(api.State()["shift"]), "open") != open)
                Assert.True(CashierApi.Bool(open ? api.ShiftOpen(100) : api.ShiftClose(100), "ok"));
            return api;
        }

        public static List<Dictionary<string, object>> Items(string name, int qty)
        {
            return new List<Dictionary<string, object>> { new Dictionary<string, object> { { "name", name }, { "price", "0.00" }, { "qty", qty }, { "taste", "" } } };
        }

        public static string Order(CashierApi api, string dish, int qty, bool unpaid)
        {
            var r = api.CreateOrder("A3", "dine_in", "", "", unpaid ? "未收款 / 未结账" : "现金", Items(dish, qty), Guid.NewGuid().ToString("N"), false, false, unpaid);
            Assert.True(CashierApi.Bool(r, "ok"), CashierApi.Str(r, "msg"));
            return CashierApi.Str(r, "orderNo");
        }

        public static List<Dictionary<string, object>> Orders()
        {
            return CashierApi.List(Api().Orders(DateTime.Today, DateTime.Today.AddDays(1)), "orders").Select(CashierApi.Obj).ToList();
        }

        public static HashSet<string> OrderNos() { return new HashSet<string>(Orders().Select(o => CashierApi.Str(o, "orderNo"))); }

        public static string RefundReason(string kioskDir, string orderNo)
        {
            using (var c = new System.Data.SQLite.SQLiteConnection("Data Source=" + Path.Combine(kioskDir, "data", "orderkiosk.db")))
            {
                c.Open();
                using (var cmd = new System.Data.SQLite.SQLiteCommand("SELECT reason FROM cashier_refunds WHERE order_no=@no", c))
                {
                    cmd.Parameters.AddWithValue("@no", orderNo);
                    return Convert.ToString(cmd.ExecuteScalar());
                }
            }
        }

        /// <summary>The cashier's main form, signed in as the login form does, and shown.</summary>
        public static CashierForm CashierForm()
        {
            var api = Api();
            var f = new CashierForm(api, api.State());
            // Disposing skips FormClosing, which stops the state poll and a pending restart.
            f.Disposed += delegate { Field<System.Windows.Forms.Timer>(f, "_timer").Stop(); Field<System.Windows.Forms.Timer>(f, "_restartDelay").Stop(); };
            f.Show();
            Application.DoEvents();
            return f;
        }

        public static T Field<T>(object o, string name)
        {
            return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        public static object Call(object o, string name, params object[] args)
        {
            var m = o.GetType().GetMethods(BindingFlags.NonPublic | BindingFlags.Instance).Single(x => x.Name == name && x.GetParameters().Length >= args.Length);
            var all = m.GetParameters().Select((p, i) => i < args.Length ? args[i] : p.DefaultValue).ToArray();
            try { return m.Invoke(o, all); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        public static IEnumerable<Control> Controls(Control root)
        {
            foreach (Control c in root.Controls)
            {
                yield return c;
                foreach (var d in Controls(c)) yield return d;
            }
        }

        /// <summary>Clicks the button showing TEXT, as a tap on it does.</summary>
        public static void Click(Control root, string text)
        {
            var b = Controls(root).OfType<ButtonBase>().First(x => x.Text == text);
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(b, new object[] { EventArgs.Empty });
        }

        public static void Select(DataGridView g, string orderNo)
        {
            var row = g.Rows.Cast<DataGridViewRow>().First(r => Convert.ToString(r.Cells["orderNo"].Value) == orderNo);
            g.CurrentCell = row.Cells[0];
        }

        /// <summary>
        /// Runs ACTION on this thread while a WinForms timer answers each dialog it opens: HANDLE
        /// may take a dialog (true); else its first text box gets INPUT, if given, and its accept
        /// button is pressed, or it is closed. Returns "title|texts" of each dialog in order.
        /// Mono does not tick a timer inside its own tick: HANDLE posts what opens more dialogs.
        /// </summary>
        public static List<string> Answering(Form main, Action action, string input = null, Func<Form, bool> handle = null)
        {
            var seen = new List<string>();
            var done = new HashSet<Form>();
            var t = new System.Windows.Forms.Timer { Interval = 200 };
            t.Tick += delegate
            {
                var top = Application.OpenForms.Cast<Form>().LastOrDefault(x => x != main && x.Visible && !done.Contains(x));
                if (top == null) return;
                done.Add(top);
                // Mono's message box paints its text: it is kept in a string field.
                var texts = Controls(top).Select(x => x.Text).Concat(top.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance)
                    .Where(x => x.FieldType == typeof(string) && top.GetType().Assembly == typeof(Form).Assembly).Select(x => (string)x.GetValue(top)));
                seen.Add(top.Text + "|" + string.Join("|", texts.Where(x => !string.IsNullOrEmpty(x))));
                if (handle != null && handle(top)) return;
                var box = Controls(top).OfType<TextBox>().FirstOrDefault();
                if (input != null && box != null) box.Text = input;
                if (top.AcceptButton != null) top.AcceptButton.PerformClick(); else top.Close();
            };
            t.Start();
            try { action(); }
            finally { t.Stop(); t.Dispose(); }
            return seen;
        }

        /// <summary>A copy of the display's output with voice clips of LANG beside it.</summary>
        public static string DisplayCopy(string lang)
        {
            string dir = TestUtil.CopyOutput("004_BtPrintDemo");
            string packs = Path.Combine(dir, "web", "voicepacks");
            Directory.CreateDirectory(packs);
            foreach (var key in new[] { "intro", "outro", "0", "1", "2", "3", "4", "5", "6", "7", "8", "9", "a" })
                File.WriteAllBytes(Path.Combine(packs, "pickup_" + lang + "_" + key + ".mp3"), new byte[] { 0xFF, 0xFB });
            return dir;
        }

        /// <summary>The clip paths the MediaPlayer stand-in prints for calling PICKUP, one a line.</summary>
        public static string Clips(string dir, string lang, string pickup)
        {
            var keys = new[] { "intro" }.Concat(pickup.ToLowerInvariant().Select(ch => ch.ToString())).Concat(new[] { "outro" });
            return string.Join("\n", keys.Select(k => Path.Combine(dir, "web", "voicepacks", "pickup_" + lang + "_" + k + ".mp3"))) + "\n";
        }

        /// <summary>Processes whose command line names DIR (a program run from that copy).</summary>
        public static List<int> ProcessesUnder(string dir)
        {
            var pids = new List<int>();
            foreach (var p in Directory.GetDirectories("/proc"))
            {
                int pid;
                if (!int.TryParse(Path.GetFileName(p), out pid) || pid == Process.GetCurrentProcess().Id) continue;
                try { if (File.ReadAllText(Path.Combine(p, "cmdline")).Contains(dir)) pids.Add(pid); } catch { }
            }
            return pids;
        }

        public static void KillUnder(string dir)
        {
            foreach (int pid in ProcessesUnder(dir))
            {
                try { using (var p = Process.GetProcessById(pid)) { p.Kill(); p.WaitForExit(5000); } } catch { }
            }
        }
    }
}
