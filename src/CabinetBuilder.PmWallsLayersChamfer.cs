/*
 * Builds wall outlines around a cabinet rectangle from where the user clicks, draws them as a
 * concrete hatch with edge lines, puts new entities on configured layers, adds rotated dimensions,
 * and chamfers pairs of near-perpendicular lines. GenPmWallsWithPreview stores the cabinet bounds
 * in the shared _pm fields and attaches MonitorPmWallPreview to the editor's point monitor. It
 * then waits for a click and passes that point to DetectPmWalls, which reads those same fields, so
 * they must be set before it runs. GenPmWalls hatches the resulting outer ring and optional hole.
 * The AddEntity helpers and SetEntityLayerByCommand apply the per-command layer, colour and
 * linetype settings used throughout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace TORLERO
{
    public partial class CabinetBuilder
    {
        // ========== 墙体遮罩查看方向检测 ==========
        private (List<Point2d> outer, List<Point2d> hole) DetectPmWalls(Point3d cursor)
        {
            // W is the thickness of each wall band and pmBackGapVal the gap left between the
            // cabinet edge and the wall; both are read from settings on every call, so changing
            // them changes the next outline.
            double W = LXSettings.WallWidth;
            double pmBackGapVal = LXSettings.LastPmBackGap;
            // Centre and half extents of the cabinet rectangle; Math.Abs makes them independent of
            // which corner is larger, e.g. CX1=0, CX2=600 gives cabCX=300 and halfW=300.
            double cabCX = (_pmCX1 + _pmCX2) / 2.0;
            double cabCY = (_pmCY1 + _pmCY2) / 2.0;
            double halfW = Math.Abs(_pmCX2 - _pmCX1) / 2.0;
            double halfH = Math.Abs(_pmCY2 - _pmCY1) / 2.0;

            var outer = new List<Point2d>();
            var hole = new List<Point2d>();

            // A section view only ever places walls on the side and top, while a plan view can
            // surround the cabinet on three sides.
            if (_pmIsSection)
            {
                // ===== 剖面: 上方正东南方向 OR 下方 =====
                double dx2 = _pmLeftView ? (cabCX - cursor.X) : (cursor.X - cabCX);
                double dy = cursor.Y - cabCY;
                bool isE = dx2 > halfW * 0.35;
                bool isSN = dy > halfH * 0.35;  // 上方(南)

                // When isE is false neither branch runs, outer stays empty, and nothing is drawn
                // for this click.
                if (isE && !isSN)
                {
                    // ===== 右视图(cabDir>0) → 东墙=X+方向 =====
                    // ===== 左视图(cabDir<0) → 东墙=X-方向 =====
                    if (!_pmLeftView)
                    {
                        // 右视图: CX2 + gap → CX2 + gap + W
                        outer.Add(new Point2d(_pmCX2 + pmBackGapVal, _pmCY1));
                        // Plain rectangle of width W standing gap away from the cabinet's side,
                        // spanning the cabinet's full height.
                        outer.Add(new Point2d(_pmCX2 + pmBackGapVal + W, _pmCY1));
                        outer.Add(new Point2d(_pmCX2 + pmBackGapVal + W, _pmCY2));
                        outer.Add(new Point2d(_pmCX2 + pmBackGapVal, _pmCY2));
                    }
                    else
                    {
                        // 左视图: CX1 - gap - W → CX1 - gap
                        outer.Add(new Point2d(_pmCX1 - pmBackGapVal - W, _pmCY1));
                        outer.Add(new Point2d(_pmCX1 - pmBackGapVal, _pmCY1));
                        outer.Add(new Point2d(_pmCX1 - pmBackGapVal, _pmCY2));
                        outer.Add(new Point2d(_pmCX1 - pmBackGapVal - W, _pmCY2));
                    }
                }
                else if (isE && isSN)
                {
                    // 右上CX2+gap~+CX2+gap+W → 上(南)=CY2+gap~CY2+2*pmBackGap; 底(CY1)->CY2
                    if (!_pmLeftView)
                    {
                        // Six-vertex L outline: the side band keeps the gap, but the top band of
                        // thickness W sits directly on CY2 and runs back to the far cabinet edge
                        // CX1; no hole is used in section.
                        outer.Add(new Point2d(_pmCX2 + pmBackGapVal + W, _pmCY1));
                        outer.Add(new Point2d(_pmCX2 + pmBackGapVal + W, _pmCY2 + W));
                        outer.Add(new Point2d(_pmCX1, _pmCY2 + W));
                        outer.Add(new Point2d(_pmCX1, _pmCY2));
                        outer.Add(new Point2d(_pmCX2 + pmBackGapVal, _pmCY2));
                        outer.Add(new Point2d(_pmCX2 + pmBackGapVal, _pmCY1));
                    }
                    else
                    {
                        // 左视图: 西墙=CX1 - gap - W → CX1 - gap; CX1处只露 W
                        outer.Add(new Point2d(_pmCX1 - pmBackGapVal - W, _pmCY1));
                        // Mirror of the right-view L, with the side band left of CX1 and the top
                        // band running to CX2.
                        outer.Add(new Point2d(_pmCX1 - pmBackGapVal - W, _pmCY2 + W));
                        outer.Add(new Point2d(_pmCX2, _pmCY2 + W));
                        outer.Add(new Point2d(_pmCX2, _pmCY2));
                        outer.Add(new Point2d(_pmCX1 - pmBackGapVal, _pmCY2));
                        outer.Add(new Point2d(_pmCX1 - pmBackGapVal, _pmCY1));
                    }
                }
            }
            else
            {
                // ===== 平面: 四类方向同时生效 =====
                // 汇总逻辑: 正北 | 东北 | 西北 | 正南(仅W)
                double dx = cursor.X - cabCX;
                // isNE and isNW cannot both be true, so at most one horizontal direction combines
                // with isN; a cursor that is only east or only west without isN matches no branch
                // and yields no walls.
                bool isN = cursor.Y - cabCY > halfH * 0.35;
                bool isNE = dx > halfW * 0.35;
                bool isNW = dx < -halfW * 0.35;

                // Cursor near the centre or below it gives a U of side, back and side bands.
                // Example with CX1=0, CX2=600, CY1=0, CY2=500, gap=20, W=100: outer spans x
                // -100..700, y 0..620, and the hole x 0..600, y 0..520, leaving 100-wide bands.
                if (!isN && !isNE && !isNW)
                {
                    // ===== 正南: 只露 W, 无内门 =====
                    outer.Add(new Point2d(_pmCX1 - W, _pmCY1));
                    outer.Add(new Point2d(_pmCX1 - W, _pmCY2 + pmBackGapVal + W));
                    outer.Add(new Point2d(_pmCX2 + W, _pmCY2 + pmBackGapVal + W));
                    outer.Add(new Point2d(_pmCX2 + W, _pmCY1));   // 向下wall CW
                    outer.Add(new Point2d(_pmCX2, _pmCY1));
                    outer.Add(new Point2d(_pmCX1, _pmCY1));
                    hole.Add(new Point2d(_pmCX1, _pmCY1));        // hole CCW
                    hole.Add(new Point2d(_pmCX1, _pmCY2 + pmBackGapVal));
                    hole.Add(new Point2d(_pmCX2, _pmCY2 + pmBackGapVal));
                    hole.Add(new Point2d(_pmCX2, _pmCY1));
                }
                else if (isN && isNE)
                {
                    // ===== 正北+东北: OUTER顺时针 =====
                    outer.Add(new Point2d(_pmCX1, _pmCY2));                 // 左下内侧
                    outer.Add(new Point2d(_pmCX1, _pmCY2 + pmBackGapVal + W)); // 左上外侧
                    outer.Add(new Point2d(_pmCX2 + W, _pmCY2 + pmBackGapVal + W)); // 右上外侧
                    outer.Add(new Point2d(_pmCX2 + W, _pmCY1));             // 右下外侧
                    outer.Add(new Point2d(_pmCX2, _pmCY1));                 // 右下内侧
                    outer.Add(new Point2d(_pmCX1, _pmCY1));                 // 左下(闭合)
                    hole.Add(new Point2d(_pmCX1, _pmCY1));
                    hole.Add(new Point2d(_pmCX1, _pmCY2 + pmBackGapVal));
                    hole.Add(new Point2d(_pmCX2, _pmCY2 + pmBackGapVal));
                    hole.Add(new Point2d(_pmCX2, _pmCY1));
                }
                else if (isN && isNW)
                {
                    // ===== 下方露W1 + 正北 =====
                    outer.Add(new Point2d(_pmCX1 - W, _pmCY1));             // b1起
                    outer.Add(new Point2d(_pmCX1 - W, _pmCY2 + pmBackGapVal + W));
                    outer.Add(new Point2d(_pmCX2, _pmCY2 + pmBackGapVal + W));
                    outer.Add(new Point2d(_pmCX2, _pmCY2));               // 右下
                    outer.Add(new Point2d(_pmCX2, _pmCY1));               // 右下
                    outer.Add(new Point2d(_pmCX1, _pmCY1));               // 闭合
                    hole.Add(new Point2d(_pmCX1, _pmCY1));
                    hole.Add(new Point2d(_pmCX1, _pmCY2 + pmBackGapVal));
                    hole.Add(new Point2d(_pmCX2, _pmCY2 + pmBackGapVal));
                    hole.Add(new Point2d(_pmCX2, _pmCY1));
                }
                else if (isN)
                {
                    // ===== 仅正北: 只有后墙, 无内门 =====
                    outer.Add(new Point2d(_pmCX1, _pmCY2 + pmBackGapVal));
                    outer.Add(new Point2d(_pmCX1, _pmCY2 + pmBackGapVal + W));
                    outer.Add(new Point2d(_pmCX2, _pmCY2 + pmBackGapVal + W));
                    outer.Add(new Point2d(_pmCX2, _pmCY2 + pmBackGapVal));
                }
            }

            // An empty outer means no matching direction; fresh empty lists are returned and
            // GenPmWalls treats an empty outer as nothing to draw.
            if (outer.Count == 0)
                return (new List<Point2d>(), new List<Point2d>());

            return (outer, hole);
        }

        // ========== 墙体生成: Hatch (outer + hole) ==========
        private void GenPmWalls(List<Point2d> outer, List<Point2d> hole,
            double cabX1, double cabX2, double cabY1, double cabY2)
        {
            // Nothing is created when DetectPmWalls found no direction.
            if (outer.Count == 0) return;

            ObjectId outerId = ObjectId.Null;
            ObjectId holeId = ObjectId.Null;

            using (Transaction tr = _db.TransactionManager.StartTransaction())
            {
                BlockTable bt = (BlockTable)tr.GetObject(_db.BlockTableId, OpenMode.ForRead);
                BlockTableRecord ms = (BlockTableRecord)tr.GetObject(
                    bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

                // The hatch is non-associative so its fill does not depend on the boundary
                // polylines, which are erased after it is evaluated.
                Hatch hatch = new Hatch();
                hatch.SetDatabaseDefaults(_db);
                // Colour 8 survives layer assignment unless the LX_HQT config has a positive
                // ColorIndex.
                hatch.ColorIndex = 8;
                hatch.SetHatchPattern(HatchPatternType.PreDefined, "AR-CONC");
                hatch.PatternScale = 1.0;
                hatch.PatternAngle = 0.0;
                hatch.Associative = false;
                AddEntityWithLayer(hatch, ms, tr, "LX_HQT");

                // Hatch loops are given as ObjectIds, so each boundary polyline is added to model
                // space before AppendLoop refers to it.
                Polyline outerPl = new Polyline();
                for (int i = 0; i < outer.Count; i++)
                    outerPl.AddVertexAt(i, outer[i], 0, 0, 0);
                outerPl.Closed = true;
                // The false flag routes the boundary through the cabinet/mask layer choice, not
                // the door one.
                outerId = AddEntity(outerPl, ms, tr, false);
                hatch.AppendLoop(HatchLoopTypes.External, new ObjectIdCollection { outerId });

                if (hole.Count > 0)
                {
                    Polyline holePl = new Polyline();
                    for (int i = 0; i < hole.Count; i++)
                        holePl.AddVertexAt(i, hole[i], 0, 0, 0);
                    holePl.Closed = true;
                    holeId = AddEntity(holePl, ms, tr, false);
                    // The hole loop lies inside the external loop, so the hatch fills only the
                    // band between them.
                    hatch.AppendLoop(HatchLoopTypes.Default, new ObjectIdCollection { holeId });
                }

                // The fill is computed here, before commit and before the boundaries are erased.
                hatch.EvaluateHatch(true);
                tr.Commit();
            }

            // Erase source polylines (hidden under hatch)
            if (outerId != ObjectId.Null)
                using (Transaction delTr = _db.TransactionManager.StartTransaction())
                {
                    // Boundaries are erased in their own transactions after the hatch is
                    // committed; being non-associative, the hatch keeps its computed fill.
                    delTr.GetObject(outerId, OpenMode.ForWrite).Erase(true);
                    delTr.Commit();
                }
            if (holeId != ObjectId.Null)
                using (Transaction delTr = _db.TransactionManager.StartTransaction())
                {
                    delTr.GetObject(holeId, OpenMode.ForWrite).Erase(true);
                    delTr.Commit();
                }

            // ========== 生成墙体轮廓线 on LX_HQT ==========
            bool outerW = outer.Any(p => p.X < cabX1 - 1e-6);
            bool outerE = outer.Any(p => p.X > cabX2 + 1e-6);

            int cnt_outer = outer.Count;
            using (Transaction tr2 = _db.TransactionManager.StartTransaction())
            {
                BlockTable bt2 = (BlockTable)tr2.GetObject(_db.BlockTableId, OpenMode.ForRead);
                BlockTableRecord ms2 = (BlockTableRecord)tr2.GetObject(
                    bt2[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
                // Every edge of the outer ring, including the closing edge via the modulo, becomes
                // a two-vertex polyline; hole edges get no lines. Edges along the cabinet bottom
                // CY1 within its width are always skipped.
                for (int i = 0; i < cnt_outer; i++)
                {
                    Point2d p0 = outer[i];
                    Point2d p1 = outer[(i + 1) % cnt_outer];
                    double x1 = Math.Min(p0.X, p1.X), x2 = Math.Max(p0.X, p1.X);
                    double y1 = Math.Min(p0.Y, p1.Y), y2 = Math.Max(p0.Y, p1.Y);

                    // 排除柜体边缘线
                    if (Math.Abs(p0.Y - cabY1) < 1e-6 && Math.Abs(p1.Y - cabY1) < 1e-6
                        && x1 >= cabX1 - 1e-6 && x2 <= cabX2 + 1e-6)
                        continue;
                    // In the north-east case outerW is false, so the edge (CX1,CY1)-(CX1,CY2) is
                    // skipped, while (CX1,CY2)-(CX1,CY2+gap+W) reaches above cabY2 and is drawn.
                    if (!outerW && Math.Abs(p0.X - cabX1) < 1e-6 && Math.Abs(p1.X - cabX1) < 1e-6
                        && y1 >= cabY1 - 1e-6 && y2 <= cabY2 + 1e-6)
                        continue;
                    if (!outerE && Math.Abs(p0.X - cabX2) < 1e-6 && Math.Abs(p1.X - cabX2) < 1e-6
                        && y1 >= cabY1 - 1e-6 && y2 <= cabY2 + 1e-6)
                        continue;

                    Polyline structLine = new Polyline();
                    structLine.AddVertexAt(0, p0, 0, 0, 0);
                    structLine.AddVertexAt(1, p1, 0, 0, 0);
                    structLine.ColorIndex = 8;
                    AddEntityWithLayer(structLine, ms2, tr2, "LX_HQT");
                }
                tr2.Commit();
            }
        }

        // ========== 实时预览: GetPoint + PointMonitor → 生成墙体 ==========
        private void GenPmWallsWithPreview(double cabX1, double cabX2, double cabY1, double cabY2,
            double depth, bool isPlan, bool isLeftView)
        {
            // These fields are what DetectPmWalls reads; isPlan is inverted into _pmIsSection.
            _pmCX1 = cabX1; _pmCX2 = cabX2; _pmCY1 = cabY1; _pmCY2 = cabY2;
            _pmDepth = depth; _pmIsSection = !isPlan; _pmLeftView = isLeftView;

            _ed.WriteMessage("\n--- 墙体方向 ---");
            // The handler is attached only for the duration of the prompt; the finally repeats the
            // removal and ClearPreview so an exception from GetPoint still detaches it.
            _ed.PointMonitor += MonitorPmWallPreview;
            try
            {
                PromptPointOptions ppo =
                    new PromptPointOptions("\n移动光标选择墙体方向, 点击确认 [ESC=跳过]: ");
                // AllowNone lets Enter end the prompt; any status other than OK (Enter or ESC)
                // skips wall creation.
                ppo.AllowNone = true;
                PromptPointResult result = _ed.GetPoint(ppo);
                _ed.PointMonitor -= MonitorPmWallPreview;
                ClearPreview();
                if (result.Status == PromptStatus.OK)
                {
                    // The clicked point, not the last previewed one, decides which walls are
                    // built.
                    var walls = DetectPmWalls(result.Value);
                    GenPmWalls(walls.outer, walls.hole, cabX1, cabX2, cabY1, cabY2);
                    _ed.WriteMessage("\n墙体已生成");
                }
            }
            finally
            {
                _ed.PointMonitor -= MonitorPmWallPreview;
                ClearPreview();
            }
        }

        // 加入块表记录并按当前命令(_currentCommand)的图层配置设置图层
        private ObjectId AddEntity(Entity ent, BlockTableRecord btr, Transaction tr)
        {
            // Appends to the given record, registers the entity with the transaction, then hands
            // layer setting to SetEntityLayer with the record's database.
            ObjectId id = btr.AppendEntity(ent);
            tr.AddNewlyCreatedDBObject(ent, true);
            SetEntityLayer(ent, btr.Database, tr);
            return id;
        }

        // ========== Helper: add entity to BlockTable and set layer ==========
        private ObjectId AddEntity(Entity ent, BlockTableRecord btr, Transaction tr, bool isDoor)
        {
            ObjectId id = btr.AppendEntity(ent);
            tr.AddNewlyCreatedDBObject(ent, true);
            // With the follow setting on and only under the LX_PM command, layer settings are
            // borrowed from LX_SCGM for doors and LX_BJBF for the rest.
            if (LXSettings.PmFollowLayer && _currentCommand == "LX_PM")
            {
                // 跟随当前: 截面/平面折断=LX_SCGM, 遮罩/内门=LX_BJBF
                string followCmd = isDoor ? "LX_SCGM" : "LX_BJBF";
                SetEntityLayerByCommand(ent, _db, tr, followCmd);
                return id;
            }
            // 自配图层: 内门/遮罩
            string autoCmd = isDoor ? "LX_PM_DOOR" : "LX_PM_CAB";
            if (LXSettings.LayerConfigs.ContainsKey(autoCmd))
            {
                SetEntityLayerByCommand(ent, _db, tr, autoCmd);
            }
            else
            {
                SetEntityLayer(ent, _db, tr);
            }
            return id;
        }


        // 按命令名称设置图层（用于预览指令配色）
        private ObjectId AddEntityWithLayer(Entity ent, BlockTableRecord btr, Transaction tr, string layerCommand)
        {
            ObjectId id = btr.AppendEntity(ent);
            tr.AddNewlyCreatedDBObject(ent, true);
            // Layer, colour and linetype come from the named command's config rather than from
            // _currentCommand.
            SetEntityLayerByCommand(ent, _db, tr, layerCommand);
            return id;
        }

        // ========== 尺寸标注 ==========
        // x1,y1,x2,y2: 线端点; edgeOffset: 尺寸线偏移距离; rotation: 标注角度

        private void AddPmDim(BlockTableRecord btr, Transaction tr, Database db,
            double x1, double y1, double x2, double y2,
            double edgeOffset, double rotation, short colorIndex)
        {
            RotatedDimension dim = new RotatedDimension();
            dim.XLine1Point = new Point3d(x1, y1, 0);
            dim.XLine2Point = new Point3d(x2, y2, 0);
            // Rotation is in radians; anything within 0.001 of zero is treated as horizontal.
            // Example: x1=0, y1=0, x2=600, y2=0, edgeOffset=50, rotation 0 places the dimension
            // line through (0,50).
            if (System.Math.Abs(rotation) < 0.001)
            {
                // 水平线: 尺寸线往上偏移 edgeOffset
                dim.DimLinePoint = new Point3d(x1, y2 + edgeOffset, 0);
            }
            else
            {
                // 垂直线: 尺寸线往左偏移 edgeOffset
                dim.DimLinePoint = new Point3d(x1 - edgeOffset, y1, 0);
            }
            dim.Rotation = rotation;
            // Uses whatever dimension style is current in the database.
            dim.DimensionStyle = db.Dimstyle;
            dim.ColorIndex = colorIndex;
            // Dimensions go on the LX_YJBZ layer config.
            AddEntityWithLayer(dim, btr, tr, "LX_YJBZ");
        }

        // ========== 按命令设置图层/颜色/线型 ==========
        private void SetEntityLayerByCommand(Entity ent, Database db, Transaction tr, string commandName)
        {
            // Each early return leaves the entity's layer, colour and linetype unchanged rather
            // than failing.
            if (db == null)
            {
                return;
            }

            if (string.IsNullOrEmpty(commandName) || !LXSettings.LayerConfigs.ContainsKey(commandName))
            {
                return;
            }

            LXSettings.LayerConfig cfg = LXSettings.LayerConfigs[commandName];
            if (cfg == null)
            {
                return;
            }

            // 设置图层名
            if (!string.IsNullOrEmpty(cfg.LayerName))
            {
                // EnsureLayer returns the id of the named layer, which is assigned directly.
                ent.LayerId = EnsureLayer(cfg.LayerName, db, tr);
            }
            else
            {
                // 如果图层名为空，使用0层
                ent.LayerId = EnsureLayer("0", db, tr);
            }

            // 设置颜色
            if (cfg.ColorIndex > 0)
            {
                ent.ColorIndex = cfg.ColorIndex;
            }

            // 设置线型
            if (!string.IsNullOrEmpty(cfg.LineType))
            {
                // The linetype is loaded first and then checked with Has, so a name that cannot be
                // found leaves the entity's linetype unchanged.
                EnsureLinetypeLoaded(cfg.LineType, db, tr);
                LinetypeTable lt = tr.GetObject(db.LinetypeTableId, OpenMode.ForRead) as LinetypeTable;
                if (lt.Has(cfg.LineType))
                {
                    ent.LinetypeId = lt[cfg.LineType];
                }
            }

            // 设置线型比例
            if (cfg.LineTypeScale != 1.0 && cfg.LineTypeScale > 0)
            {
                ent.LinetypeScale = cfg.LineTypeScale;
            }
        }


        // ===== LX_XQ - 倒斜角 (基于当前命令配色方案) =====
        [CommandMethod("LX_XQ")]
        public void ChamferCorner()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            Database db = doc.Database;
            // The _ed and _db fields are pointed at the active document so the shared helpers work
            // on it.
            _ed = ed; _db = db;
            if (!CheckAuth(ed)) return;
            _currentCommand = "LX_XQ";

            try
            {
                // cutDepth is the distance trimmed from the first line of each pair and cutWidth
                // from the second.
                double cutDepth = LXSettings.CutDepth;
                double cutWidth = LXSettings.CutWidth;
                ed.WriteMessage($"\n倒斜角: 切深={cutDepth:F1}mm 切宽={cutWidth:F1}mm");

                PromptSelectionOptions pso = new PromptSelectionOptions();
                pso.MessageForAdding = "\n框选直线倒斜角(ESC退出): ";
                // The filter limits the selection to LINE entities, so the Line casts below match
                // the selected objects.
                SelectionFilter filter = new SelectionFilter(
                    new TypedValue[] { new TypedValue((int)DxfCode.Start, "LINE") });

                PromptSelectionResult psr = ed.GetSelection(pso, filter);
                if (psr.Status != PromptStatus.OK)
                {
                    ed.WriteMessage("\n未选中任何线段");
                    return;
                }

                ObjectId[] lineIds = psr.Value.GetObjectIds();
                int cornerCount = 0;

                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    try
                    {
                        // Each unordered pair is visited once; objects are reopened every time, so
                        // a line trimmed in one pair is tested again with its new endpoints in
                        // later pairs.
                        for (int i = 0; i < lineIds.Length; i++)
                        {
                            for (int j = i + 1; j < lineIds.Length; j++)
                            {
                                Line l1 = (Line)tr.GetObject(lineIds[i], OpenMode.ForWrite);
                                Line l2 = (Line)tr.GetObject(lineIds[j], OpenMode.ForWrite);
                                if (l1 == null || l2 == null) continue;
                                Vector3d d1 = l1.Delta.GetNormal();
                                Vector3d d2 = l2.Delta.GetNormal();
                                // Pairs with |cos| above 0.1 are skipped, so only lines meeting at
                                // roughly 84.3 to 95.7 degrees are chamfered.
                                if (Math.Abs(d1.DotProduct(d2)) > 0.1) continue;

                                Point3dCollection intPts = new Point3dCollection();
                                // ExtendBoth finds the corner even when the lines stop short of
                                // it; the first intersection point is used as the corner.
                                l1.IntersectWith(l2, Intersect.ExtendBoth, intPts,
                                    IntPtr.Zero, IntPtr.Zero);
                                if (intPts.Count == 0) continue;

                                Point3d cp = intPts[0];
                                double d1s = l1.StartPoint.DistanceTo(cp);
                                double d1e = l1.EndPoint.DistanceTo(cp);
                                // The endpoint farther from the corner is kept and the nearer one
                                // is moved. Example: l1 (0,0)-(500,0) and l2 (0,300)-(0,0) meet at
                                // (0,0); with cutDepth 20 and cutWidth 30, l1 starts at (20,0), l2
                                // ends at (0,30), and the chamfer joins them.
                                Point3d f1 = (d1s > d1e) ? l1.StartPoint : l1.EndPoint;
                                double d2s = l2.StartPoint.DistanceTo(cp);
                                double d2e = l2.EndPoint.DistanceTo(cp);
                                Point3d f2 = (d2s > d2e) ? l2.StartPoint : l2.EndPoint;

                                Vector3d dir1 = f1 - cp;
                                Vector3d dir2 = f2 - cp;
                                double len1 = dir1.Length;
                                double len2 = dir2.Length;

                                // A line no longer than its cut from the corner would shrink to
                                // a point, so that corner is skipped and the other pairs go on.
                                if (len1 <= cutDepth || len2 <= cutWidth) continue;
                                double cut1d = Math.Min(cutDepth, len1);
                                double cut2d = Math.Min(cutWidth, len2);
                                dir1 = dir1.GetNormal() * cut1d;
                                dir2 = dir2.GetNormal() * cut2d;

                                Point3d p1New = cp + dir1;
                                Point3d p2New = cp + dir2;
                                // d1s > d1e means the end point lies nearer the corner, so that
                                // end is the one moved.
                                if (d1s > d1e) l1.EndPoint = p1New;
                                else l1.StartPoint = p1New;
                                if (d2s > d2e) l2.EndPoint = p2New;
                                else l2.StartPoint = p2New;

                                Line chamferLine = new Line(p1New, p2New);
                                // The chamfer line always goes into model space.
                                BlockTable btChamfer = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                                BlockTableRecord msChamfer = (BlockTableRecord)tr.GetObject(
                                    btChamfer[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
                                msChamfer.AppendEntity(chamferLine);
                                tr.AddNewlyCreatedDBObject(chamferLine, true);

                                // Layer, colour and linetype for chamfers come from the LX_XQ
                                // config.
                                SetEntityLayerByCommand(chamferLine, db, tr, "LX_XQ");

                                cornerCount++;
                            }
                        }
                    }
                    finally
                    {
                        // Committing in finally keeps every pair already chamfered even if a later
                        // pair throws; the outer catch then reports the message.
                        tr.Commit();
                    }
                }

                // The count includes only pairs that were actually trimmed and given a chamfer
                // line.
                ed.WriteMessage($"\n倒斜角完成: 共处理{cornerCount}处, " +
                    $"切深={cutDepth:F1}mm 切宽={cutWidth:F1}mm");
            }
            catch (System.Exception ex) { ed.WriteMessage("\n错误: " + ex.Message); }
        }
    }
}
