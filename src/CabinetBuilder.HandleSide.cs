/*
 * Lets the user box-select lines, collects the distinct Y levels of near-horizontal segments and
 * takes the first adjacent pair, from the top down, whose spacing matches a configured gap. An
 * interactive loop then picks a mode, an X position and a mirror side, with a live preview.
 * PlaceHSide stores the matched Y pair, the mode and the placement X in shared fields, which
 * HsidePreviewMonitor reads on every cursor move. GenHandleSide then draws closed rectangular
 * polylines into model space using the same geometry. Nullable temporary heights shadow the
 * LXSettings values in both preview and generation until the command ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace TORLERO
{
    public partial class CabinetBuilder
    {
        // ========== 免拉手侧视图 (CML) 生成 ==========

        /// <summary>生成免拉手侧视图: 框选2条水平线(识别线), 自动配对匹配间距。
        /// L型/C型/斜切型切换,
        /// SG=上挂, BH=背条, XH=斜切</summary>
        [CommandMethod("LX_CML")]
        public void PlaceHSide()
        {
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            // _ed and _db are shared fields that GenHandleSide and the preview monitor also use,
            // so they are set before the auth check and before anything else runs.
            _ed = doc.Editor; _db = doc.Database;
            if (!CheckAuth(_ed)) return;
            _currentCommand = "LX_CML";
            try
            {
                // The mode starts from _hsideMode, so each run begins in the style last chosen,
                // since the mode toggles below write the cycled mode back to that field.
                int mode = _hsideMode;
                string[] modeNames = { "L型", "C型", "斜切型" };
                _ed.WriteMessage($"\n免拉手侧视图: 模式={modeNames[mode]}");

                var selOpts = new PromptSelectionOptions(); selOpts.MessageForAdding = "\n框选2条水平线(识别线): ";
                var selRes = _ed.GetSelection(selOpts);
                if (selRes.Status != PromptStatus.OK) return;

                var ss = selRes.Value;
                if (ss.Count < 2) { _ed.WriteMessage("\n至少需要选择2条线!"); return; }

                // Holds distinct Y levels with a 1.0 tolerance, and the first level seen in a band
                // wins: reading 100.0 and then 100.6 keeps only 100.0.
                var yValues = new List<double>();
                using (var tr = _db.TransactionManager.StartTransaction())
                {
                    foreach (SelectedObject so in ss)
                    {
                        var ent = tr.GetObject(so.ObjectId, OpenMode.ForRead) as Entity;
                        if (ent == null) continue;
                        if (ent is Line ln)
                        {
                            // A line counts as horizontal when its ends differ by less than 1.0 in
                            // Y, and only its start Y is recorded.
                            if (Math.Abs(ln.StartPoint.Y - ln.EndPoint.Y) < 1.0)
                            {
                                double y = ln.StartPoint.Y;
                                bool dup = false;
                                foreach (double yy in yValues) if (Math.Abs(yy - y) < 1.0) { dup = true; break; }
                                if (!dup) yValues.Add(y);
                            }
                        }
                        else if (ent is Polyline pl)
                        {
                            // The modulo wraps to vertex 0, so the segment from the last vertex
                            // back to the first is tested only when the polyline is Closed.
                            for (int i = 0; i < (pl.Closed ? pl.NumberOfVertices : pl.NumberOfVertices - 1); i++)
                            {
                                var p0 = pl.GetPoint2dAt(i);
                                var p1 = pl.GetPoint2dAt((i + 1) % pl.NumberOfVertices);
                                // Each polyline segment is tested separately, so one rectangle can
                                // add both its top and bottom levels.
                                if (Math.Abs(p0.Y - p1.Y) < 1.0)
                                {
                                    bool dup = false;
                                    foreach (double yy in yValues) if (Math.Abs(yy - p0.Y) < 1.0) { dup = true; break; }
                                    if (!dup) yValues.Add(p0.Y);
                                }
                            }
                        }
                    }
                    tr.Commit();
                }

                // Two lines at the same height, or only non-horizontal entities, leave fewer than
                // two levels and end the command here.
                if (yValues.Count < 2) { _ed.WriteMessage("\n未找到2条水平线,请确认选择"); return; }
                // Sorting and then reversing gives descending order, so index i lies above i+1 and
                // every gap is positive. Only neighbouring levels are compared: with levels 500,
                // 300 and 100 and a gap list of {400}, nothing matches, because the adjacent gaps
                // are 200 and 200.
                yValues.Sort();
                yValues.Reverse();
                var gaps = LXSettings.ParseHandleGaps();
                double topY = 0, botY = 0, matchedGap = 0;
                bool found = false;
                // The first match from the top wins, and within a pair the first listed gap within
                // 1.0 wins. Levels 800, 780 and 700 with gaps {80}: 800−780=20 fails, then
                // 780−700=80 matches, giving top 780 and bottom 700.
                for (int i = 0; i < yValues.Count - 1; i++)
                {
                    double g = yValues[i] - yValues[i + 1];
                    foreach (double gg in gaps)
                        if (Math.Abs(g - gg) < 1.0)
                        {
                            topY = yValues[i]; botY = yValues[i + 1]; matchedGap = gg;
                            found = true; break;
                        }
                    if (found) break;
                }
                if (!found)
                {
                    string gapList = "";
                    // Lists every adjacent gap to one decimal, such as "20.0, 80.0". The ternary
                    // leaves out the separator after the last gap.
                    for (int i = 0; i < yValues.Count - 1; i++)
                        gapList += (yValues[i] - yValues[i + 1]).ToString("F1") + (i < yValues.Count - 2 ? ", " : "");
                    _ed.WriteMessage($"\n未找到匹配间距的线对! 可用间距: [{gapList}] 需匹配: [{LXSettings.HandleGap}]");
                    return;
                }
                _ed.WriteMessage($"\n识别线对: Y={topY:F1} ~ {botY:F1} 间距={matchedGap:F1}");
                // These are stored for the preview monitor, whose C case reads _hsideTopY.
                _hsideTopY = topY; _hsideBotY = botY;

                // The loop breaks only after this is assigned, so it is never null when read after
                // the loop.
                PromptPointResult ptRes2 = null;
                while (true)
                {
                    _hsideMode = mode;
                    // The first prompt chooses X and the second chooses the mirror side. Clearing
                    // _hsidePlaceSet makes the preview follow the cursor again on every pass.
                    _hsidePlaceX = 0; _hsidePlaceSet = false;
                    // The monitor is attached only for the duration of each GetPoint and detached
                    // before the result is handled, so the number sub-prompts do not drive the
                    // preview.
                    _ed.PointMonitor += HsidePreviewMonitor;
                    var ptOpts = new PromptPointOptions($"\n[{modeNames[mode]}] 空格切换模式, SG上挂 BH背条 XH斜切, 点击摆放位置: ");
                    // AllowNone makes Enter or space return None, which cycles the mode below.
                    ptOpts.AllowNone = true;
                    ptOpts.Keywords.Add("SG", "SG", "SG(临时上挂)");
                    ptOpts.Keywords.Add("BH", "BH", "BH(临时背条)");
                    ptOpts.Keywords.Add("XH", "XH", "XH(临时斜切)");
                    var ptRes = _ed.GetPoint(ptOpts);
                    _ed.PointMonitor -= HsidePreviewMonitor;
                    ClearPreview();

                    string kw = ptRes.StringResult;
                    // Keywords are checked before the status. After an override is stored, or a
                    // number prompt is cancelled and leaves the old value, continue restarts the
                    // loop at the first prompt.
                    if (!string.IsNullOrEmpty(kw) && (kw == "SG" || kw == "BH" || kw == "XH"))
                    {
                        if (kw == "SG")
                        {
                            var opt = new PromptDoubleOptions("\n输入临时上挂高度: "); opt.DefaultValue = LXSettings.HandleHang;
                            var r = _ed.GetDouble(opt); if (r.Status != PromptStatus.OK) continue;
                            _handleTempHang = r.Value; _ed.WriteMessage($"\n上挂高度临时设为 {r.Value:F1}");
                        }
                        else if (kw == "BH")
                        {
                            var opt = new PromptDoubleOptions("\n输入临时背条高度: "); opt.DefaultValue = LXSettings.HandleHeight;
                            var r = _ed.GetDouble(opt); if (r.Status != PromptStatus.OK) continue;
                            _handleTempBottom = r.Value; _ed.WriteMessage($"\n背条高度临时设为 {r.Value:F1}");
                        }
                        else if (kw == "XH")
                        {
                            var opt = new PromptDoubleOptions("\n输入临时斜切板高度: "); opt.DefaultValue = LXSettings.BevelHandleHeight;
                            var r = _ed.GetDouble(opt); if (r.Status != PromptStatus.OK) continue;
                            _handleTempBevelHeight = r.Value; _ed.WriteMessage($"\n斜切板高度临时设为 {r.Value:F1}");
                        }
                        continue;
                    }

                    if (ptRes.Status == PromptStatus.None)
                    {
                        // Cycles 0→1→2→0. Writing the result to _hsideMode lets the preview switch
                        // style on the next prompt.
                        mode = _hsideMode = (mode + 1) % 3;
                        _ed.WriteMessage($"\n→ {modeNames[mode]}");
                        continue;
                    }
                    // Any other status, such as a cancel, clears all one-off heights and exits
                    // without drawing.
                    if (ptRes.Status != PromptStatus.OK) { _handleTempHang = _handleTempBevelHeight = _handleTempBottom = null; return; }
                    var pt1 = ptRes.Value;
                    double placeX = pt1.X;
                    // Once set, the preview stays anchored at placeX, and the cursor side only
                    // decides mirroring.
                    _hsidePlaceX = placeX; _hsidePlaceSet = true;

                    _ed.PointMonitor += HsidePreviewMonitor;
                    var ptOpts2 = new PromptPointOptions($"\n[{modeNames[mode]}] 光标左/右控制镜像, SG上挂 BH背条 XH斜切, 点击完成: ");
                    ptOpts2.AllowNone = true;
                    ptOpts2.Keywords.Add("SG", "SG", "SG(临时上挂)");
                    ptOpts2.Keywords.Add("BH", "BH", "BH(临时背条)");
                    ptOpts2.Keywords.Add("XH", "XH", "XH(临时斜切)");
                    ptRes2 = _ed.GetPoint(ptOpts2);
                    _ed.PointMonitor -= HsidePreviewMonitor;
                    ClearPreview();

                    string kw2 = ptRes2.StringResult;
                    // A keyword at the second prompt also restarts from the first prompt, so the
                    // chosen X is discarded and must be picked again.
                    if (!string.IsNullOrEmpty(kw2) && (kw2 == "SG" || kw2 == "BH" || kw2 == "XH"))
                    {
                        if (kw2 == "SG")
                        {
                            var opt = new PromptDoubleOptions("\n输入临时上挂高度: "); opt.DefaultValue = LXSettings.HandleHang;
                            var r = _ed.GetDouble(opt); if (r.Status != PromptStatus.OK) continue;
                            _handleTempHang = r.Value; _ed.WriteMessage($"\n上挂高度临时设为 {r.Value:F1}");
                        }
                        else if (kw2 == "BH")
                        {
                            var opt = new PromptDoubleOptions("\n输入临时背条高度: "); opt.DefaultValue = LXSettings.HandleHeight;
                            var r = _ed.GetDouble(opt); if (r.Status != PromptStatus.OK) continue;
                            _handleTempBottom = r.Value; _ed.WriteMessage($"\n背条高度临时设为 {r.Value:F1}");
                        }
                        else if (kw2 == "XH")
                        {
                            var opt = new PromptDoubleOptions("\n输入临时斜切板高度: "); opt.DefaultValue = LXSettings.BevelHandleHeight;
                            var r = _ed.GetDouble(opt); if (r.Status != PromptStatus.OK) continue;
                            _handleTempBevelHeight = r.Value; _ed.WriteMessage($"\n斜切板高度临时设为 {r.Value:F1}");
                        }
                        continue;
                    }

                    // Any status other than None leaves the loop, including cancel. None here
                    // cycles the mode and resets the placement, so the user starts again at the
                    // first prompt.
                    if (ptRes2.Status != PromptStatus.None) break;
                    mode = _hsideMode = (mode + 1) % 3;
                    _hsidePlaceX = 0; _hsidePlaceSet = false;
                    _ed.WriteMessage($"\n→ {modeNames[mode]}");
                }

                // Only OK draws. A cancel at the second prompt falls through to the clearing of
                // the heights below.
                if (ptRes2.Status == PromptStatus.OK)
                {
                    double mirrorRef = _hsidePlaceX;
                    // The second click decides mirroring: left of the placement X mirrors, while
                    // exactly at X or to the right does not. HsidePreviewMonitor uses the same
                    // rule.
                    bool mirror = ptRes2.Value.X < mirrorRef;
                    GenHandleSide(mirrorRef, topY, botY, mode, mirror);
                    _ed.WriteMessage($"\n免拉手侧视图已生成[{modeNames[mode]}]");
                }
                // One-off heights are cleared so they apply to this command only (a cancel at the
                // placement prompt clears them there). This line is skipped if an exception occurs.
                _handleTempHang = _handleTempBevelHeight = _handleTempBottom = null;
            }
            catch (System.Exception ex)
            {
                // The monitor is detached again in case the exception was thrown while a prompt
                // had it attached. The temporary heights are not cleared on this path.
                _ed.PointMonitor -= HsidePreviewMonitor;
                ClearPreview();
                _ed.WriteMessage($"\n错误: {ex.Message}");
            }
        }

        /// <summary>
        /// Draws all shapes in one transaction: two rectangles for mode 0, three for mode 1 and one
        /// for any other mode. Its formulas mirror HsidePreviewMonitor, so a change to one needs
        /// the same change in the other.
        /// </summary>
        private void GenHandleSide(double placeX, double topY, double botY, int mode, bool mirror)
        {
            // Each size takes the temporary override when it is set and otherwise the LXSettings
            // value. bl is fixed at 18.
            double bh = _handleTempBottom ?? LXSettings.HandleHeight;
            double bhg = _handleTempHang ?? LXSettings.HandleHang;
            double bl = 18.0;
            double bevel = _handleTempBevelHeight ?? LXSettings.BevelHandleHeight;
            double bkt = LXSettings.BoardThick;
            double bb = LXSettings.HandleDepth, backInset = LXSettings.HandleBackInset;

            using (var tr = _db.TransactionManager.StartTransaction())
            {
                var bt = tr.GetObject(_db.BlockTableId, OpenMode.ForRead) as BlockTable;
                var btr = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;

                switch (mode)
                {
                    case 0: // L型: 上挂+背条
                        {
                            // With botY=100, bhg=30 and bl=18, the first rectangle spans Y 52 to
                            // 70. The second starts at 70 and rises by bh, so bh=40 gives 70 to
                            // 110.
                            double bcT = botY - bhg - bl, bcB = botY - bhg;
                            double ydT = bcB, ydB = ydT + bh;
                            double bcLx, bcRx, ydLx, ydRx;
                            // Unmirrored, the wide rectangle extends bb to the left of placeX, and
                            // the narrow one, bkt wide, starts backInset in from its left edge.
                            // With placeX=1000, bb=60, backInset=10 and bkt=18, that gives
                            // 940–1000 and 950–968. Mirrored, it gives 1000–1060 and 1032–1050.
                            if (!mirror) { bcLx = placeX - bb; bcRx = placeX; ydLx = placeX - bb + backInset; ydRx = placeX - bb + backInset + bkt; }
                            else { bcLx = placeX; bcRx = placeX + bb; ydLx = placeX + bb - backInset - bkt; ydRx = placeX + bb - backInset; }
                            var bc = new Polyline();
                            bc.AddVertexAt(0, new Point2d(bcLx, bcT), 0, 0, 0);
                            bc.AddVertexAt(1, new Point2d(bcRx, bcT), 0, 0, 0);
                            bc.AddVertexAt(2, new Point2d(bcRx, bcB), 0, 0, 0);
                            bc.AddVertexAt(3, new Point2d(bcLx, bcB), 0, 0, 0);
                            bc.Closed = true;
                            AddEntity(bc, btr, tr, false);
                            var yd = new Polyline();
                            yd.AddVertexAt(0, new Point2d(ydLx, ydT), 0, 0, 0);
                            yd.AddVertexAt(1, new Point2d(ydRx, ydT), 0, 0, 0);
                            yd.AddVertexAt(2, new Point2d(ydRx, ydB), 0, 0, 0);
                            yd.AddVertexAt(3, new Point2d(ydLx, ydB), 0, 0, 0);
                            yd.Closed = true;
                            AddEntity(yd, btr, tr, false);
                            break;
                        }
                    case 1: // C型: 背条 + 上挂
                        {
                            // Stacks three rectangles with a total height of bh+2·bkt, centred on
                            // the midpoint of the two lines. With topY=200, botY=100, bh=40 and
                            // bkt=18: totalH=76 and clT=112. The wide rectangle spans 112–130, the
                            // narrow one 130–170 and the top wide one 170–188.
                            double totalH = bh + bkt * 2;
                            double clT = (topY + botY) / 2 - totalH / 2;
                            double clB = clT + bkt;
                            double lshB = clT + bkt + bh;
                            double lshT = clT + totalH;
                            double blL, blR, lshL, lshR;
                            // These are the same X formulas as the L case, so the wide rectangles
                            // share one column and the narrow rectangle sits backInset in from the
                            // outer edge.
                            if (!mirror) { blL = placeX - bb; blR = placeX; lshL = placeX - bb + backInset; lshR = placeX - bb + backInset + bkt; }
                            else { blL = placeX; blR = placeX + bb; lshL = placeX + bb - backInset - bkt; lshR = placeX + bb - backInset; }
                            var bl2 = new Polyline();
                            bl2.AddVertexAt(0, new Point2d(blL, clT), 0, 0, 0);
                            bl2.AddVertexAt(1, new Point2d(blR, clT), 0, 0, 0);
                            bl2.AddVertexAt(2, new Point2d(blR, clB), 0, 0, 0);
                            bl2.AddVertexAt(3, new Point2d(blL, clB), 0, 0, 0);
                            bl2.Closed = true;
                            AddEntity(bl2, btr, tr, false);
                            var lsv = new Polyline();
                            lsv.AddVertexAt(0, new Point2d(lshL, clB), 0, 0, 0);
                            lsv.AddVertexAt(1, new Point2d(lshR, clB), 0, 0, 0);
                            lsv.AddVertexAt(2, new Point2d(lshR, lshB), 0, 0, 0);
                            lsv.AddVertexAt(3, new Point2d(lshL, lshB), 0, 0, 0);
                            lsv.Closed = true;
                            AddEntity(lsv, btr, tr, false);
                            var lsh = new Polyline();
                            lsh.AddVertexAt(0, new Point2d(blL, lshB), 0, 0, 0);
                            lsh.AddVertexAt(1, new Point2d(blR, lshB), 0, 0, 0);
                            lsh.AddVertexAt(2, new Point2d(blR, lshT), 0, 0, 0);
                            lsh.AddVertexAt(3, new Point2d(blL, lshT), 0, 0, 0);
                            lsh.Closed = true;
                            AddEntity(lsh, btr, tr, false);
                            break;
                        }
                    default: // XH: 斜切
                        {
                            // This rectangle is bkt wide on the placement side, starting bhg below
                            // botY and rising by bevel: botY=100, bhg=30 and bevel=25 give 70 to
                            // 95.
                            double bevT = botY - bhg, bevB = botY - bhg + bevel;
                            double bvL, bvR;
                            if (!mirror) { bvL = placeX - bkt; bvR = placeX; }
                            else { bvL = placeX; bvR = placeX + bkt; }
                            var bp = new Polyline();
                            bp.AddVertexAt(0, new Point2d(bvL, bevT), 0, 0, 0);
                            bp.AddVertexAt(1, new Point2d(bvR, bevT), 0, 0, 0);
                            bp.AddVertexAt(2, new Point2d(bvR, bevB), 0, 0, 0);
                            bp.AddVertexAt(3, new Point2d(bvL, bevB), 0, 0, 0);
                            bp.Closed = true;
                            AddEntity(bp, btr, tr, false);
                            break;
                        }
                }
                // Commits once after the switch, so all rectangles of the chosen mode are saved
                // together.
                tr.Commit();
            }
        }

        /// <summary>
        /// Runs on every cursor move during the placement prompts. It rebuilds the preview
        /// rectangles from the shared fields and the current overrides, then passes them to
        /// ShowPreview.
        /// </summary>
        private void HsidePreviewMonitor(object sender, PointMonitorEventArgs e)
        {
            try
            {
                var cursor = e.Context.ComputedPoint;
                int mode = _hsideMode;
                double bh = _handleTempBottom ?? LXSettings.HandleHeight, bhg = _handleTempHang ?? LXSettings.HandleHang, bl = 18;
                double bevel = _handleTempBevelHeight ?? LXSettings.BevelHandleHeight;
                double bkt = LXSettings.BoardThick;
                double bb = LXSettings.HandleDepth, backInset = LXSettings.HandleBackInset;
                double botY = _hsideBotY;

                double moveX, mirrorRef;
                // Before a placement is set, moveX and mirrorRef both equal the cursor X, so
                // mirror is false and the preview follows the cursor unmirrored. Afterwards both
                // are fixed, and only the cursor side flips the shape.
                if (!_hsidePlaceSet) { moveX = cursor.X; mirrorRef = cursor.X; }
                else { moveX = _hsidePlaceX; mirrorRef = _hsidePlaceX; }
                bool mirror = cursor.X < mirrorRef;

                // The X bounds are computed once for all modes. The C case reuses the bc columns
                // for its wide rectangles and the yd columns for its narrow one, matching blL and
                // lshL in GenHandleSide.
                double bcLx, bcRx, ydLx, ydRx;
                if (!mirror) { bcLx = moveX - bb; bcRx = moveX; ydLx = moveX - bb + backInset; ydRx = moveX - bb + backInset + bkt; }
                else { bcLx = moveX; bcRx = moveX + bb; ydLx = moveX + bb - backInset - bkt; ydRx = moveX + bb - backInset; }

                var entities = new List<Entity>();
                switch (mode)
                {
                    case 0:
                        {
                            double bcT = botY - bhg - bl, bcB = botY - bhg;
                            double ydT = bcB, ydB = ydT + bh;
                            entities.Add(MakeRect(bcLx, bcT, bcRx, bcB, 3));
                            entities.Add(MakeRect(ydLx, ydT, ydRx, ydB, 3));
                            break;
                        }
                    case 1:
                        {
                            double totalH = bh + bkt * 2;
                            // The C case centres on _hsideTopY, so it needs the top line stored by
                            // PlaceHSide.
                            double clT = (_hsideTopY + botY) / 2 - totalH / 2;
                            double clB = clT + bkt;
                            double lshB = clT + bkt + bh;
                            double lshT = clT + totalH;
                            entities.Add(MakeRect(bcLx, clT, bcRx, clB, 3));
                            entities.Add(MakeRect(ydLx, clB, ydRx, lshB, 3));
                            entities.Add(MakeRect(bcLx, lshB, bcRx, lshT, 3));
                            break;
                        }
                    default:
                        {
                            // The bevel case uses moveX directly with bkt instead of the shared
                            // bounds, matching the default case in GenHandleSide.
                            double bvT = botY - bhg, bvB = botY - bhg + bevel;
                            if (!mirror) entities.Add(MakeRect(moveX - bkt, bvT, moveX, bvB, 3));
                            else entities.Add(MakeRect(moveX, bvT, moveX + bkt, bvB, 3));
                            break;
                        }
                }
                // The list is rebuilt and passed on every call, so the preview always reflects the
                // latest mode and overrides.
                ShowPreview(entities);
            }
            catch { }
        }
    }
}
