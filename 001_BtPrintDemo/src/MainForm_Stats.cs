/*
 * Turns order statistics into two outputs: WinForms cards, an hourly revenue bar chart and a
 * revenue/cost/profit summary, and a JSON string for the web page. WebStats loads all orders once
 * and slices them through Stats into today, week, month and all-time sets. It loads the menu
 * through LocalDb and assembles nested dictionaries and lists that WebServer.Json serializes.
 * DetailedSumJson and DishStatsJson build the repeated parts of that JSON. Money is written as
 * "0.00" strings and percentages as "0.0" strings. Cost and profit count as complete only when at
 * least one dish was sold and every sold dish has a configured cost.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace BtPrintDemo
{
    public sealed partial class MainForm
    {
        // ==================== 经营统计 ====================
        private void AddHourChart(Panel card, IList<Stats.HourStat> hours)
        {
            // The largest hourly amount is the scale for every bar. If it is zero or less, no bars
            // are drawn and an empty-month message is shown instead.
            decimal max = 0;
            foreach (var h in hours) if (h.Amount > max) max = h.Amount;
            if (max <= 0)
            {
                card.Controls.Add(MkEmpty(Loc.Disp("本月还没有订单"), S(22), S(64)));
                return;
            }

            int baseY = S(350), chartH = S(230), barW = S(15), step = S(19);
            for (int i = 0; i < hours.Count; i++)
            {
                // Bar height is proportional to the amount, and the cast truncates. For example,
                // chartH 230, amount 250 and max 1000 give 57.5, drawn as 57.
                int h = (int)(chartH * hours[i].Amount / max);
                // Non-zero hours get at least S(8) so small sales stay visible; zero hours fall to
                // the S(4) minimum below and are drawn grey.
                if (hours[i].Amount > 0 && h < S(8)) h = S(8);
                var bar = new Panel();
                bar.BackColor = hours[i].Amount > 0 ? Palette.Red : Color.FromArgb(232, 235, 239);
                bar.Size = new Size(barW, Math.Max(S(4), h));
                // Bars are bottom-aligned on baseY, so the top is baseY minus the height; each
                // column is step wide, with barW filled.
                bar.Location = new Point(S(25) + i * step, baseY - bar.Size.Height);
                bar.Tag = hours[i];
                card.Controls.Add(bar);
                // Every third index gets a two-digit label under its bar (00, 03, 06 …), taken
                // from the loop index rather than from the stat's Hour.
                if (i % 3 == 0)
                {
                    var lb = new Label { Text = i.ToString("00"), Font = F(13f), ForeColor = Palette.TextSub, AutoSize = true };
                    lb.Location = new Point(S(22) + i * step, baseY + S(10));
                    card.Controls.Add(lb);
                }
            }
            var tip = new Label();
            tip.Text = Lang.Tr("柱高表示该时段营业额；下方为小时", "Bar height = hourly revenue");
            tip.Font = F(16f); tip.ForeColor = Palette.TextSub; tip.AutoSize = true;
            tip.Location = new Point(S(22), S(410));
            card.Controls.Add(tip);
        }
        private void AddSummaryCard(int x, int y, int w, string title, Summary s, IList<Stats.DishSaleStat> dishes)
        {
            var card = MkStatCard(x, y, w, S(370), title);
            // complete starts false for an empty dish list and turns false if any dish lacks a
            // configured cost; cost still sums every dish either way.
            decimal cost = 0; bool complete = dishes.Count > 0;
            foreach (var d in dishes) { cost += d.Cost; if (!d.CostConfigured) complete = false; }
            decimal profit = s.Revenue - cost;
            // Margin is a percentage of revenue and is 0 when revenue is 0, which avoids dividing
            // by zero. For example, revenue 200 and cost 150 give profit 50 and margin 25.0.
            decimal margin = s.Revenue > 0 ? profit * 100m / s.Revenue : 0;
            var lines = new[] {
                Lang.Tr("净营业额  ¥" + ReceiptBuilder.Money(s.Revenue), "Net revenue ¥" + ReceiptBuilder.Money(s.Revenue)),
                Lang.Tr("退款扣减 -¥" + ReceiptBuilder.Money(s.Refunded), "Refunds    -¥" + ReceiptBuilder.Money(s.Refunded)),
                Lang.Tr(complete ? "成本估算  ¥" + ReceiptBuilder.Money(cost) : "成本估算  待录入", complete ? "Est. cost   ¥" + ReceiptBuilder.Money(cost) : "Est. cost   not set"),
                Lang.Tr(complete ? "预估毛利  ¥" + ReceiptBuilder.Money(profit) + " · " + margin.ToString("0.0") + "%" : "毛利分析  请先录入成本", complete ? "Est. profit ¥" + ReceiptBuilder.Money(profit) + " · " + margin.ToString("0.0") + "%" : "Profit analysis: enter costs"),
                Lang.Tr("订单 " + s.Orders + " 单 · " + s.Qty + " 份", "Orders " + s.Orders + " · Items " + s.Qty),
                Lang.Tr("客单价 ¥" + ReceiptBuilder.Money(s.Avg) + " · 单均 " + s.ItemsPerOrder.ToString("0.0") + " 份", "Avg/order ¥" + ReceiptBuilder.Money(s.Avg) + " · " + s.ItemsPerOrder.ToString("0.0") + " pcs")
            };
            int yy = S(62);
            for (int i = 0; i < lines.Length; i++)
            {
                var lb = new Label {
                    Text = lines[i],
                    Font = i == 0 ? F(27f, FontStyle.Bold) : i == 3 ? F(20f, FontStyle.Bold) : F(20f),
                    ForeColor = i == 0 ? Palette.Red : i == 3 ? Color.FromArgb(20,140,80) : Palette.Text,
                    AutoEllipsis = true,
                    AutoSize = false,
                    Size = new Size(S(w - 40), S(34)),
                    Location = new Point(S(20), yy)
                };
                card.Controls.Add(lb);
                // The first row is taller, so the cursor moves S(47) after it and S(38) after each
                // later row.
                yy += i == 0 ? S(47) : S(38);
            }
            _statsHost.Controls.Add(card);
        }

        private Panel MkStatCard(int x, int y, int w, int h, string title)
        {
            var c = new Panel { BackColor = Color.White, Size = new Size(w, h), Location = new Point(x, y) };
            var lb = new Label { Text = title, Font = F(24f, FontStyle.Bold), ForeColor = Palette.Text, AutoSize = true };
            lb.Location = new Point(S(22), S(20));
            c.Controls.Add(lb);
            return c;
        }
        private Label MkEmpty(string text, int x, int y)
        {
            return new Label { Text = text, Font = F(22f), ForeColor = Palette.TextSub, AutoSize = true, Location = new Point(x, y) };
        }
        // ==================== 网页端数据采集 ====================
        internal string WebStats()
        {
            // All-time orders are loaded once, and today, week and month are subsets of that one
            // list.
            var all = Stats.Load();
            var today = Stats.Today(all);
            var week = Stats.ThisWeek(all);
            var month = Stats.ThisMonth(all);
            var menu = new List<Dish>();
            var cats = new List<string>();
            LocalDb.LoadMenu(menu, cats);

            var root = new Dictionary<string, object>();
            root["ok"] = true;
            root["generatedAt"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            root["today"] = DetailedSumJson(Stats.Sum(today), today, menu);
            root["week"] = DetailedSumJson(Stats.Sum(week), week, menu);
            root["month"] = DetailedSumJson(Stats.Sum(month), month, menu);
            root["all"] = DetailedSumJson(Stats.Sum(all), all, menu);
            // The refund count and the dish, category, hour, payment and slow-seller sections all
            // use the month slice; the trend and recent lists use all orders.
            root["refundOrders"] = Stats.RefundOrderCount(month);
            int missingCost = 0;
            // A menu dish counts as missing cost when Cost is zero or negative.
            foreach (var dish in menu) if (dish.Cost <= 0) missingCost++;
            root["menuDishCount"] = menu.Count;
            root["menuCostMissing"] = missingCost;
            var dishes = Stats.ByDish(month, menu);
            root["top"] = DishStatsJson(dishes, 10);
            // Both top lists take the first 10 in the order given: as returned by ByDish, and
            // after SortByProfit.
            root["topProfit"] = DishStatsJson(Stats.SortByProfit(dishes), 10);

            var curJ = new List<object>();
            var catGroups = new Dictionary<string, Stats.DishSaleStat>(StringComparer.OrdinalIgnoreCase);
            foreach (var d in dishes)
            {
                Stats.DishSaleStat stat;
                // Categories are grouped case-insensitively, with null categories under "未分类". The
                // first spelling seen becomes the group name.
                if (!catGroups.TryGetValue(d.Category ?? "未分类", out stat))
                {
                    stat = new Stats.DishSaleStat { Name = d.Category ?? "未分类" };
                    catGroups[stat.Name] = stat;
                }
                // Quantities, amounts and costs add up. CostConfigured is ORed, so a category
                // counts as configured if any one of its dishes is.
                stat.Qty += d.Qty; stat.Amount += d.Amount; stat.Cost += d.Cost; stat.CostConfigured |= d.CostConfigured;
            }
            var catList = new List<Stats.DishSaleStat>(catGroups.Values);
            // Sorts categories by amount, largest first.
            catList.Sort(delegate(Stats.DishSaleStat x, Stats.DishSaleStat y) { return y.Amount.CompareTo(x.Amount); });
            foreach (var c in catList)
            {
                var o = new Dictionary<string, object>();
                o["name"] = c.Name; o["qty"] = c.Qty; o["amount"] = c.Amount.ToString("0.00");
                o["cost"] = c.Cost.ToString("0.00"); o["profit"] = c.Profit.ToString("0.00");
                o["margin"] = c.Margin.ToString("0.0"); o["costConfigured"] = c.CostConfigured;
                curJ.Add(o);
            }
            root["categories"] = curJ;

            var hourJ = new List<object>();
            foreach (var h in Stats.ByHour(month))
            {
                var o = new Dictionary<string, object>();
                o["hour"] = h.Hour; o["orders"] = h.Orders; o["amount"] = h.Amount.ToString("0.00");
                hourJ.Add(o);
            }
            root["hours"] = hourJ;

            var payJ = new List<object>();
            foreach (var p in Stats.ByPay(month))
            {
                var o = new Dictionary<string, object>();
                o["name"] = p.Name; o["orders"] = p.Orders; o["amount"] = p.Amount.ToString("0.00");
                payJ.Add(o);
            }
            root["pay"] = payJ;

            var dayJ = new List<object>();
            // The trend lists up to 14 days from the full history, with each date written as
            // MM-dd.
            foreach (var d in Stats.ByDay(all, 14))
            {
                var o = new Dictionary<string, object>();
                o["date"] = d.Day.ToString("MM-dd"); o["orders"] = d.Orders; o["amount"] = d.Amount.ToString("0.00");
                dayJ.Add(o);
            }
            root["trend"] = dayJ;

            // Names sold this month, compared case-insensitively, so that menu dishes missing from
            // this set can be listed as slow sellers.
            var soldNames = new HashSet<string>(Enumerable.Select<Stats.DishSaleStat, string>(dishes, delegate(Stats.DishSaleStat x) { return x.Name; }), StringComparer.OrdinalIgnoreCase);
            var slowJ = new List<object>();
            foreach (var d in menu)
            {
                // Menu entries with an empty or null name are skipped, not reported as slow
                // sellers.
                if (string.IsNullOrEmpty(d.Name) || soldNames.Contains(d.Name)) continue;
                var o = new Dictionary<string, object>();
                o["name"] = d.Name; o["category"] = d.Category;
                o["price"] = d.Price.ToString("0.00"); o["cost"] = d.Cost.ToString("0.00");
                slowJ.Add(o);
            }
            root["slow"] = slowJ;

            // 最近订单
            var recentJ = new List<object>();
            // Walks the list backwards from its last element and stops after 20 entries or at the
            // start, so fewer than 20 orders yields them all.
            for (int i = all.Count - 1, n = 0; i >= 0 && n < 20; i--, n++)
            {
                var r = all[i];
                // The refunded amount is looked up per order number through LocalDb, once for each
                // of these entries.
                decimal refunded = LocalDb.RefundedAmount(r.No);
                var o = new Dictionary<string, object>();
                o["no"] = r.No; o["time"] = r.Time.ToString("MM-dd HH:mm");
                o["table"] = r.Table; o["pay"] = r.Pay;
                o["total"] = r.Total.ToString("0.00");
                o["refunded"] = refunded.ToString("0.00");
                // Net is clamped at zero. For example, total 30 and refunded 35 give "0.00", not a
                // negative value.
                o["net"] = Math.Max(0, r.Total - refunded).ToString("0.00");
                o["qty"] = r.Qty; o["status"] = r.Status;
                o["paymentStatus"] = r.PaymentStatus; o["source"] = r.Source;
                o["orderType"] = r.OrderType;
                recentJ.Add(o);
            }
            root["recent"] = recentJ;

            // WebServer.Json returns bytes, which are decoded as UTF-8 to give the string result.
            return System.Text.Encoding.UTF8.GetString(WebServer.Json(root));
        }
        private static Dictionary<string, object> DetailedSumJson(Summary s, IEnumerable<OrderRec> orders, IList<Dish> menu)
        {
            var dishes = Stats.ByDish(orders, menu);
            decimal cost = 0; bool complete = true;
            // Unlike the summary card, complete starts true here; the Count > 0 check at
            // costComplete brings the same rule back, so an empty period reports false.
            foreach (var d in dishes) { cost += d.Cost; if (!d.CostConfigured) complete = false; }
            decimal profit = s.Revenue - cost;
            var o = new Dictionary<string, object>();
            o["orders"] = s.Orders; o["revenue"] = s.Revenue.ToString("0.00"); o["refunded"] = s.Refunded.ToString("0.00");
            o["qty"] = s.Qty; o["avg"] = s.Avg.ToString("0.00"); o["itemsPerOrder"] = s.ItemsPerOrder.ToString("0.0");
            o["cost"] = cost.ToString("0.00"); o["profit"] = profit.ToString("0.00");
            // "0.0" is written directly when revenue is zero, which avoids dividing by zero.
            o["margin"] = s.Revenue > 0 ? (profit * 100m / s.Revenue).ToString("0.0") : "0.0";
            o["costComplete"] = complete && dishes.Count > 0;
            return o;
        }
        private static List<object> DishStatsJson(IEnumerable<Stats.DishSaleStat> stats, int limit)
        {
            var arr = new List<object>(); int n = 0;
            foreach (var d in stats)
            {
                // The post-increment breaks on the (limit+1)-th item, so at most limit entries are
                // written; a limit of 0 gives an empty list.
                if (n++ >= limit) break;
                var o = new Dictionary<string, object>();
                o["name"] = d.Name; o["category"] = d.Category; o["qty"] = d.Qty;
                o["amount"] = d.Amount.ToString("0.00"); o["cost"] = d.Cost.ToString("0.00");
                o["profit"] = d.Profit.ToString("0.00"); o["margin"] = d.Margin.ToString("0.0");
                o["share"] = d.Share.ToString("0.0"); o["costConfigured"] = d.CostConfigured;
                arr.Add(o);
            }
            return arr;
        }
    }
}
