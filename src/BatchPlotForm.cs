/*
 * Lists the detected frames in a grid and plots each frame's window of model space to its own PDF,
 * with an option to merge the results afterwards. The constructor fills the device and style
 * lists, and selecting a device cascades: the paper list is refilled, and that in turn re-runs
 * paper matching for every frame. A preview can change the model layout's page setup; the prior
 * settings are kept in `_savedSettings` and written back before the next preview, before plotting
 * and when the window closes. Plotting removes the frame marks first, plots every frame through
 * per-frame override settings, and then marks the frames again, storing the new ids so that
 * closing deletes them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.PlottingServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace TORLERO
{
    // ==================== LX_DYPL 批量打印窗口 ====================
    public class BatchPlotForm : Form
    {
        /// <summary>
        /// Cleared to null when the form closes; nothing in this class assigns it otherwise.
        /// </summary>
        public static BatchPlotForm ActiveInstance;

        /// <summary>
        /// The same list is bound to the grid and read by preview and plotting, so edits to its
        /// items (such as `PaperName`) show up in all three.
        /// </summary>
        private readonly List<FrameInfo> _frames;
        private readonly List<ObjectId> _transientIds;
        /// <summary>
        /// Media names of the currently selected device, refilled on every device change;
        /// `MatchPapers` picks from this list in auto mode.
        /// </summary>
        private List<string> _media = new List<string>();
        /// <summary>
        /// Non-null only while a preview has altered the model layout; `RestoreLayout` copies it
        /// back and resets it, so a second restore does nothing.
        /// </summary>
        private PlotSettings _savedSettings;

        private DataGridView _grid;
        private ComboBox _cmbDevice, _cmbStyle, _cmbPaper;
        private TextBox _txtFolder;
        private CheckBox _chkMerge;
        private Button _btnBrowse, _btnPreview, _btnPlot, _btnClose;
        private Label _lblStatus;

        public BatchPlotForm(List<FrameInfo> frames, List<ObjectId> transientIds)
        {
            _frames = frames;
            _transientIds = transientIds;
            AutoScaleMode = AutoScaleMode.None;
            InitUI();

            // Combos are created by `InitUI` and their events are already wired, so the selections
            // made below trigger paper refresh and matching.
            foreach (string dev in PlotEngineHelper.GetInstalledPrinters()) _cmbDevice.Items.Add(dev);
            foreach (string st in PlotEngineHelper.GetPlotStyles()) _cmbStyle.Items.Add(st);
            // Prefers monochrome.ctb when present, otherwise the first style; with no styles
            // nothing is selected and plotting skips the style sheet.
            if (_cmbStyle.Items.Contains("monochrome.ctb")) _cmbStyle.SelectedItem = "monochrome.ctb";
            else if (_cmbStyle.Items.Count > 0) _cmbStyle.SelectedIndex = 0;
            // 优先选 PDF 设备；选中设备会刷新纸张列表并为每个图框匹配纸张
            int pdf = _cmbDevice.FindString("DWG To PDF");
            // `FindString` matches the first item starting with the text, ignoring case; without a
            // PDF device the first device is used, and with no devices the paper list stays empty.
            if (_cmbDevice.Items.Count > 0) _cmbDevice.SelectedIndex = pdf >= 0 ? pdf : 0;

            string dwg = Application.DocumentManager.MdiActiveDocument.Database.Filename;
            // The output folder defaults to the drawing's directory, or to the desktop when the
            // database has no file name.
            _txtFolder.Text = dwg.Length > 0 ? Path.GetDirectoryName(Path.GetFullPath(dwg)) : Environment.GetFolderPath(Environment.SpecialFolder.Desktop);

            // 关窗: 恢复页面设置、删除图框标记
            FormClosed += (s, e) =>
            {
                // Restores the page setup before the marks are deleted and the static instance is
                // cleared; both `RestoreLayout` and `DeleteMarks` run on the active document.
                RestoreLayout();
                DYPLCommands.DeleteMarks(_transientIds);
                ActiveInstance = null;
            };
            // Turns on auto-scroll, then defers size and position clamping to the form's `Load`
            // event.
            Win32.EnableAutoScroll(this);
            Win32.ClampFormToCadWindow(this);
        }

        /// <summary>
        /// Lays the controls out top to bottom with a running `y`, 34 px per row, and wires the
        /// event handlers the constructor relies on.
        /// </summary>
        private void InitUI()
        {
            this.Text = "LX_DYPL - 批量打印";
            this.Size = new Size(640, 540);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            Font f = new Font("Microsoft YaHei UI", 9f);

            _grid = new DataGridView
            {
                Location = new Point(12, 12), Size = new Size(600, 260), Font = f,
                AutoGenerateColumns = false, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, RowHeadersVisible = false
            };
            foreach (string col in new[] { "序号", "标签", "宽mm", "高mm", "方向", "纸张" })
                _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = col, HeaderText = col, DataPropertyName = col, Width = col == "纸张" ? 220 : col == "标签" ? 130 : 60 });
            // A plain `List<T>` raises no change notifications, which is why `MatchPapers`
            // invalidates the grid after changing paper names.
            _grid.DataSource = _frames;
            Controls.Add(_grid);
            int y = 284;

            Controls.Add(new Label { Text = "打印机:", Location = new Point(12, y + 3), Size = new Size(80, 22), Font = f });
            _cmbDevice = new ComboBox { Location = new Point(95, y), Size = new Size(230, 24), Font = f, DropDownStyle = ComboBoxStyle.DropDownList };
            Controls.Add(_cmbDevice);
            Controls.Add(new Label { Text = "打印样式:", Location = new Point(340, y + 3), Size = new Size(70, 22), Font = f });
            _cmbStyle = new ComboBox { Location = new Point(412, y), Size = new Size(200, 24), Font = f, DropDownStyle = ComboBoxStyle.DropDownList };
            Controls.Add(_cmbStyle);
            y += 34;

            Controls.Add(new Label { Text = "纸张:", Location = new Point(12, y + 3), Size = new Size(80, 22), Font = f });
            _cmbPaper = new ComboBox { Location = new Point(95, y), Size = new Size(300, 24), Font = f, DropDownStyle = ComboBoxStyle.DropDownList };
            Controls.Add(_cmbPaper);
            y += 34;

            Controls.Add(new Label { Text = "输出目录:", Location = new Point(12, y + 3), Size = new Size(80, 22), Font = f });
            _txtFolder = new TextBox { Location = new Point(95, y), Size = new Size(420, 24), Font = f };
            _btnBrowse = new Button { Text = "浏览...", Location = new Point(525, y - 1), Size = new Size(87, 28), Font = f };
            Controls.Add(_txtFolder);
            Controls.Add(_btnBrowse);
            y += 34;

            _chkMerge = new CheckBox { Text = "合并为一个PDF", Location = new Point(95, y), Size = new Size(200, 24), Font = f, Checked = true };
            Controls.Add(_chkMerge);
            y += 34;

            _btnPreview = new Button { Text = "预览选中", Location = new Point(95, y), Size = new Size(110, 36), Font = f };
            _btnPlot = new Button { Text = "批量打印", Location = new Point(215, y), Size = new Size(110, 36), Font = new Font("Microsoft YaHei UI", 9.5f, FontStyle.Bold) };
            _btnClose = new Button { Text = "关闭", Location = new Point(335, y), Size = new Size(90, 36), Font = f };
            Controls.Add(_btnPreview);
            Controls.Add(_btnPlot);
            Controls.Add(_btnClose);
            y += 44;

            _lblStatus = new Label { Text = $"共 {_frames.Count} 个图框", Location = new Point(12, y), Size = new Size(600, 40), Font = f };
            Controls.Add(_lblStatus);

            // Events
            _cmbDevice.SelectedIndexChanged += (s, e) =>
            {
                // The media list is refetched for the new device, possibly null when nothing is
                // selected.
                _media = PlotEngineHelper.GetMediaNames(_cmbDevice.SelectedItem as string);
                _cmbPaper.Items.Clear();
                // Index 0 is the auto-match entry; `MatchPapers` treats any index above 0 as an
                // explicit paper.
                _cmbPaper.Items.Add("自动匹配");
                foreach (string m in _media) _cmbPaper.Items.Add(m);
                // Clearing the items resets the index to -1, so setting it to 0 always fires
                // `SelectedIndexChanged` and re-matches every frame for the new device.
                _cmbPaper.SelectedIndex = 0;
            };
            // Any paper change, including the reset after a device switch, reassigns `PaperName`
            // on every frame.
            _cmbPaper.SelectedIndexChanged += (s, e) => MatchPapers();
            _btnBrowse.Click += (s, e) =>
            {
                using (FolderBrowserDialog dlg = new FolderBrowserDialog { SelectedPath = _txtFolder.Text })
                    if (dlg.ShowDialog(this) == DialogResult.OK) _txtFolder.Text = dlg.SelectedPath;
            };
            _btnPreview.Click += (s, e) => PreviewSelected();
            _btnPlot.Click += (s, e) => PlotAll();
            _btnClose.Click += (s, e) => Close();
        }

        // 纸张: 自动匹配时按图框尺寸从设备纸张里找最接近的，否则全部用所选纸张
        private void MatchPapers()
        {
            // With index 0 each frame gets `FindBestFromList` on its own width and height with 5.0
            // as the last argument; with index 2 every frame gets the same second media name.
            foreach (FrameInfo fi in _frames)
                fi.PaperName = _cmbPaper.SelectedIndex > 0 ? (string)_cmbPaper.SelectedItem
                    : PaperMatcher.FindBestFromList(_media, fi.Width, fi.Height, 5.0);
            _grid.Invalidate();
        }

        private void PreviewSelected()
        {
            if (_frames.Count == 0) return;
            // Grid rows are bound to `_frames` in order, so the current row index addresses the
            // same frame; with no current row the first frame is previewed.
            FrameInfo fi = _grid.CurrentRow != null ? _frames[_grid.CurrentRow.Index] : _frames[0];
            Document doc = Application.DocumentManager.MdiActiveDocument;
            // The earlier preview is undone first because the `out` argument below overwrites
            // `_savedSettings`, and the previously saved settings would otherwise be lost.
            RestoreLayout();
            try
            {
                PlotEngineHelper.PreviewOneFrame(doc, doc.Database, fi, _cmbDevice.SelectedItem as string,
                    fi.PaperName, _cmbStyle.SelectedItem as string, this, out _savedSettings);
            }
            catch (System.Exception ex) { _lblStatus.Text = "预览失败: " + ex.Message; }
        }

        // 预览改过模型布局的页面设置，下次预览/打印前及关窗时恢复
        private void RestoreLayout()
        {
            if (_savedSettings == null) return;
            Document doc = Application.DocumentManager.MdiActiveDocument;
            // Opening the model space layout for write needs a document lock and a transaction;
            // `Layout` derives from `PlotSettings`, so `CopyFrom` takes the saved settings back.
            using (doc.LockDocument())
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForRead);
                var layout = (Layout)tr.GetObject(ms.LayoutId, OpenMode.ForWrite);
                layout.CopyFrom(_savedSettings);
                tr.Commit();
            }
            // Reset only after commit, so a failed restore keeps the settings for the next
            // attempt.
            _savedSettings = null;
        }

        // 每个图框打印成一个 PDF（窗口 = 图框，同 PreviewOneFrame 的设置），可选合并
        private void PlotAll()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            string device = _cmbDevice.SelectedItem as string;
            string style = _cmbStyle.SelectedItem as string;
            string folder = _txtFolder.Text.Trim();
            // Output files are named from the drawing name without its extension.
            string baseName = Path.GetFileNameWithoutExtension(doc.Name);
            // Collects each written PDF; its count is reported both on success and when plotting
            // stops part way.
            List<string> files = new List<string>();
            RestoreLayout();
            // 标记是模型空间实体，打印前先删掉，打完再标
            DYPLCommands.DeleteMarks(_transientIds);
            // Forces foreground plotting so each publish-engine run below completes in turn; the
            // variable is left at 0 afterwards.
            Application.SetSystemVariable("BACKGROUNDPLOT", 0);
            try
            {
                // Succeeds when the folder already exists; an empty folder text throws into the
                // catch below before anything is plotted.
                Directory.CreateDirectory(folder);
                using (doc.LockDocument())
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                    // The layout is only read: each frame gets a fresh `PlotSettings` copy passed
                    // as override settings, so the layout itself is never changed by plotting.
                    var layout = (Layout)tr.GetObject(ms.LayoutId, OpenMode.ForRead);
                    var pv = PlotSettingsValidator.Current;
                    foreach (FrameInfo fi in _frames)
                    {
                        var ps = new PlotSettings(layout.ModelType);
                        ps.CopyFrom(layout);
                        // An empty paper name passes null as the media name.
                        pv.SetPlotConfigurationName(ps, device, string.IsNullOrEmpty(fi.PaperName) ? null : fi.PaperName);
                        pv.SetPlotWindowArea(ps, CoordTransform.WcsToDcsExtents(fi.MinPt, fi.MaxPt));
                        pv.SetPlotType(ps, PlotType.Window);
                        pv.SetUseStandardScale(ps, true);
                        pv.SetStdScaleType(ps, StdScaleType.ScaleToFit);
                        pv.SetPlotCentered(ps, true);
                        pv.SetPlotPaperUnits(ps, PlotPaperUnit.Millimeters);
                        // Landscape frames plot unrotated, all others rotated 90 degrees.
                        pv.SetPlotRotation(ps, fi.IsLandscape ? PlotRotation.Degrees000 : PlotRotation.Degrees090);
                        if (!string.IsNullOrEmpty(style)) pv.SetCurrentStyleSheet(ps, style);

                        PlotInfo pi = new PlotInfo { Layout = ms.LayoutId, OverrideSettings = ps };
                        // The plot info must be validated before it is handed to the engine; media
                        // matching is enabled here.
                        new PlotInfoValidator { MediaMatchingPolicy = MatchingPolicy.MatchEnabled }.Validate(pi);
                        // Each run of path-illegal characters or whitespace becomes one
                        // underscore, e.g. "A1 / 平面" becomes "A1_平面".
                        string label = Regex.Replace(fi.Label ?? "", @"[\\/:*?""<>|\s]+", "_");
                        // With base name "Tower", `SortIndex` 3 and label "A1_平面" this gives
                        // "Tower_03_A1_平面.pdf"; an empty label gives "Tower_03.pdf".
                        fi.OutputFile = Path.Combine(folder, $"{baseName}_{fi.SortIndex:D2}{(label.Length > 0 ? "_" + label : "")}.pdf");
                        using (PlotEngine pe = PlotFactory.CreatePublishEngine())
                        {
                            // Each frame is one document of one page plotted to file; the
                            // `Begin`/`End` calls must stay paired in this order.
                            pe.BeginPlot(null, null);
                            // Arguments after the document name are one copy, plot to file, and
                            // the target path.
                            pe.BeginDocument(pi, doc.Name, null, 1, true, fi.OutputFile);
                            pe.BeginPage(new PlotPageInfo(), pi, true, null);
                            pe.BeginGenerateGraphics(null);
                            pe.EndGenerateGraphics(null);
                            pe.EndPage(null);
                            pe.EndDocument(null);
                            pe.EndPlot(null);
                        }
                        files.Add(fi.OutputFile);
                    }
                    tr.Commit();
                }
                string msg = $"已打印 {files.Count} 个PDF → {folder}";
                // Merging needs the box checked and at least two PDFs; the merged file is named
                // from the base name, and a false result just leaves it out of the message.
                if (_chkMerge.Checked && files.Count >= 2)
                {
                    string merged = Path.Combine(folder, baseName + "_合并.pdf");
                    if (PlotEngineHelper.MergePDFs(files, merged)) msg += "，合并: " + Path.GetFileName(merged);
                }
                _lblStatus.Text = msg;
                doc.Editor.WriteMessage("\n" + msg);
            }
            catch (System.Exception ex)
            {
                // PDFs written before the failure remain on disk; the message says how many.
                _lblStatus.Text = $"打印失败（已完成 {files.Count} 个）: " + ex.Message;
                doc.Editor.WriteMessage("\n" + _lblStatus.Text);
            }
            // Sits outside the try, so frames are marked again after both success and failure; the
            // new ids join `_transientIds` for deletion on close.
            _transientIds.AddRange(DYPLCommands.MarkFrames(_frames, 0.6));
        }
    }
}
