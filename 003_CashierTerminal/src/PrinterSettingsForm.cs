/*
 * Builds a modal dialog where the cashier sets a connection mode and a target for two receipt
 * printers, one for customers and one for the kitchen, then tests and saves them. On Load the
 * saved settings go into the combo boxes. A background scan then probes the local IPv4 subnets for
 * hosts that accept TCP port 9100, and its results are passed back to the UI thread and merged
 * into the target lists. RefreshTargets rebuilds each target list from the selected mode while
 * keeping the typed text. Current reads a card back into a LocalPrinterConfig, which the test
 * buttons and SaveAndClose use.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.IO.Ports;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CashierTerminal
{
    /// <summary>
    /// Pairs a mode with its display text; ToString returns Text so the ComboBox shows the label,
    /// and the selected item is cast back to read Mode.
    /// </summary>
    internal sealed class PrinterModeChoice
    {
        public CashierPrinterMode Mode;
        public string Text = "";
        public override string ToString() { return Text; }
    }

    internal sealed class PrinterSettingsForm : Form
    {
        private readonly ComboBox _customerMode = new ComboBox();
        private readonly ComboBox _kitchenMode = new ComboBox();
        private readonly ComboBox _customerTarget = new ComboBox();
        private readonly ComboBox _kitchenTarget = new ComboBox();
        private readonly ComboBox _customerBaud = new ComboBox();
        private readonly ComboBox _kitchenBaud = new ComboBox();
        private readonly Label _status = new Label();
        private readonly RoundedButton _scan;
        /// <summary>
        /// Holds the host:9100 entries from the latest scan; the list is replaced as a whole on the
        /// UI thread and read by RefreshTargets when Network mode is selected.
        /// </summary>
        private readonly List<string> _networkPrinters = new List<string>();
        private readonly Panel _scroll = new Panel();
        /// <summary>
        /// Set while saved settings are applied, so the mode combos' SelectedIndexChanged handlers
        /// skip RefreshTargets until each target text is in place.
        /// </summary>
        private bool _loading;

        public PrinterSettingsForm()
        {
            Text = "收银端打印机设置";
            StartPosition = FormStartPosition.CenterParent;
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            // The layout is compact when the working area is at most 1400 wide or at most 800
            // high. For a 1366x728 area it is compact, so the size is 900x600, which fits within
            // the area minus 24. The Max calls keep the size at least 780x520 even on smaller
            // screens.
            bool compact = wa.Width <= 1400 || !(wa.Height > 800);
            int w = compact ? 900 : 940, h = compact ? 600 : 660;
            ClientSize = new Size(Math.Max(780, Math.Min(w, wa.Width - 24)), Math.Max(520, Math.Min(h, wa.Height - 24)));
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            AutoScaleMode = AutoScaleMode.Dpi; BackColor = CashierTheme.Page;
            Font = CashierTheme.Font(14);

            TableLayoutPanel root = new TableLayoutPanel();
            root.Dock = DockStyle.Fill; root.ColumnCount = 1; root.RowCount = 3;
            // Splits the form into a fixed 68-pixel header, a scroll area that takes the remaining
            // height, and an 88-pixel button bar.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 68)); root.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 88));
            Controls.Add(root);

            Panel header = new Panel(); header.Dock = DockStyle.Fill; header.BackColor = CashierTheme.Red;
            root.Controls.Add(header, 0, 0);
            Label h1 = new Label(); h1.Text = "打印机设置与连接测试"; h1.ForeColor = Color.White; h1.BackColor = Color.Transparent; h1.Font = CashierTheme.Font(23, FontStyle.Bold); h1.AutoSize = true; h1.Location = new Point(24, 8); header.Controls.Add(h1);
            Label h2 = new Label(); h2.Text = "顾客小票和后厨小票分别配置，支持 Windows 打印机、串口/蓝牙及网络打印机"; h2.ForeColor = Color.FromArgb(255, 220, 220); h2.BackColor = Color.Transparent; h2.Font = CashierTheme.Font(11); h2.AutoSize = true; h2.Location = new Point(26, 39); header.Controls.Add(h2);

            _scroll.Dock = DockStyle.Fill; _scroll.AutoScroll = true; _scroll.BackColor = BackColor;
            // The second card spans 336 to 646, so a minimum scroll height of 650 lets both cards
            // be reached when the middle row is shorter.
            _scroll.AutoScrollMinSize = new Size(800, 650); root.Controls.Add(_scroll, 0, 1);
            BuildPrinterCard("顾客小票打印机", "收款完成后打印给顾客", 14, _customerMode, _customerTarget, _customerBaud, true);
            BuildPrinterCard("后厨小票打印机", "收款完成后打印制作单", 336, _kitchenMode, _kitchenTarget, _kitchenBaud, false);

            RoundedPanel bottom = new RoundedPanel(); bottom.Dock = DockStyle.Fill; bottom.Margin = Padding.Empty; root.Controls.Add(bottom, 0, 2);
            _status.Left = 22; _status.Top = 7; _status.Width = 720; _status.Height = 26; _status.ForeColor = CashierTheme.Sub; _status.Font = CashierTheme.Font(11); bottom.Controls.Add(_status);
            _scan = new RoundedButton(); _scan.Text = "自动搜索打印机"; _scan.Left = 22; _scan.Top = 42; _scan.Width = 180; _scan.Height = 36; _scan.BaseColor = CashierTheme.Blue; _scan.HoverColor = Color.FromArgb(9, 89, 210); _scan.Click += delegate { ScanAll(); }; bottom.Controls.Add(_scan);
            RoundedButton save = new RoundedButton(); save.Text = "保存设置"; save.Left = 548; save.Top = 42; save.Width = 145; save.Height = 36; save.Anchor = AnchorStyles.Top | AnchorStyles.Right; save.BaseColor = CashierTheme.Red; save.HoverColor = CashierTheme.RedDark; save.Click += delegate { SaveAndClose(); }; bottom.Controls.Add(save);
            RoundedButton cancel = new RoundedButton(); cancel.Text = "取消"; cancel.Left = 704; cancel.Top = 42; cancel.Width = 145; cancel.Height = 36; cancel.Anchor = AnchorStyles.Top | AnchorStyles.Right; cancel.BaseColor = Color.FromArgb(230, 233, 239); cancel.HoverColor = Color.FromArgb(215, 220, 228); cancel.TextColor = CashierTheme.Text; cancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); }; bottom.Controls.Add(cancel);
            // Keeps Cancel and Save right-aligned, with floors. For a bar 880 wide: status is 832,
            // cancel.Left = max(430, 880-145-22) = 713, save.Left = max(270, 713-145-10) = 558.
            bottom.Resize += delegate { _status.Width = Math.Max(260, bottom.ClientSize.Width - 48); cancel.Left = Math.Max(430, bottom.ClientSize.Width - cancel.Width - 22); save.Left = Math.Max(270, cancel.Left - save.Width - 10); _scan.Left = 22; };
            // LoadSaved runs before ScanAll, so the saved targets are already in the boxes when
            // the scan results refresh the lists.
            Load += delegate { LoadSaved(); ScanAll(); };
            // Moves the form back inside the working area of its screen. Right and bottom edges
            // are checked first, then left and top, so the top-left corner stays visible when the
            // form is larger than the screen. When CASHIER_LAYOUT_TEST contains "printer"
            // (case-insensitive), the dialog and button bounds are written to a text file next to
            // the executable, and write errors are ignored.
            Shown += delegate { Rectangle screen = Screen.FromControl(this).WorkingArea; if (Right > screen.Right) Left = screen.Right - Width; if (Bottom > screen.Bottom) Top = screen.Bottom - Height; if (Left < screen.Left) Left = screen.Left; if (Top < screen.Top) Top = screen.Top; CashierLocalization.Apply(this); if ((Environment.GetEnvironmentVariable("CASHIER_LAYOUT_TEST") ?? "").IndexOf("printer", StringComparison.OrdinalIgnoreCase) >= 0) { try { string probe = "dialogBounds=" + Bounds.Left + "," + Bounds.Top + "," + Bounds.Width + "," + Bounds.Height + "\r\nclient=" + ClientSize.Width + "x" + ClientSize.Height + "\r\nsaveVisible=" + save.Visible + "\r\nsaveScreen=" + save.RectangleToScreen(save.ClientRectangle).ToString() + "\r\ncancelVisible=" + cancel.Visible + "\r\nbottomHeight=" + bottom.Height + "\r\n"; File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cashier-1366-printer-test.txt"), probe, new UTF8Encoding(false)); } catch { } } };
        }

        /// <summary>
        /// Adds one card at the given vertical offset and places the supplied combos, which are the
        /// form's own fields, so the rest of the form reads them directly. The customer flag is
        /// captured by the button handlers to choose which side to test.
        /// </summary>
        private void BuildPrinterCard(string titleText, string subtitleText, int top, ComboBox mode, ComboBox target, ComboBox baud, bool customer)
        {
            RoundedPanel card = new RoundedPanel(); card.Left = 16; card.Top = top; card.Width = 760; card.Height = 310; _scroll.Controls.Add(card);
            Label title = new Label(); title.Text = titleText; title.Left = 22; title.Top = 12; title.AutoSize = true; title.ForeColor = CashierTheme.Text; title.Font = CashierTheme.Font(18, FontStyle.Bold); card.Controls.Add(title);
            Label sub = new Label(); sub.Text = subtitleText; sub.Left = 22; sub.Top = 42; sub.AutoSize = true; sub.ForeColor = CashierTheme.Sub; sub.Font = CashierTheme.Font(11); card.Controls.Add(sub);
            Label lab = new Label(); lab.Text = "连接方式"; lab.Left = 22; lab.Top = 72; lab.AutoSize = true; lab.ForeColor = CashierTheme.Sub; lab.Font = CashierTheme.Font(11); card.Controls.Add(lab);
            mode.Left = 22; mode.Top = 94; mode.Width = 310; mode.Height = 34; mode.DropDownStyle = ComboBoxStyle.DropDownList; mode.Font = CashierTheme.Font(13); card.Controls.Add(mode);
            Label portLab = new Label(); portLab.Text = "目标端口 / 打印机 / IP:端口"; portLab.Left = 22; portLab.Top = 136; portLab.AutoSize = true; portLab.ForeColor = CashierTheme.Sub; portLab.Font = CashierTheme.Font(11); card.Controls.Add(portLab);
            // DropDown style lets the user type a value that is not in the list, such as an
            // IP:port the scan did not find.
            target.Left = 22; target.Top = 158; target.Width = 724; target.Height = 34; target.DropDownStyle = ComboBoxStyle.DropDown; target.Font = CashierTheme.Font(13); card.Controls.Add(target);
            Label baudLab = new Label(); baudLab.Text = "串口波特率"; baudLab.Left = 22; baudLab.Top = 199; baudLab.AutoSize = true; baudLab.ForeColor = CashierTheme.Sub; baudLab.Font = CashierTheme.Font(11); card.Controls.Add(baudLab);
            baud.Left = 22; baud.Top = 221; baud.Width = 200; baud.Height = 34; baud.DropDownStyle = ComboBoxStyle.DropDownList; baud.Font = CashierTheme.Font(13); baud.Items.AddRange(new object[] { "9600", "19200", "38400", "57600", "115200" }); baud.SelectedIndex = 0; card.Controls.Add(baud);
            RoundedButton test = new RoundedButton(); test.Text = "测试连接"; test.Left = 22; test.Top = 264; test.Width = 160; test.Height = 36; test.BaseColor = CashierTheme.Blue; test.HoverColor = Color.FromArgb(9, 89, 210); test.Click += delegate { TestConnection(customer); }; card.Controls.Add(test);
            RoundedButton testTicket = new RoundedButton(); testTicket.Text = customer ? "测试顾客小票" : "测试后厨小票"; testTicket.Left = 194; testTicket.Top = 264; testTicket.Width = 190; testTicket.Height = 36; testTicket.BaseColor = CashierTheme.Green; testTicket.HoverColor = Color.FromArgb(5, 150, 74); testTicket.Click += delegate { if (customer) TestCustomer(); else TestKitchen(); }; card.Controls.Add(testTicket);
            // None is added first, so index 0 is the fallback mode in ApplyConfig, and
            // RefreshTargets disables the target box for it.
            mode.Items.Add(new PrinterModeChoice { Mode = CashierPrinterMode.None, Text = "由自助终端机打印（本机不打印）" }); mode.Items.Add(new PrinterModeChoice { Mode = CashierPrinterMode.Windows, Text = "Windows 打印机驱动" }); mode.Items.Add(new PrinterModeChoice { Mode = CashierPrinterMode.Network, Text = "网络打印机（WiFi / 网口）" }); mode.Items.Add(new PrinterModeChoice { Mode = CashierPrinterMode.Serial, Text = "串口 / 蓝牙 SPP" });
            mode.SelectedIndexChanged += delegate { if (!_loading) RefreshTargets(mode, target); };
        }

        private void LoadSaved()
        {
            // Without this flag, setting the mode in ApplyConfig would refresh the target list
            // while its text is still empty. RefreshTargets would then select the first entry
            // before the saved target is written.
            _loading = true;
            CashierPrinterSettings saved = LocalPrinter.LoadSettings();
            ApplyConfig(_customerMode, _customerTarget, _customerBaud, saved.Customer);
            ApplyConfig(_kitchenMode, _kitchenTarget, _kitchenBaud, saved.Kitchen);
            _loading = false;
            // Refreshed after loading so each list matches its mode while the saved target text is
            // kept.
            RefreshTargets(_customerMode, _customerTarget); RefreshTargets(_kitchenMode, _kitchenTarget);
        }

        private static void ApplyConfig(ComboBox mode, ComboBox target, ComboBox baud, LocalPrinterConfig cfg)
        {
            // A missing config falls back to a default LocalPrinterConfig instead of failing.
            cfg = cfg ?? new LocalPrinterConfig();
            // Selects the first choice whose Mode equals the saved one; if none matches, index 0
            // (None) is used.
            for (int i = 0; i < mode.Items.Count; i++) { PrinterModeChoice c = mode.Items[i] as PrinterModeChoice; if (c != null && c.Mode == cfg.Mode) { mode.SelectedIndex = i; break; } }
            if (mode.SelectedIndex < 0) mode.SelectedIndex = 0;
            // Baud is matched by its text, so a saved 19200 selects index 1.
            SelectText(baud, cfg.Baud.ToString()); target.Text = cfg.Target ?? "";
        }

        private void RefreshTargets(ComboBox mode, ComboBox target)
        {
            // Clearing Items can change Text, so the current text is kept and put back after the
            // list is rebuilt.
            string old = target.Text;
            target.Items.Clear();
            PrinterModeChoice c = mode.SelectedItem as PrinterModeChoice;
            CashierPrinterMode m = c == null ? CashierPrinterMode.None : c.Mode;
            target.Enabled = m != CashierPrinterMode.None;
            // Windows lists installed printers, Network lists the last scan results and Serial
            // lists the current port names; None leaves the list empty.
            if (m == CashierPrinterMode.Windows) { foreach (string p in PrinterSettings.InstalledPrinters) target.Items.Add(p); }
            else if (m == CashierPrinterMode.Network) { foreach (string p in _networkPrinters) target.Items.Add(p); }
            else if (m == CashierPrinterMode.Serial) { foreach (string p in SerialPort.GetPortNames()) target.Items.Add(p); }
            target.Text = old;
            // Only an empty box gets the first list entry, so a saved or typed target is not
            // replaced here.
            if (string.IsNullOrEmpty(target.Text) && target.Items.Count > 0) target.SelectedIndex = 0;
        }

        private void ScanAll()
        {
            _scan.Enabled = false; _scan.Text = "正在搜索..."; _status.Text = "正在搜索 Windows 打印机、串口/蓝牙和网络打印机...";
            // The scan runs on a pool thread and the continuation also runs off the UI thread, so
            // every control update goes through BeginInvoke.
            Task.Factory.StartNew(() => DiscoverNetworkPrinters()).ContinueWith(delegate(Task<List<string>> t) {
                // If BeginInvoke throws, for example once the form's handle is gone, the catch
                // below tries to post the failure message and drops any second failure.
                try
                {
                    // A faulted task is checked first because reading Result on it would throw.
                    if (t.IsFaulted) { BeginInvoke(new Action(delegate { _status.Text = "打印机搜索失败"; FinishScan(); })); return; }
                    List<string> list = t.Result;
                    BeginInvoke(new Action(delegate {
                        _networkPrinters.Clear(); _networkPrinters.AddRange(list);
                        RefreshTargets(_customerMode, _customerTarget); RefreshTargets(_kitchenMode, _kitchenTarget);
                        _status.Text = list.Count == 0 ? "未发现网络打印机，可选择 Windows 打印机或串口/蓝牙" : "搜索完成，发现 " + list.Count + " 台网络打印机";
                        FinishScan();
                    }));
                }
                catch { try { BeginInvoke(new Action(delegate { _status.Text = "打印机搜索失败"; FinishScan(); })); } catch { } }
            });
        }

        /// <summary>
        /// Re-enables the scan button and relabels it for a repeat search.
        /// </summary>
        private void FinishScan() { _scan.Enabled = true; _scan.Text = "重新搜索打印机"; }

        // 并行探测本机所在各网段的 TCP 9100 端口。
        private static List<string> DiscoverNetworkPrinters()
        {
            // The HashSet drops duplicates when several adapters share a network.
            HashSet<string> hosts = new HashSet<string>();
            // Enumeration errors are swallowed, so any hosts gathered before the failure are still
            // probed.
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
            // At most 24 probes run at once. If all 254 hosts of one subnet time out, that takes
            // at least 11 waves of 160 ms, about 1.8 seconds.
            ParallelOptions options = new ParallelOptions(); options.MaxDegreeOfParallelism = 24;
            Parallel.ForEach(hosts, options, delegate(string host) { if (CanConnect9100(host)) found.Add(host + ":9100"); });
            List<string> list = new List<string>(found); list.Sort(); return list;
        }

        private static bool CanConnect9100(string host)
        {
            try
            {
                using (TcpClient c = new TcpClient())
                {
                    IAsyncResult async = c.BeginConnect(host, 9100, null, null);
                    // Waits 160 ms for the connect, and a timeout returns false while the using
                    // block disposes the client. EndConnect throws on a refused connection, and
                    // the catch turns that into false.
                    if (!async.AsyncWaitHandle.WaitOne(160)) return false; c.EndConnect(async); return true;
                }
            } catch { return false; }
        }

        /// <summary>
        /// Selects the item whose text matches, otherwise assigns Text. A null or empty value
        /// leaves the combo unchanged.
        /// </summary>
        private static void SelectText(ComboBox combo, string value) { if (string.IsNullOrEmpty(value)) return; for (int i = 0; i < combo.Items.Count; i++) if (Convert.ToString(combo.Items[i]) == value) { combo.SelectedIndex = i; return; } combo.Text = value; }

        private LocalPrinterConfig Current(ComboBox mode, ComboBox target, ComboBox baud)
        {
            // Reads the baud from the selected item, so "115200" gives 115200; a missing or
            // non-positive value becomes 9600.
            PrinterModeChoice c = mode.SelectedItem as PrinterModeChoice; int b; if (!int.TryParse(Convert.ToString(baud.SelectedItem), out b) || b <= 0) b = 9600;
            // Target is trimmed, so a whitespace-only entry becomes empty and fails the checks in
            // SaveAndClose.
            return new LocalPrinterConfig { Mode = c == null ? CashierPrinterMode.None : c.Mode, Target = (target.Text ?? "").Trim(), Baud = b };
        }

        private void TestConnection(bool customer)
        {
            LocalPrinterConfig cfg = customer ? Current(_customerMode, _customerTarget, _customerBaud) : Current(_kitchenMode, _kitchenTarget, _kitchenBaud);
            // None needs no local printer, so no connection is attempted.
            if (cfg.Mode == CashierPrinterMode.None) { _status.ForeColor = CashierTheme.Red; _status.Text = "当前选择为“由自助终端机打印”，本机无需连接打印机"; return; }
            // LocalPrinter reports errors as a string. A null or empty result counts as success;
            // anything else is shown after the failure prefix.
            string err = LocalPrinter.TestConnection(cfg); _status.ForeColor = string.IsNullOrEmpty(err) ? CashierTheme.Green : CashierTheme.Red; _status.Text = string.IsNullOrEmpty(err) ? (customer ? "顾客小票打印机连接正常" : "后厨打印机连接正常") : "连接失败：" + err;
        }

        private void TestCustomer()
        {
            LocalPrinterConfig cfg = Current(_customerMode, _customerTarget, _customerBaud);
            // IsConfigured is checked before printing, so an unset card shows a prompt instead of
            // a print error.
            if (!LocalPrinter.IsConfigured(cfg)) { _status.ForeColor = CashierTheme.Red; _status.Text = "请选择顾客小票打印机"; return; }
            // The sample lines total 38×1 + 3×2 = 44, which matches the 44m amount passed below.
            List<PrinterItem> items = new List<PrinterItem>(); items.Add(new PrinterItem { Name = "宫保鸡丁", Price = 38m, Qty = 1, Taste = "微辣" }); items.Add(new PrinterItem { Name = "米饭", Price = 3m, Qty = 2 });
            // The order number is "TEST" plus the time, so a test at 14:05:09 uses "TEST140509".
            string err = LocalPrinter.PrintReceipt(cfg, "前台收银测试", "TEST" + DateTime.Now.ToString("HHmmss"), "A001", "A08", "现金", items, 44m, false); _status.ForeColor = string.IsNullOrEmpty(err) ? CashierTheme.Green : CashierTheme.Red; _status.Text = string.IsNullOrEmpty(err) ? "顾客小票已发送到打印机" : "顾客小票打印失败：" + err;
        }

        private void TestKitchen()
        {
            LocalPrinterConfig cfg = Current(_kitchenMode, _kitchenTarget, _kitchenBaud);
            if (!LocalPrinter.IsConfigured(cfg)) { _status.ForeColor = CashierTheme.Red; _status.Text = "请选择后厨小票打印机"; return; }
            List<PrinterItem> items = new List<PrinterItem>(); items.Add(new PrinterItem { Name = "宫保鸡丁", Price = 38m, Qty = 1, Taste = "微辣" }); items.Add(new PrinterItem { Name = "米饭", Price = 3m, Qty = 2 });
            // Sends the same sample lines as the customer test, with the kitchen note and no
            // total.
            string err = LocalPrinter.PrintKitchen(cfg, "厨房测试", "TEST" + DateTime.Now.ToString("HHmmss"), "A001", "A08", items, "少盐"); _status.ForeColor = string.IsNullOrEmpty(err) ? CashierTheme.Green : CashierTheme.Red; _status.Text = string.IsNullOrEmpty(err) ? "后厨小票已发送到打印机" : "后厨小票打印失败：" + err;
        }

        private void SaveAndClose()
        {
            LocalPrinterConfig c = Current(_customerMode, _customerTarget, _customerBaud); LocalPrinterConfig k = Current(_kitchenMode, _kitchenTarget, _kitchenBaud);
            // The customer card is checked first, so when both cards lack a target only the
            // customer message shows. Nothing is saved until both checks pass.
            if (c.Mode != CashierPrinterMode.None && string.IsNullOrEmpty(c.Target)) { _status.ForeColor = CashierTheme.Red; _status.Text = "请选择或填写顾客小票打印机"; return; }
            if (k.Mode != CashierPrinterMode.None && string.IsNullOrEmpty(k.Target)) { _status.ForeColor = CashierTheme.Red; _status.Text = "请选择或填写后厨打印机"; return; }
            // Both configs are saved together before the dialog closes with OK.
            LocalPrinter.SaveSettings(new CashierPrinterSettings { Customer = c, Kitchen = k }); DialogResult = DialogResult.OK; Close();
        }
    }
}
