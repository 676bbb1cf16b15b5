/*
 * Implements the plugin's start-up command and two board-drawing commands for cabinet drawings in
 * AutoCAD. Every command first rebinds the shared _ed and _db fields to the active document and
 * stops unless CheckAuth passes, so later helpers work on the drawing the user is in. LX_INIT
 * loads settings, rebuilds four dimension styles that share one SimSun text style, writes and
 * loads a LISP alias file, and may extend the support path. LX_BJBF and LX_ZLB find a closed
 * rectangular space near the cursor, show a live preview rectangle while the cursor moves, and on
 * a click draw the board rectangle into model space in its own transaction.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.DatabaseServices.Filters;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.GraphicsInterface;
using NPinyin;

namespace TORLERO
{
    public partial class CabinetBuilder
    {
        // ============================================================
        // LX_INIT - 初始化插件
        // ============================================================
        [CommandMethod("LX_INIT")]
        public void InitPlugin()
        {
            // 检测是否已初始化
            bool wasAlreadyInited = LXPlugin._pluginInited;
            // The flag is read before it is set so the message below can tell a first run from a
            // repeat. It is set before the authorisation check, so it stays set even when
            // CheckAuth fails.
            LXPlugin._pluginInited = true;

            // 获取活动文档编辑器和数据库
            Document doc = Application.DocumentManager.MdiActiveDocument;
            _ed = doc.Editor;
            _db = doc.Database;
            // The order matters: the config load comes first, and AuthServerUrl is copied into
            // _authServerUrl only after both loads, so CheckAuth below sees the freshly loaded
            // value.
            LXSettings.LoadConfig();  // 先加载auth_server配置
            LXSettings.LoadParams();
            _authServerUrl = LXSettings.AuthServerUrl;
            _currentCommand = "LX_INIT";

            // When authorisation fails, nothing else happens: no dimension styles, no aliases, no
            // support path change.
            if (!CheckAuth(_ed))
            {
                _ed.WriteMessage("\n未授权，请登录后使用");
                return;
            }

            _ed.WriteMessage("\nLX " + (wasAlreadyInited ? "重新加载" : "已初始化") + " v" + LXSettings.LXVersion);
            // ActiveDoorGapScheme is zero-based and printed one-based, so scheme index 0 is shown
            // as 1.
            _ed.WriteMessage("\n  板厚=" + LXSettings.BoardThick.ToString("F1") +
                             " 门缝方案=" + (LXSettings.ActiveDoorGapScheme + 1).ToString() +
                             "(" + LXSettings.CurrentDoorGap.Name + ")");
            // This runs on every LX_INIT, so existing styles with these names are overwritten with
            // the fixed values below.
            EnsureDimStyles();

            RegisterAliases();

            // 插件目录含图案文件时, 将其加入 ACAD 支持路径
            try
            {
                // asmDir is the folder holding the loaded plugin assembly; the pattern file is
                // looked for only there.
                string asmDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (File.Exists(Path.Combine(asmDir, "TORLERO-WOOD.pat")))
                {
                    // 支持路径不是系统变量, 而是选项对象 (宿主中为 COM 对象, 后期绑定) 的 Files.SupportPath
                    object files = Application.Preferences.GetType().InvokeMember("Files", BindingFlags.GetProperty, null, Application.Preferences, null);
                    // SupportPath is a single semicolon-separated string, which is why it is split
                    // below and appended to with a leading semicolon.
                    string acadPath = files.GetType().InvokeMember("SupportPath", BindingFlags.GetProperty, null, files, null) as string;
                    // The folder is appended only when the current support path does not already
                    // list it (a listed subfolder such as asmDir\Support does not count). Running
                    // LX_INIT repeatedly therefore does not grow the support path. Any failure here
                    // is ignored and does not stop initialisation.
                    if (acadPath != null && !acadPath.Split(';').Contains(asmDir, StringComparer.OrdinalIgnoreCase))
                        files.GetType().InvokeMember("SupportPath", BindingFlags.SetProperty, null, files, new object[] { acadPath + ";" + asmDir });
                }
            }
            catch
            {
            }

            _ed.WriteMessage("\n  输入 LX_SET 打开设置界面");
        }

        /// <summary>
        /// Every style and the text style are created or updated inside one transaction. If any
        /// step throws, Commit is never reached and disposing the transaction aborts it, so none of
        /// the four styles changes; the error is only printed.
        /// </summary>
        private void EnsureDimStyles()
        {
            try
            {
                using (Transaction tr = _db.TransactionManager.StartTransaction())
                {
                    DimStyleTable dst = (DimStyleTable)tr.GetObject(_db.DimStyleTableId, OpenMode.ForRead);
                    // The table must be writable because EnsureDimStyle may Add a new record to
                    // it.
                    dst.UpgradeOpen();
                    // 获取或创建宋体文字样式
                    ObjectId txtStyleId = GetOrCreateSimSunTextStyle(tr);
                    // 4种标注样式: 精度(0/3) × 字体(10号/7)
                    EnsureDimStyle(tr, dst, txtStyleId, "TORLERO-带小数", 3, 10.0);
                    EnsureDimStyle(tr, dst, txtStyleId, "TORLERO-无小数", 0, 10.0);
                    EnsureDimStyle(tr, dst, txtStyleId, "TORLERO-带小数-2", 3, 7.0);
                    EnsureDimStyle(tr, dst, txtStyleId, "TORLERO-无小数-2", 0, 7.0);
                    tr.Commit();
                    _ed.WriteMessage("\n  已刷新标注样式: TORLERO-带小数 / TORLERO-无小数 / TORLERO-带小数-2 / TORLERO-无小数-2");
                }
            }
            catch (System.Exception ex)
            {
                _ed.WriteMessage("\n  标注样式创建失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Finds the named style or creates it, then always writes the same property set. Only
        /// precision and text height differ between the four calls, and any manual edits to these
        /// properties are reset on each run.
        /// </summary>
        private void EnsureDimStyle(Autodesk.AutoCAD.DatabaseServices.Transaction tr,
            DimStyleTable dst, ObjectId txtStyleId, string name, short precision, double textHeight)
        {
            DimStyleTableRecord style;
            if (dst.Has(name))
            {
                style = (DimStyleTableRecord)tr.GetObject(dst[name], OpenMode.ForWrite);
            }
            else
            {
                style = new DimStyleTableRecord();
                style.Name = name;
                dst.Add(style);
                // A new record must be registered with the transaction, or it would not be
                // committed with it.
                tr.AddNewlyCreatedDBObject(style, true);
            }

            // === 颜色 ===
            style.Dimclrd = Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, 251); // 尺寸线
            style.Dimclre = Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, 251); // 尺寸界线
            style.Dimclrt = Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, 4); // 文字
            style.Dimdli = 3.75;       // 基线间距 (DIMDLI)
            style.Dimexe = 1.0;        // 延伸超出量 (DIMEXE)
            style.Dimexo = 3.0;        // 延伸偏移原点 (DIMEXO)

            // === 文字外观 ===
            style.DimfxlenOn = true;   // 启用固定长度延伸线
            style.Dimfxlen = 1.0;      // 延伸线长度 (DIMFXL)
            style.Dimasz = 1.5;        // 箭头大小 (DIMASZ)
            style.Dimtsz = 1.5;        // 斜杠长度 (DIMTSZ)
            // DIMSCALE is set to 10 below and multiplies these sizes. For example, text height 7
            // gives text 70 drawing units tall, and the 1.5 arrow size becomes 15.
            style.Dimtxt = textHeight;   // 文字高度 (DIMTXT)

            // === 文字位置与对齐 ===
            style.Dimtad = 0;          // 文字垂直居中
            style.Dimjust = 0;         // 文字水平居中
            style.Dimtih = true;       // 文字在尺寸线内强制水平
            style.Dimtix = true;       // 强制文字放在尺寸界线之间
            style.Dimgap = 1.0;        // 尺寸线与标注文本距离

            // === 整体比例 ===
            style.Dimscale = 10.0;     // DIMSCALE 比例因子

            // === 精度 ===
            style.Dimdec = precision;  // 标注精度 (DIMDEC)

            // === 文字样式 ===
            style.Dimtxsty = txtStyleId; // 宋体文字样式 (DIMTXSTY)
        }

        /// <summary>
        /// Opens the table for read and upgrades only when it must add a record. An existing style
        /// named 宋体 is returned as is; its font file is not checked or changed.
        /// </summary>
        private ObjectId GetOrCreateSimSunTextStyle(Autodesk.AutoCAD.DatabaseServices.Transaction tr)
        {
            TextStyleTable tst = (TextStyleTable)tr.GetObject(_db.TextStyleTableId, OpenMode.ForRead);
            if (tst.Has("宋体"))
                return tst["宋体"];
            tst.UpgradeOpen();
            TextStyleTableRecord record = new TextStyleTableRecord();
            record.Name = "宋体";
            record.FileName = "simsun.ttf";
            ObjectId recordId = tst.Add(record);
            tr.AddNewlyCreatedDBObject(record, true);
            return recordId;
        }

        /// <summary>
        /// Looks the name up in a read-only transaction that is never committed, which loses
        /// nothing because nothing is changed. If no style has that name, it returns the drawing's
        /// current dimension style instead of failing.
        /// </summary>
        private ObjectId GetDimStyleId(string styleName)
        {
            using (Autodesk.AutoCAD.DatabaseServices.Transaction tr = _db.TransactionManager.StartTransaction())
            {
                DimStyleTable dst = (DimStyleTable)tr.GetObject(_db.DimStyleTableId, OpenMode.ForRead);
                if (dst.Has(styleName)) return dst[styleName];
                return _db.Dimstyle; // 回退当前标注样式
            }
        }

        /// <summary>
        /// Regenerates the alias file from scratch from LXSettings.AllCommands. The file is
        /// rewritten even when no alias exists, so it never keeps stale entries. Errors, for
        /// example from file access, are reported and do not stop LX_INIT.
        /// </summary>
        private void RegisterAliases()
        {
            try
            {
                string lxDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TORLERO");
                if (!Directory.Exists(lxDir)) Directory.CreateDirectory(lxDir);
                string aliasFile = Path.Combine(lxDir, "lx_aliases.lsp");

                var sb = new StringBuilder();
                sb.AppendLine("; TORLERO 命令别名 - 自动生成,请勿手动编辑");
                sb.AppendLine("; 修改别名请用 LX_SET 命令设置界面");
                sb.AppendLine();

                int aliasCount = 0;
                foreach (var cmdName in LXSettings.AllCommands)
                {
                    string alias = LXSettings.GetAlias(cmdName);
                    // An empty alias, or one equal to the command name, is skipped. Such an alias
                    // would otherwise define a LISP command that just calls itself by the same
                    // name.
                    if (!string.IsNullOrEmpty(alias) && alias != cmdName)
                    {
                        // Each entry becomes a LISP command function. For example, alias BJ for
                        // LX_BJBF writes (defun c:BJ () (command "LX_BJBF") (princ)); princ
                        // suppresses the echoed return value.
                        sb.AppendLine("(defun c:" + alias + " () (command \"" + cmdName + "\") (princ))");
                        _ed.WriteMessage("\n  " + alias + " -> " + cmdName);
                        aliasCount++;
                    }
                }

                File.WriteAllText(aliasFile, sb.ToString(), Encoding.UTF8);

                if (aliasCount > 0)
                {
                    // Backslashes become forward slashes because a backslash starts an escape
                    // inside a LISP string. SendStringToExecute queues the load to run after the
                    // current command finishes, so the aliases are not usable until LX_INIT has
                    // returned.
                    Application.DocumentManager.MdiActiveDocument.SendStringToExecute(
                        "(load \"" + aliasFile.Replace("\\", "/") + "\") ", false, false, true);
                    _ed.WriteMessage("\n  已注册 " + aliasCount + " 个命令别名并加载");
                }
                else
                {
                    _ed.WriteMessage("\n  无自定义别名");
                }
            }
            catch (System.Exception ex)
            {
                _ed.WriteMessage("\n  别名注册失败: " + ex.Message);
            }
        }

        // ============================================================
        // LX_BJBF - 板件布放
        // ============================================================
        [CommandMethod("LX_BJBF")]
        public void PlaceBoard()
        {
            // 重新获取编辑器和数据库 支持跨图纸工作
            Document doc = Application.DocumentManager.MdiActiveDocument;
            // These are rebound so the command works in whichever drawing is active now, not the
            // one used by the previous command.
            _ed = doc.Editor;
            _db = doc.Database;

            if (!CheckAuth(_ed)) return;

            _currentCommand = "LX_BJBF";

            List<Point3d> placedPoints = new List<Point3d>();

            try
            {
                // 输入偏移距离
                string diagPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TORLERO", "bjbf_diag.log");
                // Appends a timestamped trace line to bjbf_diag.log in the TORLERO
                // application-data folder, recording the stored offset and thickness before the
                // prompt.
                File.AppendAllText(diagPath, string.Format("[{0:HH:mm:ss.fff}] ENTER LastBoardOffset={1} BoardThick={2}\n", DateTime.Now, LXSettings.LastBoardOffset, LXSettings.BoardThick));
                var defPrompt = new PromptDoubleOptions("\n偏移距离 <" + LXSettings.LastBoardOffset.ToString("F1") + ">: ");
                defPrompt.DefaultValue = LXSettings.LastBoardOffset;
                // AllowNone lets a bare Enter return status None, which the line below treats as
                // "keep the shown default".
                defPrompt.AllowNone = true;
                var offsetResult = _ed.GetDouble(defPrompt);
                File.AppendAllText(diagPath, string.Format("[{0:HH:mm:ss.fff}] GetDouble Status={1} Value={2} LastBoardOffset(now)={3}\n", DateTime.Now, (int)offsetResult.Status, offsetResult.Value, LXSettings.LastBoardOffset));
                if (offsetResult.Status == PromptStatus.Cancel) { File.AppendAllText(diagPath, string.Format("[{0:HH:mm:ss.fff}] RETURN status=-5002\n", DateTime.Now)); return; }
                // Only Cancel aborts. OK uses the typed value, and any other status, including
                // None from Enter, reuses LastBoardOffset.
                double bjOffset = (offsetResult.Status == PromptStatus.OK) ? offsetResult.Value : LXSettings.LastBoardOffset;
                File.AppendAllText(diagPath, string.Format("[{0:HH:mm:ss.fff}] bjOffset={1} (Status==5100?{2}) -> LastBoardOffset={3}\n", DateTime.Now, bjOffset, (offsetResult.Status == PromptStatus.OK), bjOffset));
                // The offset is saved before any space is picked, so the next prompt offers it as
                // the default even if placement is then cancelled.
                LXSettings.LastBoardOffset = bjOffset; LXSettings.SaveConfig();

                double bjThick = LXSettings.BoardThick;

                // 清除上一轮的射线线段, 避免残留
                _rayHSegs = null;
                _rayVSegs = null;

                // The lambda captures this run's offset and thickness and recomputes the nearest
                // edge and reference line for every cursor position. That way the preview follows
                // the same rules GenBoard uses for the final board.
                _currentPreviewFn = (cursor, r) =>
                {
                    string edge = GetNearestEdge(cursor, r);
                    // 根据标识线动态计算参考线
                    double refPos = CalcRefEdge(r, edge, cursor);
                    return CalcBoardPreview(r, edge, refPos, bjOffset, bjThick);
                };

                // A null result means no space was chosen, for example after Esc; the preview is
                // cleared and the command ends.
                RectInfo rect = PickSpace("鼠标移到闭合空间内预览,点击生成板件");
                if (rect == null) { ClearPreview(); return; }

                ClearPreview();
                // The edge and reference line come from _lastCursor, the same input the preview
                // lambda saw, so the drawn board lands where the last preview was shown.
                string firstEdge = GetNearestEdge(_lastCursor, rect);
                double firstRefPos = CalcRefEdge(rect, firstEdge, _lastCursor);

                // 板件长度检查(立板: 板高; 横板: 板宽)
                double boardLen = (firstEdge == "L" || firstEdge == "R") ? (rect.MaxY - rect.MinY) : (rect.MaxX - rect.MinX);
                // 检查板件长度是否超过限制
                int warnColor = (LXSettings.BoardMaxLength > 0 &&
                                 boardLen > LXSettings.BoardMaxLength) ? 1 : 256;
                if (warnColor == 1)
                    _ed.WriteMessage(
                        "\n? 警告: 板件长度=" + boardLen.ToString("F1") +
                        "mm 超过限制 " + LXSettings.BoardMaxLength.ToString("F1") + "mm!");

                // 计算板件中心用于去重
                double bCx, bCy;
                // The centre uses the same offsets as GenBoard. For example, edge L with reference
                // 100, offset 0 and thickness 18 gives centre X = 100 + 0 + 9 = 109, and Y at the
                // space's mid-height.
                switch (firstEdge)
                {
                    case "L": bCx = firstRefPos + bjOffset + bjThick / 2; bCy = (rect.MinY + rect.MaxY) / 2; break;
                    case "R": bCx = firstRefPos - bjOffset - bjThick / 2; bCy = (rect.MinY + rect.MaxY) / 2; break;
                    case "T": bCx = (rect.MinX + rect.MaxX) / 2; bCy = firstRefPos - bjOffset - bjThick / 2; break;
                    default:  bCx = (rect.MinX + rect.MaxX) / 2; bCy = firstRefPos + bjOffset + bjThick / 2; break;
                }
                // Two centres count as the same board when both X and Y differ by at most 0.5.
                bool dup = false;
                foreach (var p in placedPoints)
                    if (Math.Abs(bCx - p.X) <= 0.5 && Math.Abs(bCy - p.Y) <= 0.5) { dup = true; break; }
                if (!dup) { placedPoints.Add(new Point3d(bCx, bCy, 0)); GenBoard(rect, firstEdge, firstRefPos, bjOffset, bjThick, warnColor); }
                else      { _ed.WriteMessage("\n跳过重复位置的板件"); }

                _ed.WriteMessage("\n板件: " + EdgeName(firstEdge) + " 参考线=" + firstRefPos.ToString("F1") +
                    " 偏移=" + bjOffset.ToString("F1") + " 板厚=" + bjThick.ToString("F1"));

            }
            catch (System.Exception ex)
            {
                // Removing a handler that is not attached has no effect in C#, so this detach runs
                // regardless of how far the command got before the error.
                _ed.PointMonitor -= MonitorPreview;

                ClearPreview();
                _ed.WriteMessage("\n错误: " + ex.Message);
            }
        }

        // 板件预览: 距参考线 offset 起, 厚 thick, 沿该边贯通整个空间
        private List<Entity> CalcBoardPreview(RectInfo r, string edge, double refPos, double offset, double thick)
        {
            var pv = new List<Entity>();
            // An empty RectInfo (cursor outside any space) shows nothing.
            if (r.W < 1 || r.H < 1) return pv;
            // L and B measure away from the reference line in the positive direction, R and T in
            // the negative. For example, edge R with reference 600, offset 0 and thickness 18
            // spans X 582 to 600. Any edge other than L, R or T takes the default branch.
            switch (edge)
            {
                case "L": pv.Add(MakeRect(refPos + offset, r.MinY, refPos + offset + thick, r.MaxY, 3)); break;
                case "R": pv.Add(MakeRect(refPos - offset - thick, r.MinY, refPos - offset, r.MaxY, 3)); break;
                case "T": pv.Add(MakeRect(r.MinX, refPos - offset - thick, r.MaxX, refPos - offset, 3)); break;
                default:  pv.Add(MakeRect(r.MinX, refPos + offset, r.MaxX, refPos + offset + thick, 3)); break;
            }
            return pv;
        }

        // 生成板件: 与 CalcBoardPreview 同一位置, 超长时 warnColor=1
        private void GenBoard(RectInfo r, string edge, double refPos, double offset, double thick, int warnColor)
        {
            // The coordinates here must stay identical to CalcBoardPreview's switch, or the drawn
            // board would not match the preview. The board is drawn in colour warnColor, where 1
            // marks an over-length board.
            using (Transaction tr = _db.TransactionManager.StartTransaction())
            {
                BlockTable bt = tr.GetObject(_db.BlockTableId, OpenMode.ForRead) as BlockTable;
                BlockTableRecord btr = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;
                switch (edge)
                {
                    case "L": DrawRect(btr, tr, refPos + offset, r.MinY, refPos + offset + thick, r.MaxY, warnColor); break;
                    case "R": DrawRect(btr, tr, refPos - offset - thick, r.MinY, refPos - offset, r.MaxY, warnColor); break;
                    case "T": DrawRect(btr, tr, r.MinX, refPos - offset - thick, r.MaxX, refPos - offset, warnColor); break;
                    default:  DrawRect(btr, tr, r.MinX, refPos + offset, r.MaxX, refPos + offset + thick, warnColor); break;
                }
                tr.Commit();
            }
        }

        // ============================================================
        // LX_SET - 参数设置界面
        // ============================================================
        [CommandMethod("LX_SET")]
        public void ShowSettings() {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            _ed = doc.Editor;
            _db = doc.Database;
            if (!CheckAuth(_ed)) return;

            _currentCommand = "LX_SET";
            try {
                // The modal dialog blocks the command until the form is closed.
                Application.ShowModalDialog(new SettingsForm());
            } catch (System.Exception ex) {
                _ed.WriteMessage("\n打开设置界面失败: " + ex.Message);
            }
        }

        // ============================================================
        // LX_ZLB - 中立板 (鼠标移动实时预览 + 连续放置)
        // - 左右各半板厚
        // ============================================================
        [CommandMethod("LX_ZLB")]
        public void PlaceMidBoard()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            _ed = doc.Editor;
            _db = doc.Database;
            if (!CheckAuth(_ed)) return;
            _currentCommand = "LX_ZLB";

            // This list lives for the whole loop, so duplicate detection covers every board placed
            // during one run of LX_ZLB.
            List<Point3d> placedPoints_ZLB = new List<Point3d>();
            bool vertical = true; // 默认竖向中立板, 空格切换

            try
            {
                double totalT = LXSettings.BoardThick;  // 中立板总厚度=板厚(左右各半)
                double halfT = totalT / 2.0;

                // 清除上一轮的射线线段, 避免残留
                _rayHSegs = null;
                _rayVSegs = null;

                _ed.WriteMessage("\n中立板: 空格=切换竖/横, 点击生成, ESC退出");

                // 主循环: 空格=切换方向, 左键=放, ESC=退
                Point3d pt;
                while (true)
                {
                    // The monitor reads the shared _midVertical field, so it is refreshed before
                    // each prompt. Removing the handler before adding it keeps it from being
                    // attached twice across loop passes.
                    _midVertical = vertical;
                    _ed.PointMonitor -= MonitorMidBoardPreview;
                    _ed.PointMonitor += MonitorMidBoardPreview;
                    var ptOpts = new PromptPointOptions("\n" + (vertical ? "[竖向立板]" : "[横向立板]") + " 空格切换: ");
                    ptOpts.AllowNone = true;
                    var pr = _ed.GetPoint(ptOpts);
                    // Enter or space returns None and only toggles the orientation; the loop then
                    // prompts again. Any status other than None or OK, such as Esc, exits through
                    // the else break below.
                    if (pr.Status == PromptStatus.None) { vertical = !vertical; _ed.WriteMessage("\n→ " + (vertical ? "竖向立板" : "横向立板")); ClearPreview(); }
                    else if (pr.Status == PromptStatus.OK)
                    {
                        // 确认放置 - 清理预览
                        _ed.PointMonitor -= MonitorMidBoardPreview;
                        ClearPreview();

                        pt = pr.Value;
                        RectInfo rect = FindRectAtPoint(pt);
                        // 鼠标可能因像素差点在边界线上, 尝试小偏移
                        if (rect == null)
                        {
                            // A click on a boundary line may miss every space, so the point is
                            // nudged 5 toward the last monitored cursor along the board's length.
                            // A vertical board moves only in Y, so its clicked X is kept. For
                            // example, pt.Y 100 with cursor Y 103 retries at Y 105.
                            double tiny = 5; // 5mm偏移
                            Point3d shifted = new Point3d(vertical ? pt.X : pt.X + (pt.X < _lastCursor.X ? tiny : -tiny),
                                             vertical ? pt.Y + (pt.Y < _lastCursor.Y ? tiny : -tiny) : pt.Y,
                                             0);
                            rect = FindRectAtPoint(shifted);
                        }
                        // As a last resort, +X, -X, +Y and -Y nudges of 5 are tried in that order,
                        // and the first hit wins. The board itself is still drawn at the original
                        // click point pt.
                        if (rect == null)
                        {
                            // 依次试四个方向偏移
                            foreach (var off in new[] { new Point3d(pt.X+5,pt.Y,0), new Point3d(pt.X-5,pt.Y,0),
                                                        new Point3d(pt.X,pt.Y+5,0), new Point3d(pt.X,pt.Y-5,0) })
                            {
                                rect = FindRectAtPoint(off);
                                if (rect != null) break;
                            }
                        }
                        if (rect == null) { _ed.WriteMessage("\n鼠标不在闭合空间内!"); }
                        else
                        {
                            // 板件长度检查(竖向: 板高; 横向: 板宽)
                            double boardLen = vertical ? (rect.MaxY - rect.MinY) : (rect.MaxX - rect.MinX);
                            // The length is the space height for a vertical board and the width
                            // for a horizontal one. Colour 1 instead of 256 marks a board longer
                            // than a positive BoardMaxLength.
                            int warnColor = (LXSettings.BoardMaxLength > 0 && boardLen > LXSettings.BoardMaxLength)
                                ? 1 : 256;
                            if (warnColor == 1)
                                _ed.WriteMessage("\n? 警告: 板件长度=" + boardLen.ToString("F1") +
                                    "mm 超过限制 " + LXSettings.BoardMaxLength.ToString("F1") + "mm!");

                            // ZLB 去重(放置点坐标, <=0.5mm 跳过)
                            double pCx = vertical ? pt.X : (rect.MinX + rect.MaxX) / 2.0;
                            // The duplicate key keeps the click coordinate across the board and
                            // the space's midpoint along it. Two vertical clicks at the same X in
                            // one space therefore count as duplicates even if their Y values
                            // differ.
                            double pCy = vertical ? (rect.MinY + rect.MaxY) / 2.0 : pt.Y;
                            bool dup = false;
                            foreach (var p in placedPoints_ZLB)
                                if (Math.Abs(pCx - p.X) <= 0.5 && Math.Abs(pCy - p.Y) <= 0.5) { dup = true; break; }
                            // GenMidBoardAt receives the unshifted click point, so any nudge above
                            // only affects which space is found.
                            if (!dup) { placedPoints_ZLB.Add(new Point3d(pCx, pCy, 0)); GenMidBoardAt(rect, pt, vertical, halfT, warnColor); }
                            else      { _ed.WriteMessage("\n跳过重复位置的中立板"); }
                            _ed.WriteMessage("\n中立板: " + (vertical ? "竖向 X=" : "横向 Y=") + (vertical ? pt.X.ToString("F1") : pt.Y.ToString("F1")) + " 板厚=" + totalT.ToString("F1") + "(左右各" + halfT.ToString("F1") + ")");
                        }
                    }
                    else break;
                }
                // Detached again after the loop, because it was re-attached at the top of the
                // final pass before GetPoint ended the loop.
                _ed.PointMonitor -= MonitorMidBoardPreview;
                ClearPreview();
            }
            catch (System.Exception ex)
            {
                _ed.PointMonitor -= MonitorMidBoardPreview;
                ClearPreview();
                _ed.WriteMessage("\n错误: " + ex.Message);
            }
        }

        // 中立板预览: 以光标为中心, 左右(上下)各半板厚, 贯通光标所在空间
        private void MonitorMidBoardPreview(object sender, PointMonitorEventArgs e)
        {
            try
            {
                // The cursor position is stored in _lastCursor so the click handler can nudge
                // toward it when the click misses a space.
                Point3d cursor = e.Context.ComputedPoint;
                _lastCursor = cursor;
                RectInfo r = FindRectByRaycast(cursor);
                // With no space under the cursor, the previous preview is removed rather than left
                // at a stale position.
                if (r == null) { ClearPreview(); return; }
                // The preview is centred on the cursor. For example, thickness 18 and cursor X 300
                // gives a vertical preview spanning X 291 to 309, full space height.
                double halfT = LXSettings.BoardThick / 2.0;
                var pv = new List<Entity>();
                if (_midVertical)
                    pv.Add(MakeRect(cursor.X - halfT, r.MinY, cursor.X + halfT, r.MaxY, 3));
                else
                    pv.Add(MakeRect(r.MinX, cursor.Y - halfT, r.MaxX, cursor.Y + halfT, 3));
                // Any exception in the preview is swallowed, so it never escapes from the
                // point-monitor event.
                ShowPreview(pv);
            }
            catch { }
        }

        /// <summary>
        /// Draws the same centred rectangle as MonitorMidBoardPreview, but around the clicked point
        /// and in warnColor, committed in its own transaction.
        /// </summary>
        private void GenMidBoardAt(RectInfo r, Point3d p, bool vertical, double halfT, int warnColor)
        {
            using (Transaction tr = _db.TransactionManager.StartTransaction())
            {
                BlockTable bt = tr.GetObject(_db.BlockTableId, OpenMode.ForRead) as BlockTable;
                BlockTableRecord btr = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;
                if (vertical)
                    DrawRect(btr, tr, p.X - halfT, r.MinY, p.X + halfT, r.MaxY, warnColor);
                else
                    DrawRect(btr, tr, r.MinX, p.Y - halfT, r.MaxX, p.Y + halfT, warnColor);
                tr.Commit();
            }
        }
    }
}
