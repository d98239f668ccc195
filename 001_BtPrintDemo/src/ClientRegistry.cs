/*
 * Keeps an in-memory, lock-guarded table of client devices, keyed by the id each one reports in
 * its JSON heartbeat, or by its IP when it has no id. Heartbeat creates or refreshes an entry and
 * clears any forced-offline flag. MarkAllOffline sets that flag on every entry without removing
 * it. IsKitchenDevice and State read the table to decide whether a device is accepted and to
 * report liveness. Entries are never removed, so the table grows with each distinct id.
 */
using System;
using System.Collections.Generic;

namespace BtPrintDemo
{
    internal static class ClientRegistry
    {
        private static readonly object Lock = new object();
        private static readonly Dictionary<string, Dictionary<string, object>> Clients = new Dictionary<string, Dictionary<string, object>>();

        public static void Heartbeat(string json, string remoteIp)
        {
            Dictionary<string, object> payload = WebServer.Parse(json);
            string id = WebServer.Str(payload, "id").Trim();
            // An empty id falls back to the reported ip; with neither, the heartbeat is dropped
            // without creating an entry.
            if (id.Length == 0) id = WebServer.Str(payload, "ip").Trim();
            if (id.Length == 0) return;

            lock (Lock)
            {
                Dictionary<string, object> info;
                if (!Clients.TryGetValue(id, out info))
                {
                    info = new Dictionary<string, object>();
                    Clients[id] = info;
                }
                info["id"] = id;
                info["type"] = WebServer.Str(payload, "type").Trim();
                info["name"] = WebServer.Str(payload, "name").Trim();
                // The socket's remote address takes precedence over the self-reported ip whenever
                // the caller supplies one.
                info["ip"] = string.IsNullOrEmpty(remoteIp) ? WebServer.Str(payload, "ip").Trim() : remoteIp;
                info["version"] = WebServer.Str(payload, "version").Trim();
                info["lastSeen"] = DateTime.Now;
                // A fresh heartbeat undoes an earlier MarkAllOffline for this device.
                info["offlineForced"] = false;
            }
        }

        public static void MarkAllOffline()
        {
            lock (Lock)
            {
                foreach (var info in Clients.Values) info["offlineForced"] = true;
            }
        }

        /// <summary>
        /// Accepts a device only if it registered as a kitchen display, is not forced offline, and
        /// was seen within the last 90 seconds. When remoteIp is given, its stored ip must also
        /// match case-insensitively.
        /// </summary>
        public static bool IsKitchenDevice(string id, string remoteIp)
        {
            if (string.IsNullOrEmpty(id)) return false;
            Dictionary<string, object> info;
            lock (Lock)
            {
                if (!Clients.TryGetValue(id, out info)) return false;
                if (Convert.ToString(info["type"]) != "kitchen-display") return false;
                bool forced = false;
                try { forced = Convert.ToBoolean(info["offlineForced"]); } catch { }
                if (forced) return false;
                DateTime seen = Convert.ToDateTime(info["lastSeen"]);
                if ((DateTime.Now - seen).TotalSeconds > 90) return false;
                string info_ip = Convert.ToString(info["ip"]);
                return string.IsNullOrEmpty(remoteIp) || string.Equals(info_ip, remoteIp, StringComparison.OrdinalIgnoreCase);
            }
        }

        public static List<object> State()
        {
            var rows = new List<object>();
            lock (Lock)
            {
                foreach (var info in Clients.Values)
                {
                    // Copy the entry so the added display fields and the formatted lastSeen string
                    // don't overwrite the stored DateTime.
                    var display = new Dictionary<string, object>(info);
                    DateTime seen = Convert.ToDateTime(info["lastSeen"]);
                    // A clock moving backwards would give a negative age, so it is clamped to
                    // zero.
                    int age = Math.Max(0, (int)(DateTime.Now - seen).TotalSeconds);
                    bool forced = false;
                    try { forced = Convert.ToBoolean(info["offlineForced"]); } catch { }
                    display["ageSeconds"] = age;
                    // Online uses a 30-second window, tighter than the 90 seconds in
                    // IsKitchenDevice: a device last seen 45 s ago shows offline here yet still
                    // passes IsKitchenDevice.
                    display["online"] = !forced && age <= 30;
                    display["lastSeen"] = seen.ToString("yyyy-MM-dd HH:mm:ss");
                    rows.Add(display);
                }
            }
            return rows;
        }
    }
}
