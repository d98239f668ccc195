/*
 * Keeps the kiosk form's shared helpers: choosing, filling and reading back print targets, sending
 * receipts, test printing, small control builders, language switching, the clock, page switching,
 * order options, diagnostics, close interception and the idle ad overlay. The mode combo index
 * decides the transport everywhere: 2 is a Windows printer, 3 is a LAN printer, and any other
 * index is a serial port. FillTarget fills a target combo for the current mode, TargetName reads
 * the chosen target back, and SendVia renders a ReceiptDoc to ESC/POS bytes and hands them to the
 * matching PrinterIO call. SetStatus writes to the status label and also appends to out\run.log
 * through Diag. For ads, a one-second timer compares the time since the last input, which the
 * message filter resets, with the idle threshold before showing the overlay.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace BtPrintDemo
{
    public sealed partial class MainForm : Form
    {
        // ---------------------- 工具 ----------------------
        // 解析当前的打印目标
        private static string TargetName(ComboBox modeCb, ComboBox targetCb)
        {
            // A missing target combo means no target. A missing mode combo counts as index 0, so
            // the serial branch is used.
            if (targetCb == null) return null;
            int mode = modeCb == null ? 0 : modeCb.SelectedIndex;
            // In mode 2 the list holds localized display names, so the chosen text is mapped back
            // to the real Windows printer name.
            if (mode == 2)
            {
                string s = Convert.ToString(targetCb.SelectedItem);
                return string.IsNullOrEmpty(s) ? null : RawPrinterName(s);
            }
            // In mode 3 the editable Text is read instead of SelectedItem, so a typed address
            // counts too. Windows printers listed under LAN are mapped back the same way.
            if (mode == 3)
            {
                string s = (targetCb.Text ?? "").Trim();
                return s.Length == 0 ? null : RawPrinterName(s);
            }
            // Any other mode expects a ComPortInfo item; an item of any other type yields null.
            var info = targetCb.SelectedItem as ComPortInfo;
            return info == null ? null : info.Name;
        }

        // 由显示名找回 Windows 打印机的原始名称，找不到时原样返回
        private static string RawPrinterName(string shown)
        {
            // The first raw name whose display form equals the shown text wins. Text that matches
            // no printer, such as a typed IP, comes back unchanged.
            foreach (string p in PrinterIO.WindowsPrinters())
                if (PrinterDisplayName(p) == shown) return p;
            return shown;
        }

        // 按当前模式把一张单据发出去，返回 null 表示成功，否则是错误信息
        private static string SendVia(ComboBox modeCb, ComboBox targetCb, ComboBox baudCb, ReceiptDoc doc)
        {
            string target = TargetName(modeCb, targetCb);
            // With no resolved target nothing is sent and null comes back, the same value the
            // callers read as success.
            if (string.IsNullOrEmpty(target)) return null;
            // The mode is read again with the same rules as TargetName, so the target string
            // always matches the transport it is handed to.
            byte[] data = doc.ToEscPos();
            int mode = modeCb == null ? 0 : modeCb.SelectedIndex;
            if (mode == 2) return PrinterIO.SendRaw(target, data);
            if (mode == 3) return PrinterIO.SendTcp(target, data);
            // The serial path takes the baud from ComBaud, which falls back to 9600.
            return PrinterIO.SendSerial(target, ComBaud(baudCb), data);
        }

        // Without fail the result is shown in a box. With fail (web admin) no box is shown; failures
        // are added to fail and the caller answers them.
        private string TestPrint(bool kitchen, bool customer, StringBuilder fail = null)
        {
            // Real store options are used and then overwritten for the test. BuildOrderOptions
            // also calls QueueService.NextPickupNo here.
            var opt = BuildOrderOptions();
            // The order number is TEST plus the time, e.g. 14:05:09 gives TEST140509.
            opt.OrderNo = "TEST" + DateTime.Now.ToString("HHmmss");
            opt.TableNo = "测试";
            var items = new List<ReceiptItem>();
            items.Add(new ReceiptItem { Name = "宫保鸡丁", Price = 38m, Qty = 1 });
            items.Add(new ReceiptItem { Name = "米饭", Price = 3m, Qty = 2 });

            // The out folder is created first because PrintOne is passed file names meant for it.
            Directory.CreateDirectory(OutDir());
            var sb = new StringBuilder();
            // When the caller passes no fail builder, a local one is made, so PrintOne always gets
            // a non-null builder and the result is shown in a message box.
            bool box = fail == null;
            if (box) fail = new StringBuilder();
            if (kitchen) PrintOne(_cboKitchenMode, _cboKitchenPort, _cboKitchenBaud,
                ReceiptBuilder.BuildKitchen(items, opt), "kitchen-test.bin", Loc.Disp("厨房单"), sb, fail);
            if (customer) PrintOne(_cboCustMode, _cboCustPort, _cboCustBaud,
                ReceiptBuilder.Build(items, opt), "receipt-test.bin", Loc.Disp("顾客小票"), sb, fail);

            // The status bar is single-line, so each CRLF becomes three spaces.
            SetStatus(sb.ToString().Replace("\r\n", "   "));
            if (box) MessageBox.Show(this, sb.ToString(),
                "测试打印", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return sb.ToString();
        }

        /// <summary>
        /// Refills both target combos from the stored choices and then reports how many devices
        /// were found.
        /// </summary>
        private void RefreshPorts()
        {
            // Nothing is built yet if both target combos are null.
            if (_cboKitchenPort == null && _cboCustPort == null) return;
            try
            {
                // The LAN scan is only requested when either side is in mode 3. The status text is
                // set before the scan call.
                bool refreshNetwork = (_cboKitchenMode != null && _cboKitchenMode.SelectedIndex == 3)
                    || (_cboCustMode != null && _cboCustMode.SelectedIndex == 3);
                if (refreshNetwork)
                {
                    SetStatus(Lang.Tr("正在扫描局域网打印机（同一 WiFi 下的网口机）…", "Scanning LAN printers, please wait..."));
                    NetPrinters.CachedOrScan();
                }
                // The kitchen list is filled first, preferring Bluetooth (kind 0) and excluding
                // nothing. The customer list then excludes the kitchen's freshly resolved target
                // and prefers USB (kind 1). Reversing this order would exclude the kitchen's old
                // selection instead.
                FillTarget(_cboKitchenMode, _cboKitchenPort, _cboKitchenBaud,
                    Store.Get("KITCHEN_TARGET", ""), null, 0);
                FillTarget(_cboCustMode, _cboCustPort, _cboCustBaud,
                    Store.Get("CUST_TARGET", ""), TargetName(_cboKitchenMode, _cboKitchenPort), 1);
                // Bauds are restored after FillTarget has re-enabled or disabled the baud combos.
                RestoreBaud(_cboKitchenBaud, "KITCHEN_BAUD");
                RestoreBaud(_cboCustBaud, "CUST_BAUD");

                var ports = Ports.List();
                int bt = 0, usb = 0;
                // The two flags are counted separately, so a port with both set adds to both
                // counts.
                foreach (var p in ports) { if (p.IsBluetooth) bt++; if (p.IsUsb) usb++; }
                // Only the cached LAN list is counted; no new scan happens here.
                int net = NetPrinters.Cached().Count;
                SetStatus(!Lang.IsEn
                    ? "串口 " + ports.Count + " 个（蓝牙 " + bt + " / USB " + usb
                      + "），Windows 打印机 " + PrinterIO.WindowsPrinters().Count + " 台，网络打印机 " + net + " 台"
                    : ports.Count + " serial port(s) (BT " + bt + " / USB " + usb + "), "
                      + PrinterIO.WindowsPrinters().Count + " Windows printer(s), "
                      + net + " network printer(s)");
            }
            catch (Exception ex) { SetStatus(Lang.Tr("枚举失败: ", "Enumeration failed: ") + ex.Message); }
        }

        // Windows 打印机名的本地化显示：副本(N) 翻译、网络 USB 翻译
        internal static string PrinterDisplayName(string name)
        {
            // Chinese UI or empty names need no translation.
            if (string.IsNullOrEmpty(name) || Lang.Current == "zh") return name;
            if (name == "导出为WPS PDF") return Lang.Tr("导出为WPS PDF", "Export to WPS PDF");
            string v = name;
            // Full-width or half-width brackets are accepted, e.g. "打印机（副本 2）" becomes "打印机(Copy
            // 2)" when Lang.Tr returns the English text.
            v = System.Text.RegularExpressions.Regex.Replace(v, @"[（(]副本\s*(\d+)[）)]", "(" + Lang.Tr("副本", "Copy") + " $1)");
            // The USB forms are replaced before the bare word. Otherwise "网络USB" would become
            // "NetworkUSB" with no space.
            v = v.Replace("网络 USB", Lang.Tr("网络 USB", "Network USB"));
            v = v.Replace("网络USB", Lang.Tr("网络USB", "Network USB"));
            v = v.Replace("网络", Lang.Tr("网络", "Network"));
            return v;
        }

        // 填目标下拉（并按优先级选中上次的同类设备）
        private void FillTarget(ComboBox modeCb, ComboBox targetCb, ComboBox baudCb, string prefer, string exclude, int preferKind)
        {
            // Items are cleared every time, so each call rebuilds the list for the current mode.
            if (targetCb == null) return;
            int mode = modeCb == null ? 0 : modeCb.SelectedIndex;
            targetCb.Items.Clear();

            // The baud combo is disabled in modes 2 and 3 because only serial uses a baud rate.
            if (mode == 2)   // Windows 打印机
            {
                foreach (string p in PrinterIO.WindowsPrinters()) targetCb.Items.Add(PrinterDisplayName(p));
                if (baudCb != null) baudCb.Enabled = false;
                // The stored preference is compared in display form because the items hold display
                // names. If nothing matches, the first printer is chosen.
                int sel = 0;
                if (!string.IsNullOrEmpty(prefer))
                {
                    for (int i = 0; i < targetCb.Items.Count; i++)
                        if (Convert.ToString(targetCb.Items[i]) == PrinterDisplayName(prefer)) { sel = i; break; }
                }
                // SelectedIndex is only set when the list has items, since index 0 on an empty
                // list would throw.
                if (targetCb.Items.Count > 0) targetCb.SelectedIndex = sel;
                return;
            }

            if (mode == 3)   // 局域网网口（先扫到的网口机，再 Windows 打印机）
            {
                foreach (string n in NetPrinters.Cached()) targetCb.Items.Add(n);
                foreach (string p in PrinterIO.WindowsPrinters()) targetCb.Items.Add(PrinterDisplayName(p));
                if (baudCb != null) baudCb.Enabled = false;
                if (!string.IsNullOrEmpty(prefer))
                {
                    // The stored value is put in the edit box first, so a target missing from the
                    // list still shows. A matching item then replaces it as the selection.
                    targetCb.Text = prefer;                       // IP 可能不在扫描结果里，直接塞进编辑框
                    for (int i = 0; i < targetCb.Items.Count; i++)
                        if (Convert.ToString(targetCb.Items[i]) == PrinterDisplayName(prefer)) { targetCb.SelectedIndex = i; break; }
                }
                else if (targetCb.Items.Count > 0) targetCb.SelectedIndex = 0;
                return;
            }

            // In serial mode SimPort always sits at index 0, so the fallback value sel2 = 0
            // selects it.
            if (baudCb != null) baudCb.Enabled = true;
            var list = Ports.List();
            targetCb.Items.Add(SimPort);
            foreach (var p in list) targetCb.Items.Add(p);

            int sel2 = 0;
            bool done = false;
            // The stored port is only taken if it isn't the excluded one. For example, if the
            // kitchen uses COM5 and the stored customer port is COM5, the match is skipped.
            if (!string.IsNullOrEmpty(prefer))
            {
                for (int i = 0; i < targetCb.Items.Count; i++)
                {
                    var p = targetCb.Items[i] as ComPortInfo;
                    if (p != null && p.Name == prefer && p.Name != exclude) { sel2 = i; done = true; break; }
                }
            }
            // Otherwise the first non-excluded port of the preferred kind is chosen. If none
            // exists, index 0 (SimPort) stays selected.
            if (!done)
            {
                // 没匹配上就按类型挑：0 蓝牙 / 1 USB
                for (int i = 0; i < targetCb.Items.Count; i++)
                {
                    var p = targetCb.Items[i] as ComPortInfo;
                    if (p == null || p.Name == exclude) continue;
                    bool hit = preferKind == 0 ? p.IsBluetooth : p.IsUsb;
                    if (hit) { sel2 = i; done = true; break; }
                }
            }
            // The list always holds at least SimPort, so sel2 is a valid index.
            targetCb.SelectedIndex = sel2;
        }

        private static void RestoreBaud(ComboBox cb, string key)
        {
            if (cb == null) return;
            // The stored baud is matched against the item text. If no item matches, the current
            // selection is left alone.
            string want = Store.Get(key, "9600");
            for (int i = 0; i < cb.Items.Count; i++)
                if (Convert.ToString(cb.Items[i]) == want) { cb.SelectedIndex = i; return; }
        }

        private static string ComName(ComboBox cb)
        {
            if (cb == null) return null;
            var info = cb.SelectedItem as ComPortInfo;
            return info == null ? null : info.Name;
        }

        private static int ComBaud(ComboBox cb)
        {
            // A missing combo or a selection that isn't a number gives 9600.
            if (cb == null) return 9600;
            int v;
            return int.TryParse(Convert.ToString(cb.SelectedItem), out v) ? v : 9600;
        }

        // ---------------------- 其它 ----------------------

        private static string OutDir()
        {
            // The out folder under the app base directory holds test prints, flow-test output and
            // run.log.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "out");
        }

        private void OpenOutDir()
        {
            try
            {
                string dir = OutDir();
                Directory.CreateDirectory(dir);
                // The path is quoted so directories with spaces open correctly.
                Process.Start("explorer.exe", "\"" + dir + "\"");
            }
            catch (Exception ex) { SetStatus("打开目录失败: " + ex.Message); }
        }

        // 清空面板里的动态控件，防止重建后控件越堆越多
        private static void DisposeChildren(Control parent)
        {
            if (parent == null) return;
            // Index 0 is removed repeatedly until none are left. Each control is removed before it
            // is disposed, and any Dispose exception is ignored so the loop still empties the
            // panel.
            while (parent.Controls.Count > 0)
            {
                var c = parent.Controls[0];
                parent.Controls.RemoveAt(0);
                try { c.Dispose(); } catch { }
            }
        }

        private Label MkLabel(string text, int x, int y)
        {
            return new Label { Text = text, Font = F(22), ForeColor = Palette.TextSub, AutoSize = true, Location = new Point(x, y) };
        }

        private ComboBox MkCombo(int x, int y, int w, string[] items, int itemHeight)
        {
            // This overload makes a non-editable drop-down list.
            return MkCombo(x, y, w, items, itemHeight, false);
        }

        private ComboBox MkCombo(int x, int y, int w, string[] items, int itemHeight, bool editable)
        {
            var cb = new ComboBox();
            // Editable combos accept typed text, which TargetName reads in mode 3.
            cb.DropDownStyle = editable ? ComboBoxStyle.DropDown : ComboBoxStyle.DropDownList;
            // Owner drawing lets items keep their raw strings while the text shown passes through
            // Loc.Disp.
            cb.DrawMode = DrawMode.OwnerDrawFixed;
            cb.ItemHeight = itemHeight;
            cb.Font = F(26);
            cb.Location = new Point(x, y);
            cb.Width = w;
            cb.Items.AddRange(items);
            // The first item is selected when there is one.
            if (items.Length > 0) cb.SelectedIndex = 0;
            cb.DrawItem += (sender, e) =>
            {
                e.DrawBackground();
                // An index of -1 has no item, so only the background is drawn.
                if (e.Index < 0) return;
                string text = Loc.Disp(Convert.ToString(((ComboBox)sender).Items[e.Index]));
                using (var br = new SolidBrush(e.ForeColor))
                    e.Graphics.DrawString(text, e.Font, br, e.Bounds.Left + S(10), e.Bounds.Top + S(14));
                e.DrawFocusRectangle();
            };
            return cb;
        }

        // ---------------------- 语言（中 英 日 韩 阿 西 法 德；阿拉伯语自动镜像）----------------------


        // 语言检查时跳过的控件：品牌名、副标题和语言切换框
        internal System.Collections.Generic.List<Control> LangCheckSkipControls()
        {
            // Only controls that have been built are added to the skip list.
            var ks = new System.Collections.Generic.List<Control>();
            if (_lblBrand != null) ks.Add(_lblBrand);
            if (_lblBrandSub != null) ks.Add(_lblBrandSub);
            if (_cboLangTop != null) ks.Add(_cboLangTop);
            return ks;
        }

        private static string DateText()
        {
            // Each UI language maps to a culture so the "dddd" weekday name is localized. Any
            // other code, English included, uses en-US.
            string culture = Lang.Current == "zh" ? "zh-CN" : Lang.Current == "ja" ? "ja-JP"
                : Lang.Current == "ko" ? "ko-KR" : Lang.Current == "ar" ? "ar-SA"
                : Lang.Current == "es" ? "es-ES" : Lang.Current == "fr" ? "fr-FR"
                : Lang.Current == "de" ? "de-DE" : "en-US";
            return DateTime.Now.ToString("yyyy-MM-dd dddd",
                System.Globalization.CultureInfo.GetCultureInfo(culture));
        }

        private void StartClock()
        {
            // Each tick also rewrites the date, so a day change or a language switch shows within
            // a second.
            _clock = new Timer { Interval = 1000 };
            _clock.Tick += (s, e) =>
            {
                _lblClock.Text = DateTime.Now.ToString("HH:mm");
                if (_lblDate != null) _lblDate.Text = DateText();
            };
            _clock.Start();
        }

        internal void PrepareSidebarStress()
        {
            // 加 12 个测试大类做侧栏布局压力测试
            for (int i = 1; i <= 12; i++) _categories.Add("测试大类" + i);
            PopulateSidebar();
            if (_categories.Count > 0) ShowCategory(_categories[0]);
            PerformLayout();
        }

        private void ShowPage(Panel page)
        {
            // The page fills the client area and is brought to the front.
            page.Bounds = new Rectangle(0, 0, ClientSize.Width, ClientSize.Height);
            page.Visible = true;
            page.BringToFront();
            // 从隐藏态重新显露时强制布局一次
            page.PerformLayout();
        }

        private void HidePages()
        {
            _pageCheckout.Visible = false;
            if (_pageLogin != null) _pageLogin.Visible = false;
            if (_pageAdmin != null) _pageAdmin.Visible = false;
        }

        // ---------------------- 订单 / 小票 ----------------------
        private List<ReceiptItem> CartToReceiptItems()
        {
            var list = new List<ReceiptItem>();
            // One receipt item is made per cart line, so the same dish with two tastes prints as
            // two lines.
            foreach (var l in _cart) list.Add(new ReceiptItem { Name = l.Dish.Name, Taste = l.Taste, Price = l.Dish.Price, Qty = l.Qty });
            return list;
        }

        // 把门店/纸宽/二维码之类的设置装进 ReceiptOptions
        private ReceiptOptions BuildOrderOptions()
        {
            var opt = new ReceiptOptions();
            // Paper index 1 means 48 characters per line; any other index means 32.
            opt.PaperChars = _cboPaper != null && _cboPaper.SelectedIndex == 1 ? 48 : 32;
            // The cached shop is used when present; otherwise it is loaded.
            var shop = _shop != null ? _shop : ShopInfo.Load();
            opt.ShopName = shop.Name;
            opt.StoreName = shop.Sub;
            opt.TableNo = shop.Table;
            opt.ShopPhone = shop.Phone;
            opt.ShopAddress = shop.Address;
            // Without the footer box a default line is used. Otherwise the trimmed text is used,
            // even if it is empty.
            opt.Footer = _txtFooter == null ? "请凭小票至取餐台取餐" : _txtFooter.Text.Trim();
            opt.Cfg = ReceiptConfig.Load();
            opt.PayMethod = "扫码支付";
            opt.Time = DateTime.Now;
            // The order number has one-second resolution, so two orders in the same second get the
            // same number.
            opt.OrderNo = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            opt.PickupNo = QueueService.NextPickupNo();
            // 取餐二维码：配置了 ORDER_QR_URL 才打印，内容为网址加订单号
            string onlineUrl = Store.Get("ORDER_QR_URL", "");
            // A QR code is only printed when the URL is stored. Its content is the URL followed
            // directly by the order number.
            opt.PrintQr = !string.IsNullOrEmpty(onlineUrl);
            opt.QrData = onlineUrl + opt.OrderNo;
            return opt;
        }

        private ReceiptDoc BuildOrderDoc()
        {
            return ReceiptBuilder.Build(CartToReceiptItems(), BuildOrderOptions());
        }

        // 清空购物车 -> 下一份订单
        private void ClearCart() { _cart.Clear(); RefreshCartBar(); SetStatus("订单已完成"); }

        // ---------------------- 检查/测试入口 ----------------------
        // 向购物车塞演示数据，用来在纯 dump 环境里看"提交订单"页
        internal void AddDemoItems()
        {
            // Menu indexes 0, 0, 1 and 4 are used, so the menu needs at least five dishes. Dish 0
            // ends up with quantity or lines for two.
            AddToCart(_menu[0]);
            AddToCart(_menu[0]);
            AddToCart(_menu[1]);
            AddToCart(_menu[4]);
        }

        internal void PrepareCheckoutForCheck()
        {
            // The cart is filled before the checkout list is built, so the list shows the demo
            // items.
            AddDemoItems();
            FillCheckoutList();
            ShowPage(_pageCheckout);
            PerformLayout();
        }

        // 端到端演示：加菜 -> 渲染两张单据 -> 写到 out 目录，返回简报。
        internal string RunFlowTest()
        {
            // The cart is emptied first so the flow test starts from a known state. Dish 0 is
            // added twice with different tastes.
            _cart.Clear();
            AddToCart(_menu[0], "微辣");
            AddToCart(_menu[0], "特辣");
            AddToCart(_menu[1]);
            AddToCart(_menu[4]);

            var items = CartToReceiptItems();
            var opt = BuildOrderOptions();
            // Both documents share one options object, so they carry the same order number and
            // pickup number.
            var cust = ReceiptBuilder.Build(items, opt);
            var kit = ReceiptBuilder.BuildKitchen(items, opt);
            var custBin = cust.ToEscPos();
            var kitBin = kit.ToEscPos();

            Directory.CreateDirectory(OutDir());
            File.WriteAllBytes(Path.Combine(OutDir(), "receipt.bin"), custBin);
            File.WriteAllBytes(Path.Combine(OutDir(), "kitchen.bin"), kitBin);
            // Previews are written as UTF-8 with a byte-order mark.
            File.WriteAllText(Path.Combine(OutDir(), "preview.txt"), cust.ToPreview(), new UTF8Encoding(true));
            File.WriteAllText(Path.Combine(OutDir(), "preview-kitchen.txt"), kit.ToPreview(), new UTF8Encoding(true));

            // Counts and totals come from the cart; byte sizes come from the rendered ESC/POS
            // data.
            return "件数=" + CartCount() + "   合计=¥" + ReceiptBuilder.Money(CartTotal())
                 + "\r\n顾客小票   = " + custBin.Length + " 字节  -> out\\receipt.bin"
                 + "\r\n厨房制作单 = " + kitBin.Length + " 字节  -> out\\kitchen.bin"
                 + "\r\n设备枚举：串口 " + Ports.List().Count + " 个，Windows 打印机 " + PrinterIO.WindowsPrinters().Count + " 台";
        }

        internal Control RootPage { get { return _root; } }
        internal Control CheckoutPage { get { return _pageCheckout; } }

        /// <summary>
        /// Static so static helpers can log too. Any I/O exception is swallowed, so logging never
        /// breaks the caller. Lines carry a millisecond timestamp.
        /// </summary>
        internal static void Diag(string msg)
        {
            // 诊断日志只写文件，不改状态栏
            try
            {
                string dir = OutDir();
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "run.log"),
                    DateTime.Now.ToString("HH:mm:ss.fff") + "  " + msg + "\r\n", new UTF8Encoding(true));
            }
            catch { }
        }

        internal void ShowToast(string text, Color color)
        {
            // Nothing happens until the toast label exists.
            if (_toast == null) return;
            _toast.Text = text;
            _toast.BackColor = color;
            _toast.Visible = true;
            _toast.BringToFront();
            // Stop followed by Start restarts the hide countdown on each new toast.
            if (_toastTimer != null) { _toastTimer.Stop(); _toastTimer.Start(); }
        }

        private static void RunAsync(Action work)
        {
            // The work runs on a thread-pool thread, so any control access inside it has to go
            // through Ui.
            System.Threading.ThreadPool.QueueUserWorkItem(_ => work());
        }

        // 句柄没建好或窗体已释放时直接放弃，否则 BeginInvoke 回 UI 线程
        private void Ui(Action a)
        {
            try
            {
                // Calls are dropped when the form is disposed or has no handle yet. BeginInvoke
                // queues the action without waiting, and exceptions from a form being torn down
                // are ignored.
                if (this.IsDisposed || !this.IsHandleCreated) return;
                this.BeginInvoke(a);
            }
            catch { }
        }

        // 拦截 WM_CLOSE：未放行 _allowClose 时只最小化
        protected override void WndProc(ref Message m)
        {
            // 0x0010 is WM_CLOSE. It is swallowed unless _allowClose is set or the runtime is
            // shutting down, and the window is minimized instead.
            if (m.Msg == 0x0010 && !_allowClose && !Environment.HasShutdownStarted)
            {
                KioskMode.Log("WM_CLOSE 被拦截，窗口最小化");
                this.WindowState = FormWindowState.Minimized;
                m.Result = IntPtr.Zero;
                return;
            }
            base.WndProc(ref m);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only user-initiated closes are cancelled. Other reasons, such as a Windows shutdown,
            // go on to the base handler.
            if (!_allowClose && e.CloseReason == CloseReason.UserClosing)
            {
                // 双保险（WndProc 之外再包一层）
                e.Cancel = true;
                this.WindowState = FormWindowState.Minimized;
                KioskMode.Log("关闭按钮被拦截，窗口已最小化");
                return;
            }
            base.OnFormClosing(e);
        }
        internal void ApplyLanguage()
        {
            // Arabic turns on right-to-left layout. Failures here are ignored so the rest of the
            // text still updates.
            try { this.RightToLeft = Lang.IsRtl ? RightToLeft.Yes : RightToLeft.No; this.RightToLeftLayout = Lang.IsRtl; } catch { }
            Diag("ApplyLanguage 开始: Lang.Current=" + Lang.Current + " IsEn=" + Lang.IsEn
                + " btnCheckout=" + (_btnCheckout == null ? "null" : "ok")
                + " btnSubmit=" + (_btnSubmit == null ? "null" : "ok"));

            // 静态文案直接赋值，下面的 Loc.Apply 再兜底一轮
            if (_btnCheckout != null) _btnCheckout.Text = Lang.T("checkout");
            if (_lblCheckoutTitle != null) _lblCheckoutTitle.Text = Lang.T("confirmOrder");
            if (_btnBack != null) _btnBack.Text = Lang.T("back");
            if (_btnSubmit != null) _btnSubmit.Text = Lang.T("submit");
            if (_lblCheckoutSumLabel != null) _lblCheckoutSumLabel.Text = Lang.T("total");
            if (_lblPayHint != null) _lblPayHint.Text = Lang.T("submitHint");
            // A language code that isn't in UiLangCodes gives IndexOf -1, which is clamped to 0.
            if (_cboLangTop != null) _cboLangTop.SelectedIndex =
                Math.Max(0, Array.IndexOf(UiLangCodes, Lang.Current));

            var shop = _shop != null ? _shop : ShopInfo.Load();
            // The subtitle shows the localized table label, the table, and the store subtitle.
            if (_lblBrandSub != null) _lblBrandSub.Text = Lang.T("table") + " " + shop.Table + "    ·    " + shop.Sub;
            // The cart bar text is rebuilt, and dish cards are recreated for the current category
            // so their text is in the new language.
            RefreshCartBar();
            // 语言变化时重建当前分类的菜品卡
            if (_categories.Count > 0) ShowCategory(_category);
            if (_lblDate != null) _lblDate.Text = DateText();
            if (_chkAdminQr != null) _chkAdminQr.Text = BtPrintDemo.Lang.Tr("在点餐页显示后台登录二维码", "Show admin QR on ordering page");
            RefreshAdminQrPanel();
            // Each refresh is wrapped on its own, so one failing section doesn't stop the later
            // ones or Loc.Apply.
            try { RefreshWebInfo(); } catch { }
            try { RefreshPorts(); } catch { }
            try { RefreshStats(); } catch { }
            try { UpdateLicUi(); } catch { }
            try { RefreshDishTastesForLanguage(); } catch { }
            Loc.Apply(this);
            try { if (_internationalPayForm != null) _internationalPayForm.ApplyLanguage(); } catch { }
            try { RefreshBackupLanguage(); RefreshBackupPanel(); } catch { }
            // The date and payment hint are set again after Loc.Apply so these values are the
            // final ones.
            if (_lblDate != null) _lblDate.Text = DateText();
            if (_lblPayHint != null) _lblPayHint.Text = Lang.T("submitHint");
            // Loc.Apply 之后再刷新一次授权态文字
            try { UpdateLicUi(); } catch { }
            Diag("ApplyLanguage 结束: checkout按钮文字=" + (_btnCheckout == null ? "null" : _btnCheckout.Text));
        }

        private void SetStatus(string s)
        {
            // The status label is optional, but the message is always logged.
            if (_status != null) _status.Text = s;
            Diag(s);   // 同时写入 out\run.log
        }

        // ---------------------- 待机广告 ----------------------

        private void InitializeAds()
        {
            // The overlay is built before the idle timer starts, since AdsIdleTick checks
            // _adOverlay.
            _ads = AdSettings.Load();
            BuildAdOverlay();
            _adIdleResetAt = DateTime.Now;
            _adIdleTimer = new Timer { Interval = 1000 };
            _adIdleTimer.Tick += (s, e) => AdsIdleTick();
            _adIdleTimer.Start();
            // The slide interval is at least 2 s, e.g. IntervalSeconds 0 gives 2000 ms. The slide
            // timer isn't started here; ShowAdOverlay turns it on.
            _adSlideTimer = new Timer { Interval = Math.Max(2, _ads.IntervalSeconds) * 1000 };
            _adSlideTimer.Tick += (s, e) => NextAdSlide();
            // 消息过滤器回调时重置空闲计时
            _adFilter = new AdActivityFilter(() => { _adIdleResetAt = DateTime.Now; });
            Application.AddMessageFilter(_adFilter);
            // On close, both timers stop, the filter is removed from the application, and the
            // current image is released.
            FormClosed += (s, e) =>
            {
                try { _adIdleTimer.Stop(); } catch { }
                try { _adSlideTimer.Stop(); } catch { }
                try { if (_adFilter != null) Application.RemoveMessageFilter(_adFilter); } catch { }
                DisposeAdImage();
            };
        }

        private void AdsIdleTick()
        {
            // Nothing happens when ads are off, the overlay isn't built, or it is already showing.
            if (!_ads.Enabled || _adOverlay == null || _adOverlay.Visible) return;
            if (!AdsCanShow()) return;
            // The idle time is clamped at zero if the clock goes backwards. For example,
            // IdleSeconds 60 shows ads after 60000 ms without input.
            double idleMs = Math.Max(0d, (DateTime.Now - _adIdleResetAt).TotalMilliseconds);
            // force is false here, so the Enabled setting is respected.
            if (idleMs >= _ads.IdleSeconds * 1000d) ShowAdOverlay(false);
        }

        // 结账/登录/后台页打开或窗口最小化时不播广告
        private bool AdsCanShow()
        {
            if (!this.Visible || !this.Enabled || WindowState == FormWindowState.Minimized) return false;
            if (_pageCheckout != null && _pageCheckout.Visible) return false;
            if (_pageLogin != null && _pageLogin.Visible) return false;
            if (_pageAdmin != null && _pageAdmin.Visible) return false;
            return true;
        }

        // 广告层：上方图片，下方信息条（门店 / 提示 / 计数）
        private void BuildAdOverlay()
        {
            // The black full-window panel stays hidden until ShowAdOverlay.
            _adOverlay = new Panel { Dock = DockStyle.Fill, BackColor = Color.Black, Visible = false };

            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0),
                ColumnCount = 1,
                RowCount = 2,
                BackColor = Color.Black
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            // The info bar has a fixed S(150) height; the image takes the rest.
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, S(150)));
            _adOverlay.Controls.Add(layout);

            _adPicture = new PictureBox { Dock = DockStyle.Fill, BackColor = Color.Black, SizeMode = PictureBoxSizeMode.Zoom };
            layout.Controls.Add(_adPicture, 0, 0);

            var bar = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0), BackColor = Color.FromArgb(18, 20, 24) };
            layout.Controls.Add(bar, 0, 1);

            var barLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0),
                ColumnCount = 3,
                RowCount = 1
            };
            // The bar is split 30/40/30 between shop, prompt and counter.
            barLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30f));
            barLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40f));
            barLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30f));
            bar.Controls.Add(barLayout);

            _adShop = new Label
            {
                AutoSize = false,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(S(32), 0, 0, 0),
                Font = F(27, FontStyle.Bold),
                ForeColor = Color.White
            };
            barLayout.Controls.Add(_adShop, 0, 0);

            _adPrompt = new Label
            {
                AutoSize = false,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = F(30, FontStyle.Bold),
                ForeColor = Color.White
            };
            barLayout.Controls.Add(_adPrompt, 1, 0);

            _adCounter = new Label
            {
                AutoSize = false,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleRight,
                Padding = new Padding(0, 0, S(32), 0),
                Font = F(25, FontStyle.Bold),
                ForeColor = Color.FromArgb(255, 190, 190)
            };
            barLayout.Controls.Add(_adCounter, 2, 0);

            // The click hook runs after every child has been added, so all of them close the
            // overlay on mouse down.
            HookAdClick(layout);
            // The overlay belongs to the form itself, so BringToFront can place it over every
            // page.
            this.Controls.Add(_adOverlay);
        }

        // 点广告层任意位置即关闭
        private void HookAdClick(Control c)
        {
            if (c == null) return;
            c.MouseDown += (s, e) => HideAdOverlay();
            foreach (Control child in c.Controls) HookAdClick(child);
        }

        private List<string> PlayableAdImages()
        {
            var list = new List<string>();
            if (_ads == null) return list;
            // Only images that still exist are kept.
            foreach (string img in _ads.Images) if (AdSettings.Exists(img)) list.Add(img);
            return list;
        }

        private bool ShowAdOverlay(bool force)
        {
            if (_adOverlay == null) return false;
            // Settings are reloaded on every show so edits take effect. An empty playlist returns
            // false even when forced.
            _ads = AdSettings.Load();
            _adPlaylist = PlayableAdImages();
            if (_adPlaylist.Count == 0) return false;
            if (!force && !_ads.Enabled) return false;
            _adIndex = 0;
            _adSlideTimer.Interval = Math.Max(2, _ads.IntervalSeconds) * 1000;
            // Slides only rotate when there is more than one image.
            _adSlideTimer.Enabled = _adPlaylist.Count > 1;
            _adOverlay.Bounds = new Rectangle(0, 0, ClientSize.Width, ClientSize.Height);
            _adOverlay.Visible = true;
            _adOverlay.BringToFront();
            ShowAdSlide(0);
            _adOverlay.PerformLayout();
            return true;
        }

        private void NextAdSlide()
        {
            if (_adOverlay == null || !_adOverlay.Visible || _adPlaylist.Count == 0) return;
            // The index wraps around, e.g. with 3 images, index 2 goes back to 0.
            _adIndex = (_adIndex + 1) % _adPlaylist.Count;
            ShowAdSlide(_adIndex);
        }

    }
}
