/*
 * Lists the machine's serial ports with a device description and a Bluetooth/USB tag, and turns a
 * list of order items plus shop and order options into a ReceiptDoc for either the customer copy
 * or the kitchen copy. Ports.List sorts the port names and fills each ComPortInfo through
 * Describe, whose WMI description drives both the flags and the ToString label. Build and
 * BuildKitchen create a fresh ReceiptDoc, set its width, then append blocks in print order, with a
 * ReceiptConfig deciding which sections appear. Row and Row2 lay out fixed-width columns measured
 * with TextWidth, so mixed Chinese and Latin text stays aligned, and Truncate shortens names that
 * don't fit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Management;
using System.Text;

namespace BtPrintDemo
{
    /// <summary>一个有效的打印串口及其识别出的连接方式。</summary>
    public sealed class ComPortInfo
    {
        /// <summary>
        /// Port name exactly as SerialPort.GetPortNames returns it, e.g. "COM3"; Describe also
        /// wraps it in parentheses to find the matching PnP device.
        /// </summary>
        public string Name = string.Empty;
        /// <summary>
        /// Filled by Describe with the first matching PnP device name; stays empty when the WMI
        /// lookup finds nothing or throws.
        /// </summary>
        public string Description = string.Empty;
        /// <summary>
        /// The two flags never both hold, because Describe only sets IsUsb when IsBluetooth is
        /// false.
        /// </summary>
        public bool IsBluetooth;
        public bool IsUsb;
        /// <summary>
        /// Builds the list text: the name, then an optional bracketed tag, then the description,
        /// with three spaces between the parts that are present.
        /// </summary>
        public override string ToString()
        {
            string tag = IsBluetooth ? "[" + Lang.Tr("蓝牙SPP", "Bluetooth SPP") + "]" : IsUsb ? "[USB]" : "";
            // 描述可能是中文（系统驱动自带的端口描述），外文界面下译成英文
            string desc = Description ?? "";
            // The Replace order matters: the long Bluetooth phrase must be swapped before its
            // "标准串行" suffix, or the shorter replacement would break the longer phrase and it would
            // never match.
            if (Lang.Current != "zh")
            {
                desc = desc.Replace("通信端口", Lang.Tr("通信端口", "Communications Port"))
                           .Replace("蓝牙链接上的标准串行", Lang.Tr("蓝牙链接上的标准串行", "Standard Serial over Bluetooth link"))
                           .Replace("标准串行", Lang.Tr("标准串行", "Standard Serial"))
                           .Replace("USB 串行设备", Lang.Tr("USB 串行设备", "USB Serial Device"))
                           .Replace("USB串行设备", Lang.Tr("USB串行设备", "USB Serial Device"));
            }
            // A tag is shown even with an empty description, giving e.g. "COM5   [USB]   ".
            if (tag.Length > 0) return Name + "   " + tag + "   " + desc;
            if (desc.Length > 0) return Name + "   " + desc;
            return Name;
        }
    }

    /// <summary>枚举本机真实串口，而不是让操作员靠猜 COM 编号。</summary>
    public static class Ports
    {
        /// <summary>
        /// Returns one entry per name from GetPortNames, or an empty list when there are none;
        /// names are sorted as plain strings, so "COM10" comes before "COM2".
        /// </summary>
        public static List<ComPortInfo> List()
        {
            List<ComPortInfo> ports = new List<ComPortInfo>();
            string[] names = SerialPort.GetPortNames();
            Array.Sort(names);
            foreach (string name in names)
            {
                ComPortInfo it = new ComPortInfo();
                it.Name = name;
                // Describe runs one WMI query per port, so listing takes longer as the port count
                // grows.
                Describe(it);
                ports.Add(it);
            }
            return ports;
        }

        /// <summary>
        /// Finds the PnP device whose Name contains "(COMx)", takes that name as the description,
        /// then sets the flags from lower-cased keywords in it.
        /// </summary>
        private static void Describe(ComPortInfo info)
        {
            try
            {
                // Backslashes and single quotes are escaped so the port name can sit inside the
                // quoted WQL LIKE pattern.
                string safeName = (info.Name ?? "").Replace("\\", "\\\\").Replace("'", "\\'");
                // For COM3 the pattern is '%(COM3)%', which matches a device name ending in
                // "(COM3)".
                string q = "SELECT Name FROM Win32_PnPEntity WHERE Name LIKE '%(" + safeName + ")%'";
                using (ManagementObjectSearcher mos = new ManagementObjectSearcher(q))
                {
                    foreach (ManagementBaseObject mo in mos.Get())
                    {
                        object name = mo["Name"];
                        if (name == null) continue;
                        info.Description = Convert.ToString(name);
                        // Only the first result with a non-null Name is used.
                        break;
                    }
                }
            }
            catch { }
            // Classification runs even after a failed lookup; with an empty description both flags
            // end up false and ToString prints only the name.
            string text = info.Description.ToLowerInvariant();
            info.IsBluetooth = text.Contains("bluetooth") || text.Contains("蓝牙");
            // Bluetooth is checked first, so a description containing both "bluetooth" and
            // "serial" is tagged Bluetooth only; any other description that contains "serial"
            // counts as USB.
            info.IsUsb = !info.IsBluetooth && (text.Contains("usb") || text.Contains("serial") || text.Contains("ch340") ||
                text.Contains("prolific") || text.Contains("ftdi") || text.Contains("comport") || text.Contains("虚拟串口"));
        }
    }

    /// <summary>演示用菜单的数据结构。</summary>
    public sealed class ReceiptItem
    {
        public string Name = string.Empty;
        public decimal Price;
        public int Qty;
        /// <summary>备注，如“少辣”。自助下单机可能会带这个。</summary>
        public string Taste = string.Empty;
        /// <summary>
        /// Computed on every read, e.g. Price 12.50 × Qty 3 = 37.50; Build sums these values to get
        /// the receipt total.
        /// </summary>
        public decimal Amount { get { return Price * Qty; } }
    }

    /// <summary>打印一张小票需要的门店/订单信息。全部给默认值，演示直接能用。</summary>
    public sealed class ReceiptOptions
    {
        public string ShopName = "XX 自助点餐机";
        public string StoreName = "上海浦东店 01号机";
        public string OrderNo = string.Empty;
        public string PickupNo = string.Empty;
        public string TableNo = string.Empty;   // 堂食桌号；自提单留空就不打这一行
        /// <summary>
        /// Build here only compares this against "takeaway", which decides whether the delivery
        /// address replaces the table number.
        /// </summary>
        public string OrderType = "dine_in";    // dine_in / takeaway / preorder / kiosk
        /// <summary>
        /// Printed only when OrderType is "takeaway"; for such orders it takes the place of the
        /// table line.
        /// </summary>
        public string DeliveryAddress = string.Empty;
        /// <summary>门店电话，配置了就打在小票抬头下面（顾客要改单/催单时用得上）。</summary>
        public string ShopPhone = string.Empty;
        public string ShopAddress = string.Empty;
        /// <summary>
        /// Defaults to when the options object was created; this is the order time, separate from
        /// the print timestamp Build adds at the bottom.
        /// </summary>
        public DateTime Time = DateTime.Now;
        public string PayMethod = "现金";
        public string Footer = "请凭小票至取餐台取餐";
        /// <summary>纸宽决定每行字符数。58mm 热敏纸 = 32，80mm = 48。</summary>
        public int PaperChars = 32;
        /// <summary>要不要在小票末尾印一张二维码（内容见 QrData，为空时不打码）。</summary>
        public bool PrintQr = true;
        /// <summary>
        /// When empty, no QR is printed even if PrintQr is true.
        /// </summary>
        public string QrData = string.Empty;
        /// <summary>
        /// When null, both builders fall back to a new ReceiptConfig with its default settings.
        /// </summary>
        public ReceiptConfig Cfg;      // 小票模板配置（顾客联/厨房联）
    }

    public static class ReceiptBuilder
    {
        /// <summary>
        /// An empty item list still yields the header, an empty table and a total of 0.00; items
        /// must not be null because they are enumerated straight away.
        /// </summary>
        public static ReceiptDoc Build(IList<ReceiptItem> items, ReceiptOptions o)
        {
            ReceiptDoc doc = new ReceiptDoc();
            // Set before any Rule call so divider lines match the paper width.
            doc.CharsPerLine = o.PaperChars;

            decimal total = 0;
            // The total is summed from item amounts rather than passed in, so the printed total
            // always matches the printed rows.
            foreach (ReceiptItem it in items) total += it.Amount;

            ReceiptConfig c = o.Cfg != null ? o.Cfg : new ReceiptConfig();

            // 顾客联：店招 + 店名 + 门店信息 + 表头
            if (!string.IsNullOrEmpty(c.CustTitle))
                doc.AddText(c.CustTitle, Align.Center, true, 2);
            // When the shop section is hidden, a single divider stands in for it.
            if (c.CustShowShop)
            {
                doc.AddText(o.ShopName, Align.Center, false, 1);
                doc.AddText(doc.Rule('-'));
                doc.AddText(Lang.T("rRestaurant") + ": " + o.StoreName);
                // 抬头里本来就有门店名，下面顺带带上地址/电话，顾客要改单、催单时能翻出门店的联系方式。
                if (!string.IsNullOrEmpty(o.ShopAddress)) doc.AddText(Lang.T("rAddress") + ": " + o.ShopAddress);
                if (!string.IsNullOrEmpty(o.ShopPhone)) doc.AddText(Lang.T("rPhone") + ": " + o.ShopPhone);
            }
            else doc.AddText(doc.Rule('-'));
            if (c.CustShowTable)
            {
                // A takeaway order with an address prints the address at normal size, since it may
                // be long; otherwise the table number prints double width, and nothing prints when
                // both are empty.
                if (o.OrderType == "takeaway" && !string.IsNullOrEmpty(o.DeliveryAddress)) doc.AddText(Lang.T("rDelivery") + ": " + o.DeliveryAddress, Align.Left, true, 0);
                else if (!string.IsNullOrEmpty(o.TableNo)) doc.AddText(Lang.T("rTable") + ": " + o.TableNo, Align.Left, true, 1);
            }
            if (!string.IsNullOrEmpty(o.PickupNo))
            {
                doc.AddText(Lang.Tr("取餐号", "PICKUP NO."), Align.Center, true, 1);
                // Size 3 renders the same as size 2, because SizeByte maps every size of 2 or more
                // to double width and height.
                doc.AddText(o.PickupNo, Align.Center, true, 3);
            }
            if (c.CustShowOrderNo) doc.AddText(Lang.T("rOrderNo") + ": " + o.OrderNo);
            if (c.CustShowTime) doc.AddText(Lang.T("rTime") + ": " + o.Time.ToString("yyyy-MM-dd HH:mm:ss"));
            doc.AddText(doc.Rule('-'));

            // 品项表头+品项
            doc.AddText(Row(Lang.T("rDish"), Lang.T("rPrice"), Lang.T("rQty"), Lang.T("rAmount"), o.PaperChars), Align.Left, true, 0);
            doc.AddText(doc.Rule('-'));
            foreach (ReceiptItem it in items)
            {
                // Price and amount use Money, so they always have two decimals.
                doc.AddText(Row(it.Name, Money(it.Price), it.Qty.ToString(), Money(it.Amount), o.PaperChars));
                if (!string.IsNullOrEmpty(it.Taste))
                    doc.AddText("    · " + it.Taste, Align.Left, false, 0);
            }
            doc.AddText(doc.Rule('-'));

            // 合计放大加粗
            doc.AddText(Lang.T("rTotal") + ": " + Money(total), Align.Right, true, 1);
            if (c.CustShowPay) doc.AddText(Lang.T("rPayMethod") + ": " + o.PayMethod);
            if (c.CustShowQty) doc.AddText(Lang.T("rItems") + ": " + TotalQty(items).ToString());

            // 二维码：先一行文字说明，再印码
            if (c.CustShowQr && o.PrintQr && !string.IsNullOrEmpty(o.QrData))
            {
                doc.AddText(Lang.T("rQrHint"), Align.Center, false, 0);
                doc.AddQr(o.QrData);
            }

            // Each non-blank footer line is centred on its own; blank lines in the configured text
            // are dropped by SplitLines.
            foreach (string fl in SplitLines(c.CustFooter)) doc.AddText(fl, Align.Center, false, 0);
            // The print timestamp is taken now, so it can differ from the order time shown above.
            doc.AddText(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), Align.Center, false, 0);
            return doc;
        }

        /// <summary>厨房联：厨房只看菜名和数量、哪桌，不要价格。</summary>
        public static ReceiptDoc BuildKitchen(IList<ReceiptItem> items, ReceiptOptions o)
        {
            ReceiptDoc doc = new ReceiptDoc();
            doc.CharsPerLine = o.PaperChars;
            int qty = 0;
            // The quantity total is summed here for the optional total-quantity line.
            foreach (ReceiptItem it in items) qty += it.Qty;

            ReceiptConfig c = o.Cfg != null ? o.Cfg : new ReceiptConfig();
            if (!string.IsNullOrEmpty(c.KitchenTitle))
                doc.AddText(c.KitchenTitle, Align.Center, true, 2);
            doc.AddText(doc.Rule('='));
            // An empty table number prints "-" so the line still appears when it is enabled.
            if (c.KitchenShowTable) doc.AddText(Lang.T("rTable") + ": " + (string.IsNullOrEmpty(o.TableNo) ? "-" : o.TableNo), Align.Left, true, 1);
            if (c.KitchenShowTime) doc.AddText(Lang.T("rTime") + ": " + o.Time.ToString("yyyy-MM-dd HH:mm:ss"));
            if (!string.IsNullOrEmpty(o.PickupNo))
            {
                doc.AddText(Lang.Tr("取餐号: ", "PICKUP: "), Align.Left, true, 1);
                // On this copy the label and the number are on separate lines: the label
                // left-aligned, the number centred at double size.
                doc.AddText(o.PickupNo, Align.Center, true, 2);
            }
            if (c.KitchenShowOrderNo) doc.AddText(Lang.T("rOrderNo") + ": " + o.OrderNo);
            doc.AddText(doc.Rule('-'));
            doc.AddText(Row2(Lang.T("rDish"), Lang.T("rQty"), o.PaperChars), Align.Left, true, 0);
            doc.AddText(doc.Rule('-'));
            foreach (ReceiptItem it in items)
            {
                doc.AddText(Row2(it.Name, it.Qty.ToString(), o.PaperChars));
                if (!string.IsNullOrEmpty(it.Taste))
                    doc.AddText("    · " + it.Taste, Align.Left, true, 0);
            }
            doc.AddText(doc.Rule('-'));
            // The quantity is passed to Lang.T as a format argument rather than being appended.
            if (c.KitchenShowQty) doc.AddText(Lang.T("rTotalQty", new object[] { qty }), Align.Right, true, 1);
            // Kitchen footer lines are left-aligned, whereas customer footer lines are centred.
            foreach (string fl in SplitLines(c.KitchenFooter)) doc.AddText(fl, Align.Left, false, 0);
            return doc;
        }

        /// <summary>厨房联表头/明细：菜名用剩余宽度左对齐，数量靠右。</summary>
        private static string Row2(string name, string qty, int paperChars)
        {
            // 厨房联没有单价/小计，菜名可以占用更宽的列。
            bool wide = paperChars >= 48;
            // 40 + 8 = 48 and 26 + 6 = 32 columns; any width from 32 to 47 gets the narrow layout.
            int nameWidth = wide ? 40 : 26;
            int qtyWidth = wide ? 8 : 6;
            // Only the name is cut to fit; a quantity wider than its column is returned unpadded
            // by PadLeft and makes the row longer.
            return TextWidth.PadRight(Truncate(name, nameWidth), nameWidth) + TextWidth.PadLeft(qty, qtyWidth);
        }

        /// <summary>把“一行若干自定义行”的配置文本按行切开，忽略空行和纯空白行。</summary>
        private static List<string> SplitLines(string s)
        {
            // Null or empty text returns an empty list, so callers can loop over the result
            // without checks.
            List<string> lines = new List<string>();
            if (string.IsNullOrEmpty(s)) return lines;
            // 统一换行符
            string norm = s.Replace("\r\n", "\n").Replace("\r", "\n");
            foreach (string fl in norm.Split(new char[] { '\n' }))
                if (fl.Trim().Length > 0) lines.Add(fl.Trim());
            return lines;
        }

        /// <summary>金额格式固定保留两位小数；用不变文化格式，避免个别系统把小数点写成逗号。</summary>
        public static string Money(decimal d) { return d.ToString("0.00", CultureInfo.InvariantCulture); }

        /// <summary>
        /// Sums quantities only; an empty list gives 0.
        /// </summary>
        private static int TotalQty(IList<ReceiptItem> items)
        {
            int n = 0;
            foreach (ReceiptItem it in items) n += it.Qty;
            return n;
        }

        /// <summary>
        /// 一行“名称 单价 数量 小计”。四列宽度加起来等于纸宽
        /// （32 列纸：14+6+5+7；48 列纸：22+8+6+12）。
        /// </summary>
        private static string Row(string name, string price, string qty, string amount, int paperChars)
        {
            int nameWidth, priceWidth, qtyWidth, amountWidth;
            // Widths from 32 to 47 use the 32-column layout; anything above 48 still uses 48
            // columns and leaves the rest of the line empty.
            if (paperChars >= 48)
            {
                nameWidth = 22; priceWidth = 8; qtyWidth = 6; amountWidth = 12;
            }
            else
            {
                nameWidth = 14; priceWidth = 6; qtyWidth = 5; amountWidth = 7;
            }
            // Only the name is truncated; a price or amount wider than its column shifts every
            // later column right.
            string n = TextWidth.PadRight(Truncate(name, nameWidth), nameWidth);
            return n + TextWidth.PadLeft(price, priceWidth)
                     + TextWidth.PadLeft(qty, qtyWidth)
                     + TextWidth.PadLeft(amount, amountWidth);
        }

        /// <summary>
        /// Cuts by display columns. Example: width 14 and an 8-character Chinese name (16 columns)
        /// keep 6 characters (12 columns), because a 7th would reach 14 &gt; 13; adding "." makes
        /// 13 columns, and PadRight then adds one space.
        /// </summary>
        private static string Truncate(string s, int width)
        {
            if (TextWidth.Of(s) <= width) return s;
            // 逐字符累加列宽，超宽时截断并以 . 结尾；中文菜名不能按“字符数”硬切。
            StringBuilder sb = new StringBuilder();
            int w = 0;
            for (int i = 0; i < s.Length; i++)
            {
                int cw = TextWidth.IsWide(s[i]) ? 2 : 1;
                // A wide character that would cross the last free column is dropped rather than
                // split.
                if (w + cw > width - 1) break;   // 留 1 列放省略号
                sb.Append(s[i]);
                w += cw;
            }
            return sb.ToString() + ".";
        }
    }
}
