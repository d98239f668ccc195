/*
 * Builds the network-service page of the main form and answers the phone back-office's JSON
 * requests against the form's live state. BuildNetworkPanel lays out the status, address, port,
 * start/stop and QR controls, and keeps the labels, port box and picture box in fields. WebState
 * serializes the menu, device combos, stored config, shop, ads, license, backup and connection
 * data into one document. WebSave parses a posted document and writes categories and dishes, then
 * optional shop, ads, language and device sections, then refreshes the ordering UI. The smaller
 * handlers cover language switching, a kiosk sound test and a printer-only state. All of them
 * share _categories, _menu, the printer combo boxes and the Store config.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Management;
using System.Data;

namespace BtPrintDemo
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Returns an outer panel that starts hidden, with one inner panel holding two columns:
        /// service controls on the left and the scan-to-open QR code on the right. The labels, port
        /// box and picture box are kept in fields, so their text and image can be changed after
        /// layout; the copy handler reads _lblWebAddr at click time.
        /// </summary>
        private Panel BuildNetworkPanel()
        {
            // Visible is false here, so the panel shows nothing until its Visible flag is set
            // elsewhere.
            var pnl = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0), BackColor = Color.White, Visible = false };
            var inner = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0), BackColor = Color.White };
            pnl.Controls.Add(inner);

            // x is the left column, qx the right QR column, and y a running cursor that each row
            // below moves down by a fixed scaled step.
            int x = S(40), qx = S(704), y = S(36);
            inner.Controls.Add(MkLabel("服务状态", x, y));
            _lblWebStatus = new Label { Text = "○ 已停止", Font = F(30f, FontStyle.Bold), ForeColor = Palette.TextSub, AutoSize = true, Location = new Point(x, y + S(34)) };
            inner.Controls.Add(_lblWebStatus);

            y += S(120);
            inner.Controls.Add(MkLabel("访问地址（手机 / 电脑连同一个局域网）", x, y));
            y += S(38);
            _lblWebAddr = new Label { Text = "服务未启动", Font = new Font("Consolas", 40f * _s, FontStyle.Bold, GraphicsUnit.Pixel), ForeColor = Palette.Red, AutoSize = true, Location = new Point(x, y) };
            inner.Controls.Add(_lblWebAddr);
            var btnCopyIP = MkSmallBtn("复制访问地址", x, y + S(58), S(260), S(58));
            btnCopyIP.Click += delegate
            {
                // The address is read when the button is clicked, not at build time. A null label,
                // empty text or the "not started" placeholder all count as nothing to copy.
                string v = _lblWebAddr == null ? "" : _lblWebAddr.Text.Trim();
                if (v.Length == 0 || v == "服务未启动") { AdminStatus(Loc.Disp("当前没有可复制的访问地址")); return; }
                // Passing true to SetDataObject keeps the text on the clipboard after the program
                // exits. Clipboard access can throw when another process holds it, so the message
                // is shown instead of crashing.
                try { Clipboard.SetDataObject(v, true); AdminStatus(Lang.Tr("访问地址已复制：", "Address copied: ") + v); }
                catch (Exception ex) { AdminStatus(Lang.Tr("复制失败：", "Copy failed: ") + ex.Message); }
            };
            inner.Controls.Add(btnCopyIP);

            y += S(128);
            _lblWebAlt = new Label { Text = "", Font = new Font("Consolas", 20f * _s, FontStyle.Regular, GraphicsUnit.Pixel), ForeColor = Palette.TextSub, AutoSize = true, Location = new Point(x, y) };
            inner.Controls.Add(_lblWebAlt);

            y += S(104);
            inner.Controls.Add(MkLabel("服务端口", x, y));
            y += S(36);
            // The port box is filled from the stored WEB_PORT, with 8080 when nothing is stored.
            _txtWebPort = new TextBox { Font = F(28f), Location = new Point(x, y), Width = S(180), Text = Store.Get("WEB_PORT", "8080") };
            inner.Controls.Add(_txtWebPort);
            var btnStart = MkSmallBtn("启动 / 重启", S(232), y - S(4), S(250), S(70));
            btnStart.Click += delegate
            {
                int port;
                // Rejects non-numbers and values outside the TCP port range. For example "abc",
                // "0" and "70000" show the warning and leave both the store and the service
                // untouched.
                if (!int.TryParse(_txtWebPort.Text.Trim(), out port) || port < 1 || port > 65535) { MessageBox.Show(this, "端口必须是 1~65535 的数字", "端口错误", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                // The port is written to the store before StartWeb runs. WebState reads its
                // serverPort and serverUrl from this stored value, so they report the new port
                // from now on.
                Store.Set("WEB_PORT", port.ToString());
                StartWeb();
            };
            inner.Controls.Add(btnStart);
            var btnStop = MkSmallBtn("停止", S(502), y - S(4), S(150), S(70));
            // Recolors Stop with the page, text and line colors so it stands apart from the start
            // button.
            btnStop.BaseColor = Palette.Page; btnStop.TextColor = Palette.Text; btnStop.BorderColor = Palette.Line;
            btnStop.Click += delegate { StopWeb(); };
            inner.Controls.Add(btnStop);

            y += S(96);
            // AutoSize is off, so long error text wraps inside the fixed box instead of pushing
            // the layout wider.
            _lblWebError = new Label { Text = "", Font = F(21f), ForeColor = Palette.Red, AutoSize = false, Size = new Size(S(620), S(80)), Location = new Point(x, y) };
            inner.Controls.Add(_lblWebError);

            y += S(130);
            var tip = new Label { Text =
                "手机连上与终端机同一个 WiFi，用微信「扫一扫」右侧二维码即可打开后台；\r\n也可以直接在浏览器输入上面的地址。登录用与终端机相同的后台密码。\r\n打不开时依次检查：① 是否同一 WiFi  ② 终端机防火墙是否放行该端口  ③ 端口是否被占用。",
                Font = F(21f), ForeColor = Palette.TextSub, AutoSize = false,
                Size = new Size(S(630), S(196)), Location = new Point(x, y) };
            inner.Controls.Add(tip);

            // The license block goes below the tip text, which is 196 scaled units tall, leaving a
            // gap before the next block.
            BuildLicBlock(inner, x, y + S(250));

            // === 右侧：手机扫码 ===
            var lblQrTitle = new Label { Text = "微信扫一扫 · 打开手机后台",
                Font = F(24f, FontStyle.Bold), ForeColor = Palette.Text, AutoSize = true, Location = new Point(qx, S(36)) };
            inner.Controls.Add(lblQrTitle);
            var qrFrame = new Panel { BackColor = Color.White, Size = new Size(S(320), S(320)), Location = new Point(qx, S(80)) };
            inner.Controls.Add(qrFrame);
            // The frame is 320 and the picture is 304 with an 8 inset on each side (8 + 304 + 8 =
            // 320), which leaves a white border around the QR image. Zoom keeps the image's aspect
            // ratio.
            _picQr = new PictureBox { Size = new Size(S(304), S(304)), Location = new Point(S(8), S(8)), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White };
            qrFrame.Controls.Add(_picQr);
            var lblQrTip = new Label { Text = "扫码后输入后台密码，即可管理\r\n大类、菜品（含图片）、打印机、营业统计",
                Font = F(20f), ForeColor = Palette.TextSub, AutoSize = false, Size = new Size(S(320), S(120)), Location = new Point(qx, S(420)) };
            inner.Controls.Add(lblQrTip);
            return pnl;
        }

        // 当前界面状态 → JSON，供手机后台初始化。
        internal string WebState()
        {
            // Builds plain dictionaries and lists, turns them into UTF-8 bytes with
            // WebServer.Json, and decodes them back to a string for the caller.
            var d = new Dictionary<string, object>();
            d["ok"] = true;

            var cats = new List<object>();
            foreach (var c in _categories) cats.Add(c);
            d["categories"] = cats;

            var dishes = new List<object>();
            foreach (var dd in _menu)
            {
                var o = new Dictionary<string, object>();
                // Money is sent as two-decimal text, so a price of 12.5 becomes "12.50". Sold is
                // also sent as text, while stock goes out as a number.
                o["name"] = dd.Name; o["cat"] = dd.Category; o["price"] = dd.Price.ToString("0.00");
                o["cost"] = dd.Cost.ToString("0.00");
                o["stock"] = dd.Stock; o["showWhenSoldOut"] = dd.ShowWhenSoldOut; o["sold"] = dd.Sold.ToString();
                o["desc"] = dd.Desc; o["img"] = dd.ImagePath; o["hot"] = dd.Hot; o["autoHot"] = dd.AutoHot; o["displayHot"] = dd.IsHot; o["tastes"] = dd.Tastes;
                dishes.Add(o);
            }
            d["dishes"] = dishes;
            d["nets"] = NetPrinters.Cached();

            var dev = new Dictionary<string, object>();
            // The raw SelectedIndex is sent, so an empty selection goes out as -1.
            dev["kMode"] = _cboKitchenMode.SelectedIndex;
            dev["kTarget"] = TargetName(_cboKitchenMode, _cboKitchenPort) ?? "";
            dev["kBaud"] = Convert.ToString(_cboKitchenBaud.SelectedItem);
            dev["cMode"] = _cboCustMode.SelectedIndex;
            dev["cTarget"] = TargetName(_cboCustMode, _cboCustPort) ?? "";
            dev["cBaud"] = Convert.ToString(_cboCustBaud.SelectedItem);
            // Only index 1 maps to "48". Index 0, an empty selection and any other index all map
            // to "32".
            dev["paper"] = _cboPaper.SelectedIndex == 1 ? "48" : "32";
            dev["footer"] = _txtFooter.Text;
            // Any stored value other than "0", including a missing key defaulting to "1", reads as
            // enabled.
            dev["displaySoundEnabled"] = Store.Get("DISPLAY_SOUND_ENABLED", "1") != "0";
            int displayVolume;
            // Unparseable volume text falls back to 100, then the value is clamped to 0..100. For
            // example "150" becomes 100 and "-5" becomes 0.
            if (!int.TryParse(Store.Get("DISPLAY_VOLUME", "100"), out displayVolume)) displayVolume = 100;
            dev["displayVolume"] = Math.Max(0, Math.Min(100, displayVolume));
            dev["kioskSoundEnabled"] = Store.Get("SAY_ON", "1") != "0";
            int kioskVolume;
            if (!int.TryParse(Store.Get("SAY_VOLUME", "100"), out kioskVolume)) kioskVolume = 100;
            dev["kioskVolume"] = Math.Max(0, Math.Min(100, kioskVolume));
            dev["adminQrVisible"] = Store.Get("ADMIN_QR_VISIBLE", "1") != "0";
            d["dev"] = dev;

            var ports = new List<object>();
            foreach (var p in Ports.List())
            {
                var o = new Dictionary<string, object>();
                o["name"] = p.Name; o["label"] = p.Description; o["bt"] = p.IsBluetooth; o["usb"] = p.IsUsb;
                ports.Add(o);
            }
            d["ports"] = ports;

            var prn = new List<object>();
            foreach (var name in PrinterIO.WindowsPrinters()) prn.Add(name);
            d["printers"] = prn;

            var modes = new List<object>();
            foreach (var m in ConnModes) modes.Add(m);
            d["modes"] = modes;

            // Prefers the shop info already held in memory and loads it from storage only when
            // none is held.
            ShopInfo shop = _shop != null ? _shop : ShopInfo.Load();
            var so = new Dictionary<string, object>();
            so["name"] = shop.Name; so["sub"] = shop.Sub; so["table"] = shop.Table; so["phone"] = shop.Phone; so["addr"] = shop.Address;
            d["shop"] = so;
            AdSettings ad = AdSettings.Load();
            var ado = new Dictionary<string, object>();
            ado["enabled"] = ad.Enabled; ado["customerDisplayEnabled"] = ad.CustomerDisplayEnabled; ado["idle"] = ad.IdleSeconds; ado["interval"] = ad.IntervalSeconds; ado["fit"] = ad.FitMode;
            var adImgs = new List<object>();
            foreach (var i in ad.Images) adImgs.Add(i);
            ado["images"] = adImgs;
            d["ads"] = ado;
            // Blocked() is called once and its result reused for the blocked field.
            bool blocked = Lic.Blocked();
            var lic = new Dictionary<string, object>();
            lic["code"] = MachineInfo.Code();
            lic["licensed"] = Lic.Licensed;
            lic["lifetime"] = Lic.IsLifetime;
            lic["trial"] = Lic.InFreeTrial;
            lic["isTrial"] = Lic.IsTrialLicense;
            lic["blocked"] = blocked;
            lic["expired"] = Lic.Expired;
            lic["warning"] = Lic.ExpirationWarningActive;
            lic["status"] = Lic.Status;
            lic["expire"] = Lic.Expire;
            lic["days"] = Lic.Days;
            lic["trialLeft"] = Lic.TrialLeft;
            lic["activated"] = Lic.LocalActivationOk;
            lic["activatedExpire"] = Lic.LocalExpire;
            lic["activatedDays"] = Lic.LocalDaysLeft;
            lic["authority"] = "license-server";
            lic["lastReport"] = Lic.LastReport;
            lic["lastError"] = Lic.LastError;
            d["lic"] = lic;
            d["backup"] = BackupService.State();
            var conn = new Dictionary<string, object>();
            conn["serverIp"] = WebServer.BestIP();
            int cp; if (!int.TryParse(Store.Get("WEB_PORT", "8080"), out cp)) cp = 8080;
            conn["serverPort"] = cp;
            conn["serverUrl"] = "http://" + WebServer.BestIP() + ":" + cp;
            conn["discoveryPort"] = DiscoveryService.Port;
            conn["clients"] = ClientRegistry.State();
            d["connection"] = conn;
            d["lang"] = Lang.Current;
            return Encoding.UTF8.GetString(WebServer.Json(d));
        }

        // 手机端保存 → 写回菜单 + 打印机设置（与本机保存流程相同）。
        internal string WebSave(string json)
        {
            // Steps run in a fixed order: categories, dishes, menu save, shop, ads, language,
            // device, then UI refresh. Each error return leaves the steps already done in place; a
            // shop-name error, for example, comes after the menu has been saved.
            var root = WebServer.Parse(json);
            // Keys are dish names compared without case, so "Tea" and "tea" meet the same local
            // record. Any load failure is swallowed and leaves the map empty.
            var oldDishes = new Dictionary<string, Dish>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var current = new List<Dish>();
                var currentCats = new List<string>();
                if (LocalDb.LoadMenu(current, currentCats)) { foreach (var d in current) oldDishes[d.Name] = d; }
            }
            catch { }
            // 1) 大类（新顺序与改名）
            var cats = new List<string>();
            // Names are trimmed, empty ones are dropped and repeats are removed with a
            // case-sensitive comparison. The first occurrence fixes each name's order.
            foreach (var c in AsList(root, "categories"))
            {
                string name = Convert.ToString(c).Trim();
                if (name.Length > 0 && !cats.Contains(name)) cats.Add(name);
            }
            // Rejects the request before anything is changed when no usable category remains.
            if (cats.Count == 0) return ErrJson("至少要有一个大类");

            // 2) 菜品（同名菜品沿用本机已有的库存与售罄显示设置）
            var all = new List<Dish>();
            foreach (var dd in AsList(root, "dishes"))
            {
                // Entries that are not JSON objects, or that have a blank name, are skipped
                // without error. Dishes with the same name are not merged.
                var o = dd as Dictionary<string, object>;
                if (o == null) continue;
                string name = WebServer.Str(o, "name").Trim();
                if (name.Length == 0)
                {
                    continue;
                }
                string cat = WebServer.Str(o, "cat");
                // The category is compared untrimmed, so any value not exactly in the cleaned
                // list, including one with spaces around it, moves the dish to the first category.
                if (!cats.Contains(cat)) cat = cats[0];
                decimal price = 0;
                // decimal.TryParse leaves 0 on failure, so unparseable prices and costs become 0,
                // and negative ones are raised to 0.
                decimal.TryParse(WebServer.Str(o, "price"), out price);
                if (price < 0) price = 0;
                decimal cost = 0;
                decimal.TryParse(WebServer.Str(o, "cost"), out cost);
                if (cost < 0) cost = 0;
                // A missing stock gives -1. Any value below -1 is pinned to -1, while 0 and above
                // are kept as posted.
                int stock = WebServer.Int(o, "stock", -1);
                if (stock < -1) stock = -1;
                bool showSoldOut = WebServer.Bool(o, "showWhenSoldOut");
                Dish old;
                // When a local dish has the same name ignoring case, its stock and sold-out
                // display setting win over the posted ones. For example, posted stock 5 with local
                // stock 2 keeps 2.
                if (oldDishes.TryGetValue(name, out old))
                {
                    stock = old.Stock;
                    showSoldOut = old.ShowWhenSoldOut;
                }
                int sold = 0;
                // An unparseable sold count becomes 0, and negative counts are raised to 0.
                int.TryParse(WebServer.Str(o, "sold"), out sold);
                if (sold < 0) sold = 0;

                var d = new Dish();
                d.Name = name; d.Category = cat; d.Price = price; d.Cost = cost; d.Stock = stock;
                d.ShowWhenSoldOut = showSoldOut;
                d.Sold = sold;
                d.Desc = WebServer.Str(o, "desc").Trim();
                d.ImagePath = WebServer.Str(o, "img").Trim();
                d.Hot = WebServer.Bool(o, "hot");
                d.Tastes = WebServer.Str(o, "tastes").Trim();
                all.Add(d);
            }
            // Tints and hot tags are applied to the new dishes before they enter the menu, and hot
            // tags are applied again after the save.
            Store.ApplyTints(all);
            Store.ApplyHotTags(all);

            // Clear then AddRange keeps the same list objects and swaps only their contents. The
            // in-memory menu is replaced before SaveMenu runs, so it holds the new data even when
            // the save fails.
            _categories.Clear();
            _categories.AddRange(cats);
            _menu.Clear();
            _menu.AddRange(all);
            if (!Store.SaveMenu(_menu, _categories)) return ErrJson("写入菜单失败，请检查目录权限");
            Store.ApplyHotTags(_menu);

            // 3) 门店信息（可选，缺省则保持原样）
            bool shopChanged = false;
            object shopV;
            // The shop section is optional. A missing key or a non-object value leaves the stored
            // shop info as it was.
            if (root.TryGetValue("shop", out shopV))
            {
                var so = shopV as Dictionary<string, object>;
                if (so != null)
                {
                    ShopInfo si = new ShopInfo();
                    si.Name = WebServer.Str(so, "name").Trim();
                    si.Sub = WebServer.Str(so, "sub").Trim();
                    si.Table = WebServer.Str(so, "table").Trim();
                    si.Phone = WebServer.Str(so, "phone").Trim();
                    si.Address = WebServer.Str(so, "addr").Trim();
                    // A blank store name is refused. Because the menu is already saved at this
                    // point, that menu change stays.
                    if (si.Name.Length == 0) return ErrJson("门店名称不能为空");
                    string serr;
                    if (!si.Save(out serr)) return ErrJson(Lang.Tr("门店信息保存失败：", "Failed to save store info: ") + serr);
                    ApplyShopInfo(si);
                    shopChanged = true;
                }
            }

            bool adsChanged = false;
            object adsV;
            if (root.TryGetValue("ads", out adsV))
            {
                var ao = adsV as Dictionary<string, object>;
                if (ao != null)
                {
                    // Starts from the stored ad settings and overwrites each field. Idle is
                    // clamped to 10..3600 with 60 when missing, and interval to 2..300 with 8. For
                    // example, idle 5 becomes 10.
                    AdSettings ad = AdSettings.Load();
                    ad.Enabled = WebServer.Bool(ao, "enabled");
                    ad.CustomerDisplayEnabled = WebServer.Bool(ao, "customerDisplayEnabled");
                    ad.IdleSeconds = Math.Max(10, Math.Min(3600, WebServer.Int(ao, "idle", 60)));
                    ad.IntervalSeconds = Math.Max(2, Math.Min(300, WebServer.Int(ao, "interval", 8)));
                    // Only the exact value "cover" selects cover; anything else, including a
                    // missing value, becomes "contain".
                    ad.FitMode = WebServer.Str(ao, "fit") == "cover" ? "cover" : "contain";
                    ad.Images.Clear();
                    // An image is skipped when its path is blank, its file is missing, its digest
                    // comes back empty, or its content matches an earlier one. Two names pointing
                    // at identical bytes keep only the first, and the path check also drops
                    // repeats that differ only in case.
                    var uniqueAdImages = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var a in AsList(ao, "images"))
                    {
                        string rel = Convert.ToString(a).Trim();
                        if (rel.Length == 0) continue;
                        string path = AdSettings.FullPath(rel);
                        if (!File.Exists(path)) continue;
                        string imageDigest = AdImageSha256(path);
                        if (imageDigest.Length == 0 || !uniqueAdImages.Add(imageDigest)) continue;
                        if (!ad.Images.Exists(delegate(string r) { return string.Equals(r, rel, StringComparison.OrdinalIgnoreCase); })) ad.Images.Add(rel);
                    }
                    if (!ad.Save()) return ErrJson("广告设置保存失败，请检查目录权限");
                    // Reloads the saved ads and hides a visible overlay. The slide timer takes
                    // seconds times 1000, so an interval of 8 becomes 8000.
                    _ads = AdSettings.Load();
                    if (_adOverlay != null && _adOverlay.Visible) HideAdOverlay();
                    if (_adSlideTimer != null) _adSlideTimer.Interval = Math.Max(2, _ads.IntervalSeconds) * 1000;
                    adsChanged = true;
                }
            }

            object langV;
            if (root.TryGetValue("lang", out langV))
            {
                // The language is always set, but ApplyLanguage runs only when the normalized
                // value differs from the current one.
                string nextLang = I18n.Normalize(Convert.ToString(langV));
                bool langChanged = nextLang != Lang.Current;
                Lang.Set(nextLang);
                if (langChanged) ApplyLanguage();
            }

            // 4) 硬件（可选）
            bool devChanged = false;
            object devV;
            // The device section is optional. A missing key or a non-object value leaves the combo
            // boxes as they are.
            if (root.TryGetValue("dev", out devV))
            {
                var dev = devV as Dictionary<string, object>;
                if (dev != null)
                {
                    ApplyDeviceFromWeb(dev);
                    devChanged = true;
                }
            }
            // Device settings are saved on every successful save, whether or not a device section
            // was posted.
            SaveDeviceSettings();

            // 收尾：清购物车、刷新界面
            _cart.Clear();
            RefreshCartBar();
            // The earlier empty-category check guarantees _categories[0] exists, so a removed
            // current category falls back to the first one.
            if (!_categories.Contains(_category)) _category = _categories[0];
            PopulateSidebar();
            ShowCategory(_category);
            object[] net;
            // The reply lists only the sections that changed. For example, 3 categories, 20 dishes
            // and a device section give "Saved: 3 categories, 20 dishes, printer settings".
            if (Lang.IsEn)
            {
                net = new object[]{"Saved: ", _categories.Count, " categories, ", _menu.Count,
                    " dishes", devChanged ? ", printer settings" : "", shopChanged ? ", store info" : "", adsChanged ? ", ad settings" : ""};
            }
            else
            {
                net = new object[]{"已保存：", _categories.Count, " 个大类、", _menu.Count,
                    " 个菜品", devChanged ? "、打印机设置" : "", shopChanged ? "、门店信息" : "", adsChanged ? "、广告设置" : ""};
            }
            return OkJson(string.Concat(net));
        }

        // 「切换中文/English」：设置终端机语言，可选重启各终端。
        internal string WebSetLanguage(string json)
        {
            // Sets and applies the language even when it is unchanged. Backup-panel refresh
            // failures are swallowed so the reply is still sent.
            var root = WebServer.Parse(json);
            string next = I18n.Normalize(WebServer.Str(root, "lang"));
            bool restart = WebServer.Bool(root, "restart");
            Lang.Set(next);
            ApplyLanguage();
            try { RefreshBackupLanguage(); RefreshBackupPanel(); } catch { }

            var res = new Dictionary<string, object>();
            res["ok"] = true;
            res["lang"] = Lang.Current;
            res["voiceLang"] = I18n.VoiceLocale(Lang.Current);
            res["restarting"] = restart;
            if (restart)
            {
                // The pairs returned by Trigger are copied into the reply by key, so they can
                // overwrite earlier entries. The "msg" set afterwards always wins. ScheduleRestart
                // receives 2800 only after the reply has been built.
                var clients = TerminalRestartSignal.Trigger();
                foreach (var kv in clients) res[kv.Key] = kv.Value;
                res["msg"] = Lang.Tr("语言已更新，终端服务器将先重启，其他终端随后重启",
                    "Language updated. The terminal server will restart first, then the other clients.");
                ScheduleRestart(2800);
            }
            else
            {
                // Without a restart, TerminalRestartSignal adds its own entries to the reply
                // instead of triggering anything.
                TerminalRestartSignal.AddTo(res);
                res["msg"] = Lang.Tr("终端机语言已更新", "Terminal language updated");
            }
            return Encoding.UTF8.GetString(WebServer.Json(res));
        }

        // 供网页写回硬件设置
        private void ApplyDeviceFromWeb(Dictionary<string, object> dev)
        {
            // _applyingWeb stays true while the combos change and is reset in finally, even if a
            // step throws. Modes are set first because SelectTarget reads the mode combo's index.
            // RefreshPorts runs next, so targets are matched against the port items present after
            // it.
            _applyingWeb = true;
            try
            {
                // Out-of-range modes become 0. When the key is missing, the kitchen defaults to
                // mode 0 and the customer printer to mode 1.
                _cboKitchenMode.SelectedIndex = ClampMode(WebServer.Int(dev, "kMode", 0));
                _cboCustMode.SelectedIndex = ClampMode(WebServer.Int(dev, "cMode", 1));
                RefreshPorts();
                SelectTarget(_cboKitchenMode, _cboKitchenPort, WebServer.Str(dev, "kTarget"));
                SelectTarget(_cboCustMode, _cboCustPort, WebServer.Str(dev, "cTarget"));
                SelectBaud(_cboKitchenBaud, WebServer.Str(dev, "kBaud"));
                SelectBaud(_cboCustBaud, WebServer.Str(dev, "cBaud"));
                // "48" selects index 1; any other value selects index 0.
                _cboPaper.SelectedIndex = WebServer.Str(dev, "paper") == "48" ? 1 : 0;
                string footer = WebServer.Str(dev, "footer");
                // An empty footer keeps the current text, so a footer cannot be cleared from the
                // web page.
                if (footer.Length > 0) _txtFooter.Text = footer;
                ApplySoundSettingsFromWeb(dev);
            }
            finally { _applyingWeb = false; }
        }

        private void ApplySoundSettingsFromWeb(Dictionary<string, object> dev)
        {
            // Only keys present in the request are written. The whole config is loaded, changed
            // and saved back, so absent keys keep their stored values.
            if (dev == null) return;
            Dictionary<string, string> cfg = Store.LoadConfig();
            if (dev.ContainsKey("displaySoundEnabled")) cfg["DISPLAY_SOUND_ENABLED"] = WebServer.Bool(dev, "displaySoundEnabled") ? "1" : "0";
            // Volumes are clamped to 0..100, with 100 when the value is missing, before being
            // stored as text. For example 120 is stored as "100".
            if (dev.ContainsKey("displayVolume")) cfg["DISPLAY_VOLUME"] = Math.Max(0, Math.Min(100, WebServer.Int(dev, "displayVolume", 100))).ToString();
            if (dev.ContainsKey("kioskSoundEnabled")) cfg["SAY_ON"] = WebServer.Bool(dev, "kioskSoundEnabled") ? "1" : "0";
            if (dev.ContainsKey("kioskVolume")) cfg["SAY_VOLUME"] = Math.Max(0, Math.Min(100, WebServer.Int(dev, "kioskVolume", 100))).ToString();
            // The admin-QR flag is written to config and also mirrored into the checkbox when that
            // exists. UpdateAdminQrVisibility runs after every save, even when no key was present.
            if (dev.ContainsKey("adminQrVisible")) { bool visible = WebServer.Bool(dev, "adminQrVisible"); cfg["ADMIN_QR_VISIBLE"] = visible ? "1" : "0"; if (_chkAdminQr != null) _chkAdminQr.Checked = visible; }
            Store.SaveConfig(cfg);
            UpdateAdminQrVisibility();
        }

        internal string WebTestKioskSound()
        {
            // Reads the stored switch and volume, not the request body. Only "0" means off, and an
            // unparseable volume counts as 100.
            var res = new Dictionary<string, object>();
            if (Store.Get("SAY_ON", "1") == "0")
            {
                res["ok"] = false; res["msg"] = Lang.Tr("终端点餐机声音开关已关闭", "Kiosk sound is turned off");
                return Encoding.UTF8.GetString(WebServer.Json(res));
            }
            int volume;
            if (!int.TryParse(Store.Get("SAY_VOLUME", "100"), out volume)) volume = 100;
            // A zero or negative volume returns ok=false without playing anything.
            if (volume <= 0)
            {
                res["ok"] = false; res["msg"] = Lang.Tr("终端点餐机音量为 0", "Kiosk volume is 0");
                return Encoding.UTF8.GetString(WebServer.Json(res));
            }
            // The reply's ok=true only means the call to SayPaymentSuccess returned.
            Speech.SayPaymentSuccess(Lang.Current);
            res["ok"] = true; res["msg"] = Lang.Tr("已在终端点餐机播放测试提示音", "Test prompt is playing on the kiosk");
            return Encoding.UTF8.GetString(WebServer.Json(res));
        }

        private static List<object> AsList(Dictionary<string, object> d, string key)
        {
            // Returns an empty list for a null map, a missing key, a null value or a
            // non-enumerable value. Strings are refused because a string is itself enumerable and
            // would otherwise yield one entry per character.
            var r = new List<object>();
            object v;
            if (d == null || !d.TryGetValue(key, out v) || v == null) return r;
            if (v is string) return r;
            var en = v as System.Collections.IEnumerable;
            if (en == null) return r;
            foreach (var x in en) r.Add(x);
            return r;
        }

        private static int ClampMode(int v)
        {
            // Keeps 0..3 and maps everything else to 0. For example -1 and 4 both become 0.
            return v < 0 || v > 3 ? 0 : v;
        }

        // 在下拉框里找到目标（模式 3 直接填入，模式 2 按名称，其余按串口名）
        private void SelectTarget(ComboBox modeCb, ComboBox targetCb, string want)
        {
            // Does nothing for an empty wanted value. A null mode combo counts as mode 0. Mode 3
            // writes the value directly into the combo's text.
            if (string.IsNullOrEmpty(want) || targetCb == null) return;
            int mode = modeCb == null ? 0 : modeCb.SelectedIndex;
            if (mode == 3) { targetCb.Text = want; return; }
            for (int i = 0; i < targetCb.Items.Count; i++)
            {
                // Mode 2 compares each item's text. Modes 0 and 1 compare ComPortInfo.Name, and
                // items of any other type yield null and never match. With no match, the current
                // selection stays.
                string c = mode >= 2 ? Convert.ToString(targetCb.Items[i]) : (targetCb.Items[i] is ComPortInfo ? ((ComPortInfo)targetCb.Items[i]).Name : null);
                if (c == want) { targetCb.SelectedIndex = i; return; }
            }
        }

        private static void SelectBaud(ComboBox cb, string want)
        {
            // Matches item text exactly. When no item matches, the current baud selection stays.
            if (string.IsNullOrEmpty(want) || cb == null) return;
            for (int i = 0; i < cb.Items.Count; i++)
                if (Convert.ToString(cb.Items[i]) == want) { cb.SelectedIndex = i; return; }
        }

        internal string WebCashierPrinterState()
        {
            // A printer-only subset of WebState: the same modes, ports, printers and device combo
            // values, without the sound, QR, menu, license or connection fields.
            var d = new Dictionary<string, object>();
            d["ok"] = true;
            var modes = new List<object>();
            foreach (var m in ConnModes) modes.Add(m);
            d["modes"] = modes;
            var ports = new List<object>();
            foreach (var p in Ports.List())
            {
                var o = new Dictionary<string, object>();
                o["name"] = p.Name; o["label"] = p.Description; o["bt"] = p.IsBluetooth; o["usb"] = p.IsUsb;
                ports.Add(o);
            }
            d["ports"] = ports;
            var prn = new List<object>();
            foreach (string name in PrinterIO.WindowsPrinters())
            {
                prn.Add(name);
            }
            d["printers"] = prn;
            var nets = new List<object>();
            // The string loop variable casts each cached entry to string, so any non-string entry
            // would throw InvalidCastException.
            foreach (string n in NetPrinters.Cached())
            {
                nets.Add(n);
            }
            d["nets"] = nets;
            var dev = new Dictionary<string, object>();
            dev["kMode"] = _cboKitchenMode.SelectedIndex;
            dev["kTarget"] = TargetName(_cboKitchenMode, _cboKitchenPort) ?? "";
            dev["kBaud"] = Convert.ToString(_cboKitchenBaud.SelectedItem);
            dev["cMode"] = _cboCustMode.SelectedIndex;
            dev["cTarget"] = TargetName(_cboCustMode, _cboCustPort) ?? "";
            dev["cBaud"] = Convert.ToString(_cboCustBaud.SelectedItem);
            dev["paper"] = _cboPaper.SelectedIndex == 1 ? "48" : "32";
            dev["footer"] = _txtFooter.Text;
            d["dev"] = dev;
            return Encoding.UTF8.GetString(WebServer.Json(d));
        }
    }
}
