/*
 * Builds the license status panel, keeps it in step with the Lic state, and implements the cashier
 * web endpoints on the main form. BuildLicBlock creates the labels and buttons that UpdateLicUi
 * fills in later, and every license button calls Lic.ReportNow before redrawing. Most cashier
 * endpoints pass straight through to CashierService. Order creation first checks the license, then
 * checks each item against the local menu, stores the order through CashierService and prints
 * kitchen and customer receipts. Settlement rebuilds the customer receipt from the service's reply
 * and prints it again, and a cash payment opens the drawer in both paths.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Management;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Data;
using System.Data.SQLite;

namespace BtPrintDemo
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Places a title at (x, y) and a 620x400 box S(44) below it, then creates the status
        /// controls inside the box. Sizes and offsets go through S, so they follow the form's
        /// scale. The controls are stored in fields, and UpdateLicUi does nothing until this has
        /// run.
        /// </summary>
        private void BuildLicBlock(Panel c, int x, int y)
        {
            var st = new Label();
            st.Text = "授权状态";
            st.Font = F(28f, FontStyle.Bold);
            st.ForeColor = Palette.Text;
            st.AutoSize = true;
            st.Location = new Point(x, y);
            c.Controls.Add(st);

            var box = new Panel();
            box.BackColor = Color.FromArgb(250, 251, 252);
            box.Size = new Size(S(620), S(400));
            box.Location = new Point(x, y + S(44));
            c.Controls.Add(box);

            _lblLicStatus = new Label();
            _lblLicStatus.Font = F(34f, FontStyle.Bold);
            _lblLicStatus.ForeColor = Palette.Red;
            _lblLicStatus.AutoSize = false;
            _lblLicStatus.Size = new Size(S(580), S(46));
            _lblLicStatus.Location = new Point(S(20), S(18));
            box.Controls.Add(_lblLicStatus);

            _lblLicMsg = new Label();
            _lblLicMsg.Font = F(20f);
            _lblLicMsg.ForeColor = Palette.TextSub;
            _lblLicMsg.AutoSize = false;
            _lblLicMsg.Size = new Size(S(580), S(30));
            _lblLicMsg.Location = new Point(S(20), S(66));
            box.Controls.Add(_lblLicMsg);

            var la1 = new Label();
            la1.Text = "机器码（发给管理员做授权）";
            la1.Font = F(19f);
            la1.ForeColor = Palette.TextSub;
            la1.AutoSize = true;
            la1.Location = new Point(S(20), S(102));
            box.Controls.Add(la1);

            _lblLicCode = new Label();
            // Builds the font in pixels multiplied by _s directly instead of using F, so it scales
            // with the same factor.
            _lblLicCode.Font = new Font("Consolas", 26f * _s, FontStyle.Bold, GraphicsUnit.Pixel);
            _lblLicCode.ForeColor = Palette.Text;
            _lblLicCode.AutoSize = true;
            _lblLicCode.Location = new Point(S(20), S(136));
            box.Controls.Add(_lblLicCode);

            _btnLicCopyCode = new RoundButton("复制", _s);
            _btnLicCopyCode.Font = new Font("Microsoft YaHei UI", 18f * _s, FontStyle.Bold, GraphicsUnit.Pixel);
            _btnLicCopyCode.BaseColor = Palette.Page;
            _btnLicCopyCode.TextColor = Palette.Text;
            _btnLicCopyCode.BorderColor = Palette.Line;
            _btnLicCopyCode.Radius = 10;
            _btnLicCopyCode.Size = new Size(S(72), S(34));
            _btnLicCopyCode.Location = new Point(S(300), S(132));
            // Puts the machine code on the clipboard with persistence requested, so it survives
            // the app closing. The caption reads "Copied" for 1200 ms. If the clipboard call
            // throws, the exception is swallowed and the caption is left as it was.
            _btnLicCopyCode.Click += delegate
            {
                try
                {
                    Clipboard.SetDataObject(MachineInfo.Code(), true);
                    _btnLicCopyCode.Text = Lang.Tr("已复制", "Copied");
                    // Each click gets its own timer. The Tick handler stops and disposes the timer
                    // before restoring the caption, so it fires only once.
                    var reset = new System.Windows.Forms.Timer();
                    reset.Interval = 1200;
                    reset.Tick += delegate
                    {
                        reset.Stop();
                        reset.Dispose();
                        _btnLicCopyCode.Text = Lang.Tr("复制", "Copy");
                    };
                    reset.Start();
                }
                catch { }
            };
            box.Controls.Add(_btnLicCopyCode);

            _lblLicExpire = new Label();
            _lblLicExpire.Font = F(20f);
            _lblLicExpire.ForeColor = Palette.TextSub;
            _lblLicExpire.AutoSize = true;
            _lblLicExpire.Location = new Point(S(20), S(174));
            box.Controls.Add(_lblLicExpire);

            _lblLicLast = new Label();
            _lblLicLast.Font = F(19f);
            _lblLicLast.ForeColor = Palette.TextSub;
            _lblLicLast.AutoSize = false;
            _lblLicLast.Size = new Size(S(580), S(52));
            _lblLicLast.Location = new Point(S(20), S(296));
            box.Controls.Add(_lblLicLast);

            _btnLicBuy = new RoundButton(Lang.Tr("填写授权申请", "Fill License Request"), _s);
            _btnLicBuy.Font = new Font("Microsoft YaHei UI", 22f * _s, FontStyle.Bold, GraphicsUnit.Pixel);
            _btnLicBuy.BaseColor = Palette.Red;
            _btnLicBuy.TextColor = Color.White;
            _btnLicBuy.Radius = 12;
            _btnLicBuy.Size = new Size(S(230), S(48));
            _btnLicBuy.Location = new Point(S(20), S(232));
            // The payment dialog opens only when the request dialog returns OK and reports
            // PaymentRequired, and it receives the chosen plan index. Whatever the outcome, the
            // handler reports and then redraws, so the panel shows anything the dialogs changed.
            _btnLicBuy.Click += delegate
            {
                using (var dlg = new LicenseRequestDialog())
                {
                    if (dlg.ShowDialog(this) == DialogResult.OK && dlg.PaymentRequired)
                    {
                        using (var pay = new LicPayDialog(_s, dlg.SelectedPlanIndex))
                        {
                            pay.ShowDialog(this);
                        }
                    }
                }
                Lic.ReportNow();
                UpdateLicUi();
            };
            box.Controls.Add(_btnLicBuy);

            _btnLicRefresh = new RoundButton(Lang.Tr("刷新状态", "Refresh Status"), _s);
            _btnLicRefresh.Font = new Font("Microsoft YaHei UI", 22f * _s, FontStyle.Bold, GraphicsUnit.Pixel);
            _btnLicRefresh.BaseColor = Color.FromArgb(24, 132, 86);
            _btnLicRefresh.TextColor = Color.White;
            _btnLicRefresh.Radius = 12;
            _btnLicRefresh.Size = new Size(S(170), S(48));
            _btnLicRefresh.Location = new Point(S(260), S(232));
            _btnLicRefresh.Click += delegate
            {
                Lic.ReportNow();
                UpdateLicUi();
            };
            box.Controls.Add(_btnLicRefresh);

            _btnLicReport = new RoundButton("立即上报", _s);
            _btnLicReport.Font = new Font("Microsoft YaHei UI", 20f * _s, FontStyle.Bold, GraphicsUnit.Pixel);
            _btnLicReport.BaseColor = Palette.Page;
            _btnLicReport.TextColor = Palette.Text;
            _btnLicReport.BorderColor = Palette.Line;
            _btnLicReport.Radius = 12;
            _btnLicReport.Size = new Size(S(150), S(48));
            _btnLicReport.Location = new Point(S(440), S(232));
            // Unlike the refresh button, this one only reports and does not redraw the panel.
            _btnLicReport.Click += delegate
            {
                Lic.ReportNow();
            };
            box.Controls.Add(_btnLicReport);
        }

        internal void UpdateLicUi()
        {
            // Returns while the panel has not been built yet, so this method can be called at any
            // time.
            if (_lblLicStatus == null) return;
            bool blocked = false;
            // If Blocked throws, the code falls back to treating a not-Ok license as blocked.
            try { blocked = Lic.Blocked(); } catch { blocked = !Lic.Ok; }
            bool localOk = Lic.LocalActivationOk;
            bool licensed = Lic.Licensed;
            bool lifetime = licensed && Lic.IsLifetime;
            bool trial = licensed && Lic.IsTrialLicense;
            // Choices are checked in this order: lifetime, trial, licensed, local activation, then
            // the raw status. "未配置" is shown when licensing is disabled. Lifetime and trial both
            // require Licensed, so a lifetime flag without a license shows nothing special.
            string msg = lifetime ? Lang.Tr("终身授权版", "Lifetime License")
                      : trial ? Lang.Tr("安装赠送试用", "Free trial (installation gift)")
                      : licensed ? Loc.Disp("已授权")
                      : localOk ? Lang.Tr("本机已激活", "Activated locally")
                      : Loc.Disp(Lic.Enabled ? Lic.Status : "未配置");
            // Days is forced to -1 when unlicensed, which drops the remaining-days suffix.
            // Lifetime never shows it either. Example: licensed, not lifetime, Days 30 gives the
            // message followed by " (30 day(s) left)" in English.
            int days = licensed ? Lic.Days : -1;
            _lblLicStatus.Text = msg + (!lifetime && days >= 0 ? string.Format(Lang.Tr("（剩余 {0} 天）", " ({0} day(s) left)"), days) : "");
            _btnLicBuy.Visible = !lifetime;
            // Lifetime hides the buy button, so the refresh and report buttons move left from
            // 260/440 to 20/210 to close the gap.
            _btnLicRefresh.Location = new Point(S(lifetime ? 20 : 260), S(232));
            _btnLicReport.Location = new Point(S(lifetime ? 210 : 440), S(232));
            // Blocked wins over the expiry warning. The text is red when blocked, orange while the
            // warning is active and green otherwise.
            _lblLicStatus.ForeColor = blocked ? Palette.Red
                : Lic.ExpirationWarningActive ? Color.FromArgb(230, 126, 34)
                : Color.FromArgb(18, 150, 80);

            // Picks the detail line with the same precedence as the headline. Trial text changes
            // with blocked state and the expiry warning. Without a license it falls back to the
            // request status, if there is one.
            if (lifetime) _lblLicMsg.Text = Lang.Tr("本机已获得终身授权，无需再次购买年限", "Lifetime license active - no renewal required");
            else if (trial)
            {
                if (blocked) _lblLicMsg.Text = Lang.Tr("安装赠送试用已到期，完成续费授权前禁止下单", "Installation trial has expired - ordering is disabled until renewed");
                else if (Lic.ExpirationWarningActive) _lblLicMsg.Text = string.Format(Lang.Tr("安装赠送试用仅剩 {0} 天，请尽快完成厂家授权。", "Trial expires in {0} day(s). Please renew as soon as possible."), Lic.Days);
                else _lblLicMsg.Text = string.Format(Lang.Tr("安装赠送试用：{0} 天，到期后将禁止下单。", "Installation trial: {0} day(s) remaining"), Lic.Days);
            }
            else if (licensed) _lblLicMsg.Text = Lang.Tr("授权正常", "License OK") + (Lic.Days >= 0 ? string.Format(Lang.Tr("，剩余 {0} 天", ", {0} day(s) left"), Lic.Days) : "");
            else if (localOk) _lblLicMsg.Text = Lang.Tr("本机已激活，有效期至 ", "Local activation is active until ") + Lic.LocalExpire;
            else if (!Lic.Enabled) _lblLicMsg.Text = Lang.Tr("授权尚未配置，请联系管理员", "License is not configured - please contact your administrator");
            else if (!string.IsNullOrEmpty(Lic.RequestStatus)) _lblLicMsg.Text = Lang.Tr("授权申请：", "Authorization request: ") + Lic.RequestStatus + " · " + Lic.RequestMessage;
            else _lblLicMsg.Text = Loc.Disp(Lic.Status) + Lang.Tr("，请联系管理员", ", please contact your admin");

            _lblLicCode.Text = MachineInfo.Code();
            _btnLicCopyCode.Text = Lang.Tr("复制", "Copy");
            // Uses Lic.Expire for a licensed install, LocalExpire when only local activation
            // holds, and Lic.Expire again otherwise.
            string exp = licensed ? Lic.Expire : (localOk ? Lic.LocalExpire : Lic.Expire);
            _lblLicExpire.Text = lifetime ? Lang.Tr("永久有效", "Never expires") : (string.IsNullOrEmpty(exp) ? Loc.Disp("到期：—") : Loc.Disp("到期：") + exp);
            _lblLicLast.Text = Lang.Tr("授权信息已更新", "License information is current") + (string.IsNullOrEmpty(Lic.LastReport) ? "" : Lang.Tr(" · 更新时间：", " · Updated: ") + Lic.LastReport);
            UpdateLicBanner();
            try
            {
                // Checkout and submit are disabled while blocked. Both are null-checked and any
                // exception here is ignored, so the rest of the panel update still stands.
                if (_btnCheckout != null) _btnCheckout.Enabled = !blocked;
                if (_btnSubmit != null) _btnSubmit.Enabled = !blocked;
            }
            catch { }
        }

        // 管理中心 · 收银员
        internal string WebCashierLogin(string body) { return CashierService.Login(body); }
        internal string WebCashierLogout(string token) { return CashierService.Logout(token); }
        /// <summary>
        /// These wrappers hand the session and raw body to CashierService unchanged and return its
        /// JSON string. No checks are made at this layer.
        /// </summary>
        internal string WebCashierState(CashierSession s) { return CashierService.State(s); }
        internal string WebCashierMenu(CashierSession s) { return CashierService.MenuJson(s); }
        internal string WebCashierShiftOpen(CashierSession s, string body) { return CashierService.OpenShift(s, body); }
        internal string WebCashierShiftClose(CashierSession s, string body) { return CashierService.CloseShift(s, body); }
        internal string WebCashierOrders(CashierSession s, string body) { return CashierService.ListOrders(s, body); }
        internal string WebCashierRefund(CashierSession s, string body) { return CashierService.Refund(s, body); }
        internal string WebCashierReport(CashierSession s, string body) { return CashierService.Report(s, body); }

        /// <summary>
        /// Creates a cashier order from a JSON body and returns a JSON string. Steps: license gate,
        /// item validation against the local menu, order creation in CashierService, then printing,
        /// which is skipped for a duplicate request.
        /// </summary>
        internal string WebCashierCreateOrder(CashierSession s, string body)
        {
            // Checked first, so a blocked install neither parses the body nor prints anything.
            if (Lic.Blocked()) return CashierService.Error("授权文件缺失、损坏或已到期，当前禁止下单");
            var req = WebServer.Parse(body);
            var menu = new List<Dish>();
            var cats = new List<string>();
            LocalDb.LoadMenu(menu, cats);
            // Case-insensitive lookup by dish name. When two dishes share a name, the first one
            // loaded wins. Prices always come from the menu and never from the request.
            var lookup = new Dictionary<string, Dish>(StringComparer.OrdinalIgnoreCase);
            foreach (var d in menu) if (!lookup.ContainsKey(d.Name)) lookup[d.Name] = d;
            var items = new List<ReceiptItem>();
            foreach (var o in AsList(req, "items"))
            {
                var row = o as Dictionary<string, object>;
                if (row == null) continue;
                string name = WebServer.Str(row, "name").Trim();
                int qty = WebServer.Int(row, "qty", 0);
                // Rows are dropped silently when they are not objects, have an empty name, have a
                // quantity outside 1..99, or name an unknown dish. Example: a single row
                // {name:"x", qty:0} is dropped, leaving no items, and the reply is the empty-cart
                // error.
                if (name.Length == 0 || qty <= 0 || qty > 99) continue;
                Dish d;
                if (!lookup.TryGetValue(name, out d)) continue;
                var ri = new ReceiptItem();
                // Stores the menu's spelling of the name, so a client sending a different letter
                // case still prints the canonical name.
                ri.Name = d.Name; ri.Price = d.Price; ri.Qty = qty;
                ri.Taste = WebServer.Str(row, "taste").Trim();
                items.Add(ri);
            }
            if (items.Count == 0) return CashierService.Error("购物车为空");

            string table = WebServer.Str(req, "table").Trim();
            string orderType = WebServer.Str(req, "orderType").Trim();
            // An empty order type defaults to dine_in. For takeaway, the table is replaced with
            // the fixed takeaway label whatever the client sent.
            if (orderType.Length == 0) orderType = "dine_in";
            if (orderType == "takeaway") table = "外卖";
            string address = WebServer.Str(req, "deliveryAddress").Trim();
            string pay = WebServer.Str(req, "pay").Trim();
            if (pay.Length == 0) pay = "现金";
            bool unpaid = WebServer.Bool(req, "unpaid");
            // Unpaid replaces the payment method with a fixed unpaid label and sets paymentStatus
            // to "unpaid". Otherwise the status is "paid", and an empty method defaults to 现金.
            if (unpaid) pay = "未收款 / 未结账";
            string paymentStatus = unpaid ? "unpaid" : "paid";
            string note = WebServer.Str(req, "note").Trim();
            string requestId = WebServer.Str(req, "requestId").Trim();
            // An absent key means print. A key that is present uses its boolean value, so printing
            // is skipped only when the key is there and false.
            bool printCustomer = !req.ContainsKey("printCustomer") || WebServer.Bool(req, "printCustomer");
            bool printKitchen = !req.ContainsKey("printKitchen") || WebServer.Bool(req, "printKitchen");
            var o2 = BuildOrderOptions();
            o2.Time = DateTime.Now;
            // The order number is "C" followed by the local time to the millisecond, which is 17
            // digits.
            o2.OrderNo = "C" + o2.Time.ToString("yyyyMMddHHmmssfff");
            o2.PickupNo = QueueService.NextPickupNo();
            o2.TableNo = table;
            o2.OrderType = orderType;
            o2.DeliveryAddress = address;
            o2.PayMethod = pay;

            var create = CashierService.CreateOrder(s, o2.OrderNo, o2.Time, o2.TableNo,
                pay, paymentStatus, items, o2.PickupNo, note, orderType, requestId);
            // When creation fails, the service message is returned as an error and nothing is
            // printed.
            if (!create.Ok) return CashierService.Error(create.Message);
            // A duplicate is recognised only by this exact service message. A duplicate skips all
            // printing and the drawer, and the reply carries the original order's numbers from
            // create.
            bool duplicate = create.Message == "重复提交，返回原订单";
            string printErrors = "";
            if (!duplicate)
            {
                Directory.CreateDirectory(OutDir());
                var log = new StringBuilder();
                var errs = new StringBuilder();

                // Kitchen printing counts as successful only when errs did not grow during
                // PrintOne. Only then is the queue status moved to 制作中.
                int errKitchenStart = errs.Length;
                if (printKitchen) PrintOne(_cboKitchenMode, _cboKitchenPort, _cboKitchenBaud,
                    ReceiptBuilder.BuildKitchen(items, o2), "cashier-kitchen.bin", "厨房单", log, errs);
                bool kitchenPrintedOk = printKitchen && errs.Length == errKitchenStart;

                if (printCustomer)
                {
                    PrintOne(_cboCustMode, _cboCustPort, _cboCustBaud,
                        ReceiptBuilder.Build(items, o2), "cashier-receipt.bin", "顾客小票", log, errs);
                    // The drawer opens whenever the customer receipt was requested and the method
                    // contains 现金, even if that print failed.
                    if (pay.IndexOf("现金", StringComparison.OrdinalIgnoreCase) >= 0) OpenCashDrawer();
                }

                if (kitchenPrintedOk) QueueService.UpdateStatus(create.OrderNo, "制作中");
                printErrors = errs.ToString();
            }
            // Numbers come from the create result rather than o2, which matters for duplicates.
            // Total uses invariant formatting with two decimals, so 12.5 becomes "12.50".
            return Encoding.UTF8.GetString(WebServer.Json(new Dictionary<string, object>
            {
                { "ok", true }, { "orderNo", create.OrderNo }, { "pickupNo", create.PickupNo },
                { "total", create.Total.ToString("0.00", CultureInfo.InvariantCulture) }, { "msg", create.Message }, { "paymentStatus", paymentStatus }, { "unpaid", unpaid },
                { "printErrors", printErrors }
            }));
        }

        /// <summary>
        /// Settles through CashierService and returns its reply untouched when the reply cannot be
        /// parsed or ok is false. On success the customer receipt is rebuilt from the reply, not
        /// the request, and then printed.
        /// </summary>
        internal string WebCashierSettleOrder(CashierSession s, string body)
        {
            string settled = CashierService.SettleOrder(s, body);
            var r = WebServer.Parse(settled);
            if (r == null || !WebServer.Bool(r, "ok")) return settled;
            var req = WebServer.Parse(body);
            // Same rule as order creation: printing is skipped only when printCustomer is present
            // and false.
            bool printCustomer = !req.ContainsKey("printCustomer") || WebServer.Bool(req, "printCustomer");
            string printErrors = "";
            if (printCustomer)
            {
                var items = new List<ReceiptItem>();
                foreach (var o in AsList(r, "items"))
                {
                    var row = o as Dictionary<string, object>;
                    if (row == null) continue;
                    var ri = new ReceiptItem();
                    ri.Name = WebServer.Str(row, "name");
                    decimal pr;
                    // When the price text fails to parse, TryParse leaves pr at 0, so that line
                    // prints at zero.
                    decimal.TryParse(WebServer.Str(row, "price"), NumberStyles.Float, CultureInfo.InvariantCulture, out pr);
                    ri.Price = pr;
                    ri.Qty = WebServer.Int(row, "qty", 0);
                    ri.Taste = WebServer.Str(row, "taste");
                    items.Add(ri);
                }
                var o2 = BuildOrderOptions();
                o2.OrderNo = WebServer.Str(r, "orderNo");
                o2.PickupNo = WebServer.Str(r, "pickupNo");
                o2.TableNo = WebServer.Str(r, "table");
                o2.PayMethod = WebServer.Str(r, "pay");
                o2.OrderType = WebServer.Str(r, "orderType");
                if (o2.OrderType.Length == 0) o2.OrderType = "dine_in";
                DateTime t;
                // The time is set only when the reply's time parses. Otherwise the time from
                // BuildOrderOptions stays.
                if (DateTime.TryParse(WebServer.Str(r, "time"), out t)) o2.Time = t;
                var log = new StringBuilder();
                var errs = new StringBuilder();
                PrintOne(_cboCustMode, _cboCustPort, _cboCustBaud,
                    ReceiptBuilder.Build(items, o2), "settled-receipt.bin", "顾客小票", log, errs);
                if (o2.PayMethod.IndexOf("现金", StringComparison.OrdinalIgnoreCase) >= 0) OpenCashDrawer();
                printErrors = errs.ToString();
            }
            // Adds the print error text to the service's own reply and serializes it again, so the
            // caller gets every field the service returned.
            r["printErrors"] = printErrors;
            return Encoding.UTF8.GetString(WebServer.Json(r));
        }

        // Cash-drawer kick (ESC p 0) over whichever channel the customer printer uses.
        private void OpenCashDrawer()
        {
            try
            {
                byte[] pulse = new byte[] { 0x1B, 0x70, 0x00, 0x19, 0xFA };
                // The channel follows the customer printer's mode index: 2 sends raw, 3 sends over
                // TCP, and anything else, including -1 when the combo is missing, goes to serial
                // at the selected baud.
                int ci = _cboCustMode == null ? -1 : _cboCustMode.SelectedIndex;
                string custName = TargetName(_cboCustMode, _cboCustPort);
                // With no target name configured, the code sends nothing. All errors are
                // swallowed, so a drawer failure never changes an order response.
                if (string.IsNullOrEmpty(custName)) return;
                if (ci == 2) PrinterIO.SendRaw(custName, pulse);
                else if (ci == 3) PrinterIO.SendTcp(custName, pulse);
                else PrinterIO.SendSerial(custName, ComBaud(_cboCustBaud), pulse);
            }
            catch { }
        }

        /// <summary>
        /// Owner-draw handler that translates each stored item through Loc.Disp at draw time, at an
        /// offset of S(10), S(14). When the index is -1, only the background and no text is drawn.
        /// </summary>
        private void OnComboDrawItem(object sender, DrawItemEventArgs e)
        {
            e.DrawBackground();
            if (e.Index < 0) return;
            string text = Loc.Disp(Convert.ToString(((ComboBox)sender).Items[e.Index]));
            using (var txt = new SolidBrush(e.ForeColor))
                e.Graphics.DrawString(text, e.Font, txt, e.Bounds.Left + S(10), e.Bounds.Top + S(14));
            e.DrawFocusRectangle();
        }

        /// <summary>
        /// Panel that can take a transparent BackColor, with double buffering turned on.
        /// </summary>
        private sealed class TranslucentPanel : Panel
        {
            public TranslucentPanel()
            {
                SetStyle(ControlStyles.SupportsTransparentBackColor | ControlStyles.OptimizedDoubleBuffer, true);
                BackColor = Color.Transparent;
            }
        }

        private sealed class AdActivityFilter : IMessageFilter
        {
            private readonly Action _activity;
            public AdActivityFilter(Action activity) { _activity = activity; }
            /// <summary>
            /// Calls the activity callback for a fixed set of input message codes. It always
            /// returns false, so no message is consumed and the application still handles it as
            /// usual.
            /// </summary>
            public bool PreFilterMessage(ref Message m)
            {
                int msg = m.Msg;
                if (msg == 0x0200 || msg == 0x0201 || msg == 0x0204 || msg == 0x0207 ||
                    msg == 0x0100 || msg == 0x0104 || msg == 0x0240 || msg == 0x0246 || msg == 0x0247)
                    _activity();
                return false;
            }
        }
    }
}
