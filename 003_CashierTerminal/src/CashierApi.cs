using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web.Script.Serialization;

namespace CashierTerminal {
/// <summary>
/// Client for the kiosk's /api/cashier/* routes. The token from Login goes in X-Token on every
/// later call. A refused call (401/404) comes back as the server's dictionary with ok=false and
/// msg; an unreachable server throws, except for Login.
/// </summary>
public sealed class CashierApi {
    private string _token = "";
    private string _user, _password;
    public string BaseUrl { get; private set; }
    public CashierApi(string baseUrl) { BaseUrl = (baseUrl ?? "").TrimEnd('/'); }

    public Dictionary<string, object> Login(string user, string password) {
        Dictionary<string, object> r;
        // Login is the one call that reports an unreachable server as ok=false instead of throwing.
        try { r = Request("POST", "/api/cashier/login", new Dictionary<string, object> { { "username", user }, { "password", password } }); }
        catch (Exception ex) { return new Dictionary<string, object> { { "ok", false }, { "msg", ex.Message } }; }
        if (Bool(r, "ok")) { _token = Str(r, "token"); _user = user; _password = password; }
        return r;
    }
    public Dictionary<string, object> State() { return Send("GET", "/api/cashier/state", null); }
    public Dictionary<string, object> Menu() { return Send("GET", "/api/cashier/menu", null); }
    public Dictionary<string, object> CreateOrder(string table, string orderType, string deliveryAddress, string note, string pay, List<Dictionary<string, object>> items, string requestId, bool printCustomer, bool printKitchen, bool unpaid) {
        return Send("POST", "/api/cashier/order/create", new Dictionary<string, object> { { "table", table }, { "orderType", orderType }, { "deliveryAddress", deliveryAddress }, { "note", note }, { "pay", pay }, { "items", items }, { "requestId", requestId }, { "printCustomer", printCustomer }, { "printKitchen", printKitchen }, { "unpaid", unpaid } });
    }
    public Dictionary<string, object> ShiftOpen(decimal openingCash) { return Send("POST", "/api/cashier/shift/open", new Dictionary<string, object> { { "openingCash", openingCash.ToString(CultureInfo.InvariantCulture) } }); }
    public Dictionary<string, object> ShiftClose(decimal closingCash) { return Send("POST", "/api/cashier/shift/close", new Dictionary<string, object> { { "closingCash", closingCash.ToString(CultureInfo.InvariantCulture) } }); }
    public Dictionary<string, object> Orders(DateTime from, DateTime to) { return Send("POST", "/api/cashier/orders", new Dictionary<string, object> { { "from", from.ToString("yyyy-MM-dd HH:mm:ss") }, { "to", to.ToString("yyyy-MM-dd HH:mm:ss") } }); }
    public Dictionary<string, object> Refund(string orderNo, decimal amount, string reason) { return Send("POST", "/api/cashier/refund", new Dictionary<string, object> { { "orderNo", orderNo }, { "amount", amount.ToString(CultureInfo.InvariantCulture) }, { "reason", reason } }); }
    public Dictionary<string, object> SettleOrder(string orderNo, string pay, bool printCustomer) { return Send("POST", "/api/cashier/order/settle", new Dictionary<string, object> { { "orderNo", orderNo }, { "pay", pay }, { "printCustomer", printCustomer } }); }

    private Dictionary<string, object> Send(string method, string path, Dictionary<string, object> body) {
        var r = Request(method, path, body);
        // The kiosk keeps cashier tokens in memory, so they are gone once it restarts (a language
        // change restarts it): the terminal signs in again with the same account and repeats the call.
        if (r.ContainsKey("auth") && !Bool(r, "auth") && _user != null && Bool(Login(_user, _password), "ok")) r = Request(method, path, body);
        return r;
    }

