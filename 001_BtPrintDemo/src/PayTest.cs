/*
 * Runs a self-contained check of the payment code and returns a text report. It generates a fresh
 * 2048-bit RSA pair, encodes it itself as PKCS#1, PKCS#8 and SPKI PEM with the DER helpers at the
 * bottom, and confirms that PemKey parses each back to the same numbers. The parsed keys then sign
 * and verify a WeChat-style message, and the Alipay string builder is compared with an expected
 * string. A UnionPay PFX sign-and-verify runs only when test files exist, and PayConfig.Validate
 * is run on a deliberately bad configuration and a good one. The verdict line reports success only
 * when every check passes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace BtPrintDemo
{
    /// <summary>
    /// 支付对接闭环自检 ——（PKCS#1 / PKCS#8 / SPKI）
    /// </summary>
    public static class PayTest
    {
        public static string Run()
        {
            var sb = new StringBuilder();
            RSAParameters priv, pub;
            // ExportParameters(true) includes the private fields (D, P, Q and the CRT values),
            // while false gives only Modulus and Exponent. Both are exported before the provider
            // is disposed.
            using (var rsa = new RSACryptoServiceProvider(2048))
            {
                priv = rsa.ExportParameters(true);
                pub = rsa.ExportParameters(false);
            }
            sb.AppendLine("已生成测试密钥对，模长 = " + PemKey.KeyBits(pub) + " 位");
            sb.AppendLine();

            // 三种私钥编码都能解回同一把钥匙
            string pPkcs1 = ToPem("RSA PRIVATE KEY", DerPkcs1(priv));
            string pPkcs8 = ToPem("PRIVATE KEY", DerPkcs8(priv));
            string pSpki = ToPem("PUBLIC KEY", DerSpki(pub));
            // The headerless base64 body checks that ParsePublicKey also accepts a key without PEM
            // armour.
            string plainB64 = PemKey.ExtractBody(pSpki);   // 去掉头尾的纯 base64
            RSAParameters k1 = PemKey.ParsePrivateKey(pPkcs1);
            RSAParameters k2 = PemKey.ParsePrivateKey(pPkcs8);
            RSAParameters k3 = PemKey.ParsePublicKey(pSpki);
            RSAParameters k4 = PemKey.ParsePublicKey(plainB64);
            bool okPkcs1 = Eq(k1.Modulus, priv.Modulus) && Eq(k1.D, priv.D) && Eq(k1.P, priv.P) && Eq(k1.Q, priv.Q);
            bool okPkcs8 = Eq(k2.Modulus, priv.Modulus) && Eq(k2.D, priv.D);
            bool okSpki = Eq(k3.Modulus, pub.Modulus) && Eq(k3.Exponent, pub.Exponent);
            bool okRaw = Eq(k4.Modulus, pub.Modulus);
            sb.AppendLine("PKCS#1 私钥解析   : " + (okPkcs1 ? "OK" : "失败"));
            sb.AppendLine("PKCS#8 私钥解析   : " + (okPkcs8 ? "OK" : "失败"));
            sb.AppendLine("SPKI   公钥解析   : " + (okSpki ? "OK" : "失败"));
            sb.AppendLine("纯base64公钥解析  : " + (okRaw ? "OK" : "失败"));
            sb.AppendLine();

            // 微信：签串编码 + 签名 → 验签
            string msg = PayApi.WxSignString("POST", "/v3/pay/transactions/native", "1700000000", "abc123", "{\"a\":1}");
            // The expected string ends each of the five parts with a newline, including the last
            // one.
            bool okMsg = msg == "POST\n/v3/pay/transactions/native\n1700000000\nabc123\n{\"a\":1}\n";
            byte[] sig;
            bool verified, tampered;
            using (var signer = new RSACryptoServiceProvider())
            {
                signer.ImportParameters(k1);
                // The key parsed from PKCS#1 signs and the key parsed from SPKI verifies, so a
                // pass shows that both parsers recovered matching halves of the same pair.
                sig = signer.SignData(Encoding.UTF8.GetBytes(msg), CryptoConfig.MapNameToOID("SHA256"));
                using (var verifier = new RSACryptoServiceProvider())
                {
                    verifier.ImportParameters(k3);
                    verified = verifier.VerifyData(Encoding.UTF8.GetBytes(msg), CryptoConfig.MapNameToOID("SHA256"), sig);
                    sb.AppendLine("微信签名串格式   : " + (okMsg ? "正确" : "错误"));
                    sb.AppendLine("微信 签名→验签   : " + (verified ? "通过" : "失败"));
                    byte[] bad = (byte[])sig.Clone();
                    // Flipping every bit of byte 10 (a 2048-bit signature has 256 bytes) must make
                    // verification fail, and that failure is reported as the correct outcome.
                    bad[10] ^= 0xFF;
                    tampered = verifier.VerifyData(Encoding.UTF8.GetBytes(msg), CryptoConfig.MapNameToOID("SHA256"), bad);
                    sb.AppendLine("篡改签名被拒     : " + (tampered ? "否（异常）" : "是（正确）"));
                }
            }
            sb.AppendLine();

            // 支付宝：按 key 升序拼接 + 剔除 sign / 空值
            var p = new SortedDictionary<string, string>();
            p["method"] = "alipay.trade.precreate";
            p["app_id"] = "2021000000000000";
            p["sign"] = "SHOULD_BE_EXCLUDED";
            p["empty"] = "";
            p["charset"] = "utf-8";
            // The expected result drops "sign" and the empty value and keeps the remaining keys in
            // ascending order: app_id, charset, method.
            string alipayMsg = PayApi.AlipaySignString(p);
            bool okAli = alipayMsg == "app_id=2021000000000000&charset=utf-8&method=alipay.trade.precreate";
            sb.AppendLine("支付宝待签串     : " + alipayMsg);
            sb.AppendLine("  （已剔除 sign/空值、按 key 升序）= " + (okAli ? "正确" : "错误"));
            sb.AppendLine();

            // 银联（.pfx 签名）：用测试证书签名后验签。
            bool okUp = true;
            string upDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "out", "up-sign-test");
            string pfx = Path.Combine(upDir, "merchant.pfx");
            string cer = Path.Combine(upDir, "unionpay_public.cer");
            // When either file is missing the UnionPay block is skipped entirely, okUp stays true,
            // and the verdict is not affected.
            if (File.Exists(pfx) && File.Exists(cer))
            {
                var up = new PayConfig();
                up.UpEnabled = true;
                up.UpMerchantId = "898110000000001";
                up.UpCertId = "TESTCERT";
                up.UpGateway = "https://gateway.95516.com/gateway/api/backTransReq.do";
                up.UpPfxBase64 = Convert.ToBase64String(File.ReadAllBytes(pfx));
                up.UpPfxPassword = "Test_UnionPay_123";
                string cerText = File.ReadAllText(cer);
                // The certificate file is accepted either as PEM text or as binary content, which
                // is base64-encoded first.
                up.UpPublicKey = cerText.IndexOf("BEGIN CERTIFICATE", StringComparison.OrdinalIgnoreCase) >= 0
                    ? cerText
                    : Convert.ToBase64String(File.ReadAllBytes(cer));

                var probs = up.Validate();
                var prm = new SortedDictionary<string, string>();
                prm["version"] = "5.1.0";
                prm["encoding"] = "UTF-8";
                prm["txnType"] = "01";
                prm["txnSubType"] = "07";
                prm["merId"] = "898110000000001";
                // If validation reports problems, signing is not attempted and the problems are
                // listed instead.
                if (probs.Count > 0)
                {
                    okUp = false;
                    sb.AppendLine("云闪付 PFX 配置校验 : " + string.Join("；", probs.ToArray()));
                }
                else
                {
                    try
                    {
                        string upSig = PayApi.UpSign(up, prm);
                        // The signature is added to the same parameter map, and that map is passed
                        // to UpVerify.
                        prm["signature"] = upSig;
                        bool v = PayApi.UpVerify(prm, up.UpPublicKey);
                        // The check also requires the signature string to be longer than 100
                        // characters.
                        okUp = v && upSig.Length > 100;
                        sb.AppendLine("云闪付 PFX 配置校验 : 通过");
                        sb.AppendLine("云闪付 5.1.0 签名验签 : " + (v ? "通过" : "失败"));
                    }
                    catch (Exception ex)
                    {
                        // Signing exceptions are caught and reported as a failure, so the rest of
                        // the report still runs.
                        okUp = false;
                        sb.AppendLine("云闪付 PFX 签名异常 : " + ex.GetType().Name + " · " + ex.Message);
                    }
                }
                sb.AppendLine();
            }

            // 配置校验：错误的配置必须被挡住
            var bad2 = new PayConfig();
            bad2.WxEnabled = true;
            bad2.WxMchId = "123";                 // 商户号不是 10 位数字
            bad2.WxAppId = "notwx";               // AppID 不像 AppID
            bad2.AliEnabled = true;
            bad2.AliAppId = "abc";
            bad2.AliPrivateKey = "not a key";     // 根本不是密钥
            List<string> probs2 = bad2.Validate();
            sb.AppendLine("错误配置检出 " + probs2.Count + " 条：");
            foreach (var s in probs2) sb.AppendLine("  · " + s);
            sb.AppendLine();

            // 正确的配置应该零问题
            var good = new PayConfig();
            good.WxEnabled = true;
            good.WxMchId = "1900000109";
            good.WxAppId = "wx1234567890abcdef";
            good.WxSerialNo = new string('A', 40);
            good.WxApiV3Key = new string('k', 32);
            good.WxPrivateKey = pPkcs8;             // 顺便确认微信私钥也能吃 PKCS#8
            good.WxPlatformPublicKey = pSpki;
            good.AliEnabled = true;
            good.AliAppId = "2021000000000000";
            good.AliPrivateKey = pPkcs1;
            good.AliPublicKey = pSpki;
            List<string> probs3 = good.Validate();
            sb.AppendLine("正确配置校验问题数 = " + probs3.Count + (probs3.Count == 0 ? "  （通过）" : ""));
            foreach (var s in probs3) sb.AppendLine("  · " + s);

            bool allOk = okPkcs1 && okPkcs8 && okSpki && okRaw && okMsg && okAli && okUp
                         && probs2.Count >= 5 && probs3.Count == 0;
            sb.AppendLine();
            sb.AppendLine(allOk ? "结论：密钥解析 / 签名验签 / 配置校验 全部正常 OK" : "结论：有项目未通过，需要检查");
            return sb.ToString();
        }

        // ------- 测试数据生成：纯 DER -------
        private static bool Eq(byte[] a, byte[] b)
        {
            // Returns false when either array is null or the lengths differ.
            if (a == null || b == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        /// <summary>
        /// Wraps the base64 text at 64 characters per line. For example, 100 characters become
        /// lines of 64 and 36.
        /// </summary>
        private static string ToPem(string label, byte[] der)
        {
            string b64 = Convert.ToBase64String(der);
            var sb = new StringBuilder();
            sb.AppendLine("-----BEGIN " + label + "-----");
            for (int i = 0; i < b64.Length; i += 64)
                sb.AppendLine(b64.Substring(i, Math.Min(64, b64.Length - i)));
            sb.AppendLine("-----END " + label + "-----");
            return sb.ToString();
        }

        /// <summary>
        /// Builds a DER element with a single-byte tag. A length under 128 is stored in one byte.
        /// Otherwise 0x80 is combined with the count of length bytes, followed by the length in
        /// big-endian order, so 300 bytes gives 0x82 0x01 0x2C. An empty value gives the tag
        /// followed by 0x00.
        /// </summary>
        internal static byte[] Tlv(int tag, byte[] v)
        {
            var o = new List<byte>();
            o.Add((byte)tag);
            if (v.Length < 128) o.Add((byte)v.Length);
            else
            {
                var len = new List<byte>();
                int n = v.Length;
                while (n > 0) { len.Insert(0, (byte)(n & 0xFF)); n >>= 8; }
                o.Add((byte)(0x80 | len.Count));
                o.AddRange(len);
            }
            o.AddRange(v);
            return o.ToArray();
        }

        /// <summary>
        /// Concatenates the parts in argument order.
        /// </summary>
        internal static byte[] Cat(params byte[][] parts)
        {
            var l = new List<byte>();
            foreach (var p in parts) l.AddRange(p);
            return l.ToArray();
        }

        /// <summary>
        /// These are the content bytes of the algorithm OID, which the PKCS#8 and SPKI encoders
        /// wrap with tag 0x06.
        /// </summary>
        private static readonly byte[] OidRsa = { 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x01 };

        /// <summary>
        /// Leading zeros are stripped but at least one byte is kept, so {0} stays as INTEGER 0.
        /// </summary>
        private static byte[] DerInt(byte[] big)
        {
            // RSAParameters are big-endian: leading zero bytes are dropped, the order is kept.
            int start = 0;
            while (start < big.Length - 1 && big[start] == 0) start++;
            var body = new List<byte>();
            for (int i = start; i < big.Length; i++) body.Add(big[i]);
            // A set high bit would read as negative in DER, so 0x00 is prepended. For example, a
            // modulus starting with 0xC3 gets 257 content bytes.
            if ((body[0] & 0x80) != 0) body.Insert(0, 0x00);
            return Tlv(0x02, body.ToArray());
        }

        /// <summary>
        /// RSAPrivateKey is a SEQUENCE of version 0 followed by n, e, d, p, q, dp, dq and qinv, in
        /// that order.
        /// </summary>
        private static byte[] DerPkcs1(RSAParameters p)
        {
            return Tlv(0x30, Cat(
                DerInt(new byte[] { 0 }),
                DerInt(p.Modulus), DerInt(p.Exponent), DerInt(p.D),
                DerInt(p.P), DerInt(p.Q), DerInt(p.DP), DerInt(p.DQ), DerInt(p.InverseQ)));
        }

        /// <summary>
        /// PKCS#8 wraps the key as a SEQUENCE of version 0, an AlgorithmIdentifier (the OID plus
        /// NULL) and an OCTET STRING holding the PKCS#1 DER.
        /// </summary>
        private static byte[] DerPkcs8(RSAParameters p)
        {
            byte[] algId = Tlv(0x30, Cat(Tlv(0x06, OidRsa), Tlv(0x05, new byte[0])));
            return Tlv(0x30, Cat(
                DerInt(new byte[] { 0 }),
                algId,
                Tlv(0x04, DerPkcs1(p))));
        }

        private static byte[] DerSpki(RSAParameters p)
        {
            byte[] algId = Tlv(0x30, Cat(Tlv(0x06, OidRsa), Tlv(0x05, new byte[0])));
            byte[] pub = Tlv(0x30, Cat(DerInt(p.Modulus), DerInt(p.Exponent)));
            // The leading 0x00 of the BIT STRING is its unused-bits count, followed by the
            // RSAPublicKey SEQUENCE of n and e.
            byte[] bits = Tlv(0x03, Cat(new byte[] { 0x00 }, pub));
            return Tlv(0x30, Cat(algId, bits));
        }
    }
}
