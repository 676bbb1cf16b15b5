/*
 * Implements the AutoCAD command LX_HTJ. The command takes two horizontal and two vertical LINE
 * entities picked by the user and, in their place, draws the segments of a template DWG chosen in
 * a dialog. ClassifySelectedLines finds the picked lines' bounding box, their crossing point and
 * which way the box extends from it. ReplaceFromTemplate then reads the template through
 * ReadTemplate and FindTemplateCorner, translates and mirrors each template segment so the
 * template corner lands on the user corner, and erases the picked lines. The active document,
 * database and editor live in static fields that HaiTangJiao sets first, so every helper depends
 * on that command having run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Document = Autodesk.AutoCAD.ApplicationServices.Document;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace TORLERO;

public class HTJCommands
{
    /// <summary>
    /// Shared per-command state, overwritten at the start of each LX_HTJ run and read by all the
    /// helper methods below.
    /// </summary>
    private static Document _doc;
    private static Database _db;
    private static Editor _ed;
    /// <summary>
    /// Resolved once, by a static initializer; if neither candidate folder exists, the exception
    /// surfaces as a TypeInitializationException when the class is first used.
    /// </summary>
    private static string PluginDir = GetPluginDir();

    /// <summary>
    /// Returns the first of two folders that holds a craft subfolder: the folder of the running
    /// assembly, then the per-user ApplicationPlugins bundle folder. The exception message lists
    /// both paths checked.
    /// </summary>
    private static string GetPluginDir()
    {
        string runtimeDir = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
        if (System.IO.Directory.Exists(System.IO.Path.Combine(runtimeDir, "craft")))
            return runtimeDir;

        string bundleDir = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Autodesk", "ApplicationPlugins", "TORLERO.bundle");
        if (System.IO.Directory.Exists(System.IO.Path.Combine(bundleDir, "craft")))
            return bundleDir;

        throw new System.IO.DirectoryNotFoundException(
            "craft 目录不存在。已检查:\n  - " + runtimeDir + @"\craft" +
            "\n  - " + bundleDir + @"\craft");
    }

    [CommandMethod("LX_HTJ")]
    public void HaiTangJiao()
    {
        _doc = Application.DocumentManager.MdiActiveDocument;
        _db = _doc.Database;
        _ed = _doc.Editor;

        // Stops silently when the authorization check returns false.
        if (!CabinetBuilder.CheckAuth(_ed)) return;

        // 区域框选 → LINE
        var opt = new PromptSelectionOptions();
        opt.MessageForAdding = "\n框选4条板边线(2水平+2垂直): ";
        // DXF group code 0 is the entity type, so only LINE entities can be picked.
        var flt = new SelectionFilter(new[] { new TypedValue(0, "LINE") });
        var res = _ed.GetSelection(opt, flt);
        if (res.Status != PromptStatus.OK) return;

        var ids = res.Value.GetObjectIds();
        // Returns false after printing its own message, so nothing is changed in the drawing.
        if (!ClassifySelectedLines(ids, out var uMinX, out var uMinY, out var uMaxX, out var uMaxY,
                out var udx, out var udy, out var cornerX, out var cornerY))
        {
            return;
        }

        // The dialog is given the plugin folder and disposed when the method ends; SelectedDwgPath
        // is used only after an OK result.
        using var dlg = new HTJForm(PluginDir);
        if (dlg.ShowDialog() != DialogResult.OK) return;

        _ed.WriteMessage($"\n[DEBUG] 选中样式: {System.IO.Path.GetFileNameWithoutExtension(dlg.SelectedDwgPath)}");
        ReplaceFromTemplate(uMinX, uMinY, uMaxX, uMaxY, dlg.SelectedDwgPath,
            udx, udy, cornerX, cornerY, ids);
    }

    /// <summary>
    /// Read-only pass over the picked lines. It sorts them into horizontal and vertical, computes
    /// the user bounding box, picks the crossing point used as the corner, and sets udx/udy to +1
    /// when the corner lies nearer the minimum X/Y side of the box, else -1.
    /// </summary>
    private bool ClassifySelectedLines(ObjectId[] ids, out double uMinX, out double uMinY,
        out double uMaxX, out double uMaxY, out int udx, out int udy,
        out double cornerX, out double cornerY)
    {
        uMinX = uMinY = uMaxX = uMaxY = 0;
        udx = 1; udy = 1; cornerX = 0; cornerY = 0;

        using var tr = _db.TransactionManager.StartTransaction();
        var hLines = new List<(double y, double minX, double maxX, double len,
            Point3d p1, Point3d p2)>();
        var vLines = new List<(double x, double minY, double maxY, double len,
            Point3d p1, Point3d p2)>();

        foreach (var id in ids)
        {
            if (!(tr.GetObject(id, OpenMode.ForRead) is Line ln)) continue;
            var sp = ln.StartPoint;
            var ep = ln.EndPoint;
            // A line counts as horizontal or vertical when its end coordinates differ by less than
            // 0.01; sloped lines go into neither list and so make the count check below fail only
            // by omission.
            if (Math.Abs(sp.Y - ep.Y) < 0.01)
            {
                double y = (sp.Y + ep.Y) / 2;
                double mn = Math.Min(sp.X, ep.X);
                double mx = Math.Max(sp.X, ep.X);
                hLines.Add((y, mn, mx, mx - mn, sp, ep));
            }
            else if (Math.Abs(sp.X - ep.X) < 0.01)
            {
                double x = (sp.X + ep.X) / 2;
                double mn = Math.Min(sp.Y, ep.Y);
                double mx = Math.Max(sp.Y, ep.Y);
                vLines.Add((x, mn, mx, mx - mn, sp, ep));
            }
        }

        // Exactly two of each is required; extra or missing lines abort the command with the
        // counts printed.
        if (hLines.Count != 2 || vLines.Count != 2)
        {
            _ed.WriteMessage($"\n需恰好2水平+2垂直线，当前水平={hLines.Count} 垂直={vLines.Count}（共选中{ids.Length}条线）");
            tr.Commit(); return false;
        }

        // 用户BBox
        uMinX = double.MaxValue; uMinY = double.MaxValue;
        uMaxX = double.MinValue; uMaxY = double.MinValue;
        // The box covers both ends of every line, so lines overshooting the crossing widen it.
        foreach (var h in hLines)
        {
            uMinX = Math.Min(uMinX, h.minX); uMinX = Math.Min(uMinX, h.maxX);
            uMaxX = Math.Max(uMaxX, h.minX); uMaxX = Math.Max(uMaxX, h.maxX);
            uMinY = Math.Min(uMinY, h.y); uMaxY = Math.Max(uMaxY, h.y);
        }
        foreach (var v in vLines)
        {
            uMinX = Math.Min(uMinX, v.x); uMaxX = Math.Max(uMaxX, v.x);
            uMinY = Math.Min(uMinY, v.minY); uMinY = Math.Min(uMinY, v.maxY);
            uMaxY = Math.Max(uMaxY, v.minY); uMaxY = Math.Max(uMaxY, v.maxY);
        }

        // 碰角优先算法：HV交点
        double bestProduct = -1;
        double bestMinGap = -1;
        // For each of the four horizontal/vertical pairs, hDist is how far the vertical line's X
        // sits from the nearer end of the horizontal line, and vDist the same for Y. Example: H
        // from x 0 to 100 at y 0 and V at x 10 from y -5 to 200 give hDist = min(10, 90) = 10,
        // vDist = min(5, 195) = 5 and product 50. The pair with the largest product, both
        // distances above 0.1, becomes the corner.
        for (int h = 0; h < 2; h++)
        {
            for (int v = 0; v < 2; v++)
            {
                double vx = vLines[v].x;
                double hy = hLines[h].y;
                double hDist = Math.Min(
                    Math.Abs(vx - hLines[h].minX), Math.Abs(vx - hLines[h].maxX));
                double vDist = Math.Min(
                    Math.Abs(hy - vLines[v].minY), Math.Abs(hy - vLines[v].maxY));
                bool hOver = hDist > 0.1;
                bool vOver = vDist > 0.1;

                if (hOver && vOver)
                {
                    double product = hDist * vDist;
                    if (product > bestProduct)
                    {
                        bestProduct = product;
                        cornerX = vx;
                        cornerY = hy;
                    }
                }
                // Tracks the best pair by the smaller of its two distances, used only by the
                // fallback below.
                double minGap = Math.Min(hDist, vDist);
                if (minGap > bestMinGap) bestMinGap = minGap;
            }
        }

        // bestProduct stays -1 when no pair has both distances above 0.1.
        if (bestProduct < 0)
        {
            if (bestMinGap > 0)
            {
                _ed.WriteMessage($"\n[INFO] 线未延申出碰角(<{0.1}mm)，用最近似交点");
                // Fallback: picks the pair whose smaller distance is largest; ties keep the first
                // pair found.
                double best = -1;
                for (int h = 0; h < 2; h++)
                {
                    for (int v = 0; v < 2; v++)
                    {
                        double vx = vLines[v].x;
                        double hy = hLines[h].y;
                        double hDist = Math.Min(
                            Math.Abs(vx - hLines[h].minX), Math.Abs(vx - hLines[h].maxX));
                        double vDist = Math.Min(
                            Math.Abs(hy - vLines[v].minY), Math.Abs(hy - vLines[v].maxY));
                        double gap = Math.Min(hDist, vDist);
                        if (gap > best)
                        {
                            best = gap;
                            cornerX = vx;
                            cornerY = hy;
                        }
                    }
                }
            }
            else
            {
                _ed.WriteMessage("\n[WARN] 无法自动判断碰角方向，默认左下角");
                // Every pair had zero distance, so the corner defaults to the box's minimum X and
                // Y.
                cornerX = uMinX; cornerY = uMinY;
            }
        }

        // Example: box X from 0 to 100 with corner X 10 gives |10| < |90|, so udx = 1; a corner
        // exactly in the middle gives -1.
        udx = Math.Abs(cornerX - uMinX) < Math.Abs(cornerX - uMaxX) ? 1 : -1;
        udy = Math.Abs(cornerY - uMinY) < Math.Abs(cornerY - uMaxY) ? 1 : -1;

        _ed.WriteMessage($"\n[DEBUG] 用户BBox X[{uMinX:F4},{uMaxX:F4}] Y[{uMinY:F4},{uMaxY:F4}] 碰角=({cornerX:F4},{cornerY:F4}) udx={udx} udy={udy}");

        tr.Commit();
        return true;
    }

    /// <summary>
    /// Reads the template, writes its segments into the current space mapped onto the user corner,
    /// edits and then erases the picked lines, all inside one transaction. If ReadTemplate returns
    /// false, the method returns before any change and the uncommitted transaction is discarded on
    /// dispose.
    /// </summary>
    private void ReplaceFromTemplate(double uMinX, double uMinY, double uMaxX, double uMaxY,
        string templatePath, int udx, int udy,
        double cornerX, double cornerY, ObjectId[] lineIds)
    {
        // On failure the error is printed and the transaction is aborted, so nothing appended or
        // edited before the exception stays in the drawing.
        using var tr = _db.TransactionManager.StartTransaction();
        try
        {
            // 读模板
            if (!ReadTemplate(templatePath,
                    out var detailLines, out var tCr, out var tDx, out var tDy)) { return; }

            // 从模板 detailLines 算 tBBox
            double tMinX = double.MaxValue, tMinY = double.MaxValue;
            double tMaxX = double.MinValue, tMaxY = double.MinValue;
            // The template box is taken over all segment ends and is the reference for the
            // boundary snapping below.
            foreach (var (p1, p2) in detailLines)
            {
                tMinX = Math.Min(tMinX, Math.Min(p1.X, p2.X));
                tMaxX = Math.Max(tMaxX, Math.Max(p1.X, p2.X));
                tMinY = Math.Min(tMinY, Math.Min(p1.Y, p2.Y));
                tMaxY = Math.Max(tMaxY, Math.Max(p1.Y, p2.Y));
            }

            // 用户/模板 象限对齐检查（对角=方向一致，反向）
            bool userRight = udx > 0;
            bool userTop = udy > 0;
            bool tplRight = tDx < 0;    // 模板碰角用tDx(R侧方向)
            bool tplTop = tDy > 0;      // 模板碰角用tDy(T侧方向)
            // These two tests reduce to dx = udx * tDx and dy = udy * tDy: dx is -1 (mirror in X)
            // only when the user box and the template extend in opposite X directions from their
            // corners. Example: udx = 1, tDx = -1 makes both flags true, giving dx = -1.
            int dx = (tplRight == userRight) ? -1 : 1;
            int dy = (tplTop == userTop) ? 1 : -1;

            var cr = new Point3d(cornerX, cornerY, 0);
            _ed.WriteMessage($"\n[DEBUG] userBBox X[{uMinX:F4},{uMaxX:F4}] Y[{uMinY:F4},{uMaxY:F4}] udx={udx} udy={udy}");
            _ed.WriteMessage($"\n[DEBUG] tBBox X[{tMinX:F4},{tMaxX:F4}] Y[{tMinY:F4},{tMaxY:F4}] tDx={tDx} tDy={tDy}");
            _ed.WriteMessage($"\n[DEBUG] cr=({cr.X:F4},{cr.Y:F4}) dx={dx} dy={dy}");

            // 明细线端点在模板边界上的吸附到用户框边界，其余按碰角映射
            var destSpace = (BlockTableRecord)tr.GetObject(
                _db.CurrentSpaceId, OpenMode.ForWrite);

            // An end lying on the template box edge (within 0.01) snaps to the matching user box
            // edge, which stretches the template to the user size. Any other end is translated and
            // mirrored about the corner. Example: tCr (0,0), end (5,3), cr (100,200), dx = -1, dy
            // = 1 gives (95,203).
            foreach (var (p1, p2) in detailLines)
            {
                double nx1 = IsBoundaryX(p1, tMinX, tMaxX, 0.01)
                    ? SnapX(p1.X, tMinX, tMaxX, uMinX, uMaxX, dx) : cr.X + dx * (p1.X - tCr.X);
                double ny1 = IsBoundaryY(p1, tMinY, tMaxY, 0.01)
                    ? SnapY(p1.Y, tMinY, tMaxY, uMinY, uMaxY, dy) : cr.Y + dy * (p1.Y - tCr.Y);
                double nx2 = IsBoundaryX(p2, tMinX, tMaxX, 0.01)
                    ? SnapX(p2.X, tMinX, tMaxX, uMinX, uMaxX, dx) : cr.X + dx * (p2.X - tCr.X);
                double ny2 = IsBoundaryY(p2, tMinY, tMaxY, 0.01)
                    ? SnapY(p2.Y, tMinY, tMaxY, uMinY, uMaxY, dy) : cr.Y + dy * (p2.Y - tCr.Y);

                var np1 = new Point3d(nx1, ny1, 0);
                var np2 = new Point3d(nx2, ny2, 0);
                var ln = new Line(np1, np2);
                destSpace.AppendEntity(ln);
                tr.AddNewlyCreatedDBObject(ln, true);
            }

            // 修延伸线到新明细
            double trimX = udx > 0 ? (tCr.X - tMinX) : (tMaxX - tCr.X);
            double trimY = udy > 0 ? (tCr.Y - tMinY) : (tMaxY - tCr.Y);
            // Offsets are the template corner's distance to its box edge on the side selected by
            // udx/udy. Example: udx = 1, tCr.X = 20, tMinX = 0 give trimX = 20, and cr.X = 100
            // gives targetHX = 120.
            double targetHX = cr.X + udx * trimX;
            double targetVY = cr.Y + udy * trimY;
            _ed.WriteMessage($"\n[DEBUG] trimX={trimX:F4} trimY={trimY:F4} targetHX={targetHX:F4} targetVY={targetVY:F4}");

            // Each picked line moves only the end nearer the corner to the target coordinate; the
            // far end stays put.
            foreach (var id in lineIds)
            {
                if (!(tr.GetObject(id, OpenMode.ForWrite) is Line ln)) continue;
                var p1 = ln.StartPoint;
                var p2 = ln.EndPoint;
                if (Math.Abs(p1.Y - p2.Y) < 0.01)
                {
                    if (Math.Abs(p1.X - cr.X) < Math.Abs(p2.X - cr.X))
                        ln.StartPoint = new Point3d(targetHX, p1.Y, 0);
                    else
                        ln.EndPoint = new Point3d(targetHX, p2.Y, 0);
                    _ed.WriteMessage($"\n[DEBUG]   H线 {Math.Min(p1.X, p2.X):F4}→{targetHX:F4}");
                }
                else if (Math.Abs(p1.X - p2.X) < 0.01)
                {
                    if (Math.Abs(p1.Y - cr.Y) < Math.Abs(p2.Y - cr.Y))
                        ln.StartPoint = new Point3d(p1.X, targetVY, 0);
                    else
                        ln.EndPoint = new Point3d(p2.X, targetVY, 0);
                    _ed.WriteMessage($"\n[DEBUG]   V线 {Math.Min(p1.Y, p2.Y):F4}→{targetVY:F4}");
                }
            }

            // 删旧线
            foreach (var id in lineIds)
                tr.GetObject(id, OpenMode.ForWrite).Erase();

            tr.Commit();
            _ed.WriteMessage($"\n{System.IO.Path.GetFileNameWithoutExtension(templatePath)} 完成");
        }
        catch (System.Exception ex)
        {
            _ed.WriteMessage("\n替换失败: " + ex.Message);
            tr.Abort();
        }
    }

    /// <summary>
    /// True when the point lies within tol of either vertical edge of the template box.
    /// </summary>
    private static bool IsBoundaryX(Point3d pt, double tMinX, double tMaxX, double tol)
        => Math.Abs(pt.X - tMinX) < tol || Math.Abs(pt.X - tMaxX) < tol;
    private static bool IsBoundaryY(Point3d pt, double tMinY, double tMaxY, double tol)
        => Math.Abs(pt.Y - tMinY) < tol || Math.Abs(pt.Y - tMaxY) < tol;
    /// <summary>
    /// Callers use this only for ends already on a box edge, so an end not at tMin is treated as at
    /// tMax. With dx &gt;= 0, tMin maps to uMin and tMax to uMax; with dx = -1 the two swap,
    /// matching the mirror.
    /// </summary>
    private static double SnapX(double sX, double tMin, double tMax,
        double uMin, double uMax, int dx)
    {
        return Math.Abs(sX - tMin) < 0.01
            ? (dx >= 0 ? uMin : uMax)
            : (dx >= 0 ? uMax : uMin);
    }
    private static double SnapY(double sY, double tMin, double tMax,
        double uMin, double uMax, int dy)
    {
        return Math.Abs(sY - tMin) < 0.01
            ? (dy >= 0 ? uMin : uMax)
            : (dy >= 0 ? uMax : uMin);
    }

    /// <summary>读模板DWG，返回直线和多段线的明细线段</summary>
    private bool ReadTemplate(string dwgPath,
        out List<(Point3d, Point3d)> detailLines,
        out Point3d tCr, out int tDx, out int tDy)
    {
        // Loads the template into a side database. LINE and lightweight polyline entities in model
        // space supply straight segments, and a POINT, if present, supplies the corner. Returns
        // false when there are no LINE or polyline entities, no corner can be found, or no
        // segments result. tDx/tDy then give the directions of the corner's longest horizontal and
        // vertical arms.
        detailLines = new();
        tCr = Point3d.Origin;
        tDx = 1; tDy = 1;

        var allVertices = new List<Point3d>();
        Point3d? posFromPoint = null;   // POINT 实体作为碰角
        int countLines = 0, countPoly = 0;

        // A database with no default drawing and no document attached, disposed when the method
        // returns; the Point3d values copied out stay valid because Point3d is a value type.
        using var tempDb = new Database(false, true);
        tempDb.ReadDwgFile(dwgPath, FileOpenMode.OpenForReadAndAllShare, false, null);

        using var tr = tempDb.TransactionManager.StartTransaction();
        var bt = (BlockTable)tr.GetObject(tempDb.BlockTableId, OpenMode.ForRead);
        var space = (BlockTableRecord)tr.GetObject(
            bt[BlockTableRecord.ModelSpace], OpenMode.ForRead);

        foreach (ObjectId entId in space)
        {
            // Non-LINE entities get two more type checks. Anything that is not a LINE, polyline or
            // point is skipped.
            if (!(tr.GetObject(entId, OpenMode.ForRead) is Line ln))
            {
                // 也检查多段线（有些模板全用多段线）
                if (tr.GetObject(entId, OpenMode.ForRead) is Polyline pl)
                {
                    countPoly++;
                    // Each pair of consecutive vertices becomes one straight segment, and a closed
                    // polyline adds the segment from the last vertex back to the first. Bulge values
                    // are not read.
                    for (int i = 0; i < (pl.Closed ? pl.NumberOfVertices : pl.NumberOfVertices - 1); i++)
                    {
                        var p1 = pl.GetPoint3dAt(i);
                        var p2 = pl.GetPoint3dAt((i + 1) % pl.NumberOfVertices);
                        detailLines.Add((p1, p2));
                        allVertices.Add(p1);
                        allVertices.Add(p2);
                    }
                    continue;
                }
                // POINT 实体 = 碰角标记
                if (tr.GetObject(entId, OpenMode.ForRead) is DBPoint dbPt)
                {
                    // With several POINT entities the last one iterated wins.
                    posFromPoint = dbPt.Position;
                }
                continue;
            }
            detailLines.Add((ln.StartPoint, ln.EndPoint));
            allVertices.Add(ln.StartPoint);
            allVertices.Add(ln.EndPoint);
            countLines++;
        }

        _ed.WriteMessage($"\n[DEBUG] ReadTemplate LINE={countLines} Polyline={countPoly} POINT={(posFromPoint.HasValue ? posFromPoint.Value.ToString() : "无")}");
        tr.Commit();

        // Segment count is not checked here, so a polyline that yields no segments passes this
        // test and fails at the final return.
        if (countLines + countPoly == 0) return false;

        // POINT 直接当碰角
        if (posFromPoint.HasValue)
        {
            tCr = posFromPoint.Value;
            _ed.WriteMessage($"\n[DEBUG] ReadTemplate 用POINT作为碰角 tCr=({tCr.X:F4},{tCr.Y:F4})");
        }
        else if (!FindTemplateCorner(allVertices, detailLines, out tCr))
        {
            _ed.WriteMessage("\n[DEBUG] ReadTemplate 未找到碰角");
            return false;
        }

        // 碰角方向判断：找过碰角的线上离碰角最远的一侧，即 tDx/tDy
        double maxDistH = double.MinValue;
        double maxDistV = double.MinValue;
        // Only horizontal lines through tCr whose span contains it (within 0.01) are measured. The
        // longer side from tCr sets tDx, +1 for right; on equal lengths the right side is kept.
        // With no such line, tDx stays 1. Vertical lines set tDy the same way.
        foreach (var (sp, ep) in detailLines)
        {
            if (Math.Abs(sp.Y - ep.Y) < 0.01 && Math.Abs(sp.Y - tCr.Y) < 0.01)
            {
                double mn = Math.Min(sp.X, ep.X), mx = Math.Max(sp.X, ep.X);
                if (tCr.X >= mn - 0.01 && tCr.X <= mx + 0.01)
                {
                    double dRight = mx - tCr.X;
                    double dLeft = tCr.X - mn;
                    if (dRight > maxDistH) { maxDistH = dRight; tDx = 1; }
                    if (dLeft > maxDistH) { maxDistH = dLeft; tDx = -1; }
                }
            }
            else if (Math.Abs(sp.X - ep.X) < 0.01 && Math.Abs(sp.X - tCr.X) < 0.01)
            {
                double mn = Math.Min(sp.Y, ep.Y), mx = Math.Max(sp.Y, ep.Y);
                if (tCr.Y >= mn - 0.01 && tCr.Y <= mx + 0.01)
                {
                    double dTop = mx - tCr.Y;
                    double dBottom = tCr.Y - mn;
                    if (dTop > maxDistV) { maxDistV = dTop; tDy = 1; }
                    if (dBottom > maxDistV) { maxDistV = dBottom; tDy = -1; }
                }
            }
        }

        _ed.WriteMessage($"\n[DEBUG] ReadTemplate tCr=({tCr.X:F4},{tCr.Y:F4}) tDx={tDx} tDy={tDy} detailLines={detailLines.Count}");
        return detailLines.Count > 0;
    }

    /// <summary>找碰角：最长的水平线与垂直线的交点</summary>
    private bool FindTemplateCorner(
        List<Point3d> vertices, List<(Point3d, Point3d)> lines, out Point3d corner)
    {
        // Takes the longest horizontal and vertical lines and returns the best point where they
        // cross, first strictly and then within 10 units. The vertices list is not read.
        corner = Point3d.Origin;
        // 找所有水平线和垂直线
        var hLines = new List<(double y, double minX, double maxX, double len)>();
        var vLines = new List<(double x, double minY, double maxY, double len)>();

        foreach (var (sp, ep) in lines)
        {
            if (Math.Abs(sp.Y - ep.Y) < 0.01)
            {
                double y = (sp.Y + ep.Y) / 2;
                double mn = Math.Min(sp.X, ep.X), mx = Math.Max(sp.X, ep.X);
                hLines.Add((y, mn, mx, mx - mn));
            }
            else if (Math.Abs(sp.X - ep.X) < 0.01)
            {
                double x = (sp.X + ep.X) / 2;
                double mn = Math.Min(sp.Y, ep.Y), mx = Math.Max(sp.Y, ep.Y);
                vLines.Add((x, mn, mx, mx - mn));
            }
        }

        // At least two horizontal and two vertical lines are needed, even though only one crossing
        // is returned.
        if (hLines.Count < 2 || vLines.Count < 2) return false;

        // 同一位置只留最长的一条，再取最长的2条水平线和2条垂直线，找它们的交点
        var topH = hLines.GroupBy(h => Math.Round(h.y, 1))
            .Select(g => g.OrderByDescending(h => h.len).First())
            .OrderByDescending(h => h.len).Take(2).ToList();
        // Lines whose positions round to the same 0.1 count as one position, represented by its
        // longest member. Only the two longest positions in each direction are kept, which limits
        // the crossings to four.
        var topV = vLines.GroupBy(v => Math.Round(v.x, 1))
            .Select(g => g.OrderByDescending(v => v.len).First())
            .OrderByDescending(v => v.len).Take(2).ToList();

        // 2条水平线 × 2条垂直线 = 最多4个交点，选落在线上且线长之和最大的那个
        (Point3d pt, double score)? best = null;
        // A crossing counts only when it lies within 0.01 of both spans; the score is the sum of
        // the two lengths. Example: H from x 0 to 500 at y 0 and V from y 0 to 300 at x 0 cross at
        // (0,0) with score 800.
        foreach (var hl in topH)
        {
            foreach (var vl in topV)
            {
                var pt = new Point3d(vl.x, hl.y, 0);
                if (pt.X >= hl.minX - 0.01 && pt.X <= hl.maxX + 0.01 &&
                    pt.Y >= vl.minY - 0.01 && pt.Y <= vl.maxY + 0.01)
                {
                    double score = hl.len + vl.len;
                    if (!best.HasValue || score > best.Value.score)
                        best = (pt, score);
                }
            }
        }
        if (best.HasValue) { corner = best.Value.pt; return true; }

        // 交叉豁免：如果严格交点找不到，放宽到10mm找最佳
        foreach (var hl in topH)
        {
            foreach (var vl in topV)
            {
                var pt = new Point3d(vl.x, hl.y, 0);
                // The gap is zero inside a span, or the distance to the nearer end otherwise.
                // Pairs with either gap over 10 are skipped, and the remaining pairs are again
                // ranked by summed length.
                double distX = pt.X < hl.minX - 0.01 || pt.X > hl.maxX + 0.01
                    ? Math.Min(Math.Abs(pt.X - hl.minX), Math.Abs(pt.X - hl.maxX)) : 0;
                double distY = pt.Y < vl.minY - 0.01 || pt.Y > vl.maxY + 0.01
                    ? Math.Min(Math.Abs(pt.Y - vl.minY), Math.Abs(pt.Y - vl.maxY)) : 0;
                if (distX > 10 || distY > 10) continue; // 10mm外不算
                double score = hl.len + vl.len;
                if (!best.HasValue || score > best.Value.score)
                    best = (pt, score);
            }
        }
        if (best.HasValue) { corner = best.Value.pt; return true; }

        return false;
    }

    /// <summary>
    /// True when both X and Y differ by less than 0.01; Z is ignored.
    /// </summary>
    private bool IsNear(Point3d a, Point3d b) =>
        Math.Abs(a.X - b.X) < 0.01 && Math.Abs(a.Y - b.Y) < 0.01;
}
