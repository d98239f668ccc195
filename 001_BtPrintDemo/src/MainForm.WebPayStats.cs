/*
 * Serves the web admin's JSON-string replies and builds the sales statistics page of the main
 * form. Payment-config requests are read into a stored PayConfig, where masked or blank secrets
 * keep their old value; the result is validated and then only checked or also saved. Payment
 * Center calls parse the JSON, hand it to PaymentCenter and serialize the reply back to UTF-8
 * text. Licence handlers forward requests to the manufacturer server through LicenseApi, reshape
 * its answers and turn QR payloads into PNG data URIs. RefreshStats reloads all orders, splits
 * them into today, week and month, and rebuilds every card on _statsHost, which BuildStatsPanel
 * must create first.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace BtPrintDemo {
    /// <summary>
    /// System self-ordering application (WinForms UI + HTTP services + Bluetooth printing hardware)
    /// Partial class: statistics pages + web payment gateway
    /// </summary>
    public sealed partial class MainForm {
        // ===== Web payment gateway API =====

        /// <summary>Extract standard error code or shortened reason from the WeChat/Alipay raw error string (if not found, returns empty string)</summary>
        private static string ExtractPaymentCode(string detail) {
            // A null detail becomes empty so IndexOf can run. Codes are tried in list order and
            // the first one found anywhere in the text wins, ignoring case. For example, "err:
            // acq.trade_not_exist" returns "ACQ.TRADE_NOT_EXIST" in the list's own casing.
            string text = detail ?? "";
            string[] knownCodes = { "ACQ.TRADE_NOT_EXIST", "ACQ.ACCESS_FORBIDDEN", "ORDER_NOT_EXIST", "PARAM_ERROR", "SIGN_ERROR", "APPID_NOT_EXIST", "MCHID_NOT_EXIST" };
            foreach (string code in knownCodes) {
                if (text.IndexOf(code, StringComparison.OrdinalIgnoreCase) >= 0) return code;
            }
            return "";
        }

        // ===== China-only configuration endpoints: WeChat Pay / Alipay / UnionPay =====

        private static string SaveOrTestDomestic(Dictionary<string, object> req, bool save) {
            // The save flag picks between a dry-run check and a real save. Validation always runs
            // first, so a config with any reported problem is never written. Problems are counted
            // and joined with a full-width semicolon into one message.
            PayConfig cfg = DomesticPayFromRequest(req);
            List<string> errs = cfg.Validate();
            if (errs.Count > 0)
                return ErrJson(Lang.Tr("发现 " + errs.Count + " 处配置问题：", "Found " + errs.Count + " configuration problem(s): ") + string.Join("；", errs.ToArray()));
            // In test mode a valid config returns success here and nothing is persisted.
            if (!save) return OkJson("中国支付配置校验通过；保存后即可用于顾客扫码支付");
            string saveError;
            // On a save failure the reason from PayConfig.Save is appended to the localized
            // prefix.
            if (!cfg.Save(out saveError))
            {
                return ErrJson(Lang.Tr("中国支付配置保存失败：", "Failed to save China payment settings: ") + saveError);
            }
            // The local save time is stored only after Save succeeds, so it marks the last
            // successful save.
            Store.Set("PAY_CN_SAVED_AT", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            return OkJson("中国支付配置已保存并通过校验");
        }

        private static PayConfig DomesticPayFromRequest(Dictionary<string, object> req) {
            // Starts from the stored config so that values the request does not override survive.
            // Plain text fields are always taken from the request and trimmed. The QR and code
            // toggles change only when their key is present, so omitting them keeps the stored
            // setting.
            PayConfig cfg = PayConfig.Load();
            cfg.WxEnabled = WebServer.Bool(req, "wxEnabled");
            cfg.WxMchId = WebServer.Str(req, "wxMchId").Trim();
            cfg.WxAppId = WebServer.Str(req, "wxAppId").Trim();
            cfg.WxSerialNo = WebServer.Str(req, "wxSerialNo").Trim();
            // Each secret goes through KeepDomesticSecret, so the masked value the page shows back
            // does not overwrite the real stored key.
            cfg.WxApiV3Key = KeepDomesticSecret(req, "wxApiV3Key", cfg.WxApiV3Key);
            cfg.WxNotifyUrl = WebServer.Str(req, "wxNotifyUrl").Trim();
            if (req.ContainsKey("wxQrEnabled")) cfg.WxQrEnabled = WebServer.Bool(req, "wxQrEnabled");
            if (req.ContainsKey("wxCodeEnabled")) cfg.WxCodeEnabled = WebServer.Bool(req, "wxCodeEnabled");
            cfg.WxPrivateKey = KeepDomesticSecret(req, "wxPrivateKey", cfg.WxPrivateKey);
            cfg.WxPlatformPublicKey = KeepDomesticSecret(req, "wxPlatformPublicKey", cfg.WxPlatformPublicKey);

            cfg.AliEnabled = WebServer.Bool(req, "aliEnabled");
            cfg.AliAppId = WebServer.Str(req, "aliAppId").Trim();
            cfg.AliNotifyUrl = WebServer.Str(req, "aliNotifyUrl").Trim();
            if (req.ContainsKey("aliQrEnabled")) cfg.AliQrEnabled = WebServer.Bool(req, "aliQrEnabled");
            if (req.ContainsKey("aliCodeEnabled")) cfg.AliCodeEnabled = WebServer.Bool(req, "aliCodeEnabled");
            cfg.AliPrivateKey = KeepDomesticSecret(req, "aliPrivateKey", cfg.AliPrivateKey);
            cfg.AliPublicKey = KeepDomesticSecret(req, "aliPublicKey", cfg.AliPublicKey);

            cfg.UpEnabled = WebServer.Bool(req, "upEnabled");
            cfg.UpMerchantId = WebServer.Str(req, "upMerchantId").Trim();
            cfg.UpCertId = WebServer.Str(req, "upCertId").Trim();
            cfg.UpGateway = WebServer.Str(req, "upGateway").Trim();
            cfg.UpNotifyUrl = WebServer.Str(req, "upNotifyUrl").Trim();
            cfg.UpReturnUrl = WebServer.Str(req, "upReturnUrl").Trim();
            if (req.ContainsKey("upQrEnabled")) cfg.UpQrEnabled = WebServer.Bool(req, "upQrEnabled");
            // A blank UnionPay gateway falls back to a fixed default gateway address, so a saved
            // config never has an empty gateway.
            if (cfg.UpGateway.Length == 0) cfg.UpGateway = "https://gateway.95516.com/gateway/api/backTransReq.do";
            cfg.UpPrivateKey = KeepDomesticSecret(req, "upPrivateKey", cfg.UpPrivateKey);
            cfg.UpPfxBase64 = KeepDomesticSecret(req, "upPfxBase64", cfg.UpPfxBase64);
            cfg.UpPfxPassword = KeepDomesticSecret(req, "upPfxPassword", cfg.UpPfxPassword);
            cfg.UpPublicKey = KeepDomesticSecret(req, "upPublicKey", cfg.UpPublicKey);
            return cfg;
        }

        // Secret submitted as mask or empty means "not modified", otherwise saved as a new value
        private static string KeepDomesticSecret(Dictionary<string, object> req, string key, string oldValue) {
            // The value is trimmed before the checks, so a whitespace-only submission also counts
            // as unchanged. A null stored value comes back as "". As a result, a stored secret
            // cannot be erased by sending a blank value.
            string v = WebServer.Str(req, key).Trim();
            if (v.Length == 0 || v == PaySecretMask) return oldValue ?? "";
            return v;
        }

        // ===== Payment Center (PaymentCenter) open external interface =====
        internal string WebPaymentState() {
            // Every Payment Center wrapper below follows the same steps: parse the JSON if any,
            // delegate to PaymentCenter, then serialize the returned object to a UTF-8 string.
            return System.Text.Encoding.UTF8.GetString(WebServer.Json(PaymentCenter.State()));
        }

        internal string WebPaymentSave(string json) {
            return System.Text.Encoding.UTF8.GetString(WebServer.Json(PaymentCenter.Save(WebServer.Parse(json))));
        }

        internal string WebPaymentTest(string json) {
            return System.Text.Encoding.UTF8.GetString(WebServer.Json(PaymentCenter.Test(WebServer.Parse(json))));
        }

        internal string WebPaymentCheckout(string json) {
            return System.Text.Encoding.UTF8.GetString(WebServer.Json(PaymentCenter.Checkout(WebServer.Parse(json))));
        }

        internal string WebPaymentQuery(string json) {
            // Only the provider and orderNo fields of the request are used for the provider query.
            Dictionary<string, object> req = WebServer.Parse(json);
            return System.Text.Encoding.UTF8.GetString(WebServer.Json(PaymentCenter.QueryProvider(
                WebServer.Str(req, "provider"), WebServer.Str(req, "orderNo"))));
        }

        internal string WebPaymentOrders() {
            return System.Text.Encoding.UTF8.GetString(WebServer.Json(PaymentCenter.Orders()));
        }

        internal string WebPaymentWebhook(string provider, string body, Dictionary<string, string> headers) {
            // The webhook body and headers are passed through raw, without JSON parsing, so
            // PaymentCenter sees them exactly as received.
            return System.Text.Encoding.UTF8.GetString(WebServer.Json(PaymentCenter.Webhook(provider, body, headers)));
        }

        // ===== Manufacturer service authorization =====

        // Manufacturer cloud authorization: local activation entry is closed, authorization goes through the manufacturer server
        internal string WebLicActivate() {
            // Always answers ok=false with a fixed message and makes no server call.
            var r = new Dictionary<string, object>(); r["ok"] = false; r["msg"] = "本机激活入口已关闭，请通过厂家授权服务器授权"; return Encoding.UTF8.GetString(WebServer.Json(r));
        }
        internal string WebLicPlans() {
            var nv = new Dictionary<string, object>();
            // Sends an empty request with a timeout argument of 5000. A null result is treated as
            // the server being unreachable. When ok is false, the server's msg is used if it is
            // non-empty, otherwise a generic fallback.
            Dictionary<string, object> res = LicenseApi.Post("/api/plans", nv, 5000);
            if (res == null) return ErrJson("无法连接厂家授权服务，请先启动授权服务器");
            if (!WebServer.Bool(res, "ok")) return ErrJson(WebServer.Str(res, "msg").Length > 0 ? WebServer.Str(res, "msg") : "厂家授权服务返回异常");
            var r = new Dictionary<string, object>();
            r["ok"] = true;
            // The server's plans value is passed through unchanged; an empty list stands in when
            // the key is missing.
            r["plans"] = res.ContainsKey("plans") ? res["plans"] : new List<object>();
            r["wxOk"] = WebServer.Bool(res, "wxOk");
            r["aliOk"] = WebServer.Bool(res, "aliOk");
            r["testMode"] = WebServer.Bool(res, "testMode");
            r["payStatus"] = WebServer.Str(res, "payStatus");
            r["lifetime"] = Lic.IsLifetime;
            // For a lifetime licence the plans are replaced with an empty list after copying, so
            // the page offers nothing to buy, and an explanatory msg is added.
            if (Lic.IsLifetime) { r["plans"] = new List<object>(); r["msg"] = "本机已是终身授权版，无需续费"; }
            return Encoding.UTF8.GetString(WebServer.Json(r));
        }

        internal string WebLicOrder(string json) {
            // Lifetime machines are rejected before the request is even parsed.
            if (Lic.IsLifetime) return ErrJson("本机已是终身授权版，无需再次购买年限");
            Dictionary<string, object> req = WebServer.Parse(json);
            // A missing plan defaults to 0 and is sent to the server unchanged.
            int plan = WebServer.Int(req, "plan", 0);
            var nvW = new Dictionary<string, object>(); nvW["code"] = MachineInfo.Code(); nvW["plan"] = plan; nvW["method"] = "wx";
            var nvA = new Dictionary<string, object>(); nvA["code"] = MachineInfo.Code(); nvA["plan"] = plan; nvA["method"] = "ali";
            // Two orders are created one after the other, one per payment method, each carrying
            // this machine's code. A method counts as usable only if its reply exists, has ok set
            // and has a non-empty qr.
            Dictionary<string, object> resW = LicenseApi.Post("/api/order", nvW, 6000);
            Dictionary<string, object> resA = LicenseApi.Post("/api/order", nvA, 6000);
            bool okW = resW != null && WebServer.Bool(resW, "ok") && WebServer.Str(resW, "qr").Length > 0;
            bool okA = resA != null && WebServer.Bool(resA, "ok") && WebServer.Str(resA, "qr").Length > 0;
            // The call succeeds if at least one method works. The failed side gets empty strings
            // and a false flag, so the page can show just the working QR.
            if (!okW && !okA) return ErrJson("生成授权二维码失败，请检查授权服务状态");
            var r = new Dictionary<string, object>();
            r["ok"] = true;
            r["wxOrder"] = okW ? WebServer.Str(resW, "orderNo") : "";
            r["aliOrder"] = okA ? WebServer.Str(resA, "orderNo") : "";
            // Both the rendered PNG data URI and the raw qr text are returned. If rendering fails,
            // the image is "" while the method's ok flag stays true.
            r["wxImage"] = okW ? QrPngData(WebServer.Str(resW, "qr")) : "";
            r["aliImage"] = okA ? QrPngData(WebServer.Str(resA, "qr")) : "";
            r["wxQr"] = okW ? WebServer.Str(resW, "qr") : "";
            r["aliQr"] = okA ? WebServer.Str(resA, "qr") : "";
            r["wxOk"] = okW;
            r["aliOk"] = okA;
            r["msg"] = "二维码已生成，请扫码支付";
            return Encoding.UTF8.GetString(WebServer.Json(r));
        }

        internal string WebLicStatus(string json) {
            Dictionary<string, object> req = WebServer.Parse(json);
            var orders = new List<string>();
            // Order numbers are trimmed, empty entries are dropped and duplicates are skipped, so
            // each order is queried once. For example, ["A1", " A1 ", ""] becomes ["A1"].
            foreach (object item in AsList(req, "orders")) {
                string text = Convert.ToString(item).Trim();
                if (text.Length > 0 && !orders.Contains(text)) orders.Add(text);
            }
            if (orders.Count == 0) return ErrJson("缺少授权订单号");
            // Orders are checked in the submitted order. The first one the server reports as paid
            // ends the loop, and later orders are not queried.
            foreach (string orderNo in orders) {
                var nv = new Dictionary<string, object>(); nv["orderNo"] = orderNo;
                Dictionary<string, object> res = LicenseApi.Post("/api/order/status", nv, 5000);
                if (res != null && WebServer.Bool(res, "ok") && WebServer.Bool(res, "paid")) {
                    // Only after the manufacturer server confirms payment
                    Lic.ReportNow();
                    // The reply copies orderNo, plan, amount and expire from the server's answer
                    // as strings.
                    var ok = new Dictionary<string, object>(); ok["ok"] = true; ok["paid"] = true;
                    ok["orderNo"] = WebServer.Str(res, "orderNo"); ok["plan"] = WebServer.Str(res, "plan");
                    ok["amount"] = WebServer.Str(res, "amount"); ok["expire"] = WebServer.Str(res, "expire");
                    return Encoding.UTF8.GetString(WebServer.Json(ok));
                }
            }
            // No paid order, including the case where every status call failed or returned null,
            // still answers ok=true with paid=false, so the page can keep polling.
            var r = new Dictionary<string, object>(); r["ok"] = true; r["paid"] = false;
            return Encoding.UTF8.GetString(WebServer.Json(r));
        }

        // Text → PNG QR code data: URI (reused render module)
        private static string QrPngData(string text) {
            try {
                // Renders with arguments 360 and 3. Any exception during rendering or PNG encoding
                // yields "" rather than failing the whole licence reply.
                using (Image img = QrCode.Render(text, 360, 3)) {
                    using (var ms = new System.IO.MemoryStream()) {
                        img.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                        return "data:image/png;base64," + Convert.ToBase64String(ms.ToArray());
                    }
                }
            } catch { return ""; }
        }

        private static string OkJson(string msg) {
            // The message passes through Loc.Disp, so callers that already built text with Lang.Tr
            // have it processed by both.
            var r = new Dictionary<string, object>(); r["ok"] = true; r["msg"] = Loc.Disp(msg);
            return Encoding.UTF8.GetString(WebServer.Json(r));
        }

        private static string ErrJson(string msg) {
            var r = new Dictionary<string, object>(); r["ok"] = false; r["msg"] = Loc.Disp(msg);
            return Encoding.UTF8.GetString(WebServer.Json(r));
        }

        // ===== Sales Statistics page: Today/This Week/This Month + Best Selling/Profit + Payment Ranking =====

        private Panel BuildStatsPanel() {
            // The outer host starts hidden and scrolls. The inner _statsHost is docked to the top
            // with an explicit height, which gives AutoScroll something taller than the view.
            // RefreshStats later resets that height.
            Panel host = new Panel();
            host.Dock = DockStyle.Fill;
            host.Margin = new Padding(0);
            host.BackColor = Palette.Page;
            host.Visible = false;
            host.AutoScroll = true;
            _statsHost = new Panel();
            _statsHost.Dock = DockStyle.Top;
            _statsHost.Height = S(1620);
            _statsHost.BackColor = Palette.Page;
            host.Controls.Add(_statsHost);
            return host;
        }

        // Rebuild the entire statistics page each time refreshed: read the latest orders, rebuild cards
        internal void RefreshStats() {
            // Does nothing until BuildStatsPanel has created _statsHost.
            if (_statsHost == null) return;
            // All orders are loaded once and sliced into three periods; each period gets its own
            // summary and per-dish list against the current menu.
            List<OrderRec> all = Stats.Load();
            List<OrderRec> todayList = Stats.Today(all);
            List<OrderRec> weekList = Stats.ThisWeek(all);
            List<OrderRec> monthList = Stats.ThisMonth(all);
            Summary todaySum = Stats.Sum(todayList);
            Summary weekSum = Stats.Sum(weekList);
            Summary monthSum = Stats.Sum(monthList);
            List<Dish> menu = new List<Dish>();
            List<string> categories = new List<string>();
            LocalDb.LoadMenu(menu, categories);
            List<Stats.DishSaleStat> todayDishes = Stats.ByDish(todayList, menu);
            List<Stats.DishSaleStat> weekDishes = Stats.ByDish(weekList, menu);
            List<Stats.DishSaleStat> monthDishes = Stats.ByDish(monthList, menu);
            // Profit ranking is derived from the month list only. The top-seller insight below
            // takes monthDishes[0], so it depends on the order Stats.ByDish returns.
            List<Stats.DishSaleStat> profitSorted = Stats.SortByProfit(monthDishes);

            _statsHost.SuspendLayout();
            // Old children are disposed before Clear, because Clear only removes controls without
            // releasing them. This also drops the previous refresh button along with its click
            // handler.
            DisposeChildren(_statsHost);
            _statsHost.Controls.Clear();
            _statsHost.Height = S(2450);
            // y is the vertical layout cursor. Each row is placed at y, and y then advances by a
            // fixed scaled step: 90, 410, 570 and 510 units.
            int pad = S(28);
            int y = S(28);

            // Page Header + Refresh
            Label title = new Label();
            title.Text = Loc.Disp("营业统计");
            title.Font = F(34, FontStyle.Bold);
            title.ForeColor = Palette.Text;
            title.AutoSize = true;
            title.Location = new Point(pad, y);
            _statsHost.Controls.Add(title);
            Label updated = new Label();
            updated.Text = Lang.Tr("数据更新于 " + DateTime.Now.ToString("HH:mm:ss") + " · 成本按菜品管理中录入的成本估算", "Updated " + DateTime.Now.ToString("HH:mm:ss") + " · Cost is estimated from the entered dish costs");
            updated.Font = F(19);
            updated.ForeColor = Palette.TextSub;
            updated.AutoSize = true;
            updated.Location = new Point(pad + S(210), y + S(14));
            _statsHost.Controls.Add(updated);
            RoundButton refreshBtn = MkSmallBtn(Loc.Disp("刷新数据"), S(800), y - S(6), S(220), S(70));
            refreshBtn.BaseColor = Palette.Page;
            refreshBtn.TextColor = Palette.Text;
            refreshBtn.BorderColor = Palette.Line;
            // The refresh button calls RefreshStats again, which rebuilds the whole page including
            // this button.
            refreshBtn.Click += delegate { RefreshStats(); };
            _statsHost.Controls.Add(refreshBtn);
            y += S(90);

            // Three equal columns start at pad + (cardW + gap) * i. In unscaled units that is 28,
            // 372 and 716.
            int cardW = S(324), gap = S(20);
            AddSummaryCard(pad, y, cardW, Loc.Disp("今日"), todaySum, todayDishes);
            AddSummaryCard(pad + cardW + gap, y, cardW, Loc.Disp("本周"), weekSum, weekDishes);
            AddSummaryCard(pad + (cardW + gap) * 2, y, cardW, Loc.Disp("本月"), monthSum, monthDishes);
            y += S(410);

            // Best-selling Top 8 (This Month) / Best-profit Top 8 (This Month) / Payment Methods (This Month)
            Panel topBox = MkStatCard(pad, y, cardW, S(530), Loc.Disp("销量 Top 8（本月）"));
            AddDishRanking(topBox, monthDishes, false, 8);
            _statsHost.Controls.Add(topBox);
            Panel profitBox = MkStatCard(pad + cardW + gap, y, cardW, S(530), Loc.Disp("毛利 Top 8（本月）"));
            AddDishRanking(profitBox, profitSorted, true, 8);
            _statsHost.Controls.Add(profitBox);
            List<Stats.PayStat> pays = Stats.ByPay(monthList);
            Panel payBox = MkStatCard(pad + (cardW + gap) * 2, y, cardW, S(530), Loc.Disp("支付方式（本月）"));
            AddPayRanking(payBox, pays);
            _statsHost.Controls.Add(payBox);
            y += S(570);

            // This Month Classification/Period Trend
            List<Stats.DishSaleStat> cats = AggregateCategories(monthDishes);
            Panel catBox = MkStatCard(pad, y, S(510), S(470), Loc.Disp("分类销售（本月）"));
            AddCategoryRanking(catBox, cats);
            _statsHost.Controls.Add(catBox);
            Panel hourBox = MkStatCard(pad + S(530), y, S(510), S(470), Loc.Disp("时段趋势（本月）"));
            // The hour list is computed here for the chart and again below for the peak-hour
            // insight.
            AddHourChart(hourBox, Stats.ByHour(monthList));
            _statsHost.Controls.Add(hourBox);
            y += S(510);

            // Management Insights: Missing Cost/Best Seller/Best Profit/Peak Hour recommendations
            int missingCost = 0;
            // A cost of zero or less counts as not entered.
            foreach (Dish d in menu) if (d.Cost <= 0m) missingCost++;
            Stats.DishSaleStat bestQty = monthDishes.Count > 0 ? monthDishes[0] : null;
            Stats.DishSaleStat bestProfit = profitSorted.Count > 0 ? profitSorted[0] : null;
            List<Stats.HourStat> hours = Stats.ByHour(monthList);
            int bestHour = 0;
            // bestAmt starts at -1 so the first hour is always taken, even with zero sales. The
            // strict > keeps the earliest listed hour on ties. The peak line is shown only if
            // bestAmt ends above 0, and hour 23 prints as "23:00–24:00".
            decimal bestAmt = -1m;
            foreach (Stats.HourStat h in hours) if (h.Amount > bestAmt) { bestAmt = h.Amount; bestHour = h.Hour; }
            Panel insightBox = MkStatCard(pad, y, S(1040), S(240), Loc.Disp("经营建议与成本提醒"));
            // The Chinese and English versions are built in full and handed to Lang.Tr. Top profit
            // is shown only when that dish has a configured cost; otherwise the text asks for
            // costs.
            string line = Lang.Tr(
                "本月畅销第一：" + (bestQty != null ? bestQty.Name + " · " + bestQty.Qty + " 份" : "暂无数据")
                + "\r\n本月毛利第一：" + (bestProfit != null && bestProfit.CostConfigured ? (bestProfit.Name + " · 毛利 ¥" + ReceiptBuilder.Money(bestProfit.Profit)) : "请先录入菜品成本")
                + "\r\n本月高峰时段：" + (bestAmt > 0 ? (bestHour.ToString("00") + ":00–" + (bestHour + 1).ToString("00") + ":00 · ¥" + ReceiptBuilder.Money(bestAmt)) : "暂无数据")
                + "\r\n" + (missingCost > 0 ? "还有 " + missingCost + " 个菜品未录入成本，毛利分析会偏高；建议在菜品管理补齐成本。" : "全部菜品已录入成本，毛利数据完整。"),
                "Top seller: " + (bestQty != null ? bestQty.Name + " · " + bestQty.Qty + " pcs" : "no data")
                + "\r\nTop profit: " + (bestProfit != null && bestProfit.CostConfigured ? bestProfit.Name + " · ¥" + ReceiptBuilder.Money(bestProfit.Profit) : "enter dish costs first")
                + "\r\nPeak hour: " + (bestAmt > 0 ? (bestHour.ToString("00") + ":00–" + (bestHour + 1).ToString("00") + ":00 · ¥" + ReceiptBuilder.Money(bestAmt)) : "no data")
                + "\r\n" + (missingCost > 0 ? (missingCost + " dishes have no cost. Enter costs in Dish Management for accurate profit.") : "All dishes have costs; profit analysis is complete."));
            Label insightLabel = new Label();
            insightLabel.Text = line;
            insightLabel.Font = F(21);
            insightLabel.ForeColor = Palette.Text;
            insightLabel.AutoSize = false;
            // The size is fixed and AutoSize is off, so the four CRLF-separated lines stay inside
            // the insight card.
            insightLabel.Size = new Size(S(990), S(155));
            insightLabel.Location = new Point(S(22), S(62));
            insightBox.Controls.Add(insightLabel);
            _statsHost.Controls.Add(insightBox);
            Label note = new Label();
            note.Text = Lang.Tr("营业额已扣除成功退款；未收款订单不计入。成本与毛利为按当前菜品成本估算，仅供参考。", "Revenue is net of successful refunds. Unpaid orders are excluded. Cost and profit are estimates based on current dish costs.");
            note.Font = F(19);
            note.ForeColor = Palette.TextSub;
            note.AutoSize = true;
            // The note is placed 260 units below the card's top, which is just under the 240-unit
            // insight card.
            note.Location = new Point(pad, y + S(260));
            _statsHost.Controls.Add(note);

            _statsHost.ResumeLayout();
        }

        // Summarize sales by category (category name read from dish's Category)
        private static List<Stats.DishSaleStat> AggregateCategories(IEnumerable<Stats.DishSaleStat> dishes) {
            // Keys ignore case, so "Drinks" and "drinks" merge under whichever spelling appears
            // first. A null or empty category is grouped under a fixed uncategorized label.
            Dictionary<string, Stats.DishSaleStat> cats = new Dictionary<string, Stats.DishSaleStat>(StringComparer.OrdinalIgnoreCase);
            foreach (Stats.DishSaleStat d in dishes) {
                string key = string.IsNullOrEmpty(d.Category) ? "未分类" : d.Category;
                Stats.DishSaleStat c;
                // The first dish in a category creates a fresh aggregate named after the key;
                // later dishes add to it.
                if (!cats.TryGetValue(key, out c)) { c = new Stats.DishSaleStat(); c.Name = key; cats[key] = c; }
                c.Qty += d.Qty;
                c.Amount += d.Amount;
                c.Cost += d.Cost;
                // A category counts as having costs as soon as any one of its dishes does.
                c.CostConfigured = c.CostConfigured || d.CostConfigured;
            }
            List<Stats.DishSaleStat> list = new List<Stats.DishSaleStat>(cats.Values);
            // Sorted by amount, highest first. This order drives both the category list and its
            // bars.
            list.Sort(delegate (Stats.DishSaleStat a, Stats.DishSaleStat b) { return b.Amount.CompareTo(a.Amount); });
            return list;
        }

        private void AddDishRanking(Panel card, IList<Stats.DishSaleStat> list, bool showProfit, int limit) {
            int y = S(64);
            // An empty list shows a single placeholder instead of rows.
            if (list.Count == 0) {
                card.Controls.Add(MkEmpty(Loc.Disp("本月还没有订单"), S(22), y));
                return;
            }
            int rank = 1;
            foreach (Stats.DishSaleStat d in list) {
                // Stops after limit rows, e.g. 8, even if more dishes follow.
                if (rank > limit) break;
                Label no = new Label();
                no.Text = rank + ". " + d.Name;
                no.Font = F(19, FontStyle.Bold);
                no.ForeColor = Palette.Text;
                no.AutoEllipsis = true;
                no.AutoSize = false;
                no.Size = new Size(S(188), S(32));
                no.Location = new Point(S(18), y);
                card.Controls.Add(no);
                Label val = new Label();
                // On the profit card, a dish without a cost shows a cost-missing label. On the
                // sales card, it repeats the amount instead of a profit.
                string extra = showProfit
                    ? (d.CostConfigured ? ("利 ¥" + ReceiptBuilder.Money(d.Profit)) : "成本未录入")
                    : (d.CostConfigured ? ("利 ¥" + ReceiptBuilder.Money(d.Profit)) : ("¥" + ReceiptBuilder.Money(d.Amount)));
                val.Text = d.Qty + Lang.Tr("份 ", "pcs ") + "¥" + ReceiptBuilder.Money(d.Amount) + " · " + extra;
                val.Font = F(16);
                // Profit rows are drawn in green and sales rows in the palette red, so the two
                // cards can be told apart.
                val.ForeColor = showProfit ? Color.FromArgb(20, 140, 80) : Palette.Red;
                val.AutoSize = false;
                val.TextAlign = ContentAlignment.MiddleRight;
                val.AutoEllipsis = true;
                val.Size = new Size(S(122), S(32));
                val.Location = new Point(S(188), y + S(1));
                card.Controls.Add(val);
                y += S(54);
                rank++;
            }
        }

        private void AddPayRanking(Panel card, IList<Stats.PayStat> pays) {
            int y = S(64);
            if (pays.Count == 0) {
                card.Controls.Add(MkEmpty(Loc.Disp("本月还没有订单"), S(22), y));
                return;
            }
            decimal total = 0m;
            // Shares are taken of the sum over all listed methods. A zero total shows 0% to avoid
            // dividing by zero.
            foreach (Stats.PayStat p in pays) total += p.Amount;
            foreach (Stats.PayStat p in pays) {
                Label nm = new Label();
                nm.Text = Loc.Disp(p.Name);
                nm.Font = F(18);
                nm.ForeColor = Palette.Text;
                nm.AutoEllipsis = true;
                nm.AutoSize = false;
                nm.Size = new Size(S(160), S(30));
                nm.Location = new Point(S(18), y);
                card.Controls.Add(nm);
                Label val = new Label();
                // Math.Round on a decimal rounds halves to even. For example, 50 out of 120 is
                // 41.67, shown as 42%. The shares can add up to slightly more or less than 100.
                val.Text = p.Orders + Lang.Tr("笔  ¥", " orders  ¥") + ReceiptBuilder.Money(p.Amount) + " · " + (total > 0 ? (Math.Round(p.Amount * 100 / total) + "%") : "0%");
                val.Font = F(17, FontStyle.Bold);
                val.ForeColor = Palette.Red;
                val.TextAlign = ContentAlignment.MiddleRight;
                val.AutoSize = false;
                val.Size = new Size(S(150), S(30));
                val.Location = new Point(S(156), y);
                card.Controls.Add(val);
                y += S(54);
            }
        }

        private void AddCategoryRanking(Panel card, IList<Stats.DishSaleStat> list) {
            int y = S(64);
            if (list.Count == 0) {
                card.Controls.Add(MkEmpty(Loc.Disp("本月还没有订单"), S(22), y));
                return;
            }
            decimal total = 0m;
            // The total over all categories scales each bar, so the bars show shares rather than
            // absolute amounts.
            foreach (Stats.DishSaleStat d in list) total += d.Amount;
            foreach (Stats.DishSaleStat d in list) {
                Label nm = new Label();
                nm.Text = d.Name;
                nm.Font = F(20, FontStyle.Bold);
                nm.ForeColor = Palette.Text;
                nm.AutoEllipsis = true;
                nm.AutoSize = false;
                nm.Size = new Size(S(220), S(32));
                nm.Location = new Point(S(22), y);
                card.Controls.Add(nm);
                Label val = new Label();
                val.Text = d.Qty + Lang.Tr("份  ¥", "pcs  ¥") + ReceiptBuilder.Money(d.Amount);
                val.Font = F(19);
                val.ForeColor = Palette.Red;
                val.TextAlign = ContentAlignment.MiddleRight;
                val.AutoSize = false;
                val.Size = new Size(S(242), S(32));
                val.Location = new Point(S(244), y);
                card.Controls.Add(val);
                Panel barBg = new Panel();
                barBg.BackColor = Color.FromArgb(240, 241, 244);
                barBg.Size = new Size(S(460), S(9));
                barBg.Location = new Point(S(22), y + S(38));
                card.Controls.Add(barBg);
                // The bar width is proportional to the category's share, truncated by the int
                // cast. For example, 150 out of 300 gives half of S(460). A zero-width bar is
                // skipped, and the bar sits at the left edge of its grey background.
                int barW = total > 0 ? (int)(S(460) * d.Amount / total) : 0;
                if (barW > 0) {
                    Panel bar = new Panel();
                    bar.BackColor = Palette.Red;
                    bar.Size = new Size(barW, S(9));
                    barBg.Controls.Add(bar);
                }
                y += S(70);
            }
        }
    }
}
