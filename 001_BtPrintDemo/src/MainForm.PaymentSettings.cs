/*
 * Backs the payment settings page of the main form. It builds key-file rows, loads stored settings
 * into the controls and reads them back, and tests or saves three groups of settings: the
 * WeChat/Alipay/UnionPay config, the aggregate channel and the tongshang channel. It also drives
 * the license banner and hooks a license-payment dialog. Key material never sits in a text box:
 * PickKeyFile parses a chosen file and, only if parsing succeeds, SetKey stores it in the
 * _wxPriv.._upPfx fields, which LoadPayIntoUi fills from a PayConfig and ReadPayFromUi copies back
 * out. Each Load*IntoUi method returns early when its controls are not built yet, and every save
 * reports through a status label rather than by throwing.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Data.SQLite;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Management;
using System.IO.Compression;
using System.Collections.Generic;
using System.Media;
using System.IO.Ports;

namespace BtPrintDemo
{
    // ======================================================================
    //  支付管理页（响应式缩放）  ——  文字录入 + 密钥文件载入
    // ======================================================================
    public sealed partial class MainForm : Form
    {
        /// <summary>一行「选择密钥文件」（标签 + 路径/状态 + 浏览按钮）。which：0微信私钥 1微信平台证书 2支付宝私钥 3支付宝公钥 4银联私钥 5银联公钥 6银联PFX证书。</summary>
        private System.Windows.Forms.Label MkBinaryFileRow(System.Windows.Forms.Panel parent,
                                                           string label,
                                                           int x,
                                                           int y,
                                                           int w,
                                                           int which)
        {
            // Builds three controls at fixed offsets from (x, y): the status label, a pick button
            // at x+S(160) and a clear button at x+S(338). The label argument only feeds the pick
            // button text. The returned status label is the one PickKeyFile and the clear button
            // update, so a caller can keep it for later status updates.
            var st = new System.Windows.Forms.Label { Text = "未选择", Font = F(19), ForeColor = Palette.TextSub, AutoSize = true };
            st.Location = new System.Drawing.Point(x, y + S(12));
            parent.Controls.Add(st);

            var btn = new RoundButton("选择 " + label, _s)
            {
                Font = new System.Drawing.Font("Microsoft YaHei UI", 20f * _s, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Pixel),
                BaseColor = Palette.Page,
                TextColor = Palette.Text,
                BorderColor = Palette.Line,
                Radius = 12,
                Size = new System.Drawing.Size(S(170), S(52)),
                Location = new System.Drawing.Point(x + S(160), y)
            };
            // The delegates capture which and st, so each row's buttons act only on their own slot
            // and label.
            btn.Click += delegate { PickKeyFile(which, st); };
            parent.Controls.Add(btn);

            var clear = new RoundButton("清除", _s)
            {
                Font = new System.Drawing.Font("Microsoft YaHei UI", 20f * _s, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Pixel),
                BaseColor = Palette.Page,
                TextColor = Palette.Text,
                BorderColor = Palette.Line,
                Radius = 12,
                Size = new System.Drawing.Size(S(96), S(52)),
                Location = new System.Drawing.Point(x + S(338), y)
            };
            // Clearing empties the key field through SetKey and resets the label to its unselected
            // look; the cleared value reaches the config only when ReadPayFromUi runs during a
            // test or save.
            clear.Click += delegate { SetKey(which, ""); st.Text = "未选择"; st.ForeColor = Palette.TextSub; };
            parent.Controls.Add(clear);
            return st;
        }

        private void SetKey(int which, string val)
        {
            // Maps slot numbers 0 to 6 onto the seven key fields; any other value is ignored
            // without error.
            if (which == 0) _wxPriv = val;
            else if (which == 1) _wxPlat = val;
            else if (which == 2) _aliPriv = val;
            else if (which == 3) _aliPub = val;
            else if (which == 4) _upPriv = val;
            else if (which == 5) _upPub = val;
            else if (which == 6) _upPfx = val;
        }

        private void PickKeyFile(int which, System.Windows.Forms.Label status)
        {
            // Cancelling the dialog returns with the status label and key field unchanged.
            using (var dlg = new System.Windows.Forms.OpenFileDialog())
            {
                dlg.Title = "选择 PEM 密钥文件";
                dlg.Filter = "PEM 密钥|*.pem;*.key;*.txt|所有文件|*.*";
                if (dlg.ShowDialog(this) != System.Windows.Forms.DialogResult.OK) return;
                try
                {
                    // The file is read as raw bytes first so slots 5 and 6 can Base64-encode the
                    // original bytes; otherwise the trimmed UTF-8 text is what gets stored.
                    var bytes = System.IO.File.ReadAllBytes(dlg.FileName);
                    var content = System.Text.Encoding.UTF8.GetString(bytes).Trim();
                    // Slot 5 accepts binary input: with no "BEGIN" marker, the whole raw file is
                    // Base64-encoded and handed to TryPub as is. Slot 6 (PFX/P12) is always binary
                    // and is stored as Base64, as UpPfxBase64 expects.
                    if (which == 5 && content.IndexOf("BEGIN", StringComparison.OrdinalIgnoreCase) < 0)
                        content = Convert.ToBase64String(bytes); // 旧 DER 公钥自动兼容
                    if (which == 6) content = Convert.ToBase64String(bytes);
                    // An empty file also lands here for slot 6, since Base64 of zero bytes is an
                    // empty string.
                    if (content.Length == 0) { status.Text = "文件为空"; status.ForeColor = Palette.Red; return; }
                    // Slots 0, 2 and 4 are parsed as private keys, 6 is opened as a PFX with the
                    // password in the PFX 密码 box (type it first), the others go through the
                    // public-key parser.
                    var kind = (which == 0 || which == 2 || which == 4) ? "priv" : which == 6 ? "pfx" : "pub";
                    // Each Try helper returns null on success or the parser's exception message,
                    // so a bad file leaves the stored key untouched and only the status shows the
                    // failure.
                    var err = kind == "priv" ? TryPriv(content) : kind == "pfx" ? TryPfx(content, _txtUpPfxPwd.Text.Trim()) : TryPub(content);
                    if (err != null) { status.Text = "解析失败：" + err; status.ForeColor = Palette.Red; return; }
                    // The key is stored only after parsing succeeds; for slot 6 the stored value
                    // is the Base64 text, while the password stays in its own box.
                    SetKey(which, content);
                    // For a PFX the certificate is opened a second time here to read the key size
                    // with the same password. Example: a 2048-bit key in a.pem gives 已载入
                    // a.pem（2048 位）.
                    status.Text = "已载入 " + System.IO.Path.GetFileName(dlg.FileName) + "（" + (kind == "pfx" ? PfxBits(content, _txtUpPfxPwd.Text.Trim()) : PemBits(content, kind)) + " 位）";
                    status.ForeColor = System.Drawing.Color.FromArgb(40, 160, 80);
                }
                catch (Exception ex) { status.Text = "读取失败：" + ex.Message; status.ForeColor = Palette.Red; }
            }
        }

        /// <summary>
        /// Parsing is used only as a check here; the parsed key is discarded and any exception
        /// becomes its message.
        /// </summary>
        private static string TryPriv(string pem) { try { PemKey.ParsePrivateKey(pem); return null; } catch (Exception e) { return e.Message; } }
        private static string TryPub(string pem) { try { PemKey.ParsePublicKey(pem); return null; } catch (Exception e) { return e.Message; } }
        /// <summary>
        /// A certificate that opens but holds no RSA private key gets its own message; a wrong
        /// password or bad Base64 surfaces as the exception text.
        /// </summary>
        private static string TryPfx(string b64, string pw) { try { return PfxBits(b64, pw) > 0 ? null : "证书中没有 RSA 私钥"; } catch (Exception e) { return e.Message; } }
        /// <summary>Key size of the PFX's RSA private key, 0 if it has none; opened as BuiltInPayment's CheckPfx does.</summary>
        private static int PfxBits(string b64, string pw)
        {
            // A null password is passed as empty. EphemeralKeySet keeps the private key in memory
            // rather than in a key store, and the using block disposes the certificate once the
            // size is read. Exceptions are not caught here, so callers must handle them.
            using (var cert = new X509Certificate2(Convert.FromBase64String(b64), pw ?? "", X509KeyStorageFlags.Exportable | X509KeyStorageFlags.EphemeralKeySet))
            {
                var rsa = cert.GetRSAPrivateKey();
                // Returns 0 rather than throwing when the certificate has no RSA private key,
                // which TryPfx treats as failure.
                return rsa == null ? 0 : rsa.KeySize;
            }
        }
        private static int PemBits(string pem, string kind)
        {
            // Any parse failure yields 0 bits, so a status shows 0 位 instead of throwing; kind
            // values other than priv are parsed as public keys.
            try { return kind == "priv" ? PemKey.KeyBits(PemKey.ParsePrivateKey(pem)) : PemKey.KeyBits(PemKey.ParsePublicKey(pem)); }
            catch { return 0; }
        }

        private void LoadAggregateIntoUi()
        {
            // Only _txtAggEndpoint is checked, so the other aggregate controls are assumed to
            // exist whenever it does.
            if (_txtAggEndpoint == null) return;
            var st = PaymentCenter.AggregateState();
            // A missing config entry, or one that is not a string-keyed dictionary, falls back to
            // an empty dictionary so every field below takes its default.
            var c = st.ContainsKey("config") ? st["config"] as Dictionary<string, object> : new Dictionary<string, object>();
            if (c == null) c = new Dictionary<string, object>();
            // Only the string 1 ticks the box.
            _chkAggEnabled.Checked = Cfg(c, "enabled", "0") == "1";
            _txtAggName.Text = Cfg(c, "channelName", "聚合支付");
            // SetCombo matches case-insensitively, so a stored TEST still selects a test item.
            SetCombo(_cboAggMode, Cfg(c, "mode", "test"));
            _txtAggEndpoint.Text = Cfg(c, "endpoint", "");
            _txtAggQuery.Text = Cfg(c, "queryEndpoint", "");
            _txtAggScan.Text = Cfg(c, "scanEndpoint", "");
            _txtAggHealth.Text = Cfg(c, "healthEndpoint", "");
            _txtAggMerchant.Text = Cfg(c, "merchantId", "");
            _txtAggAppId.Text = Cfg(c, "appId", "");
            _txtAggApiKey.Text = Cfg(c, "apiKey", "");
            _txtAggSignKey.Text = Cfg(c, "signKey", "");
            _txtAggWebhookSecret.Text = Cfg(c, "webhookSecret", "");
            _txtAggAuthHeader.Text = Cfg(c, "authHeader", "Authorization");
            _txtAggAuthPrefix.Text = Cfg(c, "authPrefix", "Bearer");
            SetCombo(_cboAggAmountUnit, Cfg(c, "amountUnit", "yuan"));
            _txtAggNotify.Text = Cfg(c, "notifyUrl", "");
            _txtAggReturn.Text = Cfg(c, "returnUrl", "");
            // Defaults apply only when the key is absent or null; a stored empty string is kept,
            // so clearing one of these boxes and saving leaves it empty on the next load.
            _txtAggQrField.Text = Cfg(c, "qrField", "data.qr_code");
            _txtAggCheckoutField.Text = Cfg(c, "checkoutUrlField", "data.pay_url");
            _txtAggOrderField.Text = Cfg(c, "providerOrderField", "data.order_id");
            _txtAggStatusField.Text = Cfg(c, "statusField", "data.status");
            _txtAggPaidValues.Text = Cfg(c, "paidValues", "SUCCESS,PAID,TRADE_SUCCESS,TRADE_FINISHED");
            _txtAggExtraJson.Text = Cfg(c, "extraJson", "");
        }

        private void LoadTongshangIntoUi()
        {
            // An empty _tongControls means the tongshang fields have not been built, so there is
            // nothing to fill.
            if (_tongControls.Count == 0) return;
            var st = PaymentCenter.State();
            var p = new Dictionary<string, object>();
            object pObj;
            // The values sit two levels deep, under config then tongshang; if either level is
            // missing or not a dictionary, p stays empty and every control gets an empty string.
            if (st.TryGetValue("config", out pObj) && pObj is Dictionary<string, object>)
            {
                var cfg = (Dictionary<string, object>)pObj;
                object tObj;
                if (cfg.TryGetValue("tongshang", out tObj) && tObj is Dictionary<string, object>) p = (Dictionary<string, object>)tObj;
            }
            foreach (var kv in _tongControls)
            {
                // The control's key doubles as the config key, so a control added to _tongControls
                // under a new key is loaded here and included in the saved values.
                var val = Cfg(p, kv.Key, "");
                var combo = kv.Value as System.Windows.Forms.ComboBox;
                // Combos are set by SelectedItem, so the stored text must equal one of the items;
                // other controls just take the text.
                if (combo != null) combo.SelectedItem = val;
                else kv.Value.Text = val;
            }
        }

        private Dictionary<string, object> ReadTongshangValuesFromUi()
        {
            var values = new Dictionary<string, object>();
            foreach (var kv in _tongControls)
            {
                var combo = kv.Value as System.Windows.Forms.ComboBox;
                // A combo with nothing selected contributes an empty string; text box values are
                // trimmed, combo values are not.
                values[kv.Key] = combo != null ? Convert.ToString(combo.SelectedItem ?? "") : kv.Value.Text.Trim();
            }
            return values;
        }

        private bool SaveTongshangFromUi(bool testOnly)
        {
            var values = ReadTongshangValuesFromUi();
            // Only the string 1 counts as enabled here, because values are read as control text or
            // combo items.
            var enabled = Cfg(values, "enabled", "0");
            var endpoint = Cfg(values, "endpoint", "").Trim();
            var merchant = Cfg(values, "merchantId", "").Trim();
            // Checks run in order and stop at the first problem: endpoint is required only when
            // enabled, merchant id when enabled or testing. Example: enabled 0, testOnly true,
            // endpoint empty, merchant set passes both checks and still runs the remote test.
            if (enabled == "1" && endpoint.Length == 0)
            {
                if (_lblTongStatus != null) { _lblTongStatus.Text = "请填写通商云统一下单接口 URL"; _lblTongStatus.ForeColor = Palette.Red; }
                return false;
            }
            if ((enabled == "1" || testOnly) && merchant.Length == 0)
            {
                if (_lblTongStatus != null) { _lblTongStatus.Text = "请填写通商云商户号"; _lblTongStatus.ForeColor = Palette.Red; }
                return false;
            }
            if (enabled == "1" || testOnly)
            {
                // The live test runs before every save of an enabled channel and on every test
                // request; a disabled channel saved without testOnly goes straight to saving.
                var test = PaymentCenter.Test(new Dictionary<string, object> { { "provider", "tongshang" }, { "values", values } });
                if (!BoolValue(test, "ok"))
                {
                    if (_lblTongStatus != null) { _lblTongStatus.Text = StrValue(test, "msg"); _lblTongStatus.ForeColor = Palette.Red; }
                    return false;
                }
                // A test request ends here with the test's own message and never saves.
                if (testOnly)
                {
                    if (_lblTongStatus != null) { _lblTongStatus.Text = StrValue(test, "msg"); _lblTongStatus.ForeColor = System.Drawing.Color.FromArgb(40, 160, 80); }
                    return true;
                }
            }
            // Only the tongshang entry is sent under providers.
            var saved = PaymentCenter.Save(new Dictionary<string, object> { { "providers", new Dictionary<string, object> { { "tongshang", values } } } });
            var ok = BoolValue(saved, "ok");
            if (_lblTongStatus != null)
            {
                // On success a fixed message replaces whatever PaymentCenter returned; on failure
                // its msg is shown.
                _lblTongStatus.Text = ok ? "通商云接口参数已保存" : StrValue(saved, "msg");
                _lblTongStatus.ForeColor = ok ? System.Drawing.Color.FromArgb(40, 160, 80) : Palette.Red;
            }
            return ok;
        }

        private Dictionary<string, object> ReadAggregateValuesFromUi()
        {
            var v = new Dictionary<string, object>();
            v["enabled"] = _chkAggEnabled.Checked ? "1" : "0";
            v["channelName"] = _txtAggName.Text.Trim();
            v["mode"] = Convert.ToString(_cboAggMode.SelectedItem ?? "test");
            v["endpoint"] = _txtAggEndpoint.Text.Trim();
            v["queryEndpoint"] = _txtAggQuery.Text.Trim();
            v["scanEndpoint"] = _txtAggScan.Text.Trim();
            v["healthEndpoint"] = _txtAggHealth.Text.Trim();
            v["merchantId"] = _txtAggMerchant.Text.Trim();
            v["appId"] = _txtAggAppId.Text.Trim();
            v["apiKey"] = _txtAggApiKey.Text.Trim();
            v["signKey"] = _txtAggSignKey.Text.Trim();
            v["webhookSecret"] = _txtAggWebhookSecret.Text.Trim();
            v["authHeader"] = _txtAggAuthHeader.Text.Trim();
            v["authPrefix"] = _txtAggAuthPrefix.Text.Trim();
            v["amountUnit"] = Convert.ToString(_cboAggAmountUnit.SelectedItem ?? "yuan");
            v["notifyUrl"] = _txtAggNotify.Text.Trim();
            v["returnUrl"] = _txtAggReturn.Text.Trim();
            v["qrField"] = _txtAggQrField.Text.Trim();
            v["checkoutUrlField"] = _txtAggCheckoutField.Text.Trim();
            v["providerOrderField"] = _txtAggOrderField.Text.Trim();
            v["statusField"] = _txtAggStatusField.Text.Trim();
            v["paidValues"] = _txtAggPaidValues.Text.Trim();
            v["extraJson"] = _txtAggExtraJson.Text.Trim();
            return v;
        }

        private bool SaveAggregateFromUi(bool testOnly)
        {
            // Unlike the tongshang save, the endpoint check reads the checkbox and text box
            // directly and runs before the values are collected, and no merchant id is required.
            if (_chkAggEnabled.Checked && string.IsNullOrEmpty(_txtAggEndpoint.Text.Trim()))
            {
                if (_lblAggStatus != null) { _lblAggStatus.Text = "请填写聚合支付统一下单接口 URL"; _lblAggStatus.ForeColor = Palette.Red; }
                return false;
            }
            var values = ReadAggregateValuesFromUi();
            // Same gate as the tongshang save: test when enabled or asked to, return after a
            // test-only run, otherwise save.
            if (_chkAggEnabled.Checked || testOnly)
            {
                var test = PaymentCenter.Test(new Dictionary<string, object> { { "provider", "aggregate" }, { "values", values } });
                if (!BoolValue(test, "ok"))
                {
                    if (_lblAggStatus != null) { _lblAggStatus.Text = StrValue(test, "msg"); _lblAggStatus.ForeColor = Palette.Red; }
                    return false;
                }
                if (testOnly)
                {
                    if (_lblAggStatus != null) { _lblAggStatus.Text = StrValue(test, "msg"); _lblAggStatus.ForeColor = System.Drawing.Color.FromArgb(40, 160, 80); }
                    return true;
                }
            }
            // Aggregate values go through PaymentCenter.SaveAggregate as a flat dictionary, not
            // nested under providers.
            var saved = PaymentCenter.SaveAggregate(values);
            var ok = BoolValue(saved, "ok");
            if (_lblAggStatus != null)
            {
                // The returned msg is shown for both success and failure; only the colour tells
                // them apart.
                _lblAggStatus.Text = StrValue(saved, "msg");
                _lblAggStatus.ForeColor = ok ? System.Drawing.Color.FromArgb(40, 160, 80) : Palette.Red;
            }
            return ok;
        }

        private static string Cfg(Dictionary<string, object> d, string key, string def)
        {
            object v;
            // Returns def only when d is null, the key is absent or its value is null; any other
            // value, including an empty string, is converted with Convert.ToString.
            return d != null && d.TryGetValue(key, out v) && v != null ? Convert.ToString(v) : def;
        }
        private static string StrValue(Dictionary<string, object> d, string key)
        {
            object v;
            return d != null && d.TryGetValue(key, out v) && v != null ? Convert.ToString(v) : "";
        }
        private static bool BoolValue(Dictionary<string, object> d, string key)
        {
            object v;
            // Missing or null counts as false.
            if (d == null || !d.TryGetValue(key, out v) || v == null) return false;
            if (v is bool) return (bool)v;
            var s = Convert.ToString(v).ToLowerInvariant();
            // Strings are compared after lowercasing, so True, TRUE and 1 are true while yes or 2
            // are false; a non-bool number 1 also passes because it converts to the string 1.
            return s == "true" || s == "1";
        }
        private static void SetCombo(System.Windows.Forms.ComboBox c, string value)
        {
            if (c == null) return;
            // Linear case-insensitive search over the items' string forms; the first match wins.
            for (int i = 0; i < c.Items.Count; i++)
            {
                if (string.Equals(Convert.ToString(c.Items[i]), value, StringComparison.OrdinalIgnoreCase))
                {
                    c.SelectedIndex = i;
                    return;
                }
            }
            // With no match an existing selection is kept; only a combo with nothing selected
            // falls back to its first item. Example: two items, value matching neither,
            // SelectedIndex -1 gives index 0, while an already selected index 1 stays.
            if (c.Items.Count > 0 && c.SelectedIndex < 0) c.SelectedIndex = 0;
        }

        private void LoadPayIntoUi(PayConfig c)
        {
            // Returns when the payment controls are not built; _txtWxMch is the only control
            // checked.
            if (_txtWxMch == null) return;
            _chkWx.Checked = c.WxEnabled;
            _chkWxQr.Checked = c.WxQrEnabled;
            _chkWxCode.Checked = c.WxCodeEnabled;
            _txtWxMch.Text = c.WxMchId;
            _txtWxApp.Text = c.WxAppId;
            _txtWxSerial.Text = c.WxSerialNo;
            _txtWxV3Key.Text = c.WxApiV3Key;
            _txtWxNotify.Text = c.WxNotifyUrl;
            _chkAli.Checked = c.AliEnabled;
            _chkAliQr.Checked = c.AliQrEnabled;
            _chkAliCode.Checked = c.AliCodeEnabled;
            _txtAliApp.Text = c.AliAppId;
            _txtAliNotify.Text = c.AliNotifyUrl;
            _chkUp.Checked = c.UpEnabled;
            _chkUpQr.Checked = c.UpQrEnabled;
            _txtUpMerchant.Text = c.UpMerchantId;
            _txtUpCertId.Text = c.UpCertId;
            _txtUpGateway.Text = c.UpGateway;
            _txtUpNotify.Text = c.UpNotifyUrl;
            _txtUpReturn.Text = c.UpReturnUrl;
            // This box must hold the right password before a PFX is picked, because PickKeyFile
            // reads it from the box at that moment.
            _txtUpPfxPwd.Text = c.UpPfxPassword;

            // Key material goes into fields, not controls, so the status labels are the only
            // visible sign of what is loaded.
            _wxPriv = c.WxPrivateKey;  _wxPlat = c.WxPlatformPublicKey;
            _aliPriv = c.AliPrivateKey; _aliPub = c.AliPublicKey;
            _upPriv = c.UpPrivateKey;  _upPfx = c.UpPfxBase64; _upPub = c.UpPublicKey;
            // Each stored key is re-parsed so a damaged value shows as 格式异常 on load.
            MarkKey(_lblWxPriv, _wxPriv, "priv");
            MarkKey(_lblWxPlat, _wxPlat, "pub");
            MarkKey(_lblAliPriv, _aliPriv, "priv");
            MarkKey(_lblAliPub, _aliPub, "pub");
            MarkKey(_lblUpPriv, _upPriv, "priv");
            // The PFX label only reports presence; the certificate is not opened here, so a wrong
            // password or damaged certificate is not flagged on load.
            if (_lblUpPfx != null) { _lblUpPfx.Text = string.IsNullOrEmpty(_upPfx) ? "未选择" : "已载入 PFX/P12 证书"; _lblUpPfx.ForeColor = string.IsNullOrEmpty(_upPfx) ? Palette.TextSub : System.Drawing.Color.FromArgb(40, 160, 80); }
            MarkKey(_lblUpPub, _upPub, "pub");
        }

        private static void MarkKey(System.Windows.Forms.Label l, string pem, string kind)
        {
            if (l == null) return;
            // An empty or null key shows 未选择 without parsing.
            if (string.IsNullOrEmpty(pem)) { l.Text = "未选择"; l.ForeColor = Palette.TextSub; }
            else
            {
                // kind priv uses the private parser; anything else is treated as public.
                var err = kind == "priv" ? TryPriv(pem) : TryPub(pem);
                if (err != null) { l.Text = "格式异常"; l.ForeColor = Palette.Red; }
                else { l.Text = "已载入（" + PemBits(pem, kind) + " 位）"; l.ForeColor = System.Drawing.Color.FromArgb(40, 160, 80); }
            }
        }

        private PayConfig ReadPayFromUi()
        {
            // Text boxes are trimmed and key fields copied as held; a new PayConfig is built each
            // call, so callers may change it without touching the controls.
            return new PayConfig
            {
                WxEnabled = _chkWx.Checked,
                WxMchId = _txtWxMch.Text.Trim(),
                WxAppId = _txtWxApp.Text.Trim(),
                WxSerialNo = _txtWxSerial.Text.Trim(),
                WxApiV3Key = _txtWxV3Key.Text.Trim(),
                WxNotifyUrl = _txtWxNotify.Text.Trim(),
                WxPrivateKey = _wxPriv,
                WxPlatformPublicKey = _wxPlat,
                WxQrEnabled = _chkWxQr.Checked,
                WxCodeEnabled = _chkWxCode.Checked,
                AliEnabled = _chkAli.Checked,
                AliAppId = _txtAliApp.Text.Trim(),
                AliNotifyUrl = _txtAliNotify.Text.Trim(),
                AliPrivateKey = _aliPriv,
                AliPublicKey = _aliPub,
                AliQrEnabled = _chkAliQr.Checked,
                AliCodeEnabled = _chkAliCode.Checked,
                UpEnabled = _chkUp.Checked,
                UpMerchantId = _txtUpMerchant.Text.Trim(),
                UpCertId = _txtUpCertId.Text.Trim(),
                UpGateway = _txtUpGateway.Text.Trim(),
                UpNotifyUrl = _txtUpNotify.Text.Trim(),
                UpReturnUrl = _txtUpReturn.Text.Trim(),
                UpPfxPassword = _txtUpPfxPwd.Text.Trim(),
                UpPrivateKey = _upPriv,
                UpPfxBase64 = _upPfx,
                UpPublicKey = _upPub,
                UpQrEnabled = _chkUpQr.Checked
            };
        }

        private void TestPayProviderFromUi(string provider)
        {
            var c = ReadPayFromUi();
            // Any provider other than wx is tested as Alipay; exactly one provider is switched on
            // in this copy before Validate runs.
            if (provider == "wx") { c.WxEnabled = true; c.AliEnabled = false; c.UpEnabled = false; }
            else { c.AliEnabled = true; c.WxEnabled = false; c.UpEnabled = false; }

            var problems = c.Validate();
            if (problems.Count > 0)
            {
                _lblPayStatus.ForeColor = Palette.Red;
                // Problems are listed one per line with a bullet, and no network query is made.
                _lblPayStatus.Text = (provider == "wx" ? "微信" : "支付宝") + "配置不完整：\r\n· " + string.Join("\r\n· ", problems.ToArray());
                return;
            }

            // The order number is PAYTEST plus fifteen digits running from a two-digit year down
            // to milliseconds, 22 characters in all.
            var outNo = "PAYTEST" + DateTime.Now.ToString("yyMMddHHmmssfff");
            string queryError;
            var endpoint = provider == "wx" ? "GET /v3/pay/transactions/out-trade-no/{orderNo}" : "alipay.trade.query";
            // A real query for an order that was never placed; tradeState is non-empty only if the
            // provider returned a state.
            var tradeState = provider == "wx" ? PayApi.WxQuery(c, outNo, out queryError) : PayApi.AliQuery(c, outNo, out queryError);
            // queryError is normalised to an empty string so the search and the "返回明细" line
            // never see null.
            queryError = queryError ?? "";

            // NOT_EXIST 是预期的真实网络返回，说明签名和请求链路已经通过。
            var expected = PayTestContains(queryError, "ORDER_NOT_EXIST", "ORDERNOTEXIST", "NOT_FOUND", "TRADE_NOT_EXIST", "ACQ.TRADE_NOT_EXIST", "交易不存在", "订单不存在");
            // Either a returned state or a not-exist error counts as success; any other error,
            // network failures included, is a failure. Example: error text containing
            // acq.trade_not_exist matches case-insensitively and gives 成功 with state
            // TRADE_NOT_EXIST.
            var ok = !string.IsNullOrEmpty(tradeState) || expected;
            _lblPayStatus.ForeColor = ok ? System.Drawing.Color.FromArgb(40, 160, 80) : Palette.Red;
            _lblPayStatus.Text =
                "测试渠道：" + (provider == "wx" ? "微信支付" : "支付宝") + "\r\n" +
                "接口：" + endpoint + "\r\n" +
                "测试单号：" + outNo + "\r\n" +
                "网络测试：" + (ok ? "成功" : "失败") + "\r\n" +
                "交易状态：" + (string.IsNullOrEmpty(tradeState) ? (expected ? "TRADE_NOT_EXIST" : "未返回") : tradeState) + "\r\n" +
                "返回明细：" + (string.IsNullOrEmpty(queryError) ? "无错误信息" : queryError) + "\r\n" +
                "测试时间：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        }

        private static bool PayTestContains(string value, params string[] terms)
        {
            // Null text is searched as empty and so never matches; with no terms the result is
            // false.
            var text = value ?? "";
            foreach (var term in terms)
                if (text.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        private void SavePayFromUi()
        {
            var c = ReadPayFromUi();
            // Validation runs before anything is written, so an invalid form saves neither this
            // config nor the aggregate settings.
            var problems = c.Validate();
            if (problems.Count > 0)
            {
                var sb = new System.Text.StringBuilder();
                sb.AppendLine("发现 " + problems.Count + " 处问题，请修正后再保存：\r\n");
                foreach (var pr in problems) sb.AppendLine("· " + pr);
                if (_lblPayStatus != null) { _lblPayStatus.Text = sb.ToString(); _lblPayStatus.ForeColor = Palette.Red; }
                return;
            }
            string err;
            // Save reports failure through err instead of throwing; on failure the aggregate
            // settings are not saved either.
            if (!c.Save(out err))
            {
                if (_lblPayStatus != null) { _lblPayStatus.Text = "保存失败：" + err; _lblPayStatus.ForeColor = Palette.Red; }
                return;
            }
            if (_lblPayStatus != null)
            {
                _lblPayStatus.Text = "已保存。\r\n微信：" + (c.WxEnabled ? "已启用" : "未启用") +
                                   "    支付宝：" + (c.AliEnabled ? "已启用" : "未启用") +
                                   "    云闪付：" + (c.UpEnabled ? "已启用" : "未启用") +
                                   "\r\n凭据存于 data\\orderkiosk.db 与 data\\keys\\。";
                _lblPayStatus.ForeColor = System.Drawing.Color.FromArgb(40, 160, 80);
            }
            // The aggregate save runs only after the main config is stored; it writes its own
            // status to _lblAggStatus and its result is ignored, so the main status still reads
            // 已保存 even if this step fails.
            SaveAggregateFromUi(false);
        }

        // ---------------- 授权横幅：顶栏之下、底栏之上的浮层（未授权 / 续费警告） ----------------
        private void BuildLicBanner()
        {
            // The banner starts hidden; UpdateLicBanner decides its visibility, colour and text.
            _licBanner = new System.Windows.Forms.Panel();
            _licBanner.BackColor = System.Drawing.Color.FromArgb(226, 1, 3);
            _licBanner.Size = new System.Drawing.Size(S(DESIGN_W), S(76));
            _licBanner.Location = new System.Drawing.Point(0, S(1656));
            _licBanner.Visible = false;

            var lb = new System.Windows.Forms.Label();
            lb.Text = Lang.Tr("⚠ 本机未授权 · 请勿商用", "⚠ This device is not licensed - do not use commercially");
            lb.Font = F(34f, System.Drawing.FontStyle.Bold);
            lb.ForeColor = System.Drawing.Color.White;
            lb.AutoSize = false;
            lb.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            lb.Dock = System.Windows.Forms.DockStyle.Fill;
            _licBanner.Controls.Add(lb);
            // The label is kept in Tag so UpdateLicBanner can change its text without a separate
            // field.
            _licBanner.Tag = lb;

            Controls.Add(_licBanner);
            // Brought to front so it overlays the controls added before it.
            _licBanner.BringToFront();
        }

        private void UpdateLicBanner()
        {
            if (_licBanner == null) return;
            // An unlicensed state wins over an expiry warning: red with an expired or missing-file
            // text, otherwise orange with the remaining days from Lic.Days.
            var unlicensed = !Lic.Ok;
            var expiring = Lic.ExpirationWarningActive;
            var show = unlicensed || expiring;
            _licBanner.Visible = show;
            // When hidden, colour and text are left as they were.
            if (!show) return;
            var lb = _licBanner.Tag as System.Windows.Forms.Label;
            if (unlicensed)
            {
                _licBanner.BackColor = System.Drawing.Color.FromArgb(226, 1, 3);   // 红
                // lb is null only if Tag no longer holds a Label; then only the colour changes.
                if (lb != null)
                    lb.Text = Lic.Expired
                        ? Lang.Tr("⚠ 授权已到期 · 当前禁止下单", "⚠ License expired - ordering is disabled")
                        : Lang.Tr("⚠ 授权文件缺失或异常 · 当前禁止下单", "⚠ License file missing or invalid - ordering is disabled");
            }
            else
            {
                _licBanner.BackColor = System.Drawing.Color.FromArgb(230, 126, 34);// 橙
                if (lb != null)
                    lb.Text = Lang.IsEn
                        ? "⚠ License expires in " + Lic.Days + " day(s) - please renew now"
                        : "⚠ 授权仅剩 " + Lic.Days + " 天 · 请及时完成续费授权";
            }
            // Raised again on every update so controls added after BuildLicBanner do not cover it.
            _licBanner.BringToFront();
        }

        internal void ShowLicPayForCheck()
        {
            // The dialog opens from the form's Shown event, which fires only on first display, so
            // a call made after the form is shown opens nothing; each call adds one more handler.
            Shown += (s2, e2) =>
            {
                // ShowDialog with this as owner makes the dialog modal over the form, and the
                // using block disposes it once closed.
                using (var dlg = new LicPayDialog(_s)) { dlg.ShowDialog(this); }
            };
        }
    }
}
