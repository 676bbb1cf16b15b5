/*
 * Lets the user pick a closed rectangular space in model space while a live transient preview
 * follows the cursor, and scans drawing geometry for axis-aligned closed rectangles.
 * PickSpaceShelf loops on a point prompt whose D keyword flips the orientation, while
 * MonitorPreview, hooked to the editor's PointMonitor for the duration, asks _currentPreviewFn for
 * entities and shows them through ShowPreview and ClearPreview. These share _preview, _lastCursor,
 * _lastPreviewKey and _lastPreviewCursor, and ResetPreviewCache is what forces the next monitor
 * call to redraw. FindAllClosedSpaces collects horizontal and vertical segments from lines,
 * lightweight polylines and construction lines, merges collinear pieces, then pairs horizontal
 * rows and looks for vertical segments spanning both. Smaller helpers pick the nearest rectangle
 * edge, filter and parse layer names, and draw door opening lines.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.EditorInput;


namespace TORLERO
{
    public partial class CabinetBuilder
    {
        /// <summary>
        /// Returns the rectangle found at the clicked point, or null when the prompt ends any other
        /// way; vertical is passed by ref so the caller sees the orientation as last toggled, and a
        /// hit also records its source layer in _sourceLayer.
        /// </summary>
        private RectInfo PickSpaceShelf(string prompt, ref bool vertical)
        {
            RectInfo space = null;
            // The monitor is attached only for this prompt; the finally block detaches it and
            // clears the preview even if GetPoint throws.
            _ed.PointMonitor += MonitorPreview;
            try
            {
                while (true)
                {
                    PromptPointOptions opt =
                        new PromptPointOptions(
                            $"\n[空格切换方向] {(vertical ? "竖向" : "横向")} - {prompt}: ");
                    opt.Keywords.Add("D", "D", "D(切换方向)");
                    // With D as the default keyword and empty input disallowed, pressing space or
                    // Enter comes back as the D keyword rather than a None result, which is how
                    // space toggles orientation.
                    opt.Keywords.Default = "D";
                    opt.AllowNone = false;  // 禁止直接回车, 强制点击获取坐标

                    PromptPointResult r = _ed.GetPoint(opt);
                    if (r.Status == PromptStatus.Keyword)
                    {
                        // After flipping, the cache is reset and the preview cleared so that
                        // neither the key match nor the small-move threshold in MonitorPreview
                        // suppresses the redraw for the new orientation.
                        vertical = !vertical;
                        ResetPreviewCache();
                        ClearPreview();
                        // 切换后若已有当前光标, 立即重新预览一次
                        if (_lastCursor != Point3d.Origin)
                        {
                            // A cursor exactly at the origin is treated as not yet seen, so no
                            // immediate redraw happens there; a miss becomes an empty RectInfo so
                            // the preview function always receives a non-null rectangle.
                            RectInfo ri = FindRectByRaycast(_lastCursor) ?? new RectInfo();
                            var list = _currentPreviewFn(_lastCursor, ri);
                            if (list != null && list.Count > 0) ShowPreview(list);
                        }
                        continue;
                    }
                    // Any status other than OK or a keyword, such as ESC, ends the loop and the
                    // method returns null.
                    if (r.Status != PromptStatus.OK) break;
                    _lastCursor = r.Value;
                    ResetPreviewCache();
                    // A point that finds no rectangle prints a message and loops again, keeping
                    // the current orientation.
                    RectInfo ri2 = FindRectAtPoint(r.Value);
                    if (ri2 != null)
                    {
                        _sourceLayer = ri2.SourceLayer;
                        space = ri2;
                        break;
                    }
                    _ed.WriteMessage("\n未选中闭合空间,请重新点击(空格切换方向/ESC退出)");
                }
            }
            finally
            {
                _ed.PointMonitor -= MonitorPreview;
                ClearPreview();
            }
            return space;
        }

        /// <summary>重置预览缓存状态</summary>
        private void ResetPreviewCache()
        {
            // Emptying the key and moving the remembered cursor to the origin makes the next
            // MonitorPreview call recompute unless the cursor is within the move threshold of the
            // origin while a preview is still shown.
            _lastPreviewKey = "";
            _lastPreviewCursor = Point3d.Origin;
        }

        /// <summary>
        /// Runs on every cursor move during the prompt; all exceptions are swallowed so a failing
        /// preview never interrupts point input.
        /// </summary>
        private void MonitorPreview(object sender, PointMonitorEventArgs e)
        {
            try
            {
                Point3d cursor = e.Context.ComputedPoint;
                // Stored so a direction toggle in PickSpaceShelf can redraw at the current cursor
                // without waiting for a move.
                _lastCursor = cursor;
                if (_currentPreviewFn == null)
                {
                    ClearPreview();
                    ResetPreviewCache();
                    return;
                }

                // 快速路径: 如果光标移动距离 < 2 且已有预览, 直接跳过
                double dx = cursor.X - _lastPreviewCursor.X;
                double dy = cursor.Y - _lastPreviewCursor.Y;
                // First throttle: a move shorter than _previewMoveThreshold is ignored, but only
                // while something is shown, so an empty preview is always retried.
                if (Math.Sqrt(dx * dx + dy * dy) < _previewMoveThreshold && _preview.Count > 0) return;

                // Because a miss is replaced by a new RectInfo, the key always carries four
                // bounds, those of a fresh RectInfo when nothing is hit.
                RectInfo ri = FindRectByRaycast(cursor) ?? new RectInfo();

                // 缓存 key 使用矩形边界
                double gridSize = 5.0;
                // Second throttle: bounds are rounded to whole units and the cursor snapped to a
                // 5-unit grid, so cursor (1232.4, 87.6) contributes 1230 and 90 (1232.4/5 = 246.48
                // rounds to 246, 87.6/5 = 17.52 rounds to 18).
                string key = $"{(ri != null ? ri.MinX.ToString("F0") + "_" + ri.MinY.ToString("F0") + "_" + ri.MaxX.ToString("F0") + "_" + ri.MaxY.ToString("F0") : "null")}_{Math.Round(cursor.X / gridSize) * gridSize:F0}_{Math.Round(cursor.Y / gridSize) * gridSize:F0}";
                if (key == _lastPreviewKey) return;

                // The key and cursor are remembered only after a non-empty preview; an empty
                // result clears the key so the next move asks the preview function again.
                var list = _currentPreviewFn(cursor, ri);
                if (list != null && list.Count > 0)
                {
                    ShowPreview(list);
                    _lastPreviewKey = key;
                    _lastPreviewCursor = cursor;
                }
                else
                {
                    ClearPreview();
                    _lastPreviewKey = "";
                    _lastPreviewCursor = cursor;
                }
            }
            catch { }
        }

        /// <summary>以瞬态图形显示预览实体(先清除上一组)</summary>
        private void ShowPreview(List<Entity> ents)
        {
            // Only one preview set is shown at a time; the entities become owned by _preview and
            // are disposed in ClearPreview, so callers must not reuse them after passing them in.
            ClearPreview();
            var tm = Autodesk.AutoCAD.GraphicsInterface.TransientManager.CurrentTransientManager;
            foreach (var ent in ents)
            {
                tm.AddTransient(ent, Autodesk.AutoCAD.GraphicsInterface.TransientDrawingMode.DirectTopmost, 128, new IntegerCollection());
                _preview.Add(ent);
            }
        }

        /// <summary>移除并释放预览实体</summary>
        private void ClearPreview()
        {
            // Nothing to erase when no preview is shown, which also makes repeated calls cheap.
            if (_preview.Count == 0) return;
            try
            {
                var tm = Autodesk.AutoCAD.GraphicsInterface.TransientManager.CurrentTransientManager;
                foreach (var ent in _preview)
                {
                    tm.EraseTransient(ent, new IntegerCollection());
                    ent.Dispose();
                }
            }
            catch { }
            // The list is cleared outside the try, so it empties even if erasing or disposing an
            // entity fails.
            _preview.Clear();
        }

        /// <summary>绘制开门线, leftOpen=左铰链, 否则右铰链</summary>
        private void DrawOpenLines(BlockTableRecord btr, Transaction tr,
            double doorX, double doorY, double doorW, double doorH,
            bool leftOpen)
        {
            // Colour 8 is used unless the LX_KMX layer config has a positive colour index; each
            // line gets this colour explicitly as well as being placed on LX_KMX.
            int ci = 8;
            if (LXSettings.LayerConfigs.ContainsKey("LX_KMX") && LXSettings.LayerConfigs["LX_KMX"].ColorIndex > 0)
                ci = LXSettings.LayerConfigs["LX_KMX"].ColorIndex;
            // Both branches draw a V from the middle of the hinge side to the two corners of the
            // opposite side; for a door at (0,0) with width 400 and height 600 opening left, lines
            // go from (0,300) to (400,600) and (400,0).
            if (leftOpen) // 左铰链
            {
                var hinge = new Point3d(doorX, doorY + doorH / 2, 0);
                var p1 = new Point3d(doorX + doorW, doorY + doorH, 0);
                var p2 = new Point3d(doorX + doorW, doorY, 0);
                var l1 = new Line(hinge, p1) { ColorIndex = ci };
                AddEntityWithLayer(l1, btr, tr, "LX_KMX");
                var l2 = new Line(hinge, p2) { ColorIndex = ci };
                AddEntityWithLayer(l2, btr, tr, "LX_KMX");
            }
            else // 右铰链
            {
                var hinge = new Point3d(doorX + doorW, doorY + doorH / 2, 0);
                var p1 = new Point3d(doorX, doorY + doorH, 0);
                var p2 = new Point3d(doorX, doorY, 0);
                var l1 = new Line(hinge, p1) { ColorIndex = ci };
                AddEntityWithLayer(l1, btr, tr, "LX_KMX");
                var l2 = new Line(hinge, p2) { ColorIndex = ci };
                AddEntityWithLayer(l2, btr, tr, "LX_KMX");
            }
        }

        // ====================== 矩形扫描查找 ======================

        /// <summary>
        /// 扫描模型空间可见图层的直线/多段线/构造线,按坐标聚类找出封闭矩形.
        /// </summary>
        private List<RectInfo> FindAllClosedSpaces(Database db, HashSet<string> allowedLayers)
        {
            var results = new List<RectInfo>();
            // Rectangle keys rounded to 0.1 units, so the same rectangle found from different row
            // pairs is added once.
            var seenRects = new HashSet<string>();

            var hSegs = new List<HSeg>();
            var vSegs = new List<VSeg>();
            var xlines = new List<XlineInfo>();
            // Global bounds start at opposite extremes so the first coordinate seen becomes both
            // minimum and maximum; they are later used to size construction lines.
            double gMinX = double.MaxValue, gMaxX = double.MinValue;
            double gMinY = double.MaxValue, gMaxY = double.MinValue;

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTable bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                BlockTableRecord ms = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;
                LayerTable layerTable = tr.GetObject(db.LayerTableId, OpenMode.ForRead) as LayerTable;
                // Layer visibility is looked up once per layer name, case-insensitively; a layer
                // that is off or frozen hides all its entities from the scan.
                var layerVisible = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

                foreach (ObjectId id in ms)
                {
                    string dxf = id.ObjectClass.DxfName;
                    Entity ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (ent == null) continue;
                    string layerName = ent.Layer ?? "";

                    // 过滤已关闭或冻结的图层（可见性缓存）
                    if (layerName.Length > 0 && !layerVisible.ContainsKey(layerName))
                    {
                        bool visible = true;
                        if (layerTable.Has(layerName))
                        {
                            LayerTableRecord ltr = tr.GetObject(layerTable[layerName], OpenMode.ForRead) as LayerTableRecord;
                            visible = !ltr.IsOff && !ltr.IsFrozen;
                        }
                        layerVisible[layerName] = visible;
                    }
                    // Entities with an empty layer name skip the visibility test entirely.
                    if (layerName.Length > 0 && !layerVisible[layerName]) continue;

                    // 图层白名单过滤
                    if (allowedLayers != null && allowedLayers.Count > 0)
                    {
                        // The whitelist is matched against the upper-cased layer name, the form
                        // ParseDimLayers produces; a null or empty whitelist lets every visible
                        // layer through.
                        string layerUpper = ent.Layer.ToUpperInvariant();
                        if (!allowedLayers.Contains(layerUpper)) continue;
                    }

                    switch (dxf)
                    {
                        case "LINE":
                            Line ln = ent as Line;
                            if (ln == null) break;
                            AddLineSegments(ln, hSegs, vSegs);
                            gMinX = Math.Min(gMinX, Math.Min(ln.StartPoint.X, ln.EndPoint.X));
                            gMaxX = Math.Max(gMaxX, Math.Max(ln.StartPoint.X, ln.EndPoint.X));
                            gMinY = Math.Min(gMinY, Math.Min(ln.StartPoint.Y, ln.EndPoint.Y));
                            gMaxY = Math.Max(gMaxY, Math.Max(ln.StartPoint.Y, ln.EndPoint.Y));
                            break;
                        case "LWPOLYLINE":
                            Polyline pl = ent as Polyline;
                            if (pl == null) break;
                            string layer = pl.Layer ?? "";
                            {
                                // Each vertex is joined to the next, and the modulo joins the last
                                // back to the first, so the closing edge is always included; only
                                // vertices are read, so an arc segment counts as its chord.
                                int vc = pl.NumberOfVertices;
                                for (int i = 0; i < vc; i++)
                                {
                                    var pt1 = pl.GetPoint2dAt(i);
                                    var pt2 = pl.GetPoint2dAt((i + 1) % vc);
                                    if (Math.Abs(pt1.Y - pt2.Y) < TOL)
                                        hSegs.Add(new HSeg { Y = pt1.Y, X1 = Math.Min(pt1.X, pt2.X), X2 = Math.Max(pt1.X, pt2.X), Layer = layer });
                                    else if (Math.Abs(pt1.X - pt2.X) < TOL)
                                        vSegs.Add(new VSeg { X = pt1.X, Y1 = Math.Min(pt1.Y, pt2.Y), Y2 = Math.Max(pt1.Y, pt2.Y), Layer = layer });
                                    // Edges that are neither horizontal nor vertical add no
                                    // segment but still widen the global bounds.
                                    gMinX = Math.Min(gMinX, Math.Min(pt1.X, pt2.X));
                                    gMaxX = Math.Max(gMaxX, Math.Max(pt1.X, pt2.X));
                                    gMinY = Math.Min(gMinY, Math.Min(pt1.Y, pt2.Y));
                                    gMaxY = Math.Max(gMaxY, Math.Max(pt1.Y, pt2.Y));
                                }
                            }
                            break;
                        case "XLINE":
                            Xline xl = ent as Xline;
                            if (xl == null) break;
                            string xlLayer = xl.Layer ?? "";
                            Point3d xlPt = xl.BasePoint;
                            Point3d xdir = xl.SecondPoint;
                            double dx = xdir.X - xlPt.X;
                            double dy = xdir.Y - xlPt.Y;
                            // Only construction lines whose direction is axis-aligned within 0.001
                            // are kept; slanted ones are dropped.
                            double eps = 0.001;
                            if (Math.Abs(dy) < eps && Math.Abs(dx) > eps)
                                xlines.Add(new XlineInfo { IsHorizontal = true, Coord = xlPt.Y, Layer = xlLayer });
                            else if (Math.Abs(dx) < eps && Math.Abs(dy) > eps)
                                xlines.Add(new XlineInfo { IsHorizontal = false, Coord = xlPt.X, Layer = xlLayer });
                            break;
                    }
                }
                tr.Commit();
            }

            // 将无限长 XLINE 转换为包围盒内跨越的线段, 纳入矩形检测
            if (xlines.Count > 0)
            {
                // 包围盒扩到构造线自身坐标, 离其他几何很远的构造线也在其内
                foreach (var xl in xlines)
                {
                    if (xl.IsHorizontal)
                    {
                        // The MaxValue and MinValue checks cover a drawing whose only geometry is
                        // construction lines, where the bounds were never set.
                        if (gMinY >= double.MaxValue || xl.Coord < gMinY) gMinY = xl.Coord;
                        if (gMaxY <= double.MinValue || xl.Coord > gMaxY) gMaxY = xl.Coord;
                    }
                    else
                    {
                        if (gMinX >= double.MaxValue || xl.Coord < gMinX) gMinX = xl.Coord;
                        if (gMaxX <= double.MinValue || xl.Coord > gMaxX) gMaxX = xl.Coord;
                    }
                }
                // Construction lines become segments reaching 1000 units past the bounds: with
                // lines spanning X 0 to 2400 and a vertical construction line at X 5000, every
                // horizontal one becomes a segment from -1000 to 6000.
                double margin = 1000;
                double infMinX = gMinX - margin;
                double infMaxX = gMaxX + margin;
                double infMinY = gMinY - margin;
                double infMaxY = gMaxY + margin;
                foreach (var xl in xlines)
                {
                    if (xl.IsHorizontal)
                        hSegs.Add(new HSeg { Y = xl.Coord, X1 = infMinX, X2 = infMaxX, Layer = xl.Layer });
                    else
                        vSegs.Add(new VSeg { X = xl.Coord, Y1 = infMinY, Y2 = infMaxY, Layer = xl.Layer });
                }
            }

            // 合并共线重叠线段, 避免因断线导致矩形检测失败
            hSegs = MergeHSegs(hSegs);
            vSegs = MergeVSegs(vSegs);

            // Every pair of horizontal segments is tried as bottom and top; pairs at the same
            // height, more than 4000 apart, or without a horizontal overlap of at least TOL are
            // skipped.
            for (int i = 0; i < hSegs.Count; i++)
            {
                for (int j = i + 1; j < hSegs.Count; j++)
                {
                    double r1 = hSegs[i].Y, r2 = hSegs[j].Y;
                    if (Math.Abs(r1 - r2) < TOL) continue;
                    if (r1 > r2) { double t = r1; r1 = r2; r2 = t; }
                    double h = r2 - r1;
                    if (h > 4000) continue;

                    double xmin = Math.Max(hSegs[i].X1, hSegs[j].X1);
                    double xmax = Math.Min(hSegs[i].X2, hSegs[j].X2);
                    if (xmax - xmin < TOL) continue;

                    var verticalXs = new List<double>();
                    foreach (var vs in vSegs)
                    {
                        // A vertical segment qualifies when it lies inside the shared X range and
                        // reaches from the lower row to the upper one, within TOL at both ends.
                        if (vs.X >= xmin - TOL && vs.X <= xmax + TOL
                            && vs.Y1 <= r1 + TOL && vs.Y2 >= r2 - TOL)
                            verticalXs.Add(vs.X);
                    }

                    verticalXs.Sort();
                    // Only neighbouring verticals form a rectangle, so verticals at 0, 600 and
                    // 1200 spanning rows 0 and 720 give [0,600] and [600,1200] but not the outer
                    // [0,1200].
                    for (int t = 0; t < verticalXs.Count - 1; t++)
                    {
                        double l1 = verticalXs[t];
                        double l2 = verticalXs[t + 1];
                        if (!HCovers(hSegs[i], l1, l2)) continue;
                        if (!HCovers(hSegs[j], l1, l2)) continue;

                        double w = l2 - l1;
                        // Slivers narrower or shorter than 5 units are ignored.
                        if (w < 5 || h < 5) continue;
                        string key = RectKey(l1, r1, l2, r2);
                        if (seenRects.Contains(key)) continue;
                        seenRects.Add(key);

                        // 选择层名：矩形有 4 条边，按图层计数取最多的
                        var layerCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                        var candLayer1 = hSegs[i].Layer ?? "";
                        var candLayer2 = hSegs[j].Layer ?? "";
                        if (candLayer1.Length > 0) { if (!layerCounts.ContainsKey(candLayer1)) layerCounts[candLayer1] = 0; layerCounts[candLayer1]++; }
                        if (candLayer2.Length > 0) { if (!layerCounts.ContainsKey(candLayer2)) layerCounts[candLayer2] = 0; layerCounts[candLayer2]++; }
                        foreach (var vs in vSegs)
                        {
                            if ((Math.Abs(vs.X - l1) < TOL || Math.Abs(vs.X - l2) < TOL)
                                && vs.Y1 <= r1 + TOL && vs.Y2 >= r2 - TOL)
                            {
                                string vsLayer = vs.Layer ?? "";
                                if (vsLayer.Length > 0) { if (!layerCounts.ContainsKey(vsLayer)) layerCounts[vsLayer] = 0; layerCounts[vsLayer]++; }
                            }
                        }
                        string best = "";
                        int bestCount = 0;
                        foreach (var kv in layerCounts) { if (kv.Value > bestCount) { bestCount = kv.Value; best = kv.Key; } }

                        results.Add(new RectInfo { MinX = l1, MinY = r1, MaxX = l2, MaxY = r2, SourceLayer = best });
                    }
                }
            }
            return results;
        }

        /// <summary>横线段是否完全覆盖 [x1,x2]</summary>
        private bool HCovers(HSeg h, double x1, double x2)
        {
            // Each end may fall short by up to TOL and still count as covered.
            return h.X1 <= x1 + TOL && h.X2 >= x2 - TOL;
        }

        private string RectKey(double x1, double y1, double x2, double y2)
        {
            // One decimal place, so corners that round to the same tenths produce one key.
            return $"{x1:F1},{y1:F1},{x2:F1},{y2:F1}";
        }

        /// <summary>从直线实体中提取横线段或竖线段</summary>
        private void AddLineSegments(Line ln, List<HSeg> hSegs, List<VSeg> vSegs)
        {
            string layer = ln.Layer ?? "";
            Point3d p1 = ln.StartPoint;
            Point3d p2 = ln.EndPoint;
            // A line that is neither horizontal nor vertical within TOL is ignored; a
            // near-horizontal line takes the start point's Y.
            if (Math.Abs(p1.Y - p2.Y) < TOL)
            {
                hSegs.Add(new HSeg { Y = p1.Y, X1 = Math.Min(p1.X, p2.X), X2 = Math.Max(p1.X, p2.X), Layer = layer });
            }
            else if (Math.Abs(p1.X - p2.X) < TOL)
            {
                vSegs.Add(new VSeg { X = p1.X, Y1 = Math.Min(p1.Y, p2.Y), Y2 = Math.Max(p1.Y, p2.Y), Layer = layer });
            }
        }

        /// <summary>合并共线且重叠的横线段</summary>
        private List<HSeg> MergeHSegs(List<HSeg> segs)
        {
            // Segments are grouped by Y snapped to 0.5, so 100.1 and 99.9 share group 100.0, while
            // 100.24 and 100.26 land in 100.0 and 100.5 and are never merged.
            if (segs.Count == 0) return segs;
            var bySnap = new Dictionary<double, List<HSeg>>();
            foreach (var s in segs)
            {
                double snap = Snap(s.Y);
                if (!bySnap.ContainsKey(snap)) bySnap[snap] = new List<HSeg>();
                bySnap[snap].Add(s);
            }
            var results = new List<HSeg>();
            foreach (var kvp in bySnap)
            {
                // The merged row uses the average Y of the group's segments, not the snapped
                // value.
                double y = 0;
                foreach (var seg in kvp.Value) y += seg.Y;
                y /= kvp.Value.Count;

                var sg = kvp.Value;
                // After sorting by start, a segment extends the current run when it starts within
                // TOL of the run's end; a larger gap closes the run, and each run keeps the layer
                // of its first segment.
                sg.Sort((a, b) => a.X1.CompareTo(b.X1));
                double cur1 = sg[0].X1, cur2 = sg[0].X2;
                string curLayer = sg[0].Layer;
                for (int i = 1; i < sg.Count; i++)
                {
                    if (sg[i].X1 <= cur2 + TOL)
                        cur2 = Math.Max(cur2, sg[i].X2);
                    else
                    {
                        results.Add(new HSeg { Y = y, X1 = cur1, X2 = cur2, Layer = curLayer });
                        cur1 = sg[i].X1;
                        cur2 = sg[i].X2;
                        curLayer = sg[i].Layer;
                    }
                }
                results.Add(new HSeg { Y = y, X1 = cur1, X2 = cur2, Layer = curLayer });
            }
            return results;
        }

        /// <summary>合并共线且重叠的竖线段</summary>
        private List<VSeg> MergeVSegs(List<VSeg> segs)
        {
            // Same grouping, averaging and sweep as MergeHSegs, with X as the snapped coordinate
            // and Y as the running range.
            if (segs.Count == 0) return segs;
            var bySnap = new Dictionary<double, List<VSeg>>();
            foreach (var s in segs)
            {
                double snap = Snap(s.X);
                if (!bySnap.ContainsKey(snap)) bySnap[snap] = new List<VSeg>();
                bySnap[snap].Add(s);
            }
            var results = new List<VSeg>();
            foreach (var kvp in bySnap)
            {
                double x = 0;
                foreach (var seg in kvp.Value) x += seg.X;
                x /= kvp.Value.Count;

                var sg = kvp.Value;
                sg.Sort((a, b) => a.Y1.CompareTo(b.Y1));
                double cur1 = sg[0].Y1, cur2 = sg[0].Y2;
                string curLayer = sg[0].Layer;
                for (int i = 1; i < sg.Count; i++)
                {
                    if (sg[i].Y1 <= cur2 + TOL)
                        cur2 = Math.Max(cur2, sg[i].Y2);
                    else
                    {
                        results.Add(new VSeg { X = x, Y1 = cur1, Y2 = cur2, Layer = curLayer });
                        cur1 = sg[i].Y1;
                        cur2 = sg[i].Y2;
                        curLayer = sg[i].Layer;
                    }
                }
                results.Add(new VSeg { X = x, Y1 = cur1, Y2 = cur2, Layer = curLayer });
            }
            return results;
        }

        /// <summary>
        /// Rounds to the nearest 0.5 using Math.Round's default to-even rule at midpoints: 0.25
        /// gives 0.5/2... 0.25/0.5 = 0.5 rounds to 0, giving 0.0, while 0.75/0.5 = 1.5 rounds to 2,
        /// giving 1.0.
        /// </summary>
        private double Snap(double val) => Math.Round(val / 0.5) * 0.5;

        // ====================== 空间识别 ======================

        /// <summary>光标最靠近的空间边: "L"/"R"/"T"/"B"</summary>
        private string GetNearestEdge(Point3d p, RectInfo r)
        {
            // Distances are compared in the order left, right, top, bottom with strict less-than,
            // so ties favour the earlier edge; for a 0..600 by 0..720 rectangle, point (100,700)
            // gives distances 100, 500, 20 and 700, so "T".
            string edge = "L";
            double best = Math.Abs(p.X - r.MinX);
            if (Math.Abs(r.MaxX - p.X) < best) { best = Math.Abs(r.MaxX - p.X); edge = "R"; }
            if (Math.Abs(r.MaxY - p.Y) < best) { best = Math.Abs(r.MaxY - p.Y); edge = "T"; }
            if (Math.Abs(p.Y - r.MinY) < best) edge = "B";
            return edge;
        }

        /// <summary>参考线坐标: 所选边所在的线(左/右为X, 上/下为Y)</summary>
        private double CalcRefEdge(RectInfo r, string edge, Point3d p)
        {
            // Any code other than L, R or T falls through to the bottom edge's Y.
            switch (edge)
            {
                case "L": return r.MinX;
                case "R": return r.MaxX;
                case "T": return r.MaxY;
                default: return r.MinY;
            }
        }

        private string EdgeName(string edge)
        {
            // Display name for an edge code; unknown codes read as the bottom edge, matching
            // CalcRefEdge.
            switch (edge)
            {
                case "L": return "左边";
                case "R": return "右边";
                case "T": return "上边";
                default: return "下边";
            }
        }

        /// <summary>判断实体是否在图层白名单内</summary>
        private bool IsLayerAllowed(ObjectId id, Transaction tr, HashSet<string> allowedLayers)
        {
            // A null or empty whitelist allows everything; an object that is not an entity is
            // rejected.
            if (allowedLayers == null || allowedLayers.Count == 0) return true;
            Entity ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
            if (ent == null) return false;
            string layerUpper = ent.Layer.ToUpperInvariant();
            return allowedLayers.Contains(layerUpper);
        }

        /// <summary>解析设置中的标注图层名称列表, 校验图层存在性</summary>
        private HashSet<string> ParseDimLayers()
        {
            // The setting is split on commas, trimmed, upper-cased and de-duplicated; empty
            // entries are dropped, and an empty or null setting yields an empty set, which the
            // filters treat as no restriction.
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(LXSettings.DimLayers)) return result;

            string[] parts = LXSettings.DimLayers.Split(',');
            foreach (string raw in parts)
            {
                string trimmed = raw.Trim();
                if (trimmed.Length == 0) continue;
                result.Add(trimmed.ToUpperInvariant());
            }

            // 批量校验图层存在性
            try
            {
                using (var tr = _db.TransactionManager.StartTransaction())
                {
                    var layerTable = tr.GetObject(_db.LayerTableId, OpenMode.ForRead) as LayerTable;
                    // Missing layers only produce a warning and stay in the set; any error during
                    // the check is swallowed so the parsed set is still returned.
                    foreach (string layName in result)
                    {
                        if (!layerTable.Has(layName))
                            _ed.WriteMessage($"\n警告: 图层 \"{layName}\" 不存在!");
                    }
                    tr.Commit();
                }
            }
            catch { }

            return result;
        }
    }
}
