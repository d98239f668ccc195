/*
 * Serves the cashier terminal's requests. Staff sign in against a SQLite table of salted password
 * hashes and receive a random token. The token is held in memory for twelve hours and resolves to
 * the session object that every other operation takes. Shifts gate money handling: creating a paid
 * order or settling one needs an open shift for that staff member, and closing a shift totals the
 * orders stamped with its id. Settling and refunding each write the order update, the payment row
 * and the audit row in one transaction, while listings and reports re-read all orders through
 * Stats.Load and filter them by time range.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace BtPrintDemo
{
    // 收银端服务层：员工登录、开班、创建收银订单、结账、退款、收银报表。
    internal static class CashierService
    {
        /// <summary>
        /// One lock guards both dictionaries, so a token's expiry and its session are added and
        /// removed as a pair and never seen half-registered.
        /// </summary>
        static readonly object TokenLock = new object();
        /// <summary>
        /// Maps each token to an absolute expiry time. It lives only in process memory, so a
        /// restart of the process drops every login.
        /// </summary>
        static readonly Dictionary<string, DateTime> Tokens = new Dictionary<string, DateTime>();
        /// <summary>
        /// Keyed by the same tokens as Tokens; Authenticate checks the expiry there first and only
        /// then returns the session stored here.
        /// </summary>
        static readonly Dictionary<string, CashierSession> Sessions = new Dictionary<string, CashierSession>();

        /// <summary>
        /// Checks the credentials, then creates a session and returns it with the staff details,
        /// the current language and the staff member's open shift, if any, so the client can decide
        /// whether to prompt for opening a shift.
        /// </summary>
        public static string Login(string json)
        {
            Dictionary<string, object> req = WebServer.Parse(json);
            string username = WebServer.Str(req, "username").Trim();
            string password = WebServer.Str(req, "password");
            if (username.Length == 0 || password.Length == 0) return Error("请输入收银员账号和密码");
            try
            {
                // Seeds an admin account when the staff table is empty, so a freshly created
                // database can still be logged into.
                EnsureDefaultStaff();
                using (SQLiteConnection c = LocalDb.Open())
                using (SQLiteCommand cmd = new SQLiteCommand("SELECT id,username,display_name,password_hash,role,enabled FROM cashier_staff WHERE username=@u", c))
                {
                    cmd.Parameters.AddWithValue("@u", username);
                    using (SQLiteDataReader r = cmd.ExecuteReader())
                    {
                        // An unknown username, a disabled account and a wrong password all return
                        // the same message, so the response does not reveal which check failed.
                        if (!r.Read()) return Error("账号或密码错误");
                        if (Convert.ToInt32(r["enabled"]) == 0 || !VerifyPassword(password, Convert.ToString(r["password_hash"]))) return Error("账号或密码错误");
                        CashierSession s = new CashierSession();
                        // The "N" format gives 32 hex digits with no hyphens, which keeps the
                        // token plain in headers and JSON.
                        s.Token = Guid.NewGuid().ToString("N");
                        s.StaffId = Convert.ToInt64(r["id"]);
                        s.Username = Convert.ToString(r["username"]);
                        s.DisplayName = Convert.ToString(r["display_name"]);
                        s.Role = Convert.ToString(r["role"]);
                        // The expiry is fixed at login time plus 12 hours; Authenticate never
                        // extends it, so a busy session still ends on schedule.
                        lock (TokenLock) { Tokens[s.Token] = DateTime.Now.AddHours(12); Sessions[s.Token] = s; }
                        Dictionary<string, object> resp = new Dictionary<string, object>();
                        resp["ok"] = true;
                        resp["token"] = s.Token;
                        resp["staffId"] = s.StaffId;
                        resp["lang"] = Lang.Current;
                        resp["username"] = s.Username;
                        resp["displayName"] = s.DisplayName;
                        resp["role"] = s.Role;
                        resp["shift"] = ShiftObject(GetActiveShift(s));
                        TerminalRestartSignal.AddTo(resp);
                        return Encoding.UTF8.GetString(WebServer.Json(resp));
                    }
                }
            }
            catch (Exception e) { return Error("登录失败: " + e.Message); }
        }

        /// <summary>
        /// Returns null for a null, unknown or expired token. Expired entries are removed lazily,
        /// only when they are presented here, and a null token is looked up as an empty string
        /// instead of throwing.
        /// </summary>
        public static CashierSession Authenticate(string token)
        {
            DateTime exp;
            CashierSession s;
            lock (TokenLock)
            {
                if (!Tokens.TryGetValue(token ?? "", out exp)) return null;
                // A token issued at 08:00 expires at 20:00; the first call after 20:00 deletes it
                // from both maps and returns null.
                if (exp < DateTime.Now) { Tokens.Remove(token); Sessions.Remove(token); return null; }
                return Sessions.TryGetValue(token, out s) ? s : null;
            }
        }

        public static string Logout(string token)
        {
            // Removing an unknown or null token does nothing, so logout always reports success.
            lock (TokenLock) { Tokens.Remove(token ?? ""); Sessions.Remove(token ?? ""); }
            return Ok("已退出收银端");
        }

        /// <summary>
        /// Builds the two short JSON shapes by hand; the message must pass through Escape so quotes
        /// or newlines in it cannot break the JSON.
        /// </summary>
        internal static string Error(string msg) { return "{\"ok\":false,\"msg\":\"" + Escape(msg) + "\"}"; }
        internal static string Ok(string msg) { return "{\"ok\":true,\"msg\":\"" + Escape(msg) + "\"}"; }
        /// <summary>
        /// Backslashes are doubled first, because doing it later would also double the backslashes
        /// added for quotes and newlines. For example, the text a"b followed by a line break comes
        /// out as a\"b\n, and carriage returns are dropped.
        /// </summary>
        static string Escape(string s) { return (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "").Replace("\n", "\\n"); }

        public static string State(CashierSession s)
        {
            Dictionary<string, object> r = new Dictionary<string, object>();
            r["ok"] = true;
            r["cashier"] = s.Username;
            r["displayName"] = s.DisplayName;
            r["role"] = s.Role;
            r["shift"] = ShiftObject(GetActiveShift(s));
            ShopInfo info = ShopInfo.Load();
            r["shopName"] = info.Name;
            r["shopSub"] = info.Sub;
            int port;
            // Falls back to port 8080 when the setting is missing or is not an integer.
            if (!int.TryParse(Store.Get("WEB_PORT", "8080"), out port)) port = 8080;
            r["serverUrl"] = "http://" + WebServer.BestIP() + ":" + port;
            r["lang"] = Lang.Current;
            TerminalRestartSignal.AddTo(r);
            return Encoding.UTF8.GetString(WebServer.Json(r));
        }

        /// <summary>
        /// Loads every dish and category, applies hot tags and returns the dishes the cashier can
        /// see, each with its price, stock and flags.
        /// </summary>
        public static string MenuJson(CashierSession s)
        {
            List<Dish> all = new List<Dish>();
            List<string> categories = new List<string>();
            LocalDb.LoadMenu(all, categories);
            // Hot tags must be applied before the loop, because the hot and autoHot fields read
            // from each dish reflect them.
            Store.ApplyHotTags(all);
            Dictionary<string, object> d2 = new Dictionary<string, object>();
            d2["ok"] = true;
            d2["categories"] = categories;
            List<object> dishes = new List<object>();
            foreach (Dish d in all)
            {
                // Only a stock of exactly zero counts as sold out. Such dishes are dropped unless
                // they are flagged to show when sold out, and any other stock value, including a
                // negative one, is listed.
                if (d.Stock == 0 && !d.ShowWhenSoldOut) continue;
                Dictionary<string, object> item = new Dictionary<string, object>();
                item["name"] = d.Name;
                // Invariant culture keeps a dot as the decimal separator whatever the machine's
                // locale, e.g. 12.5 becomes "12.50".
                item["price"] = d.Price.ToString("0.00", CultureInfo.InvariantCulture);
                item["category"] = d.Category;
                item["desc"] = d.Desc;
                item["image"] = d.ImagePath;
                item["stock"] = d.Stock;
                item["soldOut"] = d.Stock == 0;
                item["showWhenSoldOut"] = d.ShowWhenSoldOut;
                item["hot"] = d.IsHot;
                item["manualHot"] = d.Hot;
                item["autoHot"] = d.AutoHot;
                item["tastes"] = d.Tastes;
                dishes.Add(item);
            }
            d2["dishes"] = dishes;
            return Encoding.UTF8.GetString(WebServer.Json(d2));
        }

        /// <summary>
        /// Inserts only when the table holds no rows at all; once any staff row exists, even a
        /// disabled one, nothing is added.
        /// </summary>
        static void EnsureDefaultStaff()
        {
            LocalDb.Ensure();
            using (SQLiteConnection c = LocalDb.Open())
            using (SQLiteCommand cnt = new SQLiteCommand("SELECT COUNT(*) FROM cashier_staff", c))
            {
                if (Convert.ToInt64(cnt.ExecuteScalar()) > 0) return;
                using (SQLiteCommand ins = new SQLiteCommand("INSERT INTO cashier_staff(username,display_name,password_hash,role,enabled,created_at) VALUES(@u,@d,@p,'admin',1,@t)", c))
                {
                    ins.Parameters.AddWithValue("@u", "admin");
                    ins.Parameters.AddWithValue("@d", "管理员");
                    // The password goes in as a salt-and-hash string from HashPassword, in the
                    // same format VerifyPassword reads back.
                    ins.Parameters.AddWithValue("@p", HashPassword("123456"));
                    ins.Parameters.AddWithValue("@t", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    ins.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Returns the newest open shift for this staff member, chosen by the highest id. Both "no
        /// shift" and any database error give null, so callers cannot tell the two apart; for
        /// instance, CreateOrder then answers "请先开班".
        /// </summary>
        public static CashierShift GetActiveShift(CashierSession s)
        {
            try
            {
                using (SQLiteConnection c = LocalDb.Open())
                using (SQLiteCommand cmd = new SQLiteCommand("SELECT id,cashier_name,opened_at,status FROM cashier_shifts WHERE cashier_id=@id AND status='open' ORDER BY id DESC LIMIT 1", c))
                {
                    cmd.Parameters.AddWithValue("@id", s.StaffId);
                    using (SQLiteDataReader r = cmd.ExecuteReader())
                    {
                        if (!r.Read()) return null;
                        CashierShift sh = new CashierShift();
                        sh.Id = Convert.ToInt64(r["id"]);
                        sh.CashierName = Convert.ToString(r["cashier_name"]);
                        // An opened_at value that cannot be parsed leaves DateTime.MinValue in
                        // OpenedAt.
                        DateTime opened; DateTime.TryParse(Convert.ToString(r["opened_at"]), out opened); sh.OpenedAt = opened;
                        sh.Status = Convert.ToString(r["status"]);
                        return sh;
                    }
                }
            }
            catch { return null; }
        }

        public static string OpenShift(CashierSession s, string json)
        {
            Dictionary<string, object> req = WebServer.Parse(json);
            string opening = WebServer.Str(req, "openingCash").Trim();
            // A blank or invalid openingCash parses to 0 and the shift is still opened, not
            // rejected.
            decimal cash; decimal.TryParse(opening, NumberStyles.Float, CultureInfo.InvariantCulture, out cash);
            // A staff member may hold only one open shift, and this check before the insert is
            // what enforces it.
            if (GetActiveShift(s) != null) return Error("当前已有未关闭的班次");
            try
            {
                using (SQLiteConnection c = LocalDb.Open())
                using (SQLiteCommand cmd = new SQLiteCommand("INSERT INTO cashier_shifts(cashier_id,cashier_name,opened_at,opening_cash,sales_total,order_count,status) VALUES(@id,@name,@t,@cash,'0','0','open')", c))
                {
                    cmd.Parameters.AddWithValue("@id", s.StaffId);
                    cmd.Parameters.AddWithValue("@name", s.DisplayName);
                    cmd.Parameters.AddWithValue("@t", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    cmd.Parameters.AddWithValue("@cash", cash.ToString("0.00", CultureInfo.InvariantCulture));
                    cmd.ExecuteNonQuery();
                }
                // Re-reads the shift after the insert so the response carries the new row's id and
                // opening time.
                return Encoding.UTF8.GetString(WebServer.Json(new Dictionary<string, object> { { "ok", true }, { "msg", "开班成功" }, { "shift", ShiftObject(GetActiveShift(s)) } }));
            }
            catch (Exception e) { return Error("开班失败: " + e.Message); }
        }

        /// <summary>
        /// Closes the caller's open shift, storing the closing cash, the revenue and the order
        /// count taken from the orders stamped with that shift's id.
        /// </summary>
        public static string CloseShift(CashierSession s, string json)
        {
            CashierShift sh = GetActiveShift(s);
            if (sh == null) return Error("当前没有未关闭的班次");
            Dictionary<string, object> req = WebServer.Parse(json);
            // An invalid or missing closingCash is stored as 0.00.
            decimal closing; decimal.TryParse(WebServer.Str(req, "closingCash"), NumberStyles.Float, CultureInfo.InvariantCulture, out closing);
            decimal collected = 0; int orders = 0;
            try
            {
                List<OrderRec> lst = new List<OrderRec>();
                // Revenue and count come from Stats.Sum over every loaded order whose ShiftId
                // matches, so which orders count as revenue is decided there.
                foreach (OrderRec o in Stats.Load()) if (o.ShiftId == sh.Id) lst.Add(o);
                Summary sm = Stats.Sum(lst); collected = sm.Revenue; orders = sm.Orders;
                using (SQLiteConnection c = LocalDb.Open())
                using (SQLiteCommand cmd = new SQLiteCommand("UPDATE cashier_shifts SET closed_at=@t,closing_cash=@cash,sales_total=@sales,order_count=@count,status='closed' WHERE id=@id", c))
                {
                    cmd.Parameters.AddWithValue("@t", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    cmd.Parameters.AddWithValue("@cash", closing.ToString("0.00", CultureInfo.InvariantCulture));
                    cmd.Parameters.AddWithValue("@sales", collected.ToString("0.00", CultureInfo.InvariantCulture));
                    cmd.Parameters.AddWithValue("@count", orders);
                    cmd.Parameters.AddWithValue("@id", sh.Id);
                    cmd.ExecuteNonQuery();
                }
                Dictionary<string, object> resp = new Dictionary<string, object>();
                resp["ok"] = true; resp["msg"] = "交班完成"; resp["sales"] = collected.ToString("0.00"); resp["orders"] = orders;
                return Encoding.UTF8.GetString(WebServer.Json(resp));
            }
            catch (Exception e) { return Error("交班失败: " + e.Message); }
        }

        /// <summary>
        /// Always returns an object: a null shift becomes {open:false}, so clients can test one
        /// field instead of checking for null.
        /// </summary>
        static Dictionary<string, object> ShiftObject(CashierShift sh)
        {
            Dictionary<string, object> r = new Dictionary<string, object>();
            if (sh == null) { r["open"] = false; return r; }
            r["open"] = true;
            r["id"] = sh.Id; r["cashier"] = sh.CashierName; r["openedAt"] = sh.OpenedAt.ToString("yyyy-MM-dd HH:mm:ss");
            return r;
        }

        /// <summary>
        /// Produces base64(salt) + ":" + base64(key). The 16-byte salt is random and the 32-byte
        /// key comes from PBKDF2 with 10000 iterations, so two staff with the same password store
        /// different strings.
        /// </summary>
        static string HashPassword(string password)
        {
            byte[] salt = new byte[16];
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider()) rng.GetBytes(salt);
            using (Rfc2898DeriveBytes kdf = new Rfc2898DeriveBytes(password ?? "", salt, 10000))
                return Convert.ToBase64String(salt) + ":" + Convert.ToBase64String(kdf.GetBytes(32));
        }

        /// <summary>
        /// Splits the stored value on the colon, re-derives the key with the stored salt and the
        /// same iteration count, requesting as many bytes as the stored key, and compares them byte
        /// by byte. A malformed value, meaning no single colon or bad base64, ends up as false.
        /// </summary>
        static bool VerifyPassword(string password, string stored)
        {
            try
            {
                string[] parts = (stored ?? "").Split(':');
                if (parts.Length != 2) return false;
                byte[] salt = Convert.FromBase64String(parts[0]);
                byte[] expected = Convert.FromBase64String(parts[1]);
                using (Rfc2898DeriveBytes kdf = new Rfc2898DeriveBytes(password ?? "", salt, 10000))
                {
                    byte[] actual = kdf.GetBytes(expected.Length);
                    if (actual.Length != expected.Length) return false;
                    for (int i = 0; i < actual.Length; i++) if (actual[i] != expected[i]) return false;
                    return true;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// The caller supplies the order number, time and items, and the total is the sum of the
        /// item amounts. If a request id is given and an order with it already exists, that stored
        /// order is returned and nothing new is written. Otherwise an open shift is needed, the
        /// order is written through LocalDb.RecordOrderEx, and then payment and audit rows are
        /// added.
        /// </summary>
        public static CashierOrderResult CreateOrder(CashierSession s, string orderNo, DateTime time, string table, string pay, string paymentStatus, IList<ReceiptItem> items, string pickupNo, string note, string orderType, string requestId)
        {
            CashierOrderResult r = new CashierOrderResult();
            // For example, items of 12.00 and 8.50 give a total of 20.50, which is used for the
            // payment row, the audit detail and the result.
            decimal total = 0; foreach (ReceiptItem it in items) total += it.Amount;
            r.Total = total;
            if (!string.IsNullOrEmpty(requestId))
            {
                // If the duplicate lookup fails, the error is ignored and the request goes on as a
                // new order.
                try
                {
                    using (SQLiteConnection c = LocalDb.Open())
                    using (SQLiteCommand cmd = new SQLiteCommand("SELECT order_no,pickup_no,total FROM orders WHERE request_id=@r LIMIT 1", c))
                    {
                        cmd.Parameters.AddWithValue("@r", requestId);
                        using (SQLiteDataReader r0 = cmd.ExecuteReader())
                            if (r0.Read())
                            {
                                r.Ok = true; r.OrderNo = Convert.ToString(r0[0]); r.PickupNo = Convert.ToString(r0[1]);
                                // The stored total replaces the one just computed, so the result
                                // matches the first submission; a stored value that cannot be
                                // parsed gives 0.
                                decimal.TryParse(Convert.ToString(r0[2]), NumberStyles.Float, CultureInfo.InvariantCulture, out total); r.Total = total; r.Message = "重复提交，返回原订单"; return r;
                            }
                    }
                }
                catch { }
            }
            CashierShift sh = GetActiveShift(s);
            if (sh == null) { r.Message = "请先开班"; return r; }
            // An empty status or "paid" means paid. Any other value, such as "unpaid", creates an
            // order that waits for SettleOrder, with no payment row.
            bool paid = string.IsNullOrEmpty(paymentStatus) || paymentStatus == "paid";
            // New cashier orders always start with the waiting status "等候中" and source "cashier",
            // stamped with this staff member and shift.
            string writeMsg; bool wrote = LocalDb.RecordOrderEx(orderNo, time, table, pay, items, pickupNo, "等候中", "cashier", s.StaffId, sh == null ? 0 : sh.Id, requestId, note, orderType, paid ? "paid" : "unpaid", out writeMsg);
            if (!wrote) { r.Message = string.IsNullOrEmpty(writeMsg) ? "订单写入失败" : writeMsg; return r; }
            // The order is already stored at this point. The payment and audit rows go in one
            // transaction, and an exception here is swallowed, so the result still reports success
            // without those rows.
            try
            {
                using (SQLiteConnection c = LocalDb.Open())
                using (SQLiteTransaction trans = c.BeginTransaction())
                {
                    if (paid)
                    {
                        using (SQLiteCommand pay1 = new SQLiteCommand("INSERT INTO cashier_payments(order_no,method,amount,status,paid_at,cashier_id,shift_id) VALUES(@no,@method,@amount,'paid',@t,@cashier,@shift)", c, trans))
                        {
                            pay1.Parameters.AddWithValue("@no", orderNo);
                            pay1.Parameters.AddWithValue("@method", pay);
                            pay1.Parameters.AddWithValue("@amount", total.ToString("0.00", CultureInfo.InvariantCulture));
                            pay1.Parameters.AddWithValue("@t", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                            pay1.Parameters.AddWithValue("@cashier", s.StaffId);
                            pay1.Parameters.AddWithValue("@shift", sh == null ? 0 : sh.Id);
                            pay1.ExecuteNonQuery();
                        }
                    }
                    using (SQLiteCommand audit = new SQLiteCommand("INSERT INTO cashier_audit(operator_name,action,order_no,detail,created_at) VALUES(@op,'create_order',@no,@detail,@t)", c, trans))
                    {
                        audit.Parameters.AddWithValue("@op", s.DisplayName);
                        audit.Parameters.AddWithValue("@no", orderNo);
                        audit.Parameters.AddWithValue("@detail", "source=cashier;pay=" + pay + ";paymentStatus=" + (paid ? "paid" : "unpaid") + ";total=" + total.ToString("0.00"));
                        audit.Parameters.AddWithValue("@t", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                        audit.ExecuteNonQuery();
                    }
                    trans.Commit();
                }
            }
            catch { }
            r.Ok = true; r.OrderNo = orderNo; r.PickupNo = pickupNo;
            r.Message = paid ? "收款成功，订单已创建" : "订单已提交，尚未结账";
            return r;
        }

        /// <summary>
        /// Returns the orders whose time falls in [from, to), defaulting to today from midnight to
        /// the next midnight.
        /// </summary>
        public static string ListOrders(CashierSession s, string json)
        {
            Dictionary<string, object> req = WebServer.Parse(json);
            DateTime from = DateTime.Today, to = DateTime.Today.AddDays(1);
            DateTime parsed;
            if (DateTime.TryParse(WebServer.Str(req, "from"), out parsed)) from = parsed;
            if (DateTime.TryParse(WebServer.Str(req, "to"), out parsed)) to = parsed;
            // An empty or backward range becomes one day from the start, e.g. from 10:00 with to
            // at 09:00 the same day becomes 10:00 the next day.
            if (to <= from) to = from.AddDays(1);
            List<object> orders = new List<object>();
            foreach (OrderRec o in Stats.Load())
            {
                if (o.Time < from || o.Time >= to) continue;
                orders.Add(OrderObject(o));
            }
            // Reversing puts the last-loaded orders first, and the cap applies after the reversal,
            // so the 200 entries kept are those from the end of the load order.
            orders.Reverse();
            if (orders.Count > 200) orders = orders.GetRange(0, 200);
            Dictionary<string, object> r = new Dictionary<string, object>();
            r["ok"] = true; r["orders"] = orders;
            return Encoding.UTF8.GetString(WebServer.Json(r));
        }

        /// <summary>
        /// Settles an unpaid order: it finds the order by number among the loaded records, rejects
        /// refunded or already-paid orders and needs an open shift before writing anything.
        /// </summary>
        public static string SettleOrder(CashierSession s, string json)
        {
            Dictionary<string, object> req = WebServer.Parse(json);
            string no = WebServer.Str(req, "orderNo").Trim();
            string pay = WebServer.Str(req, "pay").Trim();
            if (no.Length == 0) return Error("缺少订单号");
            if (pay.Length == 0) return Error("请选择收款方式");
            OrderRec target = null;
            foreach (OrderRec o in Stats.Load()) if (o.No == no) { target = o; break; }
            if (target == null) return Error("订单不存在");
            if (string.Equals(target.PaymentStatus, "refunded", StringComparison.OrdinalIgnoreCase)) return Error("该订单已经退款，不能结账");
            if (string.Equals(target.PaymentStatus, "paid", StringComparison.OrdinalIgnoreCase)) return Error("该订单已经结账");
            CashierShift sh = GetActiveShift(s);
            if (sh == null) return Error("请先开班");
            try
            {
                using (SQLiteConnection c = LocalDb.Open())
                using (SQLiteTransaction trans = c.BeginTransaction())
                {
                    // The WHERE clause treats a NULL status as unpaid and skips rows already paid.
                    // When two settlements race for the same order, only one updates a row; the
                    // other sees 0 rows and rolls back before a second payment row is written.
                    using (SQLiteCommand upd = new SQLiteCommand("UPDATE orders SET payment_status='paid',pay_method=@pay WHERE order_no=@no AND IFNULL(payment_status,'unpaid')<>'paid'", c, trans))
                    {
                        upd.Parameters.AddWithValue("@pay", pay);
                        upd.Parameters.AddWithValue("@no", no);
                        if (upd.ExecuteNonQuery() <= 0) { trans.Rollback(); return Error("订单结账状态更新失败"); }
                    }
                    using (SQLiteCommand pay1 = new SQLiteCommand("INSERT INTO cashier_payments(order_no,method,amount,status,paid_at,cashier_id,shift_id) VALUES(@no,@method,@amount,'paid',@t,@cashier,@shift)", c, trans))
                    {
                        pay1.Parameters.AddWithValue("@no", no);
                        pay1.Parameters.AddWithValue("@method", pay);
                        // The amount is the order's stored total, not a value from the request.
                        pay1.Parameters.AddWithValue("@amount", target.Total.ToString("0.00", CultureInfo.InvariantCulture));
                        pay1.Parameters.AddWithValue("@t", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                        pay1.Parameters.AddWithValue("@cashier", s.StaffId);
                        pay1.Parameters.AddWithValue("@shift", sh.Id);
                        pay1.ExecuteNonQuery();
                    }
                    using (SQLiteCommand audit = new SQLiteCommand("INSERT INTO cashier_audit(operator_name,action,order_no,detail,created_at) VALUES(@op,'settle_order',@no,@detail,@t)", c, trans))
                    {
                        audit.Parameters.AddWithValue("@op", s.DisplayName);
                        audit.Parameters.AddWithValue("@no", no);
                        audit.Parameters.AddWithValue("@detail", "pay=" + pay + ";amount=" + target.Total.ToString("0.00"));
                        audit.Parameters.AddWithValue("@t", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                        audit.ExecuteNonQuery();
                    }
                    trans.Commit();
                }
                // The in-memory record is updated so the response shows the new status and method
                // without reloading all orders.
                target.PaymentStatus = "paid";
                target.Pay = pay;
                Dictionary<string, object> r = OrderObject(target);
                r["ok"] = true; r["msg"] = "结账成功";
                return Encoding.UTF8.GetString(WebServer.Json(r));
            }
            catch (Exception e) { return Error("结账失败: " + e.Message); }
        }

        /// <summary>
        /// Registers a refund for a collected order. An amount that is missing, unparseable or not
        /// positive means the full total, and one above the total is rejected. Whatever the amount,
        /// the order and all of its payment rows are marked refunded, and the queue entry is
        /// cancelled.
        /// </summary>
        public static string Refund(CashierSession s, string json)
        {
            Dictionary<string, object> req = WebServer.Parse(json);
            string no = WebServer.Str(req, "orderNo").Trim();
            string reason = WebServer.Str(req, "reason").Trim();
            decimal amount; decimal.TryParse(WebServer.Str(req, "amount"), NumberStyles.Float, CultureInfo.InvariantCulture, out amount);
            if (no.Length == 0) return Error("缺少订单号");
            OrderRec target = null;
            foreach (OrderRec o in Stats.Load()) if (o.No == no) { target = o; break; }
            if (target == null) return Error("订单不存在");
            // Records with an empty payment status count as paid here, so they pass the collected
            // check.
            if (string.IsNullOrEmpty(target.PaymentStatus)) target.PaymentStatus = "paid";
            if (!Stats.IsCollected(target)) return Error("该订单尚未结账，不能退款；请直接取消订单");
            if (target.PaymentStatus == "refunded") return Error("该订单已经退款");
            // With a total of 30.00, a blank amount refunds 30.00, 12.5 is stored as 12.50, and 40
            // is rejected by the next check.
            if (amount <= 0) amount = target.Total;
            if (amount > target.Total) return Error("退款金额不能超过订单金额");
            try
            {
                using (SQLiteConnection c = LocalDb.Open())
                using (SQLiteTransaction trans = c.BeginTransaction())
                {
                    using (SQLiteCommand ins = new SQLiteCommand("INSERT INTO cashier_refunds(order_no,amount,reason,operator_name,created_at,status) VALUES(@no,@amount,@reason,@op,@t,'done')", c, trans))
                    {
                        ins.Parameters.AddWithValue("@no", no);
                        ins.Parameters.AddWithValue("@amount", amount.ToString("0.00", CultureInfo.InvariantCulture));
                        ins.Parameters.AddWithValue("@reason", reason);
                        ins.Parameters.AddWithValue("@op", s.DisplayName);
                        ins.Parameters.AddWithValue("@t", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                        ins.ExecuteNonQuery();
                    }
                    using (SQLiteCommand upd = new SQLiteCommand("UPDATE orders SET payment_status='refunded' WHERE order_no=@no", c, trans))
                    {
                        upd.Parameters.AddWithValue("@no", no);
                        upd.ExecuteNonQuery();
                    }
                    using (SQLiteCommand updPay = new SQLiteCommand("UPDATE cashier_payments SET status='refunded' WHERE order_no=@no", c, trans))
                    {
                        updPay.Parameters.AddWithValue("@no", no);
                        updPay.ExecuteNonQuery();
                    }
                    using (SQLiteCommand audit = new SQLiteCommand("INSERT INTO cashier_audit(operator_name,action,order_no,detail,created_at) VALUES(@op,'refund',@no,@detail,@t)", c, trans))
                    {
                        audit.Parameters.AddWithValue("@op", s.DisplayName);
                        audit.Parameters.AddWithValue("@no", no);
                        audit.Parameters.AddWithValue("@detail", "amount=" + amount.ToString("0.00") + ";reason=" + reason);
                        audit.Parameters.AddWithValue("@t", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                        audit.ExecuteNonQuery();
                    }
                    trans.Commit();
                }
                // The queue status changes only after the commit and outside the transaction; if
                // this call throws, the reply is a failure even though the refund rows are already
                // stored.
                QueueService.UpdateStatus(no, "已取消");
                return Ok("退款已登记");
            }
            catch (Exception e) { return Error("退款失败: " + e.Message); }
        }

        /// <summary>
        /// Sums, for orders in the time range that Stats.IsCollected accepts, the amount kept after
        /// refunds, broken down by source and by payment method, along with the refund total and
        /// the order count.
        /// </summary>
        public static string Report(CashierSession s, string json)
        {
            // 实收 = 订单总额 − 该单已退金额
            Dictionary<string, object> req = WebServer.Parse(json);
            DateTime from = DateTime.Today, to = DateTime.Today.AddDays(1);
            DateTime parsed;
            if (DateTime.TryParse(WebServer.Str(req, "from"), out parsed)) from = parsed;
            if (DateTime.TryParse(WebServer.Str(req, "to"), out parsed)) to = parsed;
            if (to <= from) to = from.AddDays(1);
            decimal total = 0, refundTotal = 0; int orders = 0;
            Dictionary<string, decimal> bySource = new Dictionary<string, decimal>();
            Dictionary<string, decimal> byPay = new Dictionary<string, decimal>();
            foreach (OrderRec o in Stats.Load())
            {
                if (o.Time < from || o.Time >= to) continue;
                // The order counter is incremented before the fully-refunded skip below, so such
                // orders still count in "orders".
                if (!Stats.IsCollected(o)) continue;
                orders++;
                decimal refunded = LocalDb.RefundedAmount(o.No);
                if (refunded > 0) refundTotal += refunded;
                // For a 50.00 order with 20.00 refunded, 30.00 goes into revenue and 20.00 into
                // refunds. If 60.00 had been refunded, the kept amount clamps to 0 and the order
                // adds nothing to revenue, while refundTotal still grows by 60.00.
                decimal collected = Math.Max(0, o.Total - refunded);
                if (collected <= 0) continue;      // 整单已全退的单子不入实收
                total += collected;
                // An empty source is grouped as "kiosk" and an empty payment method as "未知", so
                // every collected amount lands in some bucket.
                string src = string.IsNullOrEmpty(o.Source) ? "kiosk" : o.Source;
                if (!bySource.ContainsKey(src)) bySource[src] = 0;
                bySource[src] += collected;
                string pay = string.IsNullOrEmpty(o.Pay) ? "未知" : o.Pay;
                if (!byPay.ContainsKey(pay)) byPay[pay] = 0;
                byPay[pay] += collected;
            }
            Dictionary<string, object> r = new Dictionary<string, object>();
            r["ok"] = true; r["orders"] = orders; r["revenue"] = total.ToString("0.00");
            r["refund"] = refundTotal.ToString("0.00");
            r["bySource"] = bySource; r["byPay"] = byPay;
            return Encoding.UTF8.GetString(WebServer.Json(r));
        }

        /// <summary>
        /// Gives ListOrders and SettleOrder a shared JSON shape for an order and its items, with
        /// times as yyyy-MM-dd HH:mm:ss and money to two decimals.
        /// </summary>
        static Dictionary<string, object> OrderObject(OrderRec o)
        {
            Dictionary<string, object> r = new Dictionary<string, object>();
            r["orderNo"] = o.No; r["pickupNo"] = o.PickupNo; r["table"] = o.Table; r["time"] = o.Time.ToString("yyyy-MM-dd HH:mm:ss"); r["status"] = o.Status; r["pay"] = o.Pay; r["total"] = o.Total.ToString("0.00");
            r["source"] = o.Source; r["cashierId"] = o.CashierId; r["shiftId"] = o.ShiftId; r["paymentStatus"] = o.PaymentStatus;
            r["note"] = o.Note; r["orderType"] = o.OrderType;
            List<object> items = new List<object>();
            foreach (OrderItemRec it in o.Items)
            {
                Dictionary<string, object> i = new Dictionary<string, object>();
                i["name"] = it.Name; i["price"] = it.Price.ToString("0.00"); i["qty"] = it.Qty; i["taste"] = it.Taste;
                items.Add(i);
            }
            r["items"] = items;
            return r;
        }
    }
}
