/*
 * Collects drawing frames picked by the user in the active drawing and hands them, numbered, to a
 * modeless batch-plot form. A frame can be a block reference (its full extents), a closed
 * four-vertex rectangular polyline, or four separate lines that meet at their ends; each becomes
 * an axis-aligned box that must pass size and aspect checks. The first text or mtext found inside
 * each box becomes its label. Nested and near-identical boxes are then dropped, and the rest are
 * ordered in rows from top to bottom and left to right with 1-based indices. MarkFrames draws a
 * magenta outline and that index into model space, and DeleteMarks erases those entities by id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.GraphicsInterface;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Polyline = Autodesk.AutoCAD.DatabaseServices.Polyline;

namespace TORLERO
{
    public class DYPLCommands
    {
        // ==================== LX_DYPL ====================
        [CommandMethod("LX_DYPL")]
        public void RunBatchPlot()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;
            // Returns without prompting when CabinetBuilder.CheckAuth reports false.
            if (!CabinetBuilder.CheckAuth(ed)) return;
            Database db = doc.Database;

            // Accepted frames in selection order; each one holds an axis-aligned box, plus the
            // label and index assigned later.
            List<FrameInfo> frames = new List<FrameInfo>();

            ed.WriteMessage("\n选择图框 — 可单点、可框选，反复追加（空格/回车确认）...");
            PromptSelectionOptions opts = new PromptSelectionOptions
            {
                MessageForAdding = "\n选择图框（单点/框选均可，空格/回车弹出窗口）: ",
                AllowDuplicates = false
            };
            PromptSelectionResult psr = ed.GetSelection(opts);
            // Cancel exits quietly, while any other non-OK status, such as an empty selection,
            // gets the "no valid frame" message.
            if (psr.Status == PromptStatus.Cancel)
            {
                ed.WriteMessage("\n已退出。");
                return;
            }
            if (psr.Status != PromptStatus.OK)
            {
                ed.WriteMessage("\n未检测到有效图框。请确保图框是闭合矩形块或多段线。");
                return;
            }

            // Ids already used up by a frame: the frame's own id once accepted, plus the sibling
            // edges of a four-line frame, so selecting all four edges yields one frame and not
            // four attempts.
            HashSet<ObjectId> processedIds = new HashSet<ObjectId>();
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                ObjectId[] selectedIds = psr.Value.GetObjectIds();
                foreach (ObjectId id in selectedIds)
                {
                    if (processedIds.Contains(id)) continue;
                    // Only block references, lightweight and classic polylines and lines go
                    // further; everything else in the selection is ignored.
                    string entityType = id.ObjectClass.DxfName;
                    if (entityType != "INSERT" && entityType != "LWPOLYLINE"
                     && entityType != "POLYLINE" && entityType != "LINE") continue;

                    Entity ent = null;
                    // Ids that cannot be opened are skipped, not reported.
                    try { ent = tr.GetObject(id, OpenMode.ForRead) as Entity; }
                    catch { continue; }
                    if (ent == null) continue;

                    Extents3d ext = new Extents3d();
                    bool isValidFrame = false;

                    // INSERT图块引用的包围盒
                    BlockReference brRef = ent as BlockReference;
                    if (brRef != null)
                    {
                        // A block reference is accepted without any shape check; its extents cover
                        // all geometry in the block, so the whole title block defines the frame.
                        try { ext = brRef.GeometricExtents; isValidFrame = true; }
                        catch
                        {
                            try { ext = brRef.GeometricExtents; isValidFrame = true; } catch { }
                        }
                    }
                    // 矩形闭合多段线
                    else if (IsClosedRectanglePolyline(ent, out ext))
                    {
                        isValidFrame = true;
                    }
                    else if (ent is Line line)
                    {
                        try
                        {
                            Extents3d lineBounds = line.GeometricExtents;
                            // Widens the line's bounds by 100 drawing units on each side, so the
                            // crossing window catches the edges that touch the clicked line's
                            // ends.
                            Point3d windowMin = new Point3d(lineBounds.MinPoint.X - 100, lineBounds.MinPoint.Y - 100, 0);
                            Point3d windowMax = new Point3d(lineBounds.MaxPoint.X + 100, lineBounds.MaxPoint.Y + 100, 0);
                            PromptSelectionResult nearSel = ed.SelectCrossingWindow(windowMin, windowMax);
                            if (nearSel.Status == PromptStatus.OK)
                            {
                                List<Line> windowLines = new List<Line>();
                                foreach (SelectedObject so in nearSel.Value)
                                {
                                    // The clicked line is left out here and appended last, so
                                    // Take(2) below picks the two neighbouring edges and not the
                                    // clicked one.
                                    if (so.ObjectId == id) continue;
                                    Line wl = tr.GetObject(so.ObjectId, OpenMode.ForRead) as Line;
                                    if (wl != null) windowLines.Add(wl);
                                }
                                windowLines.Add(line);
                                // The window reaches only the two edges that meet the clicked
                                // line; a second window around their far ends adds the edge across
                                // the frame.
                                if (windowLines.Count == 3)
                                {
                                    Point3d mid = line.StartPoint + (line.EndPoint - line.StartPoint) * 0.5;
                                    // For each neighbour, takes the end farther from the clicked
                                    // line's midpoint. Example: clicked edge (0,0)-(1000,0) has
                                    // mid (500,0); the side edges give far ends (0,700) and
                                    // (1000,700), so the second window is (-100,600)-(1100,800)
                                    // and catches the top edge.
                                    Point3d[] ends = windowLines.Take(2).Select(wl => wl.StartPoint.DistanceTo(mid) > wl.EndPoint.DistanceTo(mid) ? wl.StartPoint : wl.EndPoint).ToArray();
                                    PromptSelectionResult farSel = ed.SelectCrossingWindow(
                                        new Point3d(Math.Min(ends[0].X, ends[1].X) - 100, Math.Min(ends[0].Y, ends[1].Y) - 100, 0),
                                        new Point3d(Math.Max(ends[0].X, ends[1].X) + 100, Math.Max(ends[0].Y, ends[1].Y) + 100, 0));
                                    if (farSel.Status == PromptStatus.OK)
                                        foreach (SelectedObject so in farSel.Value)
                                            if (!windowLines.Any(wl => wl.ObjectId == so.ObjectId) && tr.GetObject(so.ObjectId, OpenMode.ForRead) is Line fl) windowLines.Add(fl);
                                }
                                // Non-line entities in the windows are dropped by the cast, so
                                // only lines count, and the list must hold exactly four; any extra
                                // line near the frame makes the check fail.
                                if (IsClosedBy4Lines(windowLines, out ext))
                                {
                                    isValidFrame = true;
                                    // Sibling edges are marked here even if the size checks below
                                    // reject the frame, while the clicked line is marked only once
                                    // a frame is actually added.
                                    foreach (Line wl in windowLines)
                                        if (wl.ObjectId != id) processedIds.Add(wl.ObjectId);
                                }
                            }
                        }
                        catch { }
                    }

                    if (isValidFrame)
                    {
                        double width = ext.MaxPoint.X - ext.MinPoint.X;
                        double height = ext.MaxPoint.Y - ext.MinPoint.Y;
                        // Each side must be at least 500 units. Example: a 2970 x 2100 box passes,
                        // with a ratio of about 1.41, inside the 0.15 to 6.0 range checked next.
                        if (width > 0 && height > 0 && width >= 500 && height >= 500 && width * height >= 40000)
                        {
                            double ratio = width / height;
                            if (ratio >= 0.15 && ratio <= 6.0)
                            {
                                bool isDup = false;
                                foreach (FrameInfo fi in frames)
                                {
                                    // A box whose lower-left corner and size both match an
                                    // accepted frame within 1 unit is a repeat, such as a block
                                    // and the polyline drawn over it, and is dropped.
                                    if (Math.Abs(fi.MinPt.X - ext.MinPoint.X) < 1.0
                                     && Math.Abs(fi.MinPt.Y - ext.MinPoint.Y) < 1.0
                                     && Math.Abs(fi.Width - width) < 1.0
                                     && Math.Abs(fi.Height - height) < 1.0)
                                    { isDup = true; break; }
                                }
                                if (!isDup)
                                {
                                    frames.Add(new FrameInfo(ext.MinPoint, ext.MaxPoint));
                                    processedIds.Add(id);
                                }
                            }
                        }
                    }
                }
                // Nothing is modified; committing just closes the read transaction.
                tr.Commit();
            }

            if (frames.Count == 0)
            {
                ed.WriteMessage("\n未检测到有效图框。请确保图框是闭合矩形块或多段线。");
                return;
            }

            // Find labels
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // Labels are looked up on the unpruned list, so each frame keeps the text found
                // inside its own box even if another frame is removed later.
                for (int i = 0; i < frames.Count; i++)
                {
                    Extents3d frameExt = new Extents3d(frames[i].MinPt, frames[i].MaxPt);
                    frames[i].Label = FindLabel(tr, db, frameExt);
                }
                tr.Commit();
            }

            // Containment runs before the near-duplicate pass, and sorting must come before
            // MarkFrames because it sets the SortIndex that the marks display.
            frames = RemoveContainedFrames(frames);
            frames = RemoveDuplicateFrames(frames);
            SortFrames(frames);
            // With 0.6 instead of the default 0.08, the index text is 60% of each frame's shorter
            // side. The returned ids are real model-space entities that stay in the drawing until
            // given to DeleteMarks.
            List<ObjectId> transientIds = MarkFrames(frames, 0.6);

            ed.WriteMessage($"\n共 {frames.Count} 个图框，打开设置窗口...");

            BatchPlotForm form = new BatchPlotForm(frames, transientIds);
            // The form is kept in the static ActiveInstance and shown modelessly, so the command
            // returns while the form stays open.
            BatchPlotForm.ActiveInstance = form;
            Autodesk.AutoCAD.ApplicationServices.Application.ShowModelessDialog(form);
        }

        // ==================== 矩形多段线检测 ====================
        private static bool IsClosedRectanglePolyline(Entity ent, out Extents3d ext)
        {
            // The out value stays an empty Extents3d whenever false is returned.
            ext = new Extents3d();
            if (ent is Polyline pl)
            {
                // Handles lightweight polylines; vertex bulges are not checked, only the four
                // vertex positions.
                if (!pl.Closed || pl.NumberOfVertices != 4) return false;
                if (!IsRectangular4Points(pl.GetPoint3dAt(0), pl.GetPoint3dAt(1), pl.GetPoint3dAt(2), pl.GetPoint3dAt(3)))
                    return false;
                ext = pl.GeometricExtents;
                return true;
            }
            // 3D polylines are read vertex by vertex; any other classic polyline kind falls
            // through to false.
            if (ent is Polyline3d pl3d)
            {
                if (!pl3d.Closed) return false;
                int count = 0;
                Point3d[] pts = new Point3d[4];
                foreach (ObjectId vid in pl3d)
                {
                    // A fifth vertex rejects the polyline at once, without reading the rest.
                    if (count >= 4) return false;
                    try
                    {
                        PolylineVertex3d vtx = vid.GetObject(OpenMode.ForRead) as PolylineVertex3d;
                        pts[count] = vtx.Position;
                    }
                    catch { return false; }
                    count++;
                }
                if (count != 4) return false;
                if (!IsRectangular4Points(pts[0], pts[1], pts[2], pts[3])) return false;
                ext = pl3d.GeometricExtents;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Tests the corners at p1, p2 and p3 for right angles; with three right angles the fourth
        /// corner follows.
        /// </summary>
        private static bool IsRectangular4Points(Point3d p0, Point3d p1, Point3d p2, Point3d p3)
        {
            double tolerance = 1e-6;
            // Edges are taken in vertex order, so the points must run around the rectangle and not
            // across it.
            Vector3d e1 = p1 - p0, e2 = p2 - p1, e3 = p3 - p2, e4 = p0 - p3;
            if (e1.Length < 1e-6 || e2.Length < 1e-6) return false;
            // The test is scale-free: |cos| of each corner angle must be below 1e-6. A zero-length
            // e3 or e4 makes both sides 0, and the strict "<" then rejects it. Rotated rectangles
            // pass, and callers then use their axis-aligned extents.
            return Math.Abs(e1.DotProduct(e2)) < tolerance * e1.Length * e2.Length
                && Math.Abs(e2.DotProduct(e3)) < tolerance * e2.Length * e3.Length
                && Math.Abs(e3.DotProduct(e4)) < tolerance * e3.Length * e4.Length;
        }

        private static bool IsClosedBy4Lines(List<Line> lines, out Extents3d ext)
        {
            ext = new Extents3d();
            // Needs exactly the four edges; the caller gathers them from the crossing windows.
            if (lines.Count != 4) return false;
            List<Point3d> allPoints = new List<Point3d>();
            foreach (Line line in lines) { allPoints.Add(line.StartPoint); allPoints.Add(line.EndPoint); }
            // Merges the eight endpoints that lie within 1e-6 of each other; the edges must meet
            // exactly at their ends, leaving four distinct corners.
            List<Point3d> uniquePoints = new List<Point3d>();
            foreach (Point3d p in allPoints)
            {
                bool isDup = false;
                foreach (Point3d up in uniquePoints) { if (p.DistanceTo(up) < 1e-6) { isDup = true; break; } }
                if (!isDup) uniquePoints.Add(p);
            }
            if (uniquePoints.Count != 4) return false;
            // Builds the bounding box of the four corners; Z is ignored and the result is
            // flattened to Z = 0.
            double minX = uniquePoints[0].X, minY = uniquePoints[0].Y;
            double maxX = minX, maxY = minY;
            foreach (Point3d p in uniquePoints)
            {
                if (p.X < minX) minX = p.X; if (p.X > maxX) maxX = p.X;
                if (p.Y < minY) minY = p.Y; if (p.Y > maxY) maxY = p.Y;
            }
            foreach (Line line in lines)
            {
                // Rejects the set if any endpoint shares no coordinate with the box edges (X at
                // minX or maxX, or Y at minY or maxY). Example: edges of (0,0)-(1000,700) give the
                // box (0,0)-(1000,700) and pass.
                if ((Math.Abs(line.StartPoint.X - minX) >= 1e-6 && Math.Abs(line.StartPoint.X - maxX) >= 1e-6
                  && Math.Abs(line.StartPoint.Y - minY) >= 1e-6 && Math.Abs(line.StartPoint.Y - maxY) >= 1e-6)
                 || (Math.Abs(line.EndPoint.X - minX) >= 1e-6 && Math.Abs(line.EndPoint.X - maxX) >= 1e-6
                  && Math.Abs(line.EndPoint.Y - minY) >= 1e-6 && Math.Abs(line.EndPoint.Y - maxY) >= 1e-6))
                    return false;
            }
            ext = new Extents3d(new Point3d(minX, minY, 0), new Point3d(maxX, maxY, 0));
            return true;
        }

        // ==================== 去掉被大框包含的小框 ====================
        private static List<FrameInfo> RemoveContainedFrames(List<FrameInfo> frames)
        {
            // Compares each frame with every other frame, O(n²), keeping the input order in the
            // result.
            List<FrameInfo> result = new List<FrameInfo>();
            double tol = 1.0;
            for (int i = 0; i < frames.Count; i++)
            {
                FrameInfo fi = frames[i];
                bool isContained = false;
                for (int j = 0; j < frames.Count; j++)
                {
                    if (i == j) continue;
                    FrameInfo outer = frames[j];
                    // A frame is dropped when another frame encloses it within 1 unit and differs
                    // in width or height by more than 1. Example: (100,100)-(2900,1900) inside
                    // (0,0)-(3000,2000) is removed. Two equal-sized boxes are both kept here and
                    // left to RemoveDuplicateFrames.
                    if (outer.MinPt.X - tol <= fi.MinPt.X && outer.MaxPt.X + tol >= fi.MaxPt.X
                     && outer.MinPt.Y - tol <= fi.MinPt.Y && outer.MaxPt.Y + tol >= fi.MaxPt.Y
                     && (Math.Abs(outer.Width - fi.Width) > tol || Math.Abs(outer.Height - fi.Height) > tol))
                    { isContained = true; break; }
                }
                if (!isContained) result.Add(fi);
            }
            return result;
        }

        // ==================== 查找图框范围内的文本标签 ====================
        private static string FindLabel(Transaction tr, Database db, Extents3d ext)
        {
            // An empty string means no text was found inside the window or the lookup failed;
            // every error is swallowed.
            string result = "";
            try
            {
                // Matches both single-line TEXT and MTEXT entities.
                SelectionFilter filter = new SelectionFilter(new[]
                {
                    new TypedValue((int)DxfCode.Operator, "<OR"),
                    new TypedValue((int)DxfCode.Start, "TEXT"),
                    new TypedValue((int)DxfCode.Start, "MTEXT"),
                    new TypedValue((int)DxfCode.Operator, "OR>")
                });
                // Only text lying entirely inside the frame's box is picked up, since this is a
                // window selection and not a crossing one.
                PromptSelectionResult psr = Application.DocumentManager.MdiActiveDocument.Editor.SelectWindow(ext.MinPoint, ext.MaxPoint, filter);
                if (psr.Status == PromptStatus.OK)
                {
                    // Takes the first non-empty string in selection order, so with several texts
                    // in a frame the label depends on that order.
                    foreach (SelectedObject so in psr.Value)
                    {
                        ObjectId id = so.ObjectId;
                        if (!id.IsValid) continue;
                        try
                        {
                            Entity ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                            DBText dbt = ent as DBText;
                            if (dbt != null)
                            {
                                string ts = dbt.TextString;
                                if (ts != null && ts.Length > 0) { result = ts; break; }
                            }
                            MText mt = ent as MText;
                            if (mt != null)
                            {
                                // MText.Text is the plain text without formatting codes, unlike
                                // Contents.
                                string c = mt.Text;
                                if (c != null && c.Length > 0) { result = c; break; }
                            }
                        }
                        catch { }
                    }
                }
            }
            catch { }
            return result;
        }

        private static List<FrameInfo> RemoveDuplicateFrames(List<FrameInfo> frames)
        {
            // Keeps the first frame of each group of near-duplicates, compared against frames
            // already kept.
            List<FrameInfo> result = new List<FrameInfo>();
            for (int i = 0; i < frames.Count; i++)
            {
                bool isDup = false;
                double curArea = frames[i].Width * frames[i].Height;
                double curDiag = Math.Sqrt(frames[i].Width * frames[i].Width + frames[i].Height * frames[i].Height);
                for (int j = 0; j < result.Count; j++)
                {
                    double resArea = result[j].Width * result[j].Height;
                    double areaDiff = Math.Abs(curArea - resArea);
                    double centerDist = frames[i].Center.DistanceTo(result[j].Center);
                    double minArea = Math.Min(curArea, resArea);
                    // The center distance allowed is 3% of the smaller diagonal, but at least 3
                    // units. Example: 3000 x 2000 has a diagonal of about 3605.6, giving about
                    // 108.2; a frame counts as a duplicate if its center is that close and its
                    // area differs by less than 5% of the smaller area.
                    double tolerance = Math.Max(Math.Min(curDiag, Math.Sqrt(result[j].Width * result[j].Width + result[j].Height * result[j].Height)) * 0.03, 3.0);
                    if (areaDiff < minArea * 0.05 && centerDist < tolerance)
                    { isDup = true; break; }
                }
                if (!isDup) result.Add(frames[i]);
            }
            return result;
        }

        // ==================== 排序：先上后下、再左后右 ====================
        private static void SortFrames(List<FrameInfo> frames)
        {
            if (frames.Count == 0) return;

            // The first pass orders by top edge, highest first, then by left edge, so the row
            // grouping below meets frames from the top down.
            frames.Sort((a, b) =>
            {
                int cmp = b.MaxPt.Y.CompareTo(a.MaxPt.Y);
                if (cmp != 0) return cmp;
                return a.MinPt.X.CompareTo(b.MinPt.X);
            });

            List<List<FrameInfo>> rows = new List<List<FrameInfo>>();
            List<FrameInfo> currentRow = new List<FrameInfo>();
            currentRow.Add(frames[0]);
            // Despite its name, rowTopY tracks the lowest bottom edge in the current row.
            double rowTopY = frames[0].MinPt.Y;

            for (int i = 1; i < frames.Count; i++)
            {
                // A frame starts a new row only if its top lies below every bottom edge in the
                // current row. Example: A (top 1000, bottom 0, x 0) and B (top 950, bottom -50, x
                // -2000) share a row, while C (top -100) starts a new one; the final order is B=1,
                // A=2, C=3.
                if (frames[i].MaxPt.Y < rowTopY)
                {
                    rows.Add(currentRow);
                    currentRow = new List<FrameInfo>();
                    rowTopY = frames[i].MinPt.Y;
                }
                else
                {
                    rowTopY = Math.Min(rowTopY, frames[i].MinPt.Y);
                }
                currentRow.Add(frames[i]);
            }
            rows.Add(currentRow);

            List<FrameInfo> sorted = new List<FrameInfo>();
            for (int r = 0; r < rows.Count; r++)
            {
                if (rows[r].Count > 1)
                    rows[r].Sort((a, b) => a.MinPt.X.CompareTo(b.MinPt.X));
                sorted.AddRange(rows[r]);
            }
            // Sorts in place, because the caller keeps using the same list instance.
            frames.Clear();
            frames.AddRange(sorted);
            // SortIndex is 1-based and is the number MarkFrames writes on each frame.
            for (int i = 0; i < frames.Count; i++)
                frames[i].SortIndex = i + 1;
        }

        // ==================== CAD 标记 ====================
        internal static List<ObjectId> MarkFrames(List<FrameInfo> frames, double markPercent = 0.08)
        {
            List<ObjectId> markIds = new List<ObjectId>();
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return markIds;
            Database db = doc.Database;
            // Locks the document so the database can be written, including when called from
            // outside a command, such as from a modeless form.
            using (DocumentLock docLock = doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTableRecord ms = tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite) as BlockTableRecord;
                foreach (FrameInfo fi in frames)
                {
                    // Text height comes from the shorter side. Example: 3000 x 2000 with 0.6 gives
                    // 1200, and with the default 0.08 gives 160; anything below 20 is raised to
                    // 20.
                    double w = Math.Min(fi.Width, fi.Height);
                    double textSize = w * markPercent;
                    if (textSize < 20) textSize = 20.0;
                    Point3d textPos = new Point3d(fi.Center.X, fi.Center.Y, 0);

                    Polyline rect = new Polyline();
                    // Traces the frame's axis-aligned box, not the original entity, so rotated
                    // polylines are marked by their bounding box.
                    rect.AddVertexAt(0, new Point2d(fi.MinPt.X, fi.MinPt.Y), 0, 0, 0);
                    rect.AddVertexAt(1, new Point2d(fi.MaxPt.X, fi.MinPt.Y), 0, 0, 0);
                    rect.AddVertexAt(2, new Point2d(fi.MaxPt.X, fi.MaxPt.Y), 0, 0, 0);
                    rect.AddVertexAt(3, new Point2d(fi.MinPt.X, fi.MaxPt.Y), 0, 0, 0);
                    rect.Closed = true;
                    // ACI colour 6 (magenta) marks both the outline and the number.
                    rect.ColorIndex = 6;
                    // Line width is 10% of the text height, at least 2. Example: 1200 text gives a
                    // 120-wide outline.
                    rect.ConstantWidth = Math.Max(textSize * 0.1, 2.0);
                    ms.AppendEntity(rect);
                    tr.AddNewlyCreatedDBObject(rect, true);
                    markIds.Add(rect.ObjectId);

                    MText mtxt = new MText();
                    mtxt.Location = textPos;
                    mtxt.TextHeight = textSize;
                    mtxt.Attachment = AttachmentPoint.MiddleCenter;
                    mtxt.ColorIndex = 6;
                    // The style is created on the first call in this transaction; later frames
                    // find it through Has.
                    mtxt.TextStyleId = GetBoldTextStyle(db, tr);
                    mtxt.Contents = fi.SortIndex.ToString();
                    ms.AppendEntity(mtxt);
                    tr.AddNewlyCreatedDBObject(mtxt, true);
                    // Two ids are added per frame, outline first and then text, and this is the
                    // list that DeleteMarks expects.
                    markIds.Add(mtxt.ObjectId);
                }
                tr.Commit();
            }
            return markIds;
        }

        internal static void DeleteMarks(List<ObjectId> markIds)
        {
            // An empty list returns early, before the active document is used.
            if (markIds.Count == 0) return;
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            using (DocumentLock docLock = doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                for (int i = 0; i < markIds.Count; i++)
                {
                    ObjectId id = markIds[i];
                    // Ids that are no longer valid or already erased are skipped, so calling again
                    // with a list that still holds old ids is harmless.
                    if (id.IsValid && !id.IsErased)
                    {
                        try { Entity ent = tr.GetObject(id, OpenMode.ForWrite) as Entity; ent.Erase(); }
                        catch { }
                    }
                }
                tr.Commit();
            }
            // Clears the caller's list, so a second call returns immediately.
            markIds.Clear();
        }

        private static void ClearTransientMarks(List<Drawable> marks, TransientManager tm)
        {
            if (marks.Count == 0) return;
            for (int i = 0; i < marks.Count; i++)
            {
                // An empty IntegerCollection is passed as the viewport list for each erase; each
                // drawable is also disposed and the list is emptied.
                tm.EraseTransient(marks[i], new IntegerCollection());
                marks[i].Dispose();
            }
            marks.Clear();
        }

        private static ObjectId GetBoldTextStyle(Database db, Transaction tr)
        {
            TextStyleTable tst = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
            // The style is shared by name with any earlier run, so an existing style with this
            // name is reused as it is.
            string boldName = "_LX_MARK_BOLD";
            if (tst.Has(boldName)) return tst[boldName];
            // The table is opened for write only when the style has to be added.
            tst.UpgradeOpen();
            TextStyleTableRecord tsr = new TextStyleTableRecord();
            tsr.Name = boldName;
            tsr.FileName = "arialbd.ttf";
            ObjectId style = tst.Add(tsr);
            // The new record is owned by the caller's transaction and exists only if that
            // transaction commits.
            tr.AddNewlyCreatedDBObject(tsr, true);
            return style;
        }
    }
}
