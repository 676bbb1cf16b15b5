/*
 * Prepares the active drawing's model-space layout for a window plot of one drawing frame and
 * queues AutoCAD's preview, merges several PDF files into one without any PDF library, and lists
 * the plot devices, plot style sheets and media that the plot validator offers. A merge runs
 * MergePDFs → SourceInfo (reads the last cross-reference section and trailer, and unpacks object
 * streams into plain objects) → CollectPages (walks the page tree) → MergePdfSources.
 * MergePdfSources renumbers every object across all inputs, rewrites indirect references, and
 * writes a new page tree, catalog, cross-reference table and trailer. Within each SourceInfo, Raw
 * and Text describe the same bytes at the same indices, so an offset found in one is used in the
 * other. CoordTransform turns frame corners from world coordinates into the display coordinates
 * that the plot window area expects.
 */
#pragma warning disable CS8618, CS8604, CS8622

using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.PlottingServices;

namespace TORLERO
{
    /// <summary>
    /// 打印引擎
    /// 功能: Frame 页面设置与预览 → PDF 合并 → 打印设备/样式/纸张查询
    /// </summary>
    public static class PlotEngineHelper
    {
        public static string LastErrorMessage;

        /// <summary>
        /// 通用设备名查找（从 GetPlotDeviceList 中按关键字匹配）
        /// </summary>
        private static string? FindDeviceInPlotConfig(string targetName, Editor ed)
        {
            // Tries three tiers in order and returns the first matching device from the
            // validator's list, or null. The tiers are a case-insensitive containment test in
            // either direction, then the name cut at the redirect suffix, then single words of the
            // name. An exception from the validator is caught and also ends in null.
            try
            {
                // Every device is echoed to the command line, so a failed match can be checked
                // against the listed names.
                var devices = PlotSettingsValidator.Current.GetPlotDeviceList();
                ed.WriteMessage($"\n[DIAG] GetPlotDeviceList count={devices.Count}");
                foreach (string? dev in devices)
                {
                    ed.WriteMessage($"\n[DIAG]   device=[{dev}]");
                }

                // 精确匹配
                string targetUpper = targetName.ToUpperInvariant();
                foreach (string? dev in devices)
                {
                    // Either direction counts: a device "PLOTTER A" matches a target "PLOTTER A
                    // (COPY 1)", and a target "PLOTTER" matches a device "PLOTTER A". The first
                    // device in list order wins.
                    if (dev.ToUpperInvariant().Contains(targetUpper) ||
                        targetUpper.Contains(dev.ToUpperInvariant()))
                        return dev;
                }

                // 去掉 " (已重定向...)" 后缀重试
                int redirectIdx = targetName.LastIndexOf("(已重定向");
                // redirectIdx must be above 0, so a name that starts with the suffix skips this
                // tier. Otherwise the name is cut at the suffix, trimmed and upper-cased, so
                // "Plotter X (…" is retried as "PLOTTER X".
                if (redirectIdx > 0)
                {
                    string baseUpper = targetName.Substring(0, redirectIdx).Trim().ToUpperInvariant();
                    foreach (string? dev in devices)
                        if (dev.ToUpperInvariant().Contains(baseUpper)) return dev;
                }

                // 关键词匹配（至少 3 字符的词）
                foreach (string? word in targetName.Split(new[] { ' ', '(', ')' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    // Words are split on spaces and parentheses, and words under three characters
                    // are skipped. For "Office Printer 5000 Series" only OFFICE and 5000 are
                    // tried, because PRINTER and SERIES are dropped at the next check. The first
                    // device containing a tried word is returned, so word order in the name
                    // decides which device wins.
                    if (word.Length < 3) continue;
                    string wordUpper = word.ToUpperInvariant();
                    // These generic words occur in many unrelated device names, so matching on
                    // them would return an arbitrary device.
                    if (wordUpper == "SERIES" || wordUpper == "PRINTER" || wordUpper == "DRIVER" ||
                        wordUpper == "CLASS" || wordUpper == "MICROSOFT" || wordUpper == "SOFT")
                        continue;
                    foreach (string? dev in devices)
                    {
                        if (dev.ToUpperInvariant().Contains(wordUpper))
                        {
                            ed.WriteMessage($"\n[DIAG] Keyword match '{word}' → {dev}");
                            return dev;
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage($"\n[DIAG] GetPlotDeviceList error: {ex.Message}");
            }
            return null;
        }

        /// <summary>
        /// 用 cmd.exe dir 查找与打印机名匹配的 PC3 文件
        /// </summary>
        private static string? FindPrinterPc3(string systemPrinterName, Editor ed)
        {
            // Searches the Autodesk folder under the user's application data recursively for files
            // whose names start with the printer name and end in .pc3. It returns only the file
            // name, not the path, or null when nothing is found or any step throws.
            string pc3Name = "";
            try
            {
                // Double quotes and percent signs are removed because the name goes inside a
                // quoted cmd argument. There a quote would end the path early and a percent sign
                // would be read as a variable reference.
                string safeName = (systemPrinterName ?? "").Replace("\"", "").Replace("%", "");
                // 2>nul discards dir's error text, so a search with no hits gives empty output
                // instead of a message that would be taken as a path.
                using var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("cmd",
                    $"/c dir /s /b \"%APPDATA%\\Autodesk\\{safeName}*.pc3\" 2>nul")
                {
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                });
                // Standard output is read to the end before WaitForExit, so the child process
                // cannot block on a full output pipe.
                string? output = p.StandardOutput.ReadToEnd().Trim();
                p.WaitForExit();
                if (!string.IsNullOrEmpty(output))
                {
                    foreach (string? line in output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        ed.WriteMessage($"\n[DIAG] Found PC3: {line}");
                        // Each found line overwrites pc3Name, so when there are several matches
                        // the last path in dir's output wins.
                        pc3Name = System.IO.Path.GetFileName(line);
                    }
                }
                if (!string.IsNullOrEmpty(pc3Name)) return pc3Name;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// 预览单个 Frame（使用 _PREVIEW 命令显示预览界面）
        /// </summary>
        public static void PreviewOneFrame(Document doc, Database db, FrameInfo frame, string? pc3Name,
            string? mediaName, string? plotStyle, System.Windows.Forms.Form parentForm,
            out PlotSettings savedOriginal)
        {
            // savedOriginal starts as null and is set to a copy of the layout's settings before
            // anything is changed, so the caller can put the page setup back later.
            savedOriginal = null!;
            Editor? ed = doc.Editor;
            // BACKGROUNDPLOT 0 makes plotting and previewing run in the foreground.
            Application.SetSystemVariable("BACKGROUNDPLOT", 0);

            // The document lock is needed to open the layout for write when this runs outside a
            // command, such as from the caller's form. The lock and the transaction are both
            // released before the preview command is queued.
            using (doc.LockDocument())
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    var modelSpace = (BlockTableRecord?)tr.GetObject(
                        SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                    // The layout reached through the model-space block is the Model layout, so
                    // only the model-space page setup is changed here.
                    var layout = (Layout?)tr.GetObject(modelSpace.LayoutId, OpenMode.ForWrite);

                    // 保存原始页面设置
                    var original = new PlotSettings(layout.ModelType);
                    original.CopyFrom(layout);
                    savedOriginal = original;

                    // 应用 Frame 设置
                    var frameSettings = new PlotSettings(layout.ModelType);
                    // All changes go into frameSettings, a second copy, and reach the layout only
                    // at the final CopyFrom. Any throw before Commit disposes the transaction
                    // uncommitted and leaves the layout as it was.
                    frameSettings.CopyFrom(layout);
                    var pv = PlotSettingsValidator.Current;

                    // 1. 设备设置
                    string? matchedName = null;
                    string pc3Clean = pc3Name!;
                    if (pc3Clean.EndsWith(".pc3", StringComparison.OrdinalIgnoreCase))
                        pc3Clean = pc3Clean.Substring(0, pc3Clean.Length - 4);

                    // Three spellings are tried in turn. For pc3Name "Plotter.pc3" the attempts
                    // are "Plotter.pc3", "Plotter" and "Plotter.pc3" again, and the first one the
                    // validator accepts becomes matchedName.
                    foreach (string attempt in new[] { pc3Name!, pc3Clean, pc3Clean + ".pc3" })
                    {
                        try { pv.SetPlotConfigurationName(frameSettings, attempt, null); matchedName = attempt; break; }
                        catch { }
                    }

                    // The search over the validator's device list runs only when no spelling was
                    // accepted. If it also fails, the method throws and nothing is written to the
                    // layout.
                    if (matchedName == null)
                    {
                        // 在已加载设备清单中查找
                        string? found = FindDeviceInPlotConfig(pc3Clean, ed);
                        if (found != null)
                        {
                            try { pv.SetPlotConfigurationName(frameSettings, found, null); matchedName = found; }
                            catch { }
                        }
                    }
                    if (matchedName == null)
                        throw new System.Exception($"无法识别打印设备: {pc3Name}");

                    // 2. 纸张尺寸（找不到则用设备默认）
                    if (!string.IsNullOrEmpty(mediaName))
                    {
                        // Media is set by calling SetPlotConfigurationName again with the matched
                        // device. If the media name is unknown, the exception is swallowed and the
                        // media chosen with the device stays in place.
                        try { pv.SetPlotConfigurationName(frameSettings, matchedName, mediaName); }
                        catch { ed.WriteMessage($"\n[DIAG] Preview media not found: {mediaName} → using device default"); }
                    }

                    // 3. 打印范围
                    var window = CoordTransform.WcsToDcsExtents(frame.MinPt, frame.MaxPt);
                    // The frame's world corners are converted to display coordinates of the
                    // current view. The window is set before the plot type, so a Window plot type
                    // has an area to refer to.
                    try { pv.SetPlotWindowArea(frameSettings, window); }
                    catch (System.Exception ex) { ed.WriteMessage($"\n[DIAG] SetPlotWindowArea error: {ex.Message}"); throw; }

                    // 4. 打印类型 = 窗口
                    try { pv.SetPlotType(frameSettings, PlotType.Window); }
                    catch (System.Exception ex) { ed.WriteMessage($"\n[DIAG] SetPlotType error: {ex.Message}"); throw; }

                    // 5. 标准比例
                    try { pv.SetUseStandardScale(frameSettings, true); }
                    catch (System.Exception ex) { ed.WriteMessage($"\n[DIAG] SetUseStandardScale error: {ex.Message}"); throw; }
                    // Scale-to-fit sizes the window to the printable area of the chosen media, so
                    // no fixed drawing scale is set. Each of these steps logs the failing call and
                    // rethrows, which abandons the uncommitted transaction.
                    try { pv.SetStdScaleType(frameSettings, StdScaleType.ScaleToFit); }
                    catch (System.Exception ex) { ed.WriteMessage($"\n[DIAG] SetStdScaleType error: {ex.Message}"); throw; }

                    // 6. 居中
                    try { pv.SetPlotCentered(frameSettings, true); }
                    catch (System.Exception ex) { ed.WriteMessage($"\n[DIAG] SetPlotCentered error: {ex.Message}"); throw; }

                    // 7. 单位 = 毫米
                    try { pv.SetPlotPaperUnits(frameSettings, PlotPaperUnit.Millimeters); }
                    catch (System.Exception ex) { ed.WriteMessage($"\n[DIAG] SetPlotPaperUnits error: {ex.Message}"); throw; }

                    // 8. 旋转
                    if (frame.IsLandscape)
                    {
                        // A landscape frame plots unrotated and a portrait frame is turned 90
                        // degrees.
                        try { pv.SetPlotRotation(frameSettings, PlotRotation.Degrees000); }
                        catch (System.Exception ex) { ed.WriteMessage($"\n[DIAG] SetPlotRotation(0) error: {ex.Message}"); throw; }
                    }
                    else
                    {
                        try { pv.SetPlotRotation(frameSettings, PlotRotation.Degrees090); }
                        catch (System.Exception ex) { ed.WriteMessage($"\n[DIAG] SetPlotRotation(90) error: {ex.Message}"); throw; }
                    }

                    // 9. 打印样式
                    if (plotStyle != null && plotStyle.Length > 0)
                    {
                        // A null or empty plotStyle keeps the style sheet copied from the layout.
                        try { pv.SetCurrentStyleSheet(frameSettings, plotStyle); }
                        catch (System.Exception ex) { ed.WriteMessage($"\n[DIAG] SetCurrentStyleSheet error: {ex.Message}"); throw; }
                    }

                    // 写配置到 Layout
                    try { layout.CopyFrom(frameSettings); }
                    catch (System.Exception ex) { ed.WriteMessage($"\n[DIAG] layout.CopyFrom error: {ex.Message}"); throw; }

                    // Commit comes before the command is queued because the preview runs only
                    // after this method returns, and it must see the saved page setup.
                    tr.Commit();
                }
            }

            // 发送 _PREVIEW 命令显示预览界面
            try
            {
                // SendStringToExecute queues the text to run when AutoCAD is idle, so this method
                // returns before the preview opens. The two ^C characters cancel any active
                // command, and the trailing space ends the command name like Enter. The last flag
                // keeps the command from being echoed.
                doc.SendStringToExecute("\x03\x03_PREVIEW ", true, false, false);
            }
            catch (System.Exception ex) { ed.WriteMessage($"\n[DIAG] SendStringToExecute error: {ex.Message}"); throw; }
        }

        // ===================================================================
        // PDF 合并 (纯 .NET)
        // ===================================================================

        /// <summary>
        /// 纯 .NET PDF 合并 — 通过 xref 解析所有对象后重写合并
        /// 少于2个文件返回 false，解析失败抛出异常
        /// </summary>
        public static bool MergePDFs(List<string> pdfFiles, string outputFile)
        {
            // A null list or fewer than two paths returns false without touching outputFile.
            // Otherwise the method either writes outputFile and returns true, or throws.
            if (pdfFiles == null || pdfFiles.Count < 2)
                return false;

            // 逐个解析 PDF，记录有效和无效的
            var sources = new List<SourceInfo>();
            var errors = new List<string>();
            // Each file is read fully and its cross-reference data is parsed in the SourceInfo
            // constructor. A file that throws is recorded by name and left out, so with two or
            // more good files the merge goes ahead without the failed ones.
            foreach (string f in pdfFiles)
            {
                try
                {
                    sources.Add(new SourceInfo(f));
                }
                catch (System.Exception ex)
                {
                    errors.Add($"{Path.GetFileName(f)}: {ex.Message}");
                }
            }

            // When fewer than two files load, the exception text lists each parse failure as file
            // name and message.
            if (sources.Count < 2)
            {
                if (errors.Count == 1 && pdfFiles.Count == 1)
                    throw new System.Exception($"仅1个文件，无需合并");
                string msg = "有效PDF不足2个";
                if (errors.Count > 0)
                    msg += $" ({errors.Count} 个解析失败: " + string.Join("; ", errors) + ")";
                throw new System.Exception(msg);
            }

            MergePdfSources(sources, outputFile);
            return true;
        }

        private static void MergePdfSources(List<SourceInfo> sources, string outputFile)
        {
            // 收集所有页面
            int totalPagesExpected = 0;
            // Unlike loading, a page-collection failure in any source aborts the whole merge. Each
            // failure is reported with its 1-based position, and an empty page list adds the Root
            // and Pages diagnostics.
            var parseErrors = new List<string>();
            for (int i = 0; i < sources.Count; i++)
            {
                var src = sources[i];
                try
                {
                    src.CollectPages();
                    if (src.PageKids == null || src.PageKids.Length == 0)
                        throw new System.Exception("未找到页面对象 (" + src.DiagnosePages() + ")");
                    totalPagesExpected += src.PageKids.Length;
                }
                catch (System.Exception ex)
                {
                    parseErrors.Add($"第{i + 1}个: {ex.Message}");
                }
            }

            if (parseErrors.Count > 0)
                throw new System.Exception("以下PDF解析失败:\n" + string.Join("\n", parseErrors));

            // 构建对象重映射
            int nextNum = 1;
            var objMaps = new Dictionary<int, int>[sources.Count];
            var allObjs = new List<PdfObjData>();

            // New numbers are handed out consecutively over all sources in order. Entries with a
            // negative offset are skipped; these are free entries and compressed objects that were
            // never unpacked. Example: a first file with objects 1–5 and a second with 1–3 get 1–5
            // and 6–8, and the new page tree and catalog then take 9 and 10.
            for (int si = 0; si < sources.Count; si++)
            {
                var src = sources[si];
                var map = objMaps[si] = new Dictionary<int, int>();
                for (int objNum = 1; objNum < src.Offsets.Length; objNum++)
                {
                    if (src.Offsets[objNum] < 0) continue;
                    map[objNum] = nextNum++;
                }
            }

            // 按新编号顺序写出所有对象
            for (int si = 0; si < sources.Count; si++)
            {
                var src = sources[si];
                var map = objMaps[si];
                foreach (var kv in map)
                {
                    int origNum = kv.Key;
                    int newNum = kv.Value;
                    // Each object's bytes are taken from just after its header up to, not
                    // including, endobj, so the header and endobj can be written fresh with the
                    // new number.
                    int offset = src.Offsets[origNum];

                    // Skip past the "N G obj" header and the white space after it (the body may follow on the same line)
                    int objPos = IndexOf(src.Raw, "obj", offset) + 3;
                    while (objPos < src.Raw.Length && (src.Raw[objPos] == (byte)' ' || src.Raw[objPos] == (byte)'\r' || src.Raw[objPos] == (byte)'\n')) objPos++;

                    // Find "endobj" - handle streams safely
                    int endObj = FindEndobj(src.Raw, objPos);
                    if (endObj < 0) endObj = src.Raw.Length;

                    int bodyLen = endObj - objPos;
                    byte[] body = new byte[bodyLen];
                    Buffer.BlockCopy(src.Raw, objPos, body, 0, bodyLen);

                    // Gen keeps the source generation; for unpacked compressed objects it is 0, as
                    // set by ParseXrefStream.
                    allObjs.Add(new PdfObjData
                    {
                        NewNum = newNum,
                        Gen = src.Generations[origNum],
                        Body = body,
                        SrcIdx = si
                    });
                }
            }

            // 重写所有 obj 引用为新编号及 /Kids
            var enc = Encoding.UTF8;

            // References are rewritten with the map of the object's own source, because the same
            // number names different objects in different files. Numbers not in that map are left
            // as they are.
            foreach (var od in allObjs)
            {
                var map = objMaps[od.SrcIdx];
                od.Body = RewriteObjRefsBytes(od.Body, map);
            }

            // Now for page objects, rewrite /Kids array
            var pageKidsNew = new List<string>();
            // Pages keep the order of their sources and, within each source, the page-tree order
            // from CollectPages. A page whose number was not mapped is dropped, so /Count is the
            // number actually listed.
            for (int si = 0; si < sources.Count; si++)
            {
                var map = objMaps[si];
                foreach (int pkid in sources[si].PageKids)
                {
                    if (map.TryGetValue(pkid, out int mappedNum))
                        pageKidsNew.Add(mappedNum + " 0 R");
                }
            }

            // The new page tree and catalog take the two numbers after the last copied object, so
            // the catalog has the highest number and sets the size of the xref table.
            int newPagesNum = nextNum++;
            int newCatalogNum = nextNum++;

            // With pages mapped to 3 and 8, the body reads << /Type /Pages /Kids [3 0 R 8 0 R]
            // /Count 2 >>. Old catalogs and page-tree nodes are still copied as ordinary objects,
            // but only the new catalog is named by the trailer.
            byte[] newPagesBody = enc.GetBytes(string.Format(
                "<< /Type /Pages /Kids [{0}] /Count {1} >>",
                string.Join(" ", pageKidsNew), pageKidsNew.Count));

            byte[] newCatalogBody = enc.GetBytes($"<< /Type /Catalog /Pages {newPagesNum} 0 R >>");

            // 写输出文件
            using (var fs = new FileStream(outputFile, FileMode.Create, FileAccess.Write))
            {
                // newOffsets records where each object header starts in the output. The xref table
                // is built from it by number, so objects need not be written in numeric order.
                var newOffsets = new Dictionary<int, long>();
                var nl = new byte[] { (byte)'\n' };

                // Header
                byte[] hdr = enc.GetBytes("%PDF-1.4\n");
                fs.Write(hdr, 0, hdr.Length);

                // All object contents
                foreach (var od in allObjs)
                {
                    // The position is taken before the header because an xref offset must point at
                    // the "N G obj" line.
                    newOffsets[od.NewNum] = fs.Position;
                    byte[] prefix = enc.GetBytes($"{od.NewNum} {od.Gen} obj\n");
                    fs.Write(prefix, 0, prefix.Length);
                    fs.Write(od.Body, 0, od.Body.Length);
                    // A newline is added only when the body does not already end in one, so endobj
                    // always starts its own line.
                    if (od.Body.Length > 0 && od.Body[od.Body.Length - 1] != (byte)'\n')
                    {
                        fs.Write(nl, 0, nl.Length);
                    }
                    byte[] suffix = enc.GetBytes("endobj\n");
                    fs.Write(suffix, 0, suffix.Length);
                }

                // New Pages
                newOffsets[newPagesNum] = fs.Position;
                byte[] pagesHdr = enc.GetBytes($"{newPagesNum} 0 obj\n");
                fs.Write(pagesHdr, 0, pagesHdr.Length);
                fs.Write(newPagesBody, 0, newPagesBody.Length);
                fs.Write(nl, 0, nl.Length);
                // The byte count comes from the string length, which equals the byte count because
                // UTF-8 encodes this ASCII text as one byte per character.
                fs.Write(enc.GetBytes("endobj\n"), 0, "endobj\n".Length);

                // New Catalog
                newOffsets[newCatalogNum] = fs.Position;
                byte[] catHdr = enc.GetBytes($"{newCatalogNum} 0 obj\n");
                fs.Write(catHdr, 0, catHdr.Length);
                fs.Write(newCatalogBody, 0, newCatalogBody.Length);
                fs.Write(nl, 0, nl.Length);
                fs.Write(enc.GetBytes("endobj\n"), 0, "endobj\n".Length);

                // Cross-reference table
                long xrefStart = fs.Position;
                // The single subsection covers numbers 0 through the catalog. Object 0 is the
                // standard head of the free list, with generation 65535.
                byte[] xrefHdr = enc.GetBytes($"xref\n0 {newCatalogNum + 1}\n" + "0000000000 65535 f \n");
                fs.Write(xrefHdr, 0, xrefHdr.Length);

                for (int objN = 1; objN <= newCatalogNum; objN++)
                {
                    if (newOffsets.TryGetValue(objN, out long off))
                    {
                        // Each xref entry is exactly 20 bytes, as the PDF format requires: ten
                        // offset digits, space, five generation digits, space, type letter, space
                        // and newline. Numbers with no recorded offset get a free entry of the
                        // same width.
                        string entry = $"{off:D10} 00000 n \n";
                        fs.Write(enc.GetBytes(entry), 0, 20);
                    }
                    else
                    {
                        string entry = $"{0:D10} 00000 f \n";
                        fs.Write(enc.GetBytes(entry), 0, 20);
                    }
                }

                // Trailer
                byte[] trailer = enc.GetBytes(
                    $"trailer\n<< /Size {newCatalogNum + 1} /Root {newCatalogNum} 0 R >>\n" +
                    $"startxref\n{xrefStart}\n%%EOF\n");
                // /Size is one more than the highest object number, /Root names the new catalog,
                // and startxref gives the byte offset of the xref keyword recorded above.
                fs.Write(trailer, 0, trailer.Length);
            }
        }

        /// <summary>
        /// 在 PDF 中查找对象的 "endobj" 结束位置
        /// 先识别 stream...endstream 块并跳过，避免在压缩数据中误匹配
        /// </summary>
        private static int FindEndobj(byte[] data, int start)
        {
            // 先检查本对象是否有 stream 块（须在第一个 endobj 之前，否则是后面对象的）
            int streamPos = IndexOf(data, "\nstream", start);
            // A stream belongs to this object only if it appears before the first newline-endobj.
            // In that case the search skips to the newline-endstream after it, so endobj bytes
            // inside compressed data cannot end the object early. Every branch returns the index
            // of the 'e' of endobj, or -1.
            int firstEnd = IndexOf(data, "\nendobj", start);
            if (streamPos >= 0 && (firstEnd < 0 || streamPos < firstEnd))
            {
                // streamPos + 7 starts after the seven bytes of newline-stream, and endstream + 10
                // starts after the ten bytes of newline-endstream.
                int endstream = IndexOf(data, "\nendstream", streamPos + 7);
                if (endstream >= 0)
                {
                    int endobj = IndexOf(data, "endobj", endstream + 10);
                    if (endobj >= 0) return endobj;
                }
            }
            // 没有 stream，用常规方式找 endobj
            int pos = IndexOf(data, "\nendobj", start);
            if (pos >= 0) return pos + 1;
            // Last resort: an endobj not preceded by a newline, for example one right after a
            // closing >> on the same line.
            return IndexOf(data, "endobj", start);
        }

        /// <summary>
        /// 在 PDF 字节数据中重写独立对象引用 [数字] 0 R（stream 数据原样保留）
        /// 输入: "23 0 R" → 输出 "{newNum} 0 R"
        /// </summary>
        private static byte[] RewriteObjRefsBytes(byte[] data, Dictionary<int, int> map)
        {
            // Only bytes before the first "stream" keyword are scanned. Everything from there on,
            // including compressed data and endstream, is copied unchanged.
            using (var ms = new MemoryStream(data.Length + 1024))
            {
                int i = 0;
                int end = IndexOf(data, "stream", 0);
                if (end < 0) end = data.Length;
                while (i < end)
                {
                    // A reference is digits, one space, digits, one space, R. For "/Parent 23 0 R"
                    // with 23 mapped to 41 the output is "/Parent 41 0 R": the new number is
                    // written, then the original " 0 R" bytes, so the generation is kept.
                    if (IsDigit(data[i]))
                    {
                        int numStart = i;
                        while (i < data.Length && IsDigit(data[i])) i++;
                        int numLen = i - numStart;
                        if (i < data.Length && data[i] == (byte)' ')
                        {
                            int genStart = i + 1;
                            i++; // skip space
                            while (i < data.Length && IsDigit(data[i])) i++;
                            if (i < data.Length && data[i] == (byte)' ' &&
                                i + 1 < data.Length && data[i + 1] == (byte)'R')
                            {
                                string numStr = Encoding.ASCII.GetString(data, numStart, numLen);
                                if (int.TryParse(numStr, out int num) && map.TryGetValue(num, out int newNum))
                                {
                                    byte[] newRef = Encoding.ASCII.GetBytes(newNum.ToString());
                                    ms.Write(newRef, 0, newRef.Length);
                                    // The copy starts at the space before the generation (genStart
                                    // - 1) and ends at R (i + 1), so its length is (i + 2) -
                                    // genStart + 1; i then moves past R.
                                    ms.Write(data, genStart - 1, (i + 2) - genStart + 1);
                                    i += 2;
                                    continue;
                                }
                            }
                        }
                        // For "5 23 0 R" the scan sees 5 and 23 followed by 0, not R, so only "5"
                        // is written. Scanning resumes at the space, and "23 0 R" is matched next.
                        ms.Write(data, numStart, numLen);
                        i = numStart + numLen; // 不成引用: 只写出第一个数，后面的数可能是引用的开头
                    }
                    else
                    {
                        ms.WriteByte(data[i]);
                        i++;
                    }
                }
                // The untouched tail from the stream keyword onward is appended as it is. When
                // there is no stream, end equals the length and nothing is added.
                ms.Write(data, end, data.Length - end);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Only ASCII 0–9 count, so 1.5 is read as the separate numbers 1 and 5.
        /// </summary>
        private static bool IsDigit(byte b) => b >= (byte)'0' && b <= (byte)'9';

        // ===================================================================
        // 辅助类
        // ===================================================================

        private class SourceInfo
        {
            /// <summary>
            /// Raw holds the file bytes, later extended with unpacked compressed objects. Text is
            /// the same bytes decoded as ASCII, one char per byte, so an index in Text is the same
            /// offset in Raw.
            /// </summary>
            public byte[] Raw;
            public string Text;
            /// <summary>
            /// Offsets and Generations are indexed by object number. An offset of -1 means free or
            /// absent; -N marks an object stored in object stream N until ReadObjStm gives it a
            /// real offset.
            /// </summary>
            public int[] Offsets;
            public int[] Generations;
            /// <summary>
            /// PageKids is filled by CollectPages with page object numbers in page order. RootRef
            /// and PagesRef are -1 when not found.
            /// </summary>
            public int[] PageKids;
            public int RootRef;
            public int PagesRef;
            private string _path;

            public SourceInfo(string path)
            {
                _path = path;
                // The whole file is read into memory. The constructor throws when the
                // cross-reference data cannot be found or parsed, and MergePDFs records that as a
                // failed file.
                Raw = File.ReadAllBytes(path);
                Text = Encoding.ASCII.GetString(Raw);
                ParseXrefAndTrailer();
            }

            private void ParseXrefAndTrailer()
            {
                string fn = Path.GetFileName(_path);

                // The last startxref in the file is used; in an incrementally updated file that is
                // the newest section.
                int startXrefPos = Text.LastIndexOf("startxref");
                if (startXrefPos < 0)
                    throw new System.Exception("No startxref in " + fn);

                int lineEnd = Text.IndexOf('\n', startXrefPos);
                if (lineEnd < 0)
                    throw new System.Exception("Invalid startxref in " + fn);

                // The offset normally follows startxref on the same line; when that remainder is
                // empty, the next line is read instead. startxref is nine characters long, hence
                // the +9.
                string offsetStr = Text.Substring(startXrefPos + 9, lineEnd - startXrefPos - 9).Trim();
                if (offsetStr.Length == 0)
                {
                    int lineEnd2 = Text.IndexOf('\n', lineEnd + 1);
                    if (lineEnd2 < 0) throw new System.Exception("Invalid startxref in " + fn);
                    offsetStr = Text.Substring(lineEnd + 1, lineEnd2 - lineEnd - 1).Trim();
                }

                if (!long.TryParse(offsetStr, out long xrefPos))
                    throw new System.Exception("无效的startxref偏移: " + offsetStr + " (" + fn + ")");
                // The arrays hold object numbers 0–65535, and both parsers ignore entries outside
                // that range. 65535 is the generation PDF uses for free entries.
                Offsets = new int[65536];
                Generations = new int[65536];
                for (int i = 0; i < Offsets.Length; i++)
                {
                    Offsets[i] = -1;
                    Generations[i] = 65535;
                }

                int pos = (int)xrefPos;
                if (pos < 0 || pos >= Raw.Length)
                    throw new System.Exception("xref offset OOB in " + fn);

                // If " obj" occurs before the next "xref", the offset points at an xref stream
                // object such as "12 0 obj". The search is ordinal and case-sensitive, so the
                // /XRef type name inside such a stream does not count as "xref".
                int nextObj = IndexOf(Text, " obj", pos);
                int nextXref = IndexOf(Text, "xref", pos);

                if (nextObj >= 0 && (nextXref < 0 || nextObj < nextXref))
                    ParseXrefStream(pos);
                else
                    ParseXrefTable(pos);

                // Parse trailer
                int trailerPos = Text.LastIndexOf("trailer");
                if (trailerPos < 0) trailerPos = pos; // 无 trailer 的 xref stream: /Root 在其字典中

                // Only text from the last trailer, or from the xref object, onward is searched for
                // /Root; "/Root 1 0 R" gives 1.
                string trailerSect = Text.Substring(trailerPos);
                RootRef = GetObjRef(trailerSect, "/Root");
                PagesRef = -1;

                if (RootRef > 0)
                {
                    // The catalog is found by searching for its "N 0 obj" header text, and /Pages
                    // is read from it. CollectPages reads the catalog again through Offsets when
                    // the walk from PagesRef finds no pages.
                    string rootPattern = RootRef + " 0 obj";
                    int rootStart = Text.IndexOf(rootPattern);
                    if (rootStart >= 0)
                    {
                        int rootEnd = Text.IndexOf("endobj", rootStart);
                        if (rootEnd > rootStart)
                        {
                            string catBody = Text.Substring(rootStart, rootEnd - rootStart);
                            PagesRef = GetObjRef(catBody, "/Pages");
                        }
                    }
                }
            }

            private void ParseXrefTable(int xrefPos)
            {
                // The table is a series of subsection headers "first count", each followed by
                // count entry lines "offset gen n" or "offset gen f", and it ends at the trailer
                // keyword. Example: header "0 3" is followed by the lines for objects 0, 1 and 2.
                int p = xrefPos;
                while (p < Text.Length)
                {
                    // After the first pass, p sits just past a newline, so searching from p - 1
                    // finds that same newline and leaves p unchanged.
                    int nextLine = Text.IndexOf('\n', p == xrefPos ? p : p - 1); // 只跳过 "xref" 行，其后 p 已在下一小节头
                    if (nextLine < 0) break;
                    p = nextLine + 1;
                    if (p >= Text.Length) break;
                    // A line starting with 't' is taken as the trailer and ends the table.
                    if (Text[p] == 't') break;

                    int headerEnd = Text.IndexOf('\n', p);
                    if (headerEnd < 0) break;

                    string header = Text.Substring(p, headerEnd - p).Trim();
                    p = headerEnd + 1;
                    string[] parts = header.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    // Malformed header lines are skipped rather than failing the file.
                    if (parts.Length < 2) continue;
                    if (!int.TryParse(parts[0], out int startObj)) continue;
                    if (!int.TryParse(parts[1], out int count)) continue;

                    for (int i = 0; i < count; i++)
                    {
                        if (p >= Text.Length) break;
                        if (Text[p] == 't') break;
                        string? line = ReadLine(p, out p);
                        if (line == null) continue;
                        string[] wp = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                        if (wp.Length < 3) continue;

                        try
                        {
                            if (!long.TryParse(wp[0], out long off)) continue;
                            if (!int.TryParse(wp[1], out int gen)) continue;
                            char type = wp[2][0];
                            int objNum = startObj + i;
                            if (objNum < 0 || objNum >= Offsets.Length) continue;

                            // In-use entries ('n') record offset and generation. Any other type
                            // letter, normally 'f', marks the number free with -1.
                            if (type == 'n')
                            {
                                Offsets[objNum] = (int)off;
                                Generations[objNum] = gen;
                            }
                            else
                            {
                                Offsets[objNum] = -1;
                                Generations[objNum] = gen;
                            }
                        }
                        catch { }
                    }
                }
            }

            /// <summary>
            /// 解析 XRef Stream (PDF 1.5+)
            /// </summary>
            private void ParseXrefStream(int objPos)
            {
                // Reads the xref stream's dictionary, decodes its data, and fills Offsets from
                // fixed-width binary entries. Compressed objects are then unpacked into an
                // extended copy of Raw.
                var dict = ReadDict(objPos);
                string fn = Path.GetFileName(_path);

                if (!dict.TryGetValue("/Size", out string? size))
                    throw new System.Exception("xref stream missing /Size in " + fn);

                if (!dict.TryGetValue("/W", out string? wStr))
                    throw new System.Exception("xref stream missing /W in " + fn);
                // /W gives the byte width of each of the three fields; with [1 2 1] each entry is
                // 4 bytes.
                int[] w = ParseIntArray(wStr!);
                if (w.Length < 3) return;
                int w0 = w[0], w1 = w[1], w2 = w[2];

                int streamPos = Text.IndexOf("stream", objPos);
                if (streamPos < 0) return;
                int dataStart = Text.IndexOf('\n', streamPos) + 1;

                // A /Length that is not a plain number, such as an indirect 5 0 R, or one that
                // would run past the file is replaced by everything from dataStart to the end of
                // the file.
                int dataLen = -1;
                if (dict.TryGetValue("/Length", out string? lenStr))
                {
                    lenStr = lenStr!.Trim(new[] { '[', ']', ' ' });
                    int.TryParse(lenStr, out dataLen);
                }
                if (dataLen <= 0 || dataStart + dataLen > Raw.Length)
                    dataLen = Raw.Length - dataStart;

                if (!int.TryParse(size!, out int sizeVal))
                    throw new System.Exception("无效的xref stream Size: " + size + " (" + fn + ")");
                int entryWidth = w0 + w1 + w2;
                byte[] streamData = new byte[dataLen];
                Buffer.BlockCopy(Raw, dataStart, streamData, 0, dataLen);

                // Only FlateDecode is undone; DecompressZlib inflates the zlib data.
                if (dict.TryGetValue("/Filter", out string? filter))
                {
                    if (filter == "/FlateDecode" || filter!.IndexOf("FlateDecode") >= 0)
                    {
                        streamData = DecompressZlib(streamData);
                    }
                }
                // PNG 预测器 (/DecodeParms 中 /Predictor >= 10): 每行首字节为过滤类型，行宽 /Columns
                string parms = Text.Substring(objPos, streamPos - objPos);
                // The raw dictionary text is searched here because ReadDict stores a nested
                // /DecodeParms dictionary only as "(nested)", which hides /Predictor and /Columns.
                // A missing /Columns counts as 1.
                if (int.TryParse(GetDictValue(parms, "/Predictor"), out int predictor) && predictor >= 10)
                    streamData = UndoPngPredictor(streamData, int.TryParse(GetDictValue(parms, "/Columns"), out int cols) ? cols : 1);

                // Without /Index the entries cover objects 0 to Size-1. /Index [0 10 20 5] means
                // ten entries for objects 0–9, then five for 20–24.
                if (!dict.TryGetValue("/Index", out string? indexPair) || string.IsNullOrWhiteSpace(indexPair))
                    indexPair = "[0 " + sizeVal + "]";
                int[] idx = ParseIntArray(indexPair!);
                int p = 0;
                int streamLen = streamData.Length;
                var objStms = new HashSet<int>();

                for (int ii = 0; ii < idx.Length; ii += 2)
                {
                    int startObj = idx[ii];
                    int count = idx[ii + 1];
                    for (int i = 0; i < count; i++)
                    {
                        // Parsing stops when the data runs short, so a truncated stream leaves
                        // later numbers at -1.
                        if (p + entryWidth > streamLen) break;
                        int s = p;
                        p += entryWidth;
                        // Fields are big-endian: with /W [1 2 1], bytes 01 00 0F 00 give type 1,
                        // offset 15, generation 0.
                        int type = (int)ReadBytesAsInt(streamData, s, w0);
                        long f2 = ReadBytesAsInt(streamData, s + w0, w1);
                        int gen = (int)ReadBytesAsInt(streamData, s + w0 + w1, w2);
                        int objNum = startObj + i;
                        if (objNum >= Offsets.Length) continue;

                        switch (type)
                        {
                            case 0: Offsets[objNum] = -1; Generations[objNum] = gen; break;
                            case 1: Offsets[objNum] = (int)f2; Generations[objNum] = gen; break;
                            case 2:
                                // 压缩对象: 标记为负数 -(objectStreamNumber)，读完 xref 后由 ReadObjStm 从对象流取出
                                Offsets[objNum] = -(int)f2;
                                // A compressed object gets generation 0. Its third field, the
                                // index inside the object stream, is not used, because ReadObjStm
                                // finds each member by its number instead.
                                Generations[objNum] = 0;
                                objStms.Add((int)f2);
                                break;
                        }
                    }
                }
                // Raw is copied into a MemoryStream, and each object stream's members are appended
                // after it, so all existing offsets stay valid. Text is rebuilt afterwards to keep
                // it matched to Raw.
                if (objStms.Count == 0) return;
                using (var ms = new MemoryStream())
                {
                    ms.Write(Raw, 0, Raw.Length);
                    foreach (int stm in objStms) ReadObjStm(stm, ms);
                    Raw = ms.ToArray();
                }
                Text = Encoding.ASCII.GetString(Raw);
            }

            /// <summary>
            /// 取出对象流 (/Type /ObjStm) 中的压缩对象: 以 "N 0 obj … endobj" 写在 ms（Raw 的副本）之后，Offsets 指向该处
            /// </summary>
            private void ReadObjStm(int stmNum, MemoryStream ms)
            {
                // The object stream itself must have a real offset. A stream that is itself
                // unresolved is skipped and its members stay negative, so the merge leaves them
                // out.
                if (stmNum <= 0 || stmNum >= Offsets.Length || Offsets[stmNum] < 0) return;
                var dict = ReadDict(Offsets[stmNum]);
                // Stream data starts after the newline that follows the stream keyword. When
                // /Length is missing, not a number, or too long, the data is taken up to
                // endstream.
                int dataStart = Text.IndexOf('\n', Text.IndexOf("stream", Offsets[stmNum])) + 1;
                if (!dict.TryGetValue("/Length", out string? lenStr) || !int.TryParse(lenStr, out int len) || dataStart + len > Raw.Length)
                    len = PlotEngineHelper.IndexOf(Raw, "endstream", dataStart) - dataStart;
                byte[] data = new byte[len];
                Buffer.BlockCopy(Raw, dataStart, data, 0, len);
                if (dict.TryGetValue("/Filter", out string? filter) && filter!.IndexOf("FlateDecode") >= 0)
                    data = DecompressZlib(data);
                // /First is the offset in the decoded data where the object bodies begin. The text
                // before it is pairs of object number and offset relative to /First.
                dict.TryGetValue("/First", out string? firstStr);
                int.TryParse(firstStr, out int first);
                int[] pairs = ParseIntArray(Encoding.ASCII.GetString(data, 0, first)); // 对象号 偏移 对象号 偏移 …
                for (int k = 0; k + 1 < pairs.Length; k += 2)
                {
                    int num = pairs[k], start = first + pairs[k + 1];
                    // Each body ends where the next pair's body begins, and the last one ends at
                    // the end of the data. Example: /First 12 with header "5 0 6 40" puts object 5
                    // at bytes 12–52 and object 6 from 52 to the end.
                    int end = k + 3 < pairs.Length ? first + pairs[k + 3] : data.Length;
                    // Only members still marked -stmNum are taken, so an object that the xref
                    // assigns to another stream or to a plain offset is left alone.
                    if (num <= 0 || num >= Offsets.Length || Offsets[num] != -stmNum) continue;
                    // The new offset is the current end of ms, which becomes Raw. The body is
                    // wrapped in a header and endobj so the merge reads it like any other object.
                    Offsets[num] = (int)ms.Length;
                    byte[] hdr = Encoding.ASCII.GetBytes(num + " 0 obj\n");
                    ms.Write(hdr, 0, hdr.Length);
                    ms.Write(data, start, end - start);
                    ms.Write(Encoding.ASCII.GetBytes("\nendobj\n"), 0, 8);
                }
            }

            /// <summary>
            /// 递归遍历 PDF 对象树收集所有页面
            /// </summary>
            public void CollectPages()
            {
                // Pages are gathered depth-first through /Kids, which keeps document page order.
                // If the walk from PagesRef finds none, /Pages is read again from the catalog
                // through Offsets and walked. An empty result leaves PageKids empty, and the merge
                // then reports DiagnosePages.
                var kidsList = new List<int>();

                if (PagesRef > 0)
                    WalkPageTree(PagesRef, kidsList);

                if (kidsList.Count == 0 && RootRef > 0)
                {
                    string rootBody = ReadObj(RootRef);
                    if (rootBody != null)
                    {
                        int pagesRef = GetObjRef(rootBody, "/Pages");
                        if (pagesRef > 0)
                            WalkPageTree(pagesRef, kidsList);
                    }
                }

                PageKids = kidsList.ToArray();
            }

            public string DiagnosePages()
            {
                // Reports the root and page-tree numbers and, when in range, their offsets. There
                // -1 shows a free or missing entry, and another negative value shows an object
                // left in an object stream.
                string info = $"RootRef={RootRef} PagesRef={PagesRef}";
                if (RootRef > 0 && RootRef < Offsets.Length)
                    info += $" RootOffset={Offsets[RootRef]}";
                if (PagesRef > 0 && PagesRef < Offsets.Length)
                    info += $" PagesOffset={Offsets[PagesRef]}";
                return info;
            }

            private void WalkPageTree(int objNum, List<int> kids)
            {
                // /Pages nodes recurse into each /Kids entry, and /Page leaves are added. The type
                // name ends at whitespace, '/' or '>', so /Pages and /Page are told apart. Objects
                // of any other type are ignored.
                string body = ReadObj(objNum);
                if (body == null) return;

                string type = GetDictValue(body, "/Type");
                if (type == "/Pages")
                {
                    string kidsStr = GetDictValue(body, "/Kids");
                    if (kidsStr != null)
                    {
                        foreach (int kid in ParseObjRefArray(kidsStr))
                        {
                            if (kid > 0) WalkPageTree(kid, kids);
                        }
                    }
                    return;
                }

                if (type == "/Page")
                {
                    kids.Add(objNum);
                }
            }

            private string ReadObj(int objNum)
            {
                // Returns the text from the object's header up to the next endobj. It returns null
                // for numbers out of range or without a real offset.
                if (objNum <= 0 || objNum >= Offsets.Length) return null;
                int offset = Offsets[objNum];
                if (offset < 0) return null;
                int endObj = Text.IndexOf("endobj", offset);
                if (endObj < 0) endObj = Text.Length;
                return Text.Substring(offset, endObj - offset);
            }

            private Dictionary<string, string> ReadDict(int objPos)
            {
                // Parses the first << >> dictionary at or after objPos into key and value strings.
                // Arrays keep their brackets, strings keep their parentheses, and nested
                // dictionaries become the placeholder "(nested)".
                var dict = new Dictionary<string, string>();
                int dictStart = Text.IndexOf("<<", objPos);
                if (dictStart < 0) return dict;
                int dictEnd = Text.IndexOf(">>", dictStart);
                // 每个嵌套的 "<<"（如 /DecodeParms << … >>）把结束位置推到下一个 ">>"
                for (int open = Text.IndexOf("<<", dictStart + 2); dictEnd >= 0 && open >= 0 && open < dictEnd; open = Text.IndexOf("<<", open + 2))
                    dictEnd = Text.IndexOf(">>", dictEnd + 2);
                if (dictEnd < 0) return dict;

                string body = Text.Substring(dictStart + 2, dictEnd - dictStart - 2);
                int pos = 0;
                while (pos < body.Length)
                {
                    SkipWS(body, ref pos);
                    if (pos >= body.Length || body[pos] != '/') break;
                    int keyStart = pos + 1;
                    pos++;
                    // A key ends at whitespace or at '/', '[' or '<', so "/W[1 2 1]" still gives
                    // the key /W.
                    while (pos < body.Length && !char.IsWhiteSpace(body[pos]) &&
                           body[pos] != '/' && body[pos] != '[' && body[pos] != '<')
                        pos++;
                    string key = "/" + body.Substring(keyStart, pos - keyStart);
                    SkipWS(body, ref pos);
                    if (pos >= body.Length) break;

                    string val;
                    if (body[pos] == '[')
                    {
                        // An array runs to its first ']', so a value such as [1 2 1] is kept
                        // whole.
                        int arrEnd = body.IndexOf(']', pos);
                        val = body.Substring(pos, arrEnd - pos + 1);
                        pos = arrEnd + 1;
                    }
                    else if (body[pos] == '<' && pos + 1 < body.Length && body[pos + 1] == '<')
                    {
                        int nested = 1;
                        pos += 2;
                        while (pos < body.Length && nested > 0)
                        {
                            if (body[pos] == '<' && pos + 1 < body.Length && body[pos + 1] == '<')
                            {
                                nested++;
                                pos += 2;
                            }
                            else if (body[pos] == '>' && pos + 1 < body.Length && body[pos + 1] == '>')
                            {
                                nested--;
                                pos += 2;
                            }
                            else pos++;
                        }
                        val = "(nested)";
                    }
                    else if (body[pos] == '(')
                    {
                        int valEnd = FindBalancedParen(body, pos);
                        val = body.Substring(pos, valEnd - pos + 1);
                        pos = valEnd + 1;
                    }
                    else
                    {
                        // 名字 (/FlateDecode) 到空白或下一个 '/' 为止；数字、引用 (1 0 R) 等到下一个键为止
                        int valStart = pos;
                        // "/Size 12 /W" gives "12", "/Root 1 0 R /Info" gives "1 0 R", and
                        // "/Filter /FlateDecode /Length" gives "/FlateDecode".
                        bool isName = body[pos] == '/';
                        if (isName) pos++;
                        while (pos < body.Length && body[pos] != '/' && !(isName && char.IsWhiteSpace(body[pos])))
                            pos++;
                        val = body.Substring(valStart, pos - valStart).Trim();
                    }

                    // A repeated key keeps its last value.
                    dict[key] = val;
                }
                return dict;
            }

            private static int FindBalancedParen(string s, int start)
            {
                // Counts nested parentheses from the opening one at start, and a backslash skips
                // the next character so escaped parentheses are not counted. With no balance it
                // returns the last index, so callers take the rest of the text.
                int depth = 1;
                for (int i = start + 1; i < s.Length; i++)
                {
                    if (s[i] == '(') depth++;
                    else if (s[i] == ')') { depth--; if (depth == 0) return i; }
                    else if (s[i] == '\\') i++;
                }
                return s.Length - 1;
            }

            private static void SkipWS(string s, ref int i)
            {
                while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
            }

            private string ReadLine(int start, out int nextStart)
            {
                // Returns the line at start without its \n or a trailing \r, and sets nextStart
                // past the newline. With no newline left it returns null and moves nextStart to
                // the end.
                int end = Text.IndexOf('\n', start);
                if (end < 0)
                {
                    nextStart = Text.Length;
                    return null;
                }
                nextStart = end + 1;
                int len = end - start;
                if (len > 0 && Text[end - 1] == '\r')
                    len--;
                return Text.Substring(start, len);
            }

            private int IndexOf(string text, string pattern, int start)
            {
                // The search is ordinal, so PDF keywords are matched character for character,
                // whatever the current culture.
                return text.IndexOf(pattern, start, StringComparison.Ordinal);
            }

            private static long ReadBytesAsInt(byte[] data, int start, int count)
            {
                // Reads count bytes as a big-endian number: bytes 01 2C give 300, and a count of 0
                // gives 0.
                long r = 0;
                for (int i = 0; i < count; i++)
                    r = (r << 8) | data[start + i];
                return r;
            }

            private static int[] ParseIntArray(string s)
            {
                // Tokens that are not integers become 0 rather than being dropped, so positions in
                // the array are preserved.
                s = s.Trim(new[] { '[', ']', ' ' });
                if (string.IsNullOrEmpty(s)) return new int[0];
                string[] p = s.Split(new[] { ' ', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                int[] r = new int[p.Length];
                for (int i = 0; i < p.Length; i++)
                    int.TryParse(p[i], out r[i]);
                return r;
            }

            private static int[] ParseObjRefArray(string s)
            {
                s = s.Trim(new[] { '[', ']', ' ' });
                if (string.IsNullOrEmpty(s)) return new int[0];
                string[] p = s.Split(new[] { ' ', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                var list = new List<int>();
                for (int i = 0; i < p.Length; i++)
                {
                    // Takes the number two tokens before each R when the token between them is 0.
                    // "[3 0 R 7 0 R]" gives 3 and 7; references with a non-zero generation are not
                    // collected.
                    if (p[i].EndsWith("R") && i >= 2 && p[i - 1] == "0" && int.TryParse(p[i - 2], out int num))
                        list.Add(num);
                }
                return list.ToArray();
            }

            private static string Between(string text, string before, string after)
            {
                // Returns the text between the first occurrence of before and the next occurrence
                // of after, or null when either is missing.
                int bi = text.IndexOf(before);
                if (bi < 0) return null;
                bi += before.Length;
                int ai = text.IndexOf(after, bi);
                if (ai < 0) return null;
                return text.Substring(bi, ai - bi);
            }

            private static int GetObjRef(string text, string key)
            {
                // Takes the text from key to the next R, so "/Root 1 0 R" gives " 1 0 " and then
                // the first number, 1. Fewer than two tokens, or a first token that is not a
                // number, gives -1.
                string val = Between(text, key, "R");
                if (val == null) return -1;
                string[] p = val.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (p.Length >= 2 && int.TryParse(p[0], out int n))
                    return n;
                return -1;
            }

            private static string GetDictValue(string text, string key)
            {
                // Uses the first occurrence of key. Arrays and strings are returned with their
                // delimiters, and names keep their slash. Other values end at whitespace, '/' or
                // '>', so "/Count 3>>" gives "3".
                int kidx = text.IndexOf(key);
                if (kidx < 0) return null;
                kidx += key.Length;

                while (kidx < text.Length && char.IsWhiteSpace(text[kidx])) kidx++;
                if (kidx >= text.Length) return null;

                int valStart = kidx;
                if (text[kidx] == '[')
                {
                    int end = text.IndexOf(']', kidx);
                    if (end < 0) return null;
                    return text.Substring(kidx, end - kidx + 1);
                }
                if (text[kidx] == '(')
                {
                    int end = FindBalancedParen(text, kidx);
                    return text.Substring(kidx, end - kidx + 1);
                }
                if (text[kidx] == '/') kidx++;
                while (kidx < text.Length && !char.IsWhiteSpace(text[kidx]) &&
                       text[kidx] != '/' && text[kidx] != '>')
                    kidx++;

                return text.Substring(valStart, kidx - valStart);
            }

            private static byte[] DecompressZlib(byte[] data)
            {
                // The first two bytes are the zlib header, which DeflateStream does not accept, so
                // the raw deflate data starts at offset 2. Inputs of six bytes or fewer are
                // returned unchanged.
                if (data.Length <= 6) return data;
                using (var ms = new MemoryStream(data, 2, data.Length - 2))
                using (var ds = new DeflateStream(ms, CompressionMode.Decompress))
                using (var outMs = new MemoryStream())
                {
                    ds.CopyTo(outMs);
                    return outMs.ToArray();
                }
            }

            /// <summary>
            /// 还原 PNG 预测器: 每行 1 个过滤类型字节 + cols 个字节（每像素 1 字节）
            /// </summary>
            private static byte[] UndoPngPredictor(byte[] data, int cols)
            {
                // Rows are cols + 1 bytes long, and a trailing partial row is dropped. Filter
                // types 1–4 add the left, upper, average and Paeth predictors; any other value
                // adds nothing. Example with cols 4: after a decoded row 01 00 0F 00, an Up row 02
                // 00 00 05 00 gives 01 00 14 00.
                int rows = data.Length / (cols + 1);
                byte[] r = new byte[rows * cols];
                for (int y = 0; y < rows; y++)
                {
                    int type = data[y * (cols + 1)];
                    for (int x = 0; x < cols; x++)
                    {
                        int i = y * cols + x;
                        int a = x > 0 ? r[i - 1] : 0, b = y > 0 ? r[i - cols] : 0, c = x > 0 && y > 0 ? r[i - cols - 1] : 0;
                        int pa = Math.Abs(b - c), pb = Math.Abs(a - c), pc = Math.Abs(a + b - 2 * c);
                        int pred = type == 1 ? a : type == 2 ? b : type == 3 ? (a + b) / 2 : type == 4 ? (pa <= pb && pa <= pc ? a : pb <= pc ? b : c) : 0;
                        // The byte cast makes the sum wrap modulo 256, as PNG filtering requires.
                        r[i] = (byte)(data[y * (cols + 1) + 1 + x] + pred);
                    }
                }
                return r;
            }
        }

        /// <summary>
        /// One object of the merged output: its new number, source generation, body bytes between
        /// header and endobj, and the index of the source whose map rewrites its references.
        /// </summary>
        private class PdfObjData
        {
            public int NewNum;
            public int Gen;
            public byte[] Body;
            public int SrcIdx;
        }

        // ===================================================================
        // 辅助方法
        // ===================================================================

        private static int IndexOf(byte[] data, string pattern, int start)
        {
            // A plain forward search from start for the ASCII form of pattern. It returns -1 when
            // start is out of range, the pattern is empty, or there is no match.
            if (start < 0 || start >= data.Length || string.IsNullOrEmpty(pattern)) return -1;
            byte[] pb = Encoding.ASCII.GetBytes(pattern);
            int last = data.Length - pb.Length;
            for (int i = start; i <= last; i++)
            {
                bool match = true;
                for (int j = 0; j < pb.Length; j++)
                {
                    if (data[i + j] != pb[j]) { match = false; break; }
                }
                if (match) return i;
            }
            return -1;
        }

        // ===================================================================
        // 打印机/样式/纸张查询
        // ===================================================================

        public static List<string> GetInstalledPrinters()
        {
            // Returns the device names the plot validator knows, in its order. The list is empty
            // when no drawing is open, and any exception aborts the transaction and ends the
            // copying early.
            var list = new List<string>();
            Document? doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return list;

            Database db = doc.Database;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                try
                {
                    var modelSpace = (BlockTableRecord?)tr.GetObject(
                        SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                    var layout = (Layout?)tr.GetObject(modelSpace.LayoutId, OpenMode.ForRead);
                    var temp = new PlotSettings(layout.ModelType);
                    temp.CopyFrom(layout);

                    var devices = PlotSettingsValidator.Current.GetPlotDeviceList();
                    for (int i = 0; i < devices.Count; i++)
                        list.Add(devices[i]);
                    tr.Commit();
                }
                catch { tr.Abort(); }
            }
            return list;
        }

        public static StringCollection GetPlotStyles()
        {
            // Returns the validator's plot style sheet names, or an empty collection when there is
            // no active document or a step fails.
            Document? doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return new StringCollection();

            Database db = doc.Database;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                try
                {
                    var modelSpace = (BlockTableRecord?)tr.GetObject(
                        SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                    var layout = (Layout?)tr.GetObject(modelSpace.LayoutId, OpenMode.ForRead);
                    var temp = new PlotSettings(layout.ModelType);
                    temp.CopyFrom(layout);
                    var styles = PlotSettingsValidator.Current.GetPlotStyleSheetList();
                    tr.Commit();
                    return styles;
                }
                catch { tr.Abort(); return new StringCollection(); }
            }
        }

        public static List<string> GetMediaNames(string? pc3Name)
        {
            var list = new List<string>();
            // An empty name, a missing document or any failure gives an empty list.
            if (pc3Name == null || pc3Name.Length == 0) return list;
            Document? doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return list;

            Database db = doc.Database;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                try
                {
                    var modelSpace = (BlockTableRecord?)tr.GetObject(
                        SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                    var layout = (Layout?)tr.GetObject(modelSpace.LayoutId, OpenMode.ForRead);
                    var temp = new PlotSettings(layout.ModelType);
                    temp.CopyFrom(layout);

                    var pv = PlotSettingsValidator.Current;
                    // The device is selected with an empty media name, then the lists are
                    // refreshed, so the canonical media list describes this device. The temporary
                    // settings are never copied to a layout, so the drawing is unchanged.
                    pv.SetPlotConfigurationName(temp, pc3Name, "");
                    pv.RefreshLists(temp);

                    var canonicalMedia = pv.GetCanonicalMediaNameList(temp);
                    for (int i = 0; i < canonicalMedia.Count; i++)
                        list.Add(canonicalMedia[i]);
                    tr.Commit();
                }
                catch { tr.Abort(); }
            }
            return list;
        }
    }

    /// <summary>
    /// 坐标转换: WCS → 当前视图的 DCS（打印窗口范围用 DCS）
    /// </summary>
    public static class CoordTransform
    {
        public static Extents2d WcsToDcsExtents(Point3d minPt, Point3d maxPt)
        {
            // The active document's current view is used, so the result depends on the view in
            // effect when PreviewOneFrame runs.
            Editor ed = Application.DocumentManager.MdiActiveDocument.Editor;
            using (ViewTableRecord view = ed.GetCurrentView())
            {
                // Builds the display-to-world matrix of the view: rotate by minus the twist about
                // the view direction at the target, move to the target, and align with the view
                // plane. It is then inverted, the box is transformed, and Z is dropped. In a plan
                // view with the target at the origin and no twist, the matrix is the identity, so
                // corners (0,0) and (420,297) give the window 0,0 to 420,297.
                Matrix3d wcsToDcs = (Matrix3d.Rotation(-view.ViewTwist, view.ViewDirection, view.Target)
                    * Matrix3d.Displacement(view.Target - Point3d.Origin)
                    * Matrix3d.PlaneToWorld(view.ViewDirection)).Inverse();
                Extents3d ext = new Extents3d(minPt, maxPt);
                ext.TransformBy(wcsToDcs);
                return new Extents2d(ext.MinPoint.X, ext.MinPoint.Y, ext.MaxPoint.X, ext.MaxPoint.Y);
            }
        }
    }
}
#pragma warning restore CS8618, CS8604, CS8622
