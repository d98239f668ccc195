using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace BtPrintDemo
{
    /// <summary>
    /// 局域网网口打印机：并行探测本机各网段（按 /24）的 TCP 9100 端口，结果缓存为 "ip:9100" 列表。
    /// 跳过回环网卡。
    /// </summary>
    public static class NetPrinters
    {
        static readonly object _lock = new object();
        static List<string> _cache;

        /// <summary>已扫到打印机时沿用缓存，否则（首次或上次没扫到）重新扫描。</summary>
        public static void CachedOrScan()
        {
            lock (_lock) { if (_cache != null && _cache.Count > 0) return; }
            List<string> found = Scan();
            lock (_lock) _cache = found;
        }

        /// <summary>上次扫描结果的副本；还没扫描过时为空。</summary>
        public static List<string> Cached()
        {
            lock (_lock) return _cache == null ? new List<string>() : new List<string>(_cache);
        }

        static List<string> Scan()
        {
            HashSet<string> hosts = new HashSet<string>();
            try
            {
                foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    foreach (UnicastIPAddressInformation ip in nic.GetIPProperties().UnicastAddresses)
                    {
                        if (ip.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                        string[] parts = ip.Address.ToString().Split('.');
                        if (parts.Length != 4) continue;
                        for (int i = 1; i < 255; i++) hosts.Add(parts[0] + "." + parts[1] + "." + parts[2] + "." + i);
                    }
                }
            }
            catch { }
            ConcurrentBag<string> found = new ConcurrentBag<string>();
            // 最多 24 个并发，每个等 160 ms：一个 /24 无应答时约 1.7 秒
            ParallelOptions options = new ParallelOptions(); options.MaxDegreeOfParallelism = 24;
            Parallel.ForEach(hosts, options, delegate(string host) { if (CanConnect9100(host)) found.Add(host + ":9100"); });
            List<string> list = new List<string>(found); list.Sort(); return list;
        }

        static bool CanConnect9100(string host)
        {
            try
            {
                using (TcpClient c = new TcpClient())
                {
                    IAsyncResult async = c.BeginConnect(host, 9100, null, null);
                    if (!async.AsyncWaitHandle.WaitOne(160)) return false;
                    c.EndConnect(async);
                    return true;
                }
            }
            catch { return false; }
        }
    }
}
