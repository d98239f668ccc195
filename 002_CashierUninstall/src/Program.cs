/*
 * Uninstalls the cashier terminal from the folder this program runs in. It asks for confirmation
 * unless the first argument is /S, then ends any CashierTerminal processes started from that
 * folder. It copies cashier.ini to two hidden locations outside the folder, removes matching
 * shortcuts and the uninstall registry key, and finally hands deletion of the folder to a
 * temporary batch script that runs after this process exits.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace CashierUninstall
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            // BaseDirectory ends with a backslash, for example "C:\Cashier\" becomes "C:\Cashier",
            // so it matches the process directories compared below and gives rmdir a clean path.
            var dir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
            bool silent = args.Length > 0 && args[0].Equals("/S", StringComparison.OrdinalIgnoreCase);
            if (!silent && MessageBox.Show(
                "确定卸载前台收银端吗？\r\n\r\n安装目录：" + dir + "\r\n\r\n将删除程序文件，但会保留打印机配置镜像。下次安装会自动恢复打印机设置。",
                "卸载前台收银端", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            {
                return;
            }

            foreach (var name in new[] { "CashierTerminal" })
            {
                foreach (var p in Process.GetProcessesByName(name))
                {
                    try
                    {
                        string path = null;
                        // MainModule can throw when the process cannot be inspected; path then
                        // stays null and that process is skipped rather than killed.
                        try { path = p.MainModule.FileName; } catch { }
                        if (string.IsNullOrEmpty(path)) { continue; }
                        var pDir = Path.GetDirectoryName(path).TrimEnd('\\');
                        // Only instances started from this install folder are killed, so copies
                        // running from another folder keep running.
                        if (!string.Equals(pDir, dir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) { continue; }
                        p.Kill();
                        // The wait lets the killed process release its files before the folder is
                        // deleted later.
                        p.WaitForExit(3000);
                    }
                    catch { }
                }
            }

            // 无条件镜像打印机配置（卸载/重装/升级后都能恢复）
            PreservePrinterConfig(dir);

            RemoveShortcuts(Path.Combine(dir, "CashierTerminal.exe"));
            RemoveRegistry();

            // The GUID makes the script name unique. Keeping it in the temp folder lets it survive
            // deleting the install folder and then delete itself.
            string cleanup = Path.Combine(Path.GetTempPath(), "kiosk_uninstall_" + Guid.NewGuid().ToString("N") + ".cmd");
            // ping with three echoes pauses about two seconds, so this process, which runs from
            // dir, can exit first. % is doubled because cmd would otherwise expand it as a
            // variable reference.
            string script = "@echo off\r\nping 127.0.0.1 -n 3 >nul\r\nrmdir /s /q \"" + dir.Replace("%", "%%") + "\"\r\ndel /f /q \"" + cleanup.Replace("%", "%%") + "\" >nul 2>nul\r\n";
            File.WriteAllText(cleanup, script, Encoding.Default);
            var psi = new ProcessStartInfo("cmd.exe", "/c \"" + cleanup + "\"");
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            // The script is not waited on; Main returns right away so the install folder is no
            // longer held open.
            Process.Start(psi);
            if (!silent)
            {
                MessageBox.Show("卸载程序已启动。程序文件将删除，但打印机配置已保存，重新安装后会自动恢复。", "卸载", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// If cashier.ini is missing, nothing is written. Each target is written in its own try, so
        /// failing on one location does not stop the other.
        /// </summary>
        private static void PreservePrinterConfig(string dir)
        {
            try
            {
                var src = Path.Combine(dir, "cashier.ini");
                if (!File.Exists(src)) { return; }   // 从未配置过打印机就不留任何TUI文件
                string text = File.ReadAllText(src);
                // 位置1：当前用户隐藏数据目录；位置2：公共ProgramData隐藏目录。
                // 不再留在安装目录里，也不使用Registry。
                string[] targets = new[]
                {
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "SelfOrdering", "CashierTerminal", "cashier-printer.ini"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                        "SelfOrdering", "cashier-printer.ini")
                };
                foreach (var path in targets)
                {
                    try
                    {
                        var d = Path.GetDirectoryName(path);
                        Directory.CreateDirectory(d);
                        // A copy left by an earlier run is read-only, and WriteAllText would throw
                        // on it, so its attributes are reset first.
                        if (File.Exists(path)) { File.SetAttributes(path, FileAttributes.Normal); }
                        File.WriteAllText(path, text, new UTF8Encoding(false));   // 无BOM，保真
                        File.SetAttributes(path, FileAttributes.ReadOnly | FileAttributes.Hidden);
                    }
                    catch { }
                }
            }
            catch { }
        }

        private static void RemoveRegistry()
        {
            try
            {
                // Passing false means an absent key raises no error.
                Registry.CurrentUser.DeleteSubKeyTree("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\CashierTerminal", false);
            }
            catch { }
        }

        private static void RemoveShortcuts(string exe)
        {
            try
            {
                var shellType = Type.GetTypeFromProgID("WScript.Shell");
                if (shellType == null) { return; }
                var shell = Activator.CreateInstance(shellType);
                string[] dirs = new[] { Environment.GetFolderPath(Environment.SpecialFolder.Desktop), Environment.GetFolderPath(Environment.SpecialFolder.Startup), Environment.GetFolderPath(Environment.SpecialFolder.Programs) };
                foreach (var d in dirs)
                {
                    if (!Directory.Exists(d)) { continue; }
                    // AllDirectories includes subfolders of the Start Menu programs folder.
                    foreach (var file in Directory.GetFiles(d, "*.lnk", SearchOption.AllDirectories))
                    {
                        try
                        {
                            var shortcut = shellType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { file });
                            var target = shortcut.GetType().InvokeMember("TargetPath", BindingFlags.GetProperty, null, shortcut, null);
                            string targetText = Convert.ToString(target);
                            // Convert.ToString turns a null target into an empty string, so
                            // IndexOf returns -1 and nothing is deleted. Any target containing the
                            // exe name matches, whatever folder it points to.
                            if (targetText.IndexOf("CashierTerminal.exe", StringComparison.OrdinalIgnoreCase) >= 0) { File.Delete(file); }
                        }
                        catch { }
                    }
                }
            }
            catch { }
        }
    }
}
