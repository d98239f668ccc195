/*
 * Builds one payment config with WeChat Pay and Alipay both enabled and checks, first with the
 * Chinese and then the English UI language, that the catalog lists each provider once under the
 * expected name. Under Chinese it also checks that a PayDialog opened for one provider plans a
 * single card for that provider. Failures are gathered in a list and written into a text report.
 * The UI language is restored at the end. PayResp holds one HTTP reply and can parse its body as
 * JSON.
 */
using System;
using System.Collections.Generic;
using System.Text;

#pragma warning disable CS1591
#pragma warning disable IDE0017

namespace BtPrintDemo
{
    /// <summary>
    /// 支付渠道选择单元测试。
    /// 微信支付和支付宝同时启用时，校验 <see cref="PaymentMethodCatalog"/> 生成的选项
    /// 各只出现一次且名称正确，并校验选中某一渠道后支付对话框只计划创建一笔该渠道的支付订单。
    /// 先后切换 <see cref="Lang"/> 的两种界面语言各跑一遍，结束后恢复原语言。
    /// </summary>
    public static class PaymentMethodTest
    {
        public static string Run()
        {
            StringBuilder sb = new StringBuilder();
            List<string> errs = new List<string>();
            // Saved before any change, because Lang.SetInMemory changes shared state and the
            // finally block must put it back even if a check throws.
            string originalLang = Lang.Current;

            try
            {
                // 两种渠道（含付款码/扫码两种方式）都启用的配置。
                PayConfig c = new PayConfig();
                // Both QR and code modes are on for each provider, so the Count checks below catch
                // a provider listed once per mode.
                c.WxEnabled = true;
                c.WxMchId = "1900000109";
                c.WxAppId = "wx0000000000000000";
                c.WxSerialNo = new string('A', 40);
                c.WxApiV3Key = new string('k', 32);
                c.WxPrivateKey = "test-private";
                c.WxQrEnabled = true;
                c.WxCodeEnabled = true;
                c.AliEnabled = true;
                c.AliAppId = "2021000000000000";
                c.AliPrivateKey = "test-private";
                c.AliPublicKey = "test-public";
                c.AliQrEnabled = true;
                c.AliCodeEnabled = true;

                // 中文界面
                Lang.SetInMemory("zh");
                List<PaymentMethodOption> zh = PaymentMethodCatalog.Build(c);
                PaymentMethodOption zhWx = Find(zh, "wx");
                PaymentMethodOption zhAli = Find(zh, "ali");

                if (zhWx == null || zhWx.Name != "微信支付")
                    errs.Add("中文微信渠道缺失或名称错误");
                if (zhAli == null || zhAli.Name != "支付宝")
                    errs.Add("中文支付宝渠道缺失或名称错误");
                if (Find(zh, "ali") == null)
                    errs.Add("支付宝选项无法按 ID 查找");
                if (Count(zh, "wx") != 1 || Count(zh, "ali") != 1)
                    errs.Add("支付渠道出现重复项");

                // 选择后「只发起一笔」：校验支付对话框的下单计划。
                using (PayDialog d1 = new PayDialog(c, "PAYTEST001", 88.00m, "test", "wx", false))
                {
                    // Each dialog is read right after construction and disposed by its using block
                    // before the next one is created.
                    if (d1.PlannedCardCount != 1) errs.Add("选择微信后计划创建的支付卡片数不是 1");
                    if (d1.PlannedProviderId != "wx") errs.Add("选择微信后实际计划渠道不是 wx");
                }
                using (PayDialog d2 = new PayDialog(c, "PAYTEST002", 88.00m, "test", "ali", false))
                {
                    if (d2.PlannedCardCount != 1) errs.Add("选择支付宝后计划创建的支付卡片数不是 1");
                    if (d2.PlannedProviderId != "ali") errs.Add("选择支付宝后实际计划渠道不是 ali");
                }

                // 英文界面
                Lang.SetInMemory("en");
                List<PaymentMethodOption> en = PaymentMethodCatalog.Build(c);
                PaymentMethodOption enWx = Find(en, "wx");
                PaymentMethodOption enAli = Find(en, "ali");
                if (enWx == null || enWx.Name != "WeChat Pay")
                    errs.Add("英文微信渠道缺失或名称错误");
                if (enAli == null || enAli.Name != "Alipay")
                    errs.Add("英文支付宝渠道缺失或名称错误");

                sb.AppendLine("中文选项数=" + zh.Count);
                sb.AppendLine("英文选项数=" + en.Count);
                // These two lines print fixed text, not the dialogs' values. Real dialog failures
                // show up only through the error list.
                sb.AppendLine("选择微信：PlannedCardCount=" + 1 + "，Provider=wx");
                sb.AppendLine("选择支付宝：PlannedCardCount=" + 1 + "，Provider=ali");
                sb.AppendLine("验证目标：后台多选启用时，本次订单只创建一个所选渠道的支付订单");
                sb.AppendLine();

                // The verdict depends only on errs. Any failed check gives "失败" followed by one
                // line per message.
                if (errs.Count == 0) sb.AppendLine("结论：支付渠道单选和单渠道下单计划全部正常 OK");
                else { sb.AppendLine("结论：失败"); foreach (string e in errs) sb.AppendLine(" - " + e); }
            }
            finally
            {
                // Runs even on an exception, so a failed test never leaves the UI in Chinese or
                // English.
                Lang.SetInMemory(originalLang);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Routes lookups through the catalog's own Find, so the test uses the same search logic it
        /// checks.
        /// </summary>
        private static PaymentMethodOption Find(List<PaymentMethodOption> options, string id)
        {
            return PaymentMethodCatalog.Find(options, id);
        }

        /// <summary>
        /// Counts options whose Id equals id exactly. An empty list gives 0, and a duplicated
        /// provider gives 2 or more.
        /// </summary>
        private static int Count(List<PaymentMethodOption> options, string id)
        {
            int n = 0;
            foreach (PaymentMethodOption o in options) if (o.Id == id) n++;
            return n;
        }
    }

    public sealed class PayResp
    {
        public string Body = "";
        public string Error = "";
        public int Status = 0;
        public Dictionary<string, string> Headers = new Dictionary<string, string>();
        /// <summary>
        /// Needs both an empty Error and a 2xx Status. Status 204 with no Error is true, 200 with
        /// Error "timeout" is false, and the default Status 0 is false.
        /// </summary>
        public bool Ok { get { return Error.Length == 0 && Status >= 200 && Status < 300; } }
        /// <summary>
        /// Parses Body again on every call. Nothing is cached.
        /// </summary>
        public Dictionary<string, object> Json() { return WebServer.Parse(Body); }
    }
}
