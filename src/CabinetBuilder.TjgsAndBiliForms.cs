/*
 * Builds the plugin's small modal dialogs and one geometry scan inside the partial CabinetBuilder
 * class. AuthRegisterForm.DoRegister posts a JSON registration request and turns the reply into
 * null on success or a readable error message. TjgsSettingsForm and BiliForm each load their
 * controls from arguments or defaults, and copy the values into public fields only when OK is
 * clicked, so callers read those fields after a DialogResult.OK. ExtractLineDims walks the current
 * drawing space, collects horizontal and vertical segments lying inside a rectangle, and groups
 * their positions into a SpaceDims. InnerLineInfo, SectionScanResult and SpaceDims are plain
 * holders for that scan.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Forms;

namespace TORLERO
{
    public partial class CabinetBuilder
    {
        private partial class AuthRegisterForm : Form
        {
            /// <summary>
            /// Returns null when the server reports success, otherwise a message string to show the
            /// user; it never throws, because every failure path is caught and turned into text.
            /// </summary>
            private string DoRegister(string username, string password, string displayName)
            {
                try
                {
                    var req = WebRequest.CreateHttp((_authServerUrl ?? "").TrimEnd('/') + "/api/register");
                    req.Method = "POST";
                    req.ContentType = "application/json";
                    // Timeout is in milliseconds, so a server that does not answer within 8
                    // seconds raises a WebException with no response and ends in the "cannot
                    // connect" branch.
                    req.Timeout = 8000;
                    // The JSON is built by hand, so each value goes through EscapeJson to keep
                    // quotes and backslashes in user input from breaking the string literal.
                    string body = "{\"username\":\"" + EscapeJson(username) + "\",\"password\":\"" + EscapeJson(password)
                        + "\",\"display_name\":\"" + EscapeJson(displayName) + "\"}";
                    // The writer is disposed before GetResponse so the request body is flushed and
                    // the stream closed before the reply is awaited.
                    using (var sw = new StreamWriter(req.GetRequestStream())) { sw.Write(body); }
                    using (var resp = req.GetResponse())
                    using (var sr = new StreamReader(resp.GetResponseStream()))
                    {
                        string json = sr.ReadToEnd();
                        // Success is judged by a plain substring search rather than a JSON parser,
                        // so the reply must contain "code":0 with no space after the colon.
                        if (json.Contains("\"code\":0")) return null;
                        // Falls back from a "detail" key to a "message" key; if neither is present
                        // the generic registration-failed text is returned.
                        int i = json.IndexOf("\"detail\"");
                        if (i < 0) i = json.IndexOf("\"message\"");
                        // Takes the first quoted value after the key's colon. For {"detail":"name
                        // taken"}, c points at the colon, q1 just past the next quote, q2 at the
                        // closing quote, and "name taken" is returned.
                        if (i >= 0) { int c = json.IndexOf(':', i); int q1 = json.IndexOf('"', c) + 1; int q2 = json.IndexOf('"', q1); return json.Substring(q1, q2 - q1); }
                        return "注册失败";
                    }
                }
                catch (WebException wex)
                {
                    // A non-success HTTP status arrives here as a WebException carrying the
                    // response; a timeout or refused connection has no response, so hr is null.
                    var hr = wex.Response as HttpWebResponse;
                    if (hr != null)
                    {
                        using (var sr = new StreamReader(hr.GetResponseStream()))
                        {
                            string json = sr.ReadToEnd();
                            // Only the "detail" key is looked for in an error body; without it the
                            // exception text is returned instead.
                            int i = json.IndexOf("\"detail\"");
                            if (i >= 0) { int c = json.IndexOf(':', i); int q1 = json.IndexOf('"', c) + 1; int q2 = json.IndexOf('"', q1); return json.Substring(q1, q2 - q1); }
                        }
                    }
                    return "无法连接服务器: " + wex.Message;
                }
                catch (Exception ex) { return "错误: " + ex.Message; }
            }

            /// <summary>
            /// Backslashes are doubled before quotes are escaped, so the backslashes added for
            /// quotes are not doubled again: a"b becomes a\"b. A null value becomes an empty
            /// string.
            /// </summary>
            private string EscapeJson(string s) { return s == null ? "" : s.Replace("\\", "\\\\").Replace("\"", "\\\""); }
        }
        /// <summary>
        /// Settings dialog for the strip grille: the constructor shows the given values, and the
        /// public fields hold the result once OK is clicked.
        /// </summary>
        internal class TjgsSettingsForm : Form
        {
            /// <summary>
            /// Mode, Type, MarginMode and SpacingMode are 0 or 1, mapped from the first or second
            /// radio button of each pair.
            /// </summary>
            public int Mode;
            public int Type;
            public int MarginMode;
            public int SpacingMode;
            public double BoardThick = 18;
            public double Depth = 580;
            public double SlotDepth;
            /// <summary>
            /// Only one of LeftMargin and RightMargin is non-zero after OK, chosen by MarginMode;
            /// the other is reset to 0.
            /// </summary>
            public double LeftMargin;
            public double RightMargin;
            public double Gap = 40;
            public int Count = 5;
            public bool Fill = true;
            public string Pattern = "ANGLE";
            public int FillColor = 8;
            public double PatternScale = 1.0;
            private RadioButton rbPlan, rbElev, rbType1, rbType2, rbMarginLeft, rbMarginRight, rbFixedGap, rbFixedCount;
            private NumericUpDown numBoardThick, numDepth, numSlotDepth, numMargin, numGap, numCount;
            private CheckBox chkFill;
            private ComboBox cmbPattern;
            private NumericUpDown numFillColor;
            private GroupBox grpMargin;

            /// <summary>
            /// Each NumericUpDown value setter throws ArgumentOutOfRangeException when given a
            /// value outside its Minimum..Maximum, so callers must pass in-range values, for
            /// example depth between 10 and 5000 and boardThick between 1 and 100.
            /// </summary>
            public TjgsSettingsForm(int mode, int type, int marginMode, int spacingMode, double boardThick, double depth, double slotDepth, double leftMargin, double rightMargin, double gap, int count, bool fill, string pattern, int fillColor, double patternScale)
            {
                AutoScaleMode = AutoScaleMode.None; Text = "条格栅参数"; Size = new Size(380, 630); StartPosition = FormStartPosition.CenterParent;
                FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; Font = new Font("Microsoft YaHei", 9f);
                // Controls are stacked by a running y; each 50-high group advances y by 58 and
                // each 80-high group by 88, leaving an 8-pixel gap.
                int y = 10;
                var grpMode = new GroupBox { Text = "模式", Location = new Point(10, y), Size = new Size(350, 50) };
                rbPlan = new RadioButton { Text = "平面", Location = new Point(15, 22), Size = new Size(80, 22) };
                rbElev = new RadioButton { Text = "立面", Location = new Point(110, 22), Size = new Size(80, 22) };
                // Any mode other than 0 selects the second button, so the dialog always has one
                // button of the pair checked.
                if (mode == 0) rbPlan.Checked = true; else rbElev.Checked = true;
                grpMode.Controls.AddRange(new Control[] { rbPlan, rbElev }); Controls.Add(grpMode); y += 58;
                var grpType = new GroupBox { Text = "类型", Location = new Point(10, y), Size = new Size(350, 50) };
                rbType1 = new RadioButton { Text = "类型1", Location = new Point(15, 22), Size = new Size(80, 22) };
                rbType2 = new RadioButton { Text = "均分", Location = new Point(110, 22), Size = new Size(80, 22) };
                if (type == 0) rbType1.Checked = true; else rbType2.Checked = true;
                grpType.Controls.AddRange(new Control[] { rbType1, rbType2 }); Controls.Add(grpType); y += 58;
                var grpSize = new GroupBox { Text = "尺寸", Location = new Point(10, y), Size = new Size(350, 80) };
                var lblBoardThick = new Label { Text = "板厚:", Location = new Point(15, 22), Size = new Size(45, 22) };
                numBoardThick = new NumericUpDown { Location = new Point(60, 20), Size = new Size(70, 22) };
                numBoardThick.DecimalPlaces = 1; numBoardThick.Minimum = 1; numBoardThick.Maximum = 100; numBoardThick.Value = (decimal)boardThick;
                DisableMouseWheel(numBoardThick);
                var lblDepth = new Label { Text = "深度:", Location = new Point(145, 22), Size = new Size(45, 22) };
                numDepth = new NumericUpDown { Location = new Point(190, 20), Size = new Size(70, 22) };
                numDepth.DecimalPlaces = 0; numDepth.Minimum = 10; numDepth.Maximum = 5000; numDepth.Value = (decimal)depth;
                DisableMouseWheel(numDepth);
                var lblSlotDepth = new Label { Text = "槽深度:", Location = new Point(15, 50), Size = new Size(55, 22) };
                numSlotDepth = new NumericUpDown { Location = new Point(70, 48), Size = new Size(70, 22) };
                numSlotDepth.DecimalPlaces = 1; numSlotDepth.Minimum = 0; numSlotDepth.Maximum = 500; numSlotDepth.Value = (decimal)slotDepth;
                DisableMouseWheel(numSlotDepth);
                grpSize.Controls.AddRange(new Control[] { lblBoardThick, numBoardThick, lblDepth, numDepth, lblSlotDepth, numSlotDepth }); Controls.Add(grpSize); y += 88;
                grpMargin = new GroupBox { Text = "边距(类型1)", Location = new Point(10, y), Size = new Size(350, 80) };
                rbMarginLeft = new RadioButton { Text = "左边距", Location = new Point(15, 20), Size = new Size(75, 22) };
                rbMarginRight = new RadioButton { Text = "右边距", Location = new Point(95, 20), Size = new Size(75, 22) };
                if (marginMode == 0) rbMarginLeft.Checked = true; else rbMarginRight.Checked = true;
                var lblMgn = new Label { Text = "边距:", Location = new Point(15, 48), Size = new Size(40, 22) };
                // One numeric box serves both margins; it starts with whichever margin the current
                // marginMode selects.
                double initMgn = (marginMode == 0) ? leftMargin : rightMargin;
                numMargin = new NumericUpDown { Location = new Point(55, 46), Size = new Size(70, 22) };
                numMargin.DecimalPlaces = 1; numMargin.Minimum = 0; numMargin.Maximum = 5000; numMargin.Value = (decimal)initMgn;
                DisableMouseWheel(numMargin);
                grpMargin.Controls.AddRange(new Control[] { rbMarginLeft, rbMarginRight, lblMgn, numMargin }); Controls.Add(grpMargin); y += 88;
                var grpSpacing = new GroupBox { Text = "分布", Location = new Point(10, y), Size = new Size(350, 80) };
                rbFixedGap = new RadioButton { Text = "固定间距", Location = new Point(15, 20), Size = new Size(85, 22) };
                rbFixedCount = new RadioButton { Text = "固定数量", Location = new Point(110, 20), Size = new Size(85, 22) };
                if (spacingMode == 0) rbFixedGap.Checked = true; else rbFixedCount.Checked = true;
                var lblGap = new Label { Text = "间距:", Location = new Point(15, 50), Size = new Size(40, 22) };
                numGap = new NumericUpDown { Location = new Point(55, 48), Size = new Size(70, 22) };
                // Minimum 1 keeps the gap from being zero when fixed spacing is chosen.
                numGap.DecimalPlaces = 1; numGap.Minimum = 1; numGap.Maximum = 5000; numGap.Value = (decimal)gap;
                DisableMouseWheel(numGap);
                var lblCount = new Label { Text = "数量:", Location = new Point(140, 50), Size = new Size(40, 22) };
                numCount = new NumericUpDown { Location = new Point(180, 48), Size = new Size(70, 22) };
                numCount.DecimalPlaces = 0; numCount.Minimum = 1; numCount.Maximum = 500; numCount.Value = count;
                DisableMouseWheel(numCount);
                grpSpacing.Controls.AddRange(new Control[] { rbFixedGap, rbFixedCount, lblGap, numGap, lblCount, numCount }); Controls.Add(grpSpacing); y += 88;
                chkFill = new CheckBox { Text = "格栅填充", Location = new Point(15, y), Size = new Size(100, 22) }; chkFill.Checked = fill; Controls.Add(chkFill); y += 28;
                var lblPat = new Label { Text = "图案:", Location = new Point(15, y), Size = new Size(40, 22) };
                cmbPattern = new ComboBox { Location = new Point(55, y - 2), Size = new Size(120, 22) };
                cmbPattern.DropDownStyle = ComboBoxStyle.DropDownList;
                string[] pats = { "ANGLE", "AR-RROOF", "AR-CONC", "AR-SAND", "ANSI31", "ANSI32", "ANSI33", "ANSI34", "ANSI37", "ANSI38", "HONEY", "GRAVEL", "CROSS", "NET", "SOLID" };
                cmbPattern.Items.AddRange(pats);
                // A pattern name not in the list, including null, falls back to index 0 so the
                // drop-down always has a selection.
                int patIdx = Array.IndexOf(pats, pattern);
                if (patIdx < 0) patIdx = 0;
                cmbPattern.SelectedIndex = patIdx;
                var lblPatColor = new Label { Text = "颜色:", Location = new Point(190, y), Size = new Size(40, 22) };
                numFillColor = new NumericUpDown { Location = new Point(230, y - 2), Size = new Size(60, 22) };
                // The colour box allows 0 to 256, one step beyond the 255 handled by
                // GetLayerColor.
                numFillColor.DecimalPlaces = 0; numFillColor.Minimum = 0; numFillColor.Maximum = 256; numFillColor.Value = fillColor;
                DisableMouseWheel(numFillColor);
                Controls.AddRange(new Control[] { chkFill, lblPat, cmbPattern, lblPatColor, numFillColor });
                y += 28;
                var lblPatScale = new Label { Text = "比例:", Location = new Point(15, y), Size = new Size(40, 22) };
                // This box is a local rather than a field; the OK handler still reads it because
                // the lambda captures the local.
                var numPatternScale = new NumericUpDown { Location = new Point(55, y - 2), Size = new Size(70, 22) };
                numPatternScale.DecimalPlaces = 1; numPatternScale.Minimum = 0.1M; numPatternScale.Maximum = 1000; numPatternScale.Value = (decimal)patternScale;
                DisableMouseWheel(numPatternScale);
                Controls.AddRange(new Control[] { lblPatScale, numPatternScale });
                y += 30;
                var btnOk = new Button { Text = "确认", Size = new Size(80, 30), Location = new Point(120, y), BackColor = Color.FromArgb(66, 139, 237), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
                // All outputs are written only here, so cancelling or closing the window leaves
                // the fields at their defaults. The margin value is routed to LeftMargin or
                // RightMargin by the radio choice made at OK time.
                btnOk.Click += (a, b) => { Mode = rbPlan.Checked ? 0 : 1; Type = rbType1.Checked ? 0 : 1; MarginMode = rbMarginLeft.Checked ? 0 : 1; SpacingMode = rbFixedGap.Checked ? 0 : 1; BoardThick = (double)numBoardThick.Value; Depth = (double)numDepth.Value; SlotDepth = (double)numSlotDepth.Value; LeftMargin = (MarginMode == 0) ? (double)numMargin.Value : 0; RightMargin = (MarginMode == 1) ? (double)numMargin.Value : 0; Gap = (double)numGap.Value; Count = (int)numCount.Value; Fill = chkFill.Checked; Pattern = cmbPattern.SelectedItem != null ? cmbPattern.SelectedItem.ToString() : "ANGLE"; FillColor = (int)numFillColor.Value; PatternScale = (double)numPatternScale.Value; DialogResult = DialogResult.OK; Close(); };
                var btnCancel = new Button { Text = "取消", Size = new Size(80, 30), Location = new Point(210, y), FlatStyle = FlatStyle.Flat };
                btnCancel.Click += (a, b) => { DialogResult = DialogResult.Cancel; Close(); };
                Controls.AddRange(new Control[] { btnOk, btnCancel }); AcceptButton = btnOk; CancelButton = btnCancel;
                // Both buttons get a handler because CheckedChanged fires on each radio button of
                // a group; either way the margin group is visible only while the first type is
                // checked.
                rbType1.CheckedChanged += (a, b) => { grpMargin.Visible = rbType1.Checked; };
                rbType2.CheckedChanged += (a, b) => { grpMargin.Visible = rbType1.Checked; };
                // The initial visibility is set after the handlers are attached because setting
                // Checked in the constructor ran before they existed.
                if (type == 1) grpMargin.Visible = false;
                // The two Win32 helpers run last, after all controls are added, so they act on the
                // complete layout.
                Win32.EnableAutoScroll(this);
                Win32.ClampFormToCadWindow(this);
            }

            /// <summary>
            /// Marks wheel events handled on the box and on its child controls (the edit area and
            /// arrows), so scrolling over the form does not silently step a value.
            /// </summary>
            private void DisableMouseWheel(NumericUpDown n)
            {
                n.MouseWheel += (s, e) => { ((HandledMouseEventArgs)e).Handled = true; };
                foreach (Control c in n.Controls)
                    c.MouseWheel += (s, e) => { ((HandledMouseEventArgs)e).Handled = true; };
            }

            /// <summary>
            /// Maps an AutoCAD colour index to an RGB colour for preview: 1 to 9 and 250 to 255
            /// come from fixed entries, 10 to 249 are computed, and anything else becomes light
            /// gray.
            /// </summary>
            internal static Color GetLayerColor(int aci)
            {
                if (aci == 1) return Color.FromArgb(255, 0, 0);
                if (aci == 2) return Color.FromArgb(255, 255, 0);
                if (aci == 3) return Color.FromArgb(0, 255, 0);
                if (aci == 4) return Color.FromArgb(0, 255, 255);
                if (aci == 5) return Color.FromArgb(0, 0, 255);
                if (aci == 6) return Color.FromArgb(255, 0, 255);
                if (aci == 7) return Color.FromArgb(255, 255, 255);
                if (aci == 8) return Color.FromArgb(128, 128, 128);
                if (aci == 9) return Color.FromArgb(192, 192, 192);
                else if (aci == 250) return Color.FromArgb(51, 51, 51);
                if (aci == 251) return Color.FromArgb(91, 91, 91);
                if (aci == 252) return Color.FromArgb(132, 132, 132);
                if (aci == 253) return Color.FromArgb(173, 173, 173);
                if (aci == 254) return Color.FromArgb(214, 214, 214);
                if (aci == 255) return Color.FromArgb(255, 255, 255);
                if (aci >= 10 && aci <= 249)
                {
                    // The computed range is split into groups of 50 by hue, blocks of 10 by
                    // brightness and single steps by saturation. For aci 35: idx 25, hueGroup 0,
                    // brightIdx 2, satIdx 5.
                    int idx = aci - 10;
                    int hueGroup = idx / 50;
                    int brightIdx = (idx % 50) / 10;
                    int satIdx = idx % 10;
                    int[] hueR = { 255, 255, 0, 0, 0, 255 };
                    int[] hueG = { 0, 255, 255, 255, 0, 0 };
                    int[] hueB = { 0, 0, 0, 255, 255, 255 };
                    // Brightness falls by 0.2 per block and saturation by 0.08 per step; in the
                    // aci 35 example bright and sat are both 0.6.
                    double bright = 1.0 - brightIdx * 0.2;
                    double sat = 1.0 - satIdx * 0.08;
                    // Scales the base hue by brightness and saturation, then blends toward white
                    // by (1 - sat). For aci 35, red is 255*0.6*0.6 + 255*0.4 = 193.8, truncated to
                    // 193, while green and blue are 102. The clamp keeps each channel within
                    // 0..255.
                    int r = Math.Min(255, Math.Max(0, (int)(hueR[hueGroup] * bright * sat + 255 * (1 - sat))));
                    int g = Math.Min(255, Math.Max(0, (int)(hueG[hueGroup] * bright * sat + 255 * (1 - sat))));
                    int b = Math.Min(255, Math.Max(0, (int)(hueB[hueGroup] * bright * sat + 255 * (1 - sat))));
                    return Color.FromArgb(r, g, b);
                }
                return Color.LightGray;
            }
        }
        /// <summary>
        /// Asks for a dimension scale; DimscaleValue keeps its default of 10 unless OK accepts a
        /// valid entry.
        /// </summary>
        private class BiliForm : Form
        {
            private ComboBox cmbBili;
            public double DimscaleValue = 10;

            public BiliForm()
            {
                AutoScaleMode = AutoScaleMode.None; Text = "标注比例"; Size = new Size(360, 200); StartPosition = FormStartPosition.CenterParent;
                FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; Font = new Font("Microsoft YaHei", 9f);
                var lblBili = new Label { Text = "选择标注比例:", Location = new Point(14, 22), Size = new Size(95, 24) };
                // DropDown style lets the user type a value that is not in the list as well as
                // pick a preset.
                cmbBili = new ComboBox { Location = new Point(115, 20), Size = new Size(110, 24), DropDownStyle = ComboBoxStyle.DropDown };
                cmbBili.Items.AddRange(new object[] { "1:1", "1:5", "1:10", "1:15", "1:20", "1:25", "1:30", "1:35", "1:40", "1:45", "1:50", "1:60", "1:70", "1:80", "1:90", "1:100" });
                cmbBili.Text = "1:10";
                var lblBiliHint = new Label { Text = "仅设置全局比例（箭头/偏移等按比例放大），\r\n文字高度与箭头大小保持标注样式原值。", Location = new Point(14, 56), Size = new Size(330, 44) };
                var btnOk = new Button { Text = "确定", Size = new Size(80, 30), Location = new Point(120, 118), FlatStyle = FlatStyle.Flat };
                // Accepts "1:25" or "25": with a colon, the text after the last colon is parsed,
                // so "1:25" gives 25. Parsing uses the current culture, and unparsable text leaves
                // 0, which fails the 0.01 to 10000 check; the warning keeps the dialog open.
                btnOk.Click += (a, b) => { double bv = 0; string bt = cmbBili.Text.Trim(); if (bt.Contains(":")) { var parts = bt.Split(':'); double.TryParse(parts[parts.Length - 1], out bv); } else double.TryParse(bt, out bv); if (bv < 0.01 || bv > 10000) { MessageBox.Show("比例值无效，请输入 0.01 ~ 10000 之间的数字（如 10 或 1:10）", "标注比例", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; } DimscaleValue = bv; DialogResult = DialogResult.OK; Close(); };
                var btnCancel = new Button { Text = "取消", Size = new Size(80, 30), Location = new Point(210, 118), FlatStyle = FlatStyle.Flat };
                btnCancel.Click += (a, b) => { DialogResult = DialogResult.Cancel; Close(); };
                Controls.AddRange(new Control[] { lblBili, cmbBili, lblBiliHint, btnOk, btnCancel });
                AcceptButton = btnOk; CancelButton = btnCancel;
                Win32.EnableAutoScroll(this);
                Win32.ClampFormToCadWindow(this);
            }
        }
        /// <summary>
        /// Snapshot of a segment's two endpoints; DX, DY and Length are recomputed from them on
        /// each read, so (0,0) to (3,4) gives length 5.
        /// </summary>
        private class InnerLineInfo
        {
            public Point3d Start, End;
            public double DX { get { return End.X - Start.X; } }
            public double DY { get { return End.Y - Start.Y; } }
            public double Length { get { return Math.Sqrt(DX * DX + DY * DY); } }
            public InnerLineInfo(Point3d s, Point3d e) { Start = s; End = e; }
        }
        /// <summary>
        /// Holds an orientation flag and a list of coordinates for a section scan.
        /// </summary>
        private class SectionScanResult { public bool IsVertical; public List<double> Coords = new List<double>(); }
        /// <summary>
        /// 框内的横线/竖线位置 → 间距。HIntervals 是竖线之间的 X 间距, VIntervals 是横线之间的 Y
        /// 间距; TopH/BottomH 只取伸到框上半/下半的竖线, LeftV/RightV 只取伸到框左半/右半的横线,
        /// 这样从某一侧标注时只标这一侧看得到的分格。ignoreLayers 中图层(大写)上的线不计。
        /// </summary>
        private SpaceDims ExtractLineDims(double minX, double minY, double maxX, double maxY, HashSet<string> ignoreLayers)
        {
            // hLines and vLines are filled by the addSeg closure below and read after the
            // transaction ends.
            var hLines = new List<InnerLineInfo>();
            var vLines = new List<InnerLineInfo>();
            // 两端都在框内(容差 TOL)的水平/竖直线段才算, 斜线不计
            Action<Point3d, Point3d> addSeg = (a, b) =>
            {
                // A segment is kept only if its whole extent lies in the box widened by TOL on
                // every side, so lines crossing the border are dropped.
                if (Math.Min(a.X, b.X) < minX - TOL || Math.Max(a.X, b.X) > maxX + TOL || Math.Min(a.Y, b.Y) < minY - TOL || Math.Max(a.Y, b.Y) > maxY + TOL) return;
                // A zero-length segment meets both tests and is stored as horizontal, because that
                // test comes first.
                if (Math.Abs(a.Y - b.Y) < TOL) hLines.Add(new InnerLineInfo(a, b));
                else if (Math.Abs(a.X - b.X) < TOL) vLines.Add(new InnerLineInfo(a, b));
            };
            using (var tr = _db.TransactionManager.StartTransaction())
            {
                // Scans whichever space is current, model or paper, not always model space.
                var ms = (BlockTableRecord)tr.GetObject(_db.CurrentSpaceId, OpenMode.ForRead);
                foreach (ObjectId id in ms)
                {
                    Entity ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    // Layer names are upper-cased before lookup, so ignoreLayers must hold
                    // upper-case names; a null layer is treated as empty.
                    if (ent == null || ignoreLayers.Contains((ent.Layer ?? "").ToUpperInvariant())) continue;
                    if (ent is Line ln) addSeg(ln.StartPoint, ln.EndPoint);
                    else if (ent is Polyline pl)
                    {
                        // An open polyline with 4 vertices gives 3 segments; a closed one gives 4,
                        // and the modulo makes the last segment run from vertex 3 back to vertex
                        // 0. Arc segments are read only as their chord endpoints.
                        int n = pl.Closed ? pl.NumberOfVertices : pl.NumberOfVertices - 1;
                        for (int i = 0; i < n; i++) addSeg(pl.GetPoint3dAt(i), pl.GetPoint3dAt((i + 1) % pl.NumberOfVertices));
                    }
                }
                // Nothing is modified; committing just ends the read-only transaction normally.
                tr.Commit();
            }
            // The midpoints split the box into halves for the one-sided lists below.
            double midX = (minX + maxX) / 2.0, midY = (minY + maxY) / 2.0;
            return new SpaceDims
            {
                Space = new RectInfo { MinX = minX, MinY = minY, MaxX = maxX, MaxY = maxY },
                HIntervals = CalcLineGaps(vLines, false),
                VIntervals = CalcLineGaps(hLines, true),
                TopH = CalcLineGaps(vLines.Where(l => Math.Max(l.Start.Y, l.End.Y) > midY).ToList(), false),
                BottomH = CalcLineGaps(vLines.Where(l => Math.Min(l.Start.Y, l.End.Y) < midY).ToList(), false),
                LeftV = CalcLineGaps(hLines.Where(l => Math.Min(l.Start.X, l.End.X) < midX).ToList(), true),
                RightV = CalcLineGaps(hLines.Where(l => Math.Max(l.Start.X, l.End.X) > midX).ToList(), true)
            };
        }
        /// <summary>
        /// Result of ExtractLineDims: the scanned rectangle plus spacing lists from all inner lines
        /// and from lines reaching each side.
        /// </summary>
        private class SpaceDims
        {
            public RectInfo Space;
            public List<DimInterval> HIntervals, VIntervals;
            public List<DimInterval> TopH, BottomH, LeftV, RightV;
            /// <summary>
            /// ExtractLineDims does not set these four lists, so they are null in the object it
            /// returns.
            /// </summary>
            public List<DimInterval> TopHMid, BottomHMid, LeftVMid, RightVMid;
        }
    }
}
