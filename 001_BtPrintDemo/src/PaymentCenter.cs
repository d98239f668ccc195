/*
 * Keeps payment-channel settings and a local order log for a kiosk, creates checkout sessions with
 * several payment services, and turns their callbacks or polled status into paid orders. Settings
 * are stored as "provider.field|value" lines, with secret-looking keys encrypted for the current
 * Windows user. Orders are stored as one JSON array. Both files are reread from disk on every
 * call. Checkout builds an order record, calls a channel adapter, renders the returned link or
 * code as a QR data URI and saves the order as pending. Webhook and the Query methods later mark
 * that order paid and, depending on its flow, call the license server or record a print-queue
 * note. The "tongshang" channel reuses the aggregate adapter by copying its keys onto "aggregate."
 * keys.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace BtPrintDemo
{
    /// <summary>
    /// 国际支付中台：统一保存渠道密钥、创建结账会话、接收 Webhook，并把支付成功映射到自助下单或授权续费流程。
    /// </summary>
    internal static class PaymentCenter
    {
        /// <summary>
        /// Placeholder that State and AggregateState send in place of any non-empty secret.
        /// SaveSecret and MergeProvider treat an incoming value equal to it as "keep the stored
        /// secret", so the admin form can be posted back without resending real keys.
        /// </summary>
        private const string Mask = "********";
        /// <summary>
        /// Shared serializer for the orders file, webhook bodies, extraJson and HTTP traffic.
        /// Deserialized JSON objects come back as Dictionary&lt;string, object&gt;, which is why
        /// Obj, PathValue and FirstDictionary all cast to that type and treat anything else as
        /// absent.
        /// </summary>
        private static readonly JavaScriptSerializer Js = new JavaScriptSerializer();
        /// <summary>
        /// Lock object used only by SaveOrder. It serializes that method's load-modify-write of the
        /// orders file. LoadValues, SaveValues and LoadOrders run outside it.
        /// </summary>
        private static readonly object Sync = new object();

        /// <summary>
        /// Combines Store.DataDir with "payments" and calls CreateDirectory on every access.
        /// ConfigFile, OrdersFile and their callers therefore never need to check that the folder
        /// exists before reading or writing.
        /// </summary>
        public static string PaymentsDir
        {
            get
            {
                string dir = Path.Combine(Store.DataDir, "payments");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        private static string ConfigFile { get { return Path.Combine(PaymentsDir, "config.txt"); } }
        private static string OrdersFile { get { return Path.Combine(PaymentsDir, "orders.json"); } }

        /// <summary>
        /// Builds the admin view model. It returns global settings with fallbacks, every provider's
        /// fields taken from Definitions with stored or default values, masked secrets, the 30
        /// newest orders and one webhook URL per provider. Values come fresh from disk on each
        /// call, so the result reflects the last SaveValues.
        /// </summary>
        public static Dictionary<string, object> State()
        {
            var cfg = LoadValues();
            var data = new Dictionary<string, object>();
            data["ok"] = true;
            data["providers"] = Definitions();
            data["global"] = new Dictionary<string, object>();
            // Reads back the dictionary just placed under "global" so it can be filled in place.
            // The object stored in data is the one being populated.
            var global = (Dictionary<string, object>)data["global"];
            global["publicBaseUrl"] = Get(cfg, "global.publicBaseUrl", "http://" + WebServer.BestIP() + ":" + WebPort());
            global["currency"] = Get(cfg, "global.currency", "usd");
            global["licenseServerUrl"] = Get(cfg, "global.licenseServerUrl", Lic.Server);
            // The license provider key is only ever reported as Mask or as an empty string, never
            // in clear.
            global["licenseProviderKey"] = MaskSecret(Get(cfg, "global.licenseProviderKey", ""));

            var cfgOut = new Dictionary<string, object>();
            foreach (var p in Definitions())
            {
                string id = Convert.ToString(p["id"]);
                var vals = new Dictionary<string, object>();
                foreach (var f in (List<Dictionary<string, object>>)p["fields"])
                {
                    string key = Convert.ToString(f["key"]);
                    bool secret = Convert.ToBoolean(f["secret"]);
                    // Config keys are the provider id and field key joined by a dot, such as
                    // "stripe.secretKey". A field with no stored value shows its default from
                    // Definitions, for example "0" for every "enabled" field.
                    string val = Get(cfg, id + "." + key, Convert.ToString(f["default"]));
                    vals[key] = secret ? MaskSecret(val) : val;
                }
                cfgOut[id] = vals;
            }
            data["config"] = cfgOut;
            data["orders"] = RecentOrders(30);
            // Webhook URLs are derived from the same stored base URL, or the same IP-and-port
            // fallback. They match the ones AsAggregateConfig and AggregateBaseBody generate for
            // notify_url.
            data["webhooks"] = WebhookUrls(Get(cfg, "global.publicBaseUrl", "http://" + WebServer.BestIP() + ":" + WebPort()));
            return data;
        }

        /// <summary>
        /// Merges an admin request into the stored config and writes it. The request holds an
        /// optional "global" object and a "providers" map keyed by provider id. It returns a fresh
        /// State so the response shows the saved, masked values.
        /// </summary>
        public static Dictionary<string, object> Save(Dictionary<string, object> req)
        {
            var old = LoadValues();
            // Starts from a copy of the stored values, so providers and keys absent from the
            // request keep what they had.
            var data = new Dictionary<string, string>(old);
            // Inside a present "global" object, any of the four keys missing from the request is
            // written as an empty string, because Str returns "" for missing keys.
            if (req.ContainsKey("global"))
            {
                var g = Obj(req, "global");
                Set(data, "global.publicBaseUrl", Str(g, "publicBaseUrl"));
                Set(data, "global.currency", Str(g, "currency"));
                Set(data, "global.licenseServerUrl", Str(g, "licenseServerUrl"));
                SaveSecret(data, old, "global.licenseProviderKey", Str(g, "licenseProviderKey"));
            }

            // A missing "providers" entry yields an empty map, so every provider is skipped and
            // only global settings can change.
            var providers = Obj(req, "providers");
            foreach (var p in Definitions())
            {
                string id = Convert.ToString(p["id"]);
                var vals = Obj(providers, id);
                // Providers with no entry, or an empty object, are left untouched. For a provider
                // that is included, every defined field is rewritten, and omitted non-secret
                // fields become "".
                if (vals.Count == 0) continue;
                foreach (var f in (List<Dictionary<string, object>>)p["fields"])
                {
                    string key = Convert.ToString(f["key"]);
                    bool secret = Convert.ToBoolean(f["secret"]);
                    // Secret fields go through SaveSecret, so posting back Mask or "已配置" keeps the
                    // stored secret instead of overwriting it with the placeholder.
                    if (secret) SaveSecret(data, old, id + "." + key, Str(vals, key));
                    else Set(data, id + "." + key, Str(vals, key));
                }
            }
            // Writes the whole file before State rereads it. State therefore reflects exactly what
            // was persisted, including DPAPI round-tripping of secrets.
            SaveValues(data);
            var state = State();
            state["ok"] = true;
            state["msg"] = "支付接口配置已保存";
            return state;
        }

        /// <summary>
        /// Runs a connection check using stored config overlaid with the request's unsaved
        /// "values". This lets the admin test a form before saving it. Mask values in the overlay
        /// keep the stored secret. The tongshang config is remapped onto aggregate keys so
        /// TestAggregate can read it.
        /// </summary>
        public static Dictionary<string, object> Test(Dictionary<string, object> req)
        {
            string provider = Str(req, "provider").Trim().ToLowerInvariant();
            var cfg = LoadValues();
            var vals = MergeProvider(cfg, provider, Obj(req, "values"));
            if (provider == "demo") return Ok("演示渠道连接正常");
            if (provider == "aggregate") return TestAggregate(vals);
            if (provider == "tongshang") return TestAggregate(AsAggregateConfig(vals, provider));
            if (provider == "stripe") return TestStripe(vals);
            if (provider == "paddle") return TestPaddle(vals);
            return Fail("该渠道暂未内置连接测试，可以先保存配置，后续接入对应适配器");
        }

        /// <summary>
        /// 创建统一收银订单；flow=test 时不要求渠道已在后台启用。
        /// 返回收银台 URL 与二维码信息。
        /// </summary>
        public static Dictionary<string, object> Checkout(Dictionary<string, object> req)
        {
            // Creates a local order plus a provider checkout. The request carries provider,
            // amount, currency, description, orderNo, flow, machineCode, planDays and optional
            // unsaved "values". Provider ids are compared lower-case and trimmed throughout this
            // file.
            string provider = Str(req, "provider").Trim().ToLowerInvariant();
            decimal amount;
            // An unparsable, zero or negative amount becomes 1. For example, "abc" parses to 0 and
            // "-5" stays negative, and both end up as 1.
            decimal.TryParse(Str(req, "amount"), out amount);
            if (amount <= 0) amount = 1;
            string currency = Str(req, "currency").Trim().ToLowerInvariant();
            // The currency falls back to the stored global currency, then to "usd". It is stored
            // upper-case on the order and sent lower-case to Stripe.
            if (currency.Length == 0) currency = Get(LoadValues(), "global.currency", "usd").ToLowerInvariant();
            string desc = Str(req, "description").Trim();
            if (desc.Length == 0) desc = "Kiosk payment";
            string orderNo = Str(req, "orderNo").Trim();
            // A generated number is "PAY" followed by a 15-digit local timestamp down to
            // milliseconds. SaveOrder matches on orderNo, so a caller-supplied number that already
            // exists replaces the earlier record.
            if (orderNo.Length == 0) orderNo = "PAY" + DateTime.Now.ToString("yyMMddHHmmssfff");
            string flow = Str(req, "flow").Trim();
            // An empty flow defaults to "test", and the test flow skips the enabled check below.
            // The flows "license" and "order" drive the post-payment action in Webhook and
            // MarkOrderPaid.
            if (flow.Length == 0) flow = "test";
            var cfg = LoadValues();
            var vals = MergeProvider(cfg, provider, Obj(req, "values"));
            // Outside the test flow, the provider must have enabled = "1". The check reads the
            // merged values, so a "values" entry in the request takes part. The demo provider is
            // exempt.
            if (provider != "demo" && flow != "test" && Get(vals, provider + ".enabled", "0") != "1")
                return Fail("该支付渠道尚未在后台启用");

            // Every order field is stored as a string, including amount formatted "0.00", so later
            // reads use Str and reparse numbers when needed.
            var order = new Dictionary<string, object>();
            order["orderNo"] = orderNo;
            order["provider"] = provider;
            order["amount"] = amount.ToString("0.00");
            order["currency"] = currency.ToUpperInvariant();
            order["description"] = desc;
            order["flow"] = flow;
            order["machineCode"] = Str(req, "machineCode");
            order["planDays"] = Str(req, "planDays");
            order["status"] = "待支付";
            order["providerOrderId"] = "";
            order["checkoutUrl"] = "";
            order["qrImage"] = "";
            order["createdAt"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            order["paidAt"] = "";
            order["note"] = "";

            Dictionary<string, object> created = null;
            // Dispatches to the adapter. Each adapter returns a dictionary with ok, id (the
            // provider's order id), url and optionally qrText, or a Fail result with msg.
            if (provider == "aggregate") created = CreateAggregateCheckout(vals, order);
            else if (provider == "tongshang") created = CreateAggregateCheckout(AsAggregateConfig(vals, provider), order);
            else if (provider == "stripe") created = CreateStripeCheckout(vals, order);
            else if (provider == "paddle") created = CreatePaddleCheckout(vals, order);
            else if (provider == "demo")
            {
                created = new Dictionary<string, object>();
                created["ok"] = true;
                created["url"] = "https://example.com/demo/" + orderNo;
                created["id"] = "demo_" + orderNo;
                created["msg"] = "演示订单已创建";
            }
            else
            {
                // An unsupported provider is still recorded with its pending status before the
                // failure is returned, so it appears in the order list.
                SaveOrder(order);
                return Fail("该渠道暂未内置测试收款适配器");
            }
            // On adapter failure the order is saved with status "创建失败" and the adapter's message
            // as its note. The adapter's own failure dictionary is returned so the caller sees the
            // provider-specific message.
            if (created == null || !Bool(created, "ok"))
            {
                order["status"] = "创建失败";
                order["note"] = created == null ? "渠道无响应" : Str(created, "msg");
                SaveOrder(order);
                return created == null ? Fail("支付渠道无响应") : created;
            }
            string url = Str(created, "url");
            string qrText = Str(created, "qrText");
            // When the adapter gives no separate QR text, the checkout URL itself is encoded,
            // which is the case for Stripe and Paddle.
            if (qrText.Length == 0) qrText = url;
            order["providerOrderId"] = Str(created, "id");
            order["checkoutUrl"] = url;
            order["qrContent"] = qrText;
            // QrPngData returns "" on failure. The order is still saved and returned with an empty
            // image rather than failing the checkout.
            order["qrImage"] = QrPngData(qrText);
            order["status"] = "待支付";
            SaveOrder(order);

            var ret = new Dictionary<string, object>();
            ret["ok"] = true;
            ret["orderNo"] = orderNo;
            ret["providerOrderId"] = Str(created, "id");
            ret["url"] = url;
            ret["qrText"] = qrText;
            ret["qrImage"] = Convert.ToString(order["qrImage"]);
            ret["msg"] = "收款二维码已生成";
            return ret;
        }

        /// <summary>
        /// Returns up to the 100 newest orders, newest first, as ordered by SaveOrder.
        /// </summary>
        public static Dictionary<string, object> Orders()
        {
            var d = new Dictionary<string, object>();
            d["ok"] = true;
            d["orders"] = RecentOrders(100);
            return d;
        }

        /// <summary>
        /// Handles a provider callback. It verifies the signature, then extracts the order number,
        /// provider order id and event name by provider. Events that are not a payment acknowledge
        /// with ok and change nothing. Otherwise it marks the order paid and runs the flow action.
        /// The returned ok/msg is what the HTTP layer reports back.
        /// </summary>
        public static Dictionary<string, object> Webhook(string provider, string body, Dictionary<string, string> headers)
        {
            provider = (provider ?? "").Trim().ToLowerInvariant();
            var cfg = LoadValues();
            // Verification runs on the raw body before any parsing, because the signatures are
            // computed over the exact text received.
            if (!VerifyWebhook(provider, body, headers, cfg))
                return Fail("Webhook 签名校验失败");

            string orderNo = "";
            string providerOrderId = "";
            string eventName = "";
            try
            {
                var raw = Js.Deserialize<Dictionary<string, object>>(body);
                // Stripe Checkout events carry the session under data.object. The order number
                // comes back from the metadata[order_no] that CreateStripeCheckout sent.
                if (provider == "stripe")
                {
                    eventName = Str(raw, "type");
                    var obj = Obj(raw, "data");
                    var session = Obj(obj, "object");
                    var meta = Obj(session, "metadata");
                    orderNo = Str(meta, "order_no");
                    providerOrderId = Str(session, "id");
                    // Any session whose payment_status is not "paid" is acknowledged without
                    // touching the order, whatever the event type.
                    if (Str(session, "payment_status") != "paid") return Ok("事件已接收");
                }
                else if (provider == "demo")
                {
                    eventName = Str(raw, "event");
                    orderNo = Str(raw, "order_no");
                    providerOrderId = Str(raw, "id");
                }
                else if (provider == "paddle")
                {
                    // For Paddle, the order number is read from custom_data.order_no set in
                    // CreatePaddleCheckout. Only "transaction.completed" proceeds.
                    eventName = Str(raw, "event_type");
                    var data = Obj(raw, "data");
                    var custom = Obj(data, "custom_data");
                    orderNo = Str(custom, "order_no");
                    providerOrderId = Str(data, "id");
                    if (eventName != "transaction.completed") return Ok("事件已接收");
                }
                else if (provider == "aggregate" || provider == "tongshang")
                {
                    eventName = Str(raw, "event");
                    // Aggregate-style bodies are matched against several field names, at top level
                    // or under "data". FirstString takes the first path with a non-empty value.
                    orderNo = FirstString(raw, "order_no", "out_trade_no", "data.order_no", "data.out_trade_no");
                    providerOrderId = FirstString(raw, "trade_no", "provider_order_id", "data.trade_no", "data.order_id");
                    string status = FirstString(raw, "status", "trade_status", "data.status", "data.trade_status");
                    // For tongshang, the config is remapped so its own paidValues list decides
                    // which status counts as paid.
                    var aggCfg = provider == "tongshang" ? AsAggregateConfig(LoadValues(), provider) : LoadValues();
                    if (!AggregateIsPaid(aggCfg, status)) return Ok("事件已接收");
                }
            }
            catch
            {
                return Fail("Webhook 内容解析失败");
            }

            // An order matches on orderNo or on providerOrderId, whichever hits first while
            // scanning newest to oldest.
            var order = FindOrder(orderNo, providerOrderId);
            if (order == null) return Fail("未找到对应的支付订单");
            // A demo callback can only settle orders that were created with the demo provider.
            if (provider == "demo" && Str(order, "provider").Trim().ToLowerInvariant() != "demo")
                return Fail("未找到对应的支付订单");
            // Status is saved before the flow action runs, so the order is recorded as paid even
            // if ApplyLicense fails or is slow.
            order["status"] = "已支付";
            order["paidAt"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            order["providerEvent"] = eventName;
            if (providerOrderId.Length > 0) order["providerOrderId"] = providerOrderId;
            SaveOrder(order);

            string action = "";
            if (Str(order, "flow") == "license") action = ApplyLicense(order);
            else if (Str(order, "flow") == "order") action = "已记录到待打印队列";
            order["autoAction"] = action;
            // The second save adds the autoAction text. It is the same dictionary, so it
            // overwrites the record written just above.
            SaveOrder(order);
            var ret = new Dictionary<string, object>();
            ret["ok"] = true;
            ret["msg"] = "支付成功已处理";
            ret["orderNo"] = Str(order, "orderNo");
            ret["autoAction"] = action;
            return ret;
        }

        /// <summary>按订单渠道原路退款；退款金额不得超过订单金额。</summary>
        public static Dictionary<string, object> RefundPayment(string orderNo, decimal amount, string reason)
        {
            // Validates the requested amount against the stored order, then routes to the
            // channel's refund adapter. The range is 0 < amount ≤ order amount. If the stored
            // amount cannot be parsed, the limit is 0 and every refund is rejected.
            var order = FindOrder(orderNo, "");
            if (order == null) return Fail("未找到国际/聚合支付订单");
            decimal maxAmt;
            decimal.TryParse(Str(order, "amount"), NumberStyles.Float, CultureInfo.InvariantCulture, out maxAmt);
            if (amount <= 0 || amount > maxAmt) return Fail("退款金额超出订单可退金额");
            string provider = Str(order, "provider").Trim().ToLowerInvariant();
            if (provider == "stripe") return RefundStripe(order, amount, reason);
            if (provider == "paddle") return RefundPaddle(order, amount, reason);
            if (provider == "aggregate") return RefundAggregate(order, amount, reason);
            // tongshang refunds reuse the aggregate adapter with its keys remapped, the same way
            // as in Checkout and Webhook.
            if (provider == "tongshang") return RefundAggregate(order, amount, reason, AsAggregateConfig(LoadValues(), provider));
            return Fail("当前渠道尚未内置原路退款，请到渠道商户后台处理");
        }

        /// <summary>调用 Stripe Refund 接口；Checkout Session 可解析 payment_intent，PaymentIntent 订单可直接退款。</summary>
        private static Dictionary<string, object> RefundStripe(Dictionary<string, object> order, decimal amount, string reason)
        {
            // Stripe refunds need a PaymentIntent id. An id beginning "pi_" is used directly.
            // Otherwise the id is treated as a Checkout Session, which is fetched to read its
            // payment_intent.
            var cfg = LoadValues();
            string secret = Get(cfg, "stripe.secretKey", "");
            string providerOrderId = Str(order, "providerOrderId");
            if (secret.Length == 0 || providerOrderId.Length == 0) return Fail("Stripe 密钥或订单号缺失");
            var headers = new Dictionary<string, string>();
            headers["Authorization"] = "Bearer " + secret;

            string paymentIntent = providerOrderId.StartsWith("pi_", StringComparison.OrdinalIgnoreCase) ? providerOrderId : "";
            if (paymentIntent.Length == 0)
            {
                var query = HttpJson("GET", Get(cfg, "stripe.apiBase", "https://api.stripe.com") + "/v1/checkout/sessions/" + Uri.EscapeDataString(providerOrderId), headers, null, "application/x-www-form-urlencoded");
                if (!Bool(query, "ok")) return Fail("Stripe 查询原订单失败：" + Str(query, "msg"));
                var data = Obj(query, "data");
                object pi;
                // payment_intent can be a plain id string or an expanded object with an "id". If
                // it is null or missing, paymentIntent stays empty and the refund is refused
                // below.
                if (data.TryGetValue("payment_intent", out pi))
                {
                    if (pi is string) paymentIntent = Convert.ToString(pi);
                    else { var obj = pi as Dictionary<string, object>; if (obj != null) paymentIntent = Str(obj, "id"); }
                }
            }
            if (paymentIntent.Length == 0) return Fail("Stripe 原订单尚未产生 PaymentIntent，不能原路退款");

            var form = new Dictionary<string, string>();
            form["payment_intent"] = paymentIntent;
            // Stripe amounts are in the smallest currency unit. For example, 9.99 becomes 999, and
            // 12.345 becomes 1234.5, which rounds away from zero to 1235.
            form["amount"] = Math.Round(amount * 100m, 0, MidpointRounding.AwayFromZero).ToString("0", CultureInfo.InvariantCulture);
            // The reason sent to Stripe is fixed. The caller's reason text is not part of this
            // request. The local order number travels as refund metadata.
            form["reason"] = "requested_by_customer";
            form["metadata[order_no]"] = Str(order, "orderNo");
            var resp = HttpForm("POST", Get(cfg, "stripe.apiBase", "https://api.stripe.com") + "/v1/refunds", headers, form);
            if (!Bool(resp, "ok")) return Fail("Stripe 退款失败：" + Str(resp, "msg"));
            var refund = Obj(resp, "data");
            string st = Str(refund, "status");
            var ret = new Dictionary<string, object>();
            ret["ok"] = true;
            ret["provider"] = "stripe";
            // Maps Stripe refund states: "succeeded" becomes SUCCESS, "failed" or "canceled"
            // becomes FAILED, and anything else (such as "pending") becomes PROCESSING.
            ret["status"] = st == "succeeded" ? "SUCCESS" : (st == "failed" || st == "canceled") ? "FAILED" : "PROCESSING";
            ret["refundId"] = Str(refund, "id");
            ret["msg"] = "Stripe 已受理原路退款";
            return ret;
        }

        /// <summary>调用 Paddle Billing 退款接口；模板默认 sandbox，退款范围以订单全额为安全边界。</summary>
        private static Dictionary<string, object> RefundPaddle(Dictionary<string, object> order, decimal amount, string reason)
        {
            decimal total;
            decimal.TryParse(Str(order, "amount"), NumberStyles.Float, CultureInfo.InvariantCulture, out total);
            // Only a full refund is accepted, with 0.009 of slack. For example, an order of 10.00
            // accepts 10.00 but rejects 9.99, because the difference of 0.01 is greater than
            // 0.009.
            if (Math.Abs(total - amount) > 0.009m) return Fail("Paddle 模板当前仅支持订单全额原路退款");
            var cfg = LoadValues();
            string key = Get(cfg, "paddle.apiKey", "");
            string txn = Str(order, "providerOrderId");
            if (key.Length == 0 || txn.Length == 0) return Fail("Paddle 密钥或交易号缺失");
            // An explicit paddle.apiBase wins. Otherwise mode "live" selects the live API, and any
            // other mode selects the sandbox. QueryPaddle, TestPaddle and CreatePaddleCheckout use
            // the same rule.
            string baseUrl = Get(cfg, "paddle.apiBase", Get(cfg, "paddle.mode", "sandbox") == "live" ? "https://api.paddle.com" : "https://sandbox-api.paddle.com");
            var headers = new Dictionary<string, string>();
            headers["Authorization"] = "Bearer " + key;
            headers["Paddle-Version"] = "1";
            // The POST carries an empty JSON object "{}". No amount is sent, which is consistent
            // with the full-refund check above.
            var body = new Dictionary<string, object>();
            var resp = HttpJson("POST", baseUrl + "/transactions/" + Uri.EscapeDataString(txn) + "/refund", headers, body, "application/json");
            if (!Bool(resp, "ok")) return Fail("Paddle 退款失败：" + Str(resp, "msg"));
            // Paddle wraps results in its own "data", and Request wraps the parsed body in "data"
            // as well, hence the double unwrap.
            var refund = Obj(Obj(resp, "data"), "data");
            string st = Str(refund, "status");
            var ret = new Dictionary<string, object>();
            ret["ok"] = true;
            ret["provider"] = "paddle";
            // Anything other than "rejected" is reported as PROCESSING, never as SUCCESS.
            ret["status"] = st == "rejected" ? "FAILED" : "PROCESSING";
            ret["refundId"] = Str(refund, "id");
            ret["msg"] = "Paddle 已受理原路退款";
            return ret;
        }

        /// <summary>调用聚合支付退款接口；请求带 refund_no 作为幂等键。</summary>
        private static Dictionary<string, object> RefundAggregate(Dictionary<string, object> order, decimal amount, string reason)
        {
            // Uses the plain stored config, so it reads the aggregate.* keys.
            return RefundAggregate(order, amount, reason, LoadValues());
        }

        /// <summary>
        /// Posts a refund to the configured refund endpoint. The body is the base order body plus
        /// refund_no, refund_reason and refund_amount, all signed through AggregatePost.
        /// </summary>
        private static Dictionary<string, object> RefundAggregate(Dictionary<string, object> order, decimal amount, string reason, Dictionary<string, string> cfg)
        {
            string endpoint = Get(cfg, "aggregate.refundEndpoint", "").Trim();
            if (!IsHttpUrl(endpoint)) return Fail("请先配置聚合支付退款接口 URL");
            string orderNo = Str(order, "orderNo");
            // The refund number is "RF", a 17-digit local timestamp and four hex characters from a
            // new GUID. It is generated per call, so retrying a refund produces a new number.
            string refundNo = "RF" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + Guid.NewGuid().ToString("N").Substring(0, 4);
            // AggregateBaseBody also converts "amount" to the channel unit, so both amount and
            // refund_amount carry the refund sum rather than the original order total.
            var body = AggregateBaseBody(cfg, orderNo, amount.ToString("0.00", CultureInfo.InvariantCulture), Str(order, "providerOrderId"));
            body["refund_no"] = refundNo;
            body["refund_reason"] = reason ?? "";
            body["refund_amount"] = AggregateAmount(cfg, amount.ToString("0.00", CultureInfo.InvariantCulture));
            var resp = AggregatePost(cfg, endpoint, body);
            // A transport or channel-level failure from AggregatePost is passed back unchanged
            // with its message.
            if (!Bool(resp, "ok")) return resp;
            var payload = FirstDictionary(resp, "payload");
            var ret = new Dictionary<string, object>();
            ret["ok"] = true;
            ret["provider"] = "aggregate";
            // Any accepted call is reported as SUCCESS. The refund id is taken from the response
            // if present, otherwise the locally generated refund number is used.
            ret["status"] = "SUCCESS";
            ret["refundId"] = FirstString(payload, "data.refund_id", "refund_id", "data.refund_no", "refund_no");
            if (Convert.ToString(ret["refundId"]).Length == 0) ret["refundId"] = refundNo;
            ret["msg"] = "聚合支付已受理原路退款";
            return ret;
        }

        /// <summary>
        /// True only when the aggregate channel is switched on and its order endpoint is an
        /// absolute http/https URL.
        /// </summary>
        public static bool AggregateEnabled()
        {
            var cfg = LoadValues();
            return Get(cfg, "aggregate.enabled", "0") == "1" && IsHttpUrl(Get(cfg, "aggregate.endpoint", ""));
        }

        /// <summary>
        /// Same check as AggregateEnabled, but for the pay-code (scan) endpoint used by
        /// AggregateScan.
        /// </summary>
        public static bool AggregateScanEnabled()
        {
            var cfg = LoadValues();
            return Get(cfg, "aggregate.enabled", "0") == "1" && IsHttpUrl(Get(cfg, "aggregate.scanEndpoint", ""));
        }

        /// <summary>
        /// Blank or whitespace-only names fall back to the default display name.
        /// </summary>
        public static string AggregateDisplayName()
        {
            string n = Get(LoadValues(), "aggregate.channelName", "聚合支付").Trim();
            return n.Length == 0 ? "聚合支付" : n;
        }

        /// <summary>
        /// View model for an aggregate-only settings page. It contains the aggregate definition,
        /// its current values with secrets masked, and the callback URL the channel should be
        /// given.
        /// </summary>
        public static Dictionary<string, object> AggregateState()
        {
            var cfg = LoadValues();
            var d = new Dictionary<string, object>();
            d["ok"] = true;
            d["enabled"] = Get(cfg, "aggregate.enabled", "0") == "1";
            var defs = Definitions();
            var def = defs.Find(delegate (Dictionary<string, object> x) { return Str(x, "id") == "aggregate"; });
            d["definition"] = def;
            var vals = new Dictionary<string, object>();
            if (def != null)
            {
                foreach (var f in (List<Dictionary<string, object>>)def["fields"])
                {
                    string key = Str(f, "key");
                    string val = Get(cfg, "aggregate." + key, Str(f, "default"));
                    vals[key] = Bool(f, "secret") ? MaskSecret(val) : val;
                }
            }
            d["config"] = vals;
            string webBase = Get(cfg, "global.publicBaseUrl", "http://" + WebServer.BestIP() + ":" + WebPort());
            string root = webBase.TrimEnd('/');
            d["webhookUrl"] = root + "/api/pay/webhook/aggregate";
            return d;
        }

        /// <summary>
        /// Wraps the values as providers.aggregate and reuses Save. Global settings are untouched
        /// because no "global" key is sent. A null input still rewrites every aggregate field, with
        /// empty strings for non-secrets.
        /// </summary>
        public static Dictionary<string, object> SaveAggregate(Dictionary<string, object> values)
        {
            var req = new Dictionary<string, object>();
            var provs = new Dictionary<string, object>();
            provs["aggregate"] = values ?? new Dictionary<string, object>();
            req["providers"] = provs;
            var st = Save(req);
            st["msg"] = "聚合支付配置已保存";
            return st;
        }

        /// <summary>给机器人自助下单使用：创建聚合支付订单并返回二维码内容。</summary>
        public static Dictionary<string, object> AggregateCreateOrder(string orderNo, decimal amount, string subject, string machineCode)
        {
            // Creates an aggregate checkout in CNY with flow "order". Because the flow is not
            // "test", the aggregate channel must be enabled. The empty "values" map means only
            // stored config is used.
            var req = new Dictionary<string, object>();
            req["provider"] = "aggregate";
            req["orderNo"] = orderNo;
            req["amount"] = amount.ToString("0.00", CultureInfo.InvariantCulture);
            req["currency"] = "cny";
            req["description"] = subject ?? "Kiosk order";
            req["flow"] = "order";
            req["machineCode"] = machineCode ?? "";
            req["values"] = new Dictionary<string, object>();
            return Checkout(req);
        }

        /// <summary>
        /// 返回机器人购买页可展示的已启用支付方式（聚合支付、通商云、Stripe、Paddle、演示渠道）。
        /// </summary>
        public static List<Dictionary<string, object>> EnabledCheckoutProviders()
        {
            // Lists, in Definitions order, the checkout-capable providers whose stored "enabled"
            // is "1". The listed ids are aggregate, tongshang, stripe, paddle and demo. The
            // aggregate entry uses its configurable display name, and the others use the
            // definition name.
            var list = new List<Dictionary<string, object>>();
            var cfg = LoadValues();
            foreach (var provider in Definitions())
            {
                string id = Str(provider, "id");
                if (id != "aggregate" && id != "tongshang" && id != "stripe" && id != "paddle" && id != "demo") continue;
                if (Get(cfg, id + ".enabled", "0") != "1") continue;
                var item = new Dictionary<string, object>();
                item["id"] = id;
                item["name"] = id == "aggregate" ? AggregateDisplayName() : Str(provider, "name");
                item["region"] = Str(provider, "region");
                list.Add(item);
            }
            return list;
        }

        /// <summary>读取本地支付订单的渠道名，授权页轮询查单时按渠道分发适配器。</summary>
        public static string PaymentProvider(string orderNo)
        {
            // Returns "" when the order is unknown, which matches no branch in QueryProvider.
            var order = FindOrder(orderNo, "");
            return order == null ? "" : Str(order, "provider").Trim().ToLowerInvariant();
        }

        public static Dictionary<string, object> QueryProvider(string provider, string orderNo)
        {
            // Polls payment status for an order. An order already marked paid locally answers
            // SUCCESS without contacting the provider. Otherwise it dispatches by the given
            // provider id.
            provider = (provider ?? "").Trim().ToLowerInvariant();
            var order = FindOrder(orderNo, "");
            if (order != null && Str(order, "status") == "已支付")
            {
                var own = new Dictionary<string, object>();
                own["ok"] = true;
                own["paid"] = true;
                own["status"] = "SUCCESS";
                return own;
            }
            if (provider == "aggregate") return AggregateQuery(orderNo);
            if (provider == "tongshang") return AggregateQuery(orderNo, provider);
            if (provider == "stripe") return QueryStripe(order);
            if (provider == "paddle") return QueryPaddle(order);
            // Demo orders can only become paid through the demo webhook. Polling always answers
            // WAITING.
            if (provider == "demo")
            {
                var demo = new Dictionary<string, object>();
                demo["ok"] = true;
                demo["paid"] = false;
                demo["status"] = "WAITING";
                return demo;
            }
            return Fail("当前渠道暂不支持后台手动查单");
        }

        /// <summary>Stripe 收到 Webhook 后仍可由后台主动反查一次，避免通知短暂丢失导致订单卡在待支付。</summary>
        private static Dictionary<string, object> QueryStripe(Dictionary<string, object> order)
        {
            // Fetches the Checkout Session by the id stored at creation. This lets a missed
            // webhook still settle the order.
            if (order == null) return Fail("未找到支付订单");
            string providerOrderId = Str(order, "providerOrderId");
            string secret = Get(LoadValues(), "stripe.secretKey", "");
            if (providerOrderId.Length == 0 || secret.Length == 0) return Fail("Stripe 订单号或密钥缺失");
            var headers = new Dictionary<string, string>();
            headers["Authorization"] = "Bearer " + secret;
            var resp = HttpJson("GET", Get(LoadValues(), "stripe.apiBase", "https://api.stripe.com") + "/v1/checkout/sessions/" + Uri.EscapeDataString(providerOrderId), headers, null, "application/x-www-form-urlencoded");
            if (!Bool(resp, "ok")) return Fail("Stripe 查单失败：" + Str(resp, "msg"));
            var data = Obj(resp, "data");
            string status = Str(data, "payment_status");
            if (status.Length == 0) status = Str(data, "status");
            // Session payment_status "paid" counts, as does a fallback "status" of "complete" when
            // payment_status is empty.
            bool paid = status == "paid" || status == "complete";
            // MarkOrderPaid persists the paid state and runs the flow action, exactly as a webhook
            // would.
            if (paid) MarkOrderPaid(order, providerOrderId, status, "stripe-query");
            var result = new Dictionary<string, object>();
            result["ok"] = true;
            result["paid"] = paid;
            result["status"] = status;
            return result;
        }

        /// <summary>Paddle 交易状态为 completed/paid/billed 时视为支付成功。</summary>
        private static Dictionary<string, object> QueryPaddle(Dictionary<string, object> order)
        {
            // Reads the Paddle transaction stored at creation. Paid orders are saved through
            // MarkOrderPaid with source "paddle-query".
            if (order == null) return Fail("未找到支付订单");
            string providerOrderId = Str(order, "providerOrderId");
            var cfg = LoadValues();
            string apiKey = Get(cfg, "paddle.apiKey", "");
            if (providerOrderId.Length == 0 || apiKey.Length == 0) return Fail("Paddle 订单号或密钥缺失");
            string baseUrl = Get(cfg, "paddle.apiBase", Get(cfg, "paddle.mode", "sandbox") == "live" ? "https://api.paddle.com" : "https://sandbox-api.paddle.com");
            var headers = new Dictionary<string, string>();
            headers["Authorization"] = "Bearer " + apiKey;
            headers["Paddle-Version"] = "1";
            var resp = HttpJson("GET", baseUrl + "/transactions/" + Uri.EscapeDataString(providerOrderId), headers, null, "application/json");
            if (!Bool(resp, "ok")) return Fail("Paddle 查单失败：" + Str(resp, "msg"));
            var data = Obj(Obj(resp, "data"), "data");
            string status = Str(data, "status");
            bool paid = status == "completed" || status == "paid" || status == "billed";
            if (paid) MarkOrderPaid(order, providerOrderId, status, "paddle-query");
            var result = new Dictionary<string, object>();
            result["ok"] = true;
            result["paid"] = paid;
            result["status"] = status;
            return result;
        }

        /// <summary>
        /// 主动查单（聚合/通商云共用）；未配置查单接口时返回提示而非报错。
        /// </summary>
        public static Dictionary<string, object> AggregateQuery(string orderNo)
        {
            return AggregateQuery(orderNo, "aggregate");
        }

        public static Dictionary<string, object> AggregateQuery(string orderNo, string sourceProvider)
        {
            // A null or empty source means aggregate. Any other id, such as "tongshang", has its
            // keys remapped so the aggregate.* lookups below read that channel's settings.
            string providerId = String.IsNullOrEmpty(sourceProvider) ? "aggregate" : sourceProvider;
            var cfg = providerId == "aggregate" ? LoadValues() : AsAggregateConfig(LoadValues(), providerId);
            var order = FindOrder(orderNo, "");
            var result = new Dictionary<string, object>();
            // An order already paid locally answers SUCCESS without calling the channel.
            if (order != null && Str(order, "status") == "已支付")
            {
                result["ok"] = true; result["paid"] = true; result["status"] = "SUCCESS";
                return result;
            }
            string endpoint = Get(cfg, "aggregate.queryEndpoint", "").Trim();
            // A missing query endpoint is reported with ok false and paid false rather than as an
            // HTTP error.
            if (!IsHttpUrl(endpoint))
            {
                result["ok"] = false; result["paid"] = false;
                result["msg"] = "未配置聚合支付查单接口";
                return result;
            }
            // If the order is unknown locally, the query is still sent with an empty amount and
            // provider id, but a paid answer cannot mark anything.
            string providerOrderId = order == null ? "" : Str(order, "providerOrderId");
            string amount = order == null ? "" : Str(order, "amount");
            Dictionary<string, object> body = AggregateBaseBody(cfg, orderNo, amount, providerOrderId);
            Dictionary<string, object> resp = AggregatePost(cfg, endpoint, body);
            if (!Bool(resp, "ok")) return resp;
            Dictionary<string, object> payload = FirstDictionary(resp, "payload");
            // The configured status path is tried first, then the common fallbacks. For example,
            // statusField "result.state" is checked before "data.status".
            string status = FirstString(payload, Get(cfg, "aggregate.statusField", "data.status"), "data.status", "status", "trade_status", "data.trade_status");
            bool paid = AggregateIsPaid(cfg, status);
            var out1 = new Dictionary<string, object>();
            out1["ok"] = true;
            out1["paid"] = paid;
            out1["status"] = status;
            out1["raw"] = resp;
            if (paid && order != null)
            {
                MarkOrderPaid(order, providerOrderId, status, providerId + "-query");
            }
            return out1;
        }

        /// <summary>
        /// Charges a customer's pay code (auth code) through the scan endpoint. It always uses the
        /// plain aggregate config, and the body carries the code under both payment_code and
        /// auth_code. The amount comes from the caller, not from the stored order.
        /// </summary>
        public static Dictionary<string, object> AggregateScan(string orderNo, decimal amount, string authCode)
        {
            var cfg = LoadValues();
            string endpoint = Get(cfg, "aggregate.scanEndpoint", "").Trim();
            if (!IsHttpUrl(endpoint))
            {
                var d = new Dictionary<string, object>();
                d["ok"] = false; d["paid"] = false;
                d["msg"] = "未配置聚合支付付款码接口";
                return d;
            }
            var order = FindOrder(orderNo, "");
            var body = AggregateBaseBody(cfg, orderNo, amount.ToString("0.00", CultureInfo.InvariantCulture), order == null ? "" : Str(order, "providerOrderId"));
            body["payment_code"] = authCode ?? "";
            body["auth_code"] = authCode ?? "";
            var resp = AggregatePost(cfg, endpoint, body);
            if (!Bool(resp, "ok")) return resp;
            var payload = FirstDictionary(resp, "payload");
            string status = FirstString(payload, Get(cfg, "aggregate.statusField", "data.status"), "data.status", "status", "trade_status", "data.trade_status");
            bool paid = AggregateIsPaid(cfg, status);
            if (paid && order != null)
            {
                // The provider's order id is taken from the scan response, because a scanned
                // payment may not have one stored locally yet.
                MarkOrderPaid(order, FirstString(payload, "data.order_id", "data.trade_no", "trade_no", "order_id"), status, "scan");
            }
            var result = new Dictionary<string, object>();
            result["ok"] = true;
            result["paid"] = paid;
            result["status"] = status;
            result["raw"] = resp;
            return result;
        }

        /// <summary>
        /// Validates the order endpoint URL and merchant id, then sends a GET to the health
        /// endpoint if set, or else to the order endpoint. The headers are built with an empty
        /// order number, so no X-Signature is added.
        /// </summary>
        private static Dictionary<string, object> TestAggregate(Dictionary<string, string> cfg)
        {
            string name = Get(cfg, "aggregate.channelName", "聚合支付");
            string endpoint = Get(cfg, "aggregate.endpoint", "").Trim();
            if (!IsHttpUrl(endpoint)) return Fail("请填写有效的" + name + "统一下单接口 URL");
            if (Get(cfg, "aggregate.merchantId", "").Trim().Length == 0) return Fail("请填写" + name + "商户号");
            string health = Get(cfg, "aggregate.healthEndpoint", "").Trim();
            string probeUrl = IsHttpUrl(health) ? health : endpoint;
            var headers = AggregateHeaders(cfg, "", "", "");
            var resp = HttpJson("GET", probeUrl, headers, null, "application/json");
            int status = 0;
            try { status = Convert.ToInt32(resp.ContainsKey("status") ? resp["status"] : 0); }
            catch { }
            // Success means Request reported ok, or a status code below 500 was recorded.
            if (Bool(resp, "ok") || (status > 0 && status < 500))
                return Ok(name + "接口可访问（HTTP " + (status > 0 ? status.ToString() : "200") + "）；正式支付将调用统一下单接口");
            return Fail(name + "接口连接失败：" + Str(resp, "msg"));
        }

        /// <summary>
        /// Builds a QR checkout through the channel's unified order endpoint. Response fields are
        /// located through configurable dot paths with common fallbacks, so different channel
        /// formats can be handled without code changes.
        /// </summary>
        private static Dictionary<string, object> CreateAggregateCheckout(Dictionary<string, string> cfg, Dictionary<string, object> order)
        {
            string name = Get(cfg, "aggregate.channelName", "聚合支付");
            string endpoint = Get(cfg, "aggregate.endpoint", "").Trim();
            if (!IsHttpUrl(endpoint)) return Fail("请先配置" + name + "统一下单接口 URL");
            string merchantId = Get(cfg, "aggregate.merchantId", "").Trim();
            if (merchantId.Length == 0) return Fail("请先配置" + name + "商户号");

            var body = AggregateBaseBody(cfg, Str(order, "orderNo"), Str(order, "amount"), "");
            body["subject"] = Str(order, "description");
            body["pay_type"] = "qr";
            body["flow"] = Str(order, "flow");
            body["machine_code"] = Str(order, "machineCode");
            body["plan_days"] = Str(order, "planDays");
            // extraJson keys are merged last and overwrite same-named base keys. AggregatePost
            // reads order_no, amount, timestamp and nonce_str after this merge, so the signature
            // covers the overridden values.
            string extra = Get(cfg, "aggregate.extraJson", "").Trim();
            if (extra.Length > 0)
            {
                Dictionary<string, object> extraBody = null;
                try { extraBody = Js.Deserialize<Dictionary<string, object>>(extra); }
                catch { return Fail("附加下单参数不是有效 JSON"); }
                if (extraBody != null)
                {
                    foreach (var kv in extraBody) body[kv.Key] = kv.Value;
                }
            }
            var resp = AggregatePost(cfg, endpoint, body);
            if (!Bool(resp, "ok")) return resp;
            var payload = FirstDictionary(resp, "payload");
            // The QR text and checkout link each fall back to the other's common fields. For
            // example, a response with only data.pay_url yields that link for both.
            string qr = FirstString(payload, Get(cfg, "aggregate.qrField", "data.qr_code"), "data.qr_code", "data.code_url", "data.qrCode", "data.qr_url", "data.pay_url", "qr_code", "code_url", "qrCode", "qr_url", "pay_url");
            string checkout = FirstString(payload, Get(cfg, "aggregate.checkoutUrlField", "data.pay_url"), "data.pay_url", "data.checkout_url", "data.qr_code", "data.code_url", "pay_url", "checkout_url", "qr_code", "code_url");
            string providerOrderId = FirstString(payload, Get(cfg, "aggregate.providerOrderField", "data.order_id"), "data.order_id", "data.trade_no", "data.orderId", "data.transaction_id", "order_id", "trade_no", "orderId", "id");
            // Status is read from the whole response. The path "data.status" resolves into the
            // same object that AggregatePost stored as payload.
            string status = FirstString(resp, Get(cfg, "aggregate.statusField", "data.status"), "data.status", "status", "trade_status", "data.trade_status");
            // At least one of the QR text or link is required. Otherwise the order would have
            // nothing to display.
            if (qr.Length == 0 && checkout.Length == 0) return Fail("聚合支付接口未返回二维码或支付链接，请检查返回字段路径配置");
            var result = new Dictionary<string, object>();
            result["ok"] = true;
            result["id"] = providerOrderId;
            result["url"] = checkout;
            result["qrText"] = qr.Length > 0 ? qr : checkout;
            result["status"] = status;
            result["msg"] = name + "订单已创建";
            return result;
        }

        /// <summary>
        /// Common body for create, query, refund and scan calls. Each call gets a fresh
        /// Unix-seconds timestamp and GUID nonce. Currency is fixed to CNY regardless of the
        /// order's currency, and the amount is converted to the configured unit.
        /// </summary>
        private static Dictionary<string, object> AggregateBaseBody(Dictionary<string, string> cfg, string orderNo, string amount, string providerOrderId)
        {
            string timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
            string nonce = Guid.NewGuid().ToString("N");
            string currency = "CNY";
            string amountForChannel = AggregateAmount(cfg, amount);
            var body = new Dictionary<string, object>();
            body["merchant_id"] = Get(cfg, "aggregate.merchantId", "");
            body["app_id"] = Get(cfg, "aggregate.appId", "");
            body["order_no"] = orderNo;
            body["out_trade_no"] = orderNo;
            body["provider_order_id"] = providerOrderId;
            body["amount"] = amountForChannel;
            body["currency"] = currency;
            body["timestamp"] = timestamp;
            body["nonce_str"] = nonce;
            // Without an explicit notify_url, the callback points to the aggregate webhook route
            // under the public base URL. AsAggregateConfig presets a channel-specific one before
            // this point.
            string notifyUrl = Get(cfg, "aggregate.notifyUrl", "").Trim();
            if (notifyUrl.Length == 0)
            {
                string webBase = Get(cfg, "global.publicBaseUrl", "http://" + WebServer.BestIP() + ":" + WebPort());
                string root = webBase.TrimEnd('/');
                notifyUrl = root + "/api/pay/webhook/aggregate";
            }
            body["notify_url"] = notifyUrl;
            body["return_url"] = Get(cfg, "aggregate.returnUrl", "");
            return body;
        }

        /// <summary>
        /// Sends a signed JSON POST. The signing inputs are read back from the body, so the
        /// X-Signature covers exactly the order number, converted amount, timestamp and nonce being
        /// sent.
        /// </summary>
        private static Dictionary<string, object> AggregatePost(Dictionary<string, string> cfg, string url, Dictionary<string, object> body)
        {
            string orderNo = Convert.ToString(body.ContainsKey("order_no") ? body["order_no"] : "");
            string amount = Convert.ToString(body.ContainsKey("amount") ? body["amount"] : "");
            string ts = Convert.ToString(body.ContainsKey("timestamp") ? body["timestamp"] : "");
            string nonce = Convert.ToString(body.ContainsKey("nonce_str") ? body["nonce_str"] : "");
            // Timestamp and nonce are passed joined with "|" so AggregateHeaders signs the same
            // values the body carries instead of generating new ones.
            var headers = AggregateHeaders(cfg, orderNo, amount, ts + "|" + nonce);
            var resp = HttpJson("POST", url, headers, body, "application/json");
            if (!Bool(resp, "ok"))
            {
                int status = 0;
                try { status = Convert.ToInt32(resp.ContainsKey("status") ? resp["status"] : 0); }
                catch { }
                string httpPart = status > 0 ? " HTTP " + status : "";
                return Fail(Get(cfg, "aggregate.channelName", "聚合支付") + "接口调用失败" + httpPart + "：" + Str(resp, "msg"));
            }
            object rawData;
            resp.TryGetValue("data", out rawData);
            var data = rawData as Dictionary<string, object>;
            // A payload exists only when the response parsed to a JSON object. Otherwise
            // FirstDictionary finds nothing and every field lookup returns "".
            if (data != null)
            {
                resp["payload"] = data;
                string ok = FirstString(data, "ok", "success");
                string msg = FirstString(data, "msg", "message", "error_message");
                // A body-level "ok"/"success" equal to the text "false", or a code of FAIL or
                // ERROR, turns an HTTP success into a Fail. The first of msg, message and
                // error_message is used as the reason.
                if (ok == "false") return Fail(msg.Length > 0 ? msg : "聚合支付返回失败");
                string code = FirstString(data, "code");
                if (code == "FAIL" || code == "ERROR") return Fail(msg.Length > 0 ? msg : "聚合支付返回失败");
            }
            return resp;
        }

        /// <summary>
        /// Builds auth and signature headers. The auth header name and prefix are configurable. For
        /// example, header "Authorization", prefix "Bearer" and key k give "Bearer k". An empty
        /// prefix sends the key alone.
        /// </summary>
        private static Dictionary<string, string> AggregateHeaders(Dictionary<string, string> cfg, string orderNo, string amount, string tsNonce)
        {
            var headers = new Dictionary<string, string>();
            string apiKey = Get(cfg, "aggregate.apiKey", "");
            string authHeader = Get(cfg, "aggregate.authHeader", "Authorization").Trim();
            string authPrefix = Get(cfg, "aggregate.authPrefix", "Bearer").Trim();
            if (apiKey.Length > 0 && authHeader.Length > 0)
                headers[authHeader] = authPrefix.Length > 0 ? authPrefix + " " + apiKey : apiKey;
            headers["X-Merchant-Id"] = Get(cfg, "aggregate.merchantId", "");
            string signKey = Get(cfg, "aggregate.signKey", "");
            // The signature is added only when a sign key is set and an order number is present.
            // For requests without an order number, such as TestAggregate's probe, X-Merchant-Id
            // and the auth header are sent unsigned.
            if (signKey.Length > 0 && orderNo.Length > 0)
            {
                string ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
                string nonce = Guid.NewGuid().ToString("N");
                // A value that is not exactly "ts|nonce" keeps the freshly generated timestamp and
                // nonce.
                if (tsNonce != null && tsNonce.Contains("|"))
                {
                    var parts = tsNonce.Split('|');
                    if (parts.Length == 2) { ts = parts[0]; nonce = parts[1]; }
                }
                // The signed text is seven lines: merchant id, app id, order number, amount, the
                // literal CNY, timestamp and nonce. The HMAC-SHA256 of this text is sent as
                // lowercase hex.
                string raw = Get(cfg, "aggregate.merchantId", "") + "\n" + Get(cfg, "aggregate.appId", "") + "\n" + orderNo + "\n" + amount + "\nCNY\n" + ts + "\n" + nonce;
                headers["X-Timestamp"] = ts;
                headers["X-Nonce"] = nonce;
                headers["X-Signature"] = Hmac(signKey, raw);
            }
            return headers;
        }

        /// <summary>
        /// Converts a decimal yuan string to the channel unit. With amountUnit "cents", "12.50"
        /// becomes "1250". Otherwise it is reformatted to two decimals, so "12.5" becomes "12.50".
        /// An unparsable input counts as 0.
        /// </summary>
        private static string AggregateAmount(Dictionary<string, string> cfg, string yuan)
        {
            decimal amount = 0m;
            decimal.TryParse(yuan, NumberStyles.Float, CultureInfo.InvariantCulture, out amount);
            if (Get(cfg, "aggregate.amountUnit", "yuan") == "cents")
                return Math.Round(amount * 100m, 0, MidpointRounding.AwayFromZero).ToString("0", CultureInfo.InvariantCulture);
            return amount.ToString("0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Compares the trimmed status case-insensitively with each comma-separated configured paid
        /// value. For example, " trade_success " matches TRADE_SUCCESS. An empty status is never
        /// paid.
        /// </summary>
        private static bool AggregateIsPaid(Dictionary<string, string> cfg, string status)
        {
            if (string.IsNullOrEmpty(status)) return false;
            string paidValues = Get(cfg, "aggregate.paidValues", "SUCCESS,PAID,TRADE_SUCCESS,TRADE_FINISHED");
            foreach (var v in paidValues.Split(',')) if (string.Equals(v.Trim(), status.Trim(), StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Shared completion for the query and scan paths. It marks the order paid, records the
        /// source, runs the flow action and saves once. The event text always starts with
        /// "aggregate/", for example "aggregate/stripe-query/paid".
        /// </summary>
        private static void MarkOrderPaid(Dictionary<string, object> order, string providerOrderId, string status, string source)
        {
            order["status"] = "已支付";
            order["paidAt"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            order["providerEvent"] = "aggregate/" + source + "/" + status;
            if (!string.IsNullOrEmpty(providerOrderId)) order["providerOrderId"] = providerOrderId;
            string action = "";
            if (Str(order, "flow") == "license") action = ApplyLicense(order);
            else if (Str(order, "flow") == "order") action = "已记录到待打印队列";
            order["autoAction"] = action;
            SaveOrder(order);
        }

        /// <summary>
        /// Checks an aggregate-style callback. The text signed is orderNo|tradeNo|amount|status,
        /// with each value taken from top level or data. For example, "A1|T9|10.00|SUCCESS" is
        /// HMACed with the webhook secret and compared to the signature in hex, ignoring case.
        /// </summary>
        private static bool VerifyAggregateWebhook(string body, Dictionary<string, string> headers, string secret)
        {
            if (string.IsNullOrEmpty(secret)) return true;
            string signature = HeaderValue(headers, "x-signature");
            Dictionary<string, object> raw = null;
            try { raw = Js.Deserialize<Dictionary<string, object>>(body); }
            catch { return false; }
            // The X-Signature header is preferred, with the header name matched ignoring case.
            // When it is absent, the body's sign, signature or data.sign field is used. Finding
            // none fails verification.
            if (signature.Length == 0)
            {
                signature = FirstString(raw, "sign", "signature", "data.sign");
            }
            string orderNo = FirstString(raw, "order_no", "out_trade_no", "data.order_no", "data.out_trade_no");
            string tradeNo = FirstString(raw, "trade_no", "provider_order_id", "data.trade_no", "data.order_id");
            string amount = FirstString(raw, "amount", "total_amount", "data.amount", "data.total_amount");
            string status = FirstString(raw, "status", "trade_status", "data.status", "data.trade_status");
            string raw2 = orderNo + "|" + tradeNo + "|" + amount + "|" + status;
            return signature.Length > 0 && string.Equals(signature, Hmac(secret, raw2), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Looks up a header ignoring case by scanning every entry, so it works whatever comparer
        /// the caller's dictionary uses.
        /// </summary>
        private static string HeaderValue(Dictionary<string, string> headers, string name)
        {
            if (headers == null) return "";
            foreach (var kv in headers) if (string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase)) return kv.Value ?? "";
            return "";
        }

        private static bool IsHttpUrl(string value)
        {
            Uri u;
            return Uri.TryCreate((value ?? "").Trim(), UriKind.Absolute, out u) && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps);
        }

        /// <summary>
        /// Walks dot-separated keys through nested dictionaries. For {"data":{"qr_code":"Q"}},
        /// "data.qr_code" gives "Q". A missing key or a non-object step gives null.
        /// </summary>
        private static object PathValue(object root, string path)
        {
            if (root == null || string.IsNullOrEmpty(path)) return null;
            object cur = root;
            foreach (string part in path.Split('.'))
            {
                var d = cur as Dictionary<string, object>;
                if (d == null || !d.ContainsKey(part)) return null;
                cur = d[part];
            }
            return cur;
        }

        /// <summary>
        /// Returns the first path whose value converts to a non-empty string. Numbers and booleans
        /// are converted with Convert.ToString, so true becomes "True".
        /// </summary>
        private static string FirstString(object root, params string[] paths)
        {
            foreach (string path in paths)
            {
                object v = PathValue(root, path);
                if (v != null)
                {
                    string s = Convert.ToString(v);
                    if (s.Length > 0) return s;
                }
            }
            return "";
        }

        /// <summary>
        /// Returns the first path that leads to an object, or an empty dictionary so callers can
        /// chain lookups without null checks.
        /// </summary>
        private static Dictionary<string, object> FirstDictionary(object root, params string[] paths)
        {
            foreach (string path in paths)
            {
                var d = PathValue(root, path) as Dictionary<string, object>;
                if (d != null) return d;
            }
            return new Dictionary<string, object>();
        }

        /// <summary>
        /// Rebuilt on every call. List order sets the order of the admin page and of
        /// EnabledCheckoutProviders. Each field key becomes the suffix of a "provider.key" config
        /// entry, and its default feeds State.
        /// </summary>
        private static List<Dictionary<string, object>> Definitions()
        {
            var list = new List<Dictionary<string, object>>();
            // tongshang defines the same field keys as aggregate, so AsAggregateConfig can map
            // "tongshang.x" onto "aggregate.x" one-to-one.
            list.Add(Def("tongshang", "通商云 / Tongshang Cloud", "China / QR",
                F("enabled", "启用", "select", false, "0", "0", "1"),
                F("channelName", "显示名称", "text", false, "通商云"),
                F("mode", "模式", "select", false, "test", "test", "live"),
                F("endpoint", "统一下单接口 URL", "text", false),
                F("queryEndpoint", "查单接口 URL", "text", false),
                F("refundEndpoint", "退款接口 URL（可选）", "text", false),
                F("scanEndpoint", "付款码接口 URL（可选）", "text", false),
                F("healthEndpoint", "健康检查 URL（可选）", "text", false),
                F("merchantId", "通商云商户号", "text", false),
                F("appId", "AppID / 应用编号", "text", false),
                F("apiKey", "API Key / 访问密钥", "password", true),
                F("signKey", "签名密钥", "password", true),
                F("webhookSecret", "回调签名密钥", "password", true),
                F("authHeader", "认证 Header", "text", false, "Authorization"),
                F("authPrefix", "认证前缀", "text", false, "Bearer"),
                F("amountUnit", "金额单位", "select", false, "yuan", "yuan", "cents"),
                F("notifyUrl", "支付回调地址 notify_url", "text", false),
                F("returnUrl", "支付完成返回地址", "text", false),
                F("qrField", "二维码字段路径", "text", false, "data.qr_code"),
                F("checkoutUrlField", "支付链接字段路径", "text", false, "data.pay_url"),
                F("providerOrderField", "渠道订单号字段路径", "text", false, "data.order_id"),
                F("statusField", "支付状态字段路径", "text", false, "data.status"),
                F("paidValues", "已支付状态值（逗号分隔）", "text", false, "SUCCESS,PAID,TRADE_SUCCESS,TRADE_FINISHED"),
                F("extraJson", "附加下单参数 JSON", "text", false)));
            list.Add(Def("aggregate", "聚合支付 / Aggregate Pay", "China / Global / QR",
                F("enabled", "启用", "select", false, "0", "0", "1"),
                F("channelName", "显示名称", "text", false, "聚合支付"),
                F("mode", "模式", "select", false, "test", "test", "live"),
                F("endpoint", "统一下单接口 URL", "text", false),
                F("queryEndpoint", "查单接口 URL", "text", false),
                F("refundEndpoint", "退款接口 URL（可选）", "text", false),
                F("scanEndpoint", "付款码接口 URL（可选）", "text", false),
                F("healthEndpoint", "健康检查 URL（可选）", "text", false),
                F("merchantId", "商户号", "text", false),
                F("appId", "AppID", "text", false),
                F("apiKey", "API Key", "password", true),
                F("signKey", "签名密钥", "password", true),
                F("webhookSecret", "回调签名密钥", "password", true),
                F("authHeader", "认证 Header", "text", false, "Authorization"),
                F("authPrefix", "认证前缀", "text", false, "Bearer"),
                F("amountUnit", "金额单位", "select", false, "yuan", "yuan", "cents"),
                F("notifyUrl", "支付回调地址 notify_url", "text", false),
                F("returnUrl", "支付完成返回地址", "text", false),
                F("qrField", "二维码字段路径", "text", false, "data.qr_code"),
                F("checkoutUrlField", "支付链接字段路径", "text", false, "data.pay_url"),
                F("providerOrderField", "渠道订单号字段路径", "text", false, "data.order_id"),
                F("statusField", "支付状态字段路径", "text", false, "data.status"),
                F("paidValues", "已支付状态值（逗号分隔）", "text", false, "SUCCESS,PAID,TRADE_SUCCESS,TRADE_FINISHED"),
                F("extraJson", "附加下单参数 JSON", "text", false)));
            // Stripe has no apiBase field here. The "stripe.apiBase" lookups therefore fall back
            // to the public API unless that key is present in the file.
            list.Add(Def("stripe", "Stripe", "Global",
                F("enabled", "启用", "select", false, "0", "0", "1"),
                F("mode", "模式", "select", false, "test", "test", "live"),
                F("secretKey", "Secret Key", "password", true),
                F("publishableKey", "Publishable Key", "text", false),
                F("webhookSecret", "Webhook Secret", "password", true)));
            list.Add(Def("paddle", "Paddle", "Global / software",
                F("enabled", "启用", "select", false, "0", "0", "1"),
                F("mode", "模式", "select", false, "sandbox", "sandbox", "live"),
                F("apiKey", "API Key", "password", true),
                F("clientToken", "Client-side Token", "text", false),
                F("priceId", "Price ID", "text", false),
                F("webhookSecret", "Webhook Secret", "password", true)));
            list.Add(Def("paypal", "PayPal / Braintree", "Global",
                F("enabled", "启用", "select", false, "0", "0", "1"),
                F("mode", "模式", "select", false, "sandbox", "sandbox", "live"),
                F("clientId", "Client ID", "text", false),
                F("clientSecret", "Client Secret", "password", true),
                F("merchantId", "Merchant ID", "text", false),
                F("webhookId", "Webhook ID", "text", false)));
            list.Add(Def("square", "Square", "US / CA / UK / AU / JP / EU",
                F("enabled", "启用", "select", false, "0", "0", "1"),
                F("mode", "模式", "select", false, "sandbox", "sandbox", "production"),
                F("applicationId", "Application ID", "text", false),
                F("accessToken", "Access Token", "password", true),
                F("locationId", "Location ID", "text", false),
                F("webhookSignatureKey", "Webhook Signature Key", "password", true)));
            list.Add(Def("adyen", "Adyen", "Enterprise / Global",
                F("enabled", "启用", "select", false, "0", "0", "1"),
                F("mode", "模式", "select", false, "test", "test", "live"),
                F("apiKey", "API Key", "password", true),
                F("merchantAccount", "Merchant Account", "text", false),
                F("clientKey", "Client Key", "text", false),
                F("hmacKey", "HMAC Key", "password", true)));
            list.Add(Def("checkout", "Checkout.com", "Enterprise / Global",
                F("enabled", "启用", "select", false, "0", "0", "1"),
                F("mode", "模式", "select", false, "sandbox", "sandbox", "live"),
                F("publicKey", "Public Key", "text", false),
                F("secretKey", "Secret Key", "password", true),
                F("processingChannelId", "Processing Channel ID", "text", false),
                F("webhookSecret", "Webhook Secret", "password", true)));
            list.Add(Def("airwallex", "Airwallex", "Global / cross-border",
                F("enabled", "启用", "select", false, "0", "0", "1"),
                F("mode", "模式", "select", false, "sandbox", "sandbox", "live"),
                F("clientId", "Client ID", "text", false),
                F("apiKey", "API Key", "password", true),
                F("webhookSecret", "Webhook Secret", "password", true)));
            list.Add(Def("local", "本地支付 / 自定义", "Country-specific",
                F("enabled", "启用", "select", false, "0", "0", "1"),
                F("name", "渠道名称", "text", false),
                F("country", "国家 / 地区", "text", false),
                F("endpoint", "接口地址", "text", false),
                F("merchantId", "商户号", "text", false),
                F("apiKey", "API Key", "password", true),
                F("secretKey", "Secret Key", "password", true),
                F("webhookSecret", "Webhook Secret", "password", true)));
            // The demo channel has only an enabled switch. Its checkout, webhook and query paths
            // need no credentials.
            list.Add(Def("demo", "演示渠道", "Local test", F("enabled", "启用", "select", false, "0", "0", "1")));
            return list;
        }

        /// <summary>
        /// Packs a provider descriptor. Fields arrive as objects through params and are cast back
        /// to dictionaries, which is safe only because F builds them.
        /// </summary>
        private static Dictionary<string, object> Def(string id, string name, string region, params object[] fields)
        {
            var d = new Dictionary<string, object>();
            d["id"] = id;
            d["name"] = name;
            d["region"] = region;
            var flist = new List<Dictionary<string, object>>();
            foreach (var f in fields) flist.Add((Dictionary<string, object>)f);
            d["fields"] = flist;
            return d;
        }

        /// <summary>
        /// Describes one form field. After the secret flag, the optional default is followed by
        /// select options. For example, F("mode", ..., "test", "test", "live") defaults to "test"
        /// and offers test and live.
        /// </summary>
        private static Dictionary<string, object> F(string key, string label, string type, bool secret, string def = "", params string[] options)
        {
            var d = new Dictionary<string, object>();
            d["key"] = key;
            d["label"] = label;
            d["type"] = type;
            d["secret"] = secret;
            d["default"] = def;
            d["options"] = options ?? new string[0];
            return d;
        }

        /// <summary>
        /// GET /v1/balance is used purely as a credential check. Any non-error response counts as
        /// connected.
        /// </summary>
        private static Dictionary<string, object> TestStripe(Dictionary<string, string> cfg)
        {
            string key = Get(cfg, "stripe.secretKey", "");
            if (key.Length == 0) return Fail("请先填写 Stripe Secret Key");
            var headers = new Dictionary<string, string>();
            headers["Authorization"] = "Bearer " + key;
            var resp = HttpJson("GET", Get(cfg, "stripe.apiBase", "https://api.stripe.com") + "/v1/balance", headers, null, "application/x-www-form-urlencoded");
            if (!Bool(resp, "ok")) return Fail("Stripe 连接失败：" + Str(resp, "msg"));
            return Ok("Stripe 连接正常");
        }

        /// <summary>
        /// Creates a one-item Stripe Checkout Session priced ad hoc from the order. The metadata
        /// carries the order number that Webhook later uses to find the order.
        /// </summary>
        private static Dictionary<string, object> CreateStripeCheckout(Dictionary<string, string> cfg, Dictionary<string, object> order)
        {
            string key = Get(cfg, "stripe.secretKey", "");
            if (key.Length == 0) return Fail("请先配置 Stripe Secret Key");
            decimal amount;
            decimal.TryParse(Str(order, "amount"), out amount);
            // The stored amount already has two decimals, so multiplying by 100 gives a whole
            // number. For example, 19.90 becomes 1990.
            int cents = (int)Math.Round(amount * 100m);
            string currency = Str(order, "currency").ToLowerInvariant();
            string baseUrl = Get(cfg, "global.publicBaseUrl", "http://" + WebServer.BestIP() + ":" + WebPort()).TrimEnd('/');
            var form = new Dictionary<string, string>();
            form["mode"] = "payment";
            // Both return pages are under the public base URL. The payment result itself comes
            // from the webhook or QueryStripe, not from these redirects.
            form["success_url"] = baseUrl + "/?pay=success";
            form["cancel_url"] = baseUrl + "/?pay=cancel";
            form["line_items[0][price_data][currency]"] = currency;
            form["line_items[0][price_data][product_data][name]"] = Str(order, "description");
            form["line_items[0][price_data][unit_amount]"] = cents.ToString();
            form["line_items[0][quantity]"] = "1";
            form["metadata[order_no]"] = Str(order, "orderNo");
            form["metadata[flow]"] = Str(order, "flow");
            form["metadata[machine_code]"] = Str(order, "machineCode");
            form["metadata[plan_days]"] = Str(order, "planDays");
            var headers = new Dictionary<string, string>();
            headers["Authorization"] = "Bearer " + key;
            var resp = HttpForm("POST", Get(cfg, "stripe.apiBase", "https://api.stripe.com") + "/v1/checkout/sessions", headers, form);
            if (!Bool(resp, "ok")) return Fail("Stripe 创建订单失败：" + Str(resp, "msg"));
            var data = Obj(resp, "data");
            var d = new Dictionary<string, object>();
            d["ok"] = true;
            d["id"] = Str(data, "id");
            d["url"] = Str(data, "url");
            return d;
        }

        /// <summary>
        /// Requests one price as a credential check against the base URL chosen by apiBase or mode.
        /// </summary>
        private static Dictionary<string, object> TestPaddle(Dictionary<string, string> cfg)
        {
            string key = Get(cfg, "paddle.apiKey", "");
            if (key.Length == 0) return Fail("请先填写 Paddle API Key");
            string baseUrl = Get(cfg, "paddle.apiBase", Get(cfg, "paddle.mode", "sandbox") == "live" ? "https://api.paddle.com" : "https://sandbox-api.paddle.com");
            var headers = new Dictionary<string, string>();
            headers["Authorization"] = "Bearer " + key;
            headers["Paddle-Version"] = "1";
            var resp = HttpJson("GET", baseUrl + "/prices?per_page=1", headers, null, "application/json");
            if (!Bool(resp, "ok")) return Fail("Paddle 连接失败：" + Str(resp, "msg"));
            return Ok("Paddle 连接正常");
        }

        /// <summary>
        /// Creates a Paddle transaction for the configured price ID. The order's own amount is not
        /// sent, so the charged amount is whatever that price is. custom_data.order_no is what
        /// Webhook reads back.
        /// </summary>
        private static Dictionary<string, object> CreatePaddleCheckout(Dictionary<string, string> cfg, Dictionary<string, object> order)
        {
            string key = Get(cfg, "paddle.apiKey", "");
            string priceId = Get(cfg, "paddle.priceId", "");
            if (key.Length == 0) return Fail("请先配置 Paddle API Key");
            if (priceId.Length == 0) return Fail("请先配置 Paddle Price ID");
            string baseUrl = Get(cfg, "paddle.apiBase", Get(cfg, "paddle.mode", "sandbox") == "live" ? "https://api.paddle.com" : "https://sandbox-api.paddle.com");
            var itemsRow = new Dictionary<string, object>();
            itemsRow["price_id"] = priceId;
            itemsRow["quantity"] = 1;
            var items = new List<object>();
            items.Add(itemsRow);
            var custom = new Dictionary<string, object>();
            custom["order_no"] = Str(order, "orderNo");
            custom["flow"] = Str(order, "flow");
            custom["machine_code"] = Str(order, "machineCode");
            custom["plan_days"] = Str(order, "planDays");
            var body = new Dictionary<string, object>();
            body["items"] = items;
            body["custom_data"] = custom;
            var headers = new Dictionary<string, string>();
            headers["Authorization"] = "Bearer " + key;
            headers["Paddle-Version"] = "1";
            var resp = HttpJson("POST", baseUrl + "/transactions", headers, body, "application/json");
            if (!Bool(resp, "ok")) return Fail("Paddle 创建订单失败：" + Str(resp, "msg"));
            var data = Obj(Obj(resp, "data"), "data");
            var checkout = Obj(data, "checkout");
            var d = new Dictionary<string, object>();
            d["ok"] = true;
            d["id"] = Str(data, "id");
            d["url"] = Str(checkout, "url");
            // A transaction without a checkout URL is treated as a failure, because Checkout needs
            // a link to encode as the QR code.
            if (Str(d, "url").Length == 0) return Fail("Paddle 未返回支付链接");
            return d;
        }

        /// <summary>
        /// Reads "key|value" lines, splitting at the first '|', so values may contain '|' but keys
        /// cannot. Lines with no key are skipped, and a later duplicate key wins. Any read error
        /// returns whatever was parsed so far.
        /// </summary>
        private static Dictionary<string, string> LoadValues()
        {
            var d = new Dictionary<string, string>();
            try
            {
                if (!File.Exists(ConfigFile)) return d;
                foreach (string raw in File.ReadAllLines(ConfigFile, Encoding.UTF8))
                {
                    int i = raw.IndexOf('|');
                    if (i <= 0) continue;
                    string key = raw.Substring(0, i);
                    string val = raw.Substring(i + 1);
                    // Every value passes through Unprotect. Plain values are returned unchanged,
                    // and only "dpapi:" values are decrypted.
                    d[key] = Unprotect(val);
                }
            }
            catch { }
            return d;
        }

        /// <summary>
        /// Rewrites the whole config file. Protection is decided by the key name, not by a field's
        /// secret flag. Non-secret values have line breaks flattened so each entry stays on one
        /// line for LoadValues.
        /// </summary>
        private static void SaveValues(Dictionary<string, string> d)
        {
            var sb = new StringBuilder();
            foreach (var kv in d)
            {
                bool secret = IsSecretKey(kv.Key);
                // For example, "paddle.clientToken" is encrypted because its name contains
                // "token", while "stripe.publishableKey" is written in clear.
                sb.AppendLine(kv.Key + "|" + (secret ? Protect(kv.Value) : kv.Value.Replace("\r", "").Replace("\n", " ")));
            }
            // The file is written as UTF-8 without a byte-order mark.
            File.WriteAllText(ConfigFile, sb.ToString(), new UTF8Encoding(false));
        }

        /// <summary>
        /// Encrypts with Windows DPAPI in CurrentUser scope and adds the "dpapi:" prefix, so only
        /// the same Windows account can read the value back. If encryption throws, the text is
        /// stored unencrypted.
        /// </summary>
        private static string Protect(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            try
            {
                byte[] data = Encoding.UTF8.GetBytes(s);
                byte[] enc = ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);
                return "dpapi:" + Convert.ToBase64String(enc);
            }
            catch { return s; }
        }

        /// <summary>
        /// Skips the six-character "dpapi:" prefix before Base64-decoding. If decryption fails, for
        /// example when the file is read under another Windows account, the result is "", so the
        /// secret reads as not configured.
        /// </summary>
        private static string Unprotect(string s)
        {
            if (string.IsNullOrEmpty(s) || !s.StartsWith("dpapi:", StringComparison.Ordinal)) return s;
            try
            {
                byte[] enc = Convert.FromBase64String(s.Substring(6));
                byte[] data = ProtectedData.Unprotect(enc, null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(data);
            }
            catch { return ""; }
        }

        /// <summary>
        /// Loads the whole order list from JSON. A missing or unparsable file reads as empty. The
        /// next SaveOrder then writes the file from that empty list plus the one order.
        /// </summary>
        private static List<Dictionary<string, object>> LoadOrders()
        {
            try
            {
                if (!File.Exists(OrdersFile)) return new List<Dictionary<string, object>>();
                string text = File.ReadAllText(OrdersFile, Encoding.UTF8);
                var list = Js.Deserialize<List<Dictionary<string, object>>>(text);
                return list ?? new List<Dictionary<string, object>>();
            }
            catch { return new List<Dictionary<string, object>>(); }
        }

        /// <summary>
        /// Upserts by orderNo under the lock. It reloads the current file, replaces a matching
        /// entry or inserts a new one, and rewrites the whole file.
        /// </summary>
        private static void SaveOrder(Dictionary<string, object> order)
        {
            lock (Sync)
            {
                var orders = LoadOrders();
                bool replaced = false;
                for (int i = 0; i < orders.Count; i++)
                {
                    if (Str(orders[i], "orderNo") == Str(order, "orderNo"))
                    {
                        orders[i] = order;
                        replaced = true;
                        break;
                    }
                }
                // New orders go to the front, so the file stays newest first and RecentOrders can
                // simply truncate.
                if (!replaced) orders.Insert(0, order);
                File.WriteAllText(OrdersFile, Js.Serialize(orders), new UTF8Encoding(false));
            }
        }

        /// <summary>
        /// Truncates to the first max entries. Given the insert order, these are the newest. For
        /// example, 150 stored orders with max 30 returns the 30 most recent.
        /// </summary>
        private static List<Dictionary<string, object>> RecentOrders(int max)
        {
            var list = LoadOrders();
            if (list.Count > max) list.RemoveRange(max, list.Count - max);
            return list;
        }

        /// <summary>
        /// Each call reloads the file and returns a fresh dictionary. Changes to it persist only
        /// through SaveOrder. Empty arguments are not compared, so FindOrder("", id) matches by
        /// provider id alone.
        /// </summary>
        private static Dictionary<string, object> FindOrder(string orderNo, string providerOrderId)
        {
            foreach (var o in LoadOrders())
            {
                if (orderNo.Length > 0 && Str(o, "orderNo") == orderNo) return o;
                if (providerOrderId.Length > 0 && Str(o, "providerOrderId") == providerOrderId) return o;
            }
            return null;
        }

        /// <summary>
        /// Decides whether a callback is accepted. Demo is accepted outright. When a provider has
        /// no webhook secret, it is accepted only in test or sandbox mode, and a missing mode
        /// counts as test.
        /// </summary>
        private static bool VerifyWebhook(string provider, string body, Dictionary<string, string> headers, Dictionary<string, string> cfg)
        {
            if (provider == "demo") return true;
            string secret = Get(cfg, provider + ".webhookSecret", "");
            if (secret.Length == 0)
            {
                // 没配 Webhook 密钥时仅在 test/sandbox 模式下放行，以便联调。
                string mode = Get(cfg, provider + ".mode", "test");
                return mode == "test" || mode == "sandbox";
            }
            if (provider == "stripe")
            {
                string sig;
                // The header is found with the caller's dictionary comparer, so a dictionary with
                // a case-sensitive comparer needs the lower-case name used here.
                if (!headers.TryGetValue("stripe-signature", out sig)) return false;
                string t = "", v1 = "";
                foreach (string part in sig.Split(','))
                {
                    int i = part.IndexOf('=');
                    if (i <= 0) continue;
                    string k = part.Substring(0, i).Trim();
                    string v = part.Substring(i + 1).Trim();
                    if (k == "t") t = v;
                    if (k == "v1") v1 = v;
                }
                // Stripe signs "timestamp.body". For example, header "t=100,v1=ab12" makes the
                // expected value HMAC(secret, "100." + body), compared to v1 ignoring case.
                string expected = Hmac(secret, t + "." + body);
                return v1.Length > 0 && string.Equals(v1, expected, StringComparison.OrdinalIgnoreCase);
            }
            if (provider == "aggregate") return VerifyAggregateWebhook(body, headers, secret);
            if (provider == "tongshang") return VerifyAggregateWebhook(body, headers, secret);
            if (provider == "paddle")
            {
                string sig;
                if (!headers.TryGetValue("paddle-signature", out sig)) return false;
                string ts = "", h1 = "";
                // The Paddle header may separate parts with ',' or ';'. The signed text is
                // "ts:body", checked against h1.
                foreach (string part in sig.Split(',', ';'))
                {
                    int i = part.IndexOf('=');
                    if (i <= 0) continue;
                    string k = part.Substring(0, i).Trim();
                    string v = part.Substring(i + 1).Trim();
                    if (k == "ts") ts = v;
                    if (k == "h1") h1 = v;
                }
                string expected = Hmac(secret, ts + ":" + body);
                return h1.Length > 0 && string.Equals(h1, expected, StringComparison.OrdinalIgnoreCase);
            }
            return true;
        }

        /// <summary>
        /// Returns the HMAC-SHA256 of UTF-8 text as 64 lowercase hex characters. All callers
        /// compare against it ignoring case.
        /// </summary>
        private static string Hmac(string secret, string text)
        {
            using (var h = new HMACSHA256(Encoding.UTF8.GetBytes(secret)))
            {
                byte[] b = h.ComputeHash(Encoding.UTF8.GetBytes(text));
                var sb = new StringBuilder();
                foreach (byte x in b) sb.Append(x.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Reports a paid license order to the license server at /api/provider/paid, sending the
        /// provider key, machine code, plan days and amount. The returned text becomes the order's
        /// autoAction. A missing server URL or key skips the call and returns a note.
        /// </summary>
        private static string ApplyLicense(Dictionary<string, object> order)
        {
            var cfg = LoadValues();
            string server = Get(cfg, "global.licenseServerUrl", Lic.Server).TrimEnd('/');
            string key = Get(cfg, "global.licenseProviderKey", "");
            if (server.Length == 0 || key.Length == 0) return "已支付，未配置授权服务器自动确认";
            var body = new Dictionary<string, object>();
            body["key"] = key;
            body["code"] = Str(order, "machineCode");
            body["days"] = Str(order, "planDays");
            body["plan"] = Str(order, "description");
            body["amount"] = Str(order, "amount");
            body["provider"] = Str(order, "provider");
            body["providerOrderNo"] = Str(order, "providerOrderId");
            var resp = HttpJson("POST", server + "/api/provider/paid", new Dictionary<string, string>(), body, "application/json");
            // The server's "expire" value is shown in the success text. On failure, the server's
            // msg is shown.
            return Bool(resp, "ok") ? "已自动授权至 " + Str(resp, "expire") : "自动授权失败：" + Str(resp, "msg");
        }

        /// <summary>
        /// Serializes the body to JSON when one is given. A null body sends a request with no
        /// content.
        /// </summary>
        private static Dictionary<string, object> HttpJson(string method, string url, Dictionary<string, string> headers, object body, string ctype)
        {
            string text = body == null ? null : Js.Serialize(body);
            return Request(method, url, headers, text, ctype);
        }

        /// <summary>
        /// Form-encodes the pairs with percent-escaping of keys and values. Keys such as
        /// "line_items[0][quantity]" keep their bracket structure once decoded.
        /// </summary>
        private static Dictionary<string, object> HttpForm(string method, string url, Dictionary<string, string> headers, Dictionary<string, string> form)
        {
            var sb = new StringBuilder();
            foreach (var kv in form)
            {
                if (sb.Length > 0) sb.Append('&');
                sb.Append(Uri.EscapeDataString(kv.Key)).Append('=').Append(Uri.EscapeDataString(kv.Value ?? ""));
            }
            return Request(method, url, headers, sb.ToString(), "application/x-www-form-urlencoded");
        }

        /// <summary>
        /// Performs one HTTP call. It returns ok plus the status code, raw text and parsed data on
        /// success, or ok false plus a message on any exception. It never throws to the caller.
        /// </summary>
        private static Dictionary<string, object> Request(string method, string url, Dictionary<string, string> headers, string body, string ctype)
        {
            var d = new Dictionary<string, object>();
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = method;
                // The connect and read/write timeouts are each 8 seconds, so a webhook or checkout
                // caller waits at most about that long per stage.
                req.Timeout = 8000;
                req.ReadWriteTimeout = 8000;
                req.ContentType = ctype;
                if (headers != null)
                {
                    foreach (var kv in headers) req.Headers[kv.Key] = kv.Value;
                }
                if (body != null)
                {
                    byte[] data = Encoding.UTF8.GetBytes(body);
                    req.ContentLength = data.Length;
                    using (var s = req.GetRequestStream()) s.Write(data, 0, data.Length);
                }
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    string text = sr.ReadToEnd();
                    d["status"] = (int)resp.StatusCode;
                    d["raw"] = text;
                    // data holds the parsed JSON, or the raw text when the body is not JSON.
                    // Obj(resp, "data") then yields an empty dictionary.
                    d["data"] = ParseJson(text);
                    d["ok"] = true;
                }
            }
            catch (WebException ex)
            {
                string text = "";
                // Non-2xx responses arrive as WebException. The error body is appended to the
                // message when readable. Network errors with no response leave it empty.
                try { using (var sr = new StreamReader(ex.Response.GetResponseStream(), Encoding.UTF8)) text = sr.ReadToEnd(); }
                catch { }
                d["ok"] = false;
                d["msg"] = ex.Message + (text.Length > 0 ? " " + text : "");
            }
            catch (Exception ex)
            {
                d["ok"] = false;
                d["msg"] = ex.Message;
            }
            return d;
        }

        /// <summary>
        /// Falls back to returning the text itself so Request never fails just because the body was
        /// not JSON.
        /// </summary>
        private static object ParseJson(string text)
        {
            try { return Js.DeserializeObject(text); }
            catch { return text; }
        }

        /// <summary>
        /// Renders the text as a PNG QR image through QrCode.Render and returns it as a
        /// "data:image/png;base64," URI for direct embedding. Empty input or any rendering error
        /// gives "".
        /// </summary>
        private static string QrPngData(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            try
            {
                System.Drawing.Image img = QrCode.Render(text, 360, 3);
                using (img)
                using (var ms = new System.IO.MemoryStream())
                {
                    img.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                    return "data:image/png;base64," + Convert.ToBase64String(ms.ToArray());
                }
            }
            catch { return ""; }
        }

        /// <summary>
        /// Copies every "&lt;id&gt;.x" key onto "aggregate.x" in a new dictionary, so the aggregate
        /// code runs against another channel's settings. For example, "tongshang.endpoint" becomes
        /// "aggregate.endpoint". For aggregate or an empty id, the source is returned as-is.
        /// </summary>
        private static Dictionary<string, string> AsAggregateConfig(Dictionary<string, string> source, string providerId)
        {
            string id = (providerId ?? "").Trim().ToLowerInvariant();
            if (id == "" || id == "aggregate") return source ?? new Dictionary<string, string>();
            var d = new Dictionary<string, string>(source ?? new Dictionary<string, string>());
            string prefix = id + ".";
            foreach (var kv in source ?? new Dictionary<string, string>())
                if (kv.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    d["aggregate." + kv.Key.Substring(prefix.Length)] = kv.Value;
            // With no notify URL for this channel, the callback is pointed at
            // /api/pay/webhook/<id>. This makes Webhook receive the channel's own id and verify it
            // with that channel's secret.
            string notifyUrl = Get(d, "aggregate.notifyUrl", "").Trim();
            if (notifyUrl.Length == 0)
            {
                string webBase = Get(d, "global.publicBaseUrl", "http://" + WebServer.BestIP() + ":" + WebPort()).TrimEnd('/');
                d["aggregate.notifyUrl"] = webBase + "/api/pay/webhook/" + id;
            }
            return d;
        }

        private static Dictionary<string, object> Ok(string msg)
        {
            var d = new Dictionary<string, object>(); d["ok"] = true; d["msg"] = msg; return d;
        }

        private static Dictionary<string, object> Fail(string msg)
        {
            var d = new Dictionary<string, object>(); d["ok"] = false; d["msg"] = msg; return d;
        }

        /// <summary>
        /// Returns the nested object or a new empty dictionary when the key is missing or not an
        /// object. Lookups can therefore be chained, as in Obj(Obj(resp, "data"), "data").
        /// </summary>
        private static Dictionary<string, object> Obj(Dictionary<string, object> d, string key)
        {
            object v;
            if (d != null && d.TryGetValue(key, out v)) return v as Dictionary<string, object> ?? new Dictionary<string, object>();
            return new Dictionary<string, object>();
        }

        /// <summary>
        /// Missing keys and null values both read as "". Any other value goes through
        /// Convert.ToString.
        /// </summary>
        private static string Str(Dictionary<string, object> d, string key)
        {
            object v;
            if (d != null && d.TryGetValue(key, out v) && v != null) return Convert.ToString(v);
            return "";
        }

        /// <summary>
        /// Accepts a real bool or text "true"/"1" in any case. Missing, null or anything else is
        /// false.
        /// </summary>
        private static bool Bool(Dictionary<string, object> d, string key)
        {
            object v;
            if (d == null || !d.TryGetValue(key, out v) || v == null) return false;
            if (v is bool) return (bool)v;
            string s = Convert.ToString(v).ToLowerInvariant();
            return s == "true" || s == "1";
        }

        /// <summary>
        /// A missing key or a stored null gives the default. An empty string is returned as is,
        /// which is why callers check Length after Trim.
        /// </summary>
        private static string Get(Dictionary<string, string> d, string key, string def)
        {
            string v;
            return d.TryGetValue(key, out v) && v != null ? v : def;
        }

        private static void Set(Dictionary<string, string> d, string key, string val)
        {
            d[key] = val ?? "";
        }

        /// <summary>
        /// A Mask or "已配置" placeholder keeps the previous secret. Since data starts as a copy of
        /// old, it stays absent if there was none. Any other value, including "", replaces it.
        /// </summary>
        private static void SaveSecret(Dictionary<string, string> data, Dictionary<string, string> old, string key, string val)
        {
            if (val == Mask || val == "已配置")
            {
                string prev;
                if (old.TryGetValue(key, out prev)) data[key] = prev;
            }
            else data[key] = val ?? "";
        }

        /// <summary>
        /// Hides only whether a secret exists. Every non-empty value shows as the same
        /// eight-character mask.
        /// </summary>
        private static string MaskSecret(string s)
        {
            return string.IsNullOrEmpty(s) ? "" : Mask;
        }

        /// <summary>
        /// Overlays request values, keyed as "&lt;id&gt;.&lt;field&gt;", on a copy of the stored
        /// config for one-off use without saving. A Mask value is ignored only when a stored value
        /// for that key exists.
        /// </summary>
        private static Dictionary<string, string> MergeProvider(Dictionary<string, string> baseCfg, string id, Dictionary<string, object> values)
        {
            var d = new Dictionary<string, string>(baseCfg);
            foreach (var kv in values)
            {
                string key = id + "." + kv.Key;
                string val = Convert.ToString(kv.Value);
                if (val == Mask && d.ContainsKey(key)) continue;
                d[key] = val;
            }
            return d;
        }

        /// <summary>
        /// Matches key fragments case-insensitively after lower-casing. For example,
        /// "stripe.webhookSecret" and "global.licenseProviderKey" are secret. "aggregate.signKey"
        /// contains none of the fragments and is stored unencrypted.
        /// </summary>
        private static bool IsSecretKey(string key)
        {
            string k = key.ToLowerInvariant();
            return k.Contains("secret") || k.Contains("apikey") || k.Contains("providerkey") || k.Contains("token") ||
                k.Contains("privatekey") || k.Contains("hmackey") || k.Contains("signaturekey") || k.Contains("accesskey");
        }

        /// <summary>
        /// Reads WEB_PORT through Store.Get with "8080" as the default. A value that is not an
        /// integer also gives 8080.
        /// </summary>
        private static int WebPort()
        {
            int p;
            return int.TryParse(Store.Get("WEB_PORT", "8080"), out p) ? p : 8080;
        }

        /// <summary>
        /// Produces one "&lt;base&gt;/api/pay/webhook/&lt;id&gt;" URL per defined provider,
        /// trimming a trailing slash from the base first so the URL has no double slash.
        /// </summary>
        private static Dictionary<string, object> WebhookUrls(string baseUrl)
        {
            var d = new Dictionary<string, object>();
            string b = (baseUrl ?? "").TrimEnd('/');
            foreach (var p in Definitions())
            {
                string id = Convert.ToString(p["id"]);
                d[id] = b + "/api/pay/webhook/" + id;
            }
            return d;
        }
    }
}
