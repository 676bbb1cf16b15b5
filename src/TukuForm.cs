/*
 * Shows every DWG file under the tuku folder beside the add-in assembly, including subfolders, as
 * clickable cards. The user picks one drawing and an insert mode, and both are handed back to the
 * caller. The constructor scans the folder once and builds every card up front. OnCardClick keeps
 * one card highlighted and stores it in _selectedCard; that stored card is also what enables the
 * OK button. Cancelling or closing the window leaves SelectedDwgPath null and InsertMode at its
 * initial "block".
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace TORLERO
{
    /// <summary>
    /// 图库窗体：缩略图浏览插件目录下 tuku 文件夹（含子文件夹）中的 DWG，选定一张并选择插入方式。
    /// SelectedDwgPath 和 InsertMode 只在按确定后设置。
    /// </summary>
    public class TukuForm : Form
    {
        public string SelectedDwgPath { get; private set; }
        /// <summary>"block" 图块，"dynamic" 动态块(壳块)，"explode" 炸开。</summary>
        public string InsertMode { get; private set; } = "block";
        /// <summary>
        /// The card clicked last. It stays null until the first click, and the OK handler returns
        /// early while it is null.
        /// </summary>
        private StyleCard _selectedCard;
        private Button _btnOk;
        private RadioButton _rbBlock, _rbDynamic, _rbExplode;
        /// <summary>
        /// Every card that was built, kept so that OnCardClick can clear the highlight on the
        /// others.
        /// </summary>
        private List<StyleCard> _cards = new List<StyleCard>();

        public TukuForm()
        {
            // Automatic scaling is off, so the fixed pixel layout below, all derived from
            // ClientSize, is what appears on screen.
            AutoScaleMode = AutoScaleMode.None;
            Text = "图库管理 - 插入图块";
            Size = new Size(720, 600);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            BackColor = Color.FromArgb(245, 245, 245);

            // 卡片自动换行，超出高度时纵向滚动；底部 100 像素留给插入方式和按钮
            FlowLayoutPanel cardPanel = new FlowLayoutPanel
            {
                Location = new Point(0, 0),
                Size = new Size(ClientSize.Width, ClientSize.Height - 100),
                AutoScroll = true,
                WrapContents = true
            };
            // The folder is found next to the loaded assembly, not in the current directory. A
            // missing folder just leaves the panel empty.
            string tukuDir = Path.Combine(Path.GetDirectoryName(typeof(TukuForm).Assembly.Location), "tuku");
            if (Directory.Exists(tukuDir))
            {
                foreach (string dwgFile in Directory.GetFiles(tukuDir, "*.dwg", SearchOption.AllDirectories))
                {
                    // Each card gets the full path, the file name without extension, the result of
                    // HTJForm.GetDwgPreview and the name of the file's own folder. For example,
                    // tuku/doors/M1.dwg gives M1 and doors.
                    StyleCard card = new StyleCard(dwgFile, Path.GetFileNameWithoutExtension(dwgFile),
                        HTJForm.GetDwgPreview(dwgFile), Path.GetFileName(Path.GetDirectoryName(dwgFile)));
                    card.Click += OnCardClick;
                    _cards.Add(card);
                    cardPanel.Controls.Add(card);
                }
            }

            GroupBox modeBox = new GroupBox { Text = "插入方式", Location = new Point(10, ClientSize.Height - 96), Size = new Size(ClientSize.Width - 20, 46) };
            // Checked at start, so the radio buttons agree with the initial InsertMode value
            // "block".
            _rbBlock = new RadioButton { Text = "图块", Location = new Point(15, 18), Size = new Size(90, 22), Checked = true };
            _rbDynamic = new RadioButton { Text = "动态块", Location = new Point(120, 18), Size = new Size(90, 22) };
            _rbExplode = new RadioButton { Text = "炸开", Location = new Point(225, 18), Size = new Size(90, 22) };
            modeBox.Controls.AddRange(new Control[] { _rbBlock, _rbDynamic, _rbExplode });

            int btnY = ClientSize.Height - 42;
            // Disabled until a card is clicked, so the null check in the handler is a second
            // guard.
            _btnOk = new Button { Text = "插入", Location = new Point(ClientSize.Width / 2 - 90, btnY), Size = new Size(80, 32), Enabled = false };
            _btnOk.Click += (s, e) =>
            {
                if (_selectedCard == null) return;
                SelectedDwgPath = _selectedCard.DwgPath;
                // Maps the radio buttons to the strings the caller reads. "block" is the fallback
                // when neither of the other two buttons is checked.
                InsertMode = _rbDynamic.Checked ? "dynamic" : _rbExplode.Checked ? "explode" : "block";
                DialogResult = DialogResult.OK;
                Close();
            };
            Button btnCancel = new Button { Text = "取消", Location = new Point(ClientSize.Width / 2 + 10, btnY), Size = new Size(80, 32) };
            btnCancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };

            Controls.Add(cardPanel);
            Controls.Add(modeBox);
            Controls.Add(_btnOk);
            Controls.Add(btnCancel);
            TORLERO.Win32.EnableAutoScroll(this);
            TORLERO.Win32.ClampFormToCadWindow(this);
        }

        private void OnCardClick(object sender, EventArgs e)
        {
            // Only a StyleCard sender counts; any other sender is ignored.
            StyleCard card = sender as StyleCard;
            if (card == null) return;
            // One card stays marked: the clicked card is set selected and every other card is
            // cleared.
            foreach (StyleCard c in _cards)
                c.SetSelected(c == card);
            _selectedCard = card;
            _btnOk.Enabled = true;
        }
    }
}
