/*
 * Builds the scrolling parameters panel of the settings form and fills it with labelled inputs for
 * about twenty groups of drawing parameters. Every input starts from the matching LXSettings value
 * at the moment the method runs. A single running vertical offset places the rows from top to
 * bottom. Most inputs are only stored in form fields and nothing here writes them back; the
 * frame-mode list, the auxiliary-board size and the door-gap scheme buttons act at once. The two
 * text-style lists are read from the text style table of the active AutoCAD drawing.
 */
using Autodesk.AutoCAD.DatabaseServices;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace TORLERO
{
    // ---- UI 设置面板 ----
    internal partial class SettingsForm : Form
    {
        /// <summary>
        /// Creates tabParams and assigns every control field used by the parameter rows, so nothing
        /// may use those fields before this has run. Sections always follow the same pattern: a
        /// section label, y + 24, a separator 596 wide, y + 8, then one or more rows. Each row has
        /// a left pair (label at 14, input near 100 to 120) and a right pair (label at 324, input
        /// at 410).
        /// </summary>
        void BuildParamsTab()
        {
            // 参数设置面板
            tabParams = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White,
                AutoScroll = true,
            };

            // Running top coordinate for the next row, relative to the panel. Because the panel
            // has AutoScroll set, rows placed below its visible height make it scroll rather than
            // being cut off.
            int y = 10;

            // ---- 基本参数 ----
            AddSectionLabel(tabParams, "基本参数", 10, y); y += 24;
            // Leaves 8 pixels between the separator and the first row, so a section header plus
            // its separator takes 32 pixels in total.
            AddSeparator(tabParams, 10, y, 596); y += 8;

            AddParamLabel(tabParams, "板件厚度:", 14, y);
            // The input sits 2 pixels above its label, which is placed at y, so the text lines up
            // with the box. The same y - 2 offset is used for almost every input below.
            numBoardThick = NewNum(100, y - 2, 80, 1, 100, 1, (decimal)LXSettings.BoardThick);
            tabParams.Controls.Add(numBoardThick);
            AddUnitLabel(tabParams, "mm", 184, y + 2);
            AddParamLabel(tabParams, "板件长度:", 324, y);
            // The range starts at 0 because the label beside it says 0 means the length is not
            // checked.
            numBoardMaxLength = NewNum(410, y - 2, 80, 0, 10000, 10, (decimal)LXSettings.BoardMaxLength);
            tabParams.Controls.Add(numBoardMaxLength);
            AddDescLabel(tabParams, "0=不检测", 500, y + 2);
            y += 30;

            // 框线模式
            var lblFm = new Label { AutoSize = true, Text = "框线模式:", Location = new Point(14, y), Size = new Size(60, 12) };
            tabParams.Controls.Add(lblFm);
            // Local only, with no field, so the handler on it is the only way its choice reaches
            // the settings.
            var cmbFm = new ComboBox();
            cmbFm.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbFm.Items.AddRange(new object[] { "多段线", "单线(LINE)" });
            cmbFm.Location = new Point(100, y - 2);
            cmbFm.Size = new Size(121, 20);
            // The index comes straight from the setting. Only 0 or 1 are valid for the two items,
            // and a value outside -1..1 makes the assignment throw.
            cmbFm.SelectedIndex = LXSettings.FrameMode;
            tabParams.Controls.Add(cmbFm);
            // Writes back on every change, unlike the field-backed inputs on this panel, which are
            // never saved in this method.
            cmbFm.SelectedIndexChanged += (a, ev) => LXSettings.FrameMode = cmbFm.SelectedIndex;
            // Marking the wheel event handled stops the list from changing its choice when the
            // user scrolls the panel with the pointer over it. Every drop-down list below gets the
            // same handler.
            cmbFm.MouseWheel += (s, e) => ((HandledMouseEventArgs)e).Handled = true;
            y += 30;

            // 辅助板
            AddParamLabel(tabParams, "辅助板:", 14, y);
            // Also local, so the ValueChanged handler two lines down is the only path that stores
            // this size.
            var numFzbSize = NewNum(150, y - 2, 80, 0, 500, 1, (decimal)LXSettings.FzbSize);
            tabParams.Controls.Add(numFzbSize);
            AddUnitLabel(tabParams, "mm", 234, y + 2);
            // The decimal from the control is cast back to double, the type it was read from.
            numFzbSize.ValueChanged += (a, ev) => LXSettings.FzbSize = (double)numFzbSize.Value;
            y += 30;

            // ---- 门板参数 ----
            AddSectionLabel(tabParams, "门板参数", 10, y); y += 24;
            AddSeparator(tabParams, 10, y, 596); y += 8;

            // 门缝方案（点击按钮选择方案，点击"编辑方案"打开编辑窗体）
            AddParamLabel(tabParams, "门缝方案:", 14, y);
            var btnDoorGapScheme = new Button();
            // The button face shows the name of the current scheme, and clicking it opens the
            // picker.
            btnDoorGapScheme.Text = LXSettings.CurrentDoorGap.Name;
            btnDoorGapScheme.Location = new Point(100, y - 2);
            btnDoorGapScheme.Size = new Size(120, 24);
            btnDoorGapScheme.FlatStyle = FlatStyle.Flat;
            btnDoorGapScheme.BackColor = Color.FromArgb(220, 235, 255);
            btnDoorGapScheme.Font = new Font("Microsoft YaHei", 8.5f);
            // This is the first of two Click handlers on this button. Handlers run in the order
            // they were added, so the refresh added further down always runs after this one.
            btnDoorGapScheme.Click += (a, ev) =>
            {
                // The using declaration disposes the modal dialog when the handler returns.
                using var dlg = new DoorGapSchemeSelectForm();
                // The name is only refreshed here when the picker closes with OK, but the later
                // refresh handler updates it in every case anyway.
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    btnDoorGapScheme.Text = LXSettings.CurrentDoorGap.Name;
                }
            };
            tabParams.Controls.Add(btnDoorGapScheme);

            // Opens the scheme editor. The editor's result is ignored and the display is refreshed
            // in every case, since the current scheme may have been renamed or changed.
            var btnEditScheme = new Button();
            btnEditScheme.Text = "编辑方案";
            btnEditScheme.Location = new Point(226, y - 2);
            btnEditScheme.Size = new Size(60, 24);
            btnEditScheme.FlatStyle = FlatStyle.Flat;
            btnEditScheme.Font = new Font("Microsoft YaHei", 8.5f);
            btnEditScheme.Click += (a, ev) =>
            {
                using var dlg = new DoorGapSchemeEditForm();
                dlg.ShowDialog();
                btnDoorGapScheme.Text = LXSettings.CurrentDoorGap.Name;
            };
            tabParams.Controls.Add(btnEditScheme);

            // Gray summary of the four gaps of the current scheme, placed to the right of the two
            // buttons.
            var lblSchemeValues = new Label();
            // 显示当前方案的值摘要
            LXSettings.DoorGapScheme curDg = LXSettings.CurrentDoorGap;
            // Each gap is shown with one decimal: Top 2, Bottom 2, Left 1.5 and Right 1.5 read
            // "上2.0 下2.0 左1.5 右1.5".
            lblSchemeValues.Text = "上" + curDg.Top.ToString("F1") + " 下" + curDg.Bottom.ToString("F1") + " 左" + curDg.Left.ToString("F1") + " 右" + curDg.Right.ToString("F1");
            lblSchemeValues.Location = new Point(292, y + 2);
            lblSchemeValues.Size = new Size(200, 20);
            lblSchemeValues.Font = new Font("Microsoft YaHei UI", 8.5f);
            lblSchemeValues.ForeColor = Color.Gray;
            tabParams.Controls.Add(lblSchemeValues);

            // 刷新方案显示
            Action refreshSchemeDisplay = () =>
            {
                // Reads CurrentDoorGap again each time, so the text follows whatever the picker or
                // the editor left as current. It rebuilds the same text as the initial summary.
                LXSettings.DoorGapScheme cs = LXSettings.CurrentDoorGap;
                btnDoorGapScheme.Text = cs.Name;
                lblSchemeValues.Text = "上" + cs.Top.ToString("F1") + " 下" + cs.Bottom.ToString("F1") + " 左" + cs.Left.ToString("F1") + " 右" + cs.Right.ToString("F1");
            };
            // Added after the dialog handler, so it runs second on each click and brings the
            // summary label in step with the button text.
            btnDoorGapScheme.Click += (a, ev) => refreshSchemeDisplay();
            // The same refresh for the edit button, run after the editor has closed.
            btnEditScheme.Click += (a, ev) => refreshSchemeDisplay();
            // This row is 32 high instead of 30 because the buttons are 24 tall.
            y += 32;

            AddParamLabel(tabParams, "抽屉间隔:", 14, y);
            // Steps of 0.5 mm. The cast to decimal must land within the control's range, or
            // setting Value throws.
            numDrawerGap = NewNum(120, y - 2, 80, 0, 500, 0.5m, (decimal)LXSettings.DrawerGap);
            tabParams.Controls.Add(numDrawerGap);
            AddUnitLabel(tabParams, "mm", 204, y + 2);
            AddParamLabel(tabParams, "门板均布:", 324, y);
            // The three entries are in the order of the index stored in DoorRoundMode, so index 0
            // means "绝对均分" and so on.
            cboDoorMode = new ComboBox();
            cboDoorMode.DropDownStyle = ComboBoxStyle.DropDownList;
            cboDoorMode.Items.AddRange(new object[] { "绝对均分", "四舍五入", "向下取整" });
            // Like the other lists, this throws if DoorRoundMode lies outside -1..2.
            cboDoorMode.SelectedIndex = LXSettings.DoorRoundMode;
            cboDoorMode.Location = new Point(410, y - 2);
            cboDoorMode.Size = new Size(110, 24);
            cboDoorMode.Font = new Font("Microsoft YaHei UI", 9f);
            cboDoorMode.MouseWheel += (s, e) => ((HandledMouseEventArgs)e).Handled = true;
            tabParams.Controls.Add(cboDoorMode);
            y += 32;

            // This row has only a right-hand pair, so the left column stays empty under the drawer
            // gap.
            AddParamLabel(tabParams, "层板均布:", 324, y);
            cboShelfMode = new ComboBox();
            cboShelfMode.DropDownStyle = ComboBoxStyle.DropDownList;
            cboShelfMode.Items.AddRange(new object[] { "绝对均分", "四舍五入", "向下取整" });
            cboShelfMode.SelectedIndex = LXSettings.ShelfRoundMode;
            cboShelfMode.Location = new Point(410, y - 2);
            cboShelfMode.Size = new Size(110, 24);
            cboShelfMode.Font = new Font("Microsoft YaHei UI", 9f);
            cboShelfMode.MouseWheel += (s, e) => ((HandledMouseEventArgs)e).Handled = true;
            tabParams.Controls.Add(cboShelfMode);
            y += 36;

            // ---- 免拉手参数 ----
            AddSectionLabel(tabParams, "免拉手参数", 10, y); y += 24;
            AddSeparator(tabParams, 10, y, 596); y += 8;

            AddParamLabel(tabParams, "识别线间距:", 14, y);
            // A text input for the line spacing, placed at y rather than y - 2.
            txtHandleGap = NewTxt(120, y, 200, LXSettings.HandleGap, 100);
            tabParams.Controls.Add(txtHandleGap);
            AddParamLabel(tabParams, "上挂:", 324, y);
            numHandleHang = NewNum(410, y - 2, 80, 0, 500, 0.5m, (decimal)LXSettings.HandleHang);
            tabParams.Controls.Add(numHandleHang);
            AddUnitLabel(tabParams, "mm", 494, y + 2);
            y += 32;

            AddParamLabel(tabParams, "免拉背条:", 14, y);
            // The smallest allowed value is 5 here, not 0 as for the neighbouring offsets.
            numHandleHeight = NewNum(120, y - 2, 80, 5, 500, 0.5m, (decimal)LXSettings.HandleHeight);
            tabParams.Controls.Add(numHandleHeight);
            AddUnitLabel(tabParams, "mm", 204, y + 2);
            AddParamLabel(tabParams, "斜切板高:", 324, y);
            numBevelHandleHeight = NewNum(410, y - 2, 80, 5, 500, 0.5m, (decimal)LXSettings.BevelHandleHeight);
            tabParams.Controls.Add(numBevelHandleHeight);
            AddUnitLabel(tabParams, "mm", 494, y + 2);
            y += 32;

            AddParamLabel(tabParams, "背条后缩:", 14, y);
            numHandleBackInset = NewNum(120, y - 2, 80, 0, 100, 0.5m, (decimal)LXSettings.HandleBackInset);
            tabParams.Controls.Add(numHandleBackInset);
            AddUnitLabel(tabParams, "mm", 204, y + 2);
            AddParamLabel(tabParams, "板深:", 324, y);
            numHandleDepth = NewNum(410, y - 2, 80, 1, 500, 0.5m, (decimal)LXSettings.HandleDepth);
            tabParams.Controls.Add(numHandleDepth);
            AddUnitLabel(tabParams, "mm", 494, y + 2);
            y += 32;

            // ---- 灯带 ----
            AddSectionLabel(tabParams, "灯带", 10, y); y += 24;
            AddSeparator(tabParams, 10, y, 596); y += 8;

            AddParamLabel(tabParams, "文字内容:", 14, y);
            // A short free-text label for the light strip.
            txtLightText = NewTxt(120, y - 2, 120, LXSettings.LightText, 20);
            tabParams.Controls.Add(txtLightText);
            AddParamLabel(tabParams, "文字高度:", 324, y);
            numLightTextHeight = NewNum(410, y - 2, 80, 1, 500, 0.5m, (decimal)LXSettings.LightTextHeight);
            tabParams.Controls.Add(numLightTextHeight);
            AddUnitLabel(tabParams, "mm", 494, y + 2);
            y += 30;
            // This label is placed at y + 2 and the input at y, so the row sits 2 pixels lower
            // than the rows above it. The y += 34 that follows makes up for that.
            AddParamLabel(tabParams, "偏移距离:", 14, y + 2);
            numLightOffset = NewNum(120, y, 80, 0, 500, 0.5m, (decimal)LXSettings.LightOffset);
            tabParams.Controls.Add(numLightOffset);
            AddUnitLabel(tabParams, "mm", 204, y + 4);
            y += 34;

            // ---- 背板 ----
            AddSectionLabel(tabParams, "背板", 10, y); y += 24;
            AddSeparator(tabParams, 10, y, 596); y += 8;

            AddParamLabel(tabParams, "背板厚度:", 14, y);
            // The back-panel thickness and slot sizes each have a minimum of 1 and steps of 0.5
            // mm. Only the slot offset below may be 0.
            numBackThick = NewNum(120, y - 2, 80, 1, 100, 0.5m, (decimal)LXSettings.BackThick);
            tabParams.Controls.Add(numBackThick);
            AddUnitLabel(tabParams, "mm", 204, y + 2);
            AddParamLabel(tabParams, "槽宽度:", 324, y);
            numBackSlotWidth = NewNum(410, y - 2, 80, 1, 50, 0.5m, (decimal)LXSettings.BackSlotWidth);
            tabParams.Controls.Add(numBackSlotWidth);
            AddUnitLabel(tabParams, "mm", 494, y + 2);
            y += 30;
            AddParamLabel(tabParams, "槽深度:", 14, y);
            numBackSlotDepth = NewNum(120, y - 2, 80, 1, 100, 0.5m, (decimal)LXSettings.BackSlotDepth);
            tabParams.Controls.Add(numBackSlotDepth);
            AddUnitLabel(tabParams, "mm", 204, y + 2);
            AddParamLabel(tabParams, "槽后距:", 324, y);
            numBackSlotOffset = NewNum(410, y - 2, 80, 0, 500, 0.5m, (decimal)LXSettings.BackSlotOffset);
            tabParams.Controls.Add(numBackSlotOffset);
            AddUnitLabel(tabParams, "mm", 494, y + 2);
            y += 32;

            // ---- 衣杆 ----
            AddSectionLabel(tabParams, "衣杆", 10, y); y += 24;
            AddSeparator(tabParams, 10, y, 596); y += 8;

            AddParamLabel(tabParams, "衣杆宽度:", 14, y);
            // Rod width 5..200 and rod height 10..500, both in steps of 0.5 mm.
            numClothRodWidth = NewNum(120, y - 2, 80, 5, 200, 0.5m, (decimal)LXSettings.ClothRodWidth);
            tabParams.Controls.Add(numClothRodWidth);
            AddUnitLabel(tabParams, "mm", 204, y + 2);
            AddParamLabel(tabParams, "衣杆高度:", 324, y);
            numClothRodHeight = NewNum(410, y - 2, 80, 10, 500, 0.5m, (decimal)LXSettings.ClothRodHeight);
            tabParams.Controls.Add(numClothRodHeight);
            AddUnitLabel(tabParams, "mm", 494, y + 2);
            y += 32;

            // ---- 内抽屉 ----
            AddSectionLabel(tabParams, "内抽屉", 10, y); y += 24;
            AddSeparator(tabParams, 10, y, 596); y += 8;

            AddParamLabel(tabParams, "抽缝:", 14, y);
            // Drawer gap 0..100 and clearance 0..200, both in steps of 0.5 mm.
            numInnerDrawerGap = NewNum(120, y - 2, 80, 0, 100, 0.5m, (decimal)LXSettings.InnerDrawerGap);
            tabParams.Controls.Add(numInnerDrawerGap);
            AddUnitLabel(tabParams, "mm", 204, y + 2);
            AddParamLabel(tabParams, "避让:", 324, y);
            numInnerDrawerAvoid = NewNum(410, y - 2, 80, 0, 200, 0.5m, (decimal)LXSettings.InnerDrawerAvoid);
            tabParams.Controls.Add(numInnerDrawerAvoid);
            AddUnitLabel(tabParams, "mm", 494, y + 2);
            y += 32;

            // ---- 墙体 ----
            AddSectionLabel(tabParams, "墙体", 10, y); y += 24;
            AddSeparator(tabParams, 10, y, 596); y += 8;

            AddParamLabel(tabParams, "墙体宽度:", 14, y);
            // Wall width moves in 10 mm steps from 10 to 1000.
            numWallWidth = NewNum(120, y - 2, 80, 10, 1000, 10, (decimal)LXSettings.WallWidth);
            tabParams.Controls.Add(numWallWidth);
            AddUnitLabel(tabParams, "mm", 204, y + 2);
            AddParamLabel(tabParams, "墙体模式:", 324, y);
            // The entry order defines the stored WallMode index: 0 is "路径线" and 1 is "单线".
            cboWallMode = new ComboBox();
            cboWallMode.DropDownStyle = ComboBoxStyle.DropDownList;
            cboWallMode.Items.AddRange(new object[] { "路径线", "单线" });
            cboWallMode.SelectedIndex = LXSettings.WallMode;
            cboWallMode.Location = new Point(410, y - 2);
            cboWallMode.Size = new Size(110, 24);
            cboWallMode.Font = new Font("Microsoft YaHei UI", 9f);
            cboWallMode.MouseWheel += (s, e) => ((HandledMouseEventArgs)e).Handled = true;
            tabParams.Controls.Add(cboWallMode);
            y += 32;

            // ---- 活动层板 ----
            AddSectionLabel(tabParams, "活动层板", 10, y); y += 24;
            AddSeparator(tabParams, 10, y, 596); y += 8;

            AddParamLabel(tabParams, "圆直径:", 14, y);
            // Circle diameter 5..100 in whole millimetres. The check box is placed on the same
            // row.
            numActiveShelfDia = NewNum(120, y - 2, 80, 5, 100, 1, (decimal)LXSettings.ActiveShelfCircleDiameter);
            tabParams.Controls.Add(numActiveShelfDia);
            AddUnitLabel(tabParams, "mm", 204, y + 2);
            // The rows in this group advance by only 24 instead of 30 or 32.
            chkActiveShelfText = NewChk("显示文字", 324, y, LXSettings.ActiveShelfShowText);
            tabParams.Controls.Add(chkActiveShelfText);
            y += 24;

            AddParamLabel(tabParams, "文字内容:", 14, y);
            txtActiveShelfText = NewTxt(120, y, 100, LXSettings.ActiveShelfText, 20);
            tabParams.Controls.Add(txtActiveShelfText);
            AddParamLabel(tabParams, "文字高度:", 324, y);
            numActiveShelfTextH = NewNum(410, y - 2, 80, 2, 100, 1, (decimal)LXSettings.ActiveShelfTextHeight);
            tabParams.Controls.Add(numActiveShelfTextH);
            AddUnitLabel(tabParams, "mm", 494, y + 2);
            y += 24;

            AddParamLabel(tabParams, "文字偏移:", 14, y);
            // The only input on this panel whose range goes below zero, so the text offset can
            // point either way.
            numActiveShelfTextOff = NewNum(120, y - 2, 80, -100, 100, 1, (decimal)LXSettings.ActiveShelfTextOffset);
            tabParams.Controls.Add(numActiveShelfTextOff);
            AddUnitLabel(tabParams, "mm", 204, y + 2);
            y += 24;

            AddParamLabel(tabParams, "文字样式:", 14, y);
            cmbActiveShelfTextStyle = new ComboBox();
            cmbActiveShelfTextStyle.Location = new Point(120, y - 2);
            cmbActiveShelfTextStyle.Size = new Size(200, 22);
            // DropDown style rather than DropDownList, so a style name can be typed as well as
            // picked.
            cmbActiveShelfTextStyle.DropDownStyle = ComboBoxStyle.DropDown;
            cmbActiveShelfTextStyle.MouseWheel += (s, e) => ((HandledMouseEventArgs)e).Handled = true;
            tabParams.Controls.Add(cmbActiveShelfTextStyle);
            y += 32;

            // ---- 折断线/剖面图 ----
            AddSectionLabel(tabParams, "折断线/剖面图", 10, y); y += 24;
            AddSeparator(tabParams, 10, y, 596); y += 8;

            AddParamLabel(tabParams, "锯齿大小:", 14, y);
            numBreakSize = NewNum(120, y - 2, 80, 5, 200, 1, (decimal)LXSettings.BreakSize);
            tabParams.Controls.Add(numBreakSize);
            AddUnitLabel(tabParams, "mm", 204, y + 2);
            AddParamLabel(tabParams, "门板厚度:", 324, y);
            numDoorThick = NewNum(410, y - 2, 80, 5, 100, 1, (decimal)LXSettings.DoorThick);
            tabParams.Controls.Add(numDoorThick);
            AddUnitLabel(tabParams, "mm", 494, y + 2);
            y += 28;

            // 板件平剖
            AddParamLabel(tabParams, "板件平剖:", 14, y);
            // A single check box for the plan-section layer option.
            chkPmFollowLayer = NewChk("门板随SCGM 柜体随BJBF图层", 120, y, LXSettings.PmFollowLayer);
            tabParams.Controls.Add(chkPmFollowLayer);
            y += 26;

            // ---- 洞洞板 ----
            AddSectionLabel(tabParams, "洞洞板", 10, y); y += 24;
            AddSeparator(tabParams, 10, y, 596); y += 8;

            AddParamLabel(tabParams, "孔直径:", 14, y);
            // Hole diameter from 1, spacings from 5 and edge margin from 0, all in whole
            // millimetres.
            numHoleDia = NewNum(120, y - 2, 80, 1, 100, 1, (decimal)LXSettings.HoleDiameter);
            tabParams.Controls.Add(numHoleDia);
            AddUnitLabel(tabParams, "mm", 204, y + 2);
            AddParamLabel(tabParams, "横向间距:", 324, y);
            numHoleSpacingX = NewNum(410, y - 2, 80, 5, 500, 1, (decimal)LXSettings.HoleSpacingX);
            tabParams.Controls.Add(numHoleSpacingX);
            AddUnitLabel(tabParams, "mm", 494, y + 2);
            y += 28;
            AddParamLabel(tabParams, "竖向间距:", 14, y);
            numHoleSpacingY = NewNum(120, y - 2, 80, 5, 500, 1, (decimal)LXSettings.HoleSpacingY);
            tabParams.Controls.Add(numHoleSpacingY);
            AddUnitLabel(tabParams, "mm", 204, y + 2);
            AddParamLabel(tabParams, "最小边距:", 324, y);
            numHoleMinEdge = NewNum(410, y - 2, 80, 0, 500, 1, (decimal)LXSettings.HoleMinEdge);
            tabParams.Controls.Add(numHoleMinEdge);
            AddUnitLabel(tabParams, "mm", 494, y + 2);
            y += 32;

            // ---- 玻璃门 ----
            AddSectionLabel(tabParams, "玻璃门", 10, y); y += 24;
            AddSeparator(tabParams, 10, y, 596); y += 8;

            AddParamLabel(tabParams, "内缩:", 14, y);
            // Steps of 0.1 mm, finer than the other inputs.
            numGlassDoorInset = NewNum(120, y - 2, 80, 0, 500, 0.1m, (decimal)LXSettings.GlassDoorInset);
            tabParams.Controls.Add(numGlassDoorInset);
            AddUnitLabel(tabParams, "mm", 204, y + 2);
            AddParamLabel(tabParams, "填充图案:", 324, y);
            cmbGlassDoorPattern = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
            };
            // Standard AutoCAD hatch pattern names. The saved setting is matched against these
            // strings.
            cmbGlassDoorPattern.Items.AddRange(new object[] {
                "AR-RROOF", "AR-CONC", "AR-SAND", "AR-BRSTD",
                "ANSI31", "ANSI32", "ANSI33", "ANSI34", "ANSI37", "ANSI38",
                "HONEY", "GRAVEL", "SOLID", "CROSS", "NET"
            });
            cmbGlassDoorPattern.Bounds = new Rectangle(410, y - 2, 120, 22);
            // IndexOf compares the saved name with the items. A name not in the list gives -1, so
            // the first pattern, "AR-RROOF", is selected instead.
            int pidx = cmbGlassDoorPattern.Items.IndexOf(LXSettings.GlassDoorPattern);
            if (pidx >= 0) cmbGlassDoorPattern.SelectedIndex = pidx; else cmbGlassDoorPattern.SelectedIndex = 0;
            cmbGlassDoorPattern.MouseWheel += (s, e) => ((HandledMouseEventArgs)e).Handled = true;
            tabParams.Controls.Add(cmbGlassDoorPattern);
            y += 28;
            AddParamLabel(tabParams, "填充角度:", 14, y);
            numGlassDoorAngle = NewNum(120, y - 2, 80, 0, 360, 1, (decimal)LXSettings.GlassDoorPatternAngle);
            tabParams.Controls.Add(numGlassDoorAngle);
            AddUnitLabel(tabParams, "°", 204, y + 2);
            AddParamLabel(tabParams, "填充比例:", 324, y);
            // The scale starts at 0.1 rather than 0, so a zero scale cannot be entered.
            numGlassDoorScale = NewNum(410, y - 2, 80, 0.1m, 500, 0.1m, (decimal)LXSettings.GlassDoorPatternScale);
            tabParams.Controls.Add(numGlassDoorScale);
            y += 28;
            AddParamLabel(tabParams, "填充颜色:", 14, y);
            // Range 0..256, with the unit label "索引" marking it as a colour index rather than a
            // size.
            numGlassDoorColor = NewNum(120, y - 2, 80, 0, 256, 1, (decimal)LXSettings.GlassDoorFillColor);
            tabParams.Controls.Add(numGlassDoorColor);
            AddUnitLabel(tabParams, "索引", 204, y + 2);
            y += 32;

            // ---- 图框设置 ----
            AddSectionLabel(tabParams, "图框设置", 10, y); y += 24;
            AddSeparator(tabParams, 10, y, 596); y += 8;

            AddParamLabel(tabParams, "当前图框:", 14, y);
            cmbFrameName = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
            };
            // The list of available frame names is built when the tab is built, so files added
            // later only show up once the form is opened again.
            List<string> framesList = LXSettings.ScanFrameFiles();
            // With no frame files, the list stays empty and has no selection.
            if (framesList.Count > 0)
            {
                cmbFrameName.Items.AddRange(framesList.ToArray());
                int cidx = framesList.IndexOf(LXSettings.CurrentFrameName);
                // A saved frame name that is no longer in the scanned list falls back to the first
                // entry.
                if (cidx >= 0) cmbFrameName.SelectedIndex = cidx; else cmbFrameName.SelectedIndex = 0;
            }
            cmbFrameName.Bounds = new Rectangle(120, y - 2, 200, 22);
            cmbFrameName.MouseWheel += (s, e) => ((HandledMouseEventArgs)e).Handled = true;
            tabParams.Controls.Add(cmbFrameName);
            y += 32;
            AddParamLabel(tabParams, "偏移比例:", 14, y);
            // Range 0..10 in steps of 0.1, shown with the unit "x0.1". The value is a ratio, not
            // millimetres.
            numFrameGap = NewNum(80, y - 2, 80, 0, 10, 0.1m, (decimal)LXSettings.FrameGap);
            tabParams.Controls.Add(numFrameGap);
            AddUnitLabel(tabParams, "x0.1", 164, y + 2);
            AddParamLabel(tabParams, "方向:", 210, y);
            cmbFrameOffsetDir = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
            };
            // The order left, right, down, up fixes the meaning of FrameOffsetDir: 0 is left and 3
            // is up.
            cmbFrameOffsetDir.Items.AddRange(new object[] { "左", "右", "下", "上" });
            cmbFrameOffsetDir.SelectedIndex = LXSettings.FrameOffsetDir;
            cmbFrameOffsetDir.Bounds = new Rectangle(260, y - 2, 60, 22);
            cmbFrameOffsetDir.MouseWheel += (s, e) => ((HandledMouseEventArgs)e).Handled = true;
            tabParams.Controls.Add(cmbFrameOffsetDir);
            y += 32;

            // ---- 倒角设置 ----
            AddSectionLabel(tabParams, "倒角设置", 10, y); y += 24;
            AddSeparator(tabParams, 10, y, 596); y += 8;
            AddParamLabel(tabParams, "切深:", 14, y);
            // Cut depth and width both run 0..2000 in 0.5 mm steps. This group uses tighter
            // columns (80, 210, 260) than the rows above.
            numCutDepth = NewNum(80, y - 2, 80, 0, 2000, 0.5m, (decimal)LXSettings.CutDepth);
            tabParams.Controls.Add(numCutDepth);
            AddUnitLabel(tabParams, "mm", 164, y + 2);
            AddParamLabel(tabParams, "切宽:", 210, y);
            numCutWidth = NewNum(260, y - 2, 80, 0, 2000, 0.5m, (decimal)LXSettings.CutWidth);
            tabParams.Controls.Add(numCutWidth);
            AddUnitLabel(tabParams, "mm", 344, y + 2);
            y += 32;

            // ---- 页码设置 ----
            AddSectionLabel(tabParams, "页码设置", 10, y); y += 24;
            AddSeparator(tabParams, 10, y, 596); y += 8;
            AddParamLabel(tabParams, "识别文字(逗号分隔):", 12, y);
            // Holds a comma-separated keyword list as one string, as its label says. It is not
            // split here.
            txtPageKeywords = NewTxt(200, y - 2, 170, LXSettings.PageKeywords, 100);
            tabParams.Controls.Add(txtPageKeywords);

            AddParamLabel(tabParams, "页码颜色索引:", 385, y);
            // The same 0..256 colour index range as the glass fill colour.
            numPageColor = NewNum(490, y - 2, 80, 0, 256, 1, (decimal)LXSettings.PageColor);
            tabParams.Controls.Add(numPageColor);
            y += 30;

            AddParamLabel(tabParams, "页码排列方向:", 12, y);
            cmbPageOrder = new ComboBox();
            cmbPageOrder.Left = 200; cmbPageOrder.Top = y - 2; cmbPageOrder.Width = 170;
            cmbPageOrder.DropDownStyle = ComboBoxStyle.DropDownList;
            // Four orderings, stored by index. The label of each entry gives its start corner and
            // whether rows or columns come first.
            cmbPageOrder.Items.AddRange(new object[] {
                "左下→右上(先行后列)",
                "右下→左上(先行后列)",
                "左下→右上(先列后行)",
                "左上→右下(先列后行)"
            });
            // Unlike the other lists, the stored index is range-checked first, and anything
            // outside 0..3 selects the first ordering instead of throwing.
            if (LXSettings.PageOrder >= 0 && LXSettings.PageOrder < 4)
                cmbPageOrder.SelectedIndex = LXSettings.PageOrder;
            else
                cmbPageOrder.SelectedIndex = 0;
            tabParams.Controls.Add(cmbPageOrder);
            cmbPageOrder.MouseWheel += (s, e) => ((HandledMouseEventArgs)e).Handled = true;

            AddParamLabel(tabParams, "文字样式:", 385, y);
            cmbPageTextStyle = new ComboBox();
            cmbPageTextStyle.Left = 460; cmbPageTextStyle.Top = y - 2; cmbPageTextStyle.Width = 120;
            // Editable, so a style not present in the drawing can still be kept or typed.
            cmbPageTextStyle.DropDownStyle = ComboBoxStyle.DropDown;
            cmbPageTextStyle.Items.Clear();
            // Any failure reaching the drawing's style table, such as having no active document,
            // ends in the outer catch. That catch leaves "Standard" as the only entry.
            try
            {
                // The list reflects the drawing that is active when the tab is built, not any
                // drawing opened later.
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                var db = doc.Database;
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var tst = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
                    // Iterating the table yields the ObjectId of every text style record.
                    foreach (ObjectId id in tst)
                    {
                        // A record that fails to open is skipped, so one bad record does not empty
                        // the rest of the list.
                        try
                        {
                            var tsr = (TextStyleTableRecord)tr.GetObject(id, OpenMode.ForRead);
                            cmbPageTextStyle.Items.Add(tsr.Name);
                        }
                        catch { }
                    }
                    // Nothing was changed, so committing only ends the read-only transaction.
                    tr.Commit();
                }
            }
            catch { cmbPageTextStyle.Items.Add("Standard"); }
            // An exact, case-sensitive string comparison picks the saved style. The first match
            // wins and the loop stops.
            if (!string.IsNullOrEmpty(LXSettings.PageTextStyle))
            {
                bool found = false;
                for (int ci = 0; ci < cmbPageTextStyle.Items.Count; ci++)
                    if (cmbPageTextStyle.Items[ci].ToString() == LXSettings.PageTextStyle) { cmbPageTextStyle.SelectedIndex = ci; found = true; break; }
                // A saved style missing from this drawing is appended and selected, so the saved
                // name is kept and shown instead of being replaced.
                if (!found) { cmbPageTextStyle.Items.Add(LXSettings.PageTextStyle); cmbPageTextStyle.SelectedIndex = cmbPageTextStyle.Items.Count - 1; }
            }
            else if (cmbPageTextStyle.Items.Count > 0)
            {
                // With no saved style, the first style listed is taken.
                cmbPageTextStyle.SelectedIndex = 0;
            }
            if (cmbPageTextStyle.SelectedIndex < 0) cmbPageTextStyle.SelectedIndex = 0;
            tabParams.Controls.Add(cmbPageTextStyle);
            cmbPageTextStyle.MouseWheel += (s, e) => ((HandledMouseEventArgs)e).Handled = true;
            y += 30;

            // Built by hand instead of with NewNum because the stored value is a ratio shown as a
            // percentage.
            numPageTextHeight = new NumericUpDown();
            numPageTextHeight.Location = new Point(200, y);
            numPageTextHeight.Size = new Size(80, 22);
            numPageTextHeight.Minimum = 10;
            numPageTextHeight.Maximum = 90;
            numPageTextHeight.Increment = 5;
            // The ratio is shown times 100: a stored 0.6 appears as 60, and 0.05 would give 5.
            decimal pthVal = (decimal)(LXSettings.PageTextHeight * 100);
            // Any result outside 10..90 is reset to 60, not clamped to the nearest limit, so 5 and
            // 120 both become 60. This keeps the Value assignment inside the range set above.
            if (pthVal < 10) pthVal = 60;
            if (pthVal > 90) pthVal = 60;
            numPageTextHeight.Value = pthVal;
            numPageTextHeight.BackColor = Color.White;
            AddParamLabel(tabParams, "文字比例(矩形×此值):", 12, y);
            tabParams.Controls.Add(numPageTextHeight);
            numPageTextHeight.MouseWheel += (s, e) => ((HandledMouseEventArgs)e).Handled = true;
            y += 36;

            // ---- 文字标注 (LX_TT) ----
            AddSectionLabel(tabParams, "文字标注 (LX_TT)", 12, y); y += 24;
            AddSeparator(tabParams, 10, y, 596); y += 8;
            AddParamLabel(tabParams, "文字样式:", 12, y);
            cmbTTTextStyle = new ComboBox();
            cmbTTTextStyle.Left = 120; cmbTTTextStyle.Top = y - 2; cmbTTTextStyle.Width = 150;
            cmbTTTextStyle.DropDownStyle = ComboBoxStyle.DropDown;
            cmbTTTextStyle.Items.Clear();
            // The same table read as for the page style, with a different failure rule: the outer
            // catch adds no default entry, so the list may stay empty.
            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                var db = doc.Database;
                using var tr = db.TransactionManager.StartTransaction();
                // If a record fails to open, the whole loop stops and the transaction is aborted.
                // Names already added stay in the list and the rest are missing.
                try
                {
                    var tst = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
                    foreach (ObjectId id in tst)
                    {
                        var tsr = (TextStyleTableRecord)tr.GetObject(id, OpenMode.ForRead);
                        cmbTTTextStyle.Items.Add(tsr.Name);
                    }
                    tr.Commit();
                }
                catch { tr.Abort(); }
            }
            catch { }
            // The saved name is set as the box text instead of being looked up by index, so it
            // shows even if the drawing has no such style.
            cmbTTTextStyle.Text = LXSettings.TTTextStyle;
            cmbTTTextStyle.MouseWheel += (s, e) => ((HandledMouseEventArgs)e).Handled = true;
            tabParams.Controls.Add(cmbTTTextStyle);
            y += 30;
            AddParamLabel(tabParams, "文字高度:", 12, y);
            numTTTextHeight = new NumericUpDown();
            numTTTextHeight.Left = 120; numTTTextHeight.Top = y - 2; numTTTextHeight.Width = 100;
            numTTTextHeight.Minimum = 1; numTTTextHeight.Maximum = 10000;
            numTTTextHeight.DecimalPlaces = 1; numTTTextHeight.Increment = 10;
            // Minimum and Maximum are set before Value, so any saved height from 1 to 10000 is
            // accepted. Anything outside that range makes the assignment throw.
            numTTTextHeight.Value = (decimal)LXSettings.TTTextHeight;
            numTTTextHeight.BackColor = Color.White;
            tabParams.Controls.Add(numTTTextHeight);
            AddUnitLabel(tabParams, "mm", 226, y + 2);
            y += 30;

            // ---- 合并标注(HBBZ) ----
            AddSectionLabel(tabParams, "合并标注(HBBZ)", 10, y); y += 24;
            AddSeparator(tabParams, 10, y, 596); y += 8;
            AddParamLabel(tabParams, "精度(小数位):", 14, y);
            // Whole numbers from 0 to 4, the number of decimal places for merged dimensions.
            numHBBZPrecision = NewNum(120, y - 2, 80, 0, 4, 1, (decimal)LXSettings.HBBZPrecision);
            tabParams.Controls.Add(numHBBZPrecision);
            y += 32;
        }
    }
}
