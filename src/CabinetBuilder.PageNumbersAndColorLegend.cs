/*
 * Adds two drawing commands and several helpers to the partial CabinetBuilder class. The
 * page-number command reads block references from a selection and orders them top-to-bottom, then
 * left-to-right. Inside each block it finds the cells that hold keyword text and writes two-digit
 * numbers centred in those cells, counting on from one block to the next. The colour-legend
 * command shows a settings dialog, asks for a top-left point and stacks up to three hatched
 * squares with labels, each drawn by GenTjysItem. Both commands first load the shared _ed and _db
 * fields from the active document, and GenTjysItem and PickSpace read those fields.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json;
using Document = Autodesk.AutoCAD.ApplicationServices.Document;
using Polyline = Autodesk.AutoCAD.DatabaseServices.Polyline;
using RadioButton = System.Windows.Forms.RadioButton;
using TextBox = System.Windows.Forms.TextBox;
using Control = System.Windows.Forms.Control;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace TORLERO
{
    public partial class CabinetBuilder
    {
        /// <summary>
        /// Numbers title-frame cells across the selected block references; all new text is added in
        /// one transaction that is committed only after every block is processed, so an exception
        /// part way through adds nothing.
        /// </summary>
        [CommandMethod("LX_YMA")]
        public void CmdPageNumber()
        {
            try
            {
                Document doc = Application.DocumentManager.MdiActiveDocument;
                // _ed is set before anything that can throw, because the outer catch reports
                // errors through it.
                _ed = doc.Editor;
                _db = doc.Database;
                if (!CheckAuth(_ed)) return;

                PromptSelectionOptions pso = new PromptSelectionOptions();
                pso.MessageForAdding = "\n框选图框块参照";
                PromptSelectionResult psr = _ed.GetSelection(pso);
                if (psr.Status != PromptStatus.OK) return;

                // Keywords come from a comma-separated setting and fall back to three built-in
                // words when it is empty; entries are trimmed and blank entries dropped, so "a,
                // ,b" yields two keywords.
                string kw = LXSettings.PageKeywords;
                if (string.IsNullOrEmpty(kw)) kw = "序号,图号,页码";
                string[] keywords = kw.Split(',');
                List<string> keyList = new List<string>();
                for (int i = 0; i < keywords.Length; i++)
                {
                    string trimmed = keywords[i].Trim();
                    if (!string.IsNullOrEmpty(trimmed)) keyList.Add(trimmed);
                }

                SelectionSet ss = psr.Value;
                // The transaction is disposed in the finally block rather than a using block; the
                // early return for an empty selection leaves through there without committing.
                Transaction tr = _db.TransactionManager.StartTransaction();
                try
                {
                    // Numbers go into the current space (model or paper), not always model space.
                    BlockTableRecord btr = (BlockTableRecord)tr.GetObject(_db.CurrentSpaceId, OpenMode.ForWrite);

                    // The three lists are filled in step, so an index i refers to the same
                    // reference, centre and box in each of them.
                    List<BlockReference> blocks = new List<BlockReference>();
                    List<Point3d> blockCenters = new List<Point3d>();
                    List<Extents3d> brBBoxes = new List<Extents3d>();

                    for (int i = 0; i < ss.Count; i++)
                    {
                        ObjectId brId = ss[i].ObjectId;
                        Entity ent;
                        // Objects that cannot be opened and anything that is not a block reference
                        // are skipped silently.
                        try { ent = (Entity)tr.GetObject(brId, OpenMode.ForRead); }
                        catch { continue; }

                        BlockReference br = ent as BlockReference;
                        if (br == null) continue;

                        blocks.Add(br);
                        try
                        {
                            // The world bounding box drives all later ordering; the centre is
                            // stored but is not read again in this method.
                            Extents3d bbrBr = br.GeometricExtents;
                            brBBoxes.Add(bbrBr);
                            blockCenters.Add(new Point3d(
                                (bbrBr.MinPoint.X + bbrBr.MaxPoint.X) / 2,
                                (bbrBr.MinPoint.Y + bbrBr.MaxPoint.Y) / 2,
                                0
                            ));
                        }
                        catch
                        {
                            // When the extents cannot be read, the insertion point stands in as
                            // the centre; the extents are tried once more, and failing that the
                            // box collapses to a zero-size box at the insertion point.
                            blockCenters.Add(br.Position);
                            try { brBBoxes.Add(br.GeometricExtents); }
                            catch { brBBoxes.Add(new Extents3d(br.Position, br.Position)); }
                        }
                    }

                    if (blocks.Count == 0)
                    {
                        _ed.WriteMessage("\n未找到块参照");
                        return;
                    }

                    List<int> sortedBlocks = new List<int>();
                    for (int i = 0; i < blocks.Count; i++) sortedBlocks.Add(i);
                    // Sorts indexes, not references, by top edge descending and then by left edge
                    // ascending, as the first pass of reading order.
                    sortedBlocks.Sort(delegate(int a, int b) {
                        Extents3d bboxA = brBBoxes[a];
                        Extents3d bboxB = brBBoxes[b];
                        int cmp = bboxB.MaxPoint.Y.CompareTo(bboxA.MaxPoint.Y);
                        if (cmp != 0) return cmp;
                        return bboxA.MinPoint.X.CompareTo(bboxB.MinPoint.X);
                    });

                    // Groups the sorted boxes into rows: a box starts a new row only when its top
                    // lies below the lowest bottom seen so far in the current row. Example: A (top
                    // 100, bottom 50) and B (top 95, bottom 40) share a row whose floor becomes
                    // 40; C with top 30 begins the next row.
                    List<List<int>> rows = new List<List<int>>();
                    List<int> currentRow = new List<int>();
                    if (sortedBlocks.Count > 0)
                    {
                        currentRow.Add(sortedBlocks[0]);
                        double rowMinY = brBBoxes[sortedBlocks[0]].MinPoint.Y;
                        for (int i = 1; i < sortedBlocks.Count; i++)
                        {
                            Extents3d bbox = brBBoxes[sortedBlocks[i]];
                            if (bbox.MaxPoint.Y < rowMinY)
                            {
                                rows.Add(currentRow);
                                currentRow = new List<int>();
                                rowMinY = bbox.MinPoint.Y;
                            }
                            else
                            {
                                rowMinY = Math.Min(rowMinY, bbox.MinPoint.Y);
                            }
                            currentRow.Add(sortedBlocks[i]);
                        }
                        rows.Add(currentRow);
                    }
                    sortedBlocks.Clear();

                    // Each row is re-sorted by left edge and the rows are concatenated, so frames
                    // that are staggered slightly in height still read left to right within their
                    // row.
                    for (int r = 0; r < rows.Count; r++)
                    {
                        List<int> rowInfo = rows[r];
                        if (rowInfo.Count > 1)
                        {
                            rowInfo.Sort(delegate(int a, int b) {
                                return brBBoxes[a].MinPoint.X.CompareTo(brBBoxes[b].MinPoint.X);
                            });
                        }
                        for (int c = 0; c < rowInfo.Count; c++)
                        {
                            sortedBlocks.Add(rowInfo[c]);
                        }
                    }

                    // pageNum counts numbers already written; blocks with no matched cells add
                    // nothing to it, so the numbering has no gaps.
                    int pageNum = 0;
                    for (int si = 0; si < sortedBlocks.Count; si++)
                    {
                        int bi = sortedBlocks[si];
                        BlockReference br = blocks[bi];
                        // The block transform maps definition coordinates into drawing coordinates
                        // for text and cell geometry that is read from the definition.
                        Matrix3d m = br.BlockTransform;
                        BlockTableRecord blkDef = (BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead);

                        List<ObjectId> entIds = new List<ObjectId>();
                        try
                        {
                            // Definition entity ids are collected once and walked twice, first for
                            // keyword text and then for candidate cells; an enumeration error
                            // keeps whatever ids were gathered before it.
                            foreach (ObjectId entId in blkDef)
                            {
                                entIds.Add(entId);
                            }
                        }
                        catch { }

                        List<Point3d> matchedPos = new List<Point3d>();
                        List<double> matchedH = new List<double>();

                        // Attribute values are tested first. Matching is a plain substring test
                        // against any keyword, so "页码:" matches the keyword "页码".
                        for (int ai = 0; ai < br.AttributeCollection.Count; ai++)
                        {
                            ObjectId attId;
                            try { attId = br.AttributeCollection[ai]; }
                            catch { continue; }
                            AttributeReference ar = (AttributeReference)tr.GetObject(attId, OpenMode.ForRead);
                            string attText = ar.TextString;
                            bool isMatch = false;
                            for (int k = 0; k < keyList.Count; k++)
                            {
                                if (attText.Contains(keyList[k])) { isMatch = true; break; }
                            }
                            if (isMatch)
                            {
                                // An attribute reference already stands in drawing coordinates
                                // (set from its definition with the block transform), so its
                                // position and height are taken as they are.
                                matchedPos.Add(ar.Position);
                                matchedH.Add(ar.Height);
                            }
                        }

                        for (int ei = 0; ei < entIds.Count; ei++)
                        {
                            Entity ent;
                            try { ent = (Entity)tr.GetObject(entIds[ei], OpenMode.ForRead); }
                            catch { continue; }

                            // Plain text and multiline text in the definition are checked the same
                            // way; for MText the Text property is tested, not the raw contents.
                            DBText txt = ent as DBText;
                            if (txt != null)
                            {
                                string t = txt.TextString;
                                bool isMatch = false;
                                for (int k = 0; k < keyList.Count; k++)
                                {
                                    if (t.Contains(keyList[k])) { isMatch = true; break; }
                                }
                                if (isMatch)
                                {
                                    // Definition text is moved into drawing coordinates with the
                                    // block transform; heights are scaled by the X scale only.
                                    matchedPos.Add(txt.Position.TransformBy(m));
                                    matchedH.Add(txt.Height * br.ScaleFactors.X);
                                }
                            }
                            else
                            {
                                MText mt = ent as MText;
                                if (mt != null)
                                {
                                    string t = mt.Text;
                                    bool isMatch = false;
                                    for (int k = 0; k < keyList.Count; k++)
                                    {
                                        if (t.Contains(keyList[k])) { isMatch = true; break; }
                                    }
                                    if (isMatch)
                                    {
                                        matchedPos.Add(mt.Location.TransformBy(m));
                                        matchedH.Add(mt.TextHeight * br.ScaleFactors.X);
                                    }
                                }
                            }
                        }

                        // Diagnostic output names the block by its index in selection order, not
                        // by its page position.
                        _ed.WriteMessage("\n块" + bi + " 匹配文字:" + matchedPos.Count);
                        if (matchedPos.Count == 0) continue;

                        // Candidate cells are nested block references and closed polylines in the
                        // definition. Their extents are moved through the block transform, and min
                        // and max are recomputed because a mirrored or rotated insertion can swap
                        // the corners.
                        List<RectInfo> cellRects = new List<RectInfo>();
                        for (int ei = 0; ei < entIds.Count; ei++)
                        {
                            Entity ent;
                            try { ent = (Entity)tr.GetObject(entIds[ei], OpenMode.ForRead); }
                            catch { continue; }

                            BlockReference nestedBr = ent as BlockReference;
                            if (nestedBr != null)
                            {
                                try
                                {
                                    Extents3d bbrN = nestedBr.GeometricExtents;
                                    Point3d nMin = bbrN.MinPoint.TransformBy(m);
                                    Point3d nMax = bbrN.MaxPoint.TransformBy(m);
                                    RectInfo ri = new RectInfo();
                                    ri.MinX = Math.Min(nMin.X, nMax.X);
                                    ri.MinY = Math.Min(nMin.Y, nMax.Y);
                                    ri.MaxX = Math.Max(nMin.X, nMax.X);
                                    ri.MaxY = Math.Max(nMin.Y, nMax.Y);
                                    cellRects.Add(ri);
                                }
                                catch { continue; }
                                continue;
                            }

                            Polyline poly = ent as Polyline;
                            if (poly != null && poly.Closed)
                            {
                                try
                                {
                                    Extents3d bboxP = poly.GeometricExtents;
                                    Point3d nMin = bboxP.MinPoint.TransformBy(m);
                                    Point3d nMax = bboxP.MaxPoint.TransformBy(m);
                                    RectInfo ri = new RectInfo();
                                    ri.MinX = Math.Min(nMin.X, nMax.X);
                                    ri.MinY = Math.Min(nMin.Y, nMax.Y);
                                    ri.MaxX = Math.Max(nMin.X, nMax.X);
                                    ri.MaxY = Math.Max(nMin.Y, nMax.Y);
                                    cellRects.Add(ri);
                                }
                                catch { }
                            }
                        }

                        _ed.WriteMessage(" 候选格子:" + cellRects.Count);

                        List<int> matchedCells = new List<int>();
                        // Each matched text position picks the smallest-area candidate that
                        // contains it within TOL, so a small cell wins over the whole frame around
                        // it. A position inside no candidate is dropped.
                        for (int pi2 = 0; pi2 < matchedPos.Count; pi2++)
                        {
                            Point3d pp = matchedPos[pi2];
                            int bestIdx = -1;
                            double bestArea = double.MaxValue;
                            for (int ci = 0; ci < cellRects.Count; ci++)
                            {
                                RectInfo cr = cellRects[ci];
                                if (pp.X >= cr.MinX - TOL && pp.X <= cr.MaxX + TOL &&
                                    pp.Y >= cr.MinY - TOL && pp.Y <= cr.MaxY + TOL)
                                {
                                    double area = (cr.MaxX - cr.MinX) * (cr.MaxY - cr.MinY);
                                    if (area < bestArea) { bestArea = area; bestIdx = ci; }
                                }
                            }
                            if (bestIdx >= 0) matchedCells.Add(bestIdx);
                        }

                        // Two keyword texts in the same cell would give that cell two numbers, so
                        // duplicates are removed while first-seen order is kept.
                        List<int> uniqueCells = new List<int>();
                        for (int i = 0; i < matchedCells.Count; i++)
                        {
                            if (!uniqueCells.Contains(matchedCells[i]))
                                uniqueCells.Add(matchedCells[i]);
                        }

                        _ed.WriteMessage(" 匹配格子:" + uniqueCells.Count);
                        if (uniqueCells.Count == 0) continue;

                        // Cells are ordered by the same top-then-left sort and row grouping used
                        // for the frames, so numbers within one frame also read row by row.
                        uniqueCells.Sort(delegate(int a, int b) {
                            RectInfo cellA = cellRects[a];
                            RectInfo cellB = cellRects[b];
                            int c = cellB.MaxY.CompareTo(cellA.MaxY);
                            if (c != 0) return c;
                            return cellA.MinX.CompareTo(cellB.MinX);
                        });

                        List<List<int>> cellRows = new List<List<int>>();
                        List<int> curRow = new List<int>();
                        if (uniqueCells.Count > 0)
                        {
                            curRow.Add(uniqueCells[0]);
                            double rowMinY = cellRects[uniqueCells[0]].MinY;
                            for (int i = 1; i < uniqueCells.Count; i++)
                            {
                                RectInfo ri = cellRects[uniqueCells[i]];
                                if (ri.MaxY < rowMinY)
                                {
                                    cellRows.Add(curRow);
                                    curRow = new List<int>();
                                    rowMinY = ri.MinY;
                                }
                                else
                                {
                                    rowMinY = Math.Min(rowMinY, ri.MinY);
                                }
                                curRow.Add(uniqueCells[i]);
                            }
                            cellRows.Add(curRow);
                        }

                        uniqueCells.Clear();
                        for (int r = 0; r < cellRows.Count; r++)
                        {
                            List<int> row = cellRows[r];
                            if (row.Count > 1)
                            {
                                row.Sort(delegate(int a, int b) {
                                    return cellRects[a].MinX.CompareTo(cellRects[b].MinX);
                                });
                            }
                            for (int c = 0; c < row.Count; c++)
                            {
                                uniqueCells.Add(row[c]);
                            }
                        }

                        // Colour and style settings are read once per block; the colour is
                        // narrowed to short for ColorIndex.
                        short pgColor = (short)LXSettings.PageColor;
                        string pgStyle = LXSettings.PageTextStyle;

                        for (int pi = 0; pi < uniqueCells.Count; pi++)
                        {
                            RectInfo cr = cellRects[uniqueCells[pi]];
                            double rH = cr.MaxY - cr.MinY;
                            // Text height is a fraction of the cell height from the setting; below
                            // 1 it falls back to 80 percent. Example: a 10-unit cell with a factor
                            // of 0.05 gives 0.5, so 8 is used instead.
                            double th = rH * LXSettings.PageTextHeight;
                            if (th < 1) th = rH * 0.8;
                            double px = (cr.MinX + cr.MaxX) / 2;
                            double py = (cr.MinY + cr.MaxY) / 2;
                            // Numbering continues across blocks and is padded to two digits: 1
                            // becomes "01", while 123 stays "123".
                            string ts = (pageNum + pi + 1).ToString("D2");

                            DBText dt = new DBText();
                            dt.Position = new Point3d(px, py, 0);
                            dt.Height = th;
                            dt.TextString = ts;
                            // Centre/middle justification makes AlignmentPoint the anchor, so it
                            // is set to the cell centre as well as Position.
                            dt.HorizontalMode = TextHorizontalMode.TextCenter;
                            dt.VerticalMode = TextVerticalMode.TextVerticalMid;
                            dt.AlignmentPoint = new Point3d(px, py, 0);
                            dt.ColorIndex = pgColor;

                            // The configured style is applied only if the drawing already has it;
                            // otherwise the text keeps its default style, and lookup errors are
                            // ignored.
                            if (!string.IsNullOrEmpty(pgStyle))
                            {
                                try
                                {
                                    TextStyleTable styleTable = (TextStyleTable)tr.GetObject(_db.TextStyleTableId, OpenMode.ForRead);
                                    if (styleTable.Has(pgStyle)) dt.TextStyleId = styleTable[pgStyle];
                                }
                                catch { }
                            }

                            btr.AppendEntity(dt);
                            tr.AddNewlyCreatedDBObject(dt, true);
                            _ed.WriteMessage("\n" + ts + " (" + px.ToString("F0") + "," + py.ToString("F0") + ") 高" + th.ToString("F1"));
                        }

                        // Advances by this block's cell count, so the next block starts numbering
                        // right after the last one written here.
                        pageNum += uniqueCells.Count;
                    }

                    tr.Commit();
                    _ed.WriteMessage("\n共生成 " + pageNum + " 个页码");
                }
                finally { tr.Dispose(); }
            }
            catch (System.Exception ex)
            {
                // Reports the exception type, message and stack trace on the command line instead
                // of letting the exception reach the host.
                _ed.WriteMessage("\nLX_YMA错误: " + ex.GetType().Name + " - " + ex.Message + "\n" + ex.StackTrace);
            }
        }

        // ========== LX_TJYS: 颜色管理 ==========
        [CommandMethod("LX_TJYS")]
        public void CmdColorManage()
        {
            // Shows the colour settings dialog, then asks for the top-left corner of the legend
            // and draws each enabled group (cabinet, door, skip colour) from top to bottom in
            // model space.
            Document doc = Application.DocumentManager.MdiActiveDocument;
            _ed = doc.Editor;
            _db = doc.Database;
            if (!CheckAuth(_ed)) return;
            _currentCommand = "LX_TJYS";
            try
            {
                // A result other than OK from the modal dialog ends the command before any point
                // is asked for.
                using (var form = new ColorManageForm())
                    if (Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(form) != DialogResult.OK) return;
                PromptPointResult ppr = _ed.GetPoint("\n指定图例位置(左上角): ");
                if (ppr.Status != PromptStatus.OK) return;
                // 启用的各组自上而下排列，方块边长为文字高度的 10 倍，间隔一个字高
                double size = LXSettings.TjysTextHeight * 10, x = ppr.Value.X, y = ppr.Value.Y;
                using (Transaction tr = _db.TransactionManager.StartTransaction())
                {
                    // The legend always goes into model space, whatever space is current.
                    var btr = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(_db), OpenMode.ForWrite);
                    if (LXSettings.TjysCabEnabled)
                    {
                        // Only the door group passes a thickness; the others pass 0, so their
                        // label gets no thickness suffix.
                        GenTjysItem(btr, tr, x, y, size, LXSettings.TjysCabSize, LXSettings.TjysCabName, LXSettings.TjysCabBase, LXSettings.TjysCabTexture, "LX_TJYS", 0, LXSettings.TjysCabFactory, "柜体：");
                        y -= size + LXSettings.TjysTextHeight;
                    }
                    if (LXSettings.TjysDoorEnabled)
                    {
                        GenTjysItem(btr, tr, x, y, size, LXSettings.TjysDoorSize, LXSettings.TjysDoorName, LXSettings.TjysDoorBase, LXSettings.TjysDoorTexture, "LX_TJYS", LXSettings.TjysDoorThick, LXSettings.TjysDoorFactory, "柜门：");
                        y -= size + LXSettings.TjysTextHeight;
                    }
                    // The skip-colour group is last, so y is not moved after it.
                    if (LXSettings.TjysSkipEnabled)
                        GenTjysItem(btr, tr, x, y, size, LXSettings.TjysSkipSize, LXSettings.TjysSkipName, LXSettings.TjysSkipBase, LXSettings.TjysSkipTexture, "LX_TJYS", 0, LXSettings.TjysSkipFactory, "跳色：");
                    tr.Commit();
                }
            }
            catch (System.Exception ex) { _ed.WriteMessage("\n错误: " + ex.Message); }
        }

        /// <summary>
        /// Draws one legend entry: a square whose top-left corner is (baseX, baseY), a hatch
        /// filling it, an optional centred size label and an optional info line to its right. Every
        /// entity is appended, registered with the transaction and then given a layer by
        /// SetEntityLayerByCommand.
        /// </summary>
        private void GenTjysItem(BlockTableRecord btr, Transaction tr, double baseX, double baseY, double rectSize, string sizeText, string nameText, string baseText, bool hasTexture, string layerCommand, double doorThick = 0, string factory = "", string prefixLabel = "")
        {
            // The rectangle runs downward from baseY, so its bottom edge is baseY - rectSize.
            Polyline rect = MakeRect(baseX, baseY - rectSize, baseX + rectSize, baseY, 256);
            ObjectId recId = btr.AppendEntity(rect);
            tr.AddNewlyCreatedDBObject(rect, true);
            SetEntityLayerByCommand(rect, _db, tr, layerCommand);

            // Textured entries use BRASS at scale 8 turned 90 degrees; others use AR-SAND at scale
            // 3 and 0 degrees.
            string pattern = hasTexture ? "BRASS" : "AR-SAND";
            double ps = hasTexture ? 8 : 3;
            double pa = hasTexture ? 90 : 0;

            Hatch hatch = new Hatch();
            hatch.SetDatabaseDefaults(_db);
            hatch.ColorIndex = 7;
            hatch.HatchStyle = HatchStyle.Normal;
            // If the named pattern cannot be set, a solid fill is used instead.
            try { hatch.SetHatchPattern(HatchPatternType.PreDefined, pattern); }
            catch { hatch.SetHatchPattern(HatchPatternType.PreDefined, "SOLID"); }
            hatch.PatternScale = ps;
            hatch.PatternAngle = pa * Math.PI / 180.0;
            hatch.Associative = false;
            btr.AppendEntity(hatch);
            tr.AddNewlyCreatedDBObject(hatch, true);
            SetEntityLayerByCommand(hatch, _db, tr, layerCommand);

            // The boundary loop is built from the rectangle's id, so the rectangle must already be
            // appended, as done above.
            ObjectIdCollection idc = new ObjectIdCollection();
            idc.Add(recId);
            hatch.AppendLoop(HatchLoopTypes.Default, idc);
            // A hatch that fails to evaluate is left as it is and does not stop the legend.
            try { hatch.EvaluateHatch(true); } catch { }

            // The square's centre anchors the size label.
            double cx = baseX + rectSize / 2;
            double cy = baseY - rectSize / 2;

            if (!string.IsNullOrEmpty(sizeText))
            {
                DBText sizeLabel = new DBText();
                sizeLabel.SetDatabaseDefaults(_db);
                sizeLabel.Height = LXSettings.TjysTextHeight;
            if (!string.IsNullOrEmpty(LXSettings.TjysTextStyle))
                sizeLabel.TextStyleId = GetTextStyleId(_db, tr, LXSettings.TjysTextStyle);
                sizeLabel.TextString = sizeText;
                sizeLabel.ColorIndex = 7;
                // MiddleCenter justification makes AlignmentPoint the anchor; Position is given
                // the same point.
                sizeLabel.Justify = AttachmentPoint.MiddleCenter;
                sizeLabel.AlignmentPoint = new Point3d(cx, cy, 0);
                sizeLabel.Position = new Point3d(cx, cy, 0);
                btr.AppendEntity(sizeLabel);
                tr.AddNewlyCreatedDBObject(sizeLabel, true);
                SetEntityLayerByCommand(sizeLabel, _db, tr, layerCommand);
            }

            // The info line starts a fixed 10 drawing units to the right of the square, whatever
            // the text height.
            double infoX = baseX + rectSize + 10;
            string infoStr = "";
            // Builds the label as prefix + factory-name(base) thickness. Example: factory "F",
            // name "N", base "B", thickness 18.4 and prefix "柜门：" give "柜门：F-N(B) 18厚". The hyphen
            // appears only when both factory and name are present.
            if (!string.IsNullOrEmpty(factory))
                infoStr = factory;
            if (!string.IsNullOrEmpty(nameText))
                infoStr = infoStr.Length > 0 ? infoStr + "-" + nameText : nameText;
            if (!string.IsNullOrEmpty(baseText))
                infoStr += "(" + baseText + ")";
            if (doorThick > 0)
                infoStr += " " + doorThick.ToString("F0") + "厚";
            if (!string.IsNullOrEmpty(prefixLabel))
                infoStr = prefixLabel + infoStr;

            // No info text is created when every part is empty.
            if (!string.IsNullOrEmpty(infoStr))
            {
                DBText infoText = new DBText();
                infoText.SetDatabaseDefaults(_db);
                infoText.Justify = AttachmentPoint.MiddleLeft;
                infoText.AlignmentPoint = new Point3d(infoX, cy, 0);
                infoText.Position = new Point3d(infoX, cy, 0);
                infoText.Height = LXSettings.TjysTextHeight;
                if (!string.IsNullOrEmpty(LXSettings.TjysTextStyle))
                    infoText.TextStyleId = GetTextStyleId(_db, tr, LXSettings.TjysTextStyle);
                infoText.TextString = infoStr;
                infoText.ColorIndex = 7;
                btr.AppendEntity(infoText);
                tr.AddNewlyCreatedDBObject(infoText, true);
                SetEntityLayerByCommand(infoText, _db, tr, layerCommand);
            }
        }

        // ===== Helper Methods =====
        
        private static ObjectId GetTextStyleId(Database db, Transaction tr, string styleName)
        {
            // Scans the style table and compares names case-insensitively; when nothing matches it
            // returns the drawing's current text style, so callers always get a usable id.
            TextStyleTable tst = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
            foreach (ObjectId id in tst)
            {
                TextStyleTableRecord rec = (TextStyleTableRecord)tr.GetObject(id, OpenMode.ForRead);
                if (rec.Name.Equals(styleName, StringComparison.OrdinalIgnoreCase))
                    return id;
            }
            return db.Textstyle;
        }

        /// <summary>
        /// Creates a one-decimal spin box at the given position and width, with a fixed height of
        /// 22 and the wheel disabled.
        /// </summary>
        internal static System.Windows.Forms.NumericUpDown NewNum(int x, int y, int w,
            decimal min, decimal max, decimal inc, decimal val)
        {
            var n = new System.Windows.Forms.NumericUpDown
            {
                Location = new System.Drawing.Point(x, y), Size = new System.Drawing.Size(w, 22),
                Minimum = min, Maximum = max, Increment = inc, DecimalPlaces = 1
            };
            // The start value is clamped into [min, max] first, because NumericUpDown throws when
            // Value is set outside its range. Example: min 0, max 50 and val 80 start at 50.
            if (val < min) val = min; if (val > max) val = max;
            n.Value = val;
            DisableMouseWheel(n);
            return n;
        }

        internal static void DisableMouseWheel(System.Windows.Forms.NumericUpDown n)
        {
            // Marks every wheel event as handled on the spin box and on each child control, so
            // scrolling over it does not change the value.
            n.MouseWheel += (s, e) => ((System.Windows.Forms.HandledMouseEventArgs)e).Handled = true;
            foreach (System.Windows.Forms.Control child in n.Controls)
                child.MouseWheel += (s, e) => ((System.Windows.Forms.HandledMouseEventArgs)e).Handled = true;
        }

        /// <summary>
        /// Asks for a point with the preview monitor attached, then looks up the space around that
        /// point; returns null when the prompt is cancelled.
        /// </summary>
        private RectInfo PickSpace(string prompt)
        {
            _ed.PointMonitor += MonitorPreview;
            PromptPointOptions ppo = new PromptPointOptions("\n" + prompt + ": ");
            PromptPointResult ppr = _ed.GetPoint(ppo);
            // The monitor is detached and the preview cleared before the status is checked, so a
            // cancelled prompt leaves no preview behind.
            _ed.PointMonitor -= MonitorPreview;
            ClearPreview();
            if (ppr.Status != PromptStatus.OK) return null;
            // The picked point is kept in _lastCursor and the preview cache is reset before the
            // lookup.
            _lastCursor = ppr.Value;
            ResetPreviewCache();
            RectInfo sp = FindRectAtPoint(ppr.Value);
            // _sourceLayer is updated only when a space is found; otherwise it keeps its earlier
            // value.
            if (sp != null) _sourceLayer = sp.SourceLayer;
            return sp;
        }
    }
}
