using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace BtPrintDemo
{
    /// <summary>
    /// 设置值、旧版 config.txt 与 license.dat 的加密：AES-256-CBC 加 HMAC-SHA256。
    /// 格式为 "SOC1" | IV(16) | 密文 | HMAC(32)。密钥由程序内固定口令派生一次、不绑定本机，
    /// 备份可在另一台终端恢复。
    /// </summary>
    public static class ConfigCrypto
    {
        private static readonly byte[] Magic = Encoding.ASCII.GetBytes("SOC1");
        private static readonly byte[] AesKey = Derive("SELF-ORDERING-CONFIG-AES");
        private static readonly byte[] MacKey = Derive("SELF-ORDERING-CONFIG-HMAC");

        private static byte[] Derive(string label)
        {
            using (var sha = SHA256.Create()) return sha.ComputeHash(Encoding.UTF8.GetBytes(label));
        }

        /// <summary>An empty string still gives a full block of ciphertext, never null.</summary>
        public static byte[] Encrypt(string text)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = AesKey;
                aes.GenerateIV();
                byte[] plain = Encoding.UTF8.GetBytes(text ?? "");
                byte[] cipher;
                using (var enc = aes.CreateEncryptor()) cipher = enc.TransformFinalBlock(plain, 0, plain.Length);
                byte[] head = new byte[Magic.Length + aes.IV.Length + cipher.Length];
                Buffer.BlockCopy(Magic, 0, head, 0, Magic.Length);
                Buffer.BlockCopy(aes.IV, 0, head, Magic.Length, aes.IV.Length);
                Buffer.BlockCopy(cipher, 0, head, Magic.Length + aes.IV.Length, cipher.Length);
                byte[] mac;
                using (var hmac = new HMACSHA256(MacKey)) mac = hmac.ComputeHash(head);
                byte[] raw = new byte[head.Length + mac.Length];
                Buffer.BlockCopy(head, 0, raw, 0, head.Length);
                Buffer.BlockCopy(mac, 0, raw, head.Length, mac.Length);
                return raw;
            }
        }

        /// <summary>Throws CryptographicException on bytes this class did not write, or that were altered.</summary>
        public static string Decrypt(byte[] raw)
        {
            // Magic, IV, at least one AES block and the MAC.
            if (raw == null || raw.Length < Magic.Length + 16 + 16 + 32) throw new CryptographicException("加密数据长度不对");
            for (int i = 0; i < Magic.Length; i++)
                if (raw[i] != Magic[i]) throw new CryptographicException("不是本程序的加密格式");
            int body = raw.Length - 32;
            byte[] mac;
            using (var hmac = new HMACSHA256(MacKey)) mac = hmac.ComputeHash(raw, 0, body);
            int diff = 0;
            for (int i = 0; i < 32; i++) diff |= mac[i] ^ raw[body + i];
            if (diff != 0) throw new CryptographicException("加密数据校验失败（已损坏或被修改）");
            using (var aes = Aes.Create())
            {
                aes.Key = AesKey;
                byte[] iv = new byte[16];
                Buffer.BlockCopy(raw, Magic.Length, iv, 0, 16);
                aes.IV = iv;
                int start = Magic.Length + 16;
                using (var dec = aes.CreateDecryptor())
                    return Encoding.UTF8.GetString(dec.TransformFinalBlock(raw, start, body - start));
            }
        }

        /// <summary>Encrypts a plain-text (UTF-8) legacy config file in place; any failure throws.</summary>
        public static void EncryptFile(string path)
        {
            File.WriteAllBytes(path, Encrypt(File.ReadAllText(path, Encoding.UTF8)));
        }
    }
}
