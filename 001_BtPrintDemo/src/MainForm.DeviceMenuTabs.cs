/*
 * Builds three settings panels for the main form: printer devices, categories with the admin
 * password, and dishes. SaveDeviceSettings writes the device choices back through Store. The
 * device panel first reads saved values from Store and fills its controls from them. Only after
 * that does it attach the mode-change handlers, which call RefreshPorts unless _applyingWeb is
 * set. A two-second WinForms timer keeps the connection-status bar current until the form closes.
 * Every panel is created with Visible = false, and nothing in this file makes one visible.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Web.Script.Serialization;
using System.Management;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Threading;

namespace BtPrintDemo
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Lays out two columns of absolutely positioned controls, kitchen on the left and customer
        /// on the right, inside the top row of a two-row table. The bottom row holds the status
        /// strip. The panel is returned hidden.
        /// </summary>
        Panel BuildDevicePanel()
        {
            Panel p = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0), BackColor = Color.White, Visible = false };
            var inner = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
            inner.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            inner.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            // The fixed-height bottom row receives the StatusStrip added at the end of this
            // method. The percent row above it takes all remaining height for the content panel.
            inner.RowStyles.Add(new RowStyle(SizeType.Absolute, S(34)));
            p.Controls.Add(inner);

            Panel content = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0), BackColor = Color.White };
            inner.Controls.Add(content, 0, 0);

            // left and right are the x origins of the kitchen and customer columns. w is the
            // shared width of every combo box in both columns.
            int left = S(40), right = S(560), w = S(340);
            content.Controls.Add(MkTitle("厨房打印机", left, S(28)));
            content.Controls.Add(MkTitle("顾客小票打印机（终端机）", right, S(28)));
            content.Controls.Add(MkLabel("连接方式", left, S(86)));
            _cboKitchenMode = MkCombo(left, S(122), w, ConnModes, S(56));
            RestoreMode(_cboKitchenMode, "KITCHEN_MODE");
            content.Controls.Add(_cboKitchenMode);
            content.Controls.Add(MkLabel("连接方式", right, S(86)));
            _cboCustMode = MkCombo(right, S(122), w, ConnModes, S(56));
            // RestoreMode assigns SelectedIndex again on the next line, so the value that sticks
            // comes from Store. The 1 passed there is the fallback when no valid mode is saved.
            _cboCustMode.SelectedIndex = 1;
            RestoreMode(_cboCustMode, "CUST_MODE", 1);
            content.Controls.Add(_cboCustMode);
            content.Controls.Add(MkLabel("目标（端口或打印机）", left, S(196)));
            // Both target combos start with no items. They only get entries through the refresh
            // buttons or a mode change, which all call RefreshPorts.
            _cboKitchenPort = MkCombo(left, S(232), w, new string[0], S(56), true);
            content.Controls.Add(_cboKitchenPort);
            RoundButton krf = MkSmallBtn("刷新", S(392), S(232), S(128), S(60));
            // The kitchen and customer refresh buttons run the same RefreshPorts call, which takes
            // no argument saying which side was clicked.
            krf.Click += (_, __) => RefreshPorts();
            content.Controls.Add(krf);
            content.Controls.Add(MkLabel("目标（端口或打印机）", right, S(196)));
            _cboCustPort = MkCombo(right, S(232), w, new string[0], S(56), true);
            content.Controls.Add(_cboCustPort);
            RoundButton crf = MkSmallBtn("刷新", S(912), S(232), S(128), S(60));
            crf.Click += (_, __) => RefreshPorts();
            content.Controls.Add(crf);
            content.Controls.Add(MkLabel("波特率", left, S(306)));
            // No SelectedIndex is set on the baud combos here. If nothing is selected,
            // SaveDeviceSettings stores an empty string, because Convert.ToString of a null object
            // returns "".
            _cboKitchenBaud = MkCombo(left, S(342), w, new[] { "9600", "19200", "38400", "57600", "115200" }, S(56));
            content.Controls.Add(_cboKitchenBaud);
            content.Controls.Add(MkLabel("波特率", right, S(306)));
            _cboCustBaud = MkCombo(right, S(342), w, new[] { "9600", "19200", "38400", "57600", "115200" }, S(56));
            content.Controls.Add(_cboCustBaud);
            // These handlers are attached after RestoreMode has already set both SelectedIndex
            // values. Restoring saved modes during construction therefore does not trigger
            // RefreshPorts. While _applyingWeb is true, mode changes leave the port lists
            // untouched.
            _cboKitchenMode.SelectedIndexChanged += (_, __) => { if (!_applyingWeb) RefreshPorts(); };
            _cboCustMode.SelectedIndexChanged += (_, __) => { if (!_applyingWeb) RefreshPorts(); };

            RoundButton tk = MkSmallBtn("测试厨房单", left, S(430), S(480), S(90));
            tk.BaseColor = Palette.Page; tk.TextColor = Palette.Text; tk.BorderColor = Palette.Line;
            // The two TestPrint flags select the receipts: (true, false) from this button, (false,
            // true) from the customer button, and (true, true) from the combined test button.
            tk.Click += (_, __) => TestPrint(true, false);
            content.Controls.Add(tk);
            RoundButton tc = MkSmallBtn("测试顾客小票", right, S(430), S(480), S(90));
            tc.BaseColor = Palette.Page; tc.TextColor = Palette.Text; tc.BorderColor = Palette.Line;
            tc.Click += (_, __) => TestPrint(false, true);
            content.Controls.Add(tc);
            content.Controls.Add(MkLabel("纸宽", left, S(548)));
            _cboPaper = MkCombo(left, S(584), w, new[] { "58mm (32字符)", "80mm (48字符)" }, S(56));
            // A saved PAPER value of exactly "48" selects index 1. Any other value, including a
            // missing key that defaults to "32", selects index 0. SaveDeviceSettings writes the
            // inverse mapping.
            _cboPaper.SelectedIndex = Store.Get("PAPER", "32") == "48" ? 1 : 0;
            content.Controls.Add(_cboPaper);
            content.Controls.Add(MkLabel("小票尾注", S(420), S(548)));
            _txtFooter = new TextBox();
            _txtFooter.Text = Store.Get("FOOTER", "请凭小票至取餐台取餐");
            _txtFooter.Font = F(26f);
            _txtFooter.Location = new Point(S(420), S(584));
            _txtFooter.Width = S(620);
            content.Controls.Add(_txtFooter);
            RoundButton openDir = MkSmallBtn("打开输出目录", left, S(680), S(480), S(100));
            openDir.BaseColor = Palette.Page; openDir.TextColor = Palette.Text; openDir.BorderColor = Palette.Line;
            openDir.Click += (_, __) => OpenOutDir();
            content.Controls.Add(openDir);
            RoundButton testBoth = MkSmallBtn("两张一起测试", right, S(680), S(480), S(100));
            testBoth.Click += (_, __) => TestPrint(true, true);
            content.Controls.Add(testBoth);
            Label hint = new Label { Text = "厨房机走蓝牙：连接方式选「蓝牙 SPP」→ 目标选带 [蓝牙SPP] 的 COM。\r\n终端机走 USB：若装了 USB 转串口驱动（CH340/Prolific 等）选「USB 虚拟串口」；\r\n若出现在「打印机和扫描仪」里，则选「USB 打印机驱动」，目标直接选那台打印机。\r\n改完点右上角「保存到本机」，再点「两张一起测试」验证。", Font = F(21f), ForeColor = Palette.TextSub, AutoSize = false, Size = new Size(S(1000), S(196)), Location = new Point(left, S(810)) };
            content.Controls.Add(hint);
            // The box is checked unless the stored value is exactly "0". A missing
            // ADMIN_QR_VISIBLE key defaults to "1", so it shows as checked.
            _chkAdminQr = new CheckBox { Text = Lang.Tr("在点餐页显示后台登录二维码", "Show admin QR on ordering page"), Font = F(21f, FontStyle.Bold), ForeColor = Palette.Text, AutoSize = false, Size = new Size(S(660), S(48)), Location = new Point(left, S(1032)), Checked = Store.Get("ADMIN_QR_VISIBLE", "1") != "0" };
            content.Controls.Add(_chkAdminQr);

            // The top bar is docked, but every control added before it is absolutely positioned.
            // Without the shift in the loop below, the bar would cover them.
            Panel devTopBar = new Panel { Dock = DockStyle.Top, Height = S(190), BackColor = Color.FromArgb(246, 247, 249), Padding = new Padding(S(16), S(8), S(16), S(8)) };
            TableLayoutPanel devBarLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
            devBarLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            devBarLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(132)));
            _lblDeviceConn = new RichTextBox { ReadOnly = true, BorderStyle = BorderStyle.None, BackColor = Color.FromArgb(246, 247, 249), Dock = DockStyle.Fill, Font = F(20f), ForeColor = Palette.Text, WordWrap = true, ScrollBars = RichTextBoxScrollBars.Vertical };
            devBarLayout.Controls.Add(_lblDeviceConn, 0, 0);
            _btnCopyDeviceServer = MkSmallBtn(Lang.Tr("复制地址", "Copy Address"), 0, 0, S(124), S(48));
            _btnCopyDeviceServer.Dock = DockStyle.Fill;
            _btnCopyDeviceServer.Margin = new Padding(S(8), S(4), 0, S(4));
            // The button does nothing while _deviceServerUrl is null or empty. Any exception from
            // Clipboard.SetDataObject, such as another process holding the clipboard, is
            // swallowed. Passing true keeps the data on the clipboard after the application exits.
            _btnCopyDeviceServer.Click += (_, __) => { try { if (!string.IsNullOrEmpty(_deviceServerUrl)) Clipboard.SetDataObject(_deviceServerUrl, true); } catch { } };
            devBarLayout.Controls.Add(_btnCopyDeviceServer, 1, 0);
            devTopBar.Controls.Add(devBarLayout);
            content.Controls.Add(devTopBar);
            // Every other content control moves down by the bar height. For example, a label
            // placed at S(86) ends up at S(86) + S(190). Controls added to content after this loop
            // would not be shifted.
            foreach (Control c in content.Controls) { if (c == devTopBar) continue; c.Top += devTopBar.Height; }
            // A WinForms timer raises Tick on the UI thread, so RefreshDeviceConnStatus can update
            // _lblDeviceConn directly. It fires every 2000 ms and is stopped when the form closes.
            _deviceConnTimer = new System.Windows.Forms.Timer();
            _deviceConnTimer.Interval = 2000;
            _deviceConnTimer.Tick += (_, __) => RefreshDeviceConnStatus();
            _deviceConnTimer.Start();
            FormClosed += (_, __) => { if (_deviceConnTimer != null) _deviceConnTimer.Stop(); };
            // This immediate call fills the status bar at build time instead of leaving it empty
            // for the first two seconds.
            RefreshDeviceConnStatus();

            StatusStrip st = new StatusStrip { Dock = DockStyle.Fill, SizingGrip = false, Font = F(19f) };
            _status = new ToolStripStatusLabel { Text = "就绪" };
            st.Items.Add(_status);
            inner.Controls.Add(st, 0, 1);
            return p;
        }

        /// <summary>
        /// The two-argument overload uses index 0 as the fallback for a missing or invalid mode.
        /// </summary>
        static void RestoreMode(ComboBox cb, string key)
        {
            RestoreMode(cb, key, 0);
        }

        static void RestoreMode(ComboBox cb, string key, int def)
        {
            // If the stored text is not a number, TryParse leaves m at 0. Zero passes the range
            // check, so "abc" selects index 0 even when def is 1. Only a parsed value outside 0
            // through 3, such as "7", falls back to def.
            int m; int.TryParse(Store.Get(key, def.ToString()), out m);
            if (m < 0 || m > 3) m = def;
            cb.SelectedIndex = m;
        }

        Label MkTitle(string text, int x, int y)
        {
            return new Label { Text = text, Font = F(28f, FontStyle.Bold), ForeColor = Palette.Text, AutoSize = true, Location = new Point(x, y) };
        }

        RoundButton MkSmallBtn(string text, int x, int y, int w, int h)
        {
            // x, y, w and h are used exactly as passed. Callers therefore pass values already run
            // through S, or 0 when the button is docked. Only the pixel font size is multiplied by
            // _s here.
            return new RoundButton(text, _s)
            {
                Font = new Font("Microsoft YaHei UI", 26f * _s, FontStyle.Bold, GraphicsUnit.Pixel),
                BaseColor = Palette.Red,
                TextColor = Color.White,
                Radius = 16,
                Size = new Size(w, h),
                Location = new Point(x, y)
            };
        }

        /// <summary>
        /// Loads the whole stored config and overwrites only the device keys, so unrelated keys
        /// survive the save. The admin QR visibility is reapplied once the file is written.
        /// </summary>
        void SaveDeviceSettings()
        {
            var cfg = Store.LoadConfig();
            // KITCHEN_PORT and CUST_PORT are removed on every save. This leaves KITCHEN_TARGET and
            // CUST_TARGET as the only stored destinations.
            cfg.Remove("KITCHEN_PORT"); cfg.Remove("CUST_PORT");
            cfg["KITCHEN_MODE"] = _cboKitchenMode.SelectedIndex.ToString();
            // A null result from TargetName is saved as an empty string rather than dropping the
            // key.
            cfg["KITCHEN_TARGET"] = TargetName(_cboKitchenMode, _cboKitchenPort) ?? "";
            cfg["KITCHEN_BAUD"] = Convert.ToString(_cboKitchenBaud.SelectedItem);
            cfg["CUST_MODE"] = _cboCustMode.SelectedIndex.ToString();
            cfg["CUST_TARGET"] = TargetName(_cboCustMode, _cboCustPort) ?? "";
            cfg["CUST_BAUD"] = Convert.ToString(_cboCustBaud.SelectedItem);
            cfg["PAPER"] = _cboPaper.SelectedIndex == 1 ? "48" : "32";
            cfg["FOOTER"] = _txtFooter.Text;
            // If the checkbox has not been created yet, this stores "0" instead of throwing.
            cfg["ADMIN_QR_VISIBLE"] = _chkAdminQr != null && _chkAdminQr.Checked ? "1" : "0";
            Store.SaveConfig(cfg);
            UpdateAdminQrVisibility();
        }

        /// <summary>
        /// Uses a three-row table: a 110-high toolbar, the category grid taking the remaining
        /// height, and a 180-high password bar. The panel starts hidden like the others.
        /// </summary>
        Panel BuildCatPanel()
        {
            Panel p = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0), BackColor = Color.White, Visible = false };
            var lay = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
            lay.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            lay.RowStyles.Add(new RowStyle(SizeType.Absolute, S(110)));
            lay.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            lay.RowStyles.Add(new RowStyle(SizeType.Absolute, S(180)));
            p.Controls.Add(lay);
            // 工具条
            Panel bar = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0), BackColor = Color.White };
            lay.Controls.Add(bar, 0, 0);
            RoundButton addCat = new RoundButton("＋ 新增大类", _s);
            addCat.Font = new Font("Microsoft YaHei UI", 26f * _s, FontStyle.Bold, GraphicsUnit.Pixel);
            addCat.BaseColor = Palette.Red; addCat.TextColor = Color.White; addCat.Radius = 14;
            addCat.Size = new Size(S(280), S(66));
            addCat.Location = new Point(S(24), S(22));
            // Only a grid row with a placeholder name is added. The hint label tells the user to
            // save from the top-right button, and nothing here writes to Store.
            addCat.Click += delegate { _gridCat.Rows.Add("新大类"); };
            bar.Controls.Add(addCat);
            RoundButton delCat = new RoundButton("删除选中", _s);
            delCat.Font = new Font("Microsoft YaHei UI", 26f * _s, FontStyle.Bold, GraphicsUnit.Pixel);
            delCat.BaseColor = Palette.Page; delCat.TextColor = Palette.Text; delCat.BorderColor = Palette.Line; delCat.Radius = 14;
            delCat.Size = new Size(S(240), S(66));
            delCat.Location = new Point(S(320), S(22));
            // Both the category and dish panels remove rows through the same RemoveSelected
            // helper, passing their own grid.
            delCat.Click += delegate { RemoveSelected(_gridCat); };
            bar.Controls.Add(delCat);
            Label hint = new Label();
            hint.Text = "改完点右上角「保存到本机」";
            hint.Font = F(20f);
            hint.ForeColor = Palette.TextSub;
            hint.AutoSize = true;
            hint.Location = new Point(S(584), S(42));
            bar.Controls.Add(hint);
            // 表格
            _gridCat = MkGrid();
            _gridCat.Margin = new Padding(S(24), 0, S(24), S(12));
            // The single column fills the grid width. Its Name "cat" is the key used for Cells
            // lookups by name.
            var c1 = new DataGridViewTextBoxColumn { Name = "cat", HeaderText = "大类名称", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill };
            _gridCat.Columns.Add(c1);
            lay.Controls.Add(_gridCat, 0, 1);
            // 密码行
            Panel pwBar = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0), BackColor = Color.FromArgb(248, 249, 251) };
            lay.Controls.Add(pwBar, 0, 2);
            Label lbl = new Label();
            lbl.Text = "后台密码";
            lbl.Font = F(22f);
            lbl.ForeColor = Palette.TextSub;
            lbl.AutoSize = true;
            lbl.Location = new Point(S(24), S(30));
            pwBar.Controls.Add(lbl);
            _txtAdminPwd = new TextBox();
            _txtAdminPwd.Font = F(26f);
            _txtAdminPwd.Location = new Point(S(24), S(70));
            _txtAdminPwd.Width = S(600);
            pwBar.Controls.Add(_txtAdminPwd);
            RoundButton savePwd = new RoundButton("保存密码", _s);
            savePwd.Font = new Font("Microsoft YaHei UI", 24f * _s, FontStyle.Bold, GraphicsUnit.Pixel);
            savePwd.BaseColor = Palette.Page; savePwd.TextColor = Palette.Text; savePwd.BorderColor = Palette.Line; savePwd.Radius = 14;
            savePwd.Size = new Size(S(240), S(66));
            savePwd.Location = new Point(S(648), S(66));
            // SavePassword returns a bool. A false result is reported with the empty-password
            // message, and true with the updated message. The text box is not cleared either way.
            savePwd.Click += delegate { if (Store.SavePassword(_txtAdminPwd.Text)) AdminStatus("后台密码已更新"); else AdminStatus("密码不能为空"); };
            pwBar.Controls.Add(savePwd);
            Label pwHint = new Label();
            pwHint.Text = "默认密码 123456，建议改成只有店长知道的密码。";
            pwHint.Font = F(20f);
            pwHint.ForeColor = Palette.TextSub;
            pwHint.AutoSize = true;
            pwHint.Location = new Point(S(24), S(140));
            pwBar.Controls.Add(pwHint);
            return p;
        }

        /// <summary>
        /// Builds a toolbar over a wide dish grid. Each toolbar button sits 10 scaled units after
        /// the previous one ends. For example, 24 + 146 + 10 gives 180, then 180 + 136 + 10 gives
        /// 326, and so on up to 836 for the batch button.
        /// </summary>
        Panel BuildDishPanel()
        {
            Panel p = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0), BackColor = Color.White, Visible = false };
            var lay = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
            lay.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            lay.RowStyles.Add(new RowStyle(SizeType.Absolute, S(110)));
            lay.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            p.Controls.Add(lay);
            // 工具条
            Panel bar = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0), BackColor = Color.White };
            lay.Controls.Add(bar, 0, 0);
            RoundButton addDish = new RoundButton("＋ 新增菜品", _s);
            addDish.Font = new Font("Microsoft YaHei UI", 23f * _s, FontStyle.Bold, GraphicsUnit.Pixel);
            addDish.BaseColor = Palette.Red; addDish.TextColor = Color.White; addDish.Radius = 14;
            addDish.Size = new Size(S(146), S(66));
            addDish.Location = new Point(S(24), S(22));
            // Rows are added through AddDishRow instead of Rows.Add directly, unlike the category
            // grid.
            addDish.Click += delegate { AddDishRow(); };
            bar.Controls.Add(addDish);
            RoundButton delDish = new RoundButton("删除选中", _s);
            delDish.Font = new Font("Microsoft YaHei UI", 23f * _s, FontStyle.Bold, GraphicsUnit.Pixel);
            delDish.BaseColor = Palette.Page; delDish.TextColor = Palette.Text; delDish.BorderColor = Palette.Line; delDish.Radius = 14;
            delDish.Size = new Size(S(136), S(66));
            delDish.Location = new Point(S(180), S(22));
            delDish.Click += delegate { RemoveSelected(_gridDish); };
            bar.Controls.Add(delDish);
            RoundButton spicyOnBtn = new RoundButton("设为辣度菜", _s);
            spicyOnBtn.Font = new Font("Microsoft YaHei UI", 23f * _s, FontStyle.Bold, GraphicsUnit.Pixel);
            spicyOnBtn.BaseColor = Color.FromArgb(226, 90, 40); spicyOnBtn.TextColor = Color.White; spicyOnBtn.Radius = 14;
            spicyOnBtn.Size = new Size(S(154), S(66));
            spicyOnBtn.Location = new Point(S(326), S(22));
            // Both spicy buttons call MarkSpicy, with true to set and false to clear, so the
            // per-row logic lives in one place.
            spicyOnBtn.Click += delegate { MarkSpicy(true); };
            bar.Controls.Add(spicyOnBtn);
            RoundButton spicyOffBtn = new RoundButton("取消辣度", _s);
            spicyOffBtn.Font = new Font("Microsoft YaHei UI", 23f * _s, FontStyle.Bold, GraphicsUnit.Pixel);
            spicyOffBtn.BaseColor = Palette.Page; spicyOffBtn.TextColor = Palette.Text; spicyOffBtn.BorderColor = Palette.Line; spicyOffBtn.Radius = 14;
            spicyOffBtn.Size = new Size(S(136), S(66));
            spicyOffBtn.Location = new Point(S(490), S(22));
            spicyOffBtn.Click += delegate { MarkSpicy(false); };
            bar.Controls.Add(spicyOffBtn);
            RoundButton clrImg = new RoundButton("清除选中行的图片", _s);
            clrImg.Font = new Font("Microsoft YaHei UI", 24f * _s, FontStyle.Bold, GraphicsUnit.Pixel);
            clrImg.BaseColor = Palette.Page; clrImg.TextColor = Palette.Text; clrImg.BorderColor = Palette.Line; clrImg.Radius = 14;
            clrImg.Size = new Size(S(190), S(66));
            clrImg.Location = new Point(S(636), S(22));
            clrImg.Click += delegate { ClearImage(); };
            bar.Controls.Add(clrImg);
            RoundButton batch = new RoundButton("批量修改选中", _s);
            batch.Font = new Font("Microsoft YaHei UI", 22f * _s, FontStyle.Bold, GraphicsUnit.Pixel);
            batch.BaseColor = Color.FromArgb(45, 82, 140); batch.TextColor = Color.White; batch.Radius = 14;
            batch.Size = new Size(S(200), S(66));
            batch.Location = new Point(S(836), S(22));
            batch.Click += delegate { BatchEditSelectedDishes(); };
            bar.Controls.Add(batch);
            // 表格
            _gridDish = MkGrid();
            _gridDish.Margin = new Padding(S(24), 0, S(24), S(12));
            // The tall row template gives the zoomed thumbnails in the image column room to
            // display. This height applies to rows created after it is set.
            _gridDish.RowTemplate.Height = S(104);
            var d1 = new DataGridViewTextBoxColumn { Name = "name", HeaderText = "菜品名称", Width = S(150) };
            _gridDish.Columns.Add(d1);
            // TrueValue and FalseValue are plain booleans, so the cell values in "hot" read as
            // true or false.
            var d10 = new DataGridViewCheckBoxColumn { Name = "hot", HeaderText = "热销", Width = S(70), TrueValue = true, FalseValue = false };
            d10.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            _gridDish.Columns.Add(d10);
            // The category combo column is created with no items. Its dropdown list has to be
            // supplied before category values can be chosen in it.
            var d2 = new DataGridViewComboBoxColumn { Name = "cat", HeaderText = "大类", Width = S(110), FlatStyle = FlatStyle.Flat };
            _gridDish.Columns.Add(d2);
            var d3 = new DataGridViewTextBoxColumn { Name = "price", HeaderText = "单价", Width = S(90) };
            d3.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            _gridDish.Columns.Add(d3);
            var d9 = new DataGridViewTextBoxColumn { Name = "cost", HeaderText = "成本", Width = S(90) };
            d9.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            _gridDish.Columns.Add(d9);
            var d8 = new DataGridViewTextBoxColumn { Name = "sold", HeaderText = "月售", Width = S(70) };
            d8.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            _gridDish.Columns.Add(d8);
            var d4 = new DataGridViewTextBoxColumn { Name = "desc", HeaderText = "描述", Width = S(120) };
            _gridDish.Columns.Add(d4);
            var d5 = new DataGridViewTextBoxColumn { Name = "tastes", HeaderText = "口味(逗号分隔)", Width = S(140) };
            _gridDish.Columns.Add(d5);
            // The image column is read-only and not sortable. Its picture changes only through
            // code such as ClearImage, not by editing the cell.
            var d6 = new DataGridViewImageColumn { Name = "img", HeaderText = "图片", Width = S(100), ImageLayout = DataGridViewImageCellLayout.Zoom, ReadOnly = true, SortMode = DataGridViewColumnSortMode.NotSortable };
            _gridDish.Columns.Add(d6);
            // With UseColumnTextForButtonValue false, each button shows its own cell Value as its
            // caption. No Text is set on the column here, so the captions come from each row's
            // value.
            var d7 = new DataGridViewButtonColumn { Name = "pickimg", HeaderText = "图片操作", Width = S(110), FlatStyle = FlatStyle.Flat, UseColumnTextForButtonValue = false };
            _gridDish.Columns.Add(d7);
            lay.Controls.Add(_gridDish, 0, 1);
            return p;
        }
    }
}
