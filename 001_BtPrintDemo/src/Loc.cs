/*
 * Translates WinForms captions between Chinese and English from one hard-coded Chinese-to-English
 * table, built once into a static dictionary along with a reverse English-to-Chinese map. Apply
 * walks a control tree. For each caption, Swap first recovers the Chinese source, either from the
 * cached original or by reverse lookup when the control already shows English. It returns that
 * Chinese text when Lang.Current is "zh"; otherwise it returns a pattern-based special
 * translation, a table entry, or the text unchanged, passed to I18n.T with the Chinese key. Disp
 * only does the table lookup, for strings already known to be Chinese. Control and column
 * originals are cached per instance, so Apply can run again after each language switch.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace BtPrintDemo
{
    /// <summary>
    /// Interface text for Chinese / English.
    ///
    /// To translate something: add it to Build() below, put the Chinese on one side and the
    /// English on the other. The English string also maps back to its Chinese source,
    /// so a control that is already showing English can be switched back.
    /// </summary>
    public static class Loc
    {
        /// <summary>Translate text that is already Chinese (an enum label, a radio item).</summary>
        public static string Disp(string zh)
        {
            // Null and empty input is returned as is, so callers get back exactly what they
            // passed.
            if (string.IsNullOrEmpty(zh)) return zh;
            string en;
            // TryGetValue leaves en null on a miss, and the next line then falls back to the
            // Chinese text itself, so an unlisted label is passed as both the key and the English
            // default.
            Zh2En.TryGetValue(zh, out en);
            // Unlike Swap, this path does no reverse lookup, no special patterns and no check of
            // Lang.Current of its own; I18n.T receives the current language, the Chinese key and
            // the fallback. So "已选 0 件" here uses its table entry "0 selected".
            return I18n.T(Lang.Current, zh, string.IsNullOrEmpty(en) ? zh : en);
        }

        /// <summary>
        /// Recovers the Chinese key for a caption that may currently show either language; Swap
        /// calls it before every lookup.
        /// </summary>
        private static string ChineseSource(string text)
        {
            // Empty or null text has no key and is handed back unchanged.
            if (string.IsNullOrEmpty(text)) return text;
            // A string that is already a Chinese key is kept as is, so a Chinese caption is never
            // rewritten through the reverse map.
            if (Zh2En.ContainsKey(text)) return text;
            string zh;
            // English text found in the reverse map returns its Chinese source, e.g. "Sign In"
            // gives "登 录"; text in neither map (user data, numbers) passes through unchanged.
            return En2Zh.TryGetValue(text, out zh) ? zh : text;
        }

        /// <summary>
        /// Covers captions that cannot be looked up by exact text, returning null when no pattern
        /// applies.
        /// </summary>
        private static string SpecialTranslate(string zh)
        {
            // Null, not the input, means "no special case" to Swap, which then falls through to
            // the table.
            if (string.IsNullOrEmpty(zh)) return null;
            // Long multi-line notes are matched by a distinctive fragment rather than exact text,
            // so differences in line breaks or wording around the fragment still match; each hit
            // returns a shorter English note through Lang.Tr with a fixed key. Because the test is
            // Contains, the one-sentence entry starting "顾客扫码后可以选堂食" in Build also lands on the
            // combined note below when shown through Swap.
            if (zh.Contains("商户需自行") && zh.Contains("微信支付"))
                return Lang.Tr("支付设置说明",
                    "Notes: The merchant must enable and download credentials from WeChat Pay / Alipay. This app calls providers directly without a third-party relay. Private keys stay only in data\\keys\\; settings live in data\\config.txt. Without payment configured, ordering still prints receipts and records sales.");
            if (zh.Contains("备份的是门店业务数据"))
                return Lang.Tr("备份恢复说明",
                    "Backs up store business data only, not program files. Includes store/device settings, payment/API configuration, menu, dish images, ad images and sales orders. The license file is excluded; the license state remains unchanged after restore.");
            if (zh.Contains("云端只做订单中转"))
                return Lang.Tr("云端订单中转说明",
                    "The cloud only relays orders; the menu, orders and sales data stay on this machine. First use: add the device in the cloud admin, enter its ID and secret here, then publish the menu and download the QR code.");
            if (zh.Contains("顾客扫码后可以选堂食"))
                return Lang.Tr("微信点餐说明",
                    "Customers can choose dine-in with a table number or takeaway with a delivery address. Paid orders are pulled every 5 seconds and printed on the current kitchen and customer printers. Real WeChat Pay requires a Mini Program AppID, WeChat Pay merchant number and certificates; the cloud currently defaults to demo payment.");
            // Handles the live selection counter, whose number changes and so cannot be a table
            // key.
            if (zh.StartsWith("已选 ") && zh.EndsWith(" 件"))
            {
                int n;
                // Substring drops the 3-char prefix "已选 " and the 2-char suffix " 件": for "已选 12
                // 件" (length 7) it takes Substring(3, 2) = "12" and returns Lang.T("selected",
                // 12). If the middle is not an integer, the method falls through to null.
                if (int.TryParse(zh.Substring(3, zh.Length - 5).Trim(), out n)) return Lang.T("selected", n);
            }
            return null;
        }

        /// <summary>Translate a caption for the current language.</summary>
        private static string Swap(string s)
        {
            // Empty captions have nothing to translate and are returned unchanged.
            if (string.IsNullOrEmpty(s)) return s;
            string zhSrc = ChineseSource(s);
            if (Lang.Current == "zh") return zhSrc; // restore the original Chinese
            // Special patterns run before the table, so for "已选 0 件" the formatted counter wins
            // over the table's "0 selected".
            string special = SpecialTranslate(zhSrc);
            if (special != null) return special;
            string en;
            // On a miss zhSrc and s are the same string, since ChineseSource only changes text it
            // finds in a map; the caption then passes through as its own English default.
            if (!Zh2En.TryGetValue(zhSrc, out en)) en = s; // keep original when unknown
            // I18n.T gets the language, the Chinese key and the table English as default.
            return I18n.T(Lang.Current, zhSrc, en);
        }

        /// <summary>
        /// Walk a control tree and translate each control's cached original caption.
        /// </summary>
        public static void Apply(Control root)
        {
            // A null root is ignored, so callers can pass an optional container.
            if (root == null) return;
            ApplyOne(root);
            // Pre-order recursion: the parent is handled before its children, and every nested
            // container (panels, tab pages, group boxes) is reached, not only direct children.
            foreach (Control child in root.Controls) Apply(child);
        }

        /// <summary>
        /// Handles one control's own caption, column headers or strip items without descending;
        /// Apply does the recursion.
        /// </summary>
        private static void ApplyOne(Control c)
        {
            // Only these caption-bearing types have their Text rewritten; a TextBox or other input
            // control falls through the later checks and is left untouched.
            if (c is Form || c is Label || c is ButtonBase || c is RoundButton ||
                c is GroupBox || c is TabPage || c is LinkLabel || c is CheckBox || c is RadioButton)
            {
                string src;
                // The first Text seen for a control is cached and reused on every later call, so
                // each switch starts from that caption rather than from a previous translation;
                // text assigned later is not picked up while the cached entry exists.
                if (!Originals.TryGetValue(c, out src)) { src = c.Text; Originals[c] = src; }
                string want = Swap(src);
                // Text is assigned only when it differs, so an unchanged caption does not raise
                // TextChanged or trigger relayout.
                if (want != c.Text) c.Text = want;
                return;
            }

            // Grids need separate handling because their captions live in column headers and
            // cells, not in the control's Text.
            DataGridView grid = c as DataGridView;
            if (grid != null)
            {
                foreach (DataGridViewColumn col in grid.Columns)
                {
                    string src;
                    // Column headers use the same first-seen cache, keyed by the column instance.
                    if (!ColumnOriginals.TryGetValue(col, out src)) { src = col.HeaderText; ColumnOriginals[col] = src; }
                    string want = Swap(src);
                    if (want != col.HeaderText) col.HeaderText = want;
                }
                foreach (DataGridViewRow row in grid.Rows)
                {
                    // The placeholder row for entering a new record holds no real values and is
                    // skipped.
                    if (row.IsNewRow) continue;
                    foreach (DataGridViewCell cell in row.Cells)
                    {
                        // Only button cells are rewritten; other cells hold menu or order data
                        // that must stay as entered.
                        if (!(cell is DataGridViewButtonCell)) continue; // button labels in cells
                        // Button labels are not cached. Convert.ToString turns a null Value into
                        // an empty string, and Swap relies on En2Zh to map an already-English
                        // label back: a cell showing "Delete" resolves to the key "删除" before
                        // translating.
                        string begin = Convert.ToString(cell.Value);
                        string want = Swap(begin);
                        // An empty result is not written back, so a blank cell stays as it was.
                        if (!string.IsNullOrEmpty(want) && want != begin) cell.Value = want;
                    }
                }
                // Forces a repaint so the new headers and labels show without waiting for another
                // redraw.
                grid.Invalidate();
                return;
            }

            ToolStrip ts = c as ToolStrip;
            if (ts != null)
            {
                // Only top-level strip items are translated, from their current Text with no
                // cache; this works because Swap resolves English back to the Chinese key.
                // Drop-down sub-items are not visited here.
                foreach (ToolStripItem it in ts.Items)
                {
                    string want = Swap(it.Text);
                    if (want != it.Text) it.Text = want;
                }
                return;
            }

            // No text is changed for combo boxes; owner-drawn ones translate in their draw
            // handler, so invalidating them is enough, and standard combo boxes are left as they
            // are.
            ComboBox cb = c as ComboBox;
            if (cb != null)
            {
                // Owner-drawn items are translated while drawing; repaint them.
                if (cb.DrawMode == DrawMode.OwnerDrawFixed || cb.DrawMode == DrawMode.OwnerDrawVariable)
                    cb.Invalidate();
            }
        }

        /// <summary>
        /// Builds En2Zh so that English already on screen can be traced back to its Chinese key.
        /// </summary>
        private static Dictionary<string, string> Reverse()
        {
            var d = new Dictionary<string, string>();
            foreach (var kv in Zh2En)
                if (!d.ContainsKey(kv.Value)) d[kv.Value] = kv.Key;
            return d;
        }

        /// <summary>zh => en. Keep the Chinese on the left exactly as it appears in the UI.</summary>
        private static Dictionary<string, string> Build()
        {
            // Entries use the indexer, so a key written twice (such as "重新载入" or "授权服务器地址")
            // overwrites its earlier value instead of throwing. This keeps Build from failing
            // inside static initialisation.
            var d = new Dictionary<string, string>();

            d["后台登录"] = "Admin Login";
            d["请输入管理密码"] = "Enter admin password";
            d["登 录"] = "Sign In";
            d["返回点餐"] = "Back to Menu";
            d["忘记密码？"] = "Forgot your password?";
            d["密码错误，请重试"] = "Wrong password, please try again";
            d["密码不能为空"] = "Password cannot be empty";
            d["后台密码已更新"] = "Admin password updated";
            d["后台密码"] = "Admin Password";
            d["保存密码"] = "Save Password";
            d["默认密码 123456，建议改成只有店长知道的密码。"] = "Default password is 123456. Please change it to something only the manager knows.";
            // Several short entries share a line; each key must match the UI text exactly,
            // including full-width punctuation, inner spaces as in "登 录", and \r\n line breaks.
            d["返回"] = "Back"; d["后台管理"] = "Admin";
            d["保存到本机"] = "Save"; d["取消"] = "Cancel"; d["确认"] = "OK"; d["保存"] = "Save"; d["刷新"] = "Refresh";
            d["清除"] = "Clear"; d["测试"] = "Test"; d["就绪"] = "Ready"; d["停止"] = "Stop";
            d["打开输出目录"] = "Open Output Folder"; d["重新载入"] = "Reload"; d["删除选中"] = "Delete Selected";
            d["删除"] = "Delete"; d["更新终端机语言"] = "Update Terminal Language";
            d["终端机语言已更新"] = "Terminal language updated";
            d["改完点右上角「保存到本机」"] = "Click Save (top right) when done";
            d["复制地址"] = "Copy Address";
            d["授权文件异常"] = "License file error";
            d["授权文件异常，请联系管理员"] = "License file error. Please contact the administrator.";
            d["授权信息已更新"] = "License information updated";
            d["填写授权申请"] = "Fill License Request";
            d["刷新状态"] = "Refresh Status";
            d["启用顾客大屏广告"] = "Enable customer display ads";
            d["例如：https://order.example.com"] = "e.g. https://order.example.com";
            d["例如：SH001"] = "e.g. SH001";
            d["从云端后台复制"] = "Copy from cloud admin";
            d["例如：A01,A02,A03,A04"] = "e.g. A01,A02,A03,A04";
            d["未配置或未启用。"] = "Not configured or disabled.";
            // Used only through Disp; Swap sends this counter text to SpecialTranslate first.
            d["已选 0 件"] = "0 selected";
            d["⚠ 授权文件缺失或异常 · 当前禁止下单"] = "⚠ License file missing or invalid - ordering is disabled";
            d["点「提交订单」后弹出收款二维码\r\n微信 / 支付宝 扫码，或用扫码枪扫顾客付款码"] = "Tap Place Order to get the payment QR code.\r\nScan with WeChat / Alipay, or scan the customer's pay code.";
            d["大类管理"] = "Categories"; d["菜品管理"] = "Dishes"; d["设备设置"] = "Devices";
            d["网络后台"] = "Network"; d["复制访问地址"] = "Copy Address";
            d["已复制访问地址"] = "Address copied"; d["当前没有可复制的访问地址"] = "No address to copy"; d["复制失败："] = "Copy failed: ";
            d["营业统计"] = "Sales"; d["支付设置"] = "Payment"; d["门店信息"] = "Store Info"; d["小票设置"] = "Receipts";
            d["＋ 新增大类"] = "+ Add Category"; d["新增大类"] = "Add Category"; d["大类名称"] = "Category Name";
            d["＋ 新增菜品"] = "+ Add Dish"; d["新增菜品"] = "Add Dish"; d["设为辣度菜"] = "Mark Spicy";
            d["取消辣度"] = "Clear Spicy"; d["清除选中行的图片"] = "Clear Image"; d["菜品名称"] = "Dish Name";
            d["热销"] = "Hot"; d["大类"] = "Category"; d["单价"] = "Price"; d["月售"] = "Sold";
            d["描述"] = "Description"; d["描述 / 口味"] = "Description / Taste"; d["口味(逗号分隔)"] = "Taste (comma sep.)";
            d["图片"] = "Image"; d["图片操作"] = "Image"; d["选图"] = "Pick Image";
            d["换图"] = "Change Image"; d["图片丢失"] = "Image Missing";
            d["厨房打印机"] = "Kitchen Printer"; d["顾客小票打印机（终端机）"] = "Receipt Printer (Terminal)";
            d["连接方式"] = "Connection"; d["目标（端口或打印机）"] = "Target (port / printer)"; d["波特率"] = "Baud Rate";
            d["厨房单"] = "Kitchen slip"; d["顾客小票"] = "Customer receipt";
            d["测试厨房单"] = "Test Kitchen Slip"; d["测试顾客小票"] = "Test Receipt";
            d["纸宽"] = "Paper Width"; d["小票尾注"] = "Receipt Footer"; d["两张一起测试"] = "Test Both";
            d["58mm (32字符)"] = "58mm (32 chars)"; d["80mm (48字符)"] = "80mm (48 chars)";
            d["网络打印机 (WiFi/网口)"] = "Network Printer (WiFi/LAN)";
            d["[模拟] 写入文件 out\\receipt.bin"] = "[Simulated] Write to out\\receipt.bin"; d["导出为WPS PDF"] = "Export to WPS PDF";
            d["蓝牙 SPP"] = "Bluetooth SPP"; d["USB 虚拟串口"] = "USB Virtual Serial"; d["USB 打印机驱动"] = "USB Printer Driver";
            d["自助点餐机 (1080x1920 竖屏)"] = "自助点餐机 (1080x1920 竖屏)";
            d["服务状态"] = "Service Status";
            d["○ 已停止"] = "○ Stopped"; d["○ 已停止（下面的地址需先启动服务才能访问）"] = "○ Stopped (start the service to use the URL below)";
            d["● 运行中"] = "● Running";
            d["服务未启动"] = "Service not started"; d["访问地址（手机 / 电脑连同一个局域网）"] = "Access URL (phone / PC on the same LAN)";
            d["服务端口"] = "Port"; d["启动 / 重启"] = "Start / Restart";
            d["微信扫一扫 · 打开手机后台"] = "Scan to open phone admin";
            // Multi-line keys include the exact \r\n sequences of the label text; a caption
            // differing in any character misses the table and stays Chinese.
            d["手机连上与终端机同一个 WiFi，用微信「扫一扫」右侧二维码即可打开后台；\r\n也可以直接在浏览器输入上面的地址。登录用与终端机相同的后台密码。\r\n打不开时依次检查：① 是否同一 WiFi  ② 终端机防火墙是否放行该端口  ③ 端口是否被占用。"] = "Connect your phone to the same WiFi as the terminal, then scan the QR code on the right with WeChat.\r\nYou can also type the URL above into any browser. Sign in with the same admin password.\r\nIf it does not open, check: 1) same WiFi  2) the terminal firewall allows this port  3) the port is free.";
            d["扫码后输入后台密码，即可管理\r\n大类、菜品（含图片）、打印机、营业统计"] = "Scan, then sign in with the admin password to manage\r\ncategories, dishes (with photos), printers and sales.";
            d["刷新数据"] = "Refresh";
            d["今日"] = "Today"; d["本周"] = "This Week"; d["本月"] = "This Month";
            d["热销菜品（本月 Top 8）"] = "Top Dishes (This Month, Top 8)"; d["支付方式（本月）"] = "Payment Methods (This Month)";
            d["本月还没有订单"] = "No orders this month yet";

            d["微信支付（APIv3 直连商户）"] = "WeChat Pay (APIv3 direct merchant)"; d["启用微信支付"] = "Enable WeChat Pay";
            d["商户号 mchid"] = "Merchant ID (mchid)"; d["AppID（绑定的小程序/公众号）"] = "AppID (mini program / official account)";
            d["商户证书序列号"] = "Merchant certificate serial no."; d["APIv3 密钥（32 位）"] = "APIv3 key (32 chars)";
            d["商户私钥 apiclient_key.pem"] = "Merchant private key (apiclient_key.pem)";
            d["微信支付平台公钥（验签用）"] = "WeChat Pay platform public key (verify)";
            d["回调地址 notify_url（可留空）"] = "Notify URL (optional)";
            d["选择 私钥"] = "Choose Key File"; d["选择 平台公钥"] = "Choose Platform Key";
            d["支付宝（当面付）"] = "Alipay (Face to Face)"; d["启用支付宝"] = "Enable Alipay";
            d["应用私钥（RSA2）"] = "App private key (RSA2)"; d["选择 应用私钥"] = "Choose App Key";
            d["支付宝公钥"] = "Alipay public key"; d["选择 支付宝公钥"] = "Choose Alipay Key";
            d["未选择"] = "Not selected"; d["保存并本地校验"] = "Save & Validate";
            // Through Swap this note is replaced by the shorter SpecialTranslate text, since it
            // contains both matched fragments; the full English here is what Disp and the reverse
            // map use.
            d["说明：\r\n· 商户需自行在微信支付 / 支付宝开放平台开通并下载密钥，本程序只做直连调用，不经过任何第三方中转。\r\n· 微信：在「商户平台 → API安全」申请 APIv3 密钥 与 商户 API 证书（apiclient_key.pem）。\r\n· 支付宝：在开放平台用工具生成 RSA2 密钥，上传应用公钥，下载「支付宝公钥」。\r\n· 私钥只保存在本机 data\\keys\\ 目录，不会外传；配置项存 data\\config.txt。\r\n· 未接支付时，点餐流程照常出票（现金/模拟支付），不影响营业。"] = "Notes:\r\n· The merchant must enable and download credentials from WeChat Pay / Alipay open platform. This app calls them directly and never goes through a third party.\r\n· WeChat: apply for the APIv3 key and merchant API certificate (apiclient_key.pem) in Merchant Platform -> API Security.\r\n· Alipay: generate an RSA2 key pair with the official tool, upload the app public key, then download the Alipay public key.\r\n· Private keys are stored only on this machine under data\\keys\\ and are never uploaded; settings live in data\\config.txt.\r\n· Without payment configured, ordering still prints receipts (cash / simulated payment) and sales are recorded.";

            d["微信点餐"] = "WeChat Ordering";
            d["云端服务器地址"] = "Cloud Server URL"; d["设备编号"] = "Device ID"; d["设备密钥"] = "Device Secret";
            d["可选桌号（逗号分隔）"] = "Table list (comma-separated)";
            d["启用微信点餐订单接收"] = "Enable WeChat order receiving";
            d["保存设置"] = "Save Settings"; d["发布菜单到云端"] = "Publish Menu to Cloud";
            d["生成并下载二维码"] = "Generate & Download QR"; d["立即接收订单"] = "Check Orders Now";
            d["微信点餐二维码"] = "WeChat Ordering QR";
            d["顾客扫码后可以选堂食并手选桌号，也可以点外卖并填写收货地址。"] = "Customers can choose dine-in with a table number, or takeaway with a delivery address.";
            d["订单支付成功后由本机每 5 秒自动拉取，并调用当前厨房打印机和顾客小票打印机出票。"] = "Paid orders are pulled every 5 seconds and printed on the configured kitchen and customer printers.";
            d["真实微信支付需要小程序 AppID、微信支付商户号和证书；当前云端默认是演示支付模式。"] = "Real WeChat Pay requires a Mini Program AppID, WeChat Pay merchant account and certificates. The cloud currently defaults to demo payment.";
            d["关闭软件"] = "Close";

            d["备份恢复"] = "Backup & Restore"; d["备份与恢复"] = "Backup & Restore"; d["自动备份"] = "Automatic Backup";
            d["打开自动备份目录"] = "Open Backup Folder"; d["手动备份到这台电脑"] = "Manual Backup to This Computer";
            d["从备份文件恢复"] = "Restore from Backup File"; d["保存业务数据备份"] = "Save Data Backup";
            d["选择备份文件"] = "Choose Backup File";
            // Through Swap this is likewise superseded by the "备份的是门店业务数据" match.
            d["备份的是门店业务数据，不包含程序文件。\r\n包含：门店与设备设置、支付/API 接口配置、菜单、菜品图片、广告图片、营业订单数据。"] = "Backs up store business data only, not program files.\r\nIncludes store/device settings, payment/API configuration, menu, dish images, ad images and sales orders.";
            d["· 终端机手动备份会弹出保存位置，可保存到当前电脑的任意目录。\r\n· 网页后台备份会下载到登录网页后台的电脑；恢复也从该电脑选择备份文件。\r\n· 自动备份保存在终端机的 backups 目录，恢复后程序会自动重启并重新载入数据。"] = "· Terminal manual backup asks where to save it on the current computer.\r\n· Web admin backup downloads to the computer that opened the page; restore also chooses the file from that computer.\r\n· Automatic backups are stored in the terminal's backups folder. After restore, the app restarts automatically.";

            d["这里改完，顾客端顶栏和小票抬头会立刻跟着变。"] = "Changes here update the customer screen and receipt header immediately.";
            d["界面语言 / Language"] = "Language";
            d["门店名称（招牌名）"] = "Store name (signboard)"; d["分店 / 机器名"] = "Branch / machine name";
            d["桌号 / 取餐号"] = "Table / pickup no."; d["联系电话（可留空）"] = "Phone (optional)";
            d["门店地址（可留空）"] = "Address (optional)"; d["保存门店信息"] = "Save Store Info";
            d["说明：\r\n· 门店名称显示在顾客端顶栏和小票最上方；分店名显示在小票抬头下面。\r\n· 桌号会印在小票上（厨房单会放大显示），改这里就不用改代码。\r\n· 电话和地址填了才会印在小票上，留空则不印。"] = "Notes:\r\n· The store name shows on the customer screen and at the top of the receipt; the branch name shows under the receipt header.\r\n· The table no. is printed on the receipt (large on the kitchen slip). Change it here instead of in code.\r\n· Phone and address are printed only when filled in.";

            d["顾客小票（终端机上的那张）"] = "Customer Receipt (printed at the terminal)";
            d["厨房制作单（后厨那张）"] = "Kitchen Slip (back of house)";
            d["抬头文字"] = "Header text"; d["底部备注"] = "Footer note"; d["显示内容"] = "Show on receipt";
            d["保存小票设置"] = "Save Receipt Settings";
            d["门店名 / 地址 / 电话"] = "Store name / address / phone";
            d["二维码（需先在设备设置里配订单查询地址）"] = "QR code (configure the order query URL in Device Settings first)";
            d["桌号（放大显示）"] = "Table no. (large)"; d["合计件数"] = "Total items";
            d["说明：菜品明细、单价、合计这些「必要的账目信息」不做开关（打出来才是一张完整小票）；\r\n可自定义的是抬头、要显示哪些信息、以及底部备注。底部备注支持多行，每行会单独印一行。"] = "Notes: line items, unit price and total are always printed (a receipt is only complete with them).\r\nYou can customise the header, which fields to show, and the footer. The footer supports multiple lines, one line each.";

            d["单号"] = "Order No"; d["时间"] = "Time"; d["桌号"] = "Table"; d["支付方式"] = "Payment"; d["件数"] = "Items";
            d["扫码支付"] = "Scan to Pay"; d["扫码支付(模拟)"] = "Scan to Pay (sim)"; d["微信支付"] = "WeChat Pay";
            d["支付宝"] = "Alipay"; d["现金"] = "Cash"; d["银联卡"] = "UnionPay"; d["银行卡"] = "Bank Card";
            d["云闪付"] = "UnionPay QuickPass";
            d["会员卡"] = "Member Card";

            d["厨房机走蓝牙：连接方式选「蓝牙 SPP」→ 目标选带 [蓝牙SPP] 的 COM。\r\n终端机走 USB：若装了 USB 转串口驱动（CH340/Prolific 等）选「USB 虚拟串口」；\r\n若出现在「打印机和扫描仪」里，则选「USB 打印机驱动」，目标直接选那台打印机。\r\n改完点右上角「保存到本机」，再点「两张一起测试」验证。"] = "Kitchen printer over Bluetooth: set Connection to Bluetooth SPP, then pick the COM port marked [Bluetooth SPP].\r\nTerminal receipt printer over USB: with a USB-to-serial driver (CH340 / Prolific etc.) pick USB Virtual Serial;\r\nif it appears under Printers & Scanners, pick USB Printer Driver and target that printer directly.\r\nClick Save (top right) when done, then Test Both to verify.";

            d["至少要有一个大类"] = "Keep at least one category";
            d["写入菜单失败，请检查目录权限"] = "Failed to write the menu file - please check folder permissions";
            d["门店名称不能为空"] = "Store name cannot be empty";
            d["图片数据格式不对"] = "Bad image data";
            d["图片解码失败"] = "Could not decode the image";
            d["图片内容为空"] = "Image is empty";
            d["图片已上传"] = "Image uploaded";
            d["没有选择要测试的打印机"] = "No printer selected for the test";
            d["保存密码失败"] = "Failed to save the password";
            d["未登录或登录已过期"] = "Not signed in, or the session has expired";
            d["后台密码已更新（终端机与网页共用）"] = "Admin password updated (shared by the kiosk and this page)";

            d["授权状态"] = "License";
            d["机器码（发给管理员做授权）"] = "Machine code (send to your admin to license this kiosk)";
            d["授权服务器地址"] = "License server URL";
            d["保存并上报"] = "Save & Report"; d["未授权时"] = "When unlicensed";
            d["只提示（不拦客）"] = "Warn only"; d["禁止下单（严格）"] = "Block ordering (strict)";
            d["立即上报"] = "Report Now";
            d["自助授权（扫码）"] = "Buy License (scan QR)"; d["激活 1 年"] = "Activate 1 Year";
            d["本机已激活"] = "Activated locally";

            d["已授权"] = "Licensed"; d["未授权"] = "Not licensed"; d["已停用"] = "Disabled";
            d["已过期"] = "Expired"; d["未配置"] = "Not configured";
            d["服务器未连接"] = "License server unreachable";
            d["最后上报："] = "Last report: "; d["到期："] = "Expires: ";
            d["到期：—"] = "Expires: -";
            d["还没填授权服务器地址（填完点「保存并上报」）"] = "No license server set yet (fill it in and press Save & Report)";
            d["最后上报：—"] = "Last report: -";

            d["广告设置"] = "Advertising"; d["启用空闲广告"] = "Enable idle ads";
            d["无人操作多少秒后进入广告"] = "Idle seconds before ads"; d["无操作(秒)"] = "Idle (sec)";
            d["每张图片显示秒数"] = "Seconds per image"; d["每张显示(秒)"] = "Each (sec)";
            d["图片显示方式"] = "Image fit"; d["显示方式"] = "Fit mode";
            d["完整显示（不裁切）"] = "Fit whole image"; d["铺满屏幕（可能变形）"] = "Fill screen (may stretch)";
            d["＋ 添加广告图片"] = "+ Add Ad Images"; d["预览广告"] = "Preview Ads";
            d["序号"] = "No."; d["预览"] = "Preview"; d["图片文件"] = "Image file"; d["上移"] = "Move Up"; d["下移"] = "Move Down";
            d["广告图片已上传"] = "Ad image uploaded"; d["广告设置保存失败"] = "Failed to save advertising settings";
            d["广告设置保存失败，请检查目录权限"] = "Failed to save advertising settings - check folder permissions";
            d["请先添加至少一张有效的广告图片"] = "Add at least one valid ad image first";
            d["轻触屏幕，开始点餐"] = "Touch anywhere to start ordering";

            d["中国支付"] = "China Payments"; d["国际支付"] = "International Payments";
            d["直连支付"] = "Direct Payment"; d["聚合支付"] = "Aggregate Payment"; d["通商云"] = "Tongshang Cloud";
            d["主扫二维码"] = "Customer-scanned QR"; d["扫码枪付款码"] = "Scanner payment code";
            d["云闪付（银联二维码 5.1.0）"] = "UnionPay QuickPass (QR 5.1.0)";
            d["启用云闪付"] = "Enable UnionPay QuickPass";
            d["主扫二维码（云闪付当前仅支持主扫）"] = "Customer-scanned QR (UnionPay only)";
            d["银联商户号 merId"] = "UnionPay merchant ID (merId)";
            d["签名证书 ID certId"] = "Signing certificate ID (certId)";
            d["银联网关地址"] = "UnionPay gateway URL";
            d["商户签名私钥（RSA PEM，可选）"] = "Merchant signing key (RSA PEM, optional)";
            d["PEM私钥"] = "PEM private key"; d["选择 PEM私钥"] = "Choose PEM private key";
            d["银联签名证书 PFX/P12（与 PEM 二选一）"] = "UnionPay signing certificate PFX/P12 (or PEM)";
            d["PFX/P12"] = "PFX/P12"; d["选择 PFX/P12"] = "Choose PFX/P12"; d["PFX 密码"] = "PFX password";
            d["银联平台公钥/公钥证书（验签用）"] = "UnionPay platform public key / certificate";
            d["银联公钥"] = "UnionPay public key"; d["选择 银联公钥"] = "Choose UnionPay public key";
            d["后台通知地址 backUrl"] = "Backend notify URL (backUrl)";
            d["前台返回地址 frontUrl（可留空）"] = "Frontend return URL (optional)";
            d["中国支付 · 聚合支付 / 通用支付网关"] = "China Payments · Aggregate / Generic Gateway";
            d["启用聚合支付"] = "Enable aggregate payment"; d["显示名称"] = "Display name"; d["模式"] = "Mode";
            d["统一下单接口 URL"] = "Create-order API URL"; d["查单接口 URL"] = "Query-order API URL";
            d["付款码接口 URL（可选）"] = "Payment-code API URL (optional)";
            d["健康检查 URL（可选）"] = "Health-check URL (optional)";
            d["商户号"] = "Merchant ID"; d["签名密钥"] = "Signing key"; d["回调签名密钥"] = "Webhook signing key";
            d["认证 Header"] = "Auth header"; d["认证前缀（可留空）"] = "Auth prefix (optional)"; d["金额单位"] = "Amount unit";
            d["支付回调地址 notify_url"] = "Payment notify URL"; d["支付完成返回地址"] = "Payment return URL";
            d["二维码字段路径"] = "QR-code field path"; d["支付链接字段路径"] = "Payment-link field path";
            d["渠道订单号字段路径"] = "Provider order field path"; d["支付状态字段路径"] = "Payment-status field path";
            d["已支付状态值（逗号分隔）"] = "Paid status values (comma-separated)"; d["附加下单参数 JSON"] = "Extra create-order JSON";
            d["保存聚合支付"] = "Save Aggregate Payment"; d["测试聚合接口"] = "Test Aggregate API";
            d["中国支付 · 通商云接口（参数预留）"] = "China Payments · Tongshang Cloud";
            d["填写通商云商户号、接口地址、AppID、API Key、签名密钥、回调密钥和返回字段路径。"] = "Configure Tongshang Cloud merchant ID, endpoints, AppID, API key, signing key, webhook secret and response field paths.";
            d["通商云商户号"] = "Tongshang merchant ID"; d["AppID / 应用编号"] = "AppID / application ID"; d["API Key / 访问密钥"] = "API key / access key";
            d["保存通商云参数"] = "Save Tongshang Settings"; d["测试通商云接口"] = "Test Tongshang API";
            // "重新载入" was already set above with the same value, so this assignment changes
            // nothing.
            d["测试微信"] = "Test WeChat"; d["测试支付宝"] = "Test Alipay"; d["重新载入"] = "Reload"; d["国际支付配置"] = "International Payment Settings";
            d["国际支付中心"] = "International Payments Center";
            d["左侧勾选可同时启用多个渠道；右侧只显示当前渠道的完整配置，点击其他渠道即可切换。"] = "Check one or more providers on the left. The right side shows the full configuration for the selected provider.";
            d["国际支付渠道"] = "International Payment Channels"; d["全局设置"] = "Global Settings"; d["保存全部"] = "Save All";
            d["公共回调地址"] = "Public callback URL"; d["默认币种"] = "Default currency"; d["授权服务器地址"] = "License server URL"; d["自动授权令牌"] = "Automatic license token";
            d["公共回调地址应使用公网 HTTPS 域名；授权服务器地址用于国际支付自动开通厂家授权。"] = "The public callback URL should use a public HTTPS domain. The license server URL is used to activate the vendor license after an international payment.";
            d["测试连接"] = "Test Connection"; d["测试支付 / 二维码"] = "Test Payment / QR"; d["尚未测试"] = "Not tested yet";
            d["渠道名称"] = "Channel name"; d["本地支付 / 自定义"] = "Local Payment / Custom"; d["演示渠道"] = "Demo Provider";
            d["国家 / 地区"] = "Country / region"; d["接口地址"] = "API URL"; d["保存成功"] = "Saved"; d["保存失败"] = "Save failed";
            return d;
        }

        // Original captions are cached per control and column, so Apply can be repeated.
        private static readonly Dictionary<string, string> Zh2En = Build();
        /// <summary>
        /// Static field initialisers run in textual order, so Zh2En is filled before Reverse reads
        /// it; placing this line above Zh2En would make Reverse enumerate a null dictionary and
        /// fail the type initialiser.
        /// </summary>
        private static readonly Dictionary<string, string> En2Zh = Reverse();
        /// <summary>
        /// Keyed by control instance; nothing in this class removes entries, so a control keeps its
        /// first-seen caption for as long as the process runs.
        /// </summary>
        private static readonly Dictionary<Control, string> Originals = new Dictionary<Control, string>();
        /// <summary>
        /// Same first-seen rule for grid column headers, keyed by column instance.
        /// </summary>
        private static readonly Dictionary<DataGridViewColumn, string> ColumnOriginals = new Dictionary<DataGridViewColumn, string>();
    }
}
