using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace BtPrintDemo
{
    /// <summary>
    /// RSA 密钥解析：私钥 PKCS#1 / PKCS#8，公钥 SPKI（PEM 或纯 base64）与 X.509 证书（PEM 或 base64 DER）。
    /// 结果为大端 RSAParameters，长度符合 RSACryptoServiceProvider.ImportParameters：
    /// 无符号字节，D 与模同长，P、Q、DP、DQ、InverseQ 为模长一半。
    /// </summary>
    public static class PemKey
    {
        private static readonly byte[] OidRsa = { 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x01 };

        public static RSAParameters ParsePrivateKey(string pem)
        {
            return ParsePrivateDer(Decode(pem));
        }

        public static RSAParameters ParsePublicKey(string pem)
        {
            byte[] der = Decode(pem);
            int pos = 0, p = 0;
            byte[] outer = Next(der, ref pos, 0x30, "公钥");
            byte[] first = Next(outer, ref p, 0x30, "公钥算法");
            // SPKI starts with the algorithm SEQUENCE, whose first element is the OID; a certificate
            // starts with the tbsCertificate SEQUENCE.
            if (first.Length > 0 && first[0] != 0x06)
            {
                using (var cert = new X509Certificate2(der))
                {
                    RSA rsa = cert.GetRSAPublicKey();
                    if (rsa == null) throw new CryptographicException("证书里不是 RSA 公钥");
                    RSAParameters c = rsa.ExportParameters(false);
                    return new RSAParameters { Modulus = Unsigned(c.Modulus), Exponent = Unsigned(c.Exponent) };
                }
            }
            CheckRsa(first);
            byte[] bits = Next(outer, ref p, 0x03, "公钥位串");
            if (bits.Length < 2 || bits[0] != 0) throw new CryptographicException("公钥位串格式不对");
            int q = 1;
            byte[] seq = Next(bits, ref q, 0x30, "RSA 公钥");
            int r = 0;
            var k = new RSAParameters();
            k.Modulus = Unsigned(Next(seq, ref r, 0x02, "模数"));
            k.Exponent = Unsigned(Next(seq, ref r, 0x02, "公钥指数"));
            return k;
        }

        public static int KeyBits(RSAParameters p)
        {
            if (p.Modulus == null || p.Modulus.Length == 0) return 0;
            int bits = p.Modulus.Length * 8;
            for (int b = p.Modulus[0]; (b & 0x80) == 0 && bits > 0; b <<= 1) bits--;
            return bits;
        }

        /// <summary>PKCS#8 DER of a private key; a PKCS#1 key is wrapped.</summary>
        public static byte[] ToDer(string pem)
        {
            byte[] der = Decode(pem);
            if (IsPkcs8(der)) return der;
            byte[] alg = PayTest.Tlv(0x30, PayTest.Cat(PayTest.Tlv(0x06, OidRsa), PayTest.Tlv(0x05, new byte[0])));
            return PayTest.Tlv(0x30, PayTest.Cat(new byte[] { 0x02, 0x01, 0x00 }, alg, PayTest.Tlv(0x04, der)));
        }

        /// <summary>The base64 body without the -----BEGIN/END----- lines and whitespace.</summary>
        public static string ExtractBody(string pem)
        {
            return Regex.Replace(Regex.Replace(pem ?? "", "-----(BEGIN|END)[^-]*-----", ""), @"\s+", "");
        }

        private static byte[] Decode(string pem)
        {
            string body = ExtractBody(pem);
            if (body.Length == 0) throw new FormatException("密钥内容为空");
            try { return Convert.FromBase64String(body); }
            catch (FormatException) { throw new FormatException("不是有效的 PEM / base64 密钥"); }
        }

        private static bool IsPkcs8(byte[] der)
        {
            int pos = 0;
            byte[] seq = Next(der, ref pos, 0x30, "私钥");
            int p = 0;
            Next(seq, ref p, 0x02, "私钥版本");
            return p < seq.Length && seq[p] == 0x30;
        }

        private static RSAParameters ParsePrivateDer(byte[] der)
        {
            int pos = 0;
            byte[] seq = Next(der, ref pos, 0x30, "私钥");
            int p = 0;
            Next(seq, ref p, 0x02, "私钥版本");
            if (IsPkcs8(der))
            {
                CheckRsa(Next(seq, ref p, 0x30, "私钥算法"));
                return ParsePrivateDer(Next(seq, ref p, 0x04, "PKCS#8 私钥内容"));
            }
            var k = new RSAParameters();
            k.Modulus = Unsigned(Next(seq, ref p, 0x02, "模数"));
            int half = (k.Modulus.Length + 1) / 2;
            k.Exponent = Unsigned(Next(seq, ref p, 0x02, "公钥指数"));
            k.D = Pad(Next(seq, ref p, 0x02, "私钥指数"), k.Modulus.Length);
            k.P = Pad(Next(seq, ref p, 0x02, "素数 P"), half);
            k.Q = Pad(Next(seq, ref p, 0x02, "素数 Q"), half);
            k.DP = Pad(Next(seq, ref p, 0x02, "DP"), half);
            k.DQ = Pad(Next(seq, ref p, 0x02, "DQ"), half);
            k.InverseQ = Pad(Next(seq, ref p, 0x02, "InverseQ"), half);
            return k;
        }

        private static void CheckRsa(byte[] algorithm)
        {
            int p = 0;
            byte[] oid = Next(algorithm, ref p, 0x06, "算法标识");
            if (oid.Length != OidRsa.Length) throw new CryptographicException("不是 RSA 密钥");
            for (int i = 0; i < oid.Length; i++) if (oid[i] != OidRsa[i]) throw new CryptographicException("不是 RSA 密钥");
        }

        /// <summary>Reads the DER element at pos, which must carry tag, and returns its content.</summary>
        private static byte[] Next(byte[] b, ref int pos, int tag, string what)
        {
            if (pos + 2 > b.Length || b[pos] != tag) throw new CryptographicException("密钥格式不对：缺少" + what);
            int p = pos + 1;
            int len = b[p++];
            if (len > 0x80 && len <= 0x84)
            {
                int n = len & 0x7F; len = 0;
                while (n-- > 0) { if (p >= b.Length) throw new CryptographicException("密钥数据被截断"); len = (len << 8) | b[p++]; }
            }
            else if (len >= 0x80) throw new CryptographicException("密钥格式不对：" + what + "长度无效");
            if (len < 0 || p + len > b.Length) throw new CryptographicException("密钥数据被截断");
            byte[] c = new byte[len];
            Buffer.BlockCopy(b, p, c, 0, len);
            pos = p + len;
            return c;
        }

        private static byte[] Unsigned(byte[] v)
        {
            int s = 0;
            while (s < v.Length - 1 && v[s] == 0) s++;
            byte[] r = new byte[v.Length - s];
            Buffer.BlockCopy(v, s, r, 0, r.Length);
            return r;
        }

        private static byte[] Pad(byte[] v, int length)
        {
            byte[] u = Unsigned(v);
            if (u.Length > length) throw new CryptographicException("私钥分量长度不对");
            byte[] r = new byte[length];
            Buffer.BlockCopy(u, 0, r, length - u.Length, u.Length);
            return r;
        }
    }
}
