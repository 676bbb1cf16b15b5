/*
 * Builds and runs a WinForms command palette: a logo bar on top, a scrollable column of category
 * blocks holding command buttons, and a bottom button bar. All data lives in _owner.Config, a list
 * of Items (Command, Category, Note) and a list of Categories; every edit changes that config in
 * place and then calls _owner.NotifyChanged(). Rebuild throws away every block and button and
 * recreates them from the config. It runs at construction, when the width changes by more than 3
 * pixels, and on each switch of edit mode. The _editMode flag changes what the same controls do:
 * clicks delete instead of run, buttons can be dragged, category headers can be renamed or
 * deleted, and the bottom bar gets a different layout.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace TORLERO
{
    // 在快捷面板窗口内查看快捷命令的真正 UserControl, 包含 logo 栏、
    // 滚动命令区、固定底栏。KjkbPanel 只负责作为 PaletteSet 容器.
    public class KjkbControl : UserControl
    {
        /// <summary>
        /// Supplies Config, RunCommand, SetDock and NotifyChanged; this control keeps no copy of
        /// the command data and always reads it back through this reference.
        /// </summary>
        private readonly KjkbPanel _owner;
        private Panel _logoPanel, _scrollHost;
        private FlowLayoutPanel _groupsHost;
        private Panel _bottom;
        private TableLayoutPanel _bottomTbl;
        private Button _btnEdit;
        /// <summary>
        /// While true, command buttons show a "× " prefix and delete on click, dragging is active,
        /// and non-Unclassified headers can be renamed or deleted.
        /// </summary>
        private bool _editMode;
        private ToolTip _tooltip;
        /// <summary>
        /// Width at the last resize-triggered rebuild; it starts at 0, so the first resize to a
        /// width above 3 always rebuilds.
        /// </summary>
        private int _lastPanelW;

        public KjkbControl(KjkbPanel owner)
        {
            _owner = owner;
            // Double buffering cuts the flicker of repainting many child controls.
            SetStyle(
                ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer,
                true);
            BackColor = Color.FromArgb(45, 45, 48);
            _tooltip = new ToolTip();
            // Build must run before Rebuild, because Rebuild does nothing while _groupsHost is
            // still null.
            Build();
            Rebuild();
            // Only the width matters and small changes are ignored, because each rebuild disposes
            // and recreates every button: with 200 stored, a width of 202 is skipped while 205
            // rebuilds. Height changes never rebuild.
            Resize += (s, e) =>
            {
                if (_groupsHost == null) return;
                int pw = ClientSize.Width;
                if (Math.Abs(pw - _lastPanelW) > 3)
                {
                    _lastPanelW = pw;
                    Rebuild();
                }
            };
        }

        /// <summary>
        /// Creates the fixed frame once; the command blocks inside _groupsHost are filled later by
        /// Rebuild.
        /// </summary>
        private void Build()
        {
            SuspendLayout();
            _logoPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 40,
                BackColor = Color.FromArgb(28, 28, 30),
                Margin = new Padding(0)
            };
            BuildLogoBar(_logoPanel, "TORLERO 命令快捷面板");

            _bottom = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 32,
                BackColor = Color.FromArgb(37, 37, 40)
            };
            _bottomTbl = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 1,
                Margin = new Padding(0)
            };
            _bottom.Controls.Add(_bottomTbl);
            // The bar starts in normal mode with a single edit button.
            BuildBottomNormal();

            _scrollHost = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                BackColor = Color.FromArgb(45, 45, 48)
            };
            // The host sizes itself to its content and is docked to the top of an AutoScroll
            // panel, so the scroll panel shows scroll bars once the blocks are taller than the
            // visible area.
            _groupsHost = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Dock = DockStyle.Top,
                BackColor = Color.FromArgb(45, 45, 48)
            };
            _scrollHost.Controls.Add(_groupsHost);

            // WinForms docks controls from the last added backward, so the logo bar and bottom bar
            // are placed first and the Fill host, added first, gets the space left between them.
            Controls.Add(_scrollHost);
            Controls.Add(_bottom);
            Controls.Add(_logoPanel);
            ResumeLayout();
        }

        /// <summary>
        /// Any exception while building the row leaves the bar without it, so a missing or broken
        /// logo never stops the control from being built.
        /// </summary>
        private void BuildLogoBar(Panel host, string title)
        {
            try
            {
                var row = new FlowLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    FlowDirection = FlowDirection.LeftToRight,
                    WrapContents = false,
                    Padding = new Padding(10, 0, 0, 0),
                    BackColor = host.BackColor
                };
                var img = LoadEmbeddedLogo();
                if (img != null)
                {
                    const int h = 26;
                    // The logo is scaled to 26 pixels high with its aspect ratio kept: a 100×50
                    // image gets w = 26 × 2 = 52. Math.Max stops a very tall image from giving a
                    // zero width.
                    int w = Math.Max(1, (int)(h * ((float)img.Width / (float)img.Height)));
                    // The top margin (40 − 26) / 2 = 7 centres the logo vertically in the 40-pixel
                    // bar.
                    row.Controls.Add(new PictureBox
                    {
                        Image = img,
                        Size = new Size(w, h),
                        SizeMode = PictureBoxSizeMode.StretchImage,
                        BackColor = Color.Transparent,
                        Margin = new Padding(0, (host.Height - h) / 2, 8, 0)
                    });
                }
                // The label's top margin treats the text as about 22 pixels high: (40 − 22) / 2 =
                // 9.
                row.Controls.Add(new Label
                {
                    Text = title,
                    ForeColor = Color.White,
                    Font = new Font("Microsoft YaHei UI", 11f, FontStyle.Bold),
                    AutoSize = true,
                    BackColor = Color.Transparent,
                    Margin = new Padding(0, (host.Height - 22) / 2, 0, 0)
                });
                host.Controls.Add(row);
            }
            catch { /* 图片加载失败时静默 */ }
        }

        /// <summary>
        /// Returns null, not an exception, when no resource is found or loading fails; the logo bar
        /// then shows only the title.
        /// </summary>
        private Image LoadEmbeddedLogo()
        {
            try
            {
                var asm = Assembly.GetExecutingAssembly();
                string name = null;
                foreach (var n in asm.GetManifestResourceNames())
                {
                    // The first resource, in manifest order, that ends in .png and contains "logo"
                    // (both case-insensitive) is used; the fixed name is only a fallback.
                    if (n.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
                        && n.IndexOf("logo", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        name = n; break;
                    }
                }
                if (name == null) name = "TORLERO.logo.png";
                using (var s = asm.GetManifestResourceStream(name))
                {
                    if (s == null) return null;
                    // Bitmap keeps using its source stream, so the image is copied into a new
                    // Bitmap that does not need the stream once it is disposed here.
                    using (var b = new Bitmap(s)) return new Bitmap(b);
                }
            }
            catch { return null; }
        }

        private static Button MakeCellButton(string text, Color back)
        {
            return new Button
            {
                Text = text,
                Dock = DockStyle.Fill,
                FlatStyle = FlatStyle.Flat,
                ForeColor = Color.White,
                BackColor = back,
                FlatAppearance = { BorderSize = 0 },
                Margin = new Padding(1)
            };
        }

        // 根据列数/行数重新设置网格尺寸并清空现有行列造型
        private void SetupBottomGrid(int cols, int rows)
        {
            _bottomTbl.ColumnCount = cols;
            _bottomTbl.RowCount = rows;
            _bottomTbl.ColumnStyles.Clear();
            _bottomTbl.RowStyles.Clear();
            // Percent sizes split the bar evenly: 3 columns get 33.33% each, and 2 rows get 50%
            // each.
            for (int i = 0; i < cols; i++)
                _bottomTbl.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / cols));
            for (int i = 0; i < rows; i++)
                _bottomTbl.RowStyles.Add(new RowStyle(SizeType.Percent, 100f / rows));
        }

        /// <summary>
        /// Normal layout is one full-width button that flips _editMode; _btnEdit is replaced on
        /// every call.
        /// </summary>
        private void BuildBottomNormal()
        {
            SetupBottomGrid(1, 1);
            _bottom.Height = 32;
            _bottomTbl.Controls.Clear();
            _btnEdit = MakeCellButton("编辑", Color.FromArgb(70, 70, 74));
            _btnEdit.Click += (s, e) => SetEditMode(!_editMode);
            _bottomTbl.Controls.Add(_btnEdit, 0, 0);
        }

        /// <summary>
        /// Edit layout is a 3×2 grid of 32-pixel rows: dock left, dock right and an empty cell on
        /// top; manage categories, add command and done below.
        /// </summary>
        private void BuildBottomEdit()
        {
            SetupBottomGrid(3, 2);
            _bottom.Height = 64;
            _bottomTbl.Controls.Clear();

            // The highlight shows the dock side as it was when the bar was built; SetDock does not
            // rebuild this bar here.
            var btnLeft = MakeCellButton("左吸附", _owner.Config.DockLeft
                ? Color.FromArgb(0, 122, 204) : Color.FromArgb(70, 70, 74));
            btnLeft.Click += (s, e) => _owner.SetDock(true);

            var btnRight = MakeCellButton("右吸附", !_owner.Config.DockLeft
                ? Color.FromArgb(0, 122, 204) : Color.FromArgb(70, 70, 74));
            btnRight.Click += (s, e) => _owner.SetDock(false);

            var btnMgr = MakeCellButton("分类管理", Color.FromArgb(70, 70, 74));
            btnMgr.Click += (s, e) => OnManageCategory();

            var btnAdd = MakeCellButton("添加命令", Color.FromArgb(0, 122, 204));
            btnAdd.Click += (s, e) => OnAddCommand();

            var btnDone = MakeCellButton("完成", Color.FromArgb(200, 100, 60));
            btnDone.Click += (s, e) => SetEditMode(false);

            _bottomTbl.Controls.Add(btnLeft, 0, 0);
            _bottomTbl.Controls.Add(btnRight, 1, 0);
            _bottomTbl.Controls.Add(btnMgr, 0, 1);
            _bottomTbl.Controls.Add(btnAdd, 1, 1);
            _bottomTbl.Controls.Add(btnDone, 2, 1);
        }

        /// <summary>
        /// Re-creates every category block from the current config; it is safe to call repeatedly
        /// and does nothing before Build has run.
        /// </summary>
        public void Rebuild()
        {
            if (_groupsHost == null) return;
            _groupsHost.SuspendLayout();
            // The old blocks and their buttons are disposed, and their tooltips dropped, before
            // every button is created again.
            _tooltip.RemoveAll();
            foreach (Control c in _groupsHost.Controls.Cast<Control>().ToList()) c.Dispose();
            _groupsHost.Controls.Clear();

            var cfg = _owner.Config;
            const int minPanelW = 60;
            // The width has a floor of 60 so that blocks still get a usable size when the control
            // is collapsed; buttons are always 84 wide and wrap inside each block.
            int panelW = Math.Max(minPanelW, ClientSize.Width);
            int btnW = 84;

            // The block order is Unclassified first, only when some item has an empty or null
            // category, then Categories in list order with empty names and duplicates skipped.
            var order = new List<string>();
            if (cfg.Items.Any(i => string.IsNullOrEmpty(i.Category)))
                order.Add(KjkbPanel.Unclassified);
            foreach (var c in cfg.Categories)
                if (!string.IsNullOrEmpty(c) && !order.Contains(c))
                    order.Add(c);

            foreach (var cat in order)
            {
                // Items with an empty category go to the Unclassified block. An item whose
                // category is not in Categories matches no block and is not shown.
                var items = cfg.Items
                    .Where(i => string.IsNullOrEmpty(i.Category) ? cat == KjkbPanel.Unclassified : i.Category == cat)
                    .ToList();
                // A named category with no items gets no block at all.
                if (items.Count == 0 && cat != KjkbPanel.Unclassified) continue;
                _groupsHost.Controls.Add(CreateCategoryBlock(cat, items, btnW, panelW));
            }

            _groupsHost.ResumeLayout();
        }

        // 每个分类是一个独立块: 标题行(文字+删除按钮) + 该分类下的命令网格.
        private Control CreateCategoryBlock(string cat, List<KjkbPanel.PanelItem> items, int btnW, int panelW)
        {
            // The block width equals the panel width; the command area is 8 narrower to leave room
            // for the block's 4 + 4 horizontal padding.
            var block = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Width = panelW,
                Margin = new Padding(0, 0, 0, 4),
                Padding = new Padding(4, 2, 4, 4),
                BackColor = Color.FromArgb(52, 52, 56)   // 分类框底色
            };

            // 标题行: 分类名 + 删除按钮
            var header = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(0)
            };
            var lbl = new Label
            {
                Text = cat,
                AutoSize = true,
                ForeColor = Color.FromArgb(180, 180, 190),
                Font = new Font("Microsoft YaHei", 9f, FontStyle.Bold),
                Padding = new Padding(0, 3, 0, 3)
            };
            // Only real categories can be edited; Unclassified has no stored name to rename or
            // delete.
            if (_editMode && cat != KjkbPanel.Unclassified)
            {
                lbl.Cursor = Cursors.Hand;
                lbl.Click += (s, e) => OnRenameCategory(cat);
                lbl.ForeColor = Color.FromArgb(0, 160, 255);
            }
            header.Controls.Add(lbl);
            if (_editMode && cat != KjkbPanel.Unclassified)
            {
                var del = new Button
                {
                    Text = "×",
                    AutoSize = false,
                    Size = new Size(18, 18),
                    FlatStyle = FlatStyle.Flat,
                    ForeColor = Color.White,
                    BackColor = Color.FromArgb(200, 60, 60),
                    FlatAppearance = { BorderSize = 0 },
                    Margin = new Padding(4, 2, 0, 0)
                };
                del.Click += (s, e) => OnDeleteCategory(cat);
                header.Controls.Add(del);
            }
            block.Controls.Add(header);

            // 该分类下的命令网格 (可拖拽排序)
            var area = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Width = panelW - 8,
                Margin = new Padding(0),
                Tag = cat
            };
            foreach (var item in items)
            {
                // The label is the item's Note when it is not blank; otherwise the first candidate
                // whose cand[0] matches the command (case-insensitive) supplies cand[1]; otherwise
                // the command itself is shown.
                string text = item.Command;
                string btnTip = item.Command;
                if (!string.IsNullOrWhiteSpace(item.Note))
                    text = item.Note;

                foreach (var cand in KjkbPanel.CandidateCommands)
                {
                    if (cand == null || cand.Length == 0) { continue; }
                    if (!string.Equals(cand[0], item.Command, StringComparison.OrdinalIgnoreCase)) { continue; }
                    if (string.IsNullOrWhiteSpace(item.Note) && cand.Length > 1 && !string.IsNullOrWhiteSpace(cand[1]))
                        text = cand[1];
                    // The tooltip adds cand[2] after a full-width colon: a candidate {"ABC", "x",
                    // "y"} with no note gives label "x" and tooltip "ABC：y".
                    btnTip = cand.Length > 2 && !string.IsNullOrWhiteSpace(cand[2])
                        ? item.Command + "：" + cand[2]
                        : item.Command;
                    break;
                }

                // In edit mode the "× " prefix marks that a click deletes.
                var btn = new CmdButton
                {
                    Text = _editMode ? "× " + text : text,
                    Command = item.Command,
                    Category = cat,
                    Width = btnW,
                    Height = 32,
                    Margin = new Padding(2),
                    FlatStyle = FlatStyle.Flat,
                    ForeColor = Color.White,
                    BackColor = Color.FromArgb(63, 63, 70),
                    FlatAppearance = { BorderSize = 0 }
                };
                _tooltip.SetToolTip(btn, btnTip);
                // What a click does is decided by the mode at click time, not when the button was
                // built.
                btn.Click += (s, e) => OnCmdClick((CmdButton)s);
                AttachDrag(btn, area);
                area.Controls.Add(btn);
            }
            block.Controls.Add(area);
            return block;
        }

        /// <summary>
        /// In edit mode a click asks for confirmation and then removes every item with this
        /// command; otherwise the owner runs it.
        /// </summary>
        private void OnCmdClick(CmdButton b)
        {
            if (_editMode) { OnDeleteCommand(b.Command); return; }
            _owner.RunCommand(b.Command);
        }

        // 拖拽排序 / 拖到其它分类
        private void AttachDrag(CmdButton b, FlowLayoutPanel area)
        {
            // Each button keeps its own drag start point in the closure; a press outside edit
            // mode, or with a button other than the left one, clears it so no drag can begin.
            Point? dragStart = null;
            b.MouseDown += (s, e) =>
            {
                if (!_editMode || e.Button != MouseButtons.Left) { dragStart = null; return; }
                dragStart = e.Location;
            };
            b.MouseMove += (s, e) =>
            {
                if (_editMode && e.Button == MouseButtons.Left && dragStart.HasValue)
                {
                    // A drag starts only after the pointer moves past the system drag threshold,
                    // so an ordinary click still reaches the Click handler.
                    if (Math.Abs(e.X - dragStart.Value.X) > SystemInformation.DragSize.Width
                     || Math.Abs(e.Y - dragStart.Value.Y) > SystemInformation.DragSize.Height)
                    {
                        dragStart = null;
                        // The start point is cleared before DoDragDrop, which blocks until the
                        // drop ends, so later move events cannot start a second drag. The dragged
                        // data is the command string.
                        b.DoDragDrop(b.Command, DragDropEffects.Move);
                    }
                }
            };
            b.MouseUp += (s, e) => { dragStart = null; };

            // The area's drop handlers are attached with its first button only, so a drop runs once.
            if (area.AllowDrop) return;
            area.AllowDrop = true;
            // Outside edit mode, or for data that is not text, Effect stays None and the drop is
            // refused.
            area.DragEnter += (s, e) =>
            {
                if (_editMode && e.Data.GetDataPresent(DataFormats.Text))
                    e.Effect = DragDropEffects.Move;
            };
            area.DragDrop += (s, e) =>
            {
                if (!_editMode) return;
                string srcCmd = e.Data.GetData(DataFormats.Text) as string;
                // The area's Tag holds the block's display name, which may be the Unclassified
                // label.
                string targetCat = area.Tag as string ?? "";
                if (string.IsNullOrEmpty(srcCmd)) return;

                // The source item is the first config item with exactly this command.
                var item = _owner.Config.Items.FirstOrDefault(i => i.Command == srcCmd);
                if (item == null) return;

                // The Unclassified label is stored as an empty category, so it is mapped back
                // before comparing.
                string newCat = targetCat == KjkbPanel.Unclassified ? "" : targetCat;
                // A drop inside the same category reorders it. An item whose category is null
                // compares unequal to "" and takes the other branch, so its category becomes ""
                // instead.
                if (item.Category == newCat)
                {
                    ReorderInCategory(srcCmd, newCat, area, e.X, e.Y);
                }
                else
                {
                    // Moving only changes the category; the item keeps its place in Items, and
                    // that place decides where it appears in the target block.
                    item.Category = newCat;
                    _owner.NotifyChanged();
                }
            };
        }

        /// <summary>
        /// x and y are screen coordinates from the drag event. Only a drop onto another button of
        /// the same area reorders; a drop on empty space does nothing.
        /// </summary>
        private void ReorderInCategory(string srcCmd, string cat, FlowLayoutPanel area, int x, int y)
        {
            CmdButton target = null;
            var clientPt = area.PointToClient(new Point(x, y));
            foreach (Control c in area.Controls)
            {
                if (c is CmdButton cb && c.Bounds.Contains(clientPt)) { target = cb; break; }
            }
            if (target == null) return;

            var inCat = _owner.Config.Items
                .Where(i => string.IsNullOrEmpty(i.Category) ? cat == "" : i.Category == cat)
                .ToList();
            // Example: with [A, B, C, D], dropping A on C gives from 0, to 2, and after the
            // removal [B, C, D] yields A before C: [B, A, C, D]. Dropping D on B gives [A, D, B,
            // C].
            int from = inCat.FindIndex(i => i.Command == srcCmd);
            int to = inCat.FindIndex(i => i.Command == target.Command);
            if (from < 0 || to < 0 || from == to) return;
            var moved = inCat[from];
            inCat.RemoveAt(from);
            // The target index is looked up again because removing an earlier item shifts every
            // later index down by one.
            to = inCat.FindIndex(i => i.Command == target.Command);
            inCat.Insert(to, moved);

            // 把重排后的该分类项写回总列表(其余分类在前, 该分类项接在末尾)
            var otherCats = _owner.Config.Items
                .Where(i => !(string.IsNullOrEmpty(i.Category) ? cat == "" : i.Category == cat))
                .ToList();
            // Items is replaced by a new list, so any earlier reference to the old list no longer
            // sees changes. The relative order inside each other category stays the same.
            _owner.Config.Items = otherCats.Concat(inCat).ToList();
            _owner.NotifyChanged();
        }

        /// <summary>
        /// Both the bottom bar and all blocks are rebuilt, because labels, click behaviour and
        /// headers all depend on the mode.
        /// </summary>
        private void SetEditMode(bool edit)
        {
            _editMode = edit;
            // The old bottom buttons are disposed before the bar is rebuilt, because the rebuild
            // only removes them from the table.
            foreach (Control c in _bottomTbl.Controls.Cast<Control>().ToList()) c.Dispose();
            if (_editMode) BuildBottomEdit();
            else BuildBottomNormal();
            Rebuild();
        }

        /// <summary>
        /// Shows a modal dialog that adds one candidate command not yet on the panel; nothing
        /// changes on cancel or when no row is selected.
        /// </summary>
        private void OnAddCommand()
        {
            using (var f = new Form { Text = "添加命令", FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(460, 540) })
            {
                var existing = new HashSet<string>(_owner.Config.Items.Select(i => i.Command));
                // Candidates are filtered by an exact, case-sensitive match on cand[0], and the
                // list index maps one-to-one onto rest, which the OK branch relies on.
                var rest = KjkbPanel.CandidateCommands.Where(c => c != null && c.Length > 0 && !existing.Contains(c[0])).ToList();

                var lblCmd = new Label { Text = "命令:", Left = 10, Top = 8, Width = 440 };
                var list = new ListBox { Left = 10, Top = 28, Width = 440, Height = 320 };
                foreach (var c in rest)
                {
                    list.Items.Add(c.Length > 1 ? c[0] + "  " + c[1] : c[0]);
                }
                var lblCat = new Label { Text = "分类:", Left = 10, Top = 358, Width = 440 };
                var cbCat = new ComboBox { Left = 10, Top = 378, Width = 440, DropDownStyle = ComboBoxStyle.DropDownList };
                cbCat.Items.Add(KjkbPanel.Unclassified);
                foreach (var c in _owner.Config.Categories)
                    if (!string.IsNullOrEmpty(c)) cbCat.Items.Add(c);
                cbCat.SelectedIndex = 0;

                var lblNote = new Label { Text = "备注(按钮显示文字, 可留空):", Left = 10, Top = 408, Width = 440 };
                var tbNote = new TextBox { Left = 10, Top = 428, Width = 440 };

                var ok = new Button { Text = "确定", Left = 150, Top = 462, Width = 80, DialogResult = DialogResult.OK };
                var cancel = new Button { Text = "取消", Left = 240, Top = 462, Width = 80, DialogResult = DialogResult.Cancel };
                f.Controls.Add(lblCmd); f.Controls.Add(list);
                f.Controls.Add(lblCat); f.Controls.Add(cbCat);
                f.Controls.Add(lblNote); f.Controls.Add(tbNote);
                f.Controls.Add(ok); f.Controls.Add(cancel);
                f.AcceptButton = ok; f.CancelButton = cancel;

                if (f.ShowDialog() == DialogResult.OK)
                {
                    if (list.SelectedIndex < 0 || list.SelectedIndex >= rest.Count) return;
                    string cmd = rest[list.SelectedIndex][0];
                    string cat = cbCat.SelectedItem as string;
                    // The Unclassified choice is stored as an empty category, the same form
                    // Rebuild and the drop handler expect.
                    if (cat == KjkbPanel.Unclassified) cat = "";
                    _owner.Config.Items.Add(new KjkbPanel.PanelItem
                    {
                        Command = cmd,
                        Category = cat ?? "",
                        Note = tbNote.Text.Trim()
                    });
                    _owner.NotifyChanged();
                }
            }
        }

        /// <summary>
        /// Categories are added inside the dialog, and its list updates in place. Rename and delete
        /// close the dialog before acting, so the list is never shown out of date.
        /// </summary>
        private void OnManageCategory()
        {
            using (var f = new Form
            {
                Text = "管理分类",
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false, MinimizeBox = false,
                StartPosition = FormStartPosition.CenterParent,
                ClientSize = new Size(340, 360)
            })
            {
                var lblNew = new Label { Text = "添加分类:", Left = 10, Top = 12, Width = 320 };
                var tb = new TextBox { Left = 10, Top = 42, Width = 220 };
                var btnAdd = new Button { Text = "添加", Left = 240, Top = 42, Width = 88 };
                var lblList = new Label { Text = "现有分类(选中后重命名/删除):", Left = 10, Top = 66, Width = 320 };
                var lb = new ListBox { Left = 10, Top = 88, Width = 320, Height = 180 };
                foreach (var c in _owner.Config.Categories.Where(x => !string.IsNullOrEmpty(x)))
                    lb.Items.Add(c);

                var btnRn = new Button { Text = "重命名", Left = 40, Top = 280, Width = 88 };
                var btnDel = new Button { Text = "删除", Left = 136, Top = 280, Width = 88 };
                var btnClose = new Button { Text = "关闭", Left = 232, Top = 280, Width = 88, DialogResult = DialogResult.Cancel };

                f.Controls.Add(lblNew); f.Controls.Add(tb); f.Controls.Add(btnAdd);
                f.Controls.Add(lblList); f.Controls.Add(lb);
                f.Controls.Add(btnRn); f.Controls.Add(btnDel); f.Controls.Add(btnClose);
                // Enter in the name box triggers add, not close.
                f.AcceptButton = btnAdd; f.CancelButton = btnClose;

                btnAdd.Click += (s, e) =>
                {
                    string v = tb.Text.Trim();
                    if (string.IsNullOrEmpty(v) || v == KjkbPanel.Unclassified) return;
                    // Names are checked with an exact, case-sensitive match after trimming; the
                    // reserved Unclassified label is rejected silently.
                    if (_owner.Config.Categories.Contains(v))
                    {
                        MessageBox.Show("分类 \"" + v + "\" 已存在。", "添加分类", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                    _owner.Config.Categories.Add(v);
                    _owner.NotifyChanged();
                    tb.Clear();
                    lb.Items.Add(v);
                };
                btnRn.Click += (s, e) =>
                {
                    if (lb.SelectedIndex < 0) return;
                    string sel = lb.Items[lb.SelectedIndex] as string;
                    // Closing first means the dialog does not come back after the rename prompt;
                    // the user must open it again to see the new list.
                    f.Close();
                    OnRenameCategory(sel);
                };
                btnDel.Click += (s, e) =>
                {
                    if (lb.SelectedIndex < 0) return;
                    string sel = lb.Items[lb.SelectedIndex] as string;
                    if (MessageBox.Show("确定删除分类 \"" + sel + "\" 吗？\n该类下命令将移入未分类。", "删除分类",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                    f.Close();
                    OnDeleteCategory(sel);
                };

                f.ShowDialog();
            }
        }

        /// <summary>
        /// Adds a category through a prompt; blank input, the reserved label and existing names are
        /// ignored without any message.
        /// </summary>
        private void OnAddCategory()
        {
            string v = PromptText("添加分类", "分类名称:");
            if (string.IsNullOrEmpty(v)) return;
            v = v.Trim();
            if (v == KjkbPanel.Unclassified) return;
            if (_owner.Config.Categories.Contains(v)) return;
            _owner.Config.Categories.Add(v);
            _owner.NotifyChanged();
        }

        private void OnRenameCategory(string cat)
        {
            string v = PromptText("重命名分类", "新名称:", cat);
            if (string.IsNullOrEmpty(v)) return;
            v = v.Trim();
            // An unchanged name or the reserved name is ignored. Renaming to an existing category
            // name is refused with a notice, as adding one is.
            if (v == cat || v == KjkbPanel.Unclassified) return;
            if (_owner.Config.Categories.Contains(v))
            {
                MessageBox.Show("分类 \"" + v + "\" 已存在。", "重命名分类", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Items are moved by exact name match, and the category keeps its position in
            // Categories, so the block order does not change.
            foreach (var it in _owner.Config.Items)
                if (it.Category == cat) it.Category = v;
            int idx = _owner.Config.Categories.IndexOf(cat);
            if (idx >= 0) _owner.Config.Categories[idx] = v;
            _owner.NotifyChanged();
        }

        /// <summary>
        /// Items of the deleted category become unclassified rather than being removed; List.Remove
        /// drops only the first matching name.
        /// </summary>
        private void OnDeleteCategory(string cat)
        {
            foreach (var it in _owner.Config.Items)
                if (it.Category == cat) it.Category = "";
            _owner.Config.Categories.Remove(cat);
            _owner.NotifyChanged();
        }

        /// <summary>
        /// Every item with this command is removed, not just the one clicked.
        /// </summary>
        private void OnDeleteCommand(string cmd)
        {
            if (MessageBox.Show("确定删除命令 \"" + cmd + "\" 吗？", "删除命令", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            _owner.Config.Items.RemoveAll(i => i.Command == cmd);
            _owner.NotifyChanged();
        }

        /// <summary>
        /// Returns the raw text on OK and null on cancel or close; callers trim it and treat null
        /// or empty as "no change".
        /// </summary>
        private string PromptText(string title, string label, string def = "")
        {
            using (var f = new Form { Text = title, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(240, 116) })
            {
                var lbl = new Label { Text = label, Left = 10, Top = 12, Width = 220 };
                var tb = new TextBox { Left = 10, Top = 34, Width = 220, Text = def };
                var ok = new Button { Text = "确定", Left = 50, Top = 80, Width = 80, DialogResult = DialogResult.OK };
                var cancel = new Button { Text = "取消", Left = 140, Top = 80, Width = 80, DialogResult = DialogResult.Cancel };
                f.Controls.Add(lbl); f.Controls.Add(tb); f.Controls.Add(ok); f.Controls.Add(cancel);
                f.AcceptButton = ok; f.CancelButton = cancel;
                return f.ShowDialog() == DialogResult.OK ? tb.Text : null;
            }
        }
    }
}
