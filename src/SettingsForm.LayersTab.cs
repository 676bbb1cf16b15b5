/*
 * Builds the hidden layer settings panel. It adds a title, a separator, a hint line and a bold
 * header row, then one row of controls for each command key in a fixed list that has an entry in
 * LXSettings.LayerConfigs. Each row shows the stored layer name, the color index with a live
 * swatch, the line type and the line type scale. Each row's controls are appended to the form's
 * per-column lists in row order, and the editing controls carry the command key in Tag.
 * SaveSettings later walks those lists by index and uses the tags to write values back, so the
 * lists must grow together, one item per row.
 */
using System.Drawing;
using System.Windows.Forms;

namespace TORLERO
{
    internal partial class SettingsForm : System.Windows.Forms.Form
    {
        #region 「图层设置」标签页

        /// <summary>构建图层标签页</summary>
        private void BuildLayersTab()
        {
            // The panel fills the form's client area but starts hidden; ShowTab switches between
            // it and the parameters panel. AutoScroll lets the rows run past the visible height.
            tabLayers = new System.Windows.Forms.Panel();
            tabLayers.Dock = DockStyle.Fill;
            tabLayers.BackColor = Color.White;
            tabLayers.AutoScroll = true;
            tabLayers.Visible = false;

            // y is the running vertical position in pixels. Each command row adds 28, for example
            // 35 rows take 980 pixels below the header.
            int y = 10;
            AddSectionLabel(tabLayers, "图层设置", 10, y); y += 24;
            AddSeparator(tabLayers, 10, y, 596); y += 12;

            System.Windows.Forms.Label info = new System.Windows.Forms.Label
            {
                Text = "每个命令自动匹配图层，未修改则使用默认值。",
                Location = new Point(10, y), Size = new Size(580, 20),
                Font = new Font("Microsoft YaHei UI", 8.5f),
                ForeColor = Color.FromArgb(120, 130, 150),
            };
            tabLayers.Controls.Add(info); y += 24;

            // 表头
            System.Windows.Forms.Label h1 = new System.Windows.Forms.Label { Text = "命令", Location = new Point(10, y), Size = new Size(80, 22), Font = new Font("Microsoft YaHei UI", 9f, FontStyle.Bold), ForeColor = Color.FromArgb(66, 139, 237) };
            // The header x positions 10, 94, 198, 284, 390 and 454 match the x positions of the
            // controls in each row below, so moving a column means changing both places.
            System.Windows.Forms.Label h2 = new System.Windows.Forms.Label { Text = "图层名", Location = new Point(94, y), Size = new Size(100, 22), Font = new Font("Microsoft YaHei UI", 9f, FontStyle.Bold), ForeColor = Color.FromArgb(66, 139, 237) };
            System.Windows.Forms.Label h3 = new System.Windows.Forms.Label { Text = "颜色", Location = new Point(198, y), Size = new Size(80, 22), Font = new Font("Microsoft YaHei UI", 9f, FontStyle.Bold), ForeColor = Color.FromArgb(66, 139, 237) };
            System.Windows.Forms.Label h5 = new System.Windows.Forms.Label { Text = "线型", Location = new Point(284, y), Size = new Size(100, 22), Font = new Font("Microsoft YaHei UI", 9f, FontStyle.Bold), ForeColor = Color.FromArgb(66, 139, 237) };
            System.Windows.Forms.Label h6 = new System.Windows.Forms.Label { Text = "比例", Location = new Point(390, y), Size = new Size(60, 22), Font = new Font("Microsoft YaHei UI", 9f, FontStyle.Bold), ForeColor = Color.FromArgb(66, 139, 237) };
            System.Windows.Forms.Label h4 = new System.Windows.Forms.Label { Text = "说明", Location = new Point(454, y), Size = new Size(140, 22), Font = new Font("Microsoft YaHei UI", 9f, FontStyle.Bold), ForeColor = Color.FromArgb(66, 139, 237) };
            tabLayers.Controls.Add(h1); tabLayers.Controls.Add(h2); tabLayers.Controls.Add(h3); tabLayers.Controls.Add(h5); tabLayers.Controls.Add(h6); tabLayers.Controls.Add(h4);
            y += 26;

            // This array fixes the row order, and with it the index order of every per-column list
            // that SaveSettings walks.
            string[] layerCmds = { "LX_BJBF", "LX_ZLB", "LX_SCGM", "LX_BLM", "LX_SCCB", "LX_PYDX", "LX_GZX", "LX_YJBZ", "LX_MLS", "LX_CML", "LX_SCDD", "LX_SCBB", "LX_SCYG", "LX_WCT", "LX_NCT", "LX_XX", "LX_KMX", "LX_HDCB", "LX_ZDX", "LX_SCSX", "LX_DYT", "LX_HQT", "LX_NKBZ", "LX_HBBZ", "LX_PM", "LX_DDBJ", "LX_DDJF", "LX_TT", "LX_XQ", "LX_FZB", "LX_CHE", "LX_JFLB", "LX_JX", "LX_KJ", "LX_SCLB" };
            foreach (string cmd in layerCmds)
            {
                // Commands with no entry in LayerConfigs get no row, and y does not advance, so
                // the remaining rows close up with no gaps.
                if (!LXSettings.LayerConfigs.ContainsKey(cmd)) continue;
                var cfg = LXSettings.LayerConfigs[cmd];

                // The first column, under the 命令 header, shows the config's Description. The
                // command key itself appears in brackets in the last column.
                System.Windows.Forms.Label label = new System.Windows.Forms.Label { Text = cfg.Description, Location = new Point(10, y), Size = new Size(80, 22), Font = new Font("Microsoft YaHei UI", 8.5f), ForeColor = Color.FromArgb(60, 70, 90) };
                tabLayers.Controls.Add(label);

                System.Windows.Forms.TextBox tb = new System.Windows.Forms.TextBox { Text = cfg.LayerName, Location = new Point(94, y), Size = new Size(100, 24), BackColor = Color.White, ForeColor = Color.FromArgb(30, 35, 45), BorderStyle = BorderStyle.FixedSingle };
                // SaveSettings reads this tag to find the LayerConfigs entry for the row, since
                // the row index alone does not say which command it belongs to.
                tb.Tag = cmd;
                tabLayers.Controls.Add(tb);
                layerTextBoxes.Add(tb);

                // Minimum and Maximum are set before Value. A stored index outside 1 to 256 is
                // shown as 0, so 300 or -1 both display 0.
                NumericUpDown numColor = new NumericUpDown(); numColor.Minimum = 0; numColor.Maximum = 256;
                numColor.Value = (cfg.ColorIndex > 0 && cfg.ColorIndex <= 256) ? cfg.ColorIndex : 0;
                numColor.Location = new Point(198, y); numColor.Size = new Size(58, 24);
                numColor.BackColor = Color.White; numColor.ForeColor = Color.FromArgb(30, 35, 45);
                numColor.Tag = cmd;
                DisableMouseWheel(numColor);
                tabLayers.Controls.Add(numColor);
                layerColorNums.Add(numColor);
                Panel colorBox = new Panel();
                colorBox.Location = new Point(260, y + 2);
                colorBox.Size = new Size(18, 18);
                colorBox.BorderStyle = BorderStyle.FixedSingle;
                int cidx = (int)numColor.Value;
                // A swatch color is drawn only for indices 1 to 255. Both 0 and 256 show light
                // gray, and the handler below applies the same rule.
                colorBox.BackColor = (cidx > 0 && cidx <= 255) ? GetLayerColor(cidx) : Color.LightGray;
                // The lambda captures this iteration's own numColor and colorBox, so changing one
                // row's index repaints only that row's swatch.
                numColor.ValueChanged += (s, e) =>
                {
                    int val = (int)numColor.Value;
                    colorBox.BackColor = (val > 0 && val <= 255) ? GetLayerColor(val) : Color.LightGray;
                };
                tabLayers.Controls.Add(colorBox);
                layerColorPanels.Add(colorBox);

                // 线型下拉框：固定宽度
                ComboBox ltCombo = new ComboBox();
                ltCombo.DropDownStyle = ComboBoxStyle.DropDownList;
                ltCombo.Location = new Point(284, y); ltCombo.Size = new Size(100, 24);
                ltCombo.Font = new Font("Microsoft YaHei UI", 8.5f);
                // The items are column 1 of LineTypeNames in row order. A combo index therefore
                // equals the row index that SaveSettings uses to read column 0.
                for (int i = 0; i < LXSettings.LineTypeNames.GetLength(0); i++) { ltCombo.Items.Add(LXSettings.LineTypeNames[i, 1]); }
                // An empty stored line type selects the row named 连续线. Otherwise LineTypeToChinese
                // turns the stored name into the display name searched for below.
                string desired = string.IsNullOrEmpty(cfg.LineType) ? "连续线" : LXSettings.LineTypeToChinese(cfg.LineType);
                for (int i = 0; i < LXSettings.LineTypeNames.GetLength(0); i++) { if (LXSettings.LineTypeNames[i, 1] == desired) { ltCombo.SelectedIndex = i; break; } }
                // When no display name matches, the first row is chosen, so SelectedIndex is not
                // -1 when SaveSettings reads it.
                if (ltCombo.SelectedIndex < 0) ltCombo.SelectedIndex = 0;
                ltCombo.Tag = cmd;
                // Marking the wheel event as handled stops the wheel over the closed box from
                // changing the selected line type.
                ltCombo.MouseWheel += (s, e) => { if (e is HandledMouseEventArgs h) h.Handled = true; };
                tabLayers.Controls.Add(ltCombo);
                layerLTCombos.Add(ltCombo);

                // 比例输入框：固定宽度
                NumericUpDown numLTScale = new NumericUpDown();
                numLTScale.Location = new Point(390, y); numLTScale.Size = new Size(60, 24);
                // The range is set first so that the Value assignment below is accepted. For
                // example, a stored scale of 0 shows 1.0, 250 shows 100 and 0.05 shows 0.1.
                numLTScale.Minimum = 0.1m; numLTScale.Maximum = 100; numLTScale.DecimalPlaces = 1; numLTScale.Increment = 0.1m;
                // A zero or negative scale falls back to 1.0. A positive stored scale is clamped
                // to 0.1 to 100, since NumericUpDown throws on a Value outside Minimum and
                // Maximum.
                numLTScale.Value = (decimal)System.Math.Min(System.Math.Max(cfg.LineTypeScale > 0 ? cfg.LineTypeScale : 1.0, 0.1), 100);
                numLTScale.BackColor = Color.White; numLTScale.ForeColor = Color.FromArgb(30, 35, 45);
                numLTScale.Tag = cmd;
                DisableMouseWheel(numLTScale);
                tabLayers.Controls.Add(numLTScale);
                layerLTScaleNums.Add(numLTScale);

                System.Windows.Forms.Label lblDesc = new System.Windows.Forms.Label { Text = "[" + cmd + "]", Location = new Point(454, y), Size = new Size(150, 22), Font = new Font("Microsoft YaHei UI", 7.5f), ForeColor = Color.FromArgb(150, 155, 170) };
                tabLayers.Controls.Add(lblDesc);
                y += 28;
            }
        }

        #endregion
    }
}
