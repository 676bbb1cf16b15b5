/*
 * Implements the LX_TUKU command, which lets the user pick a drawing file in a dialog and inserts
 * it into the active drawing's current space in one of three modes. Before inserting, it reads the
 * file's named block definitions into a side database and renames same-named definitions already
 * in the drawing, then purges and runs -INSERT. It finds the reference that insert created by
 * comparing current-space contents with a snapshot taken earlier. It then hands that reference to
 * one helper, which either keeps it, explodes it repeatedly, or explodes only the outer layer and
 * keeps dynamic blocks. The helpers use the editor and database fields that RunTuku sets first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace TORLERO
{
    /// <summary>
    /// 图库命令：插入选定的 DWG 图块，重命名当前图中同名的旧块定义后再插入。
    /// </summary>
    public class TukuCommands
    {
        /// <summary>
        /// Set from the active document at the start of each RunTuku call; the private helpers read
        /// these fields and assume that call has already filled them.
        /// </summary>
        private Editor _ed;
        private Database _db;

        /// <summary>
        /// Registers the method as the LX_TUKU command, so AutoCAD calls it when the user enters
        /// that command.
        /// </summary>
        [CommandMethod("LX_TUKU")]
        public void RunTuku()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            _ed = doc.Editor;
            _db = doc.Database;

            // The command returns early with no other effect when CheckAuth returns false.
            if (!CabinetBuilder.CheckAuth(_ed)) return;

            // 打开图块选择窗体
            using (TukuForm dlg = new TukuForm())
            {
                // Blocks until the dialog closes; its result and chosen path and mode are read
                // afterwards.
                Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(dlg);

                if (dlg.DialogResult != System.Windows.Forms.DialogResult.OK) return;

                if (string.IsNullOrEmpty(dlg.SelectedDwgPath))
                {
                    _ed.WriteMessage("\n未选择图块");
                    return;
                }

                if (!File.Exists(dlg.SelectedDwgPath))
                {
                    _ed.WriteMessage("\nDWG 文件不存在: " + dlg.SelectedDwgPath);
                    return;
                }

                // 记录当前图纸中已有的块引用
                HashSet<ObjectId> existingBlockIds = new HashSet<ObjectId>();
                // The file name without extension becomes the block name for the purge, the
                // -INSERT call and the lookup of the new reference, so a file named Door.dwg is
                // looked for as block Door.
                string dwgName = Path.GetFileNameWithoutExtension(dlg.SelectedDwgPath);

                // Snapshot of block references already in the current space, taken before any
                // insert, so the reference this command creates can later be found as the one id
                // not in the set.
                using (Transaction tr = _db.TransactionManager.StartTransaction())
                {
                    BlockTableRecord curSpace = (BlockTableRecord)tr.GetObject(_db.CurrentSpaceId, OpenMode.ForRead);
                    foreach (ObjectId id in curSpace)
                    {
                        // Checking the DXF class name on the id avoids opening each object; INSERT
                        // is the class of block references.
                        if (id.ObjectClass.DxfName == "INSERT")
                        {
                            existingBlockIds.Add(id);
                        }
                    }
                    tr.Commit();
                }

                // 读取新图块的全部块定义名称
                HashSet<string> newBlockNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // A side database with no default drawing and no document, used only to list the
                // file's block names and disposed in the finally block.
                Database newDb = new Database(false, true);
                try
                {
                    newDb.ReadDwgFile(dlg.SelectedDwgPath, FileShare.Read, true, "");
                    // CloseInput(true) loads the whole file into memory so the file is no longer
                    // held open by this database.
                    newDb.CloseInput(true);

                    using (Transaction tr = newDb.TransactionManager.StartTransaction())
                    {
                        BlockTable bt = (BlockTable)tr.GetObject(newDb.BlockTableId, OpenMode.ForRead);
                        foreach (ObjectId id in bt)
                        {
                            DBObject obj = tr.GetObject(id, OpenMode.ForRead);
                            // Anonymous definitions and layout records such as model space are
                            // skipped, so only named user blocks count as possible name clashes;
                            // names are compared case-insensitively.
                            if (obj is BlockTableRecord btr && !btr.IsAnonymous && !btr.IsLayout)
                            {
                                newBlockNames.Add(btr.Name);
                            }
                        }
                    }
                }
                finally
                {
                    newDb.Dispose();
                }

                // 重命名当前图中与新块名冲突的块定义（旧块定义）
                // 这样后续插入时会创建真正的新块定义，而不是插入旧块
                using (Transaction tr = _db.TransactionManager.StartTransaction())
                {
                    // Existing definitions whose names clash with the file's blocks get a new
                    // name; references already in the drawing stay attached to the renamed
                    // definitions, so the insert that follows can bring in the file's versions
                    // under the original names.
                    BlockTable bt = (BlockTable)tr.GetObject(_db.BlockTableId, OpenMode.ForWrite);
                    // The tick count gives a numeric suffix that rises by one per renamed block;
                    // if Ticks % 100000 is 12345, a clashing Door becomes Door_LX_OLD_12345 and
                    // the next clash gets 12346.
                    long t = DateTime.Now.Ticks;

                    foreach (string name in newBlockNames)
                    {
                        if (!bt.Has(name)) continue;
                        ObjectId oldBlockId = bt[name];
                        if (oldBlockId.IsErased) continue;
                        BlockTableRecord oldBlock = (BlockTableRecord)tr.GetObject(oldBlockId, OpenMode.ForWrite);
                        oldBlock.Name = name + "_LX_OLD_" + ((t++) % 100000L);
                    }
                    tr.Commit();
                }

                // 使用 purge 清除未引用的块定义
                _ed.Command("_.-PURGE", "B", dwgName, "N");

                // 插入图块（用户指定插入点，比例 1，旋转 0）
                if (dlg.InsertMode == "dynamic")
                {
                    // 作为壳块插入：使用文件路径，AutoCAD 创建壳块
                    _ed.Command("_.-INSERT", dlg.SelectedDwgPath, "\\", "1", "", "0");
                }
                else
                {
                    // 其他插入模式：先导入嵌套块定义
                    Database srcDb = new Database(false, true);
                    try
                    {
                        srcDb.ReadDwgFile(dlg.SelectedDwgPath, FileShare.Read, true, "");
                        srcDb.CloseInput(true);
                        // Builds a block definition named after the file from the source database,
                        // together with the nested definitions it uses, so the -INSERT below can
                        // refer to it by name.
                        _db.Insert(dwgName, srcDb, true);
                    }
                    finally
                    {
                        srcDb.Dispose();
                    }
                    // Same prompt sequence as the dynamic branch, but inserting the definition
                    // just created by name.
                    _ed.Command("_.-INSERT", dwgName, "\\", "1", "", "0");
                }

                // 找到本次插入的块引用（比对 existingBlockIds 后找出新增的同名块）
                ObjectId newBrId = ObjectId.Null;
                // The first current-space reference not in the snapshot whose definition name
                // matches the file name, ignoring case, is taken as the inserted one; if the user
                // cancels the insertion point, none is found and the command stops.
                using (Transaction tr = _db.TransactionManager.StartTransaction())
                {
                    BlockTableRecord curSpace = (BlockTableRecord)tr.GetObject(_db.CurrentSpaceId, OpenMode.ForRead);

                    foreach (ObjectId id in curSpace)
                    {
                        if (existingBlockIds.Contains(id)) continue;

                        if (tr.GetObject(id, OpenMode.ForRead) is BlockReference br && !br.IsErased)
                        {
                            BlockTableRecord btr = (BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead);
                            if (string.Equals(btr.Name, dwgName, StringComparison.OrdinalIgnoreCase))
                            {
                                newBrId = id;
                                break;
                            }
                        }
                    }
                    tr.Commit();
                }

                if (newBrId == ObjectId.Null)
                {
                    _ed.WriteMessage("\n未找到插入的块引用");
                    return;
                }

                // 分别处理不同插入模式
                if (dlg.InsertMode == "block")
                {
                    // Any mode other than block or dynamic, including an empty or unknown value,
                    // takes the exploding path.
                    InsertTukuAsBlock(newBrId, dwgName);
                }
                else if (dlg.InsertMode == "dynamic")
                {
                    InsertTukuAsDynamic(newBrId, dwgName);
                }
                else
                {
                    InsertTukuExploded(newBrId, dwgName);
                }
            }
        }

        /// <summary>
        /// 插入模式：图块(block) - 保留为块引用，设图层
        /// </summary>
        private void InsertTukuAsBlock(ObjectId brId, string dwgName)
        {
            // 设置块引用图层
            LXSettings.LayerConfig cfg = null;
            // The layer is only applied when an LX_TUKU entry exists, names a layer, and that
            // layer is already in the drawing; otherwise the reference keeps the layer the insert
            // gave it.
            if (LXSettings.LayerConfigs.TryGetValue("LX_TUKU", out cfg) && cfg != null && !string.IsNullOrEmpty(cfg.LayerName))
            {
                using (Transaction tr = _db.TransactionManager.StartTransaction())
                {
                    LayerTable lt = (LayerTable)tr.GetObject(_db.LayerTableId, OpenMode.ForRead);
                    if (!lt.Has(cfg.LayerName))
                    {
                        _ed.WriteMessage($"\n图块已插入: {dwgName}");
                        // Returning here leaves the transaction uncommitted, but nothing was
                        // changed inside it, so only the message matters.
                        return;
                    }

                    if (brId.IsValid && !brId.IsErased)
                        ((BlockReference)tr.GetObject(brId, OpenMode.ForWrite)).Layer = cfg.LayerName;

                    tr.Commit();
                }
            }
            _ed.WriteMessage($"\n图块已插入: {dwgName}");
        }

        /// <summary>
        /// 插入模式：炸开插入 - 反复炸开所有非动态块引用，擦除已炸开的块引用
        /// </summary>
        private void InsertTukuExploded(ObjectId brId, string dwgName)
        {
            using (Transaction tr = _db.TransactionManager.StartTransaction())
            {
                BlockTableRecord curSpace = (BlockTableRecord)tr.GetObject(_db.CurrentSpaceId, OpenMode.ForWrite);

                // If the reference was erased in the meantime there is nothing to explode, and the
                // empty transaction is committed.
                if (brId.IsErased || brId.IsEffectivelyErased)
                {
                    tr.Commit();
                    return;
                }

                BlockReference br = (BlockReference)tr.GetObject(brId, OpenMode.ForWrite);
                ObjectId shellBlockId = br.BlockTableRecord;

                // 炸开前已有的对象（壳块引用除外），下面炸开、擦除、设图层都跳过
                var preExisting = new HashSet<ObjectId>();
                // Everything except the new reference is recorded, not only block references, so
                // exploding, erasing and layer changes below touch only objects this insert
                // produced.
                foreach (ObjectId id in curSpace) if (id != brId) preExisting.Add(id);

                // 炸开壳块
                bool shellKept = false;
                try
                {
                    // The outer reference is exploded first; if that fails a message is written,
                    // the reference is kept (not erased below) and the loop below still runs.
                    br.ExplodeToOwnerSpace();
                }
                catch (System.Exception)
                {
                    _ed.WriteMessage("\n壳块不可炸开，保留为块引用");
                    shellKept = true;
                }

                // 已炸开的块定义，其块引用最后统一擦除
                var explodedBlockIds = new HashSet<ObjectId> { shellBlockId };
                bool exploded;
                // Each pass explodes the new non-dynamic references whose definition is not yet in
                // the set; their exploded contents can hold further references, which the next
                // pass picks up, and the loop ends on the first pass where nothing explodes.
                do
                {
                    exploded = false;
                    var toExplode = new List<ObjectId>();
                    int skippedDynamic = 0;

                    foreach (ObjectId id in curSpace)
                    {
                        // Explode leaves the source reference in place, so references to
                        // definitions already in the set are skipped; this keeps a pass from
                        // exploding the same reference again.
                        if (!preExisting.Contains(id) && tr.GetObject(id, OpenMode.ForRead) is BlockReference newBr && !newBr.IsErased
                            && !explodedBlockIds.Contains(newBr.BlockTableRecord))
                        {
                            BlockTableRecord btr = (BlockTableRecord)tr.GetObject(newBr.BlockTableRecord, OpenMode.ForRead);
                            if (!btr.IsDynamicBlock)
                                toExplode.Add(id);
                            else
                                skippedDynamic++;
                        }
                    }

                    foreach (ObjectId id in toExplode)
                    {
                        if (id.IsErased || id.IsEffectivelyErased) continue;
                        BlockReference subBr = (BlockReference)tr.GetObject(id, OpenMode.ForWrite);
                        if (subBr == null || subBr.IsErased) continue;

                        // The definition is added before exploding and removed if the explode
                        // throws; references to a definition removed this way are not erased at
                        // the end.
                        explodedBlockIds.Add(subBr.BlockTableRecord);
                        try
                        {
                            subBr.ExplodeToOwnerSpace();
                            exploded = true;
                        }
                        catch (System.Exception)
                        {
                            explodedBlockIds.Remove(subBr.BlockTableRecord);
                        }
                    }

                    if (exploded)
                    {
                        // The count is the number of references tried in this pass, including any
                        // whose explode threw.
                        _ed.WriteMessage("\n  炸开 {0} 个普通块引用（跳过 {1} 个动态块）", toExplode.Count, skippedDynamic);
                    }
                } while (exploded);

                // 擦除已炸开的块引用
                var residualIds = new List<ObjectId>();
                // Explode leaves the source reference in place, so every new reference to an
                // exploded definition is erased here.
                foreach (ObjectId id in curSpace)
                {
                    // The outer reference is excluded when it could not be exploded, so it stays
                    // in the drawing as a block reference.
                    if (!preExisting.Contains(id) && !(shellKept && id == brId) && tr.GetObject(id, OpenMode.ForRead) is BlockReference resBr && !resBr.IsErased
                        && explodedBlockIds.Contains(resBr.BlockTableRecord))
                    {
                        residualIds.Add(id);
                    }
                }

                foreach (ObjectId id in residualIds)
                {
                    if (id.IsErased || id.IsEffectivelyErased) continue;
                    Entity ent = (Entity)tr.GetObject(id, OpenMode.ForWrite);
                    if (ent != null && !ent.IsErased)
                        ent.Erase();
                }

                if (residualIds.Count > 0)
                {
                    _ed.WriteMessage("\n  擦除 {0} 个残留块引用", residualIds.Count);
                }

                // 设置当前空间所有对象的图层（如果 config 存在）
                LXSettings.LayerConfig cfg = null;
                // When the configured layer exists, every new entity in the current space,
                // including kept dynamic references, is opened for write and moved onto it.
                if (LXSettings.LayerConfigs.TryGetValue("LX_TUKU", out cfg) && cfg != null && !string.IsNullOrEmpty(cfg.LayerName)
                    && ((LayerTable)tr.GetObject(_db.LayerTableId, OpenMode.ForRead)).Has(cfg.LayerName))
                {
                    // Once the layer is found, every entity this insert brought out is moved onto it.
                    foreach (ObjectId id in curSpace)
                    {
                        if (!preExisting.Contains(id) && tr.GetObject(id, OpenMode.ForWrite) is Entity ent && !ent.IsErased)
                        {
                            ent.Layer = cfg.LayerName;
                        }
                    }
                }

                tr.Commit();
                _ed.WriteMessage($"\n图块已炸开插入: {dwgName}");
            }
        }

        /// <summary>
        /// 插入模式：壳块(dynamic) - 炸开壳块层，只保留动态块引用
        /// </summary>
        private void InsertTukuAsDynamic(ObjectId brId, string dwgName)
        {
            // 步骤1：炸开壳块层
            // 步骤2：手动擦除壳块引用
            // 步骤3：擦除新增的非动态块引用，动态块保留
            using (Transaction tr = _db.TransactionManager.StartTransaction())
            {
                BlockTableRecord curSpace = (BlockTableRecord)tr.GetObject(_db.CurrentSpaceId, OpenMode.ForWrite);

                if (brId.IsErased || brId.IsEffectivelyErased)
                {
                    tr.Commit();
                    return;
                }

                BlockReference br = (BlockReference)tr.GetObject(brId, OpenMode.ForWrite);

                // 记录炸开前块空间已有的块引用（这些不属于本次插入的壳块）
                var preExisting = new HashSet<ObjectId>();
                // Unlike the exploding path, only block references are recorded here, because
                // steps 3 and the layer loop look only at block references.
                foreach (ObjectId existingId in curSpace)
                {
                    if (existingId == brId) continue;
                    if (existingId.ObjectClass.DxfName == "INSERT")
                        preExisting.Add(existingId);
                }

                // 步骤1：炸开壳块层引用
                bool shellKept = false;
                try
                {
                    br.ExplodeToOwnerSpace();
                    _ed.WriteMessage("\n壳块已炸开，嵌套块全部保留");
                }
                catch (System.Exception)
                {
                    _ed.WriteMessage("\n壳块不可炸开，保留为块引用");
                    shellKept = true;
                }

                // 步骤2：手动擦除壳块引用（不可炸开时保留）
                if (!shellKept && !brId.IsErased && !brId.IsEffectivelyErased)
                {
                    // Explode leaves the source reference in place, so the outer reference is
                    // erased explicitly once its contents have been added to the current space.
                    br.Erase();
                    _ed.WriteMessage("\n壳块引用已手动擦除");
                }

                // 步骤3：收集并擦除新增的非动态块引用
                ObjectIdCollection nonDynamicIds = new ObjectIdCollection();
                foreach (ObjectId id in curSpace)
                {
                    // Because && binds tighter than ||, the kept outer reference is skipped only
                    // when its explode failed; otherwise it is already erased and filtered by the
                    // IsErased check.
                    if (preExisting.Contains(id) || shellKept && id == brId) continue;  // 炸开前已有或保留的壳块，跳过

                    // Non-dynamic nested references are erased rather than exploded, so only
                    // dynamic block references from the file remain.
                    if (tr.GetObject(id, OpenMode.ForRead) is BlockReference newBr && !newBr.IsErased && !newBr.IsDynamicBlock)
                    {
                        nonDynamicIds.Add(id);
                    }
                }

                foreach (ObjectId id in nonDynamicIds)
                {
                    if (tr.GetObject(id, OpenMode.ForWrite) is Entity e)
                        e.Erase();
                }

                if (nonDynamicIds.Count > 0)
                {
                    _ed.WriteMessage("\n擦除 " + nonDynamicIds.Count + " 个非动态块引用");
                }

                // 设置所有新增动态块引用的图层（如果 config 存在）
                LXSettings.LayerConfig cfg = null;
                // Only new dynamic references are moved to the configured layer, and only when
                // that layer already exists in the drawing.
                if (LXSettings.LayerConfigs.TryGetValue("LX_TUKU", out cfg) && cfg != null && !string.IsNullOrEmpty(cfg.LayerName))
                {
                    LayerTable lt = (LayerTable)tr.GetObject(_db.LayerTableId, OpenMode.ForRead);
                    if (lt.Has(cfg.LayerName))
                    {
                        foreach (ObjectId id in curSpace)
                        {
                            if (preExisting.Contains(id)) continue;

                            if (tr.GetObject(id, OpenMode.ForRead) is BlockReference newBr && !newBr.IsErased && newBr.IsDynamicBlock)
                            {
                                // The reference was opened for read in the loop above, so it is
                                // upgraded to write before its layer is changed.
                                newBr.UpgradeOpen();
                                newBr.Layer = cfg.LayerName;
                            }
                        }
                    }
                }

                tr.Commit();
                _ed.WriteMessage($"\n图块已插入（动态块模式）: {dwgName}");
            }
        }

    }
}
