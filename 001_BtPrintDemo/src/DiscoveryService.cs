/*
 * Answers LAN discovery broadcasts. A background thread listens on UDP port 19091, and for any
 * datagram containing the discovery marker text it replies to the sender with a JSON description
 * of this server: shop name and subtitle, best local IP, web port and version. Start launches the
 * thread once. Stop clears the run flag and closes the socket so the blocking Receive fails and
 * the loop exits.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace BtPrintDemo
{
    internal static class DiscoveryService
    {
        public const int Port = 19091;
        private static readonly System.Web.Script.Serialization.JavaScriptSerializer Js =
            new System.Web.Script.Serialization.JavaScriptSerializer();
        private static UdpClient _udp;
        private static Thread _thread;
        private static volatile bool _run;

        public static void Start()
        {
            // _run doubles as the started flag; Loop's finally clears it, so a failed bind lets
            // Start try again.
            if (_run) return;
            _run = true;
            _thread = new Thread(Loop);
            _thread.IsBackground = true;
            _thread.Start();
        }

        public static void Stop()
        {
            _run = false;
            try { if (_udp != null) _udp.Close(); } catch { }
            _udp = null;
        }

        private static void Loop()
        {
            try
            {
                _udp = new UdpClient(Port);
                _udp.EnableBroadcast = true;
                IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                while (_run)
                {
                    try
                    {
                        // Receive blocks and overwrites remote with the sender's endpoint, which
                        // is where the reply is sent.
                        byte[] data = _udp.Receive(ref remote);
                        string req = Encoding.UTF8.GetString(data);
                        if (req.IndexOf("ORDER_KIOSK_DISCOVER", StringComparison.OrdinalIgnoreCase) < 0) continue;

                        ShopInfo shop = ShopInfo.Load();
                        int port;
                        // A missing or non-numeric WEB_PORT setting falls back to 8080.
                        if (!int.TryParse(Store.Get("WEB_PORT", "8080"), out port)) port = 8080;
                        var payload = new Dictionary<string, object>();
                        payload["ok"] = true;
                        payload["type"] = "order-kiosk-server";
                        payload["name"] = shop.Name;
                        payload["sub"] = shop.Sub;
                        payload["ip"] = WebServer.BestIP();
                        payload["port"] = port;
                        payload["version"] = "1.0";
                        byte[] resp = Encoding.UTF8.GetBytes(Js.Serialize(payload));
                        try { _udp.Send(resp, resp.Length, remote); } catch { }
                    }
                    catch
                    {
                        // Closing the socket in Stop lands here and ends the loop; other receive
                        // errors are ignored and listening continues.
                        if (!_run) break;
                    }
                }
            }
            catch { }
            finally { _run = false; }
        }
    }
}
