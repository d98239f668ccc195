/*
 * Runs the ordering side of the form: a scrollable category sidebar, a three-column dish grid, a
 * cart bar, and a checkout page, all built from the shared _menu, _categories and _cart lists.
 * Clicking a sidebar item calls ShowCategory, which filters the menu and passes the result to
 * FillGrid. A card's add request goes through PickTasteAndAdd and AddToCart; these merge
 * quantities per dish and taste, and RefreshCartBar then updates the labels and card badges. The
 * checkout page shows cart lines with −/+ buttons handled by ChangeQty. ConfirmAndPrint checks
 * stock, runs the payment dialogs and clears the cart, then records stats off the UI thread and
 * prints back on it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace BtPrintDemo
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Returns a host panel that holds a thin divider on the right and a fill-docked scrolling
        /// panel for the items. _sidebarItems must be assigned before PopulateSidebar runs, because
        /// that method does nothing while the panel is null.
        /// </summary>
        private Control BuildSidebar()
        {
            // 内嵌进可滚动容器：每项定高定位，超出即滚动（设计稿 x=0,y=images段顶,w=220,h=414 全高可滚）
            _sidebarHost = new Panel();
            _sidebarHost.Dock = DockStyle.Fill;
            _sidebarHost.Margin = new Padding(0);
            _sidebarHost.BackColor = Palette.Sidebar;
            Panel right = new Panel(); right.BackColor = Palette.Line;
            right.Dock = DockStyle.Right; right.Width = S(2);
            _sidebarHost.Controls.Add(right);

            _sidebarItems = new Panel();
            _sidebarItems.Dock = DockStyle.Fill;
            _sidebarItems.BackColor = Palette.Sidebar;
            _sidebarItems.AutoScroll = true;                 // 类目多时自动出现滚动条
            // When the vertical scroll bar appears it narrows ClientSize, so every resize re-fits
            // the item widths to the visible area.
            _sidebarItems.Resize += delegate { FitSidebarWidth(); };
            _sidebarHost.Controls.Add(_sidebarItems);
            PopulateSidebar();
            return _sidebarHost;
        }

        /// <summary>按当前类目列表生成侧边类目项。</summary>
        private void PopulateSidebar()
        {
            // A call made before BuildSidebar has created the panel does nothing, so category
            // changes can trigger a repopulate at any time.
            if (_sidebarItems == null) return;
            _sidebarItems.SuspendLayout();
            DisposeChildren(_sidebarItems);          // 释放原来那排对勾 Path GDI 对象，防换行多次累积
            _sidebarItems.Controls.Clear();
            // _sideItems is kept index-aligned with _categories. RefreshSidebarCounts and
            // ShowCategory both rely on item i belonging to category i.
            _sideItems.Clear();
            // Items are positioned absolutely rather than docked, and item i sits at y = i*H. At
            // scale 1, H is 112, so the third item (i=2) starts at y=224. AutoScroll takes its
            // range from the last item's bottom edge.
            int W = S(220), H = S(112);
            for (int i = 0; i < _categories.Count; i++)
            {
                string cat = _categories[i];
                CategoryItem it = new CategoryItem(cat, _s);
                it.Size = new Size(W, H);
                it.Location = new Point(0, i * H);
                it.Count = CountDish(cat);
                // Each Picked handler closes over its own category string, so clicking an item
                // opens that item's category.
                string captured = cat;
                it.Picked += delegate { ShowCategory(captured); };
                _sidebarItems.Controls.Add(it);
                _sideItems.Add(it);
            }
            _sidebarItems.ResumeLayout();
            // This runs after ResumeLayout because adding enough items can bring in the scroll
            // bar, which changes the client width the items must fit.
            FitSidebarWidth();
        }
        private void FitSidebarWidth()
        {
            if (_sidebarItems == null) return;
            int w = _sidebarItems.ClientSize.Width;
            // A zero or negative width occurs before the panel has a real size. Returning here
            // keeps the items from being squeezed to nothing.
            if (w <= 0) return;
            // 滚动条挤窄视口后项宽跟随适应，内容不留空白也不被遮挡
            foreach (Control c in _sidebarItems.Controls)
                if (c.Width != w) c.Width = w;
        }

        /// <summary>
        /// Counts the dishes in a category that are in stock or flagged to show when sold out. Any
        /// nonzero Stock, including a negative one, counts as available. Unlike ShowCategory, it
        /// matches on Category only, so the 热销 badge counts dishes whose Category is 热销 and leaves
        /// out dishes from other categories that have the Hot flag.
        /// </summary>
        private int CountDish(string cat)
        {
            int n = 0;
            foreach (Dish d in _menu)
                if (d.Category == cat && (d.Stock != 0 || d.ShowWhenSoldOut)) n++;
            return n;
        }

        /// <summary>库存修改后刷新侧边数量徽标。</summary>
        private void RefreshSidebarCounts()
        {
            // Both bounds are checked, so a category list that has changed without a repopulate
            // cannot index past either list.
            for (int i = 0; i < _sideItems.Count && i < _categories.Count; i++)
                _sideItems[i].Count = CountDish(_categories[i]);
        }

        /// <summary>
        /// Stores the current category, marks every sidebar item whose category string equals cat,
        /// and scrolls the selected item into view. It then builds the dish list with the same
        /// sold-out filter as CountDish and rebuilds the grid. If two categories share a name, both
        /// items are marked selected.
        /// </summary>
        private void ShowCategory(string cat)
        {
            _category = cat;
            List<string> cats = _categories;
            for (int i = 0; i < _sideItems.Count; i++)
            {
                bool sel = (i < cats.Count) && cats[i] == cat;
                _sideItems[i].Selected = sel;
                if (sel && _sidebarItems != null) _sidebarItems.ScrollControlIntoView(_sideItems[i]);
            }
            List<Dish> list = new List<Dish>();
            foreach (Dish d in _menu)
            {
                if (d.Stock == 0 && !d.ShowWhenSoldOut) continue;          // 售罄且不显示 → 客户端不可点
                // The 热销 view also collects any dish with the Hot flag, whatever its own category.
                // For example, a dish in category 面食 with Hot set appears under both 面食 and 热销.
                if (cat == "热销") { if (d.Hot || d.Category == "热销") list.Add(d); }
                else if (d.Category == cat) list.Add(d);
            }
            FillGrid(list);
        }

        // ---------- 菜品外层容器（设计稿 368,183 ~w=712,h=1061,padding 8,rows=4）----------
        private Control BuildGrid()
        {
            // 菜单区可滚动（设计稿画得比窗口高，需要滚动；类目/品名可能更多，
            // 收银机顶格是默认值，横向剩余空间由网格自适应铺满）
            _gridHost = new Panel();
            _gridHost.Dock = DockStyle.Fill;
            _gridHost.Margin = new Padding(0);
            _gridHost.BackColor = Palette.Page;
            _gridHost.AutoScroll = true;

            // Three equal percentage columns, with rows added as dishes grow. AutoSize is off, so
            // RelayoutGrid sets the grid's height explicitly.
            _grid = new TableLayoutPanel();
            _grid.ColumnCount = 3;
            _grid.RowCount = 1;                                  // 按菜品数动态增行
            _grid.GrowStyle = TableLayoutPanelGrowStyle.AddRows; // —— 超出 3 列/1 行自动换行
            _grid.AutoSize = false;
            _grid.Dock = DockStyle.Top;                          // 设计稿图片版：顶格（y=183 起，下为底栏）
            _grid.BackColor = Palette.Page;
            _grid.Padding = new Padding(S(8), S(8), S(8), 0);    // 图片版两卡间 ≈16px 净距（padding 8 + margin 4×2）
            for (int i = 0; i < 3; i++) _grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333332f)); // 仅 3 列等分铺满宽度，不撑出滚动条
            _gridHost.Controls.Add(_grid);
            // When the sidebar or scroll bar changes the viewport size, the grid's width and
            // height are recomputed.
            _gridHost.Resize += delegate { RelayoutGrid(); };    // 视口宽度/高度随侧边栏与滚动条变化时重排
            return _gridHost;
        }

        /// <summary>
        /// Rebuilds the grid for one dish list. It replaces the row styles with one fixed-height
        /// row per three dishes, places each card by index, shows a spanning placeholder label when
        /// the list is empty, then sizes the grid and refreshes the card badges.
        /// </summary>
        private void FillGrid(List<Dish> dishes)
        {
            // 设计稿卡片：~w≈348,h=350（图片版 364×344）；
            // 左右卡面向内收进一个外边距、中间 gap=4，保证菜名离卡内边框也有距离（单列不窗口滚动）。
            int cardH = S(350);                                   // 卡片高 350（保比例，ROW 方向不等比）
            _grid.SuspendLayout();
            DisposeChildren(_grid);                              // 释放每张卡片的 GDI 对象
            _grid.Controls.Clear();
            _grid.RowStyles.Clear();
            // Row count is the ceiling of count/3, with a minimum of 1. For 7 dishes, (7+2)/3
            // gives 3 rows. For 0 dishes it still gives 1 row, for the empty label.
            int rows = Math.Max(1, (dishes.Count + 2) / 3);       // 超过 4 行就继续新增行，主菜单可滚动继续展示
            _grid.RowCount = rows;
            for (int r = 0; r < rows; r++)
                _grid.RowStyles.Add(new RowStyle(SizeType.Absolute, cardH));
            for (int i = 0; i < dishes.Count; i++)
            {
                Dish d = dishes[i];
                DishCard card = new DishCard(d, _s);
                card.Dock = DockStyle.Fill;
                card.Margin = new Padding(S(4), S(4), S(4), S(4));
                Dish captured = d;
                card.AddRequested += delegate { PickTasteAndAdd(captured); };   // 点图片/+ 进入口味选择
                // Dish i goes to column i%3 and row i/3. For example, i=4 lands in column 1 of row
                // 1, the middle of the second row.
                _grid.Controls.Add(card, i % 3, i / 3);
            }
            if (dishes.Count == 0)
            {
                Label empty = new Label();
                empty.Text = Lang.T("noDish");
                empty.Font = F(26f); empty.ForeColor = Palette.TextSub; empty.AutoSize = true;
                empty.Margin = new Padding(S(16), S(30), 0, 0);
                _grid.Controls.Add(empty, 0, 0);
                // The empty-state label occupies row 0 and spans all three columns, so its text is
                // not clipped to one third of the width.
                _grid.SetColumnSpan(empty, 3);
            }
            _grid.ResumeLayout();
            // The grid is not auto-sized, so its height must be set after the row count changes.
            // Otherwise new rows would fall outside the scroll range.
            RelayoutGrid();
            // New cards take their badge counts from the current cart, so quantities already
            // chosen stay visible after switching category.
            SyncCardQty();
        }

        /// <summary>按视口高度重排：行高取设计稿基准（可滚动展示），列宽跟随视口铺满。</summary>
        private void RelayoutGrid()
        {
            // Height is the top and bottom padding plus rows × 350 scaled. At scale 1 with 3 rows
            // that is 8 + 0 + 1050 = 1058. Width follows the viewport, with a floor of S(600).
            if (_grid == null || _gridHost == null) return;
            int viewportW = _gridHost.ClientSize.Width;                  // 滚动条挤窄视口后列宽跟随适应
            if (viewportW <= 0) return;
            int rows = Math.Max(1, _grid.RowCount);
            int rowH = S(350);                                            // 卡片高 350（保比例，ROW 方向不等比）
            int fullH = _grid.Padding.Vertical + rows * rowH;            // 保比例完整高度，菜品多就向下滚动
            // The vertical scroll bar is predicted from fullH against the viewport height, and its
            // system width is removed from the grid width. With the bar present, the three columns
            // still fit without a horizontal scroll.
            int vSb = fullH > _gridHost.ClientSize.Height ? SystemInformation.VerticalScrollBarWidth : 0;
            _grid.Width = Math.Max(S(600), viewportW - vSb);             // 扣掉滚动条宽 —— 不再横向滚动
            _grid.Height = fullH;
        }

        // ---------- 菜单页底栏（白底，左合计+购物车数量，右红色"结账"按钮）----------
        private Control BuildCartBar()
        {
            // White bar with a top divider, a painted count circle, a "selected" count label, the
            // total amount, and a right-aligned checkout button.
            Panel p = new Panel();
            p.Dock = DockStyle.Fill;
            p.Margin = new Padding(0);
            p.BackColor = Color.White;
            Panel top = new Panel(); top.BackColor = Palette.Line; top.Dock = DockStyle.Top; top.Height = S(2);
            p.Controls.Add(top);

            // 红圈数量图标（红底白字 42px 700）
            _cartDot = new Panel();
            _cartDot.Size = new Size(S(100), S(100));
            _cartDot.Location = new Point(S(32), S(40));
            _cartDot.BackColor = Color.Transparent;
            // Each paint redraws the circle and the current CartCount. The font, brushes and
            // format are created per paint and disposed by the using blocks. RefreshCartBar
            // invalidates the panel so the number updates.
            _cartDot.Paint += delegate(object s, PaintEventArgs e)
            {
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                using (SolidBrush br = new SolidBrush(Palette.Red))
                    e.Graphics.FillEllipse(br, 0, 0, _cartDot.Width - 1, _cartDot.Height - 1);
                using (Font f = new Font("Microsoft YaHei UI", 42f * _s, FontStyle.Bold, GraphicsUnit.Pixel))
                using (SolidBrush br = new SolidBrush(Color.White))
                using (StringFormat sf = new StringFormat())
                {
                    sf.Alignment = StringAlignment.Center; sf.LineAlignment = StringAlignment.Center;
                    e.Graphics.DrawString(CartCount().ToString(), f, br,
                        new RectangleF(0, 0, _cartDot.Width, _cartDot.Height), sf);
                }
            };
            p.Controls.Add(_cartDot);

            _lblCartCount = new Label();
            _lblCartCount.Text = Lang.T("selected", 0);
            _lblCartCount.Font = F(22f);                          // 设计稿 22px 400
            _lblCartCount.ForeColor = Palette.TextSub;
            _lblCartCount.AutoSize = true;
            _lblCartCount.Location = new Point(S(154), S(42));
            p.Controls.Add(_lblCartCount);
            _lblCartTotal = new Label();
            _lblCartTotal.Text = "¥0.00";
            _lblCartTotal.Font = F(46f, FontStyle.Bold);
            _lblCartTotal.ForeColor = Palette.Red;                // 设计稿 #FF1700 红色金额
            _lblCartTotal.AutoSize = true;
            _lblCartTotal.Location = new Point(S(152), S(78));
            p.Controls.Add(_lblCartTotal);

            // 底栏大红"结账"按钮（设计稿 x=680 ~w=355,h=125,fill #FF0000,radius 22,文字 #FFF 40px 700)
            RoundButton bb = _btnCheckout = new RoundButton(Lang.T("checkout"), _s);
            bb.Font = new Font("Microsoft YaHei UI", 40f * _s, FontStyle.Bold, GraphicsUnit.Pixel);
            bb.BaseColor = Palette.Red;
            bb.TextColor = Color.White;
            bb.Radius = 22;
            bb.Size = new Size(S(348), S(116));
            // Right-aligned: the button's right edge sits S(32) inside the scaled design width.
            bb.Location = new Point(S(DESIGN_W) - S(32) - S(348), S(32));
            bb.Click += delegate { ShowCheckout(); };
            p.Controls.Add(bb);
            return p;
        }

        /// <summary>
        /// Each control is null-checked, so this method can run before the cart bar has been built.
        /// </summary>
        private void RefreshCartBar()
        {
            if (_lblCartTotal != null) _lblCartTotal.Text = "¥" + ReceiptBuilder.Money(CartTotal());
            if (_lblCartCount != null) _lblCartCount.Text = Lang.T("selected", CartCount());
            if (_cartDot != null) _cartDot.Invalidate();
            SyncCardQty();                                       // 加/减后菜品卡 + ① 角标同步
        }

        /// <summary>菜品卡右上角 ① 角标 = 该菜品（无论味型）合计数量，与底栏购物车统计一致。</summary>
        private void SyncCardQty()
        {
            // Each card's badge is the total Qty of every cart line whose Dish is the same object,
            // whatever the taste. For example, lines of 2 spicy and 1 mild for one dish give a
            // badge of 3. The match is by reference, so only the Dish instance the card was built
            // from is counted.
            if (_grid == null) return;
            foreach (Control c in _grid.Controls)
            {
                DishCard card = c as DishCard;
                if (card == null) continue;
                int sum = 0;
                foreach (CartLine l in _cart) if (ReferenceEquals(l.Dish, card.Dish)) sum += l.Qty;
                card.Qty = sum;
            }
        }

        /// <summary>
        /// Total item count across all lines. It feeds the circle, the "selected" label and the
        /// status text.
        /// </summary>
        private int CartCount()
        {
            int n = 0;
            foreach (CartLine l in _cart) n += l.Qty;
            return n;
        }

        /// <summary>
        /// Sums each line's Amount, so the total follows however CartLine computes its amount.
        /// </summary>
        private decimal CartTotal()
        {
            decimal t = 0m;
            foreach (CartLine l in _cart) t += l.Amount;
            return t;
        }

        /// <summary>菜品卡/图片点击入口：先校验库存，再弹口味选择（设计稿 popup-taste）。</summary>
        private void PickTasteAndAdd(Dish d)
        {
            // Stock 0 means sold out. A positive Stock caps the combined quantity across all
            // tastes of the dish. A negative Stock skips the cap. For example, with Stock 3 and a
            // cart holding 2 spicy and 1 mild, onHand is 3, which is at least 3, so the toast
            // shows and no taste dialog opens.
            if (d == null) return;
            if (d.Stock == 0) { ShowToast(Lang.Tr("该菜品已售罄", "This dish is sold out"), Color.FromArgb(198, 40, 40)); return; }
            if (d.Stock > 0)
            {
                int onHand = 0;
                foreach (CartLine l in _cart) if (ReferenceEquals(l.Dish, d)) onHand += l.Qty;
                if (onHand >= d.Stock)
                {
                    ShowToast(Lang.Tr("库存不足：" + d.Name + " 仅剩 " + d.Stock + " 份",
                                      "Insufficient stock: " + d.Name + " has only " + d.Stock),
                              Color.FromArgb(198, 40, 40));
                    return;
                }
            }
            // The stock check happens before the taste dialog so the customer is not asked to
            // choose a taste for a dish that cannot be added. AddToCart checks again when the
            // dialog returns.
            string[] tastes = d.LocalizedTasteList();
            if (tastes.Length == 0) { AddToCart(d, ""); return; }        // 无备注配置时直接加，不弹窗
            using (TasteDialog dlg = new TasteDialog(d.Name, "¥" + ReceiptBuilder.Money(d.Price), tastes))
            {
                // Cancelling the taste dialog adds nothing.
                if (dlg.ShowDialog(this) == DialogResult.OK) AddToCart(d, dlg.SelectedTaste);
            }
        }

        /// <summary>
        /// Turns full-width commas into ASCII commas, splits, trims, and drops empty and repeated
        /// entries while keeping first-seen order. For example, "微辣，不辣, 微辣" gives two entries, 微辣
        /// then 不辣.
        /// </summary>
        private static string[] SplitTastes(string s)
        {
            if (string.IsNullOrEmpty(s)) return new string[0];
            List<string> list = new List<string>();
            foreach (string part in s.Replace("，", ",").Split(','))
            {
                string t = part.Trim();
                if (t.Length > 0 && !list.Contains(t)) list.Add(t);
            }
            return list.ToArray();
        }

        private void AddToCart(Dish d)
        {
            AddToCart(d, "");
        }

        /// <summary>
        /// A null dish gets the same sold-out toast as Stock 0. The cap check matches
        /// PickTasteAndAdd, so a dish at its limit is refused here too. taste must not be null,
        /// because the status message reads its Length.
        /// </summary>
        private void AddToCart(Dish d, string taste)
        {
            if (d == null || d.Stock == 0) { ShowToast(Lang.Tr("该菜品已售罄", "This dish is sold out"), Color.FromArgb(198, 40, 40)); return; }
            if (d.Stock > 0)
            {
                int onHand = 0;
                foreach (CartLine x in _cart) if (ReferenceEquals(x.Dish, d)) onHand += x.Qty;
                if (onHand >= d.Stock)
                {
                    ShowToast(Lang.Tr("库存不足：" + d.Name + " 仅剩 " + d.Stock + " 份",
                                      "Insufficient stock: " + d.Name + " has only " + d.Stock),
                              Color.FromArgb(198, 40, 40));
                    return;
                }
            }
            CartLine hit = null;
            foreach (CartLine l in _cart)
                if (ReferenceEquals(l.Dish, d) && l.Taste == taste) { hit = l; break; }
            if (hit == null)
            {
                // A new line starts at 0 so that the increment below gives 1 in both the new-line
                // and existing-line cases.
                hit = new CartLine(); hit.Dish = d; hit.Taste = taste; hit.Qty = 0;
                _cart.Add(hit);
            }
            hit.Qty++;
            // Refreshing here keeps the total, count, circle and card badges in step with every
            // add.
            RefreshCartBar();
            SetStatus("已加入 " + d.Name + (taste.Length > 0 ? "（" + taste + "）" : "") + "　共 " + CartCount() + " 件");
        }

        // ---------- 结算页 ----------
        private void BuildCheckoutPage()
        {
            // The page starts hidden and is added to the form's controls. ShowCheckout displays it
            // through ShowPage, and the back button calls HidePages.
            _pageCheckout = new Panel();
            _pageCheckout.Dock = DockStyle.Fill;
            _pageCheckout.BackColor = Palette.Page;
            _pageCheckout.Visible = false;
            Controls.Add(_pageCheckout);

            TableLayoutPanel layout = new TableLayoutPanel();
            layout.Dock = DockStyle.Fill;
            layout.ColumnCount = 1;
            layout.RowCount = 3;
            // Three rows: a fixed top bar, a fill list area that scrolls, and a fixed bottom area
            // for the total and submit button.
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, S(132)));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, S(300)));
            _pageCheckout.Controls.Add(layout);

            // 顶栏（白底，左返回按钮 + 标题，底部分隔线）
            Panel top = new Panel();
            top.Dock = DockStyle.Fill; top.Margin = new Padding(0);
            top.BackColor = Color.White;
            layout.Controls.Add(top, 0, 0);
            RoundButton bb = _btnBack = new RoundButton(Lang.T("back"), _s);
            bb.Font = new Font("Microsoft YaHei UI", 26f * _s, FontStyle.Bold, GraphicsUnit.Pixel);
            bb.BaseColor = Palette.Page; bb.TextColor = Palette.Text;
            bb.BorderColor = Palette.Line; bb.Radius = 14;
            bb.Size = new Size(S(150), S(72));
            bb.Location = new Point(S(24), S(30));
            bb.Click += delegate { HidePages(); };
            top.Controls.Add(bb);
            Label title = _lblCheckoutTitle = new Label();
            title.Text = Lang.T("confirmOrder");
            title.Font = F(38f, FontStyle.Bold); title.ForeColor = Palette.Text;   // 设计稿 38px 700
            title.AutoSize = true; title.Location = new Point(S(200), S(38));       // 紧跟返回按钮
            top.Controls.Add(title);
            Panel sep = new Panel(); sep.BackColor = Palette.Line;
            sep.Dock = DockStyle.Bottom; sep.Height = S(2);
            top.Controls.Add(sep);

            // 列表区
            _checkoutList = new Panel();
            _checkoutList.Dock = DockStyle.Fill; _checkoutList.Margin = new Padding(0);
            _checkoutList.AutoScroll = true; _checkoutList.BackColor = Palette.Page;
            _checkoutList.Padding = new Padding(S(24), S(20), S(24), S(20));
            layout.Controls.Add(_checkoutList, 0, 1);

            // 底部（合计标签、红色金额、支付提示、确认结账红按钮）
            Panel bottom = new Panel();
            bottom.Dock = DockStyle.Fill; bottom.Margin = new Padding(0);
            bottom.BackColor = Color.White;
            layout.Controls.Add(bottom, 0, 2);
            Label totalLbl = _lblCheckoutSumLabel = new Label();
            totalLbl.Text = Lang.T("total");
            totalLbl.Font = F(24f); totalLbl.ForeColor = Palette.TextSub;
            totalLbl.AutoSize = true; totalLbl.Location = new Point(S(32), S(34));
            bottom.Controls.Add(totalLbl);
            _lblCheckTotal = new Label();
            _lblCheckTotal.Text = "¥0.00";
            _lblCheckTotal.Font = F(60f, FontStyle.Bold);
            _lblCheckTotal.ForeColor = Palette.Red;
            _lblCheckTotal.AutoSize = true;
            _lblCheckTotal.Location = new Point(S(30), S(68));
            bottom.Controls.Add(_lblCheckTotal);
            _lblPayHint = new Label();
            _lblPayHint.Text = Lang.T("submitHint");
            _lblPayHint.Font = F(22f); _lblPayHint.ForeColor = Palette.TextSub;
            _lblPayHint.AutoSize = false; _lblPayHint.TextAlign = ContentAlignment.MiddleRight;  // 靠右，设计稿 x=524 ~w=508
            _lblPayHint.Size = new Size(S(560), S(96));
            // The pay hint uses the same right margin as the cart bar's checkout button, and its
            // text is right-aligned within a fixed box.
            _lblPayHint.Location = new Point(S(DESIGN_W) - S(32) - S(560), S(60));
            bottom.Controls.Add(_lblPayHint);
            RoundButton pb = _btnSubmit = new RoundButton(Lang.T("submit"), _s);
            pb.Font = new Font("Microsoft YaHei UI", 40f * _s, FontStyle.Bold, GraphicsUnit.Pixel);
            pb.BaseColor = Palette.Red; pb.TextColor = Color.White;
            pb.Radius = 22;
            pb.Size = new Size(S(1032), S(112));
            pb.Location = new Point(S(24), S(176));
            pb.Click += delegate { ConfirmAndPrint(); };
            bottom.Controls.Add(pb);
        }

        // ---------- 结账页逻辑 ----------
        private void ShowCheckout()
        {
            // Checks run in order: the license first, then an empty cart. The list is rebuilt on
            // every visit so it reflects the current cart.
            if (Lic.Blocked()) { MessageBox.Show(this, Lang.Tr("本机未授权，厂家后台已设置为禁止下单。请先完成续费授权。", "This terminal is not licensed. Ordering is disabled by the manufacturer."), Lang.Tr("授权提示", "License required"), MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            if (_cart.Count == 0) { MessageBox.Show(this, "还没有选择菜品。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            FillCheckoutList();
            ShowPage(_pageCheckout);
        }

        /// <summary>
        /// Rebuilds one white row per cart line, showing the name, the unit price with any taste,
        /// −/qty/+ controls, and the line amount. It then sets the checkout total from CartTotal.
        /// </summary>
        private void FillCheckoutList()
        {
            _checkoutList.SuspendLayout();
            DisposeChildren(_checkoutList);                      // 释放每行的 +/- 等圆角按钮 GDI 对象
            _checkoutList.Controls.Clear();
            int y = 0;
            foreach (CartLine line in _cart)
            {
                // The −/+ handlers hold the CartLine object itself, so ChangeQty edits that exact
                // line even after the list is rebuilt.
                CartLine captured = line;
                Panel row = new Panel();
                row.BackColor = Color.White;
                row.Size = new Size(S(984), S(140));
                // Rows are placed absolutely at a step of S(156): 140 for the row plus a 16 gap.
                // At scale 1 the third row starts at y=312.
                row.Location = new Point(0, y);
                row.Margin = new Padding(0);
                _checkoutList.Controls.Add(row);

                Label name = new Label();
                name.Text = line.Dish.Name;
                name.Font = F(30f, FontStyle.Bold);
                name.ForeColor = Palette.Text;
                name.AutoSize = true;
                name.Location = new Point(S(24), S(24));
                row.Controls.Add(name);
                Label price = new Label();
                price.Text = "¥" + ReceiptBuilder.Money(line.Dish.Price) + " / 份" + (line.Taste.Length > 0 ? "　·　" + line.Taste : "");
                price.Font = F(22f);
                price.ForeColor = Palette.TextSub;
                price.AutoSize = true;
                price.Location = new Point(S(24), S(74));
                row.Controls.Add(price);

                RoundButton rm = new RoundButton("−", _s);
                rm.Font = new Font("Microsoft YaHei UI", 34f * _s, FontStyle.Bold, GraphicsUnit.Pixel);
                rm.BaseColor = Color.White; rm.TextColor = Palette.Text;
                rm.BorderColor = Palette.Line; rm.Radius = 12;
                rm.Size = new Size(S(72), S(72));
                rm.Location = new Point(S(560), S(34));
                rm.Click += delegate { ChangeQty(captured, -1); };
                row.Controls.Add(rm);
                Label qty = new Label();
                qty.Text = line.Qty.ToString();
                qty.Font = F(30f, FontStyle.Bold);
                qty.ForeColor = Palette.Text;
                qty.AutoSize = false; qty.TextAlign = ContentAlignment.MiddleCenter;
                qty.Size = new Size(S(80), S(72));
                qty.Location = new Point(S(640), S(34));
                row.Controls.Add(qty);
                RoundButton ad = new RoundButton("+", _s);
                ad.Font = new Font("Microsoft YaHei UI", 34f * _s, FontStyle.Bold, GraphicsUnit.Pixel);
                ad.BaseColor = Palette.Red; ad.TextColor = Color.White;
                ad.Radius = 12;
                ad.Size = new Size(S(72), S(72));
                ad.Location = new Point(S(728), S(34));
                ad.Click += delegate { ChangeQty(captured, +1); };
                row.Controls.Add(ad);

                Label sub = new Label();
                sub.Text = "¥" + ReceiptBuilder.Money(line.Amount);
                sub.Font = F(30f, FontStyle.Bold);
                sub.ForeColor = Palette.Red;
                sub.AutoSize = false; sub.TextAlign = ContentAlignment.MiddleRight;
                sub.Size = new Size(S(160), S(72));
                sub.Location = new Point(S(800), S(34));
                row.Controls.Add(sub);
                y += S(156);
            }
            _checkoutList.ResumeLayout();
            _lblCheckTotal.Text = "¥" + ReceiptBuilder.Money(CartTotal());
        }

        private void ChangeQty(CartLine line, int delta)
        {
            // An increment here goes straight to the line. Stock is checked again by
            // LocalDb.CheckStock in ConfirmAndPrint.
            line.Qty += delta;
            // A line that drops to zero or below is removed, so the cart never holds empty lines.
            if (line.Qty <= 0) _cart.Remove(line);
            RefreshCartBar();
            // When the last line is removed, the checkout page closes back to the menu. Otherwise
            // the whole list is rebuilt with the new quantities.
            if (_cart.Count == 0) { HidePages(); }
            else FillCheckoutList();
        }

        /// <summary>
        /// 点【支付下单】→ 校验库存 → 选择付款方式并弹出付款窗口 → 支付成功后在后台打印小票。
        /// </summary>
        private void ConfirmAndPrint()
        {
            // Order matters here. The license and empty-cart checks come first, then the database
            // stock check, then method selection and payment. Only after a confirmed payment are
            // receipts built, the cart cleared and printing queued. A cancelled payment leaves the
            // cart unchanged.
            if (Lic.Blocked()) { MessageBox.Show(this, Lang.Tr("本机未授权，厂家后台已设置为禁止下单。请先完成续费授权。", "This terminal is not licensed. Ordering is disabled by the manufacturer."), Lang.Tr("授权提示", "License required"), MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            if (_cart.Count == 0) return;
            var items = CartToReceiptItems();
            string stockErr;
            if (!LocalDb.CheckStock(items, out stockErr))
            {
                MessageBox.Show(this, stockErr, Lang.Tr("库存不足", "Insufficient stock"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            ReceiptOptions o = BuildOrderOptions();
            decimal total = 0m;
            // The charged total is summed from the receipt items rather than taken from CartTotal,
            // so the payment and the receipt use the same figures.
            foreach (ReceiptItem it in items) total += it.Amount;
            PayConfig cfg = PayConfig.Load();
            List<PaymentMethodOption> paymentOptions = PaymentMethodCatalog.Build(cfg);
            string preferredMethod = null;
            // The chooser appears only when there are two or more methods. With exactly one, it is
            // preselected. With none, preferredMethod stays null for PayDialog.
            if (paymentOptions.Count > 1)
            {
                using (PaymentMethodDialog choose = new PaymentMethodDialog(paymentOptions, total))
                {
                    if (choose.ShowDialog(this) != DialogResult.OK || choose.SelectedOption == null)
                    {
                        SetStatus(Lang.T("payCancelled"));
                        return;
                    }
                    preferredMethod = choose.SelectedOption.Id;
                }
            }
            else if (paymentOptions.Count == 1)
            {
                preferredMethod = paymentOptions[0].Id;
            }

            using (PayDialog pay = new PayDialog(cfg, o.OrderNo, total, Lang.Tr("自助点餐 ", "Self-Service Order ") + o.OrderNo, preferredMethod))
            {
                if (pay.ShowDialog(this) != DialogResult.OK)     // 取消 / 超时 → 不出餐不出小票
                {
                    SetStatus(Lang.T("payCancelled"));
                    return;
                }
                // The method recorded on the receipt comes from the pay dialog, so it can differ
                // from the preselected one.
                o.PayMethod = pay.PaidMethod;                    // 小票上写实际收到的付款方式
                PlayPaymentPrompt();
            }
            // Both receipts are built from the items list obtained before payment and before
            // ClearCart runs.
            ReceiptDoc customer = ReceiptBuilder.Build(items, o);
            ReceiptDoc kitchen = ReceiptBuilder.BuildKitchen(items, o);
            HidePages();
            ClearCart();
            ShowToast(Lang.T("payPrinting", ReceiptBuilder.Money(total)), Color.FromArgb(38, 42, 52));
            // Saving runs off the UI thread; printing is handed back to the UI thread, which owns
            // the printer selection controls.
            RunAsync(delegate
            {
                // Failures while saving stats are ignored, so a storage error does not stop the
                // receipts from printing.
                try { Stats.Record(o.OrderNo, o.Time, o.TableNo, o.PayMethod, items, o.PickupNo); }      // 持久化：前台客流每日 TOP 菜
                catch { }
                Ui(delegate
                {
                    System.Text.StringBuilder log = new System.Text.StringBuilder();
                    System.Text.StringBuilder err = new System.Text.StringBuilder();
                    PrintOne(_cboCustMode, _cboCustPort, _cboCustBaud, customer, "customer.bin", Lang.Tr("前台小票", "Customer receipt"), log, err);
                    // The kitchen ticket prints only when the stored KITCHEN_ENABLED value is "1".
                    // With the default "0", only the customer receipt goes out.
                    if (Store.Get("KITCHEN_ENABLED", "0") == "1")
                        PrintOne(_cboKitchenMode, _cboKitchenPort, _cboKitchenBaud, kitchen, "kitchen.bin", Lang.Tr("后厨单", "Kitchen ticket"), log, err);
                    // Errors from both receipts are collected and reported together once, under
                    // code 3.
                    if (err.Length > 0) LogFail(3, err.ToString());
                });
            });
        }

        /// <summary>支付成功语音：中文/英文读取后台配置的播报词，其它语言使用既有播报。</summary>
        private void PlayPaymentPrompt()
        {
            // For Chinese and English, the phrase comes from configurable store keys with built-in
            // defaults. Any other language uses the speech helper's own payment prompt for the
            // current language.
            if (Lang.IsChinese) Speech.Say(Store.Get("SAY_PAID", "支付成功，请取走小票"), "zh");
            else if (Lang.IsEn) Speech.Say(Store.Get("SAY_PAID_EN", "Payment successful. Please take your receipt."), "en");
            else Speech.SayPaymentSuccess(Lang.Current);
        }

        /// <summary>打印失败：写诊断日志并提示顾客找工作人员；不抛异常。</summary>
        private void LogFail(int code, string err)
        {
            // The code is only included in the diagnostic text. The toast is posted through Ui, so
            // it always appears on the UI thread.
            Diag("打印失败(" + code + ")：" + err);
            Ui(delegate { ShowToast(Lang.T("payFailPrint"), Color.FromArgb(198, 40, 40)); });
        }

        /// <summary>按所选连接方式发送一张小票；未配置打印机时把指令写到 out 目录。</summary>
        private void PrintOne(ComboBox modeCb, ComboBox targetCb, ComboBox baudCb, ReceiptDoc doc, string file, string label,
                              System.Text.StringBuilder log, System.Text.StringBuilder err)
        {
            // With no target configured, the ToEscPos bytes are written to the out directory, and
            // only a log line is added, never an error. Otherwise SendVia returns null on success
            // or an error message. A failure goes into both the log and the error text that
            // ConfirmAndPrint passes to LogFail.
            string target = TargetName(modeCb, targetCb);
            if (string.IsNullOrEmpty(target))
            {
                File.WriteAllBytes(Path.Combine(OutDir(), file), doc.ToEscPos());
                log.AppendLine(label + Lang.Tr("：未配置 → out\\", ": not configured -> out\\") + file);
                return;
            }
            string error = SendVia(modeCb, targetCb, baudCb, doc);
            if (error == null) log.AppendLine(label + Lang.Tr("：已发送到 ", ": sent to ") + target);
            else
            {
                log.AppendLine(label + Lang.Tr("：失败 ", ": FAILED ") + error);
                err.AppendLine("· " + label + "（" + target + "）： " + error);
            }
        }
    }
}
