/*
 * Keeps a machine-bound license token on disk and decides from it whether the program is blocked.
 * The token is serialized to JSON and passed through ConfigCrypto. It is stored as a hidden
 * read-only file, and every write also puts an HMAC seal of the encrypted bytes into up to four
 * anchors: two files and two registry keys. Inspect reads the file back, checks its format, the
 * anchor seals, the machine code and the expiry, and sets the shared static status properties.
 * EnsureInitialTrial creates a first trial token, SaveFromServer replaces the token from a server
 * response, and all three entry points run under one lock.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace BtPrintDemo
{
    internal static class LicenseGuard
    {
        /// <summary>
        /// Subkey opened under both HKCU and HKLM; it holds the Seal, Code and UpdatedAt values
        /// written by WriteAnchors.
        /// </summary>
        private const string RegistryPath = @"Software\SelfOrdering\LicenseGuard";
        private const string AnchorFile = "license.anchor";
        private static readonly JavaScriptSerializer Js = new JavaScriptSerializer();
        /// <summary>
        /// Each public entry point takes this lock, so one call's whole set of status properties is
        /// written before another call starts.
        /// </summary>
        private static readonly object Gate = new object();
        public static bool FilePresent { get; private set; }
        public static bool AnchorPresent { get; private set; }
        public static bool Valid { get; private set; }
        public static bool Blocked { get; private set; }
        public static bool Tampered { get; private set; }
        public static bool MachineCodeMigrated { get; private set; }
        public static string Error { get; private set; }
        public static LicenseToken Token { get; private set; }
        /// <summary>
        /// The token file's existence separates a first install, where a trial may be created, from
        /// a normal inspection.
        /// </summary>
        public static string MainFile { get { return Path.Combine(Store.DataDir, "license.dat"); } }
        private static string ProgramDataAnchor
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SelfOrdering", AnchorFile); }
        }
        private static string UserDataAnchor
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelfOrdering", AnchorFile); }
        }
        public static void Inspect(string machineCode)
        {
            lock (Gate) { InspectCore(machineCode); }
        }
        /// <summary>
        /// Status starts as blocked and invalid, so every early return leaves the program blocked.
        /// The checks run in order: file exists, read, decrypt and parse, anchor seals, machine
        /// code, expiry, and last anchor creation when no anchor existed.
        /// </summary>
        private static void InspectCore(string machineCode)
        {
            FilePresent = false; AnchorPresent = false; Valid = false; Blocked = true; Tampered = false; MachineCodeMigrated = false;
            Error = ""; Token = null;
            string code = (machineCode ?? "").Trim();
            bool anchorExists = HasAnchor();
            AnchorPresent = anchorExists;
            if (!File.Exists(MainFile))
            {
                // A missing file while an anchor exists means the file was deleted after being
                // installed, so it counts as tampering, not a fresh install.
                Tampered = anchorExists;
                Error = anchorExists ? "授权文件已被删除，请联系厂家重新下发授权" : "授权文件不存在，请连接厂家授权服务器";
                return;
            }
            FilePresent = true;
            byte[] raw;
            try { raw = File.ReadAllBytes(MainFile); }
            catch { Tampered = true; Error = "授权文件无法读取"; return; }
            LicenseToken parsed; string parseError;
            if (!TryParse(raw, out parsed, out parseError)) { Tampered = true; Error = parseError; return; }
            // Seals are compared only when some anchor exists; with none, the file is accepted and
            // anchors are created at the end of this method.
            if (anchorExists && !AnchorMatches(raw))
            {
                Tampered = true; Error = "授权文件与安装锚点不一致，疑似被替换"; return;
            }
            string tokenCode = (parsed.MachineCode ?? "").Trim();
            // Both codes are trimmed and compared case-insensitively.
            if (!string.Equals(tokenCode, code, StringComparison.OrdinalIgnoreCase))
            {
            bool legacyMatch = false;
            foreach (string legacy in MachineInfo.LegacyCodes()) if (string.Equals(legacy, tokenCode, StringComparison.OrdinalIgnoreCase)) { legacyMatch = true; break; }
            if (!legacyMatch) { Tampered = true; Error = "授权文件与本机机器码不匹配，疑似硬盘克隆或授权文件被复制"; return; }
            // On a legacy-code match the token is rebound to the current code, re-encrypted and
            // saved. All anchors are then resealed, because the seal is taken over the new
            // encrypted bytes and the old anchors would no longer match on the next Inspect.
            parsed.MachineCode = code;
            raw = ConfigCrypto.Encrypt(Js.Serialize(parsed));
            WriteProtected(MainFile, raw);
            bool anyAnchor2; WriteAnchors(raw, code, out anyAnchor2);
            if (!anyAnchor2) { Tampered = true; Error = "机器码升级成功，但无法写入安全锚点，请以管理员身份运行"; return; }
            MachineCodeMigrated = true;
            // Failures while writing the migration log are ignored and do not affect the result.
            try { File.AppendAllText(Path.Combine(Store.DataDir, "license-migration.log"),
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  machine code migrated: " + tokenCode + " -> " + code + "\r\n",
                new UTF8Encoding(false)); } catch { }
            }
            Token = parsed; Valid = true;
            bool expired = false; DateTime expireDate;
            // Only dates are compared, so a token stays usable through its whole expiry day. An
            // Expire string that will not parse leaves expired false.
            if (!parsed.Lifetime && !string.IsNullOrEmpty(parsed.Expire) && DateTime.TryParse(parsed.Expire, out expireDate))
                expired = expireDate.Date < DateTime.Now.Date;
            bool expireMissing = !parsed.Lifetime && string.IsNullOrEmpty(parsed.Expire);
            // The program is blocked unless the token is licensed and not expired, and also when a
            // non-lifetime token has no expiry. Example: Licensed true, Lifetime false, Expire ""
            // gives expireMissing true, so Blocked is true.
            Blocked = !(parsed.Licensed && !expired) || expireMissing;
            // The message is chosen in priority order: expiry first, then not licensed (the
            // token's Status text or a default), then missing expiry, otherwise empty.
            Error = expired ? "授权已到期，请续费"
                : (!parsed.Licensed ? (string.IsNullOrEmpty(parsed.Status) ? "未授权" : parsed.Status)
                : (expireMissing ? "授权到期日缺失，请联系厂家重新下发授权" : ""));
            // The first successful Inspect on a machine with no anchors seals the current file
            // bytes. If no anchor can be written, the result turns blocked even when the license
            // itself is fine.
            if (!anchorExists)
            {
                bool anyAnchor; WriteAnchors(raw, code, out anyAnchor); AnchorPresent = anyAnchor;
                if (!anyAnchor) { Blocked = true; Tampered = true; Error = "无法创建授权安全锚点，请以管理员身份运行安装程序"; }
            }
        }
        /// <summary>
        /// Returns false with an empty error when the license file already exists, so callers have
        /// to check error to tell "nothing to do" from a failure.
        /// </summary>
        public static bool EnsureInitialTrial(string machineCode, int days, out string error)
        {
            lock (Gate) { return EnsureInitialTrialCore(machineCode, days, out error); }
        }
        private static bool EnsureInitialTrialCore(string machineCode, int days, out string error)
        {
            error = "";
            string code = (machineCode ?? "").Trim();
            if (string.IsNullOrEmpty(code)) { error = "无法读取本机机器码"; return false; }
            if (days <= 0) { error = "安装赠送天数必须大于 0"; return false; }
            // An existing file returns false at once and leaves the status properties untouched.
            if (File.Exists(MainFile)) return false;
            // Anchors without a file mean the license was deleted. Refusing here means deleting
            // the file cannot start a new trial period.
            if (HasAnchor())
            {
                error = "授权文件已被删除，不能重新开始赠送期，请联系厂家重新下发授权（锚点：" + AnchorSource() + "）";
                return false;
            }
            try
            {
                DateTime now = DateTime.Now;
                LicenseToken token = new LicenseToken();
                token.LicenseId = Guid.NewGuid().ToString("N");
                token.MachineCode = code;
                token.Licensed = true;
                token.Lifetime = false;
                token.Trial = true;
                token.TrialStartedAt = now.ToString("yyyy-MM-dd HH:mm:ss");
                // Expiry is today's date plus days. For example, days = 7 gives an expiry seven
                // days from today, and Inspect's date-only check keeps the trial usable through
                // that day.
                token.Expire = now.Date.AddDays(days).ToString("yyyy-MM-dd");
                token.LicenseType = "安装赠送";
                token.Status = "安装赠送";
                token.Server = "";
                token.IssuedAt = now.ToString("yyyy-MM-dd HH:mm:ss");
                byte[] raw = ConfigCrypto.Encrypt(Js.Serialize(token));
                WriteProtected(MainFile, raw);
                bool anchorOk;
                WriteAnchors(raw, code, out anchorOk);
                if (!anchorOk)
                {
                    // The token file is removed again when no anchor could be written, so the next
                    // run still sees the clean-install state.
                    try { DeleteProtected(MainFile); } catch { }
                    error = "无法创建授权安全锚点，请以管理员身份运行安装程序";
                    return false;
                }
                Token = token;
                FilePresent = true; AnchorPresent = true;
                Valid = true; Tampered = false; Blocked = false; Error = "";
                return true;
            }
            catch (Exception ex)
            {
                // After an exception the presence flags are read again from disk, so they show
                // what was actually left behind.
                Token = null; FilePresent = File.Exists(MainFile); AnchorPresent = HasAnchor();
                Valid = false; Blocked = true; Tampered = false;
                Error = "创建安装赠送授权失败：" + ex.Message;
                error = Error;
                return false;
            }
        }
        /// <summary>
        /// Returns true whenever the token was stored, even when the new status is blocked. It
        /// returns false only when the write or the anchors fail.
        /// </summary>
        public static bool SaveFromServer(Dictionary<string, object> response, string machineCode, string server)
        {
            lock (Gate) { return SaveFromServerCore(response, machineCode, server); }
        }
        private static bool SaveFromServerCore(Dictionary<string, object> response, string machineCode, string server)
        {
            try
            {
                LicenseToken token = new LicenseToken();
                DateTime now = DateTime.Now;
                // An existing LicenseId is kept across server refreshes; a new GUID is made only
                // when none exists.
                token.LicenseId = Token != null && !string.IsNullOrEmpty(Token.LicenseId) ? Token.LicenseId : Guid.NewGuid().ToString("N");
                token.MachineCode = (machineCode ?? "").Trim();
                token.Licensed = Bool(response, "licensed");
                token.Lifetime = Bool(response, "lifetime");
                token.Expire = Str(response, "expire");
                token.Status = Str(response, "status");
                token.Server = server ?? "";
                token.IssuedAt = now.ToString("yyyy-MM-dd HH:mm:ss");
                token.ServerTime = Str(response, "serverTime");
                token.LicenseType = Str(response, "type");
                string licenseType = (token.LicenseType ?? "").Trim();
                // A token counts as a trial when it is not lifetime and its type text contains
                // either of two fixed words.
                token.Trial = !token.Lifetime && (licenseType.IndexOf("免费", StringComparison.Ordinal) >= 0 || licenseType.IndexOf("试用", StringComparison.Ordinal) >= 0);
                // The original trial start time is kept when the previous token was also a trial.
                token.TrialStartedAt = token.Trial ? ((Token != null && Token.Trial && !string.IsNullOrEmpty(Token.TrialStartedAt)) ? Token.TrialStartedAt : now.ToString("yyyy-MM-dd HH:mm:ss")) : "";
                // When both the old and the new token are trials, the earlier expiry wins.
                // Example: an old expiry 10 days away and a server expiry 30 days away keeps the
                // stored expiry at 10 days.
                if (token.Trial && Token != null && Token.Trial && !string.IsNullOrEmpty(Token.Expire))
                {
                    DateTime oldExpiry;
                    DateTime serverExpiry;
                    if (DateTime.TryParse(Token.Expire, out oldExpiry) && DateTime.TryParse(token.Expire, out serverExpiry) && oldExpiry.Date < serverExpiry.Date) token.Expire = oldExpiry.ToString("yyyy-MM-dd");
                }
                // Only the licensing fields are compared; IssuedAt, ServerTime, server and
                // MachineCode are ignored. When nothing changed, the file and its seals are left
                // as they are.
                bool unchanged = Token != null && token.Licensed == Token.Licensed && token.Lifetime == Token.Lifetime && string.Equals(token.Expire ?? "", Token.Expire ?? "", StringComparison.Ordinal) && string.Equals(token.Status ?? "", Token.Status ?? "", StringComparison.Ordinal) && string.Equals(token.LicenseType ?? "", Token.LicenseType ?? "", StringComparison.Ordinal) && token.Trial == Token.Trial;
                if (!unchanged)
                {
                    byte[] raw = ConfigCrypto.Encrypt(Js.Serialize(token));
                    WriteProtected(MainFile, raw);
                    bool anchorOk;
                    WriteAnchors(raw, token.MachineCode, out anchorOk);
                    if (!anchorOk)
                    {
                        // The file has already been rewritten here, but Token in memory keeps the
                        // previous value.
                        Valid = false; Blocked = true; Tampered = true;
                        Error = "授权已获取，但无法写入安全锚点，请以管理员身份运行";
                        return false;
                    }
                }
                Token = token;
                FilePresent = true; AnchorPresent = true; Valid = true; Tampered = false;
                bool expired = false; DateTime date;
                if (!token.Lifetime && !string.IsNullOrEmpty(token.Expire) && DateTime.TryParse(token.Expire, out date))
                    expired = date.Date < DateTime.Now.Date;
                bool expireMissing = !token.Lifetime && string.IsNullOrEmpty(token.Expire);
                Blocked = !(token.Licensed && !expired) || expireMissing;
                Error = expired ? "授权已到期" : (!token.Licensed ? (string.IsNullOrEmpty(token.Status) ? "未授权" : token.Status) : (expireMissing ? "授权到期日缺失" : ""));
                return true;
            }
            catch (Exception ex)
            {
                Valid = false; Blocked = true; Tampered = true;
                Error = "授权文件写入失败：" + ex.Message;
                return false;
            }
        }
        /// <summary>
        /// Decrypts, deserializes and requires Version 1. Any exception becomes a verification
        /// error message, not a thrown error.
        /// </summary>
        private static bool TryParse(byte[] raw, out LicenseToken token, out string error)
        {
            token = null; error = "";
            try
            {
                string json = ConfigCrypto.Decrypt(raw);
                LicenseToken parsed = Js.Deserialize<LicenseToken>(json);
                if (parsed == null || parsed.Version != 1) { error = "授权文件格式错误"; return false; }
                token = parsed;
                return true;
            }
            catch (Exception ex) { error = "授权文件校验失败：" + ex.Message; return false; }
        }
        private static bool HasAnchor() { return AnchorSource().Length > 0; }
        /// <summary>
        /// Checks the sources in a fixed order and returns a label for the first one found, or
        /// empty when there are none. Registry errors are treated as absence.
        /// </summary>
        private static string AnchorSource()
        {
            if (File.Exists(ProgramDataAnchor)) return "ProgramData";
            if (File.Exists(UserDataAnchor)) return "LocalAppData";
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryPath))
                if (key != null && key.GetValue("Seal") != null) return "HKCU";
            }
            catch { }
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(RegistryPath))
                if (key != null && key.GetValue("Seal") != null) return "HKLM";
            }
            catch { }
            return "";
        }
        /// <summary>
        /// Every anchor that is present must equal the seal. The method also returns false when no
        /// anchor exists at all.
        /// </summary>
        private static bool AnchorMatches(byte[] raw)
        {
            string seal = Seal(raw);
            bool exists = false;
            if (File.Exists(ProgramDataAnchor)) { exists = true; if (!FileSealEquals(ProgramDataAnchor, seal)) return false; }
            if (File.Exists(UserDataAnchor)) { exists = true; if (!FileSealEquals(UserDataAnchor, seal)) return false; }
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryPath))
                if (key != null && key.GetValue("Seal") != null) { exists = true; if (Convert.ToString(key.GetValue("Seal")) != seal) return false; }
            }
            catch { }
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(RegistryPath))
                if (key != null && key.GetValue("Seal") != null) { exists = true; if (Convert.ToString(key.GetValue("Seal")) != seal) return false; }
            }
            catch { }
            return exists;
        }
        private static bool FileSealEquals(string file, string seal)
        {
            // The file is read as ASCII and trimmed before comparing; an unreadable file counts as
            // a mismatch.
            try { return File.ReadAllText(file, Encoding.ASCII).Trim() == seal; }
            catch { return false; }
        }
        /// <summary>
        /// Tries all four anchors independently. any ends true if at least one was written; HKLM
        /// usually needs administrator rights.
        /// </summary>
        private static void WriteAnchors(byte[] raw, string code, out bool any)
        {
            any = false;
            string seal = Seal(raw);
            try
            {
                WriteProtectedText(ProgramDataAnchor, seal);
                any = true;
            }
            catch { }
            try
            {
                WriteProtectedText(UserDataAnchor, seal);
                any = true;
            }
            catch { }
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryPath))
                { key.SetValue("Code", code ?? ""); key.SetValue("Seal", seal); key.SetValue("UpdatedAt", DateTime.Now.ToString("s")); }
                any = true;
            }
            catch { }
            try
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(RegistryPath))
                { key.SetValue("Code", code ?? ""); key.SetValue("Seal", seal); key.SetValue("UpdatedAt", DateTime.Now.ToString("s")); }
                any = true;
            }
            catch { }
        }
        /// <summary>
        /// Computes HMAC-SHA256 over the encrypted bytes, keyed with the SHA-256 of a fixed UTF-8
        /// string. The result is 64 uppercase hex characters, and any change to the bytes changes
        /// the seal.
        /// </summary>
        private static string Seal(byte[] raw)
        {
            using (SHA256 sha = SHA256.Create())
            using (HMACSHA256 hmac = new HMACSHA256(sha.ComputeHash(Encoding.UTF8.GetBytes("LICENSE_SEAL_KEY_PLACEHOLDER"))))
                return BitConverter.ToString(hmac.ComputeHash(raw)).Replace("-", "");
        }
        private static void DeleteProtected(string file)
        {
            if (!File.Exists(file)) return;
            // The read-only attribute is cleared first because File.Delete fails on read-only
            // files.
            File.SetAttributes(file, FileAttributes.Normal);
            File.Delete(file);
        }
        /// <summary>
        /// Data goes to a .tmp file first; the old file is then cleared of its attributes, deleted
        /// and replaced by the move. The new file is marked read-only and hidden.
        /// </summary>
        private static void WriteProtected(string file, byte[] data)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            string temp = file + ".tmp";
            File.WriteAllBytes(temp, data);
            if (File.Exists(file)) { File.SetAttributes(file, FileAttributes.Normal); File.Delete(file); }
            File.Move(temp, file);
            File.SetAttributes(file, FileAttributes.ReadOnly | FileAttributes.Hidden);
        }
        /// <summary>
        /// Same replace sequence as WriteProtected, used for the ASCII seal text of the file
        /// anchors.
        /// </summary>
        private static void WriteProtectedText(string file, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            string temp = file + ".tmp";
            File.WriteAllText(temp, text, Encoding.ASCII);
            if (File.Exists(file)) { File.SetAttributes(file, FileAttributes.Normal); File.Delete(file); }
            File.Move(temp, file);
            File.SetAttributes(file, FileAttributes.ReadOnly | FileAttributes.Hidden);
        }
        private static string Str(Dictionary<string, object> d, string key)
        {
            object value;
            // A missing key, a null value or a null dictionary all give "".
            return d != null && d.TryGetValue(key, out value) && value != null ? Convert.ToString(value) : "";
        }
        /// <summary>
        /// Accepts a real bool, or the strings "true" and "1" in any letter case; anything else, or
        /// a missing key, is false.
        /// </summary>
        private static bool Bool(Dictionary<string, object> d, string key)
        {
            object value;
            if (d == null || !d.TryGetValue(key, out value) || value == null) return false;
            if (value is bool) return (bool)value;
            string s = Convert.ToString(value).ToLowerInvariant();
            return s == "true" || s == "1";
        }
    }

}
