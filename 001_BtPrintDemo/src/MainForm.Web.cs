using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace BtPrintDemo
{
    /// <summary>
    /// 网页接口（WebServer 转发）：排队/厨房屏、收银端打印机、手机后台的上传、测试打印、
    /// 密码、库存、国内收款。标注「pool」的在请求线程上跑：不碰控件、不抛异常。
    /// </summary>
    public sealed partial class MainForm
    {
        // ===== 顾客屏 / 厨房屏（免登录） =====

        // pool：顾客屏轮询。请取餐 进 ready，等候中/制作中 进 waiting。
        internal string WebQueueState()
        {
            try
            {
                var d = new Dictionary<string, object>();
                d["ok"] = true;
                d["lang"] = Lang.Current;
                d["voiceLang"] = I18n.VoiceLocale(Lang.Current);
                TerminalRestartSignal.AddTo(d);
                d["displaySoundEnabled"] = Store.Get("DISPLAY_SOUND_ENABLED", "1") != "0";
                int displayVolume;
                // Same reading as WebState: unparsable counts as 100, then clamped to 0..100.
                if (!int.TryParse(Store.Get("DISPLAY_VOLUME", "100"), out displayVolume)) displayVolume = 100;
                d["displayVolume"] = Math.Max(0, Math.Min(100, displayVolume));
                var ready = new List<object>();
                var waiting = new List<object>();
                foreach (var o in QueueService.TodayQueue())
                {
                    string status = QueueService.StatusText(o);
                    if (status == QueueService.Ready) ready.Add(QueueOrderJson(o));
                    else if (status == QueueService.Waiting || status == QueueService.Making) waiting.Add(QueueOrderJson(o));
                }
                d["ready"] = ready;
                d["waiting"] = waiting;
                return Encoding.UTF8.GetString(WebServer.Json(d));
            }
            catch (Exception ex) { return ErrJson(ex.Message); }
        }

        // One queue entry as the displays read it. calledAt keeps milliseconds, so every re-call
        // (QueueService touches it at 15 s and 45 s) gives a new value and is announced again.
        private static Dictionary<string, object> QueueOrderJson(OrderRec o)
        {
            var r = new Dictionary<string, object>();
            r["orderNo"] = o.No;
            r["pickupNo"] = o.PickupNo;
            r["table"] = o.Table;
            r["status"] = QueueService.StatusText(o);
            r["time"] = o.Time.ToString("yyyy-MM-dd HH:mm:ss");
            r["calledAt"] = o.CalledAt == DateTime.MinValue ? "" : o.CalledAt.ToString("yyyy-MM-dd HH:mm:ss.fff");
            r["waitSeconds"] = Math.Max(0, (int)(DateTime.Now - o.Time).TotalSeconds);
            var items = new List<object>();
            foreach (var it in o.Items)
            {
                var i = new Dictionary<string, object>();
                i["name"] = it.Name; i["qty"] = it.Qty; i["taste"] = it.Taste;
                items.Add(i);
            }
            r["items"] = items;
            return r;
        }

        // pool：顾客屏 / 厨房屏心跳登记。
        internal string WebClientHeartbeat(string body, string remoteIp)
        {
            try
            {
                ClientRegistry.Heartbeat(body, remoteIp);
                var r = new Dictionary<string, object>();
                r["ok"] = true;
                return Encoding.UTF8.GetString(WebServer.Json(r));
            }
            catch (Exception ex) { return ErrJson(ex.Message); }
        }

        // pool：厨房屏取今日队列（含菜品），只认已心跳登记的厨房屏。
        internal string WebKitchenQueue(string devId, string remoteIp)
        {
            try
            {
                if (!ClientRegistry.IsKitchenDevice(devId, remoteIp)) return KitchenDenied();
                var orders = new List<object>();
                foreach (var o in QueueService.TodayQueue()) orders.Add(QueueOrderJson(o));
                var r = new Dictionary<string, object>();
                r["ok"] = true;
                r["orders"] = orders;
                return Encoding.UTF8.GetString(WebServer.Json(r));
            }
            catch (Exception ex) { return ErrJson(ex.Message); }
        }

        // pool：厨房屏改状态（制作中 / 请取餐 / 已取餐 …）。
        internal string WebKitchenStatus(string body, string devId, string remoteIp)
        {
            try
            {
                if (!ClientRegistry.IsKitchenDevice(devId, remoteIp)) return KitchenDenied();
                return WebQueueStatus(body);
            }
            catch (Exception ex) { return ErrJson(ex.Message); }
        }

        private static string KitchenDenied()
        {
            var r = new Dictionary<string, object>();
            r["ok"] = false; r["auth"] = false; r["msg"] = Lang.Tr("厨房屏未登记或已离线", "Kitchen display not registered or offline");
            return Encoding.UTF8.GetString(WebServer.Json(r));
        }

        // 手机后台 / 厨房屏：{orderNo,status} → 队列状态。
        internal string WebQueueStatus(string body)
        {
            var req = WebServer.Parse(body);
            string orderNo = WebServer.Str(req, "orderNo").Trim();
            string status = WebServer.Str(req, "status").Trim();
            if (orderNo.Length == 0) return ErrJson("缺少订单号");
            if (!QueueService.UpdateStatus(orderNo, status)) return ErrJson("更新订单状态失败");
            return OkJson("已更新为「" + status + "」");
        }

        // 顾客屏提示音开关与音量（DISPLAY_SOUND_ENABLED / DISPLAY_VOLUME）。
        internal string WebQueueAudioSave(string body)
        {
            ApplySoundSettingsFromWeb(WebServer.Parse(body));
            return OkJson("顾客屏声音设置已保存");
        }

        // 已连接的终端列表与本机服务地址（同 WebState 的 connection）。
        internal string WebClientsState()
        {
            var d = new Dictionary<string, object>();
            d["ok"] = true;
            int cp; if (!int.TryParse(Store.Get("WEB_PORT", "8080"), out cp)) cp = 8080;
            d["serverIp"] = WebServer.BestIP();
            d["serverPort"] = cp;
            d["serverUrl"] = "http://" + WebServer.BestIP() + ":" + cp;
            d["discoveryPort"] = DiscoveryService.Port;
            d["clients"] = ClientRegistry.State();
            return Encoding.UTF8.GetString(WebServer.Json(d));
        }

        // ===== 打印机 =====

        // 收银端改打印机：body.dev 与 WebCashierPrinterState 的 dev 同键。
        internal string WebCashierPrinterSave(string body)
        {
            object v;
            var dev = WebServer.Parse(body).TryGetValue("dev", out v) ? v as Dictionary<string, object> : null;
            if (dev == null) return ErrJson("缺少打印机设置");
            ApplyDeviceFromWeb(dev);
            SaveDeviceSettings();
            return OkJson("打印机设置已保存");
        }

        internal string WebCashierPrinterTest(string body) { return WebTestPrint(body); }

        // 测试打印：kitchen / customer 缺省都打；回的是本机弹框里的那段日志。
        internal string WebTestPrint(string body)
        {
            var req = WebServer.Parse(body);
            bool kitchen = !req.ContainsKey("kitchen") || WebServer.Bool(req, "kitchen");
            bool customer = !req.ContainsKey("customer") || WebServer.Bool(req, "customer");
            var fail = new StringBuilder();
            string log = TestPrint(kitchen, customer, fail);
            var r = new Dictionary<string, object>();
            r["ok"] = fail.Length == 0;
            r["msg"] = log;
            r["printErrors"] = fail.ToString();
            return Encoding.UTF8.GetString(WebServer.Json(r));
        }

        // pool：列出可选目标（网口打印机用缓存，还没扫到时才扫描；不读下拉框）。
        internal string WebCashierPrinterScan()
        {
            try
            {
                NetPrinters.CachedOrScan();
                var d = new Dictionary<string, object>();
                d["ok"] = true;
                var modes = new List<object>();
                foreach (var m in ConnModes) modes.Add(m);
                d["modes"] = modes;
                var ports = new List<object>();
                foreach (var p in Ports.List())
                {
                    var o = new Dictionary<string, object>();
                    o["name"] = p.Name; o["label"] = p.Description; o["bt"] = p.IsBluetooth; o["usb"] = p.IsUsb;
                    ports.Add(o);
                }
                d["ports"] = ports;
                var prn = new List<object>();
                foreach (string name in PrinterIO.WindowsPrinters()) prn.Add(name);
                d["printers"] = prn;
                var nets = new List<object>();
                foreach (string n in NetPrinters.Cached()) nets.Add(n);
                d["nets"] = nets;
                return Encoding.UTF8.GetString(WebServer.Json(d));
            }
            catch (Exception ex) { return ErrJson(ex.Message); }
        }

        // 手机后台「重新扫描」：本机下拉框一并刷新。
        internal string WebScan()
        {
            RefreshPorts();
            return WebCashierPrinterScan();
        }

        // ===== 手机后台其他 =====

        // 上传菜品图片：data 为 base64 或 data URI，name 只用来取扩展名；同内容的图片复用已有文件。
        internal string WebUpload(string body)
        {
            var req = WebServer.Parse(body);
            string data = WebServer.Str(req, "data").Trim();
            string ext = Path.GetExtension(WebServer.Str(req, "name"));
            int comma = data.IndexOf(',');
            if (data.StartsWith("data:") && comma > 0)
            {
                // data:image/png;base64,… gives .png when the name has no extension.
                string mime = data.Substring(5, comma - 5).Split(';')[0];
                if (string.IsNullOrEmpty(ext) && mime.StartsWith("image/")) ext = "." + mime.Substring(6);
                data = data.Substring(comma + 1);
            }
            if (data.Length == 0) return ErrJson("没有收到图片数据");
            byte[] bytes;
            try { bytes = Convert.FromBase64String(data); }
            catch (FormatException) { return ErrJson("图片数据不是有效的 base64"); }
            string rel = FindImageByContent(bytes);
            if (string.IsNullOrEmpty(rel))
            {
                if (string.IsNullOrEmpty(ext)) ext = ".jpg";
                string name = "web_" + DateTime.Now.ToString("yyyyMMdd_HHmmssfff") + ext;
                File.WriteAllBytes(Path.Combine(Store.ImagesDir, name), bytes);
                rel = "images/" + name;
            }
            var r = new Dictionary<string, object>();
            r["ok"] = true;
            r["path"] = rel.Replace('\\', '/');
            return Encoding.UTF8.GetString(WebServer.Json(r));
        }

        // 改后台密码：{oldPassword,newPassword}。
        internal string WebSetPassword(string body)
        {
            var req = WebServer.Parse(body);
            switch (Store.TrySavePasswordTo(WebServer.Str(req, "oldPassword"), WebServer.Str(req, "newPassword")))
            {
                case Store.PasswordSaveResult.OldMismatch: return ErrJson("旧密码不正确");
                case Store.PasswordSaveResult.NewInvalid: return ErrJson("请输入至少六位字母或数字");
            }
            return OkJson("后台密码已修改");
        }

        // 库存页数据：与本机库存表同列（状态文字同 LoadInventoryGrid）。
        internal string WebInventoryState()
        {
            List<Dish> menu = new List<Dish>(); List<string> cats = new List<string>(); LocalDb.LoadMenu(menu, cats);
            var dishes = new List<object>();
            foreach (Dish d in menu)
            {
                var o = new Dictionary<string, object>();
                o["name"] = d.Name; o["category"] = d.Category; o["price"] = d.Price.ToString("0.00");
                o["stock"] = d.Stock; o["showWhenSoldOut"] = d.ShowWhenSoldOut;
                o["status"] = d.Stock < 0 ? Lang.Tr("不限量", "Unlimited") : d.Stock == 0 ? (d.ShowWhenSoldOut ? Lang.Tr("售罄（显示）", "Sold out (visible)") : Lang.Tr("售罄（已隐藏）", "Sold out (hidden)")) : d.Stock < 5 ? Lang.Tr("低库存", "Low stock") : Lang.Tr("正常", "Normal");
                dishes.Add(o);
            }
            var r = new Dictionary<string, object>();
            r["ok"] = true;
            r["dishes"] = dishes;
            return Encoding.UTF8.GetString(WebServer.Json(r));
        }

        // 保存库存：dishes[{name,stock,showWhenSoldOut}]，与本机「保存库存」同一条路。
        internal string WebInventorySave(string body)
        {
            var stocks = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var modes = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            foreach (var x in AsList(WebServer.Parse(body), "dishes"))
            {
                var o = x as Dictionary<string, object>;
                if (o == null) continue;
                string name = WebServer.Str(o, "name").Trim(); if (name.Length == 0) continue;
                stocks[name] = Math.Max(-1, WebServer.Int(o, "stock", -1));
                modes[name] = WebServer.Bool(o, "showWhenSoldOut");
            }
            if (!SaveInventory(stocks, modes)) return ErrJson("保存库存失败，请检查数据库权限");
            return OkJson("库存已保存，点餐端和收银端已同步");
        }

        // ===== 国内收款（微信 / 支付宝 / 云闪付） =====

        // 当前配置，键同 DomesticPayFromRequest；密钥只回掩码。
        internal string WebPaymentDomesticState()
        {
            PayConfig c = PayConfig.Load();
            Func<string, string> mask = v => string.IsNullOrEmpty(v) ? "" : PaySecretMask;
            var d = new Dictionary<string, object>();
            d["ok"] = true;
            d["wxEnabled"] = c.WxEnabled; d["wxMchId"] = c.WxMchId; d["wxAppId"] = c.WxAppId; d["wxSerialNo"] = c.WxSerialNo;
            d["wxApiV3Key"] = mask(c.WxApiV3Key); d["wxNotifyUrl"] = c.WxNotifyUrl;
            d["wxQrEnabled"] = c.WxQrEnabled; d["wxCodeEnabled"] = c.WxCodeEnabled;
            d["wxPrivateKey"] = mask(c.WxPrivateKey); d["wxPlatformPublicKey"] = mask(c.WxPlatformPublicKey);
            d["aliEnabled"] = c.AliEnabled; d["aliAppId"] = c.AliAppId; d["aliNotifyUrl"] = c.AliNotifyUrl;
            d["aliQrEnabled"] = c.AliQrEnabled; d["aliCodeEnabled"] = c.AliCodeEnabled;
            d["aliPrivateKey"] = mask(c.AliPrivateKey); d["aliPublicKey"] = mask(c.AliPublicKey);
            d["upEnabled"] = c.UpEnabled; d["upMerchantId"] = c.UpMerchantId; d["upCertId"] = c.UpCertId; d["upGateway"] = c.UpGateway;
            d["upNotifyUrl"] = c.UpNotifyUrl; d["upReturnUrl"] = c.UpReturnUrl; d["upQrEnabled"] = c.UpQrEnabled;
            d["upPrivateKey"] = mask(c.UpPrivateKey); d["upPfxBase64"] = mask(c.UpPfxBase64);
            d["upPfxPassword"] = mask(c.UpPfxPassword); d["upPublicKey"] = mask(c.UpPublicKey);
            d["savedAt"] = Store.Get("PAY_CN_SAVED_AT", "");
            return Encoding.UTF8.GetString(WebServer.Json(d));
        }

        internal string WebPaymentDomesticSave(string body) { return SaveOrTestDomestic(WebServer.Parse(body), true); }

        internal string WebPaymentDomesticTest(string body) { return SaveOrTestDomestic(WebServer.Parse(body), false); }

        // 后台试下单：{provider wx/ali/up, amount, description} → 收款码。是否付款仍由轮询确定。
        internal string WebPaymentDomesticCheckout(string body)
        {
            var req = WebServer.Parse(body);
            string provider = WebServer.Str(req, "provider").Trim().ToLowerInvariant();
            decimal amount;
            decimal.TryParse(WebServer.Str(req, "amount"), out amount);
            // As PaymentCenter.Checkout: a missing or bad amount tests with 1 yuan.
            if (amount <= 0) amount = 1;
            string desc = WebServer.Str(req, "description").Trim();
            if (desc.Length == 0) desc = Lang.Tr("自助点餐", "Self-Service Ordering");
            string orderNo = "CN" + DateTime.Now.ToString("yyyyMMddHHmmssfff");
            int fen = (int)Math.Round(amount * 100m, MidpointRounding.AwayFromZero);
            PayConfig c = PayConfig.Load();
            string qr = null, err;
            if (provider == "wx") PayApi.WxNativeOrder(c, orderNo, fen, desc, out qr, out err);
            else if (provider == "ali") PayApi.AliPreCreate(c, orderNo, amount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture), desc, out qr, out err);
            else if (provider == "up") PayApi.UpPreCreate(c, orderNo, fen, desc, out qr, out err);
            else return ErrJson("未知的支付渠道：" + provider);
            if (err != null || string.IsNullOrEmpty(qr))
            {
                var e = new Dictionary<string, object>();
                e["ok"] = false; e["msg"] = Lang.Tr("创建收款码失败：", "Failed to create payment QR: ") + err; e["code"] = ExtractPaymentCode(err);
                return Encoding.UTF8.GetString(WebServer.Json(e));
            }
            var r = new Dictionary<string, object>();
            r["ok"] = true;
            r["orderNo"] = orderNo;
            r["qr"] = qr;
            r["image"] = QrPngData(qr);
            return Encoding.UTF8.GetString(WebServer.Json(r));
        }

        // pool：云闪付后台通知，只做验签（已付状态仍以支付窗口轮询为准）。
        internal string WebPaymentUpNotify(string body)
        {
            try
            {
                if (!PayApi.UpVerifyNotification(body, PayConfig.Load().UpPublicKey)) return ErrJson("云闪付通知验签失败");
                return OkJson("云闪付通知验签通过");
            }
            catch (Exception ex) { return ErrJson(ex.Message); }
        }
    }
}
