/*
 * Runs the admin back end of the main form: the dish inventory panel, an admin self-test, and
 * control of the built-in web back end. The inventory grid is filled from LocalDb by
 * LoadInventoryGrid and edited cell by cell or through ApplyInventoryBatch. SaveInventoryGrid
 * collects the rows into name-keyed dictionaries for SaveInventory, which writes them, reloads the
 * in-memory menu, refreshes the ordering view and reloads the grid. StartWeb and StopWeb change
 * the server state and always end in RefreshWebInfo, which updates the status, error, address and
 * QR code labels. The grid stores the sold-out mode as localized text, and the code reads it back
 * by comparing against the same labels.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Text;

namespace BtPrintDemo
{
    public sealed partial class MainForm
    {
        /// <summary>
        /// Does nothing while the admin status label does not exist yet, so any admin method can
        /// report progress.
        /// </summary>
        private void AdminStatus(string s)
        {
            if (_lblAdminStatus != null) _lblAdminStatus.Text = s;
        }

        // 后台 - 库存管理

        private Panel BuildInventoryPanel()
        {
            // The panel is built hidden and returned that way.
            Panel panel = new Panel();
            panel.Dock = DockStyle.Fill; panel.Margin = new Padding(0); panel.BackColor = Color.White; panel.Visible = false;

            TableLayoutPanel layout = new TableLayoutPanel();
            layout.Dock = DockStyle.Fill; layout.ColumnCount = 1; layout.RowCount = 2;
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // The fixed top row holds the title, note, buttons and batch controls, and the grid
            // fills the remaining height.
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, S(190))); layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            panel.Controls.Add(layout);

            Panel top = new Panel(); top.Dock = DockStyle.Fill; top.BackColor = Color.White; layout.Controls.Add(top, 0, 0);
            Label title = new Label(); title.Text = Lang.Tr("菜品库存管理", "Dish Inventory"); title.Font = F(27, FontStyle.Bold); title.ForeColor = Palette.Text; title.AutoSize = true; title.Location = new Point(S(24), S(16)); top.Controls.Add(title);
            Label note = new Label(); note.Text = Lang.Tr("-1 = 不限量；0 = 售罄并从点餐端隐藏；1–4 份显示低库存预警。批量操作可勾选左侧复选框，或直接选中整行。", "-1 = unlimited; 0 = sold out and hidden; 1–4 shows a low-stock warning. For batch actions, tick the left checkbox or select rows."); note.Font = F(19); note.ForeColor = Palette.TextSub; note.AutoSize = true; note.Location = new Point(S(24), S(58)); top.Controls.Add(note);
            RoundButton refresh = MkSmallBtn(Lang.Tr("刷新", "Refresh"), S(720), S(22), S(150), S(62)); refresh.BaseColor = Palette.Page; refresh.TextColor = Palette.Text; refresh.BorderColor = Palette.Line;
            refresh.Click += delegate { LoadInventoryGrid(); };
            top.Controls.Add(refresh);
            RoundButton save = MkSmallBtn(Lang.Tr("保存库存", "Save Stock"), S(886), S(22), S(170), S(62)); save.BaseColor = Palette.Red; save.TextColor = Color.White;
            save.Click += delegate { if (SaveInventoryGrid()) AdminStatus(Lang.Tr("库存已保存，点餐端和收银端已同步", "Stock saved and synced to ordering and cashier clients")); };
            top.Controls.Add(save);

            Label batchTitle = new Label(); batchTitle.Text = Lang.Tr("批量修改库存", "Batch Edit Inventory"); batchTitle.Font = F(21, FontStyle.Bold); batchTitle.ForeColor = Palette.Text; batchTitle.AutoSize = true; batchTitle.Location = new Point(S(24), S(108)); top.Controls.Add(batchTitle);
            _invSelectAll = new CheckBox(); _invSelectAll.Text = Lang.Tr("全选", "Select all"); _invSelectAll.Font = F(19); _invSelectAll.AutoSize = true; _invSelectAll.Location = new Point(S(210), S(108));
            // Writes the tick state into every real row's pick cell and skips the placeholder new
            // row.
            _invSelectAll.CheckedChanged += delegate { if (_gridInventory == null) return; foreach (DataGridViewRow r in _gridInventory.Rows) if (!r.IsNewRow) r.Cells["pick"].Value = _invSelectAll.Checked; };
            top.Controls.Add(_invSelectAll);
            // The order of these items is the SelectedIndex order used by the switch in
            // ApplyInventoryBatch (0 unlimited, 1 sold out hidden, 2 sold out shown, 3 fixed
            // amount, 4 plus ten). Reordering them changes what each batch action does.
            _invBatchMode = MkCombo(S(310), S(102), S(310), new[] { Lang.Tr("设为不限量", "Set unlimited"), Lang.Tr("设为售罄并隐藏", "Set sold out and hide"), Lang.Tr("设为售罄并显示", "Set sold out and show"), Lang.Tr("设置为指定库存", "Set to stock amount"), Lang.Tr("库存增加 10", "Increase stock by 10") }, S(58));
            _invBatchMode.SelectedIndex = 0; top.Controls.Add(_invBatchMode);
            // This amount is used only by the "set to stock amount" mode.
            _invBatchQty = new TextBox(); _invBatchQty.Font = F(22); _invBatchQty.Text = "10"; _invBatchQty.Location = new Point(S(638), S(104)); _invBatchQty.Size = new Size(S(120), S(54)); top.Controls.Add(_invBatchQty);
            RoundButton apply = MkSmallBtn(Lang.Tr("应用到勾选", "Apply to selected"), S(774), S(102), S(250), S(62)); apply.BaseColor = Palette.Red; apply.TextColor = Color.White;
            apply.Click += delegate { ApplyInventoryBatch(); };
            top.Controls.Add(apply);

            _gridInventory = MkGrid();
            _gridInventory.MultiSelect = true;
            _gridInventory.ReadOnly = false;
            // With explicit TrueValue and FalseValue set, the pick cells hold plain booleans,
            // which ApplyInventoryBatch reads with Convert.ToBoolean.
            DataGridViewCheckBoxColumn pick = new DataGridViewCheckBoxColumn();
            pick.Name = "pick"; pick.HeaderText = ""; pick.Width = S(54); pick.TrueValue = true; pick.FalseValue = false; pick.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            _gridInventory.Columns.Add(pick);
            // The column names are the keys used by the load, batch and save code.
            // LoadInventoryGrid also adds values by position, in the order pick, name, category,
            // price, stock, soldout, status.
            _gridInventory.Columns.Add("name", Lang.Tr("菜品", "Dish")); _gridInventory.Columns.Add("category", Lang.Tr("分类", "Category")); _gridInventory.Columns.Add("price", Lang.Tr("单价", "Price")); _gridInventory.Columns.Add("stock", Lang.Tr("库存数量", "Stock"));
            DataGridViewComboBoxColumn soldout = new DataGridViewComboBoxColumn();
            // The cell value must be one of these two labels, because the load, batch and save
            // code all write or compare exactly these strings.
            soldout.Name = "soldout"; soldout.HeaderText = Lang.Tr("0 库存处理", "When stock is 0"); soldout.Items.Add(Lang.Tr("隐藏菜品", "Hide dish")); soldout.Items.Add(Lang.Tr("显示已售罄", "Show sold out")); soldout.FlatStyle = FlatStyle.Flat; soldout.Width = S(190);
            _gridInventory.Columns.Add(soldout);
            _gridInventory.Columns.Add("status", Lang.Tr("状态", "Status"));
            // Only the pick, stock and soldout columns can be edited by the user.
            _gridInventory.Columns["name"].ReadOnly = true; _gridInventory.Columns["category"].ReadOnly = true; _gridInventory.Columns["price"].ReadOnly = true; _gridInventory.Columns["soldout"].ReadOnly = false; _gridInventory.Columns["status"].ReadOnly = true;
            _gridInventory.Columns["name"].Width = S(280); _gridInventory.Columns["category"].Width = S(180); _gridInventory.Columns["price"].Width = S(130); _gridInventory.Columns["stock"].Width = S(160); _gridInventory.Columns["status"].Width = S(180);
            layout.Controls.Add(_gridInventory, 0, 1);
            // Fills the grid once at build time, so the panel already has data when it is shown.
            LoadInventoryGrid();
            return panel;
        }

        private void LoadInventoryGrid()
        {
            if (_gridInventory == null) return;
            List<Dish> menu = new List<Dish>(); List<string> cats = new List<string>(); LocalDb.LoadMenu(menu, cats);
            // Clears select-all before the rows are rebuilt, so a refreshed grid starts with
            // nothing ticked. Its CheckedChanged handler runs over the old rows just before they
            // are cleared.
            if (_invSelectAll != null) _invSelectAll.Checked = false;
            _gridInventory.Rows.Clear();
            foreach (Dish d in menu)
            {
                // Thresholds: a negative stock means unlimited; zero means sold out, with
                // visibility set by ShowWhenSoldOut; 1 to 4 is low; 5 or more is normal. For
                // example, Stock 3 gives "Low stock". ApplyInventoryBatch repeats this rule, so
                // the two must stay in step.
                string status = d.Stock < 0 ? Lang.Tr("不限量", "Unlimited") : d.Stock == 0 ? (d.ShowWhenSoldOut ? Lang.Tr("售罄（显示）", "Sold out (visible)") : Lang.Tr("售罄（已隐藏）", "Sold out (hidden)")) : d.Stock < 5 ? Lang.Tr("低库存", "Low stock") : Lang.Tr("正常", "Normal");
                int i = _gridInventory.Rows.Add(false, d.Name, d.Category, d.Price.ToString("0.00"), d.Stock, d.ShowWhenSoldOut ? Lang.Tr("显示已售罄", "Show sold out") : Lang.Tr("隐藏菜品", "Hide dish"), status);
                DataGridViewRow row = _gridInventory.Rows[i];
                // Sold-out rows are tinted pink and low-stock rows pale yellow. Newly added rows
                // keep the default background.
                if (d.Stock == 0) row.DefaultCellStyle.BackColor = Color.FromArgb(255, 235, 235); else if (d.Stock > 0 && d.Stock < 5) row.DefaultCellStyle.BackColor = Color.FromArgb(255, 249, 225);
            }
        }

        private void ApplyInventoryBatch()
        {
            if (_gridInventory == null || _invBatchMode == null) return;
            // An unparseable or negative quantity becomes 0. For example, "abc" or "-5" turns "set
            // to stock amount" into sold out.
            int amount; if (!int.TryParse(_invBatchQty.Text.Trim(), out amount)) amount = 0; amount = Math.Max(0, amount);
            int updated = 0;
            foreach (DataGridViewRow r in _gridInventory.Rows)
            {
                if (r.IsNewRow) continue;
                // A row counts as chosen if it is highlighted or its pick box is ticked.
                bool selected = r.Selected;
                // A pick value that cannot be converted is ignored, and the row falls back to its
                // highlight state.
                try { selected = selected || Convert.ToBoolean(r.Cells["pick"].Value); } catch { }
                if (!selected) continue;
                // A stock cell that cannot be parsed is treated as -1 (unlimited), so "+10" on it
                // gives 10.
                int stock; if (!int.TryParse(Convert.ToString(r.Cells["stock"].Value), out stock)) stock = -1;
                // The current mode is recovered by comparing the cell with the show-sold-out
                // label. Any other value counts as hide.
                bool showSoldOut = Convert.ToString(r.Cells["soldout"].Value) == Lang.Tr("显示已售罄", "Show sold out");
                switch (_invBatchMode.SelectedIndex)
                {
                    case 0: stock = -1; break;
                    case 1: stock = 0; showSoldOut = false; break;
                    case 2: stock = 0; showSoldOut = true; break;
                    case 3: stock = amount; break;
                    // Adding ten to an unlimited row starts it at 10; otherwise it adds to the
                    // current value, so 7 becomes 17. Modes 0, 3 and 4 keep the row's existing
                    // sold-out mode.
                    case 4: stock = stock < 0 ? 10 : stock + 10; break;
                }
                r.Cells["stock"].Value = stock; r.Cells["soldout"].Value = showSoldOut ? Lang.Tr("显示已售罄", "Show sold out") : Lang.Tr("隐藏菜品", "Hide dish");
                r.Cells["status"].Value = stock < 0 ? Lang.Tr("不限量", "Unlimited") : stock == 0 ? (showSoldOut ? Lang.Tr("售罄（显示）", "Sold out (visible)") : Lang.Tr("售罄（已隐藏）", "Sold out (hidden)")) : stock < 5 ? Lang.Tr("低库存", "Low stock") : Lang.Tr("正常", "Normal");
                // The background is reset to white here because existing rows are restyled and may
                // carry an old tint.
                r.DefaultCellStyle.BackColor = stock == 0 ? Color.FromArgb(255, 235, 235) : stock > 0 && stock < 5 ? Color.FromArgb(255, 249, 225) : Color.White;
                updated++;
            }
            // Nothing is saved when no row was picked or highlighted.
            if (updated == 0) { AdminStatus(Lang.Tr("请先勾选菜品", "Select dishes first")); return; }
            // SaveInventory reloads the grid from the database, so the visible values afterwards
            // are the stored ones and all picks are cleared.
            if (SaveInventoryGrid()) AdminStatus(Lang.Tr("已批量更新 " + updated + " 个菜品", "Batch updated " + updated + " dishes"));
        }

        private bool SaveInventoryGrid()
        {
            if (_gridInventory == null) return false;
            // Both maps ignore case, so rows whose names differ only in case merge, and the later
            // row wins.
            Dictionary<string, int> stocks = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, bool> modes = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            foreach (DataGridViewRow r in _gridInventory.Rows)
            {
                if (r.IsNewRow) continue;
                // Rows with an empty or missing name are skipped and never reach the database.
                string name = Convert.ToString(r.Cells["name"].Value).Trim(); if (name.Length == 0) continue;
                int stock; if (!int.TryParse(Convert.ToString(r.Cells["stock"].Value), out stock)) stock = -1;
                // Any value below -1 is stored as -1 (unlimited), so -7 becomes -1. Non-integer
                // text such as "1.5" also becomes -1.
                stocks[name] = Math.Max(-1, stock);
                // True only when the cell holds exactly the show-sold-out label. Empty or other
                // text means hide.
                string mode = Convert.ToString(r.Cells["soldout"].Value); modes[name] = mode == Lang.Tr("显示已售罄", "Show sold out");
            }
            return SaveInventory(stocks, modes);
        }

        // 写库存并刷新点餐端；本机库存表与网页后台（WebInventorySave）共用。
        private bool SaveInventory(Dictionary<string, int> stocks, Dictionary<string, bool> modes)
        {
            // On a failed write the in-memory menu and views are left unchanged.
            if (!LocalDb.UpdateInventory(stocks, modes)) { AdminStatus(Lang.Tr("保存库存失败，请检查数据库权限", "Failed to save stock. Check database permissions.")); return false; }
            // The menu is re-read so memory matches what was stored. If this read fails, the
            // method returns false even though the database write already happened.
            List<Dish> menu = new List<Dish>(); List<string> cats = new List<string>(); if (!LocalDb.LoadMenu(menu, cats)) return false;
            _menu.Clear(); _menu.AddRange(menu); _categories.Clear(); _categories.AddRange(cats);
            // The fresh list gets tints and hot tags before the sidebar is rebuilt. If the current
            // category has disappeared, the view falls back to the first category; with no
            // categories at all, the old name is kept. Reloading the grid drops any unsaved cell
            // edits.
            Store.ApplyTints(_menu); Store.ApplyHotTags(_menu);PopulateSidebar(); if (_categories.Count > 0 && !_categories.Contains(_category)) _category = _categories[0]; ShowCategory(_category); LoadInventoryGrid();
            return true;
        }

        /// <summary>
        /// Builds a multi-line report in Chinese. It writes real data through SaveAdmin and
        /// Store.SaveMenu and then removes the test category, dishes and image again.
        /// </summary>
        internal string RunAdminTest()
        {
            StringBuilder sb = new StringBuilder();

            // ---------- 1. 写进去（模拟打开后台、加了分类和菜） ----------
            sb.AppendLine("当前后台密码 = " + (string.IsNullOrEmpty(Store.LoadPassword()) ? "(未设置)" : "******"));
            ShowAdmin();
            _gridCat.Rows.Add("测试大类");                     // 只写表格，内存没动
            // The values are given by position and must follow the dish grid's column order.
            _gridDish.Rows.Add("测试菜品", true, "测试大类", "9.90", "3.20", "5", "自检用", "");
            SaveAdmin();                                       // 点「保存并刷新」按钮
            sb.AppendLine("保存后内存：大类=" + _categories.Count + "  菜品=" + _menu.Count);
            sb.AppendLine("界面状态 = " + (_lblAdminStatus == null ? "" : _lblAdminStatus.Text));

            // ---------- 2. 直接读文件，证明磁盘上真有 ----------
            List<Dish> m1 = new List<Dish>();
            List<string> c1 = new List<string>();
            bool read = Store.LoadMenu(m1, c1);
            int opts = -1;
            // opts stays -1 when the dish grid or its "cat" column is missing. Zero or less is
            // reported as an empty dropdown.
            if (_gridDish != null && _gridDish.Columns.Contains("cat"))
            {
                DataGridViewComboBoxColumn catCol = _gridDish.Columns["cat"] as DataGridViewComboBoxColumn;
                if (catCol != null) opts = catCol.Items.Count;
            }
            sb.AppendLine("大类下拉选项数 = " + opts + (opts > 0 ? "  (可选)" : "  !! 空下拉框，无法选择"));
            sb.AppendLine("重新读盘 = " + read + "   大类=" + c1.Count + "   菜品=" + m1.Count);
            sb.AppendLine("含「测试大类」= " + c1.Contains("测试大类"));
            bool foundDish = false;
            foreach (Dish d in m1)
                if (d.Name == "测试菜品" && d.Category == "测试大类") foundDish = true;
            sb.AppendLine("含「测试菜品」= " + foundDish);

            // ---------- 3. 还原：删掉测试分类和测试菜品 ----------
            if (c1.Contains("测试大类")) c1.Remove("测试大类");
            // A dish is dropped if it has the test name or belongs to the test category. Only
            // dishes with neither are kept.
            List<Dish> restored = new List<Dish>();
            foreach (Dish d in m1)
                if (d.Name != "测试菜品" && d.Category != "测试大类") restored.Add(d);
            // Dishes left pointing at a removed category move to the first remaining category, or
            // to an empty category if none remain.
            foreach (Dish d in restored)
                if (!c1.Contains(d.Category)) d.Category = c1.Count > 0 ? c1[0] : "";
            // The restored lists are written straight to Store, bypassing the admin grids.
            Store.SaveMenu(restored, c1);
            sb.AppendLine("已还原，最终 大类=" + c1.Count + "  菜品=" + restored.Count);

            // ---------- 4. 跑一遍图片上传链路 ----------
            // 造一张小 png 放到 images 下，当作刚用 openFileDialog 选出来的文件
            string relImg = Path.Combine("images", "selftest_dish.png");
            // The relative path is what the row Tag carries; the full path under Store.ImagesDir
            // is where the file is written and later deleted.
            string full = Path.Combine(Store.ImagesDir, "selftest_dish.png");
            try
            {
                // A 160 by 120 image filled with one solid colour. Write errors are swallowed, and
                // the report's path and thumbnail lines then show the failure.
                using (Bitmap bmp = new Bitmap(160, 120))
                {
                    using (Graphics g = Graphics.FromImage(bmp)) g.Clear(Color.FromArgb(0, 160, 255));
                    bmp.Save(full);
                }
            }
            catch { }

            // 模拟「底部行按钮」：新插一行，带 Tag 和路径，与图片列选图一致
            int idx = _gridDish.Rows.Add("图片测试菜", false, "测试大类", "5.00", "2.00", "1", "自检", null, Loc.Disp("选图"));
            DataGridViewRow row = _gridDish.Rows[idx];
            row.Tag = relImg;
            row.Cells["img"].Value = LoadThumb(relImg);
            sb.AppendLine("刚选完图中，单元格里有缩略图 = " + (row.Cells["img"].Value is Image));

            SaveAdmin();          // 保存会把路径写进表格，再重读一遍

            List<Dish> m2 = new List<Dish>();
            List<string> c2 = new List<string>();
            Store.LoadMenu(m2, c2);
            string savedPath = "";
            foreach (Dish d in m2) if (d.Name == "图片测试菜") savedPath = d.ImagePath;
            sb.AppendLine("存盘再读回来的图片路径 = " + (savedPath.Length > 0 ? savedPath : "(丢失!)"));

            // 再从表格重载一遍，看缩略图还在不在
            LoadAdminGrids();
            bool showing = false;
            foreach (DataGridViewRow r in _gridDish.Rows)
                if (Convert.ToString(r.Cells["name"].Value) == "图片测试菜")
                    showing = r.Cells["img"].Value is Image;
            sb.AppendLine("重载后缩略图已显示 = " + showing);

            // ---------- 5. 测完离开，不把测试数据留在收银机 ----------
            if (c2.Contains("测试大类")) c2.Remove("测试大类");
            // Uses the same removal rule as the restore step, now on the data saved with the image
            // row.
            List<Dish> keep = new List<Dish>();
            foreach (Dish d in m2)
                if (d.Name != "图片测试菜" && d.Category != "测试大类") keep.Add(d);
            Store.SaveMenu(keep, c2);
            // Deleting the test image is best effort; errors are ignored.
            try { if (File.Exists(full)) File.Delete(full); } catch { }

            sb.AppendLine();
            // Reports OK only when the image path survived the save and a thumbnail showed after
            // the reload.
            sb.AppendLine(savedPath.Length > 0 && showing ? "图片上传链路 正常 OK" : "图片上传链路 异常");
            return sb.ToString();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // The web back end starts here only when AutoStartWeb is set. The advert preview is
            // shown either way.
            if (AutoStartWeb) StartWeb();
            ShowPendingAdPreview();
        }

        /// <summary>根据已保存的端口构建并启动 WebServer。</summary>
        internal void StartWeb()
        {
            // One WebServer instance is created and reused for every later start and restart.
            if (_web == null) _web = new WebServer(this);
            int port;
            // StartWeb uses the saved port, not the text box. A missing, non-numeric or
            // out-of-range value such as "70000" falls back to 8080.
            if (!int.TryParse(Store.Get("WEB_PORT", "8080"), out port) || port < 1 || port > 65535) port = 8080;
            // Start returns null on success or an error message, which is kept for RefreshWebInfo
            // to show.
            string err = _web.Start(port);
            _webError = err;
            if (err != null)
            {
                Diag("网页后台启动失败（端口 " + port + "）: " + err);
            }
            else
            {
                // The port is saved and discovery started only after a successful start.
                Store.Set("WEB_PORT", port.ToString());
                Diag("网页后台已启动: http://" + WebServer.BestIP() + ":" + port);
                DiscoveryService.Start();
            }
            RefreshWebInfo();
        }

        internal void StopWeb()
        {
            if (_web != null) _web.Stop();
            // Discovery is stopped and clients are marked offline even if the server was never
            // created. Clearing _webError empties the error label.
            DiscoveryService.Stop();
            ClientRegistry.MarkAllOffline();
            _webError = "";
            RefreshWebInfo();
        }

        /// <summary>刷新网页后台的状态、地址和二维码；本进程未运行时探测端口是否被其他进程占用。</summary>
        internal void RefreshWebInfo()
        {
            bool running = _web != null && _web.Running;
            // A running server reports its real port. Otherwise the port comes from
            // ConfiguredPort, which looks at the text box first.
            int port = running && _web.Port > 0 ? _web.Port : ConfiguredPort();
            // The health probe runs only when this process is not serving. A non-null answer is
            // read as another process holding the port.
            Dictionary<string, object> probe = running
                ? null
                : WebServer.ProbeHealth(port, 700);
            bool foreignOwner = !running && probe != null;
            string owner = "";
            if (foreignOwner)
            {
                // If the PID cannot be read, owner stays empty and is later shown as "?".
                try { owner = WebServer.Str(probe, "pid"); } catch { }
                Diag("服务状态检测：本进程未运行网页服务，但端口 " + port + " 仍可访问，PID=" + owner);
            }

            if (_lblWebStatus != null)
            {
                _lblWebStatus.Text = running
                    ? Loc.Disp("● 运行中")
                    : foreignOwner
                        ? Lang.Tr("○ 已停止（端口仍被其他终端占用）", "○ Stopped (port still used by another terminal)")
                        : Loc.Disp("○ 已停止（下面的地址需先启动服务才能访问）");
                _lblWebStatus.ForeColor = running
                    ? Color.FromArgb(40, 160, 80)
                    : foreignOwner
                        ? Color.FromArgb(205, 116, 0)
                        : Palette.TextSub;
                // The running state is shown in a larger bold font.
                _lblWebStatus.Font = running ? F(30, FontStyle.Bold) : F(22);
            }
            if (_lblWebError != null)
            {
                // Stays empty after a successful start or a stop, because _webError is null or ""
                // then.
                string txt = string.IsNullOrEmpty(_webError)
                    ? ""
                    : (Lang.IsEn ? "Failed to start: " + _webError + "\r\nThe port is probably in use. Try another port (e.g. 8081) and press Start / Restart."
                                 : "启动失败：" + _webError + "\r\n多为端口被占用，换个端口（如 8081）再点「启动 / 重启」。");
                if (foreignOwner)
                {
                    string msg = string.Format(
                        Lang.Tr(
                            "端口 {0} 仍被其他终端进程占用（PID {1}）。当前状态虽显示为已停止，但后台实际由另一个进程提供服务。请关闭另一个终端程序，或改用其他端口。",
                            "Port {0} is still served by another terminal process (PID {1}). This instance is stopped, but the backend remains accessible through that process. Close the other terminal program or use another port."),
                        port,
                        string.IsNullOrEmpty(owner) ? "?" : owner);
                    // The foreign-owner message comes first, followed by any start error.
                    txt = txt.Length == 0 ? msg : msg + "\r\n" + txt;
                }
                _lblWebError.Text = txt;
            }
            // The address labels are optional; the status and error labels above are still updated
            // without them.
            if (_lblWebAddr == null) return;

            List<string> ips = WebServer.LocalIPs();
            string best = WebServer.BestIP();
            // The address and QR code are shown even when stopped. UpdateQr only redraws when the
            // URL changes.
            string main = "http://" + best + ":" + port;
            _lblWebAddr.Text = main;
            UpdateQr(main);

            StringBuilder sb = new StringBuilder();
            foreach (string ip in ips)
            {
                if (ip == best) continue;
                if (sb.Length > 0) sb.Append("    ");
                sb.Append("http://" + ip + ":" + port);
            }
            if (ips.Count > 1) sb.Insert(0, "其他网卡：   ");
            if (_lblWebAlt != null) _lblWebAlt.Text = sb.ToString();
        }

        /// <summary>根据输入框里的端口（没有就用已保存的）。</summary>
        private int ConfiguredPort()
        {
            int v;
            // Order of choice: a valid text box value, then the saved port, then 8080.
            if (_txtWebPort != null && int.TryParse(_txtWebPort.Text.Trim(), out v) && v >= 1 && v <= 65535) return v;
            if (int.TryParse(Store.Get("WEB_PORT", "8080"), out v) && v >= 1 && v <= 65535) return v;
            return 8080;
        }

        /// <summary>生成并显示一张二维码。url 为空则清除图片。</summary>
        private void UpdateQr(string url)
        {
            if (_picQr == null) return;
            if (string.IsNullOrEmpty(url))
            {
                // The image is detached before it is disposed, so the PictureBox never holds a
                // disposed image.
                if (_picQr.Image != null) { Image old = _picQr.Image; _picQr.Image = null; old.Dispose(); }
                _qrUrl = null;
                return;
            }
            // Skips the redraw when the same URL is already displayed.
            if (_qrUrl == url && _picQr.Image != null) return;
            try
            {
                if (_picQr.Image != null) { Image old = _picQr.Image; _picQr.Image = null; old.Dispose(); }
                // The old image is removed first. If Render throws, the box stays empty and _qrUrl
                // is reset, so the next call tries again.
                _picQr.Image = QrCode.Render(url, S(304), 3);
                _qrUrl = url;
            }
            catch (Exception ex)
            {
                _qrUrl = null;
                Diag("二维码生成失败: " + ex.Message);
            }
        }
    }
}
