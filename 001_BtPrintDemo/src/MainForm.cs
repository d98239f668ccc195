/*
 * Builds and runs the main window of a portrait self-service ordering kiosk, with every size taken
 * from a 1080x1920 design and multiplied by the scale factor `_s` through `S` and `F`. The
 * constructor picks the scale, loads menu data through `Store` and `MenuData`, and builds the
 * ordering, checkout, login, admin and licence screens in a fixed order. It then applies shop
 * info, shows the first category, starts the clock, backup and cloud timers, and subscribes to
 * licence changes. Taps on the top bar are counted with timestamps: five quick taps on the brand
 * labels ask to close the program, and three quick taps on the clock, date or QR area open the
 * admin login.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO.Ports;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace BtPrintDemo
{
    /// <summary>
    /// 自助点餐机主界面：设计基准 1080x1920（竖屏 HD 触屏）。
    ///  - 顶栏红色，带品牌、时间日期和后台登录二维码；
    ///  - 中部左侧为分类栏，右侧为菜品区；
    ///  - 底部横条为购物车。
    /// 左上角品牌标题连点 5 次关闭软件；二维码区域、时间或日期连点 3 次进入后台登录。
    /// </summary>
    public sealed partial class MainForm : Form
    {
        // ================= 设计基准 =================
        /// <summary>设计基准：宽 1080 高 1920（9:16 HD 竖屏）</summary>
        const int DESIGN_W = 1080;
        const int DESIGN_H = 1920;
        const string SimPort = "[模拟] 写入文件 out\\receipt.bin";
        const string ModeBth = "蓝牙 SPP";
        const string ModeUsbCom = "USB 虚拟串口";
        const string ModeUsbDriver = "USB 打印机驱动";
        const string ModeNet = "网络打印机 (WiFi/网口)";
        const string PaySecretMask = "********";
        /// <summary>
        /// Display names for the connection modes, kept in this order. Anything that maps a list
        /// position back to a mode relies on this order.
        /// </summary>
        static readonly string[] ConnModes = { ModeBth, ModeUsbCom, ModeUsbDriver, ModeNet };
        /// <summary>=1f 全分辨率，<1 等比缩小；窗口模式下会再按工作区缩小以适配。</summary>
        float _s;
        readonly bool _fullscreen;

        TableLayoutPanel _root;
        internal ShopInfo _shop;

        Label _lblBrand;
        Label _lblBrandSub;
        RoundButton _btnCheckout;
        RoundButton _btnBack;
        RoundButton _btnSubmit;
        Label _lblCheckoutTitle;
        Label _lblCheckoutSumLabel;
        Label _lblPayHint;
        /// <summary>
        /// Counts admin-entry taps. It resets when more than 1.5 seconds pass after
        /// `_lastAdminTap`, or after three taps open the login page.
        /// </summary>
        int _adminTaps;
        /// <summary>
        /// Counts close-entry taps from both brand labels, which share this counter. It resets
        /// after a gap of more than 3 seconds or once it reaches five.
        /// </summary>
        int _closeTaps;
        /// <summary>
        /// Set to true only after the close confirmation is accepted, just before `Close()` is
        /// called in `BrandCloseTap`.
        /// </summary>
        bool _allowClose;
        Label _toast;
        Timer _toastTimer;
        Panel _gridHost;
        Panel _sidebarHost;
        Panel _sidebarItems;
        TableLayoutPanel _grid;
        Label _lblClock;
        Label _lblDate;
        Label _lblQrTitle;
        Label _lblQrHint;
        Panel _panelAdminQr;
        PictureBox _picAdminQr;
        Label _lblQrAddress;
        Label _lblCartCount;
        Label _lblCartTotal;
        Panel _cartDot;
        Panel _pageCheckout;
        Panel _checkoutList;
        Label _lblCheckTotal;
        ComboBox _cboKitchenMode;
        ComboBox _cboKitchenPort;
        ComboBox _cboCustMode;
        ComboBox _cboKitchenBaud;
        ComboBox _cboCustPort;
        ComboBox _cboCustBaud;
        ComboBox _cboPaper;
        TextBox _txtFooter;
        ToolStripStatusLabel _status;
        Timer _clock;
        AdSettings _ads;
        Panel _adOverlay;
        PictureBox _adPicture;
        Label _adShop;
        Label _adPrompt;
        Label _adCounter;
        Timer _adIdleTimer;
        Timer _adSlideTimer;
        int _adIndex;
        bool _adPreviewPending;
        bool _adIdleTestPending;
        AdActivityFilter _adFilter;
        CheckBox _chkAdsEnabled;
        CheckBox _chkCustomerDisplayAds;
        NumericUpDown _numAdIdle;
        NumericUpDown _numAdInterval;
        ComboBox _cboAdFit;
        DataGridView _gridAds;
        Label _tabAds;
        Panel _adminBodyAds;
        Label _tabBackup;
        Panel _adminBodyBackup;
        ComboBox _cboBackupDays;
        Label _lblBackupStatus;
        Label _lblBackupDir;
        Timer _backupAutoTimer;
        bool _backupUiLoading;
        Label _tabCloud;
        Panel _adminBodyCloud;
        TextBox _txtCloudUrl;
        TextBox _txtCloudDevice;
        TextBox _txtCloudSecret;
        TextBox _txtCloudTables;
        CheckBox _chkCloudEnabled;
        Label _lblCloudStatus;
        Timer _cloudTimer;
        bool _cloudPolling;
        static readonly HashSet<string> _cloudPrinted = new HashSet<string>();
        Panel _pageLogin;
        Panel _pageAdmin;
        TextBox _txtPassword;
        Label _lblLoginError;
        Label _tabCat;
        Label _tabDish;
        Label _tabDevice;
        Panel _adminBodyCat;
        Panel _adminBodyDish;
        Panel _adminBodyDevice;
        Panel _adminUnderline;
        DataGridView _gridCat;
        DataGridView _gridDish;
        ComboBox _cboLangTop;
        static readonly string[] UiLangCodes = { "zh", "en", "ja", "ko" };
        TextBox _txtAdminPwd;
        Label _lblAdminStatus;
        RichTextBox _lblDeviceConn;
        RoundButton _btnCopyDeviceServer;
        Timer _deviceConnTimer;
        CheckBox _chkAdminQr;
        Label _tabInventory;
        Panel _adminBodyInventory;
        DataGridView _gridInventory;
        CheckBox _invSelectAll;
        ComboBox _invBatchMode;
        TextBox _invBatchQty;
        WebServer _web;
        Label _tabNet;
        Panel _adminBodyNet;
        Label _lblWebStatus;
        Label _lblWebAddr;
        Label _lblWebAlt;
        TextBox _txtWebPort;
        bool _applyingWeb;
        string _webError;
        Label _lblWebError;
        PictureBox _picQr;
        string _qrUrl;
        Label _tabStats;
        Panel _adminBodyStats;
        Panel _statsHost;
        Label _tabRcpt;
        Panel _adminBodyRcpt;
        TextBox _rcCTitle;
        TextBox _rcCFoot;
        TextBox _rcKTitle;
        TextBox _rcKFoot;
        CheckBox _rcCShop;
        CheckBox _rcCTable;
        CheckBox _rcCNo;
        CheckBox _rcCTime;
        CheckBox _rcCPay;
        CheckBox _rcCQty;
        CheckBox _rcCQr;
        CheckBox _rcKTable;
        CheckBox _rcKTime;
        CheckBox _rcKNo;
        CheckBox _rcKQty;
        Label _lblRcptMsg;
        Label _tabShop;
        Panel _adminBodyShop;
        TextBox _txtShopName;
        TextBox _txtShopSub;
        TextBox _txtShopTable;
        TextBox _txtShopPhone;
        TextBox _txtShopAddr;
        Label _lblShopMsg;
        Label _tabPay;
        Panel _adminBodyPay;
        CheckBox _chkWx;
        CheckBox _chkAli;
        CheckBox _chkUp;
        InternationalPayForm _internationalPayForm;
        CheckBox _chkWxQr;
        CheckBox _chkWxCode;
        CheckBox _chkAliQr;
        CheckBox _chkAliCode;
        CheckBox _chkUpQr;
        TextBox _txtWxMch;
        TextBox _txtWxApp;
        TextBox _txtWxSerial;
        TextBox _txtWxV3Key;
        TextBox _txtWxNotify;
        TextBox _txtAliApp;
        TextBox _txtAliNotify;
        TextBox _txtUpMerchant;
        TextBox _txtUpCertId;
        TextBox _txtUpGateway;
        TextBox _txtUpNotify;
        TextBox _txtUpReturn;
        TextBox _txtUpPfxPwd;
        Label _lblWxPriv;
        Label _lblWxPlat;
        Label _lblAliPriv;
        Label _lblAliPub;
        Label _lblUpPriv;
        Label _lblUpPfx;
        Label _lblUpPub;
        CheckBox _chkAggEnabled;
        TextBox _txtAggName;
        TextBox _txtAggEndpoint;
        TextBox _txtAggQuery;
        TextBox _txtAggScan;
        TextBox _txtAggHealth;
        TextBox _txtAggMerchant;
        TextBox _txtAggAppId;
        TextBox _txtAggApiKey;
        TextBox _txtAggSignKey;
        TextBox _txtAggWebhookSecret;
        TextBox _txtAggAuthHeader;
        TextBox _txtAggAuthPrefix;
        TextBox _txtAggNotify;
        TextBox _txtAggReturn;
        TextBox _txtAggQrField;
        TextBox _txtAggCheckoutField;
        TextBox _txtAggOrderField;
        TextBox _txtAggStatusField;
        TextBox _txtAggPaidValues;
        TextBox _txtAggExtraJson;
        ComboBox _cboAggMode;
        ComboBox _cboAggAmountUnit;
        Label _lblPayStatus;
        Label _lblAggStatus;
        Label _lblTongStatus;
        Panel _licBanner;
        Label _lblLicStatus;
        Label _lblLicMsg;
        Label _lblLicCode;
        Label _lblLicExpire;
        Label _lblLicLast;
        RoundButton _btnLicBuy;
        RoundButton _btnLicRefresh;
        RoundButton _btnLicReport;
        RoundButton _btnLicCopyCode;

        readonly List<Dish> _menu = new List<Dish>();
        readonly List<string> _categories = new List<string>();
        readonly List<CartLine> _cart = new List<CartLine>();
        /// <summary>
        /// Name of the category currently shown. The constructor sets it to the first loaded
        /// category, or to the default hot-sellers name when none are loaded.
        /// </summary>
        string _category = "";
        /// <summary>
        /// Starts at `DateTime.MinValue`, so the gap to the first tap is far beyond 1.5 seconds and
        /// counting always begins at zero.
        /// </summary>
        DateTime _lastAdminTap = DateTime.MinValue;
        /// <summary>
        /// Starts at `DateTime.MinValue` for the same reason: the first brand tap always starts a
        /// fresh count of five.
        /// </summary>
        DateTime _lastCloseTap = DateTime.MinValue;
        readonly List<CategoryItem> _sideItems = new List<CategoryItem>();
        DateTime _adIdleResetAt = DateTime.Now;
        List<string> _adPlaylist = new List<string>();
        readonly List<string> _adImagesForAdmin = new List<string>();
        readonly List<Label> _adminTabs = new List<Label>();
        readonly List<Panel> _adminBodies = new List<Panel>();
        string _deviceServerUrl = "";

        /// <summary>
        /// Defaults to true and is internal, so code in the same assembly can change it after
        /// construction.
        /// </summary>
        internal bool AutoStartWeb = true;

        string _wxPriv = "";
        string _wxPlat = "";
        string _aliPriv = "";
        string _aliPub = "";
        string _upPriv = "";
        string _upPfx = "";
        string _upPub = "";
        readonly Dictionary<string, Control> _tongControls = new Dictionary<string, Control>();

        /// <summary>
        /// scale：界面缩放比例，&lt;=0 时按 1 处理。
        ///  - fullscreen：true=生产 kiosk（无边框最大化）；false=开发/调试（可缩放窗口+任务栏图标，比例按工作区再缩小）。
        /// </summary>
        public MainForm(float scale, bool fullscreen)
        {
            // A zero or negative scale is treated as full size (1.0), so `S` and `F` never produce
            // zero or negative sizes from a bad argument.
            _s = scale <= 0f ? 1f : scale;
            _fullscreen = fullscreen;
            if (!fullscreen)
            {
                // 调试居中窗口：按当前工作区取一个“据 9:16 可容纳”的比例，保证竖向字号不过小/整体不溢出。
                try
                {
                    Rectangle wa = Screen.PrimaryScreen.WorkingArea;
                    // Leaves an 80 px horizontal margin and a 100 px vertical margin around the
                    // window. For example, a 1920x1040 working area gives min(1840/1080, 940/1920)
                    // = min(1.70, 0.49), so the fit is 0.49.
                    float fit = Math.Min((wa.Width - 80f) / DESIGN_W, (wa.Height - 100f) / DESIGN_H);
                    // The fit has a floor of 0.35, so on a very small screen the window may
                    // overflow rather than becoming unreadably small.
                    if (fit < 0.35f) fit = 0.35f;
                    // The fit can only shrink the requested scale, never enlarge it. With `_s` = 1
                    // and the example above, `_s` becomes 0.49; with `_s` = 0.3, it stays 0.3.
                    if (fit < _s) { _s = fit; }
                }
                catch { }
            }
            // Makes sure stored data exists before the menu is read from `Store` below.
            Store.EnsureInitialData();

            // The built-in menu and categories are loaded first. `Store.LoadMenu` then receives
            // both lists and works on them, so these two lines must come before it.
            _menu.AddRange(MenuData.All());
            _categories.AddRange(MenuData.Categories);
            Store.LoadMenu(_menu, _categories);
            _category = _categories.Count > 0 ? _categories[0] : "热销";

            // `BuildUi` must run first, because it creates `_root`, the top bar and `_toast`. The
            // later page builders and `ApplyShopInfo` work on controls that must already exist.
            BuildUi();
            InitializeAds();
            BuildCheckoutPage();
            BuildLoginPage();
            BuildAdminPage();
            BuildLicBanner();
            ApplyShopInfo(ShopInfo.Load());
            // The first category is shown only after the grid and sidebar are built. The cart bar
            // and port lists are refreshed so they start from the current state.
            ShowCategory(_category);
            RefreshCartBar();
            RefreshPorts();
            StartClock();
            StartBackupSchedule();
            StartCloudAgent();
            // The language is switched only after every page has been built, so all labels exist
            // when their text is replaced.
            if (Lang.IsEn) ApplyLanguage();

            // 授权：状态变化时切回 UI 线程刷新授权界面，然后启动后台校验。
            Action refreshOnEvent = delegate()
            {
                try { if (IsHandleCreated) BeginInvoke((Action)UpdateLicUi); } catch { }
            };
            // The handler is subscribed before `Lic.Start()`, so no change raised by the
            // background check is missed. The direct `UpdateLicUi` call then shows the initial
            // state.
            Lic.Changed += refreshOnEvent;
            Lic.Start();
            UpdateLicUi();
        }

        /// <summary>
        /// Turns a design-pixel value into a scaled pixel value using `Math.Round`'s default
        /// to-even rounding. For example, with `_s` = 0.5, `S(132)` = 66 and `S(5)` = round(2.5) =
        /// 2.
        /// </summary>
        int S(int v) { return (int)Math.Round(v * _s); }
        Font F(float px) { return F(px, FontStyle.Regular); }
        /// <summary>
        /// Creates a new font in pixel units, so sizes follow the design pixels rather than system
        /// DPI. The size is clamped to at least 1 px. Every call creates a new `Font` object.
        /// </summary>
        Font F(float px, FontStyle style)
        {
            float f = px * _s;
            if (f < 1f) f = 1f;
            return new Font("Microsoft YaHei UI", f, style, GraphicsUnit.Pixel);
        }

        // ================= 顶层布局 =================

        void BuildUi()
        {
            Text = "自助点餐机 (1080x1920 竖屏)";
            AutoScaleMode = AutoScaleMode.None;   // 使用 px 布局，禁用 .NET 自动缩放干扰
            Font = F(24f);
            BackColor = Palette.Page;
            StartPosition = FormStartPosition.CenterScreen;
            // Sets the window to the scaled design size. In fullscreen mode, the maximized state
            // that follows decides the actual size.
            ClientSize = new Size(S(DESIGN_W), S(DESIGN_H));
            if (_fullscreen)
            {
                // 生产 kiosk：无边框、最大化
                FormBorderStyle = FormBorderStyle.None;
                WindowState = FormWindowState.Maximized;
                MinimizeBox = false;
                MaximizeBox = false;
            }
            else
            {
                // 开发调试用：可缩放的居中窗口 + 任务栏图标
                FormBorderStyle = FormBorderStyle.Sizable;
                WindowState = FormWindowState.Normal;
                StartPosition = FormStartPosition.CenterScreen;
                ControlBox = true;
                ShowInTaskbar = true;
                MinimizeBox = true;
                MaximizeBox = true;
                TopMost = false;
            }

            // A single-column grid with three rows: the top bar at a fixed 132 design px, the body
            // filling the remaining height, and the cart bar at a fixed 180 design px.
            _root = new TableLayoutPanel();
            _root.Dock = DockStyle.Fill;
            _root.ColumnCount = 1;
            _root.RowCount = 3;
            _root.BackColor = Palette.Page;
            _root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            _root.RowStyles.Add(new RowStyle(SizeType.Absolute, S(132)));
            _root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            _root.RowStyles.Add(new RowStyle(SizeType.Absolute, S(180)));
            Controls.Add(_root);

            _root.Controls.Add(BuildTopBar(), 0, 0);
            _root.Controls.Add(BuildBody(), 0, 1);
            _root.Controls.Add(BuildCartBar(), 0, 2);

            // A toast label placed directly on the form, not inside `_root`. It is added after
            // `_root` and brought to the front, so it floats over the layout.
            _toast = new Label();
            _toast.AutoSize = false;
            _toast.TextAlign = ContentAlignment.MiddleCenter;
            _toast.Font = F(30f, FontStyle.Bold);
            _toast.ForeColor = Color.White;
            _toast.BackColor = Color.FromArgb(38, 42, 52);
            _toast.Size = new Size(S(720), S(96));
            _toast.Location = new Point(S(180), S(300));
            _toast.Visible = false;
            Controls.Add(_toast);
            _toast.BringToFront();
            // Hides the toast 3.5 seconds after it is started and stops itself, so each toast
            // shown needs the timer to be started again. Nothing here starts it.
            _toastTimer = new Timer();
            _toastTimer.Interval = 3500;
            _toastTimer.Tick += delegate { _toast.Visible = false; _toastTimer.Stop(); };
        }

        Control BuildTopBar()
        {
            Panel bar = new Panel();
            bar.Dock = DockStyle.Fill;
            bar.Margin = new Padding(0);
            bar.BackColor = Palette.Red;

            _lblBrand = new Label();
            _lblBrand.Text = "XX 自助点餐";
            _lblBrand.Font = F(42f, FontStyle.Bold);
            _lblBrand.ForeColor = Color.White;
            _lblBrand.AutoSize = true;
            _lblBrand.Location = new Point(S(32), S(20));
            // 左上角大标题 = 盲触关闭入口：5 连点弹确认框，确认后释放窗口再退出。
            _lblBrand.MouseDown += delegate { BrandCloseTap(); };
            bar.Controls.Add(_lblBrand);

            _lblBrandSub = new Label();
            _lblBrandSub.Text = "桌号 A08    ·    上海浦东店 01号机";
            _lblBrandSub.Font = F(22f);
            _lblBrandSub.ForeColor = Color.FromArgb(255, 214, 214);
            _lblBrandSub.AutoSize = true;
            _lblBrandSub.Location = new Point(S(34), S(80));
            // The sub-title feeds the same close counter as the brand title, so taps on either
            // label add up to the five needed.
            _lblBrandSub.MouseDown += delegate { BrandCloseTap(); };
            bar.Controls.Add(_lblBrandSub);

            // 手机扫码打开后台登录页；连点此区域也可进入后台登录
            _panelAdminQr = new TranslucentPanel();
            _panelAdminQr.Size = new Size(S(338), S(112));
            _panelAdminQr.Location = new Point(S(736), S(2));
            _panelAdminQr.BackColor = Color.Transparent;
            _panelAdminQr.Cursor = Cursors.Hand;
            bar.Controls.Add(_panelAdminQr);

            _picAdminQr = new PictureBox();
            _picAdminQr.Size = new Size(S(76), S(76));
            _picAdminQr.Location = new Point(S(8), S(28));
            _picAdminQr.SizeMode = PictureBoxSizeMode.Zoom;
            _picAdminQr.Cursor = Cursors.Hand;
            _picAdminQr.Click += delegate { AdminTap(); };
            _panelAdminQr.Controls.Add(_picAdminQr);

            _lblQrTitle = new Label();
            _lblQrTitle.Text = Lang.Tr("手机扫码登录后台", "Scan to open admin");
            _lblQrTitle.Font = F(14f, FontStyle.Bold);
            _lblQrTitle.ForeColor = Color.White;
            _lblQrTitle.AutoSize = false;
            _lblQrTitle.Dock = DockStyle.Fill;
            _lblQrTitle.TextAlign = ContentAlignment.MiddleLeft;
            _lblQrTitle.Margin = new Padding(0);
            _lblQrTitle.Cursor = Cursors.Hand;
            _lblQrTitle.Click += delegate { AdminTap(); };

            _lblQrAddress = new Label();
            _lblQrAddress.Font = F(11f, FontStyle.Bold);
            _lblQrAddress.ForeColor = Color.White;
            _lblQrAddress.AutoSize = false;
            _lblQrAddress.Dock = DockStyle.Fill;
            _lblQrAddress.TextAlign = ContentAlignment.MiddleLeft;
            _lblQrAddress.Margin = new Padding(0);
            _lblQrAddress.Cursor = Cursors.Hand;
            _lblQrAddress.Click += delegate { AdminTap(); };

            _lblQrHint = new Label();
            _lblQrHint.Text = Lang.Tr("同一 WiFi · 输入后台密码", "Same Wi-Fi · Enter admin password");
            _lblQrHint.Font = F(10f);
            _lblQrHint.ForeColor = Color.FromArgb(255, 225, 225);
            _lblQrHint.AutoSize = false;
            _lblQrHint.Dock = DockStyle.Fill;
            _lblQrHint.TextAlign = ContentAlignment.MiddleLeft;
            _lblQrHint.Margin = new Padding(0);
            _lblQrHint.Cursor = Cursors.Hand;
            _lblQrHint.Click += delegate { AdminTap(); };

            TableLayoutPanel qrText = new TableLayoutPanel();
            qrText.Size = new Size(S(246), S(76));
            qrText.Location = new Point(S(88), S(28));
            qrText.ColumnCount = 1;
            qrText.RowCount = 3;
            qrText.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            qrText.RowStyles.Add(new RowStyle(SizeType.Absolute, S(24)));
            qrText.RowStyles.Add(new RowStyle(SizeType.Absolute, S(24)));
            qrText.RowStyles.Add(new RowStyle(SizeType.Absolute, S(28)));
            qrText.BackColor = Color.Transparent;
            qrText.Margin = new Padding(0);
            qrText.Padding = new Padding(0);
            qrText.Cursor = Cursors.Hand;
            qrText.Click += delegate { AdminTap(); };
            qrText.Controls.Add(_lblQrTitle, 0, 0);
            qrText.Controls.Add(_lblQrAddress, 0, 1);
            qrText.Controls.Add(_lblQrHint, 0, 2);
            _panelAdminQr.Controls.Add(qrText);
            _panelAdminQr.Click += delegate { AdminTap(); };

            // Must run after `_picAdminQr` and the three text labels exist: it fills the address
            // label and renders the QR image at the picture box's current width.
            RefreshAdminQrPanel();

            _lblClock = new Label();
            _lblClock.Text = DateTime.Now.ToString("HH:mm");
            _lblClock.Font = F(34f, FontStyle.Bold);
            _lblClock.ForeColor = Color.White;
            _lblClock.AutoSize = false;
            _lblClock.TextAlign = ContentAlignment.MiddleCenter;
            _lblClock.Size = new Size(S(280), S(62));
            _lblClock.Location = new Point(S(400), S(20));
            bar.Controls.Add(_lblClock);

            _lblDate = new Label();
            _lblDate.Text = DateText();
            _lblDate.Font = F(19f);
            _lblDate.ForeColor = Color.FromArgb(198, 218, 250);
            _lblDate.AutoSize = false;
            _lblDate.TextAlign = ContentAlignment.MiddleCenter;
            _lblDate.Size = new Size(S(330), S(34));
            _lblDate.Location = new Point(S(375), S(86));
            bar.Controls.Add(_lblDate);

            // 时间与日期：连点进入后台登录
            bar.MouseDown += bar_MouseDown;
            _lblClock.MouseDown += delegate { AdminTap(); };
            _lblDate.MouseDown += delegate { AdminTap(); };

            return bar;
        }

        void BrandCloseTap()
        {
            // 两次点击间隔超过 3 秒则重新计数。
            if ((DateTime.Now - _lastCloseTap).TotalSeconds > 3) _closeTaps = 0;
            _lastCloseTap = DateTime.Now;
            _closeTaps++;
            if (_closeTaps < 5) return;
            // The counter is cleared before the dialog is shown, so after a cancel another five
            // taps are needed to ask again.
            _closeTaps = 0;
            KioskMode.Log("左上角连点 5 下，弹出关闭确认");
            if (!CloseConfirmDialog.Ask(this)) return;
            _allowClose = true;
            KioskMode.Log("管理员确认关闭软件");
            // The window is released from kiosk mode before `Close()` is called, and `_allowClose`
            // is set first.
            KioskMode.ReleaseWindow(this);
            Close();
        }

        void bar_MouseDown(object sender, MouseEventArgs e) { AdminTap(); }

        void AdminTap()
        {
            // 连点 3 次（间隔不超过 1.5 秒）= 后台入口
            if ((DateTime.Now - _lastAdminTap).TotalSeconds > 1.5) _adminTaps = 0;
            _lastAdminTap = DateTime.Now;
            _adminTaps++;
            // The counter is reset before `ShowLogin`, so the next login attempt again needs three
            // fresh taps.
            if (_adminTaps >= 3) { _adminTaps = 0; ShowLogin(); }
        }

        void RefreshAdminQrPanel()
        {
            int port;
            // A missing setting and a non-numeric one both fall back to port 8080.
            if (!int.TryParse(Store.Get("WEB_PORT", "8080"), out port)) port = 8080;
            string ip = WebServer.BestIP();
            // The URL points at the local web server, built from the address `WebServer.BestIP`
            // picks and the configured port.
            string url = "http://" + ip + ":" + port + "/";
            if (_lblQrAddress != null) _lblQrAddress.Text = url;
            if (_lblQrTitle != null) _lblQrTitle.Text = Lang.Tr("手机扫码登录后台", "Scan to open admin");
            if (_lblQrHint != null) _lblQrHint.Text = Lang.Tr("同一 WiFi · 输入后台密码", "Same Wi-Fi · Enter admin password");
            if (_picAdminQr != null)
            {
                // The previous image is kept until the new one is assigned and only then disposed.
                // If rendering throws, the old QR code stays on screen.
                Image old = _picAdminQr.Image;
                Image img = null;
                try { img = QrCode.Render(url, _picAdminQr.Width, 2); }
                catch { img = null; }
                if (img != null)
                {
                    _picAdminQr.Image = img;
                    if (old != null) { old.Dispose(); old = null; }
                }
            }
            // The panel is hidden only when `ADMIN_QR_VISIBLE` is exactly "0"; any other value, or
            // no value, shows it.
            if (_panelAdminQr != null) _panelAdminQr.Visible = (Store.Get("ADMIN_QR_VISIBLE", "1") != "0");
        }

        /// <summary>按 ADMIN_QR_VISIBLE 设置显示或隐藏顶栏的后台二维码区域。</summary>
        internal void UpdateAdminQrVisibility()
        {
            // Uses the same visibility rule as `RefreshAdminQrPanel` but does not rebuild the
            // address or the QR image.
            if (_panelAdminQr != null) _panelAdminQr.Visible = (Store.Get("ADMIN_QR_VISIBLE", "1") != "0");
        }

        Control BuildBody()
        {
            TableLayoutPanel body = new TableLayoutPanel();
            body.Dock = DockStyle.Fill;
            body.Margin = new Padding(0);
            body.ColumnCount = 2;
            body.RowCount = 1;
            body.BackColor = Palette.Page;
            // The sidebar column is fixed at 220 design px, for example 110 px at scale 0.5. The
            // dish grid takes all the remaining width.
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(220)));
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            body.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            body.Controls.Add(BuildSidebar(), 0, 0);
            body.Controls.Add(BuildGrid(), 1, 0);
            return body;
        }
    }
}
