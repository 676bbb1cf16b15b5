/*
 * Three drawing commands share this class's editor, database and preview state: inner drawers laid
 * out inside a picked closed space, wall outlines built from a path with a concrete hatch, and
 * door-opening lines drawn as a diagonal or a fan. Each command first sets _ed and _db from the
 * active document and checks CheckAuth before doing anything. The wall and door commands attach a
 * point-monitor handler that redraws a live preview while the cursor moves. That handler has to be
 * detached and ClearPreview called on every exit path, including the catch blocks. The wall
 * preview reads _wallPts, so the field must be filled before MonitorWallPreview is attached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace TORLERO
{
    /// <summary>
    /// 橱柜建造命令
    /// </summary>
    public partial class CabinetBuilder
    {
        #region I形抽屉柜
        /// <summary>
        /// Asks for a drawer count from 1 to 20 and lets the user pick a closed space. It then
        /// passes _lastCursor to GenIDrawers, where the cursor's horizontal third chooses which
        /// side is kept clear.
        /// </summary>
        [CommandMethod("LX_NCT")]
        public void PlaceInnerDrawers()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            _ed = doc.Editor;
            _db = doc.Database;
            if (!CheckAuth(_ed)) return;
            _currentCommand = "LX_NCT";
            try
            {
                var nr = _ed.GetInteger(new PromptIntegerOptions("\n内抽屉数量") { DefaultValue = 2, LowerLimit = 1, UpperLimit = 20 });
                if (nr.Status != PromptStatus.OK) return;
                // Resets the shared ray segments and preview function before PickSpace runs.
                _rayHSegs = null; _rayVSegs = null;
                _currentPreviewFn = null;
                // 点击位置在空间左/中/右三分之一: 左侧/两侧/右侧避让
                RectInfo rect = PickSpace("点击闭合空间生成内抽屉(光标左/中/右决定避让方向)");
                if (rect == null) return;
                GenIDrawers(rect, nr.Value, LXSettings.InnerDrawerGap, LXSettings.InnerDrawerGap, LXSettings.InnerDrawerAvoid, _lastCursor);
                _ed.WriteMessage("\n已生成 " + nr.Value + " 个内抽屉");
            }
            catch (System.Exception ex) { _ed.PointMonitor -= MonitorPreview; ClearPreview(); _ed.WriteMessage("\n错误: " + ex.Message); }
        }

        /// <summary>
        /// Stacks count equal-height drawer frames inside r, each with a diagonal on layer LX_KMX.
        /// Example: W=600, H=500, avoidW=50, gap=betweenGap=2, count=3, cursor in the left third.
        /// That gives leftOffset=MinX+52, workW=600-50-4=546, totalGap=4+4=8 and h=(500-8)/3=164.
        /// Nothing checks the resulting sizes, so a space narrower or shorter than the reserved
        /// widths and gaps yields zero or negative frames.
        /// </summary>
        private void GenIDrawers(RectInfo r, int count, double gap, double betweenGap, double avoidW, Point3d cursor)
        {
            // 获取门线颜色
            int kmxColor = 8;
            // The diagonal colour falls back to 8 unless the LX_KMX layer config exists with a
            // positive colour index.
            if (LXSettings.LayerConfigs.ContainsKey("LX_KMX") && LXSettings.LayerConfigs["LX_KMX"].ColorIndex > 0)
                kmxColor = LXSettings.LayerConfigs["LX_KMX"].ColorIndex;

            using (var trans = _db.TransactionManager.StartTransaction())
            {
                var bt = (BlockTable)trans.GetObject(_db.BlockTableId, OpenMode.ForRead);
                var btr = (BlockTableRecord)trans.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

                // 判断光标在哪个按钮上: 左/中/右
                double relX = r.W > 0 ? (cursor.X - r.MinX) / r.W : 0.5;
                // The cursor's relative X picks the side: below 0.333 is left, below 0.666 is
                // middle, otherwise right. Example: cursor at MinX+0.5·W gives relX=0.5, so the
                // middle case applies. A zero-width rect is treated as middle.
                int btnPos = relX < 0.333 ? 0 : (relX < 0.666 ? 1 : 2); // 0=左按钮, 1=中间, 2=右按钮

                // 预留宽度根据按钮位置调整
                double leftOffset, workW;
                if (btnPos == 0) // 左按钮: 左边预留
                {
                    // Left: frames start just past the avoided strip plus one gap, and the width
                    // loses avoidW plus a gap on each side.
                    leftOffset = r.MinX + avoidW + gap;
                    workW = r.W - avoidW - gap - gap; // 留右边gap
                }
                else if (btnPos == 2) // 右按钮: 右边预留
                {
                    // Right: frames start one gap in from the left, and the avoided strip is taken
                    // off the right end of the width.
                    leftOffset = r.MinX + gap;
                    workW = r.W - avoidW - gap - gap; // 留右边avoidW
                }
                else // 中间按钮: 两边都预留
                {
                    // Middle: the avoided strip is removed on both sides, so width is W minus
                    // 2·avoidW minus two gaps.
                    leftOffset = r.MinX + avoidW + gap;
                    workW = r.W - avoidW * 2 - gap - gap; // 两边预留
                }
                
                // 高度统一: 上下gap, 层间betweenGap
                double totalGap = gap * 2 + betweenGap * (count - 1);
                // Each drawer height is what remains of r.H after the top and bottom gaps and
                // count-1 inner gaps, split evenly.
                double h = (r.H - totalGap) / count;
                
                // 绘制预留竖线
                if (btnPos == 0 || btnPos == 1) // 左按钮或中间, 画左边线
                {
                    // A full-height marker line at MinX+avoidW shows the reserved strip. Colour
                    // 256 is ByLayer.
                    var avoidLineL = new Line(new Point3d(r.MinX + avoidW, r.MinY, 0), new Point3d(r.MinX + avoidW, r.MaxY, 0));
                    avoidLineL.ColorIndex = 256;
                    AddEntity(avoidLineL, btr, trans, false);
                }
                if (btnPos == 2 || btnPos == 1) // 右按钮或中间, 画右边线
                {
                    // The same marker mirrored at MaxX-avoidW for the right and middle cases.
                    var avoidLineR = new Line(new Point3d(r.MaxX - avoidW, r.MinY, 0), new Point3d(r.MaxX - avoidW, r.MaxY, 0));
                    avoidLineR.ColorIndex = 256;
                    AddEntity(avoidLineR, btr, trans, false);
                }
                
                for (int i = 0; i < count; i++)
                {
                    // Rows stack upward from MinY. With h=164 and betweenGap=2, row 1 starts at
                    // MinY+2+166=MinY+168.
                    double y = r.MinY + gap + i * (h + betweenGap);
                    // 绘制矩形框
                    if (LXSettings.FrameMode == 1) // 直线段
                    {
                        // FrameMode 1 draws the frame as four separate lines. Any other mode draws
                        // one closed polyline.
                        DrawRectAsLines(btr, trans, leftOffset, y, leftOffset + workW, y + h, 256);
                    }
                    else
                    {
                        var outer = new Polyline();
                        outer.AddVertexAt(0, new Autodesk.AutoCAD.Geometry.Point2d(leftOffset, y), 0, 0, 0);
                        outer.AddVertexAt(1, new Autodesk.AutoCAD.Geometry.Point2d(leftOffset + workW, y), 0, 0, 0);
                        outer.AddVertexAt(2, new Autodesk.AutoCAD.Geometry.Point2d(leftOffset + workW, y + h), 0, 0, 0);
                        outer.AddVertexAt(3, new Autodesk.AutoCAD.Geometry.Point2d(leftOffset, y + h), 0, 0, 0);
                        outer.Closed = true;
                        outer.ColorIndex = 256;
                        AddEntity(outer, btr, trans, false);
                    }
                    // The diagonal runs from the frame's lower-left corner to its upper-right
                    // corner.
                    var diag = new Line(new Point3d(leftOffset, y, 0), new Point3d(leftOffset + workW, y + h, 0));
                    diag.ColorIndex = kmxColor;
                    AddEntityWithLayer(diag, btr, trans, "LX_KMX");
                }
                
                // All frames, markers and diagonals are committed together. An exception before
                // this point disposes the transaction without committing, so none are added.
                trans.Commit();
            }
        }
        #endregion

        #region 一键墙体
        /// <summary>
        /// Builds walls of width LXSettings.WallWidth. When WallMode is 1, it hands off to
        /// box-selection of many segments. Otherwise it loops, taking one Line or Polyline per
        /// wall, until the entity prompt is cancelled.
        /// </summary>
        [CommandMethod("LX_HQT")]
        public void PlaceWall()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            _ed = doc.Editor;
            _db = doc.Database;
            if (!CheckAuth(_ed)) return;
            _currentCommand = "LX_HQT";

            try
            {
                double wallW = LXSettings.WallWidth;
                _wallHalfW = wallW / 2;

                if (LXSettings.WallMode == 1) // 单线模式
                {
                    PlaceWallSingle(wallW);
                    return;
                }
                
                _ed.WriteMessage($"\n一键墙体: 选择路径线, 宽度={wallW:F1}mm, 光标控制内/外");
                
                while (true)
                {
                    var peo = new PromptEntityOptions("\n选择路径线(ESC退出): ");
                    peo.SetRejectMessage("\n请选择Line或Autodesk.AutoCAD.DatabaseServices.Polyline");
                    peo.AddAllowedClass(typeof(Line), true);
                    peo.AddAllowedClass(typeof(Polyline), true);
                    var per = _ed.GetEntity(peo);
                    if (per.Status != PromptStatus.OK) break;
                    
                    // _wallPts is read by MonitorWallPreview, so it is set before that handler is
                    // attached.
                    _wallPts = ExtractLinePoints(per.ObjectId);
                    // An entity that yields fewer than two points is skipped, and the prompt
                    // repeats.
                    if (_wallPts == null || _wallPts.Count < 2) continue;
                    
                    _ed.PointMonitor += MonitorWallPreview;
                    var ptr = new PromptPointOptions("\n移动光标选择墙体方向,点击确认(ESC取消): ");
                    ptr.AllowNone = true;
                    var result = _ed.GetPoint(ptr);
                    // The handler is detached and the preview cleared before checking the result,
                    // so a cancelled point pick leaves no preview behind.
                    _ed.PointMonitor -= MonitorWallPreview;
                    ClearPreview();
                    
                    if (result.Status != PromptStatus.OK) continue;
                    
                    // The side is decided from the first path segment only, then applied to the
                    // whole path.
                    int side = CalcWallSide(_wallPts, result.Value);
                    GenWallContour(_wallPts, wallW, side);
                    _ed.WriteMessage("\n墙体已生成");
                }
                _ed.WriteMessage("\n墙体命令退出");
            }
            catch (System.Exception ex)
            {
                // Detaches the wall preview handler here as well, so an exception does not leave
                // it attached to the editor.
                _ed.PointMonitor -= MonitorWallPreview;
                ClearPreview();
                _ed.WriteMessage($"\n错误: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Gathers the segments from every selected Line and Polyline and chains them into one path
        /// with ConnectLinesToPath. It then asks for a side and builds one wall around the joined
        /// path.
        /// </summary>
        private void PlaceWallSingle(double wallWidth)
        {
            _ed.WriteMessage("\n单线模式: 框选多条线段, 自动连接成整体墙体");
            
            // 框选多条线段
            var sso = new PromptSelectionOptions();
            sso.MessageForAdding = "\n选择线段(可多选): ";
            var psr = _ed.GetSelection(sso);
            if (psr.Status != PromptStatus.OK || psr.Value.Count == 0)
            {
                _ed.WriteMessage("\n未选择线段");
                return;
            }
            
            // 收集所有线段
            var segments = new List<Point2d[]>();
            using (var trans = _db.TransactionManager.StartTransaction())
            {
                // Other entity types are ignored. A polyline adds one segment per consecutive
                // vertex pair, so the closing edge of a closed polyline is not included.
                foreach (SelectedObject so in psr.Value)
                {
                    var ent = trans.GetObject(so.ObjectId, OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.Entity;
                    if (ent is Line line)
                    {
                        segments.Add(new[] { 
                            new Point2d(line.StartPoint.X, line.StartPoint.Y),
                            new Point2d(line.EndPoint.X, line.EndPoint.Y) 
                        });
                    }
                    else if (ent is Polyline pl)
                    {
                        for (int i = 0; i < pl.NumberOfVertices - 1; i++)
                        {
                            segments.Add(new[] { pl.GetPoint2dAt(i), pl.GetPoint2dAt(i + 1) });
                        }
                    }
                }
                trans.Commit();
            }
            
            if (segments.Count == 0)
            {
                _ed.WriteMessage("\n未找到有效线段");
                return;
            }
            
            // 连接线段成路径
            var connectedPts = ConnectLinesToPath(segments);
            // A chain of fewer than two points has no segment to offset, so the command stops
            // here.
            if (connectedPts.Count < 2)
            {
                _ed.WriteMessage("\n无法连接线段");
                return;
            }
            
            // Stored for MonitorWallPreview before the handler is attached.
            _wallPts = connectedPts;
            
            // 选择方向
            _ed.PointMonitor += MonitorWallPreview;
            var ptr = new PromptPointOptions("\n移动光标选择墙体方向, 点击确认(ESC取消): ");
            ptr.AllowNone = true;
            var result = _ed.GetPoint(ptr);
            _ed.PointMonitor -= MonitorWallPreview;
            ClearPreview();
            
            if (result.Status != PromptStatus.OK) return;
            
            int side = CalcWallSide(connectedPts, result.Value);
            GenWallContour(connectedPts, wallWidth, side);
            _ed.WriteMessage("\n整体墙体已生成");
        }
        
        // 连接线段成连续路径
        private List<Point2d> ConnectLinesToPath(List<Point2d[]> segments)
        {
            // Greedily grows a chain from segment 0. On each pass it attaches the first unused
            // segment that has an endpoint within 1 unit of either chain end, adding that
            // segment's far endpoint. Example: A=(0,0)-(100,0), B=(100,0)-(100,50),
            // C=(-50,0)-(0,0). B extends the end to (100,50), and C is then inserted at the front.
            // The result is (-50,0),(0,0),(100,0),(100,50). Segments that never touch the chain
            // are left out of the result.
            if (segments.Count == 0) return new List<Point2d>();
            
            var used = new List<bool>();
            for (int i = 0; i < segments.Count; i++) used.Add(false);
            
            var path = new List<Point2d>();
            double tolerance = 1.0; // 1mm容差
            
            // 从第一条线段开始
            path.Add(segments[0][0]);
            path.Add(segments[0][1]);
            used[0] = true;
            
            // Each pass attaches at most one segment and restarts its scan. The loop ends after
            // the first pass that attaches nothing.
            bool found = true;
            while (found)
            {
                found = false;
                var first = path[0];
                var last = path[path.Count - 1];
                
                for (int i = 0; i < segments.Count; i++)
                {
                    if (used[i]) continue;
                    
                    var s0 = segments[i][0];
                    var s1 = segments[i][1];
                    
                    // 尝试接到末尾
                    if (last.GetDistanceTo(s0) < tolerance)
                    {
                        path.Add(s1);
                        last = s1;
                        used[i] = true;
                        found = true;
                        break;
                    }
                    if (last.GetDistanceTo(s1) < tolerance)
                    {
                        path.Add(s0);
                        last = s0;
                        used[i] = true;
                        found = true;
                        break;
                    }
                    
                    // 尝试接到开头
                    if (first.GetDistanceTo(s0) < tolerance)
                    {
                        path.Insert(0, s1);
                        first = s1;
                        used[i] = true;
                        found = true;
                        break;
                    }
                    if (first.GetDistanceTo(s1) < tolerance)
                    {
                        path.Insert(0, s0);
                        first = s0;
                        used[i] = true;
                        found = true;
                        break;
                    }
                }
            }
            
            return path;
        }

        /// <summary>
        /// Returns a Line's two endpoints or every vertex of a Polyline. It returns null when the
        /// object is not an entity, and an empty list for other entity types.
        /// </summary>
        private List<Point2d> ExtractLinePoints(ObjectId lineId)
        {
            using (var trans = _db.TransactionManager.StartTransaction())
            {
                var ent = trans.GetObject(lineId, OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.Entity;
                if (ent == null) return null;
                
                // 支持Line和Polyline
                var pts = new List<Point2d>();
                if (ent is Line line)
                {
                    pts.Add(new Point2d(line.StartPoint.X, line.StartPoint.Y));
                    pts.Add(new Point2d(line.EndPoint.X, line.EndPoint.Y));
                }
                else if (ent is Polyline pl)
                {
                    for (int i = 0; i < pl.NumberOfVertices; i++)
                    {
                        pts.Add(pl.GetPoint2dAt(i));
                    }
                }
                trans.Commit();
                return pts;
            }
        }

        /// <summary>
        /// Returns 1 when the cursor lies on the left of the first segment's direction (or on the
        /// line), otherwise -1. It does this from the dot product of the cursor offset with the
        /// left normal (-dy,dx). Example: p0=(0,0), p1=(100,0), cursor (50,-20): the normal is
        /// (0,1) and the product is -20, so -1. A first segment shorter than 1 always gives 1.
        /// </summary>
        private int CalcWallSide(List<Point2d> pts, Point3d cursor)
        {
            var p0 = pts[0];
            var p1 = pts[1];
            double dx = p1.X - p0.X, dy = p1.Y - p0.Y;
            double len = Math.Sqrt(dx * dx + dy * dy);
            if (len < 1) return 1;
            
            double nx = -dy / len, ny = dx / len;
            double vx = cursor.X - p0.X, vy = cursor.Y - p0.Y;
            double cross = vx * nx + vy * ny;
            
            return cross >= 0 ? 1 : -1;
        }

        /// <summary>
        /// Runs on every cursor move and rebuilds the outline preview for the side the cursor is
        /// currently on.
        /// </summary>
        private void MonitorWallPreview(object sender, PointMonitorEventArgs e)
        {
            if (_wallPts == null || _wallPts.Count < 2) return;
            
            var cursor = e.Context.RawPoint;
            int side = CalcWallSide(_wallPts, cursor);
            
            var ents = CalcWallContourPreview(_wallPts, LXSettings.WallWidth, side);
            ShowPreview(ents);
        }

        /// <summary>
        /// 按路径点计算偏移轮廓（处理转弯连接）
        /// </summary>
        private List<Point2d> OffsetPathPoints(List<Point2d> pts, double offset, int side)
        {
            // Returns one point per input point: the offset start, one mitred corner per interior
            // vertex, and the offset end. Example: path (0,0),(100,0),(100,100), offset 10, side
            // 1. The normals are (0,1) and (-1,0), and the offset lines are y=10 and x=90. The
            // result is (0,10),(90,10),(90,100).
            int n = pts.Count;
            if (n < 2) return new List<Point2d>(pts);
            
            // 每段的单位法向量
            var normals = new List<Point2d>(n - 1);
            
            for (int i = 0; i < n - 1; i++)
            {
                var p1 = pts[i];
                var p2 = pts[i + 1];
                double dx = p2.X - p1.X, dy = p2.Y - p1.Y;
                double len = Math.Sqrt(dx * dx + dy * dy);
                
                // A segment shorter than 1 is given direction (1,0), so its normal is (0,side) and
                // no division by a near-zero length happens.
                if (len < 1)
                {
                    dx = 1; dy = 0; len = 1;
                }
                
                // 单位法向量
                normals.Add(new Point2d(-dy / len * side, dx / len * side));
            }
            
            // 每段的偏移线端点
            var offsetStart = new List<Point2d>(n - 1);  // 起点偏移
            var offsetEnd = new List<Point2d>(n - 1);    // 终点偏移
            
            // 计算每段的两个偏移端点 (从p1和p2出发)
            for (int i = 0; i < n - 1; i++)
            {
                var nm = normals[i];
                offsetStart.Add(new Point2d(pts[i].X + nm.X * offset, pts[i].Y + nm.Y * offset));
                offsetEnd.Add(new Point2d(pts[i+1].X + nm.X * offset, pts[i+1].Y + nm.Y * offset));
            }
            
            // 构建转弯交点
            var result = new List<Point2d>();
            
            // 第1段起点
            result.Add(offsetStart[0]);
            
            // 处理转弯
            for (int i = 0; i < n - 2; i++)
            {
                // 当前段偏移线与下一段偏移线的交点
                var pt = LineIntersect2D(offsetEnd[i], offsetStart[i], offsetStart[i + 1], offsetEnd[i + 1]);
                result.Add(pt);
            }
            
            // 最后一段的末端
            result.Add(offsetEnd[n - 2]);
            
            return result;
        }
        
        // 二维线交叉点
        private Point2d LineIntersect2D(Point2d p1, Point2d p2, Point2d p3, Point2d p4)
        {
            // Intersects the infinite lines through p1–p2 and p3–p4 using Cramer's rule. When the
            // lines are parallel it returns the mean of the four points. For collinear path
            // segments this is their shared offset vertex: (100,10),(0,10),(100,10),(200,10)
            // average to (100,10).
            double a = p2.X - p1.X, b = p2.Y - p1.Y;
            double c = p4.X - p3.X, d = p4.Y - p3.Y;
            double det = a * d - b * c;
            
            if (Math.Abs(det) < 1e-10)
                return new Point2d((p1.X + p2.X + p3.X + p4.X) / 4, (p1.Y + p2.Y + p3.Y + p4.Y) / 4);
            
            // t is the position along p1→p2 where the two lines meet. The direction of p1→p2 does
            // not matter, because the lines are unbounded.
            double t = ((p3.X - p1.X) * d - (p3.Y - p1.Y) * c) / det;
            return new Point2d(p1.X + t * a, p1.Y + t * b);
        }

        /// <summary>
        /// Builds the same closed outline as GenWallContour, running forward along the path and
        /// back along the offset points, but in colour 3. It is returned for ShowPreview and is not
        /// added to the database.
        /// </summary>
        private List<Autodesk.AutoCAD.DatabaseServices.Entity> CalcWallContourPreview(List<Point2d> pts, double wallW, int side)
        {
            var ents = new List<Autodesk.AutoCAD.DatabaseServices.Entity>();
            var offsetPts = OffsetPathPoints(pts, wallW, side);
            
            var pl = new Polyline();
            int idx = 0;
            for (int i = 0; i < pts.Count; i++) pl.AddVertexAt(idx++, pts[i], 0, 0, 0);
            for (int i = offsetPts.Count - 1; i >= 0; i--) pl.AddVertexAt(idx++, offsetPts[i], 0, 0, 0);
            pl.Closed = true;
            pl.ColorIndex = 3;
            ents.Add(pl);
            
            return ents;
        }

        /// <summary>
        /// Adds the closed wall outline on layer LX_HQT and fills it with a non-associative AR-CONC
        /// hatch. The outline's ObjectId becomes the hatch boundary.
        /// </summary>
        private void GenWallContour(List<Point2d> pts, double wallW, int side)
        {
            using (var trans = _db.TransactionManager.StartTransaction())
            {
                var bt = (BlockTable)trans.GetObject(_db.BlockTableId, OpenMode.ForRead);
                var btr = (BlockTableRecord)trans.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
                
                var offsetPts = OffsetPathPoints(pts, wallW, side);
                
                var outer = new Polyline();
                int idx = 0;
                for (int i = 0; i < pts.Count; i++) outer.AddVertexAt(idx++, pts[i], 0, 0, 0);
                for (int i = offsetPts.Count - 1; i >= 0; i--) outer.AddVertexAt(idx++, offsetPts[i], 0, 0, 0);
                outer.Closed = true;
                outer.ColorIndex = 8;
                
                // The outline must already be in the database here, because its ObjectId is used
                // as the hatch loop below.
                var outerId = AddEntityWithLayer(outer, btr, trans, "LX_HQT");
                
                var hatch = new Hatch();
                hatch.SetDatabaseDefaults(_db);
                hatch.ColorIndex = 8;
                hatch.HatchStyle = HatchStyle.Normal;  // 填充模式: 普通
                hatch.SetHatchPattern(HatchPatternType.PreDefined, "AR-CONC");
                hatch.PatternScale = 1;  // 比例1
                hatch.PatternAngle = 0;  // 角度0
                hatch.Associative = false;  // 非关联
                // The hatch is added to model space before AppendLoop and EvaluateHatch are
                // called.
                AddEntityWithLayer(hatch, btr, trans, "LX_HQT");
                var boundaryIds = new ObjectIdCollection();
                boundaryIds.Add(outerId);
                hatch.AppendLoop(HatchLoopTypes.Default, boundaryIds);
                hatch.EvaluateHatch(true);
                
                trans.Commit();
            }
        }
        #endregion

        #region 开门线 - 对角线/扇形
        /// <summary>
        /// Loops on a point prompt. Space toggles between diagonal (0) and fan (1), and the choice
        /// is stored in _kmxMode for the next run. A click must land inside a closed space found by
        /// FindRectAtPoint, and the clicked point is passed on to the generator. Any other prompt
        /// result ends the command without drawing.
        /// </summary>
        [CommandMethod("LX_KMX")]
        public void PlaceKmx()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            _ed = doc.Editor;
            _db = doc.Database;
            if (!CheckAuth(_ed)) return;
            _currentCommand = "LX_KMX";

            try
            {
                // 清空射线命令数据
                _rayHSegs = null;
                _rayVSegs = null;
                
                int mode = _kmxMode;
                _ed.WriteMessage("\n开门线: 空格=切换对角线/扇形, 点击生成, ESC退出");
                
                var clickPoint = Point3d.Origin;
                RectInfo rect = null;
                
                while (true)
                {
                    // The lambda captures the local mode, so the preview follows the toggled
                    // style.
                    _currentPreviewFn = (cursor, r) => mode == 0 ? CalcKmxDiagPreview(r, cursor) : CalcKmxFanPreview(r, cursor);
                    _ed.PointMonitor += MonitorPreview;
                    var ptr = new PromptPointOptions($"\n[{(mode == 0 ? "对角线" : "扇形")}] 空格切换: ");
                    ptr.AllowNone = true;
                    var result = _ed.GetPoint(ptr);
                    _ed.PointMonitor -= MonitorPreview;
                    
                    // Space or Enter returns None because AllowNone is set. This toggles the mode
                    // instead of ending the command.
                    if (result.Status == PromptStatus.None)
                    {
                        mode = mode == 0 ? 1 : 0;
                        _kmxMode = mode;
                        ClearPreview();
                        _ed.WriteMessage($"\n→ {(mode == 0 ? "对角线" : "扇形")}");
                        continue;
                    }
                    
                    // Escape or any other non-OK result ends the loop with rect still null, so
                    // nothing is generated.
                    if (result.Status != PromptStatus.OK) break;
                    
                    clickPoint = result.Value;
                    rect = FindRectAtPoint(clickPoint);
                    if (rect != null) break;
                    _ed.WriteMessage("\n请在闭合空间内点击!");
                }
                
                // 确保清除预览
                ClearPreview();
                
                // rect is non-null only when a click found a closed space. clickPoint is the point
                // that was used to find it.
                if (rect != null)
                {
                    // 生成前再次清除预览
                    ClearPreview();
                    if (mode == 0)
                        GenKmxDiag(rect, clickPoint);
                    else
                        GenKmxFan(rect, clickPoint);
                    _ed.WriteMessage("\n开门线已生成");
                }
            }
            catch (System.Exception ex)
            {
                _ed.PointMonitor -= MonitorPreview;
                ClearPreview();
                _ed.WriteMessage($"\n错误: {ex.Message}");
            }
        }
        #endregion
    }
}
