/*
 * Implements the LX_MLS handle command. The user box-selects geometry, and its horizontal edges
 * are reduced to distinct Y levels. The first adjacent pair whose spacing matches a configured gap
 * becomes the upper and lower reference lines. The user then picks a start and end X, and
 * GenHandleEx writes closed rectangle polylines to model space in one of three layouts chosen by
 * _handleMode (0, 1 or 2). Between the two picks, HandlePreviewMonitor is attached to the editor's
 * PointMonitor and redraws the same layout at the cursor through ShowPreview. It reads only
 * _handleTopY, _handleBotY, _handleStartPt and the nullable temporary overrides, so the command
 * must set those before attaching it.
 */
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.ApplicationServices;
using System;
using System.Collections.Generic;

namespace TORLERO
{
    /// <summary>
    /// CabinetBuilder 免拉手功能: 基于2条水平线生成免拉手
    /// 支持 L型/U型/斜切型 三种模式
    /// </summary>
    public partial class CabinetBuilder
    {
        // ====== 命令方法 ======

        /// <summary>
        /// MLS命令: 免拉手(2线布局)
        /// 交互检查 → 框选2条水平线 → 识别线对 → 交互输入x1/x2 → 生成
        /// </summary>
        [CommandMethod("LX_MLS")]
        public void PlaceHandle()
        {
            // The editor and database are cached in shared fields so that the preview handler and
            // GenHandleEx, which take no document argument, work on the active drawing.
            Document doc = Application.DocumentManager.MdiActiveDocument;
            _ed = doc.Editor;
            _db = doc.Database;

            // Authorization is checked before any prompt; on failure the command returns without
            // touching the drawing.
            if (!CheckAuth(_ed)) return;
            _currentCommand = "LX_MLS";

            try
            {
                // 参数: 优先使用临时参数
                double hHang = _handleTempHang ?? LXSettings.HandleHang;
                // A non-null temporary value set by the SG, BH or XH keywords wins over the stored
                // setting. hHeight is the main panel height for modes 0 and 1, and bevelHeight is
                // used only by mode 2.
                double hHeight = _handleTempBottom ?? LXSettings.HandleHeight;
                double bevelHeight = _handleTempBevelHeight ?? LXSettings.BevelHandleHeight;
                // The backing strip thickness is fixed at 18 and passed to GenHandleEx; both
                // preview routines use the same literal, so changing it here alone would make
                // preview and result differ.
                double backThick = 18;
                // The line pair must match one of these gaps within 1 unit; with an empty list no
                // pair can match and the command stops with the mismatch message.
                List<double> gaps = LXSettings.ParseHandleGaps();
                // modeNames[mode] is indexed directly, so mode must stay in 0..2; the (mode + 1) %
                // 3 cycling below keeps it there.
                int mode = _handleMode;
                string[] modeNames = { "L型", "U型", "斜切型" };

                _ed.WriteMessage($"\n免拉手参数: 间距={LXSettings.HandleGap} 上挂={hHang:F1} 面板高={hHeight:F1} 斜切高={bevelHeight:F1} 背条高={backThick:F1} 模式={modeNames[mode]}");

                // 框选2条线
                PromptSelectionOptions pso = new PromptSelectionOptions();
                pso.MessageForAdding = "\n框选2条水平线(识别线): ";
                PromptSelectionResult selRes = _ed.GetSelection(pso);
                if (selRes.Status != PromptStatus.OK) return;

                SelectionSet ss = selRes.Value;
                // The count is of selected objects, not edges, so a single rectangle on its own is
                // refused here even though its edges would give two Y levels.
                if (ss.Count < 2)
                {
                    _ed.WriteMessage("\n至少需要选择2条线!");
                    return;
                }

                // 识别所有水平线
                List<double> horizontalLinesY = new List<double>();
                // Read-only pass: each Line or Polyline edge whose ends differ in Y by under 1
                // unit counts as horizontal. Its Y is kept only if no stored level lies within 1
                // unit, so near-duplicates collapse to the first value seen. Other entity types
                // are skipped.
                using (Transaction tr = _db.TransactionManager.StartTransaction())
                {
                    foreach (SelectedObject selectedObj in ss)
                    {
                        Entity entity = tr.GetObject(selectedObj.ObjectId, OpenMode.ForRead) as Entity;
                        if (entity == null) continue;

                        if (entity is Line line)
                        {
                            if (Math.Abs(line.StartPoint.Y - line.EndPoint.Y) < 1)
                            {
                                // The start point's Y stands for the whole line; the end may
                                // differ from it by up to 1.
                                double lineY = line.StartPoint.Y;
                                bool found = false;
                                foreach (double y in horizontalLinesY)
                                {
                                    if (Math.Abs(y - lineY) < 1) { found = true; break; }
                                }
                                if (!found) horizontalLinesY.Add(lineY);
                            }
                        }
                        else if (entity is Polyline poly)
                        {
                            // Every edge is checked, including the closing edge from the last
                            // vertex back to the first when the polyline is Closed, so a rectangle
                            // contributes both its top and bottom Y.
                            int numVertices = poly.NumberOfVertices;
                            for (int i = 0; i < (poly.Closed ? numVertices : numVertices - 1); i++)
                            {
                                // Only vertex positions are compared, so an arc segment whose two
                                // ends share a Y is treated as a horizontal edge too.
                                Point2d p1 = poly.GetPoint2dAt(i);
                                Point2d p2 = poly.GetPoint2dAt((i + 1) % numVertices);
                                if (Math.Abs(p1.Y - p2.Y) < 1)
                                {
                                    bool found = false;
                                    foreach (double y in horizontalLinesY)
                                    {
                                        if (Math.Abs(y - p1.Y) < 1) { found = true; break; }
                                    }
                                    if (!found) horizontalLinesY.Add(p1.Y);
                                }
                            }
                        }
                    }
                    // Nothing was opened for write; committing just ends the read transaction.
                    tr.Commit();
                }

                // Two distinct levels are required; for example, lines at Y 100 and 100.5 merge
                // into one level and fail this check.
                if (horizontalLinesY.Count < 2)
                {
                    _ed.WriteMessage("\n未找到2条水平线,请确认选择");
                    return;
                }

                // 按Y降序排序
                horizontalLinesY.Sort();
                horizontalLinesY.Reverse();

                // 按Y降序扫描相邻配对,匹配HandleGap列表中的值
                double topLineY = 0, botLineY = 0;
                double matchedGap = 0;
                bool matched = false;

                // Only neighbours in the sorted list are tested, and the first match from the top
                // wins. With levels 300, 200, 100 and gaps [100], 300-200 matches, so the pair is
                // 300/200 and 200/100 is never tried. A gap of 200 could not match 300/100 because
                // those levels are not adjacent.
                for (int i = 0; i < horizontalLinesY.Count - 1; i++)
                {
                    double diff = horizontalLinesY[i] - horizontalLinesY[i + 1];
                    foreach (double g in gaps)
                    {
                        if (Math.Abs(diff - g) < 1)
                        {
                            topLineY = horizontalLinesY[i];
                            botLineY = horizontalLinesY[i + 1];
                            matchedGap = g;
                            matched = true;
                            break;
                        }
                    }
                    if (matched) break;
                }

                if (!matched)
                {
                    // Lists every adjacent difference to one decimal, comma-separated, so the user
                    // can compare them against the configured gaps.
                    string pairInfo = "";
                    for (int i = 0; i < horizontalLinesY.Count - 1; i++)
                    {
                        pairInfo += $"{horizontalLinesY[i] - horizontalLinesY[i + 1]:F1}" +
                                    (i < horizontalLinesY.Count - 2 ? ", " : "");
                    }
                    _ed.WriteMessage($"\n未找到匹配间距的线对! 可用间距: [{pairInfo}] 需匹配: [{LXSettings.HandleGap}]");
                    return;
                }

                _ed.WriteMessage($"\n识别线对: Y={topLineY:F1} ~ {botLineY:F1} 间距={matchedGap:F1}");

                // The preview handler has no other access to the pair, so these fields must be set
                // before it is attached below.
                _handleTopY = topLineY;
                _handleBotY = botLineY;
                _handleMatchedGap = matchedGap;  // 保存匹配的间距值

                // 交互循环: 空格/SG/BH/XH切换模式
                while (true)
                {
                    // Each pass asks for a start point, then an end point. A keyword or a mode
                    // switch at either prompt restarts from the start prompt. An end pick or a
                    // cancelled end prompt returns; cancelling the start prompt breaks to the
                    // cleanup after the loop.
                    PromptPointOptions ppo1 = new PromptPointOptions(
                        $"\n[{modeNames[mode]}] 空格切换模式, SG上挂 BH背条 XH斜切, 点击开始位置: ");
                    // AllowNone makes Enter or space return PromptStatus.None, which this loop
                    // uses as the mode toggle.
                    ppo1.AllowNone = true;
                    ppo1.Keywords.Add("SG", "SG", "SG(临时上挂)");
                    ppo1.Keywords.Add("BH", "BH", "BH(背条高度)");
                    ppo1.Keywords.Add("XH", "XH", "XH(临时斜切)");
                    PromptPointResult ppr1 = _ed.GetPoint(ppo1);

                    string kw1 = ppr1.StringResult;
                    // 子菜单: 临时参数
                    if (!string.IsNullOrEmpty(kw1) && (kw1 == "SG" || kw1 == "BH" || kw1 == "XH"))
                    {
                        // Each override is written both to its field, so the preview sees it on
                        // later picks, and to the local, so GenHandleEx receives it. A cancelled
                        // number prompt leaves both unchanged.
                        if (kw1 == "SG")
                        {
                            PromptDoubleOptions sgPdo = new PromptDoubleOptions("\n输入临时上挂高度: ");
                            sgPdo.DefaultValue = hHang;
                            PromptDoubleResult sgPdr = _ed.GetDouble(sgPdo);
                            if (sgPdr.Status == PromptStatus.OK)
                            {
                                _handleTempHang = sgPdr.Value;
                                hHang = sgPdr.Value;
                                _ed.WriteMessage($"\n上挂高度临时设为 {hHang:F1}");
                            }
                        }
                        else if (kw1 == "BH")
                        {
                            PromptDoubleOptions bhPdo = new PromptDoubleOptions("\n输入背条高度: ");
                            // BH changes hHeight, the main band height in modes 0 and 1, and
                            // stores it in _handleTempBottom.
                            bhPdo.DefaultValue = hHeight;
                            PromptDoubleResult bhPdr = _ed.GetDouble(bhPdo);
                            if (bhPdr.Status == PromptStatus.OK)
                            {
                                _handleTempBottom = bhPdr.Value;
                                hHeight = bhPdr.Value;
                                _ed.WriteMessage($"\n背条高度临时设为 {hHeight:F1}");
                            }
                        }
                        else if (kw1 == "XH")
                        {
                            PromptDoubleOptions xhPdo = new PromptDoubleOptions("\n输入临时斜切板高度: ");
                            xhPdo.DefaultValue = bevelHeight;
                            PromptDoubleResult xhPdr = _ed.GetDouble(xhPdo);
                            if (xhPdr.Status == PromptStatus.OK)
                            {
                                _handleTempBevelHeight = xhPdr.Value;
                                bevelHeight = xhPdr.Value;
                                _ed.WriteMessage($"\n斜切板高度临时设为 {bevelHeight:F1}");
                            }
                        }
                        continue;
                    }

                    if (ppr1.Status == PromptStatus.None)
                    {
                        // Cycles 0 → 1 → 2 → 0 and saves the result in _handleMode, which is also
                        // read by the preview and at the start of the next run.
                        mode = (mode + 1) % 3;
                        _handleMode = mode;
                        _ed.WriteMessage($"\n→ {modeNames[mode]}");
                        ClearPreview();
                        continue;
                    }

                    if (ppr1.Status != PromptStatus.OK) break;

                    // Kept in a field because the preview handler computes x1 and x2 from it and
                    // the live cursor.
                    _handleStartPt = ppr1.Value;

                    // 注册PointMonitor实时预览
                    _ed.PointMonitor += HandlePreviewMonitor;

                    PromptPointOptions ppo2 = new PromptPointOptions(
                        $"\n[{modeNames[mode]}] 点击结束位置(空格切换模式, SG上挂 BH背条 XH斜切, ESC取消): ");
                    ppo2.AllowNone = true;
                    ppo2.Keywords.Add("SG", "SG", "SG(临时上挂)");
                    ppo2.Keywords.Add("BH", "BH", "BH(背条高度)");
                    ppo2.Keywords.Add("XH", "XH", "XH(临时斜切)");
                    PromptPointResult ppr2 = _ed.GetPoint(ppo2);

                    _ed.PointMonitor -= HandlePreviewMonitor;
                    // Clearing here means every branch below starts with no preview drawn.
                    ClearPreview();

                    // 阶段2子菜单: 临时参数
                    string kw2 = ppr2.StringResult;
                    if (!string.IsNullOrEmpty(kw2) && (kw2 == "SG" || kw2 == "BH" || kw2 == "XH"))
                    {
                        if (kw2 == "SG")
                        {
                            PromptDoubleOptions sgPdo = new PromptDoubleOptions("\n输入临时上挂高度: ");
                            sgPdo.DefaultValue = hHang;
                            PromptDoubleResult sgPdr = _ed.GetDouble(sgPdo);
                            if (sgPdr.Status == PromptStatus.OK)
                            {
                                _handleTempHang = sgPdr.Value;
                                hHang = sgPdr.Value;
                                _ed.WriteMessage($"\n上挂高度临时设为 {hHang:F1}");
                            }
                        }
                        else if (kw2 == "BH")
                        {
                            PromptDoubleOptions bhPdo = new PromptDoubleOptions("\n输入背条高度: ");
                            bhPdo.DefaultValue = hHeight;
                            PromptDoubleResult bhPdr = _ed.GetDouble(bhPdo);
                            if (bhPdr.Status == PromptStatus.OK)
                            {
                                _handleTempBottom = bhPdr.Value;
                                hHeight = bhPdr.Value;
                                _ed.WriteMessage($"\n背条高度临时设为 {hHeight:F1}");
                            }
                        }
                        else if (kw2 == "XH")
                        {
                            PromptDoubleOptions xhPdo = new PromptDoubleOptions("\n输入临时斜切板高度: ");
                            xhPdo.DefaultValue = bevelHeight;
                            PromptDoubleResult xhPdr = _ed.GetDouble(xhPdo);
                            if (xhPdr.Status == PromptStatus.OK)
                            {
                                _handleTempBevelHeight = xhPdr.Value;
                                bevelHeight = xhPdr.Value;
                                _ed.WriteMessage($"\n斜切板高度临时设为 {bevelHeight:F1}");
                            }
                        }
                        continue;
                    }

                    if (ppr2.Status == PromptStatus.None)
                    {
                        // No ClearPreview is needed here, unlike at the start prompt, since it was
                        // already cleared above.
                        mode = (mode + 1) % 3;
                        _handleMode = mode;
                        _ed.WriteMessage($"\n→ {modeNames[mode]}");
                        continue;
                    }

                    if (ppr2.Status == PromptStatus.OK)
                    {
                        // Ordering the two X values lets the user drag in either direction; start
                        // 500 and end 200 give x1 200, x2 500.
                        double x1 = Math.Min(_handleStartPt.X, ppr2.Value.X);
                        double x2 = Math.Max(_handleStartPt.X, ppr2.Value.X);
                        // _handleLeftDir carries the value the preview handler last computed from
                        // the cursor.
                        GenHandleEx(x1, x2, topLineY, botLineY, hHang, hHeight, backThick, mode, _handleLeftDir, bevelHeight);
                        _ed.WriteMessage($"\n免拉手已生成[{modeNames[mode]}]: X={x1:F1}~{x2:F1}");
                    }

                    // 完成后清除本次临时参数
                    _handleTempHang = null;
                    _handleTempBevelHeight = null;
                    _handleTempBottom = null;
                    // One placement ends the command. Both a finished and a cancelled end pick
                    // reach here, and the overrides cleared above mean the next run starts from
                    // the stored settings.
                    return;
                }

                // Reached only when the start prompt is cancelled; the preview and overrides are
                // dropped as on the other exit.
                ClearPreview();
                _handleTempHang = _handleTempBevelHeight = _handleTempBottom = null;
            }
            catch (System.Exception ex)
            {
                // Removing a handler that is not attached does nothing, so this works whichever
                // prompt the exception came from. Clearing the preview leaves no temporary
                // graphics behind.
                _ed.PointMonitor -= HandlePreviewMonitor;
                ClearPreview();
                _ed.WriteMessage($"\n错误: {ex.Message}");
            }
        }

