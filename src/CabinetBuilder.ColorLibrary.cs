/*
 * Loads a comma-separated color library from color_lib.txt in the executing assembly's directory.
 * A panel can search it and copy a picked entry into cabinet, door or third-target fields. A
 * dialog appends and deletes library lines on disk. The panel's reader and the dialog's list both
 * skip blank lines and lines starting with //, and both compute the same file path. The dialog
 * raises Changed after each write so an owner can reload its own copy of the library.
 * ExtractBlockDims separately collects the bounding size, center and definition name of dynamic
 * blocks lying inside a box.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System.Windows.Forms;
using System.Drawing;
using NPinyin;

namespace TORLERO
{
    public partial class CabinetBuilder
    {
        #region ====== 颜色管理快捷面板 ======
        private partial class ColorManageForm : Form
        {
            /// <summary>
            /// Each returned row has six entries, and missing trailing fields are filled with empty
            /// strings. A five-field line such as A01,Oak,MDF,Y,Acme gets an empty size, and a
            /// four-field line gets an empty vendor and size. Lines with fewer than four fields are
            /// dropped, and fields after the sixth are ignored.
            /// </summary>
            private List<string[]> LoadColorLib()
            {
                var lib = new List<string[]>();
                // A missing or unreadable file yields an empty list instead of an exception.
                try
                {
                    string asmPath = System.Reflection.Assembly.GetExecutingAssembly().Location;
                    string asmDir = Path.GetDirectoryName(asmPath);
                    string libPath = Path.Combine(asmDir, "color_lib.txt");
                    if (File.Exists(libPath))
                    {
                        foreach (string line in File.ReadAllLines(libPath, System.Text.Encoding.UTF8))
                        {
                            if (string.IsNullOrWhiteSpace(line)) continue;
                            var trimmed = line.Trim();
                            if (trimmed.StartsWith("//")) continue;
                            // Split keeps empty fields, so a,b,,d still counts as four parts and
                            // keeps its column positions.
                            var parts = trimmed.Split(',');
                            if (parts.Length >= 6)
                                lib.Add(new string[] { parts[0].Trim(), parts[1].Trim(), parts[2].Trim(),
                                                        parts[3].Trim(), parts[4].Trim(), parts[5].Trim() });
                            else if (parts.Length >= 5)
                                lib.Add(new string[] { parts[0].Trim(), parts[1].Trim(), parts[2].Trim(),
                                                        parts[3].Trim(), parts[4].Trim(), "" });
                            else if (parts.Length >= 4)
                                lib.Add(new string[] { parts[0].Trim(), parts[1].Trim(), parts[2].Trim(),
                                                        parts[3].Trim(), "", "" });
                        }
                    }
                }
                catch { }
                return lib;
            }

            /// <summary>
            /// Rebuilds the result list from the _colorLib field, not from the file, so a new
            /// library line appears only once that field holds it.
            /// </summary>
            private void SearchColors()
            {
                lstColorResults.Items.Clear();
                // The header row always sits at list index 0, above any matches, even when nothing
                // matches.
                lstColorResults.Items.Add("色号\t颜色名称\t基材\t纹理\t生产厂家\t板材尺寸");
                string keyword = (txtColorSearch.Text ?? "").Trim();
                // An empty keyword shows only the header instead of listing the whole library.
                if (keyword.Length == 0 || _colorLib.Count == 0) return;

                // The keyword and each field are upper-cased with the invariant culture, so Latin
                // letters match regardless of case while Chinese text is unaffected. The size
                // column is displayed but never searched.
                string kw = keyword.ToUpperInvariant();
                // Suspends repainting during the bulk add. The early return above comes before
                // this call, so no EndUpdate is ever left pending.
                lstColorResults.BeginUpdate();
                foreach (var c in _colorLib)
                {
                    if (c[0].ToUpperInvariant().Contains(kw) || c[1].ToUpperInvariant().Contains(kw) ||
                        c[2].ToUpperInvariant().Contains(kw) || c[3].ToUpperInvariant().Contains(kw) ||
                        c[4].ToUpperInvariant().Contains(kw))
                    {
                        lstColorResults.Items.Add(string.Format("{0}\t{1}\t{2}\t{3}\t{4}\t{5}",
                            c[0], c[1], c[2], c[3], c[4], c[5]));
                    }
                }
                lstColorResults.EndUpdate();
            }

            /// <summary>
            /// Maps a position among the matching entries back to a library row by re-running the
            /// same filter SearchColors uses. The two filters must stay identical or the wrong row
            /// is copied. Name, base material, vendor and size go to whichever target is checked,
            /// and the color code is not copied.
            /// </summary>
            private void OnColorSelected(int index)
            {
                if (index < 0) return;
                // Unlike SearchColors there is no empty-keyword exit here. Contains with an empty
                // string is true, so every entry matches and index then counts over the whole
                // library.
                string kw = (txtColorSearch.Text ?? "").Trim().ToUpperInvariant();
                var matched = new List<string[]>();
                foreach (var c in _colorLib)
                {
                    if (c[0].ToUpperInvariant().Contains(kw) || c[1].ToUpperInvariant().Contains(kw) ||
                        c[2].ToUpperInvariant().Contains(kw) || c[3].ToUpperInvariant().Contains(kw) ||
                        c[4].ToUpperInvariant().Contains(kw))
                        matched.Add(c);
                }
                // An index beyond the current matches is ignored rather than throwing, for example
                // after the keyword changed without a new search.
                if (index >= matched.Count) return;
                var chosen = matched[index];
                // The cabinet and door radios are tested first; when neither is checked, the third
                // field group receives the values.
                if (rbCabTarget.Checked)
                {
                    txtCabName.Text = chosen[1];
                    txtCabBase.Text = chosen[2];
                    txtCabFactory.Text = chosen[4];
                    txtCabSize.Text = chosen[5];
                    // The texture box is ticked only when the texture column exactly equals the
                    // marker string; any other text, including an empty field, clears it.
                    chkCabTexture.Checked = chosen[3] == "有";
                }
                else if (rbDoorTarget.Checked)
                {
                    txtDoorName.Text = chosen[1];
                    txtDoorBase.Text = chosen[2];
                    txtDoorFactory.Text = chosen[4];
                    txtDoorSize.Text = chosen[5];
                    chkDoorTexture.Checked = chosen[3] == "有";
                }
                else
                {
                    txtSkipName.Text = chosen[1];
                    txtSkipBase.Text = chosen[2];
                    txtSkipFactory.Text = chosen[4];
                    txtSkipSize.Text = chosen[5];
                    chkSkipTexture.Checked = chosen[3] == "有";
                }
            }
        }
        #endregion

        #region ====== 管理库颜色窗体 ======
        /// <summary>
        /// Dialog that edits color_lib.txt directly. Each add appends one line and each delete
        /// rewrites the file, after which its own list is reloaded from disk and Changed is raised.
        /// </summary>
        internal class ColorLibInputForm : Form
        {
            /// <summary>
            /// The six boxes map in order to the six library columns through ColorLine.
            /// </summary>
            TextBox _txtColorCode, _txtColorName, _txtMaterial, _txtTexture, _txtVendor, _txtSize;
            ListBox _lstColors;

            public ColorLibInputForm()
            {
                // Auto-scaling is off so the fixed pixel coordinates below are used as laid out.
                AutoScaleMode = AutoScaleMode.None;
                this.Text = "管理库颜色";
                this.Size = new Size(620, 560);
                this.FormBorderStyle = FormBorderStyle.FixedDialog;
                this.StartPosition = FormStartPosition.CenterParent;
                this.MaximizeBox = false; this.MinimizeBox = false;

                // y is the running top of the next row. AddField() advances it by 35 per label and
                // textbox pair, so the six fields take 210 pixels before the buttons.
                int y = 12, lblW = 72, txtW = 360, hi = 24;

                // Called in column order; each call places a label and textbox at the current y,
                // then moves y down.
                AddField("色号:", out _txtColorCode);
                AddField("颜色名字:", out _txtColorName);
                AddField("基材:", out _txtMaterial);
                AddField("纹理:", out _txtTexture);
                AddField("厂家:", out _txtVendor);
                AddField("尺寸:", out _txtSize);
                y += 2;

                var btnAdd = new Button()
                {
                    Text = "添加到库",
                    Location = new Point(92, y),
                    Size = new Size(110, 32),
                    Font = new Font("Microsoft YaHei UI", 9.5f),
                    FlatStyle = FlatStyle.Flat
                };
                btnAdd.Click += (s, e) =>
                {
                    // Only the name is required; every other field may be empty and is saved as an
                    // empty column.
                    if (string.IsNullOrWhiteSpace(_txtColorName.Text))
                    { MessageBox.Show("请输入颜色名字", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                    // A comma inside a field would split the saved line into extra fields.
                    if (ColorLine.Split(',').Length != 6)
                    { MessageBox.Show("各项内容中不能含逗号", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                    try
                    {
                        // Appends without checking for an existing identical line, so duplicates
                        // can be added. Delete later removes every copy at once.
                        // A last line without its newline (file edited by hand) is ended first.
                        string text = File.Exists(LibPath) ? File.ReadAllText(LibPath, System.Text.Encoding.UTF8) : "";
                        System.IO.File.AppendAllText(LibPath, (text.Length > 0 && !text.EndsWith("\n") ? Environment.NewLine : "") + ColorLine + Environment.NewLine, System.Text.Encoding.UTF8);
                        _txtColorCode.Clear(); _txtColorName.Clear(); _txtMaterial.Clear();
                        _txtTexture.Clear(); _txtVendor.Clear(); _txtSize.Clear();
                        // The list is rebuilt from the file, then Changed lets owners reload their
                        // own copy.
                        ReloadList();
                        Changed?.Invoke();
                        _txtColorCode.Focus();
                    }
                    catch (System.Exception ex) { MessageBox.Show("添加失败: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error); }
                };
                Controls.Add(btnAdd);

                var btnRefresh = new Button()
                {
                    Text = "刷新",
                    Location = new Point(215, y),
                    Size = new Size(80, 32),
                    Font = new Font("Microsoft YaHei UI", 9.5f),
                    FlatStyle = FlatStyle.Flat
                };
                // Refresh only raises Changed; it does not reread this dialog's own list.
                btnRefresh.Click += (s, e) => { Changed?.Invoke(); };
                Controls.Add(btnRefresh);

                var btnClose = new Button()
                {
                    Text = "关闭",
                    Location = new Point(305, y),
                    Size = new Size(80, 32),
                    Font = new Font("Microsoft YaHei UI", 9.5f),
                    FlatStyle = FlatStyle.Flat
                };
                btnClose.Click += (s, e) => { Close(); };
                Controls.Add(btnClose);

                y += 42;
                var lblList = new Label()
                {
                    Text = "已有颜色:",
                    Location = new Point(15, y),
                    Size = new Size(80, 22),
                    Font = new Font("Microsoft YaHei UI", 9, FontStyle.Bold)
                };
                Controls.Add(lblList);
                y += hi;
                _lstColors = new ListBox()
                {
                    Location = new Point(15, y),
                    Size = new Size(490, 140),
                    Font = new Font("Consolas", 9),
                    IntegralHeight = false,
                    HorizontalScrollbar = true
                };
                Controls.Add(_lstColors);
                y += 148;
                var btnDel = new Button()
                {
                    Text = "删除选中",
                    Location = new Point(15, y),
                    Size = new Size(90, 28),
                    Font = new Font("Microsoft YaHei UI", 9),
                    FlatStyle = FlatStyle.Flat,
                    BackColor = Color.FromArgb(255, 80, 80),
                    ForeColor = Color.White
                };
                btnDel.FlatAppearance.BorderSize = 0;
                btnDel.Click += (s, e) =>
                {
                    if (_lstColors.SelectedIndex < 0)
                    { MessageBox.Show("请先选中要删除的颜色", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                    // Items are trimmed file lines, so the selected text is exactly the content to
                    // match on delete.
                    string target = _lstColors.SelectedItem.ToString();
                    var r = MessageBox.Show("确定删除?\n" + target, "确认删除",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                    if (r != DialogResult.Yes) return;
                    try
                    {
                        if (!File.Exists(LibPath)) return;
                        var lines = System.IO.File.ReadAllLines(LibPath, System.Text.Encoding.UTF8).ToList();
                        // Lines are compared after trimming, so every copy of the entry is
                        // removed, including copies with surrounding spaces. Blank lines and //
                        // lines never equal a listed item, so they are kept.
                        lines.RemoveAll(l => l.Trim() == target);
                        // The whole file is rewritten with the platform newline between lines and
                        // after the last. Kept lines stay untrimmed, but their original line
                        // endings are replaced.
                        System.IO.File.WriteAllText(LibPath, string.Join(Environment.NewLine, lines) + Environment.NewLine,
                            System.Text.Encoding.UTF8);
                        ReloadList();
                        Changed?.Invoke();
                    }
                    catch (System.Exception ex) { MessageBox.Show("删除失败: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error); }
                };
                Controls.Add(btnDel);

                // Enter in a textbox triggers the add button, and Escape closes the dialog.
                this.AcceptButton = btnAdd;
                this.CancelButton = btnClose;
                // Fills the list once at construction; later refreshes come from add and delete.
                ReloadList();
                Win32.EnableAutoScroll(this);
                Win32.ClampFormToCadWindow(this);

                // Local function that shares y, lblW and txtW with the constructor. The 22-pixel
                // label is shifted 3 pixels down to line up with the 24-pixel textbox.
                void AddField(string label, out TextBox txt)
                {
                    var lbl = new Label()
                    {
                        Text = label,
                        Location = new Point(15, y + 3),
                        Size = new Size(lblW, 22),
                        Font = new Font("Microsoft YaHei UI", 9),
                        TextAlign = ContentAlignment.MiddleRight
                    };
                    Controls.Add(lbl);
                    txt = new TextBox()
                    {
                        Location = new Point(92, y),
                        Size = new Size(txtW, 24),
                        Font = new Font("Microsoft YaHei UI", 9.5f)
                    };
                    Controls.Add(txt);
                    y += 35;
                }
            }

            /// <summary>
            /// Raised after a successful add or delete and by the refresh button. A failed write
            /// shows an error and does not raise it.
            /// </summary>
            public event Action Changed;

            /// <summary>
            /// Resolves the same path as LoadColorLib and is recomputed on every access.
            /// </summary>
            private string LibPath
            {
                get
                {
                    string a = System.Reflection.Assembly.GetExecutingAssembly().Location;
                    return Path.Combine(Path.GetDirectoryName(a), "color_lib.txt");
                }
            }

            /// <summary>
            /// Joins the six trimmed fields in library order. A comma typed into any field would add
            /// extra fields when the line is read back, so the add button refuses it.
            /// </summary>
            private string ColorLine
            {
                get
                {
                    return string.Join(",", _txtColorCode.Text.Trim(), _txtColorName.Text.Trim(),
                        _txtMaterial.Text.Trim(), _txtTexture.Text.Trim(),
                        _txtVendor.Text.Trim(), _txtSize.Text.Trim());
                }
            }

            /// <summary>
            /// Lists each non-blank, non-// line trimmed but unparsed, so delete can match on that
            /// exact text. A missing file leaves the list empty, and read errors are swallowed.
            /// </summary>
            private void ReloadList()
            {
                _lstColors.Items.Clear();
                try
                {
                    if (!File.Exists(LibPath)) return;
                    foreach (string line in File.ReadAllLines(LibPath, System.Text.Encoding.UTF8))
                    {
                        var t = line.Trim();
                        if (!string.IsNullOrEmpty(t) && !t.StartsWith("//"))
                            _lstColors.Items.Add(t);
                    }
                }
                catch { }
            }
        }
        #endregion


        private struct XlineInfo
        {
            public bool IsHorizontal;
            public double Coord;
            public string Layer;
        }
        private struct HSeg
        {
           public double Y;
           public double X1, X2;
           public string Layer;
         
        }
        private struct VSeg
        {
            public double X;
            public double Y1, Y2;
            public string Layer;
        }
        private struct DimInterval
        {
            public double Start, End, Dist;
            public double XLine1X, XLine1Y;
        }
        /// <summary>
        /// Filled by ExtractBlockDims from a reference's geometric extents, not its insertion
        /// point.
        /// </summary>
        struct BlockDimInfo
        {
            public double Width;
            public double Height;
            public string ModelName;
            public Point3d Position;
        }

        /// <summary>
        /// 框内(容差 TOL)的动态块: Position 是块外形的中心, Width/Height 是外形尺寸, ModelName 是动态块名。
        /// </summary>
        private List<BlockDimInfo> ExtractBlockDims(double minX, double minY, double maxX, double maxY)
        {
            var result = new List<BlockDimInfo>();
            // Opens the current space, which may be model space or a layout, read-only and walks
            // every entity in it.
            using (var tr = _db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(_db.CurrentSpaceId, OpenMode.ForRead);
                foreach (ObjectId id in ms)
                {
                    var br = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                    // Non-block entities and static block references are skipped.
                    if (br == null || !br.IsDynamicBlock) continue;
                    // GeometricExtents are in world coordinates and include rotation and scaling,
                    // so Width and Height describe the axis-aligned bounding box.
                    Extents3d ex = br.GeometricExtents;
                    // A block is kept only when its whole extents lie inside the box widened by
                    // TOL on every side. A block straddling the edge is dropped.
                    if (ex.MinPoint.X < minX - TOL || ex.MinPoint.Y < minY - TOL || ex.MaxPoint.X > maxX + TOL || ex.MaxPoint.Y > maxY + TOL) continue;
                    // A dynamic reference with changed properties uses an anonymous block record,
                    // so the name is taken from DynamicBlockTableRecord, the dynamic definition.
                    var btr = (BlockTableRecord)tr.GetObject(br.DynamicBlockTableRecord, OpenMode.ForRead);
                    // For extents (10,20)-(110,220) this gives Width 100, Height 200 and Position
                    // (60,120,0). Z is always 0.
                    result.Add(new BlockDimInfo
                    {
                        Width = ex.MaxPoint.X - ex.MinPoint.X,
                        Height = ex.MaxPoint.Y - ex.MinPoint.Y,
                        ModelName = btr.Name,
                        Position = new Point3d((ex.MinPoint.X + ex.MaxPoint.X) / 2.0, (ex.MinPoint.Y + ex.MaxPoint.Y) / 2.0, 0)
                    });
                }
                // Committing the read-only transaction ends it without changing the drawing.
                tr.Commit();
            }
            return result;
        }

    }
}
