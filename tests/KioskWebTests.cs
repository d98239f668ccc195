/*
 * Tests the kiosk's web routes over real HTTP against one running kiosk that all tests in the
 * class share through KioskFixture. Send builds each request and returns the status code and body
 * even on error codes. Post and Get wrap it with WebServer's JSON writer and parser. Admin routes
 * carry the token from /api/login in X-Token, and cashier routes first log in as cashier and open
 * a shift. Because state such as the menu, password and shop name persists between tests, tests
 * that change settings put them back in finally blocks, and the backup test waits for the
 * restarted process.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using BtPrintDemo;
using Xunit;

namespace Tests
{
    /// <summary>One kiosk (self-ordering.exe, web on 8080) for all of KioskWebTests.</summary>
    public sealed class KioskFixture : IDisposable
    {
        /// <summary>
        /// The kiosk copy's directory, deleted in Dispose.
        /// </summary>
        public readonly string Dir;
        /// <summary>
        /// The process started by the fixture; after a restore it may no longer be the one serving
        /// requests.
        /// </summary>
        readonly Process _proc;

        public KioskFixture()
        {
            Dir = TestUtil.CopyOutput("001_BtPrintDemo");
            // Started with no switch, so the kiosk runs its web server.
            _proc = TestUtil.Start(Dir, "self-ordering.exe", "");
            // First waits for the port to open, then for a successful /api/health answer.
            TestUtil.WaitPort(8080);
            // A pid of -1 matches no process, so any healthy answer is accepted.
            KioskWebTests.WaitHealth(-1);
        }

        /// <summary>
        /// Kills the process that health reports, then the original process, ignoring failures,
        /// before deleting the copy.
        /// </summary>
        public void Dispose()
        {
            // A restore restarts the kiosk (Application.Restart): the running one is the pid /api/health names.
            Dictionary<string, object> h = null;
            // A WebException here means nothing is serving anymore, and only _proc is then cleaned
            // up.
            try { h = KioskWebTests.Health(); } catch (WebException) { }
            // Health reports its own pid, which after a restore belongs to a process this fixture
            // did not start.
            if (h != null) try { using (var p = Process.GetProcessById(WebServer.Int(h, "pid", 0))) { p.Kill(); p.WaitForExit(5000); } } catch { }
            try { _proc.Kill(); } catch { }
            _proc.WaitForExit(5000);
            try { Directory.Delete(Dir, true); } catch { }
        }
    }

    /// <summary>K39-K43: the phone admin, queue, kitchen and webhook routes over HTTP, and the web pages.</summary>
    public class KioskWebTests : IClassFixture<KioskFixture>
    {
        /// <summary>
        /// All requests go to the kiosk's local web port, 8080.
        /// </summary>
        const string Base = "http://127.0.0.1:8080";
        readonly KioskFixture _k;
        /// <summary>
        /// xUnit passes in the single shared fixture instance.
        /// </summary>
        public KioskWebTests(KioskFixture k) { _k = k; }

        // ---- HTTP and JSON helpers ----
        static int Send(string method, string path, string body, out byte[] data, IDictionary<string, string> headers = null)
        {
            // Proxy is set to null so requests to the local address never go through a configured
            // proxy. The 60 s timeout covers slow routes such as backup.
            var rq = (HttpWebRequest)WebRequest.Create(Base + path);
            rq.Method = method; rq.Timeout = 60000; rq.Proxy = null;
            if (headers != null) foreach (var kv in headers) rq.Headers[kv.Key] = kv.Value;
            // The body is sent as UTF-8 only when given; GET requests pass null.
            if (body != null) { var b = Encoding.UTF8.GetBytes(body); using (var s = rq.GetRequestStream()) s.Write(b, 0, b.Length); }
            HttpWebResponse rs;
            try { rs = (HttpWebResponse)rq.GetResponse(); }
            catch (WebException e) when (e.Response != null) { rs = (HttpWebResponse)e.Response; }
            // Reads the whole body into data and returns the numeric status code.
            using (rs) using (var ms = new MemoryStream()) { rs.GetResponseStream().CopyTo(ms); data = ms.ToArray(); return (int)rs.StatusCode; }
        }
        static Dictionary<string, object> Post(string path, object body, IDictionary<string, string> headers = null)
        {
            // A string body is sent as-is, which lets tests post exact bytes such as a signed
            // webhook body. Any other object is serialized with WebServer.Json, and null becomes
            // an empty object.
            byte[] d; Send("POST", path, body is string ? (string)body : Encoding.UTF8.GetString(WebServer.Json(body ?? new object())), out d, headers);
            return WebServer.Parse(Encoding.UTF8.GetString(d));
        }
        static Dictionary<string, object> Get(string path, IDictionary<string, string> headers = null)
        {
            byte[] d; Send("GET", path, null, out d, headers);
            return WebServer.Parse(Encoding.UTF8.GetString(d));
        }
        static Dictionary<string, string> H(string name, string value) { return new Dictionary<string, string> { { name, value } }; }
        /// <summary>
        /// Builds a JSON object from alternating keys and values: D("a", 1, "b", 2) gives {a:1,
        /// b:2}. Each key must be a string.
        /// </summary>
        static Dictionary<string, object> D(params object[] kv) { var d = new Dictionary<string, object>(); for (int i = 0; i < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1]; return d; }
        /// <summary>
        /// Casts a nested JSON object out of a parsed response.
        /// </summary>
        static Dictionary<string, object> O(object o, string key) { return (Dictionary<string, object>)((Dictionary<string, object>)o)[key]; }
        /// <summary>
        /// Turns a JSON array of objects into a list of dictionaries.
        /// </summary>
        static List<Dictionary<string, object>> L(object o, string key) { return ((IEnumerable)((Dictionary<string, object>)o)[key]).Cast<Dictionary<string, object>>().ToList(); }
        static string S(Dictionary<string, object> d, string key) { return WebServer.Str(d, key); }
        static bool Ok(Dictionary<string, object> d) { return WebServer.Bool(d, "ok"); }

        /// <summary>
        /// Returns null when the response says ok is false; a server that is down throws
        /// WebException instead.
        /// </summary>
        internal static Dictionary<string, object> Health() { var h = Get("/api/health"); return Ok(h) ? h : null; }
        /// <summary>Waits until /api/health answers from a process other than notPid.</summary>
        internal static int WaitHealth(int notPid)
        {
            for (int i = 0; i < 600; i++)
            {
                // Connection failures while the server starts or restarts are ignored and retried.
                try { var h = Health(); if (h != null && WebServer.Int(h, "pid", 0) != notPid) return WebServer.Int(h, "pid", 0); } catch (WebException) { }
                System.Threading.Thread.Sleep(100);
            }
            throw new TimeoutException("kiosk web server did not answer");
        }

        /// <summary>
        /// A wrong password yields an empty token, which the password test relies on.
        /// </summary>
        static string Login(string pw = "123456") { return S(Post("/api/login", D("password", pw)), "token"); }
        static Dictionary<string, object> Admin(string tk, string route, object body = null) { return Post("/api/" + route, body, H("X-Token", tk)); }
        static Dictionary<string, object> Cashier(string route, object body)
        {
            // Logs in as the cashier and opens a shift each time, so this works regardless of what
            // earlier tests did.
            string ct = S(Post("/api/cashier/login", D("username", "admin", "password", "123456")), "token");
            Post("/api/cashier/shift/open", D("openingCash", "0"), H("X-Token", ct));
            return Post("/api/cashier/" + route, body, H("X-Token", ct));
        }
        /// <summary>A paid cash order of one 宫保鸡丁 made at the cashier API.</summary>
        static Dictionary<string, object> NewOrder()
        {
            // Printing is turned off for both customer and kitchen, so creating an order needs no
            // printer.
            var r = Cashier("order/create", D("table", "T1", "pay", "现金", "printCustomer", false, "printKitchen", false,
                "items", new[] { D("name", "宫保鸡丁", "qty", 1, "taste", "微辣") }));
            // The message from the response is shown if the order is refused.
            Assert.True(Ok(r), S(r, "msg"));
            return r;
        }
        /// <summary>
        /// Lists the order numbers in one named list, such as waiting or ready, of the public
        /// queue.
        /// </summary>
        static List<string> QueueNos(string list) { return L(Get("/api/queue"), list).Select(o => S(o, "orderNo")).ToList(); }

        [Fact]
        public void PagesAreServed()
        {
            byte[] d;
            Assert.Equal(200, Send("GET", "/", null, out d));
            // Each page must reference the route or marker it relies on.
            Assert.Contains("/api/login", Encoding.UTF8.GetString(d));
            Assert.Equal(200, Send("GET", "/display", null, out d));
            Assert.Contains("/api/queue", Encoding.UTF8.GetString(d));
            Assert.Equal(200, Send("GET", "/kitchen", null, out d));
            Assert.Contains("kitchen-display", Encoding.UTF8.GetString(d));
        }

        [Fact]
        public void AdminLoginTakesOnlyTheAdminPassword()
        {
            byte[] d;
            // A wrong password gets 401 together with an error message.
            Assert.Equal(401, Send("POST", "/api/login", "{\"password\":\"wrong\"}", out d));
            Assert.Equal("密码错误", S(WebServer.Parse(Encoding.UTF8.GetString(d)), "msg"));
            // An unknown token gets 401 on an admin route.
            Assert.Equal(401, Send("POST", "/api/state", "{}", out d, H("X-Token", "nope")));
            var ok = Post("/api/login", D("password", "123456"));
            Assert.True(Ok(ok));
            // The default password is flagged as such; PasswordChangeFollowsTheRules restores it
            // in its finally.
            Assert.True(WebServer.Bool(ok, "defaultPassword"));
            Assert.True(Ok(Admin(S(ok, "token"), "state")));
        }

        [Fact]
        public void SaveWritesMenuBackAndKeepsKioskStock()
        {
            string tk = Login();
            var st = Admin(tk, "state");
            var dishes = L(st, "dishes");
            var first = dishes[0];
            string name = S(first, "name"), stock = S(first, "stock");
            first["price"] = "41.50";
            // The stock sent for an existing dish is ignored; the value from before is expected
            // below.
            first["stock"] = 7; // an existing dish keeps the kiosk's stock
            // A new dish takes the stock it is given, 5.
            dishes.Add(D("name", "网页新菜", "cat", "饮品", "price", "9", "stock", 5));
            var r = Admin(tk, "save", D("categories", st["categories"], "dishes", dishes));
            Assert.True(Ok(r), S(r, "msg"));
            var after = L(Admin(tk, "state"), "dishes");
            var a = after.Single(x => S(x, "name") == name);
            Assert.Equal("41.50", S(a, "price"));
            Assert.Equal(stock, S(a, "stock"));
            Assert.Equal("5", S(after.Single(x => S(x, "name") == "网页新菜"), "stock"));
            // A save with no categories is refused with a message.
            Assert.Equal("至少要有一个大类", S(Admin(tk, "save", D("categories", new string[0], "dishes", dishes)), "msg"));
        }

        [Fact]
        public void UploadStoresAnImageOnceAndServesIt()
        {
            string tk = Login();
            // Decodes the fixed base64 string into the bytes that are uploaded.
            byte[] png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==");
            // Sent as a data: URL with an image/png type; the route answers with a path under
            // images/ ending in .png.
            var r = Admin(tk, "upload", D("data", "data:image/png;base64," + Convert.ToBase64String(png)));
            Assert.True(Ok(r), S(r, "msg"));
            string path = S(r, "path");
            Assert.StartsWith("images/", path);
            Assert.EndsWith(".png", path);
            byte[] served;
            Assert.Equal(200, Send("GET", "/" + path, null, out served));
            // The file served at that path must be byte-for-byte the uploaded content.
            Assert.Equal(png, served);
            // Uploading the same bytes again, as plain base64 with a name, gives the same path, so
            // identical content maps to one stored file.
            Assert.Equal(path, S(Admin(tk, "upload", D("data", Convert.ToBase64String(png), "name", "x.png")), "path"));
            // Input that is not base64 is refused.
            Assert.False(Ok(Admin(tk, "upload", D("data", "not base64!"))));
        }

        [Fact]
        public void InventorySaveSetsStockAndStatus()
        {
            string tk = Login();
            var names = L(Admin(tk, "inventory/state"), "dishes").Select(x => S(x, "name")).ToList();
            try
            {
                // Stock 0 with showWhenSoldOut gives the sold-out-but-shown status; stock 3 gives
                // the low-stock status.
                var r = Admin(tk, "inventory/save", D("dishes", new[] { D("name", names[0], "stock", 0, "showWhenSoldOut", true), D("name", names[1], "stock", 3) }));
                Assert.True(Ok(r), S(r, "msg"));
                var inv = L(Admin(tk, "inventory/state"), "dishes");
                Assert.Equal("售罄（显示）", S(inv.Single(x => S(x, "name") == names[0]), "status"));
                Assert.Equal("低库存", S(inv.Single(x => S(x, "name") == names[1]), "status"));
                Assert.Equal("3", S(inv.Single(x => S(x, "name") == names[1]), "stock"));
            }
            finally
            {
                // Resets both dishes with stock -1 so that later tests in the shared kiosk see
                // them as before.
                Admin(tk, "inventory/save", D("dishes", names.Take(2).Select(n => D("name", n, "stock", -1)).ToArray()));
            }
        }

        [Fact]
        public void PasswordChangeFollowsTheRules()
        {
            string tk = Login();
            // A wrong old password is refused first.
            Assert.Equal("旧密码不正确", S(Admin(tk, "password", D("oldPassword", "x", "newPassword", "abcdef")), "msg"));
            // A new password must be at least six letters or digits; a five-character one is
            // refused.
            Assert.Equal("请输入至少六位字母或数字", S(Admin(tk, "password", D("oldPassword", "123456", "newPassword", "12345")), "msg"));
            try
            {
                Assert.True(Ok(Admin(tk, "password", D("oldPassword", "123456", "newPassword", "abc654"))));
                // After the change the old password yields no token, while the new one does.
                Assert.Equal("", Login("123456"));
                Assert.NotEqual("", Login("abc654"));
            }
            finally { Admin(tk, "password", D("oldPassword", "abc654", "newPassword", "123456")); }
        }

        [Fact]
        public void PrintersScanTestPrintAndSave()
        {
            string tk = Login();
            var scan = Admin(tk, "scan");
            Assert.True(Ok(scan));
            // The scan reports four printer modes.
            Assert.Equal(4, ((IEnumerable)scan["modes"]).Cast<object>().Count());
            // A kitchen-only test print mentions only the kitchen slip in its message.
            var tp = Admin(tk, "testprint", D("kitchen", true, "customer", false));
            Assert.Contains("厨房单", S(tp, "msg"));
            Assert.DoesNotContain("顾客小票", S(tp, "msg"));
            // Printer settings are saved through the cashier route, and the admin state must show
            // them afterwards.
            var save = Cashier("printer/save", D("dev", D("kMode", 0, "cMode", 1, "paper", "48", "footer", "网页页脚")));
            Assert.True(Ok(save), S(save, "msg"));
            var dev = O(Admin(tk, "state"), "dev");
            Assert.Equal("48", S(dev, "paper"));
            Assert.Equal("网页页脚", S(dev, "footer"));
            // A save without a dev object is refused with a message.
            Assert.Equal("缺少打印机设置", S(Cashier("printer/save", D()), "msg"));
        }

        [Fact]
        public void StatsCountTodaysOrders()
        {
            string tk = Login();
            var before = O(Admin(tk, "stats"), "today");
            var order = NewOrder();
            var after = O(Admin(tk, "stats"), "today");
            // Test methods in one xUnit class run one at a time, so the only new order between the
            // two readings is this one.
            Assert.Equal(WebServer.Int(before, "orders", 0) + 1, WebServer.Int(after, "orders", 0));
            // Revenue must rise by exactly the total of the new order.
            Assert.Equal(decimal.Parse(S(before, "revenue")) + decimal.Parse(S(order, "total")), decimal.Parse(S(after, "revenue")));
        }

        [Fact]
        public void RefundListsProcessesAndRecords()
        {
            string tk = Login();
            string no = S(NewOrder(), "orderNo");
            // The new order must be listed as refundable.
            var row = L(Admin(tk, "refund/orders"), "orders").Single(o => S(o, "orderNo") == no);
            Assert.True(WebServer.Bool(row, "canRefund"));
            var r = Admin(tk, "refund/process", D("orderNo", no, "amount", "10", "reason", "测试"));
            Assert.True(Ok(r), S(r, "msg"));
            // Refunding 10 of the order's total gives the amount 10.00 and the partially refunded
            // status.
            Assert.Equal("10.00", S(r, "amount"));
            Assert.Equal("partial_refunded", S(r, "paymentStatus"));
            // The whole records response is serialized and searched for the order number.
            Assert.Contains(no, Encoding.UTF8.GetString(WebServer.Json(Admin(tk, "refund/records"))));
            // An unknown order number is refused with the not-found message.
            Assert.Equal("订单不存在", S(Admin(tk, "refund/process", D("orderNo", "NOPE")), "msg"));
        }

        [Fact]
        public void QueueAndKitchenBoard()
        {
            string tk = Login();
            string no = S(NewOrder(), "orderNo");
            Assert.Contains(no, QueueNos("waiting"));
            string dev = "kitchen-" + Guid.NewGuid().ToString("N");
            // An unregistered device id is refused with auth set to false.
            var denied = Get("/api/kitchen/queue", H("X-Device-Id", dev));
            Assert.False(Ok(denied));
            Assert.False((bool)denied["auth"]);
            // A heartbeat as a customer display does not grant kitchen access; both the queue and
            // the status change stay refused.
            Post("/api/client/heartbeat", D("id", dev, "type", "customer-display"));
            Assert.False(Ok(Get("/api/kitchen/queue", H("X-Device-Id", dev))));
            Assert.False(Ok(Post("/api/kitchen/status", D("orderNo", no, "status", "请取餐"), H("X-Device-Id", dev))));
            // Only a heartbeat with type kitchen-display registers the device for the kitchen
            // routes.
            Assert.True(Ok(Post("/api/client/heartbeat", D("id", dev, "type", "kitchen-display", "name", "厨房"))));
            Assert.Contains(no, L(Get("/api/kitchen/queue", H("X-Device-Id", dev)), "orders").Select(o => S(o, "orderNo")));
            // The kitchen marks the order ready for pickup, which moves it to the ready list.
            Assert.True(Ok(Post("/api/kitchen/status", D("orderNo", no, "status", "请取餐"), H("X-Device-Id", dev))));
            Assert.Contains(no, QueueNos("ready"));
            // Once the admin marks it picked up, the order leaves both public lists.
            Assert.True(Ok(Admin(tk, "queue/status", D("orderNo", no, "status", "已取餐"))));
            Assert.DoesNotContain(no, QueueNos("ready").Concat(QueueNos("waiting")));
            Assert.True(Ok(Admin(tk, "queue/audio/save", D("displaySoundEnabled", false, "displayVolume", 150))));
            var q = Get("/api/queue");
            Assert.False(WebServer.Bool(q, "displaySoundEnabled"));
            // The requested volume of 150 is stored and shown as 100.
            Assert.Equal(100, WebServer.Int(q, "displayVolume", -1));
        }

        /// <summary>The restored settings (shop name) stay: the restore must not write the old ones back.</summary>
        [Fact]
        public void BackupDownloadAndRestore()
        {
            string tk = Login();
            // Changes only the shop name and saves it together with the current categories and
            // dishes.
            Func<string, Dictionary<string, object>> setShop = n =>
            {
                var st = Admin(tk, "state");
                var shop = O(st, "shop"); shop["name"] = n;
                return Admin(tk, "save", D("categories", st["categories"], "dishes", st["dishes"], "shop", shop));
            };
            Assert.True(Ok(setShop("备份前店名")));
            byte[] zip;
            // The download authenticates with the token in the t query parameter instead of a
            // header.
            Assert.Equal(200, Send("GET", "/api/backup/download?t=" + tk, null, out zip));
            // A zip archive begins with the bytes 'P' and 'K'.
            Assert.Equal((byte)'P', zip[0]); Assert.Equal((byte)'K', zip[1]);
            Assert.True(Ok(setShop("备份后店名")));
            // Data that cannot be decoded is refused before anything is restored.
            Assert.Equal("备份文件解码失败", S(Admin(tk, "backup/restore", D("data", "%%%")), "msg"));
            // Records the current pid so that the restart can be detected.
            int pid = WebServer.Int(Health(), "pid", 0);
            var r = Admin(tk, "backup/restore", D("data", "data:application/zip;base64," + Convert.ToBase64String(zip)));
            Assert.True(Ok(r), S(r, "msg"));
            // The restore restarts the kiosk; this waits for the new process to answer.
            WaitHealth(pid);
            // Logs in again on the new process, and the shop name must be the one from before the
            // backup.
            Assert.Equal("备份前店名", S(O(Admin(Login(), "state"), "shop"), "name"));
        }

        [Fact]
        public void PaymentSettingsStateSaveAndTest()
        {
            string tk = Login();
            var cn = Admin(tk, "pay/cn/state");
            // The state exposes the WeChat merchant id and the UnionPay certificate fields.
            Assert.True(cn.ContainsKey("wxMchId") && cn.ContainsKey("upPfxBase64"));
            // Enabling WeChat without its settings is refused with a configuration-problem
            // message.
            Assert.Contains("配置问题", S(Admin(tk, "pay/cn/save", D("wxEnabled", true)), "msg"));
            Assert.True(Ok(Admin(tk, "pay/cn/test", D())));
            Assert.True(Ok(Admin(tk, "pay/cn/save", D())));
            // A successful save sets savedAt.
            Assert.NotEqual("", S(Admin(tk, "pay/cn/state"), "savedAt"));
            Assert.Contains("未知的支付渠道", S(Admin(tk, "pay/cn/checkout", D("provider", "xx")), "msg"));
            Assert.True(Ok(Admin(tk, "pay/save", D("providers", D("paddle", D("mode", "live", "webhookSecret", "pdl_secret"))))));
            var cfg = O(O(Admin(tk, "pay/state"), "config"), "paddle");
            Assert.Equal("live", S(cfg, "mode"));
            // The saved webhook secret is not echoed back as entered.
            Assert.NotEqual("pdl_secret", S(cfg, "webhookSecret"));
            Assert.True(Ok(Admin(tk, "pay/test", D("provider", "demo"))));
        }

        [Fact]
        public void LicenceRoutesAnswerTheRefusal()
        {
            string tk = Login();
            // Without a reachable licence service the plans route fails, and ordering a plan
            // returns the QR-code failure message.
            Assert.False(Ok(Admin(tk, "lic/plans")));
            Assert.Equal("生成授权二维码失败，请检查授权服务状态", S(Admin(tk, "lic/order", D("plan", 0)), "msg"));
            var st = Admin(tk, "lic/status", D("orders", new[] { "LIC-1" }));
            Assert.True(Ok(st));
            // A status query for a known-format order id succeeds but reports it as unpaid.
            Assert.False(WebServer.Bool(st, "paid"));
            Assert.Equal("缺少授权订单号", S(Admin(tk, "lic/status", D()), "msg"));
            byte[] d;
            // Activation over the web is refused with 403.
            Assert.Equal(403, Send("POST", "/api/lic/activate", "{}", out d, H("X-Token", tk)));
        }

        [Fact]
        public void WebhooksMarkPaidOnlyWhenVerified()
        {
            string tk = Login();
            // Creates a demo-provider order of 2 and returns its order number; status looks up
            // that order's status in the admin list.
            Func<string> demoOrder = () => S(Admin(tk, "pay/checkout", D("provider", "demo", "amount", "2")), "orderNo");
            Func<string, string> status = no => S(L(Admin(tk, "pay/orders"), "orders").Single(o => S(o, "orderNo") == no), "status");
            string a = demoOrder();
            // The demo webhook needs no signature and marks the order paid.
            Assert.True(Ok(Post("/api/pay/webhook/demo", D("event", "paid", "order_no", a))));
            Assert.Equal("已支付", status(a));

            Assert.True(Ok(Admin(tk, "pay/save", D("providers", D("stripe", D("mode", "live", "webhookSecret", "whsec_test"))))));
            string b = demoOrder();
            // A Stripe-shaped checkout.session.completed event whose metadata names order b.
            string body = Encoding.UTF8.GetString(WebServer.Json(D("type", "checkout.session.completed",
                "data", D("object", D("id", "cs_1", "payment_status", "paid", "metadata", D("order_no", b))))));
            string sig;
            using (var h = new HMACSHA256(Encoding.UTF8.GetBytes("whsec_test")))
                sig = string.Concat(h.ComputeHash(Encoding.UTF8.GetBytes("1700000000." + body)).Select(x => x.ToString("x2")));
            // A wrong v1 value is refused with the signature-failure message and leaves the order
            // unpaid.
            Assert.Equal("Webhook 签名校验失败", S(Post("/api/pay/webhook/stripe", body, H("Stripe-Signature", "t=1700000000,v1=00")), "msg"));
            Assert.NotEqual("已支付", status(b));
            // The correct signature for the exact same body marks order b paid.
            Assert.True(Ok(Post("/api/pay/webhook/stripe", body, H("Stripe-Signature", "t=1700000000,v1=" + sig))));
            Assert.Equal("已支付", status(b));
        }
    }
}
