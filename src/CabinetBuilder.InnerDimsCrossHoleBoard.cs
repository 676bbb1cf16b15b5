/*
 * Adds three drawing commands to CabinetBuilder: LX_NKBZ dimensions selected lines, either the
 * length of one line or the spacings between parallel lines; LX_XX draws a diagonal cross in a
 * closed space the user points into; LX_DDBJ fills such a space with a centred grid of circular
 * holes. Each command first binds _ed and _db to the active document, passes CheckAuth and records
 * _currentCommand. LX_NKBZ stores its selection results in the _innerDim* fields, which
 * MonitorInnerDimPreview reads while the point prompt runs, so they must be set before the handler
 * is attached. The other two commands set _currentPreviewFn, take a RectInfo from PickSpace and
 * then write entities to model space in their own transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using NPinyin;
using System.Windows.Forms;
using Autodesk.AutoCAD.Colors;
using System.IO.Pipes;
using System.IO.Compression;
using Newtonsoft.Json;
using System.Security.Cryptography;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace TORLERO
{
    public partial class CabinetBuilder
    {
        // ========== LX_NKBZ: 内部标注 ==========
        [CommandMethod("LX_NKBZ")]
        public void PlaceInnerDims()
        {
            // _ed and _db are shared fields, so they are rebound from the active document on every
            // run before anything else uses them.
            var doc = AcadApp.DocumentManager.MdiActiveDocument;
            _ed = doc.Editor; _db = doc.Database;
            if (!CheckAuth(_ed)) return;
            _currentCommand = "LX_NKBZ";
            try
            {
                var pso = new PromptSelectionOptions();
                pso.MessageForAdding = "\n选择直线(单线标长度/多线标间距): ";
                // The filter admits only LINE entities, which is why the cast to Line below holds.
                var psr = _ed.GetSelection(pso, new SelectionFilter(new TypedValue[] { new TypedValue((int)DxfCode.Start, "LINE") }));
                if (psr.Status != PromptStatus.OK) return;
                var hLines = new List<InnerLineInfo>();
                var vLines = new List<InnerLineInfo>();
                using (var tr = _db.TransactionManager.StartTransaction())
                {
                    foreach (ObjectId id in psr.Value.GetObjectIds())
                    {
                        var ln = (Line)tr.GetObject(id, OpenMode.ForRead);
                        // The field is overwritten on every pass, so after the loop it holds the
                        // last selected line; in single mode that is the only line. A line whose
                        // DX and DY both reach 1 unit goes into neither list.
                        _innerDimSingleLine = new InnerLineInfo(ln.StartPoint, ln.EndPoint);
                        // The 1-unit tolerance makes a line with DY of 0.4 count as horizontal.
                        if (Math.Abs(_innerDimSingleLine.DY) < 1.0) hLines.Add(_innerDimSingleLine);
                        else if (Math.Abs(_innerDimSingleLine.DX) < 1.0) vLines.Add(_innerDimSingleLine);
                    }
                    tr.Commit();
                }
                _innerDimIsSingle = psr.Value.Count == 1;
                // For a single line the larger component picks the dimension direction, even for a
                // slanted line: DX 300 and DY 40 gives a horizontal dimension of the X extent.
                _innerDimIsH = Math.Abs(_innerDimSingleLine.DX) >= Math.Abs(_innerDimSingleLine.DY);
                // Gaps are computed even in single mode, where they go unused.
                _innerDimHGaps = CalcLineGaps(hLines, true);
                _innerDimVGaps = CalcLineGaps(vLines, false);
                // In multi mode the command stops when neither list yields two distinct parallel
                // positions.
                if (!_innerDimIsSingle && _innerDimHGaps.Count + _innerDimVGaps.Count == 0) { _ed.WriteMessage("\n所选直线没有平行间距"); return; }
                // The handler reads the fields set above, so it is attached only after they exist.
                // The finally block detaches it and clears the preview whether the prompt
                // succeeds, is cancelled or throws.
                _ed.PointMonitor += MonitorInnerDimPreview;
                PromptPointResult ppr;
                try { ppr = _ed.GetPoint("\n指定标注位置: "); }
                finally { _ed.PointMonitor -= MonitorInnerDimPreview; ClearPreview(); }
                if (ppr.Status != PromptStatus.OK) return;
                Point3d p = ppr.Value;
                // 与预览相同: 单线标长度; 多线时离间距中心横向远标横线间距, 纵向远标竖线间距
                var dims = new List<RotatedDimension>();
                // An angle of 0 measures the X distance between the endpoints and PI/2 the Y
                // distance. The dimension line passes through the picked coordinate.
                if (_innerDimIsSingle)
                {
                    var li = _innerDimSingleLine;
                    dims.Add(_innerDimIsH ? new RotatedDimension(0, li.Start, li.End, new Point3d(li.Start.X, p.Y, 0), "", _db.Dimstyle)
                        : new RotatedDimension(Math.PI / 2, li.Start, li.End, new Point3d(p.X, li.Start.Y, 0), "", _db.Dimstyle));
                }
                else
                {
                    // This uses the same choice as MakeInnerDimPreview, so the result matches what
                    // was previewed. The gap centres are averaged, and the cursor's larger offset
                    // from that average picks the set. With an average of (500,300) and a cursor
                    // at (900,350), 400 ≥ 50, so the horizontal-line spacings are dimensioned
                    // vertically at x = 900.
                    double sumX = 0.0, sumY = 0.0;
                    foreach (var g in _innerDimHGaps) { sumX += g.XLine1X; sumY += (g.Start + g.End) / 2.0; }
                    foreach (var g in _innerDimVGaps) { sumX += (g.Start + g.End) / 2.0; sumY += g.XLine1Y; }
                    int count = _innerDimHGaps.Count + _innerDimVGaps.Count;
                    if (Math.Abs(p.X - sumX / count) >= Math.Abs(p.Y - sumY / count))
                        foreach (var g in _innerDimHGaps)
                            dims.Add(new RotatedDimension(Math.PI / 2, new Point3d(g.XLine1X, g.Start, 0), new Point3d(g.XLine1X, g.End, 0), new Point3d(p.X, g.Start, 0), "", _db.Dimstyle));
                    else
                        foreach (var g in _innerDimVGaps)
                            dims.Add(new RotatedDimension(0, new Point3d(g.Start, g.XLine1Y, 0), new Point3d(g.End, g.XLine1Y, 0), new Point3d(g.Start, p.Y, 0), "", _db.Dimstyle));
                }
                // Dimensions are built outside any transaction and only added to model space here,
                // in a second transaction through AddEntity.
                using (var tr = _db.TransactionManager.StartTransaction())
                {
                    var btr = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(_db), OpenMode.ForWrite);
                    foreach (var d in dims) AddEntity(d, btr, tr);
                    tr.Commit();
                }
                _ed.WriteMessage("\n已生成 " + dims.Count + " 个标注");
            }
            catch (System.Exception ex) { _ed.WriteMessage("\n错误: " + ex.Message); }
        }

        // ---- single line dim preview ----
        List<Entity> MakeSingleLineDimPreview(InnerLineInfo li, Point3d cursor, bool isHorizontal)
        {
            // Draws a temporary dimension in color 1 (line, two ticks, two extension lines and
            // text) without adding anything to the database.
            var ents = new List<Entity>();
            if (isHorizontal)
            {
                double dimY = cursor.Y;
                ents.Add(MakeLine(new Point3d(li.Start.X, dimY, 0), new Point3d(li.End.X, dimY, 0), 1));
                // Ticks point from the dimension line back toward the measured line: when the
                // cursor is above the line start they run 5 units downward.
                double d = dimY > li.Start.Y ? -5 : 5;
                ents.Add(MakeLine(new Point3d(li.Start.X, dimY, 0), new Point3d(li.Start.X, dimY + d, 0), 1));
                ents.Add(MakeLine(new Point3d(li.End.X, dimY, 0), new Point3d(li.End.X, dimY + d, 0), 1));
                // Extension lines run from each endpoint of the measured line to the dimension
                // line.
                ents.Add(MakeLine(new Point3d(li.Start.X, li.Start.Y, 0), new Point3d(li.Start.X, dimY, 0), 1));
                ents.Add(MakeLine(new Point3d(li.End.X, li.End.Y, 0), new Point3d(li.End.X, dimY, 0), 1));
                var txt = new MText();
                txt.Contents = li.Length.ToString("F0");
                // Text of height 25 sits 3 units above the dimension line, shifted 20 left of the
                // midpoint.
                txt.Location = new Point3d((li.Start.X + li.End.X) / 2.0 - 20, dimY + 3, 0);
                txt.Height = 25;
                txt.ColorIndex = 1;
                ents.Add(txt);
            }
            else
            {
                double dimX = cursor.X;
                // The side is judged against the start point's X only.
                bool dimIsLeft = dimX < li.Start.X;
                ents.Add(MakeLine(new Point3d(dimX, li.Start.Y, 0), new Point3d(dimX, li.End.Y, 0), 1));
                double d = dimIsLeft ? 5 : -5;
                ents.Add(MakeLine(new Point3d(dimX, li.Start.Y, 0), new Point3d(dimX + d, li.Start.Y, 0), 1));
                ents.Add(MakeLine(new Point3d(dimX, li.End.Y, 0), new Point3d(dimX + d, li.End.Y, 0), 1));
                ents.Add(MakeLine(new Point3d(li.Start.X, li.Start.Y, 0), new Point3d(dimX, li.Start.Y, 0), 1));
                ents.Add(MakeLine(new Point3d(li.End.X, li.End.Y, 0), new Point3d(dimX, li.End.Y, 0), 1));
                var txt = new MText();
                txt.Contents = li.Length.ToString("F0");
                // On the left side the text starts 55 units left of the dimension line so it sits
                // outside it; on the right it starts 5 units right.
                double tX = dimIsLeft ? dimX - 55 : dimX + 5;
                txt.Location = new Point3d(tX, (li.Start.Y + li.End.Y) / 2.0 - 12, 0);
                txt.Height = 25;
                txt.ColorIndex = 1;
                ents.Add(txt);
            }
            return ents;
        }
        // ---- inner dim preview ----
        List<Entity> MakeInnerDimPreview(Point3d cursor, List<DimInterval> hGaps, List<DimInterval> vGaps)
        {
            var ents = new List<Entity>();
            double sumX = 0.0, sumY = 0.0;
            int count = hGaps.Count + vGaps.Count;
            // With no gaps the empty list makes MonitorInnerDimPreview clear the preview.
            if (count == 0) return ents;
            foreach (var g in hGaps) { sumX += g.XLine1X; sumY += (g.Start + g.End) / 2.0; }
            foreach (var g in vGaps) { sumX += (g.Start + g.End) / 2.0; sumY += g.XLine1Y; }
            double avgX = sumX / count, avgY = sumY / count;
            double distDx = Math.Abs(cursor.X - avgX);
            double distDy = Math.Abs(cursor.Y - avgY);
            // A tie goes to the horizontal-line set, and at most one set is drawn. If the set the
            // cursor picks is empty, nothing is drawn.
            bool drawH = distDx >= distDy && hGaps.Count > 0;
            bool drawV = distDy > distDx && vGaps.Count > 0;

            if (drawH)
            {
                double dimX = cursor.X;
                // The side for every gap is decided from the first gap's extension anchor alone.
                bool dimIsLeft = dimX < hGaps[0].XLine1X;
                foreach (var g in hGaps)
                {
                    // For each gap the extension lines start at XLine1X, the average along-line
                    // midpoint of the two bounding lines.
                    ents.Add(MakeLine(new Point3d(dimX, g.Start, 0), new Point3d(dimX, g.End, 0), 1));
                    double d = dimIsLeft ? 5 : -5;
                    ents.Add(MakeLine(new Point3d(dimX, g.Start, 0), new Point3d(dimX + d, g.Start, 0), 1));
                    ents.Add(MakeLine(new Point3d(dimX, g.End, 0), new Point3d(dimX + d, g.End, 0), 1));
                    ents.Add(MakeLine(new Point3d(g.XLine1X, g.Start, 0), new Point3d(dimX, g.Start, 0), 1));
                    ents.Add(MakeLine(new Point3d(g.XLine1X, g.End, 0), new Point3d(dimX, g.End, 0), 1));
                    var txt = new MText();
                    txt.Contents = g.Dist.ToString("F0");
                    double tX = dimIsLeft ? dimX - 55 : dimX + 5;
                    txt.Location = new Point3d(tX, (g.Start + g.End) / 2.0 - 12, 0);
                    txt.Height = 25;
                    txt.ColorIndex = 1;
                    ents.Add(txt);
                }
            }

            if (drawV)
            {
                double dimY = cursor.Y;
                // Mirrors the horizontal branch with axes swapped: the dimension line runs at
                // cursor Y, and the ticks point toward XLine1Y.
                bool dimIsUp = dimY > vGaps[0].XLine1Y;
                foreach (var g in vGaps)
                {
                    ents.Add(MakeLine(new Point3d(g.Start, dimY, 0), new Point3d(g.End, dimY, 0), 1));
                    double d = dimIsUp ? -5 : 5;
                    ents.Add(MakeLine(new Point3d(g.Start, dimY, 0), new Point3d(g.Start, dimY + d, 0), 1));
                    ents.Add(MakeLine(new Point3d(g.End, dimY, 0), new Point3d(g.End, dimY + d, 0), 1));
                    ents.Add(MakeLine(new Point3d(g.Start, g.XLine1Y, 0), new Point3d(g.Start, dimY, 0), 1));
                    ents.Add(MakeLine(new Point3d(g.End, g.XLine1Y, 0), new Point3d(g.End, dimY, 0), 1));
                    var txt = new MText();
                    txt.Contents = g.Dist.ToString("F0");
                    txt.Location = new Point3d((g.Start + g.End) / 2.0 - 20, dimY + 3, 0);
                    txt.Height = 25;
                    txt.ColorIndex = 1;
                    ents.Add(txt);
                }
            }
            return ents;
        }

        // ---- monitor inner dim ----
        void MonitorInnerDimPreview(object sender, PointMonitorEventArgs e)
        {
            // Exceptions are swallowed so a failed preview build cannot escape the point-monitor
            // event while the prompt is active.
            try
            {
                var pt = e.Context.ComputedPoint;
                List<Entity> ents;
                if (_innerDimIsSingle)
                    ents = MakeSingleLineDimPreview(_innerDimSingleLine, pt, _innerDimIsH);
                else
                    ents = MakeInnerDimPreview(pt, _innerDimHGaps, _innerDimVGaps);
                // A non-empty list replaces the preview; otherwise the old preview is cleared so
                // nothing stale stays on screen.
                if (ents != null && ents.Count > 0) ShowPreview(ents);
                else ClearPreview();
            }
            catch { }
        }

        // ---- calc line gaps ----
        List<DimInterval> CalcLineGaps(List<InnerLineInfo> lineList, bool isHorizontal)
        {
            var result = new List<DimInterval>();
            // Fewer than two lines cannot form a gap, so the result is empty.
            if (lineList.Count < 2) return result;
            // lineY holds each line's position across its direction (mid Y for horizontal lines,
            // mid X for vertical ones). lineX holds the midpoint along it.
            var lineY = new List<double>();
            var lineX = new List<double>();
            foreach (var li in lineList)
            {
                if (isHorizontal)
                {
                    lineY.Add((li.Start.Y + li.End.Y) / 2.0);
                    lineX.Add((li.Start.X + li.End.X) / 2.0);
                }
                else
                {
                    lineY.Add((li.Start.X + li.End.X) / 2.0);
                    lineX.Add((li.Start.Y + li.End.Y) / 2.0);
                }
            }
            // Positions within 1 unit of one already kept are merged, keeping the first seen.
            // Lines at 300 and 300.5 count as one.
            var unique = new List<double>();
            foreach (var y in lineY)
            {
                bool found = false;
                foreach (var u in unique) { if (Math.Abs(u - y) < 1) { found = true; break; } }
                if (!found) unique.Add(y);
            }
            // After sorting, each adjacent pair of positions becomes one gap with Dist = End −
            // Start.
            unique.Sort();
            for (int i = 0; i < unique.Count - 1; i++)
            {
                var gap = new DimInterval();
                gap.Start = unique[i];
                gap.End = unique[i + 1];
                gap.Dist = unique[i + 1] - unique[i];
                double c1x = 0, c2x = 0;
                // Each end takes the along-line midpoint of the first line found within 1 unit of
                // that position.
                for (int j = 0; j < lineY.Count; j++) { if (Math.Abs(lineY[j] - unique[i]) < 1) { c1x = lineX[j]; break; } }
                for (int j = 0; j < lineY.Count; j++) { if (Math.Abs(lineY[j] - unique[i + 1]) < 1) { c2x = lineX[j]; break; } }
                // Both anchor fields get the same value; horizontal gaps read XLine1X and vertical
                // gaps read XLine1Y. Horizontal lines at y = 0 (x 0–100) and y = 300 (x 0–200)
                // give Start 0, End 300, Dist 300 and an anchor of (50+100)/2 = 75.
                gap.XLine1X = (c1x + c2x) / 2.0;
                gap.XLine1Y = (c1x + c2x) / 2.0;
                result.Add(gap);
            }
            return result;
        }

        // ========== LX_XX: cross ==========
        [CommandMethod("LX_XX")]
        public void PlaceCross()
        {
            var doc = AcadApp.DocumentManager.MdiActiveDocument;
            _ed = doc.Editor; _db = doc.Database;
            if (!CheckAuth(_ed)) return;
            _currentCommand = "LX_XX";
            try
            {
                _rayHSegs = null; _rayVSegs = null;
                // The preview builder is set before PickSpace. The lambda ignores the cursor and
                // draws from the rectangle alone.
                _currentPreviewFn = (cursor, r) => CalcCrossPreview(r);
                RectInfo rect = PickSpace("鼠标移到闭合空间内预览,点击画X");
                // A null rectangle ends the command after clearing any preview.
                if (rect == null) { ClearPreview(); return; }
                ClearPreview();
                GenCross(rect);
                _ed.WriteMessage("\n对角X已生成");
            }
            catch (System.Exception ex)
            {
                // On failure the preview handler is detached and the preview cleared, so the
                // editor keeps no preview graphics.
                _ed.PointMonitor -= MonitorPreview;
                ClearPreview();
                _ed.WriteMessage("\n错误: " + ex.Message);
            }
        }
        List<Entity> CalcCrossPreview(RectInfo r)
        {
            // Uses the same corners and color 8 as GenCross, so the preview shows exactly the
            // committed cross.
            var l1 = MakeLine(new Point3d(r.MinX, r.MinY, 0), new Point3d(r.MaxX, r.MaxY, 0), 8);
            var l2 = MakeLine(new Point3d(r.MinX, r.MaxY, 0), new Point3d(r.MaxX, r.MinY, 0), 8);
            return new List<Entity> { l1, l2 };
        }

        private void GenCross(RectInfo r)
        {
            using (Transaction tr = _db.TransactionManager.StartTransaction())
            {
                BlockTable bt = tr.GetObject(_db.BlockTableId, OpenMode.ForRead) as BlockTable;
                BlockTableRecord modelSpace = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;
                Line l1 = new Line(new Point3d(r.MinX, r.MinY, 0), new Point3d(r.MaxX, r.MaxY, 0));
                l1.ColorIndex = 8;
                // Both diagonals go onto layer "LX_XX" through AddEntityWithLayer.
                AddEntityWithLayer(l1, modelSpace, tr, "LX_XX");
                Line l2 = new Line(new Point3d(r.MinX, r.MaxY, 0), new Point3d(r.MaxX, r.MinY, 0));
                l2.ColorIndex = 8;
                AddEntityWithLayer(l2, modelSpace, tr, "LX_XX");
                tr.Commit();
            }
        }

        // ========== LX_DDBJ: hole board ==========
        [CommandMethod("LX_DDBJ")]
        public void PlaceDdbj()
        {
            var doc = AcadApp.DocumentManager.MdiActiveDocument;
            _ed = doc.Editor; _db = doc.Database;
            if (!CheckAuth(_ed)) return;
            _currentCommand = "LX_DDBJ";
            try
            {
                _rayHSegs = null; _rayVSegs = null;
                // Same flow as LX_XX, with the hole grid as the preview.
                _currentPreviewFn = (cursor, r) => CalcHoleBoardPreview(r);
                RectInfo rect = PickSpace("鼠标移到闭合空间内预览洞洞板,点击生成");
                if (rect == null) { ClearPreview(); return; }
                ClearPreview();
                GenHoleBoard(rect);
                _ed.WriteMessage("\n洞洞板已生成");
            }
            catch (System.Exception ex)
            {
                _ed.PointMonitor -= MonitorPreview;
                ClearPreview();
                _ed.WriteMessage("\n错误: " + ex.Message);
            }
        }
        /// <summary>
        /// Lays out the hole grid from LXSettings, using the same arithmetic as GenHoleBoard, and
        /// returns circles in color 30 for display only.
        /// </summary>
        List<Entity> CalcHoleBoardPreview(RectInfo r)
        {
            var ents = new List<Entity>();
            double d = LXSettings.HoleDiameter;
            double sx = LXSettings.HoleSpacingX;
            double sy = LXSettings.HoleSpacingY;
            double minEdge = LXSettings.HoleMinEdge;
            double radius = d / 2.0;

            int numX = 1, numY = 1;
            if (sx > 0)
            {
                // Start with as many holes as fit edge to edge, then drop holes until each side
                // margin reaches HoleMinEdge within 0.01. With W 100, d 5, sx 32 and minEdge 10:
                // (95/32) truncates to 2, so 3 holes; the span is 69 and the margin 15.5, which is
                // kept.
                numX = (int)((r.W - d) / sx) + 1;
                // The loop stops at one hole, so a single hole is centred even when its margin is
                // below HoleMinEdge. A spacing of zero or less leaves the count at 1.
                while (numX > 1) { double t = (numX - 1) * sx + d; if ((r.W - t) / 2.0 >= minEdge - 0.01) break; numX--; }
            }
            if (sy > 0)
            {
                numY = (int)((r.H - d) / sy) + 1;
                while (numY > 1) { double t = (numY - 1) * sy + d; if ((r.H - t) / 2.0 >= minEdge - 0.01) break; numY--; }
            }

            double totalW = (numX - 1) * sx + d;
            double totalH = (numY - 1) * sy + d;
            // Centring: in the example above, startX = MinX + 15.5 + 2.5 = MinX + 18, giving
            // centres at 18, 50 and 82.
            double startX = r.MinX + (r.W - totalW) / 2.0 + radius;
            double startY = r.MinY + (r.H - totalH) / 2.0 + radius;

            // A count of zero or less, as when the space is narrower than the hole by a spacing or
            // more, yields no circles.
            for (int ix = 0; ix < numX; ix++)
                for (int iy = 0; iy < numY; iy++)
                {
                    double cx = startX + ix * sx;
                    double cy = startY + iy * sy;
                    Circle circle = new Circle(new Point3d(cx, cy, 0), Vector3d.ZAxis, radius);
                    circle.ColorIndex = 30;
                    ents.Add(circle);
                }
            return ents;
        }

        /// <summary>
        /// Repeats CalcHoleBoardPreview's layout so the committed holes match the preview; the two
        /// must change together.
        /// </summary>
        private void GenHoleBoard(RectInfo r)
        {
            double d = LXSettings.HoleDiameter;
            double sx = LXSettings.HoleSpacingX;
            double sy = LXSettings.HoleSpacingY;
            double minEdge = LXSettings.HoleMinEdge;
            double radius = d / 2.0;

            int numX = 1, numY = 1;
            if (sx > 0)
            {
                numX = (int)((r.W - d) / sx) + 1;
                while (numX > 1) { double t = (numX - 1) * sx + d; if ((r.W - t) / 2.0 >= minEdge - 0.01) break; numX--; }
            }
            if (sy > 0)
            {
                numY = (int)((r.H - d) / sy) + 1;
                while (numY > 1) { double t = (numY - 1) * sy + d; if ((r.H - t) / 2.0 >= minEdge - 0.01) break; numY--; }
            }

            double totalW = (numX - 1) * sx + d;
            double totalH = (numY - 1) * sy + d;
            double startX = r.MinX + (r.W - totalW) / 2.0 + radius;
            double startY = r.MinY + (r.H - totalH) / 2.0 + radius;

            using (Transaction tr = _db.TransactionManager.StartTransaction())
            {
                BlockTable bt = tr.GetObject(_db.BlockTableId, OpenMode.ForRead) as BlockTable;
                BlockTableRecord ms = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;
                int created = 0;
                for (int ix = 0; ix < numX; ix++)
                    for (int iy = 0; iy < numY; iy++)
                    {
                        double cx = startX + ix * sx;
                        double cy = startY + iy * sy;
                        Circle circle = new Circle(new Point3d(cx, cy, 0), Vector3d.ZAxis, radius);
                        circle.ColorIndex = 30;
                        // Each hole goes onto layer "LX_DDBJ" with color 30.
                        AddEntityWithLayer(circle, ms, tr, "LX_DDBJ");
                        created++;
                    }
                tr.Commit();
                // The count equals numX × numY, reported with columns and rows.
                _ed.WriteMessage("\n" + created + "个圆孔已生成 (" + numX + "列×" + numY + "行)");
            }
        }
    }
}
