/*
 * Sets up crash logging, then starts the cashier. An environment-driven layout test can bypass the
 * login dialog, and otherwise the normal login leads into CashierForm.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace CashierTerminal {
internal static class Program {
    [STAThread]
    private static void Main() {
        // CatchException sends UI-thread exceptions to ThreadException instead of ending the
        // process.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += delegate(object s, ThreadExceptionEventArgs e) { LogException(e.Exception); };
        AppDomain.CurrentDomain.UnhandledException += delegate(object s, UnhandledExceptionEventArgs e) { LogException(e.ExceptionObject as Exception); };
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        string layoutTest = System.Environment.GetEnvironmentVariable("CASHIER_LAYOUT_TEST") ?? "";
        // The test path runs only when the variable starts with "1366x768", ignoring case. It logs
        // in with fixed credentials against the local server. If that login is not ok, execution
        // falls through to the normal login dialog.
        if (layoutTest.StartsWith("1366x768", StringComparison.OrdinalIgnoreCase)) {
            CashierApi api = new CashierApi("http://127.0.0.1:8080");
            var loginTest = api.Login("admin", "123456");
            if (CashierApi.Bool(loginTest, "ok")) {
                var stateTest = api.State();
                var testMain = new CashierForm(api, stateTest);
                if (layoutTest.IndexOf("printer", StringComparison.OrdinalIgnoreCase) >= 0) {
                    testMain.Shown += delegate {
                        // BeginInvoke defers opening the printer settings until the Shown handler
                        // has returned.
                        testMain.BeginInvoke(new Action(delegate { testMain.OpenPrinterSettingsForTest(); }));
                    };
                }
                Application.Run(testMain);
                return;
            }
        }
        try {
        using (var login = new LoginForm()) {
            // Closing or cancelling the login exits without opening the main window.
            if (login.ShowDialog() != DialogResult.OK) return;
            var main = new CashierForm(login.Api, login.LoginState);
            Application.Run(main);
        }
        } catch (Exception ex) {
            LogException(ex);
        }
    }
    private static void LogException(Exception ex) {
        try {
            System.IO.File.AppendAllText(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cashier-error.log"),
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\r\n" + (ex == null ? "unknown" : ex.ToString()) + "\r\n\r\n");
            // The log entry is written before the box is shown. Any failure, including a failed
            // file write, is swallowed, and a failed write also skips the message box.
            MessageBox.Show(ex == null ? "未知错误" : ex.Message, "收银端错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        } catch { }
    }
}
}
