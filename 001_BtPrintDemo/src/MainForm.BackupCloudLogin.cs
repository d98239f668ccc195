/*
 * Backs up and restores business data, receives cloud orders and prints them on the local
 * printers, and builds the admin login page, as three partial pieces of MainForm. Desktop dialogs
 * and web handlers both pass ZIP bytes to BackupService, and every successful restore ends in
 * ScheduleRestart, which reloads the program through a one-shot Windows Forms timer.
 * StartCloudAgent must run first: it loads the printed-id list and then polls every 5 seconds,
 * with _cloudPolling keeping fetches from overlapping. Each new order is printed, its id is
 * persisted to cloud-printed.txt, and only then is it acknowledged. Login compares the typed text
 * with Store.LoadPassword.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Linq;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Windows.Forms;

namespace BtPrintDemo
{
    /// <summary>
    /// MainForm 的备份/恢复/自动备份分部部分。
    /// </summary>
    public sealed partial class MainForm
    {
        /// <summary>把备份相关控件内容刷成当前状态。</summary>
        internal void RefreshBackupPanel()
        {
            // The backup widgets may not have been built yet, so the whole refresh is skipped when
            // the status label is missing.
            if (_lblBackupStatus == null) return;
            Dictionary<string, object> st = BackupService.State();
            int days = BackupService.AutoDays();
            if (_cboBackupDays != null)
            {
                // The flag is raised only while the index is set here, so code that checks it can
                // tell this programmatic change apart from a user's choice.
                _backupUiLoading = true;
                // Maps the stored day count to a fixed combo position: 1→0, 3→1, 7→2, 15→3, 30→4,
                // and any other value, including 0, goes to 5.
                _cboBackupDays.SelectedIndex = days == 1 ? 0 : (days == 3 ? 1 : (days == 7 ? 2 : (days == 15 ? 3 : (days == 30 ? 4 : 5))));
                _backupUiLoading = false;
            }
            if (_lblBackupDir != null) _lblBackupDir.Text = Lang.Tr("自动备份目录：", "Automatic backup folder: ") + BackupService.BackupDir;
            // The indexer needs both keys to be present in the State dictionary. Convert.ToString
            // turns a null value into an empty string, so a missing timestamp also ends up as
            // "Never".
            string la = Convert.ToString(st["lastAuto"]);
            string lm = Convert.ToString(st["lastManual"]);
            if (string.IsNullOrEmpty(la)) la = Lang.Tr("暂无", "Never");
            if (string.IsNullOrEmpty(lm)) lm = Lang.Tr("暂无", "Never");
            if (Lang.IsEn)
            {
                // The interval is worded from the same day count: 0 gives "Off", 1 gives "daily"
                // and 7 gives "every 7 days". The seven-day retention text does not change with
                // the setting.
                _lblBackupStatus.Text = "Automatic backup: " + (days == 0 ? "Off" : (days == 1 ? "daily" : "every " + days + " days"))
                    + " (keep 7 days)\r\nLast automatic: " + la
                    + "\r\nLast manual: " + lm;
            }
            else
            {
                _lblBackupStatus.Text = "自动备份：" + (days == 0 ? "关闭" : (days == 1 ? "每天一次" : "每 " + days + " 天一次"))
                    + "（保留最近 7 天）\r\n上次自动备份：" + la
                    + "\r\n上次手动备份：" + lm;
            }
        }

        /// <summary>手动备份：弹出保存对话框 → CreateBackupFile。</summary>
        private void ManualBackup()
        {
            using (SaveFileDialog dlg = new SaveFileDialog())
            {
                dlg.Title = Loc.Disp("保存业务数据备份");
                dlg.Filter = "ZIP backup (*.zip)|*.zip";
                // Uses a yyyyMMdd-HHmmss timestamp, so each suggested name is unique to the second
                // and sorts in time order.
                dlg.FileName = "self-ordering-backup-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".zip";
                // If the Documents folder cannot be resolved, the exception is ignored and the
                // dialog opens in its default location.
                try { dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal); } catch { }
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // The last-manual time and result are written only after the file has been
                    // created. A failing backup goes to the catch and leaves both keys as they
                    // were.
                    BackupService.CreateBackupFile(dlg.FileName);
                    Store.Set("BACKUP_LAST_MANUAL", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    Store.Set("BACKUP_LAST_RESULT", "OK");
                    BackupMsg(Lang.Tr("备份成功：", "Backup saved: ") + dlg.FileName, false);
                    MessageBox.Show(this, Lang.Tr("数据备份成功。\r\n备份文件已保存到：\r\n" + dlg.FileName, "Data backup succeeded.\r\nBackup file:\r\n" + dlg.FileName), Lang.Tr("备份成功", "Backup"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    // This rewrites the status label with the summary and replaces the success
                    // text from BackupMsg, but the green colour stays.
                    RefreshBackupPanel();
                }
                catch (Exception ex)
                {
                    // A failure is shown only in red on the status label. No message box appears
                    // and nothing is written to Store.
                    BackupMsg(Lang.Tr("备份失败：", "Backup failed: ") + ex.Message, true);
                }
            }
        }

        /// <summary>从备份文件恢复：弹出选择对话框 → 确认 → 后台恢复，成功后自动重启。</summary>
        private void RestoreBackup()
        {
            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                dlg.Title = Loc.Disp("选择备份文件");
                dlg.Filter = "ZIP backup (*.zip)|*.zip";
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // The user must confirm before anything is read, because the restore overwrites
                // menu, settings and sales data.
                DialogResult yes = MessageBox.Show(this, Lang.Tr("恢复会覆盖当前菜单、设置和营业数据，确定继续吗？", "Restoring will replace current menu, settings and sales data. Continue?"), Lang.Tr("确认恢复", "Confirm Restore"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (yes != DialogResult.Yes) return;
                // The path is copied into a local before the dialog is disposed, so the deferred
                // delegate does not depend on the dialog object.
                string file = dlg.FileName;
                BackupMsg(Lang.Tr("正在恢复，请稍候…", "Restoring..."), false);
                RunAsync(delegate
                {
                    try
                    {
                        byte[] data = File.ReadAllBytes(file);
                        BackupService.RestoreFromBytes(data);
                        // The restart timer starts before the modal message box. Windows Forms
                        // keeps processing timer ticks while the box is open, so the 1.8-second
                        // countdown runs during that time.
                        Ui(delegate { ScheduleRestart(); MessageBox.Show(this, Lang.Tr("数据恢复成功，终端机将自动重启。", "Data restore succeeded. The kiosk will restart."), Lang.Tr("恢复成功", "Restore"), MessageBoxButtons.OK, MessageBoxIcon.Information); RefreshBackupPanel(); });
                    }
                    catch (Exception ex)
                    {
                        // The message text is captured in a local so the Ui delegate needs only a
                        // string and not the exception.
                        string err = ex.Message;
                        Ui(delegate { BackupMsg(Lang.Tr("恢复失败（当前数据未改动）：", "Restore failed; current data was left unchanged: ") + err, true); });
                    }
                });
            }
        }

        /// <summary>在备份区显示一条带色彩的说明文字。</summary>
        private void BackupMsg(string msg, bool bad)
        {
            if (_lblBackupStatus == null) return;
            _lblBackupStatus.Text = msg;
            // Failures show in the palette red and anything else in RGB(40,160,80). CloudStatus
            // uses the same colours.
            _lblBackupStatus.ForeColor = bad ? Palette.Red : Color.FromArgb(40, 160, 80);
        }

        /// <summary>网页后台的手动导出：返回备份 ZIP 字节。</summary>
        internal byte[] WebBackupDownload()
        {
            // Any exception from building the archive reaches the web caller, and in that case
            // neither Store key is updated.
            byte[] data = BackupService.CreateBackupBytes();
            // The timestamps are written once the bytes exist, before the caller has delivered
            // them to the browser.
            Store.Set("BACKUP_LAST_MANUAL", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            Store.Set("BACKUP_LAST_RESULT", "OK");
            return data;
        }

        /// <summary>
        /// 网页后台保存自动备份计划。
        /// </summary>
        internal string WebBackupSettings(string json)
        {
            Dictionary<string, object> obj = WebServer.Parse(json);
            // WebServer.Int is given 0 as its fallback, so a request without "days" sets the
            // schedule to that value.
            int days = WebServer.Int(obj, "days", 0);
            BackupService.SetAutoDays(days);
            RefreshBackupPanel();
            Dictionary<string, object> r = new Dictionary<string, object>();
            r["ok"] = true;
            r["backup"] = BackupService.State();
            r["msg"] = Lang.Tr("自动备份设置已保存", "Backup schedule saved");
            // The response has the shape {ok, backup, msg}. The bytes from WebServer.Json are
            // decoded back to a UTF-8 string for the web layer.
            return Encoding.UTF8.GetString(WebServer.Json(r));
        }

        /// <summary>
        /// 网页后台的恢复入口：解码 Base64 备份数据并恢复，成功后安排自动重启。
        /// </summary>
        internal string WebBackupRestore(string json)
        {
            Dictionary<string, object> obj = WebServer.Parse(json);
            string data = WebServer.Str(obj, "data");
            // Strips a data-URL prefix: for "data:application/zip;base64,UEsDB..." only the text
            // after the first comma is decoded. Input with no comma is decoded as it stands.
            int comma = data.IndexOf(',');
            if (comma >= 0) data = data.Substring(comma + 1);
            byte[] bytes;
            // Bad Base64 returns an error JSON at once, before RestoreFromBytes is reached.
            try { bytes = Convert.FromBase64String(data); }
            catch { return ErrJson(Lang.Tr("备份文件解码失败", "Backup file could not be decoded")); }
            try
            {
                BackupService.RestoreFromBytes(bytes);
                // The restart is scheduled only after RestoreFromBytes returns, so a throwing
                // restore leaves the program running and returns an error JSON.
                ScheduleRestart();
                Dictionary<string, object> result = new Dictionary<string, object>();
                result["ok"] = true;
                result["msg"] = Lang.Tr("数据恢复成功，终端机将自动重启。", "Data restore succeeded. The kiosk will restart.");
                return Encoding.UTF8.GetString(WebServer.Json(result));
            }
            catch (Exception ex) { return ErrJson(Lang.Tr("恢复失败：", "Restore failed: ") + ex.Message); }
        }

        /// <summary>供网页后台刷新备份状态（ok/backup 结构与桌面端 BackupService.State() 一致）。</summary>
        internal string WebBackupState()
        {
            Dictionary<string, object> r = new Dictionary<string, object>();
            r["ok"] = true;
            // Same ok/backup shape as WebBackupSettings but with no msg, so the page can refresh
            // its status through one code path.
            r["backup"] = BackupService.State();
            return Encoding.UTF8.GetString(WebServer.Json(r));
        }

        // ---------- 恢复成功后延迟自动重启 ----------
        // 恢复成功后默认在 1.8 秒后自动重启本程序，让新进程重新加载恢复后的数据。

        private void ScheduleRestart() { ScheduleRestart(1800); }
        private void ScheduleRestart(int delayMilliseconds)
        {
            Timer t = new Timer();
            // The delay is clamped to at least 500 ms: 1800 stays 1800, while 200 becomes 500.
            t.Interval = Math.Max(500, delayMilliseconds);
            t.Tick += delegate
            {
                // Stopping and disposing the timer in its first tick makes it fire only once, even
                // if Restart takes time.
                t.Stop();
                t.Dispose();
                // If Restart throws, the code falls back to Exit. A failure of Exit is also
                // swallowed, so the handler never throws.
                try { Application.Restart(); } catch { try { Application.Exit(); } catch { } }
            };
            t.Start();
        }
    }

    /// <summary>
    /// MainForm 的 Cloud commerce partial: WeChat ordering, cloud polling and remote printing.
    /// Workers only perform I/O; printing is marshalled back to the UI thread.
    /// </summary>
    public sealed partial class MainForm
    {
        internal void StartCloudAgent()
        {
            // Ids printed in earlier runs are loaded before the first poll, so orders the cloud
            // still returns are not printed again after a restart.
            LoadCloudPrinted();
            _cloudTimer = new Timer(); _cloudTimer.Interval = 5000;
            _cloudTimer.Tick += delegate { PollCloudOrders(); };
            _cloudTimer.Start();
            // The polling timer is stopped when the form closes so no more ticks start fetches.
            this.FormClosed += delegate { try { _cloudTimer.Stop(); } catch { } };
            // This first fetch calls the worker directly. It skips the license, configuration and
            // _cloudPolling checks that PollCloudOrders applies.
            RunAsync(delegate { PollCloudOrdersWorker(); });
        }

        private Panel BuildCloudPanel()
        {
            Panel page = new Panel(); page.Dock = DockStyle.Fill; page.Margin = new Padding(0); page.BackColor = Palette.Page; page.Visible = false;
            Panel card = new Panel(); card.BackColor = Color.White; card.Size = new Size(S(850), S(900)); card.Location = new Point(S(28), S(24)); page.Controls.Add(card);
            Label h = new Label(); h.Text = "微信点餐"; h.Font = F(28, FontStyle.Bold); h.ForeColor = Palette.Text; h.AutoSize = true; h.Location = new Point(S(28), S(22)); card.Controls.Add(h);
            Label note = new Label();
            note.Text = Lang.Tr("云端只做订单中转，菜单、订单和营业数据仍保存在本机。\n首次使用：先在云端后台新增设备，把设备编号和密钥填到这里，再发布菜单并下载二维码。",
                "The cloud only relays orders; the menu, orders and sales data stay on this machine.\nFirst use: add the device in the cloud admin, enter its ID and secret here, then publish the menu and download the QR code.");
            note.Font = F(19); note.ForeColor = Palette.TextSub; note.AutoSize = false; note.Size = new Size(S(790), S(74)); note.Location = new Point(S(28), S(64)); card.Controls.Add(note);
            // y is the running vertical cursor. Each MkCloudField call adds S(88), and after the
            // four fields the checkbox, button rows and notes are placed at offsets from y.
            int y = S(156);
            // The fifth argument receives the current y before the ref parameter updates it, so
            // each field starts where the previous one ended.
            _txtCloudUrl = MkCloudField(card, "云端服务器地址", S(28), y, S(620), ref y, Lang.Tr("例如：https://order.example.com", "e.g. https://order.example.com"));
            _txtCloudDevice = MkCloudField(card, "设备编号", S(28), y, S(620), ref y, Lang.Tr("例如：SH001", "e.g. SH001"));
            _txtCloudSecret = MkCloudField(card, "设备密钥", S(28), y, S(620), ref y, Lang.Tr("从云端后台复制", "Copy from cloud admin"));
            _txtCloudTables = MkCloudField(card, "可选桌号（逗号分隔）", S(28), y, S(620), ref y, Lang.Tr("例如：A01,A02,A03,A04", "e.g. A01,A02,A03,A04"));
            _chkCloudEnabled = new CheckBox(); _chkCloudEnabled.Text = "启用微信点餐订单接收"; _chkCloudEnabled.Font = F(21); _chkCloudEnabled.ForeColor = Palette.Text; _chkCloudEnabled.AutoSize = true; _chkCloudEnabled.Location = new Point(S(28), y); card.Controls.Add(_chkCloudEnabled);
            // Save, publish and QR share one row at y+S(48). The manual-poll button goes on the
            // next row at y+S(136).
            RoundButton save = MkSmallBtn("保存设置", S(28), y + S(48), S(210), S(68)); save.Click += delegate { SaveCloudSettings(); }; card.Controls.Add(save);
            RoundButton publish = MkSmallBtn("发布菜单到云端", S(252), y + S(48), S(250), S(68)); publish.BaseColor = Color.FromArgb(24,132,86); publish.Click += delegate { PublishCloudMenu(); }; card.Controls.Add(publish);
            RoundButton qr = MkSmallBtn("生成并下载二维码", S(516), y + S(48), S(270), S(68)); qr.BaseColor = Color.FromArgb(38,111,182); qr.Click += delegate { DownloadCloudQr(); }; card.Controls.Add(qr);
            RoundButton poll = MkSmallBtn("立即接收订单", S(28), y + S(136), S(250), S(68)); poll.BaseColor = Palette.Page; poll.TextColor = Palette.Text; poll.BorderColor = Palette.Line; poll.Click += delegate { PollCloudOrders(); }; card.Controls.Add(poll);
            _lblCloudStatus = new Label(); _lblCloudStatus.Font = F(20); _lblCloudStatus.ForeColor = Palette.TextSub; _lblCloudStatus.AutoSize = false; _lblCloudStatus.Size = new Size(S(790), S(170)); _lblCloudStatus.Location = new Point(S(28), y + S(226)); card.Controls.Add(_lblCloudStatus);
            Label note2 = new Label(); note2.Text = Lang.Tr("说明：\n· 顾客扫码后可以选堂食并手选桌号，也可以点外卖并填写收货地址。\n· 订单支付成功后由本机每 5 秒自动拉取，并调用当前厨房打印机和顾客小票打印机出票。\n· 真实微信支付需要小程序 AppID、微信支付商户号和证书；当前云端默认是演示支付模式。",
                "Notes:\n· Customers can choose dine-in with a table number or takeaway with a delivery address.\n· Paid orders are pulled every 5 seconds and printed on the current kitchen and customer printers.\n· Real WeChat Pay requires a Mini Program AppID, WeChat Pay merchant number and certificates; the cloud currently defaults to demo payment."); note2.Font = F(18); note2.ForeColor = Palette.TextSub; note2.AutoSize = false; note2.Size = new Size(S(790), S(180)); note2.Location = new Point(S(28), y + S(400)); card.Controls.Add(note2);
            // The panel is filled from the saved settings as soon as its text boxes exist.
            LoadCloudIntoUi();
            return page;
        }

        private TextBox MkCloudField(Panel parent, string label, int x, int y, int w, ref int nextY, string placeholder)
        {
            // The caption shows the placeholder text. The TextBox sits S(24) below it, and the
            // next field starts S(88) below this one.
            Label l = new Label(); l.Text = placeholder; l.Font = F(16); l.ForeColor = Palette.TextSub; l.AutoSize = true; l.Location = new Point(x, y); parent.Controls.Add(l);
            TextBox t = new TextBox(); t.Font = F(22); t.Location = new Point(x, y + S(24)); t.Width = w; parent.Controls.Add(t);
            nextY = y + S(88); return t;
        }

        private void LoadCloudIntoUi()
        {
            // Returns if the cloud panel has not been built. The other cloud controls are created
            // together with the URL box, so they are assumed present too.
            if (_txtCloudUrl == null) return;
            // Store.Get falls back to tables A01 to A10 when CLOUD_TABLES is not stored.
            _txtCloudUrl.Text = CloudOrderService.BaseUrl; _txtCloudDevice.Text = CloudOrderService.DeviceId; _txtCloudSecret.Text = CloudOrderService.DeviceSecret; _txtCloudTables.Text = Store.Get("CLOUD_TABLES", "A01,A02,A03,A04,A05,A06,A07,A08,A09,A10"); _chkCloudEnabled.Checked = CloudOrderService.Enabled;
            CloudStatus(CloudOrderService.IsConfigured ? Lang.Tr("已启用，等待订单。","Enabled; waiting for orders.") : Lang.Tr("未配置或未启用。","Not configured or disabled."), false);
        }

        private void SaveCloudSettings()
        {
            CloudOrderService.SaveSettings(_txtCloudUrl.Text, _txtCloudDevice.Text, _txtCloudSecret.Text, _chkCloudEnabled.Checked, _txtCloudTables.Text);
            // The message depends on IsConfigured after saving, so incomplete or disabled settings
            // are saved anyway, with a neutral note.
            CloudStatus(CloudOrderService.IsConfigured ? Lang.Tr("设置已保存，可以发布菜单。","Settings saved; the menu can now be published.") : Lang.Tr("设置已保存，但尚未启用或信息不完整。","Settings saved, but it is disabled or incomplete."), false);
        }

        private void PublishCloudMenu()
        {
            if (!CloudOrderService.IsConfigured) { CloudStatus(Lang.Tr("请先填写云端地址、设备编号和密钥，并勾选启用。","Enter the cloud URL, device ID and secret, then enable it."), true); return; }
            // The menu, categories and shop are copied before RunAsync, so the upload reads these
            // snapshots rather than the live lists.
            List<Dish> menu = new List<Dish>(_menu); List<string> cats = new List<string>(_categories); ShopInfo shop = _shop != null ? _shop : ShopInfo.Load();
            CloudStatus(Lang.Tr("正在上传菜单和图片到云端，请稍候…","Uploading the menu and images to the cloud..."), false);
            RunAsync(delegate
            {
                // PublishMenu reports the uploaded dish count through n, and only that number is
                // shown on success.
                try { int n; CloudOrderService.PublishMenu(menu, cats, shop, out n); Ui(delegate { CloudStatus("已上传 " + n + " 个菜品并发布微信点餐菜单。", false); }); }
                catch (Exception ex) { string m = ex.Message; Ui(delegate { CloudStatus("菜单发布失败：" + m, true); }); }
            });
        }

        private void DownloadCloudQr()
        {
            if (!CloudOrderService.IsConfigured) { CloudStatus(Lang.Tr("请先保存云端和设备设置。","Save the cloud and device settings first."), true); return; }
            // The link is read before the dialog opens and is shown together with the saved path.
            string url = CloudOrderService.QrUrl;
            using (SaveFileDialog dlg = new SaveFileDialog())
            {
                dlg.Title = "保存扫码点餐二维码"; dlg.Filter = "PNG 图片|*.png"; dlg.FileName = "微信点餐码_" + CloudOrderService.DeviceId + ".png";
                try { dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal); } catch { }
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // The QR image is fetched and written inside the click handler. A network or file
                // error lands in the catch and shows in red.
                try { byte[] bytes = CloudOrderService.FetchQrImage(); File.WriteAllBytes(dlg.FileName, bytes); CloudStatus(Lang.Tr("二维码已保存：","QR code saved: ") + "\n" + dlg.FileName + "\n" + Lang.Tr("链接：","Link: ") + url, false); MessageBox.Show(this, "二维码已生成并保存。\r\n\r\n" + dlg.FileName, "微信点餐二维码", MessageBoxButtons.OK, MessageBoxIcon.Information); }
                catch (Exception ex) { CloudStatus(Lang.Tr("二维码生成失败：","QR generation failed: ") + ex.Message, true); }
            }
        }

        private void PollCloudOrders()
        {
            // The license check comes first, so while the license is blocked each timer tick shows
            // the red message and fetches nothing.
            if (Lic.Blocked()) { CloudStatus(Lang.Tr("授权文件缺失或异常，已停止接收微信订单","License file missing or invalid; WeChat order receiving stopped."), true); return; }
            // The flag is set here, before RunAsync, and cleared in the worker's finally. A tick
            // that comes while a fetch is still running is dropped.
            if (_cloudPolling || !CloudOrderService.IsConfigured) return;
            _cloudPolling = true;
            RunAsync(delegate { PollCloudOrdersWorker(); });
        }

        private void PollCloudOrdersWorker()
        {
            try
            {
                try
                {
                    List<CloudOrder> orders = CloudOrderService.FetchOrders();
                    // An empty result returns early without going through Ui. The finally clears
                    // the flag as well.
                    if (orders.Count == 0) { _cloudPolling = false; return; }
                    Ui(delegate
                    {
                        foreach (CloudOrder order in orders)
                        {
                            // Duplicates are skipped by id, which covers orders the cloud keeps
                            // returning until their acknowledgement arrives.
                            if (_cloudPrinted.Contains(order.id)) continue;
                            string pickupNo;
                            string log = PrintCloudOrder(order, out pickupNo);
                            // The id is stored and saved before the acknowledgement. If
                            // the acknowledgement fails, later polls skip the order instead of
                            // printing it twice.
                            _cloudPrinted.Add(order.id); SaveCloudPrinted();
                            // The acknowledgement reports "failed" when the log contains the
                            // marker that PrintCloudOrder appends after any printer failure, and
                            // "printed" otherwise. Acknowledgement errors are ignored because the
                            // id is already recorded.
                            RunAsync(delegate { try { CloudOrderService.Ack(order.id, log.IndexOf("打印异常") >= 0 ? "failed" : "printed", log, pickupNo); } catch { } });
                            CloudStatus(Lang.Tr("微信订单已处理：", "WeChat order processed: ") + order.id + "\n" + log, false);
                        }
                    });
                }
                catch (Exception ex) { Ui(delegate { CloudStatus(Lang.Tr("接收失败：","Receive failed: ") + ex.Message, true); }); }
            }
            finally { _cloudPolling = false; }
        }

        private string PrintCloudOrder(CloudOrder order, out string pickupNo)
        {
            // A pickup number is taken for every order before printing, and the same number goes
            // into the receipts, the sales record and the acknowledgement.
            pickupNo = QueueService.NextPickupNo();
            List<ReceiptItem> items = new List<ReceiptItem>();
            // An order with a null items list prints and records an empty list.
            if (order.items != null) foreach (CloudOrderItem it in order.items) items.Add(new ReceiptItem{Name=it.name,Price=it.price,Qty=it.qty,Taste=it.taste});
            // Only the exact value "takeaway" counts as takeaway. Any other orderType, including
            // null, is treated as dine-in.
            bool takeaway = order.orderType == "takeaway"; ShopInfo shop = _shop != null ? _shop : ShopInfo.Load();
            // Takeaway orders get an empty table number and dine-in orders an empty delivery
            // address. The paper width is 48 only when PAPER is stored as "48", and 32 otherwise.
            ReceiptOptions opts = new ReceiptOptions { ShopName=shop.Name, StoreName=shop.Sub, ShopPhone=shop.Phone, ShopAddress=shop.Address, OrderNo=order.id, PickupNo=pickupNo, OrderType=takeaway?"takeaway":"dine_in", TableNo=takeaway?"":order.tableNo, DeliveryAddress=takeaway?order.deliveryAddress:"", Time=DateTime.Now, PayMethod="微信支付", Footer=Store.Get("FOOTER", "请凭小票至取餐台取餐"), PaperChars=Store.Get("PAPER","32")=="48"?48:32, Cfg=ReceiptConfig.Load() };
            ReceiptDoc doc = ReceiptBuilder.Build(items, opts), kitchen = ReceiptBuilder.BuildKitchen(items, opts);
            // r collects the printer output and fail collects failure text. failStart records
            // fail's length, 0, before any printing.
            StringBuilder r = new StringBuilder(), fail = new StringBuilder(); int failStart = fail.Length;
            PrintOne(_cboKitchenMode, _cboKitchenPort, _cboKitchenBaud, kitchen, "cloud-kitchen.bin", Loc.Disp("厨房单"), r, fail);
            // The kitchen ticket succeeded only if its PrintOne call appended nothing to fail.
            // This is checked before the customer receipt can add its own failure.
            bool kOk = fail.Length == failStart;
            PrintOne(_cboCustMode, _cboCustPort, _cboCustBaud, doc, "cloud-receipt.bin", Loc.Disp("顾客小票"), r, fail);
            // The status becomes "制作中" only when RecordCloud returns true and the kitchen ticket
            // printed. A customer-receipt failure alone does not stop the update.
            if (Stats.RecordCloud(order.id, DateTime.Now, takeaway ? "外卖 " + order.deliveryAddress : order.tableNo, "微信支付", items, pickupNo, takeaway?"takeaway":"dine_in") && kOk) QueueService.UpdateStatus(order.id, "制作中");
            // The marker appended here is the text PollCloudOrdersWorker looks for to report
            // "failed".
            return r.ToString() + (fail.Length > 0 ? "\r\n打印异常：" + fail : "");
        }

        private void CloudStatus(string msg, bool bad)
        {
            if (_lblCloudStatus == null) return;
            _lblCloudStatus.Text = msg; _lblCloudStatus.ForeColor = bad ? Palette.Red : Color.FromArgb(40,160,80);
        }

        private static string CloudPrintedFile { get { return Path.Combine(Store.DataDir, "cloud-printed.txt"); } }
        private static void LoadCloudPrinted()
        {
            try
            {
                // A missing file means no order has been recorded yet, so the set stays empty.
                if (!File.Exists(CloudPrintedFile)) return;
                // Each line is trimmed and blank lines are skipped. Read errors are swallowed, so
                // startup continues with whatever ids were loaded.
                foreach (string line in File.ReadAllLines(CloudPrintedFile, Encoding.UTF8))
                    if (line.Trim().Length > 0) _cloudPrinted.Add(line.Trim());
            }
            catch { }
        }
        private static void SaveCloudPrinted()
        {
            // The whole set is rewritten on every save, as UTF-8 without a byte-order mark. Write
            // errors are swallowed, so the ids stay only in memory until a later save succeeds.
            try { File.WriteAllLines(CloudPrintedFile, new List<string>(_cloudPrinted).ToArray(), new UTF8Encoding(false)); }
            catch { }
        }
    }

    public sealed partial class MainForm
    {
        private void BuildLoginPage()
        {
            _pageLogin = new Panel();
            _pageLogin.Dock = DockStyle.Fill;
            _pageLogin.BackColor = Palette.Page;
            _pageLogin.Visible = false;
            this.Controls.Add(_pageLogin);

            int cardW = S(620);
            int cardH = S(560);
            // The card is centred on the scaled design size, with half the leftover width and
            // height on each side.
            int cardX = (S(DESIGN_W) - cardW) / 2;
            int cardY = (S(DESIGN_H) - cardH) / 2;

            Panel card = new Panel();
            card.BackColor = Color.White;
            card.Size = new Size(cardW, cardH);
            card.Location = new Point(cardX, cardY);
            _pageLogin.Controls.Add(card);

            Label title = new Label();
            title.Text = "后台登录";
            title.Font = F(40f, FontStyle.Bold);
            title.ForeColor = Palette.Text;
            title.AutoSize = false;
            title.TextAlign = ContentAlignment.MiddleCenter;
            title.Size = new Size(cardW, S(60));
            title.Location = new Point(0, S(64));
            card.Controls.Add(title);

            Label hint = new Label();
            hint.Text = "请输入管理密码";
            hint.Font = F(24f);
            hint.ForeColor = Palette.TextSub;
            hint.AutoSize = false;
            hint.TextAlign = ContentAlignment.MiddleCenter;
            hint.Size = new Size(cardW, S(36));
            hint.Location = new Point(0, S(146));
            card.Controls.Add(hint);

            _txtPassword = new TextBox();
            _txtPassword.Font = F(30f);
            _txtPassword.UseSystemPasswordChar = true;
            _txtPassword.Size = new Size(S(440), S(48));
            _txtPassword.Location = new Point(S(90), S(206));
            _txtPassword.KeyDown += new KeyEventHandler(delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Enter)
                {
                    // SuppressKeyPress keeps the Enter key from reaching the TextBox, so Enter
                    // only triggers the login attempt.
                    e.SuppressKeyPress = true;
                    TryLogin();
                }
            });
            card.Controls.Add(_txtPassword);

            _lblLoginError = new Label();
            _lblLoginError.Text = "";
            _lblLoginError.Font = F(22f);
            _lblLoginError.ForeColor = Palette.Red;
            _lblLoginError.AutoSize = false;
            _lblLoginError.TextAlign = ContentAlignment.MiddleCenter;
            _lblLoginError.Size = new Size(cardW, S(34));
            _lblLoginError.Location = new Point(0, S(262));
            card.Controls.Add(_lblLoginError);

            RoundButton btnLogin = new RoundButton("登 录", _s);
            // The button fonts use pixel units multiplied by _s, so they scale with the same
            // factor as S().
            btnLogin.Font = new Font("Microsoft YaHei UI", 34f * _s, FontStyle.Bold, GraphicsUnit.Pixel);
            btnLogin.BaseColor = Palette.Red;
            btnLogin.TextColor = Color.White;
            btnLogin.Radius = 18;
            btnLogin.Size = new Size(S(440), S(100));
            btnLogin.Location = new Point(S(90), S(310));
            btnLogin.Click += new EventHandler(delegate { TryLogin(); });
            card.Controls.Add(btnLogin);

            RoundButton btnBack = new RoundButton("返回点餐", _s);
            btnBack.Font = new Font("Microsoft YaHei UI", 26f * _s, FontStyle.Bold, GraphicsUnit.Pixel);
            btnBack.BaseColor = Palette.Page;
            btnBack.TextColor = Palette.Text;
            btnBack.BorderColor = Palette.Line;
            btnBack.Radius = 16;
            btnBack.Size = new Size(S(440), S(80));
            btnBack.Location = new Point(S(90), S(432));
            // Going back only hides the pages and leaves any typed password in the box. ShowLogin
            // clears it the next time the page opens.
            btnBack.Click += new EventHandler(delegate { HidePages(); });
            card.Controls.Add(btnBack);

            Label lblForgot = new Label();
            lblForgot.Text = "忘记密码？";
            lblForgot.Font = F(20f);
            lblForgot.ForeColor = Palette.TextSub;
            lblForgot.AutoSize = false;
            lblForgot.TextAlign = ContentAlignment.MiddleCenter;
            lblForgot.Size = new Size(cardW, S(36));
            // Placed at S(520) with height S(36), so the link ends just inside the S(560) card.
            lblForgot.Location = new Point(0, S(520));
            lblForgot.Cursor = Cursors.Hand;
            lblForgot.Click += new EventHandler(delegate { ShowForgotHelp(); });
            card.Controls.Add(lblForgot);
        }

        private void ShowLogin()
        {
            // Other pages are hidden first, so only the login panel stays visible.
            HidePages();
            _txtPassword.Text = "";
            _lblLoginError.Text = "";
            ShowPage(_pageLogin);
            // Focus is set after ShowPage, because a control that is not yet visible cannot take
            // focus.
            _txtPassword.Focus();
        }

        private void ShowForgotHelp()
        {
            string msg = "忘记后台密码时，可用任一方式重置：" + "\r\n\r\n" +
                " 1) 命令行执行： self-ordering.exe --resetpw" + "\r\n" +
                " 2) 直接删除 data\\config.txt 后重启程序" + "\r\n\r\n" +
                "重置后密码恢复为 123456。";
            MessageBox.Show(this, msg, "忘记密码", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void TryLogin()
        {
            string saved = Store.LoadPassword();
            // This is a plain, case-sensitive string comparison with the stored password.
            if (_txtPassword.Text == saved)
            {
                _txtPassword.Text = "";
                _lblLoginError.Text = "";
                ShowAdmin();
                // The default-password prompt runs only after the admin page is shown.
                MaybePromptDefaultPassword();
            }
            else
            {
                _lblLoginError.Text = "密码错误，请重试";
                // Selecting all the text lets the next attempt overwrite the wrong password
                // without clearing it first.
                _txtPassword.SelectAll();
                _txtPassword.Focus();
            }
        }
    }
}
