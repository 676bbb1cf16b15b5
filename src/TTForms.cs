/*
 * Builds two modal dialogs. TTForm gathers multi-line text, a style name and a height for a text
 * annotation. As the user types, the line at the caret is matched against preset texts and a text
 * library, and matches are ranked by usage count; a click or Tab then replaces that line with the
 * chosen match. Preset texts are edited through InputForm and written back with
 * LXSettings.SaveConfig after each change. Both forms refuse blank input on OK by setting
 * DialogResult back to None, which keeps the dialog open.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;
using NPinyin;

namespace TORLERO
{
    // ==================== 文字标注输入窗口（多行文本框） ====================
    public class TTForm : Form
    {
        /// <summary>
        /// Multi-line content box; the line holding its caret is the search keyword for the
        /// candidate list.
        /// </summary>
        private TextBox _txtContent;
        private ListBox _lstCandidates;
        private ComboBox _cmbPreset;
        private TextBox _txtStyle;
        private NumericUpDown _numHeight;

        /// <summary>
        /// Returns the raw text untrimmed, including any CRLF line breaks between lines.
        /// </summary>
        public string MTextContent => _txtContent.Text;
        public string TxtStyle
        {
            // Trimmed on read; assigning null stores an empty string.
            get => _txtStyle.Text.Trim();
            set => _txtStyle.Text = value ?? "";
        }
        public double TxtHeight
        {
            get => (double)_numHeight.Value;
            // Clamped to the NumericUpDown's Minimum and Maximum of 1 and 10000 so an out-of-range
            // value is not rejected by the control: 0 becomes 1 and 20000 becomes 10000.
            set => _numHeight.Value = (decimal)Math.Max(1, Math.Min(10000, value));
        }

        /// <summary>
        /// Strips every digit from the pinyin string. An exception or an empty result gives "", so
        /// a failed conversion only means the text cannot match by pinyin.
        /// </summary>
        private static string GetPinyin(string text)
        {
            try
            {
                string py = Pinyin.GetPinyin(text, System.Text.Encoding.UTF8);
                if (string.IsNullOrEmpty(py))
                    return "";
                return System.Text.RegularExpressions.Regex.Replace(py, @"\d", "");
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Any exception from the library gives "", so such text can still match directly but not
        /// by initials.
        /// </summary>
        private static string GetInitials(string text)
        {
            try
            {
                return Pinyin.GetInitials(text, System.Text.Encoding.UTF8);
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Runs on every TextChanged. The trimmed caret line is the keyword, and an empty keyword
        /// hides the list. Each preset and library string is tested once. A match is a
        /// case-sensitive substring hit on the text itself, or otherwise a case-insensitive hit on
        /// its pinyin or its initials.
        /// </summary>
        private void RefreshCandidates()
        {
            string keyword = GetCurrentLineText().Trim();
            _lstCandidates.Items.Clear();
            if (string.IsNullOrEmpty(keyword)) { _lstCandidates.Visible = false; return; }
            // Only the pinyin and initials comparison uses the upper-cased keyword, so it ignores
            // case while the direct Contains check does not.
            string kwUpper = keyword.ToUpperInvariant();
            var results = new List<string>();
            var shown = new HashSet<string>();
            void Push(string s)
            {
                // Only matched strings go into shown, so text present in both the presets and the
                // library is listed once, at its first position.
                if (shown.Contains(s)) return;
                bool match = s.Contains(keyword);
                if (!match)
                {
                    string py = GetPinyin(s).ToUpperInvariant();
                    string init = GetInitials(s).ToUpperInvariant();
                    match = py.Contains(kwUpper) || init.Contains(kwUpper);
                }
                if (match) { shown.Add(s); results.Add(s); }
            }
            // Presets are tested before library entries, which sets the insertion order before
            // sorting.
            foreach (var s in LXSettings.TTPresetTexts) Push(s);
            foreach (var s in TTCommands.LoadTextLib()) Push(s);
            var usage = TTCommands.LoadUsage();
            // Sorts by usage count in descending order, and strings absent from the usage map
            // count as 0: with usage a=5 and b=2, a comes first. List.Sort is not stable, so
            // strings with equal counts may not keep their insertion order.
            results.Sort((a, b) =>
            {
                int ua = usage.ContainsKey(a) ? usage[a] : 0;
                int ub = usage.ContainsKey(b) ? usage[b] : 0;
                return ub.CompareTo(ua);
            });
            foreach (var s in results) _lstCandidates.Items.Add(s);
            // The list is shown only when at least one string matched.
            _lstCandidates.Visible = _lstCandidates.Items.Count > 0;
        }

        /// <summary>
        /// Finds the line around the caret. The start is one past the last '\n' before the caret,
        /// and the end is the next '\n' at or after it, or the end of the text. For "ab\r\ncd" with
        /// the caret at 5, the start is 4 and the end is 6, giving "cd". With the caret at 2, the
        /// range is 0 to 3, giving "ab\r", and TrimEnd returns "ab".
        /// </summary>
        private string GetCurrentLineText()
        {
            int pos = _txtContent.SelectionStart;
            string txt = _txtContent.Text;
            if (string.IsNullOrEmpty(txt)) return "";
            // When no '\n' is found, LastIndexOf returns -1, so the +1 makes the start 0. A caret
            // at 0 skips the search entirely.
            int lineStart = pos > 0 ? txt.LastIndexOf('\n', pos - 1) + 1 : 0;
            int lineEnd = txt.IndexOf('\n', pos);
            if (lineEnd < 0) lineEnd = txt.Length;
            return txt.Substring(lineStart, lineEnd - lineStart).TrimEnd('\r');
        }

        /// <summary>
        /// Uses the same line bounds as GetCurrentLineText and replaces the whole caret line, not
        /// only the typed part, with the candidate. A null or empty candidate is ignored, which
        /// covers a click on the list with nothing selected.
        /// </summary>
        private void ApplyCandidate(string candidate)
        {
            if (string.IsNullOrEmpty(candidate)) return;
            int pos = _txtContent.SelectionStart;
            string txt = _txtContent.Text;
            int lineStart = pos > 0 ? txt.LastIndexOf('\n', pos - 1) + 1 : 0;
            int lineEnd = txt.IndexOf('\n', pos);
            if (lineEnd < 0) lineEnd = txt.Length;
            var sb = new System.Text.StringBuilder();
            sb.Append(txt.Substring(0, lineStart));
            sb.Append(candidate);
            sb.Append(txt.Substring(lineEnd));
            // The caret goes just past the inserted text: with a line start of 4 and a 3-character
            // candidate, it lands at 7.
            int newPos = lineStart + candidate.Length;
            // Assigning Text raises TextChanged, so RefreshCandidates runs again, and it resets
            // the selection. That is why the caret is placed only after this line.
            _txtContent.Text = sb.ToString();
            _txtContent.SelectionStart = newPos;
            _txtContent.SelectionLength = 0;
        }

        public TTForm()
        {
            // With scaling off, the fixed pixel coordinates in InitUI are used as they are.
            AutoScaleMode = AutoScaleMode.None;
            InitUI();
            Win32.EnableAutoScroll(this);
            Win32.ClampFormToCadWindow(this);
        }

        private void InitUI()
        {
            this.Text = "LX_TT - 文字标注";
            this.Size = new Size(520, 550);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.MaximizeBox = false;
            this.MinimizeBox = false;

            // Running vertical offset: each row of controls is placed at y, and y then moves down
            // past that row.
            int y = 20;

            var lblContent = new Label { Text = "文字内容 (多行，输入时自动匹配):", Location = new Point(20, y), Size = new Size(480, 22), Font = new Font("Microsoft YaHei UI", 9) };
            this.Controls.Add(lblContent);
            y += 25;

            _txtContent = new TextBox
            {
                Location = new Point(20, y),
                Size = new Size(480, 100),
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                Font = new Font("Microsoft YaHei UI", 9.5f)
            };
            _txtContent.TextChanged += (s, e) => RefreshCandidates();
            this.Controls.Add(_txtContent);
            y += 108;

            _lstCandidates = new ListBox
            {
                Location = new Point(20, y),
                Size = new Size(480, 100),
                Font = new Font("Microsoft YaHei UI", 9.5f),
                IntegralHeight = false,
                Visible = false
            };
            // Clicking applies the clicked item. SelectedItem can be null, which ApplyCandidate
            // ignores.
            _lstCandidates.Click += (s, e) => ApplyCandidate(_lstCandidates.SelectedItem?.ToString());
            // Tab accepts the top-ranked suggestion. The key press is suppressed so no tab
            // character is typed. This only happens when the list has at least one item; then
            // Tab is made an input key so it reaches KeyDown instead of moving the focus.
            _txtContent.PreviewKeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Tab && _lstCandidates.Items.Count > 0) e.IsInputKey = true;
            };
            _txtContent.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Tab && _lstCandidates.Items.Count > 0)
                {
                    e.SuppressKeyPress = true;
                    // Item 0 is the highest-usage match after the sort in RefreshCandidates.
                    ApplyCandidate(_lstCandidates.Items[0].ToString());
                }
            };
            this.Controls.Add(_lstCandidates);
            y += 110;

            var lblPreset = new Label { Text = "预设文字:", Location = new Point(20, y), Size = new Size(80, 22), Font = new Font("Microsoft YaHei UI", 9) };
            this.Controls.Add(lblPreset);

            _cmbPreset = new ComboBox
            {
                Location = new Point(100, y),
                Size = new Size(260, 24),
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = new Font("Microsoft YaHei UI", 9.5f)
            };
            // The combo is filled once, in the same order as LXSettings.TTPresetTexts. The modify
            // handler depends on this, using one list index for both.
            foreach (var t in LXSettings.TTPresetTexts)
                _cmbPreset.Items.Add(t);
            // Re-selecting the item that is already selected raises no event, so it is not
            // appended a second time.
            _cmbPreset.SelectedIndexChanged += (s, e) =>
            {
                if (_cmbPreset.SelectedItem != null)
                {
                    string text = _cmbPreset.SelectedItem.ToString();
                    // A new line is started only when the box has text that does not already end
                    // in a newline. The append raises TextChanged, so the suggestions are
                    // refreshed.
                    if (!string.IsNullOrEmpty(_txtContent.Text) && !_txtContent.Text.EndsWith("\n"))
                        _txtContent.AppendText("\r\n" + text);
                    else
                        _txtContent.AppendText(text);
                }
            };
            this.Controls.Add(_cmbPreset);

            var btnAddPreset = new Button
            {
                Text = "添加",
                Location = new Point(370, y),
                Size = new Size(42, 24),
                Font = new Font("Microsoft YaHei UI", 8.5f)
            };
            btnAddPreset.Click += (s, e) =>
            {
                using var inputForm = new InputForm("添加预设文字", "请输入预设文字:", "");
                if (inputForm.ShowDialog(this) == DialogResult.OK)
                {
                    string newText = inputForm.InputText.Trim();
                    // Blank or duplicate text is ignored without a message. Otherwise the text is
                    // appended to both the settings list and the combo, which keeps their indices
                    // aligned.
                    if (!string.IsNullOrEmpty(newText) && !LXSettings.TTPresetTexts.Contains(newText))
                    {
                        LXSettings.TTPresetTexts.Add(newText);
                        _cmbPreset.Items.Add(newText);
                        LXSettings.SaveConfig();
                    }
                }
            };
            this.Controls.Add(btnAddPreset);

            var btnDeletePreset = new Button
            {
                Text = "删除",
                Location = new Point(416, y),
                Size = new Size(42, 24),
                Font = new Font("Microsoft YaHei UI", 8.5f)
            };
            btnDeletePreset.Click += (s, e) =>
            {
                if (_cmbPreset.SelectedIndex < 0)
                {
                    MessageBox.Show("请先选择要删除的预设文字", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                string selectedItem = _cmbPreset.SelectedItem.ToString();
                var confirm = MessageBox.Show($"确定删除预设文字 \"{selectedItem}\"?", "确认删除",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (confirm == DialogResult.Yes)
                {
                    // List.Remove drops the first equal string, while the combo drops its item by
                    // index. Both point to the same entry because add and modify here reject
                    // duplicates.
                    LXSettings.TTPresetTexts.Remove(selectedItem);
                    _cmbPreset.Items.RemoveAt(_cmbPreset.SelectedIndex);
                    LXSettings.SaveConfig();
                }
            };
            this.Controls.Add(btnDeletePreset);

            var btnModifyPreset = new Button
            {
                Text = "修改",
                Location = new Point(462, y),
                Size = new Size(42, 24),
                Font = new Font("Microsoft YaHei UI", 8.5f)
            };
            btnModifyPreset.Click += (s, e) =>
            {
                if (_cmbPreset.SelectedIndex < 0)
                {
                    MessageBox.Show("请先选择要修改的预设文字", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                string oldText = _cmbPreset.SelectedItem.ToString();
                using var inputForm = new InputForm("修改预设文字", "修改为:", oldText);
                if (inputForm.ShowDialog(this) == DialogResult.OK)
                {
                    string newText = inputForm.InputText.Trim();
                    if (!string.IsNullOrEmpty(newText) && !LXSettings.TTPresetTexts.Contains(newText))
                    {
                        // The settings index is reused for the combo item. Text identical to the
                        // old value is rejected by the Contains check above, so an unchanged edit
                        // does nothing.
                        int idx = LXSettings.TTPresetTexts.IndexOf(oldText);
                        if (idx >= 0)
                        {
                            LXSettings.TTPresetTexts[idx] = newText;
                            _cmbPreset.Items[idx] = newText;
                            LXSettings.SaveConfig();
                        }
                    }
                }
            };
            this.Controls.Add(btnModifyPreset);
            y += 32;

            var btnClearRecords = new Button
            {
                Text = "清除记录",
                Location = new Point(20, y),
                Size = new Size(100, 26),
                Font = new Font("Microsoft YaHei UI", 9),
                BackColor = Color.FromArgb(255, 80, 80),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            btnClearRecords.FlatAppearance.BorderSize = 0;
            btnClearRecords.Click += (s, e) =>
            {
                var confirm = MessageBox.Show("确定清除所有文字库记录和使用统计?", "确认",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (confirm == DialogResult.Yes)
                {
                    // Only the text library and the usage records are cleared through TTCommands;
                    // the preset texts and the combo are left as they are.
                    TTCommands.ClearAllRecords();
                    // The visible list is emptied by hand, because clearing records changes no
                    // text and so raises no TextChanged.
                    _lstCandidates.Items.Clear();
                    _lstCandidates.Visible = false;
                    MessageBox.Show("已清除", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            };
            this.Controls.Add(btnClearRecords);
            y += 34;

            var lblStyle = new Label { Text = "文字样式:", Location = new Point(20, y), Size = new Size(80, 22), Font = new Font("Microsoft YaHei UI", 9) };
            this.Controls.Add(lblStyle);
            _txtStyle = new TextBox
            {
                Location = new Point(100, y),
                Size = new Size(120, 24),
                Font = new Font("Microsoft YaHei UI", 9.5f)
            };
            this.Controls.Add(_txtStyle);
            y += 35;

            var lblHeight = new Label { Text = "文字高度:", Location = new Point(20, y), Size = new Size(80, 22), Font = new Font("Microsoft YaHei UI", 9) };
            this.Controls.Add(lblHeight);
            _numHeight = new NumericUpDown
            {
                Location = new Point(100, y),
                Size = new Size(100, 24),
                Minimum = 1,
                Maximum = 10000,
                DecimalPlaces = 1,
                Increment = 10,
                Value = 300,
                Font = new Font("Microsoft YaHei UI", 9.5f)
            };
            this.Controls.Add(_numHeight);
            // Gap before the button row; the height default of 300 is set above and lies inside
            // the 1 to 10000 range.
            y += 45;

            var btnOk = new Button
            {
                Text = "确定", Location = new Point(120, y), Size = new Size(100, 35),
                DialogResult = DialogResult.OK,
                Font = new Font("Microsoft YaHei UI", 10, FontStyle.Bold),
                BackColor = Color.FromArgb(66, 139, 237),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            btnOk.FlatAppearance.BorderSize = 0;
            // Blank content sets DialogResult back to None, which cancels the button's own OK and
            // keeps the form open. Otherwise the form closes with OK.
            btnOk.Click += (s, e) =>
            {
                if (string.IsNullOrWhiteSpace(_txtContent.Text))
                {
                    MessageBox.Show("请输入文字内容", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    this.DialogResult = DialogResult.None;
                    return;
                }
                this.DialogResult = DialogResult.OK;
                Close();
            };
            this.Controls.Add(btnOk);

            var btnCancel = new Button
            {
                Text = "取消", Location = new Point(240, y), Size = new Size(100, 35),
                DialogResult = DialogResult.Cancel,
                Font = new Font("Microsoft YaHei UI", 10),
                BackColor = Color.FromArgb(220, 220, 220),
                FlatStyle = FlatStyle.Flat
            };
            btnCancel.FlatAppearance.BorderSize = 0;
            this.Controls.Add(btnCancel);

            // With AcceptsReturn left false on the multi-line box, Enter in the content box
            // presses OK instead of inserting a line break, and Escape cancels.
            this.AcceptButton = btnOk;
            this.CancelButton = btnCancel;
        }
    }

    // ==================== 输入窗口 ====================
    internal class InputForm : Form
    {
        /// <summary>
        /// Single-line prompt dialog. InputText is returned untrimmed, so callers trim it
        /// themselves.
        /// </summary>
        private TextBox _txtInput;
        public string InputText => _txtInput.Text;

        public InputForm(string title, string prompt, string defaultText = "")
        {
            AutoScaleMode = AutoScaleMode.None;
            this.Text = title;
            this.Size = new Size(340, 160);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            // CenterParent centers over the owner passed to ShowDialog, as both callers in TTForm
            // do.
            this.StartPosition = FormStartPosition.CenterParent;
            this.MaximizeBox = false;
            this.MinimizeBox = false;

            var lbl = new Label { Text = prompt, Location = new Point(15, 20), Size = new Size(300, 22), Font = new Font("Microsoft YaHei UI", 9) };
            this.Controls.Add(lbl);

            _txtInput = new TextBox { Location = new Point(15, 48), Size = new Size(300, 24), Text = defaultText, Font = new Font("Microsoft YaHei UI", 9.5f) };
            this.Controls.Add(_txtInput);

            var btnOk = new Button { Text = "确定", Location = new Point(120, 82), Size = new Size(80, 28), DialogResult = DialogResult.OK, FlatStyle = FlatStyle.Flat };
            // Blank or whitespace-only input shows a warning and sets DialogResult to None so the
            // dialog stays open. Any other input closes it with the button's OK result.
            btnOk.Click += (s, e) =>
            {
                if (string.IsNullOrWhiteSpace(_txtInput.Text))
                {
                    MessageBox.Show("输入不能为空", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    this.DialogResult = DialogResult.None;
                }
            };
            this.Controls.Add(btnOk);

            var btnCancel = new Button { Text = "取消", Location = new Point(210, 82), Size = new Size(80, 28), DialogResult = DialogResult.Cancel, FlatStyle = FlatStyle.Flat };
            this.Controls.Add(btnCancel);

            this.AcceptButton = btnOk;
            this.CancelButton = btnCancel;
            Win32.EnableAutoScroll(this);
            Win32.ClampFormToCadWindow(this);
        }
    }
}