        // ====== 免拉手实时预览 ======

        /// <summary>
        /// 计算免拉手预览实体(不写入数据库)
        /// </summary>
        private List<Autodesk.AutoCAD.DatabaseServices.Entity> CalcHandlePreview(Point3d cursor, RectInfo r)
        {
            // Builds the same rectangles as HandlePreviewMonitor for a given cursor and returns
            // them instead of showing them; like the monitor, it also updates _handleLeftDir.
            var entities = new List<Autodesk.AutoCAD.DatabaseServices.Entity>();

            // 本地副本参数,不修改静态配置
            double hHang = _handleTempHang ?? LXSettings.HandleHang;
            double hHeight = _handleTempBottom ?? LXSettings.HandleHeight;
            double backThick = 18;
            int mode = _handleMode;

            double x1 = Math.Min(_handleStartPt.X, cursor.X);
            double x2 = Math.Max(_handleStartPt.X, cursor.X);

            double mid = (x1 + x2) / 2.0;
            // True when the cursor is the left end of the span, i.e. the drag went left of the
            // start. For example, start 500 and cursor 200 give mid 350 and true; equal X gives
            // false.
            _handleLeftDir = cursor.X < mid;

            switch (mode)
            {
                case 0: // L型: 背条 + 正常把手
                    // Preview and output share one layout: the backing strip sits just below the
                    // lower line, from botLineY-hHang-18 up to botLineY-hHang, and the side panel
                    // starts there and spans hHeight. With botLineY=100, hHang=10, hHeight=40:
                    // back 72~90, side 90~130.
                    double backTop_L = _handleBotY - hHang - backThick;
                    double backBot_L = _handleBotY - hHang;
                    double sideTop_L = backBot_L;
                    double sideBot_L = sideTop_L + hHeight;
                    entities.Add(MakeRect(x1, backTop_L, x2, backBot_L, 3));
                    entities.Add(MakeRect(x1, sideTop_L, x2, sideBot_L, 3));
                    break;

                case 1: // U型: L型 → 两侧各加一块
                    // U-type stacks three bands centred between the two lines: a BoardThick band,
                    // a hHeight core and another BoardThick band. With lines at 200 and 100,
                    // hHeight 40 and BoardThick 18: 74~92, 92~132, 132~150.
                    double panelH = hHeight + LXSettings.BoardThick * 2;
                    double panelCenterY = (_handleTopY + _handleBotY) / 2.0;
                    double panelTop = panelCenterY + panelH / 2.0;
                    double panelBot = panelCenterY - panelH / 2.0;
                    double innerTop = panelTop - LXSettings.BoardThick;
                    double innerBot = panelBot + LXSettings.BoardThick;

                    entities.Add(MakeRect(x1, panelBot, x2, innerBot, 3));
                    entities.Add(MakeRect(x1, innerBot, x2, innerTop, 3));
                    entities.Add(MakeRect(x1, innerTop, x2, panelTop, 3));
                    break;

                default: // 斜切型: 仅一块斜切板
                    // The bevel band rises from botLineY - hHang by the bevel height; with
                    // botLineY 100, hHang 10 and height 30 it spans 90~120. hHeight plays no part
                    // here.
                    double bBot = _handleBotY - hHang;
                    double bTop = _handleBotY - hHang + (_handleTempBevelHeight ?? LXSettings.BevelHandleHeight);
                    entities.Add(MakeRect(x1, bBot, x2, bTop, 3));
                    break;
            }

            return entities;
        }

