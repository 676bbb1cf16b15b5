/*
 * Builds a modal WinForms dialog that edits three groups of color settings (Cab, Door and Skip),
 * plus a text style and a text height. Every value is read from LXSettings and written back there.
 * The constructor places controls from top to bottom using a running curY and fills each field
 * from its setting. It also loads the color library into _colorLib, sizes the list box tab stops
 * from the library's widest second column, and fills the style box from the active drawing's text
 * style table. Typing in the search box refilters the list, and adding library colors reloads it.
 * OK or Space runs SaveAndClose, which stores the fields and saves the config; Cancel or Esc
 * closes without writing anything.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using acApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace TORLERO
{
    public partial class CabinetBuilder
    {
        private partial class ColorManageForm : Form
        {
            /// <summary>
            /// The Cab, Door and Skip groups each have an enable box, a texture box and four text
            /// fields (size, name, base, factory). SaveAndClose writes each of them to the matching
            /// LXSettings property.
            /// </summary>
            private CheckBox chkCab, chkCabTexture, chkDoor, chkDoorTexture, chkSkip, chkSkipTexture;
            private TextBox txtCabSize, txtCabName, txtCabBase, txtCabFactory;
            private TextBox txtDoorSize, txtDoorName, txtDoorBase, txtDoorFactory;
            private TextBox txtSkipSize, txtSkipName, txtSkipBase, txtSkipFactory;
            private NumericUpDown numDoorThick;
            private ComboBox cmbTextStyle;
            private NumericUpDown numTextHeight;
            /// <summary>
            /// All three are added straight to the form, so they form one group and only one can be
            /// checked at a time; Cab starts checked.
            /// </summary>
            private RadioButton rbCabTarget, rbDoorTarget, rbSkipTarget;
            private TextBox txtColorSearch;
            private ListBox lstColorResults;
            /// <summary>
            /// Color library rows as string arrays. Only element 1 is read here, to size the list's
            /// tab stops. The list is reloaded after the add dialog closes and on its Changed
            /// event.
            /// </summary>
            private List<string[]> _colorLib;

            /// <summary>
            /// SendMessage overload whose lParam is an int array, used to hand the list box its tab
            /// stop array.
            /// </summary>
            [DllImport("user32.dll", EntryPoint = "SendMessage")]
            private static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, int[] lParam);
            /// <summary>
            /// List box message that sets tab stops: wParam is the count and lParam the stops,
            /// measured in dialog units, not pixels.
            /// </summary>
            private const int LB_SETTABSTOPS = 0x0192;

            public ColorManageForm()
            {
                // With auto scaling off, every pixel position and size below is used exactly as
                // written.
                AutoScaleMode = AutoScaleMode.None;
                Text = "颜色管理";
                Size = new Size(850, 560);
                FormBorderStyle = FormBorderStyle.Sizable;
                MaximizeBox = false; MinimizeBox = false;
                StartPosition = FormStartPosition.CenterParent;
                BackColor = Color.White;
                Font = new Font("Microsoft YaHei UI", 9.5f);

                // curY is the top of the next row; each step below adds the height of the row just
                // placed.
                int curY = 15;
                AddGroupTitle(this, "颜色库", 15, curY, 810);
                curY += 28;

                var lblTarget = new Label(); lblTarget.Text = "填入:"; lblTarget.Location = new Point(15, curY); lblTarget.Size = new Size(45, 22); Controls.Add(lblTarget);
                rbCabTarget = new RadioButton(); rbCabTarget.Text = "柜体"; rbCabTarget.Location = new Point(65, curY); rbCabTarget.Size = new Size(55, 22); rbCabTarget.Checked = true; Controls.Add(rbCabTarget);
                rbDoorTarget = new RadioButton(); rbDoorTarget.Text = "柜门"; rbDoorTarget.Location = new Point(125, curY); rbDoorTarget.Size = new Size(55, 22); Controls.Add(rbDoorTarget);
                rbSkipTarget = new RadioButton(); rbSkipTarget.Text = "跳色"; rbSkipTarget.Location = new Point(185, curY); rbSkipTarget.Size = new Size(55, 22); Controls.Add(rbSkipTarget);

                var lblStyle = new Label(); lblStyle.Text = "样式名:"; lblStyle.Location = new Point(260, curY); lblStyle.Size = new Size(55, 22); Controls.Add(lblStyle);
                cmbTextStyle = new ComboBox(); cmbTextStyle.Location = new Point(315, curY - 2); cmbTextStyle.Size = new Size(130, 22); cmbTextStyle.DropDownStyle = ComboBoxStyle.DropDown; Controls.Add(cmbTextStyle);
                var lblTextH = new Label(); lblTextH.Text = "高度:"; lblTextH.Location = new Point(455, curY); lblTextH.Size = new Size(45, 22); Controls.Add(lblTextH);
                // NewNumUp clamps the saved height into 10..500, so an out-of-range saved value
                // shows as the nearest bound instead of failing.
                numTextHeight = NewNumUp(500, curY, 70, 10, 500, 10, (decimal)LXSettings.TjysTextHeight);
                Controls.Add(numTextHeight);

                var btnAddColor = new Button();
                btnAddColor.Text = "添加库颜色"; btnAddColor.Location = new Point(580, curY); btnAddColor.Size = new Size(100, 24);
                btnAddColor.Font = new Font("Microsoft YaHei UI", 9);
                btnAddColor.Click += (s, e) => {
                    using (var dlg = new ColorLibInputForm())
                    {
                        // Changed lets the list refresh while the add dialog is still open. The
                        // reload after ShowDialog returns picks up the final state even if Changed
                        // never fired.
                        dlg.Changed += () => { _colorLib = LoadColorLib(); SearchColors(); };
                        dlg.ShowDialog(this);
                        _colorLib = LoadColorLib();
                        SearchColors();
                    }
                };
                Controls.Add(btnAddColor);
                curY += 26;

                var lblSearch = new Label(); lblSearch.Text = "搜索:"; lblSearch.Location = new Point(15, curY); lblSearch.Size = new Size(45, 22); Controls.Add(lblSearch);
                txtColorSearch = new TextBox(); txtColorSearch.Location = new Point(65, curY); txtColorSearch.Size = new Size(730, 22);
                Controls.Add(txtColorSearch);
                curY += 28;

                lstColorResults = new ListBox();
                lstColorResults.Location = new Point(15, curY);
                lstColorResults.Size = new Size(810, 160);
                // With IntegralHeight off, the list stays exactly 160 px tall instead of snapping
                // to a whole number of rows.
                lstColorResults.IntegralHeight = false;
                lstColorResults.Font = new Font("Consolas", 9f);
                // UseTabStops makes tab characters in item text jump to the stops set below
                // through LB_SETTABSTOPS.
                lstColorResults.UseTabStops = true;
                Controls.Add(lstColorResults);
                curY += 172;

                // The library must be loaded here, before the tab stop sizing below, which reads
                // it.
                _colorLib = LoadColorLib();

                // Skipped when the library is empty, because Max throws on an empty sequence; the
                // list then keeps its default tab stops.
                if (_colorLib.Count > 0)
                {
                    // Pixel width of the widest second column across all library rows. Twenty
                    // pixels are added for spacing.
                    int maxText = _colorLib.Max(r => TextRenderer.MeasureText(r[1], lstColorResults.Font).Width);
                    int spaceW = maxText + 20;
                    using (var g = CreateGraphics())
                    {
                        // The 52 letters and 10 digits make 62 characters, so width / 62 is the
                        // average character width, and a horizontal dialog unit is a quarter of
                        // that. Example: a 434 px string gives a 7 px average and 1.75 px per
                        // unit.
                        var strSize = g.MeasureString("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789", this.Font);
                        float pxPerDlu = strSize.Width / 62.0f / 4.0f;
                        // Converts the pixel spacing into dialog units. Continuing the example, a
                        // widest name of 120 px gives spaceW 140 and tab1 80, so the stops are 40,
                        // 120, 160, 190 and 250.
                        int tab1 = (int)(spaceW / pxPerDlu);
                        int[] tabs = { 40, 40 + tab1, 40 + tab1 + 40, 40 + tab1 + 40 + 30, 40 + tab1 + 40 + 30 + 60 };
                        // Reading Handle creates the list's window if it does not exist yet, so
                        // the message has a target.
                        SendMessage(lstColorResults.Handle, LB_SETTABSTOPS, tabs.Length, tabs);
                    }
                }

                // Each keystroke in the search box refilters the list through SearchColors.
                txtColorSearch.TextChanged += (a, b) => SearchColors();

                // 加载字体样式到下拉框
                try
                {
                    // This throws when no drawing is open. The outer catch then leaves the style
                    // list empty, but the dialog still opens with the saved style.
                    var db = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;
                    using (Autodesk.AutoCAD.DatabaseServices.Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        // Each record is opened inside its own try, so a record that fails to open
                        // is skipped and the rest are still listed.
                        foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId tsId in (Autodesk.AutoCAD.DatabaseServices.TextStyleTable)tr.GetObject(db.TextStyleTableId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead))
                        {
                            try { var ts = (Autodesk.AutoCAD.DatabaseServices.TextStyleTableRecord)tr.GetObject(tsId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead); cmbTextStyle.Items.Add(ts.Name); } catch { }
                        }
                        // The transaction only reads, so committing changes nothing in the
                        // drawing.
                        tr.Commit();
                    }
                }
                catch { }
                // The style is set after the items are filled, and also when they could not be.
                // Because the box uses DropDown style, a saved name that is not in this drawing is
                // still shown and saved unchanged.
                if (!string.IsNullOrEmpty(LXSettings.TjysTextStyle)) cmbTextStyle.Text = LXSettings.TjysTextStyle;

                lstColorResults.MouseDoubleClick += (a, b) => {
                    // Row 0 is never passed on, and row n is passed as n - 1. A double click with
                    // nothing selected gives -1 and is ignored.
                    if (lstColorResults.SelectedIndex >= 1)
                        OnColorSelected(lstColorResults.SelectedIndex - 1);
                };

                curY += 10;

                // Three 260 px columns with 15 px between them: x1 = 15, x2 = 290, x3 = 565.
                // Fields start 65 px into a column and are 190 px wide, ending 5 px short of its
                // edge.
                const int gw = 260, gp = 15;
                int x1 = 15, x2 = x1 + gw + gp, x3 = x2 + gw + gp;
                const int labelW = 60, gap = 5;
                int fieldX = labelW + gap, fieldW = gw - fieldX - 5;

                // ── 柜体颜色 ──
                int colTop = curY;
                // All three columns start from the same curY. colTop steps 28 px per row within a
                // column and is reset at the start of each column.
                AddGroupTitle(this, "柜体颜色", x1, colTop, gw);
                colTop += 28;
                var lblCabSize = new Label(); lblCabSize.Text = "原材尺寸:"; lblCabSize.Location = new Point(x1, colTop); lblCabSize.Size = new Size(labelW, 22); Controls.Add(lblCabSize);
                txtCabSize = NewTextBox(x1 + fieldX, colTop, fieldW, LXSettings.TjysCabSize);
                Controls.Add(txtCabSize);
                colTop += 28;
                var lblCabName = new Label(); lblCabName.Text = "颜色名字:"; lblCabName.Location = new Point(x1, colTop); lblCabName.Size = new Size(labelW, 22); Controls.Add(lblCabName);
                txtCabName = NewTextBox(x1 + fieldX, colTop, fieldW, LXSettings.TjysCabName);
                Controls.Add(txtCabName);
                colTop += 28;
                var lblCabBase = new Label(); lblCabBase.Text = "基材:"; lblCabBase.Location = new Point(x1, colTop); lblCabBase.Size = new Size(labelW, 22); Controls.Add(lblCabBase);
                txtCabBase = NewTextBox(x1 + fieldX, colTop, fieldW, LXSettings.TjysCabBase);
                Controls.Add(txtCabBase);
                colTop += 28;
                var lblCabFactory = new Label(); lblCabFactory.Text = "厂家:"; lblCabFactory.Location = new Point(x1, colTop); lblCabFactory.Size = new Size(labelW, 22); Controls.Add(lblCabFactory);
                txtCabFactory = NewTextBox(x1 + fieldX, colTop, fieldW, LXSettings.TjysCabFactory);
                Controls.Add(txtCabFactory);
                colTop += 28;
                chkCabTexture = new CheckBox(); chkCabTexture.Text = "有纹理"; chkCabTexture.Location = new Point(x1 + fieldX, colTop); chkCabTexture.Size = new Size(55, 22); chkCabTexture.Checked = LXSettings.TjysCabTexture; Controls.Add(chkCabTexture);
                // Sits on the texture box's row, 62 px to its right; the texture box is 55 px
                // wide, which leaves 7 px between them.
                chkCab = new CheckBox(); chkCab.Text = "启用"; chkCab.Location = new Point(x1 + fieldX + 62, colTop); chkCab.Checked = LXSettings.TjysCabEnabled; Controls.Add(chkCab);
                // ── 柜门颜色 ──
                colTop = curY;
                AddGroupTitle(this, "柜门颜色", x2, colTop, gw);
                colTop += 28;
                var lblDoorSize = new Label(); lblDoorSize.Text = "原材尺寸:"; lblDoorSize.Location = new Point(x2, colTop); lblDoorSize.Size = new Size(labelW, 22); Controls.Add(lblDoorSize);
                txtDoorSize = NewTextBox(x2 + fieldX, colTop, fieldW, LXSettings.TjysDoorSize);
                Controls.Add(txtDoorSize);
                colTop += 28;
                var lblDoorName = new Label(); lblDoorName.Text = "颜色名字:"; lblDoorName.Location = new Point(x2, colTop); lblDoorName.Size = new Size(labelW, 22); Controls.Add(lblDoorName);
                txtDoorName = NewTextBox(x2 + fieldX, colTop, fieldW, LXSettings.TjysDoorName);
                Controls.Add(txtDoorName);
                colTop += 28;
                var lblDoorBase = new Label(); lblDoorBase.Text = "基材:"; lblDoorBase.Location = new Point(x2, colTop); lblDoorBase.Size = new Size(labelW, 22); Controls.Add(lblDoorBase);
                txtDoorBase = NewTextBox(x2 + fieldX, colTop, fieldW, LXSettings.TjysDoorBase);
                Controls.Add(txtDoorBase);
                colTop += 28;
                var lblDoorFactory = new Label(); lblDoorFactory.Text = "厂家:"; lblDoorFactory.Location = new Point(x2, colTop); lblDoorFactory.Size = new Size(labelW, 22); Controls.Add(lblDoorFactory);
                txtDoorFactory = NewTextBox(x2 + fieldX, colTop, fieldW, LXSettings.TjysDoorFactory);
                Controls.Add(txtDoorFactory);
                colTop += 28;
                chkDoorTexture = new CheckBox(); chkDoorTexture.Text = "有纹理"; chkDoorTexture.Location = new Point(x2 + fieldX, colTop); chkDoorTexture.Size = new Size(55, 22); chkDoorTexture.Checked = LXSettings.TjysDoorTexture; Controls.Add(chkDoorTexture);
                colTop += 28;
                var lblDoorThick = new Label(); lblDoorThick.Text = "柜门厚度:"; lblDoorThick.Location = new Point(x2, colTop); lblDoorThick.Size = new Size(labelW, 22); Controls.Add(lblDoorThick);
                // Door thickness allows 1..100, and the saved value is clamped the same way as the
                // text height.
                numDoorThick = NewNumUp(x2 + fieldX, colTop, 80, 1, 100, 1, (decimal)LXSettings.TjysDoorThick);
                Controls.Add(numDoorThick);
                // colTop - 28 puts this box on the texture row, because colTop has already moved
                // down to the thickness row. This matches where the other two groups place their
                // enable box.
                chkDoor = new CheckBox(); chkDoor.Text = "启用"; chkDoor.Location = new Point(x2 + fieldX + 62, colTop - 28); chkDoor.Checked = LXSettings.TjysDoorEnabled; Controls.Add(chkDoor);

                // ── 部分跳色 ──
                colTop = curY;
                AddGroupTitle(this, "部分跳色", x3, colTop, gw);
                colTop += 28;
                var lblSkipSize = new Label(); lblSkipSize.Text = "原材尺寸:"; lblSkipSize.Location = new Point(x3, colTop); lblSkipSize.Size = new Size(labelW, 22); Controls.Add(lblSkipSize);
                txtSkipSize = NewTextBox(x3 + fieldX, colTop, fieldW, LXSettings.TjysSkipSize);
                Controls.Add(txtSkipSize);
                colTop += 28;
                var lblSkipName = new Label(); lblSkipName.Text = "颜色名字:"; lblSkipName.Location = new Point(x3, colTop); lblSkipName.Size = new Size(labelW, 22); Controls.Add(lblSkipName);
                txtSkipName = NewTextBox(x3 + fieldX, colTop, fieldW, LXSettings.TjysSkipName);
                Controls.Add(txtSkipName);
                colTop += 28;
                var lblSkipBase = new Label(); lblSkipBase.Text = "基材:"; lblSkipBase.Location = new Point(x3, colTop); lblSkipBase.Size = new Size(labelW, 22); Controls.Add(lblSkipBase);
                txtSkipBase = NewTextBox(x3 + fieldX, colTop, fieldW, LXSettings.TjysSkipBase);
                Controls.Add(txtSkipBase);
                colTop += 28;
                var lblSkipFactory = new Label(); lblSkipFactory.Text = "厂家:"; lblSkipFactory.Location = new Point(x3, colTop); lblSkipFactory.Size = new Size(labelW, 22); Controls.Add(lblSkipFactory);
                txtSkipFactory = NewTextBox(x3 + fieldX, colTop, fieldW, LXSettings.TjysSkipFactory);
                Controls.Add(txtSkipFactory);
                colTop += 28;
                chkSkipTexture = new CheckBox(); chkSkipTexture.Text = "有纹理"; chkSkipTexture.Location = new Point(x3 + fieldX, colTop); chkSkipTexture.Size = new Size(55, 22); chkSkipTexture.Checked = LXSettings.TjysSkipTexture; Controls.Add(chkSkipTexture);
                chkSkip = new CheckBox(); chkSkip.Text = "启用"; chkSkip.Location = new Point(x3 + fieldX + 62, colTop); chkSkip.Checked = LXSettings.TjysSkipEnabled; Controls.Add(chkSkip);

                // ── 按钮 ──
                curY += 239;
                const int btnW = 80, btnGap = 20;
                int totalBtnW = btnW * 2 + btnGap;
                // Centers the two buttons on the 850 px form width: (850 - 180) / 2 = 335, so OK
                // sits at x 335 and Cancel at 435.
                int startX = (850 - totalBtnW) / 2;

                var btnOk = new Button();
                btnOk.Text = "确定"; btnOk.Size = new Size(btnW, 32);
                btnOk.Location = new Point(startX, curY);
                btnOk.BackColor = System.Drawing.Color.FromArgb(66, 139, 237);
                btnOk.ForeColor = System.Drawing.Color.White;
                btnOk.FlatStyle = FlatStyle.Flat; btnOk.FlatAppearance.BorderSize = 0;
                btnOk.Click += (a,b) => SaveAndClose(); Controls.Add(btnOk);
                var btnCancel = new Button();
                btnCancel.Text = "取消"; btnCancel.Size = new Size(btnW, 32);
                btnCancel.Location = new Point(startX + btnW + btnGap, curY);
                btnCancel.BackColor = System.Drawing.Color.FromArgb(210, 215, 225);
                btnCancel.ForeColor = System.Drawing.Color.FromArgb(30, 35, 45);
                btnCancel.FlatStyle = FlatStyle.Flat; btnCancel.FlatAppearance.BorderSize = 0;
                // Cancel sets DialogResult before closing and writes nothing to LXSettings.
                btnCancel.Click += (a,b) => { DialogResult = DialogResult.Cancel; Close(); }; Controls.Add(btnCancel);
                // KeyPreview lets the form see keys before the focused control, so Space saves from
                // any control but a text or style box (where it is typed) and Esc cancels from any
                // field. Handled stops the key from reaching that control.
                KeyPreview = true;
                KeyDown += (s, e) => {
                    if (e.KeyCode == Keys.Space && !(ActiveControl is TextBoxBase || ActiveControl is ComboBox)) { SaveAndClose(); e.Handled = true; }
                    else if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); e.Handled = true; }
                };

                Win32.EnableAutoScroll(this);
                Win32.ClampFormToCadWindow(this);
            }

            /// <summary>
            /// Copies every group field, the door thickness, the style text and the text height
            /// into LXSettings, then calls SaveConfig. The writes come first so the saved config
            /// holds the dialog's values. Closes with DialogResult OK; both the OK button and the
            /// Space key reach it.
            /// </summary>
            private void SaveAndClose()
            {
                LXSettings.TjysCabEnabled = chkCab.Checked;
                LXSettings.TjysCabSize = txtCabSize.Text;
                LXSettings.TjysCabTexture = chkCabTexture.Checked;
                LXSettings.TjysCabName = txtCabName.Text;
                LXSettings.TjysCabBase = txtCabBase.Text;
                LXSettings.TjysCabFactory = txtCabFactory.Text;
                LXSettings.TjysDoorEnabled = chkDoor.Checked;
                LXSettings.TjysDoorSize = txtDoorSize.Text;
                LXSettings.TjysDoorTexture = chkDoorTexture.Checked;
                LXSettings.TjysDoorName = txtDoorName.Text;
                LXSettings.TjysDoorBase = txtDoorBase.Text;
                LXSettings.TjysDoorFactory = txtDoorFactory.Text;
                LXSettings.TjysSkipEnabled = chkSkip.Checked;
                LXSettings.TjysSkipSize = txtSkipSize.Text;
                LXSettings.TjysSkipTexture = chkSkipTexture.Checked;
                LXSettings.TjysSkipName = txtSkipName.Text;
                LXSettings.TjysSkipBase = txtSkipBase.Text;
                LXSettings.TjysSkipFactory = txtSkipFactory.Text;
                // NumericUpDown values are decimal and are converted to the double settings here.
                LXSettings.TjysDoorThick = (double)numDoorThick.Value;
                // The style is stored exactly as typed, so a name not in the drawing, or empty
                // text, is saved unchanged.
                LXSettings.TjysTextStyle = cmbTextStyle.Text;
                LXSettings.TjysTextHeight = (double)numTextHeight.Value;
                LXSettings.SaveConfig();
                DialogResult = DialogResult.OK;
                Close();
            }

            /// <summary>
            /// Adds a bold 10 pt title label, 20 px high and w wide, in the same blue as the OK
            /// button.
            /// </summary>
            private void AddGroupTitle(Form parent, string text, int x, int y, int w)
            {
                var lbl = new Label();
                lbl.Text = text; lbl.Location = new Point(x, y); lbl.Size = new Size(w, 20);
                lbl.Font = new System.Drawing.Font("Microsoft YaHei UI", 10, FontStyle.Bold);
                lbl.ForeColor = System.Drawing.Color.FromArgb(66, 139, 237);
                parent.Controls.Add(lbl);
            }
            /// <summary>
            /// Adds a plain 100 x 22 label at (x, y) in the form's font.
            /// </summary>
            private void AddLabel(Form parent, string text, int x, int y)
            {
                var lbl = new Label();
                lbl.Text = text; lbl.Location = new Point(x, y); lbl.Size = new Size(100, 22);
                parent.Controls.Add(lbl);
            }
            /// <summary>
            /// A null setting becomes an empty box, so SaveAndClose later writes back an empty
            /// string, not null.
            /// </summary>
            private TextBox NewTextBox(int x, int y, int w, string val)
            {
                return new TextBox { Location = new Point(x, y), Size = new Size(w, 22), Text = val ?? "" };
            }
            /// <summary>
            /// val is clamped into min..max first, because the NumericUpDown Value setter throws
            /// when a value is out of range. The initializer also relies on Minimum and Maximum
            /// being set before Value. Example: a saved text height of 0 shows as 10.
            /// </summary>
            private NumericUpDown NewNumUp(int x, int y, int w, decimal min, decimal max, decimal inc, decimal val)
            {
                if (val < min) val = min; if (val > max) val = max;
                return new NumericUpDown { Location = new Point(x, y), Size = new Size(w, 22), Minimum = min, Maximum = max, Increment = inc, DecimalPlaces = 1, Value = val };
            }
        }
    }
}
