/*
 * Manages the pickup queue over order records from Stats.Load and LocalDb: it derives pickup
 * numbers, lists today's active orders and updates order status. Setting an order to Ready also
 * schedules delayed call-time touches on a background task. Each task is tracked per order number
 * in a lock-guarded dictionary of cancellation sources. Any other status change cancels that
 * schedule first, so pending calls stop once the order moves on.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Threading.Tasks;

namespace BtPrintDemo
{
    /// <summary>
    /// Queue data = orders filtered to today and non-terminal statuses.
    /// </summary>
    public static class QueueService
    {
        public const string Waiting = "等候中";
        public const string Making = "制作中";
        public const string Ready = "请取餐";
        public const string Picked = "已取餐";
        public const string Cancelled = "已取消";

        /// <summary>
        /// 生成下一个取餐号 A00N。取今日订单里最大的序号 +1（极简：
        /// 不另建计数器表，创建单时现算）。
        /// </summary>
        public static string NextPickupNo()
        {
            // Only the digits after the first character count: today's A007 and A012 give max 12
            // and the result A013. Unparseable suffixes are skipped, and with no orders today the
            // result is A001.
            int max = 0;
            try
            {
                foreach (var o in Stats.Load())
                {
                    if (o.Time.Date != DateTime.Today) continue;
                    string pn = o.PickupNo ?? "";
                    if (pn.Length < 2) continue;
                    int n;
                    if (int.TryParse(pn.Substring(1), out n) && n > max) max = n;
                }
            }
            catch { }
            // A load failure is swallowed and the highest number seen so far is used. The 000
            // format is only a minimum width, so 1000 and above print in full, e.g. A1000.
            return "A" + (max + 1).ToString("000", System.Globalization.CultureInfo.InvariantCulture);
        }

        public static bool UpdateStatus(string orderNo, string status)
        {
            // Cancel before writing so a pending call for this order stops before the status
            // changes; only a successful write to Ready starts a new schedule.
            if (status != QueueService.Ready) CancelScheduledCalls(orderNo);
            bool ok = LocalDb.UpdateOrderStatus(orderNo, status);
            if (ok && status == QueueService.Ready) ScheduleThreeCalls(orderNo);
            return ok;
        }

        public static bool TouchCalledAt(string orderNo)
        {
            return LocalDb.TouchCalledAt(orderNo);
        }

        private static readonly object CallsGate = new object();
        private static readonly Dictionary<string, CancellationTokenSource> ScheduledCalls =
            new Dictionary<string, CancellationTokenSource>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Schedules are keyed case-insensitively, and a repeat Ready for the same order cancels
        /// and replaces the earlier schedule.
        /// </summary>
        private static void ScheduleThreeCalls(string orderNo)
        {
            if (string.IsNullOrEmpty(orderNo)) return;
            var cts = new CancellationTokenSource();
            CancellationTokenSource old = null;
            lock (CallsGate)
            {
                if (ScheduledCalls.TryGetValue(orderNo, out old))
                {
                    try { old.Cancel(); old.Dispose(); } catch { }
                }
                ScheduledCalls[orderNo] = cts;
            }
            _ = Task.Run(async () =>
            {
                try
                {
                    // Touches the call time 15 seconds after Ready and, if that update succeeds,
                    // again 30 seconds later (45 s in total). Cancellation during either delay
                    // ends the task quietly.
                    await Task.Delay(TimeSpan.FromSeconds(15), cts.Token);
                    if (TouchCalledAt(orderNo))
                    {
                        await Task.Delay(TimeSpan.FromSeconds(30), cts.Token);
                        TouchCalledAt(orderNo);
                    }
                }
                catch (OperationCanceledException) { }
                catch { }
                finally
                {
                    lock (CallsGate)
                    {
                        // Remove the entry only if it still holds this task's source, so a newer
                        // schedule that replaced it stays registered.
                        if (ScheduledCalls.TryGetValue(orderNo, out var cur) && object.ReferenceEquals(cur, cts))
                            ScheduledCalls.Remove(orderNo);
                    }
                    try { cts.Dispose(); } catch { }
                }
            });
        }

        private static void CancelScheduledCalls(string orderNo)
        {
            CancellationTokenSource cts = null;
            lock (CallsGate)
            {
                // A null order number is looked up as an empty key.
                if (ScheduledCalls.TryGetValue(orderNo ?? "", out cts)) ScheduledCalls.Remove(orderNo ?? "");
            }
            if (cts != null)
            {
                try { cts.Cancel(); cts.Dispose(); } catch { }
            }
        }

        public static List<OrderRec> TodayQueue()
        {
            var outList = new List<OrderRec>();
            try
            {
                DateTime today = DateTime.Today;
                var all = Stats.Load();
                foreach (var o in all)
                {
                    if (o.Time.Date != today) continue;
                    if (o.Status == Picked || o.Status == Cancelled) continue;
                    outList.Add(o);
                }
                // Newest first. Any failure returns whatever was collected before it, possibly an
                // empty list.
                outList.Sort((a, b) => b.Time.CompareTo(a.Time));
            }
            catch { }
            return outList;
        }

        public static string StatusText(OrderRec o)
        {
            // A null order or an order with no status yet shows as Waiting.
            if (o == null) return Waiting;
            if (string.IsNullOrEmpty(o.Status)) return Waiting;
            return o.Status;
        }
    }
}
