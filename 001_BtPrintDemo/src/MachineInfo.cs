/*
 * Builds a hardware fingerprint for licensing and gathers a snapshot of machine details on
 * Windows. Code() cleans baseboard, BIOS, UUID and system-disk identifiers, hashes them with
 * SHA-256 into 16 hex characters, caches the result in a static field for the process and records
 * it in Store. LegacyCodes() produces the older SHA-1 candidates from CPU, board and disk serials.
 * Collect() merges WMI queries, network adapters, screen and disk data into a dictionary. It
 * reuses that dictionary for five minutes under a lock but re-reads the IPs and free disk space on
 * every call. Most helpers catch exceptions and return "", null or an empty list, so a failed
 * query leaves a blank value instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace BtPrintDemo
{
    /// <summary>本机授权指纹与机器信息。</summary>
    public static class MachineInfo
    {
        /// <summary>
        /// Null until the first Code() call; after that it holds either the hash or the
        /// placeholder, and it is never recomputed in this process.
        /// </summary>
        private static string _code;
        private static Dictionary<string, object> _collectCache;
        /// <summary>
        /// Together with a non-null cache, decides whether Collect is still inside its five-minute
        /// reuse window.
        /// </summary>
        private static DateTime _collectAt = DateTime.MinValue;
        /// <summary>
        /// Guards the cache and its timestamp only; the slow collection runs outside it, so two
        /// concurrent callers may both collect and the later one overwrites the cache.
        /// </summary>
        private static readonly object CollectLock = new object();

        /// <summary>
        /// Asks Windows which interface index it would route to the given IPv4 address; a return of
        /// 0 means success.
        /// </summary>
        [DllImport("iphlpapi.dll")]
        private static extern int GetBestInterface(uint destAddr, out uint bestIfIndex);

        // ---- 机器授权指纹：尽量按固定主板/系统盘生成，避免换桩、换网线后重新授权 ----
        public static string Code()
        {
            // Because of this early return, the Store writes below happen only on the first call
            // in a process.
            if (_code != null) return _code;
            try
            {
                string board = BoardFingerprint();
                string diskSerial, diskModel, diskPnp, volume, size;
                SystemDiskInfo(out diskSerial, out diskModel, out diskPnp, out volume, out size);
                // A usable system-disk serial is used alone; otherwise the cleaned model, size,
                // volume serial and PNP id are joined, e.g. empty serial with model "ABC" gives
                // "ABC|<size>|<volume>|<pnp>".
                string disk = UsableId(diskSerial) ? CleanId(diskSerial) :
                    (CleanId(diskModel) + "|" + CleanId(size) + "|" + CleanId(volume) + "|" + CleanId(diskPnp));
                string raw = "SELF-ORDERING-HWID-V2|BOARD=" + board + "|DISK=" + disk;
                // Each part always contains three '|' separators, so a length under 4 means every
                // board field is empty and the disk part is a bare "|||" (e.g. board "|||" and
                // disk "|||" both have length 3); only then is the fallback text hashed instead.
                if (board.Length < 4 && disk.Length < 4)
                    raw = "SELF-ORDERING-HWID-V2-FALLBACK|" + Wmi("Win32_Processor", "ProcessorId") + "|" +
                          Wmi("Win32_BIOS", "SerialNumber") + "|" + volume + "|" + Environment.MachineName;
                // Sixteen hex characters are the first 8 bytes of the SHA-256 digest.
                _code = ShortHash(raw, 16);
            }
            catch { _code = "UNKNOWN0000000000"; }
            try
            {
                // The stored code is rewritten only when it differs ignoring case, while the
                // version marker "2" is written each time this block runs.
                string saved = (Store.Get("MACHINE_CODE", "") ?? "").Trim();
                if (!string.Equals(saved, _code, StringComparison.OrdinalIgnoreCase))
                    Store.Set("MACHINE_CODE", _code);
                Store.Set("MACHINE_CODE_VERSION", "2");
            }
            catch { }
            return _code;
        }

        // 旧版 SHA1 指纹。
        public static List<string> LegacyCodes()
        {
            // Yields zero or more 16-hex SHA-1 prefixes: one per distinct disk serial, plus a
            // machine-name/MAC hash when the hardware ids are too short.
            List<string> list = new List<string>();
            try
            {
                string cpu = Wmi("Win32_Processor", "ProcessorId");
                string board = Wmi("Win32_BaseBoard", "SerialNumber");
                List<string> disks = new List<string>();
                // The first disk serial reported by Wmi goes in first, so its hash becomes list[0]
                // for LegacyCode; the loop below only appends serials not already present.
                string disk = Wmi("Win32_DiskDrive", "SerialNumber");
                if (!string.IsNullOrEmpty(disk)) disks.Add(disk);
                try
                {
                    using (ManagementObjectSearcher ms = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_DiskDrive"))
                    {
                        foreach (ManagementBaseObject mo in ms.Get())
                        {
                            string s = Convert.ToString(mo["SerialNumber"]).Trim();
                            if (s.Length > 0 && !disks.Contains(s)) disks.Add(s);
                        }
                    }
                }
                catch { }
                foreach (string d in disks)
                    AddUnique(list, LegacyHash(cpu + "|" + board + "|" + d));
                // Built from the first disk serial only; e.g. empty cpu, board and disk give "||",
                // which strips to length 0 < 8 and adds the machine-name/MAC hash.
                string fb = cpu + "|" + board + "|" + disk;
                // If there are no disk serials but cpu and board together reach 8 characters,
                // nothing is added and the list stays empty.
                if (fb.Replace("|", "").Trim().Length < 8)
                    AddUnique(list, LegacyHash(Environment.MachineName + "|" + FirstMac()));
            }
            catch { }
            return list;
        }

        public static string LegacyCode()
        {
            List<string> list = LegacyCodes();
            // Returns "" when no legacy candidate could be produced.
            return list.Count > 0 ? list[0] : "";
        }

        private static string BoardFingerprint()
        {
            string manufacturer = CleanId(Wmi("Win32_BaseBoard", "Manufacturer"));
            string product = CleanId(Wmi("Win32_BaseBoard", "Product"));
            string serial = CleanId(Wmi("Win32_BaseBoard", "SerialNumber"));
            string bios = CleanId(Wmi("Win32_BIOS", "SerialNumber"));
            string uuid = CleanId(Wmi("Win32_ComputerSystemProduct", "UUID"));
            // An unusable board serial is replaced by the BIOS serial, or by the UUID if that is
            // also unusable; the UUID is still appended, so it can appear twice.
            if (!UsableId(serial)) serial = UsableId(bios) ? bios : uuid;
            return manufacturer + "|" + product + "|" + serial + "|" + uuid;
        }

        private static void SystemDiskInfo(out string serial, out string model, out string pnp,
            out string volumeSerial, out string size)
        {
            // All outputs start empty, so the caller gets "" for anything an early return or a
            // failed query leaves unset.
            model = pnp = volumeSerial = size = serial = "";
            string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            if (windows.Length == 0) return; // 无 Windows 目录（如 Mono）：没有系统盘信息。
            // Turns the Windows folder's root into a single drive root with one trailing
            // backslash, e.g. "C:\Windows" becomes "C:\"; a null root falls back to "C:\".
            string logical = (Path.GetPathRoot(windows) ?? @"C:\").TrimEnd('\\') + "\\";
            volumeSerial = WmiWhere("Win32_LogicalDisk", "DeviceID", logical, "VolumeSerialNumber");
            // Resolves the physical disk through WMI associations first, and only if that finds
            // nothing takes the first fixed disk.
            ManagementObject disk = SystemDiskObject(logical);
            if (disk == null) disk = FirstFixedDisk();
            if (disk != null)
            {
                serial = Convert.ToString(disk["SerialNumber"]).Trim();
                model = Convert.ToString(disk["Model"]).Trim();
                pnp = Convert.ToString(disk["PNPDeviceID"]).Trim();
                size = Convert.ToString(disk["Size"]).Trim();
                // Both lookups return a newly created object owned by this method, so it is
                // disposed here after its properties are read.
                try { disk.Dispose(); } catch { }
            }
            // A rejected serial is cleared so Code() switches to the model/size/volume/PNP
            // composite.
            if (!UsableId(serial)) serial = ""; // 部分硬盘只给无效占位符，用后备指纹。
        }

        private static ManagementObject SystemDiskObject(string logicalDrive)
        {
            try
            {
                // The WMI object path needs the drive without its trailing backslash, e.g.
                // Win32_LogicalDisk.DeviceID="C:".
                string drive = logicalDrive.TrimEnd('\\');
                string logicalPath = "Win32_LogicalDisk.DeviceID=\"" + drive + "\"";
                // Two association hops are made: the logical disk to its partitions, then each
                // partition to its physical drive; the first drive found wins.
                using (ManagementObjectSearcher partitions = new ManagementObjectSearcher(
                    "ASSOCIATORS OF {" + logicalPath + "} WHERE AssocClass=Win32_LogicalDiskToPartition"))
                {
                    foreach (ManagementBaseObject mo in partitions.Get())
                    {
                        ManagementObject partition = mo as ManagementObject;
                        if (partition == null) continue;
                        string partitionPath = partition.Path.Path;
                        try
                        {
                            using (ManagementObjectSearcher diskSearch = new ManagementObjectSearcher(
                                "ASSOCIATORS OF {" + partitionPath + "} WHERE AssocClass=Win32_DiskDriveToDiskPartition"))
                            {
                                foreach (ManagementBaseObject dm in diskSearch.Get())
                                {
                                    ManagementObject disk = dm as ManagementObject;
                                    // A fresh object is built from the path so it remains usable
                                    // after the searcher is disposed; the caller owns and disposes
                                    // it.
                                    if (disk != null) return new ManagementObject(disk.Path.Path);
                                }
                            }
                        }
                        catch { }
                    }
                }
            }
            catch { }
            return null;
        }

        private static ManagementObject FirstFixedDisk()
        {
            try
            {
                using (ManagementObjectSearcher ms = new ManagementObjectSearcher(
                    "SELECT DeviceID,SerialNumber,Model,PNPDeviceID,Size FROM Win32_DiskDrive WHERE MediaType='Fixed hard disk media'"))
                {
                    // Returns the first fixed-media drive in WMI's enumeration order, or null if
                    // none matches or the query fails.
                    foreach (ManagementBaseObject mo in ms.Get())
                    {
                        ManagementObject disk = mo as ManagementObject;
                        if (disk != null) return new ManagementObject(disk.Path.Path);
                    }
                }
            }
            catch { }
            return null;
        }

        private static string WmiWhere(string cls, string key, string value, string prop)
        {
            try
            {
                // Single quotes are doubled so the value cannot end the WQL string literal early.
                string v = (value ?? "").Replace("'", "''");
                using (ManagementObjectSearcher ms = new ManagementObjectSearcher(
                    "SELECT " + prop + " FROM " + cls + " WHERE " + key + "='" + v + "'"))
                {
                    // The first instance whose property is non-empty after trimming is returned;
                    // otherwise "".
                    foreach (ManagementBaseObject mo in ms.Get())
                    {
                        string s = Convert.ToString(mo[prop]).Trim();
                        if (s.Length > 0) return s;
                    }
                }
            }
            catch { }
            return "";
        }

        private static bool UsableId(string value)
        {
            string s = CleanId(value);
            // After cleaning, anything shorter than 4 characters is rejected, e.g. "123".
            if (s.Length < 4) return false;
            string u = s.ToLowerInvariant();
            string[] bad = { "none", "unknown", "default string", "to be filled", "system serial", "o.e.m",
                             "not specified", "00000000" };
            // Any listed placeholder found as a substring rejects the value, e.g. "None" becomes
            // "NONE", lowercases to "none" and fails.
            foreach (string b in bad)
                if (u.IndexOf(b, StringComparison.Ordinal) >= 0) return false;
            return true;
        }

        private static string CleanId(string value)
        {
            // Null becomes ""; spaces, underscores and dots are removed and letters uppercased,
            // e.g. " ab_c.d " gives "ABCD".
            return (value ?? "").Trim().Replace(" ", "").Replace("_", "").Replace(".", "").ToUpperInvariant();
        }

        private static string ShortHash(string raw, int chars)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] b = sha.ComputeHash(Encoding.UTF8.GetBytes(raw ?? ""));
                StringBuilder sb = new StringBuilder();
                // Two hex characters are appended per byte until at least chars are reached;
                // Substring trims an odd count, and chars above 64 makes it throw.
                for (int i = 0; i < b.Length && sb.Length < chars; i++) sb.Append(b[i].ToString("X2"));
                return sb.ToString().Substring(0, chars);
            }
        }

        private static string LegacyHash(string raw)
        {
            using (SHA1 sha = SHA1.Create())
            {
                byte[] b = sha.ComputeHash(Encoding.UTF8.GetBytes(raw ?? ""));
                StringBuilder sb = new StringBuilder();
                // Takes the first 8 of SHA-1's 20 bytes, giving 16 uppercase hex characters.
                for (int i = 0; i < 8; i++) sb.Append(b[i].ToString("X2"));
                return sb.ToString();
            }
        }

        private static void AddUnique(List<string> list, string value)
        {
            // Skips null, empty and duplicate values and keeps first-insertion order.
            if (!string.IsNullOrEmpty(value) && !list.Contains(value)) list.Add(value);
        }

        // ---- 机器信息采集 ---- 多数为 WMI，调用较慢，故缓存 5 分钟（IP 仍每次刷新）
        public static Dictionary<string, object> Collect()
        {
            lock (CollectLock)
            {
                // The cache is reused only while it is younger than five minutes; the copy keeps
                // caller edits out of the cached dictionary, and the three volatile entries are
                // refreshed.
                if (_collectCache != null && (DateTime.Now - _collectAt).TotalMinutes < 5)
                {
                    Dictionary<string, object> d0 = new Dictionary<string, object>(_collectCache);
                    d0["ips"] = JoinAll(LocalIPs()); d0["ip"] = PrimaryIP(); d0["diskFree"] = DiskFree();
                    return d0;
                }
            }
            // A full collection runs when there is no cache or it has expired.
            Dictionary<string, object> d = new Dictionary<string, object>();
            // The first Code() call in the process also writes the machine code to Store.
            d["code"] = Code();
            d["name"] = Safe(delegate { return Environment.MachineName; });
            d["user"] = Safe(delegate { return Environment.UserName; });
            d["cpu"] = Wmi("Win32_Processor", "Name");
            d["cpuId"] = Wmi("Win32_Processor", "ProcessorId");
            // Gives e.g. "4核/8线程"; if both queries fail the text is just "核/线程".
            d["cores"] = Wmi("Win32_Processor", "NumberOfCores") + "核/" + Wmi("Win32_Processor", "NumberOfLogicalProcessors") + "线程";
            d["board"] = Wmi("Win32_BaseBoard", "Manufacturer") + " " + Wmi("Win32_BaseBoard", "Product");
            d["boardSn"] = Wmi("Win32_BaseBoard", "SerialNumber");
            d["biosSn"] = Wmi("Win32_BIOS", "SerialNumber");
            d["boardUuid"] = Wmi("Win32_ComputerSystemProduct", "UUID");
            string sysSerial, sysModel, sysPnp, sysVolume, sysSize;
            SystemDiskInfo(out sysSerial, out sysModel, out sysPnp, out sysVolume, out sysSize);
            d["diskSn"] = sysSerial;
            d["diskModel"] = sysModel;
            d["diskPnp"] = sysPnp;
            d["volumeSn"] = sysVolume;
            d["diskSize"] = sysSize;
            d["legacyCode"] = LegacyCode();
            // Matches the "2" that Code() stores as MACHINE_CODE_VERSION.
            d["hardwareIdVersion"] = 2;
            d["mem"] = MemGB();
            d["os"] = Wmi("Win32_OperatingSystem", "Caption");
            d["arch"] = Environment.Is64BitOperatingSystem ? "64 位" : "32 位";
            d["mac"] = FirstMac();
            d["macs"] = JoinAll(Macs());
            d["ips"] = JoinAll(LocalIPs());
            d["ip"] = PrimaryIP();
            d["screen"] = ScreenSize();
            d["dotnet"] = Safe(delegate { return Environment.Version.ToString(); });
            // The executable's last-write time, not an assembly version number.
            d["ver"] = Safe(delegate { return System.IO.File.GetLastWriteTime(System.Reflection.Assembly.GetExecutingAssembly().Location).ToString("yyyy-MM-dd HH:mm"); });
            d["exePath"] = Safe(delegate { return AppDomain.CurrentDomain.BaseDirectory; });
            d["diskFree"] = DiskFree();
            d["firstRun"] = FirstRun();
            // LastBootUpTime arrives in WMI's DMTF date format; an empty value makes the converter
            // throw and Safe returns "".
            d["lastBoot"] = Safe(delegate { return ManagementDateTimeConverter.ToDateTime(Wmi("Win32_OperatingSystem", "LastBootUpTime")).ToString("yyyy-MM-dd HH:mm"); });
            // Cache and timestamp are replaced together so readers never see one without the
            // other.
            lock (CollectLock) { _collectCache = d; _collectAt = DateTime.Now; }
            return d;
        }

        // 出口路由接口。每次现取，避免换网后读到旧接口：
        private static uint PrimaryIfIndex()
        {
            try
            {
                // The public address is only the routing destination for the lookup; 0 is returned
                // on any failure and means "unknown" to PrimaryNic.
                uint dest = BitConverter.ToUInt32(IPAddress.Parse("8.8.8.8").GetAddressBytes(), 0);
                uint idx;
                if (GetBestInterface(dest, out idx) == 0) return idx;
            }
            catch { }
            return 0;
        }

        private static NetworkInterface PrimaryNic()
        {
            uint pr = PrimaryIfIndex();
            NetworkInterface fallback = null;
            try
            {
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus != OperationalStatus.Up) continue;
                    if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    // Name and description are matched as lowercase substrings, so any adapter
                    // mentioning e.g. "virtual" or "bluetooth" is skipped.
                    string n = ((ni.Name ?? "") + " " + (ni.Description ?? "")).ToLowerInvariant();
                    bool virt = false;
                    string[] vk = { "hyper-v", "vethernet", "wsl", "docker", "vmware", "virtualbox", "vbox", "virtual", "loopback", "bluetooth", "teredo" };
                    foreach (string k in vk) if (n.IndexOf(k) >= 0) { virt = true; break; }
                    if (virt) continue;
                    IPv4InterfaceProperties v4 = null;
                    try { v4 = ni.GetIPProperties().GetIPv4Properties(); } catch { }
                    // The adapter whose IPv4 index equals the routed interface is returned
                    // immediately.
                    if (pr != 0 && v4 != null && v4.Index == (int)pr) return ni;
                    // Otherwise the first remaining adapter with a gateway is kept; an exception
                    // here ends the scan and returns whatever fallback is already set, possibly
                    // null.
                    if (fallback == null && ni.GetIPProperties().GatewayAddresses.Count > 0) fallback = ni;
                }
            }
            catch { }
            return fallback;
        }

        /// <summary>
        /// Turns both a null result and an exception into "".
        /// </summary>
        private static string Safe(Func<string> f) { try { return f() ?? ""; } catch { return ""; } }
        private static string Wmi(string cls, string prop)
        {
            try
            {
                using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT " + prop + " FROM " + cls))
                    foreach (ManagementBaseObject mo in s.Get())
                    {
                        // Returns the first instance value that is non-empty and not "None" or
                        // "Default string"; class and property are pasted into the WQL text, so
                        // they must be plain identifiers.
                        object v = mo[prop];
                        if (v == null) continue;
                        string t = Convert.ToString(v).Trim();
                        if (t.Length > 0 && t != "None" && t != "Default string") return t;
                    }
            }
            catch { }
            return "";
        }
        private static List<string> Macs()
        {
            List<string> l = new List<string>();
            try
            {
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    string m = ni.GetPhysicalAddress().ToString();
                    // PhysicalAddress prints as bare hex digits; shorter values (e.g. empty on
                    // tunnel adapters) are skipped, and down adapters are still included, unlike
                    // LocalIPs.
                    if (m.Length >= 12 && !l.Contains(Fmt(m))) l.Add(Fmt(m));
                }
            }
            catch { }
            return l;
        }
        private static string FirstMac()
        {
            try
            {
                NetworkInterface nic = PrimaryNic();
                // Prefers the routed adapter's MAC and falls back to the first entry from Macs, or
                // "" if there is none.
                if (nic != null) { string m = MacOf(nic); if (m.Length >= 12) return m; }
            }
            catch { }
            List<string> all = Macs();
            return all.Count > 0 ? all[0] : "";
        }
        private static string MacOf(NetworkInterface ni)
        {
            string m = ni.GetPhysicalAddress().ToString();
            return m.Length >= 12 ? Fmt(m) : "";
        }
        private static string Fmt(string mac)
        {
            StringBuilder sb = new StringBuilder();
            // Expects an even-length hex string; e.g. "001A2B3C4D5E" becomes "00-1A-2B-3C-4D-5E".
            for (int i = 0; i < mac.Length; i += 2)
            {
                if (sb.Length > 0) sb.Append('-');
                sb.Append(mac.Substring(i, 2));
            }
            return sb.ToString();
        }
        private static List<string> LocalIPs()
        {
            List<string> l = new List<string>();
            try
            {
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus != OperationalStatus.Up) continue;
                    if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    foreach (UnicastIPAddressInformation ua in ni.GetIPProperties().UnicastAddresses)
                    {
                        if (ua.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                        string ip = ua.Address.ToString();
                        // Only IPv4 addresses are kept, and loopback and link-local 169.254.x.x
                        // ones are dropped.
                        if (ip.StartsWith("127.") || ip.StartsWith("169.254.")) continue;
                        if (!l.Contains(ip)) l.Add(ip);
                    }
                }
            }
            catch { }
            return l;
        }
        public static string PrimaryIP()
        {
            try
            {
                NetworkInterface nic = PrimaryNic();
                if (nic != null)
                {
                    foreach (UnicastIPAddressInformation ua in nic.GetIPProperties().UnicastAddresses)
                    {
                        if (ua.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                        string ip = ua.Address.ToString();
                        if (ip.StartsWith("127.") || ip.StartsWith("169.254.")) continue;
                        return ip;
                    }
                }
            }
            catch { }
            List<string> all = LocalIPs();
            return all.Count > 0 ? all[0] : "127.0.0.1";
        }
        /// <summary>
        /// Joins with a full-width comma; an empty list gives "".
        /// </summary>
        private static string JoinAll(List<string> l) { return string.Join("，", l.ToArray()); }
        // 本机物理内存（约略，GB）
        private static string MemGB()
        {
            try
            {
                using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT TotalPhysicalMemory FROM Win32_ComputerSystem"))
                    foreach (ManagementBaseObject mo in s.Get())
                    {
                        double b = Convert.ToDouble(mo["TotalPhysicalMemory"]);
                        // Bytes divided by 2^30 and rounded to one decimal; e.g. 17,095,000,000
                        // bytes gives 15.92, which becomes "15.9 GB", and "0.#" drops a trailing
                        // ".0".
                        return Math.Round(b / 1073741824.0, 1).ToString("0.#") + " GB";
                    }
            }
            catch { }
            return "";
        }
        // 本程序所在盘的可用空间（可用 / 总计，约略 GB）
        private static string DiskFree()
        {
            try
            {
                string root = Path.GetPathRoot(AppDomain.CurrentDomain.BaseDirectory);
                DriveInfo d = new DriveInfo(root);
                // Free space keeps one decimal and total size is rounded to whole GB; a root that
                // DriveInfo cannot take, such as a network share, throws and returns "".
                return Math.Round(d.AvailableFreeSpace / 1073741824.0, 1).ToString("0.#") + " GB 可用 / " + Math.Round(d.TotalSize / 1073741824.0, 0).ToString("0") + " GB";
            }
            catch { return ""; }
        }
        // 显示器分辨率（主屏）
        private static string ScreenSize()
        {
            // Gives e.g. "1920×1080"; any failure reading the primary screen yields "".
            try { return Screen.PrimaryScreen.Bounds.Width + "×" + Screen.PrimaryScreen.Bounds.Height; }
            catch { return ""; }
        }
        // 首次运行时间（本机首次启动本程序的时间；从未记过则记下当前时间并返回）
        private static string FirstRun()
        {
            try
            {
                string v = Store.Get("FIRST_RUN", "");
                // The first call saves the current time, and later calls return that stored text
                // unchanged.
                if (string.IsNullOrEmpty(v)) { v = DateTime.Now.ToString("yyyy-MM-dd HH:mm"); Store.Set("FIRST_RUN", v); }
                return v;
            }
            catch { return ""; }
        }
    }
}
