/*
 * Runs one checkout for an order and closes with DialogResult.OK only once a payment is confirmed;
 * the caller prints after that. The constructor resolves at most one payment channel and builds
 * the window from it: a red header, an optional QR card, an optional scanner input box and a
 * footer. Once the form is shown, StartPay creates the provider order on the thread pool and sends
 * each QR image back to the UI thread through Ui. It then starts a 2-second WinForms timer whose
 * Tick counts down from 180 seconds and polls the provider, with _busy keeping queries from
 * overlapping. OnScan is a separate path that charges a scanned customer code, and both paths
 * finish through MarkPaid. That method sets the volatile _paid flag, which worker threads and the
 * UI thread share.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace BtPrintDemo
{
    /// <summary>
    /// 点「扫码支付」后弹出：展示所选支付渠道的收款码（扫码给码），
    /// 渠道启用付款码时可用扫码枪扫顾客付款码（被扫），轮询订单状态，
    /// 支付成功才关闭并出票（由调用方在 DialogResult=OK 后打印）。
    /// </summary>
    public sealed class PayDialog : Form
    {
        /// <summary>
        /// Scale factor applied to every size through S() and to every font through F(). The
        /// constructor fixes it at 1, so the layout numbers below are the real pixel values.
        /// </summary>
        private readonly float _s;
        private readonly PayConfig _cfg;
        private readonly string _orderNo;
        private readonly decimal _amount;
        private readonly string _subject;
        /// <summary>
        /// Null when the catalog has no channel at all; in that case _simulate is true and no
        /// provider is ever called.
        /// </summary>
        private readonly PaymentMethodOption _method;
        private readonly bool _simulate;

        // 二维码卡片
        private sealed class PayCard { public PictureBox Pic; public Label Hint; public string Id = ""; public string Name = ""; public Color Accent = Color.Gray; public string State = ""; }
        /// <summary>
        /// Holds at most one card, which BuildUi adds only when _method is non-null. StartPay and
        /// Tick iterate over it and choose the provider call by the card's Id.
        /// </summary>
        private readonly List<PayCard> _cards = new List<PayCard>();
        /// <summary>
        /// Stays null unless the chosen channel has CodeEnabled, which is why StartPay and its
        /// completion step test it before calling Focus.
        /// </summary>
        private TextBox _txtScan;
        private Label _lblStatus, _lblCountdown;

        private System.Windows.Forms.Timer _poll;
        /// <summary>
        /// Seconds remaining; Tick subtracts 2 on each 2000 ms tick, so 180 allows 90 ticks before
        /// the order is cancelled.
        /// </summary>
        private int _left = 180;
        /// <summary>
        /// Marked volatile because MarkPaid and the poll's finally block write these flags on
        /// thread-pool threads, while Tick and OnScan read them on the UI thread.
        /// </summary>
        private volatile bool _paid;
        private volatile bool _busy;

        /// <summary>最终支付成功时实际使用的通道展示名。</summary>
        public string PaidMethod { get; private set; }

        /// <summary>
        /// Passes a null provider, so the Find call falls back to the first enabled channel;
        /// payment starts once the form is shown.
        /// </summary>
        public PayDialog(PayConfig cfg, string orderNo, decimal amount, string subject)
            : this(cfg, orderNo, amount, subject, null, true)
        {
        }

        /// <summary>
        /// selectedProvider：指定直接发起该通道的支付；
        /// 找不到时从后台已启用的渠道里取第一个，一个都没启用就进入「扫码支付（模拟）」。
        /// </summary>
        public PayDialog(PayConfig cfg, string orderNo, decimal amount, string subject, string selectedProvider)
            : this(cfg, orderNo, amount, subject, selectedProvider, true)
        {
        }

        /// <summary>
        /// With startPayment false the window and card list are still built, but no provider
        /// request is made; PlannedCardCount and PlannedProviderId can then be read.
        /// </summary>
        internal PayDialog(PayConfig cfg, string orderNo, decimal amount, string subject, string selectedProvider, bool startPayment)
        {
            _cfg = cfg;
            _orderNo = orderNo;
            _amount = amount;
            _subject = subject;
            List<PaymentMethodOption> methods = PaymentMethodCatalog.Build(cfg);
            // Looks up the requested channel. Example: if Build returns [wx, ali] and "up" is
            // requested, Find gives null and the next line picks wx. An empty list leaves _method
            // null, which turns on simulate mode.
            _method = PaymentMethodCatalog.Find(methods, selectedProvider);
            if (_method == null && methods.Count > 0) _method = methods[0];
            _simulate = _method == null;
            // Gives the caller a display name before any payment happens; MarkPaid later
            // overwrites it with the name of the card that was actually paid.
            PaidMethod = _method == null ? H("扫码支付（模拟）", "Scan to Pay (Demo)") : _method.Name;
            _s = 1f; // 支付确认弹窗固定原尺寸
            BuildUi();
            // Started once shown: the order and polling results come back through Ui(), which
            // drops them while the window has no handle yet.
            if (startPayment) Shown += delegate { StartPay(); };
        }

        // startPayment=false 时可查看弹框实际会放几张卡，而不发起支付请求。
        internal int PlannedCardCount { get { return _cards.Count; } }
        /// <summary>
        /// Returns an empty string in simulate mode, where no channel was resolved.
        /// </summary>
        internal string PlannedProviderId { get { return _method == null ? "" : _method.Id; } }

        private static bool WxReady(PayConfig cfg) { return cfg != null && cfg.WxEnabled && !string.IsNullOrEmpty(cfg.WxPrivateKey); }
        private static bool WxQrReady(PayConfig cfg) { return WxReady(cfg) && cfg.WxQrEnabled; }
        private static bool WxCodeReady(PayConfig cfg) { return WxReady(cfg) && cfg.WxCodeEnabled; }
        private static bool AliReady(PayConfig cfg) { return cfg != null && cfg.AliEnabled && !string.IsNullOrEmpty(cfg.AliPrivateKey); }
        private static bool AliQrReady(PayConfig cfg) { return AliReady(cfg) && cfg.AliQrEnabled; }
        private static bool AliCodeReady(PayConfig cfg) { return AliReady(cfg) && cfg.AliCodeEnabled; }
        private static bool UpReady(PayConfig cfg)
        {
            return cfg != null && cfg.UpEnabled && !string.IsNullOrEmpty(cfg.UpMerchantId) && !string.IsNullOrEmpty(cfg.UpCertId) && (!string.IsNullOrEmpty(cfg.UpPrivateKey) || !string.IsNullOrEmpty(cfg.UpPfxBase64)) && !string.IsNullOrEmpty(cfg.UpPublicKey);
        }
        private static bool UpQrReady(PayConfig cfg) { return UpReady(cfg) && cfg.UpQrEnabled; }
        private static bool AggregateReady(PayConfig cfg)
        {
            return PaymentCenter.AggregateEnabled();
        }

        private bool HasCard(string id) { foreach (PayCard c in _cards) if (c.Id == id) return true; return false; }
        /// <summary>
        /// Returns the Name of the first card with the given Id, or the fallback. With a single
        /// "agg" card, CardName("wx", …) therefore yields the fallback text.
        /// </summary>
        private string CardName(string id, string fallback) { foreach (PayCard c in _cards) if (c.Id == id) return c.Name; return fallback; }

        /// <summary>
        /// Rounds v × _s to an int. With _s = 1 the value is unchanged; a scale of 1.25 would turn
        /// 126 into 157.5, which Math.Round rounds to 158.
        /// </summary>
        private int S(int v) { return (int)Math.Round(v * _s); }
        private static string H(string zh, string en) { return Lang.Tr(zh, en); }
        /// <summary>
        /// Creates a pixel-unit font scaled by _s, never smaller than 1 px.
        /// </summary>
        private Font F(float px, FontStyle st) { return new Font("Microsoft YaHei UI", Math.Max(1f, px * _s), st, GraphicsUnit.Pixel); }

        private void BuildUi()
        {
            Text = H("选择支付方式", "Choose Payment Method");
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            // Fixed 840×1010 client area; every X position below is measured against the 840
            // width.
            ClientSize = new Size(S(840), S(1010));
            BackColor = Color.White;
            this.AutoScaleMode = AutoScaleMode.None;

            // ---- 红色头部：订单金额 + 倒计时 ----
            Panel head = new Panel();
            head.Dock = DockStyle.Top;
            head.Height = S(126);
            head.BackColor = Palette.Red;
            Controls.Add(head);

            Label lblMethod = new Label();
            lblMethod.Text = _method == null ? H("扫码支付", "Scan to Pay") : _method.Name;
            lblMethod.Font = F(28, FontStyle.Bold);
            lblMethod.ForeColor = Color.White;
            lblMethod.AutoSize = true;
            lblMethod.Location = new Point(S(28), S(20));
            head.Controls.Add(lblMethod);

            Label lblAmt = new Label();
            lblAmt.Text = "¥" + ReceiptBuilder.Money(_amount);
            lblAmt.Font = F(40, FontStyle.Bold);
            lblAmt.ForeColor = Color.White;
            lblAmt.AutoSize = true;
            lblAmt.Location = new Point(S(28), S(58));
            head.Controls.Add(lblAmt);

            _lblCountdown = new Label();
            _lblCountdown.Text = "";
            _lblCountdown.Font = F(22, FontStyle.Bold);
            _lblCountdown.ForeColor = Color.FromArgb(255, 220, 220);
            _lblCountdown.AutoSize = false;
            _lblCountdown.TextAlign = ContentAlignment.MiddleRight;
            _lblCountdown.Size = new Size(S(300), S(50));
            // Right-aligns the countdown: 840 − 28 − 300 = 512, so its right edge sits 28 px in
            // from the border, matching the 28 px left margin.
            _lblCountdown.Location = new Point(S(840) - S(28) - S(300), S(38));
            head.Controls.Add(_lblCountdown);

            Label lblOrder = new Label();
            lblOrder.Text = H("单号 ", "Order No. ") + _orderNo;
            lblOrder.Font = F(20, FontStyle.Regular);
            lblOrder.ForeColor = Color.FromArgb(255, 220, 220);
            lblOrder.AutoSize = false;
            lblOrder.TextAlign = ContentAlignment.MiddleRight;
            lblOrder.Size = new Size(S(340), S(30));
            // Same right-edge rule for the 340-wide order label: 840 − 28 − 340 = 472.
            lblOrder.Location = new Point(S(840) - S(28) - S(340), S(88));
            head.Controls.Add(lblOrder);

            // ---- 所选渠道一张卡片；渠道启用扫码给码时显示二维码，启用付款码时显示扫码枪输入区 ----
            if (_method != null) _cards.Add(new PayCard { Id = _method.Id, Name = _method.Name, Accent = _method.Accent });
            // Both flags are false in simulate mode, so that window has only the header and
            // footer.
            bool showQr = _method != null && _method.QrEnabled;
            bool codeEnabled = _method != null && _method.CodeEnabled;

            if (showQr)
            {
                FlowLayoutPanel host = new FlowLayoutPanel();
                host.Dock = DockStyle.Top;
                host.Height = S(400);
                host.BackColor = Color.White;
                host.AutoScroll = true;
                host.WrapContents = false;
                host.FlowDirection = FlowDirection.LeftToRight;
                int cardW = S(400);
                // Centers the 400-wide card: (840 − 400) / 2 = 220 px padding on each side, with a
                // floor of 18 px.
                int hpad = Math.Max(S(18), (S(840) - cardW) / 2);
                host.Padding = new Padding(hpad, S(10), hpad, 0);
                Controls.Add(host);
                // WinForms docks controls from the back of the z-order to the front. The header
                // was added first and stays at the back, so it docks at the very top. Bringing
                // each later panel to the front makes it dock below the ones before it, and the
                // Fill footer, brought forward last, takes whatever space remains.
                host.BringToFront();

                for (int i = 0; i < _cards.Count; i++)
                {
                    PayCard c = _cards[i];
                    c.Hint = new Label();                       // 先建好角标再建卡片（卡片回调里会用到）
                    // MkQrCard adds the card to host and returns its PictureBox, which StartPay
                    // fills once the provider answers.
                    c.Pic = MkQrCard(host, cardW, c.Name, c.Accent, c.Hint);
                }
            }

            if (codeEnabled)
            {
                Panel scanPanel = new Panel();
                scanPanel.Dock = DockStyle.Top;
                scanPanel.Height = S(258);
                scanPanel.BackColor = Color.FromArgb(246, 247, 249);
                Controls.Add(scanPanel);
                scanPanel.BringToFront();

                // ---- 等待区标题 ----
                string codeCarrier = _method == null ? H("微信 / 支付宝", "WeChat / Alipay") : _method.Name;
                Label lblWait = new Label();
                lblWait.Text = H("或用扫码枪扫顾客的付款码（", "Or scan the customer's pay code (") + codeCarrier + H("）", ")");
                lblWait.Font = F(22, FontStyle.Bold);
                lblWait.ForeColor = Palette.Text;
                lblWait.AutoSize = true;
                lblWait.Location = new Point(S(28), S(18));
                scanPanel.Controls.Add(lblWait);

                // ---- 输入框（扫码枪接收区：扫到的码当文本输入后按回车） ----
                _txtScan = new TextBox();
                _txtScan.Font = F(26, FontStyle.Regular);
                _txtScan.Location = new Point(S(28), S(58));
                _txtScan.Width = S(784);
                // A barcode scanner types the code and then presses Enter; suppressing the key
                // stops the TextBox from handling Enter before OnScan reads the text.
                _txtScan.KeyDown += delegate(object s, KeyEventArgs e)
                {
                    if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; OnScan(); }
                };
                scanPanel.Controls.Add(_txtScan);

                Label lblHint = new Label();
                lblHint.Text = H("请顾客打开对应 App 的「收付款」页面，把条形码对准下方扫码器；扫到后会自动扣款。",
                    "Ask the customer to open the payment code in the selected app and hold the barcode to the scanner.");
                lblHint.Font = F(18, FontStyle.Regular);
                lblHint.ForeColor = Palette.TextSub;
                lblHint.AutoSize = false;
                lblHint.Size = new Size(S(784), S(52));
                lblHint.Location = new Point(S(28), S(108));
                scanPanel.Controls.Add(lblHint);
            }

            // ---- 状态栏 ----
            Panel foot = new Panel();
            foot.Dock = DockStyle.Fill;
            foot.BackColor = Color.White;
            Controls.Add(foot);
            foot.BringToFront();

            _lblStatus = new Label();
            _lblStatus.Text = H("等待顾客支付…", "Waiting for payment…");
            _lblStatus.Font = F(22, FontStyle.Bold);
            _lblStatus.ForeColor = Palette.TextSub;
            _lblStatus.AutoSize = false;
            _lblStatus.Size = new Size(S(784), S(50));
            _lblStatus.Location = new Point(S(28), S(14));
            foot.Controls.Add(_lblStatus);

            RoundButton btnCancel = MkBtn(H("取消订单", "Cancel Order"), S(28), S(84), S(220), S(74));
            btnCancel.BaseColor = Palette.Page; btnCancel.TextColor = Palette.Text; btnCancel.BorderColor = Palette.Line;
            // Closes with Cancel. Pending worker results are then dropped by Ui once the form is
            // disposed.
            btnCancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            foot.Controls.Add(btnCancel);

            if (_simulate)
            {
                RoundButton btnSim = MkBtn(H("模拟支付成功（未配置商户时可用）", "Simulate Successful Payment (Demo)"), S(262), S(84), S(550), S(74));
                // Only appears when no channel is configured; it reports success without any
                // backend call.
                btnSim.Click += delegate { _paid = true; PaidMethod = H("扫码支付（模拟）", "Scan to Pay (Demo)"); DialogResult = DialogResult.OK; Close(); };
                foot.Controls.Add(btnSim);
            }

            // Created but not started here. Each branch of StartPay starts it, and its Tick runs
            // on the UI thread because this is a WinForms timer.
            _poll = new System.Windows.Forms.Timer();
            _poll.Interval = 2000;
            _poll.Tick += delegate { Tick(); };
        }

        /// <summary>
        /// Builds a white card holding a colored top bar, a title, a QR box and the status hint
        /// passed in. The first card gets a 6 px left margin and any later card 9 px. With cardW
        /// 400 the QR box is 270 px, centered at x = (400 − 270) / 2 = 65, and it ends at y 56 +
        /// 270 = 326, just above the hint at 330.
        /// </summary>
        private PictureBox MkQrCard(FlowLayoutPanel host, int cardW, string title, Color accent, Label hint)
        {
            Panel card = new Panel();
            card.BackColor = Color.White;
            card.Size = new Size(cardW, S(372));
            card.Margin = new Padding(host.Controls.Count == 0 ? S(6) : S(9), S(8), 0, S(8));
            host.Controls.Add(card);

            Panel bar = new Panel();
            bar.BackColor = accent;
            bar.Size = new Size(cardW, S(6));
            bar.Location = new Point(0, 0);
            card.Controls.Add(bar);

            Label lblTitle = new Label();
            lblTitle.Text = title;
            lblTitle.Font = F(24, FontStyle.Bold);
            lblTitle.ForeColor = accent;
            lblTitle.AutoSize = false;
            lblTitle.TextAlign = ContentAlignment.MiddleCenter;
            lblTitle.Size = new Size(cardW, S(44));
            lblTitle.Location = new Point(0, S(10));
            card.Controls.Add(lblTitle);

            PictureBox pic = new PictureBox();
            int qrSize = cardW < S(300) ? S(180) : S(270);
            pic.Size = new Size(qrSize, qrSize);
            pic.Location = new Point((cardW - qrSize) / 2, S(56));
            pic.SizeMode = PictureBoxSizeMode.Zoom;
            pic.BackColor = Color.White;
            card.Controls.Add(pic);

            hint.Text = H("正在生成…", "Generating…");
            hint.Font = F(18, FontStyle.Regular);
            hint.ForeColor = Palette.TextSub;
            hint.AutoSize = false;
            hint.TextAlign = ContentAlignment.MiddleCenter;
            hint.Size = new Size(S(384), S(34));
            hint.Location = new Point(0, S(330));
            card.Controls.Add(hint);
            return pic;
        }

        private RoundButton MkBtn(string text, int x, int y, int w, int h)
        {
            // The font is built directly rather than through F, so it is not clamped, and Radius
            // is not multiplied by _s.
            return new RoundButton(text, _s)
            {
                Font = new Font("Microsoft YaHei UI", 26 * _s, FontStyle.Bold, GraphicsUnit.Pixel),
                BaseColor = Palette.Red,
                TextColor = Color.White,
                Radius = 18,
                Size = new Size(w, h),
                Location = new Point(x, y)
            };
        }

        /// <summary>
        /// Runs from the Shown event, so the form already has a handle and Ui() will deliver
        /// results. The three branches are simulate mode, scanner-only, and creating the QR order.
        /// </summary>
        private void StartPay()
        {
            if (_simulate)
            {
                SetStatus(H("后台未启用可用的支付接口 —— 当前为模拟模式", "No payment provider is enabled — demo mode"), Palette.Red);
                _poll.Start();   // 模拟模式也启动倒计时（没有任何后端结果）
            }
            else if (_method != null && !_method.QrEnabled)
            {
                // 该通道未启用扫码给码 —— 只能等顾客用扫码枪扫付款码。
                SetStatus(H("请用扫码枪扫描顾客的付款码…", "Scan the customer's payment code…"), Palette.TextSub);
                // Scanner-only channel: there is no order to create, so the countdown starts at
                // once and the input box gets focus for the scanner.
                _poll.Start();
                if (_txtScan != null) _txtScan.Focus();
            }
            else
            {
                SetStatus(H("正在为 " + (_method == null ? "" : _method.Name) + " 创建支付订单…", "Creating a payment order for " + (_method == null ? "the selected provider" : _method.Name) + "…"), Palette.TextSub);
                // Order creation uses the network, so it runs off the UI thread. Every control
                // update inside goes through Ui, which marshals it back with BeginInvoke.
                RunAsync(delegate
                {
                    foreach (var card in _cards)
                    {
                        if (card.Id.StartsWith("pc:"))
                        {
                            // Card Ids with the "pc:" prefix carry a PaymentCenter provider code
                            // after three characters; "pc:abc" sends provider "abc".
                            string code = card.Id.Substring(3);
                            Dictionary<string, object> order = new Dictionary<string, object>();
                            order["provider"] = code; order["orderNo"] = _orderNo;
                            // Invariant culture with two decimals, so 12.5 is sent as "12.50"
                            // whatever the machine's decimal separator is.
                            order["amount"] = _amount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
                            order["description"] = _subject; order["flow"] = "order"; order["machineCode"] = Store.Get("MACHINE_CODE", "");
                            order["values"] = new Dictionary<string, object>();
                            var pr = PaymentCenter.Checkout(order);
                            Ui(delegate {
                                if (!WebServer.Bool(pr, "ok")) card.Hint.Text = H("创建失败：", "Create failed: ") + Short(WebServer.Str(pr, "msg"));
                                else {
                                    // Uses qrText when it is present and falls back to url, then
                                    // renders a 340 px image that the Zoom PictureBox scales into
                                    // its 270 px box.
                                    try { string qr = WebServer.Str(pr, "qrText"); if (qr.Length == 0) qr = WebServer.Str(pr, "url"); card.Pic.Image = QrCode.Render(qr, S(340), 3); card.Hint.Text = H("请使用 " + card.Name + " 扫码支付", "Scan with " + card.Name + " to pay"); }
                                    catch (Exception ex) { card.Hint.Text = H("二维码生成失败：", "QR generation failed: ") + Short(ex.Message); }
                                }
                            });
                        }
                        else if (card.Id == "agg")
                        {
                            Dictionary<string, object> pr = PaymentCenter.AggregateCreateOrder(_orderNo, _amount, _subject, Store.Get("MACHINE_CODE", ""));
                            Ui(delegate {
                                if (!WebServer.Bool(pr, "ok")) card.Hint.Text = H("创建失败：", "Create failed: ") + Short(WebServer.Str(pr, "msg"));
                                else {
                                    try { string qr = WebServer.Str(pr, "qrText"); if (qr.Length == 0) qr = WebServer.Str(pr, "url"); card.Pic.Image = QrCode.Render(qr, S(340), 3); card.Hint.Text = H("请使用 " + card.Name + " 扫码支付", "Scan with " + card.Name + " to pay"); }
                                    catch (Exception ex) { card.Hint.Text = H("二维码生成失败：", "QR generation failed: ") + Short(ex.Message); }
                                }
                            });
                        }
                        else if (card.Id == "wx")
                        {
                            string wxCode, wxErr;
                            // The WeChat and UnionPay calls take the amount as an integer in fen
                            // via ToFen, while the Alipay call takes a yuan string.
                            PayApi.WxNativeOrder(_cfg, _orderNo, ToFen(_amount), _subject, out wxCode, out wxErr);
                            Ui(delegate {
                                if (wxErr != null)
                                {
                                    card.Hint.Text = H("创建失败：", "Create failed: ") + Short(wxErr);
                                }
                                else
                                {
                                    try
                                    {
                                        card.Pic.Image = QrCode.Render(wxCode, S(340), 3);
                                        card.Hint.Text = H("请用微信扫码支付", "Scan with WeChat to pay");
                                    }
                                    catch (Exception ex)
                                    {
                                        card.Hint.Text = H("二维码生成失败：", "QR generation failed: ") + Short(ex.Message);
                                    }
                                }
                            });
                        }
                        else if (card.Id == "up")
                        {
                            string upQr, upErr;
                            PayApi.UpPreCreate(_cfg, _orderNo, ToFen(_amount), _subject, out upQr, out upErr);
                            Ui(delegate {
                                if (upErr != null)
                                {
                                    card.Hint.Text = H("创建失败：", "Create failed: ") + Short(upErr);
                                }
                                else
                                {
                                    try
                                    {
                                        card.Pic.Image = QrCode.Render(upQr, S(340), 3);
                                        card.Hint.Text = H("请用云闪付扫码支付", "Scan with UnionPay to pay");
                                    }
                                    catch (Exception ex)
                                    {
                                        card.Hint.Text = H("二维码生成失败：", "QR generation failed: ") + Short(ex.Message);
                                    }
                                }
                            });
                        }
                        else if (card.Id == "ali")
                        {
                            string aliQr, aliErr;
                            PayApi.AliPreCreate(_cfg, _orderNo, _amount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture), _subject, out aliQr, out aliErr);
                            Ui(delegate {
                                if (aliErr != null)
                                {
                                    card.Hint.Text = H("创建失败：", "Create failed: ") + Short(aliErr);
                                }
                                else
                                {
                                    try
                                    {
                                        card.Pic.Image = QrCode.Render(aliQr, S(340), 3);
                                        card.Hint.Text = H("请用支付宝扫码支付", "Scan with Alipay to pay");
                                    }
                                    catch (Exception ex)
                                    {
                                        card.Hint.Text = H("二维码生成失败：", "QR generation failed: ") + Short(ex.Message);
                                    }
                                }
                            });
                        }
                    }
                    // Runs after order creation has been attempted, so the countdown and polling
                    // begin only then, whether creation succeeded or not.
                    Ui(delegate {
                        bool hasQrCard = _method != null && _method.QrEnabled;
                        bool hasScanBox = _txtScan != null;
                        // Shows a combined prompt when there is both a QR card and a scan box, a
                        // scanner prompt when only the box exists, and a plain waiting message
                        // otherwise.
                        SetStatus(hasQrCard && hasScanBox ? H("等待顾客扫码，或扫描顾客付款码…", "Waiting for QR payment or scanned pay code…")
                            : hasScanBox ? H("请用扫码枪扫描顾客的付款码…", "Scan the customer's payment code…")
                            : H("等待顾客扫码支付…", "Waiting for payment…"), Palette.TextSub);
                        _poll.Start();
                        if (_txtScan != null) { _txtScan.Focus(); }
                    });
                });
            }
        }

        /// <summary>
        /// Converts yuan to fen with away-from-zero rounding: 12.345 becomes 1234.5 and then 1235;
        /// 0.1 becomes 10.
        /// </summary>
        private static int ToFen(decimal yuan) { return (int)Math.Round(yuan * 100m, MidpointRounding.AwayFromZero); }

        /// <summary>
        /// Limits provider messages to 40 characters plus an ellipsis so they fit the hint and
        /// status labels; null or empty gives "".
        /// </summary>
        private static string Short(string s) { if (string.IsNullOrEmpty(s)) return ""; return s.Length > 40 ? s.Substring(0, 40) + "…" : s; }

        /// <summary>
        /// Called every 2 s on the UI thread. Example: 180 becomes 178 and shows "178s left"; the
        /// countdown label stays empty until this first tick. When the value reaches 0 the timer
        /// stops, and an unpaid order is cancelled.
        /// </summary>
        private void Tick()
        {
            _left -= 2;
            _lblCountdown.Text = H("剩余 " + Math.Max(0, _left) + " 秒", Math.Max(0, _left) + "s left");
            if (_left <= 0)
            {
                _poll.Stop();
                // If payment already succeeded, the close queued by MarkPaid takes care of the
                // form; this only stops the countdown.
                if (!_paid)
                {
                    SetStatus(H("支付超时，订单已取消", "Payment timed out. Order cancelled."), Palette.Red);
                    DialogResult = DialogResult.Cancel;
                    Close();
                }
                return;
            }

            // The flag is set before queuing, so a query that takes longer than 2 s is not joined
            // by a second one. Once paid, no further queries are sent.
            if (_paid || _busy) return;
            _busy = true;
            RunAsync(delegate
            {
                try
                {
                    foreach (var card in _cards)
                    {
                        if (card.Id.StartsWith("pc:"))
                        {
                            string code = card.Id.Substring(3);
                            var pr = PaymentCenter.QueryProvider(code, _orderNo);
                            // Returning from the delegate ends this polling round; MarkPaid has
                            // already queued the OK close.
                            if (WebServer.Bool(pr, "paid")) { MarkPaid(PaidMessage(card.Name), card.Name); return; }
                            // The last non-empty provider status is kept on the card; an empty
                            // status leaves the previous value.
                            string st = WebServer.Str(pr, "status"); if (st.Length > 0) card.State = st;
                        }
                        else if (card.Id == "agg")
                        {
                            var pr = PaymentCenter.AggregateQuery(_orderNo);
                            if (WebServer.Bool(pr, "paid")) { MarkPaid(PaidMessage(card.Name), card.Name); return; }
                            string st = WebServer.Str(pr, "status"); if (st.Length > 0) card.State = st;
                        }
                        else if (card.Id == "wx")
                        {
                            string err; string st = PayApi.WxQuery(_cfg, _orderNo, out err);
                            // WeChat and UnionPay report success as "SUCCESS", and Alipay as
                            // TRADE_SUCCESS or TRADE_FINISHED. A null status from a failed query
                            // leaves State unchanged.
                            if (st == "SUCCESS") { MarkPaid(PaidMessage(card.Name), card.Name); return; }
                            if (st != null) card.State = st;
                        }
                        else if (card.Id == "up")
                        {
                            string err; string st = PayApi.UpQuery(_cfg, _orderNo, out err);
                            if (st == "SUCCESS") { MarkPaid(PaidMessage(card.Name), card.Name); return; }
                            if (st != null) card.State = st;
                        }
                        else if (card.Id == "ali")
                        {
                            string err; string st = PayApi.AliQuery(_cfg, _orderNo, out err);
                            if (st == "TRADE_SUCCESS" || st == "TRADE_FINISHED") { MarkPaid(PaidMessage(card.Name), card.Name); return; }
                            if (st != null) card.State = st;
                        }
                    }
                }
                finally
                {
                    // Cleared even when a query throws, so the next tick can poll again.
                    _busy = false;
                }
            });
        }

        private static string PaidMessage(string name)
        {
            return Lang.Tr(name + "支付成功", name + " payment successful");
        }

        /// <summary>
        /// May be called from any thread. _paid is set right away so Tick and OnScan stop starting
        /// new work, and the timer stop, status update and OK close are posted to the UI thread.
        /// </summary>
        private void MarkPaid(string msg, string method)
        {
            _paid = true;
            PaidMethod = method;
            Ui(delegate
            {
                _poll.Stop();
                SetStatus(msg + H("，正在出票…", ", printing receipt…"), Color.FromArgb(40, 160, 80));
                DialogResult = DialogResult.OK;
                Close();
            });
        }

        private void OnScan()
        {
            // The box is cleared before checking, so each scan starts empty. Blank input, or input
            // after payment, is ignored.
            string code = _txtScan.Text.Trim();
            _txtScan.Text = "";
            if (code.Length == 0 || _paid) return;

            // WeChat codes are 18 characters starting with "1", and Alipay codes are 16–24
            // characters starting with 25–30. Example: an 18-character code starting "13" is
            // WeChat, and a 16-character code starting "28" is Alipay; no code can match both.
            bool isWx = code.Length == 18 && code.StartsWith("1");
            // 支付宝付款码：16~24 位以 25/26/27/28/29/30 开头（反扫条码）
            bool isAli = code.Length >= 16 && code.Length <= 24 && (code.StartsWith("25") || code.StartsWith("26") || code.StartsWith("27") || code.StartsWith("28") || code.StartsWith("29") || code.StartsWith("30"));
            bool wxCodeEnabled = _method != null && _method.Id == "wx" && _method.CodeEnabled;
            bool aliCodeEnabled = _method != null && _method.Id == "ali" && _method.CodeEnabled;
            // The aggregate channel accepts any non-empty code without a format check; the three
            // checks below all let it through.
            bool aggScan = _method != null && _method.Id == "agg" && _method.CodeEnabled;
            // A code is rejected when it matches neither format, or when it matches a format the
            // chosen channel does not accept by scanner.
            if (!isWx && !isAli && !aggScan) { SetStatus(H("无法识别的付款码，或当前渠道未启用扫码枪付款码支付", "Unrecognized payment code, or scanner payment is disabled for this provider."), Palette.Red); return; }
            if (isWx && !wxCodeEnabled && !aggScan) { SetStatus(H("当前选择的不是微信支付，请扫描所选渠道的付款码，或返回重新选择渠道", "The selected provider is not WeChat Pay. Scan the selected provider's pay code or go back and choose again."), Palette.Red); return; }
            if (isAli && !aliCodeEnabled && !aggScan) { SetStatus(H("当前选择的不是支付宝，请扫描所选渠道的付款码，或返回重新选择渠道", "The selected provider is not Alipay. Scan the selected provider's pay code or go back and choose again."), Palette.Red); return; }
            SetStatus(H("正在扣款…", "Processing payment…"), Palette.TextSub);

            RunAsync(delegate
            {
                // The aggregate reply has three outcomes: a failure message, an immediate payment,
                // or a pending status that the polling in Tick is left to resolve.
                if (aggScan)
                {
                    var r = PaymentCenter.AggregateScan(_orderNo, _amount, code);
                    if (!WebServer.Bool(r, "ok")) { Ui(delegate { SetStatus(H("聚合支付扣款失败：", "Aggregate payment failed: ") + Short(WebServer.Str(r, "msg")), Palette.Red); _txtScan.Focus(); }); }
                    else if (WebServer.Bool(r, "paid")) { string nm = CardName("agg", "聚合支付"); MarkPaid(PaidMessage(nm), nm); }
                    else { string st = WebServer.Str(r, "status"); Ui(delegate { SetStatus(H("已发起聚合支付扣款，请顾客确认…（状态：", "Aggregate payment started. Ask the customer to confirm… (status: ") + st + ")", Palette.TextSub); _txtScan.Focus(); }); }
                }
                else
                {
                    string st, err;
                    // Reaching this branch without aggScan means the checks above passed, so a
                    // code that is not WeChat is an Alipay code.
                    if (isWx) st = PayApi.WxCodePay(_cfg, _orderNo, ToFen(_amount), _subject, code, out err);
                    else st = PayApi.AliCodePay(_cfg, _orderNo, _amount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture), _subject, code, out err);

                    if (err != null) { Ui(delegate { SetStatus(H("扣款失败：", "Payment failed: ") + Short(err), Palette.Red); _txtScan.Focus(); }); }
                    else
                    {
                        // Any other status means the customer still has to confirm on the phone.
                        // The status is shown, and the regular polling detects the final result.
                        bool ok = st == "SUCCESS" || st == "TRADE_SUCCESS" || st == "TRADE_FINISHED";
                        if (ok)
                        {
                            string wxName = CardName("wx", "微信支付");
                            string aliName = CardName("ali", "支付宝");
                            // Reports the paid channel under its catalog name, or the fixed
                            // fallback if no card with that Id exists.
                            MarkPaid(PaidMessage(isWx ? wxName : aliName), isWx ? wxName : aliName);
                        }
                        else Ui(delegate { SetStatus(H("已发起扣款，请在手机上确认支付…（状态：", "Payment started. Ask the customer to confirm on the phone… (status: ") + st + ")", Palette.TextSub); _lastScanErr = st; _txtScan.Focus(); });
                    }
                }
            });
        }

        private string _lastScanErr = "";

        /// <summary>
        /// Must run on the UI thread. The null check skips updates if the status label has not been
        /// created yet.
        /// </summary>
        private void SetStatus(string text, Color color)
        {
            if (_lblStatus == null) return;
            _lblStatus.Text = text;
            _lblStatus.ForeColor = color;
        }

        private static void RunAsync(Action work)
        {
            // Runs the work on the thread pool and discards any exception it throws, so the worker
            // thread never faults.
            ThreadPool.QueueUserWorkItem(delegate { try { work(); } catch { } });
        }

        /// <summary>
        /// Queues the action on the UI thread without waiting for it. Results are dropped once the
        /// form is disposed or before its handle exists, and an exception from BeginInvoke, for
        /// example when the form closes between the check and the call, is discarded.
        /// </summary>
        private void Ui(Action a)
        {
            try
            {
                if (IsDisposed || !IsHandleCreated) return;
                BeginInvoke(a);
            }
            catch { }
        }
    }
}
