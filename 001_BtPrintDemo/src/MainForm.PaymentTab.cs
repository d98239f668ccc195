/*
 * Builds the payment settings screen as a hidden panel of nested tab controls. The top level has a
 * China section and an international section, and the China section splits again into
 * direct-provider, aggregate-gateway and Tongshang pages. The direct and aggregate pages lay out
 * fixed cards whose inputs are kept in form fields, so the load and save routines can reach them.
 * The Tongshang page instead builds its inputs from field descriptions found in
 * PaymentCenter.State(). Buttons call the save, test and reload routines, and saved settings are
 * loaded into the controls only after every control exists.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.IO;
using System.Management;
using System.Media;
using System.Net.Security;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using System.Web.Script.Serialization;
namespace BtPrintDemo {
	public sealed partial class MainForm : Form {
		private Panel BuildPayPanel() {
			// The root panel starts hidden, so whoever places it on the form has to make it
			// visible.
			Panel root = new Panel(); root.Dock = DockStyle.Fill; root.Margin = new Padding(0); root.BackColor = Palette.Page; root.Visible = false;
			// StylePaymentTabs switches the strip to owner-drawn fixed-size headers, which is why
			// the width and height are passed here and not left to the font.
			TabControl paymentTabs = new TabControl(); paymentTabs.Dock = DockStyle.Fill; paymentTabs.Padding = new Point(22, 8); paymentTabs.Font = new Font("Microsoft YaHei UI", 12f, FontStyle.Bold); StylePaymentTabs(paymentTabs, S(240), S(54)); root.Controls.Add(paymentTabs);
			TabPage cnTab = new TabPage("中国支付"); cnTab.BackColor = Palette.Page; cnTab.Padding = new Padding(0); paymentTabs.TabPages.Add(cnTab);
			TabControl cnTabs = new TabControl(); cnTabs.Dock = DockStyle.Fill; cnTabs.Padding = new Point(18, 7); cnTabs.Font = new Font("Microsoft YaHei UI", 11f, FontStyle.Bold); StylePaymentTabs(cnTabs, S(180), S(48)); cnTab.Controls.Add(cnTabs);
			TabPage directTab = new TabPage("直连支付"); directTab.BackColor = Palette.Page; cnTabs.TabPages.Add(directTab);
			// AutoScroll matters here because the content on this page reaches well below the
			// visible area: the buttons sit at S(1765) and the notes end at S(2115)+S(300).
			Panel direct = new Panel(); direct.Dock = DockStyle.Fill; direct.AutoScroll = true; direct.BackColor = Palette.Page; directTab.Controls.Add(direct);
			TabPage aggregateTab = new TabPage("聚合支付"); aggregateTab.BackColor = Palette.Page; cnTabs.TabPages.Add(aggregateTab);
			Panel aggregate = new Panel(); aggregate.Dock = DockStyle.Fill; aggregate.AutoScroll = true; aggregate.BackColor = Palette.Page; aggregateTab.Controls.Add(aggregate);
			TabPage tongshangTab = new TabPage("通商云"); tongshangTab.BackColor = Palette.Page; cnTabs.TabPages.Add(tongshangTab);
			Panel tongshang = new Panel(); tongshang.Dock = DockStyle.Fill; tongshang.AutoScroll = true; tongshang.BackColor = Palette.Page; tongshangTab.Controls.Add(tongshang);
			// pad is the left margin, col is the x of the second card column and cw is the card
			// width. In S units the first card spans 28 to 524, so the right column at 556 leaves
			// a 32 gap; y tracks the next row's top.
			int pad=S(28), col=S(556), cw=S(496), y=S(24);
			Panel wx = MkCard(pad, y, cw, S(830)); direct.Controls.Add(wx); wx.Controls.Add(MkH("微信支付（APIv3 直连商户）", S(20), S(18)));
			_chkWx = MkCheck("启用微信支付", S(20), S(56)); wx.Controls.Add(_chkWx);
			_chkWxQr = MkCheck("主扫二维码", S(20), S(92)); _chkWxCode = MkCheck("扫码枪付款码", S(230), S(92)); wx.Controls.Add(_chkWxQr); wx.Controls.Add(_chkWxCode);
			// y restarts at S(140) because rows from here on are placed inside the card, not on
			// the page. Each field adds 36 from its label to its input and 62 more to the next
			// label, so 98 per field.
			y = S(140);
			wx.Controls.Add(MkLabel("商户号 mchid", S(20), y)); y+=S(36); _txtWxMch=MkInput(S(20),y,cw-S(40)); wx.Controls.Add(_txtWxMch); y+=S(62);
			wx.Controls.Add(MkLabel("AppID（绑定的小程序/公众号）", S(20), y)); y+=S(36); _txtWxApp=MkInput(S(20),y,cw-S(40)); wx.Controls.Add(_txtWxApp); y+=S(62);
			wx.Controls.Add(MkLabel("商户证书序列号", S(20), y)); y+=S(36); _txtWxSerial=MkInput(S(20),y,cw-S(40)); wx.Controls.Add(_txtWxSerial); y+=S(62);
			wx.Controls.Add(MkLabel("APIv3 密钥（32 位）", S(20), y)); y+=S(36); _txtWxV3Key=MkInput(S(20),y,cw-S(40)); wx.Controls.Add(_txtWxV3Key); y+=S(62);
			// File rows are created by MkBinaryFileRow, which loads the key and returns the label
			// that shows it. Each key file gets its own index, 0 to 6 across the three cards.
			wx.Controls.Add(MkLabel("商户私钥 apiclient_key.pem", S(20), y)); y+=S(36); _lblWxPriv=MkBinaryFileRow(wx,"私钥",S(20),y,cw-S(40),0); y+=S(62);
			wx.Controls.Add(MkLabel("微信支付平台公钥（验签用）", S(20), y)); y+=S(36); _lblWxPlat=MkBinaryFileRow(wx,"平台公钥",S(20),y,cw-S(40),1); y+=S(62);
			wx.Controls.Add(MkLabel("回调地址 notify_url（可留空）", S(20), y)); y+=S(36); _txtWxNotify=MkInput(S(20),y,cw-S(40)); wx.Controls.Add(_txtWxNotify);

			// The Alipay card sits in the right column at the same top as the WeChat card.
			Panel ali = MkCard(col, S(24), cw, S(620)); direct.Controls.Add(ali); ali.Controls.Add(MkH("支付宝（当面付）", S(20), S(18)));
			_chkAli = MkCheck("启用支付宝", S(20), S(56)); ali.Controls.Add(_chkAli);
			_chkAliQr = MkCheck("主扫二维码", S(20), S(92)); _chkAliCode = MkCheck("扫码枪付款码", S(230), S(92)); ali.Controls.Add(_chkAliQr); ali.Controls.Add(_chkAliCode);
			y = S(140);
			ali.Controls.Add(MkLabel("AppID", S(20), y)); y+=S(36); _txtAliApp=MkInput(S(20),y,cw-S(40)); ali.Controls.Add(_txtAliApp); y+=S(62);
			// After file rows on this card the step to the next label is 70 instead of the 62 used
			// after text inputs.
			ali.Controls.Add(MkLabel("应用私钥（RSA2）", S(20), y)); y+=S(36); _lblAliPriv=MkBinaryFileRow(ali,"应用私钥",S(20),y,cw-S(40),2); y+=S(70);
			ali.Controls.Add(MkLabel("支付宝公钥", S(20), y)); y+=S(36); _lblAliPub=MkBinaryFileRow(ali,"支付宝公钥",S(20),y,cw-S(40),3); y+=S(70);
			ali.Controls.Add(MkLabel("回调地址 notify_url（可留空）", S(20), y)); y+=S(36); _txtAliNotify=MkInput(S(20),y,cw-S(40)); ali.Controls.Add(_txtAliNotify);

			// The UnionPay card starts at S(680), under the Alipay card that ends at 24+620=644,
			// leaving a 36 gap in the same column.
			Panel up = MkCard(col, S(680), cw, S(1040)); direct.Controls.Add(up); up.Controls.Add(MkH("云闪付（银联二维码 5.1.0）", S(20), S(18)));
			_chkUp = MkCheck("启用云闪付", S(20), S(56)); up.Controls.Add(_chkUp);
			_chkUpQr = MkCheck("主扫二维码（云闪付当前仅支持主扫）", S(20), S(92)); up.Controls.Add(_chkUpQr);
			y = S(140);
			up.Controls.Add(MkLabel("银联商户号 merId", S(20), y)); y+=S(36); _txtUpMerchant=MkInput(S(20),y,cw-S(40)); up.Controls.Add(_txtUpMerchant); y+=S(62);
			up.Controls.Add(MkLabel("签名证书 ID certId", S(20), y)); y+=S(36); _txtUpCertId=MkInput(S(20),y,cw-S(40)); up.Controls.Add(_txtUpCertId); y+=S(62);
			up.Controls.Add(MkLabel("银联网关地址", S(20), y)); y+=S(36); _txtUpGateway=MkInput(S(20),y,cw-S(40)); up.Controls.Add(_txtUpGateway); y+=S(62);
			up.Controls.Add(MkLabel("商户签名私钥（RSA PEM，可选）", S(20), y)); y+=S(36); _lblUpPriv=MkBinaryFileRow(up,"PEM私钥",S(20),y,cw-S(40),4); y+=S(70);
			// This row passes index 6 while the public-key row below passes 5, so the indexes do
			// not follow the order on screen.
			up.Controls.Add(MkLabel("银联签名证书 PFX/P12（与 PEM 二选一）", S(20), y)); y+=S(36); _lblUpPfx=MkBinaryFileRow(up,"PFX/P12",S(20),y,cw-S(40),6); y+=S(70);
			// The PFX password is masked like the other secret inputs.
			up.Controls.Add(MkLabel("PFX 密码", S(20), y)); y+=S(36); _txtUpPfxPwd=MkInput(S(20),y,cw-S(40)); _txtUpPfxPwd.UseSystemPasswordChar=true; up.Controls.Add(_txtUpPfxPwd); y+=S(62);
			up.Controls.Add(MkLabel("银联平台公钥/公钥证书（验签用）", S(20), y)); y+=S(36); _lblUpPub=MkBinaryFileRow(up,"银联公钥",S(20),y,cw-S(40),5); y+=S(70);
			up.Controls.Add(MkLabel("后台通知地址 backUrl", S(20), y)); y+=S(36); _txtUpNotify=MkInput(S(20),y,cw-S(40)); up.Controls.Add(_txtUpNotify); y+=S(62);
			up.Controls.Add(MkLabel("前台返回地址 frontUrl（可留空）", S(20), y)); y+=S(36); _txtUpReturn=MkInput(S(20),y,cw-S(40)); up.Controls.Add(_txtUpReturn);

			// The aggregate settings use one wide card with two input columns instead of the
			// side-by-side cards of the direct page.
			Panel agg = MkCard(pad, S(24), S(1024), S(1320)); aggregate.Controls.Add(agg); agg.Controls.Add(MkH("中国支付 · 聚合支付 / 通用支付网关", S(20), S(18)));
			_chkAggEnabled = MkCheck("启用聚合支付", S(20), S(56)); agg.Controls.Add(_chkAggEnabled);
			// aggY is the y of the input row; AddAggField puts each label S(32) above it. The
			// first label therefore lands at 76, clear of the checkbox at 56, and each pair of
			// fields takes aggRowH=88.
			int aggLeft=S(20), aggRight=S(512), aggInputW=S(470), aggY=S(108), aggRowH=S(88);
			_txtAggName=MkInput(aggLeft,aggY,aggInputW); AddAggField(agg,"显示名称",_txtAggName,aggLeft,aggY,aggInputW);
			// The mode combo only offers "test" and "live".
			_cboAggMode=MkCombo(aggRight,aggY,aggInputW,new[]{"test","live"},S(46)); AddAggField(agg,"模式",_cboAggMode,aggRight,aggY,aggInputW); aggY+=aggRowH;
			_txtAggEndpoint=MkInput(aggLeft,aggY,aggInputW); AddAggField(agg,"统一下单接口 URL",_txtAggEndpoint,aggLeft,aggY,aggInputW);
			_txtAggQuery=MkInput(aggRight,aggY,aggInputW); AddAggField(agg,"查单接口 URL",_txtAggQuery,aggRight,aggY,aggInputW); aggY+=aggRowH;
			_txtAggScan=MkInput(aggLeft,aggY,aggInputW); AddAggField(agg,"付款码接口 URL（可选）",_txtAggScan,aggLeft,aggY,aggInputW);
			_txtAggHealth=MkInput(aggRight,aggY,aggInputW); AddAggField(agg,"健康检查 URL（可选）",_txtAggHealth,aggRight,aggY,aggInputW); aggY+=aggRowH;
			_txtAggMerchant=MkInput(aggLeft,aggY,aggInputW); AddAggField(agg,"商户号",_txtAggMerchant,aggLeft,aggY,aggInputW);
			_txtAggAppId=MkInput(aggRight,aggY,aggInputW); AddAggField(agg,"AppID",_txtAggAppId,aggRight,aggY,aggInputW); aggY+=aggRowH;
			// The API key, signing key and webhook secret are masked with the system password
			// character.
			_txtAggApiKey=MkInput(aggLeft,aggY,aggInputW); _txtAggApiKey.UseSystemPasswordChar=true; AddAggField(agg,"API Key",_txtAggApiKey,aggLeft,aggY,aggInputW);
			_txtAggSignKey=MkInput(aggRight,aggY,aggInputW); _txtAggSignKey.UseSystemPasswordChar=true; AddAggField(agg,"签名密钥",_txtAggSignKey,aggRight,aggY,aggInputW); aggY+=aggRowH;
			_txtAggWebhookSecret=MkInput(aggLeft,aggY,aggInputW); _txtAggWebhookSecret.UseSystemPasswordChar=true; AddAggField(agg,"回调签名密钥",_txtAggWebhookSecret,aggLeft,aggY,aggInputW);
			_txtAggAuthHeader=MkInput(aggRight,aggY,aggInputW); AddAggField(agg,"认证 Header",_txtAggAuthHeader,aggRight,aggY,aggInputW); aggY+=aggRowH;
			_txtAggAuthPrefix=MkInput(aggLeft,aggY,aggInputW); AddAggField(agg,"认证前缀（可留空）",_txtAggAuthPrefix,aggLeft,aggY,aggInputW);
			// The amount unit choice is limited to "yuan" and "cents".
			_cboAggAmountUnit=MkCombo(aggRight,aggY,aggInputW,new[]{"yuan","cents"},S(46)); AddAggField(agg,"金额单位",_cboAggAmountUnit,aggRight,aggY,aggInputW); aggY+=aggRowH;
			_txtAggNotify=MkInput(aggLeft,aggY,aggInputW); AddAggField(agg,"支付回调地址 notify_url",_txtAggNotify,aggLeft,aggY,aggInputW);
			_txtAggReturn=MkInput(aggRight,aggY,aggInputW); AddAggField(agg,"支付完成返回地址",_txtAggReturn,aggRight,aggY,aggInputW); aggY+=aggRowH;
			_txtAggQrField=MkInput(aggLeft,aggY,aggInputW); AddAggField(agg,"二维码字段路径",_txtAggQrField,aggLeft,aggY,aggInputW);
			_txtAggCheckoutField=MkInput(aggRight,aggY,aggInputW); AddAggField(agg,"支付链接字段路径",_txtAggCheckoutField,aggRight,aggY,aggInputW); aggY+=aggRowH;
			_txtAggOrderField=MkInput(aggLeft,aggY,aggInputW); AddAggField(agg,"渠道订单号字段路径",_txtAggOrderField,aggLeft,aggY,aggInputW);
			_txtAggStatusField=MkInput(aggRight,aggY,aggInputW); AddAggField(agg,"支付状态字段路径",_txtAggStatusField,aggRight,aggY,aggInputW); aggY+=aggRowH;
			_txtAggPaidValues=MkInput(aggLeft,aggY,aggInputW); AddAggField(agg,"已支付状态值（逗号分隔）",_txtAggPaidValues,aggLeft,aggY,aggInputW);
			_txtAggExtraJson=MkInput(aggRight,aggY,aggInputW); AddAggField(agg,"附加下单参数 JSON",_txtAggExtraJson,aggRight,aggY,aggInputW); aggY+=aggRowH;
			// Save and test share one routine: the flag is false for the save button and true for
			// the test button.
			RoundButton saveAgg=MkSmallBtn("保存聚合支付",S(20),aggY,S(240),S(70)); saveAgg.Click += delegate{ SaveAggregateFromUi(false); }; agg.Controls.Add(saveAgg);
			RoundButton testAgg=MkSmallBtn("测试聚合接口",S(276),aggY,S(240),S(70)); testAgg.BaseColor=Palette.Page; testAgg.TextColor=Palette.Text; testAgg.BorderColor=Palette.Line; testAgg.Click += delegate{ SaveAggregateFromUi(true); }; agg.Controls.Add(testAgg);
			// The status label starts at S(532), to the right of the test button that ends at
			// 276+240=516.
			_lblAggStatus=new Label(); _lblAggStatus.Text=""; _lblAggStatus.Font=F(18f); _lblAggStatus.ForeColor=Palette.TextSub; _lblAggStatus.AutoSize=false; _lblAggStatus.Size=new Size(S(760),S(48)); _lblAggStatus.Location=new Point(S(532),aggY+S(8)); agg.Controls.Add(_lblAggStatus);

			Panel tongCard=MkCard(pad,S(24),S(1024),S(1400)); tongshang.Controls.Add(tongCard); tongCard.Controls.Add(MkH("中国支付 · 通商云接口（参数预留）", S(20), S(18)));
			Label tongHint=new Label(); tongHint.Text="填写通商云商户号、接口地址、AppID、API Key、签名密钥、回调密钥和返回字段路径。"; tongHint.Font=F(18f); tongHint.ForeColor=Palette.TextSub; tongHint.AutoSize=false; tongHint.Size=new Size(S(984),S(42)); tongHint.Location=new Point(S(20),S(62)); tongCard.Controls.Add(tongHint);
			// Every lookup into the state is type-checked. If "config" or its "tongshang" entry is
			// missing or of another type, tongCfg0 stays empty and each field falls back to its
			// default.
			Dictionary<string,object> tongState=PaymentCenter.State();
			Dictionary<string,object> tongCfg0=new Dictionary<string,object>();
			if(tongState.ContainsKey("config") && tongState["config"] is Dictionary<string,object>){
				Dictionary<string,object> cfgAll=(Dictionary<string,object>)tongState["config"];
				object t0; if(cfgAll.TryGetValue("tongshang",out t0) && t0 is Dictionary<string,object>) tongCfg0=(Dictionary<string,object>)t0;
			}
			// The first provider whose "id" is "tongshang" supplies the field list. If none
			// matches or its "fields" entry has another type, the list stays empty, no inputs are
			// built and the buttons sit at the top of the card.
			List<Dictionary<string,object>> tongFields=new List<Dictionary<string,object>>();
			object slot0;
			if(tongState.TryGetValue("providers",out slot0) && slot0 is List<Dictionary<string,object>>){
				foreach(Dictionary<string,object> sp in (List<Dictionary<string,object>>)slot0) if(Convert.ToString(sp.ContainsKey("id")?sp["id"]:"")=="tongshang"){ object fL; if(sp.TryGetValue("fields",out fL) && fL is List<Dictionary<string,object>>) tongFields=(List<Dictionary<string,object>>)fL; break; }
			}
			// Fields alternate between the left and right columns by the parity of idx. tongY is
			// the input y, advanced once per pair.
			int tongLeft=S(20), tongRight=S(512), tongInW=S(470), tongY=S(112), tongInH=S(88); int idx=0;
			foreach(Dictionary<string,object> f in tongFields){
				// A field with no "label" shows its key, and one with no "type" is treated as
				// "text".
				string key=Convert.ToString(f.ContainsKey("key")?f["key"]:""); string lbl=Convert.ToString(f.ContainsKey("label")?f["label"]:key); string type=Convert.ToString(f.ContainsKey("type")?f["type"]:"text");
				// The current value comes from Cfg with the field's "default" as the fallback
				// argument, or an empty string when there is none.
				string cur=Cfg(tongCfg0,key,Convert.ToString(f.ContainsKey("default")?f["default"]:""));
				Control ctrl;
				// Options are added only when they arrive as a string array. SelectedItem is then
				// set to the current value, which leaves nothing selected when that value is not
				// among the items.
				if(type=="select"){ ComboBox cb=MkCombo((idx%2==0)?tongLeft:tongRight,tongY,tongInW,new string[]{},S(46)); object ops; if(f.TryGetValue("options",out ops) && ops is string[]){ foreach(string o in(string[])ops) cb.Items.Add(o);} cb.SelectedItem=cur; ctrl=cb; }
				else { TextBox tb=MkInput((idx%2==0)?tongLeft:tongRight,tongY,tongInW); tb.Text=cur; if(type=="password") tb.UseSystemPasswordChar=true; ctrl=tb; }
				// Controls are remembered by field key in _tongControls. A repeated key replaces
				// the earlier entry in the map, while both controls stay on the card.
				_tongControls[key]=ctrl;
				AddAggField(tongCard, lbl, ctrl, (idx%2==0)?tongLeft:tongRight, tongY, tongInW);
				// Worked example: field 0 goes left at 112, field 1 goes right at 112, then tongY
				// becomes 200, so field 2 starts the next row on the left.
				if(idx%2==1) tongY+=tongInH;
				idx++;
			}
			// With an odd count the last field sits alone on the left, so the row is closed here.
			// For 3 fields, tongY is 200 after the loop and becomes 288 here, keeping the buttons
			// below that field.
			if(idx%2==1) tongY+=tongInH;
			// As on the aggregate card, the save button passes false and the test button passes
			// true to the same routine.
			RoundButton saveTong=MkSmallBtn("保存通商云参数",S(20),tongY,S(250),S(70)); saveTong.Click += delegate{ SaveTongshangFromUi(false); }; tongCard.Controls.Add(saveTong);
			RoundButton testTong=MkSmallBtn("测试通商云接口",S(286),tongY,S(250),S(70)); testTong.BaseColor=Palette.Page; testTong.TextColor=Palette.Text; testTong.BorderColor=Palette.Line; testTong.Click += delegate{ SaveTongshangFromUi(true); }; tongCard.Controls.Add(testTong);
			_lblTongStatus=new Label(); _lblTongStatus.Text=""; _lblTongStatus.Font=F(18f); _lblTongStatus.ForeColor=Palette.TextSub; _lblTongStatus.AutoSize=false; _lblTongStatus.Size=new Size(S(450),S(56)); _lblTongStatus.Location=new Point(S(552),tongY+S(5)); tongCard.Controls.Add(_lblTongStatus);

			// The direct page buttons sit at a fixed S(1765), below the UnionPay card that ends at
			// 680+1040=1720.
			RoundButton save = MkSmallBtn("保存并本地校验", pad, S(1765), S(260), S(84)); save.Click += delegate{ SavePayFromUi(); }; direct.Controls.Add(save);
			RoundButton tw = MkSmallBtn("测试微信", pad+S(280), S(1765), S(210), S(84)); tw.BaseColor=Palette.Page; tw.TextColor=Palette.Text; tw.BorderColor=Palette.Line; tw.Click += delegate{ TestPayProviderFromUi("wx"); }; direct.Controls.Add(tw);
			RoundButton ta = MkSmallBtn("测试支付宝", pad+S(510), S(1765), S(220), S(84)); ta.BaseColor=Palette.Page; ta.TextColor=Palette.Text; ta.BorderColor=Palette.Line; ta.Click += delegate{ TestPayProviderFromUi("ali"); }; direct.Controls.Add(ta);
			// Reload refreshes all three China sections from the saved configuration, not only the
			// direct page it sits on.
			RoundButton reload = MkSmallBtn("重新载入", pad+S(750), S(1765), S(180), S(84)); reload.BaseColor=Palette.Page; reload.TextColor=Palette.Text; reload.BorderColor=Palette.Line; reload.Click += delegate{ LoadPayIntoUi(PayConfig.Load()); LoadAggregateIntoUi(); LoadTongshangIntoUi(); }; direct.Controls.Add(reload);
			// The status label is large, 1024 by 240, and sits just below the button row at
			// S(1865).
			_lblPayStatus = new Label(); _lblPayStatus.Text=""; _lblPayStatus.Font=F(20f); _lblPayStatus.ForeColor=Palette.TextSub; _lblPayStatus.AutoSize=false; _lblPayStatus.Size=new Size(S(1024),S(240)); _lblPayStatus.Location=new Point(pad,S(1865)); direct.Controls.Add(_lblPayStatus);
			// Lang.Tr receives both the Chinese and English text of the notes.
			Label tip = new Label(); tip.Text = Lang.Tr("说明：\n· 商户需自行在微信支付 / 支付宝开放平台开通并下载密钥，本程序只做直连调用，不经过任何第三方中转。\n· 微信：在「商户平台 → API安全」申请 APIv3 密钥 与 商户 API 证书（apiclient_key.pem）。\n· 支付宝：在开放平台用工具生成 RSA2 密钥，上传应用公钥，下载「支付宝公钥」。\n· 云闪付：使用银联开放平台 5.1.0 商户号、certId、商户签名私钥和银联平台公钥；当前支持顾客主扫二维码。\n· 私钥只保存在本机 data\\keys\\ 目录，不会外传；配置项存 data\\config.txt。\n· 未接支付时，点餐流程照常出票（现金/模拟支付），不影响营业。","Notes:\n· The merchant must enable and download credentials from WeChat Pay / Alipay. This app calls providers directly without a third-party relay.\n· WeChat: apply for the APIv3 key and merchant API certificate (apiclient_key.pem) in Merchant Platform → API Security.\n· Alipay: generate RSA2 keys, upload the app public key, and download the Alipay public key.\n· UnionPay: use UnionPay Open Platform 5.1.0 merchant ID, certId, merchant signing key and UnionPay platform public key; customer-scanned QR is supported.\n· Private keys stay only in data\\keys\\ and are never uploaded; settings live in data\\config.txt.\n· Without payment configured, ordering still prints receipts (cash/demo) and records sales."); tip.Font=F(19f); tip.ForeColor=Palette.TextSub; tip.AutoSize=false; tip.Size=new Size(S(1024),S(300)); tip.Location=new Point(pad,S(2115)); direct.Controls.Add(tip);
			// Loading runs only after every input above exists, because the load routines write
			// into those fields.
			LoadPayIntoUi(PayConfig.Load()); LoadAggregateIntoUi(); LoadTongshangIntoUi();
			TabPage intlTab = new TabPage("国际支付"); intlTab.BackColor = Color.FromArgb(244,245,247); paymentTabs.TabPages.Add(intlTab);
			// The international page embeds a full InternationalPayForm as a child control and
			// calls Show, since a Form placed in a container does not appear until shown.
			_internationalPayForm = new InternationalPayForm(true); _internationalPayForm.Dock = DockStyle.Fill; intlTab.Controls.Add(_internationalPayForm); _internationalPayForm.Show();
			return root;
		}
		/// <summary>
		/// Gives a tab strip fixed-size, owner-drawn headers and hooks the drawing and repaint
		/// handlers to it.
		/// </summary>
		private void StylePaymentTabs(TabControl tabs, int width, int height) {
			tabs.DrawMode = TabDrawMode.OwnerDrawFixed; tabs.SizeMode = TabSizeMode.Fixed; tabs.ItemSize = new Size(width,height);
			// Each header is filled with the panel colour when selected and the page colour
			// otherwise. A border is drawn one pixel inside the bounds. The selected tab gets a
			// green bar S(4) high along its bottom edge, and the title is centred, ellipsized when
			// it does not fit.
			tabs.DrawItem += delegate(object sender, DrawItemEventArgs e){ TabPage page=tabs.TabPages[e.Index]; bool selected=(e.State&DrawItemState.Selected)!=0; using(SolidBrush bg=new SolidBrush(selected?Palette.Panel:Palette.Page)) e.Graphics.FillRectangle(bg,e.Bounds); using(Pen line=new Pen(Color.FromArgb(223,222,218))) e.Graphics.DrawRectangle(line,new Rectangle(e.Bounds.X,e.Bounds.Y,e.Bounds.Width-1,e.Bounds.Height-1)); if(selected) using(SolidBrush accent=new SolidBrush(Color.FromArgb(11,110,79))) e.Graphics.FillRectangle(accent,e.Bounds.X,e.Bounds.Bottom-S(4),e.Bounds.Width,S(4)); TextRenderer.DrawText(e.Graphics,page.Text,tabs.Font,e.Bounds,selected?Palette.Text:Palette.TextSub,TextFormatFlags.Default|TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter|TextFormatFlags.EndEllipsis); };
			// Invalidating on selection change makes the previously selected header repaint
			// without its highlight.
			tabs.SelectedIndexChanged += delegate{ tabs.Invalidate(); };
		}
		/// <summary>
		/// Puts a caption S(32) above the input and forces the input's position and width,
		/// replacing whatever its factory set.
		/// </summary>
		private void AddAggField(Panel parent, string label, Control input, int x, int y, int w) {
			Label lab=MkLabel(label,x,y-S(32)); parent.Controls.Add(lab); input.Location=new Point(x,y); input.Width=w; parent.Controls.Add(input);
		}
		/// <summary>
		/// The card factory gives a plain white panel at the given position and size, onto which
		/// the section builders add their controls.
		/// </summary>
		private Panel MkCard(int x,int y,int w,int h){ return new Panel{BackColor=Color.White,Size=new Size(w,h),Location=new Point(x,y)}; }
		private Label MkH(string text,int x,int y){ return new Label{Text=text,Font=F(23f,FontStyle.Bold),ForeColor=Palette.Text,AutoSize=true,Location=new Point(x,y)}; }
		/// <summary>
		/// Checkboxes size themselves to their text, so only the top-left position is passed in.
		/// </summary>
		private CheckBox MkCheck(string text,int x,int y){ return new CheckBox{Text=text,Font=F(22f),ForeColor=Palette.Text,AutoSize=true,Location=new Point(x,y)}; }
		/// <summary>
		/// Inputs take a width but keep the default height that TextBox derives from its font.
		/// </summary>
		private TextBox MkInput(int x,int y,int w){ return new TextBox{Font=F(21f),Location=new Point(x,y),Width=w}; }
		/// <summary>
		/// Builds a file-picker row: a status label at x, a pick button at x+S(160) and a clear
		/// button at x+S(338). The full path of the chosen file is kept in the label's Tag, and Tag
		/// is null when nothing is chosen.
		/// </summary>
		private Label MkFileRow(Panel parent, string label, int x, int y, int w, int which){
			Label lab=new Label(); lab.Text="未选择"; lab.Font=F(19f); lab.ForeColor=Palette.TextSub; lab.AutoSize=true; lab.Location=new Point(x,y+S(12)); parent.Controls.Add(lab);
			RoundButton pick=new RoundButton("选择 "+label,_s); pick.Font=new Font("Microsoft YaHei UI",20f*_s,FontStyle.Bold,GraphicsUnit.Pixel); pick.BaseColor=Palette.Page; pick.TextColor=Palette.Text; pick.BorderColor=Palette.Line; pick.Radius=12; pick.Size=new Size(S(170),S(52)); pick.Location=new Point(x+S(160),y);
			int kind=which; pick.Click += delegate{
				// The dialog lists PEM files first and offers all files as the second filter.
				OpenFileDialog ofd=new OpenFileDialog(); ofd.Filter="PEM 密钥|*.pem|所有文件|*.*"; ofd.Title="选择 "+label;
				// The label shows only the file name, while Tag keeps the full path. Cancelling
				// the dialog leaves the previous choice in place.
				if(ofd.ShowDialog()==DialogResult.OK){ lab.Text=System.IO.Path.GetFileName(ofd.FileName); lab.Tag=ofd.FileName; }
			};
			parent.Controls.Add(pick);
			RoundButton clear=new RoundButton("清除",_s); clear.Font=new Font("Microsoft YaHei UI",20f*_s,FontStyle.Bold,GraphicsUnit.Pixel); clear.BaseColor=Palette.Page; clear.TextColor=Palette.Text; clear.BorderColor=Palette.Line; clear.Radius=12; clear.Size=new Size(S(96),S(52)); clear.Location=new Point(x+S(338),y);
			// Clearing restores the "未选择" text and resets Tag to null, so a reader of Tag sees the
			// row as empty again.
			clear.Click += delegate{ lab.Text="未选择"; lab.Tag=null; };
			parent.Controls.Add(clear);
			// The label is returned so the caller can read the chosen path from its Tag.
			return lab;
		}
	}
}
