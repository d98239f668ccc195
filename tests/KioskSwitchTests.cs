/*
 * Drives the kiosk executable as a child process, one switch per test, inside a fresh copy of its
 * build output, and then checks what that run left behind. It reads the key=value logs the run
 * wrote, the exit code, the SQLite database and any files it created. Tests that open a dialog
 * wait for that window and click a button before asserting. Helpers can fake the clock or the host
 * name for a single run. The last tests call the kiosk's own types in-process: ConfigCrypto round
 * trips, and QueueService status changes on the database beside the test assembly.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using BtPrintDemo;
using Xunit;

namespace Tests
{
    /// <summary>
    /// K1-K8, K11-K15: the kiosk's command-line switches, each run from self-ordering.exe in a fresh
    /// copy (a machine of its own), then the licence guard, settings encryption and queue rules.
    /// </summary>
    public class KioskSwitchTests
    {
        /// <summary>
        /// Every Kiosk.Run and TestUtil.Start in this class launches this file name from the copy's
        /// directory.
        /// </summary>
        const string Exe = "self-ordering.exe";

        /// <summary>A fresh copy of the kiosk output, deleted on Dispose.</summary>
        sealed class Kiosk : IDisposable
        {
            /// <summary>
            /// Each instance gets its own copy, so the licence files, settings and database of one
            /// test never reach another.
            /// </summary>
            public readonly string Dir = TestUtil.CopyOutput("001_BtPrintDemo");
            /// <summary>
            /// The call passes a 120000 timeout, and the tests compare its result with the kiosk's
            /// exit codes: 0 for success, 1 for a missing input file and 2 for a blocked licence.
            /// env adds variables for this one run only.
            /// </summary>
            public int Run(string args, IDictionary<string, string> env = null) { return TestUtil.Run(Dir, Exe, args, 120000, env); }
            /// <summary>
            /// Joins the parts under the copy's root, so P("data", "orderkiosk.db") gives
            /// Dir/data/orderkiosk.db.
            /// </summary>
            public string P(params string[] parts) { return Path.Combine(new[] { Dir }.Concat(parts).ToArray()); }
            /// <summary>
            /// Errors are swallowed so that a file still held open never turns a passing test into
            /// a failure during cleanup.
            /// </summary>
            public void Dispose() { try { Directory.Delete(Dir, true); } catch { } }
        }

        /// <summary>key=value lines of a log the kiosk wrote.</summary>
        static Dictionary<string, string> Log(string file)
        {
            // A repeated key overwrites the earlier value, so the last line for a key wins.
            var d = new Dictionary<string, string>();
            // Splits at the first '=' only, so a value may itself contain '='. A line with no '='
            // or starting with '=' (i <= 0) is skipped. For example, "error=" gives the key error
            // with an empty value.
            foreach (var line in File.ReadAllLines(file)) { int i = line.IndexOf('='); if (i > 0) d[line.Substring(0, i)] = line.Substring(i + 1); }
            return d;
        }

        static SQLiteConnection Db(Kiosk k)
        {
            // Opens the copy's own database file directly, bypassing the kiosk's data layer.
            var c = new SQLiteConnection("Data Source=" + k.P("data", "orderkiosk.db") + ";Version=3;");
            c.Open();
            return c;
        }
        /// <summary>A count; VALUES bind to @p0, @p1, … in SQL.</summary>
        static long Scalar(Kiosk k, string sql, params object[] values)
        {
            // The connection and command are disposed after each query, which releases the
            // database file before the next kiosk run.
            using (var c = Db(k)) using (var cmd = new SQLiteCommand(sql, c))
            {
                // Values are bound by position: the first becomes @p0 and the second @p1. For
                // example, Scalar(k, "…order_no=@p0", no) binds no to @p0.
                for (int i = 0; i < values.Length; i++) cmd.Parameters.AddWithValue("@p" + i, values[i]);
                // Convert.ToInt64 turns the SQLite result, such as COUNT(*), into a long.
                return Convert.ToInt64(cmd.ExecuteScalar());
            }
        }

        /// <summary>The settings table as the kiosk reads it (values decrypted with its ConfigCrypto).</summary>
        static Dictionary<string, string> Settings(Kiosk k)
        {
            // Each value column is stored as an encrypted blob, and ConfigCrypto.Decrypt turns it
            // into text. A value that fails to decrypt throws, and the test fails there.
            var d = new Dictionary<string, string>();
            // Reading through the kiosk's own decryption checks the settings the way the kiosk
            // would see them, not the stored bytes.
            using (var c = Db(k)) using (var cmd = new SQLiteCommand("SELECT key,value FROM settings", c)) using (var rd = cmd.ExecuteReader())
                while (rd.Read()) d[rd.GetString(0)] = ConfigCrypto.Decrypt((byte[])rd[1]);
            return d;
        }

        /// <summary>
        /// Used after a dialog is dismissed: the process must end within 20 s and return exit code
        /// 0.
        /// </summary>
        static void Exits(Process p) { Assert.True(p.WaitForExit(20000), "still running"); Assert.Equal(0, p.ExitCode); }

        [Fact]
        public void K1_TrialInitCreatesTrialLicence()
        {
            using (var k = new Kiosk())
            {
                // The two arguments after the switch are the log path and the trial length in
                // days. Thirty days here makes the expected expiry Today+30.
                Assert.Equal(0, k.Run("--lictrialinit " + k.P("init.log") + " 30"));
                var l = Log(k.P("init.log"));
                // Fixed order: valid, blocked, trial, trialCreated. On a fresh copy a trial is
                // created, is valid and is not blocked.
                Assert.Equal(new[] { "True", "False", "True", "True" }, new[] { l["valid"], l["blocked"], l["trial"], l["trialCreated"] });
                Assert.Equal(DateTime.Today.AddDays(30).ToString("yyyy-MM-dd"), l["expire"]);
                // The licence is written in two places: data/license.dat and an anchor under the
                // copy's .machine/share directory.
                Assert.True(File.Exists(k.P("data", "license.dat")));
                Assert.True(File.Exists(k.P(".machine", "share", "license.anchor")));
            }
        }

        [Fact]
        public void K2_LicVerifyReportsTheCurrentLicence()
        {
            using (var k = new Kiosk())
            {
                // With no arguments the trial length defaults to 60 days, as the expiry check
                // below shows (Today+60).
                Assert.Equal(0, k.Run("--lictrialinit"));
                // Without a path argument, the verify log lands in data/license-verify.log.
                Assert.Equal(0, k.Run("--licverify"));
                var l = Log(k.P("data", "license-verify.log"));
                // trialCreated is False on this second run because the trial already exists. An
                // empty error means verification found nothing wrong.
                Assert.Equal(new[] { "True", "False", "True", "False", "" }, new[] { l["valid"], l["blocked"], l["trial"], l["trialCreated"], l["error"] });
                Assert.Equal(DateTime.Today.AddDays(60).ToString("yyyy-MM-dd"), l["expire"]);
            }
        }

        [Fact]
        public void K3_DbAddTestStoresAnOrder()
        {
            using (var k = new Kiosk())
            {
                // One test order is written, and the log reports the saved flag, the order count
                // and the generated order number.
                Assert.Equal(0, k.Run("--dbaddtest " + k.P("add.log")));
                var l = Log(k.P("add.log"));
                Assert.Equal("True", l["saved"]);
                Assert.Equal("1", l["orders"]);
                Assert.StartsWith("DBTEST", l["no"]);
                // Looks the reported number up in the database, so the order must really be stored
                // with total '2.46', not just reported.
                Assert.Equal(1, Scalar(k, "SELECT COUNT(*) FROM orders WHERE order_no=@p0 AND total='2.46'", l["no"]));
            }
        }

        [Fact]
        public void K4_DbTestCountsWhatTheDatabaseHolds()
        {
            using (var k = new Kiosk())
            {
                // The exit code is not checked here; this call only seeds exactly one order for
                // the count below.
                k.Run("--dbaddtest");
                Assert.Equal(0, k.Run("--dbtest " + k.P("db.log")));
                var l = Log(k.P("db.log"));
                // The log names the database path it opened, which must be the copy's own file.
                Assert.Equal(k.P("data", "orderkiosk.db"), l["db"]);
                // Category and dish counts are read from the same database rather than fixed, so
                // seed data changes do not break the test.
                Assert.Equal(Scalar(k, "SELECT COUNT(*) FROM categories").ToString(), l["categories"]);
                Assert.Equal(Scalar(k, "SELECT COUNT(*) FROM dishes").ToString(), l["dishes"]);
                Assert.Equal("1", l["orders"]);
            }
        }

        [Fact]
        public void K5_BackupTestMakesABackupAndPrunesOldOnes()
        {
            using (var k = new Kiosk())
            {
                Assert.Equal(0, k.Run("--backuptest " + k.P("b.log")));
                var lines = File.ReadAllLines(k.P("b.log"));
                // The first three log lines are settings: auto backup every 1 day, 7 files kept
                // and 7 days of retention.
                Assert.Equal(new[] { "autoDays=1", "fileCount=7", "retentionDays=7" }, lines.Take(3));
                // Retention 7 keeps today and the 6 days before; of the 9 placeholders, today-6..-8 go.
                var names = lines.Skip(3).Select(x => x.Split('|')[0]).ToList();
                for (int i = 0; i < 9; i++)
                    Assert.Equal(i <= 5, names.Contains("auto-backup-" + DateTime.Today.AddDays(-i).ToString("yyyyMMdd") + "-010101.zip"));
                // The one backup without the placeholder time suffix is the one this run created.
                string made = names.Single(n => !n.EndsWith("-010101.zip"));
                // Zip local headers store entry names as plain bytes, so an ASCII search of the
                // archive finds the database entry's path.
                Assert.Contains("data/orderkiosk.db", Encoding.ASCII.GetString(File.ReadAllBytes(k.P("backups", made))));
                Assert.Equal(7, Directory.GetFiles(k.P("backups"), "auto-backup-*.zip").Length);
            }
            // Every 3 days, set through the phone admin page's /api/backup/settings: the last auto
            // backup, two days ago, is recent enough and --backuptest makes no new one.
            using (var k = new Kiosk())
            {
                // Starts the kiosk with no switch so that its web server runs and the setting can
                // be changed over HTTP.
                using (var p = TestUtil.Start(k.Dir, Exe, ""))
                using (var wc = new System.Net.WebClient { Encoding = Encoding.UTF8 })
                {
                    try
                    {
                        TestUtil.WaitPort(8080);
                        // Logs in with the default admin password and sends the returned token in
                        // the X-Token header of the next request.
                        wc.Headers["X-Token"] = WebServer.Str(WebServer.Parse(wc.UploadString("http://127.0.0.1:8080/api/login", "{\"password\":\"123456\"}")), "token");
                        Assert.True(WebServer.Bool(WebServer.Parse(wc.UploadString("http://127.0.0.1:8080/api/backup/settings", "{\"days\":3}")), "ok"));
                    }
                    finally { p.Kill(); p.WaitForExit(); }
                }
                // Lists the backups that are not placeholders, sorted, so that two listings can be
                // compared in order.
                Func<string[]> made = () => Directory.GetFiles(k.P("backups"), "auto-backup-*.zip").Where(f => !f.EndsWith("-010101.zip")).OrderBy(f => f).ToArray();
                var before = made();
                Assert.Equal(0, k.Run("--backuptest " + k.P("b.log")));
                // The first log line shows that the saved interval of 3 days was read back from
                // the settings.
                Assert.Equal("autoDays=3", File.ReadAllLines(k.P("b.log"))[0]);
                // Same list before and after the run: no new backup was made.
                Assert.Equal(before, made());
            }
        }

        /// <summary>Takes the switch's own 46 s.</summary>
        [Fact]
        public void K6_CallTestReCallsAtAbout15And45Seconds()
        {
            using (var k = new Kiosk())
            {
                // The run takes about 46 s, as the thresholds below imply. The log holds one
                // key=timestamp line per call.
                Assert.Equal(0, k.Run("--calltest " + k.P("call.log")));
                // Each line is parsed after its first '=' as a DateTime.
                var t = File.ReadAllLines(k.P("call.log")).Select(x => DateTime.Parse(x.Substring(x.IndexOf('=') + 1))).ToList();
                Assert.Equal(3, t.Count);
                // The first re-call comes 14–17 s after the first call and the second 44–47 s
                // after it. The ranges allow for process and timer jitter.
                Assert.InRange((t[1] - t[0]).TotalSeconds, 14, 17);
                Assert.InRange((t[2] - t[0]).TotalSeconds, 44, 47);
                // The switch also leaves one order with pickup number A999 in the ready-for-pickup
                // status.
                Assert.Equal(1, Scalar(k, "SELECT COUNT(*) FROM orders WHERE pickup_no='A999' AND status='请取餐'"));
            }
        }

        [Fact]
        public void K7_EncryptConfigEncryptsTheFileInPlace()
        {
            using (var k = new Kiosk())
            {
                // Mixed non-ASCII and ASCII lines with CRLF endings, so the round trip must keep
                // both the encoding and the line breaks.
                string text = "SHOP_NAME=测试店\r\nPASSWORD=123456\r\n";
                // Written without a BOM, so the bytes are exactly the UTF-8 text the kiosk reads.
                File.WriteAllText(k.P("config.txt"), text, new UTF8Encoding(false));
                Assert.Equal(0, k.Run("--encryptconfig " + k.P("config.txt")));
                byte[] raw = File.ReadAllBytes(k.P("config.txt"));
                // The plaintext key name must no longer appear anywhere in the file after
                // encryption.
                Assert.DoesNotContain("PASSWORD", Encoding.UTF8.GetString(raw));
                // Decrypting the rewritten file must give back the exact original text, including
                // line endings.
                Assert.Equal(text, ConfigCrypto.Decrypt(raw));
                // A path that does not exist makes the switch exit with 1.
                Assert.Equal(1, k.Run("--encryptconfig " + k.P("missing.txt")));
            }
        }

        [Fact]
        public void K8_PreparePackageResetsTheConfig()
        {
            using (var k = new Kiosk())
            {
                // Its exit code is not checked; the run only has to fill in licence-related
                // settings such as MACHINE_CODE.
                k.Run("--lictrialinit");
                Assert.True(Settings(k).ContainsKey("MACHINE_CODE"));
                Assert.Equal(0, k.Run("--preparepackage"));
                var s = Settings(k);
                // The package reset must remove both the machine binding and the licence mode.
                Assert.False(s.ContainsKey("MACHINE_CODE") || s.ContainsKey("LIC_MODE"));
                // Expected values, in the order of the key names passed to Select: the default
                // password, flags reset to "0", empty FIRST_RUN, 60 grace days, 365 activation
                // days and empty activation dates. A missing key throws here.
                Assert.Equal(new[] { "123456", "0", "", "60", "0", "365", "", "" },
                    new[] { "PASSWORD", "PASSWORD_PROMPTED", "FIRST_RUN", "LIC_GRACE_DAYS", "ACTIVATED", "ACTIVATED_DAYS", "ACTIVATED_AT", "ACTIVATED_EXPIRE" }.Select(x => s[x]));
            }
        }

        [Fact]
        public void K11_SeedStatsWritesDemoOrdersAndSaysSo()
        {
            using (var k = new Kiosk())
            using (var p = TestUtil.Start(k.Dir, Exe, "--seedstats 2 3"))
            {
                // The switch shows a message box and does not exit until it is dismissed, so the
                // test clicks its button first.
                TestUtil.Click(TestUtil.WaitWindows(p, "演示数据", "OK"), "OK");
                Exits(p);
                // Bounds the number of generated orders for the arguments 2 and 3, and checks that
                // no order is dated before yesterday.
                Assert.InRange(Scalar(k, "SELECT COUNT(*) FROM orders"), 2, 10);
                // order_time is compared with a yyyy-MM-dd string in SQL.
                Assert.Equal(0, Scalar(k, "SELECT COUNT(*) FROM orders WHERE order_time < @p0", DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd")));
            }
        }

        [Fact]
        public void K12_ClearStatsEmptiesTheOrdersAndSaysSo()
        {
            using (var k = new Kiosk())
            {
                // Seeds exactly one order so that clearing it has something visible to remove.
                k.Run("--dbaddtest");
                Assert.Equal(1, Scalar(k, "SELECT COUNT(*) FROM orders"));
                using (var p = TestUtil.Start(k.Dir, Exe, "--clearstats"))
                {
                    // As with --seedstats, the dialog has to be dismissed before the process can
                    // exit.
                    TestUtil.Click(TestUtil.WaitWindows(p, "完成", "OK"), "OK");
                    Exits(p);
                }
                Assert.Equal(0, Scalar(k, "SELECT COUNT(*) FROM orders"));
            }
        }

        [Fact]
        public void K13_SpeakTestLogsVoicesAndResults()
        {
            using (var k = new Kiosk())
            {
                // Always expected to exit with 0; the outcome of speaking is reported only in the
                // log.
                Assert.Equal(0, k.Run("--speaktest"));
                string log = File.ReadAllText(k.P("out", "speaktest.log"));
                // No SAPI under Mono: the log says no voice was found and nothing was spoken.
                Assert.Contains("中文语音引擎: （未检测到", log);
                Assert.Contains("中文播报结果: 未播报", log);
                Assert.Contains("英文播报结果: 未播报", log);
                Assert.Contains("结论：中文播报不可用", log);
            }
        }

        [Fact]
        public void K14_TasteDemoOpensTheDialogAndLogsOkOnClose()
        {
            using (var k = new Kiosk())
            using (var p = TestUtil.Start(k.Dir, Exe, "--tastedemo"))
            {
                // Waits for the dialog to show the dish name, all four spice levels and the cancel
                // button.
                var w = TestUtil.WaitWindows(p, "宫保鸡丁", "清淡", "微辣", "中辣", "特辣", "取消");
                // The log does not exist while the dialog is still open, so it is written only
                // after a choice is made.
                Assert.False(File.Exists(k.P("out", "tastedemo.log")));
                // Picking a level closes the dialog, after which the process must exit cleanly.
                TestUtil.Click(w, "微辣");
                Exits(p);
                Assert.StartsWith("OK", File.ReadAllText(k.P("out", "tastedemo.log")));
            }
        }

        [Fact]
        public void K15_ToastDemoShowsTheDemoCartAndThePaidToast()
        {
            using (var k = new Kiosk())
            using (var p = TestUtil.Start(k.Dir, Exe, "--toastdemo"))
            {
                // The window must show the item count, the total and the paid message together.
                // The demo never exits by itself, so the finally block kills it whatever the
                // outcome.
                try { TestUtil.WaitWindows(p, "已选 4 件", "¥116.00", "支付成功 · 小票已打印，请取走小票并凭票取餐"); }
                finally { try { p.Kill(); } catch { } p.WaitForExit(); }
            }
        }

        // ---- licence guard (data/license.dat), through --lictrialinit / --licverify ----

        /// <summary>
        /// --lictrialinit on a machine with another host name: under Mono the machine code is a hash
        /// of the host name (no WMI), so this is another machine. Otherwise as TestUtil.Start.
        /// </summary>
        static void TrialOnOtherMachine(Kiosk k)
        {
            // The fake machine's shared, home and registry directories all live inside this copy
            // and are deleted with it.
            string m = k.P(".machine");
            foreach (var sub in new[] { "share", "home", "registry" }) Directory.CreateDirectory(Path.Combine(m, sub));
            // unshare -u gives the child its own host name, set to other-kiosk without touching
            // the real machine. -m with private propagation lets the bind mount put this copy's
            // share directory over /usr/share/SelfOrdering for this child only. In sh -c the first
            // path becomes $0 and the exe plus --lictrialinit become $@ for mono. Creating these
            // namespaces needs permission to do so.
            var psi = new ProcessStartInfo("unshare", "-u -m --propagation private sh -c 'hostname other-kiosk && mount --bind \"$0\" /usr/share/SelfOrdering && exec mono \"$@\"' \""
                + Path.Combine(m, "share") + "\" \"" + k.P(Exe) + "\" --lictrialinit") { UseShellExecute = false, WorkingDirectory = k.Dir };
            // HOME, the XDG directories and the Mono registry point into the fake machine, so no
            // per-user state from the real account is visible.
            psi.EnvironmentVariables["HOME"] = Path.Combine(m, "home");
            psi.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(m, "home", ".local", "share");
            psi.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(m, "home", ".config");
            psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(m, "registry");
            // The licence server address is passed on, since this launch does not go through
            // TestUtil.
            psi.EnvironmentVariables["LIC_SERVER"] = TestUtil.LicServer;
            // Allows the same 120 s as Kiosk.Run; the trial must be created successfully.
            using (var p = Process.Start(psi)) { Assert.True(p.WaitForExit(120000)); Assert.Equal(0, p.ExitCode); }
        }

        /// <summary>libfaketime (Debian package libfaketime) moves the clock of one run.</summary>
        static Dictionary<string, string> DaysAgo(int days)
        {
            // Searches each multiarch directory under /usr/lib for faketime/libfaketime.so.1 and
            // takes the first that exists.
            string lib = Directory.GetDirectories("/usr/lib", "*-linux-gnu").Select(d => Path.Combine(d, "faketime", "libfaketime.so.1")).FirstOrDefault(File.Exists);
            Assert.True(lib != null, "libfaketime is not installed");
            // Preloading the library shifts the child's clock by the FAKETIME offset. For example,
            // DaysAgo(40) gives "-40d", which makes the run see a date 40 days back.
            return new Dictionary<string, string> { { "LD_PRELOAD", lib }, { "FAKETIME", "-" + days + "d" } };
        }

        [Fact]
        public void LicenceGuardBlocksATamperedMovedOrExpiredLicence()
        {
            using (var tampered = new Kiosk())
            using (var other = new Kiosk())
            using (var moved = new Kiosk())
            using (var expired = new Kiosk())
            {
                tampered.Run("--lictrialinit");
                string f = tampered.P("data", "license.dat");
                byte[] raw = File.ReadAllBytes(f);
                // Flips the lowest bit of the middle byte: a one-bit change the licence check must
                // detect.
                raw[raw.Length / 2] ^= 1;
                // Clears attributes such as read-only, which would otherwise make WriteAllBytes
                // fail.
                File.SetAttributes(f, FileAttributes.Normal);
                File.WriteAllBytes(f, raw);
                // Exit code 2 means the licence is blocked.
                Assert.Equal(2, tampered.Run("--licverify"));
                var l = Log(tampered.P("data", "license-verify.log"));
                // Fixed order: valid, blocked, tampered.
                Assert.Equal(new[] { "False", "True", "True" }, new[] { l["valid"], l["blocked"], l["tampered"] });

                // The licence of another machine, copied onto a fresh one.
                TrialOnOtherMachine(other);
                Directory.CreateDirectory(moved.P("data"));
                // Copies a licence that was bound to the other host name into a copy that never
                // ran a trial.
                TestUtil.CopyFile(other.P("data", "license.dat"), moved.P("data", "license.dat"));
                Assert.Equal(2, moved.Run("--licverify"));
                l = Log(moved.P("data", "license-verify.log"));
                Assert.Equal(new[] { "False", "True", "True" }, new[] { l["valid"], l["blocked"], l["tampered"] });
                // The log reports both machine codes, and they must differ.
                Assert.NotEqual(l["machineCode"], l["licenseMachineCode"]);
                Assert.Contains("机器码不匹配", l["error"]);

                // A 30-day trial begun 40 days ago.
                Assert.Equal(0, expired.Run("--lictrialinit " + expired.P("init.log") + " 30", DaysAgo(40)));
                Assert.Equal("False", Log(expired.P("init.log"))["blocked"]);
                Assert.Equal(2, expired.Run("--licverify"));
                l = Log(expired.P("data", "license-verify.log"));
                // The licence file is still intact (valid True, tampered False), but it is blocked
                // because it has expired.
                Assert.Equal(new[] { "True", "True", "False" }, new[] { l["valid"], l["blocked"], l["tampered"] });
                // Expiry is the start plus 30 days: Today-40+30 = Today-10.
                Assert.Equal(DateTime.Today.AddDays(-10).ToString("yyyy-MM-dd"), l["expire"]);
                Assert.Equal("授权已到期，请续费", l["error"]);
            }
        }

        // ---- settings encryption ----

        [Fact]
        public void ConfigCryptoRoundTripsAndRefusesForeignBytes()
        {
            // Covers the empty string, plain ASCII, and multi-byte text with symbols and a CRLF.
            foreach (var s in new[] { "", "a=1", "店名=测试 ☕ ¥12.50\r\n第二行" })
            {
                byte[] raw = ConfigCrypto.Encrypt(s);
                Assert.NotNull(raw);
                Assert.Equal(s, ConfigCrypto.Decrypt(raw));
            }
            byte[] good = ConfigCrypto.Encrypt("PASSWORD=123456");
            byte[] altered = (byte[])good.Clone();
            // Alters one bit 40 bytes before the end; decryption must reject the changed bytes
            // rather than return altered text.
            altered[good.Length - 40] ^= 1;
            Assert.ThrowsAny<CryptographicException>(() => ConfigCrypto.Decrypt(altered));
            // Bytes that ConfigCrypto did not produce, even long plain text, must raise a
            // CryptographicException instead of being returned.
            Assert.ThrowsAny<CryptographicException>(() => ConfigCrypto.Decrypt(Encoding.UTF8.GetBytes("PASSWORD=123456 plain text, not ours at all, more than 68 bytes long")));
            // Input of only three bytes must also throw rather than decrypt.
            Assert.ThrowsAny<CryptographicException>(() => ConfigCrypto.Decrypt(new byte[3]));
        }

        // ---- queue: status changes and call times (data/ beside the test assembly) ----

        static OrderRec Order(string no) { return LocalDb.LoadOrders().Single(o => o.No == no); }

        [Fact]
        public void QueueStatusStampsReadyCalledAndPickedTimes()
        {
            // A Guid makes the order numbers unique, because this test writes to a shared database
            // that is not reset between runs.
            string no = "QTEST" + Guid.NewGuid().ToString("N");
            string cancelled = no + "C";
            var items = new List<ReceiptItem> { new ReceiptItem { Name = "叫号测试菜", Price = 1, Qty = 1 } };
            // Records one paid order with pickup number Q001, and a second one below that is
            // cancelled later.
            Assert.True(Stats.Record(no, DateTime.Now, "T1", "现金", items, "Q001"));
            Assert.True(Stats.Record(cancelled, DateTime.Now, "T1", "现金", items, "Q002"));
            // A newly recorded order starts in the Waiting status.
            Assert.Equal(QueueService.Waiting, Order(no).Status);
            // Re-calling is refused before the order is ready.
            Assert.False(QueueService.TouchCalledAt(no));

            Assert.True(QueueService.UpdateStatus(no, QueueService.Making));
            // Moving to Making does not stamp a call time.
            Assert.Equal(DateTime.MinValue, Order(no).CalledAt);

            Assert.True(QueueService.UpdateStatus(no, QueueService.Ready));
            var ready = Order(no);
            Assert.NotEqual(DateTime.MinValue, ready.CalledAt);
            // Becoming Ready stamps the ready time and the first call time with the same value.
            Assert.Equal(ready.ReadyAt, ready.CalledAt);
            // A short pause so that the re-call time is strictly later than the first call.
            Thread.Sleep(20);
            Assert.True(QueueService.TouchCalledAt(no));
            var recalled = Order(no);
            Assert.True(recalled.CalledAt > ready.CalledAt);
            // A re-call moves only CalledAt; ReadyAt keeps its first value.
            Assert.Equal(ready.ReadyAt, recalled.ReadyAt);

            Assert.True(QueueService.UpdateStatus(no, QueueService.Picked));
            Assert.True(QueueService.UpdateStatus(cancelled, QueueService.Cancelled));
            // Picking up stamps PickedAt.
            Assert.NotEqual(DateTime.MinValue, Order(no).PickedAt);
            // After pick-up, re-calling is refused again.
            Assert.False(QueueService.TouchCalledAt(no));
            // Neither picked nor cancelled orders appear in today's queue.
            Assert.DoesNotContain(QueueService.TodayQueue(), o => o.No == no || o.No == cancelled);
        }
    }
}
