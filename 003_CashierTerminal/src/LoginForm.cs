/*
 * Collects a server address, cashier account and password, then logs in through CashierApi. On
 * success it exposes the API instance and the state dictionary it returned, and sets DialogResult
 * to OK only on that path. The server field is prefilled from cashier.ini beside the executable
 * and can be replaced by a LAN scan. It is written back only after a successful login. Scan
 * results and all errors share the single red label.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace CashierTerminal {
internal sealed class LoginForm : Form {
    private readonly TextBox _server;
    private readonly TextBox _user;
    private readonly TextBox _password;
    private readonly Label _error;
    private readonly Button _login;
    public CashierApi Api { get; private set; }
    public System.Collections.Generic.Dictionary<string, object> LoginState { get; private set; }

    public LoginForm() {
        Text = "前台收银登录";
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(640, 500);
        MinimumSize = new Size(640, 500);
        MaximizeBox = false;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        BackColor = CashierTheme.Page;
        Font = new Font("Microsoft YaHei UI", 14, FontStyle.Regular, GraphicsUnit.Pixel);
        var title = new Panel { Dock = DockStyle.Top, Height = 105, BackColor = CashierTheme.Red };
        Controls.Add(title);
        var logo = new Label { Text = "前台收银终端", ForeColor = Color.White, Font = new Font("Microsoft YaHei UI", 28, FontStyle.Bold, GraphicsUnit.Pixel), AutoSize = true, Location = new Point(30, 24) };
        title.Controls.Add(logo);
        var sub = new Label { Text = "LAN CASHIER · 同一门店数据库", ForeColor = Color.FromArgb(255, 225, 225), Font = new Font("Microsoft YaHei UI", 13, FontStyle.Regular, GraphicsUnit.Pixel), AutoSize = true, Location = new Point(33, 65) };
        title.Controls.Add(sub);
        var card = new Panel { Left = 55, Top = 135, Width = 530, Height = 325, BackColor = Color.White };
        Controls.Add(card);
        AddLabel(card, "终端服务器地址", 28, 22); _server = AddText(card, 28, 48, 420, LoadServer());
        var scan = new Button { Text = "扫描", Left = 455, Top = 48, Width = 50, Height = 36, Font = new Font("Microsoft YaHei UI", 14, FontStyle.Regular, GraphicsUnit.Pixel) };
        scan.Click += delegate { ScanServer(); };
        card.Controls.Add(scan);
        AddLabel(card, "收银员账号", 28, 105); _user = AddText(card, 28, 131, 100 + 377, "");
        AddLabel(card, "密码", 28, 188); _password = AddText(card, 28, 214, 100 + 377, ""); _password.UseSystemPasswordChar = true;
        _error = new Label { Left = 30, Top = 260, Width = 470, Height = 25, ForeColor = Color.FromArgb(198, 40, 40), Font = new Font("Microsoft YaHei UI", 13, FontStyle.Regular, GraphicsUnit.Pixel) };
        card.Controls.Add(_error);
        _login = new Button { Text = "登录收银端", Left = 28, Top = 285, Width = 477, Height = 44, BackColor = CashierTheme.Red, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Microsoft YaHei UI", 16, FontStyle.Bold, GraphicsUnit.Pixel) };
        _login.FlatAppearance.BorderSize = 0;
        _login.Click += delegate { DoLogin(); };
        card.Controls.Add(_login);
        // Pressing Enter in any field triggers DoLogin through the login button.
        AcceptButton = _login;
        Shown += delegate { CashierLocalization.Apply(this); };
    }

    private static void AddLabel(Control parent, string text, int x, int y) {
        var l = new Label { Text = text, Left = x, Top = y, AutoSize = true, ForeColor = Color.FromArgb(100, 107, 119), Font = new Font("Microsoft YaHei UI", 13, FontStyle.Regular, GraphicsUnit.Pixel) };
        parent.Controls.Add(l);
    }
    private static TextBox AddText(Control parent, int x, int y, int width, string text) {
        var t = new TextBox { Left = x, Top = y, Width = width, Text = text, Font = new Font("Microsoft YaHei UI", 15, FontStyle.Regular, GraphicsUnit.Pixel) };
        parent.Controls.Add(t); return t;
    }
    /// <summary>
    /// The settings file sits beside the executable, not in a per-user folder.
    /// </summary>
    private static string SettingsFile { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cashier.ini"); } }
    private static string LoadServer() {
        try { if (File.Exists(SettingsFile)) foreach (string line in File.ReadAllLines(SettingsFile)) if (line.StartsWith("server=")) return line.Substring(7); } catch { }
        return "http://127.0.0.1:8080";
    }
    /// <summary>
    /// Overwrites the whole file with this single line, and write failures are ignored.
    /// </summary>
    private void SaveServer(string url) { try { File.WriteAllText(SettingsFile, "server=" + url + "\r\n"); } catch { } }
    private void ScanServer() {
        _server.Text = "正在扫描局域网...";
        // Repaints the placeholder text before Discover blocks the UI thread for the scan.
        Application.DoEvents();
        string found = CashierApi.Discover();
        // When nothing is found, the field resets to the local default and the label asks for a
        // manual IP.
        _server.Text = String.IsNullOrEmpty(found) ? "http://127.0.0.1:8080" : found;
        if (String.IsNullOrEmpty(found)) _error.Text = "未发现终端服务器，请手动输入 IP"; else _error.Text = "已发现：" + found;
    }
    private void DoLogin() {
        _error.Text = "";
        string server = CashierApi.Normalize(_server.Text);
        // An address that Normalize reduces to empty stops the login before any request is made.
        if (server.Length == 0) { _error.Text = "请输入终端服务器地址"; return; }
        // Disabling the button blocks a second click while the request runs. DoEvents repaints the
        // "connecting" text first.
        _login.Enabled = false; _login.Text = "正在连接..."; Application.DoEvents();
        try {
            CashierApi api = new CashierApi(server);
            var response = api.Login(_user.Text.Trim(), _password.Text);
            // When the response's "ok" is false, its "msg" is shown and the dialog stays open. The
            // finally block still restores the button.
            if (!CashierApi.Bool(response, "ok")) { _error.Text = CashierApi.Str(response, "msg"); return; }
            // Api and LoginState are assigned before DialogResult and Close, so a caller reading
            // them after ShowDialog returns OK finds them set. The user name is trimmed, but the
            // password is not.
            Api = api; LoginState = api.State(); SaveServer(server); DialogResult = DialogResult.OK; Close();
        } catch (Exception ex) { _error.Text = ex.Message; } finally { _login.Enabled = true; _login.Text = "登录收银端"; }
    }
}
}
