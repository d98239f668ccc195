/*
 * Runs a small hand-written HTTP/1.1 server on a TcpListener that serves the kiosk's web pages,
 * media files and JSON API, and passes most API work to methods on the MainForm. Start launches a
 * background accept loop. Each accepted connection is handled on a thread-pool thread that reads
 * one request, routes it, writes one response and closes the socket. Admin API calls need a token
 * issued by /api/login and kept in an in-memory dictionary guarded by _lock; cashier routes
 * authenticate through CashierService instead. Calls that touch the form mostly go through Ui,
 * which marshals them onto the form's UI thread. Public static helpers parse and build JSON with
 * JavaScriptSerializer.
 */
using System;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Linq;

namespace BtPrintDemo
{
    public sealed class WebServer
    {
        /// <summary>
        /// A fresh serializer is built for each call, with MaxJsonLength raised to MaxBody so large
        /// request bodies don't hit the serializer's default length limit.
        /// </summary>
        static JavaScriptSerializer NewJs() { return new JavaScriptSerializer { MaxJsonLength = MaxBody }; }
        /// <summary>
        /// Also caps the Content-Length accepted by ReadRequest; 1024 * 1024 * 64 = 67,108,864
        /// bytes.
        /// </summary>
        const int MaxBody = 1024 * 1024 * 64; // 导入菜单可能很大（80品项+大图base64），放宽到64MB
        readonly MainForm _form;
        TcpListener _listener;
        Thread _thread;
        /// <summary>
        /// Volatile so the accept-loop thread sees the write made by Stop on another thread without
        /// taking a lock.
        /// </summary>
        volatile bool _running;
        int _port;
        /// <summary>
        /// Maps each admin login token to its expiry time. Handlers run concurrently on pool
        /// threads, so every read and write happens under _lock.
        /// </summary>
        readonly Dictionary<string, DateTime> _tokens = new Dictionary<string, DateTime>();
        readonly object _lock = new object();

        public WebServer(MainForm form) { _form = form; }
        public bool Running { get { return _running; } }
        public int Port { get { return _port; } }

        /// <summary>
        /// Returns null on success or the exception message on failure. Stop runs first so a
        /// restart on a new port releases the previous listener before binding again.
        /// </summary>
        public string Start(int port)
        {
            Stop();
            try
            {
                _port = port;
                _listener = new TcpListener(IPAddress.Any, port);
                // Set before _listener.Start so the option applies to the bind.
                _listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                _listener.Start();
                _running = true;
                // A background thread does not keep the process alive after the form closes.
                _thread = new Thread(Loop) { IsBackground = true };
                _thread.Start();
                return null;
            }
            catch (Exception ex) { _running = false; _listener = null; return ex.Message; }
        }

        /// <summary>
        /// _running is cleared before the listener stops. When AcceptTcpClient then throws in Loop,
        /// the catch sees false and returns instead of retrying. Connections already handed to
        /// Handle are not touched.
        /// </summary>
        public void Stop()
        {
            _running = false;
            try { if (_listener != null) _listener.Stop(); } catch { }
            _listener = null;
        }

        void Loop()
        {
            while (_running)
            {
                TcpClient client;
                // A failure while running is treated as transient. The 200 ms sleep keeps a
                // persistent error from spinning the CPU; once stopped, the loop exits.
                try
                {
                    client = _listener.AcceptTcpClient();
                    // Each client goes to the thread pool so a slow request never blocks accepting
                    // the next one.
                    ThreadPool.QueueUserWorkItem(o => Handle((TcpClient)o), client);
                }
                catch { if (!_running) return; Thread.Sleep(200); }
            }
        }

