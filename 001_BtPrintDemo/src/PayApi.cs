/*
 * Builds, signs and sends payment, query and refund requests to three channels: the WeChat Pay v3
 * JSON API, the Alipay gateway and the UnionPay form gateway. Each public operation fills a
 * parameter map from PayConfig, signs it with SHA256-RSA PKCS#1 v1.5, posts it through Http and
 * turns the reply into a status string or result dictionary. WeChat signs a newline-joined string
 * and sends it in an Authorization header. Alipay and UnionPay sign a sorted key=value string, and
 * UnionPay first hashes that string to lowercase hex. Most failures come back as a null result
 * with the out error set, while Store supplies the WeChat and Alipay base URLs and PayConfig
 * supplies the UnionPay gateway.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web.Script.Serialization;

namespace BtPrintDemo
{
    // 外部支付通道 HTTP API（微信 / 支付宝 / 云闪付）。
    //
    // 直接用 BCL：HttpWebRequest（HTTPS+TLS1.2）、SHA256、RSA-PKCS#1 v1.5、JavaScriptSerializer。
    public static class PayApi
    {
        /// <summary>
        /// A single serializer is shared by Json and JsonDict for every request payload built in
        /// this class.
        /// </summary>
        static readonly JavaScriptSerializer Js = new JavaScriptSerializer();

        // ------------------------------------------------------------------ 通用：SHA256 + RSA(PKCS#1) 签名/验签

        // 用 PEM 中的私钥做 SHA256+RSA-PKCS1 签名。
        // 先试 CNG（RSACng），失败时退回 RSACryptoServiceProvider。
        static string Sha256RsaSign(string content, string privateKeyPem)
        {
            // The content is encoded once as UTF-8, so the CNG path and the fallback path sign the
            // same bytes.
            var data = Encoding.UTF8.GetBytes(content);
            try
            {
                // CngKey.Import with Pkcs8PrivateBlob expects PKCS#8 DER; if the decoded key is in
                // another layout or CNG cannot import it, the exception sends control to the
                // fallback below.
                byte[] der = PemKey.ToDer(privateKeyPem);
                using (var cng = CngKey.Import(der, CngKeyBlobFormat.Pkcs8PrivateBlob))
                using (var rsa = new RSACng(cng))
                    return Convert.ToBase64String(rsa.SignData(data, HashAlgorithmName.SHA256, System.Security.Cryptography.RSASignaturePadding.Pkcs1));
            }
            catch
            {
                // The fallback parses the PEM into RSAParameters; an exception thrown here is not
                // caught and reaches the caller.
                var keyParams = PemKey.ParsePrivateKey(privateKeyPem);
                var provider = new RSACryptoServiceProvider();
                try
                {
                    provider.ImportParameters(keyParams);
                    // The SHA256 OID selects SHA-256, and RSACryptoServiceProvider.SignData uses
                    // PKCS#1 v1.5 padding, so both paths give the same signature format as Base64.
                    var sig = provider.SignData(data, CryptoConfig.MapNameToOID("SHA256"));
                    return Convert.ToBase64String(sig);
                }
                finally
                {
                    if (provider != null) provider.Dispose();
                }
            }
        }

        static bool Sha256RsaVerify(string content, string signatureB64, string publicKeyPem)
        {
            // Bad PEM, bad Base64 or a crypto error all return false, so callers see a malformed
            // input the same way as a signature that does not match.
            try
            {
                var pub = PemKey.ParsePublicKey(publicKeyPem);
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.ImportParameters(pub);
                    // The content is hashed as UTF-8 bytes, matching how Sha256RsaSign encodes it,
                    // so a string signed there verifies here with the paired public key.
                    return rsa.VerifyData(Encoding.UTF8.GetBytes(content), CryptoConfig.MapNameToOID("SHA256"), Convert.FromBase64String(signatureB64));
                }
            }
            catch
            {
                return false;
            }
        }

        // ------------------------------------------------------------------ 通用：HTTP(S) 封装

        static PayResp Http(string method, string url, string body, Dictionary<string, string> headers, string contentType)
        {
            // Errors are reported through the returned PayResp rather than thrown, so every caller
            // checks r.Ok and then reads Status, Body or Error.
            var ret = new PayResp();
            HttpWebRequest req;
            try
            {
                // OR-ing in TLS 1.2 keeps whatever protocols are already enabled; the setting is
                // process-wide and affects every later request.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = method;
                // Both the overall request and each stream read or write are limited to 20
                // seconds.
                req.Timeout = 20000;
                req.ReadWriteTimeout = 20000;
                if (contentType != null) req.ContentType = contentType;
                // HttpWebRequest rejects Accept and User-Agent through the Headers collection, so
                // those two go to their own properties and any other key goes into Headers.
                if (headers != null)
                    foreach (var kv in headers) if (kv.Key == "Accept") req.Accept = kv.Value; else if (kv.Key == "User-Agent") req.UserAgent = kv.Value; else req.Headers[kv.Key] = kv.Value;

                // A body is written only when non-empty, so GET calls that pass null send no
                // content.
                if (!string.IsNullOrEmpty(body))
                {
                    var b = Encoding.UTF8.GetBytes(body);
                    // ContentLength is the UTF-8 byte count, not the character count (each Chinese
                    // character in a description takes 3 bytes), and it must be set before the
                    // request stream is opened.
                    req.ContentLength = b.Length;
                    using (var s = req.GetRequestStream()) s.Write(b, 0, b.Length);
                }

                // GetResponse throws WebException for non-2xx statuses; that case is handled in
                // the first catch.
                using (var resp = (HttpWebResponse)req.GetResponse())
                {
                    ret.Status = (int)resp.StatusCode;
                    using (var sr = new System.IO.StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                        ret.Body = sr.ReadToEnd();
                    // Response headers are copied only on this success path.
                    foreach (string k in resp.Headers.AllKeys) ret.Headers[k] = resp.Headers[k];
                }
            }
            catch (WebException ex)
            {
                // 平台返回非 2xx 时读取错误应答体
                if (ex.Response is HttpWebResponse)
                {
                    // For a non-2xx reply the status and body are kept so callers can show the
                    // platform's own error text; headers are not copied here.
                    var errResp = (HttpWebResponse)ex.Response;
                    ret.Status = (int)errResp.StatusCode;
                    using (var sr = new System.IO.StreamReader(errResp.GetResponseStream(), Encoding.UTF8))
                        ret.Body = sr.ReadToEnd();
                }
                else
                {
                    // With no HTTP response (DNS failure, timeout, TLS error) only Error is set.
                    ret.Error = ex.Message;
                }
            }
            catch (Exception ex)
            {
                // Any other exception, such as an invalid URL passed to WebRequest.Create, is also
                // reported through Error.
                ret.Error = ex.Message;
            }
            return ret;
        }

        static string Json(object o)
        {
            return Js.Serialize(o);
        }

        static Dictionary<string, object> JsonDict(object o)
        {
            // Turns any serializable object into a dictionary by serializing it and parsing the
            // JSON back with WebServer.Parse.
            return WebServer.Parse(Js.Serialize(o));
        }

        // ------------------------------------------------------------------ 微信支付（API v3）

        //   请求头       Authorization: WECHATPAY2-SHA256-RSA2048 mchid="{商户号}",nonce_str="{随机}",signature="{Base64}",timestamp="{秒}",serial_no="{序列号}"
        //   签名串       method + "\n" + url-path + "\n" + timestamp + "\n" + nonce + "\n" + body + "\n"

        public static string WxSignString(string method, string urlPath, string timestamp, string nonce, string body)
        {
            // Each part, including the last, ends with a newline; for a GET with an empty body,
            // ("GET", "/v3/x?mchid=1", "100", "n1", "") gives "GET\n/v3/x?mchid=1\n100\nn1\n\n".
            return method + "\n" + urlPath + "\n" + timestamp + "\n" + nonce + "\n" + body + "\n";
        }

        public static string WxAuthorization(string mchId, string serialNo, string privateKeyPem, string method, string urlPath, string body)
        {
            // The timestamp is Unix seconds, formatted with the invariant culture so no locale
            // digits or separators appear.
            var ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
            // Format "N" gives 32 hex characters with no dashes, fresh for each request.
            var nonce = Guid.NewGuid().ToString("N");
            // urlPath must be the path plus any query string exactly as sent, which is why WxQuery
            // passes its "?mchid=" path here.
            var sigBase = WxSignString(method, urlPath, ts, nonce, body);
            // The body must be the exact string later sent by Http; each caller serializes once
            // and uses that one string for both.
            var sig = Sha256RsaSign(sigBase, privateKeyPem);
            return "WECHATPAY2-SHA256-RSA2048 mchid=\"" + mchId + "\",nonce_str=\"" + nonce + "\",signature=\"" + sig + "\",timestamp=\"" + ts + "\",serial_no=\"" + serialNo + "\"";
        }

        // 应答验签：用平台证书公钥校验签名
        public static bool WxVerify(string timestamp, string nonce, string body, string signature, string platformPublicKeyPem)
        {
            // The reply's signed content is timestamp, nonce and body, each followed by a newline;
            // the caller must pass the raw body text, not a re-serialized copy.
            var content = timestamp + "\n" + nonce + "\n" + body + "\n";
            return Sha256RsaVerify(content, signature, platformPublicKeyPem);
        }

        // Native 下单 → 返回 code_url
        public static string WxNativeOrder(PayConfig c, string outTradeNo, int totalFen, string desc, out string codeUrl, out string error)
        {
            // Both outs are set first so every return path leaves them defined; on success
            // code_url is both returned and written to codeUrl.
            codeUrl = null; error = null;
            var path = "/v3/pay/transactions/native";
            var payload = new Dictionary<string, object>();
            payload["appid"] = c.WxAppId;
            payload["mchid"] = c.WxMchId;
            payload["description"] = desc;
            payload["out_trade_no"] = outTradeNo;
            // notify_url is left out of the payload when it is not configured.
            if (!string.IsNullOrEmpty(c.WxNotifyUrl)) payload["notify_url"] = c.WxNotifyUrl;
            var amount = new Dictionary<string, object>();
            // Amounts are integer fen, so 12.34 yuan is passed as 1234.
            amount["total"] = totalFen;
            amount["currency"] = "CNY";
            payload["amount"] = amount;

            // This serialized string is used both for the signature and as the request body,
            // keeping them byte-identical.
            var body = Json(payload);
            var headers = new Dictionary<string, string>();
            headers["Authorization"] = WxAuthorization(c.WxMchId, c.WxSerialNo, c.WxPrivateKey, "POST", path, body);
            headers["Accept"] = "application/json";
            headers["User-Agent"] = "BluetoothPrinterDemo/1.0";

            // The base URL comes from the PAY_WX_BASE setting, falling back to the public API
            // host, and the signed path is appended to it.
            var r = Http("POST", Store.Get("PAY_WX_BASE", "https://api.mch.weixin.qq.com") + path, body, headers, "application/json");
            // On failure the error shows the status with the transport error when there is one,
            // otherwise the platform's reply body.
            if (!r.Ok) { error = "HTTP " + r.Status + " " + (r.Error.Length > 0 ? r.Error : r.Body); return null; }
            var root = r.Json();
            object code;
            // A successful reply without code_url is still treated as a failure and the raw body
            // is put into the error.
            if (root.TryGetValue("code_url", out code)) { codeUrl = Convert.ToString(code); return codeUrl; }
            error = "未返回 code_url: " + r.Body;
            return null;
        }

        // 查单：GET /v3/pay/transactions/out-trade-no/{out_trade_no}?mchid=
        // 返回 trade_state，取不到时返回 null
        public static string WxQuery(PayConfig c, string outTradeNo, out string error)
        {
            error = null;
            // The out trade number and merchant id are placed in the path as given; the same
            // string is signed and requested.
            var path = "/v3/pay/transactions/out-trade-no/" + outTradeNo + "?mchid=" + c.WxMchId;
            var headers = new Dictionary<string, string>();
            // A GET signs an empty body, so its sign string ends with two newlines.
            headers["Authorization"] = WxAuthorization(c.WxMchId, c.WxSerialNo, c.WxPrivateKey, "GET", path, "");
            headers["Accept"] = "application/json";
            var r = Http("GET", Store.Get("PAY_WX_BASE", "https://api.mch.weixin.qq.com") + path, null, headers, null);
            if (!r.Ok) { error = "HTTP " + r.Status + " " + (r.Error.Length > 0 ? r.Error : r.Body); return null; }
            var root = r.Json();
            object s;
            // A reply without trade_state returns null with error still null, which a caller can
            // tell apart from an HTTP failure.
            return root.TryGetValue("trade_state", out s) ? Convert.ToString(s) : null;
        }

        // 被扫下单：用户出示微信付款码，扫码枪读到的 auth_code 传入。
        // POST /v3/pay/transactions/codepay，返回 trade_state。
        public static string WxCodePay(PayConfig c, string outTradeNo, int totalFen, string desc, string authCode, out string error)
        {
            // This request carries no notify_url, unlike the Native order.
            error = null;
            var path = "/v3/pay/transactions/codepay";
            var payload = new Dictionary<string, object>();
            payload["appid"] = c.WxAppId;
            payload["mchid"] = c.WxMchId;
            payload["description"] = desc;
            payload["out_trade_no"] = outTradeNo;
            var amount = new Dictionary<string, object>();
            amount["total"] = totalFen;
            amount["currency"] = "CNY";
            payload["amount"] = amount;
            var payer = new Dictionary<string, object>();
            // The scanned payment code goes under a nested payer object, not at the top level.
            payer["auth_code"] = authCode;
            payload["payer"] = payer;

            var body = Json(payload);
            var headers = new Dictionary<string, string>();
            headers["Authorization"] = WxAuthorization(c.WxMchId, c.WxSerialNo, c.WxPrivateKey, "POST", path, body);
            headers["Accept"] = "application/json";

            var r = Http("POST", Store.Get("PAY_WX_BASE", "https://api.mch.weixin.qq.com") + path, body, headers, "application/json");
            if (!r.Ok) { error = "HTTP " + r.Status + " " + (r.Error.Length > 0 ? r.Error : r.Body); return null; }
            var root = r.Json();
            object s;
            // Success requires trade_state in the reply; otherwise null is returned and the raw
            // body goes into the error.
            if (root.TryGetValue("trade_state", out s)) return Convert.ToString(s);
            error = "未返回 trade_state: " + r.Body;
            return null;
        }

        // 微信退款：POST /v3/refund/domestic/refunds。
        // 返回的 status 取自应答的 status 字段。
        public static Dictionary<string, object> WxRefund(PayConfig c, string outTradeNo, string outRefundNo,
                                                          int refundFen, int totalFen, string reason, out string error)
        {
            error = null;
            var path = "/v3/refund/domestic/refunds";
            var payload = new Dictionary<string, object>();
            payload["appid"] = c.WxAppId;
            payload["mchid"] = c.WxMchId;
            payload["out_trade_no"] = outTradeNo;
            payload["out_refund_no"] = outRefundNo;
            // Reasons longer than 80 characters are cut to their first 80 UTF-16 characters, so a
            // 100-character reason sends only the first 80.
            if (!string.IsNullOrEmpty(reason)) payload["reason"] = reason.Length > 80 ? reason.Substring(0, 80) : reason;
            var amount = new Dictionary<string, object>();
            // refund and total are both in fen; total is the original order amount, refund is the
            // part being returned.
            amount["refund"] = refundFen;
            amount["total"] = totalFen;
            amount["currency"] = "CNY";
            payload["amount"] = amount;

            var body = Json(payload);
            var headers = new Dictionary<string, string>();
            headers["Authorization"] = WxAuthorization(c.WxMchId, c.WxSerialNo, c.WxPrivateKey, "POST", path, body);
            headers["Accept"] = "application/json";

            var r = Http("POST", Store.Get("PAY_WX_BASE", "https://api.mch.weixin.qq.com") + path, body, headers, "application/json");
            if (!r.Ok) { error = "HTTP " + r.Status + " " + (r.Error.Length > 0 ? r.Error : r.Body); return null; }
            var root = r.Json();
            var dict = new Dictionary<string, object>();
            // The result dictionary has the same keys as the Alipay and UnionPay refund results
            // (ok, provider, status, refundId), plus rawStatus.
            dict["ok"] = true; dict["provider"] = "wx";
            // Missing status or refund_id fields become empty strings rather than null.
            dict["status"] = Convert.ToString(root.ContainsKey("status") ? root["status"] : "");
            dict["refundId"] = Convert.ToString(root.ContainsKey("refund_id") ? root["refund_id"] : "");
            dict["rawStatus"] = dict["status"];
            return dict;
        }

        // ------------------------------------------------------------------ 支付宝（alipay.trade.*，API v1.0，RSA2 签名）

        // 签名输入串：按 key 升序拼成 "key=value&key=value"（不做 URL 编码），跳过 sign 与空值
        public static string AlipaySignString(SortedDictionary<string, string> p)
        {
            // Entries come out in SortedDictionary key order; for example {b=2, a=1, sign=x, c=""}
            // gives "a=1&b=2".
            var sb = new StringBuilder();
            foreach (var kv in p)
            {
                if (kv.Key == "sign" || string.IsNullOrEmpty(kv.Value)) continue;
                if (sb.Length > 0) sb.Append('&');
                sb.Append(kv.Key).Append('=').Append(kv.Value);
            }
            return sb.ToString();
        }

        public static string AlipaySign(SortedDictionary<string, string> p, string privateKey)
        {
            return Sha256RsaSign(AlipaySignString(p), privateKey);
        }

        public static bool AlipayVerify(SortedDictionary<string, string> p, string publicKey)
        {
            string sig;
            // A missing or empty sign fails at once; the sign entry itself is left out of the
            // verified content by AlipaySignString.
            if (!p.TryGetValue("sign", out sig) || string.IsNullOrEmpty(sig)) return false;
            var content = AlipaySignString(p);
            return Sha256RsaVerify(content, sig, publicKey);
        }

        // 公共请求参数（biz_content 为 JSON 字符串）
        static SortedDictionary<string, string> AlipayBase(PayConfig c, string method, string bizContent)
        {
            // The map is sorted so that AlipaySignString and FormEncode both walk the keys in the
            // same order.
            var p = new SortedDictionary<string, string>();
            p["app_id"] = c.AliAppId;
            p["method"] = method;
            p["format"] = "JSON";
            p["charset"] = "utf-8";
            p["sign_type"] = "RSA2";
            // The timestamp is local machine time in "yyyy-MM-dd HH:mm:ss" form.
            p["timestamp"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            p["version"] = "1.0";
            if (!string.IsNullOrEmpty(c.AliNotifyUrl)) p["notify_url"] = c.AliNotifyUrl;
            // biz_content is signed as raw JSON and only later form-encoded for transport.
            p["biz_content"] = bizContent;
            return p;
        }

        // alipay.trade.precreate（主扫预下单）：返回二维码码串 qrCode
        public static string AliPreCreate(PayConfig c, string outTradeNo, string amountYuan, string subject, out string qrCode, out string error)
        {
            qrCode = null; error = null;
            var biz = new Dictionary<string, object>();
            biz["out_trade_no"] = outTradeNo;
            biz["total_amount"] = amountYuan;
            biz["subject"] = subject;
            // The pre-created order expires after five minutes.
            biz["timeout_express"] = "5m";
            var p = AlipayBase(c, "alipay.trade.precreate", Json(biz));
            // The signature is computed after every other parameter is set; adding a field after
            // this line would leave it unsigned.
            p["sign"] = AlipaySign(p, c.AliPrivateKey);
            // The body is form-encoded with escaping, while the signature was computed over the
            // unescaped values.
            var r = Http("POST", Store.Get("PAY_ALI_GATEWAY", "https://openapi.alipay.com/gateway.do"), FormEncode(p), null, "application/x-www-form-urlencoded;charset=utf-8");
            if (!r.Ok) { error = "HTTP " + r.Status + " " + (r.Error.Length > 0 ? r.Error : r.Body); return null; }
            var root = r.Json();
            object resp;
            // Without the expected response node, the raw body is scanned for error fields; if
            // none are found a generic message is used.
            if (!root.TryGetValue("alipay_trade_precreate_response", out resp)) { var aliMsg = AliErrorFromBody(r.Body); error = string.IsNullOrEmpty(aliMsg) ? "应答格式异常" : aliMsg; return null; }
            var t = resp as Dictionary<string, object>;
            if (t == null) { error = "应答解析失败"; return null; }
            object code;
            // Only an explicit code other than "10000" counts as failure; a response node with no
            // code is treated as success.
            if (t.TryGetValue("code", out code) && Convert.ToString(code) != "10000")
            {
                object subMsg; t.TryGetValue("sub_msg", out subMsg);
                error = "支付宝返回 " + code + " " + subMsg; return null;
            }
            object qr;
            if (t.TryGetValue("qr_code", out qr)) { qrCode = Convert.ToString(qr); return qrCode; }
            error = "未返回 qr_code"; return null;
        }

        // alipay.trade.pay（被扫）：auth_code 为支付宝付款码。
        // 返回 trade_status；应答里没有 trade_status 时当作 "TRADE_SUCCESS"。
        public static string AliCodePay(PayConfig c, string outTradeNo, string amountYuan, string subject, string authCode, out string error)
        {
            error = null;
            var biz = new Dictionary<string, object>();
            biz["out_trade_no"] = outTradeNo;
            // scene "bar_code" marks this as a scan of the buyer's payment code.
            biz["scene"] = "bar_code";
            biz["auth_code"] = authCode;
            biz["subject"] = subject;
            biz["total_amount"] = amountYuan;
            var p = AlipayBase(c, "alipay.trade.pay", Json(biz));
            p["sign"] = AlipaySign(p, c.AliPrivateKey);
            var r = Http("POST", Store.Get("PAY_ALI_GATEWAY", "https://openapi.alipay.com/gateway.do"), FormEncode(p), null, "application/x-www-form-urlencoded;charset=utf-8");
            if (!r.Ok) { error = "HTTP " + r.Status + " " + (r.Error.Length > 0 ? r.Error : r.Body); return null; }
            var root = r.Json();
            object resp;
            // The raw reply body is included in the error when the response node is missing.
            if (!root.TryGetValue("alipay_trade_pay_response", out resp)) { error = "应答格式异常: " + r.Body; return null; }
            var t = resp as Dictionary<string, object>;
            if (t == null) { error = "应答解析失败"; return null; }
            object code;
            if (t.TryGetValue("code", out code) && Convert.ToString(code) != "10000")
            {
                object subMsg; t.TryGetValue("sub_msg", out subMsg);
                // Both the sub_code and the sub_msg go into the error so the caller sees the
                // machine code and the text.
                object subCode; t.TryGetValue("sub_code", out subCode);
                error = "支付宝 " + Convert.ToString(subCode) + " " + Convert.ToString(subMsg); return null;
            }
            object ts;
            return t.TryGetValue("trade_status", out ts) ? Convert.ToString(ts) : "TRADE_SUCCESS";
        }

        // alipay.trade.query（查询交易）：返回 trade_status，出错就返回 null。
        public static string AliQuery(PayConfig c, string outTradeNo, out string error)
        {
            error = null;
            var biz = new Dictionary<string, object>();
            biz["out_trade_no"] = outTradeNo;
            var p = AlipayBase(c, "alipay.trade.query", Json(biz));
            p["sign"] = AlipaySign(p, c.AliPrivateKey);
            var r = Http("POST", Store.Get("PAY_ALI_GATEWAY", "https://openapi.alipay.com/gateway.do"), FormEncode(p), null, "application/x-www-form-urlencoded;charset=utf-8");
            if (!r.Ok) { error = "HTTP " + r.Status + " " + (r.Error.Length > 0 ? r.Error : r.Body); return null; }
            var root = r.Json();
            object resp;
            if (!root.TryGetValue("alipay_trade_query_response", out resp))
            {
                var aliMsg = AliErrorFromBody(r.Body);
                error = string.IsNullOrEmpty(aliMsg) ? "应答格式异常" : aliMsg;
                return null;
            }
            var t = resp as Dictionary<string, object>;
            if (t == null) { error = "应答解析失败"; return null; }
            object code;
            // A present code other than "10000" is a failure; its message is built from the more
            // specific fields first.
            if (t.TryGetValue("code", out code) && Convert.ToString(code) != "10000")
            {
                object subCode; t.TryGetValue("sub_code", out subCode);
                object subMsg; t.TryGetValue("sub_msg", out subMsg);
                object msg; t.TryGetValue("msg", out msg);
                // sub_code and sub_msg are joined and trimmed; if both are empty the generic msg
                // is used, so code "E1" with only msg "Bad" gives "支付宝 E1 Bad".
                var err = (Convert.ToString(subCode) + " " + Convert.ToString(subMsg)).Trim();
                if (err.Length == 0) err = Convert.ToString(msg);
                error = ("支付宝 " + Convert.ToString(code) + " " + err).Trim();
                return null;
            }
            object ts;
            // As with WxQuery, a missing trade_status returns null with error left null.
            return t.TryGetValue("trade_status", out ts) ? Convert.ToString(ts) : null;
        }

        // 从支付宝失败应答体里直接搜 JSON 字段（sub_code/sub_msg，缺省时退到 code/msg），拼出错误说明
        static string AliErrorFromBody(string body)
        {
            // The raw text is scanned instead of a parsed tree, because this path runs when the
            // expected response node is absent.
            var subCode = JsonStringField(body, "sub_code");
            var subMsg = JsonStringField(body, "sub_msg");
            if (subCode.Length == 0) subCode = JsonStringField(body, "code");
            if (subMsg.Length == 0) subMsg = JsonStringField(body, "msg");
            // An empty return tells callers to use their own generic message.
            if (subCode.Length == 0 && subMsg.Length == 0) return "";
            return ("支付宝 " + subCode + " " + subMsg).Trim();
        }

        static string JsonStringField(string json, string key)
        {
            if (string.IsNullOrEmpty(json)) return "";
            // Finds the first quoted occurrence of the key anywhere in the text, at any nesting
            // depth.
            var i = json.IndexOf("\"" + key + "\"", StringComparison.Ordinal);
            if (i < 0) return "";
            // i + key.Length + 2 is the index just past the key's closing quote; for {"code":"E1"}
            // with key "code", i is 1, the search starts at 7 and finds ':' there.
            var j = json.IndexOf(':', i + key.Length + 2);
            if (j < 0) return "";
            // Returns the raw text between the next two quote characters after the colon, with no
            // unescaping; in the example open is 8, close is 11, and the result is "E1".
            var open = json.IndexOf('"', j + 1);
            if (open < 0) return "";
            var close = json.IndexOf('"', open + 1);
            // If no closing quote is found, close is -1 and an empty string is returned.
            if (close <= open) return "";
            return json.Substring(open + 1, close - open - 1);
        }

        // 支付宝退款：alipay.trade.refund，{ out_trade_no, refund_amount, out_request_no }。
        public static Dictionary<string, object> AliRefund(PayConfig c, string outTradeNo, string outRefundNo, string amountYuan, string reason, out string error)
        {
            error = null;
            var biz = new Dictionary<string, object>();
            biz["out_trade_no"] = outTradeNo;
            biz["refund_amount"] = amountYuan;
            // out_request_no carries the caller's refund number, which is also returned as
            // refundId below.
            biz["out_request_no"] = outRefundNo;
            // Unlike WxRefund, the reason is sent without a length limit.
            if (!string.IsNullOrEmpty(reason)) biz["refund_reason"] = reason;
            var p = AlipayBase(c, "alipay.trade.refund", Json(biz));
            p["sign"] = AlipaySign(p, c.AliPrivateKey);
            var r = Http("POST", Store.Get("PAY_ALI_GATEWAY", "https://openapi.alipay.com/gateway.do"), FormEncode(p), null, "application/x-www-form-urlencoded;charset=utf-8");
            if (!r.Ok) { error = "HTTP " + r.Status + " " + (r.Error.Length > 0 ? r.Error : r.Body); return null; }
            var root = r.Json();
            object resp;
            if (!root.TryGetValue("alipay_trade_refund_response", out resp)) { error = "应答格式异常: " + r.Body; return null; }
            var t = resp as Dictionary<string, object>;
            if (t == null) { error = "应答解析失败"; return null; }
            object code;
            if (t.TryGetValue("code", out code) && Convert.ToString(code) != "10000")
            {
                object subMsg; t.TryGetValue("sub_msg", out subMsg);
                error = "支付宝退款失败：" + Convert.ToString(code) + " " + Convert.ToString(subMsg);
                return null;
            }
            var dict = new Dictionary<string, object>();
            // Status is fixed to "SUCCESS" once the code check passes, since this reply is not
            // read for any refund state.
            dict["ok"] = true; dict["provider"] = "ali"; dict["status"] = "SUCCESS";
            dict["refundId"] = outRefundNo;
            // fund_change is copied only when the reply includes it.
            object fundChange; if (t.TryGetValue("fund_change", out fundChange)) dict["fundChange"] = Convert.ToString(fundChange); // Y / N
            return dict;
        }

        /// <summary>
        /// Every pair, sign included, is escaped with EscapeDataString, so "a b&amp;c" becomes
        /// "a%20b%26c"; a null value is sent as empty.
        /// </summary>
        static string FormEncode(SortedDictionary<string, string> p)
        {
            var sb = new StringBuilder();
            foreach (var kv in p)
            {
                if (sb.Length > 0) sb.Append('&');
                sb.Append(Uri.EscapeDataString(kv.Key)).Append('=').Append(Uri.EscapeDataString(kv.Value ?? ""));
            }
            return sb.ToString();
        }

        // ------------------------------------------------------------------ 云闪付（待签串的 SHA256 十六进制摘要再做 SHA256withRSA 签名）

        // 订单号只保留字母数字，最长 40 位；为空时用 "UP" + 当前时间
        static string UpOrderId(string orderNo)
        {
            // Only letters and digits are kept, so "A-12_34" becomes "A1234"; char.IsLetterOrDigit
            // also keeps non-ASCII letters.
            var sb = new StringBuilder();
            foreach (var ch in (orderNo ?? "")) if (char.IsLetterOrDigit(ch)) sb.Append(ch);
            // With nothing left, the id becomes "UP" plus a 14-digit local timestamp, 16
            // characters in all.
            if (sb.Length == 0) sb.Append("UP").Append(DateTime.Now.ToString("yyyyMMddHHmmss"));
            if (sb.Length > 40) sb.Length = 40;
            return sb.ToString();
        }

        static string UpTxnTime(string orderNo)
        {
            // 订单号里有 14 位以上数字时取前 14 位作为 txnTime，否则用当前时间
            var digits = new StringBuilder();
            // Only ASCII digits count, so "X1234567890123456" gives "12345678901234".
            foreach (var ch in (orderNo ?? "")) if (ch >= '0' && ch <= '9') digits.Append(ch);
            // With 14 or more digits the value depends only on the order number, so the order,
            // query and refund calls for the same number send the same txnTime; otherwise each
            // call uses the time of that call.
            if (digits.Length >= 14) return digits.ToString(0, 14);
            return DateTime.Now.ToString("yyyyMMddHHmmss");
        }

        static SortedDictionary<string, string> UpBase(PayConfig c, string txnType, string txnSubType)
        {
            // Holds the fields shared by every UnionPay request; callers add orderId, txnTime and
            // amounts before UpRequest signs the map.
            var p = new SortedDictionary<string, string>();
            p["version"] = "5.1.0";
            p["encoding"] = "UTF-8";
            p["signMethod"] = "01";
            p["txnType"] = txnType;
            p["txnSubType"] = txnSubType;
            p["bizType"] = "000000";
            p["channelType"] = "07";
            p["accessType"] = "0";
            p["merId"] = c.UpMerchantId;
            p["certId"] = c.UpCertId;
            p["currencyCode"] = "156";          // CNY
            return p;
        }

        // 待签串：按 key 升序拼成 "key=value&..."，跳过 signature/sign 与空值
        public static string UpSignString(SortedDictionary<string, string> p)
        {
            var sb = new StringBuilder();
            foreach (var kv in p)
            {
                // Both signature key names are skipped, so a map that already holds a signature
                // produces the same string as before it was added.
                if (kv.Key == "signature" || kv.Key == "sign" || string.IsNullOrEmpty(kv.Value)) continue;
                if (sb.Length > 0) sb.Append('&');
                sb.Append(kv.Key).Append('=').Append(kv.Value);
            }
            return sb.ToString();
        }

        static string UpSha256Hex(string content)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                // Null content is hashed as an empty string.
                var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(content ?? ""));
                var sb = new StringBuilder(bytes.Length * 2);
                // Each byte becomes two lowercase hex digits, giving a 64-character string for
                // SHA-256.
                foreach (var b in bytes) sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }

        // 有 PEM 私钥时直接签名，否则从 PFX（Base64）里取 RSA 私钥签名
        public static string UpSign(PayConfig c, SortedDictionary<string, string> p)
        {
            // The value signed is the UTF-8 text of the 64-character hex digest, so the content
            // goes through SHA-256 twice: once here and once inside the RSA signature.
            var digest = UpSha256Hex(UpSignString(p));
            // A configured PEM key takes precedence over the PFX.
            if (!string.IsNullOrEmpty(c.UpPrivateKey)) return Sha256RsaSign(digest, c.UpPrivateKey);
            // The PFX setting is Base64 after trimming; invalid Base64 throws FormatException,
            // which is not caught here or in UpRequest.
            var pfx = Convert.FromBase64String((c.UpPfxBase64 ?? "").Trim());
            // EphemeralKeySet loads the private key without persisting it to a key store.
            using (var cert = new X509Certificate2(pfx, c.UpPfxPassword ?? "", X509KeyStorageFlags.Exportable | X509KeyStorageFlags.EphemeralKeySet))
            {
                var rsa = cert.GetRSAPrivateKey();
                // GetRSAPrivateKey returns null when the certificate has no RSA private key, which
                // is turned into an exception here.
                if (rsa == null) throw new CryptographicException("PFX 中没有可用的 RSA 私钥");
                var data = Encoding.UTF8.GetBytes(digest);
                var sig = rsa.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                return Convert.ToBase64String(sig);
            }
        }

        // 应答验签：对待签串的 SHA256 十六进制摘要做 SHA256withRSA 验签
        public static bool UpVerify(SortedDictionary<string, string> p, string publicKey)
        {
            string sig;
            // The signature is read from "signature" first and from "sign" when the first is
            // missing or empty.
            if (!p.TryGetValue("signature", out sig) || string.IsNullOrEmpty(sig)) p.TryGetValue("sign", out sig);
            if (string.IsNullOrEmpty(sig)) return false;
            // The verified content is rebuilt from the reply's own fields, with both signature
            // keys excluded.
            var content = UpSha256Hex(UpSignString(p));
            // Any failure during verification yields false.
            try { if (Sha256RsaVerify(content, sig, publicKey)) return true; } catch { }
            return false;
        }

        // 异步通知（application/x-www-form-urlencoded）验签
        public static bool UpVerifyNotification(string body, string publicKey)
        {
            var p = ParseFormUrlEncoded(body);
            // An empty or unparseable body yields no fields and fails without attempting
            // verification.
            return p.Count > 0 && UpVerify(p, publicKey);
        }

        static SortedDictionary<string, string> ParseFormUrlEncoded(string body)
        {
            var p = new SortedDictionary<string, string>();
            if (string.IsNullOrEmpty(body)) return p;
            // For example "a=1&b=x%3Dy&c" yields a="1", b="x=y" and c="".
            foreach (var kv in body.Split('&'))
            {
                if (kv.Length == 0) continue;
                var i = kv.IndexOf('=');
                // The split is at the first '=', so values may themselves contain '='.
                var k = i >= 0 ? kv.Substring(0, i) : kv;
                var v = i >= 0 ? kv.Substring(i + 1) : "";
                // '+' is turned into a space before unescaping; if decoding throws, whatever was
                // decoded before the failure stays decoded and the rest stays raw.
                try { k = Uri.UnescapeDataString(k.Replace("+", " ")); v = Uri.UnescapeDataString(v.Replace("+", " ")); } catch { }
                // A repeated key keeps its last value.
                p[k] = v;
            }
            return p;
        }

        static string FormEncode(SortedDictionary<string, string> p, bool includeSignature)
        {
            var sb = new StringBuilder();
            foreach (var kv in p)
            {
                // With includeSignature false, both signature key names are left out of the
                // encoded body.
                if (!includeSignature && (kv.Key == "signature" || kv.Key == "sign")) continue;
                if (sb.Length > 0) sb.Append('&');
                sb.Append(Uri.EscapeDataString(kv.Key)).Append('=').Append(Uri.EscapeDataString(kv.Value ?? ""));
            }
            return sb.ToString();
        }

        static SortedDictionary<string, string> UpRequest(PayConfig c, SortedDictionary<string, string> p, out string error)
        {
            error = null;
            // The signature is written into the caller's own map, computed over all the other
            // fields in it.
            p["signature"] = UpSign(c, p);
            var r = Http("POST", c.UpGateway, FormEncode(p, true), null, "application/x-www-form-urlencoded;charset=UTF-8");
            if (!r.Ok) { error = "HTTP " + r.Status + " " + (r.Error.Length > 0 ? r.Error : r.Body); return null; }
            // The gateway replies with form-encoded fields, which are parsed into a sorted map so
            // they can be verified.
            var t = ParseFormUrlEncoded(r.Body);
            // The reply is checked only when a UnionPay public key is configured; without one the
            // fields are used without checking.
            if (!string.IsNullOrEmpty(c.UpPublicKey))
            {
                if (!UpVerify(t, c.UpPublicKey)) { error = "云闪付应答签名校验失败"; return null; }
            }
            string respCode;
            // Only the presence of respCode is checked here; each caller decides what its value
            // means.
            if (!t.TryGetValue("respCode", out respCode)) { error = "云闪付应答格式异常：" + r.Body; return null; }
            return t;
        }

        // 生成二维码：返回 qrCode
        public static string UpPreCreate(PayConfig c, string outTradeNo, int totalFen, string subject, out string qrCode, out string error)
        {
            qrCode = null; error = null;
            var p = UpBase(c, "01", "07");
            p["merId"] = c.UpMerchantId;
            p["orderId"] = UpOrderId(outTradeNo);
            p["txnTime"] = UpTxnTime(outTradeNo);
            // txnAmt is in fen, so 12.34 yuan is "1234".
            p["txnAmt"] = totalFen.ToString(CultureInfo.InvariantCulture); // 分
            // reqReserved carries the subject, or a fixed default text when the subject is empty.
            p["reqReserved"] = string.IsNullOrEmpty(subject) ? "Self-Service Ordering" : subject;
            if (!string.IsNullOrEmpty(c.UpNotifyUrl)) p["backUrl"] = c.UpNotifyUrl;
            if (!string.IsNullOrEmpty(c.UpReturnUrl)) p["frontUrl"] = c.UpReturnUrl;
            var t = UpRequest(c, p, out error);
            if (t == null) return null;
            string respCode; t.TryGetValue("respCode", out respCode);
            // Any respCode other than "00" becomes an error carrying the code and respMsg.
            if (respCode != "00") { string msg; t.TryGetValue("respMsg", out msg); error = "云闪付返回 " + respCode + " " + (msg ?? ""); return null; }
            string q;
            // A success reply must also carry a non-empty qrCode.
            if (t.TryGetValue("qrCode", out q) && !string.IsNullOrEmpty(q)) { qrCode = q; return qrCode; }
            error = "云闪付未返回 qrCode"; return null;
        }

        // 交易状态查询
        public static string UpQuery(PayConfig c, string outTradeNo, out string error)
        {
            error = null;
            // Query requests carry no amount; the order is identified by orderId and txnTime built
            // the same way as for the payment.
            var p = UpBase(c, "00", "00");
            p["merId"] = c.UpMerchantId;
            p["orderId"] = UpOrderId(outTradeNo);
            p["txnTime"] = UpTxnTime(outTradeNo);
            var t = UpRequest(c, p, out error);
            if (t == null) return null;
            string respCode; t.TryGetValue("respCode", out respCode);
            if (respCode != "00") { string msg; t.TryGetValue("respMsg", out msg); error = "云闪付查单返回 " + respCode + " " + (msg ?? ""); return null; }
            // origRespCode：00 → SUCCESS；03 → NOTPAY；05/12 → PAYERROR；其余原样返回
            string orig;
            if (t.TryGetValue("origRespCode", out orig) && !string.IsNullOrEmpty(orig))
            {
                if (orig == "00") return "SUCCESS";
                if (orig == "03") return "NOTPAY";
                if (orig == "05" || orig == "12") return "PAYERROR";
                return orig;
            }
            // A successful query without origRespCode is reported as "NOTPAY".
            return "NOTPAY";
        }

        // 云闪付退款，refundId 取应答的 queryId
        public static Dictionary<string, object> UpRefund(PayConfig c, string outTradeNo, int refundFen, string reason, out string error)
        {
            error = null;
            var p = UpBase(c, "04", "00");
            p["merId"] = c.UpMerchantId;
            p["orderId"] = UpOrderId(outTradeNo);
            p["txnTime"] = UpTxnTime(outTradeNo);
            p["txnAmt"] = refundFen.ToString(CultureInfo.InvariantCulture); // 分
            // reqReserved carries the reason, or "Refund" when none is given.
            p["reqReserved"] = string.IsNullOrEmpty(reason) ? "Refund" : reason;
            if (!string.IsNullOrEmpty(c.UpNotifyUrl)) p["backUrl"] = c.UpNotifyUrl;
            var t = UpRequest(c, p, out error);
            if (t == null) return null;
            string respCode; t.TryGetValue("respCode", out respCode);
            if (respCode != "00") { string msg; t.TryGetValue("respMsg", out msg); error = "云闪付退款返回 " + respCode + " " + (msg ?? ""); return null; }
            var dict = new Dictionary<string, object>();
            dict["ok"] = true; dict["provider"] = "up"; dict["status"] = "SUCCESS";
            // refundId is the reply's queryId, or an empty string when the reply has none.
            string qid; t.TryGetValue("queryId", out qid); dict["refundId"] = qid ?? "";
            return dict;
        }
    }
}