        /// <summary>
        /// PointMonitor事件处理
        /// </summary>
        private void HandlePreviewMonitor(object sender, Autodesk.AutoCAD.EditorInput.PointMonitorEventArgs e)
        {
            // Runs on every cursor move during the end-point prompt; any exception is swallowed so
            // that a failed preview never interrupts the prompt.
            try
            {
                // Uses the point the editor computed for the cursor rather than the raw pointer
                // position.
                Point3d cursor = e.Context.ComputedPoint;

                // 本地副本参数
                double hHang = _handleTempHang ?? LXSettings.HandleHang;
                double hHeight = _handleTempBottom ?? LXSettings.HandleHeight;
                double backThick = 18;
                // The shared fields are read on every event, so overrides entered on an earlier
                // pass show up at once.
                int mode = _handleMode;

                double x1 = Math.Min(_handleStartPt.X, cursor.X);
                double x2 = Math.Max(_handleStartPt.X, cursor.X);

                double mid = (x1 + x2) / 2.0;
                _handleLeftDir = cursor.X < mid;

                // 生成3种模式的预览实体
                var entities = new List<Autodesk.AutoCAD.DatabaseServices.Entity>();

                switch (mode)
                {
                    case 0: // L型
                        double backTop_L = _handleBotY - hHang - backThick;
                        double backBot_L = _handleBotY - hHang;
                        double sideTop_L = backBot_L;
                        double sideBot_L = sideTop_L + hHeight;
                        entities.Add(MakeRect(x1, backTop_L, x2, backBot_L, 3));
                        entities.Add(MakeRect(x1, sideTop_L, x2, sideBot_L, 3));
                        break;

                    case 1: // U型
                        // The U layout ignores hHang and is centred between the two lines. Its
                        // total height, hHeight + 2·BoardThick, does not depend on the gap, so if
                        // it exceeds the gap the bands reach past the lines.
                        double panelH = hHeight + LXSettings.BoardThick * 2;
                        double panelCenterY = (_handleTopY + _handleBotY) / 2.0;
                        double panelTop = panelCenterY + panelH / 2.0;
                        double panelBot = panelCenterY - panelH / 2.0;
                        double innerTop = panelTop - LXSettings.BoardThick;
                        double innerBot = panelBot + LXSettings.BoardThick;
                        entities.Add(MakeRect(x1, panelBot, x2, innerBot, 3));
                        entities.Add(MakeRect(x1, innerBot, x2, innerTop, 3));
                        entities.Add(MakeRect(x1, innerTop, x2, panelTop, 3));
                        break;

                    default: // 斜切型
                        double bBot = _handleBotY - hHang;
                        double bTop = _handleBotY - hHang + (_handleTempBevelHeight ?? LXSettings.BevelHandleHeight);
                        entities.Add(MakeRect(x1, bBot, x2, bTop, 3));
                        break;
                }

                // ShowPreview receives a freshly built list on each event.
                ShowPreview(entities);
            }
            catch { }
        }

