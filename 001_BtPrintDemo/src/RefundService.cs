/*
 * Serves three JSON refund requests: listing recent orders with how much of each can still be
 * refunded, listing refund records, and running a refund. Each method parses the request with
 * WebServer.Parse and returns a UTF-8 JSON string from WebServer.Json; failures return {ok:false,
 * msg}. Process writes a PROCESSING refund record before calling the payment channel, then updates
 * that record to FAILED or the final status, updates the order's payment status, and marks the
 * order cancelled after a full successful refund. DetectProvider chooses the channel per order,
 * asking PaymentCenter first and then matching keywords in the payment-method text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace BtPrintDemo
{
    internal static class RefundService
    {
        /// <summary>
        /// The default window runs from midnight 30 days ago up to, but not including, midnight
        /// tomorrow.
        /// </summary>
        public static string Orders(string json)
        {
            Dictionary<string, object> b = WebServer.Parse(json);
            DateTime from = DateTime.Today.AddDays(-30), to = DateTime.Today.AddDays(1);
            DateTime parsed;
            // A missing or unparseable value keeps its default; parsing follows the current
            // culture.
            if (DateTime.TryParse(WebServer.Str(b, "from"), out parsed)) from = parsed;
            if (DateTime.TryParse(WebServer.Str(b, "to"), out parsed)) to = parsed;
            // When the window is empty or inverted, only to is reset to midnight tomorrow and from
            // is kept.
            if (to <= from) to = DateTime.Today.AddDays(1);
            List<OrderRec> all = Stats.Load();
            List<object> list = new List<object>();
            // Walks from the last loaded record backwards and stops after 300 matching rows.
            for (int i = all.Count - 1; i >= 0 && list.Count < 300; i--)
            {
                OrderRec rec = all[i];
                // from is inclusive and to is exclusive.
                if (rec.Time < from || rec.Time >= to) continue;
                bool collected = Stats.IsCollected(rec);
                // Orders not yet collected report 0 refunded and 0 refundable without querying
                // refund records.
                decimal refunded = collected ? LocalDb.RefundedAmount(rec.No) : 0;
                decimal refundable = collected ? Math.Max(0, rec.Total - refunded) : 0;
                string provider = DetectProvider(rec);
                Dictionary<string, object> row = new Dictionary<string, object>();
                row["orderNo"] = rec.No;
                row["pickupNo"] = rec.PickupNo;
                row["time"] = rec.Time.ToString("yyyy-MM-dd HH:mm:ss");
                row["table"] = rec.Table;
                row["source"] = rec.Source;
                row["pay"] = rec.Pay;
                row["total"] = rec.Total.ToString("0.00", CultureInfo.InvariantCulture);
                row["paymentStatus"] = rec.PaymentStatus;
                row["refundedAmount"] = refunded.ToString("0.00", CultureInfo.InvariantCulture);
                row["refundableAmount"] = refundable.ToString("0.00", CultureInfo.InvariantCulture);
                // Under 0.01 left counts as nothing to refund; an order already marked "refunded"
                // is blocked whatever the arithmetic says.
                row["canRefund"] = collected && refundable > 0.009m && rec.PaymentStatus != "refunded";
                row["collectStatus"] = collected ? "已收款" : "未收款";
                row["provider"] = provider;
                row["providerName"] = ProviderName(provider);
                row["onlineRefund"] = IsOnlineProvider(provider);
                row["items"] = OrderItems(rec);
                list.Add(row);
            }
            Dictionary<string, object> result = new Dictionary<string, object>();
            result["ok"] = true;
            result["orders"] = list;
            result["from"] = from.ToString("yyyy-MM-dd HH:mm:ss");
            result["to"] = to.ToString("yyyy-MM-dd HH:mm:ss");
            // WebServer.Json produces bytes, which are decoded back into a string for the caller.
            return Encoding.UTF8.GetString(WebServer.Json(result));
        }

        /// <summary>
        /// Applies the same date-window rules as Orders, then returns the stored refund records in
        /// that window.
        /// </summary>
        public static string Records(string json)
        {
            Dictionary<string, object> b = WebServer.Parse(json);
            DateTime from = DateTime.Today.AddDays(-30), to = DateTime.Today.AddDays(1);
            DateTime parsed;
            if (DateTime.TryParse(WebServer.Str(b, "from"), out parsed)) from = parsed;
            if (DateTime.TryParse(WebServer.Str(b, "to"), out parsed)) to = parsed;
            if (to <= from) to = DateTime.Today.AddDays(1);
            Dictionary<string, object> result = new Dictionary<string, object>();
            result["ok"] = true;
            result["records"] = LocalDb.LoadRefundRecords(from, to);
            return Encoding.UTF8.GetString(WebServer.Json(result));
        }

        /// <summary>
        /// Checks happen in order: order number present, order found, payment collected, something
        /// left to refund; each check can return an error before any record is written.
        /// </summary>
        public static string Process(string json)
        {
            Dictionary<string, object> b = WebServer.Parse(json);
            string orderNo = WebServer.Str(b, "orderNo").Trim();
            string reason = WebServer.Str(b, "reason").Trim();
            decimal requestedAmount;
            // A missing or unparseable amount leaves 0, which later means a full refund.
            decimal.TryParse(WebServer.Str(b, "amount"), NumberStyles.Float, CultureInfo.InvariantCulture, out requestedAmount);
            if (orderNo.Length == 0) return Error("缺少订单号");
            OrderRec order = null;
            // Linear search over all loaded orders; the first record with a matching number is
            // used.
            foreach (OrderRec rec in Stats.Load())
                if (rec.No == orderNo) { order = rec; break; }
            if (order == null) return Error("订单不存在");
            if (!Stats.IsCollected(order)) return Error("该订单尚未结账，不能退款；请直接取消订单");
            // 未填写或超过收款金额时按订单全额处理。
            if (requestedAmount <= 0 || requestedAmount > order.Total) requestedAmount = order.Total;
            decimal refunded = LocalDb.RefundedAmount(orderNo);
            decimal refundable = Math.Max(0, order.Total - refunded);
            if (refundable <= 0.009m) return Error("该订单已无可退金额");
            if (requestedAmount > refundable) requestedAmount = refundable;
            if (reason.Length == 0) reason = "网页后台退款";
            string provider = DetectProvider(order);
            // Inserting the record before the channel call leaves a trace even if the call throws;
            // refundId identifies it for the updates that follow.
            long refundId = LocalDb.InsertRefundRecord(orderNo, provider, requestedAmount, reason, "PROCESSING", "正在提交渠道退款", "网页后台管理员");
            Dictionary<string, object> r = null; string payError = null;
            try
            {
                // "wx" and "up" take amounts in fen via ToFen, "ali" takes a two-decimal yuan
                // string, and PaymentCenter takes the decimal amount; any other provider is just
                // logged as a manual refund.
                if (provider == "wx")
                    r = PayApi.WxRefund(PayConfig.Load(), orderNo, NewRefundNo(), ToFen(requestedAmount), ToFen(order.Total), reason, out payError);
                else if (provider == "ali")
                    r = PayApi.AliRefund(PayConfig.Load(), orderNo, NewRefundNo(), requestedAmount.ToString("0.00", CultureInfo.InvariantCulture), reason, out payError);
                else if (provider == "up")
                    r = PayApi.UpRefund(PayConfig.Load(), orderNo, ToFen(requestedAmount), reason, out payError);
                else if (provider == "stripe" || provider == "paddle" || provider == "aggregate" || provider == "tongshang")
                {
                    // 新增支付渠道统一走 PaymentCenter；渠道未返回成功时记录其失败原因。
                    r = PaymentCenter.RefundPayment(orderNo, requestedAmount, reason);
                    // When PaymentCenter returns ok = false, its msg becomes the error text.
                    if (r != null && !WebServer.Bool(r, "ok")) payError = WebServer.Str(r, "msg");
                }
                else
                    r = ManualResult(provider); // 现金/银行卡/线下：登记退款即可
            }
            catch (Exception ex) { payError = ex.Message; }
            // An exception, a null result or ok = false marks the record FAILED with the channel's
            // message or a generic one, and leaves the order's payment status unchanged.
            if (r == null || !WebServer.Bool(r, "ok"))
            {
                string message = string.IsNullOrEmpty(payError) ? "渠道退款失败" : payError;
                LocalDb.UpdateRefundRecord(refundId, "FAILED", "", message);
                return Error(message);
            }
            string status = WebServer.Str(r, "status").ToUpperInvariant();
            // A channel that returns no status is treated as SUCCESS.
            if (status.Length == 0) status = "SUCCESS";
            if (status == "FAILED" || status == "ERROR")
            {
                string message = WebServer.Str(r, "msg");
                if (message.Length == 0) message = "渠道退款失败";
                LocalDb.UpdateRefundRecord(refundId, "FAILED", WebServer.Str(r, "refundId"), message);
                return Error(message);
            }
            string providerRefundId = WebServer.Str(r, "refundId");
            string providerName = ProviderName(provider);
            // Providers without an online route, including "demo", come back from ManualResult
            // with status MANUAL, so all of them are recorded as MANUAL.
            string recordStatus = provider == "manual" ? "MANUAL" : status;
            decimal newRefunded = refunded + requestedAmount;
            // Counts as full within 0.009: total 50.00 with 20.00 refunded before plus 30.00 now
            // gives 50.00 ≥ 49.991.
            bool fully = newRefunded >= order.Total - 0.009m;
            // Any status other than SUCCESS or MANUAL (a pending one, for example) sets
            // refund_processing and doesn't cancel the order.
            string paymentStatus = (status == "SUCCESS" || status == "MANUAL") ? (fully ? "refunded" : "partial_refunded") : "refund_processing";
            LocalDb.UpdatePaymentStatus(orderNo, paymentStatus);
            LocalDb.UpdateRefundRecord(refundId, recordStatus, providerRefundId, WebServer.Str(r, "msg"));
            // 全额退款成功后，同时把订单标为已取消。
            if (fully && (status == "SUCCESS" || status == "MANUAL")) QueueService.UpdateStatus(orderNo, "已取消");
            Dictionary<string, object> result = new Dictionary<string, object>();
            result["ok"] = true;
            result["orderNo"] = orderNo;
            result["provider"] = provider;
            result["providerName"] = providerName;
            result["amount"] = requestedAmount.ToString("0.00", CultureInfo.InvariantCulture);
            result["status"] = recordStatus;
            result["providerRefundId"] = providerRefundId;
            result["paymentStatus"] = paymentStatus;
            // The message depends on the status: manual instructions, immediate success, or
            // accepted and still processing.
            result["msg"] = status == "MANUAL" ? ("已登记人工退款，请按" + providerName + "原收款方式退回顾客") : (status == "SUCCESS" ? "退款成功，款项将原路退回" : "渠道已受理退款，当前处理中");
            return Encoding.UTF8.GetString(WebServer.Json(result));
        }

        private static Dictionary<string, object> ManualResult(string provider)
        {
            Dictionary<string, object> m = new Dictionary<string, object>();
            m["ok"] = true; m["provider"] = provider; m["status"] = "MANUAL"; m["refundId"] = ""; m["msg"] = "人工退款已登记";
            return m;
        }

        /// <summary>
        /// A non-empty answer from PaymentCenter wins; otherwise keywords are checked in this order
        /// on the lower-cased pay text, so "Stripe" also matches, and anything unmatched is
        /// "manual".
        /// </summary>
        private static string DetectProvider(OrderRec order)
        {
            string automatic = PaymentCenter.PaymentProvider(order.No);
            if (automatic.Length > 0) return automatic;
            string t = (order.Pay ?? "").ToLowerInvariant();
            if (t.Contains("微信")) return "wx";
            if (t.Contains("支付宝")) return "ali";
            if (t.Contains("云闪付") || t.Contains("银联")) return "up";
            if (t.Contains("stripe")) return "stripe"; if (t.Contains("paddle")) return "paddle"; if (t.Contains("聚合")) return "aggregate";
            if (t.Contains("演示") || t.Contains("模拟")) return "demo";
            return "manual";
        }

        /// <summary>
        /// Used only for the list's onlineRefund flag; "demo" and "manual" are not online.
        /// </summary>
        private static bool IsOnlineProvider(string provider)
        {
            return provider == "wx" || provider == "ali" || provider == "up" || provider == "stripe" || provider == "paddle" || provider == "aggregate";
        }

        /// <summary>
        /// Codes not listed here are returned unchanged as their own display name.
        /// </summary>
        private static string ProviderName(string provider)
        {
            if (provider == "wx") return "微信支付";
            if (provider == "ali") return "支付宝";
            if (provider == "up") return "云闪付";
            if (provider == "stripe") return "Stripe";
            if (provider == "paddle") return "Paddle";
            if (provider == "aggregate") return "聚合支付";
            if (provider == "demo") return "演示/模拟支付";
            if (provider == "manual") return "现金/银行卡/线下";
            return provider;
        }

        /// <summary>
        /// Turns each stored item into a row with name, two-decimal price, quantity and note for
        /// the order list.
        /// </summary>
        private static List<object> OrderItems(OrderRec order)
        {
            List<object> list = new List<object>();
            foreach (OrderItemRec it in order.Items)
            {
                Dictionary<string, object> row = new Dictionary<string, object>();
                row["name"] = it.Name; row["price"] = it.Price.ToString("0.00"); row["qty"] = it.Qty; row["taste"] = it.Taste;
                list.Add(row);
            }
            return list;
        }

        private static int ToFen(decimal yuan)
        {
            // Yuan to fen with halves rounded away from zero, e.g. 12.345 → 1234.5 → 1235.
            return (int)Math.Round(yuan * 100m, MidpointRounding.AwayFromZero);
        }

        private static string NewRefundNo()
        {
            // "RF" + a 17-digit local timestamp to milliseconds + 4 hex characters from a new
            // GUID, 23 characters in all.
            return "RF" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + Guid.NewGuid().ToString("N").Substring(0, 4);
        }

        /// <summary>
        /// Builds the {ok:false, msg} reply that every error path in this class returns.
        /// </summary>
        private static string Error(string msg)
        {
            Dictionary<string, object> r = new Dictionary<string, object>();
            r["ok"] = false; r["msg"] = msg;
            return Encoding.UTF8.GetString(WebServer.Json(r));
        }
    }
}
