/*
 * Talks to a cloud ordering server over HTTP, using settings held in Store. It pushes the local
 * menu and shop details as JSON, pulls pending orders, acknowledges each order and downloads a QR
 * image. Each call reads the base URL, device id and secret from Store when it runs, so values
 * written by SaveSettings apply to the next request. JSON calls go through the Request overloads,
 * which return the response body even for HTTP error statuses. Callers compare the status with 200
 * and turn the body into an exception message through ErrorMessage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace BtPrintDemo
{
    internal static class CloudOrderService
    {
        /// <summary>
        /// One serializer, set up in the static constructor, both builds request payloads and
        /// parses responses.
        /// </summary>
        private static readonly JavaScriptSerializer Js;

        static CloudOrderService()
        {
            Js = new JavaScriptSerializer();
            // The size limit is raised so a menu carrying base64 images from DataUrl can be
            // serialized. If setting it fails, the lower default stays.
            try { Js.MaxJsonLength = 64 * 1024 * 1024; } catch { }
            // OR-ing adds TLS 1.2 to the protocols already enabled instead of replacing them.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
        }

        public static string BaseUrl { get { return Store.Get("CLOUD_BASE_URL", "").Trim().TrimEnd('/'); } }
        public static string DeviceId { get { return Store.Get("CLOUD_DEVICE_ID", "").Trim(); } }
        public static string DeviceSecret { get { return Store.Get("CLOUD_DEVICE_SECRET", "").Trim(); } }
        public static bool Enabled { get { return Store.Get("CLOUD_ENABLED", "0") == "1"; } }
        public static bool IsConfigured
        {
            // All three values must be non-empty and the enabled flag must be exactly "1".
            get { return Enabled && BaseUrl.Length > 0 && DeviceId.Length > 0 && DeviceSecret.Length > 0; }
        }

        public static string QrUrl
        {
            get
            {
                // The id is escaped, so id "ab c" gives BaseUrl + "/q/ab%20c".
                return BaseUrl + "/q/" + Uri.EscapeDataString(DeviceId);
            }
        }

        public static string QrImageUrl
        {
            get
            {
                // Both values are escaped, so an & or = inside them cannot split the query string.
                return BaseUrl + "/api/device/qrcode?device=" + Uri.EscapeDataString(DeviceId) +
                       "&secret=" + Uri.EscapeDataString(DeviceSecret);
            }
        }

        /// <summary>
        /// Normalizes and writes the five cloud settings and always returns null. The table list is
        /// stored as given, and Tables parses it on each read.
        /// </summary>
        public static string SaveSettings(string url, string deviceId, string secret, bool enabled, string tables)
        {
            Store.Set("CLOUD_BASE_URL", (url ?? "").Trim().TrimEnd('/'));
            Store.Set("CLOUD_DEVICE_ID", (deviceId ?? "").Trim());
            Store.Set("CLOUD_DEVICE_SECRET", (secret ?? "").Trim());
            Store.Set("CLOUD_ENABLED", enabled ? "1" : "0");
            Store.Set("CLOUD_TABLES", tables ?? "");
            return null;
        }

        public static List<string> Tables()
        {
            var list = new List<string>();
            // With no stored list, ten default tables A01 to A10 are used.
            string raw = Store.Get("CLOUD_TABLES", "A01,A02,A03,A04,A05,A06,A07,A08,A09,A10");
            // Every line-break style becomes \n, so tables can be separated by commas or newlines.
            // For example, "A01, A02\r\nA01" yields A01 and A02 after trimming and dropping the
            // repeat.
            string[] parts = raw.Replace("\r\n", "\n").Replace('\r', '\n').Split(new[] { ',', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length; i++)
            {
                string t = parts[i].Trim();
                // Blank entries and repeats are skipped, and first-seen order is kept.
                if (t.Length > 0 && !list.Contains(t)) list.Add(t);
            }
            return list;
        }

        public static string CheckHealth(out int status)
        {
            // No secret header is sent. The body is returned whatever the status, and the caller
            // checks status.
            return Request("GET", BaseUrl + "/api/health", null, null, out status);
        }

        public static string PublishMenu(List<Dish> menu, List<string> categories, ShopInfo shop, out int dishCount)
        {
            // dishCount ends equal to the number of dishes sent. A null menu is published as an
            // empty list.
            dishCount = 0;
            if (menu == null) menu = new List<Dish>();
            var payload = new Dictionary<string, object>();
            // When shop is null, each field falls back to its SHOP_* setting in Store.
            payload["store"] = new Dictionary<string, object>
            {
                { "name", shop == null ? Store.Get("SHOP_NAME", "自助点餐") : shop.Name },
                { "sub", shop == null ? Store.Get("SHOP_SUB", "") : shop.Sub },
                { "phone", shop == null ? Store.Get("SHOP_PHONE", "") : shop.Phone },
                { "addr", shop == null ? Store.Get("SHOP_ADDR", "") : shop.Address }
            };
            payload["tables"] = Tables();
            payload["categories"] = categories == null ? new List<string>() : new List<string>(categories);

            var dishes = new List<object>();
            for (int i = 0; i < menu.Count; i++)
            {
                Dish d = menu[i];
                var item = new Dictionary<string, object>();
                // Ids are positional: the first dish is "d1", the second "d2". Reordering the menu
                // changes the id each dish gets.
                item["id"] = "d" + (i + 1);
                item["name"] = d.Name;
                item["cat"] = d.Category;
                item["price"] = d.Price;
                item["desc"] = d.Desc;
                // The image file is embedded inline as a data URL. A missing or unreadable file
                // gives "".
                item["img"] = DataUrl(d.ImagePath);
                item["hot"] = d.IsHot;
                item["tastes"] = d.Tastes;
                dishes.Add(item);
                dishCount++;
            }
            payload["dishes"] = dishes;

            string json = Js.Serialize(payload);
            int status;
            // This call passes no device id, so only the X-Device-Secret header is added.
            string body = Request("POST", BaseUrl + "/api/device/publish?device=" + Uri.EscapeDataString(DeviceId), json, DeviceSecret, out status);
            // Any status other than 200, including other 2xx codes, throws with the server's msg
            // text when one is present.
            if (status != 200)
                throw new Exception(ErrorMessage(body, status));
            return body;
        }

        public static List<CloudOrder> FetchOrders()
        {
            int status;
            // Id and secret are sent both in the query string and as headers.
            string body = Request("GET",
                BaseUrl + "/api/device/orders?device=" + Uri.EscapeDataString(DeviceId) + "&secret=" + Uri.EscapeDataString(DeviceSecret),
                null, DeviceSecret, DeviceId, out status);
            if (status != 200)
                throw new Exception(ErrorMessage(body, status));
            // The body must be a JSON object. If the "orders" member is absent or null, the result
            // is an empty list rather than an error.
            var root = Js.Deserialize<Dictionary<string, object>>(body);
            var result = new List<CloudOrder>();
            object ordersObj;
            if (root != null && root.TryGetValue("orders", out ordersObj) && ordersObj != null)
            {
                // ConvertToType maps the already-parsed dictionaries onto CloudOrder properties by
                // name.
                var list = Js.ConvertToType<List<CloudOrder>>(ordersObj);
                if (list != null) result.AddRange(list);
            }
            return result;
        }

        public static void Ack(string orderId, string status, string message, string pickupNo)
        {
            var payload = new Dictionary<string, object>();
            payload["deviceId"] = DeviceId;
            payload["orderId"] = orderId;
            payload["status"] = status;
            // A null message or pickup number is sent as an empty string.
            payload["message"] = message ?? "";
            payload["pickupNo"] = pickupNo ?? "";
            int st;
            string body = Request("POST", BaseUrl + "/api/device/ack", Js.Serialize(payload), DeviceSecret, DeviceId, out st);
            // On success nothing is returned. The body is read only to build the error text.
            if (st != 200) throw new Exception(ErrorMessage(body, st));
        }

        /// <summary>
        /// This method builds its own request because the body is binary image data rather than
        /// UTF-8 text.
        /// </summary>
        public static byte[] FetchQrImage()
        {
            int status;
            var req = (HttpWebRequest)WebRequest.Create(QrImageUrl);
            req.Method = "GET";
            req.Timeout = 15000;
            req.ReadWriteTimeout = 30000;
            req.Headers["X-Device-Secret"] = DeviceSecret;
            req.Headers["X-Device-Id"] = DeviceId;
            HttpWebResponse resp;
            try
            {
                resp = (HttpWebResponse)req.GetResponse();
                using (resp)
                using (var rs = resp.GetResponseStream())
                using (var ms = new MemoryStream())
                {
                    rs.CopyTo(ms);
                    status = (int)resp.StatusCode;
                    // GetResponse normally raises WebException for 4xx and 5xx, so this check
                    // catches other non-200 answers such as 204.
                    if (status != 200)
                        throw new Exception("二维码下载失败，HTTP " + status);
                    return ms.ToArray();
                }
            }
            catch (WebException ex)
            {
                resp = ex.Response as HttpWebResponse;
                if (resp != null) status = (int)resp.StatusCode;
                // The WebException is rethrown unchanged, keeping its original stack trace.
                throw;
            }
        }

        private static string DataUrl(string rel)
        {
            try
            {
                if (string.IsNullOrEmpty(rel)) return "";
                // Relative paths resolve against the application's base directory.
                string path = Path.IsPathRooted(rel) ? rel : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, rel);
                if (!File.Exists(path)) return "";
                string ext = Path.GetExtension(path).ToLowerInvariant();
                // Any extension other than .png, .gif or .bmp, including .jpg or no extension, is
                // labeled image/jpeg.
                string mime = ext == ".png" ? "image/png" : (ext == ".gif" ? "image/gif" : (ext == ".bmp" ? "image/bmp" : "image/jpeg"));
                byte[] data = File.ReadAllBytes(path);
                return "data:" + mime + ";base64," + Convert.ToBase64String(data);
            }
            catch { return ""; }
        }

        private static string ErrorMessage(string body, int status)
        {
            try
            {
                // Reads the "msg" member of a JSON error body. If the body is not JSON or has no
                // msg, the generic message with the status code is used.
                var o = Js.Deserialize<Dictionary<string, object>>(body);
                object msg;
                if (o != null && o.TryGetValue("msg", out msg) && msg != null)
                    return Convert.ToString(msg);
            }
            catch { }
            return "云端请求失败，HTTP " + status;
        }

        private static string Request(string method, string url, string json, string secret, out int status)
        {
            // Overload for calls that send no X-Device-Id header.
            return Request(method, url, json, secret, null, out status);
        }

        private static string Request(string method, string url, string json, string secret, string deviceId, out int status)
        {
            // status stays 0 when the request fails before any HTTP response, for example on a
            // timeout or name lookup failure. The exception then propagates.
            status = 0;
            if (string.IsNullOrEmpty(url)) throw new Exception("云端地址未配置");
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = method;
            // Timeout limits waiting for the response, 15 s; ReadWriteTimeout limits each stream
            // read or write, 30 s.
            req.Timeout = 15000;
            req.ReadWriteTimeout = 30000;
            // The content type is set even for GET requests with no body.
            req.ContentType = "application/json; charset=utf-8";
            if (!string.IsNullOrEmpty(secret)) req.Headers["X-Device-Secret"] = secret;
            if (!string.IsNullOrEmpty(deviceId)) req.Headers["X-Device-Id"] = deviceId;
            if (!string.IsNullOrEmpty(json))
            {
                byte[] data = Encoding.UTF8.GetBytes(json);
                // ContentLength is the UTF-8 byte count, not the string length: one Chinese
                // character counts as 3 bytes.
                req.ContentLength = data.Length;
                using (var rs = req.GetRequestStream())
                {
                    rs.Write(data, 0, data.Length);
                }
            }
            HttpWebResponse resp;
            try
            {
                resp = (HttpWebResponse)req.GetResponse();
                using (resp)
                using (var rs = resp.GetResponseStream())
                using (var sr = new StreamReader(rs, Encoding.UTF8))
                {
                    status = (int)resp.StatusCode;
                    return sr.ReadToEnd();
                }
            }
            catch (WebException ex)
            {
                // HTTP error statuses arrive as a WebException carrying the response. Its body and
                // status are returned, so callers handle server errors through status rather than
                // exceptions.
                resp = ex.Response as HttpWebResponse;
                if (resp != null)
                {
                    status = (int)resp.StatusCode;
                    using (var rs = resp.GetResponseStream())
                    using (var sr = new StreamReader(rs, Encoding.UTF8))
                    {
                        return sr.ReadToEnd();
                    }
                }
                // Only failures that produced no HTTP response are rethrown.
                throw;
            }
        }
    }
}
