/*
 * Runs a cashier terminal window: a category list, a grid of dish tiles, and a cart with order
 * fields and payment buttons. LoadMenu fills _menu and the category list, and its category
 * selection calls RenderDishes. RenderDishes filters _menu into tiles and lays out the scrolling
 * viewport. Tile clicks go through AddDish into _cart, and RefreshCart redraws the cart grid and
 * the total. A 3-second timer polls terminal state, watches for a restart token and reloads the
 * menu on every tenth tick. Checkout turns _cart into a server order, prints locally where a
 * printer is configured, then clears the cart and reloads the menu. A modal order dialog lists
 * today's orders for refund and for settling unpaid ones.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace CashierTerminal {
    internal sealed class CashierForm : Form {
        /// <summary>
        /// Every server call goes through this object: menu, state, orders, refunds, settling and
        /// shifts. Its BaseUrl is also passed to the dish tiles and shown in the status bar.
        /// </summary>
        private readonly CashierApi _api;
        /// <summary>
        /// The state passed in at construction is read only here and in BuildUi, for the language,
        /// shop name and cashier name. Later polls use fresh dictionaries from _api.State instead.
        /// </summary>
        private readonly Dictionary<string, object> _state;
        /// <summary>
        /// Holds the dishes from the most recent LoadMenu. It is cleared and refilled on each
        /// reload, so cart lines may still hold DishItem objects from an earlier load.
        /// </summary>
        private readonly List<DishItem> _menu = new List<DishItem>();
        /// <summary>
        /// Holds one line per dish name, kept in the same order as the rows of _cartList. ChangeQty
        /// relies on that order, because it uses the grid row index directly as an index into this
        /// list.
        /// </summary>
        private readonly List<CartLine> _cart = new List<CartLine>();
        private readonly List<string> _categories = new List<string>();
        /// <summary>
        /// This panel is not docked and does not scroll by itself. Scrolling moves it inside
        /// _dishViewport by setting its Top or Left to the negative scroll value, and it can be far
        /// larger than the viewport.
        /// </summary>
        private readonly FlowLayoutPanel _dishPanel = new FlowLayoutPanel();
        private readonly Panel _dishViewport = new Panel();
        /// <summary>
        /// These are custom scroll bars used in place of AutoScroll. The vertical one serves the
        /// normal wrapped layout and the horizontal one serves the single-row compact layout.
        /// </summary>
        private readonly VScrollBar _dishScrollBar = new VScrollBar();
        private readonly HScrollBar _dishHScrollBar = new HScrollBar();
        private readonly ListBox _catList = new ListBox();
        private readonly DataGridView _cartList = new DataGridView();
        private readonly TextBox _search = new TextBox();
        private readonly Label _shop = new Label(), _cashier = new Label(), _clock = new Label(), _shiftLabel = new Label(), _total = new Label(), _status = new Label(), _menuCount = new Label(), _cartCount = new Label();
        private readonly TextBox _table = new TextBox(), _address = new TextBox(), _note = new TextBox();
        private readonly ComboBox _orderType = new ComboBox();
        /// <summary>
        /// Ticks every 3000 ms to call RefreshState, and every tenth tick, about every 30 seconds,
        /// it also calls LoadMenu.
        /// </summary>
        private readonly Timer _timer = new Timer();
        /// <summary>
        /// A one-shot timer that HandleRestartSignal arms. Its handler stops it first and then
        /// restarts the application.
        /// </summary>
        private readonly Timer _restartDelay = new Timer();
        /// <summary>
        /// Set once a restart has been armed so that later polls skip the token check. Nothing
        /// clears it, because the process restarts.
        /// </summary>
        private bool _restartScheduled;
        private int _menuRefreshTick;
        /// <summary>
        /// The idempotency key for the order request of the current cart. It is null until Checkout
        /// creates one, and it is cleared by RefreshCart and by a server response that is not ok.
        /// </summary>
        private string _pendingRequestId;
        /// <summary>
        /// The selected category; "全部" means all dishes, and any other value must equal
        /// DishItem.Category exactly. It starts empty, and LoadMenu's selection of list index 0
        /// sets it to "全部".
        /// </summary>
        private string _category = "";
        private readonly RoundedButton _allDishesButton = new RoundedButton();
        /// <summary>
        /// Decided once in the constructor and never changed. It selects the smaller fixed sizes
        /// and the horizontal, non-wrapping dish strip handled by LayoutDishViewport1366.
        /// </summary>
        private readonly bool _compact1366;
        private readonly bool _layoutTest1366;

        public CashierForm(CashierApi api, Dictionary<string, object> state) {
            _api = api; _state = state;
            // The layout test mode is on when the environment variable begins with "1366x768",
            // compared case-insensitively. A missing variable becomes an empty string and leaves
            // the mode off.
            var layoutTest = Environment.GetEnvironmentVariable("CASHIER_LAYOUT_TEST") ?? "";
            _layoutTest1366 = layoutTest.StartsWith("1366x768", StringComparison.OrdinalIgnoreCase);
            bool forced1366 = false;
            try {
                // A mode file beside the executable can also force the compact layout. Any read
                // error is swallowed and leaves forced1366 false.
                var modeFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cashier-layout.mode");
                if (File.Exists(modeFile)) forced1366 = File.ReadAllText(modeFile).Trim().StartsWith("1366x768", StringComparison.OrdinalIgnoreCase);
            } catch { }
            // With no primary screen, the fallback of 1920x1080 fails both size tests, so the
            // compact layout then comes only from the two flags.
            var bounds = Screen.PrimaryScreen == null ? new Rectangle(0, 0, 1920, 1080) : Screen.PrimaryScreen.Bounds;
            // Compact mode is used when either flag is set or the screen is small in one
            // dimension. For example, a 1366x768 screen gives width 1366 <= 1400, so it is
            // compact. A 1600x900 screen passes neither test, so it uses the full layout.
            _compact1366 = forced1366 || _layoutTest1366 || bounds.Width <= 1400 || bounds.Height <= 800;
            CashierLocalization.Set(CashierApi.Str(state, "lang"));
            Text = "自助点餐 · 前台收银"; StartPosition = FormStartPosition.CenterScreen;
            // Test mode pins a borderless 1366x768 window at the screen origin instead of
            // maximizing, so the layout report measures a known size.
            if (_layoutTest1366) {
                WindowState = FormWindowState.Normal;
                FormBorderStyle = FormBorderStyle.None;
                StartPosition = FormStartPosition.Manual;
                Bounds = new Rectangle(0, 0, 1366, 768);
            } else WindowState = FormWindowState.Maximized;
            MinimumSize = new Size(1024, 600); AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = CashierTheme.Page; Font = new Font("Microsoft YaHei UI", 14f, FontStyle.Regular, GraphicsUnit.Pixel);
            // BuildUi must run before LoadMenu, because LoadMenu fills _catList and sets its
            // selection, and that selection renders tiles into _dishPanel. RefreshCart then shows
            // the empty cart and its zero total.
            BuildUi();
            LoadMenu(); RefreshState(); RefreshCart(); CashierLocalization.Apply(this);
            // RefreshState runs on every tick. The counter resets at 10, so the menu, including
            // stock, is reloaded on every tenth tick.
            _timer.Interval = 3000; _timer.Tick += delegate { RefreshState(); _menuRefreshTick++; if (_menuRefreshTick >= 10) { _menuRefreshTick = 0; LoadMenu(); } }; _timer.Start();
            _restartDelay.Tick += delegate { _restartDelay.Stop(); Application.Restart(); };
            // Both timers are stopped when the form starts closing, so no tick polls the server or
            // restarts the application during shutdown.
            FormClosing += delegate { _timer.Stop(); _restartDelay.Stop(); };
            // Only in layout test mode, once the form is first shown, this writes a text report of
            // the dish layout next to the executable. Errors are ignored.
            Shown += delegate {
                if (!_layoutTest1366) return;
                try {
                    int visible = 0;
                    // A card counts as visible when its span overlaps 0 to the viewport width.
                    // Coordinates are relative to _dishPanel, whose Left is 0 after the scroll
                    // reset in RenderDishes.
                    foreach (Control card in _dishPanel.Controls) if (card.Left < _dishViewport.ClientSize.Width && card.Right > 0) visible++;
                    var report = "resolution=" + ClientSize.Width + "x" + ClientSize.Height + "\r\ncompact1366=" + _compact1366 + "\r\ndishCardsTotal=" + _dishPanel.Controls.Count + "\r\ndishCardsVisible=" + visible + "\r\ndishViewport=" + _dishViewport.ClientSize.Width + "x" + _dishViewport.ClientSize.Height + "\r\ndishPanelWidth=" + _dishPanel.Width + "\r\nlastDishRight=" + (_dishPanel.Controls.Count == 0 ? 0 : _dishPanel.Controls[_dishPanel.Controls.Count - 1].Right) + "\r\nhorizontalScrollVisible=" + _dishHScrollBar.Visible + "\r\nhorizontalScrollMaximum=" + _dishHScrollBar.Maximum + "\r\n";
                    // The report is written in UTF-8 without a byte-order mark.
                    File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cashier-1366-layout-test.txt"), report, new UTF8Encoding(false));
                } catch { }
            };
        }

        /// <summary>
        /// Builds the three-row root: the red header, the body, and the status footer. The body
        /// holds three columns: categories, menu and cart.
        /// </summary>
        private void BuildUi() {
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, BackColor = CashierTheme.Page };
            // The header and footer rows have fixed heights that shrink in compact mode (82/28
            // against 96/34). The body row takes all remaining height.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, _compact1366 ? 82 : 96)); root.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, _compact1366 ? 28 : 34)); Controls.Add(root);

            var top = new GradientPanel { Dock = DockStyle.Fill, Color1 = CashierTheme.Red, Color2 = CashierTheme.RedDark }; root.Controls.Add(top, 0, 0);
            var logo = new RoundedPanel { Left = 24, Top = 20, Width = 56, Height = 56, Radius = 16, FillColor = Color.White, BorderColor = Color.White };
            top.Controls.Add(logo);
            // Image.FromFile throws if the icon file is missing or unreadable. The catch then
            // shows a single-character label in the logo box instead.
            try { var icon = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Transparent, Padding = new Padding(5), Image = Image.FromFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cashier-icon.png")) }; logo.Controls.Add(icon); }
            catch { var l = new Label { Text = "收", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = CashierTheme.Red, BackColor = Color.Transparent, Font = CashierTheme.Font(29, FontStyle.Bold) }; logo.Controls.Add(l); }
            top.Controls.Add(new Label { Text = "前台收银", ForeColor = Color.White, BackColor = Color.Transparent, Font = CashierTheme.Font(27, FontStyle.Bold), AutoSize = true, Location = new Point(96, 15) });
            _shop.Text = CashierApi.Str(_state, "shopName"); _shop.ForeColor = Color.FromArgb(255, 232, 234); _shop.BackColor = Color.Transparent; _shop.Font = CashierTheme.Font(13, FontStyle.Bold); _shop.AutoSize = true; _shop.Location = new Point(98, 54); top.Controls.Add(_shop);
            _cashier.Text = "收银员：" + CashierApi.Str(_state, "displayName"); _cashier.ForeColor = Color.FromArgb(255, 244, 245); _cashier.BackColor = Color.Transparent; _cashier.Font = CashierTheme.Font(11); _cashier.AutoSize = true; _cashier.Location = new Point(320, 56); top.Controls.Add(_cashier);
            _shiftLabel.Text = "未开班"; _shiftLabel.ForeColor = Color.FromArgb(255, 241, 190); _shiftLabel.BackColor = Color.Transparent; _shiftLabel.Font = CashierTheme.Font(11, FontStyle.Bold); _shiftLabel.AutoSize = true; _shiftLabel.Location = new Point(490, 56); top.Controls.Add(_shiftLabel);
            // Right-to-left flow puts the first control added, the clock, at the right edge.
            // Logout, shift and history follow it leftwards in that order.
            var rightActions = new FlowLayoutPanel { Dock = DockStyle.Right, Width = 610, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Padding = new Padding(0, 27, 20, 0), BackColor = CashierTheme.RedDark }; top.Controls.Add(rightActions);
            _clock.ForeColor = Color.White; _clock.BackColor = Color.Transparent; _clock.Font = CashierTheme.Font(18, FontStyle.Bold); _clock.AutoSize = true; _clock.Margin = new Padding(12, 6, 0, 0); rightActions.Controls.Add(_clock);
            // Logout only closes the form, and closing runs the FormClosing handler that stops
            // both timers.
            var logout = TopButton("退出", Color.FromArgb(120, 0, 2)); logout.TextColor = Color.White; logout.Click += delegate { Close(); }; rightActions.Controls.Add(logout);
            var shift = TopButton("开班 / 交班", Color.White); shift.TextColor = CashierTheme.Red; shift.Click += delegate { ToggleShift(); }; rightActions.Controls.Add(shift);
            var history = TopButton("订单 / 退款", Color.White); history.TextColor = CashierTheme.Red; history.Click += delegate { ShowOrders(); }; rightActions.Controls.Add(history);

            var body = new Panel { Dock = DockStyle.Fill, BackColor = CashierTheme.Page, Padding = new Padding(_compact1366 ? 8 : 18) }; root.Controls.Add(body, 0, 1);
            var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, BackColor = CashierTheme.Page };
            // The category and cart columns have fixed widths and the menu column takes the rest.
            // ApplyMainLayout recomputes the two fixed widths whenever the body resizes.
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, _compact1366 ? 150 : 230)); grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, _compact1366 ? 340 : 500)); body.Controls.Add(grid);
            var categoryCard = CardPanel(); categoryCard.Margin = new Padding(0, 0, 12, 0); grid.Controls.Add(categoryCard, 0, 0);
            var cats = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, BackColor = Color.White };
            cats.RowStyles.Add(new RowStyle(SizeType.Absolute, _compact1366 ? 46 : 58)); cats.RowStyles.Add(new RowStyle(SizeType.Absolute, _compact1366 ? 44 : 56)); cats.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); categoryCard.Controls.Add(cats);
            cats.Controls.Add(SectionTitle("菜品分类", "CATEGORIES"), 0, 0);
            _allDishesButton.Text = "查看全部菜品"; _allDishesButton.Dock = DockStyle.Fill; _allDishesButton.Margin = new Padding(0, 3, 0, 9); _allDishesButton.Radius = 12; _allDishesButton.Font = CashierTheme.Font(14, FontStyle.Bold);
            // ClearSelected raises SelectedIndexChanged with no selected item. The list handler's
            // null check then skips that event, so _category stays "全部" here.
            _allDishesButton.Click += delegate { _category = "全部"; _catList.ClearSelected(); UpdateAllDishesButton(); RenderDishes(); };
            cats.Controls.Add(_allDishesButton, 0, 1);
            // The list is owner-drawn through CategoryList_DrawItem. Picking an item copies its
            // text into _category and re-renders the tiles.
            _catList.Dock = DockStyle.Fill; _catList.BorderStyle = BorderStyle.None; _catList.Font = CashierTheme.Font(_compact1366 ? 13 : 16); _catList.ItemHeight = _compact1366 ? 46 : 64; _catList.BackColor = Color.White; _catList.DrawMode = DrawMode.OwnerDrawFixed; _catList.DrawItem += CategoryList_DrawItem; _catList.SelectedIndexChanged += delegate { if (_catList.SelectedItem != null) { _category = Convert.ToString(_catList.SelectedItem); UpdateAllDishesButton(); RenderDishes(); } }; cats.Controls.Add(_catList, 0, 2);
            UpdateAllDishesButton();

            var menuCard = CardPanel(); menuCard.Margin = new Padding(0, 0, 12, 0); grid.Controls.Add(menuCard, 1, 0);
            var menuHead = new Panel { Dock = DockStyle.Top, Height = _compact1366 ? 48 : 58 }; menuCard.Controls.Add(menuHead);
            menuHead.Controls.Add(new Label { Text = "点单菜单", Font = CashierTheme.Font(22, FontStyle.Bold), ForeColor = CashierTheme.Text, AutoSize = true, Location = new Point(0, 5) });
            _menuCount.ForeColor = Color.FromArgb(125, 133, 148); _menuCount.Font = CashierTheme.Font(11, FontStyle.Bold); _menuCount.AutoSize = true; _menuCount.Location = new Point(122, 14); menuHead.Controls.Add(_menuCount);
            _search.Width = 240; _search.Height = 34; _search.Anchor = AnchorStyles.Top | AnchorStyles.Right; _search.Left = 300; _search.Top = 12; _search.Font = CashierTheme.Font(13); _search.BackColor = Color.FromArgb(247, 248, 251); _search.BorderStyle = BorderStyle.FixedSingle; _search.ForeColor = CashierTheme.Text; _search.TextChanged += delegate { RenderDishes(); }; menuHead.Controls.Add(_search);
            // The search box shrinks with the header while keeping at least a 150 px width and a
            // 160 px left edge. For a header width of 400, searchWidth = min(240, max(150, 230)) =
            // 230 and Left = max(160, 162) = 162. The dish count is hidden because 400 < 560.
            menuHead.Resize += delegate { int searchWidth = Math.Min(240, Math.Max(150, menuHead.Width - 170)); _search.Width = searchWidth; _search.Left = Math.Max(160, menuHead.Width - searchWidth - 8); _menuCount.Visible = menuHead.Width >= 560; };
            _dishViewport.Dock = DockStyle.Fill; _dishViewport.BackColor = CashierTheme.Page;
            // Docking runs from the last child to the first, so index 0 puts the fill viewport
            // after the top-docked header and the header's height is taken out first. The same
            // applies to cartBody below.
            menuCard.Controls.Add(_dishViewport); menuCard.Controls.SetChildIndex(_dishViewport, 0);
            // Compact mode turns off wrapping so that the tiles form one row.
            // LayoutDishViewport1366 sets this again on every layout.
            _dishPanel.Dock = DockStyle.None; _dishPanel.AutoScroll = false; _dishPanel.WrapContents = !_compact1366; _dishPanel.FlowDirection = FlowDirection.LeftToRight; _dishPanel.BackColor = CashierTheme.Page; _dishPanel.Padding = new Padding(4, 2, 4, 8); _dishPanel.Location = new Point(0, 0);
            _dishScrollBar.Dock = DockStyle.Right; _dishScrollBar.Width = 30; _dishScrollBar.Visible = false; _dishScrollBar.TabStop = false; _dishScrollBar.AccessibleName = "菜品滚动条";
            _dishHScrollBar.Dock = DockStyle.Bottom; _dishHScrollBar.Height = 22; _dishHScrollBar.Visible = false; _dishHScrollBar.TabStop = false; _dishHScrollBar.AccessibleName = "菜品横向滚动条";
            _dishViewport.Controls.Add(_dishPanel);
            _dishViewport.Controls.Add(_dishScrollBar);
            _dishViewport.Controls.Add(_dishHScrollBar);
            // The scroll bars are brought in front of _dishPanel, which can extend far past the
            // viewport and would otherwise cover them.
            _dishScrollBar.BringToFront();
            _dishHScrollBar.BringToFront();
            _dishScrollBar.ValueChanged += delegate { _dishPanel.Top = -_dishScrollBar.Value; };
            _dishHScrollBar.ValueChanged += delegate { _dishPanel.Left = -_dishHScrollBar.Value; };
            // A viewport resize lays the tiles out again but keeps the current scroll position,
            // clamped into the new range.
            _dishViewport.Resize += delegate { LayoutDishViewport(false); };
            // Wheel events are handled on the panel and the viewport here, and on each tile in
            // RenderDishes, so scrolling works wherever the pointer rests.
            _dishPanel.MouseWheel += DishViewport_MouseWheel;
            _dishViewport.MouseWheel += DishViewport_MouseWheel;

            var right = CardPanel(); right.Margin = new Padding(0); grid.Controls.Add(right, 2, 0);
            var cartTitle = new Panel { Dock = DockStyle.Top, Height = 58 }; right.Controls.Add(cartTitle);
            cartTitle.Controls.Add(new Label { Text = "当前订单", Font = CashierTheme.Font(22, FontStyle.Bold), ForeColor = CashierTheme.Text, AutoSize = true, Location = new Point(0, 5) });
            _cartCount.ForeColor = Color.FromArgb(125, 133, 148); _cartCount.Font = CashierTheme.Font(11, FontStyle.Bold); _cartCount.AutoSize = true; _cartCount.Location = new Point(122, 14); cartTitle.Controls.Add(_cartCount);
            var cartActions = new FlowLayoutPanel { Dock = DockStyle.Right, Width = 100, Padding = new Padding(0, 8, 0, 0) }; cartTitle.Controls.Add(cartActions);
            var printerButton = new RoundedButton { Text = "打印机", Width = 90, Height = 34, BaseColor = Color.FromArgb(247, 248, 251), HoverColor = Color.FromArgb(238, 240, 245), TextColor = CashierTheme.Red, Radius = 9, Font = CashierTheme.Font(11, FontStyle.Bold) }; printerButton.Click += delegate { ShowPrinterSettings(); }; cartActions.Controls.Add(printerButton);
            // AutoScroll on the cart body lets the fixed-height stack built in BuildCart scroll
            // when it is taller than the column.
            var cartBody = new Panel { Dock = DockStyle.Fill, AutoScroll = true }; right.Controls.Add(cartBody); right.Controls.SetChildIndex(cartBody, 0);
            BuildCart(cartBody);
            body.Resize += delegate { ApplyMainLayout(body, grid); };
            // When the header is narrower than 1200 px, the top buttons shrink to 104 px and the
            // action strip to 455 px, with less right padding and a smaller clock font.
            top.Resize += delegate { bool narrow = top.ClientSize.Width < 1200; int width = narrow ? 104 : 126; logout.Width = width; shift.Width = width; history.Width = width; rightActions.Width = narrow ? 455 : 590; rightActions.Padding = new Padding(0, narrow ? 27 : 28, narrow ? 8 : 20, 0); _clock.Font = CashierTheme.Font(narrow ? 17 : 20, FontStyle.Bold); };
            // The footer status label is the main feedback channel. RefreshState overwrites it on
            // every successful poll, so other messages last only until the next tick.
            var footer = new Panel { Dock = DockStyle.Fill, BackColor = Color.White }; root.Controls.Add(footer, 0, 2); _status.Text = "正在连接终端服务器..."; _status.Dock = DockStyle.Fill; _status.TextAlign = ContentAlignment.MiddleLeft; _status.Padding = new Padding(20, 0, 0, 0); _status.ForeColor = CashierTheme.Sub; _status.Font = CashierTheme.Font(12); footer.Controls.Add(_status);
        }
        /// <summary>
        /// Worked examples for non-compact mode. At width 1600: pad 18, category = min(245,
        /// round(272)) = 245, cart = min(520, round(512)) = 512. At width 1000: pad 12, category =
        /// max(200, 170) = 200, cart = max(355, 320) = 355. Widths below 800 are computed as 800.
        /// </summary>
        private void ApplyMainLayout(Panel body, TableLayoutPanel grid) { int width = Math.Max(800, body.ClientSize.Width); int pad = _compact1366 ? 8 : width < 1180 ? 12 : 18; if (body.Padding.Left != pad) body.Padding = new Padding(pad); int categoryWidth = _compact1366 ? 150 : Math.Max(200, Math.Min(245, (int)Math.Round(width * 0.17))); int cartWidth = _compact1366 ? 340 : Math.Max(355, Math.Min(520, (int)Math.Round(width * 0.32))); grid.ColumnStyles[0].Width = categoryWidth; grid.ColumnStyles[2].Width = cartWidth; }

        /// <summary>
        /// Builds the cart column as a five-row stack: the item grid, the quantity buttons, the
        /// order fields, the total card and the payment buttons.
        /// </summary>
        private void BuildCart(Panel cartBody) {
            var stack = new TableLayoutPanel { Dock = DockStyle.Top, Height = 755, ColumnCount = 1, RowCount = 5, BackColor = Color.White };
            stack.RowStyles.Add(new RowStyle(SizeType.Absolute, 245)); stack.RowStyles.Add(new RowStyle(SizeType.Absolute, 48)); stack.RowStyles.Add(new RowStyle(SizeType.Absolute, 220)); stack.RowStyles.Add(new RowStyle(SizeType.Absolute, 78)); stack.RowStyles.Add(new RowStyle(SizeType.Absolute, 160));
            cartBody.Controls.Add(stack);
            // The stack fills at least 755 px, and its first and last rows absorb the spare
            // height. At client height 1000: items = round(340) = 340 and the last row =
            // 1000-340-346 = 314, so the stack is exactly 1000. At client height 700, 755 is used:
            // items = 257 and the last row = max(160, 152) = 160, so the stack is 763 and the cart
            // body scrolls.
            cartBody.Resize += delegate { int cartPanelHeight = Math.Max(755, cartBody.ClientSize.Height); int itemsHeight = Math.Max(245, Math.Min(430, (int)Math.Round(cartPanelHeight * 0.34))); int remaining = Math.Max(160, cartPanelHeight - itemsHeight - 48 - 220 - 78); stack.Height = itemsHeight + 48 + 220 + 78 + remaining; stack.RowStyles[0].Height = itemsHeight; stack.RowStyles[4].Height = remaining; };
            // The grid is read-only, so quantities change only through the add, reduce and delete
            // buttons acting on the current row.
            _cartList.Dock = DockStyle.Fill; _cartList.ReadOnly = true; _cartList.AllowUserToAddRows = false; _cartList.AllowUserToDeleteRows = false; _cartList.AllowUserToResizeRows = false; _cartList.RowHeadersVisible = false; _cartList.MultiSelect = false; _cartList.SelectionMode = DataGridViewSelectionMode.FullRowSelect; _cartList.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill; _cartList.BorderStyle = BorderStyle.None; _cartList.BackgroundColor = Color.White; _cartList.GridColor = Color.FromArgb(240, 242, 246); _cartList.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal; _cartList.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None; _cartList.EnableHeadersVisualStyles = false; _cartList.ColumnHeadersHeight = 40; _cartList.RowTemplate.Height = 42; _cartList.Font = CashierTheme.Font(13); _cartList.DefaultCellStyle.BackColor = Color.White; _cartList.DefaultCellStyle.ForeColor = CashierTheme.Text; _cartList.DefaultCellStyle.SelectionBackColor = Color.FromArgb(255, 237, 237); _cartList.DefaultCellStyle.SelectionForeColor = CashierTheme.Text; _cartList.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(248, 250, 252); _cartList.ColumnHeadersDefaultCellStyle.ForeColor = CashierTheme.Sub; _cartList.ColumnHeadersDefaultCellStyle.Font = CashierTheme.Font(12, FontStyle.Bold);
            _cartList.Columns.Add("dish", "菜品"); _cartList.Columns.Add("price", "单价"); _cartList.Columns.Add("qty", "数量"); _cartList.Columns.Add("amount", "小计"); _cartList.Columns[0].FillWeight = 45; _cartList.Columns[1].FillWeight = 20; _cartList.Columns[2].FillWeight = 15; _cartList.Columns[3].FillWeight = 20; stack.Controls.Add(_cartList, 0, 0);
            var actionRow = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(2, 7, 0, 0) }; stack.Controls.Add(actionRow, 0, 1);
            // ChangeQty(0) is the delete action: a delta of 0 removes the whole line.
            AddSmall(actionRow, "＋ 增加", delegate { ChangeQty(1); }, CashierTheme.Green); AddSmall(actionRow, "－ 减少", delegate { ChangeQty(-1); }, CashierTheme.Amber); AddSmall(actionRow, "删除", delegate { ChangeQty(0); }, Color.FromArgb(220, 55, 65));
            var form = new RoundedPanel { Dock = DockStyle.Fill, Margin = new Padding(0, 5, 0, 5), FillColor = Color.FromArgb(248, 250, 252), BorderColor = Color.FromArgb(237, 240, 245), Radius = 14, Padding = new Padding(12) };
            stack.Controls.Add(form, 0, 2);
            var formGrid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3, BackColor = Color.FromArgb(248, 250, 252) };
            formGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); formGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); formGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 55)); formGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 55)); formGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 55)); form.Controls.Add(formGrid);
            AddFieldCell(formGrid, "桌号", _table, 0, 0, 1); _table.Text = "A08";
            // Only the second type item enables the address box. Checkout maps index 1 to
            // "takeaway" and every other index to "dine_in".
            _orderType.Items.Add("堂食"); _orderType.Items.Add("外卖"); _orderType.SelectedIndex = 0; _orderType.SelectedIndexChanged += delegate { _address.Enabled = _orderType.SelectedIndex == 1; };
            AddFieldCell(formGrid, "类型", _orderType, 1, 0, 1); AddFieldCell(formGrid, "备注", _note, 0, 1, 2); _address.Enabled = false; AddFieldCell(formGrid, "外卖地址", _address, 0, 2, 2);
            var totalCard = new GradientRoundedPanel { Dock = DockStyle.Fill, Margin = new Padding(0, 4, 0, 4), Color1 = CashierTheme.Red, Color2 = CashierTheme.RedDark, Radius = 14 };
            stack.Controls.Add(totalCard, 0, 3);
            var balanceLabel = new Label { Text = "应收金额", ForeColor = Color.FromArgb(255, 224, 226), Font = CashierTheme.Font(12), AutoSize = true, Location = new Point(16, 12) };
            totalCard.Controls.Add(balanceLabel);
            _total.Text = "¥0.00"; _total.ForeColor = Color.White; _total.Font = CashierTheme.Font(32, FontStyle.Bold); _total.AutoSize = true; _total.Location = new Point(14, 32); totalCard.Controls.Add(_total);
            // The initial Left uses the card's width before layout. The Resize handler below keeps
            // the button 16 px from the right edge once the real size is known.
            var clear = new RoundedButton { Text = "清空", Width = 72, Height = 32, Anchor = AnchorStyles.Top | AnchorStyles.Right, Left = totalCard.Width - 72 - 16, Top = 24 };
            totalCard.Resize += delegate { clear.Left = totalCard.ClientSize.Width - clear.Width - 16; };
            // Clearing also goes through RefreshCart, which drops the pending request key, so the
            // next order gets a fresh key.
            clear.BaseColor = Color.FromArgb(255, 255, 255); clear.HoverColor = Color.FromArgb(255, 235, 236); clear.TextColor = CashierTheme.Red; clear.Radius = 8; clear.Font = CashierTheme.Font(11); clear.Click += delegate { _cart.Clear(); RefreshCart(); };
            totalCard.Controls.Add(clear);
            var pay = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3, Padding = new Padding(0, 6, 0, 0) }; pay.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); pay.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); pay.RowStyles.Add(new RowStyle(SizeType.Percent, 45)); pay.RowStyles.Add(new RowStyle(SizeType.Percent, 45)); pay.RowStyles.Add(new RowStyle(SizeType.Absolute, 44)); stack.Controls.Add(pay, 0, 4);
            // The button text passed to Checkout becomes the payment method string sent to the
            // server. Only the cash label contains "现金", which is what marks a receipt as a cash
            // payment when printing.
            AddPay(pay, "现金收款", CashierTheme.Green, delegate { Checkout("现金"); }, 0, 0); AddPay(pay, "微信收款", Color.FromArgb(7, 193, 96), delegate { Checkout("微信支付"); }, 1, 0); AddPay(pay, "支付宝收款", CashierTheme.Blue, delegate { Checkout("支付宝"); }, 0, 1); AddPay(pay, "银行卡收款", Color.FromArgb(55, 65, 81), delegate { Checkout("银行卡"); }, 1, 1);
            var unpaid = new RoundedButton { Text = "下单（暂不收款）", Dock = DockStyle.Fill, Margin = new Padding(0, 6, 0, 0), BaseColor = CashierTheme.Amber, HoverColor = Color.FromArgb(217, 119, 6), TextColor = Color.White, Radius = 12, Font = CashierTheme.Font(14, FontStyle.Bold) };
            unpaid.Click += delegate { Checkout("未收款 / 未结账", true); };
            pay.Controls.Add(unpaid, 0, 2); pay.SetColumnSpan(unpaid, 2);
        }

        /// <summary>
        /// Builds the shared rounded white card that holds each of the three body columns.
        /// </summary>
        private static RoundedPanel CardPanel() { return new RoundedPanel { Dock = DockStyle.Fill, Padding = new Padding(16), FillColor = CashierTheme.Card, BorderColor = CashierTheme.Line, Radius = 20 }; }
        private static Panel SectionTitle(string text, string sub) {
            var panel = new Panel { Dock = DockStyle.Top, Height = 58 };
            var bar = new Panel { BackColor = CashierTheme.Red, Left = 0, Top = 7, Width = 4, Height = 38 }; panel.Controls.Add(bar);
            var title = new Label { Text = text, Font = CashierTheme.Font(21, FontStyle.Bold), ForeColor = CashierTheme.Text, AutoSize = true, Location = new Point(12, 4) }; panel.Controls.Add(title);
            var small = new Label { Text = sub, Font = CashierTheme.Font(9, FontStyle.Bold), ForeColor = Color.FromArgb(153, 161, 175), AutoSize = true, Location = new Point(14, 34) }; panel.Controls.Add(small);
            return panel;
        }
        /// <summary>
        /// Hover colour is the base colour darkened by 8%. White text is set here, and some callers
        /// override it.
        /// </summary>
        private static RoundedButton TopButton(string text, Color baseColor) { return new RoundedButton { Text = text, Width = 126, Height = 38, Margin = new Padding(6, 0, 0, 0), BaseColor = baseColor, HoverColor = ControlPaint.Dark(baseColor, .08f), TextColor = Color.White, Radius = 10, Font = CashierTheme.Font(12, FontStyle.Bold) }; }
        private static void AddSmall(Control p, string text, EventHandler click, Color color) { var b = new RoundedButton { Text = text, Width = 98, Height = 34, Margin = new Padding(0, 0, 6, 0), BaseColor = Color.White, HoverColor = Color.FromArgb(255, 242, 242), TextColor = color, Radius = 9, Font = CashierTheme.Font(11, FontStyle.Bold) }; b.Click += click; p.Controls.Add(b); }
        /// <summary>
        /// A left cell spanning one column gets an 8 px right margin, which opens a gap between the
        /// two half-width cells. The input sits 21 px below its label, and its width follows the
        /// cell with a minimum of 60.
        /// </summary>
        private static void AddFieldCell(TableLayoutPanel form, string label, Control input, int col, int row, int span) { var cell = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0, 0, col == 0 && span == 1 ? 8 : 0, 3) }; var l = new Label { Text = label, AutoSize = true, Location = new Point(0, 0), Font = CashierTheme.Font(11), ForeColor = CashierTheme.Sub }; cell.Controls.Add(l); input.Left = 0; input.Top = 21; input.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right; input.Font = CashierTheme.Font(13); input.BackColor = Color.White; cell.Controls.Add(input); cell.Resize += delegate { input.Width = Math.Max(60, cell.ClientSize.Width); }; if (input is TextBox) { ((TextBox)input).BorderStyle = BorderStyle.FixedSingle; ((TextBox)input).ForeColor = CashierTheme.Text; ((TextBox)input).BackColor = Color.FromArgb(250, 251, 253); } form.Controls.Add(cell, col, row); if (span > 1) form.SetColumnSpan(cell, span); }
        /// <summary>
        /// Margins leave a 6 px gap between the two columns and between the two rows of payment
        /// buttons. Outer edges get no margin.
        /// </summary>
        private static void AddPay(TableLayoutPanel p, string text, Color color, EventHandler click, int col, int row) { var b = new RoundedButton { Text = text, Dock = DockStyle.Fill, Margin = new Padding(col == 0 ? 0 : 6, row == 0 ? 0 : 6, col == 0 ? 6 : 0, 0), BaseColor = color, HoverColor = ControlPaint.Dark(color, .12f), TextColor = Color.White, Radius = 12, Font = CashierTheme.Font(14, FontStyle.Bold) }; b.Click += click; p.Controls.Add(b, col, row); }

        private void CategoryList_DrawItem(object sender, DrawItemEventArgs e) {
            // An index of -1 arrives when the list has no items, and there is nothing to draw.
            if (e.Index < 0) return;
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            bool selected = (e.State & DrawItemState.Selected) != 0;
            // The rounded background is inset 3 px above and below, so neighbouring items show a
            // gap. The text is drawn 18 px in from the left and trimmed with an ellipsis.
            var r = new Rectangle(0, e.Bounds.Top + 3, _catList.ClientSize.Width - 2, e.Bounds.Height - 6);
            using (var path = UiDraw.RoundRect(r, 12)) using (var fill = new SolidBrush(selected ? CashierTheme.Red : Color.White)) e.Graphics.FillPath(fill, path);
            var text = Convert.ToString(_catList.Items[e.Index]);
            TextRenderer.DrawText(e.Graphics, text, selected ? CashierTheme.Font(16, FontStyle.Bold) : CashierTheme.Font(16), new Rectangle(18, r.Top, r.Width - 24, r.Height), selected ? Color.White : CashierTheme.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
        }

        /// <summary>
        /// An internal entry point that opens the same printer dialog as the toolbar button.
        /// </summary>
        internal void OpenPrinterSettingsForTest() { ShowPrinterSettings(); }

        private void ShowPrinterSettings() {
            using (var dialog = new PrinterSettingsForm()) {
                // The status text changes only when the dialog returns OK.
                if (dialog.ShowDialog(this) == DialogResult.OK) _status.Text = "打印机设置已保存";
            }
        }

        /// <summary>
        /// Fetches the menu, rebuilds _menu and the category list, and reselects "全部". It is called
        /// at startup, on every tenth timer tick and after each successful checkout. Any exception
        /// only lands in the status bar.
        /// </summary>
        private void LoadMenu() {
            try {
                var menu = _api.Menu();
                _menu.Clear(); _categories.Clear();
                foreach (var c in CashierApi.List(menu, "categories")) _categories.Add(Convert.ToString(c));
                foreach (var item in CashierApi.List(menu, "dishes")) {
                    var o = CashierApi.Obj(item);
                    if (o == null) continue;
                    // A missing stock becomes -1, which AddDish and ChangeQty treat as unlimited.
                    // A stock of 0 is sold out, and RenderDishes hides it unless ShowWhenSoldOut
                    // is set.
                    _menu.Add(new DishItem { Name = CashierApi.Str(o, "name"), Price = CashierApi.Dec(o, "price"), Category = CashierApi.Str(o, "category"), Desc = CashierApi.Str(o, "desc"), Tastes = CashierApi.Str(o, "tastes"), ImagePath = CashierApi.Str(o, "image"), Stock = CashierApi.Int(o, "stock", -1), ShowWhenSoldOut = CashierApi.Bool(o, "showWhenSoldOut") });
                }
                // "全部" is always the first list entry, ahead of the server's categories.
                _catList.Items.Clear(); _catList.Items.Add("全部"); foreach (var c in _categories) _catList.Items.Add(c);
                _allDishesButton.Text = "查看全部菜品  " + _menu.Count;
                // Clearing the items reset the selection, so setting index 0 raises
                // SelectedIndexChanged. That sets _category to "全部" and re-renders, so each reload
                // resets the category but keeps the search text.
                if (_catList.Items.Count > 0) _catList.SelectedIndex = 0;
                UpdateAllDishesButton();
                // Image preloading is handed to DishTile with the base URL and the fresh dish
                // list.
                DishTile.PreloadAll(_api.BaseUrl, _menu);
                _status.Text = "菜单已加载：" + _menu.Count + " 个菜品，图片正在后台预加载";
            } catch (Exception ex) { _status.Text = ex.Message; }
            CashierLocalization.Apply(this);
        }

        /// <summary>
        /// Polls the server for terminal state on each timer tick and updates the language, shift
        /// label, clock, shop name and status. The restart token is checked first. Failures only
        /// show their message in the status bar.
        /// </summary>
        private void RefreshState() {
            try {
                var state = _api.State();
                HandleRestartSignal(state);
                string serverLang = CashierApi.Str(state, "lang");
                // An empty server language keeps the current one, so Set and Apply run only when
                // the server names a different language.
                if (string.IsNullOrEmpty(serverLang)) serverLang = CashierLocalization.Current;
                if (serverLang != CashierLocalization.Current) { CashierLocalization.Set(serverLang); CashierLocalization.Apply(this); }
                // A missing shift entry, or one that is not a dictionary, is treated as a closed
                // shift.
                Dictionary<string, object> shift = null; object shiftObj; if (state.TryGetValue("shift", out shiftObj)) shift = shiftObj as Dictionary<string, object>;
                bool open = shift != null && CashierApi.Bool(shift, "open");
                _shiftLabel.Text = open ? CashierLocalization.T("已开班 · ", "Shift open · ") + CashierApi.Str(shift, "openedAt") : CashierLocalization.T("未开班", "Shift closed");
                _shiftLabel.ForeColor = open ? Color.FromArgb(183, 255, 205) : Color.FromArgb(255, 236, 178);
                _clock.Text = DateTime.Now.ToString("HH:mm:ss");
                _shop.Text = CashierApi.Str(state, "shopName");
                _status.Text = CashierLocalization.T("终端服务器在线 · ", "Terminal server online · ") + _api.BaseUrl;
                CashierLocalization.Apply(this);
            } catch (Exception ex) { _status.Text = ex.Message; }
        }
        /// <summary>
        /// The handled-token file lives under the local application data folder.
        /// Directory.CreateDirectory runs on each access and does nothing if the folder already
        /// exists.
        /// </summary>
        private static string RestartTokenFile {
            get {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelfOrdering");
                Directory.CreateDirectory(dir);
                return Path.Combine(dir, "cashier-language-restart.token");
            }
        }
        /// <summary>
        /// Arms a delayed restart when the server sends a restart token not yet recorded on this
        /// machine. When no token was recorded before, the new one is only saved, so a first
        /// install does not restart. Read and write errors on the token file are ignored.
        /// </summary>
        private void HandleRestartSignal(Dictionary<string, object> state) {
            if (_restartScheduled) return;
            string token = CashierApi.Str(state, "restartToken").Trim();
            if (token.Length == 0) return;
            long restartAt;
            // A missing or non-numeric restartAt leaves restartAt at 0. The delay then becomes a
            // large negative number, and the 2200 ms floor is used.
            long.TryParse(CashierApi.Str(state, "restartAt"), out restartAt);
            string handled = "";
            try { if (File.Exists(RestartTokenFile)) handled = File.ReadAllText(RestartTokenFile).Trim(); } catch { }
            if (handled == token) return;
            try { File.WriteAllText(RestartTokenFile, token, Encoding.UTF8); } catch { }
            if (handled.Length == 0) return;
            _restartScheduled = true;
            // This aims 900 ms past the server's restart time and never less than 2200 ms from
            // now. If restartAt is 5000 ms ahead, the delay is 5000+900 = 5900 ms. If it is
            // already past, the delay is 2200 ms.
            long delay = Math.Max(2200, restartAt - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 900);
            // The delay is clamped to int.MaxValue because Timer.Interval is an int, and the 2200
            // ms floor keeps it positive.
            _restartDelay.Interval = (int)Math.Min(int.MaxValue, delay);
            CashierLocalization.Set(CashierApi.Str(state, "lang"));
            _status.Text = CashierLocalization.T("语言已更新，收银端正在重启…", "Language updated. Cashier terminal is restarting...");
            _restartDelay.Start();
        }

        private void UpdateAllDishesButton() {
            // The button shows the active red style exactly when _category is "全部". Invalidate
            // repaints it with the new colours.
            bool active = _category == "全部";
            _allDishesButton.BaseColor = active ? CashierTheme.Red : Color.White;
            _allDishesButton.HoverColor = active ? CashierTheme.RedDark : Color.FromArgb(255, 242, 242);
            _allDishesButton.TextColor = active ? Color.White : CashierTheme.Red;
            _allDishesButton.Invalidate();
        }

        /// <summary>
        /// Vertical layout for the wrapped tile grid. The panel is given the viewport width and a
        /// huge height so FlowLayoutPanel wraps by width alone, and the bottom of the tiles is then
        /// measured. If the content is taller than the viewport, the scroll bar appears and the
        /// layout runs again at the narrower width, because the wrapping can change.
        /// </summary>
        private void LayoutDishViewport(bool resetScroll) {
            if (_compact1366) { LayoutDishViewport1366(resetScroll); return; }
            _dishHScrollBar.Visible = false;
            // Nothing is laid out while the viewport has no area, for example before the first
            // layout or when the window is minimized.
            if (_dishViewport.ClientSize.Width <= 0 || _dishViewport.ClientSize.Height <= 0) return;
            int viewportWidth = _dishViewport.ClientSize.Width, viewportHeight = _dishViewport.ClientSize.Height;
            _dishScrollBar.Visible = false;
            _dishPanel.Width = viewportWidth;
            _dishPanel.Height = 1000000;
            _dishPanel.PerformLayout();
            int contentHeight = Math.Max(viewportHeight, CalculateDishContentHeight());
            if (contentHeight > viewportHeight) {
                _dishScrollBar.Visible = true;
                _dishPanel.Width = Math.Max(1, viewportWidth - _dishScrollBar.Width);
                _dishPanel.Height = 1000000;
                _dishPanel.PerformLayout();
                contentHeight = Math.Max(viewportHeight, CalculateDishContentHeight());
            }
            _dishPanel.Height = contentHeight;
            _dishScrollBar.LargeChange = Math.Max(1, viewportHeight);
            // The scroll bar's highest reachable value is Maximum - LargeChange + 1, so Maximum =
            // content - 1 makes the range match the content. For an 800x600 viewport with 1400 px
            // of content: LargeChange = 600, Maximum = 1399, max = 800. A stored value of 900 is
            // clamped to 800.
            _dishScrollBar.Maximum = Math.Max(_dishScrollBar.LargeChange, contentHeight) - 1;
            int max = Math.Max(0, _dishScrollBar.Maximum - _dishScrollBar.LargeChange + 1);
            int value = resetScroll ? 0 : _dishScrollBar.Value;
            if (value > max) value = max;
            if (value < 0) value = 0;
            _dishScrollBar.Value = value;
            _dishPanel.Top = -value;
        }

        /// <summary>
        /// The horizontal mirror of LayoutDishViewport for compact mode. Height is fixed, width is
        /// huge and wrapping is off, so the tiles form one row. Showing the horizontal bar reduces
        /// the panel height, and the row is measured again. For a 900x500 viewport with 2300 px of
        /// content: panel height 478, LargeChange 900, Maximum 2299, max 1400.
        /// </summary>
        private void LayoutDishViewport1366(bool resetScroll) {
            if (_dishViewport.ClientSize.Width <= 0 || _dishViewport.ClientSize.Height <= 0) return;
            int viewportWidth = _dishViewport.ClientSize.Width, viewportHeight = _dishViewport.ClientSize.Height;
            // The vertical bar stays hidden in this mode, so DishViewport_MouseWheel returns at
            // once and wheel input does not move the horizontal strip.
            _dishScrollBar.Visible = false;
            _dishHScrollBar.Visible = false;
            _dishPanel.WrapContents = false;
            _dishPanel.FlowDirection = FlowDirection.LeftToRight;
            _dishPanel.Top = 0;
            _dishPanel.Left = 0;
            _dishPanel.Height = viewportHeight;
            _dishPanel.Width = 1000000;
            _dishPanel.PerformLayout();
            int contentWidth = Math.Max(viewportWidth, CalculateDishContentWidth());
            if (contentWidth > viewportWidth) {
                _dishHScrollBar.Visible = true;
                _dishPanel.Height = Math.Max(1, viewportHeight - _dishHScrollBar.Height);
                _dishPanel.PerformLayout();
                contentWidth = Math.Max(viewportWidth, CalculateDishContentWidth());
            }
            _dishPanel.Width = contentWidth;
            _dishHScrollBar.LargeChange = Math.Max(1, viewportWidth);
            _dishHScrollBar.Maximum = Math.Max(_dishHScrollBar.LargeChange, contentWidth) - 1;
            int max = Math.Max(0, _dishHScrollBar.Maximum - _dishHScrollBar.LargeChange + 1);
            int value = resetScroll ? 0 : _dishHScrollBar.Value;
            if (value > max) value = max;
            if (value < 0) value = 0;
            _dishHScrollBar.Value = value;
            _dishPanel.Left = -value;
        }

        /// <summary>
        /// The content width is the furthest tile right edge plus its margin, the panel's right
        /// padding and 4 px. An empty panel gives padding + 4.
        /// </summary>
        private int CalculateDishContentWidth() {
            int right = 0;
            foreach (Control child in _dishPanel.Controls) right = Math.Max(right, child.Right + child.Margin.Right);
            return right + _dishPanel.Padding.Right + 4;
        }

        /// <summary>
        /// The content height is the lowest tile bottom plus its margin, the panel's bottom padding
        /// and 4 px. An empty panel gives padding + 4.
        /// </summary>
        private int CalculateDishContentHeight() {
            int bottom = 0;
            foreach (Control child in _dishPanel.Controls) bottom = Math.Max(bottom, child.Bottom + child.Margin.Bottom);
            return bottom + _dishPanel.Padding.Bottom + 4;
        }

        /// <summary>
        /// Scrolls by a fixed step per wheel event in the direction of the delta. The size of the
        /// delta is ignored. With LargeChange 600, the step is max(48, 100) = 100. Wheel up, a
        /// positive delta, lowers the value and moves the content down.
        /// </summary>
        private void DishViewport_MouseWheel(object sender, MouseEventArgs e) {
            if (!_dishScrollBar.Visible || e.Delta == 0) return;
            int step = Math.Max(48, _dishScrollBar.LargeChange / 6);
            int direction = Math.Sign(e.Delta);
            int next = _dishScrollBar.Value - direction * step;
            int max = Math.Max(0, _dishScrollBar.Maximum - _dishScrollBar.LargeChange + 1);
            if (next < 0) next = 0;
            if (next > max) next = max;
            _dishScrollBar.Value = next;
            HandledMouseEventArgs handled = e as HandledMouseEventArgs;
            // Marking the event handled stops it from also being passed on to the parent controls.
            if (handled != null) handled.Handled = true;
        }

        /// <summary>
        /// Rebuilds the tiles from _menu under the current category and search filters. Disposing a
        /// tile removes it from Controls, so the removal loop always takes index 0 until none
        /// remain.
        /// </summary>
        private void RenderDishes() {
            while (_dishPanel.Controls.Count > 0) _dishPanel.Controls[0].Dispose();
            int count = 0;
            foreach (var d in _menu) {
                // Only a stock of exactly 0 counts as sold out. A stock of -1, meaning unlimited,
                // is shown.
                if (d.Stock == 0 && !d.ShowWhenSoldOut) continue;
                if (_category != "全部" && d.Category != _category) continue;
                string q = _search.Text.Trim();
                // The trimmed search text is matched case-insensitively against the name,
                // description or category. For example, "鱼" keeps any dish with that character in
                // any of the three fields.
                if (q.Length > 0 && d.Name.IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0 && (d.Desc ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0 && (d.Category ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0) continue;
                var tile = new DishTile(d, _api.BaseUrl, _compact1366);
                // Each tile's handler adds the dish object this tile was built from.
                DishItem captured = d;
                tile.AddRequested += delegate { AddDish(captured); };
                tile.MouseWheel += DishViewport_MouseWheel;
                _dishPanel.Controls.Add(tile); count++;
            }
            // The count shows only the tiles that passed the filters. The layout resets to the
            // first tile because the content has changed.
            _menuCount.Text = count + " 道菜品"; LayoutDishViewport(true);
        }
        /// <summary>
        /// Adds one unit of a dish, merging with an existing line of the same name. Matching by
        /// name lets dishes from a reloaded menu join lines holding older DishItem objects. A stock
        /// of 0 shows a sold-out warning.
        /// </summary>
        private void AddDish(DishItem d) {
            if (d == null || d.Stock == 0) { MessageBox.Show(this, "该菜品已售罄", "库存提示", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            // A positive stock caps the total quantity across same-name lines. With a stock of 3
            // and 3 already in the cart, the fourth add is refused. A negative stock skips this
            // check.
            if (d.Stock > 0) {
                int cartQty = 0;
                foreach (var c in _cart) if (c.Dish.Name == d.Name) cartQty += c.Qty;
                if (cartQty >= d.Stock) { MessageBox.Show(this, "库存不足：" + d.Name + " 仅剩 " + d.Stock + " 份", "库存提示", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            }
            CartLine line = null; foreach (var c in _cart) if (c.Dish.Name == d.Name) { line = c; break; }
            if (line == null) { line = new CartLine { Dish = d, Qty = 1 }; _cart.Add(line); } else line.Qty++;
            RefreshCart();
        }
        /// <summary>
        /// Acts on the line at the grid's current row index, which matches _cart order because
        /// RefreshCart adds rows in list order. A delta of 0 deletes the line, and a decrease that
        /// reaches 0 also removes it.
        /// </summary>
        private void ChangeQty(int delta) {
            if (_cartList.CurrentRow == null) return; int i = _cartList.CurrentRow.Index; if (i < 0 || i >= _cart.Count) return;
            // With a stock of 0 or more, an increase past the stock of the line's own dish object
            // is refused. A stock of 0 therefore blocks any increase.
            if (delta > 0 && _cart[i].Dish.Stock >= 0 && _cart[i].Qty + delta > _cart[i].Dish.Stock) { MessageBox.Show(this, "库存不足：" + _cart[i].Dish.Name + " 仅剩 " + _cart[i].Dish.Stock + " 份", "库存提示", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            if (delta == 0) _cart.RemoveAt(i); else { _cart[i].Qty += delta; if (_cart[i].Qty <= 0) _cart.RemoveAt(i); }
            RefreshCart();
        }
        /// <summary>
        /// Rebuilds the grid, total and counts from _cart, and drops the request key so any cart
        /// change sends a new one. Two lines with quantities 3 and 1 show "2 项 · 4 件".
        /// </summary>
        private void RefreshCart() {
            _pendingRequestId = null;
            _cartList.Rows.Clear(); decimal total = 0; int qty = 0;
            foreach (var c in _cart) { _cartList.Rows.Add(c.Dish.Name, c.Dish.Price.ToString("0.00"), c.Qty.ToString(), c.Amount.ToString("0.00")); total += c.Amount; qty += c.Qty; }
            _total.Text = "¥" + total.ToString("0.00");
            _cartCount.Text = _cart.Count + " 项 · " + qty + " 件";
            CashierLocalization.Apply(this);
        }
        /// <summary>
        /// Validates the order and sends the cart as an order. It prints any locally configured
        /// tickets, reports the result, and then clears the cart and reloads the menu. Validation
        /// runs in this order: empty cart, then the table for dine-in, then the address for
        /// takeaway.
        /// </summary>
        private void Checkout(string pay, bool unpaid = false) {
            if (_cart.Count == 0) { MessageBox.Show(this, "购物车为空", "提示"); return; }
            string table = _table.Text.Trim(); string type = _orderType.SelectedIndex == 1 ? "takeaway" : "dine_in"; string address = _address.Text.Trim();
            if (type == "dine_in" && table.Length == 0) { MessageBox.Show(this, "请输入桌号", "提示"); return; }
            if (type == "takeaway" && address.Length == 0) { MessageBox.Show(this, "请输入外卖地址", "提示"); return; }
            _status.Text = unpaid ? "正在下单并打印未结账小票..." : "正在收款并出票...";
            try {
                var lines = new List<Dictionary<string, object>>();
                // The price is sent as a string with two decimals and the quantity as an int.
                foreach (var c in _cart) lines.Add(new Dictionary<string, object> { { "name", c.Dish.Name }, { "price", c.Dish.Price.ToString("0.00") }, { "qty", c.Qty }, { "taste", c.Taste } });
                var printerCfg = LocalPrinter.LoadSettings();
                bool localCustomerPrint = LocalPrinter.IsConfigured(printerCfg.Customer);
                bool localKitchenPrint = LocalPrinter.IsConfigured(printerCfg.Kitchen);
                // The server is asked to print only the tickets whose printer is not configured on
                // this machine. Those that are configured locally are printed by PrintLocalTickets.
                // The same request key is kept for the current cart, so a retry after an
                // exception sends the same one. It is renewed when the cart changes.
                if (_pendingRequestId == null) _pendingRequestId = Guid.NewGuid().ToString("N");
                // The two print flags are the negation of the local setup, so the server prints
                // only the tickets this machine will not print.
                var r = _api.CreateOrder(table, type, address, _note.Text.Trim(), pay, lines, _pendingRequestId, !localCustomerPrint, !localKitchenPrint, unpaid);
                // A response that is not ok drops the request key, so the next attempt is sent as
                // a new request.
                if (!CashierApi.Bool(r, "ok")) { _pendingRequestId = null; MessageBox.Show(this, CashierApi.Str(r, "msg"), unpaid ? "下单失败" : "收款失败", MessageBoxButtons.OK, MessageBoxIcon.Warning); _status.Text = CashierApi.Str(r, "msg"); return; }
                string msg = (unpaid ? "下单成功（未收款 / 未结账）" : "收款成功") + "\r\n取餐号：" + CashierApi.Str(r, "pickupNo") + "\r\n订单号：" + CashierApi.Str(r, "orderNo") + "\r\n金额：¥" + CashierApi.Str(r, "total");
                string printErrors = CashierApi.Str(r, "printErrors");
                // This must run before the cart and note are cleared below, because the local
                // tickets are built from _cart and _note.
                PrintLocalTickets(localKitchenPrint, localCustomerPrint, printerCfg, r, table, pay, ref printErrors);
                if (!string.IsNullOrEmpty(printErrors)) msg += "\r\n\r\n注意：小票打印失败\r\n" + printErrors;
                if (unpaid) MessageBox.Show(this, msg + (printErrors.Length > 0 ? "\r\n\r\n打印提示：" + printErrors : ""), "下单成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
                else CheckoutSuccessForm.ShowResult(this, CashierApi.Str(r, "orderNo"), CashierApi.Str(r, "pickupNo"), CashierApi.Str(r, "total"), pay, printErrors);
                // The cart is emptied only after a successful order. Reloading the menu refreshes
                // the stock counts and resets the category to "全部".
                _cart.Clear(); _note.Text = ""; _address.Text = ""; RefreshCart(); LoadMenu();
                _status.Text = unpaid ? "订单已下单，等待结账" : "订单已完成";
                // After an unpaid order, the order dialog opens so the order can be settled there.
                if (unpaid) ShowOrders();
            } catch (Exception ex) { _status.Text = ex.Message; MessageBox.Show(this, ex.Message, unpaid ? "下单失败" : "收款失败", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        // Prints on this machine for each printer configured locally; the server was told to skip those jobs.
        // A failure on one ticket is added to the print errors and does not stop the other.
        private void PrintLocalTickets(bool localKitchenPrint, bool localCustomerPrint, CashierPrinterSettings printerCfg, Dictionary<string, object> r, string table, string pay, ref string printErrors) {
            // The ticket items are copied from the cart, which at this point still holds the
            // ordered lines.
            var items = new List<PrinterItem>();
            foreach (var c in _cart) items.Add(new PrinterItem { Name = c.Dish.Name, Price = c.Dish.Price, Qty = c.Qty, Taste = c.Taste });
            if (localKitchenPrint) {
                var kitchenError = LocalPrinter.PrintKitchen(printerCfg.Kitchen, _shop.Text, CashierApi.Str(r, "orderNo"), CashierApi.Str(r, "pickupNo"), table, items, _note.Text.Trim());
                // Errors are appended with a label and the result is trimmed. Starting from an
                // empty string, " 后厨小票：X" becomes "后厨小票：X".
                if (!string.IsNullOrEmpty(kitchenError)) printErrors = (printErrors + " 后厨小票：" + kitchenError).Trim();
            }
            if (localCustomerPrint) {
                // The total comes from the server response. A payment string containing "现金" marks
                // the receipt as a cash payment.
                var receiptError = LocalPrinter.PrintReceipt(printerCfg.Customer, _shop.Text, CashierApi.Str(r, "orderNo"), CashierApi.Str(r, "pickupNo"), table, pay, items, decimal.Parse(CashierApi.Str(r, "total")), pay.IndexOf("现金", StringComparison.OrdinalIgnoreCase) >= 0);
                if (!string.IsNullOrEmpty(receiptError)) printErrors = (printErrors + " 顾客小票：" + receiptError).Trim();
            }
        }

        /// <summary>
        /// Reads the current shift from a fresh state call, not from the label, and then either
        /// closes the shift with the counted cash or opens it with a starting float. A cancelled or
        /// invalid amount arrives as -1 and stops here.
        /// </summary>
        private void ToggleShift() {
            try {
                var st = _api.State(); Dictionary<string, object> shift = null; object o; if (st.TryGetValue("shift", out o)) shift = o as Dictionary<string, object>;
                bool open = shift != null && CashierApi.Bool(shift, "open"); decimal amount = PromptAmount(open ? "交班现金" : "开班备用金", open ? "请输入钱箱实际现金" : "请输入开班备用金"); if (amount < 0) return;
                // RefreshState runs afterwards so the header label shows the new shift state at
                // once.
                var result = open ? _api.ShiftClose(amount) : _api.ShiftOpen(amount); MessageBox.Show(this, CashierApi.Str(result, "msg"), "班次", MessageBoxButtons.OK, MessageBoxIcon.Information); RefreshState();
            } catch (Exception ex) { MessageBox.Show(this, ex.Message, "班次失败", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }
        private void ShowOrders() {
            // A modal dialog for today's orders, disposed when the using block ends. Its grid is
            // added before the bottom panel, so the panel docks first and the grid fills the rest.
            using (var f = new Form { Text = "今日订单 / 退款", StartPosition = FormStartPosition.CenterParent, Size = new Size(1050, 650), MinimizeBox = false }) {
                var g = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, SelectionMode = DataGridViewSelectionMode.FullRowSelect, Font = new Font("Microsoft YaHei UI", 13) };
                f.Controls.Add(g);
                var bottom = new Panel { Dock = DockStyle.Bottom, Height = 60 }; f.Controls.Add(bottom);
                // Refund reads the order number and total from the selected row, and an unparsable
                // total becomes 0. Cancelling the reason prompt aborts, while an empty reason is
                // accepted. The list reloads after a successful call.
                var refund = new Button { Text = "退款", Left = 15, Top = 12, Width = 120, Height = 36 }; refund.Click += delegate { if (g.CurrentRow == null) return; string no = Convert.ToString(g.CurrentRow.Cells["orderNo"].Value); decimal total; decimal.TryParse(Convert.ToString(g.CurrentRow.Cells["total"].Value), out total); string reason = PromptText("退款原因", "请输入退款原因"); if (reason == null) return; try { var res = _api.Refund(no, total, reason); MessageBox.Show(f, CashierApi.Str(res, "msg"), "退款", MessageBoxButtons.OK, MessageBoxIcon.Information); LoadOrders(g); } catch (Exception ex) { MessageBox.Show(f, ex.Message, "退款失败", MessageBoxButtons.OK, MessageBoxIcon.Warning); } }; bottom.Controls.Add(refund);
                var settle = new Button { Text = "结账", Left = 145, Top = 12, Width = 120, Height = 36, BackColor = Color.FromArgb(245,158,11), ForeColor = Color.White, FlatStyle = FlatStyle.Flat }; settle.Click += delegate { SettleSelected(g, f); }; bottom.Controls.Add(settle);
                var load = new Button { Text = "刷新", Left = 275, Top = 12, Width = 100, Height = 36 }; load.Click += delegate { LoadOrders(g); }; bottom.Controls.Add(load);
                var close = new Button { Text = "关闭", Left = 385, Top = 12, Width = 100, Height = 36 }; close.Click += delegate { f.Close(); }; bottom.Controls.Add(close);
                LoadOrders(g); f.ShowDialog(this);
            }
        }
        /// <summary>
        /// Loads orders from today's local midnight to the next one. The columns are created on the
        /// first call only, and their names serve as the cell keys for refund and settle. On
        /// failure the existing rows stay, and the error box is owned by the main form.
        /// </summary>
        private void LoadOrders(DataGridView g) { try { var os = _api.Orders(DateTime.Today, DateTime.Today.AddDays(1)); g.Rows.Clear(); if (g.Columns.Count == 0) { g.Columns.Add("orderNo", "订单号"); g.Columns.Add("pickupNo", "取餐号"); g.Columns.Add("time", "时间"); g.Columns.Add("table", "桌号"); g.Columns.Add("source", "来源"); g.Columns.Add("pay", "支付"); g.Columns.Add("total", "金额"); g.Columns.Add("paymentStatus", "支付状态"); } foreach (var item in CashierApi.List(os, "orders")) { var d = CashierApi.Obj(item); if (d == null) continue; g.Rows.Add(CashierApi.Str(d, "orderNo"), CashierApi.Str(d, "pickupNo"), CashierApi.Str(d, "time"), CashierApi.Str(d, "table"), CashierApi.Str(d, "source"), CashierApi.Str(d, "pay"), CashierApi.Str(d, "total"), CashierApi.Str(d, "paymentStatus")); } } catch (Exception ex) { MessageBox.Show(this, ex.Message, "读取订单失败", MessageBoxButtons.OK, MessageBoxIcon.Warning); } }
        /// <summary>
        /// Settles the selected order if its status is "unpaid", compared case-insensitively. The
        /// server prints the customer receipt only when no customer printer is configured locally.
        /// For local printing, the line items come from the server response, and the table and
        /// pickup number come from the grid row.
        /// </summary>
        private void SettleSelected(DataGridView g, Form owner) {
            if (g.CurrentRow == null) { MessageBox.Show(owner, "请先选择一笔未结账订单", "结账", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            string no = Convert.ToString(g.CurrentRow.Cells["orderNo"].Value); string status = Convert.ToString(g.CurrentRow.Cells["paymentStatus"].Value);
            if (!string.Equals(status, "unpaid", StringComparison.OrdinalIgnoreCase)) { MessageBox.Show(owner, "该订单不是未结账状态", "结账", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            string pay = PromptPayment(); if (string.IsNullOrEmpty(pay)) return;
            try {
                var printerCfg = LocalPrinter.LoadSettings(); bool localPrint = LocalPrinter.IsConfigured(printerCfg.Customer);
                var res = _api.SettleOrder(no, pay, !localPrint);
                if (!CashierApi.Bool(res, "ok")) { MessageBox.Show(owner, CashierApi.Str(res, "msg"), "结账失败", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                string printErrors = CashierApi.Str(res, "printErrors");
                if (localPrint) {
                    var items = new List<PrinterItem>();
                    foreach (var it in CashierApi.List(res, "items")) { var d = CashierApi.Obj(it); if (d == null) continue; items.Add(new PrinterItem { Name = CashierApi.Str(d, "name"), Price = CashierApi.Dec(d, "price"), Qty = CashierApi.Int(d, "qty", 0), Taste = CashierApi.Str(d, "taste") }); }
                    string tableText = Convert.ToString(g.CurrentRow.Cells["table"].Value); string pickupNo = Convert.ToString(g.CurrentRow.Cells["pickupNo"].Value);
                    // The cash flag is detected by the "现金" substring, which the first payment
                    // option contains.
                    string pe = LocalPrinter.PrintReceipt(printerCfg.Customer, _shop.Text, no, pickupNo, tableText, pay, items, CashierApi.Dec(res, "total"), pay.IndexOf("现金", StringComparison.OrdinalIgnoreCase) >= 0);
                    if (!string.IsNullOrEmpty(pe)) printErrors = (printErrors + " 顾客小票：" + pe).Trim();
                }
                MessageBox.Show(owner, "结账成功" + (string.IsNullOrEmpty(printErrors) ? "" : "\r\n\r\n打印提示：" + printErrors), "结账", MessageBoxButtons.OK, MessageBoxIcon.Information); LoadOrders(g);
            } catch (Exception ex) { MessageBox.Show(owner, ex.Message, "结账失败", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }
        /// <summary>
        /// Returns the chosen payment label, or null on cancel. These labels differ from the main
        /// form's payment button strings, and only the cash label is the same in both.
        /// </summary>
        private string PromptPayment() {
            using (var f = new Form { Text = "选择收款方式", StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(380, 220), FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false }) {
                var lbl = new Label { Text = "请选择本笔订单的收款方式", Left = 20, Top = 16, Width = 330 }; f.Controls.Add(lbl);
                var combo = new ComboBox { Left = 20, Top = 48, Width = 330, DropDownStyle = ComboBoxStyle.DropDownList }; combo.Items.AddRange(new object[] { "现金", "微信", "支付宝", "云闪付", "银行卡" }); combo.SelectedIndex = 0; f.Controls.Add(combo);
                var ok = new Button { Text = "确认结账", Left = 145, Top = 100, Width = 100, DialogResult = DialogResult.OK }; f.Controls.Add(ok);
                var cancel = new Button { Text = "取消", Left = 255, Top = 100, Width = 80, DialogResult = DialogResult.Cancel }; f.Controls.Add(cancel);
                f.AcceptButton = ok; f.CancelButton = cancel;
                return f.ShowDialog(this) == DialogResult.OK ? Convert.ToString(combo.SelectedItem) : null;
            }
        }
        /// <summary>
        /// Returns -1 on cancel, on text that does not parse as a decimal, or on a negative value.
        /// Zero is accepted, and parsing uses the current culture.
        /// </summary>
        private decimal PromptAmount(string title, string label) {
            using (var f = new Form { Text = title, StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(360, 170), FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false }) {
                var lbl = new Label { Text = label, Left = 20, Top = 18, Width = 320 }; f.Controls.Add(lbl);
                var txt = new TextBox { Left = 20, Top = 48, Width = 320, Text = "0.00" }; f.Controls.Add(txt);
                var ok = new Button { Text = "确定", Left = 150, Top = 105, Width = 80, DialogResult = DialogResult.OK }; f.Controls.Add(ok);
                var cancel = new Button { Text = "取消", Left = 245, Top = 105, Width = 80, DialogResult = DialogResult.Cancel }; f.Controls.Add(cancel);
                f.AcceptButton = ok; f.CancelButton = cancel;
                if (f.ShowDialog(this) != DialogResult.OK) return -1;
                decimal value; return decimal.TryParse(txt.Text, out value) && value >= 0 ? value : -1;
            }
        }
        /// <summary>
        /// Returns null on cancel and the trimmed text on OK, which may be empty.
        /// </summary>
        private string PromptText(string title, string label) {
            using (var f = new Form { Text = title, StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(360, 170), FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false }) {
                var lbl = new Label { Text = label, Left = 20, Top = 18, Width = 320 }; f.Controls.Add(lbl);
                var txt = new TextBox { Left = 20, Top = 48, Width = 320 }; f.Controls.Add(txt);
                var ok = new Button { Text = "确定", Left = 150, Top = 105, Width = 80, DialogResult = DialogResult.OK }; f.Controls.Add(ok);
                var cancel = new Button { Text = "取消", Left = 245, Top = 105, Width = 80, DialogResult = DialogResult.Cancel }; f.Controls.Add(cancel);
                f.AcceptButton = ok; f.CancelButton = cancel;
                return f.ShowDialog(this) == DialogResult.OK ? txt.Text.Trim() : null;
            }
        }
    }
}
