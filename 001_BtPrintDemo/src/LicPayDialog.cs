/*
 * Runs a self-service licence purchase as a modal dialog: on load it posts the machine code to the
 * licence server for plans and payment channels, fills the plan box, then creates one order per
 * channel on the current page and shows each order's QR code. A 3-second UI timer polls every
 * created order's status, and the first reply marked paid stops polling, clears the codes, reports
 * success and closes the dialog. All network calls go through Post, which runs on the thread pool
 * and hands a parsed reply, or null, back to the UI thread. A generation counter drops order
 * replies from earlier plan or page selections.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace BtPrintDemo
{
    /// <summary>自助授权：选择套餐后按支付方式扫码付款，支付成功立即写入授权。</summary>
    public sealed class LicPayDialog : Form
    {
        /// <summary>
        /// Layout scale factor; every size and position is written in unscaled units and passed
        /// through S.
        /// </summary>
        private readonly float _s;

        private ComboBox _cboPlan;
        private Panel _qrHost;
        private Label _lblState;
        private Label _lblCode;
        private Label _lblPage;
        private RoundButton _btnClose;
        private RoundButton _btnPrev, _btnNext;
        /// <summary>
        /// A WinForms timer ticks on the UI thread, so CheckOrders touches the shared lists on the
        /// same thread as the Post callbacks.
        /// </summary>
        private System.Windows.Forms.Timer _poll;

        private readonly List<Dictionary<string, object>> _plans = new List<Dictionary<string, object>>();
        private readonly List<Dictionary<string, object>> _channels = new List<Dictionary<string, object>>();
        /// <summary>
        /// Order numbers created for the current plan and page; StartOrders clears this list and
        /// order callbacks fill it, and the timer polls every entry.
        /// </summary>
        private readonly List<string> _orders = new List<string>();
        /// <summary>
        /// _pics and _labels run in parallel: index i is the QR slot for the i-th channel on the
        /// current page, rebuilt by RenderChannelPage.
        /// </summary>
        private readonly List<PictureBox> _pics = new List<PictureBox>();
        private readonly List<Label> _labels = new List<Label>();
        /// <summary>
        /// Set while LoadPlans refills the plan box, so the selection change it makes does not
        /// start orders before the channel list is ready.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Latch set by the first paid status reply; later ticks and late replies check it and do
        /// nothing.
        /// </summary>
        private bool _success;
        private int _page;
        /// <summary>
        /// Bumped by each StartOrders; order callbacks compare their captured value with it and
        /// drop stale replies.
        /// </summary>
        private int _generation;
        private const int PageSize = 6;
        /// <summary>
        /// Plan index selected after loading; negative values become 0 here and LoadPlans clamps it
        /// to the last item.
        /// </summary>
        private readonly int _initialPlan;

        /// <summary>
        /// Rounds to the nearest pixel, e.g. with _s = 1.5, S(880) = 1320 and S(315) = 473 (472.5
        /// rounded to even).
        /// </summary>
        private int S(int v) { return (int)Math.Round(v * _s); }

        public LicPayDialog(float scale) : this(scale, 0) { }
        public LicPayDialog(float scale, int initialPlan)
        {
            _initialPlan = Math.Max(0, initialPlan);
            // A zero or negative scale falls back to 1 so the layout never collapses.
            _s = scale <= 0 ? 1f : scale;
            Text = "自助授权";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false; MinimizeBox = false;
            BackColor = Color.White;
            Font = new Font("Microsoft YaHei UI", 22f * _s, FontStyle.Regular, GraphicsUnit.Pixel);
            ClientSize = new Size(S(880), S(780));

            var lbl = new Label { Text = "自助授权 · 扫码支付", Font = new Font("Microsoft YaHei UI", 34f * _s, FontStyle.Bold, GraphicsUnit.Pixel), ForeColor = Color.FromArgb(226, 1, 3), AutoSize = true };
            lbl.Location = new Point(S(36), S(26));
            Controls.Add(lbl);

            _lblCode = new Label { Text = "机器码 " + MachineInfo.Code(), Font = new Font("Consolas", 22f * _s, FontStyle.Bold, GraphicsUnit.Pixel), ForeColor = Color.FromArgb(90, 96, 106), AutoSize = true };
            _lblCode.Location = new Point(S(38), S(76));
            Controls.Add(_lblCode);

            var planLbl = new Label { Text = "套餐", Font = new Font("Microsoft YaHei UI", 22f * _s, FontStyle.Bold, GraphicsUnit.Pixel), AutoSize = true };
            planLbl.Location = new Point(S(38), S(118));
            Controls.Add(planLbl);

            _cboPlan = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Microsoft YaHei UI", 22f * _s, FontStyle.Regular, GraphicsUnit.Pixel) };
            _cboPlan.Location = new Point(S(110), S(114));
            _cboPlan.Width = S(390);
            // User plan changes restart orders for the new plan; the guard skips the change
            // LoadPlans makes itself.
            _cboPlan.SelectedIndexChanged += (s, e) => { if (!_busy) StartOrders(); };
            Controls.Add(_cboPlan);

            _lblPage = new Label { Font = new Font("Microsoft YaHei UI", 18f * _s, FontStyle.Regular, GraphicsUnit.Pixel), ForeColor = Color.FromArgb(90, 96, 106), TextAlign = ContentAlignment.MiddleCenter };
            _lblPage.Size = new Size(S(110), S(42));
            _lblPage.Location = new Point(S(520), S(114));
            _lblPage.Visible = false;
            Controls.Add(_lblPage);

            _btnPrev = new RoundButton("‹", _s);
            _btnPrev.Font = new Font("Microsoft YaHei UI", 24f * _s, FontStyle.Bold, GraphicsUnit.Pixel);
            _btnPrev.BaseColor = Color.FromArgb(240, 241, 244); _btnPrev.TextColor = Color.FromArgb(26, 26, 26); _btnPrev.BorderColor = Color.FromArgb(224, 225, 230);
            _btnPrev.Radius = 10; _btnPrev.Size = new Size(S(70), S(44)); _btnPrev.Location = new Point(S(635), S(113));
            _btnPrev.Visible = false; _btnPrev.Click += (s, e) => ChangePage(-1);
            Controls.Add(_btnPrev);

            _btnNext = new RoundButton("›", _s);
            _btnNext.Font = new Font("Microsoft YaHei UI", 24f * _s, FontStyle.Bold, GraphicsUnit.Pixel);
            _btnNext.BaseColor = Color.FromArgb(240, 241, 244); _btnNext.TextColor = Color.FromArgb(26, 26, 26); _btnNext.BorderColor = Color.FromArgb(224, 225, 230);
            _btnNext.Radius = 10; _btnNext.Size = new Size(S(70), S(44)); _btnNext.Location = new Point(S(712), S(113));
            _btnNext.Visible = false; _btnNext.Click += (s, e) => ChangePage(1);
            Controls.Add(_btnNext);

            _qrHost = new Panel { BackColor = Color.White, Size = new Size(S(800), S(315)) };
            _qrHost.Location = new Point(S(40), S(168));
            Controls.Add(_qrHost);

            _lblState = new Label { Font = new Font("Microsoft YaHei UI", 21f * _s, FontStyle.Regular, GraphicsUnit.Pixel), ForeColor = Color.FromArgb(90, 96, 106), AutoSize = false, TextAlign = ContentAlignment.MiddleCenter };
            _lblState.Size = new Size(S(800), S(60));
            _lblState.Location = new Point(S(40), S(520));
            Controls.Add(_lblState);

            _btnClose = new RoundButton("关闭", _s);
            _btnClose.Font = new Font("Microsoft YaHei UI", 26f * _s, FontStyle.Bold, GraphicsUnit.Pixel);
            _btnClose.BaseColor = Color.FromArgb(240, 241, 244); _btnClose.TextColor = Color.FromArgb(26, 26, 26); _btnClose.BorderColor = Color.FromArgb(224, 225, 230);
            _btnClose.Radius = 14; _btnClose.Size = new Size(S(800), S(70));
            _btnClose.Location = new Point(S(40), S(600));
            _btnClose.Click += (s, e) => { Close(); };
            Controls.Add(_btnClose);

            _poll = new System.Windows.Forms.Timer();
            _poll.Interval = 3000;
            _poll.Tick += (s, e) => CheckOrders();

            Load += (s, e) => LoadPlans();
            // Stops polling once the dialog is gone; replies still in flight reach Post, which
            // swallows errors from a closed form.
            FormClosed += (s, e) => { try { _poll.Stop(); } catch { } };
        }

        /// <summary>
        /// Adds one 360×315 tile to _qrHost at the unscaled offset (x, y), with a 280×280 zooming
        /// picture and a caption below it at y 288; the caption comes back through hint.
        /// </summary>
        PictureBox MkQr(int x, int y, out Label hint)
        {
            var panel = new Panel { BackColor = Color.FromArgb(245, 246, 248), Size = new Size(S(360), S(315)), Location = new Point(S(x), S(y)) };
            _qrHost.Controls.Add(panel);
            var pic = new PictureBox { Size = new Size(S(280), S(280)), Location = new Point(S(40), S(8)), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White };
            panel.Controls.Add(pic);
            hint = new Label { Font = new Font("Microsoft YaHei UI", 20f * _s, FontStyle.Bold, GraphicsUnit.Pixel), ForeColor = Color.FromArgb(26, 26, 26), AutoSize = false, TextAlign = ContentAlignment.MiddleCenter, Size = new Size(S(360), S(34)), Location = new Point(0, S(288)) };
            panel.Controls.Add(hint);
            return pic;
        }

        void LoadPlans()
        {
            _lblState.Text = "正在读取套餐和支付方式…";
            var a = new Dictionary<string, object>();
            a["code"] = MachineInfo.Code();
            // Runs on the UI thread; j is null when the server is disabled, unreachable or returns
            // something that cannot be parsed.
            Post("/api/plans", a, j =>
            {
                // Clearing the lists first means a failed reload leaves no plans or channels from
                // an earlier reply.
                _plans.Clear(); _channels.Clear(); _busy = true;
                _cboPlan.Items.Clear();
                if (j == null || !Bool(j, "ok"))
                {
                    _lblState.Text = "连不上授权服务器，请检查设备网络";
                    _busy = false;
                    return;
                }
                foreach (object item in List(j, "plans"))
                {
                    var p = item as Dictionary<string, object>;
                    if (p == null) continue;
                    _plans.Add(p);
                    var days = Str(p, "days");
                    // A days value of "0" marks a permanent plan, e.g. days "365" gives the suffix
                    // （365 天） and days "0" gives （永久）.
                    _cboPlan.Items.Add(Str(p, "name") + "　¥" + Str(p, "price") + (days == "0" ? "（永久）" : "（" + days + " 天）"));
                }
                foreach (object item in List(j, "channels"))
                {
                    var c = item as Dictionary<string, object>;
                    // Channels without an id are skipped because the id is sent as the order
                    // method; a missing name falls back to the id.
                    if (c == null || Str(c, "id").Length == 0) continue;
                    if (Str(c, "name").Length == 0) c["name"] = Str(c, "id");
                    _channels.Add(c);
                }
                // Backward compatibility for old servers.
                if (_channels.Count == 0)
                {
                    if (Bool(j, "wxOk")) _channels.Add(LegacyChannel("wx", "微信支付"));
                    if (Bool(j, "aliOk")) _channels.Add(LegacyChannel("ali", "支付宝"));
                }
                // Clamps the requested plan, e.g. initialPlan 5 with 3 plans selects index 2;
                // _busy keeps this from starting orders.
                if (_cboPlan.Items.Count > 0) _cboPlan.SelectedIndex = Math.Min(_initialPlan, _cboPlan.Items.Count - 1);
                _busy = false;
                if (_channels.Count == 0)
                {
                    _lblState.Text = "厂家尚未启用任何收款接口，请联系设备供应商";
                    return;
                }
                // Started here explicitly because the selection change above was suppressed.
                StartOrders();
            });
        }

        static Dictionary<string, object> LegacyChannel(string id, string name)
        {
            var c = new Dictionary<string, object>();
            c["id"] = id; c["name"] = name; c["type"] = "direct";
            return c;
        }

        /// <summary>
        /// Moves one page forward or back and regenerates orders for the channels on that page.
        /// </summary>
        void ChangePage(int delta)
        {
            // Ceiling division, e.g. 7 channels with PageSize 6 give 2 pages; a step past the
            // first or last page is ignored.
            int pages = (_channels.Count + PageSize - 1) / PageSize;
            int next = _page + delta;
            if (next < 0 || next >= pages) return;
            _page = next;
            StartOrders();
        }

        void StartOrders()
        {
            // No plan chosen or no channels means no tiles and no polling.
            if (_cboPlan.SelectedIndex < 0 || _channels.Count == 0) return;
            _success = false;
            _orders.Clear();
            _generation++;
            // Polling stops while the tiles are rebuilt and restarts at the end of this method.
            try { _poll.Stop(); } catch { }
            RenderChannelPage();
            _lblState.Text = "正在生成收款二维码…";
            int start = _page * PageSize;
            // E.g. page 1 of 7 channels gives start 6 and visible 1.
            int visible = Math.Min(PageSize, _channels.Count - start);
            for (int i = 0; i < visible; i++)
            {
                Dictionary<string, object> ch = _channels[start + i];
                string method = Str(ch, "id");
                string name = Str(ch, "name");
                PictureBox pic = i < _pics.Count ? _pics[i] : null;
                Label lbl = i < _labels.Count ? _labels[i] : null;
                // The slot lists come from RenderChannelPage using the same start and count, so
                // they normally match visible.
                if (pic == null || lbl == null) continue;
                // Captured per request so a reply that arrives after a newer StartOrders is
                // ignored.
                int generation = _generation;
                CreateOne(method, (orderNo, qr) =>
                {
                    if (generation != _generation) return;
                    _orders.Add(orderNo);
                    // The QR image is rendered at S(270) into a 280 box; a render error leaves
                    // that slot blank but keeps its order number polled.
                    try { pic.Image = QrCode.Render(qr, S(270), 3); } catch { }
                    lbl.Text = name + " · 扫码支付";
                }, message =>
                {
                    if (generation != _generation) return;
                    lbl.Text = name + " · 暂不可用";
                    // Replies arrive after the prompt below is set, so a failure message replaces
                    // that prompt.
                    if (!string.IsNullOrEmpty(message)) _lblState.Text = message;
                });
            }
            _lblState.Text = "请选择任意一个二维码扫码支付，到账后自动开通";
            // Polling starts before any order reply; until replies arrive _orders is empty and
            // ticks send nothing.
            _poll.Start();
        }

        /// <summary>每页最多展示6个收款方式，固定2列布局。</summary>
        void RenderChannelPage()
        {
            // Tiles are rebuilt on each call, so _pics and _labels always match the tiles
            // currently shown.
            _qrHost.Controls.Clear();
            _pics.Clear(); _labels.Clear();
            int start = _page * PageSize;
            int visible = Math.Min(PageSize, Math.Max(0, _channels.Count - start));
            // Two tiles per row, rounded up, with at least one row, e.g. 5 tiles give 3 rows and 0
            // tiles give 1.
            int rows = Math.Max(1, (visible + 1) / 2);
            _qrHost.Size = new Size(S(800), S(rows * 320));

            // Moves the status label and close button below the tiles and resizes the form, e.g. 3
            // rows give topY 1136, the button at 1208 and a client height of 1294 before scaling.
            int topY = 168 + rows * 320 + 8;
            _lblState.Location = new Point(S(40), S(topY));
            _btnClose.Location = new Point(S(40), S(topY + 72));
            ClientSize = new Size(S(880), S(topY + 72 + 70 + 16));

            for (int i = 0; i < visible; i++)
            {
                int row = i / 2;
                int col = i % 2;
                int x = col == 0 ? 0 : 440;
                // An odd last tile is centred: (800 − 360) / 2 = 220.
                if (i == visible - 1 && visible % 2 == 1) x = 220;
                Label hint;
                PictureBox pic = MkQr(x, row * 320, out hint);
                hint.Text = Str(_channels[start + i], "name") + " · 正在生成";
                _pics.Add(pic); _labels.Add(hint);
            }
            int pages = (_channels.Count + PageSize - 1) / PageSize;
            bool multi = pages > 1;
            _lblPage.Visible = multi;
            _btnPrev.Visible = multi; _btnNext.Visible = multi;
            _lblPage.Text = (_page + 1) + " / " + pages;
            // Page controls show only with more than one page; each arrow is disabled at its end.
            _btnPrev.Enabled = _page > 0; _btnNext.Enabled = _page < pages - 1;
        }

        void CreateOne(string method, Action<string, string> onOk, Action<string> onFail)
        {
            var a = new Dictionary<string, object>();
            a["code"] = MachineInfo.Code();
            // The plan is sent as the combo index, so it relies on the plan box keeping the order
            // of the server's plan list.
            a["plan"] = _cboPlan.SelectedIndex;
            a["method"] = method;
            Post("/api/order", a, j =>
            {
                // A null reply means no connection; otherwise the server's msg field is passed on,
                // which can be empty.
                if (j == null || !Bool(j, "ok")) { onFail(j == null ? "支付接口连接失败" : Str(j, "msg")); return; }
                string qr = Str(j, "qr");
                if (qr.Length == 0) { onFail("支付接口没有返回二维码"); return; }
                onOk(Str(j, "orderNo"), qr);
            });
        }

        void CheckOrders()
        {
            if (_success) return;
            // Sends one status request per order; the loop runs over a copy of the list.
            foreach (string orderNo in _orders.ToArray()) CheckOne(orderNo);
        }

        void CheckOne(string orderNo)
        {
            if (_success || string.IsNullOrEmpty(orderNo)) return;
            var a = new Dictionary<string, object>();
            a["orderNo"] = orderNo;
            Post("/api/order/status", a, j =>
            {
                // Several status replies can be pending at once; only the first paid one passes
                // this latch.
                if (_success || j == null || !Bool(j, "ok") || !Bool(j, "paid")) return;
                _success = true;
                try { _poll.Stop(); } catch { }
                // The QR images are removed so no second payment is scanned after success.
                foreach (var pic in _pics) { pic.Image = null; }
                foreach (var lbl in _labels) { lbl.Text = ""; }
                var exp = Str(j, "expire");
                // An empty expire value is shown as a permanent licence.
                _lblState.Text = "✅ 支付成功，本机已授权" + (exp.Length > 0 ? "，有效期至 " + exp : "（永久）");
                Lic.ReportNow();
                MessageBox.Show(this, "支付成功，本机已自动授权！\r\n\r\n套餐："
                    + Str(j, "plan") + "\r\n金额：" + Str(j, "amount") + " 元\r\n"
                    + (exp.Length > 0 ? "有效期至：" + exp : "有效期：永久"),
                    "授权成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // The message box is modal, so the dialog closes only after the user dismisses it.
                Close();
            });
        }

        /// <summary>异步 POST JSON，回调都回到 UI 线程。服务器不可用时回调 null。</summary>
        void Post(string path, Dictionary<string, object> data, Action<Dictionary<string, object>> cb)
        {
            // With licensing disabled, the callback runs at once on the caller's thread with null,
            // before Post returns.
            if (!Lic.Enabled) { cb(null); return; }
            string url = Lic.Server + path;
            // The request body is serialised on the calling thread; the worker only sends it and
            // parses the reply.
            string body = new JavaScriptSerializer().Serialize(data);
            ThreadPool.QueueUserWorkItem(o =>
            {
                Dictionary<string, object> res = null;
                try
                {
                    byte[] buf = Encoding.UTF8.GetBytes(body);
                    var req = (HttpWebRequest)WebRequest.Create(url);
                    req.Method = "POST"; req.ContentType = "application/json; charset=utf-8";
                    // Each request is limited to 10 seconds for the connection and for each read
                    // or write.
                    req.Timeout = 10000; req.ReadWriteTimeout = 10000;
                    req.ContentLength = buf.Length;
                    using (var rs = req.GetRequestStream()) rs.Write(buf, 0, buf.Length);
                    using (var resp = (HttpWebResponse)req.GetResponse())
                    using (var sr = new System.IO.StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                        res = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(sr.ReadToEnd());
                }
                catch { res = null; }
                // BeginInvoke moves the callback to the UI thread; errors thrown by the callback
                // and a failed BeginInvoke on a closed form are both swallowed.
                try { BeginInvoke((Action)(() => { try { cb(res); } catch { } })); } catch { }
            });
        }

        /// <summary>
        /// A missing or null key gives an empty list, and a value that is not enumerable is
        /// returned as a one-item list.
        /// </summary>
        static List<object> List(Dictionary<string, object> d, string key)
        {
            var outv = new List<object>();
            object v;
            if (d == null || !d.TryGetValue(key, out v) || v == null) return outv;
            var en = v as System.Collections.IEnumerable;
            if (en == null) { outv.Add(v); return outv; }
            foreach (var i in en) outv.Add(i);
            return outv;
        }
        /// <summary>
        /// A missing or null value reads as an empty string; other values are converted with
        /// Convert.ToString, so numbers such as days come back as text.
        /// </summary>
        static string Str(Dictionary<string, object> d, string k)
        {
            object v;
            if (d == null || !d.TryGetValue(k, out v) || v == null) return "";
            return Convert.ToString(v);
        }
        /// <summary>
        /// Accepts a real bool, or any value whose text is "true" (any case) or "1", e.g. 1 gives
        /// true and "yes" gives false.
        /// </summary>
        static bool Bool(Dictionary<string, object> d, string k)
        {
            object v;
            if (d == null || !d.TryGetValue(k, out v) || v == null) return false;
            if (v is bool) return (bool)v;
            var s = Convert.ToString(v).ToLowerInvariant();
            return s == "true" || s == "1";
        }
    }
}
