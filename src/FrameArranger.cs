/*
 * Implements an AutoCAD command that lays out drawing frames in tidy rows. It splits the user's
 * selection into frames and loose content, drops frames nested inside larger ones, and attaches
 * each content entity to one frame. It then groups the frames into rows and shows temporary number
 * labels. On a second confirmation it moves each frame and its content so that every row is packed
 * left to right with fixed gaps, and the rows are stacked downward. The work runs in three
 * transactions. The nested FrameInfo lists from the first one carry only ids and extents into the
 * later ones, and the label ids are erased either on cancel or after the move. The public
 * FrameInfo below is a separate holder built from two corner points; inside the arranger the name
 * refers to its nested class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.EditorInput;

namespace TORLERO
{
    public class FrameArranger
    {
        /// <summary>
        /// Both the width and the height of a candidate must reach 10 units. An 8 x 200 closed
        /// rectangle therefore fails and is treated as content.
        /// </summary>
        private const double MinFrameDim = 10.0;
        private const double DefaultGapX = 20.0;
        /// <summary>
        /// This is the vertical gap between the bottom of one arranged row and the top of the next.
        /// DefaultGapX is the horizontal gap between neighbours in a row.
        /// </summary>
        private const double DefaultGapY = 500.0;
        /// <summary>
        /// This is the slack used by IsInside and by the anchor test. A box that overhangs a frame
        /// by up to 5 units on any side still counts as inside.
        /// </summary>
        private const double BBoxTolerance = 5.0;

        [CommandMethod("LX_PLTK")]
        public void CmdFrameArrange()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;
            Database db = doc.Database;

            if (!CabinetBuilder.CheckAuth(ed))
            {
                ed.WriteMessage("\n请先登录后再使用排版功能");
                return;
            }

            // 选择实体
            PromptSelectionResult sel = ed.GetSelection();
            if (sel.Status != PromptStatus.OK)
            {
                ed.WriteMessage("\n未选择任何对象");
                return;
            }

            SelectionSet ss = sel.Value;
            if (ss.Count == 0)
            {
                ed.WriteMessage("\n选择集为空");
                return;
            }

            // 第1步：收集图框（矩形多段线）和内容实体
            List<FrameInfo> allCandidates = new List<FrameInfo>();
            List<FrameInfo> frames;
            List<List<FrameInfo>> rows = null;

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                List<ObjectId> contentIds = new List<ObjectId>();

                foreach (SelectedObject so in ss)
                {
                    if (so == null) continue;
                    Entity ent = tr.GetObject(so.ObjectId, OpenMode.ForRead) as Entity;
                    if (ent == null) continue;

                    // 获取包围盒
                    Extents3d ext = new Extents3d();
                    bool gotExt = false;

                    // Only closed polylines that pass IsRectangular, and block references whose
                    // extents can be computed, become frame candidates. Everything else, including
                    // candidates below MinFrameDim, goes to contentIds.
                    if (ent is Polyline pl && pl.Closed && IsRectangular(pl))
                    {
                        ext = pl.GeometricExtents;
                        gotExt = true;
                    }
                    else if (ent is BlockReference br)
                    {
                        // 块参照也可以作为图框（没有有效包围盒的不算）
                        try { ext = br.GeometricExtents; gotExt = true; }
                        catch { }
                    }

                    if (gotExt && ext.MaxPoint.X - ext.MinPoint.X >= MinFrameDim
                        && ext.MaxPoint.Y - ext.MinPoint.Y >= MinFrameDim)
                    {
                        allCandidates.Add(new FrameInfo
                        {
                            EntityId = so.ObjectId,
                            BBox = ext,
                            Width = ext.MaxPoint.X - ext.MinPoint.X,
                            Height = ext.MaxPoint.Y - ext.MinPoint.Y
                        });
                    }
                    else
                    {
                        contentIds.Add(so.ObjectId);
                    }
                }

                ed.WriteMessage($"\n候选图框: {allCandidates.Count} 个");

                if (allCandidates.Count == 0)
                {
                    ed.WriteMessage("\n未识别到图框");
                    return;
                }

                // 第2步：去掉内层图框（保留面积最大的外层）
                allCandidates.Sort((a, b) => (b.Width * b.Height).CompareTo(a.Width * a.Height));
                List<FrameInfo> outerFrames = new List<FrameInfo>();
                foreach (FrameInfo c in allCandidates)
                {
                    bool isInner = false;
                    foreach (FrameInfo o in outerFrames)
                    {
                        if (IsInside(c.BBox, o.BBox)) { isInner = true; break; }
                    }
                    if (isInner)
                        contentIds.Add(c.EntityId);
                    else
                        outerFrames.Add(c);
                }
                frames = outerFrames;
                ed.WriteMessage($"\n外层图框: {frames.Count} 个");

                // 第3步：匹配内容实体到图框（包围盒在范围内，或定位点在范围内即归入）
                var placed = new HashSet<ObjectId>();
                foreach (FrameInfo frame in frames)
                {
                    // A content entity goes to one frame only: the first frame whose box holds its
                    // extents, else, if no frame holds them, the first whose widened box holds its
                    // anchor point. An entity without valid extents is skipped.
                    foreach (ObjectId cid in contentIds)
                    {
                        if (placed.Contains(cid)) continue;
                        Entity ce = tr.GetObject(cid, OpenMode.ForRead) as Entity;
                        if (ce == null) continue;
                        Extents3d cBounds;
                        try { cBounds = ce.GeometricExtents; }
                        catch { continue; }

                        // Content that fits no frame and whose anchor lies near no frame is never
                        // assigned, so the move step leaves it where it is.
                        if (IsInside(cBounds, frame.BBox))
                        {
                            frame.ContentIds.Add(cid);
                            placed.Add(cid);
                        }
                        else
                        {
                            // The anchor is the insertion point for text, mtext and block
                            // references, and the centre of the extents for anything else.
                            Point3d cCenter = GetEntityPosition(ce);
                            if (cCenter.X >= frame.BBox.MinPoint.X - BBoxTolerance
                                && cCenter.X <= frame.BBox.MaxPoint.X + BBoxTolerance
                                && cCenter.Y >= frame.BBox.MinPoint.Y - BBoxTolerance
                                && cCenter.Y <= frame.BBox.MaxPoint.Y + BBoxTolerance
                                && !frames.Any(f => IsInside(cBounds, f.BBox)))
                            {
                                frame.ContentIds.Add(cid);
                                placed.Add(cid);
                            }
                        }
                    }
                }

                // 按从上到下排序
                frames.Sort((a, b) =>
                {
                    int yCmp = b.BBox.MaxPoint.Y.CompareTo(a.BBox.MaxPoint.Y);
                    if (yCmp != 0) return yCmp;
                    return a.BBox.MinPoint.X.CompareTo(b.BBox.MinPoint.X);
                });

                // 第4步：检测行
                rows = DetectRows(frames);
                ed.WriteMessage($"\n检测到 {rows.Count} 行");

                ed.WriteMessage($"\n图框: {frames.Count} 个");
                // Only ids and extents leave this transaction. Later steps reopen every entity by
                // id in their own transactions.
                tr.Commit();
            }

            // 按空格预览编号
            PromptStringOptions pso1 = new PromptStringOptions("\n按空格预览编号（按ESC取消）: ");
            pso1.AllowSpaces = false;
            PromptResult pr1 = ed.GetString(pso1);
            if (pr1.Status != PromptStatus.OK) { ed.WriteMessage("\n已取消"); return; }

            List<ObjectId> labelIds = new List<ObjectId>();

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                BlockTableRecord msBtr = (BlockTableRecord)tr.GetObject(
                    bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

                // Labels are numbered 1..N in row order and left to right within each row,
                // matching the order produced by DetectRows.
                int globalIndex = 0;
                for (int r = 0; r < rows.Count; r++)
                {
                    List<FrameInfo> row = rows[r];
                    for (int c = 0; c < row.Count; c++)
                    {
                        globalIndex++;
                        CreateLabel(row[c], globalIndex, msBtr, tr, labelIds);
                    }
                }
                tr.Commit();
            }

            // 预览后再确认
            ed.Regen();
            PromptStringOptions pso2 = new PromptStringOptions("\n按空格确认排列（按ESC取消）: ");
            pso2.AllowSpaces = false;
            PromptResult pr2 = ed.GetString(pso2);
            if (pr2.Status != PromptStatus.OK)
            {
                // On cancel the labels are erased in their own transaction, and the frames and
                // content stay untouched.
                DeleteLabels(db, labelIds);
                ed.WriteMessage("\n已取消");
                return;
            }

            // 第5步：移动图框和内容
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // The first row keeps its current top edge. rows[0] is never empty here, because
                // the largest candidate is always kept as an outer frame.
                double rowTopY = rows[0].Max(f => f.BBox.MaxPoint.Y);

                for (int r = 0; r < rows.Count; r++)
                {
                    List<FrameInfo> row = rows[r];
                    row.Sort((a, b) => a.BBox.MinPoint.X.CompareTo(b.BBox.MinPoint.X));

                    // Every frame in a row is bottom-aligned to the top edge minus the tallest
                    // height. For example, with rowTopY 1000 and heights 300 and 200, both bottoms
                    // land at 700, and the next row's top becomes 700 - 500 = 200.
                    double rowMaxH = row.Max(f => f.Height);
                    double frameBY = rowTopY - rowMaxH;
                    // The row starts at its leftmost existing x, and each frame advances curX by
                    // its width plus 20. With a start of 0 and widths 420 and 297, the second
                    // frame's left edge lands at 440.
                    double curX = row.Min(f => f.BBox.MinPoint.X);

                    for (int i = 0; i < row.Count; i++)
                    {
                        FrameInfo fi = row[i];
                        // The displacement comes from the extents recorded in the first pass, so
                        // it assumes nothing moved the frame in between.
                        MoveFrame(tr, fi, new Vector3d(curX - fi.BBox.MinPoint.X, frameBY - fi.BBox.MinPoint.Y, 0));
                        curX += fi.Width + DefaultGapX;
                    }
                    rowTopY = frameBY - DefaultGapY;
                }
                // Labels are erased in the same transaction as the moves, so one commit applies
                // both.
                foreach (ObjectId labelId in labelIds)
                {
                    DBObject dbObj = tr.GetObject(labelId, OpenMode.ForWrite);
                    if (dbObj != null) dbObj.Erase();
                }
                tr.Commit();
            }

            ed.WriteMessage($"\n排列完成，共处理 {frames.Count} 个图框");
        }

        // 检测行：按Y坐标分组
        private static List<List<FrameInfo>> DetectRows(List<FrameInfo> frames)
        {
            // Zero or one frame yields a single row holding that list.
            if (frames.Count <= 1)
            {
                var single = new List<List<FrameInfo>>();
                single.Add(new List<FrameInfo>(frames));
                return single;
            }

            var rows = new List<List<FrameInfo>>();
            List<FrameInfo> currentRow = new List<FrameInfo> { frames[0] };
            double currentBottomY = frames[0].BBox.MinPoint.Y;

            // A frame starts a new row only when its top lies strictly below the lowest bottom
            // reached in the current row. For example, if the row spans 800-1000, a frame spanning
            // 600-820 joins it and lowers the bottom to 600, while the next frame with top 590
            // opens a new row.
            for (int i = 1; i < frames.Count; i++)
            {
                FrameInfo f = frames[i];
                double frameBottomY = f.BBox.MinPoint.Y;
                double frameTopY = f.BBox.MaxPoint.Y;

                // 判断是否换行：当前帧Y范围与当前行Y范围不重叠
                if (frameTopY < currentBottomY) // 换行
                {
                    rows.Add(currentRow);
                    currentRow = new List<FrameInfo> { f };
                    currentBottomY = frameBottomY;
                }
                else // 同行
                {
                    currentRow.Add(f);
                    currentBottomY = Math.Min(currentBottomY, frameBottomY);
                }
            }

            rows.Add(currentRow);

            // 行内按X排序
            foreach (List<FrameInfo> row in rows)
            {
                row.Sort((a, b) => a.BBox.MinPoint.X.CompareTo(b.BBox.MinPoint.X));
            }

            return rows;
        }

        // 创建编号标签
        private static void CreateLabel(FrameInfo frame, int number,
            BlockTableRecord btr, Transaction tr, List<ObjectId> labelIds)
        {
            // The text height is 15% of the frame's shorter side, but never less than 80. A 420 x
            // 297 frame gives 44.55, raised to 80, while a 2000 x 1000 frame gives 150. The text
            // sits half a height in from the left edge and 1.2 heights below the top.
            double textHeight = Math.Min(frame.Width, frame.Height) * 0.15;
            textHeight = Math.Max(textHeight, 80.0);
            Point3d textPos = new Point3d(
                frame.BBox.MinPoint.X + textHeight * 0.5,
                frame.BBox.MaxPoint.Y - textHeight * 1.2, 0.0);

            DBText text = new DBText
            {
                Position = textPos,
                Height = textHeight,
                TextString = number.ToString(),
                ColorIndex = 1
            };

            ObjectId id = btr.AppendEntity(text);
            tr.AddNewlyCreatedDBObject(text, true);
            // The ids are collected so the labels can later be erased either by DeleteLabels or by
            // the move step.
            labelIds.Add(id);
        }

        // 移动图框和内容
        private void MoveFrame(Transaction tr, FrameInfo frame, Vector3d displacement)
        {
            // 移动图框
            Entity frameEnt = tr.GetObject(frame.EntityId, OpenMode.ForWrite) as Entity;
            if (frameEnt != null)
            {
                // Exceptions are swallowed per entity, so one failing transform does not abort the
                // whole layout.
                try { frameEnt.TransformBy(Matrix3d.Displacement(displacement)); }
                catch { /* 忽略失效对象 */ }
            }

            // 移动内容实体
            foreach (ObjectId cid in frame.ContentIds)
            {
                try
                {
                    // The third and fourth arguments allow erased objects to be opened and
                    // force-open entities on locked layers. Erased ones are then skipped, and the
                    // rest are moved.
                    Entity contentEnt = tr.GetObject(cid, OpenMode.ForWrite, false, true) as Entity;
                    if (contentEnt != null && !contentEnt.IsErased)
                        contentEnt.TransformBy(Matrix3d.Displacement(displacement));
                }
                catch { /* 忽略失效或只读的对象 */ }
            }
        }

        // 获取实体中心位置
        private static Point3d GetEntityPosition(Entity ent)
        {
            // Text and block references use their insertion point rather than their extents
            // centre. This means large or offset text can still be matched to the frame holding
            // its insertion point.
            if (ent is DBText text) return text.Position;
            else if (ent is MText mtext) return mtext.Location;
            else if (ent is BlockReference br) return br.Position;
            else
            {
                Extents3d ext = ent.GeometricExtents;
                return ext.MinPoint + (ext.MaxPoint - ext.MinPoint) * 0.5;
            }
        }

        // 图框是否轴对齐矩形
        private static bool IsRectangular(Polyline pl)
        {
            // Each corner is checked for perpendicular adjacent edges with a dot-product tolerance
            // of 1e-6. The check does not look at orientation, so a rotated rectangle also passes,
            // and its frame box is the axis-aligned extents around it.
            if (pl.NumberOfVertices != 4) return false;
            Point3d[] pts = new Point3d[4];
            for (int i = 0; i < 4; i++) pts[i] = pl.GetPoint3dAt(i);
            for (int i = 0; i < 4; i++)
            {
                Vector3d e1 = pts[(i + 1) % 4] - pts[i];
                Vector3d e2 = pts[(i + 3) % 4] - pts[i];
                if (Math.Abs(e1.DotProduct(e2)) > 1e-6) return false;
            }
            return true;
        }

        // 包围盒是否被另一个包围盒完全包含
        private static bool IsInside(Extents3d inner, Extents3d outer)
        {
            // The tolerance widens the outer box on all four sides. A box overhanging by 5 units
            // still counts, but one overhanging by 5.1 units does not.
            return inner.MinPoint.X >= outer.MinPoint.X - BBoxTolerance
                && inner.MaxPoint.X <= outer.MaxPoint.X + BBoxTolerance
                && inner.MinPoint.Y >= outer.MinPoint.Y - BBoxTolerance
                && inner.MaxPoint.Y <= outer.MaxPoint.Y + BBoxTolerance;
        }

        // 删除编号标签（取消排列时）
        private static void DeleteLabels(Database db, List<ObjectId> labelIds)
        {
            if (labelIds == null || labelIds.Count == 0) return;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                foreach (ObjectId labelId in labelIds)
                {
                    // Erased objects may be opened here so that labels already erased are skipped
                    // rather than causing a failure.
                    DBObject dbObj = tr.GetObject(labelId, OpenMode.ForWrite, false, true);
                    if (dbObj != null && !dbObj.IsErased)
                        dbObj.Erase();
                }
                tr.Commit();
            }
        }

        // 图框信息
        private class FrameInfo
        {
            /// <summary>
            /// EntityId, BBox, Width and Height are fixed when the selection is read. ContentIds is
            /// filled during matching and is used by MoveFrame.
            /// </summary>
            public ObjectId EntityId;
            public Extents3d BBox;
            public double Width;
            public double Height;
            public List<ObjectId> ContentIds = new List<ObjectId>();
        }
    }

    /// <summary>
    /// Stores a frame given by two corner points. The derived centre, size and orientation are set
    /// once in the constructor, and the other properties start as empty strings or zero.
    /// </summary>
    public class FrameInfo
    {
        public Point3d MinPt { get; set; }
        public Point3d MaxPt { get; set; }
        public Point3d Center { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public bool IsLandscape { get; set; }
        public string Label { get; set; }
        public int SortIndex { get; set; }
        public string OutputFile { get; set; }
        public string PaperName { get; set; }

        /// <summary>
        /// These are read-only views of the stored values. Width and height are formatted with no
        /// decimals, and orientation is chosen from IsLandscape.
        /// </summary>
        public int 序号 => SortIndex;
        public string 标签 => Label;
        public string 宽mm => Width.ToString("F0");
        public string 高mm => Height.ToString("F0");
        public string 方向 => IsLandscape ? "横" : "竖";
        public string 纸张 => PaperName;
        public double CenterX => Center.X;
        public double CenterY => Center.Y;

        // 构造函数
        public FrameInfo(Point3d min, Point3d max)
        {
            MinPt = min;
            MaxPt = max;
            // The centre's Z is always 0, whatever the input corners' Z values are.
            Center = new Point3d((min.X + max.X) / 2.0, (min.Y + max.Y) / 2.0, 0);
            Width = max.X - min.X;
            Height = max.Y - min.Y;
            // Only a strictly wider frame counts as landscape, so a square is treated as portrait.
            IsLandscape = Width > Height;
            Label = "";
            SortIndex = 0;
            OutputFile = "";
            PaperName = "";
        }
    }
}
