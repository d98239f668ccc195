/*
 * Builds the admin page for shop information: a language picker plus five text fields, whose
 * trimmed values become a ShopInfo that is checked, saved and then applied to the customer header
 * labels. The fields are filled from ShopInfo.Load() when the page is built and again on reload.
 * Saving runs ReadShopFromUi, Save, ApplyShopInfo and ShopMsg in that order. LoadShopIntoUi and
 * ShopMsg skip work when their controls are null, but ReadShopFromUi does not check, so it needs
 * BuildShopPanel to have run first.
 */
using System;
using System.Drawing;
using System.Management;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Data.SQLite;

namespace BtPrintDemo
{
    public sealed partial class MainForm : Form
    {
        // 后台「门店信息」页
        private Panel BuildShopPanel()
        {
            var page = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0), BackColor = Palette.Page, Visible = false };

            // 白色卡片
            var card = new Panel
            {
                BackColor = Color.White,
                Size = new Size(S(700), S(860)),
                Location = new Point(S(28), S(24)),
            };
            page.Controls.Add(card);

            var h = new Label { Text = "门店信息", Font = F(26f, FontStyle.Bold), ForeColor = Palette.Text, AutoSize = true, Location = new Point(S(28), S(22)) };
            card.Controls.Add(h);
            var sub = new Label { Text = "这里改完，顾客端顶栏和小票抬头会立刻跟着变。", Font = F(19f), ForeColor = Palette.TextSub, AutoSize = true, Location = new Point(S(28), S(60)) };
            card.Controls.Add(sub);

