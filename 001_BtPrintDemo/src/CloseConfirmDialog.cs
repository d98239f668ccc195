/*
 * Shows a borderless confirmation dialog with a red header, a two-line tip and two rounded
 * buttons, and reports through Ask whether the user confirmed. Ask creates the dialog, shows it
 * modally over the owner and disposes it. Each button sets DialogResult before closing, so only
 * the confirm button makes Ask return true, and any other result returns false.
 */
using System.Drawing;
using System.Windows.Forms;

namespace BtPrintDemo
{
    internal sealed class CloseConfirmDialog : Form
    {
        /// <summary>
        /// Returns true only when ShowDialog ends with DialogResult.OK, which only the confirm
        /// button sets.
        /// </summary>
        public static bool Ask(IWin32Window owner)
        {
            // The using block disposes the form after ShowDialog returns, because a form shown
            // with ShowDialog is hidden, not disposed, when it closes.
            using (var d = new CloseConfirmDialog())
                return d.ShowDialog(owner) == DialogResult.OK;
        }

        /// <summary>
        /// The constructor is private, so instances are created only through Ask.
        /// </summary>
        private CloseConfirmDialog()
        {
            Text = "确认关闭";
            // With no border there is no system title bar or close box, so the two buttons are the
            // built-in ways to answer, and OnPaint draws the outline instead.
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            TopMost = true;
            BackColor = Color.White;
            ClientSize = new Size(520, 320);

            // The header is docked to the top and is 92 px tall. The title sits at y 18 with
            // height 56, so it ends at 74, inside the header.
            var head = new Panel { Dock = DockStyle.Top, Height = 92, BackColor = Palette.Red };
            Controls.Add(head);

            var title = new Label
            {
                Text = Loc.Disp("确认关闭自助点餐软件？"),
                Font = new Font("Microsoft YaHei UI", 26f, FontStyle.Bold, GraphicsUnit.Pixel),
                ForeColor = Color.White,
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleLeft,
                Location = new Point(24, 18),
                Size = new Size(472, 56)
            };
            head.Controls.Add(title);

            // The tip starts at y 116, below the header's bottom edge at 92, and ends at 196,
            // above the buttons at y 224.
            var tip = new Label
            {
                Text = Loc.Disp("关闭后顾客将无法继续点餐。\n只有确认需要停止营业时才关闭软件。"),
                Font = new Font("Microsoft YaHei UI", 18f, FontStyle.Regular, GraphicsUnit.Pixel),
                ForeColor = Palette.Text,
                AutoSize = false,
                Location = new Point(28, 116),
                Size = new Size(464, 80)
            };
            Controls.Add(tip);

            // Both buttons are 210 px wide, at x 28 and x 282. That leaves a 44 px gap between
            // them and a 28 px right margin in the 520 px client width (282 + 210 = 492).
            var btnCancel = new RoundButton(Loc.Disp("取消"), 1f)
            {
                Font = new Font("Microsoft YaHei UI", 20f, FontStyle.Bold, GraphicsUnit.Pixel),
                BaseColor = Color.White,
                TextColor = Palette.Text,
                BorderColor = Palette.Line,
                Radius = 12,
                Size = new Size(210, 62),
                Location = new Point(28, 224)
            };
            // Setting Cancel here makes ShowDialog return Cancel, so Ask returns false.
            btnCancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(btnCancel);

            var btnOk = new RoundButton(Loc.Disp("确认关闭"), 1f)
            {
                Font = new Font("Microsoft YaHei UI", 20f, FontStyle.Bold, GraphicsUnit.Pixel),
                BaseColor = Palette.Red,
                TextColor = Color.White,
                Radius = 12,
                Size = new Size(210, 62),
                Location = new Point(282, 224)
            };
            btnOk.Click += (s, e) => { DialogResult = DialogResult.OK; Close(); };
            Controls.Add(btnOk);
            // With no CancelButton, the Escape key is not mapped to either button.
            CancelButton = null;
        }

        /// <summary>
        /// DrawRectangle with a 1 px pen covers width + 1 pixels, so subtracting 1 keeps the right
        /// and bottom edges of the frame inside the form.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (var p = new Pen(Palette.Line, 1))
                e.Graphics.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
        }
    }
}
