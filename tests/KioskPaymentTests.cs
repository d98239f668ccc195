/*
 * Tests the kiosk's payment channels against a Python payment stub. PaymentKioskFixture starts the
 * stub and one kiosk copy serving HTTP on port 8080, with WeChat, Alipay and UnionPay set in an
 * encrypted legacy config and the aggregate, 通商云, Stripe and Paddle providers set in
 * data/payments/config.txt, every endpoint aimed at the stub. The tests drive that kiosk through
 * its cashier and admin APIs and use the stub's /_control routes both to read what each channel
 * received and to mark orders paid, so a payment completes only when a test says so. The
 * pay-dialog tests instead start a second, single-channel kiosk copy from Configure with
 * --paydemo.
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
    /// <summary>
    /// The payment stand-in (stubs/pay_server.py) and one kiosk (web on 8080) with every channel
    /// pointed at it: WeChat, Alipay, UnionPay (Store settings), aggregate, 通商云, Stripe, Paddle
    /// (data/payments/config.txt).
    /// </summary>
    public sealed class PaymentKioskFixture : IDisposable
    {
        /// <summary>
        /// Base URL of the stub; it must be set before Configure runs, since Configure downloads
        /// the UnionPay key from it and writes it into every channel setting.
        /// </summary>
        public readonly string Stub;
        readonly Process _stub, _kiosk;

        public PaymentKioskFixture()
        {
            // xUnit builds the fixture once for the test class, so all its tests share this stub
            // and this kiosk.
            int port = TestUtil.FreePort();
            _stub = TestUtil.StartStub("pay_server.py", port.ToString());
            TestUtil.WaitPort(port);
            Stub = "http://127.0.0.1:" + port;
            string dir = Configure("wx", "ali", "up");
            string s = Stub;
            // Lines are key|value, and the trailing empty element ends the file with a newline.
            File.WriteAllText(Path.Combine(dir, "data", "payments", "config.txt"), string.Join("\n",
                "aggregate.enabled|1", "aggregate.merchantId|M100001", "aggregate.apiKey|agg-key", "aggregate.webhookSecret|agg-secret",
                "aggregate.endpoint|" + s + "/aggregate/create", "aggregate.queryEndpoint|" + s + "/aggregate/query",
                "aggregate.scanEndpoint|" + s + "/aggregate/scan", "aggregate.refundEndpoint|" + s + "/aggregate/refund",
                "aggregate.healthEndpoint|" + s + "/aggregate/health",
                "tongshang.enabled|1", "tongshang.merchantId|TS100001", "tongshang.webhookSecret|ts-secret",
                "tongshang.endpoint|" + s + "/tongshang/create", "tongshang.queryEndpoint|" + s + "/tongshang/query",
                "tongshang.refundEndpoint|" + s + "/tongshang/refund", "tongshang.healthEndpoint|" + s + "/tongshang/health",
                "stripe.enabled|1", "stripe.secretKey|sk_test_kiosk", "stripe.webhookSecret|whsec_kiosk", "stripe.apiBase|" + s + "/stripe",
                "paddle.enabled|1", "paddle.apiKey|pdl_test_kiosk", "paddle.priceId|pri_01kiosk", "paddle.webhookSecret|pdl_whsec_kiosk",
                "paddle.apiBase|" + s + "/paddle", "") );
            // Started without arguments it serves the web API the tests call; WaitPort holds them
            // until port 8080 listens.
            _kiosk = TestUtil.Start(dir, "self-ordering.exe", "");
            TestUtil.WaitPort(8080);
        }

        /// <summary>
        /// A fresh copy of the kiosk with the given China channels (wx, ali, up) switched on and
        /// pointed at the stand-in: settings as a legacy data/config.txt (imported on first start),
        /// the test merchant key, and the stand-in's UnionPay key as up_public.pem.
        /// </summary>
        public string Configure(params string[] channels)
        {
            // Every call makes a new copy, so the fixture's kiosk and each pay-dialog kiosk keep
            // separate data.
            string dir = TestUtil.CopyOutput("001_BtPrintDemo");
            string keys = Path.Combine(dir, "data", "keys");
            Directory.CreateDirectory(keys);
            Directory.CreateDirectory(Path.Combine(dir, "data", "payments"));
            // One test RSA key from the repository is used as the merchant private key of every
            // channel.
            string merchant = File.ReadAllText(Path.Combine(TestUtil.Root, "tests", "KioskCheckData", "rsa-pkcs8.pem"));
            string upPublic;
            // The stub's public key is fetched at run time, so the kiosk verifies what the stub
            // signs; Alipay's public key slot gets the same key.
            using (var wc = new WebClient()) upPublic = wc.DownloadString(Stub + "/_control/up_public.pem");
            var cfg = new List<string>();
            if (channels.Contains("wx"))
            {
                cfg.AddRange(new[] { "PAY_WX_ON|1", "PAY_WX_MCHID|1900000109", "PAY_WX_APPID|wx8888888888888888",
                    "PAY_WX_SERIAL|5157F09EFDC096DE15EBE81A47057A7232F1B8E1", "PAY_WX_APIV3KEY|0123456789abcdef0123456789abcdef",
                    "PAY_WX_BASE|" + Stub + "/wx" });
                File.WriteAllText(Path.Combine(keys, "wx_private.pem"), merchant);
            }
            if (channels.Contains("ali"))
            {
                cfg.AddRange(new[] { "PAY_ALI_ON|1", "PAY_ALI_APPID|2021000000000001", "PAY_ALI_GATEWAY|" + Stub + "/alipay/gateway.do" });
                File.WriteAllText(Path.Combine(keys, "ali_private.pem"), merchant);
                File.WriteAllText(Path.Combine(keys, "ali_public.pem"), upPublic);
            }
            if (channels.Contains("up"))
            {
                cfg.AddRange(new[] { "PAY_UP_ON|1", "PAY_UP_MERCHANT|777290058110048", "PAY_UP_CERTID|69629715588",
                    "PAY_UP_GATEWAY|" + Stub + "/up/gateway/api/backTransReq.do", "PAY_UP_NOTIFY|http://127.0.0.1:8080/api/pay/webhook/up" });
                File.WriteAllText(Path.Combine(keys, "up_private.pem"), merchant);
                File.WriteAllText(Path.Combine(keys, "up_public.pem"), upPublic);
            }
            // The legacy config is written encrypted with ConfigCrypto.
            File.WriteAllBytes(Path.Combine(dir, "data", "config.txt"), ConfigCrypto.Encrypt(string.Join("\n", cfg)));
            return dir;
        }

        public void Dispose()
        {
            try { _kiosk.Kill(); } catch { }
            _kiosk.WaitForExit(5000);
            try { _stub.Kill(); } catch { }
        }
    }

    /// <summary>
    /// K48 (with K33, K43): every channel pays only after the stand-in is told so, refunds go back
    /// through the channel the order was paid with, and the webhooks verify their senders.
    /// </summary>
    public class KioskPaymentTests : IClassFixture<PaymentKioskFixture>
    {
        /// <summary>
        /// The fixture's kiosk listens on this fixed port, not a free one.
        /// </summary>
        const string Base = "http://127.0.0.1:8080";
        readonly PaymentKioskFixture _k;
        public KioskPaymentTests(PaymentKioskFixture k) { _k = k; }

        // ---- HTTP and JSON helpers ----
        static string Send(string url, string body, IDictionary<string, string> headers = null)
        {
            var rq = (HttpWebRequest)WebRequest.Create(url);
            // A null body makes a GET; any other body is sent as a UTF-8 POST.
            rq.Method = body == null ? "GET" : "POST"; rq.Timeout = 60000; rq.Proxy = null;
            if (headers != null) foreach (var kv in headers) rq.Headers[kv.Key] = kv.Value;
            if (body != null) { var b = Encoding.UTF8.GetBytes(body); using (var s = rq.GetRequestStream()) s.Write(b, 0, b.Length); }
            HttpWebResponse rs;
            try { rs = (HttpWebResponse)rq.GetResponse(); }
            catch (WebException e) when (e.Response != null) { rs = (HttpWebResponse)e.Response; }
            using (rs) using (var sr = new StreamReader(rs.GetResponseStream(), Encoding.UTF8)) return sr.ReadToEnd();
        }
        static string J(object o) { return Encoding.UTF8.GetString(WebServer.Json(o)); }
        static Dictionary<string, object> Post(string path, object body, IDictionary<string, string> headers = null)
        {
            // A string body is sent as it stands, which keeps the exact bytes a webhook signature
            // covers; anything else is serialized to JSON first.
            return WebServer.Parse(Send(Base + path, body as string ?? J(body), headers));
        }
        /// <summary>
        /// Builds a dictionary from alternating keys and values: D("a", 1, "b", 2) gives a=1 and
        /// b=2.
        /// </summary>
        static Dictionary<string, object> D(params object[] kv) { var d = new Dictionary<string, object>(); for (int i = 0; i < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1]; return d; }
        static List<Dictionary<string, object>> L(Dictionary<string, object> o, string key) { return ((IEnumerable)o[key]).Cast<Dictionary<string, object>>().ToList(); }
        static string S(Dictionary<string, object> d, string key) { return WebServer.Str(d, key); }
        static bool Ok(Dictionary<string, object> d) { return WebServer.Bool(d, "ok"); }
        static string Hmac(string key, string text)
        {
            using (var h = new HMACSHA256(Encoding.UTF8.GetBytes(key)))
                return string.Concat(h.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(x => x.ToString("x2")));
        }
        /// <summary>
        /// Keeps only letters and digits, so 20261007-213500 and 20261007213500 compare equal; null
        /// becomes empty.
        /// </summary>
        static string Norm(string s) { return new string((s ?? "").Where(char.IsLetterOrDigit).ToArray()); }

        /// <summary>
        /// Admin token, fetched on the first Admin call and then reused; xUnit makes a new test
        /// class instance per test, so each test logs in once.
        /// </summary>
        string _admin;
        Dictionary<string, object> Admin(string route, object body)
        {
            if (_admin == null) _admin = S(Post("/api/login", D("password", "123456")), "token");
            return Post("/api/" + route, body, new Dictionary<string, string> { { "X-Token", _admin } });
        }
        /// <summary>A paid ¥38.00 order (one 宫保鸡丁) made at the cashier API, with PAY as its payment text.</summary>
        static string CashierOrder(string pay)
        {
            // Logs in as cashier and opens a shift with no opening cash before the order is
            // created.
            var h = new Dictionary<string, string> { { "X-Token", S(Post("/api/cashier/login", D("username", "admin", "password", "123456")), "token") } };
            Post("/api/cashier/shift/open", D("openingCash", "0"), h);
            // Printing is off so no printer is needed; pay is the order's payment text, and the
            // refund tests show it picks the channel a refund goes back through.
            var r = Post("/api/cashier/order/create", D("pay", pay, "printCustomer", false, "printKitchen", false,
                "items", new[] { D("name", "宫保鸡丁", "qty", 1) }), h);
            Assert.True(Ok(r), S(r, "msg"));
            // One 宫保鸡丁 must cost 38.00, the amount the stub is later told was paid.
            Assert.Equal("38.00", S(r, "total"));
            return S(r, "orderNo");
        }

        // ---- the stand-in ----
        Dictionary<string, object> StubOrder(string channel, string orderNo)
        {
            // Reads every order the stub holds and picks the first of this channel whose number
            // matches after Norm; null when none does.
            return L(WebServer.Parse(Send(_k.Stub + "/_control/orders", null)), "orders")
                .FirstOrDefault(o => S(o, "channel") == channel && Norm(S(o, "orderNo")) == Norm(orderNo));
        }
        Dictionary<string, object> MarkPaid(string channel, string orderNo, string amount = null)
        {
            // amount goes out as null when omitted; RefundsThroughTheChannel passes it in the
            // channel's own unit.
            var r = WebServer.Parse(Send(_k.Stub + "/_control/pay", J(D("channel", channel, "orderNo", orderNo, "amount", amount))));
            Assert.True(Ok(r), S(r, "msg"));
            // Returns the first order the stub reports back, which also carries extras such as the
            // UnionPay notify.
            return L(r, "orders")[0];
        }

        // ---- WeChat, Alipay, UnionPay: the pay dialog (--paydemo, ¥116.00, order 20261007-213500) ----

        void PaysInTheDialogOnlyAfterTheMark(string channel)
        {
            // A kiosk copy with only this channel on, separate from the fixture's kiosk.
            string dir = _k.Configure(channel);
            using (var p = TestUtil.Start(dir, "self-ordering.exe", "--paydemo"))
            {
                try
                {
                    // The dialog created the order at the channel and has asked for its state.
                    Dictionary<string, object> o = null;
                    // Polls every 100 ms for up to 300 rounds, about 30 s, until the stub has seen
                    // at least two state queries, which shows the dialog keeps asking while the
                    // order is unpaid.
                    for (int i = 0; i < 300 && (o == null || WebServer.Int(o, "queries", 0) < 2); i++)
                    {
                        System.Threading.Thread.Sleep(100);
                        o = StubOrder(channel, "20261007-213500");
                    }
                    Assert.True(o != null && WebServer.Int(o, "queries", 0) >= 2, TestUtil.OutputOf(p));
                    // Alipay carries the amount in yuan with two decimals, WeChat and UnionPay in
                    // the smallest unit: ¥116.00 is 116.00 or 11600.
                    Assert.Equal(channel == "ali" ? "116.00" : "11600", S(o, "amount"));
                    Assert.False(p.HasExited, "the pay dialog closed before the order was paid");
                    MarkPaid(channel, "20261007-213500");
                    // The dialog must close within 15 s of the mark, so its exit is the proof it
                    // saw the payment.
                    Assert.True(p.WaitForExit(15000), "the pay dialog did not close after the order was paid");
                }
                finally { try { p.Kill(); } catch { } }
            }
        }

        [Fact] public void WeChatPaysInTheDialogOnlyAfterTheMark() { PaysInTheDialogOnlyAfterTheMark("wx"); }
        [Fact] public void AlipayPaysInTheDialogOnlyAfterTheMark() { PaysInTheDialogOnlyAfterTheMark("ali"); }
        [Fact] public void UnionPayPaysInTheDialogOnlyAfterTheMark() { PaysInTheDialogOnlyAfterTheMark("up"); }

        // ---- WeChat, Alipay, UnionPay: refunds of an order the channel holds as paid ----

        void RefundsThroughTheChannel(string channel, string pay, string paidAmount)
        {
            string no = CashierOrder(pay);
            // The paid amount is given in the channel's unit: 3800 for WeChat and UnionPay, 38.00
            // for Alipay.
            MarkPaid(channel, no, paidAmount);
            // A refund of 10 on the 38.00 order is partial, hence partial_refunded below.
            var r = Admin("refund/process", D("orderNo", no, "amount", "10", "reason", "测试"));
            Assert.True(Ok(r), S(r, "msg"));
            Assert.Equal(channel, S(r, "provider"));
            Assert.Equal("SUCCESS", S(r, "status"));
            Assert.Equal("partial_refunded", S(r, "paymentStatus"));
            // Only the integer part is compared, 10 for Alipay and 1000 for the others, whatever
            // decimals the stub keeps.
            Assert.Equal(channel == "ali" ? "10" : "1000", S(StubOrder(channel, no), "refunded").Split('.')[0]);
            var rec = L(Admin("refund/records", D()), "records").First(x => S(x, "orderNo") == no);
            Assert.Equal("SUCCESS", S(rec, "status"));
            // The record must carry the same channel refund id the refund call returned.
            Assert.Equal(S(r, "providerRefundId"), S(rec, "providerRefundId"));
        }

        [Fact]
        public void WeChatRefundGoesThroughWeChatAndIsRecorded()
        {
            // An order WeChat does not hold is refused by the channel: recorded as failed, still refundable.
            string unknown = CashierOrder("微信支付");
            var f = Admin("refund/process", D("orderNo", unknown, "amount", "10"));
            Assert.False(Ok(f));
            Assert.Contains("RESOURCE_NOT_EXISTS", S(f, "msg"));
            Assert.Equal("FAILED", S(L(Admin("refund/records", D()), "records").First(x => S(x, "orderNo") == unknown), "status"));
            Assert.True(WebServer.Bool(L(Admin("refund/orders", D()), "orders").First(x => S(x, "orderNo") == unknown), "canRefund"));

            RefundsThroughTheChannel("wx", "微信支付", "3800");
        }

        [Fact] public void AlipayRefundGoesThroughAlipayAndIsRecorded() { RefundsThroughTheChannel("ali", "支付宝", "38.00"); }
        [Fact] public void UnionPayRefundGoesThroughUnionPayAndIsRecorded() { RefundsThroughTheChannel("up", "云闪付", "3800"); }

        // ---- aggregate, 通商云, Stripe, Paddle: checkout, query, refund over the admin routes ----

        void PaysOnlyAfterTheMarkThenRefunds(string provider, string refundAmount, string refundStatus)
        {
            // The provider's connection test must pass before any order is made.
            Assert.True(Ok(Admin("pay/test", D("provider", provider))));
            string no = CashierOrder(provider);
            // Passing orderNo ties the checkout to the cashier order just made.
            var c = Admin("pay/checkout", D("provider", provider, "orderNo", no, "amount", "38.00", "flow", "order"));
            Assert.True(Ok(c), S(c, "msg"));
            // The QR text is a stub link under the provider's path, and the image a PNG data URI.
            Assert.StartsWith(_k.Stub + "/" + provider + "/", S(c, "qrText"));
            Assert.StartsWith("data:image/png;base64,", S(c, "qrImage"));
            var q = Admin("pay/query", D("provider", provider, "orderNo", no));
            Assert.True(Ok(q), S(q, "msg"));
            Assert.False(WebServer.Bool(q, "paid"));
            // Exactly one query reached the stub, so the kiosk asked the provider for the unpaid
            // answer.
            Assert.Equal(1, WebServer.Int(StubOrder(provider, no), "queries", 0));
            MarkPaid(provider, no);
            Assert.True(WebServer.Bool(Admin("pay/query", D("provider", provider, "orderNo", no)), "paid"));

            var r = Admin("refund/process", D("orderNo", no, "amount", refundAmount));
            Assert.True(Ok(r), S(r, "msg"));
            Assert.Equal(provider, S(r, "provider"));
            Assert.Equal(refundStatus, S(r, "status"));
            // The refund reached the provider's stub exactly once.
            Assert.Single((IEnumerable)StubOrder(provider, no)["refunds"]);
            Assert.Equal(refundStatus, S(L(Admin("refund/records", D()), "records").First(x => S(x, "orderNo") == no), "status"));
        }

        [Fact] public void AggregatePaysOnlyAfterTheMarkAndRefundsThroughIt() { PaysOnlyAfterTheMarkThenRefunds("aggregate", "10", "SUCCESS"); }
        [Fact] public void TongshangPaysOnlyAfterTheMarkAndRefundsThroughIt() { PaysOnlyAfterTheMarkThenRefunds("tongshang", "10", "SUCCESS"); }
        [Fact] public void StripePaysOnlyAfterTheMarkAndRefundsThroughIt() { PaysOnlyAfterTheMarkThenRefunds("stripe", "10", "SUCCESS"); }
        // Paddle refunds the whole order and only accepts it (adjustment pending approval).
        [Fact] public void PaddlePaysOnlyAfterTheMarkAndRefundsThroughIt() { PaysOnlyAfterTheMarkThenRefunds("paddle", "38.00", "PROCESSING"); }

        // ---- webhooks (demo and Stripe are in KioskWebTests) ----

        [Fact]
        public void WebhooksOfPaddleAggregateTongshangAndUnionPayVerifyTheirSender()
        {
            // order creates a checkout without an orderNo and returns the number the kiosk
            // assigned; status reads that order's status from pay/orders.
            Func<string, string> order = p => S(Admin("pay/checkout", D("provider", p, "amount", "38.00", "flow", "order")), "orderNo");
            Func<string, string> status = no => S(L(Admin("pay/orders", D()), "orders").Single(o => S(o, "orderNo") == no), "status");
            // A fixed value that goes both into the Paddle-Signature header and into the signed
            // text.
            const string ts = "1700000000";

            string a = order("paddle");
            string body = J(D("event_type", "transaction.completed", "data", D("id", "txn_x", "custom_data", D("order_no", a))));
            // h1 is the HMAC of ts:body, here under a wrong key, so the kiosk must refuse and
            // leave the order 待支付.
            var bad = new Dictionary<string, string> { { "Paddle-Signature", "ts=" + ts + ";h1=" + Hmac("other", ts + ":" + body) } };
            Assert.Equal("Webhook 签名校验失败", S(Post("/api/pay/webhook/paddle", body, bad), "msg"));
            Assert.Equal("待支付", status(a));
            // The same text signed with the configured webhook secret is accepted and the order
            // becomes 已支付.
            var good = new Dictionary<string, string> { { "Paddle-Signature", "ts=" + ts + ";h1=" + Hmac("pdl_whsec_kiosk", ts + ":" + body) } };
            Assert.True(Ok(Post("/api/pay/webhook/paddle", body, good)));
            Assert.Equal("已支付", status(a));

            // Aggregate and 通商云 sign order_no|trade_no|amount|status, each with its own secret.
            foreach (var p in new[] { new[] { "aggregate", "agg-secret" }, new[] { "tongshang", "ts-secret" } })
            {
                string no = order(p[0]);
                body = J(D("order_no", no, "trade_no", "T1", "amount", "38.00", "status", "SUCCESS"));
                // The wrong key is the other provider's secret, which shows each webhook checks
                // only its own.
                string other = p[0] == "aggregate" ? "ts-secret" : "agg-secret";
                Assert.False(Ok(Post("/api/pay/webhook/" + p[0], body, new Dictionary<string, string> { { "X-Signature", Hmac(other, no + "|T1|38.00|SUCCESS") } })));
                Assert.Equal("待支付", status(no));
                Assert.True(Ok(Post("/api/pay/webhook/" + p[0], body, new Dictionary<string, string> { { "X-Signature", Hmac(p[1], no + "|T1|38.00|SUCCESS") } })));
                Assert.Equal("已支付", status(no));
            }

            // UnionPay posts a notification signed with its key to the backUrl the kiosk gave.
            var c = Admin("pay/cn/checkout", D("provider", "up", "amount", "38.00"));
            Assert.True(Ok(c), S(c, "msg"));
            var n = (Dictionary<string, object>)MarkPaid("up", S(c, "orderNo"))["notify"];
            Assert.Equal("http://127.0.0.1:8080/api/pay/webhook/up", S(n, "url"));
            Assert.Equal("云闪付通知验签通过", S(WebServer.Parse(S(n, "answer")), "msg"));
            // Changing txnAmt from 3800 to 1 in the signed body must break verification.
            Assert.Equal("云闪付通知验签失败", S(Post("/api/pay/webhook/up", S(n, "body").Replace("txnAmt=3800", "txnAmt=1")), "msg"));
        }
    }
}
