/*
 * Keeps process-wide licensing state in static fields and refreshes it from the local LicenseGuard
 * and a remote report server. Start picks the server address, seeds the initial trial and inspects
 * the local license file. It then reports once and starts a 15-second timer that calls ReportNow.
 * ReportNow re-inspects the guard and does one of three things: notify the UI, queue a recovery
 * report, or queue a normal report. DoReport posts machine, shop and sales data and saves an ok
 * reply through LicenseGuard; a report reply or FetchPlans can refresh the locked plan cache.
 * Changed is raised through Fire so the UI can re-read the public fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace BtPrintDemo
{
    // 授权客户端：向授权服务器上报机器码
    public static class Lic
    {
        // 上报给厂家汇报。
        public const string DefaultServer = "http://203.0.113.10:8090";

        // 汇报状态供界面读取
        public static string Server = "";
        /// <summary>
        /// Start resets this to observe; afterwards only a reply from DoReport can change it, and
        /// only to strict or observe.
        /// </summary>
        public static string Mode = "observe";   // observe=观察期(只上报)  strict=强制
        public static int GraceDays = 60;
        /// <summary>
        /// Computed from FIRST_RUN and GraceDays in Start and ReportNow, then replaced by Days
        /// whenever the token counts as a trial license.
        /// </summary>
        public static int TrialLeft = -1;   // -1 未知
        public static bool LocalActivated = false;
        public static string LocalExpire = "";
        public static int LocalDaysLeft = -1;

        public static string Status = "未配置";
        public static bool Licensed = false;
        public static bool Lifetime = false;
        public static string Expire = "";
        public static int Days = -1;
        public static string Message = "";
        public static string LastReport = "";
        public static string LastError = "";
        public static bool GotReply = false;  // 服务器是否回过话（用于区分「新客户端离线」与「旧客户端」）
        public static string RequestStatus = ""; // pending/rejected/""
        public static string RequestMessage = "";
        public static string RequestUpdatedAt = "";

        // 套餐信息（缓存自服务器「获取授权套餐」）
        private static readonly object PlanGate = new object();
        /// <summary>
        /// Replaced as a whole under PlanGate and never changed in place; readers get copies
        /// through CachedPlans.
        /// </summary>
        private static List<LicensePlanInfo> _cachedPlans = new List<LicensePlanInfo>();
        public static string PlansUpdatedAt = "";
        public static string PlanCatalogSyncedAt = "";   // 本机最近一次同步成功

        /// <summary>
        /// Limits recovery reports to one every 30 seconds; MinValue lets the first recovery run at
        /// once.
        /// </summary>
        private static DateTime _lastRecoveryAttempt = DateTime.MinValue;
        /// <summary>
        /// Signature of the last sales-detail list the server acknowledged with ok; together with
        /// _salesDetailsSentAt it decides whether SalesSnapshot sends details again.
        /// </summary>
        private static string _salesDetailsSignature = "";
        private static DateTime _salesDetailsSentAt = DateTime.MinValue;
        /// <summary>
        /// Signature of details attached to a report still in flight; DoReport copies it to
        /// _salesDetailsSignature only when the reply is ok, then clears it.
        /// </summary>
        private static string _preparedSalesDetailsSignature = "";

        /// <summary>
        /// After Start, Server holds LIC_SERVER or the built-in default with trailing slashes
        /// removed, so it is empty only if that variable is empty or all slashes.
        /// </summary>
        public static Boolean Enabled { get { return !string.IsNullOrEmpty(Server); } }
        /// <summary>
        /// All four conditions must hold; a missing token, an unlicensed token or a guard block
        /// each make this false.
        /// </summary>
        public static bool Ok { get { return LicenseGuard.Valid && LicenseGuard.Token != null && LicenseGuard.Token.Licensed && !LicenseGuard.Blocked; } }

        // 是否是免费/试用/赠送类型的授权
        public static Boolean IsTrialLicense
        {
            get
            {
                LicenseToken t = LicenseGuard.Token;
                if (t == null || t.Lifetime || !t.Licensed) return false;
                string lt = t.LicenseType ?? "";
                // A token counts as a trial when Trial is set or LicenseType contains one of the
                // three words. For example, a timed license typed "赠送30天" counts even with Trial
                // false. Lifetime or unlicensed tokens never count.
                return t.Trial
                    || (lt.IndexOf("免费", StringComparison.Ordinal) >= 0
                        || lt.IndexOf("试用", StringComparison.Ordinal) >= 0
                        || lt.IndexOf("赠送", StringComparison.Ordinal) >= 0);
            }
        }

        public static bool InFreeTrial { get { return Ok && IsTrialLicense; } }

        // 限时授权剩余 7 天以内显示续费提醒
        public static bool ExpirationWarningActive
        {
            // Days is whole days left, so Days 7 or 0 shows the warning and Days 8 does not; -1
            // never does.
            get { return Ok && !IsLifetime && Days >= 0 && Days <= 7; }
        }

        // 已过期（日期已过）。
        public static bool Expired
        {
            get
            {
                LicenseToken t = LicenseGuard.Token;
                if (!LicenseGuard.Valid || t == null) return false;
                if (!LicenseGuard.Blocked) return false;          // 没被授权引擎真正锁定
                // The token's own Status wins; the client Status is used only when the token's is
                // null.
                string st = t.Status ?? Status ?? "";
                if (st.IndexOf("过期", StringComparison.Ordinal) >= 0) return true;
                if (!t.Lifetime && !string.IsNullOrEmpty(t.Expire))
                {
                    DateTime d;
                    // Expire is parsed with the current culture; a string that does not parse
                    // counts as not expired.
                    return DateTime.TryParse(t.Expire, out d) && d.Date < DateTime.Now.Date;
                }
                return false;
            }
        }

        /// <summary>
        /// Reads the client fields set by ApplyGuardToken or SubmitRequest, not the token itself.
        /// </summary>
        public static bool IsLifetime { get { return Licensed && (Lifetime || LooksLikeLifetimeExpire(Expire)); } }

        private static bool LooksLikeLifetimeExpire(string expire)
        {
            if (string.IsNullOrEmpty(expire)) return false;
            DateTime d;
            if (!DateTime.TryParse(expire, out d)) return false;
            // Any parseable date in year 2090 or later, such as 2099-12-31, is treated as a
            // lifetime license.
            return d.Year >= 2090;
        }

        public static event Action Changed;   // 状态变化时通知界面刷新

        public static void Start()
        {
            // 厂家汇报服务器固定在本软件代码里；只有环境变量 LIC_SERVER（测试替身）可改指，不读取配置或安装文件。
            Server = (Environment.GetEnvironmentVariable("LIC_SERVER") ?? DefaultServer).TrimEnd('/');
            Mode = "observe";
            int defaultGrace = 60;
            // A non-numeric, zero or negative LIC_GRACE_DAYS falls back to 60 for the initial
            // trial.
            if (!int.TryParse(Store.Get("LIC_GRACE_DAYS", "60"), out defaultGrace) || defaultGrace <= 0) defaultGrace = 60;
            GraceDays = defaultGrace;
            string signError;
            // The trial must be ensured before Inspect so that a first run already has a token for
            // ApplyGuardToken to copy.
            LicenseGuard.EnsureInitialTrial(MachineInfo.Code(), defaultGrace, out signError);
            LoadLocalActivation();
            LicenseGuard.Inspect(MachineInfo.Code());
            ApplyGuardToken();
            if (!LicenseGuard.Valid)
            {
                // 授权文件被删或校验不过：不能模拟已授权。
                Licensed = false;
                Status = LicenseGuard.Tampered ? Lang.Tr("授权文件异常", "License file error") : Lang.Tr("授权文件缺失", "License file missing");
                Message = LicenseGuard.Error ?? "";
            }
            // 刷新试用剩余
            try {
                // This second read skips the positive check. A value that fails to parse leaves g
                // at 0, which makes GraceDays 0 and TrialLeft 0.
                int g; int.TryParse(Store.Get("LIC_GRACE_DAYS", "60"), out g); GraceDays = g;
                string f = Store.Get("FIRST_RUN", ""); DateTime fd;
                if (string.IsNullOrEmpty(f) || !DateTime.TryParse(f, out fd)) fd = DateTime.Now.Date;
                // Example: FIRST_RUN ten days ago with GraceDays 60 gives used 10 and TrialLeft
                // 50. A missing or unparseable FIRST_RUN counts as today, and TrialLeft is clamped
                // at 0.
                int used = (int)(DateTime.Now.Date - fd.Date).TotalDays;
                TrialLeft = GraceDays > 0 ? GraceDays - used : 0; if (TrialLeft < 0) TrialLeft = 0;
                if (IsTrialLicense) TrialLeft = Days < 0 ? 0 : Days;
            } catch {}
            // With no server the status is set and the UI notified, and no timer is started.
            if (!Enabled) { Status = "未配置"; Fire(); return; }
            ReportNow();   // 第一次立即上报
            // The timer is created only once, so repeated Start calls add no second timer. Its
            // first tick comes 15 seconds after Start; Stop disposes it and clears the field.
            if (_timer == null) _timer = new Timer(delegate { ReportNow(); }, null, 15000, 15000);
        }

        // 本机激活已停用
        public static bool LocalActivationOk { get { return false; } }

        /// <summary>
        /// Always records the message in LastError and returns an empty string.
        /// </summary>
        public static string ActivateLocalOneYear()
        { LastError = "本机激活入口已关闭，请通过厂家授权服务器授权"; return ""; }

        /// <summary>
        /// Copies the guard token into the public fields; with no token every field keeps its
        /// previous value.
        /// </summary>
        private static void ApplyGuardToken()
        {
            LicenseToken t = LicenseGuard.Token;
            if (t == null) return;
            Licensed = t.Licensed;
            Lifetime = t.Lifetime;
            Expire = t.Expire ?? "";
            Status = string.IsNullOrEmpty(t.Status) ? (t.Licensed ? "已授权" : "未授权") : t.Status;
            // When the guard blocks, Status becomes the file-error text if tampered, otherwise the
            // guard's Error when it has one.
            if (LicenseGuard.Blocked) Status = LicenseGuard.Tampered ? Lang.Tr("授权文件异常", "License file error") : (string.IsNullOrEmpty(LicenseGuard.Error) ? Status : LicenseGuard.Error);
            DateTime dt;
            // Days is the ceiling of the date difference. An expiry of tomorrow gives 1 and today
            // gives 0; lifetime tokens, or expiry text that will not parse, give -1.
            Days = (!t.Lifetime && !string.IsNullOrEmpty(t.Expire) && DateTime.TryParse(t.Expire, out dt))
                ? (int)Math.Ceiling((dt.Date - DateTime.Now.Date).TotalDays) : -1;
            // Past dates and non-lifetime tokens with no usable expiry clamp to 0, so -1 remains
            // only for lifetime tokens.
            if (Days < 0 && !t.Lifetime) Days = 0;
            if (IsTrialLicense) TrialLeft = Days < 0 ? 0 : Days;
        }

        private static void LoadLocalActivation()
        {
            // Only the exact value "1" counts as activated.
            LocalActivated = Store.Get("ACTIVATED", "0") == "1";
            LocalExpire = Store.Get("ACTIVATED_EXPIRE", "");
            DateTime ex;
            if (LocalActivated && DateTime.TryParse(LocalExpire, out ex))
            {
                // LocalDaysLeft is clamped at 0 once the date has passed, and is -1 when not
                // activated or the expiry does not parse.
                LocalDaysLeft = (int)(ex.Date - DateTime.Now.Date).TotalDays;
                if (LocalDaysLeft < 0) LocalDaysLeft = 0;
            }
            else LocalDaysLeft = -1;
        }

        /// <summary>
        /// Safe to call repeatedly; a second call finds the timer already null.
        /// </summary>
        public static void Stop() { try { if (_timer != null) { _timer.Dispose(); _timer = null; } } catch {} }

        private static Timer _timer;
        /// <summary>
        /// Set before a report is queued and cleared in that work item's finally, so timer ticks
        /// during a running report return early.
        /// </summary>
        private static bool _busy;

        public static void ReportNow()
        {
            // While a report runs, a tick returns without raising Changed; the running report
            // raises it when done.
            if (_busy) return;
            LoadLocalActivation();
            LicenseGuard.Inspect(MachineInfo.Code());
            if (LicenseGuard.Valid) ApplyGuardToken();
            else
            {
                Licensed = false;
                Status = LicenseGuard.Tampered ? Lang.Tr("授权文件异常", "License file error") : Lang.Tr("授权文件缺失", "License file missing");
                Message = LicenseGuard.Error ?? "";
            }
            // 只有「授权文件存在但内容被改」会立即通知界面。
            // 文件堆被删/失效先按可抢救处理，后台取回。
            bool validRefreshOk = LicenseGuard.Tampered && LicenseGuard.FilePresent && LicenseGuard.AnchorPresent
                && ((LicenseGuard.Error ?? "").IndexOf("安装锚点不一致", StringComparison.Ordinal) >= 0);
            // validRefreshOk is true only when file and anchor are both present and the guard
            // error names an install-anchor mismatch. Any other tamper with the file present
            // reaches the UI here without contacting the server.
            if (LicenseGuard.Tampered && LicenseGuard.FilePresent && !validRefreshOk)
            {
                Fire();
                return;
            }

            // 授权文件被删或锚点不一致：后台向服务器取回。
            if (LicenseGuard.Tampered && LicenseGuard.AnchorPresent && (!LicenseGuard.FilePresent || validRefreshOk))
            {
                // With the 15-second timer, the 30-second limit lets roughly every other tick make
                // a recovery attempt; skipped ticks still notify the UI.
                if ((DateTime.Now - _lastRecoveryAttempt).TotalSeconds < 30) { Fire(); return; }
                _lastRecoveryAttempt = DateTime.Now;
                // Set before queueing, so ticks that arrive during the recovery return early.
                _busy = true;
                ThreadPool.QueueUserWorkItem(delegate(object o)
                {
                    // A recovery that throws, for example on a network error, leaves the status as
                    // license file missing rather than server not connected.
                    try { DoReport(true); }
                    catch (Exception ex) { LastError = ex.Message; Status = "授权文件缺失"; Message = ex.Message; }
                    finally { _busy = false; Fire(); }
                });
                return;
            }

            try {
                // Same trial-days computation as in Start, repeated so TrialLeft follows the date
                // on every tick.
                int g; int.TryParse(Store.Get("LIC_GRACE_DAYS", "60"), out g); GraceDays = g;
                string f = Store.Get("FIRST_RUN", ""); DateTime fd;
                if (string.IsNullOrEmpty(f) || !DateTime.TryParse(f, out fd)) fd = DateTime.Now.Date;
                int used = (int)(DateTime.Now.Date - fd.Date).TotalDays;
                TrialLeft = GraceDays > 0 ? GraceDays - used : 0; if (TrialLeft < 0) TrialLeft = 0;
                if (IsTrialLicense) TrialLeft = Days < 0 ? 0 : Days;
            } catch {}
            if (!Enabled) { Status = "未配置"; Fire(); return; }
            _busy = true;
            ThreadPool.QueueUserWorkItem(delegate(object o)
            {
                // Network, timeout or JSON errors land here. Summary later checks for the
                // resulting status text.
                try { DoReport(false); }
                catch (Exception ex) { LastError = ex.Message; Status = "服务器未连接"; }
                finally { _busy = false; Fire(); }
            });
        }

        private static void DoReport(bool recoverOnly)
        {
            var obj = MachineInfo.Collect();
            if (recoverOnly)
            {
                obj["recoverOnly"] = true;
                // The server is told whether the file is gone or only the anchor is inconsistent.
                if (!LicenseGuard.FilePresent) obj["licenseMissing"] = true;
                else if (LicenseGuard.Tampered) obj["anchorRepair"] = true;
            }
            ShopInfo shop;
            // Shop details are optional; if loading fails, none of the five shop keys is sent.
            try
            {
                shop = ShopInfo.Load();
                obj["shop"] = shop.Name;
                obj["table"] = shop.Table;
                obj["sub"] = shop.Sub;
                obj["phone"] = shop.Phone;
                obj["addr"] = shop.Address;
            }
            catch {}

            // 推送营业数据，让后台的机器详情看得见
            try { obj["sales"] = SalesSnapshot(); } catch {}
            var ser = new JavaScriptSerializer();
            byte[] body = Encoding.UTF8.GetBytes(ser.Serialize(obj));
            var req = (HttpWebRequest)WebRequest.Create(Server + "/api/report");
            req.Method = "POST";
            req.ContentType = "application/json; charset=utf-8";
            // Report calls give up after 8 seconds on connect and on each read or write.
            req.Timeout = 8000; req.ReadWriteTimeout = 8000;
            req.ContentLength = body.Length;
            using (var s = req.GetRequestStream()) s.Write(body, 0, body.Length);
            string txt;
            using (var resp = (HttpWebResponse)req.GetResponse())
            using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                txt = sr.ReadToEnd();
            // A malformed body throws and is handled by the caller; only a literal JSON null gives
            // a null result here.
            var res = ser.Deserialize<Dictionary<string, object>>(txt);
            if (res == null) { Status = "服务器返回异常"; return; }
            GotReply = true;   // 收到服务器回复
            // 仅当服务器确认授权成功（ok），才把刚发出去的营业数据指纹标记为“已推送过”。
            // 避免失败/未确认时吞掉一次，之后再也不推。
            if (!recoverOnly && Bool(res, "ok") && !string.IsNullOrEmpty(_preparedSalesDetailsSignature))
            {
                // Marks the details as delivered so the next SalesSnapshot can send only the
                // unchanged flag.
                _salesDetailsSignature = _preparedSalesDetailsSignature;
                _salesDetailsSentAt = DateTime.Now;
                _preparedSalesDetailsSignature = "";
            }
            // A failed recovery stops before the plan cache, the token save and the mode and
            // request fields are touched.
            if (recoverOnly && !Bool(res, "ok"))
            {
                LastError = Str(res, "msg", "没有可用授权记录");
                Status = "授权文件缺失"; Message = LastError;
                return;
            }
            // Plan cache errors are ignored so they cannot stop the license from being saved.
            try { ApplyPlanCatalogFromReport(res); } catch {}   // 服务器下发的最新套餐，离线即可选购

            if (!Bool(res, "ok"))
            {
                LastError = Str(res, "msg", "服务器返回异常");
                Status = "服务器返回异常"; Message = LastError;
            }
            else
            {
                // The server reply is persisted through the guard; a failed write marks the client
                // unlicensed even though the server said ok.
                bool saveOk = LicenseGuard.SaveFromServer(res, MachineInfo.Code(), Server);
                if (!saveOk) { Licensed = false; Status = "授权文件写入失败"; Message = LicenseGuard.Error ?? "请以管理员身份运行"; }
                else ApplyGuardToken();
            }

            // Mode, grace days and the request fields are applied whether or not the reply was ok.
            string mode = Str(res, "mode", "").Trim().ToLowerInvariant();
            if (mode == "strict" || mode == "observe") Mode = mode;   // 记录服务器当前授权方式（展示用）
            // Negative or non-numeric graceDays are ignored; 0 is accepted.
            int gd; if (int.TryParse(Str(res, "graceDays", ""), out gd) && gd >= 0) GraceDays = gd;
            // Cleared on every reply that gets this far, so a message from a non-ok reply survives
            // only in Message.
            LastError = "";
            LastReport = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            RequestStatus = Str(res, "requestStatus", "");       // pending/rejected
            RequestMessage = Str(res, "requestMessage", "");
            RequestUpdatedAt = Str(res, "requestUpdatedAt", "");
        }

        // 拉取套餐 + 价格（离线可用时也能选购：缓存里有就显示）
        public static List<LicensePlanInfo> FetchPlans(out string error)
        {
            // On any failure error holds the message and the empty list is returned, leaving the
            // cache as it was.
            error = null;
            var result = new List<LicensePlanInfo>();
            try
            {
                if (!Enabled) throw new Exception("授权服务器未配置");
                var ser = new JavaScriptSerializer();
                byte[] body = Encoding.UTF8.GetBytes(ser.Serialize(new Dictionary<string, object> { { "code", MachineInfo.Code() } }));
                var req = (HttpWebRequest)WebRequest.Create(Server + "/api/plans");
                req.Method = "POST";
                req.ContentType = "application/json; charset=utf-8";
                req.Timeout = 12000; req.ReadWriteTimeout = 12000;
                req.ContentLength = body.Length;
                using (var s = req.GetRequestStream()) s.Write(body, 0, body.Length);
                string txt;
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    txt = sr.ReadToEnd();
                var res = ser.Deserialize<Dictionary<string, object>>(txt);
                // A reply without a plans key is a failure; a plans key holding an empty list
                // empties the cache.
                if (res == null || !res.ContainsKey("plans")) throw new Exception("套餐读取失败");
                result = ParsePlansFromResponse(res);
                SetPlanCache(result, Str(res, "plansUpdatedAt", ""));
                return result;
            }
            catch (Exception ex) { error = ex.Message; return result; }
        }

        public static List<LicensePlanInfo> CachedPlans()
        {
            lock (PlanGate)
            {
                var list = new List<LicensePlanInfo>();
                // Each plan is copied field by field, so callers can change the list or its items
                // without affecting the cache.
                foreach (var p in _cachedPlans) list.Add(new LicensePlanInfo {
                    Name = p.Name, Days = p.Days, Price = p.Price, FirstPrice = p.FirstPrice,
                    RenewPrice = p.RenewPrice, FirstFreeAvailable = p.FirstFreeAvailable, AutoFree = p.AutoFree
                });
                return list;
            }
        }

        private static void SetPlanCache(List<LicensePlanInfo> plans, string updatedAt)
        {
            lock (PlanGate)
            {
                _cachedPlans = plans ?? new List<LicensePlanInfo>();
                PlansUpdatedAt = updatedAt ?? "";
                // PlanCatalogSyncedAt records local time, while PlansUpdatedAt is whatever the
                // server sent.
                PlanCatalogSyncedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            }
        }

        // 上报响应里带 plans 时自动写入缓存（无需额外请求）
        private static void ApplyPlanCatalogFromReport(Dictionary<string, object> r)
        {
            // Lets a normal report reply refresh the catalog without a separate FetchPlans
            // request.
            if (r == null || !r.ContainsKey("plans")) return;
            SetPlanCache(ParsePlansFromResponse(r), Str(r, "plansUpdatedAt", ""));
        }

        private static List<LicensePlanInfo> ParsePlansFromResponse(Dictionary<string, object> r)
        {
            var out2 = new List<LicensePlanInfo>();
            object o;
            if (r == null || !r.TryGetValue("plans", out o) || o == null) return out2;
            // Any enumerable is accepted; entries that are not string-keyed dictionaries are
            // skipped.
            var arr = o as System.Collections.IEnumerable;
            if (arr == null) return out2;
            foreach (var item in arr)
            {
                var d = item as Dictionary<string, object>;
                if (d == null) continue;
                var p = new LicensePlanInfo();
                p.Name = Str(d, "name", "");
                // Numbers go through Convert.ToString and are parsed with the current culture;
                // parse failures leave 0.
                int days; int.TryParse(Str(d, "days", "0"), out days); p.Days = days;
                decimal pr; decimal.TryParse(Str(d, "price", "0"), out pr); p.Price = pr;
                decimal fp; decimal.TryParse(Str(d, "firstPrice", "0"), out fp); p.FirstPrice = fp;
                decimal rp; decimal.TryParse(Str(d, "renewPrice", "0"), out rp); p.RenewPrice = rp;
                p.FirstFreeAvailable = Bool(d, "firstFreeAvailable");
                p.AutoFree = Bool(d, "autoFree");
                // Plans with an empty name are dropped.
                if (p.Name.Length > 0) out2.Add(p);
            }
            return out2;
        }

        // 提交一条授权申请；成功返回 true，失败返回 false + error
        public static bool SubmitRequest(string orderNo, DateTime purchaseDate, string shop, string contact,
            string phone, string address, string note, int planIndex,
            out bool autoApproved, out bool paymentRequired, out string planName, out decimal planPrice, out string error)
        {
            // Every output is set first so each return path, including the catch, hands back
            // defined values.
            autoApproved = false;
            paymentRequired = false;
            planName = "";
            planPrice = 0;
            error = null;
            try
            {
                if (!Enabled) throw new Exception("授权服务器未配置");
                var dict = MachineInfo.Collect();
                dict["orderNo"] = orderNo ?? "";               // 购买订单号（选填）
                dict["purchaseDate"] = purchaseDate.ToString("yyyy-MM-dd");   // 订单购买日期（yyyy-MM-dd）
                dict["shop"] = shop ?? "";
                dict["contact"] = contact ?? "";
                dict["phone"] = phone ?? "";
                dict["address"] = address ?? "";
                dict["note"] = note ?? "";
                dict["planIndex"] = planIndex;
                dict["submittedAt"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                var ser = new JavaScriptSerializer();
                byte[] body = Encoding.UTF8.GetBytes(ser.Serialize(dict));
                var req = (HttpWebRequest)WebRequest.Create(Server + "/api/license/request");
                req.Method = "POST";
                req.ContentType = "application/json; charset=utf-8";
                req.Timeout = 15000; req.ReadWriteTimeout = 15000;
                req.ContentLength = body.Length;
                using (var s = req.GetRequestStream()) s.Write(body, 0, body.Length);
                string txt;
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    txt = sr.ReadToEnd();
                var res = ser.Deserialize<Dictionary<string, object>>(txt);
                // A null reply or one without ok returns false with the server's msg, or a default
                // text.
                if (res == null || !Bool(res, "ok")) { error = res == null ? "服务器返回异常" : Str(res, "msg", "提交失败"); return false; }

                autoApproved = Bool(res, "autoApproved");
                paymentRequired = Bool(res, "paymentRequired");          // 付费套餐：需要支付
                planName = Str(res, "planName", "");
                decimal.TryParse(Str(res, "planPrice", "0"), out planPrice);
                // Defaults to pending when the server sends no request status.
                RequestStatus = Str(res, "requestStatus", "pending");
                RequestMessage = Str(res, "msg", "已提交");
                RequestUpdatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                LastError = "";
                // An auto-approved request sets the client fields directly. The next ReportNow
                // replaces them from the guard token through ApplyGuardToken.
                if (autoApproved)                     // 自动通过 → 立刻当作已授权
                {
                    Licensed = true; Status = "已授权";
                    Expire = Str(res, "expire", "");
                    Lifetime = Bool(res, "lifetime") || (Licensed && LooksLikeLifetimeExpire(Expire));
                }
                Fire();
                return true;
            }
            catch (Exception ex) { error = ex.Message; return false; }
        }

        // === 销售数据推送 ===
        // 组装今日/本周/本月/累计营业额、近 14 天、本月热销与近 30 天明细，随授权上报一起带给服务器
        private static Dictionary<string, object> SalesSnapshot()
        {
            // All orders are loaded once and every aggregate below is computed from that same
            // list.
            var all = Stats.Load();
            var today = Stats.Sum(Stats.Today(all));
            var week = Stats.Sum(Stats.ThisWeek(all));
            var month = Stats.Sum(Stats.ThisMonth(all));
            var total = Stats.Sum(all);
            var d = new Dictionary<string, object>();
            d["todayRev"] = today.Revenue.ToString("0.00"); d["todayOrders"] = today.Orders; d["todayItems"] = today.Qty;
            d["weekRev"] = week.Revenue.ToString("0.00"); d["weekOrders"] = week.Orders;
            d["monthRev"] = month.Revenue.ToString("0.00"); d["monthOrders"] = month.Orders; d["monthItems"] = month.Qty;
            d["totalRev"] = total.Revenue.ToString("0.00"); d["totalOrders"] = total.Orders; d["totalItems"] = total.Qty;
            // Average ticket over all orders; for example 300.00 revenue over 4 orders gives
            // 75.00, and no orders gives 0.00.
            d["avg"] = (total.Orders > 0 ? total.Revenue / total.Orders : 0).ToString("0.00");
            var last14 = new List<object>();
            foreach (var ds in Stats.ByDay(all, 14))
            {
                var o = new Dictionary<string, object>();
                o["d"] = ds.Day.ToString("MM-dd"); o["rev"] = ds.Amount.ToString("0.00"); o["orders"] = ds.Orders;
                last14.Add(o);
            }
            d["last14"] = last14;
            var top = new List<object>();
            foreach (var it in Stats.TopDishes(Stats.ThisMonth(all), 5))
            {
                var o = new Dictionary<string, object>();
                o["name"] = it.Name; o["qty"] = it.Qty; o["amount"] = it.Amount.ToString("0.00");
                top.Add(o);
            }
            d["top"] = top;

            // Details cover orders at or after midnight 30 days ago.
            var recentCutoff = DateTime.Today.AddDays(-30);
            var recent = new List<OrderRec>();
            for (int i = 0; i < all.Count; i++) if (all[i].Time >= recentCutoff) recent.Add(all[i]);
            // Sorted newest first, so the first row supplies the latest time used in the
            // signature.
            recent.Sort(delegate(OrderRec x, OrderRec y) { return y.Time.CompareTo(x.Time); });
            var details = new List<object>();
            decimal recentMoney = 0;
            string latest = "";
            foreach (var r in recent)
            {
                decimal refunded = 0;
                // A refund lookup that fails counts as 0, and negative amounts are clamped to 0.
                try { refunded = LocalDb.RefundedAmount(r.No); } catch {}
                if (refunded < 0) refunded = 0;
                recentMoney += refunded;
                var items = new List<string>();
                foreach (var it in r.Items)
                {
                    // Each item reads like name×qty, with the taste in parentheses when present,
                    // for example "Noodles×2(spicy)".
                    string text = (it.Name ?? "") + "×" + it.Qty;
                    if (!string.IsNullOrEmpty(it.Taste)) text += "(" + it.Taste + ")";
                    items.Add(text);
                }
                var row = new Dictionary<string, object>();
                row["date"] = r.Time.ToString("yyyy-MM-dd");
                row["time"] = r.Time.ToString("HH:mm:ss");
                row["orderNo"] = r.No ?? ""; row["pickupNo"] = r.PickupNo ?? ""; row["table"] = r.Table ?? "";
                row["pay"] = r.Pay ?? ""; row["source"] = r.Source ?? ""; row["paymentStatus"] = r.PaymentStatus ?? "";
                row["orderType"] = r.OrderType ?? "";
                row["total"] = r.Total.ToString("0.00"); row["refunded"] = refunded.ToString("0.00");
                // Net is clamped at zero, so a refund above the order total shows 0.00.
                row["net"] = Math.Max(0, r.Total - refunded).ToString("0.00");
                row["qty"] = r.Qty; row["items"] = string.Join("，", items.ToArray());
                details.Add(row);
                if (latest.Length == 0) latest = r.Time.ToString("yyyy-MM-dd HH:mm:ss");
            }
            // The signature changes when the order count, the newest order time, total revenue or
            // the summed recent refunds change.
            string detailSig = details.Count.ToString() + "|" + latest + "|" + total.Revenue.ToString("0.00") + "|" + recentMoney.ToString("0.00");
            // Details are sent when the signature differs from the last acknowledged one, or when
            // five minutes have passed since the last acknowledged send. Because
            // _salesDetailsSentAt starts at MinValue, the first report always sends them.
            bool resend = !string.Equals(detailSig, _salesDetailsSignature, StringComparison.Ordinal)
                || (DateTime.Now - _salesDetailsSentAt).TotalMinutes >= 5;
            if (resend) { d["dailyDetails"] = details; _preparedSalesDetailsSignature = detailSig; }
            else d["dailyDetailsUnchanged"] = true;
            return d;
        }

        /// <summary>
        /// A missing key, a null value and an empty string all return the default.
        /// </summary>
        private static string Str(Dictionary<string, object> d, string k, string def)
        {
            object o;
            if (d.TryGetValue(k, out o) && o != null) { string s = Convert.ToString(o); if (s.Length > 0) return s; }
            return def;
        }
        /// <summary>
        /// Accepts a real bool or the text "true" or "1" in any case; a numeric 1 converts to "1"
        /// and so counts as true.
        /// </summary>
        private static bool Bool(Dictionary<string, object> d, string k)
        {
            object o;
            if (!d.TryGetValue(k, out o) || o == null) return false;
            if (o is bool) return (bool)o;
            string s = Convert.ToString(o).ToLowerInvariant();
            return s == "true" || s == "1";
        }

        /// <summary>
        /// Check order matters: a missing or tampered file reports locked before the server or
        /// license state is looked at.
        /// </summary>
        public static string Summary()
        {
            if (!LicenseGuard.FilePresent) return "授权文件缺失 · 软件已锁定";
            if (LicenseGuard.Tampered) return "授权文件被删除或篡改 · 软件已锁定";
            if (!Enabled) return "未配置授权服务器";

            // 已授权且未被锁定
            if (Licensed && !LicenseGuard.Blocked)
            {
                // Lifetime is checked before trial, so a lifetime token is never labelled as a
                // gift even if its type text matches.
                if (IsLifetime) return "终身授权版";
                if (IsTrialLicense) return Days >= 0 ? "安装赠送 · 剩余 " + Days + " 天" : "安装赠送";
                return Days >= 0 ? "已授权 · 剩余 " + Days + " 天" : "已授权";
            }

            // 服务器未连接且没有可信授权 → 锁定
            if (Status == "服务器未连接" && !LicenseGuard.Valid) return "授权服务器未连接 · 软件已锁定";
            // Fallback text is the status plus any message in full-width parentheses.
            return Status + (string.IsNullOrEmpty(Message) ? "" : "（" + Message + "）");
        }

        // 兼容旧调用
        public static bool Blocked()
        {
            // Re-inspects the guard on every call, so the answer follows the current file on disk.
            LicenseGuard.Inspect(MachineInfo.Code());
            if (!LicenseGuard.Valid || !LicenseGuard.FilePresent || LicenseGuard.Tampered)
            {
                Licensed = false;
                // When the file is absent but not tampered, the guard's own error text is
                // preferred over the generic missing message.
                Status = !LicenseGuard.Tampered ? (LicenseGuard.Error ?? Lang.Tr("授权文件缺失", "License file missing")) : Lang.Tr("授权文件异常", "License file error");
                return true;
            }
            ApplyGuardToken();
            return LicenseGuard.Blocked;
        }

        /// <summary>
        /// Handler exceptions are swallowed. Handlers run on the caller's thread, which after a
        /// background report is a thread-pool thread.
        /// </summary>
        private static void Fire() { try { if (Changed != null) Changed(); } catch {} }
    }
}
