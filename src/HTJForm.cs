/*
 * Shows a modal picker of drawing files found in three fixed category folders under the plugin
 * directory, with one thumbnail card per file grouped by folder, and hands back the chosen file's
 * path through SelectedDwgPath. The constructor builds the window first and then the content,
 * because LoadStyles lays everything out against the client size set by InitializeForm. Each
 * StyleCard passes clicks on its child controls on to its own Click event, so one form handler
 * receives them all. That handler uses the shared card list to highlight one card and enables OK.
 * Thumbnails come from GetDwgPreview, which tries sibling images, then the drawing's embedded
 * thumbnail, then a drawn placeholder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json.Linq;
using FlowDirection = System.Windows.Forms.FlowDirection;

namespace TORLERO
{
    public class HTJForm : Form
    {
        /// <summary>
        /// Assigned only by the OK handler, so it stays null when the dialog is cancelled or closed
        /// any other way.
        /// </summary>
        public string SelectedDwgPath { get; private set; }
        private string _pluginDir;
        private StyleCard _selectedCard;
        private Button _btnOk;
        private List<StyleCard> _cards = new List<StyleCard>();

        public HTJForm(string pluginDir)
        {
            // Every position and size below is an absolute pixel value, so automatic scaling is
            // switched off to keep them consistent with one another.
            AutoScaleMode = AutoScaleMode.None;
            _pluginDir = pluginDir;
            // This must run before LoadStyles, which reads ClientSize to size the scroll panel and
            // place the buttons.
            InitializeForm();
            LoadStyles();
            TORLERO.Win32.EnableAutoScroll(this);
            TORLERO.Win32.ClampFormToCadWindow(this);
        }

        private void InitializeForm()
        {
            Text = "海棠角工艺 - 选择样式";
            Size = new Size(720, 600);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            BackColor = Color.FromArgb(245, 245, 245);
        }

        private void LoadStyles()
        {
            string stylesDir = Path.Combine(_pluginDir, "craft", "海棠角");
            // Categories are scanned in this order. A missing or empty folder gets no group box,
            // and yOffset does not advance for it, so the shown groups stack without gaps: 12,
            // 170, 328.
            string[] categoryDirs = { "插槽", "单洗", "斜拼" };

            // The bottom 55 pixels are left free for the buttons, which sit at ClientSize.Height -
            // 45.
            Panel mainPanel = new Panel
            {
                Location = new Point(0, 0),
                Size = new Size(ClientSize.Width, ClientSize.Height - 55),
                AutoScroll = true,
                BackColor = Color.FromArgb(245, 245, 245)
            };

            int yOffset = 12;
            foreach (string category in categoryDirs)
            {
                string categoryDir = Path.Combine(stylesDir, category);
                if (!Directory.Exists(categoryDir)) continue;

                string[] dwgFiles = Directory.GetFiles(categoryDir, "*.dwg");
                if (dwgFiles.Length == 0) continue;

                GroupBox groupBox = new GroupBox
                {
                    Text = category,
                    Location = new Point(10, yOffset),
                    Size = new Size(660, 150),
                    Font = new Font("Microsoft YaHei", 10, FontStyle.Bold)
                };

                // With wrapping off, a category's cards stay in one row and AutoScroll lets that
                // row scroll sideways.
                FlowLayoutPanel cardPanel = new FlowLayoutPanel
                {
                    Location = new Point(8, 24),
                    Size = new Size(644, 117),
                    AutoScroll = true,
                    FlowDirection = FlowDirection.LeftToRight,
                    WrapContents = false
                };

                foreach (string dwgFile in dwgFiles)
                {
                    string name = Path.GetFileNameWithoutExtension(dwgFile);
                    Bitmap thumbnail = GetDwgPreview(dwgFile);

                    StyleCard card = new StyleCard(dwgFile, name, thumbnail, category);
                    // All cards share one handler, and the clicked card is recovered from the
                    // sender.
                    card.Click += OnCardClick;
                    _cards.Add(card);
                    cardPanel.Controls.Add(card);
                }

                groupBox.Controls.Add(cardPanel);
                mainPanel.Controls.Add(groupBox);
                yOffset += 158;
            }

            int btnY = ClientSize.Height - 45;
            // The buttons are centred as a pair: OK spans center-90 to center-10 and Cancel spans
            // center+10 to center+90. OK starts disabled until a card is clicked.
            _btnOk = new Button { Text = "确定", Location = new Point(ClientSize.Width / 2 - 90, btnY), Size = new Size(80, 32), Font = new Font("Microsoft YaHei", 10), Enabled = false };
            _btnOk.Click += (s, e) =>
            {
                if (_selectedCard != null)
                {
                    SelectedDwgPath = _selectedCard.DwgPath;
                    DialogResult = DialogResult.OK;
                    Close();
                }
            };

            Button btnCancel = new Button { Text = "取消", Location = new Point(ClientSize.Width / 2 + 10, btnY), Size = new Size(80, 32), Font = new Font("Microsoft YaHei", 10) };
            btnCancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };

            Controls.Add(mainPanel);
            Controls.Add(_btnOk);
            Controls.Add(btnCancel);
        }

        private void OnCardClick(object sender, EventArgs e)
        {
            StyleCard card = sender as StyleCard;
            if (card != null)
            {
                // Every card is updated, not just the previous one, so across all groups only the
                // clicked card shows the highlight.
                foreach (StyleCard c in _cards)
                    c.SetSelected(c == card);
                _selectedCard = card;
                _btnOk.Enabled = true;
            }
        }

        /// <summary>
        /// Lookup order is a .png beside the drawing, then a .jpg, then the thumbnail stored in the
        /// drawing, then a placeholder. A failure at any step is swallowed and falls through to the
        /// next.
        /// </summary>
        internal static Bitmap GetDwgPreview(string dwgPath)
        {
            string pngPath = Path.ChangeExtension(dwgPath, ".png");
            if (File.Exists(pngPath))
            {
                try { return new Bitmap(pngPath); } catch { }
            }

            string jpgPath = Path.ChangeExtension(dwgPath, ".jpg");
            if (File.Exists(jpgPath))
            {
                try { return new Bitmap(jpgPath); } catch { }
            }

            try
            {
                // The database is built empty and without a document, so the file is read in
                // memory and is not opened in the editor.
                using (Database db = new Database(false, true))
                {
                    db.ReadDwgFile(dwgPath, FileOpenMode.OpenForReadAndReadShare, false, null);
                    Bitmap thumb = db.ThumbnailBitmap;
                    // A new Bitmap is built from the thumbnail before the database is disposed at
                    // the end of the using block.
                    if (thumb != null) return new Bitmap(thumb);
                }
            }
            catch { }

            Bitmap placeholder = new Bitmap(100, 72);
            using (Graphics g = Graphics.FromImage(placeholder))
            {
                g.Clear(Color.FromArgb(230, 230, 230));
                using (Font f = new Font("Microsoft YaHei", 9))
                {
                    SizeF sz = g.MeasureString("无预览", f);
                    // The text is centred by offsetting half the leftover space, e.g. a
                    // 40-pixel-wide string starts at x = (100 - 40) / 2 = 30.
                    g.DrawString("无预览", f, Brushes.DarkGray, (100 - sz.Width) / 2, (72 - sz.Height) / 2);
                }
            }
            return placeholder;
        }
    }

    public class StyleCard : UserControl
    {
        /// <summary>
        /// The form reads this path when OK is pressed.
        /// </summary>
        public string DwgPath { get; }
        public new string Name { get; }
        public string Category { get; }
        private Panel _border;

        public StyleCard(string dwgPath, string name, Bitmap thumbnail, string category)
        {
            DwgPath = dwgPath;
            Name = name;
            Category = category;
            Size = new Size(130, 153);
            Margin = new Padding(5);

            // The border panel fills the whole card. The picture and label are inset 3 pixels, so
            // this back colour shows as a 3-pixel frame, and SetSelected changes only this colour.
            _border = new Panel { Location = new Point(0, 0), Size = new Size(130, 153), BackColor = BorderNormal };

            PictureBox pic = new PictureBox
            {
                Image = thumbnail,
                SizeMode = PictureBoxSizeMode.CenterImage,
                Location = new Point(3, 3),
                Size = new Size(124, 104),
                BackColor = Color.WhiteSmoke
            };

            Label lbl = new Label
            {
                Text = name,
                Location = new Point(3, 111),
                Size = new Size(124, 37),
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Microsoft YaHei", 9),
                AutoEllipsis = true
            };

            _border.Controls.Add(pic);
            _border.Controls.Add(lbl);
            Controls.Add(_border);

            // The child controls cover the card's whole surface, so clicks land on them and never
            // on the card itself. Forwarding raises the card's own Click with the card as sender.
            pic.Click += ForwardClick;
            lbl.Click += ForwardClick;
            _border.Click += ForwardClick;
        }

        private void ForwardClick(object sender, EventArgs e)
        {
            OnClick(e);
        }

        public void SetSelected(bool selected)
        {
            _border.BackColor = selected ? BorderSelected : BorderNormal;
        }

        private static readonly Color BorderSelected = Color.FromArgb(24, 144, 255);
        private static readonly Color BorderNormal = Color.FromArgb(200, 200, 200);
    }
}
