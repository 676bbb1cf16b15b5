/*
 * Draws cabinet shelves into model space and builds matching preview entities, using rectangle and
 * line helpers that switch between closed polylines and separate lines by LXSettings.FrameMode. It
 * also manages layers and linetypes: layers are created on demand with the colour and linetype
 * from LXSettings.LayerConfigs, linetypes are loaded from a .lin file, and the config picked by
 * _currentCommand is applied to an entity. EnsureLinetypeLoaded must run before any linetype
 * lookup, because its load can fail silently. The LX_HBBZ command merges parallel rotated
 * dimensions into one dimension spanning them all. A point-monitor callback previews detected wall
 * outlines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json;
using NPinyin;

using App = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace TORLERO
{
    public partial class CabinetBuilder
    {
        // =====================
        // 层板
        // =====================
        private void GenShelves(RectInfo r, int count, double board, int colorIdx, bool vertical)
        {
            // Gaps are equal and there is one more gap than boards. Example: horizontal, r.H=800,
            // count=3, board=18 gives (800-54)/4 = 186.5. ShelfRoundMode 1 uses Math.Round's
            // default to-even rounding, so 186; mode 2 floors to 186. Shelves then start at
            // MinY+186, +390 and +594, and the rounding remainder (188) falls into the top gap.
            // With count 0 nothing is drawn.
            double totalSpace = count * board;
            double spacing = ((vertical ? r.W : r.H) - totalSpace) / (count + 1);
            if (LXSettings.ShelfRoundMode == 1)
                spacing = Math.Round(spacing, 0);
            else if (LXSettings.ShelfRoundMode == 2)
                spacing = Math.Floor(spacing);

            // Every shelf is added inside this one transaction, so an exception before the commit
            // discards all of them.
            using (Transaction tr = _db.TransactionManager.StartTransaction())
            {
                BlockTable bt = tr.GetObject(_db.BlockTableId, OpenMode.ForRead) as BlockTable;
                BlockTableRecord btr = tr.GetObject(
                    bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;

                // i runs from 1, so shelf i sits after i gaps and i-1 boards.
                for (int i = 1; i <= count; i++)
                {
                    if (vertical)
                    {
                        double x = r.MinX + spacing * i + board * (i - 1);

                        // In this mode only the two long edges of each board are drawn and its
                        // ends stay open. This branch bypasses DrawRect, which would draw four
                        // lines.
                        if (LXSettings.FrameMode == 1)
                        {
                            // 双线模式：每块层板画两条垂直线
                            // 右线
                            Autodesk.AutoCAD.DatabaseServices.Line lineRight = new Autodesk.AutoCAD.DatabaseServices.Line(
                                new Point3d(x + board, r.MinY, 0),
                                new Point3d(x + board, r.MaxY, 0)
                            );
                            lineRight.ColorIndex = colorIdx;
                            AddEntity(lineRight, btr, tr);
                            // 左线
                            Autodesk.AutoCAD.DatabaseServices.Line lineLeft = new Autodesk.AutoCAD.DatabaseServices.Line(
                                new Point3d(x, r.MinY, 0),
                                new Point3d(x, r.MaxY, 0)
                            );
                            lineLeft.ColorIndex = colorIdx;
                            AddEntity(lineLeft, btr, tr);
                        }
                        else
                        {
                            // 默认：实体矩形
                            DrawRect(btr, tr,
                                x, r.MinY,
                                x + board, r.MaxY,
                                colorIdx
                            );
                        }
                    }
                    else
                    {
                        // Same position formula as the vertical case, measured up from MinY.
                        double y = r.MinY + spacing * i + board * (i - 1);

                        // When FrameMode is not 1, the DrawRect call in the else branch always
                        // produces a closed polyline.
                        if (LXSettings.FrameMode == 1)
                        {
                            // 双线模式：每块层板画两条水平线
                            // 上线
                            Autodesk.AutoCAD.DatabaseServices.Line lineTop = new Autodesk.AutoCAD.DatabaseServices.Line(
                                new Point3d(r.MinX, y + board, 0),
                                new Point3d(r.MaxX, y + board, 0)
                            );
                            lineTop.ColorIndex = colorIdx;
                            AddEntity(lineTop, btr, tr);
                            // 下线
                            Autodesk.AutoCAD.DatabaseServices.Line lineBottom = new Autodesk.AutoCAD.DatabaseServices.Line(
                                new Point3d(r.MinX, y, 0),
                                new Point3d(r.MaxX, y, 0)
                            );
                            lineBottom.ColorIndex = colorIdx;
                            AddEntity(lineBottom, btr, tr);
                        }
                        else
                        {
                            // 默认：实体矩形
                            DrawRect(btr, tr,
                                r.MinX, y,
                                r.MaxX, y + board,
                                colorIdx
                            );
                        }
                    }
                }

                // Nothing appears in the drawing until this commit.
                tr.Commit();
            }
        }

        // 层板预览: 与 GenShelves 同样的间距与取整
        private List<Entity> CalcShelfPreview(RectInfo r, int count, double board, bool vertical)
        {
            // Preview entities are returned without being added to the database. The caller
            // decides what to do with them.
            var pv = new List<Entity>();
            // An empty RectInfo (cursor outside any space) shows nothing.
            if (r.W < 1 || r.H < 1) return pv;
            // Spacing and rounding repeat GenShelves exactly so the preview lines up with what
            // will be drawn.
            double spacing = ((vertical ? r.W : r.H) - count * board) / (count + 1);
            if (LXSettings.ShelfRoundMode == 1)
                spacing = Math.Round(spacing, 0);
            else if (LXSettings.ShelfRoundMode == 2)
                spacing = Math.Floor(spacing);
            for (int i = 1; i <= count; i++)
            {
                // pos is an offset from MinX or MinY. The preview always uses closed polylines in
                // ACI 3, whatever FrameMode is set to.
                double pos = spacing * i + board * (i - 1);
                if (vertical)
                    pv.Add(MakeRect(r.MinX + pos, r.MinY, r.MinX + pos + board, r.MaxY, 3));
                else
                    pv.Add(MakeRect(r.MinX, r.MinY + pos, r.MaxX, r.MinY + pos + board, 3));
            }
            return pv;
        }

        // =====================
        // 工具函数
        // =====================
        private Polyline MakeRect(double x1, double y1, double x2, double y2, int colorIndex)
        {
            // Vertices go (x1,y1), (x2,y1), (x2,y2), (x1,y2). This is counter-clockwise when x1<x2
            // and y1<y2. Zero bulge and widths give straight, thin edges.
            Polyline pl = new Polyline();
            pl.AddVertexAt(0, new Point2d(x1, y1), 0, 0, 0);
            pl.AddVertexAt(1, new Point2d(x2, y1), 0, 0, 0);
            pl.AddVertexAt(2, new Point2d(x2, y2), 0, 0, 0);
            pl.AddVertexAt(3, new Point2d(x1, y2), 0, 0, 0);
            // Closing the polyline adds the fourth edge back to the first vertex, so it is not
            // repeated as a fifth vertex.
            pl.Closed = true;
            pl.ColorIndex = colorIndex;
            return pl;
        }

        private Autodesk.AutoCAD.DatabaseServices.Line MakeLine(Point3d from, Point3d to, int colorIndex)
        {
            // The line is not added to any database here; callers pass it to AddEntity.
            Autodesk.AutoCAD.DatabaseServices.Line ln = new Autodesk.AutoCAD.DatabaseServices.Line(from, to);
            ln.ColorIndex = colorIndex;
            return ln;
        }

        // 绘制矩形封包：自动选择实体(Polyline)或线框(4 Lines)模式
        private void DrawRect(BlockTableRecord btr, Transaction tr,
                              double x1, double y1, double x2, double y2, int colorIndex)
        {
            // The setting is read on every call, so one drawing pass can change style if FrameMode
            // changes in between.
            if (LXSettings.FrameMode == 1)
            {
                // ---- 线框模式：4 条 Line ----
                DrawRectAsLines(btr, tr, x1, y1, x2, y2, colorIndex);
                return;
            }

            // ---- 实体模式（默认）：Polyline ----
            Polyline pl = MakeRect(x1, y1, x2, y2, colorIndex);
            AddEntity(pl, btr, tr);
        }

        // 线框模式：绘制 4 条线段组成矩形
        private void DrawRectAsLines(BlockTableRecord btr, Transaction tr,
                                     double x1, double y1, double x2, double y2, int colorIndex)
        {
            // Corners are listed anticlockwise from the bottom-left when x1<x2 and y1<y2. Each
            // edge below ends where the next one starts, and p4 to p1 closes the loop.
            Point3d p1 = new Point3d(x1, y1, 0);  // 左下
            Point3d p2 = new Point3d(x2, y1, 0);  // 右下
            Point3d p3 = new Point3d(x2, y2, 0);  // 右上
            Point3d p4 = new Point3d(x1, y2, 0);  // 左上

            Autodesk.AutoCAD.DatabaseServices.Line bottom = MakeLine(p1, p2, colorIndex);
            Autodesk.AutoCAD.DatabaseServices.Line right  = MakeLine(p2, p3, colorIndex);
            Autodesk.AutoCAD.DatabaseServices.Line top    = MakeLine(p3, p4, colorIndex);
            Autodesk.AutoCAD.DatabaseServices.Line left   = MakeLine(p4, p1, colorIndex);

            // Four independent entities are added, so they can later be selected or erased one at
            // a time.
            AddEntity(bottom, btr, tr);
            AddEntity(right,  btr, tr);
            AddEntity(top,   btr, tr);
            AddEntity(left,  btr, tr);
        }

        // 确保图层存在，返回图层 ObjectId
        private ObjectId EnsureLayer(string layerName, Database db, Transaction tr)
        {
            // An existing layer is returned unchanged, even if its colour or linetype differs from
            // the current config. The table is upgraded to write only when a layer must be
            // created.
            var layerTable = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            if (layerTable.Has(layerName))
                return layerTable[layerName];

            layerTable.UpgradeOpen();
            LayerTableRecord newLayer = new LayerTableRecord();
            newLayer.Name = layerName;

            // 从 LayerConfigs 中查找该图层名对应的配置
            foreach (var kv in LXSettings.LayerConfigs)
            {
                // Only the first config whose LayerName equals the name exactly (ordinal ==)
                // supplies properties. A name with no matching config gets a plain new layer.
                if (kv.Value.LayerName == layerName)
                {
                    // Only true ACI colours 1–255 are applied. A value of 0, 256 or anything out
                    // of range keeps the new layer's default colour.
                    if (kv.Value.ColorIndex > 0 && kv.Value.ColorIndex <= 255)
                        newLayer.Color = Color.FromColorIndex(ColorMethod.ByAci, (short)kv.Value.ColorIndex);
                    if (!string.IsNullOrEmpty(kv.Value.LineType))
                    {
                        // 确保线型已加载
                        EnsureLinetypeLoaded(kv.Value.LineType, db, tr);
                        // Has is checked again because EnsureLinetypeLoaded swallows load
                        // failures. A linetype that could not be loaded leaves the layer's default
                        // linetype.
                        var ltTable = (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead);
                        if (ltTable.Has(kv.Value.LineType))
                            newLayer.LinetypeObjectId = ltTable[kv.Value.LineType];
                    }
                    break;
                }
            }

            ObjectId id = layerTable.Add(newLayer);
            // Registering the new record with the transaction makes it commit or abort with the
            // caller's other changes.
            tr.AddNewlyCreatedDBObject(newLayer, true);
            // The table goes back to read mode so later calls in the same transaction start from
            // the same state.
            layerTable.DowngradeOpen();
            return id;
        }

        /// <summary>
        /// 解析 LayerMap 字符串，返回 源图层名→目标图层名 的映射字典
        /// </summary>
        private Dictionary<string, string> ParseLayerMap()
        {
            // Keys compare case-insensitively, and a repeated source name keeps its last target.
            // Example: "Wall = A-WALL, door=A-DOOR,bad,=x" yields {Wall→A-WALL, door→A-DOOR}.
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(LXSettings.LayerMap)) return map;

            foreach (string pair in LXSettings.LayerMap.Split(','))
            {
                string trimmed = pair.Trim();
                int eqIndex = trimmed.IndexOf('=');
                // eqIndex > 0 rejects both entries with no '=' and entries starting with '='.
                // Splitting happens at the first '=', so "a=b=c" maps a to "b=c".
                if (eqIndex > 0)
                {
                    string src = trimmed.Substring(0, eqIndex).Trim();
                    string dst = trimmed.Substring(eqIndex + 1).Trim();
                    if (src.Length > 0 && dst.Length > 0)
                        map[src] = dst;
                }
            }
            return map;
        }

        /// <summary>
        /// 根据源图层名解析目标图层名。
        /// 优先级：图层映射表 → 默认图层 → null（不映射）
        /// </summary>
        private string ResolveTargetLayer(string sourceLayer)
        {
            // 1. 查图层映射表
            if (!string.IsNullOrEmpty(sourceLayer))
            {
                // The map is parsed from the settings string on every call, so setting changes
                // take effect at once.
                var map = ParseLayerMap();
                if (map.TryGetValue(sourceLayer, out string targetLayer) && !string.IsNullOrEmpty(targetLayer))
                    return targetLayer;
            }

            // 2. 查默认图层
            if (!string.IsNullOrEmpty(LXSettings.DefaultLayer))
                return LXSettings.DefaultLayer;

            // 3. 都没配置，返回 null（不映射）
            return null;
        }

        // 确保线型已加载到 LinetypeTable，如未加载则试图从 acadiso.lin / acad.lin 加载
        private void EnsureLinetypeLoaded(string ltName, Database db, Transaction tr)
        {
            // ByLayer、ByBlock、Continuous 是 AutoCAD 内建线型，无需加载
            if (string.IsNullOrEmpty(ltName) ||
                ltName.Equals("ByLayer", StringComparison.OrdinalIgnoreCase) ||
                ltName.Equals("ByBlock", StringComparison.OrdinalIgnoreCase) ||
                ltName.Equals("Continuous", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // If the linetype is already in the table, nothing is opened for write.
            var ltTable = (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead);
            if (ltTable.Has(ltName))
                return;    // 已加载

            ltTable.UpgradeOpen();
            try
            {
                // acadiso.lin is searched first, and acad.lin is used only when that path is empty
                // or does not exist on disk.
                string linPath = Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.Current
                    .FindFile("acadiso.lin", db, Autodesk.AutoCAD.DatabaseServices.FindFileHint.Default);
                if (string.IsNullOrEmpty(linPath) || !System.IO.File.Exists(linPath))
                    linPath = Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.Current
                        .FindFile("acad.lin", db, Autodesk.AutoCAD.DatabaseServices.FindFileHint.Default);

                // Only the requested linetype is loaded from the file, not the whole file.
                if (!string.IsNullOrEmpty(linPath) && System.IO.File.Exists(linPath))
                    db.LoadLineTypeFile(ltName, linPath);
            }
            catch { }
            // Any exception from the file search or the load is swallowed, and the table is then
            // downgraded. An unknown name therefore leaves the table unchanged.
            ltTable.DowngradeOpen();
        }
 
        // 获取当前柜体的图层配置（按 _currentCommand 查 LayerConfigs）
        private LXSettings.LayerConfig GetCurrentLayerConfig()
        {
            // Configs are keyed by command name, so the same entity type can be styled differently
            // depending on which command set _currentCommand.
            if (!string.IsNullOrEmpty(_currentCommand) &&
                LXSettings.LayerConfigs.ContainsKey(_currentCommand))
                return LXSettings.LayerConfigs[_currentCommand];
            return null;
        }

        // 对实体应用柜体图层配置（通用版：任意图层名/颜色/线型）
        private void SetEntityLayer(Entity ent, Database db, Transaction tr)
        {
            var cfg = GetCurrentLayerConfig();
            // With no config for the command, the entity keeps whatever layer and properties it
            // already has.
            if (cfg == null) return;

            if (!string.IsNullOrEmpty(cfg.LayerName))
            {
                // 自定义图层
                ObjectId layerId = EnsureLayer(cfg.LayerName, db, tr);
                ent.LayerId = layerId;
            }
            else
            {
                // 空白图层：使用默认图层 "0"
                ObjectId layerId = EnsureLayer("0", db, tr);
                ent.LayerId = layerId;
            }
            // A ColorIndex of 0 or less keeps the entity's own colour, while a positive value
            // overrides it.
            if (cfg.ColorIndex > 0)
                ent.ColorIndex = cfg.ColorIndex;
            if (!string.IsNullOrEmpty(cfg.LineType))
            {
                EnsureLinetypeLoaded(cfg.LineType, db, tr);
                var ltTable = (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead);
                if (ltTable.Has(cfg.LineType))
                    ent.LinetypeId = ltTable[cfg.LineType];
            }
            // The scale is written only when it is positive and differs from 1.0, so a zero or
            // negative setting is ignored.
            if (cfg.LineTypeScale != 1.0 && cfg.LineTypeScale > 0)
                ent.LinetypeScale = cfg.LineTypeScale;
        }
        // =====================
        // 命令：LX_HBBZ
        // =====================
        [CommandMethod("LX_HBBZ")]
        public void MergeDimensions()
        {
            var doc = App.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor;
            var db = doc.Database;

            // Without authorisation the command exits before touching _currentCommand or the
            // drawing.
            if (!CheckAuth(ed)) return;

            // This value stays set after the command ends, so later layer-config lookups use the
            // LX_HBBZ entry until another command changes it.
            _currentCommand = "LX_HBBZ";        // 设为合并标注命令名

            try
            {
                var opts = new PromptSelectionOptions();
                opts.MessageForAdding = "\n选择标注: ";
                // DXF group code 0 filters on entity type. Every kind of dimension passes here,
                // which is why a cast follows below.
                var filter = new SelectionFilter(
                    new TypedValue[] { new TypedValue(0, "DIMENSION") });
                var selRes = ed.GetSelection(opts, filter);

                // Both a cancelled prompt and a single pick end here.
                if (selRes.Status != PromptStatus.OK || selRes.Value.Count < 2)
                {
                    ed.WriteMessage("\n需要至少选择2个标注。");
                    return;
                }

                var ids = selRes.Value.GetObjectIds();
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                    BlockTableRecord btr = (BlockTableRecord)tr.GetObject(
                        bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

                    var dims = new System.Collections.Generic.List<Autodesk.AutoCAD.DatabaseServices.RotatedDimension>();
                    foreach (var id in ids)
                    {
                        var dim = tr.GetObject(id, OpenMode.ForRead)
                            as Autodesk.AutoCAD.DatabaseServices.RotatedDimension;
                        // A dimension of another class is reported and skipped. It is not counted
                        // toward the two needed.
                        if (dim == null)
                        {
                            ed.WriteMessage("\n所选对象包含非对齐标注，已跳过。");
                            continue;
                        }
                        dims.Add(dim);
                    }

                    // Returning inside the using block disposes the transaction without a commit,
                    // so the drawing is unchanged.
                    if (dims.Count < 2)
                    {
                        ed.WriteMessage("\n至少需要2个对齐标注。");
                        return;
                    }

                    // 计算方向
                    double rotation = dims[0].Rotation;
                    for (int i = 1; i < dims.Count; i++)
                    {
                        // Example: rotations 0.0005 and 3.1413 give diff 3.1408, which is above
                        // PI-0.001 (about 3.1406), so the two count as parallel.
                        double diff = Math.Abs(dims[i].Rotation - rotation) % Math.PI;
                        // Rotations that differ by about a multiple of PI count as the same axis,
                        // because a dimension measured the other way still lies on the same line.
                        // The tolerance of 0.001 rad absorbs floating error.
                        if (diff > 0.001 && diff < Math.PI - 0.001)
                        {
                            ed.WriteMessage("\n所选标注方向不一致，请选择方向相同的标注。");
                            return;
                        }
                    }

                    // 投影到方向轴，取最小、最大投影值
                    double cosR = Math.Cos(rotation);
                    // (cosR, sinR) is the unit axis of the first dimension and (-sinR, cosR) is
                    // its perpendicular. Dot products with these give along-axis and offset
                    // coordinates.
                    double sinR = Math.Sin(rotation);
                    double totalSpan = 0;

                    // 收集所有端点并投影
                    var pts = new System.Collections.Generic.List<Autodesk.AutoCAD.Geometry.Point3d>();
                    foreach (var dim in dims)
                    {
                        pts.Add(dim.XLine1Point);
                        pts.Add(dim.XLine2Point);
                    }

                    // Example with rotation 0: dimensions spanning x 0–300 and 300–600 project to
                    // 0, 300, 300 and 600, so the span is 600.
                    var projParams = pts.Select(p => p.X * cosR + p.Y * sinR).ToArray();
                    double minProj = projParams.Min();
                    double maxProj = projParams.Max();
                    totalSpan = maxProj - minProj;

                    // 计算标注线位置（垂直于方向的偏移）
                    Autodesk.AutoCAD.Geometry.Point3d xLine1 = new Autodesk.AutoCAD.Geometry.Point3d(
                        minProj * cosR + pts.Average(p => p.X * -sinR + p.Y * cosR) * -sinR,
                        minProj * sinR + pts.Average(p => p.X * -sinR + p.Y * cosR) * cosR,
                        0);
                    // Both new extension-line origins use the mean perpendicular offset of all
                    // original endpoints. With rotation 0 and points at y=0, 0, 10 and 10, they
                    // become (min,5) and (max,5).
                    Autodesk.AutoCAD.Geometry.Point3d xLine2 = new Autodesk.AutoCAD.Geometry.Point3d(
                        maxProj * cosR + pts.Average(p => p.X * -sinR + p.Y * cosR) * -sinR,
                        maxProj * sinR + pts.Average(p => p.X * -sinR + p.Y * cosR) * cosR,
                        0);

                    // The dimension line takes the largest perpendicular offset among the
                    // originals and sits midway along the span. Example: DimLinePoint Y values of
                    // 50 and 80 give (300,80) for a 0–600 span.
                    double dimLineOffset = dims.Max(d => d.DimLinePoint.X * -sinR + d.DimLinePoint.Y * cosR);
                    double avgProj = (minProj + maxProj) / 2;
                    Point3d dimLinePt = new Point3d(
                        avgProj * cosR + dimLineOffset * -sinR,
                        avgProj * sinR + dimLineOffset * cosR,
                        0);

                    // 创建合并标注
                    var mergedDim = new Autodesk.AutoCAD.DatabaseServices.RotatedDimension(
                        rotation,
                        xLine1,
                        xLine2,
                        dimLinePt,
                        totalSpan.ToString($"F{LXSettings.HBBZPrecision}"),  // 数值标注
                        db.Dimstyle
                    );

                    // The text is fixed to totalSpan formatted with HBBZPrecision, for example
                    // precision 1 gives "600.0". It does not follow later edits to the geometry.
                    AddEntity(mergedDim, btr, tr);

                    // 删除原来的标注
                    foreach (var id in ids)
                    {
                        // Only the RotatedDimension objects are erased. Any dimensions of other
                        // classes that were skipped above stay in the drawing.
                        var ent = tr.GetObject(id, OpenMode.ForWrite) as Entity;
                        if (ent is Autodesk.AutoCAD.DatabaseServices.RotatedDimension) ent.Erase();
                    }

                    // The new dimension and the erasures commit together, so either both apply or
                    // neither does.
                    tr.Commit();
                    ed.WriteMessage($"\n合并{dims.Count}个标注完成: {totalSpan.ToString($"F{LXSettings.HBBZPrecision}")}");
                }
            }
            catch (System.Exception ex)
            {
                // An exception thrown inside the transaction leaves it uncommitted, so only this
                // message reaches the user.
                ed.WriteMessage("\nLX_HBBZ 错误: " + ex.Message);
            }
        }

        // ==================================================
        // PM 墙体预览回调
        // ==================================================
        private void MonitorPmWallPreview(object sender, PointMonitorEventArgs e)
        {
            if (e == null) return;
            // RawPoint is the cursor position before object snaps are applied.
            Point3d pt = e.Context.RawPoint;
            var (outerPts, innerPts) = DetectPmWalls(pt);

            // Both outlines are derived from DetectPmWalls; an empty outer list means no wall was
            // found, so any old preview is cleared.
            if (outerPts.Count == 0)
            {
                ClearPreview();
                return;
            }

            // 构建预览线段集合：外侧（绿色）+ 内侧（红色）
            var ents = new List<Entity>();

            ents.Add(MakePreviewPl(outerPts, 3));

            // 内侧线段：仅在检测到时添加
            if (innerPts.Count > 0)
                ents.Add(MakePreviewPl(innerPts, 1));

            ShowPreview(ents);

            // Vertices are added in list order and the shape is closed, so the lists must already
            // be in ring order.
            Polyline MakePreviewPl(List<Point2d> pts, short color)
            {
                var pl = new Polyline();
                for (int j = 0; j < pts.Count; j++)
                    pl.AddVertexAt(j, pts[j], 0, 0, 0);
                pl.Closed = true;
                pl.ColorIndex = color;
                return pl;
            }
        }
    }
}
