/*
 * Holds the payment-channel settings, turns the usable ones into selectable payment options, and
 * shows a touch-sized dialog for picking one. PayConfig.Load reads flags and IDs through Store.Get
 * and key text from files under KeysDir. Save writes both back, and Validate returns format
 * problems as user-facing messages. PaymentMethodCatalog.Build combines a PayConfig with
 * PaymentCenter's enabled providers into option cards that each have a unique id.
 * PaymentMethodDialog groups those cards into sections and, on confirm, hands back the chosen card
 * through SelectedOption, found again by its id.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Drawing;
using System.Windows.Forms;

namespace BtPrintDemo
{
    // ===================================================================
    //  PayConfig —— 三个渠道的全部参数，持久化到机器数据目录（$配置），密钥内容在 keys/ 下
    // ===================================================================
    public sealed class PayConfig
    {
        /// <summary>
        /// Master switch per channel. Load treats only the stored text "1" as on, so a missing key
        /// or any other text such as "true" reads as false.
        /// </summary>
        public bool    WxEnabled, UpEnabled, AliEnabled;
        public string  WxMchId="", WxAppId="", WxSerialNo="", WxApiV3Key="", WxNotifyUrl="";
        /// <summary>
        /// PEM text is kept in memory here but is saved as separate files under KeysDir rather than
        /// in the config store.
        /// </summary>
        public string  WxPrivateKey="", WxPlatformPublicKey="";
        /// <summary>
        /// The mode flags default to true both here and in Load, where a missing key reads as "1".
        /// </summary>
        public bool    WxQrEnabled=true, WxCodeEnabled=true;
        public bool    UpQrEnabled=true;
        /// <summary>
        /// This default gateway is the same one Load falls back to, so a new instance and one
        /// loaded from an empty store agree.
        /// </summary>
        public string  UpMerchantId="", UpCertId="", UpGateway="https://gateway.95516.com/gateway/api/backTransReq.do";
        public string  UpNotifyUrl="", UpReturnUrl="";
        /// <summary>
        /// Signing material for this channel can be either a PEM private key or a base64 PFX with
        /// its password. Validate and UpReady accept either one. When both are present, Validate
        /// checks only the PEM.
        /// </summary>
        public string  UpPrivateKey="", UpPfxBase64="", UpPfxPassword="", UpPublicKey="";
        public string  AliAppId="", AliNotifyUrl="";
        public string  AliPrivateKey="", AliPublicKey="";
        public bool    AliQrEnabled=true, AliCodeEnabled=true;

        /// <summary>
        /// The directory is created on every access, so ReadKey and WriteKey can assume it exists.
        /// Directory.CreateDirectory does nothing when the directory is already there.
        /// </summary>
        public static string KeysDir { get { string d=Path.Combine(Store.DataDir,"keys"); Directory.CreateDirectory(d); return d; } }

        /// <summary>
        /// Builds a fresh instance on each call from the store and the key files. A key file that
        /// is missing or unreadable comes back as "" through ReadKey.
        /// </summary>
        public static PayConfig Load()
        {
            return new PayConfig {
                WxEnabled   = Store.Get("PAY_WX_ON","0")=="1",
                WxMchId     = Store.Get("PAY_WX_MCHID",""), WxAppId = Store.Get("PAY_WX_APPID",""),
                WxSerialNo  = Store.Get("PAY_WX_SERIAL",""),   WxApiV3Key = Store.Get("PAY_WX_APIV3KEY",""),
                WxNotifyUrl = Store.Get("PAY_WX_NOTIFY",""),
                WxQrEnabled = Store.Get("PAY_WX_QR","1")=="1", WxCodeEnabled = Store.Get("PAY_WX_CODE","1")=="1",

                UpEnabled   = Store.Get("PAY_UP_ON","0")=="1",
                UpMerchantId= Store.Get("PAY_UP_MERCHANT",""),
                UpCertId    = Store.Get("PAY_UP_CERTID",""),
                UpGateway   = Store.Get("PAY_UP_GATEWAY","https://gateway.95516.com/gateway/api/backTransReq.do"),
                UpNotifyUrl = Store.Get("PAY_UP_NOTIFY",""),
                UpReturnUrl = Store.Get("PAY_UP_RETURN",""),
                UpQrEnabled = Store.Get("PAY_UP_QR","1")=="1",
                UpPfxPassword= Store.Get("PAY_UP_PFX_PASSWORD",""),

                AliEnabled  = Store.Get("PAY_ALI_ON","0")=="1",
                AliAppId    = Store.Get("PAY_ALI_APPID",""),
                AliNotifyUrl= Store.Get("PAY_ALI_NOTIFY",""),
                AliQrEnabled  = Store.Get("PAY_ALI_QR","1")=="1",
                AliCodeEnabled= Store.Get("PAY_ALI_CODE","1")=="1",

                WxPrivateKey  = ReadKey("wx_private.pem"),
                WxPlatformPublicKey = ReadKey("wx_platform.pem"),
                UpPrivateKey  = ReadKey("up_private.pem"),
                UpPfxBase64   = ReadKey("up_signing.pfx.b64"),
                UpPublicKey   = ReadKey("up_public.pem"),
                AliPrivateKey = ReadKey("ali_private.pem"),
                AliPublicKey  = ReadKey("ali_public.pem"),
            };
        }

        /// <summary>写入配置 + 密钥文件。失败返回 false 和报错文案</summary>
        public bool Save(out string error)
        {
            // error stays null on success and holds a display message whenever false is returned.
            error = null;
            try
            {
                // The whole existing config map is loaded first, so entries not owned by this
                // class survive the write-back.
                var s = Store.LoadConfig();
                s["PAY_WX_ON"]      = WxEnabled?"1":"0";
                s["PAY_WX_MCHID"]   = WxMchId;          s["PAY_WX_APPID"]   = WxAppId;
                s["PAY_WX_SERIAL"]  = WxSerialNo;       s["PAY_WX_APIV3KEY"]= WxApiV3Key;
                s["PAY_WX_NOTIFY"]  = WxNotifyUrl;
                s["PAY_WX_QR"]      = WxQrEnabled?"1":"0"; s["PAY_WX_CODE"]  = WxCodeEnabled?"1":"0";

                s["PAY_UP_ON"]      = UpEnabled?"1":"0";
                s["PAY_UP_MERCHANT"]= UpMerchantId;     s["PAY_UP_CERTID"]  = UpCertId;
                s["PAY_UP_GATEWAY"] = UpGateway;        s["PAY_UP_NOTIFY"]  = UpNotifyUrl;
                s["PAY_UP_RETURN"]  = UpReturnUrl;
                s["PAY_UP_QR"]      = UpQrEnabled?"1":"0";
                // The PFX password is saved with the other settings, while the PFX itself goes to
                // a key file.
                s["PAY_UP_PFX_PASSWORD"] = UpPfxPassword;

                s["PAY_ALI_ON"]     = AliEnabled?"1":"0";
                s["PAY_ALI_APPID"]  = AliAppId;         s["PAY_ALI_NOTIFY"] = AliNotifyUrl;
                s["PAY_ALI_QR"]     = AliQrEnabled?"1":"0"; s["PAY_ALI_CODE"] = AliCodeEnabled?"1":"0";

                // The config is written before any key file, so a failed config write leaves all
                // key files untouched.
                if (!Store.SaveConfig(s)) { error="配置写入失败"; return false; }

                // If a key write throws, the files written before it stay changed and the catch
                // below returns false with the exception message.
                WriteKey("wx_private.pem",   WxPrivateKey);
                WriteKey("wx_platform.pem",  WxPlatformPublicKey);
                WriteKey("up_private.pem",   UpPrivateKey);
                WriteKey("up_signing.pfx.b64", UpPfxBase64);
                WriteKey("up_public.pem",    UpPublicKey);
                WriteKey("ali_private.pem",  AliPrivateKey);
                WriteKey("ali_public.pem",   AliPublicKey);
                return true;
            }
            catch (Exception ex) { error=ex.Message; return false; }
        }

        /// <summary>
        /// Returns "" for a missing file and for any exception, so reading keys never makes Load
        /// throw.
        /// </summary>
        static string ReadKey(string name)
        {
            try { string p=Path.Combine(KeysDir,name); return File.Exists(p)? File.ReadAllText(p,Encoding.UTF8):""; }
            catch { return ""; }
        }
        static void WriteKey(string name,string content)
        {
            // The name is joined to KeysDir, so only fixed file names from Load and Save land
            // here.
            string p=Path.Combine(KeysDir,name);
            // Empty content deletes the file rather than writing an empty one. A key cleared in
            // the form therefore loads back as "". A failed write or delete reaches Save's catch.
            if (string.IsNullOrEmpty(content)) { if (File.Exists(p)) File.Delete(p); return; }
            File.WriteAllText(p,content,new UTF8Encoding(false));   // 私钥文件不带 BOM
        }

        /// <summary>校验——所有渠道都填完才算真正可打开</summary>
        public List<string> Validate()
        {
            // Each enabled channel is checked on its own, and a disabled channel adds nothing even
            // if its fields are invalid. An empty list means every enabled channel passed.
            var errs = new List<string>();
            // e receives the result of the Check helpers inside the conditions below; null there
            // means the check passed.
            string e;

            if (WxEnabled)
            {
                // Length bounds are inclusive. For example, "1234567" (7 digits) fails, while
                // "123456789" passes.
                if (!IsDigits(WxMchId,8,12))          errs.Add("微信：商户号应为 8~12 位数字");
                // Only the "wx" prefix and a minimum length of 15 are checked, so any longer
                // string with that prefix passes.
                if (!WxAppId.StartsWith("wx") || WxAppId.Length<15) errs.Add("微信：AppID 格式不对（通常 wx 开头 18 位）");
                if (string.IsNullOrEmpty(WxSerialNo))  errs.Add("微信：未填写商户证书序列号");
                else if (!IsHex(WxSerialNo,32,64))     errs.Add("微信：证书序列号应为十六进制（通常 40 位）");
                if (string.IsNullOrEmpty(WxApiV3Key))  errs.Add("微信：未填写 APIv3 密钥");
                else if (WxApiV3Key.Length!=32)        errs.Add("微信：APIv3 密钥应为 32 位字符");
                if (!WxQrEnabled && !WxCodeEnabled)    errs.Add("微信：已启用渠道，但未选择主扫二维码或扫码枪付款码");
                if (string.IsNullOrEmpty(WxPrivateKey)) errs.Add("微信：未填写商户私钥（apiclient_key.pem）");
                else if ((e=CheckPrivate(WxPrivateKey))!=null) errs.Add("微信私钥："+e);
                // The platform public key is optional and is checked only when present, matching
                // WxReady, which does not require it.
                if (!string.IsNullOrEmpty(WxPlatformPublicKey) && (e=CheckPublic(WxPlatformPublicKey))!=null) errs.Add("微信平台公钥："+e);
            }
            if (UpEnabled)
            {
                if (!IsDigits(UpMerchantId,8,20))    errs.Add("云闪付：商户号 merId 应为 8~20 位数字");
                if (string.IsNullOrEmpty(UpCertId))  errs.Add("云闪付：未填写签名证书 ID certId");
                // Only the scheme prefix is checked; the rest of the URL is not parsed.
                if (string.IsNullOrEmpty(UpGateway) || (!UpGateway.StartsWith("https://") && !UpGateway.StartsWith("http://"))) errs.Add("云闪付：网关地址必须是 http/https URL");
                // When a PEM private key is present, the PFX branch is skipped entirely, so a bad
                // PFX alongside a good PEM produces no message.
                if (string.IsNullOrEmpty(UpPrivateKey) && string.IsNullOrEmpty(UpPfxBase64)) errs.Add("云闪付：未填写商户签名私钥或 PFX/P12 证书");
                else if (!string.IsNullOrEmpty(UpPrivateKey)) { if ((e=CheckPrivate(UpPrivateKey))!=null) errs.Add("云闪付商户私钥："+e); }
                else { if ((e=CheckPfx(UpPfxBase64,UpPfxPassword))!=null) errs.Add("云闪付签名证书："+e); }
                // QR is the only mode this channel offers; Build creates its card with
                // CodeEnabled=false.
                if (!UpQrEnabled)                        errs.Add("云闪付：已启用渠道，但未选择主扫二维码");
                if (string.IsNullOrEmpty(UpPublicKey))   errs.Add("云闪付：未填写银联平台公钥");
                else if ((e=CheckPublic(UpPublicKey))!=null) errs.Add("云闪付平台公钥："+e);
            }
            if (AliEnabled)
            {
                // Unlike the WeChat merchant number, this ID must be 16 to 20 ASCII digits.
                if (!IsDigits(AliAppId,16,20))      errs.Add("支付宝：AppID 应为 16~20 位数字");
                if (string.IsNullOrEmpty(AliPrivateKey)) errs.Add("支付宝：未填写应用私钥");
                else if ((e=CheckPrivate(AliPrivateKey))!=null) errs.Add("支付宝应用私钥："+e);
                if (!AliQrEnabled && !AliCodeEnabled) errs.Add("支付宝：已启用渠道，但未选择主扫二维码或扫码枪付款码");
                if (string.IsNullOrEmpty(AliPublicKey))  errs.Add("支付宝：未填写支付宝公钥");
                else if ((e=CheckPublic(AliPublicKey))!=null)  errs.Add("支付宝公钥："+e);
            }
            // Messages come back in channel order (WeChat, UnionPay, Alipay) and, within a
            // channel, in check order.
            return errs;
        }

        /// <summary>
        /// Returns null when the PFX holds an RSA private key of at least 2048 bits, and a message
        /// otherwise. Bad base64, a wrong password or unreadable data throw and are turned into the
        /// "cannot read" message by the catch.
        /// </summary>
        static string CheckPfx(string base64,string password)
        {
            try
            {
                // Surrounding whitespace is trimmed before decoding, and null decodes as an empty
                // array, which fails to load and reaches the catch.
                byte[] raw = Convert.FromBase64String((base64 ?? "").Trim());
                // EphemeralKeySet keeps the private key in memory instead of persisting it to a
                // key store, so validating does not leave key material behind.
                using (var cert = new System.Security.Cryptography.X509Certificates.X509Certificate2(
                           raw,
                           password ?? "",
                           System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.Exportable
                           | System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.EphemeralKeySet))
                {
                    if (!cert.HasPrivateKey) return "证书中不包含私钥";
                    // GetRSAPrivateKey returns null when the certificate's key is not RSA, which
                    // the next line reports.
                    var rsa = System.Security.Cryptography.X509Certificates.RSACertificateExtensions.GetRSAPrivateKey(cert);
                    if (rsa == null) return "证书私钥不是 RSA";
                    int bits = rsa.KeySize;
                    // For example, a 1024-bit key returns the message with "1024" in it.
                    if (bits < 2048) return "密钥长度仅 "+bits+" 位，需 ≥2048 位";
                    return null;
                }
            }
            catch (Exception ex) { return "无法读取 PFX/P12（"+ex.Message+"）"; }
        }

        /// <summary>
        /// Any exception from PemKey parsing becomes a "cannot parse" message. Otherwise the key
        /// size from PemKey.KeyBits must be at least 2048.
        /// </summary>
        static string CheckPrivate(string pem)
        {
            try { var p=PemKey.ParsePrivateKey(pem); int b=PemKey.KeyBits(p); if (b<2048) return "密钥长度仅 "+b+" 位，需 ≥2048 位"; return null; }
            catch (Exception ex) { return "无法解析（"+ex.Message+"）"; }
        }
        /// <summary>
        /// Mirrors CheckPrivate for public keys, with the same 2048-bit floor.
        /// </summary>
        static string CheckPublic(string pem)
        {
            try { var p=PemKey.ParsePublicKey(pem); int b=PemKey.KeyBits(p); if (b<2048) return "密钥长度仅 "+b+" 位，需 ≥2048 位"; return null; }
            catch (Exception ex) { return "无法解析（"+ex.Message+"）"; }
        }
        /// <summary>
        /// Only ASCII '0' to '9' count, so full-width or other Unicode digits fail. Null or empty
        /// strings always fail.
        /// </summary>
        static bool IsDigits(string s,int min,int max)
        {
            if (string.IsNullOrEmpty(s) || s.Length<min || s.Length>max) return false;
            foreach (char c in s) if (c<'0' || c>'9') return false;
            return true;
        }
        static bool IsHex(string s,int min,int max)
        {
            if (string.IsNullOrEmpty(s) || s.Length<min || s.Length>max) return false;
            // Lowercasing first means "A" to "F" pass as well as "a" to "f".
            foreach (char c in s) { char d=char.ToLowerInvariant(c); if ((d<'0'||d>'9')&&(d<'a'||d>'f')) return false; }
            return true;
        }
    }

    /// <summary>
    /// One selectable card in the dialog. Id is the key used for de-duplication and lookup.
    /// </summary>
    public sealed class PaymentMethodOption
    {
        /// <summary>
        /// Build assigns "wx", "ali", "up", "agg" or "pc:" plus the provider id.
        /// </summary>
        public string  Id    = "";
        public string  Name  = "";
        /// <summary>
        /// The dialog only builds "cn" and "intl" sections, so an option with any other group is
        /// never shown.
        /// </summary>
        public string  Group = "";
        public System.Drawing.Color Accent = Palette.Red;
        /// <summary>
        /// These flags drive the mode line that ModeText produces.
        /// </summary>
        public bool    QrEnabled, CodeEnabled;
    }

    /// <summary>启用渠道 + 在线能力 -> 可选支付方式卡片。</summary>
    internal static class PaymentMethodCatalog
    {
        /// <summary>
        /// The built-in channels come first (wx, ali, up), followed by provider cards in the order
        /// EnabledCheckoutProviders yields them. The Ready checks only test that fields are
        /// non-empty; they do not apply Validate's format rules.
        /// </summary>
        public static List<PaymentMethodOption> Build(PayConfig cfg)
        {
            var options = new List<PaymentMethodOption>();
            // Used as a set, so the first option with a given id wins and later duplicates are
            // dropped.
            var seen = new Dictionary<string, bool>();
            // A channel also needs at least one mode turned on before its card appears.
            if (WxReady(cfg) && (cfg.WxQrEnabled || cfg.WxCodeEnabled))
                Add(options, seen, new PaymentMethodOption {
                    Id="wx", Name=Lang.Tr("微信支付","WeChat Pay"), Group="cn",
                    Accent=System.Drawing.Color.FromArgb(7,193,96),
                    QrEnabled=cfg.WxQrEnabled, CodeEnabled=cfg.WxCodeEnabled
                });
            if (AliReady(cfg) && (cfg.AliQrEnabled || cfg.AliCodeEnabled))
                Add(options, seen, new PaymentMethodOption {
                    Id="ali", Name=Lang.Tr("支付宝","Alipay"), Group="cn",
                    Accent=System.Drawing.Color.FromArgb(22,119,255),
                    QrEnabled=cfg.AliQrEnabled, CodeEnabled=cfg.AliCodeEnabled
                });
            if (UpReady(cfg) && cfg.UpQrEnabled)
                Add(options, seen, new PaymentMethodOption {
                    Id="up", Name=Lang.Tr("云闪付","UnionPay"), Group="cn",
                    Accent=System.Drawing.Color.FromArgb(0,82,165),
                    QrEnabled=true, CodeEnabled=false
                });

            foreach (var provider in PaymentCenter.EnabledCheckoutProviders())
            {
                // The provider's "id" is trimmed and lowercased, so " Stripe " matches "stripe"
                // below.
                string pid = WebServer.Str(provider,"id").Trim().ToLowerInvariant();
                // However many aggregate entries appear, they all map to the single id "agg", and
                // de-duplication keeps only the first.
                if (pid=="aggregate")
                {
                    if (PaymentCenter.AggregateEnabled())
                        Add(options, seen, new PaymentMethodOption {
                            Id="agg", Name=PaymentCenter.AggregateDisplayName(), Group="cn",
                            Accent=System.Drawing.Color.FromArgb(154,78,255),
                            QrEnabled=true, CodeEnabled=PaymentCenter.AggregateScanEnabled()
                        });
                    continue;
                }
                // Any provider id other than these four is skipped without a card.
                if (pid!="tongshang" && pid!="stripe" && pid!="paddle" && pid!="demo") continue;
                // tongshang and demo get fixed localized names; stripe and paddle show the
                // provider's own "name" value.
                string name = pid=="tongshang" ? Lang.Tr("通商云","Tongshang Cloud")
                            : pid=="demo" ? Lang.Tr("演示渠道","Demo Provider")
                            : WebServer.Str(provider,"name");
                // demo, the only remaining id, falls through to the grey accent.
                System.Drawing.Color accent = pid=="stripe" ? System.Drawing.Color.FromArgb(99,91,255)
                            : pid=="paddle" ? System.Drawing.Color.FromArgb(34,139,230)
                            : pid=="tongshang" ? System.Drawing.Color.FromArgb(30,144,180)
                            : System.Drawing.Color.FromArgb(128,128,128);
                // The "pc:" prefix keeps provider ids apart from the built-in ones, for example
                // "pc:stripe". Only tongshang goes into the "cn" section.
                Add(options, seen, new PaymentMethodOption {
                    Id="pc:"+pid, Name=name, Group=pid=="tongshang" ? "cn" : "intl",
                    Accent=accent,
                    QrEnabled=true, CodeEnabled=false
                });
            }
            return options;
        }

        /// <summary>
        /// Skips a null option, an empty id or an id already in seen, so the list never holds two
        /// cards with the same id.
        /// </summary>
        static void Add(List<PaymentMethodOption> items,Dictionary<string,bool> seen,PaymentMethodOption opt)
        {
            if (opt==null || string.IsNullOrEmpty(opt.Id) || seen.ContainsKey(opt.Id)) return;
            seen[opt.Id]=true;
            items.Add(opt);
        }

        /// <summary>
        /// Matching trims the input and ignores case, so " PC:Stripe " finds "pc:stripe". A null
        /// list or an empty id returns null.
        /// </summary>
        public static PaymentMethodOption Find(List<PaymentMethodOption> list,string id)
        {
            if (list==null || string.IsNullOrEmpty(id)) return null;
            string want = id.Trim().ToLowerInvariant();
            foreach (var o in list) if (string.Equals(o.Id,want,StringComparison.OrdinalIgnoreCase)) return o;
            return null;
        }

        /// <summary>
        /// Picks the text for the mode line from the two flags, checking both-on first. The generic
        /// label is returned only when both flags are off.
        /// </summary>
        public static string ModeText(PaymentMethodOption item,bool english)
        {
            if (item==null) return "";
            if (item.QrEnabled && item.CodeEnabled) return english ? "QR code + scanner pay code" : "二维码 + 扫码枪付款码";
            if (item.QrEnabled) return english ? "QR code payment" : "二维码扫码支付";
            if (item.CodeEnabled) return english ? "Scanner pay code" : "扫码枪付款码支付";
            return english ? "Payment provider" : "支付渠道";
        }

        /// <summary>
        /// Requires the switch plus every field that Validate makes mandatory for this channel, but
        /// checks presence only, not format.
        /// </summary>
        static bool WxReady(PayConfig c)
        {
            return c!=null && c.WxEnabled &&
                   !string.IsNullOrEmpty(c.WxMchId) && !string.IsNullOrEmpty(c.WxAppId) &&
                   !string.IsNullOrEmpty(c.WxSerialNo) && !string.IsNullOrEmpty(c.WxApiV3Key) &&
                   !string.IsNullOrEmpty(c.WxPrivateKey);
        }

        /// <summary>
        /// Both keys must be present, since Validate requires the public key for this channel too.
        /// </summary>
        static bool AliReady(PayConfig c)
        {
            return c!=null && c.AliEnabled &&
                   !string.IsNullOrEmpty(c.AliAppId) && !string.IsNullOrEmpty(c.AliPrivateKey) &&
                   !string.IsNullOrEmpty(c.AliPublicKey);
        }

        /// <summary>
        /// Either form of signing material is enough, matching the either-or rule in Validate.
        /// </summary>
        static bool UpReady(PayConfig c)
        {
            return c!=null && c.UpEnabled &&
                   !string.IsNullOrEmpty(c.UpMerchantId) && !string.IsNullOrEmpty(c.UpCertId) &&
                   (!string.IsNullOrEmpty(c.UpPrivateKey) || !string.IsNullOrEmpty(c.UpPfxBase64)) &&
                   !string.IsNullOrEmpty(c.UpPublicKey);
        }
    }

    /// <summary>可滚动支付方式卡片；点击卡片或单选框选择，确认后返回。</summary>
    public sealed class PaymentMethodDialog : Form
    {
        /// <summary>
        /// Scale factor applied to every size through S and every font through F. It is fixed once
        /// in the constructor.
        /// </summary>
        readonly float _s;
        readonly List<PaymentMethodOption> _options;
        /// <summary>
        /// Kept so Select can restyle every card and set every radio button.
        /// </summary>
        readonly List<KeyValuePair<PaymentMethodOption,Panel>> _cards = new List<KeyValuePair<PaymentMethodOption,Panel>>();
        /// <summary>
        /// Stays "" until a card is picked; the confirm button is disabled until then.
        /// </summary>
        string _selectedId = "";
        RoundButton _confirm;

        /// <summary>
        /// Set only when confirm is clicked and Find resolves the id. After Cancel it stays null.
        /// </summary>
        public PaymentMethodOption SelectedOption { get; private set; }

        public PaymentMethodDialog(List<PaymentMethodOption> options,decimal amount)
        {
            _options = options ?? new List<PaymentMethodOption>();
            // With no primary screen, a 1080×1920 working area is assumed.
            var wa = Screen.PrimaryScreen==null ? new Rectangle(0,0,1080,1920) : Screen.PrimaryScreen.WorkingArea;
            // The design size is 820×900 plus a 40px margin, capped at 1. For a 1080×1920 area,
            // min(1040/820, 1880/900) is above 1, so the scale is 1. For 800×600, min(0.927,
            // 0.622) gives 0.622.
            _s = Math.Min(1f, Math.Min((wa.Width-40f)/820f, (wa.Height-40f)/900f));
            // Floor of 0.45. On a 400px-high area, 360/900 = 0.4 is raised to 0.45, and the dialog
            // (405px) ends up taller than the area.
            if (_s<0.45f) _s=0.45f;
            BuildUi(amount);
        }

        /// <summary>
        /// Rounds to the nearest pixel, so S(126) at scale 0.622 gives 78.
        /// </summary>
        int S(int value) { return (int)Math.Round(value*_s); }
        /// <summary>
        /// Sizes are in pixels and never below 1, so a tiny scale still yields a valid Font.
        /// </summary>
        Font F(float px,FontStyle style)
        {
            return new Font("Microsoft YaHei UI", Math.Max(1f,px*_s), style, GraphicsUnit.Pixel);
        }
        string H(string zh,string en) { return Lang.Tr(zh,en); }

        /// <summary>
        /// Lays out three rows: a header and a footer of fixed scaled height, with the card list
        /// filling the rest.
        /// </summary>
        void BuildUi(decimal amount)
        {
            Text = H("选择支付方式","Choose Payment Method");
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(S(820),S(900));
            BackColor = Palette.Page;
            // Sizes are already scaled by hand through _s; automatic form scaling is turned off so
            // it does not apply on top.
            AutoScaleMode = AutoScaleMode.None;
            ShowInTaskbar = false;

            var root = new TableLayoutPanel();
            root.Dock = DockStyle.Fill;
            root.Margin = new Padding(0);
            root.Padding = new Padding(0);
            root.ColumnCount = 1; root.RowCount = 3;
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute,S(126)));
            root.RowStyles.Add(new RowStyle(SizeType.Percent,100f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute,S(150)));
            Controls.Add(root);

            var header = new Panel();
            header.Dock = DockStyle.Fill;
            header.BackColor = Palette.Red;
            root.Controls.Add(header,0,0);
            var title = new Label();
            title.Text = H("选择支付方式","Choose Payment Method");
            title.Font = F(31f,FontStyle.Bold);
            title.ForeColor = Color.White;
            title.AutoSize = true;
            title.Location = new Point(S(30),S(20));
            header.Controls.Add(title);
            var sub = new Label();
            // The count covers every card, including aggregate and provider cards, not just the
            // built-in channels.
            sub.Text = H("后台已启用 "+_options.Count+" 个渠道；本次只创建所选渠道的支付订单。",
                         _options.Count+" providers are enabled. Only the selected provider will create a payment order.");
            sub.Font = F(18f,FontStyle.Regular);
            sub.ForeColor = Color.FromArgb(255,224,224);
            sub.AutoSize = false;
            sub.Size = new Size(S(760),S(32));
            sub.Location = new Point(S(31),S(72));
            header.Controls.Add(sub);

            var body = new Panel();
            body.Dock = DockStyle.Fill;
            body.BackColor = Palette.Page;
            // The body itself does not scroll; the list inside it does, so the padding stays
            // fixed.
            body.AutoScroll = false;
            body.Padding = new Padding(S(24),S(10),S(24),S(12));
            root.Controls.Add(body,0,1);
            var list = new FlowLayoutPanel();
            list.Dock = DockStyle.Fill;
            list.AutoSize = false;
            list.AutoScroll = true;
            list.FlowDirection = FlowDirection.TopDown;
            // With wrapping off, the top-down flow stays a single column and overflow scrolls
            // vertically.
            list.WrapContents = false;
            list.BackColor = Palette.Page;
            list.Padding = new Padding(0);
            body.Controls.Add(list);
            // The "cn" section is always placed above "intl", whatever order Build produced.
            AddSection(list,H("中国支付","China Payments"),"cn");
            AddSection(list,H("国际支付","International Payments"),"intl");

            var footer = new Panel();
            footer.Dock = DockStyle.Fill;
            footer.BackColor = Color.White;
            root.Controls.Add(footer,0,2);
            var total = new Label();
            // The ¥ sign is shown in both languages, and ReceiptBuilder.Money formats the number.
            total.Text = H("应收金额","Amount due")+"  ¥"+ReceiptBuilder.Money(amount);
            total.Font = F(26f,FontStyle.Bold);
            total.ForeColor = Palette.Text;
            total.AutoSize = true;
            total.Location = new Point(S(30),S(18));
            footer.Controls.Add(total);
            var back = MkButton(H("返回修改订单","Back to Order"),S(30),S(72),S(250),S(64));
            back.BaseColor = Palette.Page; back.TextColor = Palette.Text; back.BorderColor = Palette.Line;
            // Closing this way leaves SelectedOption null.
            back.Click += (s,e)=>{ DialogResult = DialogResult.Cancel; Close(); };
            footer.Controls.Add(back);
            _confirm = MkButton(H("继续支付","Continue to Pay"),S(496),S(72),S(294),S(64));
            // Grey and disabled until Select runs for the first time.
            _confirm.BaseColor = Color.FromArgb(180,180,180);
            _confirm.Enabled = false;
            _confirm.Click += (s,e)=>{
                // The id is looked up again in the option list. If it is not found, the dialog
                // stays open.
                SelectedOption = PaymentMethodCatalog.Find(_options,_selectedId);
                if (SelectedOption==null) return;
                DialogResult = DialogResult.OK;
                Close();
            };
            footer.Controls.Add(_confirm);

            // With no options there are no cards to click, so confirm stays disabled and only the
            // back button closes the dialog.
            if (_options.Count==0)
            {
                var empty = new Label();
                empty.Text = H("后台没有启用可用的支付渠道","No usable payment providers are enabled");
                empty.Font = F(23f,FontStyle.Bold);
                empty.ForeColor = Palette.Red;
                empty.AutoSize = false;
                empty.Size = new Size(S(700),S(70));
                empty.TextAlign = ContentAlignment.MiddleCenter;
                empty.Margin = new Padding(0,S(20),0,0);
                list.Controls.Add(empty);
            }
        }

        /// <summary>
        /// Keeps Build's order within the group. A group with no options gets no heading.
        /// </summary>
        void AddSection(FlowLayoutPanel list,string title,string group)
        {
            var matched = new List<PaymentMethodOption>();
            foreach (var o in _options) if (o.Group==group) matched.Add(o);
            if (matched.Count==0) return;
            var label = new Label();
            label.Text = title;
            label.Font = F(21f,FontStyle.Bold);
            label.ForeColor = Palette.TextSub;
            label.AutoSize = false;
            label.Size = new Size(S(740),S(40));
            // The "cn" heading gets a small top margin and "intl" a larger one to separate it from
            // the cards above.
            label.Margin = new Padding(0,group=="cn" ? S(4) : S(14),0,S(5));
            list.Controls.Add(label);
            foreach (var opt in matched) AddCard(list,opt);
        }

        void AddCard(FlowLayoutPanel list,PaymentMethodOption item)
        {
            var card = new Panel();
            card.Size = new Size(S(740),S(98));
            card.BackColor = Color.White;
            card.Margin = new Padding(0,0,0,S(10));
            card.Cursor = Cursors.Hand;
            list.Controls.Add(card);

            var stripe = new Panel();
            stripe.BackColor = item.Accent;
            // Uses card.Height, which is already the scaled 98, so the stripe spans the full card.
            stripe.Size = new Size(S(8),card.Height);
            stripe.Location = new Point(0,0);
            card.Controls.Add(stripe);

            var radio = new RadioButton();
            radio.Text = item.Name;
            radio.Font = F(25f,FontStyle.Bold);
            radio.ForeColor = Palette.Text;
            radio.AutoSize = false;
            radio.Size = new Size(S(660),S(40));
            radio.Location = new Point(S(24),S(14));
            radio.Cursor = Cursors.Hand;
            card.Controls.Add(radio);
            var mode = new Label();
            mode.Text = PaymentMethodCatalog.ModeText(item,Lang.IsEn);
            mode.Font = F(17f,FontStyle.Regular);
            mode.ForeColor = Palette.TextSub;
            mode.AutoSize = false;
            mode.Size = new Size(S(660),S(28));
            mode.Location = new Point(S(62),S(56));
            card.Controls.Add(mode);
            // Clicks on the card, the stripe and the mode label all check the radio and select the
            // item.
            EventHandler select = (s,e)=>{ radio.Checked=true; Select(item.Id); };
            card.Click += select; stripe.Click += select; mode.Click += select;
            // Each radio sits in its own card panel, so WinForms does not uncheck the others;
            // Select does that. Unchecking another radio fires this handler with Checked false, so
            // it does not recurse.
            radio.CheckedChanged += (s,e)=>{ if (radio.Checked) Select(item.Id); };
            _cards.Add(new KeyValuePair<PaymentMethodOption,Panel>(item,card));
        }

        /// <summary>
        /// Stores the id, then restyles every card: the selected one gets the soft red background
        /// and a border, and all others are reset.
        /// </summary>
        void Select(string id)
        {
            _selectedId = id;
            foreach (var pair in _cards)
            {
                bool selected = pair.Key.Id==id;
                pair.Value.BackColor = selected ? Palette.RedSoft : Color.White;
                pair.Value.BorderStyle = selected ? BorderStyle.FixedSingle : BorderStyle.None;
                // Setting the selected radio again to true raises no event, so this loop cannot
                // re-enter Select for the chosen card.
                foreach (Control c in pair.Value.Controls) { var rb = c as RadioButton; if (rb!=null) rb.Checked = selected; }
            }
            if (_confirm!=null)
            {
                // The first selection turns the button from disabled grey to active red.
                // Invalidate requests a repaint so the new colour shows.
                _confirm.Enabled = true;
                _confirm.BaseColor = Palette.Red;
                _confirm.Invalidate();
            }
        }

        /// <summary>
        /// Coordinates and sizes are passed in already scaled. Callers override the default red
        /// style where needed, as the back button does.
        /// </summary>
        RoundButton MkButton(string text,int x,int y,int w,int h)
        {
            return new RoundButton(text,_s) {
                Font = F(22f,FontStyle.Bold),
                BaseColor = Palette.Red, TextColor = Color.White, Radius = 16,
                Size = new Size(w,h), Location = new Point(x,y)
            };
        }
    }
}