            // 界面语言
            var lbL = new Label { Text = "界面语言 / Language", Font = F(21f), ForeColor = Palette.TextSub, AutoSize = true, Location = new Point(S(28), S(96)) };
            card.Controls.Add(lbL);
            var cboLang = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = F(22f), Location = new Point(S(28), S(128)), Width = S(240) };
            foreach (var L in UiLangCodes) cboLang.Items.Add(I18n.NativeName(L));
            // IndexOf returns -1 when the current language is not in UiLangCodes, so the list
            // falls back to the first entry. The index is set before the handler is attached, so
            // building the page never switches the language.
            cboLang.SelectedIndex = Math.Max(0, Array.IndexOf(UiLangCodes, Lang.Current));
            // Any later change of selection switches the language and then calls ApplyLanguage so
            // the visible texts are refreshed.
            cboLang.SelectedIndexChanged += (s, e) => { Lang.Set(UiLangCodes[cboLang.SelectedIndex]); ApplyLanguage(); };
            card.Controls.Add(cboLang);

            // y is passed through each MkShopField call's out parameter, so each field starts
            // where the previous one ended and no positions are hard-coded.
            int y = S(196);
            _txtShopName = MkShopField(card, "门店名称（招牌名）", S(28), y, S(640), out y, placeholder: "例如：XX 自助点餐");
            _txtShopSub = MkShopField(card, "分店 / 机器名", S(28), y, S(640), out y, placeholder: "例如：上海浦东店 01号机");
            _txtShopTable = MkShopField(card, "桌号 / 取餐号", S(28), y, S(640), out y, placeholder: "例如：A08");
            _txtShopPhone = MkShopField(card, "联系电话（可留空）", S(28), y, S(640), out y, placeholder: "例如：021-12345678");
            _txtShopAddr = MkShopField(card, "门店地址（可留空）", S(28), y, S(640), out y, placeholder: "例如：上海市浦东新区 XX 路 100 号");

            // The buttons, message label and explanation are placed relative to the final y.
            // Adding or removing a field therefore moves them with it.
            var save = MkSmallBtn("保存门店信息", S(28), y + S(8), S(300), S(80));
            save.Click += (s, e) => SaveShopFromUi();
            card.Controls.Add(save);

            var reload = MkSmallBtn("重新载入", S(348), y + S(8), S(180), S(80));
            reload.BaseColor = Palette.Page; reload.TextColor = Palette.Text; reload.BorderColor = Palette.Line;
            // Reloading replaces any unsaved edits with the stored values, and LoadShopIntoUi also
            // clears the status message.
            reload.Click += (s, e) => LoadShopIntoUi(ShopInfo.Load());
            card.Controls.Add(reload);

            _lblShopMsg = new Label { Text = "", Font = F(21f), ForeColor = Palette.TextSub, AutoSize = false, Size = new Size(S(640), S(90)), Location = new Point(S(28), y + S(104)) };
            card.Controls.Add(_lblShopMsg);

            var explain = new Label
            {
                Text = "说明：\r\n"
                     + "· 门店名称显示在顾客端顶栏和小票最上方；分店名显示在小票抬头下面。\r\n"
                     + "· 桌号会印在小票上（厨房单会放大显示），改这里就不用改代码。\r\n"
                     + "· 电话和地址填了才会印在小票上，留空则不印。",
                Font = F(19f), ForeColor = Palette.TextSub, AutoSize = false,
                Size = new Size(S(644), S(150)), Location = new Point(S(28), y + S(210)),
            };
            card.Controls.Add(explain);
            // The card grows to fit the explanation if that runs past its starting height of
            // S(860), and it never shrinks below that height.
            card.Height = Math.Max(card.Height, explain.Bottom + S(22));

            // Filled at build time. Before this point _txtShopName was still null, so any earlier
            // LoadShopIntoUi call did nothing.
            LoadShopIntoUi(ShopInfo.Load());
            return page;
        }

        private TextBox MkShopField(Panel parent, string label, int x, int y, int w, out int nextY, string placeholder)
        {
            var lb = new Label { Text = label, Font = F(21f), ForeColor = Palette.TextSub, AutoSize = true, Location = new Point(x, y) };
            parent.Controls.Add(lb);
            var tb = new TextBox { Font = F(24f), Location = new Point(x, y + S(34)), Width = w };
            parent.Controls.Add(tb);
            // Each field takes S(34) for its label plus S(56) for its box. With y = S(196), the
            // next field starts at S(196) + S(34) + S(56).
            nextY = y + S(34) + S(56);
            return tb;
        }

        private void LoadShopIntoUi(ShopInfo s)
        {
            // Only the name box is checked, because all five boxes are created together in
            // BuildShopPanel.
            if (_txtShopName == null) return;
            _txtShopName.Text = s.Name;
            _txtShopSub.Text = s.Sub;
            _txtShopTable.Text = s.Table;
            _txtShopPhone.Text = s.Phone;
            _txtShopAddr.Text = s.Address;
            if (_lblShopMsg != null) { _lblShopMsg.Text = ""; }
        }

        private ShopInfo ReadShopFromUi()
        {
            return new ShopInfo
            {
                Name = _txtShopName.Text.Trim(),
                Sub = _txtShopSub.Text.Trim(),
                Table = _txtShopTable.Text.Trim(),
                Phone = _txtShopPhone.Text.Trim(),
                Address = _txtShopAddr.Text.Trim(),
            };
        }

        private void SaveShopFromUi()
        {
            var s = ReadShopFromUi();
            // Only the name is required. Because values are trimmed, a name of only spaces counts
            // as empty. The other four fields may be blank.
            if (s.Name.Length == 0) { ShopMsg("门店名称不能为空", true); return; }
            string err;
            // On failure the error text is shown and ApplyShopInfo is skipped, so the header keeps
            // its previous values.
            if (!s.Save(out err)) { ShopMsg("保存失败：" + err, true); return; }
            ApplyShopInfo(s);
            ShopMsg("已保存。顾客端顶栏与小票抬头已更新。", false);
        }

        private void ShopMsg(string msg, bool bad)
        {
            if (_lblShopMsg == null) return;
            _lblShopMsg.Text = msg;
            // Errors are shown in the palette red and successes in a fixed green.
            _lblShopMsg.ForeColor = bad ? Palette.Red : Color.FromArgb(40, 160, 80);
        }

        /// <summary>把门店信息套到界面上（顾客端顶栏等）。</summary>
        internal void ApplyShopInfo(ShopInfo s)
        {
            // _shop is updated even when the header labels do not exist yet, so a later build of
            // the customer header can read it.
            _shop = s;
            if (_lblBrand != null) _lblBrand.Text = s.Name;
            // For Table "A08" the line reads Lang.T("table"), then " A08", then four spaces, "·",
            // four spaces and the Sub text.
            if (_lblBrandSub != null) _lblBrandSub.Text = Lang.T("table") + " " + s.Table + "    ·    " + s.Sub;
        }
    }
}
