/*
 * Stores the order history and turns it into dashboard figures. Orders are written through
 * LocalDb.RecordOrderEx with fixed values per source, kiosk or wechat, and read back with
 * LocalDb.LoadOrders. The date-slice helpers narrow that list before the aggregators run. Each
 * aggregator over orders first drops what IsCollected rejects, then looks up refunds per order
 * with LocalDb.RefundedAmount, so each order adds no less than zero. SeedDemo writes synthetic
 * history through the same Record path.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace BtPrintDemo
{
    /// <summary>
    /// One line of an order; Amount is computed on each read, e.g. Price 12.5 and Qty 3 give 37.5.
    /// </summary>
    public sealed class OrderItemRec
    {
        public string Name = string.Empty;
        public string Taste = string.Empty;
        public decimal Price;
        public int Qty;
        public decimal Amount { get { return Price * Qty; } }
    }

    // One historical order.
    public sealed class OrderRec
    {
        public DateTime Time;
        public string No = string.Empty;
        public string PickupNo = string.Empty;
        public string Table = string.Empty;
        public string Pay = string.Empty;     // 微信支付 / 支付宝 / 现金 / 银联卡
        public string Status = "等候中";
        public string Source = "kiosk";       // kiosk / wechat
        public string PaymentStatus = "paid"; // paid / unpaid / refunded
        public string RequestId = string.Empty;
        public long CashierId;
        public long ShiftId;
        public string Note = string.Empty;
        public string OrderType = "dine_in";
        public DateTime ReadyAt;              // when it became ready for pickup
        public DateTime CalledAt;             // when it was called
        public DateTime PickedAt;             // when it was taken
        /// <summary>
        /// Qty and Total are per-order figures on the record itself; the summaries read these
        /// directly rather than summing Items.
        /// </summary>
        public int Qty;
        public decimal Total;
        /// <summary>
        /// Readonly holds only the list reference: items can be added, but the list cannot be
        /// replaced.
        /// </summary>
        public readonly List<OrderItemRec> Items = new List<OrderItemRec>();
    }

    // Headline numbers for a slice of orders.
    public sealed class Summary
    {
        public int Orders;
        public decimal Revenue;
        public decimal Refunded;
        public int Qty;
        /// <summary>
        /// Net revenue per collected order; 0 when there are no orders, so an empty slice never
        /// divides by zero.
        /// </summary>
        public decimal Avg { get { return Orders > 0 ? Revenue / Orders : 0m; } }          // 客单价
        public decimal PerDish { get { return Qty > 0 ? Revenue / Qty : 0m; } }            // 件单价
        /// <summary>
        /// The cast to decimal comes before the division, so 5 items over 2 orders gives 2.5, not
        /// 2.
        /// </summary>
        public decimal ItemsPerOrder { get { return Orders > 0 ? (decimal)Qty / Orders : 0m; } } // 单均件
    }

    public static class Stats
    {
        private static string File_ { get { return Path.Combine(Store.DataDir, "orders.txt"); } }
        private static readonly object Lock = new object();

        // Log one paid order.
        public static bool Record(string no, DateTime time, string table, string pay, IList<ReceiptItem> items, string pickupNo = null)
        {
            // Record discards the error text; callers that need it use RecordEx.
            string ignored;
            return RecordEx(no, time, table, pay, items, pickupNo, out ignored);
        }

        public static bool RecordEx(string no, DateTime time, string table, string pay, IList<ReceiptItem> items, string pickupNo, out string error)
        {
            // A null or empty pickup number is taken from QueueService before the order is stored.
            if (string.IsNullOrEmpty(pickupNo)) pickupNo = QueueService.NextPickupNo();
            // Kiosk orders pass fixed values: 等候中, kiosk, dine_in and paid, with zeros and empty
            // strings for the rest; the result and error come straight from LocalDb.
            return LocalDb.RecordOrderEx(no, time, table, pay, items, pickupNo, "等候中", "kiosk", 0, 0, "", "", "dine_in", "paid", out error);
        }

        // Log one paid order that came in from the cloud.
        public static bool RecordCloud(string no, DateTime time, string table, string pay, IList<ReceiptItem> items, string pickupNo, string orderType)
        {
            // Unlike RecordEx, no pickup number is generated, so the caller's value is passed as
            // given; a null order type becomes dine_in.
            return LocalDb.RecordOrderEx(no, time, table, pay, items, pickupNo, "等候中", "wechat", 0, 0, "", "", orderType ?? "dine_in", "paid");
        }

        // Read every completed order.
        public static List<OrderRec> Load()
        {
            // Any LocalDb failure yields an empty list, so the dashboards show zeros instead of an
            // exception.
            try { return LocalDb.LoadOrders(); }
            catch { return new List<OrderRec>(); }
        }

        // Whether the money actually changed hands: not marked unpaid, and no
        // unpaid marker in the payment text.
        public static bool IsCollected(OrderRec o)
        {
            // A refunded status still counts as collected; Pay text such as "现金(未收款)" makes an
            // order uncollected even when PaymentStatus is paid.
            if (o == null) return false;
            if (string.Equals(o.PaymentStatus, "unpaid", StringComparison.OrdinalIgnoreCase)) return false;
            string pay = o.Pay ?? "";
            return pay.IndexOf("未收款", StringComparison.Ordinal) < 0 &&
                   pay.IndexOf("未结账", StringComparison.Ordinal) < 0 &&
                   pay.IndexOf("unpaid", StringComparison.OrdinalIgnoreCase) < 0;
        }

        // Only collected money is revenue.
        public static Summary Sum(IEnumerable<OrderRec> orders)
        {
            var s = new Summary();
            foreach (var o in orders)
            {
                if (!IsCollected(o)) continue;
                s.Orders++;
                // Refunded orders stay in the Orders count. The refund is clamped to 0..Total,
                // e.g. Total 50 with 20 refunded adds 30 to Revenue and 20 to Refunded, and a
                // recorded refund of 80 is clamped to 50, leaving 0 revenue.
                decimal refunded = LocalDb.RefundedAmount(o.No);
                if (refunded > o.Total) refunded = o.Total;
                if (refunded < 0) refunded = 0;
                s.Refunded += refunded;
                s.Revenue += Math.Max(0, o.Total - refunded);
                // Qty includes items of refunded orders, since quantities are not reduced by
                // refunds.
                s.Qty += o.Qty;
            }
            return s;
        }

        // 今天 / 本周 / 本月 slices of the order history.
        public static List<OrderRec> Range(IEnumerable<OrderRec> all, DateTime from, DateTime to)
        {
            var list = new List<OrderRec>();
            // Half-open range: from is included and to is excluded, so midnight belongs only to
            // the day that starts there.
            foreach (var o in all)
                if (o.Time >= from && o.Time < to) list.Add(o);
            return list;
        }
        public static List<OrderRec> Today(IEnumerable<OrderRec> all)
        {
            DateTime d = DateTime.Today;
            return Range(all, d, d.AddDays(1));
        }
        public static List<OrderRec> ThisWeek(IEnumerable<OrderRec> all)
        {
            DateTime d = DateTime.Today;
            // DayOfWeek counts Sunday as 0; adding 6 mod 7 maps Monday to 0 and Sunday to 6, so on
            // a Sunday the week began six days earlier.
            int dow = ((int)d.DayOfWeek + 6) % 7;      // Monday first
            DateTime start = d.AddDays(-dow);
            return Range(all, start, start.AddDays(7));
        }
        public static List<OrderRec> ThisMonth(IEnumerable<OrderRec> all)
        {
            // First of this month up to the first of next; AddMonths carries December over into
            // January of the next year.
            DateTime d = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            return Range(all, d, d.AddMonths(1));
        }

        // Per-dish totals, matched by trimmed name. Cost comes from the menu; a row whose dish
        // has no 进价 configured keeps CostConfigured false.
        public sealed class DishSaleStat
        {
            public string Name = string.Empty;
            public string Category = string.Empty;   // menu category when it can be matched, else 未分类
            public int Qty;
            public decimal Amount;
            public decimal Cost;                     // extended cost of goods sold (dish cost x quantity)
            /// <summary>
            /// Set when the matching menu dish has a positive cost; without it, Cost stays 0 and
            /// Profit equals Amount.
            /// </summary>
            public bool CostConfigured;
            public decimal Share;                    // % of total sales

            // Revenue less cost of goods sold.
            public decimal Profit { get { return Amount - Cost; } }
            /// <summary>
            /// Profit as a percentage of Amount, e.g. Amount 200 and Cost 150 give 25; 0 when
            /// Amount is 0 or less.
            /// </summary>
            public decimal Margin { get { return Amount > 0 ? Profit * 100m / Amount : 0m; } }
        }

        // Collected orders only; fully refunded orders are left out and partial refunds
        // scale each line down.
        public static List<DishSaleStat> ByDish(IEnumerable<OrderRec> orders, IList<Dish> menu)
        {
            // Menu lookup by trimmed name, ignoring case; a later duplicate name overwrites an
            // earlier one.
            var menuByName = new Dictionary<string, Dish>(StringComparer.OrdinalIgnoreCase);
            if (menu != null)
                foreach (var d in menu)
                    if (d != null && !string.IsNullOrEmpty(d.Name)) menuByName[d.Name.Trim()] = d;

            var d2 = new Dictionary<string, DishSaleStat>(StringComparer.OrdinalIgnoreCase);
            decimal totalAmount = 0m;
            foreach (var o in orders)
            {
                // Orders with status refunded are skipped entirely, whatever their refunded
                // amount; partial refunds are handled by the ratio below.
                if (!IsCollected(o) || string.Equals(o.PaymentStatus, "refunded", StringComparison.OrdinalIgnoreCase)) continue;
                decimal refunded = LocalDb.RefundedAmount(o.No);
                if (refunded > o.Total) refunded = o.Total;
                if (refunded < 0) refunded = 0;
                // Fraction of the order kept after refunds, e.g. Total 100 with 25 refunded gives
                // 0.75, so each line's amount and cost shrink by a quarter; a zero Total keeps a
                // ratio of 1.
                decimal refundRatio = o.Total > 0 ? Math.Max(0m, (o.Total - refunded) / o.Total) : 1m;
                foreach (var it in o.Items)
                {
                    string key = (it.Name ?? "").Trim();
                    if (key.Length == 0) continue;
                    DishSaleStat s;
                    if (!d2.TryGetValue(key, out s))
                    {
                        s = new DishSaleStat();
                        s.Name = key;
                        d2[key] = s;
                        Dish menuDish;
                        if (menuByName.TryGetValue(key, out menuDish))
                        {
                            s.Category = string.IsNullOrEmpty(menuDish.Category) ? "未分类" : menuDish.Category;
                            s.CostConfigured = menuDish.Cost > 0;
                        }
                        else s.Category = "未分类";
                    }
                    decimal amt = it.Price * it.Qty * refundRatio;
                    Dish live;
                    // Cost is taken from the menu price list for every line, so CostConfigured can
                    // turn true on a later line even if the first lookup left it false.
                    if (menuByName.TryGetValue(key, out live) && live.Cost > 0)
                    {
                        s.CostConfigured = true;
                        s.Cost += live.Cost * it.Qty * refundRatio;
                    }
                    // Quantity is not scaled by the refund ratio, so counts still include refunded
                    // units.
                    s.Qty += it.Qty;
                    s.Amount += amt;
                    totalAmount += amt;
                }
            }
            var list = new List<DishSaleStat>(d2.Values);
            // Share is computed only after every line is summed, as a percentage of the total net
            // amount across all dishes.
            foreach (var s in list) s.Share = totalAmount > 0 ? s.Amount * 100m / totalAmount : 0m;
            // Highest quantity first; equal quantities are ordered by higher amount.
            list.Sort((x, y) =>
            {
                int c = y.Qty.CompareTo(x.Qty);
                return c != 0 ? c : y.Amount.CompareTo(x.Amount);
            });
            return list;
        }

        // Orders the rows by profit, then by amount.
        public static List<DishSaleStat> SortByProfit(IEnumerable<DishSaleStat> stats)
        {
            var list = new List<DishSaleStat>(stats);
            list.Sort((x, y) =>
            {
                int c = y.Profit.CompareTo(x.Profit);
                return c != 0 ? c : y.Amount.CompareTo(x.Amount);
            });
            return list;
        }

        public sealed class HourStat { public int Hour; public int Orders; public decimal Amount; }

        // Revenue broken down by hour of day (0-23), fixed 24 slots.
        public static List<HourStat> ByHour(IEnumerable<OrderRec> orders)
        {
            var slots = new HourStat[24];
            // All 24 slots exist up front, so hours without orders come back as zero rows.
            for (int i = 0; i < 24; i++) slots[i] = new HourStat { Hour = i };
            foreach (var o in orders)
            {
                if (!IsCollected(o)) continue;
                decimal refunded = LocalDb.RefundedAmount(o.No);
                if (refunded > o.Total) refunded = o.Total;
                if (refunded < 0) refunded = 0;
                // Time.Hour is always 0..23, so the index stays inside the array.
                var s = slots[o.Time.Hour];
                s.Orders++;
                s.Amount += Math.Max(0m, o.Total - refunded);
            }
            return new List<HourStat>(slots);
        }

        // How many collected orders have any refund against them.
        public static int RefundOrderCount(IEnumerable<OrderRec> orders)
        {
            int n = 0;
            // Counts partially and fully refunded collected orders alike, with one RefundedAmount
            // lookup per order.
            foreach (var o in orders) if (IsCollected(o) && LocalDb.RefundedAmount(o.No) > 0) n++;
            return n;
        }

        /// <summary>
        /// Sums quantities by exact item name and keeps the first price seen per dish, so Amount is
        /// that price times the total quantity and serves only as the tie-breaker. At most n rows
        /// are returned.
        /// </summary>
        public static List<OrderItemRec> TopDishes(IEnumerable<OrderRec> orders, int n)
        {
            var agg = new Dictionary<string, OrderItemRec>();
            foreach (var o in orders)
            {
                if (!IsCollected(o) || o.PaymentStatus == "refunded") continue;
                foreach (var it in o.Items)
                {
                    OrderItemRec r;
                    if (!agg.TryGetValue(it.Name, out r))
                    {
                        r = new OrderItemRec { Name = it.Name, Price = it.Price };
                        agg[it.Name] = r;
                    }
                    r.Qty += it.Qty;
                }
            }
            var list = new List<OrderItemRec>(agg.Values);
            list.Sort((x, y) =>
            {
                int c = y.Qty.CompareTo(x.Qty);
                return c != 0 ? c : y.Amount.CompareTo(x.Amount);
            });
            if (list.Count > n) list.RemoveRange(n, list.Count - n);
            return list;
        }

        public sealed class PayStat { public int Orders; public decimal Amount; public string Name = string.Empty; }
        /// <summary>
        /// Groups by the raw payment text, with an empty one becoming 未指定; each order adds its
        /// total less refunds, never below zero, and the rows are sorted by amount, highest first.
        /// </summary>
        public static List<PayStat> ByPay(IEnumerable<OrderRec> orders)
        {
            var agg = new Dictionary<string, PayStat>();
            foreach (var o in orders)
            {
                if (!IsCollected(o) || string.Equals(o.PaymentStatus, "refunded", StringComparison.OrdinalIgnoreCase)) continue;
                string key = string.IsNullOrEmpty(o.Pay) ? "未指定" : o.Pay;
                PayStat s;
                if (!agg.TryGetValue(key, out s)) { s = new PayStat(); s.Name = key; agg[key] = s; }
                s.Orders++;
                s.Amount += Math.Max(0m, o.Total - LocalDb.RefundedAmount(o.No));
            }
            var list = new List<PayStat>(agg.Values);
            list.Sort((x, y) => y.Amount.CompareTo(x.Amount));
            return list;
        }

        public sealed class DayStat { public DateTime Day; public int Orders; public decimal Amount; }
        /// <summary>
        /// One row per day, oldest first, ending today and including days with no orders, e.g. days
        /// 7 covers today and the six days before; days 0 or less yields an empty list.
        /// </summary>
        public static List<DayStat> ByDay(IEnumerable<OrderRec> orders, int days)
        {
            DateTime end = DateTime.Today, start = end.AddDays(-(days - 1));
            var list = new List<DayStat>();
            var idx = new Dictionary<string, DayStat>();
            for (int i = 0; i < days; i++)
            {
                var s = new DayStat { Day = start.AddDays(i) };
                list.Add(s);
                // Keyed by the yyyy-MM-dd text, so an order matches its day whatever its time, and
                // orders outside the window find no key and are skipped.
                idx[s.Day.ToString("yyyy-MM-dd")] = s;
            }
            foreach (var o in orders)
            {
                if (!IsCollected(o)) continue;
                DayStat s;
                if (!idx.TryGetValue(o.Time.ToString("yyyy-MM-dd"), out s)) continue;
                s.Orders++;
                decimal refunded = LocalDb.RefundedAmount(o.No);
                if (refunded > o.Total) refunded = o.Total;
                if (refunded < 0) refunded = 0;
                s.Amount += Math.Max(0m, o.Total - refunded);
            }
            return list;
        }

        // Back-fill some days of plausible orders so the dashboards have something to show. Clearly
        // synthetic, so it's for the demo only.
        public static int SeedDemo(List<Dish> menu, int days, int perDay)
        {
            // Returns how many orders were generated, counted whether or not Record succeeds; an
            // empty or null menu writes nothing.
            if (menu == null || menu.Count == 0) return 0;
            int written = 0;
            // A fixed seed makes Random produce the same history on each run for the same menu,
            // days and perDay.
            var rnd = new Random(20261007);
            string[] pays = { "微信支付", "微信支付", "支付宝", "现金", "银联卡" };
            for (int d = days - 1; d >= 0; d--)
            {
                DateTime day = DateTime.Today.AddDays(-d);
                // Next(-2, 3) excludes its upper bound, so the daily count varies by -2..+2 around
                // perDay and is floored at 0.
                int n = perDay + rnd.Next(-2, 3);
                if (n < 0) n = 0;
                for (int i = 0; i < n; i++)
                {
                    // Half of the orders fall in hours 11 to 13 and half in 17 to 20, at a random
                    // minute 0..59.
                    int hour = rnd.Next(2) == 0 ? 11 + rnd.Next(3) : 17 + rnd.Next(4);
                    DateTime t = day.AddHours(hour).AddMinutes(rnd.Next(60));
                    // 2 to 5 picks per order; picking a dish already on the order adds 1 or 2 to
                    // its quantity instead of adding a new line.
                    int kinds = 2 + rnd.Next(4);
                    var items = new List<ReceiptItem>();
                    for (int k = 0; k < kinds; k++)
                    {
                        var m = menu[rnd.Next(menu.Count)];
                        ReceiptItem found = null;
                        foreach (var it in items) if (it.Name == m.Name) { found = it; break; }
                        if (found == null) { found = new ReceiptItem { Name = m.Name, Price = m.Price, Qty = 0 }; items.Add(found); }
                        found.Qty += 1 + rnd.Next(2);
                    }
                    // The number joins the timestamp, whose seconds are always 00, with the index
                    // within the day, so two orders in the same minute still differ.
                    string no = t.ToString("yyyyMMdd-HHmmss") + "-" + i;
                    // Tables run A01..A12; 微信支付 takes two of the five slots, so it is drawn about
                    // twice as often as each other method.
                    Record(no, t, "A" + (1 + rnd.Next(12)).ToString("00"), pays[rnd.Next(pays.Length)], items);
                    written++;
                }
            }
            return written;
        }

        public static bool ClearAll()
        {
            // True when LocalDb cleared the orders without throwing, false on any exception.
            try { LocalDb.ClearOrders(); return true; }
            catch { return false; }
        }

        private static string Clean(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // The field separator | becomes a full-width slash and line breaks become spaces, so a
            // value stays on one line within one field.
            return s.Replace("|", "／").Replace("\r", " ").Replace("\n", " ");
        }
    }
}
