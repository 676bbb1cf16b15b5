/*
 * Hosts the settings dialog and several helpers around it. SettingsForm builds a parameters panel
 * and a layer panel, shows one at a time through two top buttons, and on OK copies every control
 * value into LXSettings and the per-command layer configs before calling SaveConfig. Two small
 * dialogs pick and edit door gap schemes by index into LXSettings.DoorGapSchemes, changing that
 * list and ActiveDoorGapScheme directly. TTCommands implements LX_TT: after a dialog it places the
 * same MText again and again at picked or reused points, then records each text line in a library
 * file and a usage count file beside the assembly, both cached in static fields after the first
 * load. MTextJig drags an MText to a picked point.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;
using System.IO;

namespace TORLERO
{
    internal partial class SettingsForm : Form
    {
        // 两个标签页 (BuildParamsTab / BuildLayersTab 创建)，顶部两个按钮切换
        internal Panel tabParams, tabLayers;
        /// <summary>
        /// ShowTab recolors these two buttons so that the one for the visible panel is filled blue.
        /// </summary>
        private Button btnTabParams, btnTabLayers;

        // 参数页
        internal NumericUpDown numBoardThick, numBoardMaxLength, numDrawerGap;
        internal NumericUpDown numHandleHang, numHandleHeight, numBevelHandleHeight, numHandleBackInset, numHandleDepth;
        internal NumericUpDown numLightTextHeight, numLightOffset;
        internal NumericUpDown numBackThick, numBackSlotWidth, numBackSlotDepth, numBackSlotOffset;
        internal NumericUpDown numClothRodWidth, numClothRodHeight, numInnerDrawerGap, numInnerDrawerAvoid, numWallWidth;
        internal NumericUpDown numActiveShelfDia, numActiveShelfTextH, numActiveShelfTextOff, numBreakSize, numDoorThick;
        internal NumericUpDown numHoleDia, numHoleSpacingX, numHoleSpacingY, numHoleMinEdge;
        internal NumericUpDown numGlassDoorInset, numGlassDoorAngle, numGlassDoorScale, numGlassDoorColor;
        /// <summary>
        /// numPageTextHeight holds a percentage on screen; SaveSettings divides it by 100 before
        /// storing it.
        /// </summary>
        internal NumericUpDown numFrameGap, numCutDepth, numCutWidth, numPageColor, numPageTextHeight, numTTTextHeight, numHBBZPrecision;
        internal ComboBox cboDoorMode, cboShelfMode, cboWallMode, cmbActiveShelfTextStyle, cmbGlassDoorPattern;
        internal ComboBox cmbFrameName, cmbFrameOffsetDir, cmbPageOrder, cmbPageTextStyle, cmbTTTextStyle;
        internal TextBox txtHandleGap, txtLightText, txtActiveShelfText, txtPageKeywords;
        internal CheckBox chkActiveShelfText, chkPmFollowLayer;

        // 图层页：每个命令一行，各列表同一下标属于同一命令
        internal List<TextBox> layerTextBoxes = new List<TextBox>();
        internal List<NumericUpDown> layerColorNums = new List<NumericUpDown>();
        /// <summary>
        /// The swatch panels sit in the same row order as the other lists. Their colors are kept
        /// current by each row's ValueChanged handler in BuildLayersTab.
        /// </summary>
        internal List<Panel> layerColorPanels = new List<Panel>();
        internal List<ComboBox> layerLTCombos = new List<ComboBox>();
        internal List<NumericUpDown> layerLTScaleNums = new List<NumericUpDown>();

        public SettingsForm()
        {
            AutoScaleMode = AutoScaleMode.None; Text = "LX 参数设置"; ClientSize = new Size(640, 600); StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; Font = new Font("Microsoft YaHei UI", 9f); BackColor = Color.White;

            // Both panels must exist before they are added to Controls and before ShowTab runs,
            // because ShowTab dereferences them.
            BuildParamsTab();
            BuildLayersTab();

            var pnlTabs = new Panel { Dock = DockStyle.Top, Height = 40, BackColor = Color.FromArgb(240, 244, 250) };
            btnTabParams = new Button { Text = "参数设置", Location = new Point(10, 6), Size = new Size(100, 30), FlatStyle = FlatStyle.Flat };
            btnTabLayers = new Button { Text = "图层设置", Location = new Point(114, 6), Size = new Size(100, 30), FlatStyle = FlatStyle.Flat };
            // The buttons must be created before the ShowTab call below, which recolors them.
            btnTabParams.Click += (a, b) => ShowTab(false);
            btnTabLayers.Click += (a, b) => ShowTab(true);
            pnlTabs.Controls.Add(btnTabParams); pnlTabs.Controls.Add(btnTabLayers);

            var pnlButtons = new Panel { Dock = DockStyle.Bottom, Height = 50, BackColor = Color.FromArgb(240, 244, 250) };
            var btnOk = new Button { Text = "确定", Size = new Size(90, 30), Location = new Point(440, 10), BackColor = Color.FromArgb(66, 139, 237), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            // Values are written back only here. Cancel closes without calling SaveSettings, so
            // this form leaves LXSettings as it was.
            btnOk.Click += (a, b) => { SaveSettings(); DialogResult = DialogResult.OK; Close(); };
            var btnCancel = new Button { Text = "取消", Size = new Size(90, 30), Location = new Point(536, 10), FlatStyle = FlatStyle.Flat };
            btnCancel.Click += (a, b) => { DialogResult = DialogResult.Cancel; Close(); };
            pnlButtons.Controls.Add(btnOk); pnlButtons.Controls.Add(btnCancel);
            // Enter triggers OK, including SaveSettings, and Esc triggers Cancel.
            AcceptButton = btnOk; CancelButton = btnCancel;

            // 停靠按添加的逆序排布：两个 Fill 页先加，最后排，占上下两条之间的空间
            Controls.Add(tabParams); Controls.Add(tabLayers); Controls.Add(pnlTabs); Controls.Add(pnlButtons);
            // The dialog opens on the parameters panel with its button highlighted.
            ShowTab(false);
            Win32.EnableAutoScroll(this);
            Win32.ClampFormToCadWindow(this);
        }

        /// <summary>切换标签页，当前页的按钮高亮</summary>
        private void ShowTab(bool layers)
        {
            // Only visibility changes, and both panels stay in Controls, so values typed on the
            // hidden panel are kept and saved.
            tabParams.Visible = !layers;
            tabLayers.Visible = layers;
            btnTabParams.BackColor = layers ? Color.White : Color.FromArgb(66, 139, 237);
            btnTabParams.ForeColor = layers ? Color.FromArgb(60, 70, 90) : Color.White;
            btnTabLayers.BackColor = layers ? Color.FromArgb(66, 139, 237) : Color.White;
            btnTabLayers.ForeColor = layers ? Color.White : Color.FromArgb(60, 70, 90);
        }

        /// <summary>确定：两页的值全部写回 LXSettings / LayerConfigs 并存盘</summary>
        private void SaveSettings()
        {
            // Each NumericUpDown decimal is cast to double, and combo selections are stored as
            // their index.
            LXSettings.BoardThick = (double)numBoardThick.Value;
            LXSettings.BoardMaxLength = (double)numBoardMaxLength.Value;
            LXSettings.DrawerGap = (double)numDrawerGap.Value;
            LXSettings.DoorRoundMode = cboDoorMode.SelectedIndex;
            LXSettings.ShelfRoundMode = cboShelfMode.SelectedIndex;
            LXSettings.HandleGap = txtHandleGap.Text.Trim();
            LXSettings.HandleHang = (double)numHandleHang.Value;
            LXSettings.HandleHeight = (double)numHandleHeight.Value;
            LXSettings.BevelHandleHeight = (double)numBevelHandleHeight.Value;
            LXSettings.HandleBackInset = (double)numHandleBackInset.Value;
            LXSettings.HandleDepth = (double)numHandleDepth.Value;
            LXSettings.LightText = txtLightText.Text;
            LXSettings.LightTextHeight = (double)numLightTextHeight.Value;
            LXSettings.LightOffset = (double)numLightOffset.Value;
            LXSettings.BackThick = (double)numBackThick.Value;
            LXSettings.BackSlotWidth = (double)numBackSlotWidth.Value;
            LXSettings.BackSlotDepth = (double)numBackSlotDepth.Value;
            LXSettings.BackSlotOffset = (double)numBackSlotOffset.Value;
            LXSettings.ClothRodWidth = (double)numClothRodWidth.Value;
            LXSettings.ClothRodHeight = (double)numClothRodHeight.Value;
            LXSettings.InnerDrawerGap = (double)numInnerDrawerGap.Value;
            LXSettings.InnerDrawerAvoid = (double)numInnerDrawerAvoid.Value;
            LXSettings.WallWidth = (double)numWallWidth.Value;
            LXSettings.WallMode = cboWallMode.SelectedIndex;
            LXSettings.ActiveShelfCircleDiameter = (double)numActiveShelfDia.Value;
            LXSettings.ActiveShelfShowText = chkActiveShelfText.Checked;
            LXSettings.ActiveShelfText = txtActiveShelfText.Text;
            LXSettings.ActiveShelfTextHeight = (double)numActiveShelfTextH.Value;
            LXSettings.ActiveShelfTextOffset = (double)numActiveShelfTextOff.Value;
            LXSettings.BreakSize = (double)numBreakSize.Value;
            LXSettings.DoorThick = (double)numDoorThick.Value;
            LXSettings.PmFollowLayer = chkPmFollowLayer.Checked;
            LXSettings.HoleDiameter = (double)numHoleDia.Value;
            LXSettings.HoleSpacingX = (double)numHoleSpacingX.Value;
            LXSettings.HoleSpacingY = (double)numHoleSpacingY.Value;
            LXSettings.HoleMinEdge = (double)numHoleMinEdge.Value;
            LXSettings.GlassDoorInset = (double)numGlassDoorInset.Value;
            LXSettings.GlassDoorPattern = cmbGlassDoorPattern.SelectedItem.ToString();
            LXSettings.GlassDoorPatternAngle = (double)numGlassDoorAngle.Value;
            LXSettings.GlassDoorPatternScale = (double)numGlassDoorScale.Value;
            LXSettings.GlassDoorFillColor = (int)numGlassDoorColor.Value;
            // 没有图框文件时下拉框为空，保留原来的图框名
            if (cmbFrameName.SelectedItem != null) LXSettings.CurrentFrameName = cmbFrameName.SelectedItem.ToString();
            LXSettings.FrameGap = (double)numFrameGap.Value;
            LXSettings.FrameOffsetDir = cmbFrameOffsetDir.SelectedIndex;
            LXSettings.CutDepth = (double)numCutDepth.Value;
            LXSettings.CutWidth = (double)numCutWidth.Value;
            LXSettings.PageKeywords = txtPageKeywords.Text.Trim();
            LXSettings.PageColor = (int)numPageColor.Value;
            LXSettings.PageOrder = cmbPageOrder.SelectedIndex;
            // This reads the box's Text rather than SelectedItem, so whatever the box shows is
            // stored after trimming.
            LXSettings.PageTextStyle = cmbPageTextStyle.Text.Trim();
            // 界面显示百分数，存为比例：60 → 0.6
            LXSettings.PageTextHeight = (double)numPageTextHeight.Value / 100.0;
            LXSettings.TTTextStyle = cmbTTTextStyle.Text.Trim();
            LXSettings.TTTextHeight = (double)numTTTextHeight.Value;
            // Casting the decimal to int drops any fractional part.
            LXSettings.HBBZPrecision = (int)numHBBZPrecision.Value;

            // Each index i picks the same row in every per-column list because BuildLayersTab
            // appends to all of them in one pass. For example, i = 3 is the fourth row that was
            // built, whatever its position in the command array.
            for (int i = 0; i < layerTextBoxes.Count; i++)
            {
                // The key comes from the text box tag set in BuildLayersTab. It was present in
                // LayerConfigs when the row was built, so the lookup relies on the entry still
                // being there.
                LXSettings.LayerConfig cfg = LXSettings.LayerConfigs[(string)layerTextBoxes[i].Tag];
                cfg.LayerName = layerTextBoxes[i].Text.Trim();
                cfg.ColorIndex = (int)layerColorNums[i].Value;
                // 下拉框的下标即 LineTypeNames 的行号，存英文线型名
                cfg.LineType = LXSettings.LineTypeNames[layerLTCombos[i].SelectedIndex, 0];
                cfg.LineTypeScale = (double)layerLTScaleNums[i].Value;
            }
            // The values above only change LXSettings in memory; this call persists them.
            LXSettings.SaveConfig();
        }

        // ---- 控件小工具 ----
        private static NumericUpDown NewNum(int x, int y, int w, decimal min, decimal max, decimal inc, decimal val) { return CabinetBuilder.NewNum(x, y, w, min, max, inc, val); }
        private static void DisableMouseWheel(NumericUpDown n) { CabinetBuilder.DisableMouseWheel(n); }
        private static Color GetLayerColor(int aci) { return CabinetBuilder.TjgsSettingsForm.GetLayerColor(aci); }

        private static TextBox NewTxt(int x, int y, int w, string text, int maxLen)
        {
            // The height is fixed at 22 pixels, and maxLen caps how many characters can be typed.
            return new TextBox { Location = new Point(x, y), Size = new Size(w, 22), Text = text, MaxLength = maxLen, BorderStyle = BorderStyle.FixedSingle };
        }

        private static CheckBox NewChk(string text, int x, int y, bool chk)
        {
            // AutoSize makes the check box as wide as its text.
            return new CheckBox { Text = text, Location = new Point(x, y), AutoSize = true, Checked = chk };
        }

        private static void AddSectionLabel(Control parent, string text, int x, int y)
        {
            parent.Controls.Add(new Label { Text = text, Location = new Point(x, y), AutoSize = true, Font = new Font("Microsoft YaHei UI", 10f, FontStyle.Bold), ForeColor = Color.FromArgb(66, 139, 237) });
        }

        private static void AddSeparator(Control parent, int x, int y, int w)
        {
            // A one-pixel-high label with only a background color serves as a horizontal rule of
            // width w.
            parent.Controls.Add(new Label { Location = new Point(x, y), Size = new Size(w, 1), BackColor = Color.FromArgb(220, 225, 235) });
        }

        private static void AddParamLabel(Control parent, string text, int x, int y)
        {
            // Parameter labels use the dialog's font in dark gray; unit and description labels
            // below use lighter colors, and description labels also use a smaller font.
            parent.Controls.Add(new Label { Text = text, Location = new Point(x, y), AutoSize = true, ForeColor = Color.FromArgb(60, 70, 90) });
        }

        private static void AddUnitLabel(Control parent, string text, int x, int y)
        {
            parent.Controls.Add(new Label { Text = text, Location = new Point(x, y), AutoSize = true, ForeColor = Color.FromArgb(120, 130, 150) });
        }

        private static void AddDescLabel(Control parent, string text, int x, int y)
        {
            parent.Controls.Add(new Label { Text = text, Location = new Point(x, y), AutoSize = true, Font = new Font("Microsoft YaHei UI", 8f), ForeColor = Color.FromArgb(150, 155, 170) });
        }
    }

    /// <summary>选择门缝方案：确定后 ActiveDoorGapScheme 指向所选方案。</summary>
    internal class DoorGapSchemeSelectForm : Form
    {
        /// <summary>
        /// The items follow the order of LXSettings.DoorGapSchemes, so a list index is also a
        /// scheme index.
        /// </summary>
        internal ListBox lstSchemes;

        public DoorGapSchemeSelectForm()
        {
            AutoScaleMode = AutoScaleMode.None; Text = "选择门缝方案"; ClientSize = new Size(300, 250); StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; Font = new Font("Microsoft YaHei", 9f);
            // CurrentDoorGap 在列表为空时补一个默认方案，先取它再列出
            LXSettings.DoorGapScheme cur = LXSettings.CurrentDoorGap;
            lstSchemes = new ListBox { Location = new Point(10, 10), Size = new Size(280, 190) };
            foreach (LXSettings.DoorGapScheme s in LXSettings.DoorGapSchemes) lstSchemes.Items.Add(SchemeText(s));
            // IndexOf gives -1 when the current scheme is not in the list, which leaves nothing
            // selected.
            lstSchemes.SelectedIndex = LXSettings.DoorGapSchemes.IndexOf(cur);
            var btnOk = new Button { Text = "确定", Size = new Size(80, 30), Location = new Point(110, 210), BackColor = Color.FromArgb(66, 139, 237), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            // OK with no selection does nothing. Otherwise the chosen list index becomes
            // ActiveDoorGapScheme.
            btnOk.Click += (a, b) => { if (lstSchemes.SelectedIndex < 0) return; LXSettings.ActiveDoorGapScheme = lstSchemes.SelectedIndex; DialogResult = DialogResult.OK; Close(); };
            var btnCancel = new Button { Text = "取消", Size = new Size(80, 30), Location = new Point(200, 210), FlatStyle = FlatStyle.Flat };
            btnCancel.Click += (a, b) => { DialogResult = DialogResult.Cancel; Close(); };
            // A double click goes through the same OK logic, including the empty-selection check.
            lstSchemes.DoubleClick += (a, b) => btnOk.PerformClick();
            Controls.AddRange(new Control[] { lstSchemes, btnOk, btnCancel }); AcceptButton = btnOk; CancelButton = btnCancel;
            Win32.EnableAutoScroll(this);
            Win32.ClampFormToCadWindow(this);
        }

        /// <summary>列表中的一行，如 "标准  上2.0 下2.0 左2.0 右2.0"。</summary>
        internal static string SchemeText(LXSettings.DoorGapScheme s)
        {
            // F1 gives one decimal place in the current culture, so a gap of 3 shows as 3.0 and
            // 2.5 as 2.5.
            return s.Name + "  上" + s.Top.ToString("F1") + " 下" + s.Bottom.ToString("F1") + " 左" + s.Left.ToString("F1") + " 右" + s.Right.ToString("F1");
        }
    }

    /// <summary>
    /// 编辑门缝方案：新增、修改、删除直接改 LXSettings.DoorGapSchemes，LX_SET 确定时存盘。
    /// </summary>
    internal class DoorGapSchemeEditForm : Form
    {
        /// <summary>
        /// The list mirrors LXSettings.DoorGapSchemes in order, so its index addresses the scheme
        /// being edited.
        /// </summary>
        internal ListBox lstSchemes;
        internal TextBox txtName;
        internal NumericUpDown numTop, numBottom, numLeft, numRight;

        public DoorGapSchemeEditForm()
        {
            AutoScaleMode = AutoScaleMode.None; Text = "编辑门缝方案"; ClientSize = new Size(470, 260); StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; Font = new Font("Microsoft YaHei", 9f);
            lstSchemes = new ListBox { Location = new Point(10, 10), Size = new Size(240, 200) };
            Controls.Add(lstSchemes);
            int y = 12;
            Controls.Add(new Label { Text = "名称:", Location = new Point(262, y + 2), Size = new Size(50, 22) });
            // Names are limited to 20 characters.
            txtName = new TextBox { Location = new Point(316, y), Size = new Size(140, 22), MaxLength = 20 };
            Controls.Add(txtName); y += 32;
            NumericUpDown[] nums = new NumericUpDown[4];
            string[] names = { "上缝:", "下缝:", "左缝:", "右缝:" };
            // Four label, number and unit rows are placed 32 pixels apart below the name, at y =
            // 44, 76, 108 and 140.
            for (int i = 0; i < 4; i++)
            {
                Controls.Add(new Label { Text = names[i], Location = new Point(262, y + 2), Size = new Size(50, 22) });
                // Each gap ranges from 0 to 100 in steps of 0.5 and starts at 0.
                nums[i] = CabinetBuilder.NewNum(316, y, 80, 0, 100, 0.5m, 0);
                Controls.Add(nums[i]);
                Controls.Add(new Label { Text = "mm", Location = new Point(400, y + 2), Size = new Size(40, 22) });
                y += 32;
            }
            numTop = nums[0]; numBottom = nums[1]; numLeft = nums[2]; numRight = nums[3];

            // Selecting a scheme copies it into the fields. NumericUpDown throws on a Value
            // outside its range, so stored gaps must lie between 0 and 100.
            lstSchemes.SelectedIndexChanged += (a, b) =>
            {
                if (lstSchemes.SelectedIndex < 0) return;
                LXSettings.DoorGapScheme s = LXSettings.DoorGapSchemes[lstSchemes.SelectedIndex];
                txtName.Text = s.Name;
                numTop.Value = (decimal)s.Top; numBottom.Value = (decimal)s.Bottom; numLeft.Value = (decimal)s.Left; numRight.Value = (decimal)s.Right;
            };
            var btnAdd = new Button { Text = "新增", Size = new Size(80, 30), Location = new Point(100, 220), FlatStyle = FlatStyle.Flat };
            // The new scheme is appended from the current fields and selected. Names are not
            // checked, so duplicates are kept.
            btnAdd.Click += (a, b) => { LXSettings.DoorGapSchemes.Add(FromFields()); RefreshList(LXSettings.DoorGapSchemes.Count - 1); };
            var btnModify = new Button { Text = "修改", Size = new Size(80, 30), Location = new Point(190, 220), BackColor = Color.FromArgb(66, 139, 237), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            btnModify.Click += (a, b) =>
            {
                int i = lstSchemes.SelectedIndex;
                if (i < 0) return;
                // The scheme is replaced in place, so ActiveDoorGapScheme still points at the same
                // position.
                LXSettings.DoorGapSchemes[i] = FromFields();
                RefreshList(i);
            };
            var btnDelete = new Button { Text = "删除", Size = new Size(80, 30), Location = new Point(280, 220), FlatStyle = FlatStyle.Flat };
            btnDelete.Click += (a, b) =>
            {
                int i = lstSchemes.SelectedIndex;
                // 至少留一个方案
                if (i < 0 || LXSettings.DoorGapSchemes.Count <= 1) return;
                LXSettings.DoorGapSchemes.RemoveAt(i);
                // 当前方案在被删方案之后 (或正是最后一个) 时下标前移一位，仍指向原方案或其前一个
                if (LXSettings.ActiveDoorGapScheme > i || LXSettings.ActiveDoorGapScheme >= LXSettings.DoorGapSchemes.Count) LXSettings.ActiveDoorGapScheme--;
                // This reselects the scheme that moved into the deleted slot, or the new last one
                // when the last was removed.
                RefreshList(i);
            };
            var btnClose = new Button { Text = "关闭", Size = new Size(80, 30), Location = new Point(370, 220), FlatStyle = FlatStyle.Flat };
            // Close always reports OK, because edits have already gone into the list; they are
            // written to disk only when LX_SET is confirmed.
            btnClose.Click += (a, b) => { DialogResult = DialogResult.OK; Close(); };
            Controls.AddRange(new Control[] { btnAdd, btnModify, btnDelete, btnClose }); CancelButton = btnClose;
            // The list opens with the current scheme selected; reading CurrentDoorGap first fills
            // an empty list with a default scheme.
            RefreshList(LXSettings.DoorGapSchemes.IndexOf(LXSettings.CurrentDoorGap));
            Win32.EnableAutoScroll(this);
            Win32.ClampFormToCadWindow(this);
        }

        private void RefreshList(int sel)
        {
            // Clearing sets SelectedIndex to -1, which the selection handler ignores. Setting
            // SelectedIndex afterwards fires it again and reloads the fields.
            lstSchemes.Items.Clear();
            foreach (LXSettings.DoorGapScheme s in LXSettings.DoorGapSchemes) lstSchemes.Items.Add(DoorGapSchemeSelectForm.SchemeText(s));
            // Math.Min keeps the selection in range. For example, sel = 3 with three items selects
            // index 2, and sel = -1 selects nothing.
            lstSchemes.SelectedIndex = Math.Min(sel, lstSchemes.Items.Count - 1);
        }

        /// <summary>按输入框建一个方案；名称中的 , | 是配置文件的分隔符，换成全角。</summary>
        private LXSettings.DoorGapScheme FromFields()
        {
            return new LXSettings.DoorGapScheme
            {
                Name = txtName.Text.Trim().Replace(",", "，").Replace("|", "｜"),
                Top = (double)numTop.Value, Bottom = (double)numBottom.Value, Left = (double)numLeft.Value, Right = (double)numRight.Value,
            };
        }
    }

    /// <summary>
    /// An EntityJig that drags an MText. Sampler tracks the cursor point, Update moves the text to
    /// it, and typed input ends the drag with SpaceOrEnterPressed set.
    /// </summary>
    public class MTextJig : Autodesk.AutoCAD.EditorInput.EntityJig
    {
        /// <summary>
        /// This is the last sampled point, which also serves as the base point for the rubber band
        /// line.
        /// </summary>
        private Autodesk.AutoCAD.Geometry.Point3d _dragPt;
        private bool _spaceOrEnter;
        
        public bool SpaceOrEnterPressed => _spaceOrEnter;
        
        public MTextJig(Autodesk.AutoCAD.DatabaseServices.MText mtext, Autodesk.AutoCAD.Geometry.Point3d startPt) 
            : base(mtext)
        {
            _dragPt = startPt;
            _spaceOrEnter = false;
        }
        
        protected override Autodesk.AutoCAD.EditorInput.SamplerStatus Sampler(Autodesk.AutoCAD.EditorInput.JigPrompts prompts)
        {
            var options = new Autodesk.AutoCAD.EditorInput.JigPromptPointOptions("\n指定文字插入点 [空格/回车=上次位置]: ");
            options.UseBasePoint = true;
            options.BasePoint = _dragPt;
            // AcceptOtherInputString makes typed input come back as PromptStatus.Other instead of
            // being rejected.
            options.UserInputControls = Autodesk.AutoCAD.EditorInput.UserInputControls.AcceptOtherInputString;
            
            var result = prompts.AcquirePoint(options);
            
            if (result.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.OK)
            {
                // Returning NoChange for an unchanged point skips a redundant Update and redraw.
                if (_dragPt != result.Value)
                {
                    _dragPt = result.Value;
                    return Autodesk.AutoCAD.EditorInput.SamplerStatus.OK;
                }
                return Autodesk.AutoCAD.EditorInput.SamplerStatus.NoChange;
            }
            
            // 如果按下了空格或者回车，用上一次的弹出位置
            if (result.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.Other)
            {
                _spaceOrEnter = true;
                return Autodesk.AutoCAD.EditorInput.SamplerStatus.Cancel;
            }
            
            // Escape and any other status end the drag without setting the flag.
            return Autodesk.AutoCAD.EditorInput.SamplerStatus.Cancel;
        }
        
        protected override bool Update()
        {
            ((Autodesk.AutoCAD.DatabaseServices.MText)Entity).Location = _dragPt;
            // Returning true reports that the entity was updated for the new point.
            return true;
        }
    }

    public class TTCommands
    {
        /// <summary>
        /// Both record files sit in the folder of the loaded assembly.
        /// </summary>
        private static string TextLibPath => Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "text_lib.txt");
        private static string UsagePath => Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "text_usage.txt");
        
        /// <summary>
        /// This persists across LX_TT runs in the same session. Origin doubles as the marker for no
        /// point picked yet.
        /// </summary>
        private static Autodesk.AutoCAD.Geometry.Point3d _lastInsertPt = Autodesk.AutoCAD.Geometry.Point3d.Origin;
        
        /// <summary>
        /// The caches stay null until first loaded. _textLibSet mirrors _textLib for fast duplicate
        /// checks, while the list keeps file order.
        /// </summary>
        private static List<string> _textLib = null;
        private static HashSet<string> _textLibSet = null;
        private static Dictionary<string, int> _textUsage = null;
        
        public static List<string> LoadTextLib()
        {
            // The file is read only once per session, so later outside edits to it are not seen.
            if (_textLib != null) return _textLib;
            
            _textLib = new List<string>();
            _textLibSet = new HashSet<string>();
            
            // If reading fails, the caches stay empty but non-null, so later calls do not retry
            // the read.
            try
            {
                if (File.Exists(TextLibPath))
                {
                    var lines = File.ReadAllLines(TextLibPath, System.Text.Encoding.UTF8);
                    foreach (var line in lines)
                    {
                        string trimmed = line.Trim();
                        // HashSet.Add returns false for a repeat, so only the first occurrence is
                        // kept. For example, the lines "A", " A " and "B" give [A, B].
                        if (!string.IsNullOrEmpty(trimmed) && _textLibSet.Add(trimmed))
                        {
                            _textLib.Add(trimmed);
                        }
                    }
                }
            }
            catch { }
            
            return _textLib;
        }
        
        public static Dictionary<string, int> LoadUsage()
        {
            if (_textUsage != null) return _textUsage;
            
            _textUsage = new Dictionary<string, int>();
            
            try
            {
                if (File.Exists(UsagePath))
                {
                    var lines = File.ReadAllLines(UsagePath, System.Text.Encoding.UTF8);
                    foreach (var line in lines)
                    {
                        // LastIndexOf allows '|' inside the text, so "a|b|3" gives key "a|b" with
                        // count 3. A value of 0 or -1 for sepIndex skips lines with an empty key
                        // or no separator, and a later line with the same key overwrites an
                        // earlier one.
                        int sepIndex = line.LastIndexOf('|');
                        if (sepIndex > 0)
                        {
                            string key = line.Substring(0, sepIndex);
                            if (int.TryParse(line.Substring(sepIndex + 1), out int value))
                            {
                                _textUsage[key] = value;
                            }
                        }
                    }
                }
            }
            catch { }
            
            return _textUsage;
        }
        
        public static void SaveToTextLib(string text)
        {
            // The load makes sure the set and list exist before Add is called on them.
            LoadTextLib();
            if (_textLibSet.Add(text))
            {
                _textLib.Add(text);
                try
                {
                    // Only text not already present is appended, so the file gains each string
                    // once.
                    File.AppendAllText(TextLibPath, text + Environment.NewLine, System.Text.Encoding.UTF8);
                }
                catch { }
            }
        }
        
        public static void IncrementUsage(string text)
        {
            LoadUsage();
            
            if (_textUsage.ContainsKey(text))
                _textUsage[text]++;
            else
                _textUsage[text] = 1;
            
            // The whole usage file is rewritten after every increment, in dictionary enumeration
            // order.
            try
            {
                var sb = new System.Text.StringBuilder();
                foreach (var kvp in _textUsage)
                {
                    sb.AppendLine(kvp.Key + "|" + kvp.Value);
                }
                File.WriteAllText(UsagePath, sb.ToString(), System.Text.Encoding.UTF8);
            }
            catch { }
        }
        
        public static void ClearAllRecords()
        {
            // The null-conditional calls cover caches that were never loaded. Caches that were
            // loaded stay non-null and empty, so later loads return nothing without reading the
            // deleted files.
            _textLib?.Clear();
            _textLibSet?.Clear();
            _textUsage?.Clear();
            
            try { File.Delete(TextLibPath); } catch { }
            try { File.Delete(UsagePath); } catch { }
        }
        
        [Autodesk.AutoCAD.Runtime.CommandMethod("LX_TT")]
        public void PlaceText()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor;
            var db = doc.Database;
            
            // When CheckAuth fails, the command returns before any dialog is shown.
            if (!CabinetBuilder.CheckAuth(ed)) return;
            
            using (var form = new TTForm())
            {
                // The dialog is prefilled from settings. The values read back after OK are used
                // only for this run and are not written to LXSettings.
                form.TxtStyle = LXSettings.TTTextStyle;
                form.TxtHeight = LXSettings.TTTextHeight;
                
                if (Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(form) != System.Windows.Forms.DialogResult.OK)
                    return;
                
                string txtStyle = form.TxtStyle;
                double txtHeight = form.TxtHeight;
                string mtextContent = form.MTextContent;
                
                // 循环放置文字直到 ESC
                bool firstTime = true;
                // The loop ends only through the break for statuses other than OK, None and the _L
                // keyword, such as Escape.
                while (true)
                {
                    // 连续放置模式
                    var ppo = new Autodesk.AutoCAD.EditorInput.PromptPointOptions(
                        firstTime ? "\n指定文字插入点[空格/回车=上次位置]: " : "\n指定文字插入点[空格/回车=上次位置/ESC=退出]: ");
                    // AllowNone makes a bare Enter or space return None. The default keyword _L
                    // may instead come back as a keyword result, so both cases are handled below.
                    ppo.AllowNone = true;
                    ppo.Keywords.Add("_L");
                    ppo.Keywords.Default = "_L";
                    // The prompt text already describes the options, so the keyword list is not
                    // appended to it.
                    ppo.AppendKeywordsToMessage = false;
                    
                    var ppr = ed.GetPoint(ppo);
                    
                    Autodesk.AutoCAD.Geometry.Point3d insertPt;
                    
                    if (ppr.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.OK)
                    {
                        insertPt = ppr.Value;
                        _lastInsertPt = insertPt;
                    }
                    // None = 回车 或 空格，用上一次位置
                    else if (ppr.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.None || 
                            (ppr.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.Keyword && ppr.StringResult == "_L"))
                    {
                        // Until a point has been picked, reuse is refused and the prompt repeats,
                        // with firstTime unchanged.
                        if (_lastInsertPt == Autodesk.AutoCAD.Geometry.Point3d.Origin)
                        {
                            ed.WriteMessage("\n请先点击指定一个位置");
                            continue;
                        }
                        insertPt = _lastInsertPt;
                        ed.WriteMessage("\n使用上次位置");
                    }
                    // Cancel = ESC
                    else
                    {
                        break;
                    }
                    
                    firstTime = false;
                    
                    // Each placement uses its own transaction and is committed at once, so texts
                    // placed before an Escape are kept.
                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        var space = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)tr.GetObject(db.CurrentSpaceId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForWrite);
                        
                        var mtext = new Autodesk.AutoCAD.DatabaseServices.MText();
                        mtext.Contents = mtextContent;
                        mtext.Location = insertPt;
                        mtext.TextHeight = txtHeight;
                        mtext.Width = 0;
                        
                        if (!string.IsNullOrEmpty(txtStyle))
                        {
                            // When the style name is not in the drawing, the MText keeps the
                            // database's default style.
                            var styleId = GetTextStyleId(db, tr, txtStyle);
                            if (styleId != Autodesk.AutoCAD.DatabaseServices.ObjectId.Null)
                                mtext.TextStyleId = styleId;
                        }
                        
                        // The entity is added to the space and the transaction before its layer
                        // and color are set.
                        space.AppendEntity(mtext);
                        tr.AddNewlyCreatedDBObject(mtext, true);
                        
                        // 应用图层配置
                        ApplyLayerConfig(mtext, db, tr, LXSettings.TTLayer);
                        
                        tr.Commit();
                        ed.WriteMessage("\n文字已创建");
                    }
                    
                    // 保存成功创建的文字到列表和使用次数
                    var lines = mtextContent.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var line in lines)
                    {
                        string trimmed = line.Trim();
                        if (!string.IsNullOrEmpty(trimmed))
                        {
                            SaveToTextLib(trimmed);
                            IncrementUsage(trimmed);
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// This returns ObjectId.Null when the drawing has no style of that name.
        /// </summary>
        private Autodesk.AutoCAD.DatabaseServices.ObjectId GetTextStyleId(
            Autodesk.AutoCAD.DatabaseServices.Database db, 
            Autodesk.AutoCAD.DatabaseServices.Transaction tr, 
            string styleName)
        {
            var styleTable = (Autodesk.AutoCAD.DatabaseServices.TextStyleTable)tr.GetObject(db.TextStyleTableId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
            
            if (styleTable.Has(styleName))
                return styleTable[styleName];
            
            return Autodesk.AutoCAD.DatabaseServices.ObjectId.Null;
        }
        
        /// <summary>
        /// The layer name passed in wins over the saved LX_TT config. For example, "" with a config
        /// layer of 文字 uses 文字. Only a color index above 0 overrides the entity color.
        /// </summary>
        private void ApplyLayerConfig(Autodesk.AutoCAD.DatabaseServices.Entity ent, Autodesk.AutoCAD.DatabaseServices.Database db, Autodesk.AutoCAD.DatabaseServices.Transaction tr, string layerName)
        {
            if (!LXSettings.LayerConfigs.ContainsKey("LX_TT"))
            {
                // 没有保存的配置，用传入的图层名
                if (!string.IsNullOrEmpty(layerName))
                {
                    ent.LayerId = EnsureLayer(layerName, db, tr);
                }
                return;
            }
            
            var config = LXSettings.LayerConfigs["LX_TT"];
            
            // 优先用传入的图层名，如果传入的图层名为空则用保存的配置
            string actualLayerName = string.IsNullOrEmpty(layerName) ? config.LayerName : layerName;
            
            if (!string.IsNullOrEmpty(actualLayerName))
            {
                ent.LayerId = EnsureLayer(actualLayerName, db, tr);
            }
            
            if (config.ColorIndex > 0)
            {
                ent.ColorIndex = config.ColorIndex;
            }
        }
        
        private Autodesk.AutoCAD.DatabaseServices.ObjectId EnsureLayer(string layerName, Autodesk.AutoCAD.DatabaseServices.Database db, Autodesk.AutoCAD.DatabaseServices.Transaction tr)
        {
            // The table is opened for read and upgraded only when a layer must be created, then
            // downgraded again.
            var layerTable = (Autodesk.AutoCAD.DatabaseServices.LayerTable)tr.GetObject(db.LayerTableId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
            
            if (layerTable.Has(layerName))
                return layerTable[layerName];
            
            layerTable.UpgradeOpen();
            
            var layer = new Autodesk.AutoCAD.DatabaseServices.LayerTableRecord();
            layer.Name = layerName;
            // The new record must also be registered with the transaction so that it is committed
            // along with the text.
            var layerId = layerTable.Add(layer);
            tr.AddNewlyCreatedDBObject(layer, true);
            
            layerTable.DowngradeOpen();
            
            return layerId;
        }
    }
}
