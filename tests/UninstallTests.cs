/*
 * Runs the uninstaller silently from a temporary copy of its build output, with its own home
 * folder, then checks that the printer settings were mirrored under that home and that the copied
 * folder was removed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;

namespace Tests
{
    public class UninstallTests
    {
        [Fact]
        public void SilentUninstallMirrorsPrinterConfigAndDeletesFolder()
        {
            string dir = TestUtil.CopyOutput("002_CashierUninstall");
            string home = dir + "_home";
            Directory.CreateDirectory(home);
            File.WriteAllText(Path.Combine(dir, "cashier.ini"), "server=http://127.0.0.1:8080\r\nprinter=127.0.0.1:9100\r\n");
            // Start applies these after its own variables, so this HOME and XDG_DATA_HOME replace
            // the .machine ones, and the stubs folder is searched first on PATH.
            var env = new Dictionary<string, string>
            {
                { "HOME", home }, { "XDG_DATA_HOME", Path.Combine(home, ".local", "share") },
                { "PATH", Path.Combine(TestUtil.Root, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH") }
            };

            Assert.Equal(0, TestUtil.Run(dir, "CashierUninstall.exe", "/S", 30000, env));

            string mirror = Path.Combine(home, ".local", "share", "SelfOrdering", "CashierTerminal", "cashier-printer.ini");
            Assert.Equal("server=http://127.0.0.1:8080\r\nprinter=127.0.0.1:9100\r\n", File.ReadAllText(mirror));
            // Polls for up to 10 s (100 × 100 ms) for the folder to disappear.
            for (int i = 0; i < 100 && Directory.Exists(dir); i++) Thread.Sleep(100);
            Assert.False(Directory.Exists(dir));
        }
    }
}
