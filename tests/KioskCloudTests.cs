/*
 * Runs the kiosk's cloud ordering end to end against a Python cloud stub. Each test starts the
 * stub on a free port with one device id and secret, copies the kiosk build into a fresh folder,
 * and drives it either through command-line runs (--cloudset, --cloudpublish) or through a started
 * window whose agent polls the stub. Results are checked in three places: the stub's HTTP view of
 * the menu and orders, the kiosk's SQLite database under data, and the ticket files under out.
 * xUnit builds a new instance per test, so the stub, the folder and any window belong to one test
 * and are removed in Dispose. Settings are stored encrypted, so the helpers read and write them
 * through ConfigCrypto.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using BtPrintDemo;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Cloud (WeChat) ordering of the kiosk (K9 --cloudset, K10 --cloudpublish, K45 the cloud order
    /// agent, admin tab 微信点餐) against the cloud server stand-in, stubs/cloud_server.py.
    /// </summary>
    public class KioskCloudTests : IDisposable
    {
        /// <summary>
        /// The stub is started knowing Dev only with this Secret, which is what lets SetUp("wrong")
        /// be refused.
        /// </summary>
        const string Dev = "SH001", Secret = "s3cret";
        readonly Process _cloud;
        readonly string _base, _dir;
        /// <summary>
        /// Set only by StartWindow and null in tests that only run commands, which is why Dispose
        /// checks it.
        /// </summary>
        Process _kiosk;

        public KioskCloudTests()
        {
            // A port found free right now, so this test's stub does not clash with one already
            // listening.
            int port = TestUtil.FreePort();
            // The stub's arguments are the port and a DEVICE=SECRET pair.
            _cloud = TestUtil.StartStub("cloud_server.py", port + " " + Dev + "=" + Secret);
            // Blocks until the stub accepts connections, so the first request of a test does not
            // race its start.
            TestUtil.WaitPort(port);
            _base = "http://127.0.0.1:" + port;
            // Each test works on its own copy of the kiosk build, so databases, logs and out files
            // never carry over between tests.
            _dir = TestUtil.CopyOutput("001_BtPrintDemo");
        }

        public void Dispose()
        {
            // Each cleanup step is guarded on its own so one failure does not skip the rest; the
            // window is awaited so it has ended before its folder is deleted.
            try { if (_kiosk != null) { _kiosk.Kill(); _kiosk.WaitForExit(); } } catch { }
            try { _cloud.Kill(); } catch { }
            try { Directory.Delete(_dir, true); } catch { }
        }

        [Fact]
        public void CloudSet_StoresTheSettingsEnabled()
        {
            Assert.Equal(0, Kiosk("--cloudset " + _base + "/ " + Dev + " " + Secret + " A01,A02"));
            Assert.Equal(_base, Setting("CLOUD_BASE_URL"));
            Assert.Equal(Dev, Setting("CLOUD_DEVICE_ID"));
            Assert.Equal(Secret, Setting("CLOUD_DEVICE_SECRET"));
            Assert.Equal("1", Setting("CLOUD_ENABLED"));
            Assert.Equal("A01,A02", Setting("CLOUD_TABLES"));
        }

        [Fact]
        public void CloudPublish_PublishesTheKioskMenu()
        {
            SetUp(Secret);
            // The publish run inside SetUp has already exited, so its result log is complete here.
            string log = File.ReadAllText(Path.Combine(_dir, "data", "cloud-publish.log"));
            // COUNT(*) comes back from SQLite as a long, hence the cast.
            long dishes = (long)Query("SELECT COUNT(*) FROM dishes")[0][0];
            // The log may begin with a byte order mark, so it is trimmed first; with 12 dishes the
            // first line must be OK dishes=12 followed by CRLF.
            Assert.StartsWith("OK dishes=" + dishes + "\r\n", log.TrimStart('\uFEFF'));
            // The device's page at /q/{device} holds the published menu: its dish count must equal
            // the local table's and its tables must be the list given to --cloudset.
            var menu = (Dictionary<string, object>)Call("GET", "/q/" + Dev)["menu"];
            Assert.Equal(dishes, (long)((ArrayList)menu["dishes"]).Count);
            Assert.Equal(new ArrayList { "A01", "A02" }, (ArrayList)menu["tables"]);
        }

        [Fact]
        public void Agent_PrintsRecordsAndAcknowledgesACloudOrderOnce()
        {
            SetUp(Secret);
            // The order waits at the stub before the window starts, so the agent finds it already
            // there.
            string id = PlaceOrder();
            StartWindow();
            var order = WaitAcknowledged(id);
            Assert.Equal("printed", order["printStatus"]);
            string pickup = (string)order["pickupNo"];
            Assert.NotEqual("", pickup);
            // Both tickets are read as ASCII and must name the cloud order id and the pickup
            // number the kiosk assigned.
            foreach (string f in new[] { "cloud-kitchen.bin", "cloud-receipt.bin" })
            {
                string ticket = Encoding.ASCII.GetString(File.ReadAllBytes(Path.Combine(_dir, "out", f)));
                Assert.Contains(id, ticket);
                Assert.Contains(pickup, ticket);
            }
            var row = Query("SELECT pickup_no, table_no, total, qty, status, source, payment_status FROM orders WHERE order_no = @p", id);
            // qty 5 is the 2 + 3 items PlaceOrder sends, the table comes from its tableNo, and the
            // total is stored as text with two decimals.
            Assert.Equal(new object[] { pickup, "A02", "100.00", 5L, "制作中", "wechat", "paid" }, row[0]);
            // One more 5 s poll: the order is neither acknowledged nor recorded again.
            Thread.Sleep(6000);
            Assert.Equal(1, (int)Order(id)["acks"]);
            Assert.Single(Query("SELECT id FROM orders WHERE order_no = @p", id));
        }

        [Fact]
        public void QrDownload_GivesTheCustomerLinkAsQrCode()
        {
            Assert.Equal(0, Kiosk("--cloudset " + _base + " " + Dev + " " + Secret + " A01,A02"));
            // The admin button's download runs in a domain based in the kiosk's folder, so that it
            // reads the settings --cloudset stored there.
            AppDomain domain = AppDomain.CreateDomain("kiosk", null, new AppDomainSetup { ApplicationBase = _dir });
            byte[] png;
            try
            {
                // QrFetch is created inside the new domain from the test assembly, so Fetch runs
                // there through a proxy and the PNG bytes come back as its result.
                var fetch = (QrFetch)domain.CreateInstanceFromAndUnwrap(typeof(QrFetch).Assembly.Location, typeof(QrFetch).FullName);
                png = fetch.Fetch();
            }
            finally { AppDomain.Unload(domain); }
            using (var bmp = new Bitmap(new MemoryStream(png)))
            {
                // A null result means ZXing found no QR code in the image.
                var result = new ZXing.BarcodeReader().Decode(bmp);
                Assert.NotNull(result);
                // The QR text is the customer link: base URL, then /q/, then the device id.
                Assert.Equal(_base + "/q/" + Dev, result.Text);
            }
        }

        /// <summary>
        /// Derives from MarshalByRefObject so the instance lives in the kiosk-based domain and
        /// Fetch runs with that domain's base directory.
        /// </summary>
        public sealed class QrFetch : MarshalByRefObject
        {
            public byte[] Fetch() { return CloudOrderService.FetchQrImage(); }
        }

        [Fact]
        public void Agent_SkipsOrdersPrintedInAnEarlierRun()
        {
            SetUp(Secret);
            string earlier = PlaceOrder(), fresh = PlaceOrder();
            // An earlier run printed this order but its acknowledgement never arrived.
            File.WriteAllText(Path.Combine(_dir, "data", "cloud-printed.txt"), earlier + "\n");
            StartWindow();
            // Waiting for the fresh order proves the agent has polled, so the untouched state of
            // the earlier order below is a real skip and not a not-yet.
            WaitAcknowledged(fresh);
            var skipped = Order(earlier);
            Assert.Equal("pending", skipped["printStatus"]);
            Assert.Equal(0, (int)skipped["acks"]);
            Assert.Empty(Query("SELECT id FROM orders WHERE order_no = @p", earlier));
        }

        [Fact]
        public void CloudPublish_WithAWrongSecretIsRefused()
        {
            SetUp("wrong");
            // A failed publish writes no log, and the stub answers the device's page with 409,
            // which Call exposes as _status.
            Assert.False(File.Exists(Path.Combine(_dir, "data", "cloud-publish.log")));
            Assert.Equal(409, Call("GET", "/q/" + Dev)["_status"]);
        }

        [Fact]
        public void Agent_AcknowledgesAFailedPrintAsFailed()
        {
            SetUp(Secret);
            // The kitchen printer is a network printer nobody listens at.
            PutSetting("KITCHEN_MODE", "3");
            // A port just found free has no listener, so the kitchen print cannot connect.
            PutSetting("KITCHEN_TARGET", "127.0.0.1:" + TestUtil.FreePort());
            string id = PlaceOrder();
            StartWindow();
            var order = WaitAcknowledged(id);
            Assert.Equal("failed", order["printStatus"]);
            Assert.Contains("打印异常", (string)order["printMessage"]);
            // Recorded, but not 制作中: the kitchen never got the ticket.
            Assert.Equal(new object[] { "等候中", "wechat" }, Query("SELECT status, source FROM orders WHERE order_no = @p", id)[0]);
        }

        // ---- helpers ----

        int Kiosk(string args) { return TestUtil.Run(_dir, "self-ordering.exe", args, 60000); }

        /// <summary>--cloudset with the given secret, then --cloudpublish.</summary>
        void SetUp(string secret)
        {
            Assert.Equal(0, Kiosk("--cloudset " + _base + " " + Dev + " " + secret + " A01,A02"));
            // Its exit code is not checked, so SetUp("wrong") can go on to assert the refusal.
            Kiosk("--cloudpublish");
        }

        /// <summary>
        /// Kept in _kiosk so Dispose kills it and WaitAcknowledged can fail fast when it exits.
        /// </summary>
        void StartWindow() { _kiosk = TestUtil.Start(_dir, "self-ordering.exe", "--scale=0.5"); }

        string PlaceOrder()
        {
            // Posts a dine-in order for table A02 with 2 宫保鸡丁 and 3 酸梅汤 to the device's order
            // route, as a customer would.
            var r = Call("POST", "/q/" + Dev + "/order", "{\"orderType\":\"dine_in\",\"tableNo\":\"A02\",\"items\":["
                + "{\"name\":\"宫保鸡丁\",\"qty\":2,\"taste\":\"微辣\"},{\"name\":\"酸梅汤\",\"qty\":3}]}");
            // On failure the whole response is shown, serialized back to JSON.
            Assert.True(r.ContainsKey("order"), Encoding.UTF8.GetString(WebServer.Json(r)));
            return (string)((Dictionary<string, object>)r["order"])["id"];
        }

        Dictionary<string, object> Order(string id) { return (Dictionary<string, object>)Call("GET", "/q/" + Dev + "/order/" + id)["order"]; }

        /// <summary>
        /// Polls every 100 ms for up to 600 rounds, about 60 s, and returns the order once
        /// printStatus leaves pending; it fails early with the window's output if the kiosk has
        /// exited.
        /// </summary>
        Dictionary<string, object> WaitAcknowledged(string id)
        {
            for (int i = 0; i < 600; i++)
            {
                var o = Order(id);
                if ((string)o["printStatus"] != "pending") return o;
                Assert.False(_kiosk.HasExited, TestUtil.OutputOf(_kiosk));
                Thread.Sleep(100);
            }
            throw new TimeoutException("order " + id + " not acknowledged\n" + TestUtil.OutputOf(_kiosk));
        }

        Dictionary<string, object> Call(string method, string path, string json = null)
        {
            var req = (HttpWebRequest)WebRequest.Create(_base + path);
            req.Method = method;
            // No proxy, so requests go straight to the loopback stub.
            req.Proxy = null;
            if (json != null)
            {
                byte[] body = Encoding.UTF8.GetBytes(json);
                req.ContentType = "application/json";
                using (var s = req.GetRequestStream()) s.Write(body, 0, body.Length);
            }
            HttpWebResponse resp;
            try { resp = (HttpWebResponse)req.GetResponse(); }
            catch (WebException e) when (e.Response != null) { resp = (HttpWebResponse)e.Response; }
            using (resp)
            using (var r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            {
                var d = WebServer.Parse(r.ReadToEnd());
                // The HTTP status is added under _status, e.g. 409 in the wrong-secret test.
                d["_status"] = (int)resp.StatusCode;
                return d;
            }
        }

        SQLiteConnection Db()
        {
            // Opens the database inside this test's copied kiosk folder; callers dispose the
            // connection.
            var con = new SQLiteConnection("Data Source=" + Path.Combine(_dir, "data", "orderkiosk.db") + ";Version=3;");
            con.Open();
            return con;
        }

        List<object[]> Query(string sql, string p = null)
        {
            var rows = new List<object[]>();
            using (var con = Db())
            using (var cmd = new SQLiteCommand(sql, con))
            {
                cmd.Parameters.AddWithValue("@p", p);
                using (var rd = cmd.ExecuteReader())
                    while (rd.Read())
                    {
                        var row = new object[rd.FieldCount];
                        rd.GetValues(row);
                        rows.Add(row);
                    }
            }
            return rows;
        }

        string Setting(string key)
        {
            using (var con = Db())
            using (var cmd = new SQLiteCommand("SELECT value FROM settings WHERE key = @k", con))
            {
                cmd.Parameters.AddWithValue("@k", key);
                // Settings are stored as encrypted blobs, which ConfigCrypto.Decrypt turns back
                // into text.
                return ConfigCrypto.Decrypt((byte[])cmd.ExecuteScalar());
            }
        }

        void PutSetting(string key, string value)
        {
            // Writes the value encrypted in the form Setting reads, replacing any row that
            // conflicts on its key; updated_at is left empty.
            using (var con = Db())
            using (var cmd = new SQLiteCommand("INSERT OR REPLACE INTO settings(key, value, updated_at) VALUES(@k, @v, '')", con))
            {
                cmd.Parameters.AddWithValue("@k", key);
                cmd.Parameters.AddWithValue("@v", ConfigCrypto.Encrypt(value));
                cmd.ExecuteNonQuery();
            }
        }
    }
}
