/*
 * Defines three editor commands that share the CabinetBuilder state. LX_GHYS sets one colour index
 * on the selected entities, and LX_BILI writes a value chosen in a dialog into the Dimscale of
 * each selected dimension. LX_TJGS loads slat-grille settings from a dialog into the _tjgs fields,
 * which are kept and used to fill the dialog on the next run. It then lets the user pick a closed
 * space while CalcTjgsPreview draws a preview, and GenTjgs writes the slats into model space.
 * Preview and generation both go through CalcTjgsRects, which turns the offsets from
 * CalcTjgsPositions into rectangles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices.Core;

namespace TORLERO
{
    public partial class CabinetBuilder
    {
        [CommandMethod("LX_GHYS")]
        public void PlaceGhys()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // _ed and _db are shared fields that the helpers below read, so each command refreshes
            // them from the active document before doing anything else.
            _ed = doc.Editor;
            _db = doc.Database;
            if (!CheckAuth(_ed)) return;
            _currentCommand = "LX_GHYS";
            
            try
            {
                var opt = new PromptSelectionOptions();
                opt.MessageForAdding = "\n选择对象(空格确认): ";
                opt.MessageForRemoval = "\n移除对象: ";
                PromptSelectionResult psr = _ed.GetSelection(opt);
                if (psr.Status != PromptStatus.OK) return;
                
                var sel = new ObjectIdCollection(psr.Value.GetObjectIds());
                if (sel.Count == 0) return;
                
                var promptColor = new PromptIntegerOptions("\n输入颜色号 (1-255): ");
                // The limits make the prompt reject anything outside 1..255, so 0 and 256, which
                // AutoCAD treats as ByBlock and ByLayer, cannot be entered here.
                promptColor.DefaultValue = 1;
                promptColor.LowerLimit = 1;
                promptColor.UpperLimit = 255;
                var colorResult = _ed.GetInteger(promptColor);
                if (colorResult.Status != PromptStatus.OK) return;
                int colorIndex = colorResult.Value;
                
                using (var tr = _db.TransactionManager.StartTransaction())
                {
                    foreach (ObjectId id in sel)
                    {
                        // Every selected id is opened for write. The as-cast turns non-entity
                        // objects into null, and those are skipped.
                        var ent = tr.GetObject(id, OpenMode.ForWrite) as Entity;
                        if (ent != null)
                        {
                            ent.ColorIndex = colorIndex;
                        }
                    }
                    // Nothing is saved unless Commit runs, so an exception thrown earlier drops
                    // every colour change in the batch.
                    tr.Commit();
                }
                
                _ed.WriteMessage("\n已更改 " + sel.Count + " 个对象的颜色为 " + colorIndex);
            }
            catch (System.Exception ex)
            {
                _ed.WriteMessage("\n错误: " + ex.Message);
            }
        }
        [CommandMethod("LX_BILI")]
        public void PlaceBili()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            _ed = doc.Editor;
            _db = doc.Database;
            if (!CheckAuth(_ed)) return;
            _currentCommand = "LX_BILI";
            
            try
            {
                var biliForm = new BiliForm();
                var biliResult = Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(biliForm);
                if (biliResult != DialogResult.OK) return;
                
                // DimscaleValue is read only after OK. Cancelling the dialog ends the command
                // before the selection prompt appears.
                double biliValue = biliForm.DimscaleValue;
                
                var opt = new PromptSelectionOptions();
                opt.MessageForAdding = "\n框选图纸: ";
                opt.MessageForRemoval = "\n移除对象: ";
                PromptSelectionResult psr = _ed.GetSelection(opt);
                if (psr.Status != PromptStatus.OK) return;
                
                ObjectId[] sels = psr.Value.GetObjectIds();
                if (sels.Length == 0) return;
                
                int count = 0;
                using (var tr = _db.TransactionManager.StartTransaction())
                {
                    foreach (ObjectId id in sels)
                    {
                        // Objects are opened for read, and only dimensions are upgraded to write,
                        // so other objects in the window selection are never opened for write.
                        var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                        if (ent == null) continue;
                        
                        var dim = ent as Dimension;
                        if (dim == null) continue;
                        
                        dim.UpgradeOpen();
                        // Dimscale is set on each dimension itself, and count includes only
                        // dimensions. For example, a selection of 5 lines and 3 dimensions reports
                        // 3.
                        dim.Dimscale = biliValue;
                        count++;
                    }
                    tr.Commit();
                }
                
                _ed.WriteMessage("\n已设置 " + count + " 个标注的全局比例为 1:" + biliValue + "，文字高度/箭头保持标注样式原值");
            }
            catch (System.Exception ex)
            {
                _ed.WriteMessage("\n错误: " + ex.Message);
            }
        }

        [CommandMethod("LX_TJGS")]
        public void PlaceTjgs()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            _ed = doc.Editor;
            _db = doc.Database;
            if (!CheckAuth(_ed)) return;
            _currentCommand = "LX_TJGS";

            try
            {
                // The dialog is filled from the _tjgs fields, and on OK the values are copied
                // back, so the settings carry over to the next LX_TJGS run.
                var form = new TjgsSettingsForm(
                    _tjgsMode, _tjgsType, _tjgsMarginMode, _tjgsSpacingMode,
                    _tjgsBoardThick, _tjgsDepth, _tjgsSlotDepth, _tjgsLeftMargin,
                    _tjgsRightMargin, _tjgsGap, _tjgsCount, _tjgsFill, _tjgsPattern,
                    _tjgsFillColor, _tjgsPatternScale);
                var result = Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(form);
                if (result != DialogResult.OK) return;

                _tjgsMode = form.Mode;
                _tjgsType = form.Type;
                _tjgsMarginMode = form.MarginMode;
                _tjgsSpacingMode = form.SpacingMode;
                _tjgsBoardThick = form.BoardThick;
                _tjgsDepth = form.Depth;
                _tjgsSlotDepth = form.SlotDepth;
                _tjgsLeftMargin = form.LeftMargin;
                _tjgsRightMargin = form.RightMargin;
                _tjgsGap = form.Gap;
                _tjgsCount = form.Count;
                _tjgsFill = form.Fill;
                _tjgsPattern = form.Pattern;
                _tjgsFillColor = form.FillColor;
                _tjgsPatternScale = form.PatternScale;
                _rayHSegs = null;
                _rayVSegs = null;

                _ed.WriteMessage("\n条格栅: 鼠标移到闭合空间内预览,点击生成");
                // The preview callback is set before PickSpace, so the cursor-driven preview uses
                // the settings that were just accepted.
                _currentPreviewFn = (cursor, r) => CalcTjgsPreview(cursor, r);
                var r = PickSpace("鼠标移到闭合空间内预览,点击生成");
                // A null from PickSpace means no space was chosen, and the preview is cleared
                // before returning.
                if (r == null) { ClearPreview(); return; }

                ClearPreview();
                // Mode 1 repeats the preview's orientation test on the last cursor position so the
                // slats match what was shown. For a 1000 by 500 space with the cursor at the top
                // centre, distY exceeds distX and _tjgsVertical becomes true.
                if (_tjgsMode == 1)
                {
                    double midX = (r.MinX + r.MaxX) / 2;
                    double midY = (r.MinY + r.MaxY) / 2;
                    double distX = Math.Abs(_lastCursor.X - midX);
                    double distY = Math.Abs(_lastCursor.Y - midY);
                    _tjgsVertical = distY > distX;
                }
                GenTjgs(r);
                _ed.WriteMessage("\n条格栅生成完成");
            }
            catch (System.Exception ex)
            {
                // Unhooks MonitorPreview and clears the preview, so a failure part-way through
                // picking leaves no preview attached to the editor.
                _ed.PointMonitor -= MonitorPreview;
                ClearPreview();
                _ed.WriteMessage("\n错误: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns a red outline of the space plus the grille rectangles. A space narrower than 1
        /// unit in either direction gives an empty list.
        /// </summary>
        private List<Entity> CalcTjgsPreview(Point3d cursor, RectInfo r)
        {
            var pv = new List<Entity>();
            if (r.W < 1 || r.H < 1) return pv;

            var spacePv = MakeRect(r.MinX, r.MinY, r.MaxX, r.MaxY, 1);
            spacePv.ColorIndex = 1;
            pv.Add(spacePv);
            _ed.WriteMessage($"\n[DEBUG] 识别空间: MinX={r.MinX:F1} MinY={r.MinY:F1} MaxX={r.MaxX:F1} MaxY={r.MaxY:F1} W={r.W:F1} H={r.H:F1}");

            if (_tjgsMode == 0)
            {
                // Mode 0 places one bar of height _tjgsDepth - H + _tjgsSlotDepth whose top sits
                // _tjgsSlotDepth above MinY, so the bar reaches below the space. For example,
                // depth 300, H 280 and slot depth 10 give a 30-high bar from MinY-20 to MinY+10,
                // with the slats across width W inside it.
                double gridH = _tjgsDepth - r.H + _tjgsSlotDepth;
                double gridTop = r.MinY + _tjgsSlotDepth;
                double gridY = gridTop - gridH;

                _ed.WriteMessage($"\n[DEBUG] 平面生成: yTop={gridTop:F1} yBottom={gridY:F1} 格栅条高={gridH:F1} depth={_tjgsDepth:F1} boardThick={_tjgsBoardThick:F1} slotDepth={_tjgsSlotDepth:F1} 空间H={r.H:F1}");

                var top = MakeRect(r.MinX, gridY, r.MaxX, gridTop, 3);
                top.ColorIndex = 3;
                pv.Add(top);
                CalcTjgsRects(r.MinX, gridY, r.MaxX, gridTop, r.W, true, pv);
            }
            else
            {
                double midX = (r.MinX + r.MaxX) / 2;
                double midY = (r.MinY + r.MaxY) / 2;
                double distX = Math.Abs(cursor.X - midX);
                double distY = Math.Abs(cursor.Y - midY);

                // When the cursor is farther from the centre vertically than horizontally, slats
                // step along X and span the full height. Otherwise they step along Y and span the
                // full width.
                if (distY > distX)
                    CalcTjgsRects(r.MinX, r.MinY, r.MaxX, r.MaxY, r.W, true, pv);
                else
                    CalcTjgsRects(r.MinX, r.MinY, r.MaxX, r.MaxY, r.H, false, pv);
            }

            return pv;
        }

        /// <summary>
        /// Draws what CalcTjgsPreview shows (without the red space outline); mode 1 takes the
        /// orientation from _tjgsVertical. Each slat gets the hatch when _tjgsFill.
        /// </summary>
        private void GenTjgs(RectInfo r)
        {
            var ents = new List<Entity>();
            // slatStart is the first index that may be hatched. In mode 0, index 0 is the bar
            // outline, which stays unhatched.
            int slatStart = 0;
            if (_tjgsMode == 0)
            {
                double gridH = _tjgsDepth - r.H + _tjgsSlotDepth;
                double gridTop = r.MinY + _tjgsSlotDepth;
                double gridY = gridTop - gridH;
                ents.Add(MakeRect(r.MinX, gridY, r.MaxX, gridTop, 256));
                slatStart = 1;
                CalcTjgsRects(r.MinX, gridY, r.MaxX, gridTop, r.W, true, ents);
            }
            else if (_tjgsVertical)
                CalcTjgsRects(r.MinX, r.MinY, r.MaxX, r.MaxY, r.W, true, ents);
            else
                CalcTjgsRects(r.MinX, r.MinY, r.MaxX, r.MaxY, r.H, false, ents);

            using (Transaction tr = _db.TransactionManager.StartTransaction())
            {
                BlockTable bt = tr.GetObject(_db.BlockTableId, OpenMode.ForRead) as BlockTable;
                BlockTableRecord btr = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;
                for (int i = 0; i < ents.Count; i++)
                {
                    // Colour 256 is ByLayer. It replaces the colour 3 that CalcTjgsRects gave each
                    // rectangle for the preview.
                    ents[i].ColorIndex = 256;
                    AddEntity(ents[i], btr, tr);
                    if (!_tjgsFill || i < slatStart) continue;
                    // The slat is added before its hatch because the hatch loop refers to the
                    // slat's ObjectId.
                    Hatch hatch = new Hatch();
                    hatch.SetDatabaseDefaults(_db);
                    hatch.HatchStyle = HatchStyle.Normal;
                    hatch.SetHatchPattern(HatchPatternType.PreDefined, _tjgsPattern);
                    hatch.PatternScale = _tjgsPatternScale;
                    hatch.Associative = false;
                    AddEntity(hatch, btr, tr);
                    // The fill colour chosen in the form wins over the layer config colour.
                    hatch.ColorIndex = _tjgsFillColor;
                    hatch.AppendLoop(HatchLoopTypes.Default, new ObjectIdCollection { ents[i].ObjectId });
                    // EvaluateHatch builds the fill from the loop. The hatch is not associative,
                    // so later edits to the slat do not update it.
                    hatch.EvaluateHatch(true);
                }
                tr.Commit();
            }
        }

        /// <summary>
        /// With isHorizontal true, each offset moves along X from x1 and the rectangle spans
        /// y1..y2. Otherwise it moves along Y from y1 and spans x1..x2. Each rectangle is
        /// boardThick wide and is dropped if it passes the far edge by more than 0.01.
        /// </summary>
        private void CalcTjgsRects(double x1, double y1, double x2, double y2, double totalSpan, bool isHorizontal, List<Entity> pv)
        {
            double boardThick = _tjgsBoardThick;
            double gap = _tjgsGap;
            int count = _tjgsCount;

            var positions = CalcTjgsPositions(totalSpan, boardThick, gap, count);
            if (positions == null || positions.Count == 0) return;

            foreach (var pos in positions)
            {
                if (isHorizontal)
                {
                    double rx1 = x1 + pos;
                    double rx2 = rx1 + boardThick;
                    if (rx2 <= x2 + 0.01)
                        pv.Add(MakeRect(rx1, y1, rx2, y2, 3));
                }
                else
                {
                    double ry1 = y1 + pos;
                    double ry2 = ry1 + boardThick;
                    if (ry2 <= y2 + 0.01)
                        pv.Add(MakeRect(x1, ry1, x2, ry2, 3));
                }
            }
        }

        /// <summary>
        /// Returns slat start offsets measured from 0 along totalSpan, in ascending order. Type 0
        /// anchors the slats to one side, and other types centre the group. Spacing mode 0 steps by
        /// boardThick + gap, and other spacing modes spread count slats evenly.
        /// </summary>
        private List<double> CalcTjgsPositions(double totalSpan, double boardThick, double gap, int count)
        {
            var positions = new List<double>();

            if (_tjgsType == 0)
            {
                double fixedMargin;
                double rightEdge;
                // Only one margin applies: margin mode 0 ignores the right margin, and other modes
                // ignore the left margin.
                if (_tjgsMarginMode == 0)
                {
                    fixedMargin = _tjgsLeftMargin;
                    rightEdge = totalSpan;
                }
                else
                {
                    fixedMargin = 0.0;
                    rightEdge = totalSpan - _tjgsRightMargin;
                }

                double leftEdge = fixedMargin;

                if (_tjgsSpacingMode == 0)
                {
                    if (_tjgsMarginMode == 0)
                    {
                        // Example: span 100, left margin 10, board 20 and gap 5 give 10, 35 and
                        // 60. The next slat would end at 105, which passes the 0.01 tolerance.
                        for (double x = leftEdge; x + boardThick <= rightEdge + 0.01; x += boardThick + gap)
                            positions.Add(x);
                    }
                    else
                    {
                        // Example: span 100, right margin 10, board 20 and gap 5 give 70, 45 and
                        // 20. The step to -5 fails the test, and the reverse gives 20, 45, 70.
                        for (double x = rightEdge - boardThick; x >= leftEdge - 0.01; x -= boardThick + gap)
                            positions.Add(x);
                        positions.Reverse();
                    }
                }
                else
                {
                    if (count <= 0) return positions;
                    double usable = rightEdge - leftEdge;
                    if (usable <= 0) return positions;

                    // A single slat is placed flush against the anchored side.
                    if (count == 1)
                    {
                        if (_tjgsMarginMode == 0)
                            positions.Add(leftEdge);
                        else
                            positions.Add(rightEdge - boardThick);
                    }
                    else
                    {
                        // The leftover length is shared between count-1 gaps. For example, usable
                        // 90, count 3 and board 20 give sp 15 and offsets 10, 45 and 80. A
                        // negative sp means the boards do not fit, and the list comes back empty.
                        double sp = (usable - count * boardThick) / (count - 1);
                        if (sp < 0) return positions;
                        if (_tjgsMarginMode == 0)
                        {
                            for (int i = 0; i < count; i++)
                                positions.Add(leftEdge + i * (boardThick + sp));
                        }
                        else
                        {
                            for (int i = 0; i < count; i++)
                                positions.Add(rightEdge - boardThick - i * (boardThick + sp));
                            positions.Reverse();
                        }
                    }
                }
            }
            else
            {
                if (_tjgsSpacingMode == 0)
                {
                    for (double x = 0.0; x + boardThick <= totalSpan + 0.01; x += boardThick + gap)
                        positions.Add(x);
                }
                else
                {
                    if (count <= 0) return positions;
                    if (count == 1)
                    {
                        // The offset 0 is then moved by the centring step below to (totalSpan -
                        // boardThick) / 2.
                        positions.Add(0.0);
                    }
                    else
                    {
                        double spacing = (totalSpan - count * boardThick) / (count - 1);
                        if (spacing < 0) return positions;
                        for (int i = 0; i < count; i++)
                            positions.Add(i * (boardThick + spacing));
                    }
                }

                if (positions.Count > 0)
                {
                    // Centring shifts every slat by half the unused end space. For example, span
                    // 100, board 20 and gap 5 give 0, 25, 50 and 75, ending at 95, so each offset
                    // moves by 2.5.
                    double last = positions[positions.Count - 1] + boardThick;
                    double gapTotal = totalSpan - last;
                    if (gapTotal > 0.01)
                    {
                        double shift = gapTotal / 2;
                        for (int i = 0; i < positions.Count; i++)
                            positions[i] += shift;
                    }
                }
            }

            return positions;
        }
    }
}
