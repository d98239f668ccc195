/*
 * Shows a borderless, rounded modal summary after a payment: a red header with a check seal and
 * close button, the pickup number and the total in large type, a card with order number, payment
 * method and completion time, and a print-status panel. The panel's colours and text depend only
 * on whether printError is empty. Callers use only the static ShowResult, which builds, shows and
 * disposes the form. Both buttons simply close it. Visible texts go through CashierLocalization
 * once the form is first shown.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace CashierTerminal {
internal sealed class CheckoutSuccessForm : Form {
    /// <summary>
    /// Blocks until the dialog closes, and the using block then disposes the form and its controls.
    /// All strings are displayed as given, and total only gets a yuan sign prefixed, with no
    /// formatting here.
    /// </summary>
    public static void ShowResult(IWin32Window owner, string orderNo, string pickupNo, string total, string pay, string printError) {
        using (var f = new CheckoutSuccessForm(orderNo, pickupNo, total, pay, printError)) {
            f.ShowDialog(owner);
        }
    }
    private CheckoutSuccessForm(string orderNo, string pickupNo, string total, string pay, string printError) {
        Text = "收款成功";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(760, 692);
        FormBorderStyle = FormBorderStyle.None;
        BackColor = Color.FromArgb(244, 246, 250);
        Font = CashierTheme.Font(14);
        // UserPaint with AllPaintingInWmPaint and OptimizedDoubleBuffer paints the custom form
        // surface in one buffered pass, which avoids flicker behind the rounded child panels.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        // Clips the window to a rectangle with corners of radius 24. Width and Height equal the
        // client size because the form has no border. If building the path or region throws, the
        // error is swallowed and the form stays rectangular.
        try { using (var path = UiDraw.RoundRect(new Rectangle(0, 0, Width, Height), 24)) Region = new Region(path); } catch { }
        var header = new Panel { Dock = DockStyle.Top, Height = 150, BackColor = CashierTheme.Red };
        Controls.Add(header);
        var seal = new RoundedPanel { Left = 34, Top = 28, Width = 92, Height = 92, Radius = 46, FillColor = Color.White, BorderColor = Color.White };
        header.Controls.Add(seal);
        var mark = new Label { Text = "✓", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = CashierTheme.Green, BackColor = Color.Transparent, Font = new Font("Segoe UI Symbol", 44, FontStyle.Bold, GraphicsUnit.Pixel) };
        seal.Controls.Add(mark);
        var title = new Label { Text = "收款成功", ForeColor = Color.White, BackColor = Color.Transparent, Font = CashierTheme.Font(32, FontStyle.Bold), AutoSize = true, Location = new Point(150, 32) };
        header.Controls.Add(title);
        var sub = new Label { Text = "PAYMENT SUCCESSFUL", ForeColor = Color.FromArgb(255, 218, 218), BackColor = Color.Transparent, Font = CashierTheme.Font(11, FontStyle.Bold), AutoSize = true, Location = new Point(154, 79) };
        header.Controls.Add(sub);
        // Left 706 plus Width 38 puts the close button's right edge 16 pixels inside the 760-wide
        // form.
        var closeSuccess = new RoundedButton { Text = "×", Width = 38, Height = 34, Left = 706, Top = 14, BaseColor = Color.FromArgb(180, 0, 2), HoverColor = Color.FromArgb(140, 0, 2), TextColor = Color.White, Radius = 9, Font = CashierTheme.Font(18, FontStyle.Bold) };
        closeSuccess.Click += delegate { Close(); };
        header.Controls.Add(closeSuccess);
        var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(34, 20, 34, 18) };
        Controls.Add(body);
        // Docking lays out controls from the back of the z-order. Bringing the Fill body to the
        // front makes it dock last, so it fills only the space below the 150-pixel header. Without
        // this step it would take the whole client area and the header would overlap it.
        body.BringToFront();
        var pickupHint = new Label { Text = "请取餐号", ForeColor = CashierTheme.Sub, Font = CashierTheme.Font(16), AutoSize = true, Location = new Point(34, 18) };
        body.Controls.Add(pickupHint);
        var pickup = new Label { Text = pickupNo, ForeColor = CashierTheme.Green, Font = CashierTheme.Font(70, FontStyle.Bold), AutoSize = true, Location = new Point(30, 42) };
        body.Controls.Add(pickup);
        var totalCaption = new Label { Text = "实收金额", ForeColor = CashierTheme.Sub, Font = CashierTheme.Font(14), AutoSize = true, Location = new Point(434, 44) };
        body.Controls.Add(totalCaption);
        var totalLabel = new Label { Text = "¥" + total, ForeColor = CashierTheme.Red, Font = CashierTheme.Font(38, FontStyle.Bold), AutoSize = true, Location = new Point(428, 68) };
        body.Controls.Add(totalLabel);
        var info = new RoundedPanel { Left = 34, Top = 175, Width = 692, Height = 150, Radius = 18, FillColor = Color.White, BorderColor = CashierTheme.Line };
        body.Controls.Add(info);
        var orderCaption = new Label { Text = "订单号", Left = 24, Top = 22, AutoSize = true, ForeColor = CashierTheme.Sub, Font = CashierTheme.Font(12) }; info.Controls.Add(orderCaption);
        var orderLabel = new Label { Text = orderNo, Left = 24, Top = 46, AutoSize = true, ForeColor = CashierTheme.Text, Font = CashierTheme.Font(17, FontStyle.Bold) }; info.Controls.Add(orderLabel);
        var payCaption = new Label { Text = "支付方式", Left = 24, Top = 86, AutoSize = true, ForeColor = CashierTheme.Sub, Font = CashierTheme.Font(12) }; info.Controls.Add(payCaption);
        var payLabel = new Label { Text = pay, Left = 24, Top = 108, AutoSize = true, ForeColor = CashierTheme.Text, Font = CashierTheme.Font(17, FontStyle.Bold) }; info.Controls.Add(payLabel);
        var timeCaption = new Label { Text = "完成时间", Left = 360, Top = 22, AutoSize = true, ForeColor = CashierTheme.Sub, Font = CashierTheme.Font(12) }; info.Controls.Add(timeCaption);
        // Uses the local clock at the moment the form is built, not a time supplied by the caller.
        var timeLabel = new Label { Text = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), Left = 360, Top = 46, AutoSize = true, ForeColor = CashierTheme.Text, Font = CashierTheme.Font(15) }; info.Controls.Add(timeLabel);
        // A null or empty printError selects the green success style. Any other value selects the
        // amber warning style, and the printError text itself is shown in printText.
        var printPanel = new RoundedPanel { Left = 34, Top = 345, Width = 692, Height = 92, Radius = 14, FillColor = string.IsNullOrEmpty(printError) ? Color.FromArgb(235, 255, 244) : Color.FromArgb(255, 247, 230), BorderColor = string.IsNullOrEmpty(printError) ? Color.FromArgb(180, 238, 202) : Color.FromArgb(245, 205, 130) };
        body.Controls.Add(printPanel);
        var printTitle = new Label { Text = string.IsNullOrEmpty(printError) ? "打印成功" : "收款成功，但小票打印失败", Left = 22, Top = 13, AutoSize = true, ForeColor = string.IsNullOrEmpty(printError) ? CashierTheme.Green : Color.FromArgb(180, 105, 0), Font = CashierTheme.Font(15, FontStyle.Bold) };
        printPanel.Controls.Add(printTitle);
        // The fixed 640 by 38 box wraps a long printError onto about two lines at this font, and
        // text beyond that is clipped.
        var printText = new Label { Text = string.IsNullOrEmpty(printError) ? "厨房单和顾客小票已发送" : printError, Left = 22, Top = 42, Width = 640, Height = 38, ForeColor = CashierTheme.Sub, Font = CashierTheme.Font(11) };
        printPanel.Controls.Add(printText);
        var close = new RoundedButton { Text = "继续收银", Left = 34, Top = 466, Width = 692, Height = 58, BaseColor = CashierTheme.Red, HoverColor = CashierTheme.RedDark, TextColor = Color.White, Font = CashierTheme.Font(18, FontStyle.Bold), Radius = 14 };
        close.Click += delegate { Close(); };
        body.Controls.Add(close);
        // Localization runs on Shown, after every control exists, so it can reach all the labels.
        // It runs on each Shown event, which for this modal form is once.
        Shown += delegate { CashierLocalization.Apply(this); };
    }
}
}
