/*
 * Builds a Windows Forms editor for international payment settings: a checked list of payment
 * providers on the left and, on the right, one detail page per provider plus a global page. Build
 * reads the whole state once from PaymentCenter.State and creates every page up front; ShowDetail
 * only toggles which page is visible. Each provider's enable checkbox and its list item are kept
 * in step through ItemCheck and ProviderEnabledChanged. SaveAll, TestProvider and TestPayment read
 * the current control values through ProviderValues. Test calls run on a worker task and report
 * back through Ui, which marshals onto the form's thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Windows.Forms;

namespace BtPrintDemo
{
    /// <summary>
    /// Can run as its own dialog or, when embedded, as a borderless child form that fills its host.
    /// </summary>
    public sealed class InternationalPayForm : Form
    {
        private TextBox _baseUrl, _currency, _licenseUrl, _licenseKey;
        private Button _save;
        private Label _summary;
        /// <summary>
        /// When true the form is a non-top-level child, and Build adds no close button.
        /// </summary>
        private readonly bool _embedded;
        private CheckedListBox _providerList;
        private Panel _detailHost;
        public InternationalPayForm() : this(false) { }
        /// <summary>
        /// Sets the window properties before Build, so the layout is created at the final size
        /// mode.
        /// </summary>
        public InternationalPayForm(bool embedded)
        {
            _embedded = embedded;
            Text = "国际支付配置";
            if (embedded)
            {
                TopLevel = false;
                FormBorderStyle = FormBorderStyle.None;
                Dock = DockStyle.Fill;
            }
            else { StartPosition = FormStartPosition.CenterParent; MinimumSize = new Size(900, 620); ClientSize = new Size(1060, 760); }
            BackColor = Color.FromArgb(244, 245, 247);
            Font = new Font("Microsoft YaHei UI", 6.4F);
            Build();
        }
        /// <summary>
        /// Used only to print the raw result dictionary under a test message.
        /// </summary>
        private readonly System.Web.Script.Serialization.JavaScriptSerializer _json = new System.Web.Script.Serialization.JavaScriptSerializer();
        /// <summary>
        /// Provider id to a map of field key to its TextBox or ComboBox; ProviderValues and SaveAll
        /// read from it, so only providers with a built page are saved.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, Control>> _fields = new Dictionary<string, Dictionary<string, Control>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Provider id to the Enable checkbox on its detail page; UpdateSummary counts checked
        /// boxes here.
        /// </summary>
        private readonly Dictionary<string, CheckBox> _enabled = new Dictionary<string, CheckBox>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Untranslated provider names, kept so ApplyLanguage can rebuild checkbox captions through
        /// Loc.Disp.
        /// </summary>
        private readonly Dictionary<string, string> _names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Webhook address per provider id; the value is an empty string when the state has none.
        /// </summary>
        private readonly Dictionary<string, string> _webhooks = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Detail pages keyed by provider id, plus the reserved key "__global" for the global
        /// settings page.
        /// </summary>
        private readonly Dictionary<string, Panel> _detailPanels = new Dictionary<string, Panel>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, ProviderRow> _rows = new Dictionary<string, ProviderRow>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Item type of the checked list; the list shows ToString, so a Refresh is needed after
        /// Enabled changes for the status text to update.
        /// </summary>
        private sealed class ProviderRow
        {
            public string Id, Name, Region;
            public bool Enabled;
            public override string ToString()
            {
                var status = Enabled ? Lang.Tr("已启用", "Enabled") : Lang.Tr("未启用", "Disabled");
                return Loc.Disp(Name) + "  [" + status + "]";
            }
        }

        /// <summary>
        /// Takes four sections from one state snapshot; AsDict and AsList return empty collections
        /// when a section is missing, so a sparse state still yields a working, possibly empty,
        /// form.
        /// </summary>
        private void Build()
        {
            var state = PaymentCenter.State();
            var providers = AsList(state, "providers");
            var config = AsDict(state, "config");
            var global = AsDict(state, "global");
            var webhooks = AsDict(state, "webhooks");

            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            Controls.Add(root);

            var header = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(244, 245, 247) };
            root.Controls.Add(header, 0, 0);
            var title = new Label { Text = "左侧勾选可同时启用多个渠道；右侧只显示当前渠道的完整配置，点击其他渠道即可切换。", ForeColor = Color.FromArgb(110,116,126), AutoSize = true, Location = new Point(18, 11) };
            header.Controls.Add(title);
            _summary = new Label { Dock = DockStyle.Right, Width = 230, TextAlign = ContentAlignment.MiddleRight, Padding = new Padding(0, 0, 20, 0), Font = new Font(Font.FontFamily, 6.6F, FontStyle.Bold), ForeColor = Palette.Red };
            header.Controls.Add(_summary);

            var split = new SplitContainer { Dock = DockStyle.Fill, FixedPanel = FixedPanel.Panel1, IsSplitterFixed = false, SplitterWidth = 6 };
            // Sizes the splitter once the real width is known. For a width of 1000 the left pane
            // is max(210, min(285, 333)) = 285 and the right minimum is max(360, 1000-285-30) =
            // 685; for 600 it is 210 and 360. Values that do not fit the container make these
            // setters throw, and the empty catch keeps the default layout.
            Load += (_, __) => { try { int total=split.Width; int width=Math.Max(210,Math.Min(285,total/3)); split.Panel1MinSize=220; split.Panel2MinSize=Math.Max(360,total-width-30); split.SplitterDistance=width; } catch {} };
            root.Controls.Add(split, 0, 1);

            var left = new TableLayoutPanel { Dock=DockStyle.Fill, ColumnCount=1, RowCount=4, BackColor=Color.White, Padding=new Padding(10) };
            left.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            left.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            left.RowStyles.Add(new RowStyle(SizeType.Percent,100));
            left.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            split.Panel1.Controls.Add(left);
            var leftTitle = new Label { Text="国际支付渠道", Font=new Font(Font.FontFamily,8.8F,FontStyle.Bold), AutoSize=true, Margin=new Padding(0,0,0,8) };
            left.Controls.Add(leftTitle, 0, 0);
            var globalButton = new Button { Text="全局设置", Dock=DockStyle.Fill, Height=38, MinimumSize=new Size(0,38), Margin=new Padding(0,0,0,7), Padding=new Padding(4,2,4,2), Font=new Font(Font.FontFamily,8F,FontStyle.Bold), TextAlign=ContentAlignment.MiddleCenter, AutoEllipsis=false, UseCompatibleTextRendering=true, BackColor=Color.FromArgb(248,249,251), FlatStyle=FlatStyle.Flat };
            globalButton.FlatAppearance.BorderColor=Palette.Line;
            globalButton.Click += delegate { ShowDetail("__global"); };
            left.Controls.Add(globalButton, 0, 1);
            _providerList = new CheckedListBox { Dock=DockStyle.Fill, CheckOnClick=true, IntegralHeight=false, BorderStyle=BorderStyle.FixedSingle, Font=new Font("Microsoft YaHei UI",6.6F), HorizontalScrollbar=true };
            // ItemCheck fires before the list stores the new state, so the sync is deferred with
            // BeginInvoke. Setting the checkbox raises ProviderEnabledChanged, which finds the
            // list already matching and does not call SetItemChecked again; the row.Enabled guard
            // also stops a second pass when that method does set the item.
            _providerList.ItemCheck += (sender,e)=>{ var row=_providerList.Items[e.Index] as ProviderRow; bool enabled = e.NewValue==CheckState.Checked; if(row==null||row.Enabled==enabled)return; BeginInvoke(new Action(()=>{ CheckBox cb; if(_enabled.TryGetValue(row.Id,out cb)) cb.Checked=enabled; row.Enabled=enabled; _providerList.Refresh(); UpdateSummary(); })); };
            // Selecting a row, including by clicking its checkbox, switches the right pane to that
            // provider's page.
            _providerList.SelectedIndexChanged += delegate { var row=_providerList.SelectedItem as ProviderRow; if(row!=null)ShowDetail(row.Id); };
            left.Controls.Add(_providerList, 0, 2);
            var actions = new FlowLayoutPanel { Dock=DockStyle.Bottom, FlowDirection=FlowDirection.RightToLeft, AutoSize=true, Margin=new Padding(0,10,0,0) };
            left.Controls.Add(actions, 0, 3);
            _save = new Button { Text="保存全部", Width=120, Height=34, BackColor=Palette.Red, ForeColor=Color.White, FlatStyle=FlatStyle.Flat };
            _save.FlatAppearance.BorderSize=0;
            _save.Click += delegate { SaveAll(); };
            actions.Controls.Add(_save);
            // The close button exists only in dialog mode; embedded, the host owns the form's
            // lifetime.
            if (!_embedded) { var close=new Button{Text="关闭",Width=90,Height=40}; close.Click+=(s,e)=>Close(); actions.Controls.Add(close); }

            _detailHost = new Panel { Dock=DockStyle.Fill, AutoScroll=true, BackColor=Color.FromArgb(244,245,247) };
            split.Panel2.Controls.Add(_detailHost);

            // All pages are stacked, hidden, in the same host; ShowDetail later makes one of them
            // visible.
            var globalPage = BuildGlobal(global);
            globalPage.Visible=false;
            _detailPanels["__global"] = globalPage;
            _detailHost.Controls.Add(globalPage);
            ProviderRow first = null;
            foreach (var item in providers)
            {
                var p = item as Dictionary<string, object>; if (p == null) continue;
                // Ids are trimmed and lower-cased before use as keys, and the "aggregate" and
                // "tongshang" entries get no page or list row.
                var id = WebServer.Str(p, "id").Trim().ToLowerInvariant(); if (id=="aggregate" || id=="tongshang") continue;
                var name = WebServer.Str(p, "name"); var region = WebServer.Str(p, "region"); _names[id]=name;
                object wv; string webhook=""; if(webhooks.TryGetValue(id,out wv)) webhook=Convert.ToString(wv); _webhooks[id]=webhook;
                // Missing or non-dictionary saved config gives an empty map, so every field falls
                // back to its default.
                Dictionary<string, object> cfg=new Dictionary<string, object>(); object cv; if(config.TryGetValue(id,out cv)) cfg=cv as Dictionary<string, object> ?? new Dictionary<string, object>();
                var page=BuildProvider(id,name,region,p,cfg,webhook); page.Visible=false; _detailPanels[id]=page; _detailHost.Controls.Add(page);
                // Only the exact string "1" counts as enabled; any other value or a missing key
                // leaves the provider unchecked.
                var row=new ProviderRow{ Id=id, Name=name, Region=region, Enabled=GetStr(cfg,"enabled","0")=="1" }; _rows[id]=row; _providerList.Items.Add(row, row.Enabled); if(first==null)first=row;
            }
            UpdateSummary();
            // Opens on the first provider, or on the global page when no provider was added.
            if (first != null) { _providerList.SelectedItem = first; ShowDetail(first.Id); } else ShowDetail("__global");
        }

        /// <summary>
        /// Loc.Apply handles the general translation; the Enable captions and webhook labels are
        /// built from raw values, so they are re-set here. The list is refreshed so each row's
        /// ToString is evaluated in the new language.
        /// </summary>
        public void ApplyLanguage()
        {
            Loc.Apply(this);
            foreach (var kv in _enabled) { string raw; if(_names.TryGetValue(kv.Key,out raw)) kv.Value.Text=Lang.Tr("启用 ","Enable ")+Loc.Disp(raw); ProviderRow row; if(_rows.TryGetValue(kv.Key,out row)) row.Enabled=kv.Value.Checked; }
            foreach (var kv in _webhooks) { var found=_detailHost.Controls.Find("webhook_"+kv.Key,true); if(found.Length>0)found[0].Text=Lang.Tr("Webhook 地址：","Webhook URL: ")+kv.Value; }
            if(_providerList!=null)_providerList.Refresh(); UpdateSummary();
        }
        /// <summary>
        /// Counts checked Enable boxes. With three of five checked, English mode shows "Enabled 3 /
        /// 5 providers".
        /// </summary>
        private void UpdateSummary()
        {
            if (_summary == null) return;
            int on = 0;
            foreach (var kv in _enabled) if (kv.Value.Checked) { on++; ProviderRow row; if(_rows.TryGetValue(kv.Key,out row)) row.Enabled=true; }
            if(_providerList!=null)_providerList.Refresh();
            _summary.Text = Lang.IsEn ? ("Enabled " + on + " / " + _enabled.Count + " providers") : ("已启用 " + on + " / " + _enabled.Count + " 个渠道");
        }
        /// <summary>
        /// Handler for a detail-page checkbox: updates the row, then changes the list item only
        /// when its state differs, which avoids feeding a change back into ItemCheck.
        /// </summary>
        private void ProviderEnabledChanged(string id, bool enabled)
        {
            ProviderRow row; if(_rows.TryGetValue(id,out row)) row.Enabled=enabled; if(_providerList!=null)_providerList.Refresh(); UpdateSummary();
            if(row!=null && _providerList!=null){ int idx=_providerList.Items.IndexOf(row); if(idx>=0 && _providerList.GetItemChecked(idx)!=enabled) _providerList.SetItemChecked(idx,enabled); }
        }
        /// <summary>
        /// Hides every page, then shows the one for key; an unknown key leaves the pane empty.
        /// </summary>
        private void ShowDetail(string key)
        {
            if(_detailHost==null)return;
            foreach(Control c in _detailHost.Controls)c.Visible=false;
            Panel p; if(_detailPanels.TryGetValue(key,out p))p.Visible=true;
        }

        /// <summary>
        /// Keeps the four global TextBoxes in fields, because SaveAll and TestPayment read them
        /// directly.
        /// </summary>
        private Panel BuildGlobal(Dictionary<string, object> global)
        {
            var panel = NewDetailPage(); var stack = NewVerticalPanel(); panel.Controls.Add(stack);
            var title = new Label { Text="全局设置", Font=new Font(Font.FontFamily,10F,FontStyle.Bold), AutoSize=true, Margin=new Padding(4,4,4,12) }; stack.Controls.Add(title);
            _baseUrl = AddText(stack, "公共回调地址", WebServer.Str(global, "publicBaseUrl"), false);
            _currency = AddText(stack, "默认币种", GetStr(global, "currency", "usd"), false);
            _licenseUrl = AddText(stack, "授权服务器地址", WebServer.Str(global, "licenseServerUrl"), false);
            // The token is shown masked; it is saved as licenseProviderKey.
            _licenseKey = AddText(stack, "自动授权令牌", WebServer.Str(global, "licenseProviderKey"), true);
            var tip = new Label { Text="公共回调地址应使用公网 HTTPS 域名；授权服务器地址用于国际支付自动开通厂家授权。", AutoSize=false, Width=640, Height=48, ForeColor=Color.FromArgb(110,116,126) }; stack.Controls.Add(tip);
            return panel;
        }

        /// <summary>
        /// Builds one provider page from the provider definition's "fields" list and that
        /// provider's saved config. Named controls ("webhook_", "result_", "qr_" plus id) are what
        /// FindControl and ApplyLanguage look up later, so those names must stay in step.
        /// </summary>
        private Panel BuildProvider(string id, string name, string region, Dictionary<string, object> def, Dictionary<string, object> cfg, string webhook)
        {
            var page=NewDetailPage(); var panel=NewVerticalPanel(); page.Controls.Add(panel);
            var title = new Label { Text=name, Font=new Font(Font.FontFamily,10F,FontStyle.Bold), AutoSize=true, Margin=new Padding(4,4,4,2) }; panel.Controls.Add(title);
            var sub = new Label { Text=region, AutoSize=true, Font=new Font(Font.FontFamily,6.5F,FontStyle.Regular), ForeColor=Color.FromArgb(130,136,146), Margin=new Padding(6,0,4,12) }; panel.Controls.Add(sub);
            var enabled = new CheckBox { Text=Lang.Tr("启用 ","Enable ")+Loc.Disp(name), Checked=GetStr(cfg,"enabled","0")=="1", Font=new Font(Font.FontFamily,7F,FontStyle.Bold), AutoSize=true, Margin=new Padding(4,4,4,12) };
            enabled.CheckedChanged += (s,e)=>ProviderEnabledChanged(id,enabled.Checked);
            // Registered before the fields so _enabled holds an entry for each built page.
            _enabled[id]=enabled; panel.Controls.Add(enabled);
            var form = new FlowLayoutPanel { AutoSize=true, WrapContents=true, FlowDirection=FlowDirection.LeftToRight, Width=660 }; panel.Controls.Add(form);
            var fields = new Dictionary<string, Control>(StringComparer.OrdinalIgnoreCase); _fields[id]=fields;
            foreach (var o in AsList(def,"fields"))
            {
                var field=o as Dictionary<string, object>; if(field==null)continue;
                // The enabled flag is edited only through the checkbox above, so a field with that
                // key is skipped.
                var key=WebServer.Str(field,"key"); if(key=="enabled")continue;
                // The saved value wins; an empty or missing saved value falls back to the field
                // default, then to an empty string. Label defaults to the key, type to "text".
                var label=GetStr(field,"label",key); var type=GetStr(field,"type","text"); var value=GetStr(cfg,key,WebServer.Str(field,"default"));
                var cell=new Panel{Width=310,Height=72,Margin=new Padding(4,5,10,10)};
                var lab=new Label{Text=Loc.Disp(label),AutoSize=false,Width=300,Height=26,Font=new Font(Font.FontFamily,6.1F,FontStyle.Regular),TextAlign=ContentAlignment.MiddleLeft,ForeColor=Palette.TextSub};
                cell.Controls.Add(lab);
                Control ctl;
                if(type=="select"){
                    var combo=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList};
                    foreach(var opt in AsList(field,"options")) combo.Items.Add(Convert.ToString(opt));
                    // A saved value that is not among the options leaves no selection, so the
                    // first option is chosen instead; with no options the combo stays empty.
                    combo.SelectedItem=value; if(combo.SelectedIndex<0 && combo.Items.Count>0) combo.SelectedIndex=0; ctl=combo;
                } else {
                    // Any type other than "select" becomes a TextBox, and "password" only masks
                    // its input.
                    var txt=new TextBox{Text=value}; if(type=="password") txt.UseSystemPasswordChar=true; ctl=txt;
                }
                ctl.Location=new Point(0,29); ctl.Width=300; ctl.Font=new Font(Font.FontFamily,6.5F,FontStyle.Regular); cell.Controls.Add(ctl); form.Controls.Add(cell); fields[key]=ctl;
            }
            // The webhook label is created only when an address exists, and ApplyLanguage skips
            // ids whose label it cannot find.
            if(!string.IsNullOrEmpty(webhook)){
                var hook=new Label{Name="webhook_"+id,Text=Lang.Tr("Webhook 地址：","Webhook URL: ")+webhook,AutoSize=false,Width=630,Height=48,Font=new Font(Font.FontFamily,6.2F,FontStyle.Regular),ForeColor=Color.FromArgb(100,106,116),Margin=new Padding(4,8,4,8)}; panel.Controls.Add(hook);
            }
            var actions=new FlowLayoutPanel{AutoSize=true,FlowDirection=FlowDirection.LeftToRight,Margin=new Padding(4,8,4,8)}; panel.Controls.Add(actions);
            var test=NewButton("测试连接"); var pay=NewButton("测试支付 / 二维码"); pay.BackColor=Palette.Red;pay.ForeColor=Color.White;pay.FlatStyle=FlatStyle.Flat;pay.FlatAppearance.BorderSize=0;
            test.Click+=(s,e)=>TestProvider(id); pay.Click+=(s,e)=>TestPayment(id); actions.Controls.Add(test); actions.Controls.Add(pay);
            var result=new Label{Name="result_"+id,AutoSize=false,Width=630,Height=180,BorderStyle=BorderStyle.FixedSingle,BackColor=Color.FromArgb(248,249,251),Padding=new Padding(8),Font=new Font(Font.FontFamily,6.3F,FontStyle.Regular),Text=Lang.Tr("尚未测试","Not tested yet")}; panel.Controls.Add(result);
            var qr=new PictureBox{Name="qr_"+id,Width=260,Height=260,SizeMode=PictureBoxSizeMode.Zoom,BackColor=Color.White,Margin=new Padding(4,8,4,8)}; panel.Controls.Add(qr);
            return page;
        }

        private Panel NewDetailPage()
        {
            return new Panel { Dock=DockStyle.Fill, BackColor=Color.White, Margin=new Padding(8) };
        }
        private FlowLayoutPanel NewVerticalPanel()
        {
            return new FlowLayoutPanel { Dock=DockStyle.Fill, AutoScroll=true, FlowDirection=FlowDirection.TopDown, WrapContents=false, Padding=new Padding(16,20,16,16), BackColor=Color.White };
        }
        private TextBox AddText(FlowLayoutPanel panel, string label, string value, bool password)
        {
            var cell=new Panel{Width=640,Height=72,Margin=new Padding(4,5,4,9)};
            var lab=new Label{Text=label,AutoSize=false,Width=620,Height=26,Font=new Font(Font.FontFamily,6.1F,FontStyle.Regular),TextAlign=ContentAlignment.MiddleLeft,ForeColor=Palette.TextSub}; cell.Controls.Add(lab);
            var box=new TextBox{Text=value??"",Width=620,Location=new Point(0,29),Font=new Font(Font.FontFamily,6.5F,FontStyle.Regular)}; if(password) box.UseSystemPasswordChar=true; cell.Controls.Add(box);
            panel.Controls.Add(cell); return box;
        }
        private Button NewButton(string text)
        {
            return new Button{Text=text,AutoSize=true,Height=36,Font=new Font(Font.FontFamily,6.8F,FontStyle.Regular),Padding=new Padding(10,0,10,0),Margin=new Padding(0,0,10,0)};
        }

        /// <summary>
        /// Snapshot of a provider's current inputs as strings: "enabled" is "1" or "0", combos give
        /// their selected item or "", and text boxes give trimmed text. It reads controls, so it
        /// must run on the UI thread.
        /// </summary>
        private Dictionary<string, object> ProviderValues(string id)
        {
            var v=new Dictionary<string, object>(); CheckBox cb; v["enabled"]=_enabled.TryGetValue(id,out cb)&&cb.Checked?"1":"0";
            Dictionary<string, Control> fields;
            if(_fields.TryGetValue(id,out fields)) foreach(var kv in fields){ var combo=kv.Value as ComboBox; v[kv.Key]=combo!=null?Convert.ToString(combo.SelectedItem??""):kv.Value.Text.Trim(); }
            return v;
        }
        /// <summary>
        /// Sends global settings and every built provider in one PaymentCenter.Save call. A reply
        /// without ok shows its msg, or a generic failure text; exceptions are caught and shown as
        /// an error box.
        /// </summary>
        private void SaveAll()
        {
            try
            {
                var global=new Dictionary<string, object>{{"publicBaseUrl",_baseUrl.Text.Trim()},{"currency",_currency.Text.Trim()},{"licenseServerUrl",_licenseUrl.Text.Trim()},{"licenseProviderKey",_licenseKey.Text.Trim()}};
                var providers=new Dictionary<string, object>(); foreach(var id in _fields.Keys) providers[id]=ProviderValues(id);
                var state=PaymentCenter.Save(new Dictionary<string, object>{{"global",global},{"providers",providers}});
                if(WebServer.Bool(state,"ok")) MessageBox.Show(this, Lang.Tr("国际支付配置已保存。","International payment settings saved."), Lang.Tr("保存成功","Saved"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                else MessageBox.Show(this, GetStr(state,"msg",Lang.Tr("保存失败","Save failed")), Lang.Tr("保存失败","Save failed"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch(Exception ex) { MessageBox.Show(this,Lang.Tr("保存失败：","Save failed: ")+ex.Message,Lang.Tr("国际支付","International Payments"),MessageBoxButtons.OK,MessageBoxIcon.Error); }
        }
        /// <summary>
        /// The request is built here on the UI thread; only the PaymentCenter call runs on the
        /// worker.
        /// </summary>
        private void TestProvider(string id)
        {
            SetResult(id, Lang.Tr("正在测试连接…","Testing connection..."));
            var req = new Dictionary<string,object>{{"provider",id},{"values",ProviderValues(id)}};
            Run(delegate { var result=PaymentCenter.Test(req); Ui(delegate{ ShowResult(id,result,false); }); });
        }
        private void TestPayment(string id)
        {
            SetResult(id, Lang.Tr("正在创建测试支付…","Creating test payment..."));
            // The test order number is "INTLTEST" plus a yyMMddHHmmssfff timestamp, for example
            // "INTLTEST" followed by 15 digits. The amount is fixed at 1.00 and the currency comes
            // from the global page's box.
            var req = new Dictionary<string,object>{{"provider",id},{"orderNo",("INTLTEST"+DateTime.Now.ToString("yyMMddHHmmssfff"))},{"amount","1.00"},{"currency",_currency.Text.Trim()},{"description","International test payment"},{"flow","test"},{"values",ProviderValues(id)}};
            Run(delegate { var result=PaymentCenter.Checkout(req); Ui(delegate{ ShowResult(id,result,true); }); });
        }
        /// <summary>
        /// In English mode the reply's msg is replaced by a fixed pass or fail phrase; in Chinese
        /// it is used as is, with a phrase only when empty. The full reply is appended as JSON.
        /// </summary>
        private void ShowResult(string id, Dictionary<string,object> result, bool includeQr)
        {
            var text=FindControl("result_"+id) as Label; var pic=FindControl("qr_"+id) as PictureBox;
            string message=WebServer.Str(result,"msg"); if(Lang.IsEn) message=WebServer.Bool(result,"ok")?"Test completed":"Test failed"; else if(string.IsNullOrEmpty(message)) message=WebServer.Bool(result,"ok")?"测试完成":"测试失败"; text.Text=message+"\r\n"+_json.Serialize(result);
            if(pic==null)return;
            // The old QR image is detached before Dispose, so the PictureBox never paints a
            // disposed image; a plain connection test also clears it.
            if(pic.Image!=null){var old=pic.Image;pic.Image=null;old.Dispose();}
            if(!includeQr)return;
            var qrImage=WebServer.Str(result,"qrImage");
            if(!string.IsNullOrEmpty(qrImage))
            {
                try
                {
                    // Drops everything up to the first comma, so both a data URI such as
                    // "data:image/png;base64,..." and bare base64 decode.
                    int comma=qrImage.IndexOf(','); string b64=comma>=0?qrImage.Substring(comma+1):qrImage;
                    // A decode or image failure is swallowed and leaves Image null, which lets the
                    // text fallback below run.
                    var bytes=Convert.FromBase64String(b64); using(var ms=new MemoryStream(bytes)) pic.Image=Image.FromStream(ms);
                }
                catch { }
            }
            // With no usable image, a QR code is drawn locally from qrText, or from url when
            // qrText is empty; render errors leave the box blank.
            if(pic.Image==null)
            {
                var qrText=WebServer.Str(result,"qrText"); if(string.IsNullOrEmpty(qrText))qrText=WebServer.Str(result,"url");
                if(!string.IsNullOrEmpty(qrText)) { try{ pic.Image=QrCode.Render(qrText,260,3); } catch{} }
            }
        }
        /// <summary>
        /// Searches the whole detail host recursively and returns the first match by name, or null.
        /// </summary>
        private Control FindControl(string name)
        {
            if(_detailHost==null)return null;
            var found=_detailHost.Controls.Find(name,true); return found.Length>0?found[0]:null;
        }
        private void SetResult(string id, string text)
        {
            var label=FindControl("result_"+id) as Label; if(label!=null)label.Text=text;
        }
        /// <summary>
        /// Shows the wait cursor, runs the action on a thread-pool task, reports any exception in a
        /// message box and always restores the cursor, all through Ui.
        /// </summary>
        private void Run(Action action)
        {
            Cursor=Cursors.WaitCursor;
            System.Threading.Tasks.Task.Run(delegate{
                try{ action(); }
                catch(Exception ex){ Ui(delegate{ MessageBox.Show(this,ex.Message,"国际支付",MessageBoxButtons.OK,MessageBoxIcon.Error); }); }
                finally{ Ui(delegate{ Cursor=Cursors.Default; }); }
            });
        }
        /// <summary>
        /// Drops the callback when the form is gone or has no handle; BeginInvoke can still throw
        /// if the handle is destroyed between the check and the call, and that is swallowed.
        /// </summary>
        private void Ui(Action action) {
            if (IsDisposed || !IsHandleCreated) return;
            try { BeginInvoke(action); } catch { }
        }
        /// <summary>
        /// Treats a missing and an empty value alike: both return the fallback, and a null fallback
        /// gives "".
        /// </summary>
        private static string GetStr(Dictionary<string,object> d,string key,string fallback){ string v=WebServer.Str(d,key); return String.IsNullOrEmpty(v)?(fallback??""):v; }
        /// <summary>
        /// Returns an empty dictionary when d is null, the key is absent, or the value is not a
        /// dictionary.
        /// </summary>
        private static Dictionary<string,object> AsDict(Dictionary<string,object> d,string key){ object v; return d!=null&&d.TryGetValue(key,out v)?(v as Dictionary<string,object>??new Dictionary<string,object>()):new Dictionary<string,object>(); }
        /// <summary>
        /// Copies any enumerable value into a new list; null d, a missing key, a null value or a
        /// non-enumerable value give an empty list.
        /// </summary>
        private static List<object> AsList(Dictionary<string,object> d,string key){ var list=new List<object>(); object v; if(d==null||!d.TryGetValue(key,out v)||v==null)return list; var e=v as System.Collections.IEnumerable; if(e==null)return list; foreach(object o in e)list.Add(o); return list; }
    }
}
