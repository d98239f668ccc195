/*
 * Stores the cashier's two printer setups, customer receipt and kitchen ticket, as key=value
 * lines, and prints to them through a Windows driver, raw TCP or a serial port. Settings are read
 * from the ini beside the executable. When that file is unusable, the reader falls back to a
 * per-user mirror and then a machine-wide one. Saving writes all three copies with a SHA-256
 * checksum over the six printer keys, and an explicitly saved copy whose checksum no longer
 * matches is rejected. Windows mode draws tickets with GDI+, while network and serial modes build
 * an ESC/POS byte stream in code page 936 and send it unchanged. Print and test methods return
 * null on success and an error message otherwise.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace CashierTerminal
{
    /// <summary>收银台本机小票/后厨单打印：配置存 cashier.ini，并镜像到用户及公共数据目录。</summary>
    internal static class LocalPrinter
    {
        /// <summary>
        /// Win32 spooler entry points used only by SendRaw, which pushes bytes to a named Windows
        /// printer as a RAW job outside the PrintDocument/GDI path.
        /// </summary>
        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);
        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr hPrinter);
        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool StartDocPrinter(IntPtr hPrinter, Int32 level, ref DOC_INFO_1 di);
        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndDocPrinter(IntPtr hPrinter);
        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool StartPagePrinter(IntPtr hPrinter);
        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndPagePrinter(IntPtr hPrinter);
        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool WritePrinter(IntPtr hPrinter, IntPtr pBytes, Int32 dwCount, out Int32 dwWritten);

        /// <summary>
        /// Level-1 document info for StartDocPrinter. Setting pDatatype to "RAW" makes the spooler
        /// pass the bytes to the device without driver rendering. Leaving pOutputFile null sends
        /// the job to the printer's port rather than to a file.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DOC_INFO_1
        {
            [MarshalAs(UnmanagedType.LPWStr)] public string pDocName;
            [MarshalAs(UnmanagedType.LPWStr)] public string pOutputFile;
            [MarshalAs(UnmanagedType.LPWStr)] public string pDatatype;
        }

        /// <summary>
        /// Primary settings file, kept next to the executable. ReadAll prefers it and rebuilds it
        /// from a mirror when it is missing or fails IsUsableConfig.
        /// </summary>
        private static string IniFile
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cashier.ini"); }
        }

        /// <summary>
        /// Per-user mirror under local application data; it is the first fallback ReadAll tries.
        /// </summary>
        private static string UserMirrorFile
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "SelfOrdering", "CashierTerminal", "cashier-printer.ini");
            }
        }

        /// <summary>
        /// Machine-wide mirror under common application data and the last fallback, so it is shared
        /// by every Windows user of the machine.
        /// </summary>
        private static string ProgramDataMirrorFile
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "SelfOrdering", "cashier-printer.ini");
            }
        }

        /// <summary>
        /// Returns only the customer-receipt printer; the kitchen printer is available through
        /// LoadSettings.
        /// </summary>
        public static LocalPrinterConfig Load()
        {
            return LoadSettings().Customer;
        }

        /// <summary>
        /// Both printers share one dictionary and are told apart by key prefix: "printer_" for the
        /// receipt printer and "kitchen_printer_" for the kitchen printer. With no usable file,
        /// both come back as mode None with baud 9600.
        /// </summary>
        public static CashierPrinterSettings LoadSettings()
        {
            Dictionary<string, string> d = ReadAll();
            return new CashierPrinterSettings
            {
                Customer = ReadConfig(d, "printer_", CashierPrinterMode.None),
                Kitchen = ReadConfig(d, "kitchen_printer_", CashierPrinterMode.None)
            };
        }

        /// <summary>
        /// Builds one config from the keys prefix+mode, prefix+target and prefix+baud, starting
        /// from the fallback mode. A missing or unparsable key leaves the earlier value in place.
        /// For example, printer_baud=abc or printer_baud=-1 leaves Baud as constructed, and the
        /// last step then makes it 9600 if it is not positive.
        /// </summary>
        private static LocalPrinterConfig ReadConfig(Dictionary<string, string> d, string prefix, CashierPrinterMode fallback)
        {
            LocalPrinterConfig c = new LocalPrinterConfig();
            c.Mode = fallback;
            string v;
            if (d.TryGetValue(prefix + "mode", out v))
            {
                int i;
                // The stored integer is cast directly to the enum. The print methods route any
                // value other than None, Windows or Network to the serial path.
                if (int.TryParse(v, out i)) c.Mode = (CashierPrinterMode)i;
            }
            if (d.TryGetValue(prefix + "target", out v)) c.Target = v;
            if (d.TryGetValue(prefix + "baud", out v))
            {
                int b;
                if (int.TryParse(v, out b) && b > 0) c.Baud = b;
            }
            // Guarantees a positive baud rate for SendSerial and the serial connection test.
            if (c.Baud <= 0) c.Baud = 9600;
            return c;
        }

        /// <summary>
        /// Load-modify-save: reading the current settings first keeps the stored kitchen printer
        /// while only the receipt printer is replaced.
        /// </summary>
        public static void Save(LocalPrinterConfig c)
        {
            CashierPrinterSettings settings = LoadSettings();
            settings.Customer = c;
            SaveSettings(settings);
        }

        public static void SaveSettings(CashierPrinterSettings settings)
        {
            // Starts from everything already stored, so keys this class does not manage survive
            // the rewrite.
            Dictionary<string, string> d = ReadAll();
            WriteConfig(d, "printer_", settings.Customer);
            WriteConfig(d, "kitchen_printer_", settings.Kitchen);
            // Marks the file as explicitly saved; from now on IsUsableConfig accepts it only if
            // the checksum below matches.
            d["printer_config_explicit"] = "1";
            d["printer_saved_at"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // Must come after both WriteConfig calls because the hash covers the six printer keys
            // just written. Editing any of them by hand afterwards makes the file fail
            // IsUsableConfig.
            d["printer_config_checksum"] = PrinterChecksum(d);

            string text = Serialize(d);
            bool saved = WriteProtected(IniFile, text);
            // The write call sits left of || so it still runs when an earlier copy already
            // succeeded. saved ends true if any one of the three copies was written.
            saved = WriteProtected(UserMirrorFile, text) || saved;
            saved = WriteProtected(ProgramDataMirrorFile, text) || saved;
            // Thrown only when all three locations refused the write, for example when the program
            // folder and both data folders are not writable.
            if (!saved) throw new IOException("打印机配置无法写入，请以管理员权限运行或检查目录权限");
        }

        /// <summary>
        /// A null config is written as a fresh LocalPrinterConfig. A non-positive baud is stored as
        /// "9600", the same default ReadConfig applies on the way back.
        /// </summary>
        private static void WriteConfig(Dictionary<string, string> d, string prefix, LocalPrinterConfig c)
        {
            c = c ?? new LocalPrinterConfig();
            d[prefix + "mode"] = ((int)c.Mode).ToString();
            d[prefix + "target"] = c.Target ?? "";
            d[prefix + "baud"] = c.Baud > 0 ? c.Baud.ToString() : "9600";
        }

        /// <summary>
        /// Picks the dictionary every settings read uses. A usable primary file wins and is copied
        /// out to both mirrors. Otherwise the first usable mirror, user before machine-wide, is
        /// written back over the primary file. If nothing is usable, the possibly empty primary
        /// contents are returned, and ReadConfig turns them into defaults.
        /// </summary>
        private static Dictionary<string, string> ReadAll()
        {
            Dictionary<string, string> primary = ReadFile(IniFile);
            if (IsUsableConfig(primary))
            {
                // MigratePrimary adds the flag and checksum to this same dictionary, so callers
                // see those keys even though the primary file itself is not rewritten here.
                MigratePrimary(primary);
                return primary;
            }
            string[] backups = { UserMirrorFile, ProgramDataMirrorFile };
            foreach (string file in backups)
            {
                Dictionary<string, string> d = ReadFile(file);
                if (IsUsableConfig(d))
                {
                    // Restores the primary file from the mirror. The result is ignored, so reading
                    // still succeeds when the program folder is read-only.
                    WriteProtected(IniFile, Serialize(d));
                    return d;
                }
            }
            return primary;
        }

        /// <summary>
        /// Parses lines into a case-insensitive dictionary, splitting at the first '=' and trimming
        /// both sides: "a = b=c" gives key "a" and value "b=c". Lines without '=' or starting with
        /// it are skipped, and a repeated key keeps its last value. A missing file or any read
        /// error yields an empty dictionary.
        /// </summary>
        private static Dictionary<string, string> ReadFile(string path)
        {
            Dictionary<string, string> d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (!File.Exists(path)) return d;
                string[] lines = File.ReadAllLines(path, Encoding.UTF8);
                foreach (string line in lines)
                {
                    int i = line.IndexOf('=');
                    if (i <= 0) continue;
                    d[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
                }
            }
            catch { }
            return d;
        }

        /// <summary>
        /// Two rules apply. A file marked printer_config_explicit=1 is usable only if its stored
        /// checksum equals one recomputed from its current values, ignoring hex letter case. An
        /// unmarked file is usable if either printer has a non-empty target.
        /// </summary>
        private static bool IsUsableConfig(Dictionary<string, string> d)
        {
            if (d == null || d.Count == 0) return false;
            string explicitFlag, checksum;
            if (d.TryGetValue("printer_config_explicit", out explicitFlag) && explicitFlag == "1")
            {
                return d.TryGetValue("printer_config_checksum", out checksum) &&
                    string.Equals(checksum, PrinterChecksum(d), StringComparison.OrdinalIgnoreCase);
            }
            string v;
            return (d.TryGetValue("printer_target", out v) && !string.IsNullOrEmpty(v)) ||
                (d.TryGetValue("kitchen_printer_target", out v) && !string.IsNullOrEmpty(v));
        }

        /// <summary>
        /// Stamps a usable primary dictionary with the flag when it is absent and a fresh checksum,
        /// then copies it to both mirrors. Errors are swallowed so that reading never fails because
        /// of mirroring.
        /// </summary>
        private static void MigratePrimary(Dictionary<string, string> d)
        {
            try
            {
                // An existing flag with any other value is left alone, so such a file stays under
                // the target-based rule in IsUsableConfig.
                if (!d.ContainsKey("printer_config_explicit")) d["printer_config_explicit"] = "1";
                d["printer_config_checksum"] = PrinterChecksum(d);
                string text = Serialize(d);
                WriteProtected(UserMirrorFile, text);
                WriteProtected(ProgramDataMirrorFile, text);
            }
            catch { }
        }

        /// <summary>
        /// Joins the six printer values with '|' behind a fixed prefix and hashes the UTF-8 bytes
        /// with SHA-256, returning 64 uppercase hex digits. Missing keys count as empty strings.
        /// Other keys, including the save time and the checksum itself, do not affect the result.
        /// </summary>
        private static string PrinterChecksum(Dictionary<string, string> d)
        {
            string val;
            d.TryGetValue("printer_mode", out val); string customerMode = val ?? "";
            d.TryGetValue("printer_target", out val); string customerTarget = val ?? "";
            d.TryGetValue("printer_baud", out val); string customerBaud = val ?? "";
            d.TryGetValue("kitchen_printer_mode", out val); string kitchenMode = val ?? "";
            d.TryGetValue("kitchen_printer_target", out val); string kitchenTarget = val ?? "";
            d.TryGetValue("kitchen_printer_baud", out val); string kitchenBaud = val ?? "";
            string raw = "SelfOrderingPrinterV1|" + customerMode + "|" + customerTarget + "|" + customerBaud + "|" +
                kitchenMode + "|" + kitchenTarget + "|" + kitchenBaud;
            using (SHA256 sha = SHA256.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(raw))).Replace("-", "");
            }
        }

        /// <summary>
        /// Writes every entry as key=value with CRLF line endings, in dictionary enumeration order.
        /// ReadFile reads these back to the same pairs as long as keys contain no '=' and values
        /// have no line breaks or leading or trailing spaces.
        /// </summary>
        private static string Serialize(Dictionary<string, string> d)
        {
            StringBuilder b = new StringBuilder();
            foreach (KeyValuePair<string, string> kv in d) b.Append(kv.Key).Append('=').Append(kv.Value).Append("\r\n");
            return b.ToString();
        }

        /// <summary>
        /// Returns false instead of throwing on any error. The text goes to path.tmp first and
        /// replaces the old file only after it is fully written; the result is then marked
        /// read-only and hidden.
        /// </summary>
        private static bool WriteProtected(string path, string text)
        {
            try
            {
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // An earlier copy written here is read-only, and File.Delete below would fail on
                // it, so the attribute is cleared first.
                if (File.Exists(path)) File.SetAttributes(path, FileAttributes.Normal);
                string tmp = path + ".tmp";
                // UTF-8 without a byte-order mark, matching the UTF-8 read in ReadFile.
                File.WriteAllText(tmp, text, new UTF8Encoding(false));
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
                File.SetAttributes(path, FileAttributes.ReadOnly | FileAttributes.Hidden);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A printer counts as set up only with a mode other than None and a non-empty target;
        /// every print and test method checks this first.
        /// </summary>
        public static bool IsConfigured(LocalPrinterConfig c)
        {
            return c != null && c.Mode != CashierPrinterMode.None && !string.IsNullOrEmpty(c.Target);
        }

        /// <summary>测试连接，成功返回 null，失败返回错误描述。</summary>
        public static string TestConnection(LocalPrinterConfig c)
        {
            if (!IsConfigured(c)) return "未配置打印机";
            try
            {
                // Windows mode only checks that the name is among the installed printers, compared
                // case-insensitively; nothing is sent to the printer.
                if (c.Mode == CashierPrinterMode.Windows)
                {
                    foreach (string name in PrinterSettings.InstalledPrinters)
                    {
                        if (string.Equals(name, c.Target, StringComparison.OrdinalIgnoreCase)) return null;
                    }
                    return "Windows 中未找到打印机：" + c.Target;
                }
                if (c.Mode == CashierPrinterMode.Network)
                {
                    // Target is "host" or "host:port", split at the last colon with 9100 as the
                    // default port. "printer-host:9101" gives port 9101, while "printer-host" and
                    // "printer-host:abc" give 9100, both with host "printer-host". A colon at
                    // index 0 leaves the whole string as the host. SendTcp parses the same way.
                    string host = c.Target; int port = 9100;
                    int colon = c.Target.LastIndexOf(':');
                    if (colon > 0)
                    {
                        host = c.Target.Substring(0, colon);
                        int p; if (int.TryParse(c.Target.Substring(colon + 1), out p)) port = p;
                    }
                    using (TcpClient tcp = new TcpClient())
                    {
                        IAsyncResult ar = tcp.BeginConnect(host, port, null, null);
                        // Waits at most 2500 ms for the connection. A refused or failed connect
                        // surfaces as an exception from EndConnect, which the catch below turns
                        // into the message.
                        if (!ar.AsyncWaitHandle.WaitOne(2500)) return "连接超时：" + host + ":" + port;
                        tcp.EndConnect(ar);
                    }
                    return null;
                }
                if (c.Mode == CashierPrinterMode.Serial)
                {
                    // Only opens and closes the port with 8N1 framing. This shows the port can be
                    // opened, not that a printer answers on it.
                    using (SerialPort port = new SerialPort(c.Target, c.Baud <= 0 ? 9600 : c.Baud, Parity.None, 8, StopBits.One))
                    {
                        port.Open(); port.Close();
                    }
                    return null;
                }
                // Reached only by a mode value that is none of the three handled modes.
                return "不支持的打印机连接方式";
            }
            catch (Exception ex)
            {
                // Any exception becomes the returned message, keeping the null-on-success
                // contract.
                return ex.Message;
            }
        }

        /// <summary>
        /// Windows mode renders through the driver. Every other configured mode gets an ESC/POS
        /// byte stream, sent over TCP for Network and over the serial port for anything else.
        /// </summary>
        public static string PrintReceipt(LocalPrinterConfig c, string storeName, string orderNo,
            string pickupNo, string table, string pay, IList<PrinterItem> items, decimal total, bool openDrawer)
        {
            if (!IsConfigured(c)) return "未配置本机小票打印机";
            try
            {
                if (c.Mode == CashierPrinterMode.Windows)
                {
                    return PrintWithWindowsDriver(c.Target, storeName, orderNo, pickupNo, table, pay, items, total, openDrawer);
                }
                byte[] bytes = BuildReceipt(storeName, orderNo, pickupNo, table, pay, items, total, openDrawer);
                if (c.Mode == CashierPrinterMode.Network) return SendTcp(c.Target, bytes);
                return SendSerial(c.Target, c.Baud, bytes);
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Prints one page through the driver. If asked, it follows with a separate RAW job for the
        /// drawer pulse, sent only when the printer name passes LooksLikeReceiptPrinter.
        /// </summary>
        private static string PrintWithWindowsDriver(string printer, string storeName, string orderNo,
            string pickupNo, string table, string pay, IList<PrinterItem> items, decimal total, bool openDrawer)
        {
            try
            {
                using (PrintDocument doc = new PrintDocument())
                {
                    // The document name prefers the pickup number, then the order number; when
                    // both are null only the label remains.
                    doc.DocumentName = "收银小票 " + (pickupNo ?? orderNo ?? "");
                    doc.PrinterSettings.PrinterName = printer;
                    // IsValid is false when no installed printer has this name; checking before
                    // Print returns a message instead of a driver exception.
                    if (!doc.PrinterSettings.IsValid) return "Windows 找不到打印机：" + printer;
                    // StandardPrintController prints without the progress dialog the default
                    // WinForms controller shows.
                    doc.PrintController = new StandardPrintController();
                    doc.DefaultPageSettings.Margins = new Margins(10, 10, 10, 10);
                    ChooseReceiptPaper(doc);
                    // The handler closes over the order data and draws the whole receipt on one
                    // page; HasMorePages false ends the job after it, whatever the item count.
                    doc.PrintPage += delegate(object sender, PrintPageEventArgs e)
                    {
                        DrawWindowsReceipt(e, storeName, orderNo, pickupNo, table, pay, items, total);
                        e.HasMorePages = false;
                    };
                    doc.Print();
                }
                // The pulse runs only after Print returns, and SendRaw's result is not checked, so
                // this method still returns null if the pulse fails.
                if (openDrawer && LooksLikeReceiptPrinter(printer))
                {
                    // 很多热敏/POS 打印机支持 ESC p 脉冲；失败不影响小票本身已打印。
                    byte[] kick = new byte[] { 0x1B, 0x70, 0x00, 0x19, 0xFA };
                    SendRaw(printer, kick);
                }
                return null;
            }
            catch (Exception ex)
            {
                return "Windows 打印失败：" + ex.Message;
            }
        }

        /// <summary>把一笔订单的菜品打印为一张后厨制作单。</summary>
        public static string PrintKitchen(LocalPrinterConfig c, string storeName, string orderNo,
            string pickupNo, string table, IList<PrinterItem> items, string note)
        {
            // Same routing and return contract as PrintReceipt, using the kitchen layout and
            // without a drawer option.
            if (!IsConfigured(c)) return "未配置后厨打印机";
            try
            {
                if (c.Mode == CashierPrinterMode.Windows)
                {
                    return PrintKitchenWithWindowsDriver(c.Target, storeName, orderNo, pickupNo, table, items, note);
                }
                byte[] bytes = BuildKitchen(storeName, orderNo, pickupNo, table, items, note);
                if (c.Mode == CashierPrinterMode.Network) return SendTcp(c.Target, bytes);
                return SendSerial(c.Target, c.Baud, bytes);
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Same steps as PrintWithWindowsDriver for the kitchen ticket, with no drawer pulse
        /// afterwards.
        /// </summary>
        private static string PrintKitchenWithWindowsDriver(string printer, string storeName, string orderNo,
            string pickupNo, string table, IList<PrinterItem> items, string note)
        {
            try
            {
                using (PrintDocument doc = new PrintDocument())
                {
                    doc.DocumentName = "后厨单 " + (pickupNo ?? orderNo ?? "");
                    doc.PrinterSettings.PrinterName = printer;
                    if (!doc.PrinterSettings.IsValid) return "Windows 找不到打印机：" + printer;
                    doc.PrintController = new StandardPrintController();
                    doc.DefaultPageSettings.Margins = new Margins(10, 10, 10, 10);
                    ChooseReceiptPaper(doc);
                    doc.PrintPage += delegate(object sender, PrintPageEventArgs e)
                    {
                        DrawWindowsKitchen(e, storeName, orderNo, pickupNo, table, items, note);
                        e.HasMorePages = false;
                    };
                    doc.Print();
                }
                return null;
            }
            catch (Exception ex)
            {
                return "Windows 打印失败：" + ex.Message;
            }
        }

        /// <summary>
        /// Acts only on names LooksLikeReceiptPrinter accepts. It takes the first paper size whose
        /// lowercase name contains a roll-width number or a receipt keyword, and otherwise keeps
        /// the driver default. Errors while listing paper sizes are swallowed with the same
        /// outcome.
        /// </summary>
        private static void ChooseReceiptPaper(PrintDocument doc)
        {
            try
            {
                string printer = doc.PrinterSettings.PrinterName ?? "";
                if (!LooksLikeReceiptPrinter(printer)) return;
                foreach (PaperSize ps in doc.PrinterSettings.PaperSizes)
                {
                    string name = (ps.PaperName ?? "").ToLowerInvariant();
                    if (name.Contains("58") || name.Contains("80") || name.Contains("receipt") || name.Contains("roll") ||
                        name.Contains("thermal") || name.Contains("小票") || name.Contains("热敏"))
                    {
                        doc.DefaultPageSettings.PaperSize = ps;
                        return;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// A name heuristic on a lowercase copy; the device itself is never queried, so any name
        /// containing one of these substrings counts, for example one holding "80" anywhere.
        /// </summary>
        private static bool LooksLikeReceiptPrinter(string name)
        {
            string n = (name ?? "").ToLowerInvariant();
            return n.Contains("pos") || n.Contains("receipt") || n.Contains("thermal") || n.Contains("58") || n.Contains("80") ||
                n.Contains("xp-") || n.Contains("mtp") || n.Contains("rp") || n.Contains("小票") || n.Contains("热敏") || n.Contains("蓝牙");
        }

        /// <summary>
        /// Lays out the receipt top-down in a column at most 320 units wide, centred within the
        /// margins. With Display units on a printer, one unit is 1/100 inch, the same unit
        /// MarginBounds uses.
        /// </summary>
        private static void DrawWindowsReceipt(PrintPageEventArgs e, string storeName, string orderNo,
            string pickupNo, string table, string pay, IList<PrinterItem> items, decimal total)
        {
            Graphics g = e.Graphics;
            g.PageUnit = GraphicsUnit.Display;
            float width = Math.Min(320.0f, e.MarginBounds.Width);
            // For example, a margin width of 500 gives a column width of 320 and x = Left + 90,
            // while a margin width of 260 gives 260 and x = Left.
            float x = e.MarginBounds.Left + Math.Max(0, (e.MarginBounds.Width - width) / 2.0f);
            float y = e.MarginBounds.Top;
            using (Font titleFont = new Font("Microsoft YaHei", 14, FontStyle.Bold, GraphicsUnit.Point))
            using (Font normalFont = new Font("Microsoft YaHei", 9.5f, FontStyle.Regular, GraphicsUnit.Point))
            using (Font boldFont = new Font("Microsoft YaHei", 11, FontStyle.Bold, GraphicsUnit.Point))
            using (StringFormat center = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Near })
            using (StringFormat left = new StringFormat { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Near })
            using (StringFormat right = new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Near })
            {
                // Draws text wrapped to the column, then moves the shared y down by the measured
                // height plus 2, never less than 17. A 15-unit line advances 17; a wrapped 34-unit
                // block advances 36. Each call changes the captured y, so call order is print
                // order.
                Action<string, Font, StringFormat> line = delegate(string text, Font font, StringFormat fmt)
                {
                    SizeF s = g.MeasureString(text ?? "", font, (int)width, fmt);
                    g.DrawString(text ?? "", font, Brushes.Black, new RectangleF(x, y, width, s.Height + 3), fmt);
                    y += Math.Max(17, s.Height + 2);
                };
                // Draws a rule across the column, then leaves an 8-unit gap.
                Action divider = delegate()
                {
                    g.DrawLine(Pens.Black, x, y, x + width, y);
                    y += 8;
                };
                line(storeName ?? "前台收银", titleFont, center);
                y += 3;
                divider();
                line("订单号：" + orderNo, normalFont, left);
                line("取餐号：" + pickupNo, boldFont, left);
                if (!string.IsNullOrEmpty(table)) line("桌号：" + table, normalFont, left);
                line("时间：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), normalFont, left);
                line("支付方式：" + pay, normalFont, left);
                divider();
                // items is iterated directly, so a null list throws inside the page handler, and
                // the catch in PrintWithWindowsDriver reports it.
                foreach (PrinterItem it in items)
                {
                    // Amount is printed as given with two decimals and is not recomputed from Qty;
                    // total is likewise printed as passed, not summed from the rows.
                    string row = it.Name + "  ×" + it.Qty + "    ¥" + it.Amount.ToString("0.00");
                    line(row, normalFont, left);
                    if (!string.IsNullOrEmpty(it.Taste)) line("  口味：" + it.Taste, normalFont, left);
                }
                divider();
                line("合计：¥" + total.ToString("0.00"), boldFont, right);
                y += 8;
                line("谢谢惠顾，请凭取餐号取餐", normalFont, center);
            }
        }

        /// <summary>
        /// Same column layout as DrawWindowsReceipt, with larger fonts and a line step of height
        /// plus 3 (minimum 18). It has no prices or total.
        /// </summary>
        private static void DrawWindowsKitchen(PrintPageEventArgs e, string storeName, string orderNo,
            string pickupNo, string table, IList<PrinterItem> items, string note)
        {
            Graphics g = e.Graphics;
            g.PageUnit = GraphicsUnit.Display;
            float width = Math.Min(320.0f, e.MarginBounds.Width);
            float x = e.MarginBounds.Left + Math.Max(0, (e.MarginBounds.Width - width) / 2.0f);
            float y = e.MarginBounds.Top;
            using (Font titleFont = new Font("Microsoft YaHei", 16, FontStyle.Bold, GraphicsUnit.Point))
            using (Font normalFont = new Font("Microsoft YaHei", 10, FontStyle.Regular, GraphicsUnit.Point))
            using (Font boldFont = new Font("Microsoft YaHei", 12, FontStyle.Bold, GraphicsUnit.Point))
            using (StringFormat center = new StringFormat { Alignment = StringAlignment.Center })
            using (StringFormat left = new StringFormat { Alignment = StringAlignment.Near })
            {
                Action<string, Font, StringFormat> line = delegate(string value, Font font, StringFormat fmt)
                {
                    SizeF s = g.MeasureString(value ?? "", font, (int)width, fmt);
                    g.DrawString(value ?? "", font, Brushes.Black, new RectangleF(x, y, width, s.Height + 3), fmt);
                    y += Math.Max(18, s.Height + 3);
                };
                Action divider = delegate()
                {
                    g.DrawLine(Pens.Black, x, y, x + width, y);
                    y += 8;
                };
                line(storeName ?? "厨房制作单", titleFont, center);
                line("后厨制作单", boldFont, center);
                divider();
                line("取餐号：" + pickupNo, boldFont, left);
                line("订单号：" + orderNo, normalFont, left);
                if (!string.IsNullOrEmpty(table)) line("桌号：" + table, normalFont, left);
                line("时间：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), normalFont, left);
                divider();
                foreach (PrinterItem it in items)
                {
                    // Each item line shows only name and quantity, in bold, behind a box glyph.
                    line("□ " + it.Name + "   ×" + it.Qty, boldFont, left);
                    if (!string.IsNullOrEmpty(it.Taste)) line("   口味：" + it.Taste, normalFont, left);
                }
                divider();
                // The note and its extra rule appear only when the note is non-empty.
                if (!string.IsNullOrEmpty(note))
                {
                    line("备注：" + note, normalFont, left);
                    divider();
                }
                line("请按单制作", boldFont, center);
            }
        }

        /// <summary>
        /// Builds the kitchen ticket as an ESC/POS stream. Text is encoded in code page 936 (GBK)
        /// with CRLF after each line, interleaved with the same control sequences BuildReceipt
        /// labels.
        /// </summary>
        private static byte[] BuildKitchen(string storeName, string orderNo, string pickupNo, string table,
            IList<PrinterItem> items, string note)
        {
            Encoding enc = Encoding.GetEncoding(936);
            using (MemoryStream ms = new MemoryStream())
            {
                Action<byte[]> raw = delegate(byte[] b) { ms.Write(b, 0, b.Length); };
                // line encodes text plus CRLF, while raw writes control bytes unchanged; both
                // append to the same stream in call order.
                Action<string> line = delegate(string v) { byte[] b = enc.GetBytes(v + "\r\n"); ms.Write(b, 0, b.Length); };
                raw(new byte[] { 0x1B, 0x40 });
                raw(new byte[] { 0x1B, 0x61, 0x01 });
                raw(new byte[] { 0x1B, 0x21, 0x10 });
                line(storeName ?? "后厨制作单");
                raw(new byte[] { 0x1B, 0x21, 0x00 });
                line("后厨制作单");
                raw(new byte[] { 0x1B, 0x61, 0x00 });
                line("--------------------------------");
                line("取餐号：" + pickupNo);
                line("订单号：" + orderNo);
                if (!string.IsNullOrEmpty(table)) line("桌号：" + table);
                line("时间：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                line("--------------------------------");
                foreach (PrinterItem it in items)
                {
                    // Each item name is switched to the title-size mode and reset right after, so
                    // the taste line prints at normal size.
                    raw(new byte[] { 0x1B, 0x21, 0x10 });
                    line("□ " + it.Name + "  x" + it.Qty);
                    raw(new byte[] { 0x1B, 0x21, 0x00 });
                    if (!string.IsNullOrEmpty(it.Taste)) line("   口味：" + it.Taste);
                }
                line("--------------------------------");
                if (!string.IsNullOrEmpty(note))
                {
                    line("备注：" + note);
                    line("--------------------------------");
                }
                line("请按单制作");
                line("");
                // The cut sequence follows one blank line; kitchen tickets get no drawer pulse.
                raw(new byte[] { 0x1D, 0x56, 0x42, 0x00 });
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Same stream format as BuildKitchen, adding prices and the total. The optional drawer
        /// pulse comes last, after the cut sequence.
        /// </summary>
        private static byte[] BuildReceipt(string storeName, string orderNo, string pickupNo, string table,
            string pay, IList<PrinterItem> items, decimal total, bool openDrawer)
        {
            // Code page 936 (GBK) turns the Chinese labels into the bytes the stream carries.
            Encoding enc = Encoding.GetEncoding(936);
            using (MemoryStream ms = new MemoryStream())
            {
                Action<byte[]> raw = delegate(byte[] b) { ms.Write(b, 0, b.Length); };
                Action<string> line = delegate(string v) { byte[] b = enc.GetBytes(v + "\r\n"); ms.Write(b, 0, b.Length); };

                raw(new byte[] { 0x1B, 0x40 });                       // 初始化
                raw(new byte[] { 0x1B, 0x61, 0x01 });                 // 居中
                raw(new byte[] { 0x1B, 0x21, 0x10 });                 // 标题加大
                line(storeName ?? "前台收银");
                raw(new byte[] { 0x1B, 0x21, 0x00 });
                line("--------------------------------");
                raw(new byte[] { 0x1B, 0x61, 0x00 });                 // 左对齐
                line("订单号：" + orderNo);
                line("取餐号：" + pickupNo);
                if (!string.IsNullOrEmpty(table)) line("桌号：" + table);
                line("时间：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                line("支付：" + pay);
                line("--------------------------------");
                foreach (PrinterItem it in items)
                {
                    line(it.Name + "  x" + it.Qty + "  ¥" + it.Amount.ToString("0.00"));
                    if (!string.IsNullOrEmpty(it.Taste)) line("  口味：" + it.Taste);
                }
                line("--------------------------------");
                raw(new byte[] { 0x1B, 0x61, 0x02 });                 // 右对齐
                raw(new byte[] { 0x1B, 0x21, 0x10 });
                line("合计：¥" + total.ToString("0.00"));
                raw(new byte[] { 0x1B, 0x21, 0x00 });
                raw(new byte[] { 0x1B, 0x61, 0x01 });                 // 居中
                line("谢谢惠顾，请凭取餐号取餐");
                line("");
                raw(new byte[] { 0x1D, 0x56, 0x42, 0x00 });           // 切纸

                if (openDrawer)
                {
                    // ESC p 脉冲，钱箱接在打印机时有效
                    raw(new byte[] { 0x1B, 0x70, 0x00, 0x19, 0xFA });
                }
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Opens the port with 8N1 framing and no handshake, and writes the whole buffer with a
        /// 5-second write timeout. Returns null on success or the exception message.
        /// </summary>
        private static string SendSerial(string com, int baud, byte[] data)
        {
            try
            {
                using (SerialPort port = new SerialPort(com, baud, Parity.None, 8, StopBits.One))
                {
                    port.WriteTimeout = 5000;
                    port.Handshake = Handshake.None;
                    port.Open();
                    port.Write(data, 0, data.Length);
                    port.BaseStream.Flush();
                    // Leaves 300 ms for buffered bytes to go out before Dispose closes the port.
                    System.Threading.Thread.Sleep(300);
                }
                return null;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Parses host:port like TestConnection (default port 9100), writes the whole buffer and
        /// closes. The Connect here has no 2500 ms limit of its own.
        /// </summary>
        private static string SendTcp(string target, byte[] data)
        {
            try
            {
                string host = target;
                int port = 9100;
                int colon = target.LastIndexOf(':');
                if (colon > 0)
                {
                    host = target.Substring(0, colon);
                    int p;
                    if (int.TryParse(target.Substring(colon + 1), out p)) port = p;
                }
                using (TcpClient tcp = new TcpClient())
                {
                    // Disables Nagle batching so the small buffer is sent without delay.
                    tcp.NoDelay = true;
                    tcp.Connect(host, port);
                    using (NetworkStream stream = tcp.GetStream())
                    {
                        stream.Write(data, 0, data.Length);
                        stream.Flush();
                    }
                }
                return null;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Sends bytes to a Windows printer as one single-page RAW spooler job. The handle opened
        /// first is closed in finally on every later path, including the early returns when a
        /// document or page cannot be started.
        /// </summary>
        private static string SendRaw(string printer, byte[] data)
        {
            IntPtr h = IntPtr.Zero;
            if (!OpenPrinter(printer, out h, IntPtr.Zero)) return "无法打开打印机：" + printer;
            try
            {
                DOC_INFO_1 di = new DOC_INFO_1();
                di.pDocName = "收银小票";
                di.pDatatype = "RAW";
                if (!StartDocPrinter(h, 1, ref di)) return "启动打印任务失败";
                if (!StartPagePrinter(h)) return "启动打印页失败";
                // WritePrinter takes an unmanaged pointer, so the data is copied into a CoTaskMem
                // buffer, which is freed right after the write.
                IntPtr unm = Marshal.AllocCoTaskMem(data.Length);
                Marshal.Copy(data, 0, unm, data.Length);
                Int32 written;
                bool ok = WritePrinter(h, unm, data.Length, out written);
                Marshal.FreeCoTaskMem(unm);
                EndPagePrinter(h);
                EndDocPrinter(h);
                // The result depends on WritePrinter's return value alone.
                return ok ? null : "写入打印机失败";
            }
            finally
            {
                ClosePrinter(h);
            }
        }
    }
}
