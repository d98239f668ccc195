/*
 * Holds the program's settings and menu behind static helpers, with settings cached from LocalDb
 * under a lock so that every read gets its own copy. Writes go through SaveConfig. It first stamps
 * the printer-related keys and mirrors them into two hidden read-only backup files, then saves to
 * the database and refreshes the cache. On the first load, printer settings that fail validation
 * are replaced from the first backup that passes. TerminalRestartSignal keeps a restart token and
 * due time in the same config, and Lang caches the interface language read from config and maps
 * text keys to Chinese/English pairs.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Net.Sockets;
using System.Management;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace BtPrintDemo
{
    // ---- 共享数据存储（data/、images/、out/）----
    public static class Store
    {
        public static string DataDir
        {
            // Each read builds the path under the application base directory and creates the
            // folder, which is a no-op if it already exists, so callers can write into it without
            // checking first.
            get { string d = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data"); Directory.CreateDirectory(d); return d; }
        }
        public static string ImagesDir
        {
            get { string d = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "images"); Directory.CreateDirectory(d); return d; }
        }
        static string MenuFile { get { return Path.Combine(DataDir, "menu.txt"); } }
        static string ConfigFile { get { return Path.Combine(DataDir, "config.txt"); } }
        static readonly object _cfgLock = new object();
        /// <summary>
        /// The order matters. PrinterChecksum hashes values in this order and
        /// SerializePrinterConfig writes lines in it, so reordering or adding a key changes every
        /// checksum and makes existing explicit backups fail validation.
        /// </summary>
        static readonly string[] PrinterConfigKeys = new string[] {
            "KITCHEN_MODE", "KITCHEN_TARGET", "KITCHEN_BAUD",
            "CUST_MODE", "CUST_TARGET", "CUST_BAUD",
            "PAPER", "FOOTER",
            "PRINTER_CONFIG_EXPLICIT", "PRINTER_CONFIG_CHECKSUM", "PRINTER_SAVED_AT"
        };
        /// <summary>
        /// There are two backup copies, one per-user and one machine-wide.
        /// RestorePrinterSettingsIfNeeded tries them in this order, so the per-user copy wins when
        /// both are valid.
        /// </summary>
        static string[] PrinterBackupFiles()
        {
            string local = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelfOrdering", "Kiosk", "kiosk-printer.ini");
            string common = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SelfOrdering", "kiosk-printer.ini");
            return new string[] { local, common };
        }
        /// <summary>
        /// Appends "|KEY=value" for each printer key to a fixed prefix, writing a missing key as an
        /// empty value, and returns the SHA-256 of the UTF-8 text as uppercase hex without dashes.
        /// For example, with only KITCHEN_TARGET=COM3 set the input ends
        /// "|KITCHEN_MODE=|KITCHEN_TARGET=COM3|KITCHEN_BAUD=|...".
        /// </summary>
        static string PrinterChecksum(Dictionary<string, string> d)
        {
            StringBuilder sb = new StringBuilder("SelfOrderingKioskPrinterV1");
            foreach (string key in PrinterConfigKeys)
            {
                // Skipping these keeps the hash independent of its own value and of the save time.
                // PRINTER_CONFIG_EXPLICIT is still hashed, so the flag must be set before the
                // checksum is computed.
                if (key == "PRINTER_CONFIG_CHECKSUM" || key == "PRINTER_SAVED_AT") continue;
                string v; d.TryGetValue(key, out v); sb.Append('|').Append(key).Append('=').Append(v ?? "");
            }
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()))).Replace("-", "");
        }
        /// <summary>
        /// A null or empty dictionary is invalid, and that is what ReadPrinterBackup returns for a
        /// missing or unreadable file. Settings marked explicit need a matching checksum. Unmarked
        /// ones pass if either target is non-empty.
        /// </summary>
        static bool IsValidPrinterState(Dictionary<string, string> d)
        {
            if (d == null || d.Count == 0) return false;
            string explicitFlag;
            if (d.TryGetValue("PRINTER_CONFIG_EXPLICIT", out explicitFlag) && explicitFlag == "1")
            {
                // A mismatch rejects the whole state even when targets are set. Changing any
                // hashed printer key without recomputing the checksum therefore sends loading down
                // the restore path.
                string checksum; return d.TryGetValue("PRINTER_CONFIG_CHECKSUM", out checksum) && string.Equals(checksum, PrinterChecksum(d), StringComparison.OrdinalIgnoreCase);
            }
            // Older builds did not have an explicit marker: a configured kitchen or customer target counts as valid.
            string value;
            return (d.TryGetValue("KITCHEN_TARGET", out value) && !string.IsNullOrEmpty(value)) ||
                   (d.TryGetValue("CUST_TARGET", out value) && !string.IsNullOrEmpty(value));
        }
        static void RestorePrinterSettingsIfNeeded(Dictionary<string, string> cfg)
        {
            // Valid printer settings are mirrored into the backups; otherwise the first valid backup is restored.
            if (IsValidPrinterState(cfg))
            {
                // Settings accepted by the target-only rule get the marker here, so from now on
                // they are checked by checksum.
                if (!cfg.ContainsKey("PRINTER_CONFIG_EXPLICIT")) cfg["PRINTER_CONFIG_EXPLICIT"] = "1";
                // This comes after the marker because the marker is part of the hash.
                // EnsurePrinterBackup sets both again and adds the save time.
                cfg["PRINTER_CONFIG_CHECKSUM"] = PrinterChecksum(cfg);
                EnsurePrinterBackup(cfg);
                // Writes the stamped keys back to the database. A failure is ignored, so loading
                // still succeeds with the in-memory values.
                try { LocalDb.SaveSettings(cfg); } catch { }
                return;
            }
            // Only keys present in the backup overwrite cfg; other printer keys and all
            // non-printer keys stay as loaded. If no backup is valid, cfg is left unchanged.
            foreach (string file in PrinterBackupFiles())
            {
                Dictionary<string, string> b = ReadPrinterBackup(file);
                if (!IsValidPrinterState(b)) continue;
                foreach (string key in PrinterConfigKeys)
                {
                    string value;
                    if (b.TryGetValue(key, out value)) cfg[key] = value;
                }
                try { LocalDb.SaveSettings(cfg); } catch { }
                return;
            }
        }
        /// <summary>
        /// Returns early when cfg has none of the printer keys, so saving a config without printer
        /// settings leaves existing backups alone. It mutates the caller's dictionary, so the
        /// marker, checksum and time also reach the database in SaveConfig. Errors and failed file
        /// writes are ignored.
        /// </summary>
        static void EnsurePrinterBackup(Dictionary<string, string> cfg)
        {
            try
            {
                bool hasPrinter = false;
                foreach (string key in PrinterConfigKeys) if (cfg.ContainsKey(key)) { hasPrinter = true; break; }
                if (!hasPrinter) return;
                cfg["PRINTER_CONFIG_EXPLICIT"] = "1";
                cfg["PRINTER_CONFIG_CHECKSUM"] = PrinterChecksum(cfg);
                cfg["PRINTER_SAVED_AT"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                string text = SerializePrinterConfig(cfg);
                foreach (string file in PrinterBackupFiles()) WriteProtected(file, text);
            }
            catch { }
        }
        /// <summary>
        /// Keys are matched case-insensitively and a later duplicate line wins. An error while
        /// reading the file yields an empty dictionary, which IsValidPrinterState rejects.
        /// </summary>
        static Dictionary<string, string> ReadPrinterBackup(string file)
        {
            Dictionary<string, string> d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (!File.Exists(file)) return d;
                foreach (string line in File.ReadAllLines(file, Encoding.UTF8))
                {
                    // eq <= 0 skips lines with no '=' and lines that start with '=', so an empty
                    // key is never stored.
                    int eq = line.IndexOf('='); if (eq <= 0) continue; string k = line.Substring(0, eq).Trim();
                    d[k] = line.Substring(eq + 1).Trim();
                }
            }
            catch { }
            return d;
        }
        static string SerializePrinterConfig(Dictionary<string, string> cfg)
        {
            StringBuilder sb = new StringBuilder();
            // Only present keys are written, one CRLF-terminated line each, in PrinterConfigKeys
            // order, which ReadPrinterBackup reads back line by line.
            foreach (string key in PrinterConfigKeys) { string v; if (cfg.TryGetValue(key, out v)) sb.Append(key).Append('=').Append(v).Append("\r\n"); }
            return sb.ToString();
        }
        /// <summary>
        /// Writes a ".tmp" sibling, replaces the target with it, then marks the result read-only
        /// and hidden. Any exception returns false.
        /// </summary>
        static bool WriteProtected(string path, string text)
        {
            try
            {
                string dir = Path.GetDirectoryName(path); if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // The ReadOnly attribute left by the previous write would make the delete below
                // fail, so it is cleared first.
                if (File.Exists(path)) File.SetAttributes(path, FileAttributes.Normal);
                string tmp = path + ".tmp"; File.WriteAllText(tmp, text, new UTF8Encoding(false));
                // On .NET Framework, File.Move throws when the destination exists, so the old file
                // is removed first.
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
                File.SetAttributes(path, FileAttributes.ReadOnly | FileAttributes.Hidden);
                return true;
            }
            catch { return false; }
        }
        // ---- config（SQLite：运行时唯一存储）----
        static Dictionary<string, string> _cfgCache;
        public static Dictionary<string, string> LoadConfig()
        {
            // The first call loads from SQLite and runs the printer restore. Every call returns a
            // copy, so callers may change it freely. If an exception occurs, the cache stays null,
            // the next call tries again, and the empty config returned is one SaveConfig refuses.
            lock (_cfgLock)
            {
                try
                {
                    // Holding _cfgLock here makes the database load and printer restore run once
                    // even when several threads call at the same time.
                    if (_cfgCache == null)
                    {
                        Dictionary<string, string> loaded = LocalDb.LoadSettings();
                        RestorePrinterSettingsIfNeeded(loaded);
                        _cfgCache = loaded;
                    }
                    // Changes to the returned dictionary reach the cache only through SaveConfig.
                    return new Dictionary<string, string>(_cfgCache);
                }
                catch { return new UnreadConfig(); }
            }
        }
        // 读取失败时的空配置：存回去会清掉库里全部设置，所以 SaveConfig 不存它。
        sealed class UnreadConfig : Dictionary<string, string> { }
        // 恢复备份后丢弃缓存，下次读取换成恢复后的 settings。
        public static void DropConfigCache() { lock (_cfgLock) { _cfgCache = null; } }
        /// <summary>
        /// Refuses null and the UnreadConfig marker. The cache is replaced only after LocalDb
        /// reports success, and with a copy, so later edits to the caller's dictionary do not leak
        /// into it.
        /// </summary>
        public static bool SaveConfig(Dictionary<string, string> cfg)
        {
            if (cfg == null || cfg is UnreadConfig) return false;
            try
            {
                // This runs before the database write so the stamped printer keys are saved along
                // with everything else.
                EnsurePrinterBackup(cfg);
                if (!LocalDb.SaveSettings(cfg)) return false;
                lock (_cfgLock) { _cfgCache = new Dictionary<string, string>(cfg); }
                return true;
            }
            catch { return false; }
        }

        public static bool EncryptConfigFile(string file)
        {
            // 兼容旧调用：就地加密指定的配置文件
            try { ConfigCrypto.EncryptFile(file); return true; } catch { return false; }
        }
        /// <summary>
        /// Each call copies the whole config through LoadConfig.
        /// </summary>
        public static string Get(string key, string def) { string v; return LoadConfig().TryGetValue(key, out v) ? v : def; }
        /// <summary>
        /// This is a full read-modify-write. If LoadConfig failed, it returns an UnreadConfig that
        /// SaveConfig refuses, so the value is dropped without notice.
        /// </summary>
        public static void Set(string key, string value) { Dictionary<string, string> d = LoadConfig(); d[key] = value; SaveConfig(d); }

        public const string DefaultPassword = "123456";

        // 后台密码：从 config 读取，空值回落默认密码
        public static string LoadPassword()
        {
            string v = Get("PASSWORD", DefaultPassword);
            // Get returns a stored empty string as-is, so the default is applied here too.
            return string.IsNullOrEmpty(v) ? DefaultPassword : v;
        }

        // 后台修改密码
        public static bool SavePassword(string pw)
        {
            if (string.IsNullOrEmpty(pw)) return false;
            // Two separate Sets each load and save the whole config. True is returned whether or
            // not they persisted.
            Set("PASSWORD", pw);
            Set("PASSWORD_PROMPTED", "1");
            return true;
        }

        public enum PasswordSaveResult { Ok, OldMismatch, NewInvalid }

        // 改密码：旧密码须一致，新密码至少六位字母或数字
        public static PasswordSaveResult TrySavePasswordTo(string oldPw, string newPw)
        {
            // The old password is checked first and compared exactly, so a wrong old password
            // reports OldMismatch even when the new one is also invalid.
            if (oldPw != LoadPassword()) return PasswordSaveResult.OldMismatch;
            // The new password needs at least six ASCII letters or digits, and null is treated as
            // "". For example, "abc12" gives NewInvalid and "abc123" passes.
            if (!System.Text.RegularExpressions.Regex.IsMatch(newPw ?? "", "^[A-Za-z0-9]{6,}$")) return PasswordSaveResult.NewInvalid;
            SavePassword(newPw);
            return PasswordSaveResult.Ok;
        }

        // 首次运行：生成数据目录，补默认配置和菜单
        public static void EnsureInitialData()
        {
            try
            {
                Directory.CreateDirectory(DataDir);
                Directory.CreateDirectory(ImagesDir);
                LocalDb.Ensure();
                Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "out"));
                Directory.CreateDirectory(Path.Combine(DataDir, "keys"));

                // 补默认配置（不动已有值）
                Dictionary<string, string> cfg = LoadConfig();
                bool changed = false;
                // A key counts as unset when it is missing, null or empty. Keys whose default is
                // "" are therefore refilled and set changed whenever they are empty, which makes
                // the save below run on that start.
                Action<string, string> ob = delegate(string k, string v) { if (!cfg.ContainsKey(k) || cfg[k] == null || cfg[k].Length == 0) { cfg[k] = v; changed = true; } };
                ob("PASSWORD", DefaultPassword);
                ob("PASSWORD_PROMPTED", "0");
                ob("FIRST_RUN", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                ob("LIC_GRACE_DAYS", "60");
                ob("ACTIVATED", "0");
                ob("ACTIVATED_DAYS", "365");
                ob("ACTIVATED_EXPIRE", "");
                ob("WEB_PORT", "8080");
                // 语音播报
                ob("SAY_ON", "1");
                ob("SAY_VOLUME", "100");
                ob("SAY_PAID", "支付成功，请取走小票");
                ob("SAY_PAID_EN", "Payment successful. Please take your receipt.");
                // 界面语言
                ob("LANG", Lang.Current);
                // 云端（默认关闭）
                ob("CLOUD_ENABLED", "0");
                ob("CLOUD_BASE_URL", "");
                ob("CLOUD_DEVICE_ID", "");
                ob("CLOUD_DEVICE_SECRET", "");
                ob("CLOUD_TABLES", "A01,A02,A03,A04,A05,A06,A07,A08,A09,A10");
                if (changed) SaveConfig(cfg);

                // 菜单：有菜单库就用库，否则用内置默认菜单并保存
                List<Dish> dishes = new List<Dish>();
                List<string> cats = new List<string>();
                // The lists filled here are not used; a false result alone triggers seeding of the
                // built-in menu.
                if (!LocalDb.LoadMenu(dishes, cats))
                {
                    List<Dish> all = MenuData.All();
                    List<string> cs = new List<string>(MenuData.Categories);
                    SaveMenu(all, cs);
                }
            }
            catch { /* 失败也不影响启动 */ }
        }

        /// <summary>
        /// Loads into temporary lists so the caller's lists stay untouched on failure, and treats a
        /// menu with no categories as failure. Dishes in unknown categories move to the first
        /// category, then tints and hot tags are recomputed.
        /// </summary>
        public static bool LoadMenu(List<Dish> dishes, List<string> categories)
        {
            try
            {
                List<Dish> loadedDishes = new List<Dish>();
                List<string> loadedCats = new List<string>();
                if (!LocalDb.LoadMenu(loadedDishes, loadedCats)) return false;
                if (loadedCats.Count == 0) return false;
                // 把菜品归到存在的分类
                foreach (Dish d in loadedDishes) if (!loadedCats.Contains(d.Category)) d.Category = loadedCats[0];
                dishes.Clear(); dishes.AddRange(loadedDishes);
                categories.Clear(); categories.AddRange(loadedCats);
                ApplyTints(dishes);
                ApplyHotTags(dishes);
                return true;
            }
            catch { return false; }
        }

        public static void ApplyTints(List<Dish> dishes)
        {
            // Tints cycle by position. With four tints, the dish at index 5 gets Tints[1].
            for (int i = 0; i < dishes.Count; i++) dishes[i].Tint = Palette.Tints[i % Palette.Tints.Length];
        }

        // 爆款只来自真实销量：销量最高的前 5 个有销量的菜品打上临时标记。
        public static void ApplyHotTags(List<Dish> dishes)
        {
            if (dishes == null) return;
            // All flags are reset first, so a dish that stopped selling loses its mark.
            foreach (Dish d in dishes) d.AutoHot = false;
            List<Dish> ranked = new List<Dish>(dishes);
            // Sorts by Sold descending, with ties broken by name ignoring case, so the pick is
            // stable between calls.
            ranked.Sort(delegate(Dish a, Dish b) {
                int c = b.Sold.CompareTo(a.Sold);
                if (c != 0) return c;
                return String.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
            });
            int shown = 0;
            foreach (Dish d in ranked)
            {
                // The list is sorted, so the first zero-sales dish ends the loop. For example,
                // sales 9, 9, 3, 0 flag three dishes.
                if (d.Sold <= 0 || shown >= 5) break;
                d.AutoHot = true;
                shown++;
            }
        }

        public static bool SaveMenu(List<Dish> dishes, List<string> categories)
        {
            return LocalDb.SaveMenu(dishes, categories);
        }

        static string Clean(string s)
        {
            if (String.IsNullOrEmpty(s)) return "";
            string t = s.Replace("\r\n", "\n").Replace("\r", "\n");
            return t.Replace("|", "／").Replace("\n", "\\n");
        }
    }
    /// <summary>
    /// AddTo makes sure a token and due time exist and copies them into a payload. Trigger replaces
    /// both with a new token and a time 3.5 seconds ahead, in Unix milliseconds. The Sync lock
    /// keeps their config read-modify-save steps from interleaving.
    /// </summary>
    public static class TerminalRestartSignal
    {
        const string TokenKey = "LANG_RESTART_TOKEN";
        const string AtKey = "LANG_RESTART_AT";
        static readonly object Sync = new object();

        public static void AddTo(Dictionary<string, object> payload)
        {
            if (payload == null) return;
            lock (Sync)
            {
                Dictionary<string, string> cfg = Store.LoadConfig();
                string token; string atText;
                bool changed = false;
                // A missing or empty token is replaced. The time key is filled only when missing,
                // and an existing empty value parses to 0 below.
                if (!cfg.TryGetValue(TokenKey, out token) || String.IsNullOrEmpty(token))
                {
                    token = Guid.NewGuid().ToString("N"); cfg[TokenKey] = token; changed = true;
                }
                if (!cfg.TryGetValue(AtKey, out atText)) {
                    atText = "0"; cfg[AtKey] = atText; changed = true;
                }
                if (changed) Store.SaveConfig(cfg);
                payload["restartToken"] = token;
                // Unparsable text becomes 0, so the payload always carries a number.
                long at; if (!Int64.TryParse(atText, out at)) at = 0;
                payload["restartAt"] = at;
            }
        }

        public static Dictionary<string, object> Trigger()
        {
            Dictionary<string, object> r = new Dictionary<string, object>();
            lock (Sync)
            {
                Dictionary<string, string> cfg = Store.LoadConfig();
                // Combining the UTC ticks with a GUID makes each trigger's token differ from the
                // previous one.
                string token = DateTime.UtcNow.Ticks.ToString() + "-" + Guid.NewGuid().ToString("N");
                // For example, a current time of 1,000,000 ms gives a due time of 1,003,500.
                long at = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 3500L;
                cfg[TokenKey] = token;
                cfg[AtKey] = at.ToString();
                // The save result is ignored. The caller still receives the new values even if
                // they were not persisted.
                Store.SaveConfig(cfg);
                r["restartToken"] = token;
                r["restartAt"] = at;
            }
            return r;
        }
    }

    // 界面语言：写在 config 的 LANG 键，缺省回落 zh。
    public static class Lang
    {
        static string _cur;
        public static string Current
        {
            // Config is read on first use only, with "zh" as fallback. The value is normalized
            // again on every read.
            get { if (_cur == null) _cur = I18n.Normalize(Store.Get("LANG", "zh")); return I18n.Normalize(_cur); }
        }
        public static bool IsEn { get { return Current == "en"; } }
        public static bool IsRtl { get { return I18n.IsRtl(Current); } }
        public static bool IsChinese { get { return Current == "zh"; } }
        /// <summary>
        /// Stores the normalized value, not the raw argument.
        /// </summary>
        public static void Set(string lang) { SetInMemory(lang); Store.Set("LANG", _cur); }
        public static void SetInMemory(string lang) { _cur = I18n.Normalize(lang); }
        static readonly Dictionary<string, string[]> Map = Build();
        public static string T(string key)
        {
            // Keys in Map pass their Chinese/English pair to I18n.T. Any other key goes to
            // I18n.Lookup with the key itself as the fallback.
            string[] p; return Map.TryGetValue(key, out p) ? I18n.T(Current, p[0], p[1]) : I18n.Lookup(Current, key, key);
        }
        public static string Tr(string zh, string en) { return I18n.T(Current, zh, en); }
        public static string Translate(string zh) { return I18n.Lookup(Current, zh, zh); }
        /// <summary>
        /// The template comes from T, so placeholders such as "{0} item(s)" are filled after
        /// translation.
        /// </summary>
        public static string T(string key, params object[] args) { return String.Format(T(key), args); }
        static Dictionary<string, string[]> Build()
        {
            // Each entry holds Chinese at index 0 and English at index 1, which is the layout T
            // reads.
            Dictionary<string, string[]> d = new Dictionary<string, string[]>();
            d["title"] = new string[] { "自助点餐", "Self-Service Ordering" };
            d["table"] = new string[] { "桌号", "Table" };
            d["dishes"] = new string[] { "已点菜品", "Your Order" };
            d["add"] = new string[] { "＋ 加菜", "+ Add" };
            d["del"] = new string[] { "－ 删除", "- Remove" };
            d["clear"] = new string[] { "清空", "Clear" };
            d["selected"] = new string[] { "已选 {0} 件", "{0} item(s)" };
            d["checkout"] = new string[] { "去结算", "Checkout" };
            d["total"] = new string[] { "合计", "Total" };
            d["confirmOrder"] = new string[] { "确认订单", "Confirm Order" };
            d["back"] = new string[] { "返回", "Back" };
            d["submit"] = new string[] { "提交订单", "Place Order" };
            d["submitHint"] = new string[] { "点「提交订单」后弹出收款二维码\r\n微信 / 支付宝 扫码，或用扫码枪扫顾客付款码", "Tap \"Place Order\" to get the payment QR code.\r\nScan with WeChat / Alipay, or scan the customer's pay code." };
            d["noDish"] = new string[] { "该分类暂时没有菜品", "No items in this category yet" };
            d["pay"] = new string[] { "扫码支付", "Scan to Pay" };
            d["payWaiting"] = new string[] { "等待顾客支付…", "Waiting for payment…" };
            d["payLeft"] = new string[] { "剩余 {0} 秒", "{0}s left" };
            d["payCancel"] = new string[] { "取消订单", "Cancel Order" };
            d["payScanHint"] = new string[] { "或用扫码枪扫顾客的付款码（微信 / 支付宝都可以）", "Or scan the customer's payment code (WeChat / Alipay)" };
            d["payScanSub"] = new string[] { "请顾客打开微信/支付宝的「收付款」页面，把条形码对准下方扫码器；扫到后会自动扣款。", "Ask the customer to open WeChat/Alipay → Pay, and hold the barcode to the scanner." };
            d["payByWechat"] = new string[] { "微信支付", "WeChat Pay" };
            d["payByAlipay"] = new string[] { "支付宝", "Alipay" };
            d["payTapWechat"] = new string[] { "请用微信扫码支付", "Scan with WeChat to pay" };
            d["payTapAlipay"] = new string[] { "请用支付宝扫码支付", "Scan with Alipay to pay" };
            d["payOk"] = new string[] { "支付成功", "Payment successful" };
            d["payOkTake"] = new string[] { "支付成功 · 小票已打印，请取走小票并凭票取餐", "Paid · receipt printed. Take it and wait for your food." };
            d["payPrinting"] = new string[] { "支付成功 ¥{0}，正在打印小票…", "Paid ¥{0}, printing receipt…" };
            d["payFailPrint"] = new string[] { "已收款，但小票打印失败，请找工作人员", "Paid, but the receipt failed to print. Please ask staff." };
            d["payCancelled"] = new string[] { "未完成收款，订单未提交（购物车已保留，可重试）", "Payment not completed. Your cart is kept — you can try again." };
            d["payCreating"] = new string[] { "正在创建支付订单…", "Creating payment order…" };
            d["payConfirming"] = new string[] { "已发起扣款，请在手机上确认支付…", "Confirm the payment on your phone…" };
            d["payScanning"] = new string[] { "正在扣款…", "Processing payment…" };
            d["payBadCode"] = new string[] { "无法识别的付款码", "Unrecognized payment code" };
            d["payTimeout"] = new string[] { "支付超时，订单已取消", "Payment timed out. Order cancelled." };
            d["rTitle"] = new string[] { "欢迎光临", "WELCOME" };
            d["rRestaurant"] = new string[] { "餐厅", "Store" };
            d["rAddress"] = new string[] { "地址", "Addr" };
            d["rPhone"] = new string[] { "电话", "Tel" };
            d["rTable"] = new string[] { "桌号", "Table" };
            d["rDelivery"] = new string[] { "外卖地址", "Delivery" };
            d["rOrderNo"] = new string[] { "单号", "Order No" };
            d["rTime"] = new string[] { "时间", "Time" };
            d["rDish"] = new string[] { "菜品", "Item" };
            d["rPrice"] = new string[] { "单价", "Price" };
            d["rQty"] = new string[] { "数量", "Qty" };
            d["rAmount"] = new string[] { "金额", "Amount" };
            d["rTotal"] = new string[] { "合计", "TOTAL" };
            d["rPayMethod"] = new string[] { "支付方式", "Payment" };
            d["rItems"] = new string[] { "件数", "Items" };
            d["rKitchen"] = new string[] { "厨房制作单", "KITCHEN ORDER" };
            d["rTotalQty"] = new string[] { "共 {0} 件", "{0} item(s)" };
            d["rQrHint"] = new string[] { "扫描下方二维码查看订单 / 参与活动", "Scan to view your order" };
            return d;
        }
    }
}
