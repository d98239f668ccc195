/*
 * Builds the receipt-template settings page: one card of inputs and checkboxes for the customer
 * receipt, one for the kitchen ticket, plus save and reload buttons and a status label. The
 * controls are kept in the _rc* fields. LoadRcptIntoUi copies a ReceiptConfig into those fields,
 * and ReadRcptFromUi copies them back into a new ReceiptConfig. Saving runs ReadRcptFromUi and
 * then ReceiptConfig.Save, and reports the result in _lblRcptMsg. Reloading runs
 * ReceiptConfig.Load and then LoadRcptIntoUi. The fields must be assigned before LoadRcptIntoUi
 * fills them, so the initial load is the last step of BuildRcptPanel.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace BtPrintDemo
{
    public sealed partial class MainForm
    {
        // ==================== 小票模板 ====================
        private Panel BuildRcptPanel()
        {
            // The outer panel starts hidden and scrolls; its scroll range comes from the
            // fixed-height content panel docked inside it, whose lowest control, the tip at
            // S(1150) with height S(110), must stay within S(1500).
            var pnl = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0), BackColor = Palette.Page, Visible = false, AutoScroll = true };

            var content = new Panel { Dock = DockStyle.Top, Height = S(1500), BackColor = Palette.Page };
            pnl.Controls.Add(content);

            int left = S(28);
            int rightX = S(552);
            int cardW = S(500);

            content.Controls.Add(MkCard(left, S(24), cardW, S(880)));
            // MkCard's result is read back as the last control of content, which relies on Add
            // appending at the end; adding anything between these two lines would pick up the
            // wrong control.
            var card = (Panel)content.Controls[content.Controls.Count - 1];
            card.Controls.Add(MkH("顾客小票（终端机上的那张）", S(20), S(18)));
            // y is a running vertical cursor: the ref helpers advance it past what they place, and
            // the checkbox rows add S(40) each by hand.
            int y = S(64);
            _rcCTitle = MkRcptInput(card, "抬头文字", S(20), ref y, cardW - S(40), "例如：欢迎光临");

            card.Controls.Add(MkRcptLabel(card, "显示内容", S(20), y)); y += S(34);
            _rcCShop  = MkRcptChk(card, "门店名 / 地址 / 电话", S(20), y); y += S(40);
            _rcCTable = MkRcptChk(card, "桌号", S(20), y); y += S(40);
            _rcCNo    = MkRcptChk(card, "单号", S(20), y); y += S(40);
            _rcCTime  = MkRcptChk(card, "时间", S(20), y); y += S(40);
            _rcCPay   = MkRcptChk(card, "支付方式", S(20), y); y += S(40);
            _rcCQty   = MkRcptChk(card, "件数", S(20), y); y += S(40);
            // The larger S(48) step leaves extra space before the multi-line footer box.
            _rcCQr    = MkRcptChk(card, "二维码（需先在设备设置里配订单查询地址）", S(20), y); y += S(48);
            _rcCFoot  = MkRcptInputMulti(card, "底部备注", S(20), ref y, cardW - S(40), "例如：请凭小票至取餐台取餐");

            content.Controls.Add(MkCard(rightX, S(24), cardW, S(660)));
            var card2 = (Panel)content.Controls[content.Controls.Count - 1];
            card2.Controls.Add(MkH("厨房制作单（后厨那张）", S(20), S(18)));
            y = S(64);
            _rcKTitle = MkRcptInput(card2, "抬头文字", S(20), ref y, cardW - S(40), "例如：厨房制作单");
            card2.Controls.Add(MkRcptLabel(card2, "显示内容", S(20), y)); y += S(34);
            _rcKTable = MkRcptChk(card2, "桌号（放大显示）", S(20), y); y += S(40);
            _rcKTime  = MkRcptChk(card2, "时间", S(20), y); y += S(40);
            _rcKNo    = MkRcptChk(card2, "单号", S(20), y); y += S(40);
            _rcKQty   = MkRcptChk(card2, "合计件数", S(20), y); y += S(48);
            _rcKFoot  = MkRcptInputMulti(card2, "底部备注", S(20), ref y, cardW - S(40), "可留空；例如：出餐后请划单");

            // The buttons sit at S(940), below the taller first card (top S(24), height S(880));
            // moving that card down would overlap them.
            var btnSave = MkSmallBtn("保存小票设置", left, S(940), S(320), S(84));
            btnSave.Click += delegate { SaveRcptFromUi(); };
            content.Controls.Add(btnSave);
            var btnReset = MkSmallBtn("重新载入", left + S(340), S(940), S(180), S(84));
            btnReset.BaseColor = Palette.Page; btnReset.TextColor = Palette.Text; btnReset.BorderColor = Palette.Line;
            btnReset.Click += delegate { LoadRcptIntoUi(ReceiptConfig.Load()); };
            content.Controls.Add(btnReset);

            _lblRcptMsg = new Label { Text = "", Font = F(20f), ForeColor = Palette.TextSub, AutoSize = false, Size = new Size(S(1024), S(120)), Location = new Point(left, S(1044)) };
            content.Controls.Add(_lblRcptMsg);

            var tip = new Label
            {
                Text = "说明：菜品明细、单价、合计这些「必要的账目信息」不做开关（打出来才是一张完整小票）；\r\n可自定义的是抬头、要显示哪些信息、以及底部备注。底部备注支持多行，每行会单独印一行。",
                Font = F(19f), ForeColor = Palette.TextSub,
                AutoSize = false, Size = new Size(S(1024), S(110)), Location = new Point(left, S(1150))
            };
            content.Controls.Add(tip);

            LoadRcptIntoUi(ReceiptConfig.Load());
            return pnl;
        }
        /// <summary>
        /// Places a label at y and a single-line box at y + S(30), then leaves y at the old value +
        /// S(30) + S(52). For example, y = S(64) gives a box top of S(64)+S(30) and a next row at
        /// S(64)+S(30)+S(52).
        /// </summary>
        private TextBox MkRcptInput(Panel parent, string label, int x, ref int y, int w, string ph)
        {
            parent.Controls.Add(MkRcptLabel(parent, label, x, y));
            y += S(30);
            var tb = new TextBox { Font = F(22f), Location = new Point(x, y), Width = w };
            parent.Controls.Add(tb);
            y += S(52);
            return tb;
        }
        /// <summary>
        /// Same label-then-box pattern, but the box is S(110) tall and y advances S(30) + S(122),
        /// leaving an S(12) gap below the box.
        /// </summary>
        private TextBox MkRcptInputMulti(Panel parent, string label, int x, ref int y, int w, string ph)
        {
            parent.Controls.Add(MkRcptLabel(parent, label, x, y));
            y += S(30);
            var tb = new TextBox { Font = F(21f), Multiline = true, ScrollBars = ScrollBars.Vertical, Location = new Point(x, y), Size = new Size(w, S(110)) };
            parent.Controls.Add(tb);
            y += S(122);
            return tb;
        }
        /// <summary>
        /// Only creates the label; callers must add it to the parent themselves, as MkRcptInput and
        /// the "显示内容" rows do.
        /// </summary>
        private Label MkRcptLabel(Panel parent, string text, int x, int y)
        {
            return new Label { Text = text, Font = F(20f), ForeColor = Palette.TextSub, AutoSize = true, Location = new Point(x, y) };
        }
        private CheckBox MkRcptChk(Panel parent, string text, int x, int y)
        {
            var chk = new CheckBox { Text = text, Font = F(21f), ForeColor = Palette.Text, AutoSize = true, Location = new Point(x, y) };
            parent.Controls.Add(chk);
            return chk;
        }
        /// <summary>
        /// The guard skips filling when the controls have not been built yet; once _rcCTitle is
        /// set, every other _rc field is assumed set too.
        /// </summary>
        private void LoadRcptIntoUi(ReceiptConfig c)
        {
            if (_rcCTitle == null) return;
            _rcCTitle.Text = c.CustTitle;
            _rcCShop.Checked = c.CustShowShop;  _rcCTable.Checked = c.CustShowTable;
            _rcCNo.Checked = c.CustShowOrderNo; _rcCTime.Checked = c.CustShowTime;
            _rcCPay.Checked = c.CustShowPay;    _rcCQty.Checked = c.CustShowQty;
            _rcCQr.Checked = c.CustShowQr;
            _rcCFoot.Text = c.CustFooter;
            _rcKTitle.Text = c.KitchenTitle;
            _rcKTable.Checked = c.KitchenShowTable; _rcKTime.Checked = c.KitchenShowTime;
            _rcKNo.Checked = c.KitchenShowOrderNo;  _rcKQty.Checked = c.KitchenShowQty;
            _rcKFoot.Text = c.KitchenFooter;
            // Clears any earlier save message so a reload does not leave a stale success or
            // failure text.
            if (_lblRcptMsg != null) _lblRcptMsg.Text = "";
        }
        /// <summary>
        /// Titles are trimmed. Footers keep the typed text, including line breaks, because each
        /// footer line is printed as its own line.
        /// </summary>
        private ReceiptConfig ReadRcptFromUi()
        {
            return new ReceiptConfig
            {
                CustTitle = _rcCTitle.Text.Trim(),
                CustShowShop = _rcCShop.Checked, CustShowTable = _rcCTable.Checked,
                CustShowOrderNo = _rcCNo.Checked, CustShowTime = _rcCTime.Checked,
                CustShowPay = _rcCPay.Checked, CustShowQty = _rcCQty.Checked,
                CustShowQr = _rcCQr.Checked,
                CustFooter = _rcCFoot.Text,
                KitchenTitle = _rcKTitle.Text.Trim(),
                KitchenShowTable = _rcKTable.Checked, KitchenShowTime = _rcKTime.Checked,
                KitchenShowOrderNo = _rcKNo.Checked, KitchenShowQty = _rcKQty.Checked,
                KitchenFooter = _rcKFoot.Text
            };
        }
        private void SaveRcptFromUi()
        {
            var c = ReadRcptFromUi();
            string err;
            // On failure the message from Save is shown in red and the method returns, so the
            // success text is never shown for a failed save.
            if (!c.Save(out err))
            {
                if (_lblRcptMsg != null) { _lblRcptMsg.Text = "保存失败：" + err; _lblRcptMsg.ForeColor = Palette.Red; }
                return;
            }
            if (_lblRcptMsg != null) { _lblRcptMsg.Text = "已保存。下次打印就按新设置出票。"; _lblRcptMsg.ForeColor = Color.FromArgb(40, 160, 80); }
        }
    }
}
