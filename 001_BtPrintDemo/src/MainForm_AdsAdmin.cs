/*
 * Runs the idle advertisement slideshow and the admin pages for ads and for backup. The ad page
 * loads the saved settings into its controls and copies the image list into _adImagesForAdmin,
 * which every add, move and remove edits. SaveAdsFromUi writes that list and the settings back,
 * and the slideshow reads the playlist and settings through ShowAdSlide. The check entry points
 * run at once when the form is visible, or set pending flags that ShowPendingAdPreview consumes
 * later. The backup page stores the auto-backup interval through BackupService, and a 30-minute
 * timer runs a background check for a due backup.
 */
namespace BtPrintDemo
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.IO;
    using System.Windows.Forms;

    /// <summary>
    /// Advertisement preview, settings, media management and playback checks;
    /// backup and restore administration.
    /// </summary>
    public sealed partial class MainForm
    {
        /// <summary>
        /// Any out-of-range index, negative or past the end, restarts at slide 0 rather than
        /// wrapping to the last slide. For example, index 5 with 5 images shows slide 0. An empty
        /// playlist leaves the overlay untouched.
        /// </summary>
        private void ShowAdSlide(int index)
        {
            if (_adPlaylist.Count == 0) return;
            if (index < 0) index = 0;
            if (index >= _adPlaylist.Count) index = 0;
            _adIndex = index;
            string rel = _adPlaylist[index];
            string path = AdSettings.FullPath(rel);
            try
            {
                // FileShare.ReadWrite lets the image be read while another process has the file
                // open for writing.
                using (FileStream fs = new FileStream(
                    path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (Image img = Image.FromStream(fs))
                {
                    // The decoded image is copied into a new Bitmap because an image from
                    // Image.FromStream needs its stream kept open. The copy stays valid after the
                    // using blocks close the file.
                    ReplaceAdImage(new Bitmap(img));
                }
            }
            catch
            {
                // Missing or corrupt files still show shop info and prompt.
                DisposeAdImage();
            }
            // Only the exact value "cover" stretches the image to fill the box. Any other value,
            // including null, keeps the aspect ratio with Zoom.
            _adPicture.SizeMode = _ads.FitMode == "cover"
                ? PictureBoxSizeMode.StretchImage
                : PictureBoxSizeMode.Zoom;
            // Shop info is reloaded on every slide, so a renamed shop appears on the next slide
            // without reopening the overlay.
            ShopInfo shop = ShopInfo.Load();
            _adShop.Text = shop.Name;
            _adPrompt.Text = Lang.Tr("轻触屏幕，开始点餐", "Touch anywhere to start ordering");
            // The counter is 1-based. For example, _adIndex 2 in a 5-image playlist shows "3 / 5".
            _adCounter.Text = (_adIndex + 1) + " / " + _adPlaylist.Count;
        }

        /// <summary>
        /// Takes ownership of img. The new image is assigned before the old one is disposed, so the
        /// box never shows a disposed image. When there is no picture box, the image is disposed
        /// here so it is not left undisposed.
        /// </summary>
        private void ReplaceAdImage(Image img)
        {
            // Replace without an intermediate empty frame.
            if (_adPicture == null)
            {
                if (img != null) img.Dispose();
                return;
            }
            Image old = _adPicture.Image;
            _adPicture.Image = img;
            if (old != null) old.Dispose();
        }

        /// <summary>
        /// The box is detached from the image before the image is disposed, so a repaint cannot
        /// draw a disposed image.
        /// </summary>
        private void DisposeAdImage()
        {
            if (_adPicture == null) return;
            Image old = _adPicture.Image;
            _adPicture.Image = null;
            if (old != null) old.Dispose();
        }

        /// <summary>
        /// Calling this again after the overlay is hidden does nothing. A timer error is swallowed
        /// so that hiding always completes.
        /// </summary>
        private void HideAdOverlay()
        {
            if (_adOverlay == null || !_adOverlay.Visible) return;
            try { _adSlideTimer.Stop(); } catch { }
            _adOverlay.Visible = false;
            DisposeAdImage();
            // Setting the idle reference to now restarts the idle countdown, so ads reappear only
            // after a full idle period.
            _adIdleResetAt = DateTime.Now;
        }

        /// <summary>
        /// Returns false when ShowAdOverlay reports it could not show anything. The preview button
        /// then asks for at least one valid image.
        /// </summary>
        internal bool ShowAdPreview() { return ShowAdOverlay(true); }

        private Panel BuildAdsPanel()
        {
            Panel panel = new Panel();
            panel.Dock = DockStyle.Fill;
            panel.Margin = new Padding(0);
            panel.BackColor = Color.White;
            panel.Visible = false;
            // Builds a two-row layout: a fixed header of S(190) for settings and buttons, with the
            // image grid filling the rest.
            TableLayoutPanel layout = new TableLayoutPanel();
            layout.Dock = DockStyle.Fill;
            layout.Margin = new Padding(0);
            layout.ColumnCount = 1;
            layout.RowCount = 2;
            layout.ColumnStyles.Add(
                new ColumnStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(
                new RowStyle(SizeType.Absolute, S(190)));
            layout.RowStyles.Add(
                new RowStyle(SizeType.Percent, 100));
            panel.Controls.Add(layout);
            Panel head = new Panel();
            head.Dock = DockStyle.Fill;
            head.Margin = new Padding(0);
            head.BackColor = Color.White;
            layout.Controls.Add(head, 0, 0);

            _chkAdsEnabled = new CheckBox();
            _chkAdsEnabled.Text = "启用空闲广告";
            _chkAdsEnabled.Font = F(24f, FontStyle.Bold);
            _chkAdsEnabled.ForeColor = Palette.Text;
            _chkAdsEnabled.AutoSize = true;
            _chkAdsEnabled.Location = new Point(S(24), S(22));
            head.Controls.Add(_chkAdsEnabled);

            _chkCustomerDisplayAds = new CheckBox();
            _chkCustomerDisplayAds.Text = Lang.Tr("启用顾客大屏广告", "Enable customer display ads");
            _chkCustomerDisplayAds.Font = F(22f, FontStyle.Bold);
            _chkCustomerDisplayAds.ForeColor = Palette.Text;
            _chkCustomerDisplayAds.AutoSize = true;
            _chkCustomerDisplayAds.Location = new Point(S(24), S(72));
            head.Controls.Add(_chkCustomerDisplayAds);

            // The header controls are placed at absolute, scaled coordinates inside the head
            // panel; only the separator uses docking.
            Label la = MkLabel("无操作(秒)", S(278), S(10));
            head.Controls.Add(la);
            // The idle time is limited to 10–3600 seconds here. LoadAdsIntoUi clamps saved values
            // into this range before assigning them.
            _numAdIdle = new NumericUpDown();
            _numAdIdle.Minimum = 10;
            _numAdIdle.Maximum = 3600;
            _numAdIdle.Value = 60;
            _numAdIdle.Font = F(25f);
            _numAdIdle.Location = new Point(S(278), S(43));
            _numAdIdle.Width = S(170);
            head.Controls.Add(_numAdIdle);

            Label lb = MkLabel("每张显示(秒)", S(492), S(10));
            head.Controls.Add(lb);
            // The slide interval is 2–300 seconds. SaveAdsFromUi applies the same 2-second floor
            // to the timer.
            _numAdInterval = new NumericUpDown();
            _numAdInterval.Minimum = 2;
            _numAdInterval.Maximum = 300;
            _numAdInterval.Value = 8;
            _numAdInterval.Font = F(25f);
            _numAdInterval.Location = new Point(S(492), S(43));
            _numAdInterval.Width = S(170);
            head.Controls.Add(_numAdInterval);

            Label lc = MkLabel("显示方式", S(706), S(10));
            head.Controls.Add(lc);
            // The item order matters: index 0 maps to "contain" and index 1 to "cover" in both
            // LoadAdsIntoUi and SaveAdsFromUi.
            _cboAdFit = new ComboBox();
            _cboAdFit.DropDownStyle = ComboBoxStyle.DropDownList;
            _cboAdFit.DrawMode = DrawMode.OwnerDrawFixed;
            _cboAdFit.ItemHeight = S(38);
            _cboAdFit.Font = F(23f);
            _cboAdFit.Location = new Point(S(706), S(43));
            _cboAdFit.Width = S(330);
            _cboAdFit.Items.Add("完整显示（不裁切）");
            _cboAdFit.Items.Add("铺满屏幕（可能变形）");
            _cboAdFit.SelectedIndex = 0;
            // Owner drawing lets each item's text pass through Loc.Disp at paint time, while the
            // stored items stay the same. Index -1 (no item) paints only the background.
            _cboAdFit.DrawItem += delegate(object sender, DrawItemEventArgs e)
            {
                e.DrawBackground();
                if (e.Index < 0) return;
                ComboBox combo = (ComboBox)sender;
                using (SolidBrush brush = new SolidBrush(e.ForeColor))
                {
                    e.Graphics.DrawString(Loc.Disp(Convert.ToString(combo.Items[e.Index])),
                        e.Font, brush, e.Bounds.Left + S(8), e.Bounds.Top + S(8));
                }
                e.DrawFocusRectangle();
            };
            head.Controls.Add(_cboAdFit);

            RoundButton btnAdd = MkSmallBtn("＋ 添加广告图片",
                S(24), S(108), S(260), S(66));
            btnAdd.Click += delegate(object sender, EventArgs e) { AddAdImages(); };
            head.Controls.Add(btnAdd);
            RoundButton btnPreview = MkSmallBtn("预览广告",
                S(304), S(108), S(180), S(66));
            btnPreview.BaseColor = Color.FromArgb(38, 42, 52);
            btnPreview.TextColor = Color.White;
            // A false result means there was nothing to preview, so a status hint is shown
            // instead.
            btnPreview.Click += delegate(object sender, EventArgs e)
            { if (!ShowAdPreview())
                    AdminStatus("请先添加至少一张有效的广告图片"); };
            head.Controls.Add(btnPreview);
            RoundButton btnUp = MkSmallBtn("上移",
                S(504), S(108), S(130), S(66));
            btnUp.BaseColor = Palette.Page;
            btnUp.TextColor = Palette.Text;
            btnUp.BorderColor = Palette.Line;
            btnUp.Click += delegate(object sender, EventArgs e) { MoveAdImage(-1); };
            head.Controls.Add(btnUp);
            RoundButton btnDown = MkSmallBtn("下移",
                S(654), S(108), S(130), S(66));
            btnDown.BaseColor = Palette.Page;
            btnDown.TextColor = Palette.Text;
            btnDown.BorderColor = Palette.Line;
            btnDown.Click += delegate(object sender, EventArgs e) { MoveAdImage(1); };
            head.Controls.Add(btnDown);
            RoundButton btnDel = MkSmallBtn("删除选中",
                S(804), S(108), S(220), S(66));
            btnDel.BaseColor = Palette.Page;
            btnDel.TextColor = Palette.Text;
            btnDel.BorderColor = Palette.Line;
            btnDel.Click += delegate(object sender, EventArgs e) { RemoveAdImage(); };
            head.Controls.Add(btnDel);

            Panel separator = new Panel();
            separator.Dock = DockStyle.Bottom;
            separator.Height = S(2);
            separator.BackColor = Palette.Line;
            head.Controls.Add(separator);
            // BringToFront puts the separator on top of its siblings, so overlapping header
            // controls cannot cover it.
            separator.BringToFront();

            _gridAds = MkGrid();
            _gridAds.Margin = new Padding(S(24), 0, S(24), S(12));
            _gridAds.MultiSelect = false;
            // Cells change only through code, so clicks on the button columns act as commands and
            // never start cell edits.
            _gridAds.EditMode = DataGridViewEditMode.EditProgrammatically;
            _gridAds.RowTemplate.Height = S(132);
            _gridAds.Columns.Add(MkAdTextCol("no", "序号", S(80)));
            DataGridViewImageColumn picCol = new DataGridViewImageColumn();
            picCol.Name = "pic";
            picCol.HeaderText = "预览";
            picCol.Width = S(150);
            picCol.ImageLayout = DataGridViewImageCellLayout.Zoom;
            picCol.ReadOnly = true;
            picCol.SortMode = DataGridViewColumnSortMode.NotSortable;
            _gridAds.Columns.Add(picCol);
            DataGridViewTextBoxColumn fileCol = new DataGridViewTextBoxColumn();
            fileCol.Name = "file";
            fileCol.HeaderText = "图片文件";
            fileCol.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            fileCol.ReadOnly = true;
            _gridAds.Columns.Add(fileCol);
            _gridAds.Columns.Add(MkAdButtonCol("up", "上移", S(110)));
            _gridAds.Columns.Add(MkAdButtonCol("down", "下移", S(110)));
            _gridAds.Columns.Add(MkAdButtonCol("del", "删除", S(110)));
            // Header clicks have RowIndex -1 and row-header clicks have ColumnIndex -1, so both
            // are ignored. Only the three button columns act, matched by column name.
            _gridAds.CellClick += delegate(object sender, DataGridViewCellEventArgs e)
            {
                if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
                string col = _gridAds.Columns[e.ColumnIndex].Name;
                if (col == "up") MoveAdImageAt(e.RowIndex, -1);
                else if (col == "down") MoveAdImageAt(e.RowIndex, 1);
                else if (col == "del") RemoveAdImageAt(e.RowIndex);
            };
            layout.Controls.Add(_gridAds, 0, 1);
            // The grid is filled as soon as the panel is built, so it shows the saved list before
            // the user opens the page.
            LoadAdsIntoUi();
            return panel;
        }

        private static DataGridViewTextBoxColumn MkAdTextCol(
            string name, string head, int width)
        {
            return new DataGridViewTextBoxColumn
            {
                Name = name,
                HeaderText = head,
                Width = width,
                ReadOnly = true
            };
        }

        /// <summary>
        /// UseColumnTextForButtonValue is false, so each button shows the text stored in its cell,
        /// which RefreshAdGrid sets per row.
        /// </summary>
        private static DataGridViewButtonColumn MkAdButtonCol(
            string name, string head, int width)
        {
            return new DataGridViewButtonColumn
            {
                Name = name,
                HeaderText = head,
                Width = width,
                FlatStyle = FlatStyle.Flat,
                UseColumnTextForButtonValue = false
            };
        }

        /// <summary>
        /// Does nothing until the ads panel exists. Each control is null-checked separately.
        /// </summary>
        private void LoadAdsIntoUi()
        {
            if (_gridAds == null) return;
            _ads = AdSettings.Load();
            if (_chkAdsEnabled != null)
                _chkAdsEnabled.Checked = _ads.Enabled;
            if (_chkCustomerDisplayAds != null)
                _chkCustomerDisplayAds.Checked = _ads.CustomerDisplayEnabled;
            // Clamping avoids the exception that NumericUpDown throws for out-of-range values. A
            // saved idle of 5 shows as 10, and 5000 shows as 3600.
            if (_numAdIdle != null)
                _numAdIdle.Value = Math.Max(_numAdIdle.Minimum,
                    Math.Min(_numAdIdle.Maximum, _ads.IdleSeconds));
            if (_numAdInterval != null)
                _numAdInterval.Value = Math.Max(_numAdInterval.Minimum,
                    Math.Min(_numAdInterval.Maximum, _ads.IntervalSeconds));
            if (_cboAdFit != null)
                _cboAdFit.SelectedIndex = _ads.FitMode == "cover" ? 1 : 0;

            // The admin list is a separate copy of the saved images. Edits stay in this list until
            // SaveAdsFromUi copies it back.
            _adImagesForAdmin.Clear();
            _adImagesForAdmin.AddRange(_ads.Images);
            RefreshAdGrid();
        }

        /// <summary>
        /// A null check box means the ads panel was never built, so nothing is saved.
        /// </summary>
        private void SaveAdsFromUi()
        {
            if (_chkAdsEnabled == null) return;
            _ads.Enabled = _chkAdsEnabled.Checked;
            _ads.CustomerDisplayEnabled = _chkCustomerDisplayAds != null
                && _chkCustomerDisplayAds.Checked;
            _ads.IdleSeconds = (int)_numAdIdle.Value;
            _ads.IntervalSeconds = (int)_numAdInterval.Value;
            // Any index other than 1, including -1, saves as "contain".
            _ads.FitMode = _cboAdFit.SelectedIndex == 1 ? "cover" : "contain";
            _ads.Images.Clear();
            _ads.Images.AddRange(_adImagesForAdmin);
            // A failed save only shows a status message. The in-memory settings and the timer
            // interval below are still updated.
            if (!_ads.Save())
                AdminStatus("广告设置保存失败");
            // Converts seconds to milliseconds with a 2-second floor. For example, 8 seconds gives
            // 8000 ms, and a stored 0 gives 2000 ms.
            _adSlideTimer.Interval = Math.Max(2, _ads.IntervalSeconds) * 1000;
        }

        private void RefreshAdGrid()
        {
            if (_gridAds == null) return;
            // The grid is rebuilt from scratch, so row indexes always match positions in
            // _adImagesForAdmin.
            ClearGridRows(_gridAds);
            for (int i = 0; i < _adImagesForAdmin.Count; i++)
            {
                string rel = _adImagesForAdmin[i];
                Image thumb = LoadThumb(rel);
                int row = _gridAds.Rows.Add(
                    (i + 1).ToString(), thumb, System.IO.Path.GetFileName(rel),
                    Loc.Disp("上移"), Loc.Disp("下移"), Loc.Disp("删除"));
                // The row Tag keeps the relative path, while the visible cell shows only the file
                // name.
                _gridAds.Rows[row].Tag = rel;
                // A missing or unreadable file keeps its row, shown without a thumbnail and with a
                // tooltip that gives the stored path.
                if (thumb == null)
                    _gridAds.Rows[row].Cells["pic"].ToolTipText =
                        "图片文件找不到：" + rel;
            }
            _gridAds.Invalidate();
        }

        /// <summary>
        /// Path (images\name) of a file in the images folder with exactly these bytes, or null
        /// when there is none.
        /// </summary>
        private static string FindImageByContent(byte[] bytes)
        {
            // Files are checked in the order the directory lists them, so when copies match, the
            // first one listed wins.
            foreach (string f in Directory.GetFiles(Store.ImagesDir))
            {
                // The cheap length check runs before a full read and byte compare. Unreadable
                // files are skipped silently.
                try { if (new FileInfo(f).Length == bytes.Length && System.Linq.Enumerable.SequenceEqual(File.ReadAllBytes(f), bytes)) return System.IO.Path.Combine("images", System.IO.Path.GetFileName(f)); }
                catch { }
            }
            return null;
        }

        /// <summary>Hex SHA-256 of a file's bytes; "" when it cannot be read.</summary>
        private static string AdImageSha256(string fullPath)
        {
            // The result is 64 lowercase hex characters: BitConverter output with its dashes
            // removed.
            try { using (var sha = System.Security.Cryptography.SHA256.Create()) using (FileStream fs = File.OpenRead(fullPath)) return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant(); }
            catch { return ""; }
        }

        /// <summary>Uploads selected advertisement images.</summary>
        private void AddAdImages()
        {
            // Each selected file is handled independently: too large, already stored, or copied in
            // as new. Errors are gathered into one summary instead of stopping the batch.
            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                dlg.Title = "选择广告图片（支持一次多选）";
                dlg.Filter = "图片文件|*.jpg;*.jpeg;*.png;*.bmp;*.gif|所有文件|*.*";
                dlg.Multiselect = true;
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                int ok = 0;
                int duplicate = 0;
                List<string> failed = new List<string>();
                foreach (string path in dlg.FileNames)
                {
                    try
                    {
                        FileInfo fi = new FileInfo(path);
                        // The limit is 16 * 1024 * 1024 = 16,777,216 bytes. A file of exactly that
                        // size is accepted; one byte more is rejected.
                        if (fi.Length > 16 * 1024 * 1024)
                        {
                            failed.Add(
                                System.IO.Path.GetFileName(path) + "：超过 16MB");
                            continue;
                        }
                        byte[] uploadedBytes = File.ReadAllBytes(path);
                        // Deduplication is by content, not name. A file already in the images
                        // folder is reused by its stored path instead of being copied again.
                        string existingRel = FindImageByContent(uploadedBytes);
                        if (!string.IsNullOrEmpty(existingRel))
                        {
                            // The path comparison ignores case. An identical image already in the
                            // working list counts as a duplicate; one that is stored but not in
                            // the list is added.
                            if (_adImagesForAdmin.Exists(delegate(string item)
                            {
                                return string.Equals(item, existingRel,
                                    StringComparison.OrdinalIgnoreCase);
                            }))
                            {
                                duplicate++;
                            }
                            else
                            {
                                _adImagesForAdmin.Add(existingRel);
                                ok++;
                            }
                            continue;
                        }
                        // New files get a timestamp name down to milliseconds plus the current
                        // success count. Two files saved in the same millisecond then still
                        // differ, for example ..._0.png and ..._1.png.
                        string ext = System.IO.Path.GetExtension(path);
                        if (string.IsNullOrEmpty(ext)) ext = ".jpg";
                        string name = "ad_" + DateTime.Now.ToString("yyyyMMdd_HHmmssfff")
                            + "_" + ok + ext;
                        string dest = System.IO.Path.Combine(Store.ImagesDir, name);
                        // The file is written to disk at once, but the playlist changes only on
                        // save. If the same image appears twice in one batch, the second copy
                        // finds this new file and counts as a duplicate.
                        File.WriteAllBytes(dest, uploadedBytes);
                        _adImagesForAdmin.Add(
                            System.IO.Path.Combine("images", name));
                        ok++;
                    }
                    catch (Exception ex)
                    {
                        failed.Add(
                            System.IO.Path.GetFileName(path) + "：" + ex.Message);
                    }
                }
                RefreshAdGrid();
                // There are three outcomes: at least one image added; every file a duplicate with
                // no failures; or nothing added.
                if (ok > 0)
                {
                    string message = "图片上传成功！\r\n\r\n成功上传 "
                        + ok + " 张广告图片。\r\n请点击「保存到本机」后生效。";
                    if (duplicate > 0)
                        message += "\r\n\r\n已自动跳过 "
                            + duplicate + " 张重复图片。";
                    if (failed.Count > 0)
                        message += "\r\n\r\n另有 "
                            + failed.Count + " 张上传失败：\r\n"
                            + string.Join("\r\n", failed.ToArray());
                    // The dialog shows a warning icon when some files failed even though others
                    // succeeded.
                    MessageBox.Show(this, message, "图片上传成功",
                        MessageBoxButtons.OK,
                        failed.Count > 0
                            ? MessageBoxIcon.Warning
                            : MessageBoxIcon.Information);
                    AdminStatus("广告图片上传成功："
                        + "新增 " + ok + " 张，跳过重复 " + duplicate + " 张");
                }
                else if (duplicate > 0 && failed.Count == 0)
                {
                    MessageBox.Show(this,
                        "所选图片均已存在，已自动跳过 "
                        + duplicate + " 张重复图片。",
                        "图片未重复添加", MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    AdminStatus("所选广告图片均已存在，未重复添加");
                }
                else
                {
                    string failMessage = "没有图片上传成功。";
                    if (duplicate > 0)
                        failMessage += "\r\n重复跳过："
                            + duplicate + " 张。";
                    if (failed.Count > 0)
                        failMessage += "\r\n\r\n失败原因：\r\n"
                            + string.Join("\r\n", failed.ToArray());
                    MessageBox.Show(this, failMessage, "图片上传失败",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        private void MoveAdImage(int delta)
        {
            if (_gridAds == null || _gridAds.SelectedRows.Count == 0) return;
            MoveAdImageAt(_gridAds.SelectedRows[0].Index, delta);
        }

        /// <summary>
        /// Swaps the item with its neighbour. For example, moving index 0 by -1 gives target -1,
        /// which does nothing, and so does moving the last row down.
        /// </summary>
        private void MoveAdImageAt(int index, int delta)
        {
            int target = index + delta;
            if (index < 0 || index >= _adImagesForAdmin.Count
                || target < 0 || target >= _adImagesForAdmin.Count) return;
            string item = _adImagesForAdmin[index];
            _adImagesForAdmin[index] = _adImagesForAdmin[target];
            _adImagesForAdmin[target] = item;
            RefreshAdGrid();
            // RefreshAdGrid rebuilds every row, so the moved image is selected again at its new
            // position. Repeated clicks then keep moving the same image.
            if (target < _gridAds.Rows.Count)
                _gridAds.Rows[target].Selected = true;
        }

        private void RemoveAdImage()
        {
            if (_gridAds == null || _gridAds.SelectedRows.Count == 0) return;
            RemoveAdImageAt(_gridAds.SelectedRows[0].Index);
        }

        /// <summary>
        /// Only the playlist entry is removed; the image file stays in the images folder. The
        /// change takes effect after saving.
        /// </summary>
        private void RemoveAdImageAt(int index)
        {
            if (index < 0 || index >= _adImagesForAdmin.Count) return;
            _adImagesForAdmin.RemoveAt(index);
            RefreshAdGrid();
            AdminStatus("已移除广告图片（原文件保留在 images 目录；保存后不再轮播）");
        }

        /// <summary>Shows the ad preview now, or when the form becomes visible.</summary>
        internal void PrepareAdForCheck()
        {
            // While the form is hidden, the preview is deferred with a flag that
            // ShowPendingAdPreview consumes.
            if (!Visible)
            {
                _adPreviewPending = true;
                return;
            }
            ShowAdOverlay(true);
        }

        /// <summary>Prepares an idle-advertisement test on this display.</summary>
        internal void PrepareAdIdleForCheck()
        {
            if (!Visible)
            {
                _adIdleTestPending = true;
                return;
            }
            RunAdIdleTest();
        }

        /// <summary>
        /// When both requests are pending, the idle test runs before the preview. Each flag is
        /// cleared before its action runs, so each request runs only once.
        /// </summary>
        private void ShowPendingAdPreview()
        {
            if (_adIdleTestPending)
            {
                _adIdleTestPending = false;
                RunAdIdleTest();
            }
            if (!_adPreviewPending) return;
            _adPreviewPending = false;
            ShowAdOverlay(true);
        }

        private void RunAdIdleTest()
        {
            // Settings are reloaded from disk, so the test uses the saved idle time, not unsaved
            // values in the form.
            _ads = AdSettings.Load();
            // Moves the idle reference back by one second more than the idle limit. With
            // IdleSeconds 60 it is set 61 seconds ago, so the tick that follows sees the threshold
            // passed.
            _adIdleResetAt = DateTime.Now.AddSeconds(-(_ads.IdleSeconds + 1));
            AdsIdleTick();
        }

        /// <summary>启动后：每 30 分钟检查一次是否到自动备份时间（间隔天数可调；0 = 关闭）</summary>
        internal void StartBackupSchedule()
        {
            _backupAutoTimer = new Timer();
            // 30 * 60 * 1000 = 1,800,000 ms. The timer only checks; BackupService decides whether
            // a backup is actually due.
            _backupAutoTimer.Interval = 30 * 60 * 1000;
            _backupAutoTimer.Tick += delegate(object sender, EventArgs e)
            {
                // The tick runs on the UI thread. The backup check is handed to RunAsync, and the
                // panel refresh goes back through Ui so controls are touched only from the UI
                // thread.
                RunAsync(delegate
                {
                    BackupService.AutoBackupIfDue();
                    Ui(new Action(RefreshBackupPanel));
                });
            };
            _backupAutoTimer.Start();
            FormClosed += delegate
            {
                try { _backupAutoTimer.Stop(); } catch { }
            };
            // One check runs at startup without waiting for the first tick. This one does not
            // refresh the panel.
            RunAsync(delegate { BackupService.AutoBackupIfDue(); });
        }

        private Panel BuildBackupPanel()
        {
            Panel panel = new Panel();
            panel.Dock = DockStyle.Fill;
            panel.Margin = new Padding(0);
            panel.BackColor = Palette.Page;
            panel.Visible = false;

            // The backup page is a single fixed-size card on the page-coloured background, with
            // all its controls at scaled absolute positions.
            Panel card = new Panel();
            card.BackColor = Color.White;
            card.Size = new Size(S(820), S(900));
            card.Location = new Point(S(28), S(24));
            panel.Controls.Add(card);

            Label title = new Label();
            title.Text = "备份与恢复";
            title.Font = F(28f, FontStyle.Bold);
            title.ForeColor = Palette.Text;
            title.AutoSize = true;
            title.Location = new Point(S(28), S(22));
            card.Controls.Add(title);

            Label desc = new Label();
            desc.Text = Lang.Tr("备份的是门店业务数据，不包含程序文件。\n包含：门店与设备设置、支付/API 接口配置、菜单、菜品图片、广告图片、营业订单数据。\n不包含授权文件；恢复后授权状态保持不变。",
                "Backs up store business data only, not program files.\nIncludes store/device settings, payment/API configuration, menu, dish images, ad images and sales orders.\nThe license file is excluded; the license state remains unchanged after restore.");
            desc.Font = F(19f);
            desc.ForeColor = Palette.TextSub;
            desc.AutoSize = false;
            desc.Size = new Size(S(760), S(76));
            desc.Location = new Point(S(28), S(64));
            card.Controls.Add(desc);

            Label autoLabel = new Label();
            autoLabel.Text = "自动备份";
            autoLabel.Font = F(22f, FontStyle.Bold);
            autoLabel.ForeColor = Palette.Text;
            autoLabel.AutoSize = true;
            autoLabel.Location = new Point(S(28), S(158));
            card.Controls.Add(autoLabel);

            _cboBackupDays = new ComboBox();
            _cboBackupDays.DropDownStyle = ComboBoxStyle.DropDownList;
            _cboBackupDays.Font = F(22f);
            _cboBackupDays.Location = new Point(S(28), S(192));
            _cboBackupDays.Width = S(260);
            _cboBackupDays.SelectedIndexChanged += delegate
            {
                // This handler also fires when RefreshBackupLanguage refills the list; the loading
                // flag keeps that from saving a setting.
                if (_backupUiLoading) return;
                int days = SelectedBackupDays();
                BackupService.SetAutoDays(days);
                // Picks the message by interval: 0 means off, 1 means daily, any other value shows
                // the day count.
                string hint = (days == 0)
                    ? Lang.Tr("已关闭自动备份", "Automatic backup disabled")
                    : days == 1
                        ? Lang.Tr("自动备份已设置为每天一次", "Automatic backup set to daily")
                        : Lang.Tr("自动备份已设置为每 " + days + " 天一次", "Automatic backup set to every " + days + " days");
                BackupMsg(hint, false);
                RefreshBackupPanel();
            };
            card.Controls.Add(_cboBackupDays);

            RoundButton openDir = MkSmallBtn("打开自动备份目录", S(308), S(184), S(260), S(58));
            openDir.BaseColor = Palette.Page;
            openDir.TextColor = Palette.Text;
            openDir.BorderColor = Palette.Line;
            openDir.Click += delegate
            {
                try
                {
                    // Opens the backup folder in Explorer. If starting the process fails, the
                    // error shows in the backup message area.
                    System.Diagnostics.Process.Start(
                        "explorer.exe", BackupService.BackupDir);
                }
                catch { BackupMsg("无法打开备份目录", true); }
            };
            card.Controls.Add(openDir);

            _lblBackupDir = new Label();
            _lblBackupDir.Font = F(17f);
            _lblBackupDir.ForeColor = Palette.TextSub;
            _lblBackupDir.AutoSize = false;
            _lblBackupDir.Size = new Size(S(760), S(50));
            _lblBackupDir.Location = new Point(S(28), S(250));
            card.Controls.Add(_lblBackupDir);

            _lblBackupStatus = new Label();
            _lblBackupStatus.Font = F(20f);
            _lblBackupStatus.ForeColor = Palette.TextSub;
            _lblBackupStatus.AutoSize = false;
            _lblBackupStatus.Size = new Size(S(760), S(126));
            _lblBackupStatus.Location = new Point(S(28), S(306));
            card.Controls.Add(_lblBackupStatus);

            RoundButton backupBtn = MkSmallBtn("手动备份到这台电脑", S(28), S(460), S(360), S(84));
            backupBtn.Click += delegate { ManualBackup(); };
            card.Controls.Add(backupBtn);
            RoundButton restoreBtn = MkSmallBtn("从备份文件恢复", S(408), S(460), S(360), S(84));
            restoreBtn.BaseColor = Color.FromArgb(38, 111, 182);
            restoreBtn.Click += delegate { RestoreBackup(); };
            card.Controls.Add(restoreBtn);

            Label tip = new Label();
            tip.Text = "· 终端机手动备份会弹出保存位置，可保存到当前电脑的任意目录。\r\n· 网页后台备份会下载到登录网页后台的电脑；恢复也从该电脑选择备份文件。\r\n· 自动备份保存在终端机的 backups 目录，恢复后程序会自动重启并重新载入数据。";
            tip.Font = F(19f);
            tip.ForeColor = Palette.TextSub;
            tip.AutoSize = false;
            tip.Size = new Size(S(760), S(180));
            tip.Location = new Point(S(28), S(580));
            card.Controls.Add(tip);

            RefreshBackupLanguage();
            RefreshBackupPanel();
            return panel;
        }

        private int SelectedBackupDays()
        {
            // The array order must match the item order in RefreshBackupLanguage and its switch.
            // Index 2 means 7 days, and index -1 (nothing selected) falls back to 0, meaning off.
            int i = (_cboBackupDays == null) ? 0 : _cboBackupDays.SelectedIndex;
            int[] days = new int[] { 1, 3, 7, 15, 30, 0 };
            return (i >= 0 && i < days.Length) ? days[i] : 0;
        }

        internal void RefreshBackupLanguage()
        {
            if (_cboBackupDays == null) return;
            // Clearing the items and setting SelectedIndex both raise SelectedIndexChanged. The
            // flag, reset in finally even if an exception occurs, keeps those events from writing
            // settings.
            _backupUiLoading = true;
            try
            {
                // The current interval is read before the items are cleared, so the selection can
                // be restored in the new language.
                int current = BackupService.AutoDays();
                _cboBackupDays.Items.Clear();
                if (Lang.IsEn)
                {
                    _cboBackupDays.Items.AddRange(new object[]
                    {
                        "Daily", "Every 3 days", "Every 7 days",
                        "Every 15 days", "Every 30 days", "Off"
                    });
                }
                else
                {
                    _cboBackupDays.Items.AddRange(new object[]
                    {
                        "每天备份一次", "每 3 天备份一次", "每 7 天备份一次",
                        "每 15 天备份一次", "每 30 天备份一次", "关闭自动备份"
                    });
                }
                // A stored value outside the listed choices, such as 2, selects "Off" for display.
                // Nothing is written back, because the loading flag is set.
                int idx;
                switch (current)
                {
                    case 1: idx = 0; break;
                    case 3: idx = 1; break;
                    case 7: idx = 2; break;
                    case 15: idx = 3; break;
                    case 30: idx = 4; break;
                    default: idx = 5; break;
                }
                _cboBackupDays.SelectedIndex = idx;
            }
            finally
            {
                _backupUiLoading = false;
            }
        }
    }
}
