/*
 * Adds a command that draws a four-board cabinet frame inside the empty space the user clicks in.
 * While the user picks a point, a point-monitor handler finds the nearest horizontal and vertical
 * lines around the cursor and shows the frame as transient graphics. The picked point is then
 * resolved again, and the boards are written to model space in one transaction. Each board is a
 * closed polyline, or four separate lines when FrameMode is 1. The setbacks, editor and database
 * sit in fields shared by the command loop, the monitor handler and the helpers.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Colors;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Polyline = Autodesk.AutoCAD.DatabaseServices.Polyline;

namespace TORLERO
{
    /// <summary>
    /// Instance fields carry state from the command into the point-monitor handler and the helpers,
    /// so those helpers work only after RunKj has set them.
    /// </summary>
    public class KjCommands
    {
        private Editor _ed;
        private Database _db;
        /// <summary>
        /// Top setback and bottom offset, read by the monitor handler for the preview; both zero
        /// means the side boards and the top and bottom boards fill the whole opening.
        /// </summary>
        private double _dt;
        private double _dj;
        /// <summary>
        /// Transient entities on screen now; this class owns them and disposes them in
        /// ErasePreview.
        /// </summary>
        private readonly List<Entity> _previewEnts = new();

        // LX_KJ - 框算法
        [CommandMethod("LX_KJ")]
        public void RunKj()
        {
            // With no active document the command returns without prompting.
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            _ed = doc.Editor;
            _db = doc.Database;

            // Stops when CabinetBuilder.CheckAuth returns false.
            if (!CabinetBuilder.CheckAuth(_ed)) return;

            // Board thickness falls back to 18 when the setting is zero or negative.
            double t = LXSettings.BoardThick > 0 ? LXSettings.BoardThick : 18;
            // Setbacks reset on every run, so each run starts at full height.
            _dt = 0;
            _dj = 0;

            try
            {
                double L, R, B, T;
                // Repeats until a picked point resolves to a big enough opening; the keyword, a
                // failed detection or a too-small opening all prompt again, and any other non-OK
                // status ends the command.
                while (true)
                {
                    bool hasHeight = _dt > 0 || _dj > 0;
                    var pro = new PromptPointOptions(hasHeight
                        ? "\n指定生成位置(顶线" + _dt.ToString("0") + "/脚下" + _dj.ToString("0") + ") 或 [重新设置高度(D)]: "
                        : "\n指定生成位置(满铺) 或 [设置顶线脚下高度(D)]: ");
                    pro.Keywords.Add("D");
                    pro.AllowNone = false;

                    // The handler is attached only while this prompt is active and removed right
                    // after, so no preview is drawn during the height prompts; ErasePreview then
                    // clears the last preview.
                    _ed.PointMonitor += OnPointMonitor;
                    var pr = _ed.GetPoint(pro);
                    _ed.PointMonitor -= OnPointMonitor;
                    ErasePreview();

                    // Keyword D asks for both heights with 50 as default, then loops so the prompt
                    // shows the new values.
                    if (pr.Status == PromptStatus.Keyword)
                    {
                        _dt = GetDouble("\n顶线高度(上留)<50>: ", 50);
                        _dj = GetDouble("\n脚下高度(下板偏移)<50>: ", 50);
                        continue;
                    }

                    if (pr.Status != PromptStatus.OK) return;

                    var ptp = pr.Value;
                    // Detection runs again at the picked point instead of reusing the last
                    // preview.
                    if (!FindInnerRange(ptp.X, ptp.Y,
                        out L, out R, out B, out T))
                    {
                        _ed.WriteMessage("\n光标处未识别到内空(需上下横线+左右竖线包围)");
                        continue;
                    }

                    // Each direction must exceed two boards plus one unit; with t=18 the opening
                    // must be wider and taller than 37.
                    if (R - L <= 2 * t + 1 || T - B <= 2 * t + 1)
                    {
                        _ed.WriteMessage("\n内空尺寸不足，无法生成框架");
                        continue;
                    }
                    // When a setback is set, the height must also hold both setbacks and two
                    // boards. With 50/50 and t=18 it must exceed 137.
                    if ((_dt > 0 || _dj > 0) && T - B <= _dt + _dj + 2 * t + 1)
                    {
                        _ed.WriteMessage("\n内空尺寸不足，无法生成框架");
                        continue;
                    }
                    break;
                }

                // L, R, B and T are assigned here because the loop breaks only after
                // FindInnerRange returned true.
                GenerateFrame(L, R, B, T, _dt, _dj, t);
                _ed.WriteMessage("\n框架生成完成" + (_dt > 0 || _dj > 0
                    ? "(顶线" + _dt.ToString("0") + "/脚下" + _dj.ToString("0") + ")"
                    : "(满铺)"));
            }
            catch (System.Exception ex)
            {
                _ed.WriteMessage("\n错误: " + ex.Message);
            }
        }

        /// <summary>
        /// Side boards take the full opening height; the top board hangs dt below T and the bottom
        /// board sits dj above B, both spanning between the sides. With L=0, R=600, B=0, T=800,
        /// t=18, dt=dj=50: sides x 0–18 and 582–600, top x 18–582 by y 732–750, bottom y 50–68.
        /// </summary>
        private void GenerateFrame(double L, double R, double B, double T,
            double dt, double dj, double t)
        {
            using var tr = _db.TransactionManager.StartTransaction();
            var btbl = (BlockTable)tr.GetObject(_db.BlockTableId, OpenMode.ForRead);
            var btr = (BlockTableRecord)tr.GetObject(
                btbl[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

            AddPlate(btr, tr, L, B, L + t, T);
            AddPlate(btr, tr, R - t, B, R, T);
            AddPlate(btr, tr, L + t, T - dt - t, R - t, T - dt);
            AddPlate(btr, tr, L + t, B + dj, R - t, B + dj + t);

            // If anything throws before this, disposing the uncommitted transaction aborts it and
            // nothing is added.
            tr.Commit();
        }

        /// <summary>
        /// Draws one board with corners (x1,y1) and (x2,y2) into the given model space.
        /// </summary>
        private void AddPlate(BlockTableRecord btr, Transaction tr,
            double x1, double y1, double x2, double y2)
        {
            if (LXSettings.FrameMode == 1)
            {
                var l1 = new Line(new Point3d(x1, y1, 0), new Point3d(x2, y1, 0));
                var l2 = new Line(new Point3d(x2, y1, 0), new Point3d(x2, y2, 0));
                var l3 = new Line(new Point3d(x2, y2, 0), new Point3d(x1, y2, 0));
                var l4 = new Line(new Point3d(x1, y2, 0), new Point3d(x1, y1, 0));
                foreach (var ln in new[] { l1, l2, l3, l4 })
                {
                    // Defaults are set first so that the configured layer, colour and linetype
                    // override them.
                    ln.SetDatabaseDefaults(_db);
                    ApplyKjLayer(ln, tr);
                    btr.AppendEntity(ln);
                    tr.AddNewlyCreatedDBObject(ln, true);
                }
            }
            else
            {
                var pl = new Polyline(4);
                pl.AddVertexAt(0, new Point2d(x1, y1), 0, 0, 0);
                pl.AddVertexAt(1, new Point2d(x2, y1), 0, 0, 0);
                pl.AddVertexAt(2, new Point2d(x2, y2), 0, 0, 0);
                pl.AddVertexAt(3, new Point2d(x1, y2), 0, 0, 0);
                pl.Closed = true;
                pl.SetDatabaseDefaults(_db);
                ApplyKjLayer(pl, tr);
                btr.AppendEntity(pl);
                tr.AddNewlyCreatedDBObject(pl, true);
            }
        }

        /// <summary>
        /// Runs on every cursor move during the point prompt, using the unsnapped cursor position;
        /// any exception just removes the preview so the prompt keeps working.
        /// </summary>
        private void OnPointMonitor(object? sender, PointMonitorEventArgs e)
        {
            try
            {
                var raw = e.Context.RawPoint;
                if (!FindInnerRange(raw.X, raw.Y, out double L, out double R, out double B, out double T))
                {
                    ErasePreview();
                    return;
                }
                double t = LXSettings.BoardThick > 0 ? LXSettings.BoardThick : 18;
                DrawPreview(L, R, B, T, _dt, _dj, t);
            }
            catch { ErasePreview(); }
        }

        /// <summary>
        /// Too-small openings erase the old preview rather than drawing one.
        /// </summary>
        private void DrawPreview(double L, double R, double B, double T,
            double dt, double dj, double t)
        {
            if (R - L <= 2 * t + 1 || T - B <= 2 * t + 1)
            {
                ErasePreview();
                return;
            }
            if (dt > 0 && T - B <= dt + dj + 2 * t + 1)
            {
                ErasePreview();
                return;
            }
            // The old preview goes first, so only one frame is on screen at a time.
            ErasePreview();
            var tm = TransientManager.CurrentTransientManager;
            foreach (var ent in BuildFrame(L, R, B, T, dt, dj, t))
            {
                tm.AddTransient(ent, TransientDrawingMode.DirectTopmost, 128, new IntegerCollection());
                // Kept so ErasePreview can remove and dispose it later.
                _previewEnts.Add(ent);
            }
        }

        /// <summary>
        /// Builds the same four boards as GenerateFrame but as unattached entities for transient
        /// display, without layer settings.
        /// </summary>
        private Entity[] BuildFrame(double L, double R, double B, double T,
            double dt, double dj, double t)
        {
            if (LXSettings.FrameMode == 1)
            {
                var list = new List<Entity>();
                list.AddRange(MakeRectLines(L, B, L + t, T));
                list.AddRange(MakeRectLines(R - t, B, R, T));
                list.AddRange(MakeRectLines(L + t, T - dt - t, R - t, T - dt));
                list.AddRange(MakeRectLines(L + t, B + dj, R - t, B + dj + t));
                return list.ToArray();
            }
            return new Entity[]
            {
                MakeRect(L, B, L + t, T),
                MakeRect(R - t, B, R, T),
                MakeRect(L + t, T - dt - t, R - t, T - dt),
                MakeRect(L + t, B + dj, R - t, B + dj + t)
            };
        }

        /// <summary>
        /// Four lines that trace the rectangle edge by edge, ending back at the start corner.
        /// </summary>
        private Line[] MakeRectLines(double x1, double y1, double x2, double y2)
        {
            var l1 = new Line(new Point3d(x1, y1, 0), new Point3d(x2, y1, 0));
            var l2 = new Line(new Point3d(x2, y1, 0), new Point3d(x2, y2, 0));
            var l3 = new Line(new Point3d(x2, y2, 0), new Point3d(x1, y2, 0));
            var l4 = new Line(new Point3d(x1, y2, 0), new Point3d(x1, y1, 0));
            foreach (var ln in new[] { l1, l2, l3, l4 })
                ln.SetDatabaseDefaults(_db);
            return new[] { l1, l2, l3, l4 };
        }

        private Polyline MakeRect(double x1, double y1, double x2, double y2)
        {
            var pl = new Polyline(4);
            pl.AddVertexAt(0, new Point2d(x1, y1), 0, 0, 0);
            pl.AddVertexAt(1, new Point2d(x2, y1), 0, 0, 0);
            pl.AddVertexAt(2, new Point2d(x2, y2), 0, 0, 0);
            pl.AddVertexAt(3, new Point2d(x1, y2), 0, 0, 0);
            pl.Closed = true;
            pl.SetDatabaseDefaults(_db);
            return pl;
        }

        /// <summary>
        /// Removes each transient and disposes it; errors are swallowed and the list is cleared
        /// anyway, so a second call returns at once.
        /// </summary>
        private void ErasePreview()
        {
            if (_previewEnts.Count == 0) return;
            try
            {
                var tm = TransientManager.CurrentTransientManager;
                foreach (var ent in _previewEnts)
                {
                    tm.EraseTransient(ent, new IntegerCollection());
                    ent.Dispose();
                }
            }
            catch { }
            _previewEnts.Clear();
        }

        /// <summary>
        /// Scans every Line and Polyline segment in model space, collecting Y of horizontal
        /// segments whose X span reaches within 1 unit of x and X of vertical segments covering y.
        /// The nearest value on each side is then picked. Lines at y=0 and 800 and x=0 and 600 with
        /// the cursor at (300,400) give B=0, T=800, L=0, R=600.
        /// </summary>
        private bool FindInnerRange(double x, double y,
            out double left, out double right, out double bottom, out double top)
        {
            // The out values must be set before any early return.
            left = right = bottom = top = 0;
            var horiYs = new List<double>();
            var vertXs = new List<double>();

            using (var tr = _db.TransactionManager.StartTransaction())
            {
                var btbl = (BlockTable)tr.GetObject(_db.BlockTableId, OpenMode.ForRead);
                var btr = (BlockTableRecord)tr.GetObject(btbl[BlockTableRecord.ModelSpace], OpenMode.ForRead);

                foreach (ObjectId oid in btr)
                {
                    // Any other entity type is ignored.
                    var ent = tr.GetObject(oid, OpenMode.ForRead);
                    if (ent is Line line)
                    {
                        double x1 = line.StartPoint.X, x2 = line.EndPoint.X;
                        double y1 = line.StartPoint.Y, y2 = line.EndPoint.Y;
                        // Horizontal is tested first, so a segment under 1 unit in both directions
                        // counts as horizontal.
                        if (Math.Abs(y1 - y2) < 1)
                        {
                            if (Math.Min(x1, x2) <= x + 1 && Math.Max(x1, x2) >= x - 1)
                                horiYs.Add(y1);
                        }
                        else if (Math.Abs(x1 - x2) < 1 &&
                            Math.Min(y1, y2) <= y + 1 && Math.Max(y1, y2) >= y - 1)
                            vertXs.Add(x1);
                    }
                    else if (ent is Polyline pl)
                    {
                        // An open polyline with n vertices has n-1 segments; a closed one has n.
                        for (int i = 0; i < (pl.Closed ? pl.NumberOfVertices : pl.NumberOfVertices - 1); i++)
                        {
                            var p1 = pl.GetPoint2dAt(i);
                            // The modulo closes the loop back to vertex 0, so the closing edge of
                            // a polyline marked Closed is tested too.
                            var p2 = pl.GetPoint2dAt((i + 1) % pl.NumberOfVertices);
                            if (Math.Abs(p1.Y - p2.Y) < 1)
                            {
                                if (Math.Min(p1.X, p2.X) <= x + 1 && Math.Max(p1.X, p2.X) >= x - 1)
                                    horiYs.Add(p1.Y);
                            }
                            else if (Math.Abs(p1.X - p2.X) < 1 &&
                                Math.Min(p1.Y, p2.Y) <= y + 1 && Math.Max(p1.Y, p2.Y) >= y - 1)
                                vertXs.Add(p1.X);
                        }
                    }
                }
            }

            // At least two lines in each direction are needed before any side can be found.
            if (horiYs.Count < 2 || vertXs.Count < 2) return false;

            horiYs.Sort(); vertXs.Sort();
            // After sorting, values within 1 unit collapse, so overlapping or repeated lines count
            // once.
            var uniqY = Uniq(horiYs);
            var uniqX = Uniq(vertXs);
            if (uniqY.Count < 2 || uniqX.Count < 2) return false;

            // Bottom becomes the highest line at or below y, top the lowest at or above it; left
            // and right work the same way in X.
            bottom = double.MinValue; top = double.MaxValue;
            foreach (var yy in uniqY)
            {
                if (yy <= y + 0.001 && yy > bottom) bottom = yy;
                if (yy >= y - 0.001 && yy < top) top = yy;
            }
            left = double.MinValue; right = double.MaxValue;
            foreach (var xx in uniqX)
            {
                if (xx <= x + 0.001 && xx > left) left = xx;
                if (xx >= x - 0.001 && xx < right) right = xx;
            }
            // A sentinel still unchanged means no line on that side of the cursor.
            if (bottom == double.MinValue || top == double.MaxValue ||
                left == double.MinValue || right == double.MaxValue)
                return false;
            // A cursor lying on a line gets it as both bottom and top, giving zero height, which
            // is rejected here.
            if (top - bottom < 1 || right - left < 1)
                return false;
            return true;
        }

        /// <summary>
        /// Needs sorted input and compares each value only with the last kept one: 0, 0.8, 1.6
        /// keeps 0 and 1.6.
        /// </summary>
        private List<double> Uniq(List<double> src)
        {
            var list = new List<double>();
            foreach (var v in src)
                if (list.Count == 0 || Math.Abs(list[list.Count - 1] - v) > 1)
                    list.Add(v);
            return list;
        }

        /// <summary>
        /// Any status but OK, such as Enter or Esc, yields the default.
        /// </summary>
        private double GetDouble(string msg, double def)
        {
            var opts = new PromptDoubleOptions(msg);
            opts.DefaultValue = def;
            opts.AllowNone = true;
            var r = _ed.GetDouble(opts);
            return r.Status == PromptStatus.OK ? r.Value : def;
        }

        /// <summary>
        /// Applies the LX_KJ layer config; with no entry the entity keeps database defaults. An
        /// empty layer name means layer "0", and colour and linetype scale are set only when
        /// positive, the scale also only when not 1.
        /// </summary>
        private void ApplyKjLayer(Entity ent, Transaction tr)
        {
            if (LXSettings.LayerConfigs == null || !LXSettings.LayerConfigs.ContainsKey("LX_KJ")) return;
            var cfg = LXSettings.LayerConfigs["LX_KJ"];
            if (cfg == null) return;
            if (!string.IsNullOrEmpty(cfg.LayerName))
                ent.LayerId = EnsureLayer(cfg.LayerName, tr);
            else
                ent.LayerId = EnsureLayer("0", tr);
            if (cfg.ColorIndex > 0) ent.ColorIndex = cfg.ColorIndex;
            if (!string.IsNullOrEmpty(cfg.LineType))
            {
                // Load first, then check again, because loading may fail quietly.
                EnsureLinetypeLoaded(cfg.LineType, tr);
                var ltt = (LinetypeTable)tr.GetObject(_db.LinetypeTableId, OpenMode.ForRead);
                if (ltt.Has(cfg.LineType))
                    ent.LinetypeId = ltt[cfg.LineType];
            }
            if (cfg.LineTypeScale != 1.0 && cfg.LineTypeScale > 0)
                ent.LinetypeScale = cfg.LineTypeScale;
        }

        /// <summary>
        /// Returns the existing layer id, or adds a layer with default properties, opening the
        /// table for write only while adding.
        /// </summary>
        private ObjectId EnsureLayer(string layerName, Transaction tr)
        {
            var lt = (LayerTable)tr.GetObject(_db.LayerTableId, OpenMode.ForRead);
            if (lt.Has(layerName)) return lt[layerName];
            lt.UpgradeOpen();
            var ltr = new LayerTableRecord { Name = layerName };
            var id = lt.Add(ltr);
            tr.AddNewlyCreatedDBObject(ltr, true);
            lt.DowngradeOpen();
            return id;
        }

        /// <summary>
        /// ByLayer, ByBlock and Continuous are skipped. Other names are looked up in acadiso.lin,
        /// then acad.lin, through the host file search.
        /// </summary>
        private void EnsureLinetypeLoaded(string ltName, Transaction tr)
        {
            if (string.IsNullOrEmpty(ltName) || ltName.Equals("ByLayer", StringComparison.OrdinalIgnoreCase) ||
                ltName.Equals("ByBlock", StringComparison.OrdinalIgnoreCase) ||
                ltName.Equals("Continuous", StringComparison.OrdinalIgnoreCase)) return;
            var ltt = (LinetypeTable)tr.GetObject(_db.LinetypeTableId, OpenMode.ForRead);
            if (ltt.Has(ltName)) return;
            ltt.UpgradeOpen();
            try
            {
                string path = Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.Current.FindFile(
                    "acadiso.lin", _db, FindFileHint.Default);
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                    path = Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.Current.FindFile(
                        "acad.lin", _db, FindFileHint.Default);
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                    _db.LoadLineTypeFile(ltName, path);
            }
            catch { }
            ltt.DowngradeOpen();
        }
    }
}
