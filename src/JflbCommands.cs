/*
 * Implements the LX_JFLB AutoCAD command, which places evenly spaced vertical boards between two
 * picked points. The X span of the points is split into count+1 equal gaps, with one board centred
 * on each inner division. Height comes from scanning model space for horizontal lines and polyline
 * segments that cross the span's centre X, then taking the nearest levels below and above the
 * points' mean Y. If none are found, the points' own Y span is used. Boards are drawn as one
 * closed polyline or as four lines, depending on LXSettings.FrameMode, and are styled by
 * ApplyJflbLayer, which may create the layer or load the linetype inside the drawing transaction.
 * _ed and _db are set at the start of each run, and every helper relies on them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace TORLERO
{
    public class JflbCommands
    {
        private Editor _ed;
        private Database _db;

        [CommandMethod("LX_JFLB")]
        public void RunJflb()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            _ed = doc.Editor;
            _db = doc.Database;

            // The command ends quietly when this check returns false.
            if (!CabinetBuilder.CheckAuth(_ed)) return;

            try
            {
                Point3d pt1;
                if (!GetPoint("\n第一点(定义均分宽度起点): ", out pt1)) return;
                Point3d pt2;
                if (!GetPoint("\n第二点(定义均分宽度终点): ", out pt2)) return;

                // Sorting the X values makes picking right-to-left give the same result as
                // left-to-right.
                double xA = Math.Min(pt1.X, pt2.X);
                double xB = Math.Max(pt1.X, pt2.X);
                // Enter or Esc both yield the default 2. Example: xA=0, xB=900, count 2 gives step
                // 300 and boards centred at 300 and 600, each spanning cx ± half.
                int count = GetInt("\n输入均分数量(数量2=等分3段生成2块立板): ", 2);
                if (count < 1) { _ed.WriteMessage("\n数量无效"); return; }

                // A thickness of zero or below falls back to 18.
                double board = LXSettings.BoardThick > 0 ? LXSettings.BoardThick : 18.0;
                double half = board / 2.0;
                double step = (xB - xA) / (count + 1);

                // Y 范围: 立板穿过内空上下分隔线。取两点的Y中点落在的水平线之间
                double cursorY = (pt1.Y + pt2.Y) / 2.0;
                double innerXCenter = (xA + xB) / 2.0;
                // Levels are collected only at the span's centre X, so a horizontal line that does
                // not reach the middle is ignored.
                List<double> hLevels = CollectHLevelsGlobal(innerXCenter);
                double yBottom, yTop;
                if (!GetInnerRangeAtY(cursorY, hLevels, out yBottom, out yTop))
                {
                    // 退化: 用两点Y差作高度
                    yBottom = Math.Min(pt1.Y, pt2.Y);
                    yTop = Math.Max(pt1.Y, pt2.Y);
                    _ed.WriteMessage("\n未识别到内空分隔线, 已用两点Y差作高度");
                }

                using (Transaction tr = _db.TransactionManager.StartTransaction())
                {
                    BlockTable bt = (BlockTable)tr.GetObject(_db.BlockTableId, OpenMode.ForRead);
                    BlockTableRecord ms = (BlockTableRecord)tr.GetObject(
                        bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

                    // Starting at 1 and stopping at count leaves out the two end divisions, so no
                    // board is centred on a picked point.
                    for (int i = 1; i <= count; i++)
                    {
                        double cx = xA + step * i;
                        AddPlate(ms, tr, cx - half, yBottom, cx + half, yTop);
                    }
                    tr.Commit();
                }
                _ed.WriteMessage("\n已生成 " + count + " 块均分立板(高 " + (yTop - yBottom).ToString("0.0") + ")");
            }
            catch (System.Exception ex)
            {
                _ed.WriteMessage("\n错误: " + ex.Message);
            }
        }

        private void AddPlate(BlockTableRecord btr, Transaction tr,
            double x1, double y1, double x2, double y2)
        {
            // Both branches draw the same rectangle. Mode 1 uses four separate lines, and any
            // other value uses one closed polyline.
            if (LXSettings.FrameMode == 1)
            {
                Line l1 = new Line(new Point3d(x1, y1, 0), new Point3d(x2, y1, 0));
                Line l2 = new Line(new Point3d(x2, y1, 0), new Point3d(x2, y2, 0));
                Line l3 = new Line(new Point3d(x2, y2, 0), new Point3d(x1, y2, 0));
                Line l4 = new Line(new Point3d(x1, y2, 0), new Point3d(x1, y1, 0));
                Line[] lines = { l1, l2, l3, l4 };
                foreach (Line l in lines)
                {
                    l.SetDatabaseDefaults(_db);
                    ApplyJflbLayer(l, tr);
                    btr.AppendEntity(l);
                    tr.AddNewlyCreatedDBObject(l, true);
                }
            }
            else
            {
                Polyline pl = new Polyline(4);
                pl.AddVertexAt(0, new Point2d(x1, y1), 0, 0, 0);
                pl.AddVertexAt(1, new Point2d(x2, y1), 0, 0, 0);
                pl.AddVertexAt(2, new Point2d(x2, y2), 0, 0, 0);
                pl.AddVertexAt(3, new Point2d(x1, y2), 0, 0, 0);
                pl.Closed = true;
                pl.SetDatabaseDefaults(_db);
                ApplyJflbLayer(pl, tr);
                btr.AppendEntity(pl);
                tr.AddNewlyCreatedDBObject(pl, true);
            }
        }

        /// 一次读取 ModelSpace, 收集与 cx 相交的所有水平线/多段线顶点的 Y 值(去重&升序)
        private List<double> CollectHLevelsGlobal(double cx)
        {
            // Uses its own read-only transaction, which finishes before RunJflb opens its write
            // transaction.
            List<double> levels = new List<double>();
            using (Transaction tr = _db.TransactionManager.StartTransaction())
            {
                BlockTable bt = (BlockTable)tr.GetObject(_db.BlockTableId, OpenMode.ForRead);
                BlockTableRecord ms = (BlockTableRecord)tr.GetObject(
                    bt[BlockTableRecord.ModelSpace], OpenMode.ForRead);
                foreach (ObjectId id in ms)
                {
                    DBObject obj = tr.GetObject(id, OpenMode.ForRead);
                    Line ln = obj as Line;
                    if (ln != null)
                    {
                        Point3d p = ln.StartPoint;
                        Point3d e = ln.EndPoint;
                        // A line counts as horizontal when its end Ys differ by less than 1. The X
                        // test allows 1 unit of slack, so a line ending exactly at cx still
                        // counts. The start point's Y is the one recorded.
                        if (Math.Abs(p.Y - e.Y) < 1.0)
                        {
                            double mnX = Math.Min(p.X, e.X);
                            double mxX = Math.Max(p.X, e.X);
                            if (mnX <= cx + 1.0 && mxX >= cx - 1.0)
                                levels.Add(p.Y);
                        }
                        continue;
                    }
                    Polyline pl = obj as Polyline;
                    if (pl != null)
                    {
                        // An open polyline with N vertices has N-1 segments, and a closed one has
                        // N.
                        for (int i = 0; i < (pl.Closed ? pl.NumberOfVertices : pl.NumberOfVertices - 1); i++)
                        {
                            Point2d p0 = pl.GetPoint2dAt(i);
                            // The modulo wraps the last vertex back to the first, so the segment
                            // from last to first is tested on a closed polyline. Arc bulges are
                            // ignored and only the chord between vertices is considered.
                            Point2d p1 = pl.GetPoint2dAt((i + 1) % pl.NumberOfVertices);
                            if (Math.Abs(p0.Y - p1.Y) < 1.0)
                            {
                                double mnX = Math.Min(p0.X, p1.X);
                                double mxX = Math.Max(p0.X, p1.X);
                                if (mnX <= cx + 1.0 && mxX >= cx - 1.0)
                                    levels.Add(p0.Y);
                            }
                        }
                    }
                }
            }
            // 排序去重(容差1mm)
            levels.Sort();
            // Because the list is sorted, each value is compared only with the last one kept.
            // Example: 100, 100.5, 101.2 gives 100 and 101.2, since 100.5 is within 1 of 100 but
            // 101.2 is not.
            List<double> uniq = new List<double>();
            foreach (double v in levels)
            {
                if (uniq.Count == 0 || Math.Abs(uniq[uniq.Count - 1] - v) > 1.0)
                    uniq.Add(v);
            }
            return uniq;
        }

        /// 从已排序水平线列表里, 选出紧贴 cursorY 上下两侧的两条线作为顶底边界
        private bool GetInnerRangeAtY(double cursorY, List<double> levels,
                                      out double yBottom, out double yTop)
        {
            yBottom = 0; yTop = 0;
            // An empty list makes the caller fall back to the picked points' Y span.
            if (levels.Count == 0) return false;

            // Starting from the outer levels, bottom rises to the highest level at or below
            // cursorY and top drops to the lowest level at or above it. Example: levels 0, 400,
            // 800 with cursorY 500 gives 400 and 800.
            double bottom = levels[0];
            double top = levels[levels.Count - 1];
            foreach (double v in levels)
            {
                if (v <= cursorY + 0.001 && v > bottom) bottom = v;
                if (v >= cursorY - 0.001 && v < top) top = v;
            }
            // cursorY 正好在某条线上时, 以该线为底, 顶部取其上方最接近的线
            if (Math.Abs(bottom - top) < 1.0)
            {
                // Example: levels 0, 400, 800 with cursorY 400 first gives 400 for both, and this
                // search then moves top to 800. If there is no level above, false is returned.
                double below = bottom;
                top = double.MaxValue;
                foreach (double v in levels)
                {
                    if (v > below + 1.0 && v < top) top = v;
                }
                if (top == double.MaxValue) return false;
            }
            yBottom = bottom;
            yTop = top;
            return true;
        }

        private bool GetPoint(string msg, out Point3d pt)
        {
            pt = new Point3d();
            PromptPointOptions po = new PromptPointOptions(msg);
            // Pressing Enter returns a non-OK status, so the caller ends the command.
            po.AllowNone = true;
            PromptPointResult pr = _ed.GetPoint(po);
            if (pr.Status != PromptStatus.OK) return false;
            pt = pr.Value;
            return true;
        }

        private int GetInt(string msg, int def)
        {
            PromptIntegerOptions pio = new PromptIntegerOptions(msg);
            pio.DefaultValue = def;
            pio.AllowNone = true;
            PromptIntegerResult pr = _ed.GetInteger(pio);
            // Any non-OK status, Esc included, returns the default instead of cancelling.
            return pr.Status == PromptStatus.OK ? pr.Value : def;
        }

        private void ApplyJflbLayer(Entity ent, Transaction tr)
        {
            // Without a config entry, the entity keeps the defaults from SetDatabaseDefaults.
            if (LXSettings.LayerConfigs == null || !LXSettings.LayerConfigs.ContainsKey("LX_JFLB"))
                return;
            LXSettings.LayerConfig config = LXSettings.LayerConfigs["LX_JFLB"];
            if (config == null) return;

            // An empty layer name puts the entity on layer "0".
            if (!string.IsNullOrEmpty(config.LayerName))
                ent.LayerId = EnsureLayer(config.LayerName, tr);
            else
                ent.LayerId = EnsureLayer("0", tr);

            // A colour index of 0 or below leaves the default colour.
            if (config.ColorIndex > 0)
                ent.ColorIndex = config.ColorIndex;

            if (!string.IsNullOrEmpty(config.LineType))
            {
                EnsureLinetypeLoaded(config.LineType, tr);
                // The table is checked again because loading can fail silently, and then the
                // linetype is simply not applied.
                LinetypeTable linetypeTable = (LinetypeTable)tr.GetObject(_db.LinetypeTableId, OpenMode.ForRead);
                if (linetypeTable.Has(config.LineType))
                    ent.LinetypeId = linetypeTable[config.LineType];
            }

            // A scale of exactly 1 or one that is not positive leaves the entity's scale
            // unchanged.
            if (config.LineTypeScale != 1.0 && config.LineTypeScale > 0)
                ent.LinetypeScale = config.LineTypeScale;
        }

        /// <summary>
        /// The table is upgraded only when the layer is missing. The new layer has default
        /// properties and is downgraded again afterwards.
        /// </summary>
        private ObjectId EnsureLayer(string layerName, Transaction tr)
        {
            LayerTable lt = (LayerTable)tr.GetObject(_db.LayerTableId, OpenMode.ForRead);
            if (lt.Has(layerName))
                return lt[layerName];
            lt.UpgradeOpen();
            LayerTableRecord ltr = new LayerTableRecord();
            ltr.Name = layerName;
            ObjectId id = lt.Add(ltr);
            tr.AddNewlyCreatedDBObject(ltr, true);
            lt.DowngradeOpen();
            return id;
        }

        private void EnsureLinetypeLoaded(string ltName, Transaction tr)
        {
            // ByLayer, ByBlock and Continuous are skipped because they need no loading from a .lin
            // file.
            if (string.IsNullOrEmpty(ltName) || ltName.Equals("ByLayer", StringComparison.OrdinalIgnoreCase) ||
                ltName.Equals("ByBlock", StringComparison.OrdinalIgnoreCase) ||
                ltName.Equals("Continuous", StringComparison.OrdinalIgnoreCase)) return;
            LinetypeTable ltTable = (LinetypeTable)tr.GetObject(_db.LinetypeTableId, OpenMode.ForRead);
            if (ltTable.Has(ltName)) return;
            ltTable.UpgradeOpen();
            try
            {
                // acadiso.lin is tried first, then acad.lin. Load errors are swallowed so the
                // table can still be downgraded.
                string fileName = HostApplicationServices.Current.FindFile("acadiso.lin", _db, FindFileHint.Default);
                if (string.IsNullOrEmpty(fileName) || !System.IO.File.Exists(fileName))
                    fileName = HostApplicationServices.Current.FindFile("acad.lin", _db, FindFileHint.Default);
                if (!string.IsNullOrEmpty(fileName) && System.IO.File.Exists(fileName))
                    _db.LoadLineTypeFile(ltName, fileName);
            }
            catch { }
            ltTable.DowngradeOpen();
        }
    }
}
