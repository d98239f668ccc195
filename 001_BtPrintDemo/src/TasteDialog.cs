/*
 * Shows a borderless modal picker with one rounded button per taste, laid out in a grid sized to
 * the list, plus a cancel button as wide as the grid. Clicking a taste stores it in SelectedTaste,
 * sets DialogResult to OK and closes the dialog. Cancel sets Cancel and leaves SelectedTaste
 * empty.
 */
using System.Drawing;
using System.Windows.Forms;

namespace BtPrintDemo
{
    /// <summary>餐饮点餐专用：选择口味的弹窗。</summary>
    public sealed class TasteDialog : Form
    {
        /// <summary>
        /// Stays empty unless a taste button is clicked.
        /// </summary>
        public string SelectedTaste = "";

        public TasteDialog(string dishName, string priceText, string[] tastes)
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.White;
            // Scaling is off, so the pixel sizes computed below are used exactly as given.
            AutoScaleMode = AutoScaleMode.None;
            ShowInTaskbar = false;

            // Up to 4 tastes use 2 columns and more use 3, and rows is the rounded-up quotient.
            // For example, 5 tastes give 3 columns and (5 + 2) / 3 = 2 rows.
            int cols = tastes.Length <= 4 ? 2 : 3;
            int rows = (tastes.Length + cols - 1) / cols;
            int bw = 200, bh = 84, gap = 14;
            // The width adds a 28 px margin on each side. For example, 3 columns give 600 + 28 +
            // 56 = 684.
            int w = cols * bw + (cols - 1) * gap + 56;
            // The height adds 150 above the grid and 110 below it. For example, 2 rows give 150 +
            // 168 + 14 + 110 = 442.
            int h = 150 + rows * bh + (rows - 1) * gap + 110;
            ClientSize = new Size(w, h);

            var head = new Panel { Dock = DockStyle.Top, Height = 108, BackColor = Palette.Red };
            Controls.Add(head);
            var lb1 = new Label
            {
                Text = dishName,
                Font = new Font("Microsoft YaHei UI", 30f, FontStyle.Bold, GraphicsUnit.Pixel),
                ForeColor = Color.White,
                AutoSize = true,
                Location = new Point(26, 20)
            };
            head.Controls.Add(lb1);
            var lb2 = new Label
            {
                Text = Loc.Disp("请选择口味"),
                Font = new Font("Microsoft YaHei UI", 20f, FontStyle.Regular, GraphicsUnit.Pixel),
                ForeColor = Color.FromArgb(255, 220, 220),
                AutoSize = true,
                Location = new Point(28, 64)
            };
            head.Controls.Add(lb2);

            for (int i = 0; i < tastes.Length; i++)
            {
                // Each iteration copies the taste into its own local, so each click lambda
                // captures its own value rather than the loop variable i, which all iterations
                // share.
                string taste = tastes[i];
                // Cells run left to right, then down, from (28, 130) below the 108 px header. For
                // example, i = 4 with 3 columns lands at (28 + 214, 130 + 98) = (242, 228).
                var b = new RoundButton(taste, 1f)
                {
                    Font = new Font("Microsoft YaHei UI", 28f, FontStyle.Bold, GraphicsUnit.Pixel),
                    BaseColor = Color.FromArgb(248, 249, 251),
                    TextColor = Palette.Text,
                    BorderColor = Palette.Line,
                    Radius = 14,
                    Size = new Size(bw, bh),
                    Location = new Point(28 + (i % cols) * (bw + gap), 130 + (i / cols) * (bh + gap))
                };
                b.Click += (s, e) => { SelectedTaste = taste; DialogResult = DialogResult.OK; Close(); };
                Controls.Add(b);
            }

            // The cancel button sits 18 px below the last row. With 2 rows that is 130 + 168 + 14
            // + 18 = 330, and it ends at 392, inside the 442 px height.
            int cy = 130 + rows * bh + (rows - 1) * gap + 18;
            var btnCancel = new RoundButton(Loc.Disp("取消"), 1f)
            {
                Font = new Font("Microsoft YaHei UI", 22f, FontStyle.Bold, GraphicsUnit.Pixel),
                BaseColor = Color.White, TextColor = Palette.TextSub,
                BorderColor = Palette.Line, Radius = 12,
                Size = new Size(cols * bw + (cols - 1) * gap, 62),
                Location = new Point(28, cy)
            };
            btnCancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(btnCancel);
        }

        /// <summary>
        /// The border-less form gets a 1 px frame, pulled in by one pixel so the right and bottom
        /// edges stay visible.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (var p = new Pen(Palette.Line, 1))
                e.Graphics.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
        }
    }
}
