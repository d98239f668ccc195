/*
 * Builds and drives the admin screen of the main form. BuildAdminPage lays out three rows: a top
 * bar with back, language and save buttons, a horizontally scrolling strip of twelve tab labels,
 * and a body area holding one panel per tab. ShowAdminTab switches tabs by position, so the
 * _adminTabs and _adminBodies lists must stay in the same order as the indexes passed to
 * MkAdminTab. The file also offers a one-time prompt to replace the default password, and renders
 * the connected customer-display and kitchen devices into a text box, coloured by online state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Management;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Data.SQLite;

namespace BtPrintDemo {
  // ===================== 主窗体 =====================
  public sealed partial class MainForm : Form {

    // ===== 后台管理页（顶部返回 + 标签页切换各管理面板） =====

    void MaybePromptDefaultPassword()
    {
      // 仅当前密码仍是出厂默认 123456、且未被提示过时弹出
      if (Store.LoadPassword() != Store.DefaultPassword) return;
      if (Store.Get("PASSWORD_PROMPTED", "0") == "1") return;
      // The flag is written before the dialog opens, so the prompt appears at most once, even if
      // the user picks Later or closes the window.
      Store.Set("PASSWORD_PROMPTED", "1");

      // The using block disposes the dialog and its child controls after ShowDialog returns,
      // whichever button ended it.
      using (Form dlg = new Form())
      {
        dlg.Text = Lang.Tr("修改默认密码", "Change default password");
        dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
        dlg.StartPosition = FormStartPosition.CenterParent;
        dlg.MaximizeBox = false; dlg.MinimizeBox = false;
        dlg.ClientSize = new Size(S(560), S(360));
        dlg.BackColor = Color.White;
        dlg.Font = F(22);

        Label lbl = new Label();
        lbl.Text = Lang.IsEn ? "The admin password is still the default 123456.\r\nFor security, please change it now." : "当前后台密码仍是默认密码 123456。\r\n为了安全，建议现在修改。";
        lbl.AutoSize = false;
        lbl.Size = new Size(S(500), S(76));
        lbl.Location = new Point(S(30), S(24));
        lbl.ForeColor = Palette.TextSub;
        dlg.Controls.Add(lbl);

        Label l1 = new Label();
        l1.Text = Lang.Tr("新密码", "New password");
        l1.AutoSize = true;
        l1.Location = new Point(S(30), S(112));
        dlg.Controls.Add(l1);

        TextBox t1 = new TextBox();
        t1.UseSystemPasswordChar = true;
        t1.Font = F(24);
        t1.Location = new Point(S(30), S(142));
        t1.Width = S(500);
        dlg.Controls.Add(t1);

        Label l2 = new Label();
        l2.Text = Lang.Tr("确认新密码", "Confirm password");
        l2.AutoSize = true;
        l2.Location = new Point(S(30), S(198));
        dlg.Controls.Add(l2);

        TextBox t2 = new TextBox();
        t2.UseSystemPasswordChar = true;
        t2.Font = F(24);
        t2.Location = new Point(S(30), S(228));
        t2.Width = S(500);
        dlg.Controls.Add(t2);

        Label err = new Label();
        err.ForeColor = Palette.Red; err.AutoSize = true;
        err.Location = new Point(S(30), S(274));
        dlg.Controls.Add(err);

        Button okBtn = new Button();
        okBtn.Text = Lang.Tr("修改密码", "Change password");
        okBtn.BackColor = Palette.Red; okBtn.ForeColor = Color.White;
        okBtn.FlatStyle = FlatStyle.Flat;
        okBtn.Size = new Size(S(240), S(54));
        okBtn.Location = new Point(S(30), S(300));
        // Mismatched entries are rejected before anything is saved. The dialog stays open after
        // any failure, with the reason shown in the red label.
        okBtn.Click += delegate
        {
          string p1 = t1.Text;
          string p2 = t2.Text;
          if (p1 != p2) { err.Text = Lang.Tr("两次密码不一致", "Passwords do not match"); return; }
          // DefaultPassword is passed as the old password because the check at the top already
          // established that it is current; the store decides whether the new value is valid.
          switch (Store.TrySavePasswordTo(Store.DefaultPassword, p1)) {
            case Store.PasswordSaveResult.Ok:
              dlg.DialogResult = DialogResult.OK;
              dlg.Close();
              break;
            case Store.PasswordSaveResult.OldMismatch:
              err.Text = Lang.Tr("旧密码不正确", "Current password incorrect"); break;
            case Store.PasswordSaveResult.NewInvalid:
              err.Text = Lang.Tr("请输入至少六位字母或数字", "Enter at least 6 letters or numbers"); break;
          }
        };
        dlg.Controls.Add(okBtn);

        Button cancelBtn = new Button();
        cancelBtn.Text = Lang.Tr("稍后", "Later"); cancelBtn.FlatStyle = FlatStyle.Flat;
        cancelBtn.Size = new Size(S(180), S(54));
        cancelBtn.Location = new Point(S(350), S(300));
        cancelBtn.Click += delegate { dlg.Close(); };
        dlg.Controls.Add(cancelBtn);

        // Enter triggers the change-password handler and Escape acts like Later.
        dlg.AcceptButton = okBtn;
        dlg.CancelButton = cancelBtn;
        dlg.ShowDialog(this);
      }
    }

    /// <summary>
    /// Opens on index 5 (business statistics), so ShowAdminTab also runs RefreshStats. The grids
    /// are reloaded before the page is shown.
    /// </summary>
    void ShowAdmin() {
      HidePages();
      LoadAdminGrids();
      ShowAdminTab(5);
      ShowPage(_pageAdmin);
    }

    void BuildAdminPage() {
      _pageAdmin = new Panel();
      _pageAdmin.Dock = DockStyle.Fill;
      _pageAdmin.BackColor = Color.White;
      _pageAdmin.Visible = false;
      Controls.Add(_pageAdmin);

      var root = new TableLayoutPanel();
      root.Dock = DockStyle.Fill;
      root.ColumnCount = 1; root.RowCount = 3;
      root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
      // The top bar and tab strip have fixed heights of S(132) and S(142); the body row takes all
      // remaining height.
      root.RowStyles.Add(new RowStyle(SizeType.Absolute, S(132)));
      root.RowStyles.Add(new RowStyle(SizeType.Absolute, S(142)));
      root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
      _pageAdmin.Controls.Add(root);

      // top: back button + title(left) + save button(right)
      var top = new Panel();
      top.Dock = DockStyle.Fill; top.Margin = new Padding(0); top.BackColor = Color.White;
      root.Controls.Add(top, 0, 0);

      var btnBack = new RoundButton("返回", _s);
      btnBack.Font = new Font("Microsoft YaHei UI", 26 * _s, FontStyle.Bold, GraphicsUnit.Pixel);
      btnBack.BaseColor = Palette.Page; btnBack.TextColor = Palette.Text;
      btnBack.BorderColor = Palette.Line; btnBack.Radius = 14;
      btnBack.Size = new Size(S(150), S(72));
      btnBack.Location = new Point(S(24), S(30));
      // Back only hides the pages; unsaved edits are not written here.
      btnBack.Click += delegate { HidePages(); };
      top.Controls.Add(btnBack);

      var lblTitle = new Label();
      lblTitle.Text = "后台管理";
      lblTitle.Font = F(38, FontStyle.Bold); lblTitle.ForeColor = Palette.Text;
      lblTitle.AutoSize = true;
      lblTitle.Location = new Point(S(200), S(38));
      top.Controls.Add(lblTitle);

      _lblAdminStatus = new Label();
      _lblAdminStatus.Text = ""; _lblAdminStatus.Font = F(20);
      _lblAdminStatus.ForeColor = Palette.TextSub;
      _lblAdminStatus.AutoSize = false;
      _lblAdminStatus.TextAlign = ContentAlignment.MiddleRight;
      _lblAdminStatus.Size = new Size(S(200), S(72));
      _lblAdminStatus.Location = new Point(S(410), S(30));
      top.Controls.Add(_lblAdminStatus);

      // —— Admin UI language dropdown ——
      _cboLangTop = new ComboBox();
      _cboLangTop.DropDownStyle = ComboBoxStyle.DropDownList;
      _cboLangTop.Font = F(28);
      _cboLangTop.Location = new Point(S(612), S(44));
      _cboLangTop.Width = S(190);
      _cboLangTop.Items.Clear();
      foreach (string lc in UiLangCodes) _cboLangTop.Items.Add(I18n.NativeName(lc));
      // Array.IndexOf returns -1 when the current language is not in UiLangCodes, and Math.Max
      // turns that into 0, selecting the first entry. This is set before the handler below is
      // attached, so the initial selection does not count as a user change.
      _cboLangTop.SelectedIndex = Math.Max(0, Array.IndexOf(UiLangCodes, Lang.Current));
      _cboLangTop.SelectedIndexChanged += delegate {
        int i = _cboLangTop.SelectedIndex;
        if (i < 0 || i >= UiLangCodes.Length) return;
        string newCode = UiLangCodes[i];
        // Re-selecting the current language does nothing, so no status message appears.
        if (newCode != Lang.Current) {
          Lang.Set(newCode);           // 默认 UI 语言
          ApplyLanguage();             // apply immediately
          AdminStatus(Lang.Tr("界面语言已切换为 ", "Language changed to ") + I18n.NativeName(newCode) + Lang.Tr("（已立即生效）", " (applied immediately)"));
        }
      };
      top.Controls.Add(_cboLangTop);

      var btnSave = new RoundButton("保存到本机", _s);
      btnSave.Font = new Font("Microsoft YaHei UI", 26 * _s, FontStyle.Bold, GraphicsUnit.Pixel);
      btnSave.BaseColor = Palette.Red; btnSave.TextColor = Color.White; btnSave.Radius = 16;
      btnSave.Size = new Size(S(280), S(58));
      // Right-aligns the button: its right edge sits S(32) in from S(DESIGN_W).
      btnSave.Location = new Point(S(DESIGN_W) - S(32) - S(280), S(30));
      btnSave.Click += delegate { SaveAdmin(); };
      top.Controls.Add(btnSave);

      // 把所选语言应用到所有终端，并让终端依次重启
      var btnApplyTerminals = new RoundButton(Lang.Tr("更新终端机语言", "Update Terminal Language"), _s);
      btnApplyTerminals.Font = new Font("Microsoft YaHei UI", 18 * _s, FontStyle.Bold, GraphicsUnit.Pixel);
      btnApplyTerminals.BaseColor = Palette.Page; btnApplyTerminals.TextColor = Palette.Text;
      btnApplyTerminals.BorderColor = Palette.Line; btnApplyTerminals.Radius = 10;
      btnApplyTerminals.Size = new Size(S(190), S(34));
      btnApplyTerminals.Location = new Point(S(612), S(92));
      // Unlike the dropdown handler, this always re-applies the selected language, even if it is
      // unchanged. It then raises the terminal restart signal, shows the status, and calls
      // ScheduleRestart with 2800.
      btnApplyTerminals.Click += delegate {
        int i = _cboLangTop.SelectedIndex;
        if (i < 0 || i >= UiLangCodes.Length) return;
        string code = UiLangCodes[i];
        Lang.Set(code);
        ApplyLanguage();
        TerminalRestartSignal.Trigger();
        AdminStatus(Lang.Tr("语言已更新，终端服务器将先重启，其他终端随后重启",
          "Language updated. The server will restart first, then the other clients."));
        ScheduleRestart(2800);
      };
      top.Controls.Add(btnApplyTerminals);

      var divider = new Panel();
      divider.BackColor = Palette.Line;
      divider.Dock = DockStyle.Bottom; divider.Height = S(2);
      top.Controls.Add(divider);

      // 标签栏：一排可横向滚动的切换标签，带下划线指示当前标签
      var tabsArea = new Panel();
      tabsArea.Dock = DockStyle.Fill; tabsArea.Margin = new Padding(0); tabsArea.BackColor = Color.White;
      // AutoScrollMinSize is twelve tab widths, matching the twelve labels below, so a horizontal
      // scrollbar appears whenever the strip is narrower than that.
      tabsArea.AutoScroll = true; tabsArea.AutoScrollMinSize = new Size(S(150) * 12, 0);
      root.Controls.Add(tabsArea, 0, 1);

      // The second argument is the tab's position. It sets the label's x offset and is the index
      // ShowAdminTab receives on click, so it must equal the label's position in _adminTabs.
      _tabCat = MkAdminTab("大类管理", 0, 12);
      _tabDish = MkAdminTab("菜品管理", 1, 12);
      _tabInventory = MkAdminTab("库存管理", 2, 12);
      _tabDevice = MkAdminTab("设备设置", 3, 12);
      _tabNet = MkAdminTab("网络后台", 4, 12);
      _tabStats = MkAdminTab("营业统计", 5, 12);
      _tabPay = MkAdminTab("支付设置", 6, 12);
      _tabShop = MkAdminTab("门店信息", 7, 12);
      _tabRcpt = MkAdminTab("小票设置", 8, 12);
      _tabAds = MkAdminTab("广告设置", 9, 12);
      _tabBackup = MkAdminTab("备份恢复", 10, 12);
      _tabCloud = MkAdminTab("微信点餐", 11, 12);
      tabsArea.Controls.Add(_tabCat); tabsArea.Controls.Add(_tabDish);
      tabsArea.Controls.Add(_tabInventory);
      tabsArea.Controls.Add(_tabDevice); tabsArea.Controls.Add(_tabNet);
      tabsArea.Controls.Add(_tabStats);
      tabsArea.Controls.Add(_tabPay);
      tabsArea.Controls.Add(_tabShop); tabsArea.Controls.Add(_tabRcpt);
      tabsArea.Controls.Add(_tabAds); tabsArea.Controls.Add(_tabBackup);
      tabsArea.Controls.Add(_tabCloud);
      // This order must match _adminBodies below, because ShowAdminTab shows body i and highlights
      // tab i with the same index.
      _adminTabs.Add(_tabCat); _adminTabs.Add(_tabDish); _adminTabs.Add(_tabInventory); _adminTabs.Add(_tabDevice); _adminTabs.Add(_tabNet);
      _adminTabs.Add(_tabStats);
      _adminTabs.Add(_tabPay); _adminTabs.Add(_tabShop); _adminTabs.Add(_tabRcpt); _adminTabs.Add(_tabAds);
      _adminTabs.Add(_tabBackup);
      _adminTabs.Add(_tabCloud);
      _adminUnderline = new Panel();
      _adminUnderline.BackColor = Palette.Red;
      _adminUnderline.Size = new Size(S(120), S(6));
      // BringToFront keeps the indicator drawn over the tab labels it overlaps.
      tabsArea.Controls.Add(_adminUnderline); _adminUnderline.BringToFront();
      var underline2 = new Panel();                       // 底部分割线
      underline2.BackColor = Palette.Line;
      underline2.Dock = DockStyle.Bottom; underline2.Height = S(2);
      tabsArea.Controls.Add(underline2); underline2.BringToFront();

      var bodyArea = new Panel();
      bodyArea.Dock = DockStyle.Fill; bodyArea.Margin = new Padding(0); bodyArea.BackColor = Color.White;
      root.Controls.Add(bodyArea, 0, 2);

      _adminBodyCat = BuildCatPanel();
      _adminBodyDish = BuildDishPanel();
      _adminBodyInventory = BuildInventoryPanel();
      _adminBodyDevice = BuildDevicePanel();
      _adminBodyNet = BuildNetworkPanel();
      _adminBodyStats = BuildStatsPanel();
      _adminBodyPay = BuildPayPanel();
      _adminBodyShop = BuildShopPanel();
      _adminBodyRcpt = BuildRcptPanel();
      _adminBodyAds = BuildAdsPanel();
      _adminBodyBackup = BuildBackupPanel();
      _adminBodyCloud = BuildCloudPanel();
      bodyArea.Controls.Add(_adminBodyCat); bodyArea.Controls.Add(_adminBodyDish); bodyArea.Controls.Add(_adminBodyInventory);
      bodyArea.Controls.Add(_adminBodyDevice); bodyArea.Controls.Add(_adminBodyNet); bodyArea.Controls.Add(_adminBodyStats);
      bodyArea.Controls.Add(_adminBodyPay);
      bodyArea.Controls.Add(_adminBodyShop); bodyArea.Controls.Add(_adminBodyRcpt);
      bodyArea.Controls.Add(_adminBodyAds); bodyArea.Controls.Add(_adminBodyBackup);
      bodyArea.Controls.Add(_adminBodyCloud);
      // Same order as _adminTabs; a panel added out of order would show under the wrong tab.
      _adminBodies.Add(_adminBodyCat); _adminBodies.Add(_adminBodyDish); _adminBodies.Add(_adminBodyInventory); _adminBodies.Add(_adminBodyDevice); _adminBodies.Add(_adminBodyNet);
      _adminBodies.Add(_adminBodyStats);
      _adminBodies.Add(_adminBodyPay); _adminBodies.Add(_adminBodyShop); _adminBodies.Add(_adminBodyRcpt); _adminBodies.Add(_adminBodyAds); _adminBodies.Add(_adminBodyBackup);
      _adminBodies.Add(_adminBodyCloud);
    }

    /// <summary>
    /// Labels sit side by side at tabW * index, starting at x = 0, each S(104) tall.
    /// </summary>
    Label MkAdminTab(string text, int index, int count) {
      var lbl = new Label();
      lbl.Text = text;
      lbl.Font = F(24);
      lbl.ForeColor = Palette.TextSub;
      lbl.AutoSize = false;
      lbl.TextAlign = ContentAlignment.MiddleCenter;
      int tabW = S(150); // 12 tabs at ~150px each = 1800px, forces scroll on 1080px wide screen
      lbl.Size = new Size(tabW, S(104));
      lbl.Location = new Point(tabW * index, 0);
      lbl.Cursor = Cursors.Hand;
      // The click handler captures this copy, so each label opens its own tab.
      int idx = index;
      lbl.Click += delegate { ShowAdminTab(idx); };
      return lbl;
    }

    /// <summary>
    /// Shows the body at index, hides every other body, and marks the matching tab red and bold.
    /// The loop runs over _adminBodies.Count and indexes _adminTabs too, so both lists need the
    /// same length.
    /// </summary>
    void ShowAdminTab(int index) {
      for (int i = 0; i < _adminBodies.Count; i++) {
        _adminBodies[i].Visible = (i == index);
        _adminTabs[i].ForeColor = (i == index) ? Palette.Red : Palette.TextSub;
        _adminTabs[i].Font = (i == index) ? F(24, FontStyle.Bold) : F(24);
      }
      int tabW = S(150);
      // Centers the indicator under the tab, just below its S(104) height. Example with S as
      // identity: index 2 gives 150*2 + (150-120)/2 = 315.
      _adminUnderline.Location = new Point(tabW * index + (tabW - S(120)) / 2, S(104));
      _adminUnderline.BringToFront();
      // Some tabs reload their data every time they are selected, so edits made elsewhere show up.
      // The others keep whatever the panels last loaded.
      if (index == 1) { RefreshDishCategoryColumn(); }
      if (index == 4) { RefreshWebInfo(); UpdateLicUi(); }
      if (index == 5) { RefreshStats(); }
      if (index == 7) { LoadShopIntoUi(ShopInfo.Load()); }
      if (index == 8) { LoadRcptIntoUi(ReceiptConfig.Load()); }
      if (index == 9) { LoadAdsIntoUi(); }
      if (index == 10) { RefreshBackupPanel(); }
      if (index == 11) { LoadCloudIntoUi(); }
      // Runs after the switch, so controls that have just become visible are translated too.
      Loc.Apply(this); // 切换标签页时把新可见控件也翻译一遍
    }

    void RefreshDeviceConnStatus() {
      int port;
      // Falls back to 8080 both when WEB_PORT is unset and when the stored value is not a number.
      if (!int.TryParse(Store.Get("WEB_PORT", "8080"), out port)) port = 8080;
      string url = "http://" + WebServer.BestIP() + ":" + port;
      // The address is stored before the label check below, so _deviceServerUrl is updated even
      // when no label exists.
      _deviceServerUrl = url;

      var displayDevices = new List<Dictionary<string, object>>();
      var kitchenDevices = new List<Dictionary<string, object>>();
      // Any exception in enumeration, including a missing "type" key, stops the loop. Devices
      // already sorted are still shown.
      try
      {
        foreach (object o in ClientRegistry.State())
        {
          var d = o as Dictionary<string, object>;
          if (d == null) continue;
          string type = Convert.ToString(d["type"]);
          // Only customer-display goes to the first group. Both kitchen-display and kitchen-board
          // share the second group; other types are left out.
          if (type == "customer-display") displayDevices.Add(d);
          else if (type == "kitchen-display" || type == "kitchen-board") kitchenDevices.Add(d);
        }
      }
      catch { }

      // The registry is still queried when the label does not exist yet; only the rendering is
      // skipped.
      if (_lblDeviceConn == null) return;
      _lblDeviceConn.Clear();
      // Each SelectionColor assignment colours the text appended after it, so the colour is set
      // before every AppendText.
      _lblDeviceConn.SelectionColor = Palette.Text;
      _lblDeviceConn.AppendText("终端服务地址：" + url + "    自动发现端口：19091\n");
      AppendDeviceGroup("顾客大屏", displayDevices);
      AppendDeviceGroup("后厨看板", kitchenDevices);
    }

    void AppendDeviceGroup(string title, List<Dictionary<string, object>> devices) {
      if (_lblDeviceConn == null) return;
      _lblDeviceConn.SelectionColor = Palette.Text;
      _lblDeviceConn.AppendText(title + "：");
      // An empty group prints a single red offline line instead of per-device rows.
      if (devices.Count == 0) {
        _lblDeviceConn.SelectionColor = Palette.Red;
        _lblDeviceConn.AppendText("● 离线 / 未连接\n");
        return;
      }
      foreach (var d in devices) {
        bool online = false;
        // A missing or unconvertible "online" value leaves the device shown as offline.
        try { online = Convert.ToBoolean(d["online"]); } catch { }
        // The bullet alone uses the status colour (green online, red offline); the row text after
        // it goes back to the normal text colour.
        _lblDeviceConn.SelectionColor = online ? Color.FromArgb(18, 161, 80) : Palette.Red;
        _lblDeviceConn.AppendText("● ");
        _lblDeviceConn.SelectionColor = Palette.Text;
        _lblDeviceConn.AppendText((online ? "在线" : "离线") +
          "  IP：" + Convert.ToString(d["ip"]) +
          "  名称：" + Convert.ToString(d["name"]) +
          "  最后心跳：" + Convert.ToString(d["lastSeen"]) + "\n");
      }
    }
  }
}
