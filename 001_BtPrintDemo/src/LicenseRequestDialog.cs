/*
 * Builds a fixed-size modal form that collects order, purchase date, plan, shop and contact
 * details plus a read-only machine code, then sends them through Lic.SubmitRequest. The plan list
 * comes from Lic.FetchPlans when the form is first shown, when the refresh button is pressed, and
 * every 15 seconds from a timer. If a fetch returns nothing and reports an error, the form falls
 * back to Lic.CachedPlans. The list _plans and the combo box items are kept in the same order, so
 * one SelectedIndex addresses both. LicenseApi is a separate helper that POSTs a JSON dictionary
 * to a path under Lic.Server and returns the parsed reply, or null.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace BtPrintDemo
{
    /// <summary>
    /// Every successful submission closes the dialog with DialogResult.OK. The public fields
    /// PaymentRequired and SelectedPlanIndex tell a reader of the closed dialog whether payment is
    /// still due, and for which plan.
    /// </summary>
    internal sealed class LicenseRequestDialog : Form
    {
        /// <summary>
        /// Shared palette used by the builder methods, the card border painter and the primary
        /// button.
        /// </summary>
        static readonly Color Red = Color.FromArgb(226, 1, 3);
        static readonly Color TextMain = Color.FromArgb(35, 39, 47);
        static readonly Color TextSub = Color.FromArgb(112, 119, 130);
        static readonly Color Line = Color.FromArgb(232, 235, 240);
        static readonly Color CardBg = Color.FromArgb(250, 251, 252);

        private readonly TextBox _order;
        private readonly DateTimePicker _date;
        private readonly ComboBox _plan;
        private readonly TextBox _shop;
        private readonly TextBox _contact;
        private readonly TextBox _phone;
        private readonly TextBox _address;
        private readonly TextBox _note;
        /// <summary>
        /// Holds the plan objects in the same order as _plan.Items. Every index check compares
        /// against _plans.Count, because the two lists are only rebuilt together.
        /// </summary>
        private readonly List<LicensePlanInfo> _plans = new List<LicensePlanInfo>();
        private readonly Label _planInfo;
        /// <summary>
        /// Created in the Shown handler and stopped and disposed in FormClosed, so ticks cannot
        /// reach the form after it closes.
        /// </summary>
        private Timer _planTimer;
        /// <summary>
        /// Re-entrancy guard for LoadPlans. A non-quiet load can show a modal MessageBox, which
        /// pumps messages, so a timer tick could otherwise start a second load mid-way.
        /// </summary>
        private bool _refreshingPlans;
        /// <summary>
        /// Set only when submission reports that payment is needed. The dialog still closes with OK
        /// in that case.
        /// </summary>
        public bool PaymentRequired;
        /// <summary>
        /// The combo index of the plan at submit time, recorded only together with PaymentRequired.
        /// </summary>
        public int SelectedPlanIndex;

        public LicenseRequestDialog()
        {
            Text = "申请厂家授权";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(920, 700);
            BackColor = Color.FromArgb(245, 246, 248);
            Font = new Font("Microsoft YaHei UI", 12.5f, FontStyle.Regular, GraphicsUnit.Pixel);
            AutoScaleMode = AutoScaleMode.Dpi;
            _order = new TextBox();
            _date = new DateTimePicker();
            _plan = new ComboBox();
            _shop = new TextBox();
            _contact = new TextBox();
            _phone = new TextBox();
            _address = new TextBox();
            _note = new TextBox();
            _planInfo = new Label();
            // If extracting the icon throws, the form keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            // Shop name, phone and address are prefilled from the stored shop info. Order, contact
            // and note start empty.
            ShopInfo shop = ShopInfo.Load();
            _shop.Text = shop.Name; _phone.Text = shop.Phone; _address.Text = shop.Address;
            _date.Value = DateTime.Today;
            // DropDownList stops free typing, so SelectedIndex is always a listed plan or -1. The
            // builders must run after the input controls are created above, because they position
            // and parent those controls.
            _plan.DropDownStyle = ComboBoxStyle.DropDownList; BuildHeader(); BuildBasicCard(); BuildContactCard(); BuildFooter();
            _plan.SelectedIndexChanged += delegate { UpdatePlanInfo(); };
            // Loading waits for Shown, so the form is on screen before any error box appears with
            // it as owner. Only this first load and the refresh button are non-quiet; timer loads
            // update the info line without popping a box every 15 seconds.
            Shown += delegate { LoadPlans(false); _planTimer = new Timer(); _planTimer.Interval = 15000; _planTimer.Tick += delegate { LoadPlans(true); }; _planTimer.Start(); };
            FormClosed += delegate { if (_planTimer != null) { _planTimer.Stop(); _planTimer.Dispose(); _planTimer = null; } };
        }

        void BuildHeader()
        {
            // The header spans the full 920-pixel client width with a height of 92. The first card
            // starts below it at y=108.
            GradientHeader h = new GradientHeader(); h.Location = Point.Empty; h.Size = new Size(920, 92); Controls.Add(h);
            Label t = new Label(); t.Text = "申请厂家授权"; t.Font = new Font("Microsoft YaHei UI", 24f, FontStyle.Bold, GraphicsUnit.Pixel); t.ForeColor = Color.White; t.BackColor = Color.Transparent; t.AutoSize = true; t.Location = new Point(30, 15); h.Controls.Add(t);
            Label s = new Label(); s.Text = "填写终端与联系人资料，提交后由厂家审核并下发授权"; s.Font = new Font("Microsoft YaHei UI", 12.5f, FontStyle.Regular, GraphicsUnit.Pixel); s.ForeColor = Color.FromArgb(255, 232, 232); s.BackColor = Color.Transparent; s.AutoSize = true; s.Location = new Point(31, 53); h.Controls.Add(s);
            Label badge = new Label(); badge.Text = "厂家授权中心"; badge.Font = new Font("Microsoft YaHei UI", 11.5f, FontStyle.Bold, GraphicsUnit.Pixel); badge.ForeColor = Color.White; badge.BackColor = Color.FromArgb(178, 36, 36); badge.TextAlign = ContentAlignment.MiddleCenter; badge.Size = new Size(132, 32); badge.Location = new Point(756, 27); h.Controls.Add(badge);
        }
        void BuildBasicCard()
        {
            // Child coordinates below are relative to the card, not the form.
            Panel p = NewCard(new Point(28, 108), new Size(864, 276));
            AddSectionTitle(p, "01", "基础信息", "选择授权套餐，并填写订单与门店基础资料。");
            AddField(p, "订单信息 / 订单号", _order, 18, 60, 402);
            AddField(p, "购买时间", _date, 444, 60, 402);
            AddLabel(p, "授权年限套餐", 18, 124);
            // The combo spans x 18 to 742, leaving room for the refresh button at 758 (88 wide,
            // ending at 846).
            _plan.Location = new Point(18, 144); _plan.Size = new Size(724, 34); StyleInput(_plan); p.Controls.Add(_plan);
            Button refresh = MakeGhostButton("刷新套餐"); refresh.Location = new Point(758, 144); refresh.Size = new Size(88, 34); refresh.Click += delegate { LoadPlans(false); }; p.Controls.Add(refresh);
            // A single 18-pixel line sits between the combo's bottom (144+34=178) and the next
            // label row at y=204. It shows either the price summary or the load status.
            _planInfo.AutoSize = false; _planInfo.Size = new Size(828, 18); _planInfo.Location = new Point(18, 181); _planInfo.Font = new Font("Microsoft YaHei UI", 10.5f, FontStyle.Regular, GraphicsUnit.Pixel); _planInfo.ForeColor = Color.FromArgb(80, 135, 95); p.Controls.Add(_planInfo);
            AddField(p, "店铺名称", _shop, 18, 204, 260); AddField(p, "联系人", _contact, 296, 204, 260); AddField(p, "联系电话", _phone, 574, 204, 272);
        }
        void BuildContactCard()
        {
            Panel p = NewCard(new Point(28, 396), new Size(864, 214));
            AddSectionTitle(p, "02", "联系资料", "补充地址与备注，方便厂家核对并联系。");
            AddMultilineField(p, "地址", _address, 18, 54, 402, 72);
            AddMultilineField(p, "备注（可留空）", _note, 444, 54, 402, 72);
            // The machine code is read once while building. The copy button calls
            // MachineInfo.Code() again rather than reading this box.
            TextBox code = new TextBox(); code.Text = MachineInfo.Code(); code.ReadOnly = true; code.Location = new Point(18, 168); code.Size = new Size(730, 32); code.Font = new Font("Consolas", 13f, FontStyle.Bold, GraphicsUnit.Pixel); code.BackColor = Color.FromArgb(244, 246, 249); code.ForeColor = Color.FromArgb(65, 71, 81); code.BorderStyle = BorderStyle.FixedSingle; p.Controls.Add(code);
            AddLabel(p, "机器码（自动读取）", 18, 148);
            // Clipboard failures are swallowed, for example when another process holds the
            // clipboard. Passing true keeps the data available after the application exits.
            Button copy = MakeGhostButton("复制机器码"); copy.Location = new Point(758, 166); copy.Size = new Size(88, 34); copy.Click += delegate { try { Clipboard.SetDataObject(MachineInfo.Code(), true); } catch { } }; p.Controls.Add(copy);
        }
        void BuildFooter()
        {
            Label note = new Label(); note.Text = "提交后请等待厂家审核；审核通过后，终端会在下一次同步时自动更新授权。"; note.Font = new Font("Microsoft YaHei UI", 11.5f, FontStyle.Regular, GraphicsUnit.Pixel); note.ForeColor = TextSub; note.AutoSize = true; note.Location = new Point(30, 626); Controls.Add(note);
            Button cancel = MakeGhostButton("取消"); cancel.Size = new Size(112, 40); cancel.Location = new Point(622, 648); cancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); }; Controls.Add(cancel);
            Button ok = new Button(); ok.Text = "提交授权申请"; ok.Size = new Size(152, 40); ok.Location = new Point(746, 648); ok.BackColor = Red; ok.ForeColor = Color.White; ok.FlatStyle = FlatStyle.Flat; ok.FlatAppearance.BorderSize = 0; ok.Font = new Font("Microsoft YaHei UI", 13f, FontStyle.Bold, GraphicsUnit.Pixel); ok.Cursor = Cursors.Hand; ok.Click += delegate { Submit(); }; Controls.Add(ok);
        }

        /// <summary>
        /// The border is drawn at Width-1 and Height-1 so the right and bottom edges fall inside
        /// the client area. The card is added to the form before being returned.
        /// </summary>
        Panel NewCard(Point location, Size size) { Panel p = new Panel(); p.Location = location; p.Size = size; p.BackColor = CardBg; p.Paint += delegate(object sender, PaintEventArgs e) { using (Pen pen = new Pen(Line)) e.Graphics.DrawRectangle(pen, 0, 0, p.Width - 1, p.Height - 1); }; Controls.Add(p); return p; }
        void AddSectionTitle(Panel card, string number, string title, string subtitle)
        {
            Label n = new Label(); n.Text = number; n.Font = new Font("Consolas", 12f, FontStyle.Bold, GraphicsUnit.Pixel); n.ForeColor = Red; n.BackColor = Color.FromArgb(255, 238, 238); n.TextAlign = ContentAlignment.MiddleCenter; n.Size = new Size(30, 24); n.Location = new Point(18, 14); card.Controls.Add(n);
            Label t = new Label(); t.Text = title; t.Font = new Font("Microsoft YaHei UI", 14f, FontStyle.Bold, GraphicsUnit.Pixel); t.ForeColor = TextMain; t.AutoSize = true; t.Location = new Point(58, 13); card.Controls.Add(t);
            Label s = new Label(); s.Text = subtitle; s.Font = new Font("Microsoft YaHei UI", 11f, FontStyle.Regular, GraphicsUnit.Pixel); s.ForeColor = TextSub; s.AutoSize = true; s.Location = new Point(128, 15); card.Controls.Add(s);
        }
        /// <summary>
        /// The label goes at y and the control 20 pixels lower with a height of 34. For example,
        /// the order field at y=60 has its box spanning 80 to 114.
        /// </summary>
        void AddField(Panel card, string label, Control control, int x, int y, int width)
        {
            AddLabel(card, label, x, y);
            control.Location = new Point(x, y + 20); control.Size = new Size(width, 34); StyleInput(control); card.Controls.Add(control);
        }
        void AddMultilineField(Panel card, string label, TextBox control, int x, int y, int width, int height)
        {
            AddLabel(card, label, x, y);
            control.Location = new Point(x, y + 20); control.Size = new Size(width, height); control.Multiline = true; control.ScrollBars = ScrollBars.Vertical; StyleInput(control); card.Controls.Add(control);
        }
        Label AddLabel(Control parent, string text, int x, int y)
        {
            Label l = new Label(); l.Text = text; l.Font = new Font("Microsoft YaHei UI", 11f, FontStyle.Regular, GraphicsUnit.Pixel); l.ForeColor = TextSub; l.AutoSize = true; l.Location = new Point(x, y); parent.Controls.Add(l); return l;
        }
        /// <summary>
        /// Only TextBox gets a single-line border. The combo box and date picker keep their own
        /// frame.
        /// </summary>
        void StyleInput(Control control)
        {
            control.Font = new Font("Microsoft YaHei UI", 13f, FontStyle.Regular, GraphicsUnit.Pixel);
            control.BackColor = Color.White;
            control.ForeColor = TextMain;
            if (control is TextBox) ((TextBox)control).BorderStyle = BorderStyle.FixedSingle;
        }
        Button MakeGhostButton(string text)
        {
            Button b = new Button(); b.Text = text; b.BackColor = Color.White; b.ForeColor = TextMain; b.FlatStyle = FlatStyle.Flat; b.FlatAppearance.BorderColor = Color.FromArgb(214, 218, 225); b.FlatAppearance.BorderSize = 1; b.Font = new Font("Microsoft YaHei UI", 12f, FontStyle.Regular, GraphicsUnit.Pixel); b.Cursor = Cursors.Hand; return b;
        }

        /// <summary>
        /// Refreshes the plan list. When quiet is true, errors update only the info line. When
        /// false, an error message box also appears.
        /// </summary>
        void LoadPlans(bool quiet)
        {
            if (_refreshingPlans) return;
            _refreshingPlans = true;
            try
            {
                string selectedName = "";
                // The current selection is remembered by name, so a refresh that reorders the
                // plans can keep the same plan selected.
                if (_plan.SelectedIndex >= 0 && _plan.SelectedIndex < _plans.Count) selectedName = _plans[_plan.SelectedIndex].Name;
                string error;
                List<LicensePlanInfo> plans = Lic.FetchPlans(out error);
                bool usingCachedPrice = false;
                // The cache is used only when the fetch returned nothing and reported an error. An
                // empty list with no error goes straight to the failure message.
                if (plans.Count == 0 && !string.IsNullOrEmpty(error))
                {
                    plans = Lic.CachedPlans();
                    usingCachedPrice = plans.Count > 0;
                }
                // On failure, the existing list and selection are left untouched, so a failed
                // timer refresh keeps the earlier plans usable.
                if (plans.Count == 0)
                {
                    _planInfo.Text = "套餐读取失败：" + (error ?? "没有可用套餐");
                    _planInfo.ForeColor = Color.FromArgb(190, 75, 75);
                    if (!quiet) MessageBox.Show(this, "套餐读取失败：\r\n" + (error ?? "没有可用套餐"), "授权申请", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                // Both lists are cleared together to keep them aligned. If the remembered name is
                // missing, selection defaults to index 0.
                _plans.Clear(); _plan.Items.Clear(); int selectedIndex = 0;
                for (int i = 0; i < plans.Count; i++)
                {
                    LicensePlanInfo p = plans[i]; _plans.Add(p);
                    // A plan with Days 0 or at least 999999 is shown as permanent. For example,
                    // Days 365 appears as "365 天".
                    _plan.Items.Add(p.Name + "　本次 ¥" + p.Price.ToString("0.00") + "　首次 ¥" + p.FirstPrice.ToString("0.00") + "　续费 ¥" + p.RenewPrice.ToString("0.00") + (p.Days == 0 || p.Days >= 999999 ? "　永久" : "　" + p.Days + " 天"));
                    // If names repeat, the last matching plan wins.
                    if (selectedName.Length > 0 && string.Equals(selectedName, p.Name, StringComparison.Ordinal)) selectedIndex = i;
                }
                // Setting SelectedIndex raises SelectedIndexChanged only when the index changes,
                // so UpdatePlanInfo is also called explicitly. The lines after it then overwrite
                // _planInfo with the source and time, which stay until the user picks another
                // plan.
                _plan.SelectedIndex = selectedIndex;
                UpdatePlanInfo();
                // If the last sync time is empty, the local clock time is shown instead.
                string syncedAt = string.IsNullOrEmpty(Lic.PlanCatalogSyncedAt) ? DateTime.Now.ToString("HH:mm:ss") : Lic.PlanCatalogSyncedAt;
                _planInfo.Text = (usingCachedPrice ? "当前显示本地套餐价格" : "价格来源：套餐配置") + " · 更新时间：" + syncedAt;
                _planInfo.ForeColor = usingCachedPrice ? Color.FromArgb(190, 115, 30) : Color.FromArgb(80, 135, 95);
            }
            finally { _refreshingPlans = false; }
        }
        /// <summary>
        /// Shows the price due for the selected plan, or clears the line when nothing valid is
        /// selected.
        /// </summary>
        void UpdatePlanInfo()
        {
            if (_plan.SelectedIndex < 0 || _plan.SelectedIndex >= _plans.Count) { _planInfo.Text = ""; return; }
            // FirstFreeAvailable decides only which label describes Price. Price itself is always
            // the amount shown as due.
            LicensePlanInfo p = _plans[_plan.SelectedIndex]; string label = p.FirstFreeAvailable ? "首次价" : "续费价";
            _planInfo.Text = "本次应付：¥" + p.Price.ToString("0.00") + "（" + label + "）　首次 ¥" + p.FirstPrice.ToString("0.00") + "　续费 ¥" + p.RenewPrice.ToString("0.00") + " · 价格来源：厂家后台";
            _planInfo.ForeColor = Color.FromArgb(80, 135, 95);
        }
        void Submit()
        {
            // Guards against an empty list, since the combo shows nothing if every load has
            // failed.
            if (_plan.SelectedIndex < 0 || _plan.SelectedIndex >= _plans.Count) { MessageBox.Show(this, "请选择授权年限套餐。", "授权申请", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            bool granted, needPayment; string mode, error; decimal amount;
            // Text inputs are trimmed, only the date part of the picker is sent, and the plan is
            // passed by its list index.
            bool ok = Lic.SubmitRequest(_order.Text.Trim(), _date.Value.Date, _shop.Text.Trim(), _contact.Text.Trim(), _phone.Text.Trim(), _address.Text.Trim(), _note.Text.Trim(), _plan.SelectedIndex, out granted, out needPayment, out mode, out amount, out error);
            if (!ok) { MessageBox.Show(this, "提交失败：\r\n" + (error ?? "未知错误"), "授权申请", MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
            // There are three success outcomes: granted immediately, payment needed, or waiting
            // for review. Each ends with DialogResult.OK.
            if (granted)
            {
                MessageBox.Show(this, "提交成功，厂家已自动授权。\r\n\r\n套餐：" + mode + "\r\n授权已写入本机。", "授权成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
                DialogResult = DialogResult.OK;
                Close();
                return;
            }
            // The payment path closes without a message, leaving the next step to whoever reads
            // PaymentRequired.
            if (needPayment) { SelectedPlanIndex = _plan.SelectedIndex; PaymentRequired = true; DialogResult = DialogResult.OK; Close(); return; }
            MessageBox.Show(this, "授权申请已提交，等待厂家审核。", "提交成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
            DialogResult = DialogResult.OK; Close();
        }

        private sealed class GradientHeader : Panel
        {
            /// <summary>
            /// Double buffering and ResizeRedraw make the gradient repaint as a whole, without
            /// flicker, whenever the panel size changes.
            /// </summary>
            public GradientHeader() { SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); }
            protected override void OnPaintBackground(PaintEventArgs e)
            {
                // An angle of 0 gives a horizontal gradient from dark red on the left to a lighter
                // red-orange on the right.
                using (LinearGradientBrush brush = new LinearGradientBrush(ClientRectangle, Color.FromArgb(122, 1, 3), Color.FromArgb(255, 92, 67), 0f)) e.Graphics.FillRectangle(brush, ClientRectangle);
            }
        }
    }

    /// <summary>
    /// Synchronous JSON POST helper. Every failure is reported as a null result.
    /// </summary>
    internal static class LicenseApi
    {
        public static Dictionary<string, object> Post(string path, Dictionary<string, object> data, int timeoutMs)
        {
            // With no server configured, it returns null without attempting a request.
            if (string.IsNullOrEmpty(Lic.Server)) return null;
            // TrimEnd prevents a double slash when path starts with '/'.
            string url = Lic.Server.TrimEnd('/') + path;
            // A null payload is sent as an empty JSON object, "{}".
            string body = new JavaScriptSerializer().Serialize(data ?? new Dictionary<string, object>());
            try
            {
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(body);
                System.Net.HttpWebRequest req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
                req.Method = "POST"; req.ContentType = "application/json; charset=utf-8";
                // A timeout of zero or less becomes 8000 ms. The same value bounds the stream
                // reads and writes.
                req.Timeout = timeoutMs <= 0 ? 8000 : timeoutMs; req.ReadWriteTimeout = req.Timeout;
                // ContentLength is the UTF-8 byte count, not the character count. A Chinese
                // character, for instance, takes three bytes.
                req.ContentLength = bytes.Length;
                using (System.IO.Stream stream = req.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
                // GetResponse throws for error HTTP statuses. Those statuses, timeouts and
                // unparsable replies all fall into the catch and return null.
                using (System.Net.HttpWebResponse resp = (System.Net.HttpWebResponse)req.GetResponse())
                using (System.IO.StreamReader reader = new System.IO.StreamReader(resp.GetResponseStream(), System.Text.Encoding.UTF8))
                    return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
            }
            catch { return null; }
        }
    }
}