        /// <summary>
        /// Connects to loopback on the given port, sends a raw GET /api/health and reads until the
        /// server closes. It returns the parsed JSON only when it contains ok = true. It returns
        /// null on connect timeout, refusal, a response without a header terminator, or any
        /// exception. Timeouts have floors: timeoutMs = 50 gives a 100 ms connect wait and a 300 ms
        /// receive timeout.
        /// </summary>
        public static Dictionary<string, object> ProbeHealth(int port, int timeoutMs)
        {
            try
            {
                using (var client = new TcpClient())
                {
                    var connect = client.BeginConnect(IPAddress.Loopback, port, null, null);
                    if (!connect.AsyncWaitHandle.WaitOne(Math.Max(100, timeoutMs))) return null;
                    client.EndConnect(connect);
                    client.ReceiveTimeout = Math.Max(300, timeoutMs);
                    // Writer and reader are both created with leaveOpen true, so only this using
                    // closes the stream.
                    using (var ns = client.GetStream())
                    using (var writer = new StreamWriter(ns, Encoding.ASCII, 1024, true))
                    using (var reader = new StreamReader(ns, Encoding.UTF8, false, 4096, true))
                    {
                        // Connection: close makes the server end the stream after replying, which
                        // lets ReadToEnd return.
                        writer.Write("GET /api/health HTTP/1.1\r\nHost: 127.0.0.1\r\nConnection: close\r\n\r\n");
                        writer.Flush();
                        string response = reader.ReadToEnd();
                        int split = response.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                        if (split < 0) return null;
                        // split + 4 skips the blank line (CRLF CRLF) that separates headers from
                        // the JSON body.
                        var data = Parse(response.Substring(split + 4));
                        return Bool(data, "ok") ? data : null;
                    }
                }
            }
            catch { return null; }
        }

        // 列出所有可用的局域网 IPv4 地址（跳过回环、未启用、虚拟网卡）
        public static List<string> LocalIPs()
        {
            // Duplicate addresses are kept out. An exception during enumeration returns whatever
            // was collected so far, possibly an empty list.
            var r = new List<string>();
            try
            {
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != OperationalStatus.Up) continue;
                    if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    if (nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;
                    var name = (nic.Name + " " + nic.Description).ToLowerInvariant();
                    // Plain substring matching on the lowercased name and description: any adapter
                    // whose text contains one of these fragments anywhere is skipped.
                    if (name.Contains("virtual") || name.Contains("虚拟") || name.Contains("loopback") ||
                        name.Contains("vethernet") || name.Contains("hyper-v") || name.Contains("docker") ||
                        name.Contains("wsl") || name.Contains("vmware") || name.Contains("virtualbox") ||
                        name.Contains("tap") || name.Contains("tun")) continue;
                    foreach (var ua in nic.GetIPProperties().UnicastAddresses)
                    {
                        // Only IPv4 addresses are listed.
                        if (ua.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                        var ip = ua.Address.ToString();
                        if (ip.StartsWith("169.254.")) continue; // 跳过自动分配的 APIPA 地址
                        if (!r.Contains(ip)) r.Add(ip);
                    }
                }
            }
            catch { }
            return r;
        }

        // 主推荐 IP：优先 192.168.x 普通家用/热点局域网，其次 10.x 企业网，再次 172.16-31
        public static string BestIP()
        {
            var ips = LocalIPs();
            foreach (var ip in ips) if (ip.StartsWith("192.168.")) return ip;
            foreach (var ip in ips) if (ip.StartsWith("10.")) return ip;
            foreach (var ip in ips)
            {
                if (!ip.StartsWith("172.")) continue;
                var p = ip.Split('.');
                // The second octet must parse and lie in 16..31, so 172.20.x qualifies and
                // 172.40.x does not.
                int b2; if (p.Length >= 2 && int.TryParse(p[1], out b2) && b2 >= 16 && b2 <= 31) return ip;
            }
            return ips.Count > 0 ? ips[0] : "127.0.0.1";
        }

        /// <summary>
        /// One request per connection. Any exception, including read or write timeouts after 30 s,
        /// is swallowed, and the using blocks then close the socket.
        /// </summary>
        void Handle(TcpClient client)
        {
            try
            {
                using (client)
                using (var ns = client.GetStream())
                {
                    ns.ReadTimeout = 30000; ns.WriteTimeout = 30000;
                    string method, path, body;
                    Dictionary<string, string> headers;
                    // False when the peer closes before the headers end, the header section
                    // exceeds 1 MiB, the request line is malformed, or Content-Length is out of
                    // range. In each case nothing is written back.
                    if (!ReadRequest(ns, out method, out path, out headers, out body)) return;
                    string token = null;
                    // ReadRequest lowercases header names, so an X-Token header of any casing
                    // matches. Without the header, the token comes from the raw ?t= query value.
                    if (headers.ContainsKey("x-token")) token = headers["x-token"]; else token = QueryValue(path, "t");
                    int status = 200;
                    string ctype = "application/json; charset=utf-8";
                    string remoteIp = "";
                    // Best effort: the remote address stays empty if the endpoint cannot be read.
                    try { remoteIp = ((System.Net.IPEndPoint)client.Client.RemoteEndPoint).Address.ToString(); } catch { }
                    byte[] outc = Route(method, path, body, headers, token, remoteIp, ref status, ref ctype);
                    // A null result from Route becomes an empty body with Content-Length 0.
                    if (outc == null) outc = new byte[0];
                    WriteResponse(ns, status, ctype, outc);
                }
            }
            catch { }
        }