    /// <summary>
    /// A 401 or 404 answer throws WebException; its body still holds the server's JSON (or text),
    /// which is returned. No answer at all throws, as the callers' catch blocks expect.
    /// </summary>
    private Dictionary<string, object> Request(string method, string path, Dictionary<string, object> body) {
        var js = new JavaScriptSerializer();
        string text;
        try {
            var req = (HttpWebRequest)WebRequest.Create(BaseUrl + path);
            req.Method = method;
            req.Headers["X-Token"] = _token;
            if (body != null) {
                byte[] data = Encoding.UTF8.GetBytes(js.Serialize(body));
                req.ContentType = "application/json; charset=utf-8";
                using (var s = req.GetRequestStream()) s.Write(data, 0, data.Length);
            }
            using (var resp = req.GetResponse()) using (var rd = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) text = rd.ReadToEnd();
        } catch (WebException ex) {
            if (ex.Response == null) throw;
            using (var rd = new StreamReader(ex.Response.GetResponseStream(), Encoding.UTF8)) text = rd.ReadToEnd();
        }
        try { var d = js.Deserialize<Dictionary<string, object>>(text); if (d != null) return d; } catch { }
        return new Dictionary<string, object> { { "ok", false }, { "msg", text } };
    }

    /// <summary>
    /// Same UDP query as the customer display: one broadcast on 19091, first reply within 3.5 s.
    /// </summary>
    public static string Discover() {
        UdpClient client = null;
        try {
            client = new UdpClient();
            client.EnableBroadcast = true;
            client.Client.ReceiveTimeout = 3500;
            byte[] query = Encoding.UTF8.GetBytes("ORDER_KIOSK_DISCOVER");
            client.Send(query, query.Length, new IPEndPoint(IPAddress.Broadcast, 19091));
            IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);
            byte[] data = client.Receive(ref remote);
            var info = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(data));
            return "http://" + Convert.ToString(info["ip"]) + ":" + Convert.ToString(info["port"]);
        } catch { return ""; } finally { if (client != null) client.Close(); }
    }
    /// <summary>
    /// "192.168.1.5" becomes "http://192.168.1.5:8080" (the kiosk's default port); a typed port or
    /// a full URL is kept, minus any trailing "/". Blank gives "".
    /// </summary>
    public static string Normalize(string input) {
        string s = (input ?? "").Trim().TrimEnd('/');
        if (s.Length == 0) return "";
        if (s.IndexOf("://", StringComparison.Ordinal) < 0) s = "http://" + s + (s.IndexOf(':') < 0 ? ":8080" : "");
        return s;
    }

    public static string Str(Dictionary<string, object> d, string key) {
        object v;
        if (d == null || !d.TryGetValue(key, out v) || v == null) return "";
        return Convert.ToString(v);
    }
    public static bool Bool(Dictionary<string, object> d, string key) {
        object v;
        if (d == null || !d.TryGetValue(key, out v) || v == null) return false;
        if (v is bool) return (bool)v;
        string s = Convert.ToString(v).ToLowerInvariant();
        return s == "true" || s == "1";
    }
    public static int Int(Dictionary<string, object> d, string key, int def) {
        object v;
        if (d == null || !d.TryGetValue(key, out v) || v == null) return def;
        if (v is int) return (int)v;
        decimal n;
        return decimal.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out n) && n >= int.MinValue && n <= int.MaxValue ? (int)n : def;
    }
    public static decimal Dec(Dictionary<string, object> d, string key) {
        object v;
        decimal n;
        if (d == null || !d.TryGetValue(key, out v) || v == null) return 0;
        return decimal.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out n) ? n : 0;
    }
    public static Dictionary<string, object> Obj(object o) { return o as Dictionary<string, object>; }
    public static IEnumerable<object> List(Dictionary<string, object> d, string key) {
        object v;
        if (d == null || !d.TryGetValue(key, out v) || v == null || v is string) yield break;
        var e = v as IEnumerable;
        if (e != null) foreach (object o in e) yield return o;
    }
}
}
