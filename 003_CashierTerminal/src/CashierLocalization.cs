/*
 * Translates the cashier screens' text between Chinese source strings, English and the other
 * supported languages, and defines the printer settings and receipt line types.
 * CashierLocalization keeps the active language code. Its Translate method maps a Chinese string
 * to English through a fixed table, asks I18n.Lookup for other languages, and maps English back to
 * Chinese by searching the table in reverse, then by prefix and pattern rewrites. Apply walks a
 * control tree recursively and records each control's source text in static dictionaries, so that
 * switching language several times always translates from the source rather than from text that
 * was already translated.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace CashierTerminal
{
    public static partial class I18n
    {
        /// <summary>
        /// These two-letter codes are the keys of the maps below. The ordinal comparers make every
        /// lookup exact and case-sensitive, so "EN" would not match "en".
        /// </summary>
        public static readonly string[] Codes = new[] { "zh", "en", "ja", "ko", "ar", "es", "fr", "de" };
        private static readonly Dictionary<string, string> NativeMap = new Dictionary<string, string>(StringComparer.Ordinal) { { "zh", "中文" }, { "en", "English" }, { "ja", "日本語" }, { "ko", "한국어" }, { "ar", "العربية" }, { "es", "Español" }, { "fr", "Français" }, { "de", "Deutsch" } };
        /// <summary>
        /// Gives each code a language-region culture tag; for example "ja" maps to "ja-JP".
        /// </summary>
        private static readonly Dictionary<string, string> VoiceMap = new Dictionary<string, string>(StringComparer.Ordinal) { { "zh", "zh-CN" }, { "en", "en-US" }, { "ja", "ja-JP" }, { "ko", "ko-KR" }, { "ar", "ar-SA" }, { "es", "es-ES" }, { "fr", "fr-FR" }, { "de", "de-DE" } };
        /// <summary>
        /// Filled once by BuildPacks, when the I18n type is first initialized.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> Packs = BuildPacks();
    }

    internal static class CashierLocalization
    {
        /// <summary>
        /// A public field, so code that assigns it directly bypasses the normalization that Set
        /// applies. The default "zh" makes Translate return Chinese until the language is changed.
        /// </summary>
        public static string Current = "zh";
        public static bool IsEn { get { return Current == "en"; } }
        public static bool IsRtl { get { return I18n.IsRtl(Current); } }
        /// <summary>
        /// Picks one of the caller's own zh/en pair through I18n.T for the current language,
        /// without using Map.
        /// </summary>
        public static string T(string zh, string en) { return I18n.T(Current, zh, en); }
        public static void Set(string lang) { Current = I18n.Normalize(lang); }
        /// <summary>
        /// Keys are the Chinese source texts and values are English. Some values are shared, such
        /// as "Dish" for "菜" and "菜品", and "Pickup No." for "取餐号" and "请取餐号". The reverse search in
        /// Translate therefore returns whichever matching key it reaches first.
        /// </summary>
        private static readonly Dictionary<string, string> Map = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "自助点餐 · 前台收银", "Self-Service Ordering · Cashier" }, { "收", "C" }, { "前台收银", "Cashier" }, { "收银员：", "Cashier: " }, { "未开班", "Shift closed" },
            { "退出", "Sign Out" }, { "开班 / 交班", "Open / Close Shift" }, { "订单 / 退款", "Orders / Refunds" }, { "菜品分类", "Categories" }, { "查看全部菜品", "Show All Dishes" },
            { "全部", "All" }, { "点单菜单", "Menu" }, { "菜品滚动条", "Menu Scrollbar" }, { "当前订单", "Current Order" }, { "打印机", "Printers" }, { "菜", "Dish" }, { "请选择口味", "Choose Taste" }, { "不指定口味", "No Preference" }, { "正在连接终端服务器...", "Connecting to terminal server..." },
            { "菜品", "Dish" }, { "单价", "Unit Price" }, { "数量", "Qty" }, { "小计", "Subtotal" }, { "＋ 增加", "+ Add" }, { "－ 减少", "- Remove" }, { "删除", "Remove" },
            { "桌号", "Table" }, { "堂食", "Dine In" }, { "外卖", "Takeaway" }, { "类型", "Type" }, { "备注", "Note" }, { "外卖地址", "Delivery Address" }, { "应收金额", "Amount Due" }, { "清空", "Clear" },
            { "现金收款", "Cash Payment" }, { "现金", "Cash" }, { "微信收款", "WeChat Payment" }, { "微信支付", "WeChat Pay" }, { "支付宝收款", "Alipay Payment" }, { "支付宝", "Alipay" }, { "银行卡收款", "Bank Card Payment" }, { "银行卡", "Bank Card" },
            { "下单（暂不收款）", "Place Order (Unpaid)" }, { "未收款 / 未结账", "Unpaid / Not Settled" }, { "打印机设置已保存", "Printer settings saved" }, { "购物车为空", "Cart is empty" }, { "提示", "Notice" }, { "请输入桌号", "Enter table number" }, { "请输入外卖地址", "Enter delivery address" }, { "正在下单并打印未结账小票...", "Placing order and printing unpaid receipt..." }, { "正在收款并出票...", "Processing payment and printing..." }, { "下单失败", "Failed to place order" }, { "收款失败", "Payment failed" }, { "下单成功（未收款 / 未结账）", "Order placed (Unpaid / Not Settled)" }, { "收款成功", "Payment Successful" }, { "下单成功", "Order Placed" }, { "订单已下单，等待结账", "Order placed and awaiting settlement" }, { "订单已完成", "Order completed" }, { "交班现金", "Closing Cash" }, { "开班备用金", "Opening Float" }, { "请输入钱箱实际现金", "Enter actual cash in drawer" }, { "请输入开班备用金", "Enter opening float" }, { "班次", "Shift" }, { "班次失败", "Shift failed" },
            { "今日订单 / 退款", "Today's Orders / Refunds" }, { "退款", "Refund" }, { "退款原因", "Refund Reason" }, { "请输入退款原因", "Enter refund reason" }, { "退款失败", "Refund failed" }, { "结账", "Settle" }, { "刷新", "Refresh" }, { "关闭", "Close" }, { "订单号", "Order No." }, { "取餐号", "Pickup No." }, { "时间", "Time" }, { "来源", "Source" }, { "支付", "Payment" }, { "金额", "Amount" }, { "支付状态", "Payment Status" }, { "读取订单失败", "Failed to load orders" }, { "请先选择一笔未结账订单", "Select an unsettled order first" }, { "该订单不是未结账状态", "This order is not unsettled" }, { "结账失败", "Settlement failed" }, { "结账成功", "Settlement complete" }, { "选择收款方式", "Choose Payment Method" }, { "请选择本笔订单的收款方式", "Choose a payment method for this order" }, { "云闪付", "UnionPay" }, { "确认结账", "Confirm Settlement" }, { "取消", "Cancel" }, { "确定", "OK" }, { "请取餐号", "Pickup No." }, { "实收金额", "Amount Paid" }, { "支付方式", "Payment Method" }, { "完成时间", "Completed At" }, { "打印成功", "Print successful" }, { "收款成功，但小票打印失败", "Payment successful, but receipt printing failed" }, { "厨房单和顾客小票已发送", "Kitchen ticket and customer receipt sent" },
            { "继续收银", "Continue Cashier" }, { "前台收银登录", "Cashier Login" }, { "前台收银终端", "Cashier Terminal" }, { "LAN CASHIER · 同一门店数据库", "LAN CASHIER · SHARED STORE DATABASE" }, { "终端服务器地址", "Terminal Server Address" }, { "扫描", "Scan" }, { "收银员账号", "Cashier Account" }, { "密码", "Password" }, { "登录收银端", "Sign In" }, { "正在扫描局域网...", "Scanning the LAN..." }, { "未发现终端服务器，请手动输入 IP", "Terminal server not found. Enter IP manually." }, { "已发现：", "Found: " }, { "请输入终端服务器地址", "Enter terminal server address" }, { "正在连接...", "Connecting..." }, { "未知错误", "Unknown error" }, { "收银端错误", "Cashier Error" },
            { "收银端打印机设置", "Cashier Printer Settings" }, { "打印机设置与连接测试", "Printer Settings & Connection Test" }, { "顾客小票和后厨小票分别配置，支持 Windows 打印机、串口/蓝牙及网络打印机", "Configure customer and kitchen printers separately. Supports Windows, serial/Bluetooth and network printers." }, { "顾客小票打印机", "Customer Receipt Printer" }, { "收款完成后打印给顾客", "Print for the customer after payment" }, { "后厨小票打印机", "Kitchen Ticket Printer" }, { "收款完成后打印制作单", "Print the kitchen ticket after payment" }, { "自动搜索打印机", "Auto Discover Printers" }, { "保存设置", "Save Settings" }, { "连接方式", "Connection" }, { "目标端口 / 打印机 / IP:端口", "Target Port / Printer / IP:Port" }, { "串口波特率", "Serial Baud Rate" }, { "测试连接", "Test Connection" }, { "测试顾客小票", "Test Customer Receipt" }, { "测试后厨小票", "Test Kitchen Ticket" }, { "由自助终端机打印（本机不打印）", "Print by Self-Service Terminal (not locally)" }, { "Windows 打印机驱动", "Windows Printer Driver" }, { "网络打印机（WiFi / 网口）", "Network Printer (WiFi / LAN)" }, { "串口 / 蓝牙 SPP", "Serial / Bluetooth SPP" }, { "正在搜索...", "Searching..." }, { "正在搜索 Windows 打印机、串口/蓝牙和网络打印机...", "Searching Windows printers, serial/Bluetooth and network printers..." }, { "打印机搜索失败", "Printer search failed" }, { "重新搜索打印机", "Search Printers Again" }, { "当前选择为“由自助终端机打印”，本机无需连接打印机", "The self-service terminal will print. No local printer is required." }, { "顾客小票打印机连接正常", "Customer receipt printer connected" }, { "后厨打印机连接正常", "Kitchen printer connected" }, { "连接失败：", "Connection failed: " }, { "请选择顾客小票打印机", "Select a customer receipt printer" }, { "顾客小票已发送到打印机", "Customer receipt sent to printer" }, { "顾客小票打印失败：", "Customer receipt printing failed: " }, { "请选择后厨小票打印机", "Select a kitchen ticket printer" }, { "后厨小票已发送到打印机", "Kitchen ticket sent to printer" }, { "后厨小票打印失败：", "Kitchen ticket printing failed: " }, { "请选择或填写顾客小票打印机", "Select or enter a customer receipt printer" }, { "请选择或填写后厨打印机", "Select or enter a kitchen printer" }
        };
        /// <summary>
        /// Originals holds the source text of each control, and Applied holds the text the last
        /// Apply call wrote to it. TranslateOriginal compares the two to detect text that the
        /// program set later.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<Control, string> Originals = new System.Collections.Generic.Dictionary<Control, string>();
        private static readonly System.Collections.Generic.Dictionary<Control, string> Applied = new System.Collections.Generic.Dictionary<Control, string>();
        /// <summary>
        /// A column header is captured the first time the column is seen, and every later call
        /// translates from that captured header.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<DataGridViewColumn, string> ColumnOriginals = new System.Collections.Generic.Dictionary<DataGridViewColumn, string>();
        /// <summary>
        /// Keyed by an item's displayed text, whether translated or not, and mapped to its source
        /// text.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, string> ItemOriginals = new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal);
        public static string Translate(string value)
        {
            // Null and empty strings are returned unchanged.
            if (string.IsNullOrEmpty(value)) return value;
            // In Chinese mode the input is assumed to be text that was translated earlier. It is
            // matched against the English values and turned back into the Chinese key.
            if (Current == "zh")
            {
                // Compares against the trimmed input. For example, " Cart is empty " returns
                // "购物车为空".
                foreach (var kvp in Map) if (string.Equals(kvp.Value, value.Trim(), StringComparison.Ordinal)) return kvp.Key;
                var zh = value;
                // These prefix checks rebuild status texts that carry a variable tail. For
                // example, "Menu loaded: 42" becomes "菜单已加载：42", and the tail is copied unchanged.
                if (zh.StartsWith("Shift open · ")) return "已开班 · " + zh.Substring("Shift open · ".Length);
                if (zh.StartsWith("Terminal server online · ")) return "终端服务器在线 · " + zh.Substring("Terminal server online · ".Length);
                if (zh.StartsWith("Menu loaded: ")) return "菜单已加载：" + zh.Substring("Menu loaded: ".Length);
                if (zh.StartsWith("Show All Dishes  ")) return "查看全部菜品  " + zh.Substring("Show All Dishes  ".Length);
                if (zh.StartsWith("Found: ")) return "已发现：" + zh.Substring("Found: ".Length);
                // Runs only when no prefix matched. For example, "12 dishes" becomes "12 道菜品", and
                // "3 item(s)" becomes "3 项".
                zh = Regex.Replace(zh, @"(\d+)\s+dishes", "$1 道菜品");
                zh = Regex.Replace(zh, @"(\d+)\s+item\(s\)", "$1 项");
                // Any other text, including text that is already Chinese, comes back as it was
                // given.
                return zh;
            }
            // A table hit returns English directly; other languages call I18n.Lookup with the
            // English text as the fallback. A hit returns translated text without the input's
            // surrounding whitespace. Text that misses the table goes to Lookup only if it has a
            // CJK ideograph in the range U+4E00–U+9FFF. Anything else is returned unchanged.
            string t; if (Map.TryGetValue(value.Trim(), out t)) return Current == "en" ? t : I18n.Lookup(Current, value.Trim(), t); if (Current == "en") return value; if (Regex.IsMatch(value, @"[\u4e00-\u9fff]")) return I18n.Lookup(Current, value, value); return value;
        }
        private static string TranslateOriginal(Control control, string current)
        {
            string original, applied;
            // The first text seen for a control becomes its source for later calls. Translating
            // from it, rather than from the current text, keeps repeated language switches from
            // compounding. A text that differs from what the last Apply wrote was set by the
            // program since, so it becomes the new source.
            if (!Originals.TryGetValue(control, out original) || (Applied.TryGetValue(control, out applied) && applied != current))
            {
                original = current;
                Originals[control] = original;
            }
            // Stores what was written so the next call can detect later changes. For example, in
            // English mode "收款成功" is written as "Payment Successful". If the program later sets
            // "收款失败", that text differs from Applied and becomes the new source.
            return Applied[control] = Translate(original);
        }
        public static void Apply(Control root)
        {
            if (root == null) return;
            // Each control's Apply call has its own try block. An exception ends work on that
            // control and its remaining children without being reported, while its siblings are
            // still processed.
            try
            {
                var form = root as Form;
                if (form != null)
                {
                    form.Text = TranslateOriginal(form, form.Text);
                    // RightToLeft is set only on forms; child controls inherit it as an ambient
                    // property unless they set their own value.
                    form.RightToLeft = IsRtl ? RightToLeft.Yes : RightToLeft.No;
                }
                var label = root as Label;
                if (label != null) label.Text = TranslateOriginal(label, label.Text);
                // ButtonBase covers Button, CheckBox and RadioButton, so all three are translated
                // here.
                var button = root as ButtonBase;
                if (button != null) button.Text = TranslateOriginal(button, button.Text);
                var group = root as GroupBox;
                if (group != null) group.Text = TranslateOriginal(group, group.Text);
                var page = root as TabPage;
                if (page != null) page.Text = TranslateOriginal(page, page.Text);
                var grid = root as DataGridView;
                if (grid != null) foreach (DataGridViewColumn col in grid.Columns)
                    {
                        string colOriginal; if (!ColumnOriginals.TryGetValue(col, out colOriginal)) { colOriginal = col.HeaderText; ColumnOriginals[col] = colOriginal; }
                        col.HeaderText = Translate(colOriginal);
                    }
                var combo = root as ComboBox;
                if (combo != null && combo.Items.Count > 0)
                {
                    // The selected position is saved because the items are replaced in place, and
                    // it is restored afterwards.
                    var oldIndex = combo.SelectedIndex;
                    // Combo item texts are mapped back to the text they were translated from, so
                    // each call translates from that source. Non-string items are left
                    // untouched.
                    for (var i = 0; i < combo.Items.Count; i++) { var s = combo.Items[i] as string; if (s != null) { string src; if (!ItemOriginals.TryGetValue(s, out src)) src = s; var tr = Translate(src); ItemOriginals[tr] = src; combo.Items[i] = tr; } }
                    combo.SelectedIndex = oldIndex;
                }
                // Recurses into each child, so a single call on a form covers every nested
                // control.
                foreach (Control child in root.Controls) Apply(child);
            }
            catch { }
        }
    }
    /// <summary>
    /// Defaults to mode None, an empty target and a baud rate of 9600.
    /// </summary>
    internal sealed class LocalPrinterConfig { public CashierPrinterMode Mode = CashierPrinterMode.None; public string Target = ""; public int Baud = 9600; }
    /// <summary>
    /// The customer receipt printer and the kitchen printer are configured separately, and each
    /// starts with the LocalPrinterConfig defaults.
    /// </summary>
    internal sealed class CashierPrinterSettings { public LocalPrinterConfig Customer = new LocalPrinterConfig(); public LocalPrinterConfig Kitchen = new LocalPrinterConfig(); }
    /// <summary>
    /// Amount is calculated on every read and never stored. For example, a Price of 12.50 with a
    /// Qty of 3 gives 37.50.
    /// </summary>
    internal sealed class PrinterItem { public string Name = ""; public string Taste = ""; public int Qty; public decimal Price; public decimal Amount { get { return Price * Qty; } } }
}