        // ====== 免拉手生成 ======

        /// <summary>
        /// 生成免拉手(实际创建实体)
        /// mode: 0=L型, 1=U型, 2=斜切型
        /// </summary>
        private void GenHandleEx(double x1, double x2, double topLineY, double botLineY,
            double hHang, double hHeight, double backThick, int mode, bool leftDir, double bevelHeight)
        {
            // The using declaration disposes the transaction when the method ends. If any step
            // throws before Commit, the transaction is aborted and no band is added.
            using var t = _db.TransactionManager.StartTransaction();

            var bt = (BlockTable)t.GetObject(_db.BlockTableId, OpenMode.ForRead);
            // Model space is opened for write once and shared by every band this call adds.
            var ms = (BlockTableRecord)t.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

            // 在x1~x2之间按给定上下Y添加闭合矩形
            void AddBand(double yA, double yB)
            {
                // Vertices run (x1,yA) → (x2,yA) → (x2,yB) → (x1,yB) and the polyline is closed,
                // so yA and yB may be given in either order.
                var pl = new Polyline();
                pl.AddVertexAt(0, new Point2d(x1, yA), 0, 0, 0);
                pl.AddVertexAt(1, new Point2d(x2, yA), 0, 0, 0);
                pl.AddVertexAt(2, new Point2d(x2, yB), 0, 0, 0);
                pl.AddVertexAt(3, new Point2d(x1, yB), 0, 0, 0);
                pl.Closed = true;
                AddEntity(pl, ms, t, false);
            }

            switch (mode)
            {
                case 0: // L型: 背条 + 正常把手
                    // backThick here is the 18 passed by the caller, not the handle height.
                    double backTop = botLineY - hHang - backThick;
                    double backBot = botLineY - hHang;
                    double sideTop = backBot;
                    double sideBot = sideTop + hHeight;
                    AddBand(backTop, backBot);
                    AddBand(sideTop, sideBot);
                    break;
                case 1: // U型: L型基础上两侧各加一块
                    // Same arithmetic as the preview. innerBot and innerTop are edges shared by
                    // neighbouring bands, so the three rectangles stack with no gap or overlap.
                    double panelH = hHeight + LXSettings.BoardThick * 2;
                    double panelCenterY = (topLineY + botLineY) / 2.0;
                    double panelBot = panelCenterY - panelH / 2.0;
                    double panelTop = panelCenterY + panelH / 2.0;
                    double innerBot = panelBot + LXSettings.BoardThick;
                    double innerTop = panelTop - LXSettings.BoardThick;
                    AddBand(panelBot, innerBot);
                    AddBand(innerBot, innerTop);
                    AddBand(innerTop, panelTop);
                    break;
                default: // 斜切型: 仅一块斜切板(不依赖完整厚度)
                    double bBot = botLineY - hHang;
                    // bevelHeight is the value the command resolved from the XH override or
                    // BevelHandleHeight.
                    double bTop = botLineY - hHang + bevelHeight;
                    AddBand(bBot, bTop);
                    break;
            }

            // A single commit makes every band of this placement appear in the drawing together.
            t.Commit();
        }
    }
}