        /// <summary>
        /// An ordered chain where the first match wins. Static files and the routes that need no
        /// login (webhooks, queue, health, heartbeat, kitchen) come before the login check. The
        /// cashier prefix is tested before the generic /api/ block, so cashier tokens are checked
        /// by CashierService and never by Check. Anything unmatched ends in the 404 at the bottom.
        /// </summary>
        byte[] Route(string method, string path, string body, Dictionary<string, string> headers,
                     string token, string remoteIp, ref int status, ref string ctype)
        {
            // Matching uses the path without its query string; the token was already pulled from
            // the full path in Handle.
            var p = path;
            int q = p.IndexOf('?');
            if (q >= 0) p = p.Substring(0, q);

            // ---- 静态页面 ----
            if (method == "GET" && (p == "/" || p == "/index.html"))
            {
                ctype = "text/html; charset=utf-8";
                // A file on disk under web/ takes precedence over the copy embedded in the
                // assembly.
                string file = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "web", "index.html");
                if (System.IO.File.Exists(file)) return System.IO.File.ReadAllBytes(file);
                var embedded = EmbeddedIndex();
                if (embedded != null) return embedded;
                status = 500;
                return Utf8("<h3>缺少 web/index.html</h3>");
            }
            if (method == "GET" && (p == "/favicon.ico" || p == "/favicon.png"))
            {
                string iconName = p == "/favicon.ico" ? "favicon.ico" : "favicon.png";
                string iconFile = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "web", iconName);
                if (System.IO.File.Exists(iconFile))
                {
                    ctype = p == "/favicon.ico" ? "image/x-icon" : "image/png";
                    return System.IO.File.ReadAllBytes(iconFile);
                }
                status = 404; return Utf8("not found");
            }
            // 语音包静态文件：/voicepacks/<file>
            if (method == "GET" && p.StartsWith("/voicepacks/", StringComparison.OrdinalIgnoreCase))
            {
                string name = p.Substring("/voicepacks/".Length);
                // The name must be a single path segment, so lookups stay inside web/voicepacks.
                // Unlike /images/, this name is not URL-decoded.
                if (string.IsNullOrEmpty(name) || name.Contains("..") || name.IndexOf('/') >= 0 || name.IndexOf('\\') >= 0)
                { status = 404; return Utf8("not found"); }
                string file = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "web", "voicepacks", name);
                if (System.IO.File.Exists(file))
                {
                    // Anything that is not .wav is labelled audio/mpeg.
                    ctype = name.EndsWith(".wav", StringComparison.OrdinalIgnoreCase) ? "audio/wav" : "audio/mpeg";
                    return System.IO.File.ReadAllBytes(file);
                }
                status = 404; return Utf8("voice pack not found");
            }
            if (method == "GET" && p == "/dingdong.wav")
            {
                ctype = "audio/wav";
                string file = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "web", "dingdong.wav");
                if (System.IO.File.Exists(file)) return System.IO.File.ReadAllBytes(file);
                status = 404; return Utf8("dingdong.wav not found");
            }
            if (method == "GET" && (p == "/display" || p == "/display.html"))
            {
                ctype = "text/html; charset=utf-8";
                string file = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "web", "display.html");
                if (System.IO.File.Exists(file)) return System.IO.File.ReadAllBytes(file);
                status = 404; return Utf8("display.html not found");
            }
            // 厨房屏主页（独立显示端）
            if (method == "GET" && !p.StartsWith("/api/", StringComparison.OrdinalIgnoreCase)
                && p.IndexOf("kitchen", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Any GET outside /api/ whose path contains "kitchen" in any case, such as
                // /Kitchen or /kitchen.html, gets kitchen.html. Routes tested earlier in the chain
                // are unaffected.
                ctype = "text/html; charset=utf-8";
                string file = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "web", "kitchen.html");
                if (System.IO.File.Exists(file)) return System.IO.File.ReadAllBytes(file);
                status = 404; return Utf8("kitchen.html not found");
            }
            if (method == "GET" && p.StartsWith("/images/"))
            {
                // 8 is the length of "/images/". The name is URL-decoded and '+' becomes a space
                // before the checks below, so an encoded %2F is still rejected as a slash.
                string name = p.Substring(8);
                try { name = Uri.UnescapeDataString(name); } catch { }
                name = name.Replace("+", " ");
                if (name.IndexOf('/') >= 0 || name.IndexOf('\\') >= 0 || name.IndexOf("..") >= 0)
                { status = 400; return Utf8("bad name"); }
                string file = System.IO.Path.Combine(Store.ImagesDir, name);
                if (!System.IO.File.Exists(file)) { status = 404; return Utf8("not found"); }
                string ext = System.IO.Path.GetExtension(file).ToLowerInvariant();
                // Unknown or missing extensions are served as image/jpeg.
                ctype = ext == ".png" ? "image/png" : ext == ".gif" ? "image/gif" : ext == ".bmp" ? "image/bmp" : "image/jpeg";
                return System.IO.File.ReadAllBytes(file);
            }

            // Webhooks need no token. These three call the form directly on the pool thread, while
            // the following three go through Ui and run on the UI thread.
            if (method == "POST" && p == "/api/pay/webhook/aggregate")
                return Utf8(_form.WebPaymentWebhook("aggregate", body, headers));
            if (method == "POST" && p == "/api/pay/webhook/tongshang")
                return Utf8(_form.WebPaymentWebhook("tongshang", body, headers));
            if (method == "POST" && p == "/api/pay/webhook/up")
                return Utf8(_form.WebPaymentUpNotify(body));
            if (method == "POST" && p == "/api/pay/webhook/stripe")
                return Utf8(Ui(() => _form.WebPaymentWebhook("stripe", body, headers)));
            if (method == "POST" && p == "/api/pay/webhook/paddle")
                return Utf8(Ui(() => _form.WebPaymentWebhook("paddle", body, headers)));
            if (method == "POST" && p == "/api/pay/webhook/demo")
                return Utf8(Ui(() => _form.WebPaymentWebhook("demo", body, headers)));
            // 顾客/厨房端共用的轻量实时排队状态（无需登录）
            if (method == "GET" && p == "/api/queue")
                return Utf8(_form.WebQueueState());
            // 管理台先探测固定端口；实例标识可区分本软件实例和其他程序。
            if (method == "GET" && p == "/api/health")
            {
                // ProbeHealth only requires ok = true; the other fields are for the caller.
                // instanceId and startedAt are process-wide statics, so they stay the same across
                // Stop/Start.
                var health = new Dictionary<string, object>();
                health["ok"] = true;
                health["name"] = "order-kiosk-server";
                health["ip"] = BestIP();
                health["port"] = _port;
                health["pid"] = Process.GetCurrentProcess().Id;
                health["instanceId"] = CurrentInstanceId;
                health["startedAt"] = CurrentStartTime.ToString("yyyy-MM-dd HH:mm:ss");
                return Json(health);
            }
            if (method == "POST" && p == "/api/client/heartbeat")
                return Utf8(_form.WebClientHeartbeat(body, remoteIp));

            // 厨房屏免登录（只读队列 + 标记完成）
            {
                // Kitchen endpoints need no token. The device id is optional and is null when the
                // x-device-id header is absent.
                string devId = null;
                if (headers.ContainsKey("x-device-id")) devId = headers["x-device-id"];
                if (method == "GET" && p == "/api/kitchen/queue") return Utf8(_form.WebKitchenQueue(devId, remoteIp));
                if (method == "POST" && p == "/api/kitchen/status") return Utf8(_form.WebKitchenStatus(body, devId, remoteIp));
            }

            // ---- 登录 ----
            if (method == "POST" && p == "/api/login")
            {
                // The submitted password is compared by plain string equality with the stored one.
                // On success a random 32-hex-character token ("N" format) is issued, valid 7 days
                // from now. The response also returns the recommended host:port and whether the
                // default password is still in use.
                var req = Parse(body);
                if (Str(req, "password") == Store.LoadPassword())
                {
                    string tk = Guid.NewGuid().ToString("N");
                    // The token table is shared with Check on other threads, hence the lock.
                    lock (_lock) { _tokens[tk] = DateTime.Now.AddDays(7); }
                    var rsp = new Dictionary<string, object>();
                    rsp["ok"] = true; rsp["token"] = tk;
                    rsp["host"] = BestIP() + ":" + _port;
                    rsp["defaultPassword"] = Store.LoadPassword() == Store.DefaultPassword;
                    return Json(rsp);
                }
                else { var rsp = new Dictionary<string, object>(); rsp["ok"] = false; rsp["msg"] = "密码错误"; status = 401; return Json(rsp); }
            }

            // Only cashier login is reachable without a session. Every other cashier route
            // requires a non-null result from CashierService.Authenticate for the same
            // header-or-query token. An unmatched cashier path returns 404 here and never falls
            // into the admin block.
            if (p.StartsWith("/api/cashier/"))
            {
                if (method == "POST" && p == "/api/cashier/login")
                    return Utf8(_form.WebCashierLogin(body));
                var cashier = CashierService.Authenticate(token);
                if (cashier == null)
                {
                    status = 401;
                    var rsp = new Dictionary<string, object>();
                    rsp["ok"] = false; rsp["auth"] = false; rsp["msg"] = "收银端未登录或登录已过期";
                    return Json(rsp);
                }
                if (method == "POST" && p == "/api/cashier/logout") return Utf8(_form.WebCashierLogout(token));
                if (method == "GET" && p == "/api/cashier/state") return Utf8(_form.WebCashierState(cashier));
                if (method == "GET" && p == "/api/cashier/menu") return Utf8(_form.WebCashierMenu(cashier));
                if (method == "POST" && p == "/api/cashier/shift/open") return Utf8(_form.WebCashierShiftOpen(cashier, body));
                if (method == "POST" && p == "/api/cashier/shift/close") return Utf8(_form.WebCashierShiftClose(cashier, body));
                if (method == "POST" && p == "/api/cashier/orders") return Utf8(_form.WebCashierOrders(cashier, body));
                if (method == "POST" && p == "/api/cashier/order/create") return Utf8(Ui(() => _form.WebCashierCreateOrder(cashier, body)));
                if (method == "POST" && p == "/api/cashier/order/settle") return Utf8(Ui(() => _form.WebCashierSettleOrder(cashier, body)));
                if (method == "POST" && p == "/api/cashier/refund") return Utf8(_form.WebCashierRefund(cashier, body));
                if (method == "POST" && p == "/api/cashier/report") return Utf8(_form.WebCashierReport(cashier, body));
                if (method == "GET" && p == "/api/cashier/printers") return Utf8(Ui(() => _form.WebCashierPrinterState()));
                if (method == "POST" && p == "/api/cashier/printer/save") return Utf8(Ui(() => _form.WebCashierPrinterSave(body)));
                if (method == "POST" && p == "/api/cashier/printer/test") return Utf8(Ui(() => _form.WebCashierPrinterTest(body)));
                if (method == "POST" && p == "/api/cashier/printer/scan") return Utf8(_form.WebCashierPrinterScan());
                status = 404;
                return Utf8("cashier api not found");
            }

            // ---- 需要登录的接口 ----
            if (p.StartsWith("/api/"))
            {
                // Most admin routes ignore the HTTP method, so either GET or POST reaches them;
                // only /api/pay/query insists on POST. A missing or expired token gets 401 with
                // the current language so the page can show the message.
                if (!Check(token)) { var rsp = new Dictionary<string, object>(); rsp["ok"] = false; rsp["auth"] = false; rsp["msg"] = "未登录或登录已过期"; rsp["lang"] = Lang.Current; status = 401; return Json(rsp); }
                if (p == "/api/state") { return Utf8(Ui(() => _form.WebState())); }
                if (p == "/api/stats") { return Utf8(Ui(() => _form.WebStats())); }
                if (p == "/api/refund/orders") { return Utf8(RefundService.Orders(body)); }
                if (p == "/api/refund/records") { return Utf8(RefundService.Records(body)); }
                if (p == "/api/refund/process") { return Utf8(RefundService.Process(body)); }
                if (p == "/api/lang") { return Utf8(Ui(() => _form.WebSetLanguage(body))); }
                if (p == "/api/save") { return Utf8(Ui(() => _form.WebSave(body))); }
                if (p == "/api/upload") { return Utf8(Ui(() => _form.WebUpload(body))); }
                if (p == "/api/testprint") { return Utf8(Ui(() => _form.WebTestPrint(body))); }
                if (p == "/api/password") { return Utf8(Ui(() => _form.WebSetPassword(body))); }
                if (p == "/api/scan") { return Utf8(Ui(() => _form.WebScan())); }
                if (p == "/api/lic/plans") { return Utf8(Ui(() => _form.WebLicPlans())); }
                if (p == "/api/lic/order") { return Utf8(Ui(() => _form.WebLicOrder(body))); }
                if (p == "/api/lic/status") { return Utf8(Ui(() => _form.WebLicStatus(body))); }
                // Answered here with 403 without calling the form.
                if (p == "/api/lic/activate") { status = 403; var rsp = new Dictionary<string, object>(); rsp["ok"] = false; rsp["msg"] = "本机激活入口已关闭，请通过厂家授权服务器授权"; return Json(rsp); }
                // —— 国际卡收款 ——
                if (p == "/api/pay/state") return Utf8(Ui(() => _form.WebPaymentState()));
                if (p == "/api/pay/save") return Utf8(Ui(() => _form.WebPaymentSave(body)));
                if (p == "/api/pay/test") return Utf8(Ui(() => _form.WebPaymentTest(body)));
                if (p == "/api/pay/checkout") return Utf8(Ui(() => _form.WebPaymentCheckout(body)));
                if (p == "/api/pay/orders") return Utf8(Ui(() => _form.WebPaymentOrders()));
                if (method == "POST" && p == "/api/pay/query") return Utf8(Ui(() => _form.WebPaymentQuery(body)));
                if (p == "/api/inventory/state") return Utf8(Ui(() => _form.WebInventoryState()));
                if (p == "/api/inventory/save") return Utf8(Ui(() => _form.WebInventorySave(body)));
                if (p == "/api/queue/audio/save") return Utf8(Ui(() => _form.WebQueueAudioSave(body)));
                if (p == "/api/kiosk/sound/test") return Utf8(Ui(() => _form.WebTestKioskSound()));
                if (p == "/api/queue/status") return Utf8(Ui(() => _form.WebQueueStatus(body)));
                if (p == "/api/clients") return Utf8(Ui(() => _form.WebClientsState()));
                // —— 国内聚合收款 ——
                if (p == "/api/pay/cn/state") return Utf8(Ui(() => _form.WebPaymentDomesticState()));
                if (p == "/api/pay/cn/save") return Utf8(Ui(() => _form.WebPaymentDomesticSave(body)));
                if (p == "/api/pay/cn/test") return Utf8(Ui(() => _form.WebPaymentDomesticTest(body)));
                if (p == "/api/pay/cn/checkout") return Utf8(Ui(() => _form.WebPaymentDomesticCheckout(body)));
                // Backup state is read directly on the pool thread, while settings and restore go
                // through Ui.
                if (p == "/api/backup/state") return Utf8(_form.WebBackupState());
                if (p == "/api/backup/settings") return Utf8(Ui(() => _form.WebBackupSettings(body)));
                if (p == "/api/backup/restore") return Utf8(Ui(() => _form.WebBackupRestore(body)));
                // Raw bytes are returned with a zip content type; a null result becomes an empty
                // body in Handle.
                if (p == "/api/backup/download") { ctype = "application/zip"; return _form.WebBackupDownload(); }
            }

            // Also reached by an authenticated /api/ path that matched none of the routes above.
            status = 404;
            return Utf8("not found");
        }

        /// <summary>
        /// Static, so it is shared by every WebServer in the process and fixed for the process
        /// lifetime.
        /// </summary>
        static readonly string CurrentInstanceId = Guid.NewGuid().ToString("N");
        static readonly DateTime CurrentStartTime = DateTime.Now;
        /// <summary>
        /// Reads the manifest resource named "KioskWebIndex". It returns null when the resource is
        /// absent or reading fails, which makes Route answer 500.
        /// </summary>
        static byte[] EmbeddedIndex()
        {
            try
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                using (var s = asm.GetManifestResourceStream("KioskWebIndex"))
                {
                    if (s == null) return null;
                    using (var ms = new MemoryStream())
                    {
                        s.CopyTo(ms);
                        return ms.ToArray();
                    }
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Expiry is enforced lazily: an expired token is removed the first time it is presented
        /// and is rejected from then on.
        /// </summary>
        bool Check(string token)
        {
            if (string.IsNullOrEmpty(token)) return false;
            lock (_lock)
            {
                DateTime exp;
                if (!_tokens.TryGetValue(token, out exp)) return false;
                if (exp < DateTime.Now) { _tokens.Remove(token); return false; }
                return true;
            }
        }

        /// <summary>
        /// Runs f on the form's UI thread via Invoke and blocks the pool thread until it finishes.
        /// An exception from f or from Invoke becomes a JSON ok = false reply with a localized
        /// prefix. The string result is then UTF-8 encoded again by the caller.
        /// </summary>
        string Ui(Func<string> f) { try { return (string)_form.Invoke(f); } catch (Exception ex) { var rsp = new Dictionary<string, object>(); rsp["ok"] = false; rsp["msg"] = Lang.Tr("处理失败: ", "Failed: ") + ex.Message; return Encoding.UTF8.GetString(Json(rsp)); } }

        // ---------------- HTTP 解析/响应 ----------------
        static bool ReadRequest(NetworkStream ns, out string method, out string path, out Dictionary<string, string> headers, out string body)
        {
            // Reads until CRLF CRLF appears, then reads the body up to Content-Length. Later
            // duplicate headers overwrite earlier ones. A missing or unparsable Content-Length
            // counts as 0.
            method = null; path = null; body = ""; headers = new Dictionary<string, string>();
            var ms = new MemoryStream();
            var buf = new byte[8192];
            int headEnd = -1;
            while (headEnd < 0)
            {
                int n = ns.Read(buf, 0, buf.Length);
                if (n <= 0) return false;
                ms.Write(buf, 0, n);
                // The 1 MiB cap counts every byte received so far, including any body bytes that
                // arrived with the headers.
                if (ms.Length > 1024 * 1024) return false;
                // GetBuffer avoids a copy. The length is passed because the internal buffer can be
                // larger than the data written.
                headEnd = IndexOf(ms.GetBuffer(), (int)ms.Length, new byte[] { 13, 10, 13, 10 });
            }
            byte[] all = ms.ToArray();
            // headEnd points at the first CR of the terminator, so the blank line is excluded from
            // head.
            string head = Encoding.UTF8.GetString(all, 0, headEnd);
            var lines = head.Split(new[] { "\r\n" }, StringSplitOptions.None);
            if (lines.Length == 0) return false;
            var reqLine = lines[0].Split(' ');
            // "POST /api/save HTTP/1.1" splits into method POST and path /api/save; the version
            // token is not needed.
            if (reqLine.Length < 2) return false;
            method = reqLine[0].ToUpperInvariant();
            path = reqLine[1];
            for (int i = 1; i < lines.Length; i++)
            {
                int c = lines[i].IndexOf(':');
                if (c <= 0) continue;
                headers[lines[i].Substring(0, c).Trim().ToLowerInvariant()] = lines[i].Substring(c + 1).Trim();
            }
            int contentLength = 0;
            if (headers.ContainsKey("content-length")) int.TryParse(headers["content-length"], out contentLength);
            // A negative length or one above 64 MiB rejects the request.
            if (contentLength < 0 || contentLength > MaxBody) return false;
            int bodyStart = headEnd + 4;
            var bms = new MemoryStream();
            int have = all.Length - bodyStart;
            if (have > 0) bms.Write(all, bodyStart, have);
            while (bms.Length < contentLength)
            {
                // Reads never ask for more than the remaining bytes. Example: Content-Length 20000
                // with 3000 already buffered reads 8192, then 8192, then 616.
                int n = ns.Read(buf, 0, (int)Math.Min(buf.Length, contentLength - bms.Length));
                // If the peer closes early, the body is whatever arrived.
                if (n <= 0) break;
                bms.Write(buf, 0, n);
            }
            body = Encoding.UTF8.GetString(bms.ToArray());
            return true;
        }

        static void WriteResponse(NetworkStream ns, int status, string ctype, byte[] data)
        {
            // Only 200, 401, 404 and 400 get their own reason phrase; any other status, such as
            // 403 or 500, gets "Error".
            string reason = status == 200 ? "OK" : status == 401 ? "Unauthorized" : status == 404 ? "Not Found" : status == 400 ? "Bad Request" : "Error";
            // Content-Length is the byte count of data, and Connection: close matches the
            // one-request-per-connection handling.
            string head = "HTTP/1.1 " + status + " " + reason + "\r\n" +
                          "Content-Type: " + ctype + "\r\n" +
                          "Content-Length: " + data.Length + "\r\n" +
                          "Cache-Control: no-store\r\n" +
                          "Connection: close\r\n\r\n";
            byte[] h = Encoding.ASCII.GetBytes(head);
            ns.Write(h, 0, h.Length);
            if (data.Length > 0) ns.Write(data, 0, data.Length);
            ns.Flush();
        }

        /// <summary>
        /// Naive scan over only the first len bytes; returns the first match index or -1. For "GET
        /// / HTTP/1.1\r\n\r\n" the CRLF CRLF starts at 14.
        /// </summary>
        static int IndexOf(byte[] hay, int len, byte[] needle)
        {
            for (int i = 0; i + needle.Length <= len; i++)
            {
                bool ok = true;
                for (int j = 0; j < needle.Length; j++) if (hay[i + j] != needle[j]) { ok = false; break; }
                if (ok) return i;
            }
            return -1;
        }

        /// <summary>
        /// Returns the first pair whose key matches exactly. Pairs without exactly one '=' are
        /// skipped, and the value is not URL-decoded. Example: "/api/state?t=abc&amp;x=1" with key
        /// "t" gives "abc".
        /// </summary>
        static string QueryValue(string path, string key)
        {
            int q = path.IndexOf('?');
            if (q < 0) return null;
            foreach (var pair in path.Substring(q + 1).Split('&'))
            {
                var kv = pair.Split('=');
                if (kv.Length == 2 && kv[0] == key) return kv[1];
            }
            return null;
        }

        // ---------------- JSON 解析/生成 ----------------
        public static Dictionary<string, object> Parse(string json)
        {
            // Never returns null. Empty input, the JSON literal null, and input that fails to
            // deserialize all yield an empty dictionary, so callers can look up keys without null
            // checks.
            if (string.IsNullOrEmpty(json)) return new Dictionary<string, object>();
            try
            {
                var o = NewJs().Deserialize<Dictionary<string, object>>(json);
                return o ?? new Dictionary<string, object>();
            }
            catch { return new Dictionary<string, object>(); }
        }

        /// <summary>
        /// A missing key or a null value gives "". Otherwise the value is converted with
        /// Convert.ToString.
        /// </summary>
        public static string Str(Dictionary<string, object> d, string key)
        {
            if (d == null) return "";
            object v;
            if (!d.TryGetValue(key, out v) || v == null) return "";
            return Convert.ToString(v);
        }

        /// <summary>
        /// Goes through a string, so both 42 and "42" give 42. A fractional value such as 4.5 fails
        /// int.TryParse and returns def.
        /// </summary>
        public static int Int(Dictionary<string, object> d, string key, int def)
        {
            int r;
            if (d == null) return def;
            object v;
            if (!d.TryGetValue(key, out v) || v == null) return def;
            return int.TryParse(Convert.ToString(v), out r) ? r : def;
        }

        /// <summary>
        /// True for a real bool true, or for a value whose lowercased text is "true" or "1", so the
        /// number 1 also counts. Everything else is false.
        /// </summary>
        public static bool Bool(Dictionary<string, object> d, string key)
        {
            if (d == null) return false;
            object v;
            if (!d.TryGetValue(key, out v) || v == null) return false;
            if (v is bool) return (bool)v;
            string s = Convert.ToString(v).ToLowerInvariant();
            return s == "true" || s == "1";
        }

        /// <summary>
        /// Serializes with the raised length limit and returns UTF-8 bytes ready for WriteResponse.
        /// </summary>
        public static byte[] Json(object o) { return Utf8(NewJs().Serialize(o)); }
        public static byte[] Utf8(string s) { return Encoding.UTF8.GetBytes(s); }
    }
}
