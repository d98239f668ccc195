/*
 * Backs the admin screen's category and dish grids. LoadAdminGrids fills both grids from
 * _categories and _menu; the dish combo column's items must be refreshed before dish rows are
 * added. Rows are then edited in place, and the image button copies a picture into
 * Store.ImagesDir, keeps its relative path in the row's Tag and shows a thumbnail in the "img"
 * cell. Batch editing and spicy marking rewrite cells of the selected rows. SaveAdmin reads both
 * grids back, replaces the in-memory lists, persists them through Store, and then resets the cart
 * and the sidebar.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Management;
using System.Runtime.InteropServices;
using System.Globalization;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace BtPrintDemo
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Shared setup for the admin grids. The empty DataError handler swallows bad cell values,
        /// such as a category that is no longer in the combo items, so no system error box appears.
        /// Clicks are routed to OnAdminGridClick, which acts only for the dish grid.
        /// </summary>
        private DataGridView MkGrid()
        {
            DataGridView g = new DataGridView();
            g.Dock = DockStyle.Fill;
            g.BackgroundColor = Color.White;
            g.BorderStyle = BorderStyle.FixedSingle;
            g.RowHeadersVisible = false;
            g.AllowUserToResizeRows = false;
            g.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            g.MultiSelect = true;
            g.EditMode = DataGridViewEditMode.EditOnEnter;
            g.Font = F(24);
            g.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            g.ColumnHeadersHeight = S(56);
            g.ColumnHeadersDefaultCellStyle.Font = F(22, FontStyle.Bold);
            g.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(240, 243, 248);
            g.RowTemplate.Height = S(76);
            g.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(249, 250, 252);
            g.DataError += (sender, e) => { };          // 防止误输入弹系统错误框
            g.CellClick += (sender, e) => OnAdminGridClick(g, e);
            g.CurrentCellDirtyStateChanged += (sender, e) =>
            {
                // Commits as soon as a cell becomes dirty, so a check box or combo change lands in
                // Value at once instead of waiting for the cell to lose focus.
                if (g.IsCurrentCellDirty) g.CommitEdit(DataGridViewDataErrorContexts.Commit);
            };
            return g;
        }

        // ---- 菜品行：增删 ----
        private void AddDishRow()
        {
            // A new dish defaults to the first category, or to an empty string when none exist
            // yet.
            string cat = _categories.Count > 0 ? _categories[0] : "";
            // Values follow the column order: name, hot, category, price, cost, sold, description,
            // tastes, thumbnail (none yet) and button text. SaveAdmin reads cells by position, so
            // this order must stay in step with it.
            int i = _gridDish.Rows.Add("新菜品", false, cat, "0.00", "0.00", "0", "", "", null, Loc.Disp("选图"));
            // The row's Tag carries the image path; an empty string means no image, and SaveAdmin
            // writes it back unchanged.
            _gridDish.Rows[i].Tag = "";                 // path 是一个字符串
        }
        private static void RemoveSelected(DataGridView g)
        {
            // 先收集选中行再删，避免遍历时集合变化
            List<DataGridViewRow> rows = new List<DataGridViewRow>();
            // The uncommitted new-row placeholder is skipped, because DataGridView refuses to
            // remove it.
            foreach (DataGridViewRow r in g.SelectedRows) if (!r.IsNewRow) rows.Add(r);
            foreach (DataGridViewRow r in rows) g.Rows.Remove(r);
        }

        // 菜品表「图片操作」列：点按钮选图，其它单元格不处理
        private void OnAdminGridClick(DataGridView g, DataGridViewCellEventArgs e)
        {
            // Header clicks arrive with index -1 and are ignored, as are clicks in every column
            // except "pickimg".
            if (g == _gridDish && e.RowIndex >= 0 && e.ColumnIndex >= 0 && g.Columns[e.ColumnIndex].Name == "pickimg") PickImageForRow(e.RowIndex);
        }

        // 给菜品行选图（复制到 images）
        private void PickImageForRow(int rowIndex)
        {
            if (_gridDish == null || rowIndex < 0 || rowIndex >= _gridDish.Rows.Count) return;
            DataGridViewRow r = _gridDish.Rows[rowIndex];
            if (r == null) return;
            // The placeholder row is not a real row yet, so it cannot hold a Tag or a thumbnail.
            if (r.IsNewRow) { AdminStatus("请先填写菜名（或点「＋ 新增菜品」）再给这一行选图"); return; }
            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                dlg.Title = "选择菜品图片";
                dlg.Filter = "图片文件|*.jpg;*.jpeg;*.png;*.bmp;*.gif|所有文件|*.*";
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // The name is reduced to letters and digits before it is used as a file name,
                    // with "dish" as the fallback when nothing is left.
                    string dishName = SafeFileName(Convert.ToString(r.Cells["name"].Value));
                    if (dishName.Length == 0) dishName = "dish";
                    string ext = Path.GetExtension(dlg.FileName);
                    if (string.IsNullOrEmpty(ext)) ext = ".jpg";
                    // Example: dish "Mapo Tofu!" chosen at 14:30:05.123 with a .png file gives
                    // "MapoTofu_143005123.png". The millisecond stamp keeps repeated picks apart,
                    // and the copy overwrites any file that has the same name.
                    string destName = dishName + "_" + DateTime.Now.ToString("HHmmssfff") + ext;
                    string destPath = Path.Combine(Store.ImagesDir, destName);
                    System.IO.File.Copy(dlg.FileName, destPath, true);
                    // The Tag is set only after the copy succeeds, so a failed copy leaves the
                    // row's previous image untouched. The stored path is relative, and LoadThumb
                    // resolves it against the application base directory.
                    string rel; r.Tag = rel = Path.Combine("images", Path.GetFileName(destPath));
                    r.Cells["img"].Value = LoadThumb(rel);                     // <-- 缩略图进表格
                    r.Cells["pickimg"].Value = Loc.Disp("换图");
                    // Repaints the row so the new thumbnail and the new button caption show at
                    // once.
                    _gridDish.InvalidateRow(r.Index);
                    AdminStatus("图片已上传，「图片」列已显示缩略图；点「保存到本机」正式生效");
                }
                catch (Exception ex)
                {
                    AdminStatus("复制图片失败：" + ex.Message);
                    MessageBox.Show(this, "图片上传失败：\r\n" + ex.Message + "\r\n\r\n目标目录：" + Store.ImagesDir,
                                    "上传失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        // ---------- helpers ----------

        // 加载缩略图；相对路径按程序目录解析，找不到文件或读取失败则返回 null
        private static Image LoadThumb(string relPath)
        {
            try
            {
                // Any failure, such as a missing file, an unreadable image or a zero size, ends in
                // null rather than an exception, and callers treat null as having no thumbnail.
                if (string.IsNullOrEmpty(relPath)) return null;
                string full = relPath;
                if (!Path.IsPathRooted(full))
                    full = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, full);
                if (!System.IO.File.Exists(full)) return null;
                // 读完立刻把 Image 拷进一张新的 Bitmap 再释放文件句柄 —— 否则文件会被 Image 锁着
                using (FileStream fs = new FileStream(full, FileMode.Open, FileAccess.Read))
                using (Image raw = Image.FromStream(fs))
                {
                    int MAX_W = 118, MAX_H = 92;                     // 留出单元格边框空间
                    // Scales to fit a 118×92 box while keeping the aspect ratio. Example: a
                    // 400×300 image gives min(0.295, 0.3067) = 0.295, which yields 118×88 (88.5
                    // truncated).
                    float ratio = Math.Min((float)MAX_W / raw.Width, (float)MAX_H / raw.Height);
                    // Example: a 50×40 image has both ratios above 1, so it keeps its own size.
                    if (ratio > 1f) ratio = 1f;                       // 小图不放大
                    // The Math.Max(1, …) keeps extreme strips from truncating to zero. For
                    // example, 2000×1 scales to 118×0.059, which becomes 118×1.
                    int w = Math.Max(1, (int)(raw.Width * ratio));
                    int h = Math.Max(1, (int)(raw.Height * ratio));
                    Bitmap bmp = new Bitmap(w, h);
                    using (Graphics g = Graphics.FromImage(bmp))
                    {
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        g.DrawImage(raw, 0, 0, w, h);
                    }
                    // The new bitmap does not depend on the stream, so it stays valid after both
                    // usings dispose the source.
                    return bmp;
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Only clears each selected row's Tag, thumbnail and caption; the copied file stays in the
        /// images folder.
        /// </summary>
        private void ClearImage()
        {
            if (_gridDish.SelectedRows.Count == 0) { AdminStatus("请先选中一行菜品"); return; }
            foreach (DataGridViewRow r in _gridDish.SelectedRows)
            {
                r.Tag = "";
                r.Cells["img"].Value = null;
                r.Cells["pickimg"].Value = Loc.Disp("选图");
            }
            _gridDish.Invalidate();
            AdminStatus("已清除图片，点「保存到本机」后生效");
        }

        // 文件名只保留字母和数字
        private static string SafeFileName(string s)
        {
            // Null or empty input gives an empty string, and the caller substitutes a default.
            if (string.IsNullOrEmpty(s)) return "";
            StringBuilder sb = new StringBuilder();
            string trimmed = s.Trim();
            foreach (char c in trimmed)
            {
                // char.IsLetterOrDigit accepts Chinese characters as well as ASCII, so "宫保鸡丁 (大)"
                // becomes "宫保鸡丁大", with spaces and punctuation dropped.
                if (char.IsLetterOrDigit(c)) sb.Append(c);
            }
            return sb.ToString();
        }

        // ---------- 辣度 / 批量操作 ----------
        private void MarkSpicy(bool on)
        {
            // The count check runs before the loop, so a selection made up only of the placeholder
            // row passes the check and reports 0 dishes changed.
            if (_gridDish.SelectedRows.Count == 0) { AdminStatus("请先在表格里选中要设置的菜品行（可多选）"); return; }
            int n = 0;
            foreach (DataGridViewRow r in _gridDish.SelectedRows)
                if (!r.IsNewRow)
                {
                    // Turning the mark on writes the default spice tastes text in the current UI
                    // language; turning it off empties the tastes. Only the cell changes until
                    // SaveAdmin runs.
                    r.Cells["tastes"].Value = on ? Dish.DefaultSpiceTastes(Lang.IsEn) : "";
                    n++;
                }
            AdminStatus("已" + (on ? "设为辣度菜" : "取消辣度") + " " + n + " 道，点「保存到本机」后生效" +
                        (on ? "（顾客点这些菜会弹口味窗）" : ""));
        }

        /// <summary>
        /// Builds a modal dialog in code. The grid has five fixed-height field rows, a tip row
        /// spanning both columns and a button row; afterwards the chosen changes are applied to
        /// each selected non-new dish row.
        /// </summary>
        private void BatchEditSelectedDishes()
        {
            if (_gridDish.SelectedRows.Count == 0)
            {
                AdminStatus("请先在表格里勾选要批量修改的菜品行（可多选）");
                return;
            }
            using (Form dlg = new Form())
            {
                dlg.Text = "批量修改菜品";
                dlg.StartPosition = FormStartPosition.CenterParent;
                dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.MinimizeBox = false; dlg.MaximizeBox = false; dlg.ShowInTaskbar = false;
                dlg.ClientSize = new Size(S(680), S(560));
                dlg.BackColor = Color.White;
                TableLayoutPanel panel = new TableLayoutPanel();
                panel.Dock = DockStyle.Fill;
                panel.Padding = new Padding(S(24));
                panel.ColumnCount = 2;
                panel.RowCount = 7;
                panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(180)));
                panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                for (int ri = 0; ri < 5; ri++) panel.RowStyles.Add(new RowStyle(SizeType.Absolute, S(68)));
                panel.RowStyles.Add(new RowStyle(SizeType.Absolute, S(82)));
                panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                dlg.Controls.Add(panel);
                ComboBox cbo = new ComboBox();
                cbo.DropDownStyle = ComboBoxStyle.DropDownList;
                cbo.Font = F(22); cbo.Dock = DockStyle.Fill;
                // Index 0 means "leave unchanged", so the later check uses SelectedIndex > 0
                // rather than the text.
                cbo.Items.Add("不修改");
                foreach (string item in _categories) cbo.Items.Add(item);
                cbo.SelectedIndex = 0;
                panel.Controls.Add(MkDialogLabel("分类"), 0, 0); panel.Controls.Add(cbo, 1, 0);
                TextBox txtPrice = new TextBox(); txtPrice.Font = F(22); txtPrice.Dock = DockStyle.Fill;
                panel.Controls.Add(MkDialogLabel("单价"), 0, 1); panel.Controls.Add(txtPrice, 1, 1);
                TextBox txtCost = new TextBox(); txtCost.Font = F(22); txtCost.Dock = DockStyle.Fill;
                panel.Controls.Add(MkDialogLabel("成本"), 0, 2); panel.Controls.Add(txtCost, 1, 2);
                TextBox txtTastes = new TextBox(); txtTastes.Font = F(22); txtTastes.Dock = DockStyle.Fill;
                panel.Controls.Add(MkDialogLabel("口味"), 0, 3); panel.Controls.Add(txtTastes, 1, 3);
                ComboBox cboHot = new ComboBox();
                cboHot.DropDownStyle = ComboBoxStyle.DropDownList;
                cboHot.Font = F(22); cboHot.Dock = DockStyle.Fill;
                // The index order matters: 0 leaves the flag alone, 1 sets hot and 2 clears it,
                // and hotMode relies on these positions.
                cboHot.Items.Add("不修改"); cboHot.Items.Add("设为热销"); cboHot.Items.Add("取消热销");
                cboHot.SelectedIndex = 0;
                panel.Controls.Add(MkDialogLabel("热销"), 0, 4); panel.Controls.Add(cboHot, 1, 4);
                Label tip = MkDialogLabel("只修改当前选中行；留空或选择“不修改”的项目保持不变。"); tip.ForeColor = Palette.TextSub;
                panel.SetColumnSpan(tip, 2); panel.Controls.Add(tip, 0, 5);
                FlowLayoutPanel buttons = new FlowLayoutPanel();
                buttons.Dock = DockStyle.Fill;
                buttons.FlowDirection = FlowDirection.RightToLeft;
                buttons.Padding = new Padding(0, S(10), 0, 0);
                Button btnApply = new Button();
                btnApply.Text = "应用批量修改"; btnApply.Font = F(21, FontStyle.Bold);
                btnApply.Size = new Size(S(190), S(58));
                // Setting DialogResult on the buttons closes the dialog with that result, so no
                // click handlers are needed.
                btnApply.DialogResult = DialogResult.OK;
                Button btnCancel = new Button();
                btnCancel.Text = "取消"; btnCancel.Font = F(21);
                btnCancel.Size = new Size(S(120), S(58));
                btnCancel.DialogResult = DialogResult.Cancel;
                buttons.Controls.Add(btnApply); buttons.Controls.Add(btnCancel);
                panel.SetColumnSpan(buttons, 2); panel.Controls.Add(buttons, 0, 6);
                dlg.AcceptButton = btnApply; dlg.CancelButton = btnCancel;
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // An empty string here means the category is not changed.
                string cat = cbo.SelectedIndex > 0 ? Convert.ToString(cbo.SelectedItem) : "";
                string priceExpr = txtPrice.Text.Trim();
                string costExpr = txtCost.Text.Trim();
                string tastes = txtTastes.Text.Trim();
                int hotMode = cboHot.SelectedIndex;
                int changed = 0;
                foreach (DataGridViewRow r in _gridDish.SelectedRows)
                {
                    if (r.IsNewRow) continue;
                    if (cat.Length > 0) r.Cells["cat"].Value = cat;
                    decimal price, newPrice;
                    // An unparsable price cell parses to 0, so a relative change such as "+5"
                    // starts from 0.
                    decimal.TryParse(Convert.ToString(r.Cells["price"].Value), out price);
                    // The cell changes only when the expression is non-empty and parses; otherwise
                    // ApplyBatchNumeric returns false.
                    if (ApplyBatchNumeric(priceExpr, price, out newPrice)) r.Cells["price"].Value = newPrice.ToString("0.00");
                    decimal cost, newCost;
                    decimal.TryParse(Convert.ToString(r.Cells["cost"].Value), out cost);
                    if (ApplyBatchNumeric(costExpr, cost, out newCost)) r.Cells["cost"].Value = newCost.ToString("0.00");
                    // A lone "-" is the way to clear tastes, because an empty box means leave
                    // unchanged.
                    if (tastes.Length > 0) r.Cells["tastes"].Value = tastes == "-" ? "" : tastes;
                    if (hotMode == 1) r.Cells["hot"].Value = true;
                    if (hotMode == 2) r.Cells["hot"].Value = false;
                    // Every non-new selected row is counted, even when no option was changed.
                    changed++;
                }
                _gridDish.Invalidate();
                AdminStatus("已批量修改 " + changed + " 个菜品，点「保存到本机」后生效");
            }
        }

        private Label MkDialogLabel(string text)
        {
            return new Label { Text = text, Font = F(21, FontStyle.Bold), ForeColor = Palette.Text,
                               Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
        }

        /// <summary>
        /// The expression grammar works as follows, with current = 20: "12" sets 12, "+3" gives 23,
        /// "-30" gives -10 clamped to 0, "10%" gives 22 and "-10%" gives 18. A percentage without a
        /// sign raises the value.
        /// </summary>
        private static bool ApplyBatchNumeric(string expression, decimal current, out decimal result)
        {
            result = current;
            // Blank input returns false with result left at current, which callers read as no
            // change.
            if (string.IsNullOrWhiteSpace(expression)) return false;
            string text = expression.Trim();
            bool percent = text.EndsWith("%", StringComparison.Ordinal);
            if (percent) text = text.Substring(0, text.Length - 1).Trim();
            bool plus = text.StartsWith("+", StringComparison.Ordinal);
            bool minus = text.StartsWith("-", StringComparison.Ordinal);
            if (plus || minus) text = text.Substring(1).Trim();
            decimal value;
            // Tries the current culture first and then the invariant culture, so "12.5" still
            // parses where the comma is the decimal mark. A bare "%" or "+" leaves empty text,
            // which fails.
            if (!decimal.TryParse(text, out value) &&
                !decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out value)) return false;
            decimal sign = minus ? -1m : 1m;
            if (percent) result = current * (1m + sign * value / 100m);
            else if (plus || minus) result = current + sign * value;
            else result = value;
            // Every outcome is clamped at zero; there is no upper bound.
            if (result < 0m) result = 0m;
            return true;
        }

        internal void RefreshDishTastesForLanguage()
        {
            // Returns quietly when the grid or its "tastes" column does not exist yet, for example
            // before the admin UI is built.
            if (_gridDish == null || !_gridDish.Columns.Contains("tastes")) return;
            // 按当前语言转换每一行的口味文字
            foreach (DataGridViewRow r in _gridDish.Rows)
            {
                if (r.IsNewRow) continue;
                DataGridViewCell c = r.Cells["tastes"];
                // Rewrites each row's tastes text through Dish.LocalizeTastesText for the current
                // language, including edits not yet saved.
                c.Value = Dish.LocalizeTastesText(Convert.ToString(c.Value), Lang.IsEn);
            }
        }

        // ---------- admin ----------

        void LoadAdminGrids()
        {
            // Both grids are rebuilt from scratch, so unsaved grid edits are discarded.
            ClearGridRows(_gridCat);
            foreach (string c in _categories) _gridCat.Rows.Add(new object[] { c });
            RefreshDishCategoryColumn();                    // <-- 先填好大类下拉项，再填菜品行
            ClearGridRows(_gridDish);
            foreach (Dish d in _menu)
            {
                string path = d.ImagePath;
                Image thumb = LoadThumb(path);
                // The caption depends on the image state: no path gives "选图", a loaded thumbnail
                // gives "换图", and a path whose file is missing or unreadable gives "图片丢失".
                string btn = string.IsNullOrEmpty(path) ? "选图" : (thumb != null ? "换图" : "图片丢失");
                int idx = _gridDish.Rows.Add(new object[] { d.Name, d.Hot, d.Category,
                             d.Price.ToString("0.00"), d.Cost.ToString("0.00"),
                             d.Sold.ToString(), d.Desc, d.LocalizedTastesText, thumb, Loc.Disp(btn) });
                // The Tag keeps the path even when the file is missing, so saving without
                // re-picking preserves the path.
                _gridDish.Rows[idx].Tag = path;                    // 把路径字符串挂在这一行上
                if (thumb == null && !string.IsNullOrEmpty(path))
                    _gridDish.Rows[idx].Cells["img"].ToolTipText = "图片文件找不到：" + path + "  —— 点「图片丢失」按钮重新选";
                else if (thumb != null)
                    _gridDish.Rows[idx].Cells["img"].ToolTipText = path;
            }
            // The password box is prefilled with the stored password, which SaveAdmin compares
            // against before writing.
            _txtAdminPwd.Text = Store.LoadPassword();
            AdminStatus("");
        }

        private static void ClearGridRows(DataGridView g)
        {
            if (g == null) return;
            // 先清空每个单元格的值，再整体 Clear
            foreach (DataGridViewRow row in g.Rows)
            {
                foreach (DataGridViewCell cell in row.Cells)
                {
                    cell.Value = null;
                }
            }
            g.Rows.Clear();
        }

        // ---------- 大类下拉：重新填类别 ----------
        // 大类下拉现在是 DataGridViewComboBoxColumn；删除/重命名大类之后
        // 必须把 Items 更新进去，否则显示还是旧的。
        private void RefreshDishCategoryColumn()
        {
            if (_gridDish == null || !_gridDish.Columns.Contains("cat")) return;
            // The as-cast returns when "cat" is not a combo column, so a plain text column is left
            // alone.
            DataGridViewComboBoxColumn cmb = _gridDish.Columns["cat"] as DataGridViewComboBoxColumn;
            if (cmb == null) return;
            // Items are replaced wholesale. A row whose category is no longer listed raises
            // DataError, which the MkGrid handler suppresses.
            cmb.Items.Clear();
            foreach (string s in _categories) cmb.Items.Add(s);
            Diag("刷新大类下拉：填入 " + cmb.Items.Count + " 个选项");
        }

        // ---------- save ----------

        void SaveAdmin()
        {
            // 大类
            List<string> newCats = new List<string>();
            // Categories are trimmed, blanks are skipped, and exact duplicates are dropped by a
            // case-sensitive Contains, with first-seen order kept.
            foreach (DataGridViewRow r in _gridCat.Rows)
            {
                if (r.IsNewRow) continue;
                string c = Convert.ToString(r.Cells[0].Value);
                if (string.IsNullOrEmpty(c)) continue;
                c = c.Trim();
                if (c.Length == 0) continue;                 // 空行直接跳过
                if (!newCats.Contains(c)) newCats.Add(c);
            }
            // At least one category is required, because dishes fall back to newCats[0] and the
            // current category later falls back to _categories[0].
            if (newCats.Count == 0) { AdminStatus("至少要有一个大类"); return; }

            // 菜品（按表格顺序）
            List<Dish> newMenu = new List<Dish>();
            foreach (DataGridViewRow r in _gridDish.Rows)
            {
                if (r.IsNewRow) continue;
                // Cells are read by position (0 name, 1 hot, 2 category, 3 price, 4 cost, 5 sold,
                // 6 description, 7 tastes), matching the Rows.Add order.
                string name = Convert.ToString(r.Cells[0].Value);
                if (string.IsNullOrEmpty(name) || name.Trim().Length == 0) continue;
                bool hot = false;
                object hv = r.Cells[1].Value;
                // The hot value is normally a bool from the check box column, but the text "True"
                // or "1" is also accepted.
                if (hv is bool) hot = (bool)hv;
                else if (Convert.ToString(hv) == "True" || Convert.ToString(hv) == "1") hot = true;
                string cat = Convert.ToString(r.Cells[2].Value);
                // A category that is blank or has been renamed away moves the dish into the first
                // category.
                if (!newCats.Contains(cat)) cat = newCats[0];
                // A number that fails to parse becomes 0, and negative numbers are clamped to 0.
                decimal price = 0; decimal.TryParse(Convert.ToString(r.Cells[3].Value), out price);
                if (price < 0) price = 0;
                decimal cost = 0; decimal.TryParse(Convert.ToString(r.Cells[4].Value), out cost);
                if (cost < 0) cost = 0;
                int sold = 0; int.TryParse(Convert.ToString(r.Cells[5].Value), out sold);
                if (sold < 0) sold = 0;
                string desc = Convert.ToString(r.Cells[6].Value);
                string tastes = Convert.ToString(r.Cells[7].Value);       // 口味
                string path = r.Tag == null ? "" : Convert.ToString(r.Tag);   // 图片路径在 Tag
                Dish d = new Dish();
                d.Name = name.Trim(); d.Category = cat; d.Price = price; d.Cost = cost;
                // A dish whose name is new gets a Stock of -1. A dish whose name matches an
                // existing one case-insensitively keeps that dish's Stock and ShowWhenSoldOut, and
                // two rows with the same name both copy from the first match.
                d.Stock = -1;
                foreach (Dish existing in _menu) if (string.Equals(existing.Name, d.Name, StringComparison.OrdinalIgnoreCase)) {
                    d.Stock = existing.Stock;                         // 沿用原有库存
                    d.ShowWhenSoldOut = existing.ShowWhenSoldOut;     // 售罄后是否继续展示
                    break; }
                d.Sold = sold; d.Desc = desc == null ? "" : desc.Trim();
                d.ImagePath = path == null ? "" : path.Trim();
                d.Hot = hot;
                d.Tastes = tastes == null ? "" : tastes.Trim();
                newMenu.Add(d);
            }

            // 主题色：保存时自动分配
            Store.ApplyTints(newMenu);

            // 热销标记
            Store.ApplyHotTags(newMenu);

            // 落盘
            _categories.Clear(); _categories.AddRange(newCats);
            // The in-memory lists are replaced before SaveMenu runs. If the save fails, they
            // already hold the edited data, while the device, ad and password steps and the cart
            // reset are skipped.
            _menu.Clear(); _menu.AddRange(newMenu);
            if (!Store.SaveMenu(_menu, _categories)) { AdminStatus("保存失败，请检查目录权限"); return; }

            // 设备设置
            SaveDeviceSettings();
            SaveAdsFromUi();   // 广告：保存时从控件读回

            // The password is written only when the box is non-empty and differs from the stored
            // one; an empty box keeps the old password.
            if (!string.IsNullOrEmpty(_txtAdminPwd.Text) && _txtAdminPwd.Text != Store.LoadPassword())
                Store.SavePassword(_txtAdminPwd.Text);

            // The cart is emptied and the category sidebar and dish view are rebuilt from the
            // saved lists. The current category falls back to the first one when it no longer
            // exists.
            _cart.Clear(); RefreshCartBar();
            if (!_categories.Contains(_category)) _category = _categories[0];
            PopulateSidebar(); ShowCategory(_category);
            AdminStatus("已保存 " + _categories.Count + " 个大类、" + _menu.Count + " 个菜品、打印机与广告设置");
        }

        internal Control LoginPage { get { return _pageLogin; } }
        internal ComboBox LangCombo { get { return _cboLangTop; } }
        internal string LangComboProbe { get { return _tabDish == null ? "" : _tabDish.Text; } }
        internal Control AdminPage { get { return _pageAdmin; } }
        /// <summary>
        /// Shows the login page and forces a layout pass, so the page's controls are positioned
        /// when it is inspected.
        /// </summary>
        internal void PrepareLoginForCheck() { ShowLogin(); PerformLayout(); }
        internal void PrepareAdminForCheck(int tab) { ShowAdmin(); ShowAdminTab(tab); PerformLayout(); }
    }
}
